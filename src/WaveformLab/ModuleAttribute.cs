/*
 * Pairs a numeric module id with a module name for lookup.
 */
namespace WaveformLab
{
    public class ModuleAttribute
    {
        public int ModuleId { get; set; }
        public string ModuleName { get; set; }
    }
}

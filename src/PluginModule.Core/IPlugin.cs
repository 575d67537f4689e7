using System;

namespace PluginModule.Core
{
    /// <summary>
    /// A module that WaveformLab finds with MEF: the device module and the processing modules
    /// </summary>
    public interface IPlugin
    {
        string ModuleName { get; }
        /// <summary>
        /// The window sets Captured back to false once a capture has been processed.
        /// </summary>
        bool Captured { get; set; }
        bool EnableLeft { get; }
        bool EnableRight { get; }
        UInt32 BufferNo { get; }
        string FileName { get; }
        string NameX { get; }
        string NameY { get; }
        double SampleRate { get; }
        int SampleNumber { get; }
        double NyquistRate { get; set; }
        int ActualSamplingNumber { get; set; }
    }
}

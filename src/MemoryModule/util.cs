/*
 * Works out a base directory when util is constructed: a WaveformLab folder under the user's
 * Personal folder, created if needed, or the current directory if creation throws.
 */
using System;
using System.IO;


namespace MemoryModule
{
    public class util
    {
        public string BaseDir;
        public string Name;

        public util()
        {
            GetBaseDir();
        }
        //строит структуру каталогов
        public void GetBaseDir()
        { 
                       string tempBaseDir = Environment.GetFolderPath(Environment.SpecialFolder.Personal); 
                       tempBaseDir = tempBaseDir + @"\WaveformLab";
                        try
                        {
                                Directory.CreateDirectory(tempBaseDir);
                        }
                        catch
                        {
                                // Any exception from CreateDirectory falls back to the relative
                                // current directory.
                                tempBaseDir = @".";
                        }
                        // The trailing backslash lets callers append a file name directly to
                        // BaseDir.
                        tempBaseDir = tempBaseDir + @"\";
                        BaseDir     = tempBaseDir;
        }
    }
}

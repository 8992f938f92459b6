/*
 * Holds an input's full path and its output directory; the OutputDirectory and TempDirectory
 * settings take precedence when they are not empty.
 */
using System;
using System.IO;
using MetaFoxGui.Properties;

namespace MetaFoxGui
{
    public class FilePaths
    {
        private string _originalFileName;
        private string _finalOutputDir;

        public FilePaths(string arg, string outputDir)
        {
            _originalFileName = Path.GetFullPath(arg);

            // An empty outputDir falls back to the input's own folder.
            _finalOutputDir = outputDir != String.Empty ?
                              outputDir :
                              Path.GetDirectoryName(_originalFileName);
        }

        public bool InsufficientSpaceOnTemp { get; set; }

        public string GetOriginalFileName()
        {
            return _originalFileName;
        }

        public string GetFinalDirectory()
        {
            if (Settings.Default.OutputDirectory != String.Empty)
            {
                return Settings.Default.OutputDirectory;
            }

            return _finalOutputDir;
        }

        public string GetTempDir()
        {
            if (Settings.Default.TempDirectory != String.Empty)
            {
                // The setting is joined without a separator, so it must end in one: "D:\tmp\"
                // gives "D:\tmp\MetaFox\". Both results end in a backslash.
                return Settings.Default.TempDirectory + "MetaFox" + @"\";
            }

            return Path.GetTempPath() + "MetaFox" + @"\";
        }
    }
}

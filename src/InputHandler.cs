/*
 * Describes one muxing job: the input file, a media type guessed from its extension, a running
 * size that grows as side streams are attached, and the output location. The constructor reads the
 * file's length at once. GetMediaType creates a TransportStream only for disc and transport-stream
 * extensions, so other jobs have a null DiscStream. The OutputFile and OutputDir setters rename an
 * output that would land on an existing file and move outputs off disc drives.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace MetaFoxGui
{
    public class InputHandler
    {
        private List<String> subStreams;
        String _outputFileName;
        private string _outputFile;
        private string _outputDir;

        public InputHandler(string arg, string outputDir = "", string outputFileName = "")
        {
            // FileInfo.Length throws when the file does not exist, so each job must name an
            // existing file.
            InputFile = new FileInfo(arg);
            Paths = new FilePaths(arg, outputDir);
            Type = GetMediaType(InputFile.Extension);
            Length = InputFile.Length;
            subStreams = new List<string>();
            _outputFileName = outputFileName;
        }

        public MediaType Type { get; set; }

        public FileInfo InputFile { get; set; }

        public FilePaths Paths { get; set; }

        public TransportStream DiscStream { get; set; }

        public List<String> SubStreams
        {
            get { return subStreams; }
            set { subStreams = value; }
        }

        public String FileName
        {
            get { return InputFile.FullName; }
        }

        public String FileNameWoExt
        {
            get
            {
                // A non-empty outputFileName, such as a disc's volume label, replaces the input's
                // name in outputs.
                if (_outputFileName != String.Empty)
                    return _outputFileName;

                return Path.GetFileNameWithoutExtension(FileName);
            }
        }

        public long Length { get; set; }

        public string OutputDir
        {
            get { return _outputDir; }
            set
            {
                // An output on a drive listed in Form2.DiscDrives is redirected to the desktop.
                var partition = Path.GetPathRoot(value);
                if (Form2.DiscDrives.IndexOf(partition) == -1)
                {
                    _outputDir = value;
                }
                else
                {
                    _outputDir = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                }
            }
        }

        public String OutputFile
        {
            // The getter adds quotes for use on a command line, so callers strip them before
            // touching the file.
            get { return "\"" + _outputFile + "\""; }
            set
            {
                string outputFile = string.Empty;

                // A path already carrying _MetaFox is reduced to the plain name. If a file with
                // that plain name exists, the suffixed name is kept instead.
                if (value.Contains("_MetaFox")) //Mux Folder --> circumvents cross linking
                {
                    outputFile = value.Replace("_MetaFox", string.Empty);
                    //To avoid confusion output Directory to file dir

                    if (File.Exists(outputFile)) //Files from other Directory are the source/input file
                    {
                        _outputFile = value;
                    }
                    else
                    {
                        _outputFile = outputFile;
                    }
                }
                else if (File.Exists(value))
                {
                    _outputFile = OutputDir + @"\" + FileNameWoExt + "_MetaFox" + Path.GetExtension(value);
                }
                else
                {
                    _outputFile = value;
                }
            }
        }

        public void AddSubStream(InputHandler stream)
        {
            // Only the path is stored, and its size is added to Length.
            subStreams.Add(stream.FileName);
            Length += stream.Length;
        }

        public String[] GetAllStreams()
        {
            // The main file always comes first, followed by side streams in the order they were
            // added.
            var all = new List<string>();
            all.Add(FileName);
            if (subStreams.Count > 0)
            {
                all.AddRange(subStreams);
            }
            return all.ToArray();
        }

        private MediaType GetMediaType(String extension)
        {
            MediaType type = MediaType.OTHER;
            try
            {
                // Matching is on the lower-cased extension, and anything unlisted stays OTHER with
                // no DiscStream. Here .mpls is classed as DVD and .mpl as BLURAY.
                switch (extension.ToLower())
                {
                    case ".ifo":
                        type = MediaType.DVD;
                        DiscStream = new TransportStream();
                        break;
                    case ".mpls":
                        type = MediaType.DVD;
                        //target file blocks (incompatibility with older mkv libs)
                        DiscStream = new TransportStream();
                        break;
                    case ".ts":
                    case ".m2ts":
                    case ".evo":
                    case ".mts":
                    case ".mpl":
                        type = MediaType.BLURAY;
                        DiscStream = new TransportStream();
                        break;
                    case ".mkv":
                    case ".avi":
                    case ".flv":
                    case ".mp4":
                    case ".264":
                    case ".265":
                    case ".hevc":
                    case ".m1v":
                    case ".m2v":
                    case ".mov":
                    case ".mpg":
                    case ".ogg":
                    case ".ogm":
                    case ".rm":
                    case ".vc1":
                    case ".divx":
                    case ".vob":
                        type = MediaType.VIDEO;
                        break;
                    case ".aac":
                    case ".ac3":
                    case ".dts":
                    case ".flac":
                    case ".m4a":
                    case ".mp2":
                    case ".mp3":
                    case ".tta":
                    case ".wav":
                    case ".wv":
                        type = MediaType.AUDIO;
                        break;
                }
            }
            catch (Exception)
            {
            }

            return type;
        }
    }
}

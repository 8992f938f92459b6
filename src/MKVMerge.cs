/*
 * Builds and runs an mkvmerge command for a job in the mode fixed by the constructor, and reports
 * progress through ApplicationOutput. One Process object serves several runs. AddCompression and
 * IsFramerateMissing each start mkvmerge -i on it and overwrite StartInfo.Arguments, so Start
 * assigns the real arguments only after those probes. Chapter and split options come from the
 * job's TransportStream. During the main run, "Progress:" lines become percentages, an "unknown
 * type" error drops the named file and restarts the tool, and a stop request kills it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace MetaFoxGui
{
    /// <summary>
    /// Runs mkvmerge in one of three modes: remux the temp directory with the side streams, merge
    /// the input with its side streams, or remux the input alone.
    /// </summary>
    internal class MKVMerge : ApplicationBase
    {
        private InputHandler IH;
        private Method method;

        public MKVMerge(InputHandler IH, bool muxTempDir)
            : base(Application.StartupPath + @"\Sources\mkvmerge.exe")
        {
            this.IH = IH;
            // A temp-directory mux takes precedence. Otherwise, having side streams chooses a
            // merge of all of them, and having none muxes the input alone.
            if (muxTempDir)
            {
                method = Method.MuxTemp;
            }
            else if (this.IH.SubStreams.Count > 0)
            {
                method = Method.MuxAll;
            }
            else
            {
                method = Method.MuxInput;
            }
        }

        public override int Start()
        {
            try
            {
                String[] filesInTemp;
                String filesToMux;
                string estimatedFps = string.Empty;
                string chapters = string.Empty;

                // Goes through the OutputFile setter, so an existing target gets the _MetaFox
                // suffix; MuxInput may set it again for audio.
                IH.OutputFile = IH.OutputDir + @"\" + IH.FileNameWoExt + ".mkv";

                switch (method)
                {
                    case Method.MuxTemp:
                        filesInTemp = Directory.GetFiles(IH.Paths.GetTempDir());
                        filesInTemp =
                            filesInTemp.OrderByDescending(file => new FileInfo(file).Length).ToArray();

                        if (IH.DiscStream != null && IH.DiscStream.ChapterCodes != null)
                        {
                            // CreateChapterFile returns an empty option when Chapters.txt already
                            // exists, so no --chapters option is added in that case.
                            chapters = CreateChapterFile(IH.DiscStream.ChapterCodes, IH.Paths.GetTempDir());
                        }

                        if (IsFramerateMissing(filesInTemp[0]))
                        {
                            estimatedFps = SetEstimatedFps(IH);
                        }

                        // The side streams of the job follow the files that the earlier step wrote.
                        filesInTemp = AddCompression(filesInTemp.Concat(IH.SubStreams).ToArray());

                        // Runs after the compression prefixes are added. Matching looks for the
                        // key anywhere in each entry, so a prefixed entry still matches its path.
                        if (IH.DiscStream != null && IH.DiscStream.Languages != null && IH.DiscStream.Languages.Count() > 0)
                        {
                            filesInTemp = RestoreLanguages(IH, filesInTemp);
                        }

                        // Joined with quote-space-quote and wrapped in outer quotes, each entry
                        // becomes its own quoted argument: a.h264 and b.ac3 give "a.h264" "b.ac3".
                        // A prefixed entry splits into option, value and file.
                        filesToMux = string.Join("\" \"", filesInTemp);

                        process.StartInfo.Arguments = " -o " +
                                                      IH.OutputFile +
                                                      chapters +
                                                      estimatedFps +
                                                      " \"" + filesToMux +
                                                      "\"";
                        // Temp files are opened relative to this directory; Mono cannot change into a
                        // path that ends in a backslash.
                        process.StartInfo.WorkingDirectory = IH.Paths.GetTempDir().TrimEnd('\\');
                        break;
                    case Method.MuxAll:
                        // Main file first, then side streams; chapters stays empty in this mode.
                        filesInTemp = AddCompression(IH.GetAllStreams());
                        filesToMux = string.Join("\" \"", filesInTemp);
                        process.StartInfo.Arguments = " -o " +
                                                      IH.OutputFile +
                                                      chapters +
                                                      " \"" + filesToMux +
                                                      "\"";
                        break;
                    case Method.MuxInput:

                        if (IH.Type == MediaType.AUDIO)
                        {
                            // Audio-only inputs go to a .mka file instead.
                            IH.OutputFile = IH.OutputDir + @"\" + IH.FileNameWoExt + ".mka";
                        }

                        if (IH.DiscStream != null && IH.DiscStream.ChapterCodes != null)
                        {
                            // With SplitEpisodically set, the chapter times become split points
                            // instead of a chapter file.
                            if (Properties.Settings.Default.SplitEpisodically)
                            {
                                chapters = GetTimeCodesForSplitting(IH.DiscStream.ChapterCodes);
                            }
                            else
                            {
                                chapters = CreateChapterFile(IH.DiscStream.ChapterCodes, IH.Paths.GetTempDir());
                            }
                        }

                        // The per-track compression options are placed before the file name so
                        // that mkvmerge applies them to that file.
                        chapters += AddCompression(IH.FileName);
                        process.StartInfo.Arguments = " -o " +
                                                      IH.OutputFile +
                                                      chapters +
                                                      " \"" + IH.FileName +
                                                      "\"";
                        break;
                    default:
                        Trace.WriteLine("Method {0} is not yet supported by MkvMerge", method.ToString());
                        break;
                }

                process.Start();

                OnApplicationOutput(new ProgressEventArgs("MkvMerge", "Initializing..."));

                // The inner loop reads until the output ends, and the outer loop repeats only
                // while the process is still running.
                while (!process.HasExited)
                {
                    OnApplicationOutput(new ProgressEventArgs("MkvMerge", "Processing..."));

                    String line;
                    while ((line = process.StandardOutput.ReadLine()) != null)
                    {
                        if (line.Contains("Progress:"))
                        {
                            // For "Progress: 45%", splitting on ':' and '%' with empties removed
                            // leaves "Progress" and " 45", and Convert.ToInt32 accepts the leading
                            // space. A token that fails to convert escapes to the outer catch, and
                            // Start returns -1.
                            var percent = line.Split(new[] {':', '%'}, StringSplitOptions.RemoveEmptyEntries);
                            OnApplicationOutput(new ProgressEventArgs("MkvMerge", Convert.ToInt32(percent[1])));
                        }
                        else if (line.Contains("Error")) //faulty demux routine
                        {
                            if (line.Contains("unknown type")) //track will not be muxed --> try again without failing track
                            {
                                OnApplicationOutput(new ProgressEventArgs("MkvMerge", "Removing failing track..."));
                                // The regex takes the text after file ' up to the next quote. That
                                // path, as it appears quoted in Arguments, is removed, then the
                                // tool is waited on and started again with the reduced list.
                                var failingTrack = Regex.Match(line, "(?<=file ')([^']+)",
                                                               RegexOptions.Compiled).ToString();
                                process.StartInfo.Arguments = process.StartInfo.Arguments.Replace(" \"" + failingTrack + "\"",
                                                                                                  String.Empty);

                                OnApplicationOutput(new ProgressEventArgs("MkvMerge", "Restarting process..."));
                                process.WaitForExit();
                                process.Start();
                            }
                            // Encrypted-track errors are only passed on as status text.
                            if (line.Contains("encrypted")) //Bluray Stream contains encrypted tracks
                            {
                                OnApplicationOutput(new ProgressEventArgs("MkvMerge", line));
                            }
                        }

                        // Checked after each line; killing the tool returns 0, and the finally
                        // block then deletes the partial output.
                        if (ProcessShouldStop.Now)
                        {
                            process.Kill();
                            process.WaitForExit();
                            return 0;
                        }
                    }
                }

                process.WaitForExit();

                // mkvmerge exit code 1 is reported as success, while the ExitCode check in finally
                // still sees the raw value.
                return process.ExitCode == 1 ? 0 : process.ExitCode; //Exit code 1 means just a warning
            }
            catch (Exception)
            {
                return -1;
            }
            finally
            {
                // Only exit code 2 or a stop request deletes the output; the -1 from a process
                // that never ran leaves it in place.
                if (ExitCode == 2 || ProcessShouldStop.Now)
                {
                    DeleteFile(IH.OutputFile.Replace("\"", String.Empty));
                }

                Close();
            }
        }

        private string AddCompression(string video)
        {
            // With HeaderCompression off, this identifies the file and turns off compression for
            // each video or audio track ID: a line such as "Track ID 1: video (...)" yields "
            // "--compression" "1:none"". With the setting on, it returns empty.
            if (!Properties.Settings.Default.HeaderCompression)
            {
                int trackId = -1;
                var fileIds = new System.Collections.Generic.List<int>();
                string compression = string.Empty;

                process.StartInfo.Arguments = " -i \"" + video + "\"";
                process.Start();

                while (!process.HasExited)
                {
                    String s;
                    while ((s = process.StandardOutput.ReadLine()) != null)
                    {
                        if (s.Contains("video") || s.Contains("audio"))
                        {
                            int.TryParse(
                                         Regex.Match(s,
                                                     "(?<=ID )([^:]+)",
                                                     RegexOptions.Compiled).ToString(),
                                         out trackId);

                            if (trackId != -1)
                            {
                                fileIds.Add(trackId);
                            }
                            trackId = -1;
                        }
                    }
                }

                for (int i = 0; i < fileIds.Count; i++)
                {
                    compression += string.Format(" \"--compression\" \"{0}:none\"", fileIds[i]);
                }

                return compression;
            }

            return string.Empty;
        }

        private string[] AddCompression(string[] arguments)
        {
            if (!Properties.Settings.Default.HeaderCompression)
            {
                // Each entry that the identify output marks as video or audio gets compression
                // turned off for track 0. This is written as a prefix that the quoted join later
                // splits into separate arguments. The array is changed in place and returned.
                for (int i = 0; i < arguments.Length; i++)
                {
                    process.StartInfo.Arguments = " -i \"" + arguments[i] + "\"";
                    process.Start();

                    while (!process.HasExited)
                    {
                        String message = process.StandardOutput.ReadToEnd();
                        if (message.Contains("video") || message.Contains("audio"))
                        {
                            arguments[i] = string.Format("--compression\" \"0:none\" \"{0}",
                                                         arguments[i]);
                        }
                    }
                }
            }

            return arguments;
        }

        private bool IsFramerateMissing(string video)
        {
            process.StartInfo.Arguments = " -i \"" + video + "\"";
            process.Start();

            while (!process.HasExited)
            {
                String message = process.StandardOutput.ReadToEnd();
                // A raw AVC elementary stream is taken to carry no frame rate, so Start then
                // estimates one from the disc stream.
                if (message.Contains("AVC/h.264 elementary stream (ES)"))
                {
                    return true;
                }
            }
            return false;
        }

        private string SetEstimatedFps(InputHandler IH)
        {
            // Framerate holds nanoseconds per frame. Progressive halves it, so "40000000" becomes
            // 20000000ns. Pulldown and interlaced use it unchanged, and any other flag adds no
            // option.
            switch (IH.DiscStream.Flag)
            {
                case TrackFlags.Progressive:
                    var res = Convert.ToInt32(IH.DiscStream.Framerate)/2;
                    return " --default-duration 0:" + res.ToString() + "ns";

                case TrackFlags.ProgressivePulldown:
                case TrackFlags.Interlaced:
                    return " --default-duration 0:" + IH.DiscStream.Framerate + "ns";
            }

            return string.Empty;
        }

        private string[] RestoreLanguages(InputHandler IH, string[] tracks)
        {
            foreach (var item in IH.DiscStream.Languages)
            {
                for (int i = 0; i < tracks.Length; i++)
                {
                    // A language key found anywhere in a track entry prefixes that entry with a
                    // language for track 0. An entry matching several keys gets several prefixes.
                    if (tracks[i].Contains(item.Key))
                    {
                        tracks[i] = "--language\" \"0:" + item.Value + "\" \"" + tracks[i];
                    }
                }
            }

            return tracks;
        }

        private string CreateChapterFile(TimeSpan[] chapterTimeCodes, String directory)
        {
            var chapterFile = directory + @"\Chapters.txt";
            // Written only when absent; an existing Chapters.txt yields no option at all.
            if (!File.Exists(chapterFile))
            {
                var fs = new FileStream(chapterFile, FileMode.Create);
                using (var sw = new StreamWriter(fs))
                {
                    for (int i = 0; i < chapterTimeCodes.Length; i++)
                    {
                        // Writes the simple chapter format: CHAPTER01=00:01:30.500, then an empty
                        // CHAPTER01NAME=. Only the Hours component is printed, so whole days are
                        // dropped.
                        sw.Write("CHAPTER{0:00}=", i + 1);
                        TimeSpan ts = chapterTimeCodes[i];
                        sw.WriteLine("{0:D2}:{1:D2}:{2:D2}.{3:D3}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds);
                        sw.WriteLine("CHAPTER{0:D2}NAME=", i + 1);
                    }
                }
                fs.Close();
                return " \"--chapters\" \"" + chapterFile + "\"";
            }

            return String.Empty;
        }

        private String GetTimeCodesForSplitting(TimeSpan[] chapterTimeCodes)
        {
            var splitedChapters = "  \"--split\" \"timecodes:";
            for (int i = 0; i < chapterTimeCodes.Length; i++)
            {
                TimeSpan ts = chapterTimeCodes[i];

                // Zero times, such as a first chapter at the start, are skipped. Chapters at 20
                // and 40 minutes give "--split" "timecodes:00:20:00.000,00:40:00.000".
                if (ts.Duration() != TimeSpan.Zero)
                {
                    splitedChapters += String.Format("{0:D2}:{1:D2}:{2:D2}.{3:D3},", ts.Hours, ts.Minutes, ts.Seconds,
                                                     ts.Milliseconds);
                }
            }
            return splitedChapters.TrimEnd(',') + "\"";
        }
    }
}

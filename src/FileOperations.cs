/*
 * Turns command-line paths into InputHandler jobs and prepares them for muxing. ArgumentProcessor
 * expands a folder into one job per file. For Blu-ray and DVD folder structures it builds a single
 * disc job through OpticalDiscProcessor, with chapters and the transport stream taken from a
 * ChapterExtractor. GetMethodRoutines picks the ordered tool chains for a job from its media type
 * and the settings. IntelligentFilenameChecker, AssembleStreams and AppendStreams then group jobs:
 * side files under matching videos, every job under the first, or all clips appended one after
 * another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MetaFoxGui
{
    internal class FileOperations
    {
        /// <summary>
        /// Names over 36 characters keep their first 36, extension included, then gain ".." and the
        /// extension again, so a 40-character name ending in ".mkv" becomes 36 characters plus
        /// "...mkv".
        /// </summary>
        public String fileNameEllipsis(String filename)
        {
            if (filename.Length > 36)
            {
                return filename.Substring(0, 36) + ".." + Path.GetExtension(filename);
            }

            return filename;
        }

        public InputHandler[] ArgumentProcessor(String[] args)
        {
            var IHcollection = new List<InputHandler>();

            foreach (String arg in args)
            {
                // An existing folder, or a path without an extension, is treated as a folder: either
                // a disc structure or a folder of loose files.
                if (!Path.HasExtension(arg) || Directory.Exists(arg))
                {
                    // A path without an extension that is not an existing folder falls through and
                    // is dropped, as is a path with an extension that is not an existing file.
                    if (Directory.Exists(arg))
                    {
                        String outputDir;

                        DiscType type = IsOpticalDisc(arg);

                        if (type != DiscType.None)
                        {
                            IHcollection.Add(OpticalDiscProcessor(arg, type));
                        }
                        else
                        {
                            // Only files directly in the folder are taken; subfolders are not
                            // searched.
                            var files = Directory.GetFiles(arg);

                            // When muxing without IFCmux, outputs go next to the folder, in its
                            // parent. Otherwise a sibling folder named after it plus " [MetaFox]"
                            // receives them.
                            if (Properties.Settings.Default.Mux &&
                                !Properties.Settings.Default.IFCmux) //Don't Demux to seperate folder then muxing
                            {
                                outputDir = Directory.GetParent(arg).ToString();
                            }
                            else
                            {
                                outputDir = arg + " [MetaFox]"; //Folder for demuxed/muxed Files

                                Directory.CreateDirectory(outputDir);
                            }

                            foreach (String s in files)
                            {
                                var IH = new InputHandler(s, outputDir);
                                IHcollection.Add(IH);
                            }
                        }
                    }
                }
                else if (File.Exists(arg))
                {
                    // A single file keeps the default empty output directory, so FilePaths falls
                    // back to the file's own folder.
                    IHcollection.Add(new InputHandler(arg));
                }
            }

            return IHcollection.ToArray();
        }

        public DiscType IsOpticalDisc(string arg)
        {
            // Blu-ray is tested first, so a folder holding both structures is handled as Blu-ray.
            if (Directory.Exists(Path.Combine(arg, "BDMV\\PLAYLIST")))
            {
                return DiscType.BluRay;
            }

            if (Directory.Exists(Path.Combine(arg, "VIDEO_TS")))
            {
                return DiscType.DVD;
            }

            return DiscType.None;
        }

        public InputHandler OpticalDiscProcessor(String discPath, DiscType dType)
        {
            ChapterExtractor chapterExtractor = null;

            if (dType == DiscType.BluRay)
            {
                discPath = Path.Combine(discPath, "BDMV\\PLAYLIST");
                chapterExtractor = new BluRayChapterExtractor();
            }
            else if (dType == DiscType.DVD)
            {
                discPath = Path.Combine(discPath, "VIDEO_TS");
                chapterExtractor = new DVDChapterExtractor();
            }

            // When the path's root is listed in Form2.DiscDrives, the volume label names the
            // output and the output directory stays empty. Otherwise both names come from the
            // folders: D:\Rips\Movie\BDMV\PLAYLIST gives the label "Movie" and the directory
            // D:\Rips, as does D:\Rips\Movie\VIDEO_TS.
            string outputDir = Path.GetPathRoot(discPath);
            string volumeLabel = string.Empty;
            string subFolder = string.Empty;

            if (Form2.DiscDrives.IndexOf(outputDir) != -1)
            {
                volumeLabel = new DriveInfo(outputDir).VolumeLabel;
            }
            else
            {
                var subDirInfo = new DirectoryInfo(discPath);
                volumeLabel = dType == DiscType.BluRay ? subDirInfo.Parent.Parent.Name : subDirInfo.Parent.Name;
                subFolder = dType == DiscType.BluRay ? subDirInfo.Parent.Parent.Parent.FullName : subDirInfo.Parent.Parent.FullName;
            }

            string mplIndexFile = chapterExtractor.GetIndexFile(discPath);
            // The label is passed as outputFileName, so FileNameWoExt returns it. The nested
            // DiscStream initializer fills the TransportStream that the constructor created for
            // the index file's extension; it does not make a new one. InputFile is then switched
            // to the transport stream, while Type and Length stay as computed from the index file.
            return new InputHandler(mplIndexFile, subFolder, volumeLabel)
                {
                    DiscStream =
                        {
                            ChapterCodes = chapterExtractor.GetChapters(mplIndexFile)
                        },
                    InputFile = new FileInfo(chapterExtractor.GetTransportStream(mplIndexFile))
                };
        }

        public MuxingRoutines GetMethodRoutines(InputHandler IH)
        {
            try
            {
                // The DSmux setting overrides the media type and yields a single one-step chain.
                if (Properties.Settings.Default.DSmux)
                {
                    return new MuxingRoutines(new[] {"DS"});
                }

                // Each array is a chain of tool steps, and MuxingRoutines keeps the chains in
                // order and hands them out one at a time. For Blu-ray, AltMethod 1 and 2 swap the
                // first two chains, and any other value gives three chains.
                switch (IH.Type)
                {
                    case MediaType.BLURAY:
                        if (Properties.Settings.Default.AltMethod == 1) //Mux Primitive
                        {
                            return new MuxingRoutines(new[] {"DS", "MMG"},
                                                      new[] {"TS", "DS", "MMG"});
                        }
                        if (Properties.Settings.Default.AltMethod == 2) //Primitive AND Libav
                        {
                            return new MuxingRoutines(new[] {"TS", "DS", "MMG"},
                                                      new[] {"DS", "MMG"});
                        }
                        //Libav Only
                        return new MuxingRoutines(new[] {"TSdemux", "MMG"},
                                                  new[] {"DS", "MMG"},
                                                  new[] {"TS", "DS", "MMG"});

                    case MediaType.DVD:
                    case MediaType.VIDEO:
                        if (Properties.Settings.Default.AltMethod == 1) //Both --> Primitive FB
                        {
                            return new MuxingRoutines(new[] {"DS", "MMG"});
                        }
                        //LibAV only
                        return new MuxingRoutines(new[] {"MMG"},
                                                  new[] {"DS", "MMG"});

                    case MediaType.AUDIO:
                        return new MuxingRoutines(new[] {"MMG"});


                    case MediaType.OTHER:
                        if (Properties.Settings.Default.AltMethod == 1) //Both
                        {
                            return new MuxingRoutines(new[] {"MMG"});
                        }
                        //LibAV only
                        return new MuxingRoutines(new[] {"DS", "MMG"});

                    // An unknown type throws into the empty catch, so the method returns null, as
                    // it does for any other exception.
                    default:
                        throw new Exception();
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Attaches audio and other files to the video whose name they start with, either exactly
        /// or followed by a dot (movie.mkv takes movie.en.srt but not movie2.srt). Only videos,
        /// transport streams and disc files are returned.
        /// </summary>
        public InputHandler[] IntelligentFilenameChecker(InputHandler[] args)
        {
            var mainClips = new List<InputHandler>();
            var sideClips = new List<InputHandler>();

            foreach (InputHandler arg in args)
            {
                if (arg.Type == MediaType.OTHER ||
                    arg.Type == MediaType.AUDIO)
                {
                    sideClips.Add(arg);
                }
                else //Other == Metadatafiles
                {
                    mainClips.Add(arg);
                }
            }

            foreach (InputHandler mclip in mainClips)
            {
                var mFileNameWOExt = mclip.FileNameWoExt;
                var mFileNameLen = mclip.FileNameWoExt.Length;

                foreach (InputHandler sclip in sideClips)
                {
                    var sFileNameWOExt = sclip.FileNameWoExt;
                    var sFileNameWOExtLen = sclip.FileNameWoExt.Length;

                    // Matching is ordinal and case-sensitive. Main "movie" (5 characters) and side
                    // "movie.en" agree on their first five characters, and position 5 holds '.',
                    // so the side clip is attached. "movie2" fails at position 5, and "Movie.en"
                    // fails the comparison. A side clip matching several main clips is added to
                    // each, and one matching none is not returned.
                    if (sFileNameWOExtLen >= mFileNameLen
                        && mFileNameWOExt.Equals(sFileNameWOExt.Substring(0, mFileNameLen)))
                    {
                        if (sFileNameWOExtLen > mFileNameLen) //avoid index <> length
                        {
                            if (!sFileNameWOExt[mFileNameLen].Equals('.'))
                            {
                                continue;
                            }
                        }

                        mclip.AddSubStream(sclip);
                    }
                }
            }

            return mainClips.ToArray();
        }

        public InputHandler AssembleStreams(InputHandler[] IHCollection)
        {
            // The first job absorbs every later one as a side stream, so it is changed in place
            // and its Length grows to the total; an empty array throws.
            InputHandler finalClip = IHCollection[0];

            for (int i = 1; i < IHCollection.Length; i++)
            {
                finalClip.AddSubStream(IHCollection[i]);
            }

            return finalClip;
        }

        public InputHandler AppendStreams(InputHandler[] IHCollection)
        {
            // Side files are attached first, so each remaining clip carries its own side streams
            // and the first main clip becomes the base.
            IHCollection = IntelligentFilenameChecker(IHCollection);
            var appendClips = new string[IHCollection.Length - 1];
            // ToArray copies the first clip's side streams, so the edits below leave that clip's
            // list untouched. Every later clip needs at least as many side streams as the first,
            // or its index throws; extra ones are ignored.
            var finalSubStreams = IHCollection[0].SubStreams.ToArray();
            long appendLength = IHCollection[0].Length;

            for (int i = 1; i < IHCollection.Length; i++)
            {
                // The leading + asks mkvmerge to append this file to the one before it.
                appendClips[i - 1] = "+" + IHCollection[i].FileName;
                appendLength += IHCollection[i].Length;

                for (int s = 0; s < finalSubStreams.Length; s++)
                {
                    // With clips A (side a1) and B (side b1), SubStreams ends as "+B" and "a1\"
                    // \"+b1". MKVMerge's quoted join then turns these into "A" "+B" "a1" "+b1".
                    finalSubStreams[s] += "\" \"+" + IHCollection[i].SubStreams[s];
                }
            }

            // The result is a fresh job for the first file, sized to the sum of all clips and
            // written to the first clip's final directory.
            var output = new InputHandler(IHCollection[0].FileName, outputDir: IHCollection[0].Paths.GetFinalDirectory());
            output.Length = appendLength;
            output.SubStreams.AddRange(appendClips);
            output.SubStreams.AddRange(finalSubStreams);
            return output;
        }
    }
}

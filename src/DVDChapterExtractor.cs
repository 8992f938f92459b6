/*
 * Finds a DVD title's IFO file through the largest file in the folder and pairs it with that
 * title's first VOB. It then builds running chapter start times from the cell durations stored in
 * the IFO's cell table.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace MetaFoxGui
{
    public class DVDChapterExtractor : ChapterExtractor
    {
        /// <summary>
        /// Takes the first 7 characters of the largest file's name and adds 0.IFO, so VTS_01_5.VOB
        /// gives VTS_01_0.IFO; an empty folder throws.
        /// </summary>
        public override string GetIndexFile(string discPath)
            {
                string[] s = Directory.GetFiles(discPath);
                string fileName = string.Empty;
                long compare = 0L;

                for (int i = 0; i < s.Length; i++)
                {
                    FileInfo f = new FileInfo(s[i]);
                    // A strict comparison keeps the first of equally large files.
                    if (f.Length > compare)
                    {
                        compare = f.Length;
                        fileName = f.Name;
                    }
                }
                return discPath + @"\" + fileName.Substring(0, 7) + @"0.IFO";
            }

        public override string GetTransportStream(string indexFile)
            {
                string ifoFileName = Path.GetFileNameWithoutExtension(indexFile);
                // For example, VTS_01_0.IFO gives VTS_01_1.VOB in the same folder.
                return Path.GetDirectoryName(indexFile) + @"\" + ifoFileName.Substring(0, 7) + @"1.VOB";
            }

        public override TimeSpan[] GetChapters(string indexFile)
            {
                try
                {
                    List<TimeSpan> times = new List<TimeSpan>();
                    TimeSpan spanIncremental = TimeSpan.Zero;

                    using (FileStream fs = File.OpenRead(indexFile))
                    {
                        // sector number read at 0xCC, 2048 bytes per sector
                        int pgc = GetHexInteger(fs, 204, 4) * 2048;
                        // The 2-byte value at the start of the table bounds the loop below.
                        int pgcCells = GetHexInteger(fs, pgc, 2);

                        // Entries run from 2 through the count, inclusive.
                        for (int i = 2; i <= pgcCells; i++)
                        {
                            // Entry i holds a 4-byte offset relative to the table start at pgc +
                            // 8*i + 4, so i = 2 reads pgc + 20.
                            int cellNumberOffset = GetHexInteger(fs, pgc + 8 * i + 4, 4);
                            // The 4 bytes read here are in the hex-digit layout that
                            // GetTimeSecondsFromString parses.
                            string cellTimeStamp = GetHexString(fs, pgc + cellNumberOffset + 4, 4);
                            double spanSeconds = GetTimeSecondsFromString(cellTimeStamp);

                            // Durations of one second or less are skipped.
                            if (cellTimeStamp != null && spanSeconds > 1)
                            {
                                // Each kept duration adds one extra second, so durations of 300
                                // and 600 give 301 and 902.
                                spanIncremental += TimeSpan.FromSeconds(spanSeconds + 1);
                                times.Add(spanIncremental);
                            }
                        }
                    }

                    // make the list start at zero
                    if (times[0].TotalSeconds > 0)
                    {
                        // If no cell was kept, times[0] above throws.
                        times.Insert(0, TimeSpan.Zero);
                    }

                    // the last item is the end, not useful
                    times.RemoveAt(times.Count - 1);

                    return times.ToArray();
                }
                catch (Exception)
                {
                    // Rethrowing with throw; keeps the original stack trace.
                    throw;
                }
            }
    }
}

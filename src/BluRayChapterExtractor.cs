/*
 * Picks an index file from a disc folder, finds the stream file it names, and reads chapter times
 * from it. GetIndexFile reads a 4-byte big-endian value at offset 0x56 from every file in the
 * folder and returns the file holding the largest one. GetTransportStream reads five ASCII
 * characters at 0x46 as a clip name. GetChapters scans for the bytes 00 01 00 00 and turns the 4
 * bytes after each match into seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MetaFoxGui
{
    public class BluRayChapterExtractor : ChapterExtractor
    {
        public override string GetIndexFile(string discPath)
        {
            string[] s = Directory.GetFiles(discPath);
            var indexList = new List<int>();

            foreach (string file in s)
            {
                using (FileStream fs = File.OpenRead(file))
                {
                    // Every file in the folder is opened and read, whatever its type.
                    indexList.Add(GetHexInteger(fs, 0x56, 4));
                }
            }

            // Position starts at 0, so the first file is returned when no value is above 0. An
            // empty folder makes s[position] throw.
            int position = 0;
            int max = 0;
            for (int i = 0; i < indexList.Count; i++)
            {
                // A strict comparison keeps the earliest file when values tie.
                if (indexList[i] > max)
                {
                    max = indexList[i];
                    position = i;
                }
            }
            return s[position];
        }

        public override string GetTransportStream(string indexFile)
        {
            using (FileStream fs = File.OpenRead(indexFile))
            {
                string clipName = GetHexString(fs, 0x46, 5, true);
                // The stream path goes two folders up, so X\A\f gives X\STREAM\<clip>.m2ts.
                return Directory.GetParent(Directory.GetParent(indexFile).ToString()) + @"\STREAM\" + clipName + ".m2ts";
            }
        }

        public override TimeSpan[] GetChapters(string indexFile)
        {
            List<TimeSpan> list = new List<TimeSpan>();

            string magicKey = "00010000";

            float time_subtract = 0;

            try
            {
                using (FileStream fs = File.OpenRead(indexFile))
                {
                    // The scan moves one byte at a time from offset 90, so matches may overlap.
                    for (int offset = 90; offset < fs.Length; offset++)
                    {
                        if (GetHexString(fs, offset, 4) == magicKey)
                        {
                            // For example, 0x00015F90 is 90000, which gives 2.0 seconds.
                            float totalSeconds = GetHexInteger(fs, offset + 4, 4) / 45000.0f;

                            // The first positive mark becomes the base, so chapters count from it.
                            // A first mark of 0 leaves the base at 0.
                            if (list.Count < 1 && totalSeconds > 0)
                            {
                                time_subtract = totalSeconds;
                            }

                            list.Add(TimeSpan.FromSeconds(totalSeconds - time_subtract));
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }

            // the last mark is the end, not useful
            if (list.Count > 1)
            {
                // A lone mark is kept.
                list.RemoveAt(list.Count - 1);
            }

            return list.ToArray();
        }
    }
}

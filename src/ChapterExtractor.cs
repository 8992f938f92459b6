/*
 * Base for disc chapter readers. Subclasses map a folder to an index file, an index file to a
 * stream file, and an index file to chapter times, using shared helpers that read raw bytes at
 * absolute offsets.
 */
using System;
using System.IO;
using System.Text;

namespace MetaFoxGui
{
    public abstract class ChapterExtractor
    {
        public abstract string GetIndexFile(string discPath);
        public abstract string GetTransportStream(string indexFile);
        public abstract TimeSpan[] GetChapters(string indexFile);

        /// <summary>
        /// Seeks from the file start and returns two uppercase hex digits per byte, or the bytes as
        /// ASCII.
        /// </summary>
        protected string GetHexString(FileStream fs, int bytePosition, int byteCount, bool returnAsAscii = false)
            {
                byte[] b = new byte[byteCount];
                string hex = string.Empty;
                fs.Seek(bytePosition, SeekOrigin.Begin);
                fs.Read(b, 0, byteCount);

                if (returnAsAscii)
                    return Encoding.ASCII.GetString(b);

                foreach (byte B in b)
                    hex += B.ToString("X2");

                return hex;
            }

        protected int GetHexInteger(FileStream fs, int bytePosition, int byteCount)
            {
                // The hex digits keep file order, so bytes are read big-endian: 00 00 01 00 gives
                // 256.
                return Convert.ToInt32(GetHexString(fs, bytePosition, byteCount), 16);
            }

        /// <summary>
        /// The first six digits are hours, minutes and seconds in decimal. The last two are hex and
        /// go into milliseconds: "01203015" gives 4830.021.
        /// </summary>
        protected double GetTimeSecondsFromString(string time)
            {
                int hour = Convert.ToInt32(time.Substring(0, 2));
                int minute = Convert.ToInt32(time.Substring(2, 2));
                int second = Convert.ToInt32(time.Substring(4, 2));
                int frame = Convert.ToInt32(time.Substring(6, 2), 16);
                return new TimeSpan(0, hour, minute, second, frame).TotalSeconds;
            }
    }
}

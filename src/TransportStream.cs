/*
 * Holds a disc stream's track flag, per-track languages, chapter times and frame duration.
 * Framerate is set from frames-per-second text and stored as nanoseconds per frame.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MetaFoxGui
{
    public class TransportStream
    {
        private string _framerate;

        public TransportStream()
        {
            Languages = new Dictionary<string, string>();
            // Chapter times stay null until set, and MKVMerge checks for null before writing
            // chapters.
            ChapterCodes = null;
        }

        public TrackFlags Flag { get; set; }

        //Tracknumer and Language
        public Dictionary<string, string> Languages { get; set; }

        public TimeSpan[] ChapterCodes { get; set; }

        public string Framerate
        {
            get { return _framerate; }
            set
            {
                double result;

                if (double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out result))
                {
                    // Decimal rates are read as NTSC: "23.976" rounds to 24, is multiplied by
                    // 1000/1001, and gives 41708333 ns, while "25" gives 40000000 ns.
                    if (value.Contains('.'))
                    {
                        result = Math.Round(result, 0); //Error correction
                        result = 1000000000/(result*1000.0/1001.0);
                    }
                    else
                    {
                        result = 1000000000/result;
                    }

                    result = Math.Floor(result);
                    _framerate = result.ToString("0");
                    return;
                }

                _framerate = "40000000"; //25 fps as default
            }
        }
    }
}

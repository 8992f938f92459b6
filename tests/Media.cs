/*
 * Gives every test its own empty folder under the system temp path and a freshly reloaded
 * Settings.Default, and builds the WAV, SRT and Matroska files the jobs read. Mkv and Identify
 * both call mkvmerge through Run, which must find it on the path. Parallel runs are disabled for
 * the assembly because the settings, the current directory and the stop flag are shared by the
 * whole process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using MetaFoxGui.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MetaFoxGui.Tests
{
    /// <summary>
    /// A fresh folder and default settings for each test, and the media it needs, made with mkvmerge.
    /// </summary>
    public abstract class Media : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets a new GUID-named folder.
        /// </summary>
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "MetaFoxTests", Guid.NewGuid().ToString("N"));

        protected Media()
        {
            // Reload drops values set in memory but never saved, undoing the previous test's
            // settings.
            Settings.Default.Reload();
            Directory.CreateDirectory(Dir);
        }

        public void Dispose()
        {
            Settings.Default.Reload();
            // Recursive, taking every output the test wrote.
            Directory.Delete(Dir, true);
        }

        protected string PathOf(string name)
        {
            return Path.Combine(Dir, name);
        }

        /// <summary>
        /// Silent 8 kHz 8-bit mono PCM.
        /// </summary>
        protected string Wav(string name, int seconds = 1)
        {
            // One byte per sample at 8000 samples a second; 1 s gives 8000 data bytes.
            int length = 8000 * seconds;
            using (var w = new BinaryWriter(File.Create(PathOf(name))))
            {
                w.Write(Encoding.ASCII.GetBytes("RIFF"));
                // RIFF size counts everything after this field: 4 for "WAVE", 24 for the fmt
                // chunk, 8 for the data header, then the samples; 1 s gives 8036.
                w.Write(36 + length);
                w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                w.Write(16);
                // PCM format, one channel, 8000 Hz, byte rate 8000, block align 1, 8 bits.
                w.Write((short) 1);
                w.Write((short) 1);
                w.Write(8000);
                w.Write(8000);
                w.Write((short) 1);
                w.Write((short) 8);
                w.Write(Encoding.ASCII.GetBytes("data"));
                w.Write(length);
                w.Write(new byte[length]);
            }
            return PathOf(name);
        }

        protected string Srt(string name)
        {
            File.WriteAllText(PathOf(name), "1\n00:00:00,000 --> 00:00:00,500\nHello\n");
            return PathOf(name);
        }

        /// <summary>
        /// Matroska with one audio track, under any name: mkvmerge reads content, not extensions.
        /// </summary>
        protected string Mkv(string name, int seconds = 1)
        {
            // A GUID name cannot clash with test files, and the WAV is deleted so only the
            // Matroska remains in the folder.
            string wav = Wav(Guid.NewGuid().ToString("N") + ".wav", seconds);
            Run("mkvmerge", "-q -o \"" + PathOf(name) + "\" \"" + wav + "\"");
            File.Delete(wav);
            return PathOf(name);
        }

        protected static string Run(string program, string arguments)
        {
            var process = Process.Start(new ProcessStartInfo(program, arguments)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                });
            // Reading stdout before WaitForExit keeps a full pipe buffer from stalling the child.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        protected static string Identify(string file)
        {
            // Asserting first makes a failed test name the missing file rather than show
            // mkvmerge's error.
            Assert.True(File.Exists(file), file + " was not written");
            return Run("mkvmerge", "-i \"" + file + "\"");
        }
    }
}

/*
 * Runs whole jobs through Form2.Work on media built in the per-test folder, then checks three
 * things: the status string Work returns, the tracks mkvmerge finds in the written files, and the
 * progress events gathered in seen. A test sets options through Settings.Default before its job,
 * and Media resets them between tests. Disc folders are faked with hand-built IFO and MPLS bytes.
 * Failure paths are forced by renaming a tool, pointing a setting at a missing folder, raising the
 * stop flag or blocking on a named pipe.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MetaFoxGui.Properties;
using Xunit;

namespace MetaFoxGui.Tests
{
    /// <summary>
    /// Each job of the program, run as the window runs it, on files made here.
    /// </summary>
    public class JobTests : Media
    {
        /// <summary>
        /// Every progress event of the current test, in arrival order; the add is locked so events
        /// raised on more than one thread cannot corrupt the list.
        /// </summary>
        private readonly List<ProgressEventArgs> seen = new List<ProgressEventArgs>();

        /// <summary>
        /// Returns Work's status: "Done.", "Failed: " plus the file name, "Stopped." or "Nothing to
        /// do.", as the tests below expect.
        /// </summary>
        private string Work(params string[] args)
        {
            return Form2.Work(args, (sender, e) => { lock (seen) seen.Add(e); });
        }

        private bool Reported(string tool)
        {
            // A tool counts only once it has reported progress above zero, so an event that merely
            // names it does not prove it ran.
            return seen.Any(e => e.CurProcessName == tool && e.Progress > 0);
        }

        /// <summary>
        /// A DVD folder whose IFO gives chapters at 0 and 3 s: cells are read from entry 2 on,
        /// each adds its length plus 1 s, and the last time is the end.
        /// </summary>
        private string Dvd(string name)
        {
            // The VOB is Matroska content of 6 s, which mkvmerge reads regardless of extension.
            string videoTs = PathOf(name + "/VIDEO_TS");
            Directory.CreateDirectory(videoTs);
            Mkv(name + "/VIDEO_TS/VTS_01_1.VOB", 6);
            // Sector 0 plus the first 0x60 bytes of sector 1, enough to hold the entries written
            // below; every other byte stays zero.
            var ifo = new byte[2048 + 0x60];
            ifo[0xCF] = 1; // the program chain in sector 1
            new byte[] {0, 3}.CopyTo(ifo, 2048); // cells 2 and 3 are read
            new byte[] {0, 0, 0, 0x40}.CopyTo(ifo, 2048 + 8 * 2 + 4);
            new byte[] {0, 0, 0, 0x50}.CopyTo(ifo, 2048 + 8 * 3 + 4);
            new byte[] {0, 0, 2, 0}.CopyTo(ifo, 2048 + 0x40 + 4);
            new byte[] {0, 0, 3, 0}.CopyTo(ifo, 2048 + 0x50 + 4);
            File.WriteAllBytes(videoTs + "/VTS_01_0.IFO", ifo);
            return PathOf(name);
        }

        [Fact]
        public void VideoFileIsRemuxedBesideItUnderAFreeName()
        {
            string video = Mkv("movie.mkv");

            // movie.mkv already exists, so the output cannot take that name and gets the _MetaFox
            // suffix instead.
            Assert.Equal("Done.", Work(video));

            Assert.Contains("audio (PCM)", Identify(PathOf("movie_MetaFox.mkv")));
            Assert.True(Reported("MkvMerge"));
        }

        [Fact]
        public void AudioFileGivenByARelativePathGoesIntoMkaBesideIt()
        {
            Wav("sound.wav");
            string current = Environment.CurrentDirectory;
            // The relative name only resolves inside Dir while it is the current directory; the
            // finally restores it because the current directory belongs to the whole process.
            Environment.CurrentDirectory = Dir;
            try
            {
                Assert.Equal("Done.", Work("sound.wav"));
            }
            finally
            {
                Environment.CurrentDirectory = current;
            }

            Assert.Contains("audio (PCM)", Identify(PathOf("sound.mka")));
        }

        [Fact]
        public void OtherFileGoesThroughDsmuxThenMkvmerge()
        {
            // Subtitles take the DS+MMG chain, so both tools must have reported progress.
            Assert.Equal("Done.", Work(Srt("text.srt")));

            Assert.Contains("subtitles (SubRip/SRT)", Identify(PathOf("text.mkv")));
            Assert.True(Reported("Dsmux"));
            Assert.True(Reported("MkvMerge"));
        }

        [Fact]
        public void FolderGivesOneFileEachInItsMetaFoxFolder()
        {
            Directory.CreateDirectory(PathOf("clips"));
            Srt("clips/text.srt");
            Wav("clips/sound.wav");
            Directory.CreateDirectory(PathOf("Show.S01"));
            Srt("Show.S01/episode.srt");

            // Each folder gets a sibling named "<folder> [MetaFox]", and each file keeps its base
            // name, with .mka for audio and .mkv otherwise.
            Assert.Equal("Done.", Work(PathOf("clips"), PathOf("Show.S01")));

            Assert.Contains("subtitles", Identify(PathOf("clips [MetaFox]/text.mkv")));
            Assert.Contains("audio", Identify(PathOf("clips [MetaFox]/sound.mka")));
            Assert.Contains("subtitles", Identify(PathOf("Show.S01 [MetaFox]/episode.mkv")));
        }

        [Fact]
        public void FolderWithMuxGivesOneFileInItsParentNamedAfterTheFirst()
        {
            Settings.Default["Mux"] = true;
            Directory.CreateDirectory(PathOf("clips"));
            Mkv("clips/movie.mkv");
            Wav("clips/sound.wav");
            // Directory.GetFiles gives no promised order, so the expected output name is taken
            // from whichever file it lists first.
            string first = Path.GetFileNameWithoutExtension(Directory.GetFiles(PathOf("clips"))[0]);

            Assert.Equal("Done.", Work(PathOf("clips")));

            // mkvmerge -i prints one line per track: one audio from movie.mkv and one from
            // sound.wav.
            Assert.Equal(2, Identify(PathOf(first + ".mkv")).Split('\n').Count(l => l.Contains("audio")));
        }

        [Fact]
        public void FolderWithIFCmuxJoinsEachVideoWithTheFilesNamedAfterIt()
        {
            Settings.Default["Mux"] = true;
            Settings.Default["IFCmux"] = true;
            Directory.CreateDirectory(PathOf("clips"));
            Mkv("clips/movie.mkv");
            Srt("clips/movie.en.srt");
            Srt("clips/movie2.srt");

            // movie.en.srt starts with "movie" followed by a dot, so it joins movie.mkv;
            // movie2.srt does not.
            Assert.Equal("Done.", Work(PathOf("clips")));

            string tracks = Identify(PathOf("clips [MetaFox]/movie.mkv"));
            Assert.Contains("audio", tracks);
            Assert.Contains("subtitles", tracks);
            // The joined movie.mkv is the only file written to the output folder.
            Assert.Single(Directory.GetFiles(PathOf("clips [MetaFox]")));
        }

        [Fact]
        public void AppendJoinsClipsAndTheirSideStreamsInOrder()
        {
            Settings.Default["Append"] = true;

            // Clips of 1 s and 2 s: the joined file reports a duration starting with 29, a length
            // just under three seconds that neither clip alone reaches.
            Assert.Equal("Done.", Work(Mkv("part1.mkv"), Srt("part1.srt"), Mkv("part2.mkv", 2), Srt("part2.srt")));

            string json = Run("mkvmerge", "-J \"" + PathOf("part1_MetaFox.mkv") + "\"");
            Assert.Contains("\"duration\": 29", json);
            Assert.Contains("SubRip", json);

            // Transport streams go through dsmux, then mkvmerge appends the later clips.
            Assert.Equal("Done.", Work(Mkv("clip1.m2ts"), Mkv("clip2.m2ts", 2)));
            // The first clip's name has no clash, so no suffix is added.
            Assert.Contains("\"duration\": 29", Run("mkvmerge", "-J \"" + PathOf("clip1.mkv") + "\""));
        }

        [Fact]
        public void BluRayFolderGivesMainClipWithChaptersBesideIt()
        {
            Directory.CreateDirectory(PathOf("My Movie/BDMV/PLAYLIST"));
            Directory.CreateDirectory(PathOf("My Movie/BDMV/STREAM"));
            Mkv("My Movie/BDMV/STREAM/00001.m2ts", 6);
            // An all-zero playlist, so the main-playlist choice must fall on 00001.mpls.
            File.WriteAllBytes(PathOf("My Movie/BDMV/PLAYLIST/00000.mpls"), new byte[124]);
            var mpls = new byte[124];
            System.Text.Encoding.ASCII.GetBytes("00001").CopyTo(mpls, 0x46); // the clip's name
            mpls[0x59] = 1; // the largest value here picks the main playlist
            // Marks: 00 01 00 00, then 45 kHz ticks: 0 s, 2 s, and the end.
            new byte[] {0, 1, 0, 0, 0, 0, 0, 0, 0, 1, 0, 0, 0, 1, 0x5F, 0x90, 0, 1, 0, 0, 0, 3, 0x4B, 0xC0}.CopyTo(mpls, 100);
            File.WriteAllBytes(PathOf("My Movie/BDMV/PLAYLIST/00001.mpls"), mpls);

            Assert.Equal("Done.", Work(PathOf("My Movie")));

            Assert.Contains("audio (PCM)", Identify(PathOf("My Movie.mkv")));
            string chapters = Run("mkvextract", "\"" + PathOf("My Movie.mkv") + "\" chapters -s -");
            // The marks at 0 s and 2 s become chapters; the end mark does not, hence no CHAPTER03.
            Assert.Contains("CHAPTER01=00:00:00.000", chapters);
            Assert.Contains("CHAPTER02=00:00:02.000", chapters);
            Assert.DoesNotContain("CHAPTER03", chapters);
        }

        [Fact]
        public void DvdFolderGivesFirstVobWithTheChaptersOfItsIfo()
        {
            Assert.Equal("Done.", Work(Dvd("DVDMOVIE")));

            Assert.Contains("audio (PCM)", Identify(PathOf("DVDMOVIE.mkv")));
            string chapters = Run("mkvextract", "\"" + PathOf("DVDMOVIE.mkv") + "\" chapters -s -");
            // The second cell's start at 3 s becomes chapter 2, and the end time adds no chapter.
            Assert.Contains("CHAPTER02=00:00:03.000", chapters);
            Assert.DoesNotContain("CHAPTER03", chapters);
        }

        [Fact]
        public void SplitEpisodicallySplitsADiscAtItsChapters()
        {
            Settings.Default["SplitEpisodically"] = true;

            Assert.Equal("Done.", Work(Dvd("DVDMOVIE")));

            // Each chapter becomes its own numbered file, and the end time opens no third.
            Assert.Contains("audio", Identify(PathOf("DVDMOVIE-001.mkv")));
            Assert.Contains("audio", Identify(PathOf("DVDMOVIE-002.mkv")));
            Assert.False(File.Exists(PathOf("DVDMOVIE-003.mkv")));
            // The first part runs from the 0 s chapter to the 3 s one, reported just under three
            // seconds.
            Assert.Contains("\"duration\": 2999", Run("mkvmerge", "-J \"" + PathOf("DVDMOVIE-001.mkv") + "\""));
        }

        [Fact]
        public void TransportStreamFallsBackFromTSdemuxToDsmuxThenMkvmerge()
        {
            // The first chain for .m2ts is TSdemux+MMG; a Dsmux report shows a later chain ran.
            Assert.Equal("Done.", Work(Mkv("stream.m2ts")));

            Assert.Contains("audio (PCM)", Identify(PathOf("stream.mkv")));
            Assert.True(Reported("Dsmux"));
        }

        [Fact]
        public void DSmuxSettingMuxesWithDsmuxAlone()
        {
            Settings.Default["DSmux"] = true;

            Assert.Equal("Done.", Work(Srt("text.srt")));

            Assert.Contains("subtitles", Identify(PathOf("text.mkv")));
            // Dsmux reaches 100 and mkvmerge never raises an event.
            Assert.Contains(seen, e => e.CurProcessName == "Dsmux" && e.Progress == 100);
            Assert.DoesNotContain(seen, e => e.CurProcessName == "MkvMerge");
        }

        [Fact]
        public async Task DsmuxWithAnEmptyOutputAfterSevenSecondsReportsMuxFailed()
        {
            Settings.Default["DSmux"] = true;
            // Opening a named pipe for reading blocks until a writer appears, so dsmux reads no
            // data and its output stays empty.
            Run("mkfifo", "\"" + PathOf("pipe.srt") + "\"");
            var muxFailed = new ManualResetEvent(false);
            var work = Task.Run(() => Form2.Work(new[] {PathOf("pipe.srt")}, (sender, e) =>
                {
                    if (e.StatusMessage.Contains("Mux Failed")) muxFailed.Set();
                }));

            Assert.True(muxFailed.WaitOne(20000));
            // Whether Work ended is recorded while the pipe is still blocked, so the check is not
            // helped by the release below.
            bool ended = work.Wait(10000);
            // The stand-in's own mkvmerge still waits for a writer.
            Run("timeout", "5 sh -c \": > '" + PathOf("pipe.srt") + "'\"");

            Assert.True(ended, "dsmux was not killed");
            // The failed input is named in the status, and no partial output is left.
            Assert.Equal("Failed: pipe.srt", await work);
            Assert.False(File.Exists(PathOf("pipe.mkv")));
        }

        [Fact]
        public void ToolsThatCannotRunReturnMinusOne()
        {
            var job = new InputHandler(Srt("text.srt")) {OutputDir = Dir};
            // A temp folder that does not exist makes mkvmerge unable to run.
            Settings.Default["TempDirectory"] = PathOf("missing/");
            Assert.Equal(-1, new MKVMerge(job, true).Start());

            string dsmux = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sources", "dsmux.exe");
            // Renaming dsmux.exe keeps it from starting; it lives outside Dir, so the finally
            // restores it for the other tests.
            File.Move(dsmux, dsmux + ".off");
            try
            {
                Assert.Equal(-1, new DSmux(job).Start());
            }
            finally
            {
                File.Move(dsmux + ".off", dsmux);
            }
        }

        [Fact]
        public void OutputAndTempDirectorySettingsMoveTheFiles()
        {
            Directory.CreateDirectory(PathOf("out"));
            Directory.CreateDirectory(PathOf("temp"));
            Settings.Default["OutputDirectory"] = PathOf("out");
            Settings.Default["TempDirectory"] = PathOf("temp") + "/";
            bool tempUsed = false;

            // The callback checks on every event, so a file that only briefly exists in the temp
            // folder still sets tempUsed.
            Assert.Equal("Done.", Form2.Work(new[] {Srt("text.srt")}, (sender, e) =>
                {
                    tempUsed |= File.Exists(PathOf("temp/MetaFox/text.mkv"));
                }));

            Assert.True(tempUsed);
            Assert.Contains("subtitles", Identify(PathOf("out/text.mkv")));
            Assert.False(File.Exists(PathOf("text.mkv")));
            // After the move the job's MetaFox folder in temp is removed.
            Assert.False(Directory.Exists(PathOf("temp/MetaFox")));
        }

        [Fact]
        public void StopKillsTheToolAndDeletesItsOutput()
        {
            // 30 s of audio keeps mkvmerge busy long enough to be stopped after its first
            // progress.
            string video = Mkv("movie.mkv", 30);

            Assert.Equal("Stopped.", Form2.Work(new[] {video}, (sender, e) =>
                {
                    if (e.Progress > 0) ProcessShouldStop.Now = true;
                }));

            Assert.False(File.Exists(PathOf("movie_MetaFox.mkv")));
            // Only the source remains; the partial output was deleted.
            Assert.Single(Directory.GetFiles(Dir));
        }

        [Fact]
        public void JobWhoseChainsAllFailIsNamedAndMissingPathGivesNoJob()
        {
            // Content mkvmerge cannot read, so every chain for .mkv fails.
            File.WriteAllText(PathOf("broken.mkv"), "not a video");

            Assert.Equal("Failed: broken.mkv", Work(PathOf("broken.mkv")));
            Assert.Single(Directory.GetFiles(Dir));
            // A missing file and a missing folder make no job at all.
            Assert.Equal("Nothing to do.", Work(PathOf("missing.mkv"), PathOf("missing")));
        }
    }
}

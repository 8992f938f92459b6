/*
 * Calls FileOperations directly on empty files, without running any tool, to check which tool
 * chains a file gets and which files join a video as its side streams. Chains flattens the
 * MuxingRoutines enumeration into one string so a whole ordering is compared at once.
 */
using System.IO;
using System.Linq;
using MetaFoxGui.Properties;
using Xunit;

namespace MetaFoxGui.Tests
{
    /// <summary>
    /// The rules that choose the tool chains and the side files of a job.
    /// </summary>
    public class RuleTests : Media
    {
        private string Chains(string file)
        {
            // The file is empty, so the chains chosen can depend on nothing but the name.
            File.WriteAllText(PathOf(file), string.Empty);
            MuxingRoutines routines = new FileOperations().GetMethodRoutines(new InputHandler(PathOf(file)));
            var chains = new System.Collections.Generic.List<string>();
            while (routines.MoveNext())
            {
                // Tools of one chain are joined by "+", and chains by " | " in the order tried.
                chains.Add(string.Join("+", routines.Current));
            }
            return string.Join(" | ", chains);
        }

        [Fact]
        public void ChainsFollowMediaTypeAndSettings()
        {
            Assert.Equal("TSdemux+MMG | DS+MMG | TS+DS+MMG", Chains("a.m2ts"));
            Assert.Equal("MMG | DS+MMG", Chains("a.mkv"));
            Assert.Equal("MMG | DS+MMG", Chains("a.mpls"));
            Assert.Equal("MMG", Chains("a.wav"));
            Assert.Equal("DS+MMG", Chains("a.srt"));

            // Settings stay set for the rest of this test, so each later assertion sees every
            // change made above it.
            Settings.Default["AltMethod"] = 1;
            Assert.Equal("DS+MMG | TS+DS+MMG", Chains("a.m2ts"));
            Assert.Equal("DS+MMG", Chains("a.mkv"));
            Assert.Equal("MMG", Chains("a.srt"));

            Settings.Default["AltMethod"] = 2;
            Assert.Equal("TS+DS+MMG | DS+MMG", Chains("a.m2ts"));

            Settings.Default["DSmux"] = true;
            // With DSmux on, mkv gets dsmux alone.
            Assert.Equal("DS", Chains("a.mkv"));
        }

        [Fact]
        public void SideFilesAreThoseNamedAfterTheVideoUpToADot()
        {
            var jobs = new[] {"movie.mkv", "movie.en.srt", "movie2.srt", "movie.ac3", "other.srt"}
                .Select(name =>
                    {
                        File.WriteAllText(PathOf(name), string.Empty);
                        return new InputHandler(PathOf(name));
                    }).ToArray();

            InputHandler[] videos = new FileOperations().IntelligentFilenameChecker(jobs);

            InputHandler video = Assert.Single(videos);
            // Side files must match the video's name up to a dot: movie2.srt fails since "2"
            // follows "movie", and other.srt fails outright. They keep input order.
            Assert.Equal(new[] {PathOf("movie.en.srt"), PathOf("movie.ac3")}, video.SubStreams);
        }
    }
}

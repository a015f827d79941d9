/*
 * Runs the built player as a separate dotnet process against a generated two-second clip, feeding
 * its standard input and checking its standard output, exit code and run time. The Clip fixture
 * makes the video once for the class with ffmpeg and deletes it afterwards. Frames splits the
 * output into pictures, and AssertFrames expects every row to be half spaces and half '#',
 * matching the black-left, white-right clip. WithConfig first runs the player on a missing file so
 * that config.ini exists, then edits it for one test and always restores the original text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace AsciiPlayer.Tests
{
    /// <summary>
    /// A two-second clip, black on the left half and white on the right, with a sine tone, made with ffmpeg.
    /// </summary>
    public class Clip : IDisposable
    {
        /// <summary>
        /// A fresh GUID name in the temp folder, so fixtures never share a file.
        /// </summary>
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid() + ".mp4");

        public Clip()
        {
            // The first input is 256x144 black at 25 fps for 2 s, with a filled white box over the
            // right half (x=128, width 128). The second is a 440 Hz sine. -shortest ends the file
            // with the shorter stream.
            Process ffmpeg = Process.Start("ffmpeg", new[] { "-nostdin", "-v", "error", "-f", "lavfi", "-i", "color=black:s=256x144:r=25:d=2,drawbox=x=128:w=128:h=144:color=white:t=fill",
                "-f", "lavfi", "-i", "sine=frequency=440:duration=2", "-pix_fmt", "yuv420p", "-shortest", Path });
            ffmpeg.WaitForExit();
            // A failed encode fails the fixture, and with it every test in the class.
            Assert.Equal(0, ffmpeg.ExitCode);
        }

        public void Dispose() => File.Delete(Path);
    }

    // One class: the tests share config.ini beside the program, so none of them runs in parallel.
    public class PlayerTests : IClassFixture<Clip>
    {
        static readonly string ConfigPath = Path.Combine(AppContext.BaseDirectory, "config.ini");
        readonly Clip clip;

        public PlayerTests(Clip clip)
        {
            this.clip = clip;
        }

        static (string Output, TimeSpan Elapsed) Run(string input, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            // The player's dll is expected beside the test assembly.
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "VideoAsciiPlayer.dll"));
            foreach (string arg in args) info.ArgumentList.Add(arg);
            Stopwatch clock = Stopwatch.StartNew();
            using (Process player = Process.Start(info))
            {
                player.StandardInput.Write(input);
                // Closing stdin gives the player end of input, so a prompt never waits for more
                // typing.
                player.StandardInput.Close();
                // Reading stdout while waiting keeps the player from blocking on a full pipe.
                var output = player.StandardOutput.ReadToEndAsync();
                if (!player.WaitForExit(30000))
                {
                    player.Kill();
                    Assert.Fail("the player did not end within 30 s");
                }
                Assert.Equal(0, player.ExitCode);
                // Elapsed includes process start-up, so it is at least the playing time.
                return (output.Result, clock.Elapsed);
            }
        }

        /// <summary>
        /// The frames in the output: runs of lines drawn only with the brightness characters.
        /// </summary>
        static List<List<string>> Frames(string output)
        {
            List<List<string>> frames = new List<List<string>>();
            List<string> frame = null;
            foreach (string line in output.Split('\n'))
            {
                // Any other line, an empty one included, ends the current frame. The prompt line
                // therefore never joins a frame.
                if (line.Length > 0 && line.All(c => " .-:*!|{}[]>=%@\\$#".Contains(c)))
                {
                    if (frame == null) frames.Add(frame = new List<string>());
                    frame.Add(line);
                }
                else
                {
                    frame = null;
                }
            }
            return frames;
        }

        static void AssertFrames(string output, int rows, int columns)
        {
            List<List<string>> frames = Frames(output);
            Assert.NotEmpty(frames);
            Assert.All(frames, frame => Assert.Equal(rows, frame.Count));
            // With 256 columns, each row must be 128 spaces followed by 128 '#'. The black half
            // maps to space and the white half to '#'.
            Assert.All(frames.SelectMany(frame => frame), row => Assert.Equal(new string(' ', columns / 2) + new string('#', columns / 2), row));
        }

        static void WithConfig(string from, string to, Action run)
        {
            Run("", "missing.mp4");
            string config = File.ReadAllText(ConfigPath);
            // Checking the text is present ensures that the replacement really changes the config.
            Assert.Contains(from, config);
            File.WriteAllText(ConfigPath, config.Replace(from, to));
            try
            {
                run();
            }
            finally
            {
                // Restores the original text even when the test fails, so later tests see the
                // defaults.
                File.WriteAllText(ConfigPath, config);
            }
        }

        [Fact]
        public void VideoGivenAsArgumentIsDrawnAtTheConfiguredResolution()
        {
            // The default 72p gives 72 rows of 256 columns. The 144p test gives 144 by 512, so the
            // width is 32/9 of the row count.
            AssertFrames(Run("", clip.Path).Output, 72, 256);
        }

        [Fact]
        public void WithoutArgumentItAsksForThePathAndStripsItsQuotes()
        {
            const string prompt = "Welcome to Ascii Player.\nVIDEO PATH:";
            // The path is wrapped in double quotes and ended with a newline, as typed at the
            // prompt.
            string output = Run("\"" + clip.Path + "\"\n").Output;
            Assert.StartsWith(prompt, output);
            // the first frame's first row follows the prompt on its line: on a terminal the cursor is moved to the top-left corner
            AssertFrames(output.Substring(prompt.Length), 72, 256);
        }

        [Fact]
        public void MissingFileIsReported()
        {
            string path = Path.Combine(Path.GetTempPath(), "no such video.mp4");
            // The whole output must be this one line, so no prompt or frame appears. The space in
            // the path checks that it arrives as a single argument.
            Assert.Equal("ERROR:" + path + "is not exist.\n", Run("", path).Output);
        }

        [Fact]
        public void PictureWaitsForTheSoundsClock()
        {
            var (output, elapsed) = Run("", clip.Path);
            // The player reports its wait for the sound's clock, which shows the picture was held
            // back.
            Assert.Contains("waited sound for ", output);
            // The 1.9 s bound leaves 0.1 s of slack under the 2 s clip.
            Assert.True(elapsed >= TimeSpan.FromSeconds(1.9), "two seconds of sound played in " + elapsed);
        }

        [Fact]
        public void FirstStartWritesReadmeAndDefaultConfigBesideTheProgram()
        {
            string readme = Path.Combine(AppContext.BaseDirectory, "readme.txt");
            // Deleting both files makes this run a first start.
            File.Delete(readme);
            File.Delete(ConfigPath);
            Run("", "missing.mp4");
            Assert.Equal("read config.ini", File.ReadAllText(readme));
            // Contains rather than Equal, since more keys such as frame-skip-constant follow.
            Assert.Contains("[config]\nresolution=72p\n", File.ReadAllText(ConfigPath));
        }

        [Fact]
        public void ResolutionFromConfigSetsTheFrameSize()
        {
            // 144p doubles both dimensions of the frame.
            WithConfig("resolution=72p", "resolution=144p", () => AssertFrames(Run("", clip.Path).Output, 144, 512));
        }

        [Theory]
        [InlineData("resolution=72p", "resolution=8k", "ERROR:resolution is invalid.")]
        [InlineData("frame-skip-constant=20", "frame-skip-constant=fast", "ERROR:frame-skip-constant is not integer.")]
        public void WrongConfigValueIsReportedAndNothingPlays(string from, string to, string error)
        {
            // Exact equality proves that only the error line is printed and that nothing is drawn.
            WithConfig(from, to, () => Assert.Equal(error + "\n", Run("", clip.Path).Output));
        }
    }
}

/*
 * Plays a video file in the console as text art while its audio track plays through NAudio's
 * WASAPI output. Main makes sure a readme and a config.ini exist beside the program, reads the
 * resolution, sync threshold and skip divisor into static fields, then passes a path from the
 * first argument or a console prompt to RunAsciiPlayer. RunAsciiPlayer starts the audio, then
 * reads frames in order, scales each one to the configured size, turns each pixel's brightness
 * into two characters and redraws from the top-left corner. After each drawn frame it compares the
 * video and audio positions and either sleeps or schedules frames to skip, so the static fields
 * must be set before it runs.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using NAudio.Utils;
using NAudio.Wave;
using OpenCvSharp;
using OpenCvSharp.Aruco;
using System.IO;
using System.Threading;
using System.Security.Policy;
using System.Media;
using System.Reflection.Emit;
using System.Reflection;

namespace AsciiPlayer
{
    internal class Program
    {

        /// <summary>
        /// 72p (128x72)
        /// </summary>
        static readonly Size _72p = new Size(128,72);
        /// <summary>
        /// 144p (256x144)
        /// </summary>
        static readonly Size _144p = new Size(256,144);
        /// <summary>
        /// 240p (427x240)
        /// </summary>
        static readonly Size _240p = new Size(427, 240);
        /// <summary>
        /// 360p (640x360)
        /// </summary>
        static readonly Size _360p = new Size(640, 360);
        /// <summary>
        /// 480p (720x480)
        /// </summary>
        static readonly Size _480p = new Size(720, 480);
        /// <summary>
        /// 720p (1280x720)
        /// </summary>
        static readonly Size _720p = new Size(1280, 720);
        /// <summary>
        /// 1080p (1920x1080)
        /// </summary>
        static readonly Size _1080p = new Size(1920, 1080);
        /// <summary>
        /// 4k (3840x2160)
        /// </summary>
        static readonly Size _4k = new Size(3840, 2160);

        /// <summary>
        /// Target frame size chosen from config; it also bounds the pixel loops, so every drawn
        /// frame must have exactly this size.
        /// </summary>
        static Size resolution;
        /// <summary>
        /// Milliseconds of video/audio drift allowed before a correction is made.
        /// </summary>
        static int difference_boundary_ms;
        /// <summary>
        /// Divisor that turns milliseconds of video lag into a count of frames to skip, e.g. 100 ms
        /// of lag with 20 gives 5 frames.
        /// </summary>
        static int frame_skip_constant;

        static void Main(string[] args)
        {
            // Written only when absent, so an existing readme is left untouched.
            if (!File.Exists(Path.Combine(AppPath(), "readme.txt")))
            {
                File.WriteAllText(Path.Combine(AppPath(), "readme.txt"), "read config.ini");
            }
            if (!File.Exists(Path.Combine(AppPath(), "config.ini")))
            {
                // Default config is written only when missing; lines starting with a semicolon are
                // INI comments, and the active keys are resolution=72p, difference-boundary-ms=30
                // and frame-skip-constant=20.
                File.WriteAllText(Path.Combine(AppPath(), "config.ini"), 
"[readme]\n;AsciiPlayer is created by ExampleAuthor.\n;This program is provided under the MIT License.\n\n;If the program runs slowly, resize the video to the appropriate resolution.\n\n[config]\nresolution=72p\n;resolution\n;- 72p (128x72)\n;- 144p (256x144)\n;- 240p (427x240)\n;- 360p (640x260)\n;- 480p (720x480)\n;- 720p (1280x720)\n;- 1080p (1920x1080)\n;- 4k (3840x2160)\n\ndifference-boundary-ms=30\n;difference-boundary-ms;If the difference between the video and audio lapse is greater than this value, \n;it tries to align the video and audio.\n\nframe-skip-constant=20\n;frame-skip-constant\n;When skipping video frames,\n;the number of milliseconds by which the video lags behind the audio is divided by this constant.");
            }

            // Keys are then looked up by section and name, as in data["config"]["resolution"].
            IniParser.Model.IniData data = new IniParser.FileIniDataParser().ReadFile(Path.Combine(AppPath(), "config.ini"));

            // Kept as the raw string and matched exactly by the switch below, so a value such as
            // "72P" is rejected.
            string RES = data["config"]["resolution"];
            // On failure only a message is printed and execution goes on; TryParse leaves the
            // field at 0, so any drift above 0 ms then triggers a correction.
            if (!Int32.TryParse(data["config"]["difference-boundary-ms"] , out difference_boundary_ms))
            {
                System.Console.WriteLine("ERROR:difference-boundary-ms is not integer.");
            }
            // Unlike the check above, a bad value here stops the program.
            if (!Int32.TryParse(data["config"]["frame-skip-constant"], out frame_skip_constant))
            {
                System.Console.WriteLine("ERROR:frame-skip-constant is not integer.");
                return;
            }
            switch (RES)
            {
                case "72p":
                    resolution = _72p;
                    break;
                case "144p":
                    resolution = _144p;
                    break;
                case "240p":
                    resolution = _240p;
                    break;
                case "360p":
                    resolution = _360p;
                    break;
                case "480p":
                    resolution = _480p;
                    break;
                case "720p":
                    resolution = _720p;
                    break;
                case "1080p":
                    resolution = _1080p;
                    break;
                case "4k":
                    resolution = _4k;
                    break;
                // Any text not listed above ends the program before a video is opened.
                default:
                    System.Console.WriteLine("ERROR:resolution is invalid.");
                    return;
            }

            // With no argument the path is read from the console, and every double quote is
            // removed so a quoted path still resolves.
            if(args.Length == 0)
            { 
            System.Console.WriteLine("Welcome to Ascii Player.");
                System.Console.Write("VIDEO PATH:");
                string VideoPath = System.Console.ReadLine().Replace("\"", "");
                RunAsciiPlayer(VideoPath);
            return;
            }
            // Only the first argument is used; any others are ignored.
            RunAsciiPlayer(args[0]);
        }

        /// <summary>
        /// Plays one file end to end: audio runs on its own while this thread draws frames and
        /// steers the video to follow the audio clock.
        /// </summary>
        private static void RunAsciiPlayer(string VideoPath)
        {
            // Checked first, so a missing path only prints a message and nothing is opened.
            if (!File.Exists(VideoPath))
            {
                System.Console.WriteLine("ERROR:" + VideoPath + "is not exist.");
                return;
            }
            // Both using blocks dispose the audio output and reader when playback ends, including
            // when an exception is thrown.
            using (var audioOutput = new WasapiOut())
            {
                using (var audioInput = new MediaFoundationReader(VideoPath))
                {
                    // MediaFoundationReader decodes the audio of the same file that VideoCapture
                    // opens separately below, so the two streams share no clock except through the
                    // sync check.
                    audioOutput.Init(audioInput);
                    OpenCvSharp.VideoCapture video = new OpenCvSharp.VideoCapture(VideoPath);
                    Mat frame = new Mat();
                    // The frame count drives the main loop, which counts skipped frames as well as
                    // drawn ones.
                    double frameCount = video.Get(VideoCaptureProperties.FrameCount);
                    Size resolution_org = new Size(video.Get(VideoCaptureProperties.FrameWidth), video.Get(VideoCaptureProperties.FrameHeight));
                    // Scaling happens only when sizes differ, e.g. a 1280x720 source with the 72p
                    // setting is scaled to 128x72 on every drawn frame.
                    bool resize = resolution != resolution_org;

                    // AutoFlush is off so a whole frame plus any sync message reaches the console
                    // in the single flush at the end of each drawn frame.
                    StreamWriter writer = new StreamWriter(System.Console.OpenStandardOutput())
                    {
                        AutoFlush = false
                    };

                    // Number of upcoming frames to read and discard without drawing.
                    int skip_frames = 0;

                    // Audio starts before the first frame is read so its position can serve as the
                    // reference clock.
                    audioOutput.Play();
                    for (int i = 0; i < frameCount; i++)
                    {
                        // Every frame is read, even one that will be skipped, so the capture
                        // position keeps advancing with the loop.
                        video.Read(frame);
                        if (skip_frames == 0)
                        {
                            // Resize returns a new Mat, so frame is reassigned and the next Read
                            // fills that Mat.
                            if (resize) frame = frame.Resize(resolution);
                            // OpenCV stores pixels as BGR, so Item0 is blue, Item1 green and Item2
                            // red.
                            var indexer = frame.GetGenericIndexer<Vec3b>();

                            StringBuilder line_builder = new StringBuilder();
                            for (int y = 0; y < resolution.Height; y++)
                            {
                                for (int x = 0; x < resolution.Width; x++)
                                {

                                    Vec3b value = indexer[y, x];
                                    // Rec. 709 luma weights applied to red, green and blue give a
                                    // value from 0 to 255; pure white gives 255 and pure red
                                    // (0,0,255 in BGR) gives about 54.2.
                                    double brightness = 0.2126 * value.Item2 + 0.7152 * value.Item1 + 0.0722 * value.Item0;

                                    // Brightness is split into bands of 8 (the first is 0 to below
                                    // 7, the last is 239 and up), each mapped to two characters
                                    // that use more ink as light rises; pure red at 54.2 lands in
                                    // the 47–55 band and becomes "::".
                                    if (brightness >= 0 && brightness < 7)
                                    {
                                        line_builder.Append("  ");
                                    }
                                    else if (brightness >= 7 && brightness < 15)
                                    {
                                        line_builder.Append(". ");
                                    }
                                    else if (brightness >= 15 && brightness < 23)
                                    {
                                        line_builder.Append("..");
                                    }
                                    else if (brightness >= 23 && brightness < 31)
                                    {
                                        line_builder.Append(".-");
                                    }
                                    else if (brightness >= 31 && brightness < 39)
                                    {
                                        line_builder.Append("--");
                                    }
                                    else if (brightness >= 39 && brightness < 47)
                                    {
                                        line_builder.Append("-:");
                                    }
                                    else if (brightness >= 47 && brightness < 55)
                                    {
                                        line_builder.Append("::");
                                    }
                                    else if (brightness >= 55 && brightness < 63)
                                    {
                                        line_builder.Append(":*");
                                    }
                                    else if (brightness >= 63 && brightness < 71)
                                    {
                                        line_builder.Append("**");
                                    }
                                    else if (brightness >= 71 && brightness < 79)
                                    {
                                        line_builder.Append("*!");
                                    }
                                    else if (brightness >= 79 && brightness < 87)
                                    {
                                        line_builder.Append("!!");
                                    }
                                    else if (brightness >= 87 && brightness < 95)
                                    {
                                        line_builder.Append("!|");
                                    }
                                    else if (brightness >= 95 && brightness < 103)
                                    {
                                        line_builder.Append("||");
                                    }
                                    else if (brightness >= 103 && brightness < 111)
                                    {
                                        line_builder.Append("|}");
                                    }
                                    else if (brightness >= 111 && brightness < 119)
                                    {
                                        line_builder.Append("{}");
                                    }
                                    else if (brightness >= 119 && brightness < 127)
                                    {
                                        line_builder.Append("{]");
                                    }
                                    else if (brightness >= 127 && brightness < 135)
                                    {
                                        line_builder.Append("[]");
                                    }
                                    else if (brightness >= 135 && brightness < 143)
                                    {
                                        line_builder.Append("[>");
                                    }
                                    else if (brightness >= 143 && brightness < 151)
                                    {
                                        line_builder.Append(">>");
                                    }
                                    else if (brightness >= 151 && brightness < 159)
                                    {
                                        line_builder.Append(">=");
                                    }
                                    else if (brightness >= 159 && brightness < 167)
                                    {
                                        line_builder.Append("==");
                                    }
                                    else if (brightness >= 167 && brightness < 175)
                                    {
                                        line_builder.Append("=%");
                                    }
                                    else if (brightness >= 175 && brightness < 183)
                                    {
                                        line_builder.Append("%%");
                                    }
                                    else if (brightness >= 183 && brightness < 191)
                                    {
                                        line_builder.Append("%@");
                                    }
                                    else if (brightness >= 191 && brightness < 199)
                                    {
                                        line_builder.Append("@@");
                                    }
                                    else if (brightness >= 199 && brightness < 207)
                                    {
                                        line_builder.Append("@\\");
                                    }
                                    else if (brightness >= 207 && brightness < 215)
                                    {
                                        line_builder.Append("\\\\");
                                    }
                                    else if (brightness >= 215 && brightness < 223)
                                    {
                                        line_builder.Append("\\$");
                                    }
                                    else if (brightness >= 223 && brightness < 231)
                                    {
                                        line_builder.Append("$$");
                                    }
                                    else if (brightness >= 231 && brightness < 239)
                                    {
                                        line_builder.Append("$#");
                                    }
                                    else if (brightness >= 239)
                                    {
                                        line_builder.Append("##");
                                    }
                                }
                                // One newline per pixel row, so each text row is twice the pixel
                                // width, e.g. 256 characters at 72p.
                                line_builder.AppendLine();
                            }
                            // Console output is pointed at the buffered writer, so the frame and
                            // any sync message below are collected until the flush.
                            System.Console.SetOut(writer);
                            // Each frame starts at the top-left corner and overwrites the previous
                            // one instead of scrolling.
                            System.Console.SetCursorPosition(0, 0);
                            System.Console.WriteLine(line_builder.ToString());
                            int POS_MSEC = video.PosMsec;
                            double NA_PoS = audioOutput.GetPositionTimeSpan().TotalMilliseconds;

                            // Positive means the video is ahead of the audio: video at 1000 ms and
                            // audio at 950 ms gives 50, which exceeds the default 30, so the loop
                            // sleeps 50 ms.
                            double diff = POS_MSEC - NA_PoS;
                            if (Math.Abs(diff) > difference_boundary_ms)
                            {
                                if (diff >= 0)
                                {
                                    // Sleeping blocks the loop so the audio catches up before the
                                    // next frame is read.
                                    Thread.Sleep((int)diff);
                                    System.Console.WriteLine("waited sound for " + ((int)diff).ToString() + "ms!");
                                }
                                else
                                {
                                    // The video is behind, so frames are dropped instead: audio at
                                    // 1100 ms and video at 1000 ms gives 100 / 20 = 5 frames. The
                                    // count is truncated and adds to any frames still pending.
                                    skip_frames += (int)(Math.Abs(diff) / frame_skip_constant);
                                    System.Console.WriteLine("add " + ((int)(Math.Abs(diff) / frame_skip_constant)).ToString() + " skip frames!");
                                }

                            }
                            // One flush per drawn frame sends the frame text and any sync message
                            // together.
                            System.Console.Out.Flush();
                        }
                        else
                        {
                            // A skipped frame is discarded without drawing or a sync check, which
                            // lets the video catch up with the audio.
                            skip_frames--;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Directory of the running assembly, so config.ini and readme.txt sit beside the program,
        /// not in the current working directory.
        /// </summary>
        static String AppPath() => Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
    }
}

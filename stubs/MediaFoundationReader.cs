// Replacement for NAudio's MediaFoundationReader (package NAudio.Wasapi), which decodes a file's sound
// through Windows Media Foundation. Here Debian's ffmpeg decodes the sound track to 16-bit stereo 44.1 kHz PCM.
using System.Diagnostics;
using System.IO;

namespace NAudio.Wave
{
    public class MediaFoundationReader : RawSourceWaveStream
    {
        /// <summary>
        /// Unlike NAudio's reader, which decodes as it is read and keeps the file's own sample rate
        /// and channels, this stub decodes the whole track into memory first.
        /// </summary>
        public MediaFoundationReader(string file) : base(Decode(file), new WaveFormat(44100, 16, 2))
        {
        }

        private static Stream Decode(string file)
        {
            ProcessStartInfo info = new ProcessStartInfo("ffmpeg")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            foreach (string arg in new[] { "-nostdin", "-v", "error", "-i", file, "-vn", "-f", "s16le", "-ac", "2", "-ar", "44100", "-" })
            {
                info.ArgumentList.Add(arg);
            }
            using (Process ffmpeg = Process.Start(info))
            {
                var error = ffmpeg.StandardError.ReadToEndAsync();
                MemoryStream pcm = new MemoryStream();
                ffmpeg.StandardOutput.BaseStream.CopyTo(pcm);
                ffmpeg.WaitForExit();
                if (ffmpeg.ExitCode != 0 || pcm.Length == 0)
                {
                    throw new InvalidDataException("ffmpeg could not decode a sound track from " + file + ": " + error.Result);
                }
                pcm.Position = 0;
                return pcm;
            }
        }
    }
}

// Stand-in for NAudio's WasapiOut (package NAudio.Wasapi), the output to the Windows audio device,
// which does not exist here. After Play() it takes the samples from the provider in real time
// and sends them to no speaker; GetPosition() gives the bytes played so far, the sound's clock.
using System;
using System.Diagnostics;
using System.Threading;

namespace NAudio.Wave
{
    public class WasapiOut : IWavePosition, IDisposable
    {
        private IWaveProvider provider;
        private Thread thread;
        private long position;
        private volatile bool stopped;

        public WaveFormat OutputWaveFormat => provider.WaveFormat;

        public void Init(IWaveProvider waveProvider)
        {
            provider = waveProvider;
        }

        public void Play()
        {
            thread = new Thread(PlayThread) { IsBackground = true };
            thread.Start();
        }

        public long GetPosition() => Interlocked.Read(ref position);

        private void PlayThread()
        {
            WaveFormat format = provider.WaveFormat;
            // 10 ms of samples a read, whole blocks only
            byte[] buffer = new byte[format.AverageBytesPerSecond / 100 / format.BlockAlign * format.BlockAlign];
            Stopwatch clock = Stopwatch.StartNew();
            long played = 0;
            while (!stopped)
            {
                int read = provider.Read(buffer, 0, buffer.Length);
                // Running out of samples just ends the thread; NAudio's WasapiOut also raises
                // PlaybackStopped, which this stub lacks.
                if (read <= 0) break;
                played += read;
                long wait = played * 1000 / format.AverageBytesPerSecond - clock.ElapsedMilliseconds;
                if (wait > 0) Thread.Sleep((int)wait);
                Interlocked.Exchange(ref position, played);
            }
        }

        public void Dispose()
        {
            stopped = true;
            thread?.Join();
        }
    }
}

// Stand-in for the BASS audio library's .NET wrapper (Un4seen.Bass), which no registry here serves.
// It holds only the members that PelnoLix calls. Streams are decoded for real (NLayer) and their
// spectrum is computed for real (MathNet.Numerics), but the sound device is not rebuilt: a channel
// plays nothing aloud and only keeps time with a clock. It stays unregistered whatever it is given.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Numerics;
using MathNet.Numerics;
using MathNet.Numerics.IntegralTransforms;
using NLayer;

namespace Un4seen.Bass
{
    public enum BASSData
    {
        BASS_DATA_FFT8192 = unchecked((int)0x80000005)
    }

    public static class BassNet
    {
        /// <summary>The licence step: the stand-in checks no key and stays unregistered.</summary>
        public static void Registration(string email, string registrationKey)
        {
        }
    }

    public static class Bass
    {
        private const int FftSize = 8192;

        private class Channel
        {
            public float[] Mono;
            public int Rate, Channels;
            public Stopwatch Clock = new Stopwatch();

            public long Frame => Math.Min(Mono.Length, (long)(Clock.Elapsed.TotalSeconds * Rate));
        }

        private static readonly Dictionary<int, Channel> streams = new Dictionary<int, Channel>();
        private static int lastHandle;

        public static bool BASS_Init(int device, int freq, int flags, IntPtr win)
        {
            Console.Error.WriteLine("Bass.Net is unregistered; the stand-in device plays nothing aloud.");
            return true;
        }

        public static bool BASS_Stop()
        {
            foreach (Channel s in streams.Values)
                s.Clock.Stop();
            return true;
        }

        public static bool BASS_Free()
        {
            streams.Clear();
            return true;
        }

        /// <summary>Decodes the whole MP3; returns 0 when it is missing or can't be decoded.</summary>
        public static int BASS_StreamCreateFile(string file, long offset, long length, int flags)
        {
            var s = new Channel();
            var mono = new List<float>();
            try
            {
                using (var mp3 = new MpegFile(file.Replace('\\', Path.DirectorySeparatorChar)))
                {
                    s.Rate = mp3.SampleRate;
                    s.Channels = mp3.Channels;
                    var buffer = new float[4096 * s.Channels];
                    int read;
                    while ((read = mp3.ReadSamples(buffer, 0, buffer.Length)) > 0)
                    {
                        for (int i = 0; i + s.Channels <= read; i += s.Channels)
                        {
                            float sum = 0f;
                            for (int c = 0; c < s.Channels; c++)
                                sum += buffer[i + c];
                            mono.Add(sum / s.Channels);
                        }
                    }
                }
            }
            catch (Exception)
            {
                return 0;
            }
            if (mono.Count == 0)
                return 0;
            s.Mono = mono.ToArray();
            streams[++lastHandle] = s;
            return lastHandle;
        }

        public static bool BASS_StreamFree(int handle)
        {
            return streams.Remove(handle);
        }

        public static bool BASS_ChannelPlay(int handle, bool restart)
        {
            if (!streams.TryGetValue(handle, out Channel s))
                return false;
            if (restart)
                s.Clock.Restart();
            else
                s.Clock.Start();
            return true;
        }

        public static bool BASS_ChannelStop(int handle)
        {
            if (!streams.TryGetValue(handle, out Channel s))
                return false;
            s.Clock.Stop();
            return true;
        }

        /// <summary>Bytes played so far, as 16-bit samples times channels; -1 for a bad handle.</summary>
        public static long BASS_ChannelGetPosition(int handle)
        {
            return streams.TryGetValue(handle, out Channel s) ? s.Frame * s.Channels * 2 : -1;
        }

        public static long BASS_ChannelGetLength(int handle)
        {
            return streams.TryGetValue(handle, out Channel s) ? (long)s.Mono.Length * s.Channels * 2 : -1;
        }

        /// <summary>With BASS_DATA_FFT8192, writes the magnitudes of the first 4096 bins of the
        /// Hann-windowed 8192 samples at the current position; a full-scale sine gives about 1.</summary>
        public static int BASS_ChannelGetData(int handle, float[] buffer, int length)
        {
            if (!streams.TryGetValue(handle, out Channel s) || length != (int)BASSData.BASS_DATA_FFT8192)
                return -1;
            double[] window = Window.Hann(FftSize);
            var data = new Complex[FftSize];
            long start = s.Frame;
            for (int n = 0; n < FftSize; n++)
            {
                long j = start + n;
                data[n] = j < s.Mono.Length ? s.Mono[j] * window[n] : 0.0;
            }
            Fourier.Forward(data, FourierOptions.Matlab);
            for (int k = 0; k < FftSize / 2; k++)
                buffer[k] = (float)(data[k].Magnitude * 4 / FftSize);
            return FftSize / 2 * sizeof(float);
        }
    }
}

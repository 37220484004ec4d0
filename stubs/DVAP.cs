// Stand-in for the DVAP radio device, which can't be had here and whose protocol is not in
// these files. It is compiled into the radio client: every frame that would go to the device's
// analog output is written to a WAV file instead, so a run can hear and measure what came out.
using NAudio.Wave;
using System;

namespace peanut
{
    class DVAP
    {
        /// <summary>
        /// The WAV file the frames go to, 8 kHz 16-bit mono.
        /// </summary>
        public static string wavPath = "dvap.wav";

        static WaveFileWriter writer;
        static readonly object sync = new object();

        public static void makePCM_Analog(byte[] pcm)
        {
            lock (sync)
            {
                if (writer == null)
                    writer = new WaveFileWriter(wavPath, new WaveFormat(8000, 16, 1));
                writer.Write(pcm, 0, pcm.Length);
                writer.Flush();
            }
        }

        public static void close()
        {
            lock (sync)
            {
                writer?.Dispose();
                writer = null;
            }
        }

        /// <summary>
        /// One 20 ms frame (160 samples) of a sine tone at the given frequency.
        /// </summary>
        public static byte[] beepie(int frequency)
        {
            byte[] pcm = new byte[320];
            for (int i = 0; i < 160; i++)
            {
                short sample = (short)(8000 * Math.Sin(2 * Math.PI * frequency * i / 8000.0));
                pcm[2 * i] = (byte)sample;
                pcm[2 * i + 1] = (byte)(sample >> 8);
            }
            return pcm;
        }
    }
}

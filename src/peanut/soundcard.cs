using NAudio.Wave;
using System;
using System.Windows.Forms;

namespace peanut
{
    /// <summary>
    /// The sound card through NAudio: plays 8 kHz 16-bit mono frames and records them in 20 ms
    /// frames for push to talk. A device that does not open is reported once and then left alone.
    /// </summary>
    class soundcard
    {
        static readonly WaveFormat format = new WaveFormat(8000, 16, 1);
        static WaveOutEvent waveOut;
        static BufferedWaveProvider buffer;
        static WaveInEvent waveIn;
        static bool playFailed = false;

        public static void play(byte[] pcm)
        {
            if (playFailed)
                return;
            try
            {
                if (waveOut == null)
                {
                    buffer = new BufferedWaveProvider(format) { DiscardOnBufferOverflow = true };
                    waveOut = new WaveOutEvent { DeviceNumber = information.playDevice };
                    waveOut.Init(buffer);
                    waveOut.Play();
                }
                buffer.AddSamples(pcm, 0, pcm.Length);
            }
            catch (Exception e)
            {
                playFailed = true;
                waveOut = null;
                MessageBox.Show("Error: can't play on the sound card. " + e.Message);
            }
        }

        /// <summary>
        /// Records 20 ms frames (320 bytes) and sends each with createNetworkpacket.
        /// </summary>
        public static bool startRecording()
        {
            try
            {
                waveIn = new WaveInEvent { DeviceNumber = information.recDevice, WaveFormat = format, BufferMilliseconds = 20 };
                waveIn.DataAvailable += (s, e) =>
                {
                    if (e.BytesRecorded >= 320)
                        udpConnection.createNetworkpacket(e.Buffer);
                };
                waveIn.StartRecording();
                return true;
            }
            catch (Exception e)
            {
                waveIn = null;
                MessageBox.Show("Error: can't record from the sound card. " + e.Message);
                return false;
            }
        }

        public static void stopRecording()
        {
            if (waveIn != null)
            {
                waveIn.StopRecording();
                waveIn.Dispose();
                waveIn = null;
            }
        }
    }
}

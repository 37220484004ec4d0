/*
 * Buffers incoming PCM packets and plays one per 20 ms tick of a periodic Timer, sending each to
 * the DVAP or the soundcard according to information.m_device. Playback holds off until
 * releaseQueueAt packets are queued, then continues until newQso resets it.
 */
using System.Collections.Generic;

namespace peanut
{
    class VoiceQueue
    {
        private static Queue<byte[]> q = new Queue<byte[]>();
        /// <summary>
        /// Once set it stays set even if the queue empties, so later packets play as soon as they
        /// arrive.
        /// </summary>
        private static bool releaseQueue = false;

        private static Timer aTimer;
        private static int releaseQueueAt = 10;       // depending on OS, 10 packages of 20ms is prefilled

        public static void newQso()
        {
            q.Clear();
            releaseQueue = false;
        }

        public static void voiceIn(byte[] PCM)
        {
            q.Enqueue(PCM);
        }

        public static void startDequeue()
        {
            aTimer = new Timer();
            aTimer.Tick += new System.EventHandler(RunEvent);
            aTimer.Resolution = 1;
            // Matches the 20 ms length of each packet.
            aTimer.Period = 20;
            aTimer.Mode = TimerMode.Periodic;
            aTimer.Start();
        }

        public static void stopDequeue()
        {
            q.Clear();

            if (aTimer != null)
            {
                aTimer.Stop();
                aTimer.Dispose();
            }
        }

        private static void RunEvent(object sender, System.EventArgs e)
        {
            if (q.Count >= releaseQueueAt) //start playing audio if queue has X voice packages stored
                releaseQueue = true;

            // Device values other than DVAP and SOUNDCARD dequeue nothing.
            if ((q.Count > 0) && releaseQueue)
            {
                switch (information.m_device)
                {
                    case information.DEVICE.DVAP:
                        DVAP.makePCM_Analog(q.Dequeue());
                        break;

                    case information.DEVICE.SOUNDCARD:
                        soundcard.play(q.Dequeue());
                        break;
                }
            }
        }
    }
}

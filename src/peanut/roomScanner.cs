using System;

namespace peanut
{
    /// <summary>
    /// Steps through the rooms in information.roomScan, telling the reflector each one in turn;
    /// incoming voice pauses the scan so the QSO can be heard out.
    /// </summary>
    class roomScanner
    {
        const int STEP = 5000;      // ms in each room
        const int PAUSE = 10000;    // ms after the last voice frame

        static System.Threading.Timer scanTimer;
        static DateTime pausedUntil = DateTime.MinValue;
        static int next = 0;

        public static void startScanning()
        {
            if (scanTimer == null)
                scanTimer = new System.Threading.Timer(scan, null, STEP, STEP);
        }

        public static void pauseScanning()
        {
            pausedUntil = DateTime.Now.AddMilliseconds(PAUSE);
        }

        static void scan(object state)
        {
            if (information.roomScan.Count == 0 || DateTime.Now < pausedUntil)
                return;
            next = next % information.roomScan.Count;
            information.m_rooms = information.roomScan[next++];
            udpConnection.pongRoom();
        }
    }
}

using System.Threading;

namespace peanut
{
    /// <summary>
    /// Dashboard state: every RX or TX call sets information.m_qsoStatus and restarts a hang
    /// time; once frames stop coming for that long the state falls back to IDLE.
    /// </summary>
    static class TimerRXTX
    {
        const int HANGTIME = 300;   // ms, 15 frames of 20 ms

        static readonly System.Threading.Timer idle = new System.Threading.Timer(toIdle);

        public static void RX()
        {
            set(information.QSOSTATUS.RX);
        }

        public static void TX()
        {
            set(information.QSOSTATUS.TX);
        }

        static void set(information.QSOSTATUS status)
        {
            information.m_qsoStatus = status;
            idle.Change(HANGTIME, Timeout.Infinite);
        }

        static void toIdle(object state)
        {
            information.m_qsoStatus = information.QSOSTATUS.IDLE;
        }
    }
}

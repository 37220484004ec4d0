using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms;

namespace peanut {
    /// <summary>
    /// VoiceQueue uses Periodic for its 20 ms playout tick.
    /// </summary>
    public enum TimerMode { OneShot, Periodic };

    public struct TimerCaps {
        public int periodMin;
        public int periodMax;
    }
}

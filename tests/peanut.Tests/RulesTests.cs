/*
 * Checks two behaviours against a local Reflector: a refused login that the watchdog retries, and
 * voice playout that holds back until ten frames are queued. udpConnection's private static fields
 * udpClient and aTimer are read through reflection, so renaming either field breaks these tests.
 */
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;

namespace peanut.Tests
{
    public class RulesTests
    {
        [Fact]
        public void RefusedLoginIsShownAndTheWatchdogLogsInAgainAfter15Seconds_AlsoAfterAFailedConnect()
        {
            information.call = "PA1REF";
            using (var reflector = new Reflector("--refuse PA1REF"))
            {
                udpConnection.startServer("127.0.0.1", Reflector.PORT);
                Reflector.Assert(() => udpConnection.StatusTexthost == "Connection refused ", "REFU not shown");
                // The first socket is kept so that, once the watchdog has reconnected, the test
                // can see it was closed.
                var first = field("udpClient") as UdpClient;
                // Sleeping 14000 ms and still seeing one login, then a second within the next 8000
                // ms, places the new login between 14 and 22 seconds after start.
                Thread.Sleep(14000);
                Assert.Equal(1, reflector.Count("LOGIN from PA1REF"));
                Reflector.Assert(() => reflector.Count("LOGIN from PA1REF") == 2, "no login again", 8000);
                // The socket the watchdog replaced is closed.
                Assert.Null(first.Client);
                udpConnection.stopServer();
            }

            // The client's IPv4 socket cannot connect to an IPv6 address.
            Assert.False(udpConnection.startServer("::1", Reflector.PORT));
            Assert.StartsWith("host: ", udpConnection.StatusTexthost);
            // A timer that still exists after a failed connect means the watchdog keeps retrying
            // there too.
            Assert.NotNull(field("aTimer"));
            udpConnection.stopServer();
        }

        /// <summary>
        /// GetField returns null for a name that is missing or not private static, so GetValue then
        /// throws.
        /// </summary>
        static object field(string name) =>
            typeof(udpConnection).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        [Fact]
        public void PlayoutWaitsForTenFramesThenPlaysOneEvery20Ms()
        {
            information.m_device = information.DEVICE.DVAP;
            DVAP.wavPath = Path.GetTempFileName();
            VoiceQueue.newQso();
            VoiceQueue.startDequeue();
            for (int i = 0; i < 9; i++)
                VoiceQueue.voiceIn(new byte[320]);
            // Nine frames of 320 bytes are one short of the threshold, so after 200 ms nothing may
            // have been played.
            Thread.Sleep(200);
            Assert.False(File.Exists(DVAP.wavPath) && new FileInfo(DVAP.wavPath).Length > 0);
            VoiceQueue.voiceIn(new byte[320]);
            Thread.Sleep(100);
            VoiceQueue.stopDequeue();
            DVAP.close();
            using (var played = new NAudio.Wave.WaveFileReader(DVAP.wavPath))
                Assert.InRange(played.Length / 320, 1, 9);
        }
    }
}

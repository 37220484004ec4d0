/*
 * Runs the client's static connection, room, master and voice code against the reflector process
 * that the whole class shares, with Peer acting as another station. The constructor sets the
 * static information fields again before every test, because tests change them and the client
 * keeps them. Dispose disconnects and then waits for the TX or RX state to lapse. Voice frames are
 * 350-byte DPCM datagrams built by frame. Anything that arrives on other threads is awaited with
 * Reflector.Assert rather than read at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace peanut.Tests
{
    public class ReflectorTests : IClassFixture<Reflector>, IDisposable
    {
        readonly Reflector reflector;

        public ReflectorTests(Reflector reflector)
        {
            this.reflector = reflector;
            information.call = "PA1ABC";
            information.ipaddress = "127.0.0.1";
            information.port = Reflector.PORT;
            information.m_rooms = "ENGLISH";
            information.appVersion = "1.0.0";
            // With dmrid and USTRUST at 0, the room list lacks DMRLINK and USA, as the room tests
            // show.
            information.dmrid = 0;
            information.USTRUST = 0;
            information.m_device = information.DEVICE.DVAP;
        }

        public void Dispose()
        {
            udpConnection.stopServer();
            Thread.Sleep(400);   // the TX or RX state runs out
        }

        void connect()
        {
            udpConnection.startServer(information.ipaddress, information.port);
            // The status must match exactly, trailing space included. Then the room is announced
            // with a PONG, which the reflector logs.
            Reflector.Assert(() => udpConnection.StatusTexthost == "Connected to host ", "not connected");
            udpConnection.pongRoom();
            Reflector.Assert(() => reflector.Logged("PONG PA1ABC room " + information.m_rooms), "room not told");
        }

        static byte[] frame(string call, byte session, byte type, byte fill, string room = "ENGLISH")
        {
            var voice = new byte[350];
            // The header is DPCM plus the call and room padded to 8 each, 4 + 8 + 8 = 20 bytes.
            // Byte 28 is the frame type, byte 29 the session, and bytes 30 to 349 are 320 bytes of
            // audio filled with one value.
            Encoding.ASCII.GetBytes("DPCM" + call.PadLeft(8) + room.PadLeft(8)).CopyTo(voice, 0);
            voice[28] = type;
            voice[29] = session;
            for (int i = 30; i < 350; i++)
                voice[i] = fill;
            return voice;
        }

        [Fact]
        public void ConnectLogsInSendsInfoAnswersPingAndLogsOut()
        {
            var shown = new List<string>();
            // Status changes can be raised on another thread, so the list is locked.
            EventHandler show = (s, e) => { lock (shown) shown.Add(udpConnection.StatusTexthost); };
            udpConnection.StatusTextChangedhost += show;
            information.m_rooms = "DUTCH";
            udpConnection.startServer(information.ipaddress, information.port);
            // After the ACK the client sends INFO by itself. It answers the reflector's PING with
            // a PONG for the room chosen before connecting.
            Reflector.Assert(() => reflector.Logged("INFO from PA1ABC: PA1ABC WINDOWS 1.0"), "no INFO after ACK");
            Reflector.Assert(() => reflector.Logged("PONG PA1ABC room DUTCH"), "PING not answered");
            udpConnection.stopServer();
            Reflector.Assert(() => reflector.Logged("LOGOUT PA1ABC"), "no LOGOUT");
            udpConnection.StatusTextChangedhost -= show;
            // The first three texts give the order of connecting, and after stopServer the last
            // must be Disconnected.
            Assert.Equal(new[] { "Connecting...", "Connecting to host ", "Connected to host " }, shown.Take(3));
            Assert.Equal("Disconnected", shown.Last());
        }

        [Fact]
        public void RoomsComeFilteredWithCountriesAndChoosingOneTellsTheReflector()
        {
            var loaded = new ManualResetEventSlim();
            EventHandler done = (s, e) => loaded.Set();
            getRooms.StatusRoomsChanged += done;
            // loadRooms finishes in the background and raises StatusRoomsChanged, so the test
            // waits on it for up to 5 s.
            getRooms.loadRooms();
            Assert.True(loaded.Wait(5000));
            Assert.Equal(new[] { "DUTCH", "ENGLISH", "LOCAL1", "LOCAL2" }, getRooms.StatusRooms);
            Assert.Equal(new[] { "ALL", "GB", "NL", "PEANUT" }, getRooms.StatusCountries);
            // Each country maps to its rooms: PEANUT holds only the LOCAL rooms, while NL also
            // holds DUTCH.
            Assert.Equal(new[] { "LOCAL1", "LOCAL2" }, getRooms.getRoomsByCountry("PEANUT"));
            Assert.Equal(new[] { "DUTCH", "LOCAL1", "LOCAL2" }, getRooms.getRoomsByCountry("NL"));
            Assert.Equal("Nederlandstalige room", getRooms.getRoomDescription("DUTCH"));

            loaded.Reset();
            // loadRoomNames reports through the same event and must end with 6 rooms rather than
            // 4.
            getRooms.loadRoomNames();
            Assert.True(loaded.Wait(5000));
            getRooms.StatusRoomsChanged -= done;
            Assert.Equal(6, getRooms.StatusRooms.Count);

            connect();
            // Changing room only needs another pongRoom with the new name.
            information.m_rooms = "LOCAL1";
            udpConnection.pongRoom();
            Reflector.Assert(() => reflector.Logged("PONG PA1ABC room LOCAL1"), "room not told");
        }

        [Fact]
        public void DmrAndUsTrustRoomsNeedDmrIdAndUsTrust()
        {
            // With a DMR id and USTRUST set, the DMRLINK and USA rooms and the country US are
            // added to what the room test sees without them.
            information.dmrid = 2040001;
            information.USTRUST = 1;
            var loaded = new ManualResetEventSlim();
            EventHandler done = (s, e) => loaded.Set();
            getRooms.StatusRoomsChanged += done;
            getRooms.loadRooms();
            Assert.True(loaded.Wait(5000));
            getRooms.StatusRoomsChanged -= done;
            Assert.Contains("DMRLINK", getRooms.StatusRooms);
            Assert.Contains("USA", getRooms.StatusRooms);
            Assert.Contains("US", getRooms.StatusCountries);
        }

        [Fact]
        public void MastersAreListedAndChoosingOneConnectsToIt()
        {
            Properties.Settings.Default.mastersUrl = "http://127.0.0.1/masters.json";
            // masterList is static, so it is cleared first to drop entries from earlier runs.
            information.masterList.Clear();
            getPeanutMasters.getMasters();
            // Item3 is the master's name. searchName maps an address back to its index, and the
            // local master comes first.
            Assert.Equal(new[] { "LOCAL", "TESTMASTER", "SECOND" }, information.masterList.Select(m => m.Item3));
            Assert.Equal(0, getPeanutMasters.searchName("127.0.0.1"));

            // searchNr(1) gives the address of the second master, and Item2 gives its port as
            // text.
            information.ipaddress = getPeanutMasters.searchNr(1);
            information.port = int.Parse(information.masterList[1].Item2);
            connect();
        }

        [Fact]
        public void ReceivedVoiceShowsTheCallerAndPlaysThroughTheQueueToTheDevice()
        {
            // The device writes what it plays to a temporary WAV file, which is read back at the
            // end.
            DVAP.wavPath = Path.GetTempFileName();
            VoiceQueue.startDequeue();
            connect();
            using (var peer = new Peer("PD2XYZ", "ENGLISH"))
            {
                // 12 voice frames in session 42, 20 ms apart, each filled with its own number from
                // 1 to 12.
                for (byte i = 0; i < 12; i++)
                {
                    peer.Send(frame("PD2XYZ", 42, 1, (byte)(i + 1)));
                    Thread.Sleep(20);
                }
                // The caller is shown right-aligned in 8 characters, so PD2XYZ gets two leading
                // spaces.
                Reflector.Assert(() => udpConnection.StatusTextcall == "  PD2XYZ", "caller not shown");
                Assert.Equal(information.QSOSTATUS.RX, information.m_qsoStatus);
                // Type 16 ends the QSO and clears the caller.
                peer.Send(frame("PD2XYZ", 42, 16, 0));
                Reflector.Assert(() => udpConnection.StatusTextcall == "", "caller not cleared");
            }
            // The pause lets the queue drain and the RX state lapse before the device closes.
            Thread.Sleep(400);
            VoiceQueue.stopDequeue();
            DVAP.close();
            Reflector.Assert(() => information.m_qsoStatus == information.QSOSTATUS.IDLE, "RX state stays");

            var played = new NAudio.Wave.WaveFileReader(DVAP.wavPath);
            var pcm = new byte[played.Length];
            played.Read(pcm, 0, pcm.Length);
            played.Dispose();
            // 13 × 320 bytes are the 12 voice frames plus the end frame's 320 zero bytes. The
            // starts of frames 0, 1, 11 and 12 read 1, 2, 12 and 0, so order is kept and nothing
            // is lost.
            Assert.Equal(13 * 320, pcm.Length);
            Assert.Equal(new byte[] { 1, 2, 12, 0 }, new[] { pcm[0], pcm[320], pcm[11 * 320], pcm[12 * 320] });
        }

        [Fact]
        public void OnlyANewSessionIdStartsANewQsoAndShortOrTxFramesAreDropped()
        {
            connect();
            using (var peer = new Peer("PD2XYZ", "ENGLISH"))
            {
                peer.Send(frame("PD2XYZ", 50, 1, 1));
                Reflector.Assert(() => udpConnection.StatusTextcall == "  PD2XYZ", "caller not shown");
                // Another call in the same session 50 does not take over the QSO. A 349-byte frame
                // is dropped even though it brings a new session 51.
                peer.Send(frame("PD3OTH", 50, 1, 1));
                peer.Send(frame("PD4SHO", 51, 1, 1).Take(349).ToArray());
                Thread.Sleep(500);   // the RX state runs out before TX is set
                Assert.Equal("  PD2XYZ", udpConnection.StatusTextcall);

                // While this client transmits, a frame with a new session is ignored. Once the TX
                // state lapses, session 53 starts a QSO for PD3OTH.
                TimerRXTX.TX();
                peer.Send(frame("PD5TXX", 52, 1, 1));
                Thread.Sleep(100);
                Assert.Equal("  PD2XYZ", udpConnection.StatusTextcall);
                Thread.Sleep(400);
                peer.Send(frame("PD3OTH", 53, 1, 1));
                Reflector.Assert(() => udpConnection.StatusTextcall == "  PD3OTH", "new QSO not shown");
            }
        }

        [Fact]
        public void SentVoiceReachesTheRoomWithMessageAndPositionFirst()
        {
            information.message = "HELLO ROOM";
            information.sendGPS = true;
            information.lat = "52.1234567N";
            information.lon = "004.1234567E";
            information.dmrid = 0x123456;
            connect();
            using (var peer = new Peer("PD2XYZ", "ENGLISH"))
            {
                var pcm = Enumerable.Repeat((byte)9, 320).ToArray();
                for (int i = 0; i < 3; i++)
                    udpConnection.createNetworkpacket(pcm);
                Assert.Equal(information.QSOSTATUS.TX, information.m_qsoStatus);
                udpConnection.createEndFrame();

                // The message comes first: PMSG and the room padded to 8 make 12 bytes, and the
                // text padded to 20 brings it to 32.
                var message = peer.Receive("PMSG");
                Assert.Equal(32, message.Length);
                Assert.Equal("PMSG ENGLISHHELLO ROOM          ", Encoding.ASCII.GetString(message));
                var gps = peer.Receive("PGPS");
                // PGPS with the room and the call in 8 characters each, then the latitude and
                // longitude as set.
                Assert.Equal("PGPS ENGLISH  PA1ABC52.1234567N004.1234567E", Encoding.ASCII.GetString(gps));
                var frames = new[] { peer.Receive("DPCM"), peer.Receive("DPCM"), peer.Receive("DPCM"), peer.Receive("DPCM") };
                Assert.All(frames, f => Assert.Equal(350, f.Length));
                Assert.All(frames, f => Assert.Equal("DPCM  PA1ABC ENGLISH", Encoding.ASCII.GetString(f, 0, 20)));
                // Bytes 22 to 24 hold the DMR id most significant byte first, so 0x123456 becomes
                // 0x12 0x34 0x56. Byte 25 counts frames from 0, and the end frame keeps the first
                // frame's session.
                Assert.Equal(new byte[] { 0x12, 0x34, 0x56 }, frames[0].Skip(22).Take(3));
                Assert.Equal(new byte[] { 0, 1, 2, 3 }, frames.Select(f => f[25]));
                Assert.Equal(new byte[] { 1, 1, 1, 16 }, frames.Select(f => f[28]));
                Assert.Equal(frames[0][29], frames[3][29]);
                // Voice frames carry the 9s that were given, while the end frame's audio is all
                // zero.
                Assert.Equal(9, frames[2][349]);
                Assert.Equal(0, frames[3][349]);

                // Sent back to the client, the message is shown padded to 20 and the position
                // split into latitude and longitude.
                peer.Send(message);
                peer.Send(gps);
                Reflector.Assert(() => udpConnection.StatusMessageText == "HELLO ROOM          ", "message not shown");
                Reflector.Assert(() => udpConnection.StatuslonText == "004.1234567E", "position not shown");
                Assert.Equal("52.1234567N", udpConnection.StatuslatText);
            }
        }
    }
}

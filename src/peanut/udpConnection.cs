using System;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using static peanut.information;

using System.Timers;
using System.Text;
using static peanut.TimerRXTX;

namespace peanut
{
    /// <summary>
    /// All state is static: one server link per process.
    /// </summary>
    class udpConnection
    {
        /* class to handle udp packages */

        public enum STATUS
        {
            DISCONNECTED = 0,
            CONNECTED = 1,
            CONNECTING = 2,
            STOPPED = 3
        }

        static UdpClient udpClient = null;
        static private int DSTPORT = 6667;           // destination port (default port of PEANUT SERVER)
        static string HOSTNAME = null;

        private static long lastPongInMiliseconds = 0;
        private DateTime lastPing;

        static int TXsequenceCounter = 0;
        /// <summary>
        /// A first voice frame whose session id equals this start value does not count as a new
        /// QSO.
        /// </summary>
        static byte lastSessionid = 7;
        static STATUS m_status = STATUS.DISCONNECTED;

        //dashboard
        public static string StatusTexthost { get; private set; }
        /// <summary>
        /// Raised with a null sender; handlers read the static property.
        /// </summary>
        public static event EventHandler StatusTextChangedhost;
        public static string StatusTextcall { get; private set; }
        public static event EventHandler StatusTextChangedcall;

        // MESSAGE
        public static string StatusMessageText { get; private set; }
        public static event EventHandler StatusMessageTextChanged;

        // GPS
        public static string StatuslatText { get; private set; }
        public static string StatuslonText { get; private set; }
        public static event EventHandler StatusGPSTextChanged;

        ////PING PONG handler
        static System.Timers.Timer aTimer;
        /// <summary>
        /// Milliseconds without a server PING before reconnecting; checked every 5 s, so a dead
        /// link shows after 15 to 20 s.
        /// </summary>
        const long TIMEOUT = 15000;

        /// <summary>
        /// Start the UDP server
        /// </summary>
        public static bool startServer(string hostname, int UDPPort)
        {
            HOSTNAME = hostname;
            DSTPORT = UDPPort;

            return start();
        }

        /// <summary>
        /// Do a login request
        /// </summary>

        private static void loginNew()
        {
            m_status = STATUS.CONNECTING;
            // The call is right-aligned to 8 characters but never cut: "PA1ABC" gives "LOGIN
            // PA1ABC".
            string package = "LOGIN" + call.PadLeft(8);
            write(Encoding.ASCII.GetBytes(package));
        }

        public static void info()
        {
            // 37 bytes when all fields fit. Remove(1,2) drops the 2nd and 3rd version characters,
            // so "1.2.3" becomes "1.3"; a version under 3 characters throws.
            string package = "INFO" + call.PadLeft(8) + information.deviceName.PadLeft(20) + appVersion.Remove(1,2).PadLeft(5) ;
            write(Encoding.ASCII.GetBytes(package));
        }

        public static void sendMessage()
        {
            byte[] packet = new byte[32];

            // 32 bytes as the PMSG receiver reads them: 0-3 "PMSG", 4-11 room, 12-31 message.
            packet[0] = 80;
            packet[1] = 77;
            packet[2] = 83;
            packet[3] = 71;

            for (int q = 0; q < 8; q++)
            {
                packet[4 + q] = (byte)(information.m_rooms.PadLeft(8)[q]);
            }

            // Always 20 characters at one ASCII byte each, so the 20-byte copy cannot run short;
            // non-ASCII characters become '?'.
            Byte[] byteMessage = Encoding.ASCII.GetBytes(information.message.PadRight(20).Substring(0, 20));

            Buffer.BlockCopy(byteMessage, 0, packet, 12, 20);
            write(packet, 32);
        }

        public static void sendGPS () {
            // The receiver takes exactly 43 bytes, lat at 20-30 and lon at 31-42, so lat needs 11
            // and lon 12 characters. Longer output is cut; shorter makes Send throw and write
            // return false.
            string package = "PGPS" + information.m_rooms.PadLeft(8) + information.call.PadLeft(8) + information.lat + information.lon;
            write(new UTF8Encoding(true).GetBytes(package), 43);
        }

        public static void pongRoom()
        {
            write(Encoding.ASCII.GetBytes("PONG" + call.PadLeft(8) + information.m_rooms.PadLeft(8)));
        }

        /// <summary>
        /// fire up a ping/pong timer, to run till the end of days
        /// </summary>


        static void startTimer()
        {
            // Each start or restart gets a full 15 s before the watchdog fires.
            lastPongInMiliseconds = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
            ChangeStatusTexthost("Connecting to host ");
            if (aTimer == null)
            {
                aTimer = new System.Timers.Timer();
                aTimer.Elapsed += new ElapsedEventHandler(ping);
                aTimer.Interval = 5000;
                aTimer.Enabled = true;

            }
        }

        static void stopTimer()
        {
            if (aTimer != null)
            {
                aTimer.Enabled = false;
                aTimer.Stop();
                aTimer.Close();
                aTimer.Dispose();
                aTimer = null;
            }
        }

        /// <summary>
        /// Compares times only and ignores m_status, so a REFU does not end the retries.
        /// </summary>
        private static void ping(Object sender, ElapsedEventArgs e)
        {
            if (((DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond) - lastPongInMiliseconds) > TIMEOUT)     /// 15 SECONDS IF SERVER DOES NOT RESPOND 
            {
                ChangeStatusTexthost("Disconnect please ");
                m_status = STATUS.CONNECTING;
                // Each reconnect, failed or not, resets the contact time, so retries are at least
                // 15 s apart.
                start();
            }
        }

        public static void pongServer()
        {
            lastPongInMiliseconds = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
        }

        private static bool start()
        {
            try
            {
                // A reconnect first closes the socket it replaces.
                udpClient?.Close();
                udpClient = new UdpClient();
            }
            catch (System.Net.Sockets.SocketException e)
            {
                ChangeStatusTexthost("host: " + e.Message);
                return false;
            }

            try
            {
                ChangeStatusTexthost("Connecting...");
                udpClient.Connect(HOSTNAME, DSTPORT);

                udpClient.BeginReceive(new AsyncCallback(receiveData), udpClient);  // Set the callback

                /// start the timer to ping server and connect to last room
                startTimer();
            }
            catch (ObjectDisposedException e)
            {
                m_status = STATUS.DISCONNECTED;
                MessageBox.Show("host ERROR : " + e);
                return false;
            }
            catch (System.Net.Sockets.SocketException e)
            {
                // The watchdog still runs, so a failed connect is tried again. The unconnected
                // socket goes, since stopServer cannot shut it down.
                startTimer();
                udpClient.Close();
                udpClient = null;
                ChangeStatusTexthost("host: " + e.Message);
                m_status = STATUS.DISCONNECTED;
                return false;
            }
            catch (Exception e)
            {
                ChangeStatusTexthost("host: " + e.Message);
                m_status = STATUS.DISCONNECTED;
                return false;
            }
            loginNew();
            return true;
        }


        /// <summary>
        /// stop the server
        /// </summary>
        public static void stopServer()
        {
            ChangeStatusTexthost("Disconnected");
            
            // Stopped first so the watchdog cannot reopen the link during shutdown.
            stopTimer();

            // Must precede clearing udpClient; afterwards write sends nothing.
            write(Encoding.ASCII.GetBytes("LOGOUT"));


            m_status = STATUS.STOPPED;

            if (udpClient != null)
            {
                udpClient.Client.Shutdown(SocketShutdown.Receive);
                udpClient.Close();
                udpClient = null;
            }
        }


        /// <summary>
        /// receives the udp packages with voice
        /// </summary>
        private static void receiveData(IAsyncResult ar)
        {
            try
            {
                UdpClient c = (UdpClient)ar.AsyncState;

                IPEndPoint receivedIpEndPoint = new IPEndPoint(IPAddress.Any, 0);
                Byte[] receiveBytes = c.EndReceive(ar, ref receivedIpEndPoint);
             
                int bcount = receiveBytes.Length;
                string message = Encoding.ASCII.GetString(receiveBytes);

                // Datagrams of 2 bytes or fewer are ignored.
                if (bcount > 2)
                {
                    // nothing in buffer so do not play silence


                    // incoming voice
                    if (message.StartsWith("DPCM") && bcount >= 350 && m_qsoStatus != QSOSTATUS.TX)
                    {
                        // 350-byte frame: 0-3 "DPCM", 4-11 call, 12-19 room, 22-24 DMR id, 25-26
                        // sequence, 27 RSSI, 28 type, 29 session id, 30-349 PCM. Short frames and
                        // frames arriving during TX are dropped.
                        hisCall = message.Substring(4, 8);
                        // A changed session id marks a new transmission and restarts the playout
                        // queue.
                        if (receiveBytes[29] != lastSessionid)
                        {
                            ChangeStatusTextcall(hisCall);
                            VoiceQueue.newQso();
                            lastSessionid = receiveBytes[29];
                        }

                        // is session ended? then clear the dashboard
                        if (receiveBytes[28] == 16)
                        {
                            // End frames (type 16) still queue or play their PCM below; frames
                            // from createEndFrame carry zeros there.
                            ChangeStatusTextcall("");
                            for (var o = 0; o < 10; o++)
                            {
                                if (beep)
                                    soundcard.play(DVAP.beepie(600));
                            }
                        
                        }
                        hisRSSI = receiveBytes[27];
                        byte[] pcm = new byte[320];

                        TimerRXTX.RX();             // timer for dashboard in RX
                        roomScanner.pauseScanning();// pause scanning             

                        // buffer does not contain full trail, get PCM samples
                        Buffer.BlockCopy(receiveBytes, 30, pcm, 0, 320);
                        // queue
                        switch (m_device)
                        {
                            case DEVICE.DVAP:
                                // DVAP audio goes through the VoiceQueue timer; soundcard audio is
                                // handed over at once.
                                VoiceQueue.voiceIn(pcm);
                                break;

                            case DEVICE.SOUNDCARD:
                                soundcard.play(pcm);  // play
                                break;
                        }
                    }

                    ///** PING **//
                    else if (message.StartsWith("PING"))
                    {
                        // Only PING refreshes the watchdog time; ACK and voice frames do not.
                        ChangeStatusTexthost("Connected to host ");
                        pongServer();
                        write(Encoding.ASCII.GetBytes("PONG" + call.PadLeft(8) + m_rooms.PadLeft(8)));
                  
                    }

                    ///** ACK **//
                    else if (message.StartsWith("ACK"))
                    {
                        ChangeStatusTexthost("Connected to host ");
                        info();                                      /// INFO after connect + device       
                        m_status = STATUS.CONNECTED;
                    }

                    ///** REFU **//
                    // refused by remote server
                    else if (message.StartsWith("REFU"))          
                    {  
                        // STOPPED does not halt the watchdog; without PINGs it logs in again.
                        m_status = STATUS.STOPPED;
                        ChangeStatusTexthost("Connection refused ");
                    }


                    ///** MESSAGE **//
                    else if (message.StartsWith("PMSG") && bcount == 32)
                    {
                        Byte[] excess = new byte[20];
                        Buffer.BlockCopy(receiveBytes, 12, excess, 0, 20);
                        ChangeMessageText(System.Text.Encoding.UTF8.GetString(excess));
                    }

                    ///* GPS LOCATION **//
                    else if (message.StartsWith("PGPS") && bcount == 43)
                   
                    {
                        // Offsets mirror sendGPS; room and call are not read.
                        byte[] userLat = new byte[11];
                        byte[] userLon = new byte[12];
                        Buffer.BlockCopy(receiveBytes, 20, userLat, 0, 11);
                        Buffer.BlockCopy(receiveBytes, 31, userLon, 0, 12);

                        string lat = Encoding.UTF8.GetString(userLat);
                        string lon = Encoding.UTF8.GetString(userLon);

                        hisLat = lat;
                        hisLon = lon;

                        ChangeGPSText(lat, lon);
                    }
                }
                // Any exception skips this line, and then nothing more is received until start()
                // runs again.
                c.BeginReceive(new AsyncCallback(receiveData), ar.AsyncState);  // Restart listening for udp data package
            }
            catch (ObjectDisposedException)
            {
                // do nothing, this happens always when closing the UDP socket
            }
            catch (NullReferenceException)
            {
                // do nothing, this happens always when closing the UDP socket
            }
            catch (System.Net.Sockets.SocketException e) when (e.SocketErrorCode == SocketError.Interrupted)
            {
                // do nothing, under Mono this happens when closing the UDP socket
            }
            catch (System.Net.Sockets.SocketException e)
            {
                ChangeStatusTexthost("host: " + e.Message);
            }
            catch (Exception e)
            {
                m_status = STATUS.DISCONNECTED;
                ChangeStatusTexthost("host: " + e.Message);
            }
        }

        /// <summary>
        /// Zero-PCM end frame. The session id advances so the next transmission counts as new, and
        /// the counter reset makes its first frames resend the message.
        /// </summary>
        public static void createEndFrame()
        {
            byte[] voice = new byte[350];
            // call must stay within 8 characters so the text ends at byte 19.
            string frame = "DPCM" + call.PadLeft(8) + information.m_rooms.PadLeft(8).Substring(0,8);
            byte[] stream = Encoding.ASCII.GetBytes(frame);
            Buffer.BlockCopy(stream, 0, voice, 0, stream.Length);

            // DMR frame
            voice[22] = (byte)(dmrid >> 16);
            voice[23] = (byte)(dmrid >> 8);
            voice[24] = (byte)(dmrid);

            // sequencecounter
            voice[25] = (byte)(TXsequenceCounter & 0xFF);
            // 16-bit little-endian: 300 gives 2C 01.
            voice[26] = (byte)((TXsequenceCounter >> 8) & 0xFF);
            voice[27] = information.myRSSI;

            //frametype ( 16 END)
            voice[28] = 16;

            // sessionid when set after transmitting sometimes the end of a qso is not noticed at the other end
            // sometimes the squelch stays open, idk
            // whith less complex code not use sessionids but wait for a end frame 
            voice[29] = (byte)sessionID;
            write(voice);
            sessionID++;

            TXsequenceCounter = 0;
        }

        /// <summary>
        /// pcm needs at least 320 bytes; only the first 320 are sent.
        /// </summary>
        public static void createNetworkpacket(byte[] pcm)
        {

            TimerRXTX.TX();             // timer for dashboard in TX

            /// send message
            if (TXsequenceCounter < 2)
            {
                // True for the first two frames, so message and GPS go out twice per transmission.
                sendMessage();                      // send message with every new transmit
                if (information.sendGPS)  
                    { 
                        sendGPS();        // send GPS when wanted
                    }

            }
            byte[] voice = new byte[350];

            string frame = "DPCM" + call.PadLeft(8) + information.m_rooms.PadLeft(8).Substring(0, 8);   // 8 byte room 8 byte call  
            byte[] stream = Encoding.ASCII.GetBytes(frame);


            // DMR frame
            voice[22] = (byte)(dmrid >> 16);
            voice[23] = (byte)(dmrid >> 8);
            voice[24] = (byte)(dmrid);

            // sequencecounter
            voice[25] = (byte)(TXsequenceCounter & 0xFF);
            voice[26] = (byte)((TXsequenceCounter >> 8) & 0xFF);
            voice[27] = information.myRSSI;

            //frametype (1 VOICE)
            voice[28] = 1;

            // sessionid when set after transmitting sometimes the end of a qso is not noticed at the other end
            // sometimes the squelch stays open, idk
            // whith less complex code not use sessionids but wait for a end frame 
            voice[29] = (byte)sessionID;


            // The text is copied after the header, so a call over 8 characters overwrites the DMR
            // id.
            Buffer.BlockCopy(stream, 0, voice, 0, stream.Length);
            Buffer.BlockCopy(pcm, 0, voice, 30, 320);
     
            write(voice);

            TXsequenceCounter++;
        }

        /// <summary>
        /// it will send out the data
        /// </summary>
        /// <param name="data"></param>
        public static bool write(byte[] data)
        {
            try
            {
                // With no client nothing is sent yet true is returned; false only means Send
                // threw.
                if (udpClient != null)
                {
                    udpClient.Send(data, data.Length);
                }
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        public static bool write(byte[] data, int len)
        {
            try
            {
                if (udpClient != null)
                {
                    udpClient.Send(data, len);
                }
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        // event updating the dashboard, thread safe
        private static void ChangeStatusTexthost(String text)
        {
            // Handlers run on the raising thread, a timer or socket thread here, so UI updates
            // need Invoke.
            StatusTexthost = text;
            StatusTextChangedhost?.Invoke(null, EventArgs.Empty);
        }

        private static void ChangeStatusTextcall(String text)
        {
            StatusTextcall = text;
            StatusTextChangedcall?.Invoke(null, EventArgs.Empty);
        }

        private static void ChangeMessageText(String message)
        {
            StatusMessageText = message;
            StatusMessageTextChanged?.Invoke(null, EventArgs.Empty);
        }

        private static void ChangeGPSText(String lat, String lon)
        {
            StatuslatText = lat;
            StatuslonText = lon;
            StatusGPSTextChanged?.Invoke(null, EventArgs.Empty);
        }
    }
}

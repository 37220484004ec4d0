/*
 * Holds the program's global settings and session state as static fields that the other classes
 * read and write directly, with no locking, apart from gaugevolume being volatile. The room
 * loaders read call, dmrid, USTRUST and ipaddress, and getMasters fills masterList; the values
 * here are starting defaults until other code overwrites them.
 */
using System;
using System.Collections.Generic;

namespace peanut {
    class information {

        public enum QSOSTATUS { RX, TX, IDLE }
        public enum PTT { ON, OFF }
        public enum DEVICE { DVAP, HRI200, SOUNDCARD }

        /// <summary>
        /// Compared after Trim against fixed call signs by the room loaders, but without Trim by
        /// getMasters, so surrounding spaces change only the latter result.
        /// </summary>
        public static String call = "MYCALL";
        /// <summary>
        /// Zero makes loadRooms drop every room of type DMR.
        /// </summary>
        public static long dmrid = 0;
        public static String serialPort = "COM1";
        /// <summary>
        /// Trimmed and used as the host in the http URLs of the room API.
        /// </summary>
        public static String ipaddress = "hamnet.reflector-host.example";
        public static String frequency = "145400000";
        public static String code = "0000";
        public static int freqTune = -200;
        public static bool forwardSoundcard = false;
        public static bool correctCode = false;
        public static int port = 9999;
        public static Byte myRSSI = 129;
        public static Byte hisRSSI = 129;
        public static string dvapp = null;
        public static string hisCall = "";
        public static int sessionID = 1;
        public static int DVAPPower = 10;
        public static int vuMeter = 0;
        public static String appVersion = "";
        public static bool beta = false;
        public static int squelch = -100;
        public static bool differRXTX = false;
        public static String RXfrequency = "145400000";
        public static String TXfrequency = "145400000";
        public static string deviceName = "WINDOWS";
        public static bool pttOn = false;
        public static long killswitch = 180;
        public static bool extendTXTime = false;
        /// <summary>
        /// Each tuple holds the master, port and name of one entry from getMasters; searchName and
        /// searchNr work by list position, so order matters.
        /// </summary>
        public static List<Tuple<string, string, string>> masterList = new List<Tuple<string, string, string>>();
        public static bool beep = false;
        public static bool appinforeground = false;
        public static bool spaceBarPTT = false;
        public static String serialControl = "COM1";
        public static bool serialControlEnabled = false;
        public static bool invertRTS = false;
        public static bool invertCTS = false;
        public static bool RXTXColors = false;
        public static int recDevice = -1;
        public static int playDevice = -1;
        /// <summary>
        /// volatile makes each read see the latest write from another thread, but does not make
        /// compound updates atomic.
        /// </summary>
        public static volatile float gaugevolume = 0;
        /// <summary>
        /// While zero, loadRooms skips rooms whose ustrust is 1.
        /// </summary>
        public static int USTRUST = 0;
        /// <summary>
        /// 6 is only the initial capacity; the list starts empty and can grow past it.
        /// </summary>
        public static List<string> roomScan = new List<string>(6);
        public static bool lastHeardLog = false;
        public static bool onAIRswitchBool = false;
        public static long VOXHangTime = 500;
        public static int VOXDetectionLevel = 200;
        public static bool VOXEnabled = false;
        public static bool enableVisualVox = false;
        public static string message = "                    ";
        public static bool sendGPS = false;
        public static string lat = "";
        public static string lon = "";
        public static string hisLat = "";
        public static string hisLon = "";
        public static string m_rooms = "ENGLISH";
        public static PTT m_ptt = PTT.OFF;
        public static DEVICE m_device = DEVICE.DVAP;
        public static QSOSTATUS m_qsoStatus = QSOSTATUS.IDLE;


    }
}

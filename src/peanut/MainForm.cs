/*
 * Builds the window in code and ties it to the static client state. Edits to controls are written
 * straight into information fields. Status events from udpConnection and getRooms are marshalled
 * to the UI thread through ui before they change labels and lists. On Load, start connects to
 * information.ipaddress and port, loads rooms, fetches masters in the background, and starts the
 * voice queue, the room scanner and the dashboard timer. On closing, stop ends any transmission
 * before shutting these down and saving the chosen country. Choosing another master restarts the
 * connection and reloads rooms.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using peanut.Properties;

namespace peanut
{
    /// <summary>
    /// The main window: host status, caller, message and position, the country, room and master
    /// lists, the message box and push to talk.
    /// </summary>
    class MainForm : Form
    {
        readonly Label lblHost = new Label { Location = new Point(40, 10), Size = new Size(380, 20) };
        readonly PictureBox picLink = new PictureBox { Location = new Point(10, 10), Size = new Size(20, 20), Image = Resources.Very_Basic_Link_icon };
        readonly PictureBox picRX = new PictureBox { Location = new Point(10, 40), Size = new Size(20, 20), Image = Resources.LED_GREEN_OFF };
        readonly PictureBox picTX = new PictureBox { Location = new Point(40, 40), Size = new Size(20, 20), Image = Resources.LED_RED_OFF };
        readonly Label lblCall = new Label { Location = new Point(70, 40), Size = new Size(350, 20) };
        readonly Label lblMessage = new Label { Location = new Point(10, 65), Size = new Size(410, 20) };
        readonly PictureBox picGps = new PictureBox { Location = new Point(10, 90), Size = new Size(20, 20), Image = Resources.gps };
        readonly Label lblGps = new Label { Location = new Point(40, 90), Size = new Size(380, 20) };
        readonly ComboBox cmbCountry = new ComboBox { Location = new Point(10, 120), Size = new Size(130, 20), DropDownStyle = ComboBoxStyle.DropDownList };
        readonly ListBox lstRooms = new ListBox { Location = new Point(10, 150), Size = new Size(130, 160) };
        readonly Label lblDescription = new Label { Location = new Point(150, 150), Size = new Size(270, 40) };
        readonly ComboBox cmbMaster = new ComboBox { Location = new Point(150, 120), Size = new Size(160, 20), DropDownStyle = ComboBoxStyle.DropDownList };
        readonly ComboBox cmbDevice = new ComboBox { Location = new Point(320, 120), Size = new Size(100, 20), DropDownStyle = ComboBoxStyle.DropDownList };
        /// <summary>
        /// Caps what can be typed at 20 characters; the handler below copies every edit into
        /// information.message.
        /// </summary>
        readonly TextBox txtMessage = new TextBox { Location = new Point(150, 200), Size = new Size(270, 20), MaxLength = 20 };
        readonly CheckBox chkGps = new CheckBox { Location = new Point(150, 230), Size = new Size(60, 20), Text = "GPS" };
        /// <summary>
        /// MaxLength here and PadRight in the handler keep information.lat exactly 11 characters.
        /// For example, "51.5" becomes "51.5" followed by seven spaces, and longer input cannot be
        /// typed.
        /// </summary>
        readonly TextBox txtLat = new TextBox { Location = new Point(210, 230), Size = new Size(100, 20), MaxLength = 11 };
        readonly TextBox txtLon = new TextBox { Location = new Point(320, 230), Size = new Size(100, 20), MaxLength = 12 };
        /// <summary>
        /// Each edit goes to Program.checkCode. pttOn refuses to transmit while
        /// information.correctCode is false.
        /// </summary>
        readonly TextBox txtCode = new TextBox { Location = new Point(150, 260), Size = new Size(100, 20), UseSystemPasswordChar = true };
        readonly Button btnPTT = new Button { Location = new Point(260, 260), Size = new Size(160, 50), Text = "PTT" };
        /// <summary>
        /// A WinForms timer ticks on the UI thread, so showQsoStatus sets images directly without
        /// going through ui.
        /// </summary>
        readonly System.Windows.Forms.Timer dashboard = new System.Windows.Forms.Timer { Interval = 100 };
        /// <summary>
        /// Set while showMasters refills cmbMaster. Clearing the items and setting SelectedIndex
        /// both raise SelectedIndexChanged, and without this flag chooseMaster would restart the
        /// server each time.
        /// </summary>
        bool fillingMasters = false;

        public MainForm()
        {
            Text = "peanut";
            ClientSize = new Size(430, 320);
            Controls.AddRange(new Control[] { lblHost, picLink, picRX, picTX, lblCall, lblMessage, picGps, lblGps, cmbCountry, lstRooms,
                lblDescription, cmbMaster, cmbDevice, txtMessage, chkGps, txtLat, txtLon, txtCode, btnPTT });
            // The items are the enum values themselves, so the handler below casts SelectedItem
            // straight back to information.DEVICE.
            cmbDevice.Items.AddRange(new object[] { information.DEVICE.DVAP, information.DEVICE.SOUNDCARD });

            // Runs in the constructor, before Load fires start, which reads information.m_device,
            // ipaddress and port.
            Program.loadSettings();

            // Each handler reads the current static text when it runs on the UI thread, not the
            // text at the moment the event was raised.
            udpConnection.StatusTextChangedhost += (s, e) => ui(() => lblHost.Text = udpConnection.StatusTexthost);
            udpConnection.StatusTextChangedcall += (s, e) => ui(() => lblCall.Text = udpConnection.StatusTextcall);
            udpConnection.StatusMessageTextChanged += (s, e) => ui(() => lblMessage.Text = udpConnection.StatusMessageText);
            udpConnection.StatusGPSTextChanged += (s, e) => ui(() => lblGps.Text = udpConnection.StatuslatText + " " + udpConnection.StatuslonText);
            getRooms.StatusCountriesChanged += (s, e) => ui(showCountries);
            // When the room list arrives, selectCountry restores the saved country and refills the
            // rooms.
            getRooms.StatusRoomsChanged += (s, e) => ui(selectCountry);

            // These handlers chain: a country change calls showRooms, which sets
            // lstRooms.SelectedItem, which calls chooseRoom.
            cmbCountry.SelectedIndexChanged += (s, e) => showRooms();
            lstRooms.SelectedIndexChanged += (s, e) => chooseRoom();
            cmbMaster.SelectedIndexChanged += (s, e) => chooseMaster();
            cmbDevice.SelectedIndexChanged += (s, e) => information.m_device = (information.DEVICE)cmbDevice.SelectedItem;
            txtMessage.TextChanged += (s, e) => information.message = txtMessage.Text;
            chkGps.CheckedChanged += (s, e) => information.sendGPS = chkGps.Checked;
            // PGPS carries lat in 11 and lon in 12 characters.
            txtLat.TextChanged += (s, e) => information.lat = txtLat.Text.PadRight(11);
            txtLon.TextChanged += (s, e) => information.lon = txtLon.Text.PadRight(12);
            txtCode.TextChanged += (s, e) => Program.checkCode(txtCode.Text);
            // Hold to talk: MouseDown starts transmitting and MouseUp stops it. Both methods check
            // information.pttOn, so extra events do nothing.
            btnPTT.MouseDown += (s, e) => pttOn();
            btnPTT.MouseUp += (s, e) => pttOff();
            dashboard.Tick += (s, e) => showQsoStatus();
            Load += (s, e) => start();
            FormClosing += (s, e) => stop();
        }

        void start()
        {
            // Setting SelectedItem raises SelectedIndexChanged, which writes the same value back
            // into information.m_device.
            cmbDevice.SelectedItem = information.m_device;
            udpConnection.startServer(information.ipaddress, information.port);
            getRooms.loadRooms();
            // getMasters runs on the thread pool so the window is not blocked. The continuation
            // runs on the UI context, so showMasters can touch cmbMaster. It runs whether
            // getMasters finished or threw.
            Task.Run(() => getPeanutMasters.getMasters()).ContinueWith(t => showMasters(), TaskScheduler.FromCurrentSynchronizationContext());
            VoiceQueue.startDequeue();
            roomScanner.startScanning();
            dashboard.Start();
        }

        void stop()
        {
            // The timer stops first. pttOff then ends any transmission while the server is still
            // running, before stopServer is called.
            dashboard.Stop();
            pttOff();
            udpConnection.stopServer();
            VoiceQueue.stopDequeue();
            DVAP.close();
            // The argument is null if the countries never arrived.
            Program.saveSettings((string)cmbCountry.SelectedItem);
        }

        // The static events come from socket and timer threads.
        void ui(Action action)
        {
            // Calls made before the handle exists or after disposal, for example events arriving
            // during closing, are dropped. BeginInvoke returns at once, so the raising thread
            // never waits on the UI.
            if (IsHandleCreated && !IsDisposed)
                BeginInvoke(action);
        }

        void showCountries()
        {
            cmbCountry.Items.Clear();
            cmbCountry.Items.AddRange(getRooms.StatusCountries.ToArray());
        }

        void selectCountry()
        {
            // The saved country is upper-cased and used only if the list holds it; otherwise the
            // selection falls back to "ALL". For example, a saved "de" selects "DE" when that
            // entry exists.
            string last = Settings.Default.lastSelectedCountry.ToUpper();
            cmbCountry.SelectedItem = cmbCountry.Items.Contains(last) ? last : "ALL";
            // Called explicitly because setting SelectedItem to the item already selected raises
            // no event, and the room list would then not be refilled.
            showRooms();
        }

        void showRooms()
        {
            string country = (string)cmbCountry.SelectedItem;
            // Returns before clearing when there is no country or room data yet, so the old list
            // stays shown.
            if (country == null || getRooms.StatusRooms == null)
                return;
            lstRooms.Items.Clear();
            lstRooms.Items.AddRange((country.Equals("ALL") ? getRooms.StatusRooms : getRooms.getRoomsByCountry(country)).ToArray());
            // Restores the current room. If that room is not in the new list, nothing is selected
            // and chooseRoom returns on null.
            lstRooms.SelectedItem = information.m_rooms;
        }

        void chooseRoom()
        {
            string room = (string)lstRooms.SelectedItem;
            if (room == null)
                return;
            lblDescription.Text = getRooms.getRoomDescription(room);
            // Reselecting the current room, as happens after every refill, only updates the
            // description and sends no pong.
            if (room.Equals(information.m_rooms))
                return;
            information.m_rooms = room;
            udpConnection.pongRoom();
        }

        void showMasters()
        {
            fillingMasters = true;
            cmbMaster.Items.Clear();
            // Items are added in masterList order, so a combo index is also an index into
            // masterList. chooseMaster relies on this.
            foreach (var master in information.masterList)
                cmbMaster.Items.Add(master.Item3);
            // searchName maps the current address to an index. An index of -1 leaves no master
            // selected.
            cmbMaster.SelectedIndex = getPeanutMasters.searchName(information.ipaddress);
            fillingMasters = false;
        }

        void chooseMaster()
        {
            int index = cmbMaster.SelectedIndex;
            // The index is -1 when nothing is selected.
            if (fillingMasters || index < 0)
                return;
            information.ipaddress = getPeanutMasters.searchNr(index);
            // If Item2 is not a number, for example "", the previous port is kept.
            if (int.TryParse(information.masterList[index].Item2, out int port))
                information.port = port;
            // The connection is stopped and restarted on the new master, then rooms are reloaded
            // from it.
            udpConnection.stopServer();
            udpConnection.startServer(information.ipaddress, information.port);
            getRooms.loadRooms();
        }

        void pttOn()
        {
            if (information.pttOn)
                return;
            if (!information.correctCode)
            {
                MessageBox.Show("Error: the access code is not right for " + information.call);
                return;
            }
            // The flag is set before recording starts, so pttOff, which checks it, can undo
            // everything when startRecording returns false.
            information.pttOn = true;
            information.m_ptt = information.PTT.ON;
            if (!soundcard.startRecording())
                pttOff();
        }

        void pttOff()
        {
            if (!information.pttOn)
                return;
            // Recording stops before the end frame is created, and the flags are cleared last.
            soundcard.stopRecording();
            udpConnection.createEndFrame();
            information.pttOn = false;
            information.m_ptt = information.PTT.OFF;
        }

        void showQsoStatus()
        {
            // Each LED lights only for its own status; any other status turns both off.
            picRX.Image = information.m_qsoStatus == information.QSOSTATUS.RX ? Resources.LED_RX_GREEN_ON : Resources.LED_GREEN_OFF;
            picTX.Image = information.m_qsoStatus == information.QSOSTATUS.TX ? Resources.LED_TX_RED_ON : Resources.LED_RED_OFF;
        }
    }
}

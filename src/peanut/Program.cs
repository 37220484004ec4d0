using System;
using System.Configuration;
using System.Windows.Forms;

namespace peanut
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }

        /// <summary>
        /// Copies the settings into information; INFO needs appVersion of at least 3 characters.
        /// </summary>
        public static void loadSettings()
        {
            var settings = Properties.Settings.Default;
            // Mono leaves out the user settings of the program's .config; a setting still at its
            // built-in default takes the value given there.
            if (ConfigurationManager.GetSection("userSettings/peanut.Properties.Settings") is ClientSettingsSection section)
                foreach (SettingElement element in section.Settings)
                    if (Convert.ToString(settings[element.Name]) == (string)settings.Properties[element.Name].DefaultValue)
                        settings[element.Name] = Convert.ChangeType(element.Value.ValueXml.InnerText, settings.Properties[element.Name].PropertyType);
            information.call = settings.call;
            information.ipaddress = settings.ipaddress;
            information.port = settings.port;
            information.frequency = settings.frequency;
            information.serialPort = settings.comport;
            information.freqTune = settings.freqTune;
            information.DVAPPower = settings.dvapPower;
            information.m_rooms = settings.lastSelectedReflector;
            information.USTRUST = settings.USTRUST ? 1 : 0;
            information.VOXDetectionLevel = settings.savedVOXDetectionLevel;
            information.VOXHangTime = settings.savedVOXHangTime;
            information.appVersion = typeof(Program).Assembly.GetName().Version.ToString(3);
            checkCode(information.code);
        }

        /// <summary>
        /// The last room and country, saved on close.
        /// </summary>
        public static void saveSettings(string country)
        {
            var settings = Properties.Settings.Default;
            settings.lastSelectedReflector = information.m_rooms;
            if (!string.IsNullOrEmpty(country))
                settings.lastSelectedCountry = country;
            // Mono writes settings that were not changed as empty values, so all are set.
            foreach (SettingsPropertyValue value in settings.PropertyValues)
                value.PropertyValue = value.PropertyValue;
            settings.Save();
        }

        /// <summary>
        /// The access code belongs to the call; only the right one allows transmitting.
        /// </summary>
        public static bool checkCode(string code)
        {
            information.code = code;
            information.correctCode = code.Equals(utils.c(information.call));
            return information.correctCode;
        }
    }
}

using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace peanut.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartCopiesSettingsSoInfoCanBeBuiltAndCloseSavesRoomAndCountry()
        {
            Properties.Settings.Default.call = "PA1XYZ";
            Program.loadSettings();
            Assert.Equal("PA1XYZ", information.call);
            Assert.Equal(Properties.Settings.Default.port, information.port);
            udpConnection.info();

            information.m_rooms = "DUTCH";
            Program.saveSettings("NL");
            Properties.Settings.Default.Reload();
            Program.loadSettings();
            Assert.Equal("DUTCH", information.m_rooms);
            Assert.Equal("NL", Properties.Settings.Default.lastSelectedCountry);
            Assert.Equal("PA1XYZ", information.call);
        }

        [Fact]
        public void AWrongAccessCodeIsRefused()
        {
            information.call = "PA1XYZ";
            Assert.False(Program.checkCode("0000"));
            Assert.False(information.correctCode);
        }
    }
}

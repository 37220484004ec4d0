/*
 * Runs peanut.exe end to end in an AppDomain of its own, against a Reflector shared by the class.
 * The test starts the program, waits until the room list is filled, then works the window through
 * cross-domain callbacks and closes it. The room and country captured at start are read back from
 * the domain's data. Parallel runs are disabled because both test classes set static fields such
 * as information.call.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace peanut.Tests
{
    public class StartTests : IClassFixture<Reflector>
    {
        readonly Reflector reflector;

        public StartTests(Reflector reflector)
        {
            this.reflector = reflector;
        }

        /// <summary>
        /// Starts peanut.exe as a user does, in a domain of its own with the program's own .config,
        /// runs choose there once the rooms are listed and closes the window. Gives the room and the
        /// country shown at start.
        /// </summary>
        static string startAndClose(CrossAppDomainDelegate choose)
        {
            var here = AppDomain.CurrentDomain.BaseDirectory;
            // Setting ConfigurationFile makes the program read peanut.exe.config rather than the
            // test host's .config.
            var domain = AppDomain.CreateDomain("peanut.exe", null, new AppDomainSetup { ApplicationBase = here, ConfigurationFile = Path.Combine(here, "peanut.exe.config") });
            // ExecuteAssembly blocks until the program's Main returns, so it runs on its own
            // thread; the Join below then shows that closing the window ended the program.
            var run = new Thread(() => domain.ExecuteAssembly(Path.Combine(here, "peanut.exe")));
            run.Start();
            // "shown" is set only while this wait runs, before choose, so it records the state at
            // start and not the choice just made.
            Reflector.Assert(() => { domain.DoCallBack(shown); return domain.GetData("shown") != null; }, "the rooms are not listed", 20000);
            domain.DoCallBack(choose);
            domain.DoCallBack(() => window(form => form.Close()));
            Assert.True(run.Join(10000), "the window did not close");
            // The data is read before Unload, which discards the domain together with its data.
            var room = (string)domain.GetData("shown");
            AppDomain.Unload(domain);
            return room;
        }

        // These run in the program's domain, on its window's thread.
        static void window(Action<Form> action)
        {
            // Before the window exists there is no form, so the action is skipped and shown simply
            // runs again later.
            var form = Application.OpenForms.Cast<Form>().FirstOrDefault();
            form?.Invoke(new Action(() => action(form)));
        }

        static void shown() => window(form =>
        {
            // Gives, for example, "ENGLISH NL" on a first start and "LOCAL2 PEANUT" after
            // chooseCountryAndRoom has run.
            if (form.Controls.OfType<ListBox>().Single().Items.Count > 0)
                AppDomain.CurrentDomain.SetData("shown", information.m_rooms + " " + form.Controls.OfType<ComboBox>().First().SelectedItem);
        });

        static void chooseCountryAndRoom() => window(form =>
        {
            form.Controls.OfType<ComboBox>().First().SelectedItem = "PEANUT";
            form.Controls.OfType<ListBox>().Single().SelectedItem = "LOCAL2";
        });

        [Fact]
        public void StartCopiesSettingsSoInfoCanBeBuiltAndCloseSavesRoomAndCountry()
        {
            // The user's settings start empty, in a folder of the test's own.
            var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            var user = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            // Environment variables belong to the process, so the program's domain also sees this
            // folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", user);
            try
            {
                // The first start shows the defaults. It must still send INFO with the call from
                // the .config and join the room chosen here.
                Assert.Equal("ENGLISH NL", startAndClose(chooseCountryAndRoom));
                Reflector.Assert(() => reflector.Logged("INFO from LORBELIA"), "no INFO with the call of the .config");
                Reflector.Assert(() => reflector.Logged("PONG LORBELIA room LOCAL2"), "the chosen room was not joined");
                // The second start chooses nothing, so "LOCAL2 PEANUT" can only come from what the
                // first close saved.
                Assert.Equal("LOCAL2 PEANUT", startAndClose(() => { }));
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
                Directory.Delete(user, true);
            }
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

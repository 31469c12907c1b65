using System.IO;
using System.Threading;
using System.Windows.Forms;
using Pelvedor.Melvolio;
using Xunit;

namespace Melvolio.Tests
{
    public class StartupTests
    {
        /// <summary>
        /// Main's order: the splash, Init loading what was saved, then the main window, which
        /// closes the splash and opens on the hoos found here.
        /// </summary>
        [Fact]
        public void InitLoadsSavedDevicesAndTheMainWindowReplacesTheSplash()
        {
            string data = TestEnv.NewHome();
            Directory.CreateDirectory(data);
            File.WriteAllText(Path.Combine(data, "adopted.xml"), "<devices><d a=\"00AA00000001\" n=\"Pet\"><p h=\"00AA00000001\" n=\"Pet hoo\" a=\"3\" g=\"Male\" t=\"\" /></d></devices>");

            FormSplash splash = new FormSplash();
            splash.Show();
            Program.Init();
            // Only this test starts the timers; the comms tests run comms themselves.
            foreach (string timer in new[] { "timerMobileMessages", "timerCellInfo", "timerComms" })
            {
                TestEnv.Get<System.Threading.Timer>(typeof(Program), timer).Change(Timeout.Infinite, Timeout.Infinite);
            }

            Assert.True(Program.Adopted.Contains("00AA00000001"));
            Assert.Equal("Pet hoo", Program.Devices["00AA00000001"].Name);

            using (FormMain main = new FormMain(splash))
            {
                main.Show();
                Assert.True(TestEnv.Pump(() => splash.IsDisposed));
                Assert.Equal("Hoos here", TestEnv.Get<Header>(main, "header").Text);
                main.Close();
            }
            Assert.True(File.Exists(Path.Combine(data, "settings.xml")));
        }
    }
}

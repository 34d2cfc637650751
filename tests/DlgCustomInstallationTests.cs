using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using TalveTix;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs the real install dialog with the choice files in the temp folder, the SetupSetting.ini
    /// beside the runner, and the stand-ins from stubs/ (installers under %windir%, AP\usbprts.exe,
    /// libkernel32.so and libwinspool.drv.so). Each installer writes what it was asked to do to its
    /// log in the temp folder.
    /// </summary>
    public class DlgCustomInstallationTests : IDisposable
    {
        static readonly string Temp = Path.GetTempPath();
        static readonly string UsbCheck = Path.Combine(Application.StartupPath, "AP", "usbprts.exe");
        const string Drivers = "[DriverSelect]\nModel=1\nSelection1=PCL\nSelection2=PS\nSelection3=XPS\n[PrinterCount]\nCount=3\n";

        public DlgCustomInstallationTests()
        {
            Dispose();
            File.WriteAllText(Temp + "drivers.ini", Drivers);
        }

        public void Dispose()
        {
            foreach (string file in Directory.GetFiles(Temp, "*.*"))
                if (file.EndsWith(".log") || file.EndsWith(".ini")) File.Delete(file);
        }

        static string Log(string name)
        {
            return File.Exists(Temp + name + ".log") ? File.ReadAllText(Temp + name + ".log").Trim() : null;
        }

        /// <summary>
        /// Windows Forms under Mono serves only the first thread that uses it, so every dialog of
        /// these tests runs on this one thread.
        /// </summary>
        static readonly BlockingCollection<ThreadStart> UiJobs = new BlockingCollection<ThreadStart>();

        static DlgCustomInstallationTests()
        {
            // The printer plugged in, for the USB check stand-in.
            Environment.SetEnvironmentVariable("USB_PRINTER_MDL", "MFP 4000");
            Thread ui = new Thread(delegate() { foreach (ThreadStart job in UiJobs.GetConsumingEnumerable()) job(); });
            ui.IsBackground = true;
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
        }

        static void OnUiThread(ThreadStart body)
        {
            Exception error = null;
            ManualResetEvent done = new ManualResetEvent(false);
            UiJobs.Add(delegate() { try { body(); } catch (Exception e) { error = e; } finally { done.Set(); } });
            Assert.True(done.WaitOne(60000), "the dialog did not end");
            if (error != null) throw error;
        }

        /// <summary>
        /// Runs the dialog as Program.Main does and clicks Finish once the finish dialog shows.
        /// Returns the finish dialog's title, whether its Print Test Page button shows, and whether
        /// the install dialog still shows.
        /// </summary>
        static Tuple<string, bool, bool> Install()
        {
            Tuple<string, bool, bool> seen = null;
            OnUiThread(delegate()
            {
                DlgCustomInstallation dialog = new DlgCustomInstallation();
                System.Windows.Forms.Timer poll = new System.Windows.Forms.Timer();
                poll.Interval = 200;
                poll.Tick += delegate
                {
                    DlgFinished finished = null;
                    foreach (Form form in Application.OpenForms)
                        if (form is DlgFinished && form.Visible) finished = (DlgFinished)form;
                    if (finished == null) return;
                    poll.Stop();
                    seen = Tuple.Create(finished.Text, finished.Controls["DlgFinished_button_PrintTestPage"].Visible, dialog.Visible);
                    ((Button)finished.Controls["DlgFinished_button_Finish"]).PerformClick();
                };
                poll.Start();
                Application.Run(dialog);
            });
            Assert.NotNull(seen);
            return seen;
        }

        [Fact]
        public void NetworkInstallRemovesOldCopyAndPassesPorts()
        {
            File.WriteAllText(Temp + "CustomSelect.ini", "[CustomSelect]\nAPOnly=false\nScannerDriver=1\n[NetworkPort]\nPortName=IP_127.0.0.1\nIP_Host=127.0.0.1\n");
            // An earlier install of the PCL driver; Program Files is "" under Mono.
            string earlier = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "/PRISALIA";
            Directory.CreateDirectory(earlier + "/PrinterDriver/PCL");
            Tuple<string, bool, bool> finished;
            try
            {
                finished = Install();
            }
            finally
            {
                Directory.Delete(earlier, true);
            }

            Assert.Equal(Tuple.Create("MFP 4000 Series", true, false), finished);
            Assert.Matches(@"^PCLSetup\.exe removed with .*PRISALIATemp\\PCLUninst\.iss$", Log("PCLUninst.iss"));
            Assert.Equal("PCLSetup.exe installed with port:IP_127.0.0.1", Log("PCLSetup.exe"));
            Assert.Null(Log("PSUninst.iss"));
            Assert.Equal("PSSetup.exe installed with port:IP_127.0.0.1", Log("PSSetup.exe"));
            Assert.Equal("NetScanSetup.exe installed with port:127.0.0.1", Log("NetScanSetup.exe"));
            Assert.Equal("WIASetup.exe installed with port:127.0.0.1", Log("WIASetup.exe"));
            Assert.Null(Log("ScanSetup.exe"));
            // XPS has no entries in SetupSetting.ini, so nothing ran for it.
            Assert.Null(Log(""));
        }

        [Fact]
        public void UsbInstallPassesFirstPrintersPortToTheNext()
        {
            File.WriteAllText(Temp + "CustomSelect.ini", "[CustomSelect]\nAPOnly=false\nScannerDriver=1\n");
            Install();

            Assert.Equal("PCLSetup.exe installed with Driver", Log("PCLSetup.exe"));
            Assert.Equal("PSSetup.exe installed with port:USB001", Log("PSSetup.exe"));
            Assert.Equal("ScanSetup.exe installed with none", Log("ScanSetup.exe"));
            Assert.Null(Log("WIASetup.exe"));
        }

        [Theory]
        [InlineData("false", "PCLSetup.exe installed with none", true)]
        [InlineData("true", "PCLSetup.exe installed with Driver", false)]
        public void WithoutUsbCheckToolInstallsToFileUnlessAPOnly(string apOnly, string expected, bool printShown)
        {
            File.WriteAllText(Temp + "CustomSelect.ini", "[CustomSelect]\nAPOnly=" + apOnly + "\n");
            File.Move(UsbCheck, UsbCheck + ".off");
            Tuple<string, bool, bool> finished;
            try
            {
                finished = Install();
            }
            finally
            {
                File.Move(UsbCheck + ".off", UsbCheck);
            }

            Assert.Equal(printShown, finished.Item2);
            Assert.Equal(expected, Log("PCLSetup.exe"));
        }

        [Fact]
        public void WithoutCustomSelectNothingRuns()
        {
            int progress = -1;
            OnUiThread(delegate()
            {
                DlgCustomInstallation dialog = new DlgCustomInstallation();
                System.Windows.Forms.Timer close = new System.Windows.Forms.Timer();
                close.Interval = 1500;
                close.Tick += delegate
                {
                    close.Stop();
                    progress = ((ProgressBar)dialog.Controls["DlgCustomInstallation_progressBar"]).Value;
                    dialog.Close();
                };
                close.Start();
                Application.Run(dialog);
            });

            Assert.Equal(0, progress);
            Assert.Empty(Directory.GetFiles(Temp, "*.log"));
        }
    }
}

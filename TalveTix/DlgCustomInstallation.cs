/*
 * Runs the driver installation behind a progress dialog. During construction it reads the chosen
 * model, selections and connection details from INI files in the user temp folder and from
 * SetupSetting.ini beside the executable, and it fixes a port type of Driver, File or Network. A
 * BackgroundWorker then runs the printer installers, the scanner installer and the network WIA
 * scanner installer, in that order. Each removes an existing install first when its folder is
 * found. Shared fields (port type, port name, IP host and model) carry the decisions from
 * Installation into those methods. When the worker ends, a DlgFinished form is shown and this form
 * is hidden.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Resources;
using System.Threading;
using System.Windows.Forms;
using System.Text;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.IO;
using System.Globalization;

namespace TalveTix
{
  public class DlgCustomInstallation : System.Windows.Forms.Form
  {
    #region class members

    private System.Windows.Forms.Label DlgCustomInstallation_label_Top;
    /// <summary>
    /// Guards DoWork so the install block runs at most once per form instance, even if the worker
    /// were started again.
    /// </summary>
    private bool bRunOnce;
    private bool bRunOnceWSS = false;

    /// <summary>
    /// Localized prompt shown when the connection check fails; filled by SetUILanguage.
    /// </summary>
    string sDeviceNotConnectedInfo;
    /// <summary>
    /// Static, so it exists before InitializeComponent reads the caption and label text from it.
    /// </summary>
    static System.Resources.ResourceManager SysLanguageRM = new System.Resources.ResourceManager("TalveTix.Resourcees.localize",
        System.Reflection.Assembly.GetExecutingAssembly());

    /// <summary>
    /// GetPrivateProfileString copies at most size characters into the StringBuilder and yields the
    /// default when the section or key is missing; each buffer here has capacity 500 to match the
    /// size argument.
    /// </summary>
    [DllImport("kernel32")]
    private static extern long WritePrivateProfileString(String section, String key, String val, String filePath);
    [DllImport("kernel32")]
    private static extern int GetPrivateProfileString(String section, String key,
        String def, StringBuilder retVal, int size, String filePath);
    [DllImport("kernel32")]
    private static extern int GetPrivateProfileInt(string section, string key, int def, string filePath);
    /// <summary>
    /// Printer handle and query functions, used only by GetPrinterPort.
    /// </summary>
    [DllImport("winspool.drv", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]

    private static extern Int32 OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);
    [DllImport("winspool.drv", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
    private static extern Int32 ClosePrinter(IntPtr hPrinter);
    [DllImport("winspool.drv", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
    public static extern bool GetPrinterW(
IntPtr hPrinter,
Int32 dwLevel,
IntPtr pPrinter,
Int32 dwBuf,
out Int32 dwNeeded
);
    /// <summary>
    /// Field order mirrors the Win32 PRINTER_INFO_2 layout, which PtrToStructure maps sequentially,
    /// so fields must not be reordered or removed. The name and port fields are IntPtr so that
    /// GetPrinterPort can read them explicitly as UTF-16.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct PRINTER_INFO_2
    {
        [MarshalAs(UnmanagedType.LPTStr)]
        public string pServerName;
        public IntPtr pPrinterName;
        [MarshalAs(UnmanagedType.LPTStr)]
        public string pShareName;
        public IntPtr pPortName;
        [MarshalAs(UnmanagedType.LPTStr)]
        public string pDriverName;
        [MarshalAs(UnmanagedType.LPTStr)]
        public string pComment;
        [MarshalAs(UnmanagedType.LPTStr)]
        public string pLocation;
        public IntPtr pDevMode;
        [MarshalAs(UnmanagedType.LPTStr)]
        public string pSepFile;
        [MarshalAs(UnmanagedType.LPTStr)]
        public string pPrintProcessor;
        [MarshalAs(UnmanagedType.LPTStr)]
        public string pDatatype;
        [MarshalAs(UnmanagedType.LPTStr)]
        public string pParameters;
        public IntPtr pSecurityDescriptor;
        public UInt32 Attributes;
        public UInt32 Priority;
        public UInt32 DefaultPriority;
        public UInt32 StartTime;
        public UInt32 UntilTime;
        public UInt32 Status;
        public UInt32 cJobs;
        public UInt32 AveragePPM;
    }
    /// <summary>
    /// IP_Host from CustomSelect.ini; a non-empty value selects Network and is passed to the
    /// scanner installers as the port.
    /// </summary>
    StringBuilder sIP_Host = new StringBuilder(500);
    /// <summary>
    /// Port from CustomSelect.ini. In Driver mode an empty value makes the first printer install
    /// with /z"Driver", and the resulting port is then appended here for later selections.
    /// </summary>
    StringBuilder sPortName = new StringBuilder(500);
    string sIniFilePath;
    /// <summary>
    /// One of Driver, File or Network; set only in Installation and read by the install methods.
    /// </summary>
    string sPortType;

    string sIniSectionModel;
    string sIniKeyModel;
    /// <summary>
    /// Model number from drivers.ini; it forms SetupSetting.ini section names such as
    /// Printer&lt;model&gt;.
    /// </summary>
    StringBuilder sIniValueModel = new StringBuilder(500);
    string sIniFilePathModel;
    string sIniSectionModelCount;
    string sIniKeyModelCount;
    StringBuilder sIniModelCountValue = new StringBuilder(500);

    public DlgConnectDevice DlgConnectDeviceWirelessNetwork;
    public DlgSelectComponents DlgSelectComponents1;
    public DlgConnectDevice DlgConnectDeviceConnectDevice;
    public string sSelectModuleType;
    public string sSelectModuleName;
    public bool bOnlyAPInstall;

    System.Globalization.CultureInfo SysLanguageCI =
        new System.Globalization.CultureInfo(
        System.Globalization.CultureInfo.CurrentCulture.Name);
    /// <summary>
    /// Backgroundworker class initiates the thread that updates the runtime values
    /// </summary>
    private System.ComponentModel.BackgroundWorker backgroundWorker_InstallProgress;

    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;
    internal System.Windows.Forms.ProgressBar DlgCustomInstallation_progressBar;

    #endregion
    #region constructor

    public DlgCustomInstallation()
    {
      //
      // Required for Windows Form Designer support
      //
      InitializeComponent();
      SetUILanguage();
      // Runs from the constructor, so any connection prompt appears before the form is shown. It
      // needs sDeviceNotConnectedInfo, so SetUILanguage must come first.
      Installation();

    }
    #endregion
    #region Install SE

    /// <summary>
    /// Reads the scanner id from CustomSelect.ini and, if it is non-empty, installs the scanner
    /// described in section Scanner&lt;id&gt; of SetupSetting.ini. Network mode uses the *Network
    /// keys and looks for a previous install under %windir%. Other modes use the plain keys and
    /// look under Program Files or Program Files (x86).
    /// </summary>
    private void InstallScanner()
    {

      StringBuilder sScannerDriver = new StringBuilder(500);
      StringBuilder sInstallFolder = new StringBuilder(500);
      StringBuilder sInstaller = new StringBuilder(500);
      string ScannerPath;
      string ScannerPathX86;
      string SetupSettingPath;
      Process startProc = new Process();
      string Path;
      StringBuilder sUninstall = new StringBuilder(500);

      // Installers run from %windir%\Temp\PRISALIATemp\, and logs go to the user temp folder named
      // after the installer or uninstall entry plus ".log".
      Path = Environment.GetEnvironmentVariable("windir") + "\\Temp\\PRISALIATemp\\";


      SetupSettingPath = Application.StartupPath + "\\SetupSetting.ini";
      GetPrivateProfileString("CustomSelect", "ScannerDriver", "", sScannerDriver, 500, sIniFilePath);
      if (sScannerDriver.ToString() != "")
      {
        if (sPortType == "Network")
        {
          GetPrivateProfileString("Scanner" + sScannerDriver.ToString(), "InstallFolderNetwork", "", sInstallFolder, 500, SetupSettingPath);
          GetPrivateProfileString("Scanner" + sScannerDriver.ToString(), "InstallerNetwork", "", sInstaller, 500, SetupSettingPath);
          GetPrivateProfileString("Scanner" + sScannerDriver.ToString(), "UninstallNetwork", "", sUninstall, 500, SetupSettingPath);
          // Folder values are appended with no separator, so they must start with a backslash:
          // windir C:\Windows plus \Foo gives C:\Windows\Foo. Both paths are identical in this
          // branch.
          ScannerPath = Environment.GetEnvironmentVariable("windir") + sInstallFolder.ToString();
          ScannerPathX86 = Environment.GetEnvironmentVariable("windir") + sInstallFolder.ToString();
        }
        else
        {
          GetPrivateProfileString("Scanner" + sScannerDriver.ToString(), "InstallFolder", "", sInstallFolder, 500, SetupSettingPath);
          GetPrivateProfileString("Scanner" + sScannerDriver.ToString(), "Installer", "", sInstaller, 500, SetupSettingPath);
          GetPrivateProfileString("Scanner" + sScannerDriver.ToString(), "Uninstall", "", sUninstall, 500, SetupSettingPath);
          ScannerPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + sInstallFolder.ToString();
          ScannerPathX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + " (x86)" + sInstallFolder.ToString();
        }
        // A removal run happens only when a previous install folder exists; a failure is shown and
        // the install below still runs.
        if (Directory.Exists(ScannerPath) || Directory.Exists(ScannerPathX86))
        {
          startProc.StartInfo.FileName = Path + sInstaller.ToString();
          startProc.StartInfo.Arguments = "-s /removeonly -f1\"" + Path + sUninstall + "\" -f2\"" + System.IO.Path.GetTempPath() + sUninstall + ".log\"";
          startProc.StartInfo.Arguments = "-s /removeonly -f1\"" + Path + sUninstall + "\" -f2\"" + System.IO.Path.GetTempPath() + sUninstall + ".log\"";

          try
          {
            startProc.Start();
            startProc.WaitForExit();
            backgroundWorker_InstallProgress.ReportProgress(85);
          }
          catch (Exception ins_ex)
          {
            // The installer path is the message text and the exception message is the caption.
            MessageBox.Show(startProc.StartInfo.FileName, ins_ex.Message);
          }
        }


        // FileName and Arguments are set again because the removal arguments may still be on this
        // reused Process.
        startProc.StartInfo.FileName = Path + sInstaller.ToString();
        if (sPortType == "Network")
        {
          // Network installs pass the IP or host from CustomSelect.ini as /z"port:<IP_Host>".
          startProc.StartInfo.Arguments = "-s -f2\"" + System.IO.Path.GetTempPath() + sInstaller + ".log\" /z\"port:" + sIP_Host + "\"";
        }
        else
        {
          startProc.StartInfo.Arguments = "-s -f2\"" + System.IO.Path.GetTempPath() + sInstaller + ".log\"";
        }
        try
        {
          startProc.Start();
          startProc.WaitForExit();
        }
        catch (Exception ins_ex)
        {
          MessageBox.Show(startProc.StartInfo.FileName,ins_ex.Message);
        }

      }
      startProc.Dispose();

    }

    /// <summary>
    /// Same flow as InstallScanner, but only in Network mode, with the *WIANetwork keys and Program
    /// Files paths. It runs after InstallScanner, so both installers may run for one scanner id.
    /// </summary>
    private void InstallWIANetworkScanner()
    {
      StringBuilder sScannerDriver = new StringBuilder(500);
      StringBuilder sInstallFolder = new StringBuilder(500);
      StringBuilder sInstaller = new StringBuilder(500);
      string ScannerPath;
      string ScannerPathX86;
      string SetupSettingPath;
      Process startProc = new Process();
      string Path;
      StringBuilder sUninstall = new StringBuilder(500);

      Path = Environment.GetEnvironmentVariable("windir") + "\\Temp\\PRISALIATemp\\";

      SetupSettingPath = Application.StartupPath + "\\SetupSetting.ini";
      GetPrivateProfileString("CustomSelect", "ScannerDriver", "", sScannerDriver, 500, sIniFilePath);
      if ((sScannerDriver.ToString() != "")&&(sPortType == "Network"))
      {
        GetPrivateProfileString("Scanner" + sScannerDriver.ToString(), "InstallFolderWIANetwork", "", sInstallFolder, 500, SetupSettingPath);
        GetPrivateProfileString("Scanner" + sScannerDriver.ToString(), "InstallerWIANetwork", "", sInstaller, 500, SetupSettingPath);
        GetPrivateProfileString("Scanner" + sScannerDriver.ToString(), "UnInstallWIANetwork", "", sUninstall, 500, SetupSettingPath);
        ScannerPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + sInstallFolder.ToString();
        ScannerPathX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + " (x86)" + sInstallFolder.ToString();
        if (Directory.Exists(ScannerPath) || Directory.Exists(ScannerPathX86))
        {
          startProc.StartInfo.FileName = Path + sInstaller.ToString();
          startProc.StartInfo.Arguments = "-s /removeonly -f1\"" + Path + sUninstall + "\" -f2\"" + System.IO.Path.GetTempPath() + sUninstall + ".log\"";
          startProc.StartInfo.Arguments = "-s /removeonly -f1\"" + Path + sUninstall + "\" -f2\"" + System.IO.Path.GetTempPath() + sUninstall + ".log\"";

          try
          {
            startProc.Start();
            startProc.WaitForExit();
            // Reported from the worker thread; 85 here can follow the 80 that DoWork reports just
            // before this method.
            backgroundWorker_InstallProgress.ReportProgress(85);
          }
          catch (Exception ins_ex)
          {
            MessageBox.Show(startProc.StartInfo.FileName, ins_ex.Message);
          }
        }


        startProc.StartInfo.FileName = Path + sInstaller.ToString();
        startProc.StartInfo.Arguments = "-s -f2\"" + System.IO.Path.GetTempPath() + sInstaller + ".log\" /z\"port:" + sIP_Host + "\"";
        try
        {
          startProc.Start();
          startProc.WaitForExit();
        }
        catch (Exception ins_ex)
        {
          MessageBox.Show(startProc.StartInfo.FileName, ins_ex.Message);
        }

      }
      startProc.Dispose();

    }
    #endregion
    #region InstallPrinters

    /// <summary>
    /// Returns an installed printer's port name through level-2 GetPrinter, or an empty string if
    /// the size query yields zero or the second call fails. The first call passes no buffer only to
    /// learn the byte count in dwNeeded. The second call fills an unmanaged buffer of that size,
    /// which is freed before returning.
    /// </summary>
    string GetPrinterPort(string PrinterName)
    {
      IntPtr hPrinter = IntPtr.Zero;
      OpenPrinter(PrinterName, out hPrinter, IntPtr.Zero);

      Int32 dwNeeded = 0;
      string port = "";
      bool ok = GetPrinterW(hPrinter, 2, IntPtr.Zero, 0, out dwNeeded);
      if (dwNeeded > 0)
      {
        IntPtr pAddr = Marshal.AllocHGlobal(dwNeeded);
        ok = GetPrinterW(hPrinter, 2, pAddr, dwNeeded, out dwNeeded);
        if (ok)
        {
          //在这里取得PRINTER_INFO_2
          PRINTER_INFO_2 Printer_Info_2 = (PRINTER_INFO_2)Marshal.PtrToStructure(pAddr, typeof(PRINTER_INFO_2));
          // GetPrinterW fills wide strings, so the port is read as UTF-16 from the raw pointer; it
          // must be copied before FreeHGlobal releases the buffer that holds it.
          port = Marshal.PtrToStringUni(Printer_Info_2.pPortName);
        }
        Marshal.FreeHGlobal(pAddr);
      }
      ClosePrinter(hPrinter);
      return port;
    }

    /// <summary>
    /// For n from 1 to [PrinterCount] Count in drivers.ini, reads [DriverSelect]
    /// Selection&lt;n&gt;, skips empty entries, and looks up keys named after the selection in
    /// section Printer&lt;model&gt; of SetupSetting.ini. Example: model 3 and Selection1 = A read
    /// keys A, AInstallFolder, AInstaller and AUnInstall from Printer3. A count of 0 or a missing
    /// file means no iteration.
    /// </summary>
    private void InstallPrinters(string inipath)
    {
      Process startPrinter = new Process();
      string ProcPath;
      string ProcPathX86;
      string Path;
      Path = Environment.GetEnvironmentVariable("windir") + "\\Temp\\PRISALIATemp\\";
      ProcPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\PRISALIA\\PrinterDriver";
      ProcPathX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + " (x86)" + "\\PRISALIA\\PrinterDriver";
      string SetupSettingPath = Application.StartupPath + "\\SetupSetting.ini";
      int count;
      int n;
      StringBuilder _InstallFolder = new StringBuilder(500);
      StringBuilder _Installer = new StringBuilder(500);
      StringBuilder _Printselection = new StringBuilder(500);
      StringBuilder _Uninstall = new StringBuilder(500);
      StringBuilder _Printer = new StringBuilder(500);

      sIniSectionModel = "DriverSelect";
      sIniKeyModel = "Model";
      sIniFilePathModel = System.IO.Path.GetTempPath() + "drivers.ini";
      // Model is reread here with default "1", whereas Installation used an empty default.
      GetPrivateProfileString(sIniSectionModel, sIniKeyModel, "1", sIniValueModel, 500, sIniFilePathModel);

      count = GetPrivateProfileInt("PrinterCount", "Count", 0, sIniFilePathModel);
      for (n = 1; n <= count; n++)
      {

        GetPrivateProfileString(sIniSectionModel, "Selection" + n.ToString(), "", _Printselection, 500, sIniFilePathModel);
        if (_Printselection.ToString() != "")
        {
          GetPrivateProfileString("Printer" + sIniValueModel.ToString(), _Printselection.ToString(), "", _Printer, 500, SetupSettingPath);
          GetPrivateProfileString("Printer" + sIniValueModel.ToString(), _Printselection.ToString() + "InstallFolder", "", _InstallFolder, 500, SetupSettingPath);
          GetPrivateProfileString("Printer" + sIniValueModel.ToString(), _Printselection.ToString() + "Installer", "", _Installer, 500, SetupSettingPath);
          GetPrivateProfileString("Printer" + sIniValueModel.ToString(), _Printselection.ToString() + "UnInstall", "", _Uninstall, 500, SetupSettingPath);

          // A selection without an install folder is skipped entirely, its installer included.
          if (_InstallFolder.ToString() != "")
          {
            ProcPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + _InstallFolder.ToString();
            ProcPathX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + " (x86)" + _InstallFolder.ToString();
            startPrinter.StartInfo.FileName = Path + _Installer.ToString();
            if (Directory.Exists(ProcPath) || Directory.Exists(ProcPathX86))
            {
              startPrinter.StartInfo.Arguments = "-s /removeonly -f1\"" + Path + _Uninstall + "\" -f2\"" + System.IO.Path.GetTempPath() + _Uninstall + ".log\"";
              try
              {
                startPrinter.Start();
                startPrinter.WaitForExit();
                backgroundWorker_InstallProgress.ReportProgress(65);
              }
              catch (Exception ins_ex)
              {
                MessageBox.Show(startPrinter.StartInfo.FileName, ins_ex.Message);
              }

            }
            try
            {


              startPrinter.StartInfo.FileName = Path + _Installer.ToString();
              // Arguments depend on the port type. This class sets sPortType only to Driver, File
              // or Network, so the default branch does not occur.
              switch (sPortType)
              {
                case "Driver":
                  if (sPortName.ToString() == "")
                  {
                    startPrinter.StartInfo.Arguments = "-s -f2\"" + System.IO.Path.GetTempPath() + _Installer + ".log\" /z\"Driver\"";
                  }
                  else
                  {
                    startPrinter.StartInfo.Arguments = "-s -f2\"" + System.IO.Path.GetTempPath() + _Installer + ".log\" /z\"port:" + sPortName + "\"";

                  }
                  break;
                case "File":
                  startPrinter.StartInfo.Arguments = "-s -f2\"" + System.IO.Path.GetTempPath() + _Installer + ".log\"";

                  break;
                case "Network":
                  startPrinter.StartInfo.Arguments = "-s -f2\"" + System.IO.Path.GetTempPath() + _Installer + ".log\" /z\"port:" + sPortName + "\"";

                  break;

                default:
                  break;
              }
              startPrinter.Start();
              startPrinter.WaitForExit();
              // After the first Driver-mode install with no configured port, the port of the
              // printer named by the selection's key is stored in sPortName, and later selections
              // take the port: branch. If GetPrinterPort returns empty, the next selection again
              // uses /z"Driver".
              if ((sPortType == "Driver") && (sPortName.ToString() == ""))
              {
                sPortName.Append(GetPrinterPort(_Printer.ToString()));
              }

            }
            catch (Exception ins_ex)
            {
              MessageBox.Show(startPrinter.StartInfo.FileName, ins_ex.Message);
            }

          }
        }
      }
      startPrinter.Dispose();
    }

    /// <summary>
    /// Sets the thread culture and UI culture to a copy of the current culture, then loads the
    /// not-connected prompt, which the ResourceManager resolves by CurrentUICulture. An error is
    /// shown and leaves the prompt unset.
    /// </summary>
    private void SetUILanguage()
    {
      try
      {
        System.Threading.Thread.CurrentThread.CurrentCulture = SysLanguageCI;
        System.Threading.Thread.CurrentThread.CurrentUICulture = SysLanguageCI;

        sDeviceNotConnectedInfo = SysLanguageRM.GetString("MessageBoxString_DeviceIsNotConnected");
      }
      catch (Exception ex)
      {
        MessageBox.Show("Error: " + ex.Message);
      }
    }
    #endregion
    #region Installation
    /// <summary>
    /// Gathers every setting the worker needs and fixes the port type, then starts the worker only
    /// if CustomSelect.ini exists. Without that file no install runs and RunWorkerCompleted never
    /// shows the finish dialog.
    /// </summary>
    private void Installation()
    {

      StringBuilder sAPOnly = new StringBuilder(500);
      Process usbset = new Process();
      StringBuilder MDL = new StringBuilder(500);

      StringBuilder szValueModelName = new StringBuilder(500);

      sIniSectionModel = "DriverSelect";
      sIniKeyModel = "Model";
      sIniFilePathModel = System.IO.Path.GetTempPath() + "drivers.ini";
      // The default is empty here, so without drivers.ini the lookups below use section Printer
      // and key Printer.
      GetPrivateProfileString(sIniSectionModel, sIniKeyModel, "", sIniValueModel, 500, sIniFilePathModel);

      sIniSectionModelCount = "PrinterCount";
      sIniKeyModelCount = "Count";
      sIniFilePathModel = System.IO.Path.GetTempPath() + "drivers.ini";
      GetPrivateProfileString(sIniSectionModelCount, sIniKeyModelCount, "", sIniModelCountValue, 500, sIniFilePathModel);

      sPortType = "Driver";
      sIniFilePath = System.IO.Path.GetTempPath() + "CustomSelect.ini";
      usbset.StartInfo.FileName = Application.StartupPath + "\\AP\\usbprts.exe";
      // MDL defaults to "unknown" and is passed in quotes as usbprts.exe's only argument.
      GetPrivateProfileString("Printer" + sIniValueModel, "MDL", "unknown", MDL, 500, Application.StartupPath + "\\SetupSetting.ini");

      GetPrivateProfileString("ModelName", "Printer" + sIniValueModel, "", szValueModelName, 500, Application.StartupPath + "\\SetupSetting.ini");
      sSelectModuleName = szValueModelName.ToString();
      usbset.StartInfo.Arguments = "\"" + MDL + "\"";

      GetPrivateProfileString("CustomSelect", "APOnly", "", sAPOnly, 500, sIniFilePath);
      // Only the exact lowercase string true enables AP-only mode.
      bOnlyAPInstall = sAPOnly.ToString() == "true";

      GetPrivateProfileString("NetworkPort", "PortName", "", sPortName, 500, sIniFilePath);
      GetPrivateProfileString("NetworkPort", "IP_Host", "", sIP_Host, 500, sIniFilePath);
      // Precedence: a non-empty IP_Host means Network. Otherwise AP-only mode keeps Driver without
      // any check, and a missing usbprts.exe means File.
      if (sIP_Host.ToString() != "")
      {
        sPortType = "Network";
      }
      else if (!bOnlyAPInstall)
      {
        if (!File.Exists(usbset.StartInfo.FileName))
        {
          sPortType = "File";
        }
        else
        {
          //检测打印机连接情况
          usbset.Start();
          usbset.WaitForExit();
          // Exit code 1 counts as connected. Each Yes reruns the check and the first No falls back
          // to File, so the loop ends only on exit code 1 or No.
          while (usbset.ExitCode != 1)
          {
            if (MessageBox.Show(sDeviceNotConnectedInfo, this.Text, MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
              usbset.Start();
              usbset.WaitForExit();
              if (usbset.ExitCode != 1)
              {
                continue;
              }
              else
              {
                sPortType = "Driver";
                break;
              }
            }
            else
            {
              sPortType = "File";
              break;
            }
          }
        }
      }
      usbset.Dispose();

      if (File.Exists(sIniFilePath))
      {
        // Argument 1 selects the install block in DoWork; any other argument would run only the
        // final progress steps.
        backgroundWorker_InstallProgress.RunWorkerAsync(1);
      }
    }

    /// <summary>
    /// Runs on a worker thread and reports in order: 5, 10, 15, 20, 25 at half-second steps, then
    /// 25 and 50, then printers, 70, scanner, 80, network WIA scanner, 90, and finally 96 to 100.
    /// Cancellation is checked only in the two timed loops and sets e.Cancel; RunWorkerCompleted
    /// still follows.
    /// </summary>
    private void backgroundWorker_InstallProgress_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
    {
      sIniFilePathModel = System.IO.Path.GetTempPath() + "drivers.ini";

      BackgroundWorker worker = (BackgroundWorker)sender;
      // e.Argument is the boxed int 1, whose ToString is "1".
      if (e.Argument.ToString() == "1" && bRunOnce == false)
      {
        for (int i = 1; i <= 5; i++)
        {
          if (worker.CancellationPending == true)
          {
            e.Cancel = true;
            break;

          }
          else
          {
            Thread.Sleep(500);
            worker.ReportProgress(i * 5);
          }
        }
        worker.ReportProgress(25);
        worker.ReportProgress(50);


        InstallPrinters(sIniFilePathModel);

        worker.ReportProgress(70);
        InstallScanner();

        worker.ReportProgress(80);

        InstallWIANetworkScanner();

        bRunOnce = true;
      }
      worker.ReportProgress(90);

      for (int i = 0; i < 5; i++)
      {
        if (worker.CancellationPending == true)
        {
          e.Cancel = true;
          break;
        }
        else
        {
          Thread.Sleep(500);
          // 96 + i for i from 0 to 4 ends at 100, the bar's default Maximum.
          worker.ReportProgress(96 + i);
        }
      }
    }

    #endregion
    #region backgroundWorker_InstallProgress_ProgressChanged
    /// <summary>
    /// Runs on the thread that started the worker; a value outside the bar's 0–100 range would
    /// throw when assigned.
    /// </summary>
    private void backgroundWorker_InstallProgress_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
    {
      DlgCustomInstallation_progressBar.Value = e.ProgressPercentage;
    }

    /// <summary>
    /// Runs whether the work finished or was cancelled. Passes the model name, module type and
    /// AP-only flag to DlgFinished along with this form, then hides this form instead of closing
    /// it.
    /// </summary>
    private void backgroundWorker_InstallProgress_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
    {
      DlgFinished DlgFinished1 = new DlgFinished();
      DlgFinished1.sSelectModuleName = sSelectModuleName;
      DlgFinished1.sSelectModuleType = sSelectModuleType;
      DlgFinished1.bNotShowPrintButton = bOnlyAPInstall;
      DlgFinished1.DlgCustomInstallation1 = this;
      DlgFinished1.Show();
      this.Visible = false;
    }

    #endregion
    #region Clean up

    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        if (components != null)
        {
          components.Dispose();

        }


      }
      base.Dispose(disposing);
    }
    /// <summary>
    /// Load fires after the constructor, so the model name read in Installation replaces the
    /// caption that InitializeComponent set, even when that name is empty.
    /// </summary>
    private void DlgCustomInstallation_Load(System.Object sender, System.EventArgs e)
    {
      this.Text = sSelectModuleName;
    }

    /// <summary>
    /// Label and caption text come from SysLanguageRM with the UI culture in effect before
    /// SetUILanguage runs. WorkerReportsProgress must stay true, or every ReportProgress call
    /// throws.
    /// </summary>
    private void InitializeComponent() // designer generated code
    {
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DlgCustomInstallation));
      this.DlgCustomInstallation_label_Top = new System.Windows.Forms.Label();
      this.DlgCustomInstallation_progressBar = new System.Windows.Forms.ProgressBar();
      this.backgroundWorker_InstallProgress = new System.ComponentModel.BackgroundWorker();
      this.SuspendLayout();
      // 
      // DlgCustomInstallation_label_Top
      // 
      this.DlgCustomInstallation_label_Top.AutoSize = true;
      this.DlgCustomInstallation_label_Top.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.DlgCustomInstallation_label_Top.Location = new System.Drawing.Point(14, 11);
      this.DlgCustomInstallation_label_Top.Name = "DlgCustomInstallation_label_Top";
      this.DlgCustomInstallation_label_Top.Size = new System.Drawing.Size(140, 14);
      this.DlgCustomInstallation_label_Top.TabIndex = 2;
      this.DlgCustomInstallation_label_Top.Text = SysLanguageRM.GetString("Str_Installation_In_Progress");
      // 
      // DlgCustomInstallation_progressBar
      // 
      this.DlgCustomInstallation_progressBar.Location = new System.Drawing.Point(14, 39);
      this.DlgCustomInstallation_progressBar.Name = "DlgCustomInstallation_progressBar";
      this.DlgCustomInstallation_progressBar.Size = new System.Drawing.Size(343, 29);
      this.DlgCustomInstallation_progressBar.TabIndex = 3;
      // 
      // backgroundWorker_InstallProgress
      // 
      this.backgroundWorker_InstallProgress.WorkerReportsProgress = true;
      this.backgroundWorker_InstallProgress.WorkerSupportsCancellation = true;
      this.backgroundWorker_InstallProgress.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker_InstallProgress_DoWork);
      this.backgroundWorker_InstallProgress.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorker_InstallProgress_RunWorkerCompleted);
      this.backgroundWorker_InstallProgress.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.backgroundWorker_InstallProgress_ProgressChanged);
      // 
      // DlgCustomInstallation
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
      this.BackColor = System.Drawing.Color.White;
      this.ClientSize = new System.Drawing.Size(371, 108);
      this.ControlBox = false;
      this.Controls.Add(this.DlgCustomInstallation_progressBar);
      this.Controls.Add(this.DlgCustomInstallation_label_Top);
      this.Font = new System.Drawing.Font("Times New Roman", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
      this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "DlgCustomInstallation";
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
      this.Text = SysLanguageRM.GetString("Str_Installation_In_Progress");
      this.Load += new System.EventHandler(this.DlgCustomInstallation_Load);
      this.ResumeLayout(false);
      this.PerformLayout();

    }

    #endregion

  }
}

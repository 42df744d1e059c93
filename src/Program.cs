/*
 * Installs or removes a Plug and Play driver package, using settings read from an INI file beside
 * the executable and options from the command line. Main reads the INI, prepares the install
 * folder and the log, parses options, and then takes one of two paths. Install copies the
 * executable, the INI and the OS-specific driver files into the install folder, updates matching
 * devices from the INF, and optionally writes an uninstall entry. Uninstall removes matching
 * devices, deletes the driver package from the store, rescans hardware and removes the entry. All
 * state lives in static fields, so ReadINIFile must run before any step that uses deviceName, inf
 * or hwId; each helper sets exitCode and rethrows to Main.
 */
using System;
using System.Text;
using System.IO;
using System.ComponentModel;
using System.Diagnostics;
using System.Management;
using System.Reflection;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace ElneDex
{
    class Program
    {
        /// <summary>
        /// Compared with the values that the cfgmgr32 calls return; any other value is treated as
        /// failure.
        /// </summary>
        const int CR_SUCCESS = 0;
        /// <summary>
        /// Only CM_LOCATE_DEVNODE_NORMAL is passed, in ScanForHardwareChanges.
        /// </summary>
        enum CMLDN_FLAGS
        {
            CM_LOCATE_DEVNODE_NORMAL = 0x00000000,          // Locate a devnode with a specified device instance.
            CM_LOCATE_DEVNODE_PHANTOM = 0x00000001,          // Locate a phantom devnode.A phantom devnode is one that does not exist in the Configuration Manager's tree.For example, if Device Manager has its option set to show all hidden devices, devices that are not actually enumerated can be displayed.Passing this flag to CM_Locate_DevNodeEx gives an application access to the specified, phantom device.
            CM_LOCATE_DEVNODE_CANCELREMOVE = 0x00000002,          // Locate a devnode that is pending a surprise removal.
            CM_LOCATE_DEVNODE_NOVALIDATION = 0x00000004,          // Locate a devnode and does not validate the device ID, if it's called on local machine.
        }
        /// <summary>
        /// Becomes the process exit code in Main's finally block; every failure code lies in the
        /// 0xf0 range, so it can't be mistaken for 0.
        /// </summary>
        enum EXIT_CODE
        {
            SUCCESS = 0,
            PLATFORM_UNSUPPORTED = 0xf0,
            UNKNOWN_OPTION = 0xf1,
            ERROR = 0xf2,
            NOT_JALVENOR_DRIVER = 0xf3,
        }
        /// <summary>
        /// Only SPOST_PATH is used, when DeleteDriver copies the INF to learn its name in the
        /// driver store.
        /// </summary>
        enum OemSourceMediaType
        {
            SPOST_NONE = 0x00000000,
            SPOST_PATH = 0x00000001,
            SPOST_URL = 0x00000002,
            SPOST_MAX = 0x00000003
        }
        /// <summary>
        /// Only DIGCF_ALLCLASSES is passed, without DIGCF_PRESENT, so the set also lists devices
        /// that are not currently attached.
        /// </summary>
        enum SDGCD_FLAGS
        {
            DIGCF_DEFAULT = 0x00000001,  // only valid with DIGCF_DEVICEINTERFACE
            DIGCF_PRESENT = 0x00000002,
            DIGCF_ALLCLASSES = 0x00000004,
            DIGCF_PROFILE = 0x00000008,
            DIGCF_DEVICEINTERFACE = 0x00000010,
        }
        /// <summary>
        /// Only SPDRP_HARDWAREID is queried, in UninstallDriver.
        /// </summary>
        enum SDGDRP_PROPERTY
        {
            SPDRP_DEVICEDESC = 0x00000000,  // DeviceDesc (R/W)
            SPDRP_HARDWAREID = 0x00000001,  // Hardware ID(R / W)
            SPDRP_DRIVER = 0x00000009,  // Driver (R/W)
            SPDRP_MFG = 0x0000000B,  // Mfg (R/W)
        }
        /// <summary>
        /// SUOI_FORCEDELETE removes the INF even while devices still use it.
        /// </summary>
        enum SUOI_FLAGS
        {
            NONE = 0x00000000,
            SUOI_FORCEDELETE = 0x00000001
        }
        /// <summary>
        /// Only INSTALLFLAG_FORCE is used, so the package is installed even when the current driver
        /// ranks as a better match.
        /// </summary>
        enum UDFPAPD_FLAGS
        {
            INSTALLFLAG_FORCE = 0x00000001,
            INSTALLFLAG_READONLY = 0x00000002,
            INSTALLFLAG_NONINTERACTIVE = 0x00000004
        }
        /// <summary>
        /// Mirrors the native layout; cbSize must hold the marshalled size before the enumeration
        /// call, which UninstallDriver sets first.
        /// </summary>
        struct SP_DEVINFO_DATA
        {
            public UInt32 cbSize;
            public Guid ClassGuid;
            public UInt32 DevInst;
            public IntPtr Reserved;
        }

        /// <summary>
        /// IntPtr.Zero for the last argument means the caller is not told whether a reboot is
        /// needed.
        /// </summary>
        [DllImport("newdev.dll", EntryPoint = "UpdateDriverForPlugAndPlayDevices",
        CharSet = CharSet.Auto,
        SetLastError = true)]
        static extern bool UpdateDriverForPlugAndPlayDevices(IntPtr hwndParent, string HardwareId, string FullInfPath, UDFPAPD_FLAGS InstallFlags, IntPtr bRebootRequired);

        /// <summary>
        /// DestinationInfFileName receives the path of the INF's copy in the system INF folder;
        /// when an identical package is already there, it reports the existing copy's name.
        /// </summary>
        [DllImport("setupapi.dll", EntryPoint = "SetupCopyOEMInf",
        CharSet = CharSet.Auto,
        SetLastError = true)]
        static extern bool SetupCopyOEMInf(string SourceInfFileName, string OEMSourceMediaLocation, OemSourceMediaType OEMSourceMediaType,
        int CopyStyle, StringBuilder DestinationInfFileName, int DestinationInfFileNameSize, ref int RequiredSize,
        string DestinationInfFileNameComponent);

        /// <summary>
        /// DeleteDriver does not call this; UninstallDriver passes 0 for ClassGuid together with
        /// DIGCF_ALLCLASSES so that no class filter applies.
        /// </summary>
        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetClassDevs",
        CharSet = CharSet.Auto,
        SetLastError = true)]
        static extern IntPtr SetupDiGetClassDevs(int ClassGuid, string Enumerator, IntPtr hwndParent, SDGCD_FLAGS Flags);

        /// <summary>
        /// Returns false once memberIndex passes the last device, which ends the loop in
        /// UninstallDriver.
        /// </summary>
        [DllImport("setupapi.dll", EntryPoint = "SetupDiEnumDeviceInfo",
        CharSet = CharSet.Auto,
        SetLastError = true)]
        static extern bool SetupDiEnumDeviceInfo(IntPtr deviceInfoSet, uint memberIndex, ref SP_DEVINFO_DATA deviceInfoData);

        /// <summary>
        /// The hardware ID property is a multi-string of UTF-16 text; RequiredSize gives its length
        /// in bytes.
        /// </summary>
        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceRegistryProperty",
        CharSet = CharSet.Auto,
        SetLastError = true)]
        static extern bool SetupDiGetDeviceRegistryProperty(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData,
        SDGDRP_PROPERTY Property, out RegistryValueKind PropertyRegDataType, byte[] PropertyBuffer,
        int PropertyBufferSize, out int RequiredSize);

        /// <summary>
        /// Flags must be 0; the device node and its child nodes are removed.
        /// </summary>
        [DllImport("newdev.dll", EntryPoint = "DiUninstallDevice",
        CharSet = CharSet.Auto,
        SetLastError = true)]
        static extern bool DiUninstallDevice(IntPtr hwndParent, IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData, uint Flags, IntPtr pbNeedReboot);

        /// <summary>
        /// Frees a set obtained from SetupDiGetClassDevs.
        /// </summary>
        [DllImport("setupapi.dll", EntryPoint = "SetupDiDestroyDeviceInfoList",
        CharSet = CharSet.Auto,
        SetLastError = true)]
        static extern bool SetupDiDestroyDeviceInfoList(IntPtr handle);

        /// <summary>
        /// Takes only the file name of the INF in the system INF folder, not a full path.
        /// </summary>
        [DllImport("setupapi.dll", EntryPoint = "SetupUninstallOEMInf",
        CharSet = CharSet.Auto,
        SetLastError = true)]
        static extern bool SetupUninstallOEMInf(string InfFileName, SUOI_FLAGS Flags, IntPtr Reserved);

        /// <summary>
        /// A null pDeviceID locates the root of the device tree.
        /// </summary>
        [DllImport("cfgmgr32.dll", EntryPoint = "CM_Locate_DevNode",
        CharSet = CharSet.Auto,
        SetLastError = true)]
        static extern UInt32 CM_Locate_DevNode(ref UInt32 DevInst, string pDeviceID, CMLDN_FLAGS Flags);

        /// <summary>
        /// Re-enumerating the root makes Plug and Play scan the whole tree for devices again.
        /// </summary>
        [DllImport("cfgmgr32.dll", EntryPoint = "CM_Reenumerate_DevNode",
        CharSet = CharSet.Auto,
        SetLastError = true)]
        static extern UInt32 CM_Reenumerate_DevNode(UInt32 DevInst, uint Flags);

        /// <summary>
        /// Collects each recognized option with a leading space; it is used only in the log.
        /// </summary>
        static string commandArg = "";
        /// <summary>
        /// A relative name: it is read from the executable's folder and copied into
        /// installLocation.
        /// </summary>
        static string iniFileName = "Setup.ini";
        /// <summary>
        /// Stays null until Main picks a default or a /l= option sets it; while it is null,
        /// WriteLog writes nothing.
        /// </summary>
        static string logFileName = null;
        /// <summary>
        /// Names the install folder and the uninstall registry subkey, and is the text looked for
        /// in the WMI driver rows.
        /// </summary>
        static string deviceName;
        static string displayName;
        static string displayVersion;
        static string installLocation;
        static string uninstallString;
        static string inf;
        /// <summary>
        /// Substring matched against device hardware IDs, both when installing and when
        /// uninstalling.
        /// </summary>
        static string hwId;
        /// <summary>
        /// Set by the stage that fails before it rethrows; Main's catch maps it to a log message.
        /// </summary>
        static EXIT_CODE exitCode = EXIT_CODE.SUCCESS;
        static bool bUninstall = false;
        /// <summary>
        /// Only logged; neither path uses it to decide anything.
        /// </summary>
        static string installedDriverVersion = null;
        /// <summary>
        /// Relative to the executable's folder; set only for the three supported OS versions.
        /// </summary>
        static string driverDirectory;
        static string[] fileList;
        static bool bAddRegistry = false;
        /// <summary>
        /// Written as the Publisher value of the uninstall entry.
        /// </summary>
        static string publisher = "Dravolia Microsystems, Inc.";

        static void Main(string[] args)
        {
            try
            {
                // logFileName is still null here, so a failure while reading the INI sets the exit
                // code but writes no log.
                ReadINIFile();
                // If the INI has no DeviceName, deviceName is null, Path.Combine throws, and setup
                // ends with ERROR.
                installLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DravoliaMicro", deviceName);
                if (!Directory.Exists(installLocation))
                {
                    Directory.CreateDirectory(installLocation);
                }
                // The default is set before parsing, so a /l= option replaces it.
                if (logFileName == null)
                {
                    logFileName = Path.Combine(installLocation, "Setup.log");
                }
                if (args.Length > 0)
                {
                    ParseCommandArgument(args);
                    // commandArg already starts with a space, so the log line reads "...with
                    // option -uninstall".
                    WriteLog("The setup program is executed with option" + commandArg);
                }
                else WriteLog("The setup program is executed with no option");
                // && binds tighter than ||, so the test is (major 6 and minor 2 or more) or major
                // 10; for example 6.3 passes and 6.1 fails.
                if (Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor >= 2 || Environment.OSVersion.Version.Major == 10)
                {
                    // Runs on both paths, but its result is only logged.
                    GetInstalledDriverVersion();
                    if (bUninstall)
                    {
                        // Devices are removed before their package is deleted, and the rescan
                        // comes after both; the first failure skips every later step.
                        UninstallDriver();
                        DeleteDriver();
                        ScanForHardwareChanges();
                        DeleteRegistry();
                        WriteLog(deviceName + " driver package has been uninstalled successfully");
                    }
                    else
                    {
                        // The running executable and the INI are copied into installLocation so
                        // the uninstall entry can start them from there after the source media is
                        // gone. They and the driver package are taken from the executable's folder,
                        // whatever folder the setup program was started from.
                        Directory.SetCurrentDirectory(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
                        // The file name alone, for example the setup executable's name, resolved
                        // against the folder set just above.
                        string processModule = Process.GetCurrentProcess().MainModule.ModuleName;
                        CopyInstaller(processModule, Path.Combine(installLocation, processModule));
                        File.Copy(iniFileName, Path.Combine(installLocation, iniFileName), true);
                        // Major 6 with minor 2 or 3 picks the Windows 8 or 8.1 folder; any other
                        // 6.x minor leaves driverDirectory null, so Directory.GetFiles throws and
                        // setup ends with ERROR.
                        if (Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor == 2)
                        {
                            if (Environment.Is64BitOperatingSystem) driverDirectory = @".\drivers\production\Windows8-x64";
                            else driverDirectory = @".\drivers\production\Windows8-x86";
                        }
                        else if (Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor == 3)
                        {
                            if (Environment.Is64BitOperatingSystem) driverDirectory = @".\drivers\production\Windows8.1-x64";
                            else driverDirectory = @".\drivers\production\Windows8.1-x86";
                        }
                        else if (Environment.OSVersion.Version.Major == 10)
                        {
                            if (Environment.Is64BitOperatingSystem) driverDirectory = @".\drivers\production\Windows10-x64";
                            else driverDirectory = @".\drivers\production\Windows10-x86";
                        }
                        // Only top-level files are listed, so subfolders of the driver folder are
                        // not copied.
                        fileList = Directory.GetFiles(driverDirectory);
                        foreach (string filePath in fileList)
                        {
                            // Each returned path starts with driverDirectory plus a separator, so
                            // cutting that length plus one leaves the file name, for example
                            // "...\Windows10-x64\x.inf" becomes "x.inf".
                            string fileName = filePath.Substring(driverDirectory.Length + 1);
                            File.Copy(Path.Combine(driverDirectory, fileName), Path.Combine(installLocation, fileName), true);
                        }
                        // InstallDriver switches to installLocation, so the INF that is installed
                        // is the copy made above.
                        InstallDriver();
                        if (bAddRegistry)
                        {
                            // The path is not quoted; "-uninstall" is the option that
                            // ParseCommandArgument accepts.
                            uninstallString = Path.Combine(installLocation, processModule) + " -uninstall";
                            AddRegistry();
                        }
                        WriteLog(deviceName + " driver package " + displayVersion + " has been installed successfully");
                    }
                }
                else
                {
                    exitCode = EXIT_CODE.PLATFORM_UNSUPPORTED;
                    // Thrown only to reach the catch block with exitCode already set.
                    throw new Exception();
                }
            }
            catch (Exception)
            {
                // Each helper sets exitCode before rethrowing, so this switch picks the log
                // message from the stage that failed. Any other failure is an ERROR.
                if (exitCode == EXIT_CODE.SUCCESS) exitCode = EXIT_CODE.ERROR;
                switch (exitCode)
                {
                    case EXIT_CODE.PLATFORM_UNSUPPORTED:
                        WriteLog("The setup program can only run on Windows 8 or later version");
                        break;
                    case EXIT_CODE.UNKNOWN_OPTION:
                        WriteLog("The setup program is invoked with unknown option");
                        break;
                    case EXIT_CODE.ERROR:
                        // Reports the error saved by the last P/Invoke call declared with
                        // SetLastError; after a failure outside those calls, that value comes from
                        // whichever such call ran last.
                        string errorMessage = new Win32Exception(Marshal.GetLastWin32Error()).Message;
                        WriteLog("Error occurs during the process: " + errorMessage);
                        break;
                    case EXIT_CODE.NOT_JALVENOR_DRIVER:
                        WriteLog("The driver package being installed is not from Dravolia Microsystems");
                        break;
                    // SUCCESS can't reach this point, because the line above turns it into ERROR.
                    default:
                        break;
                }
            }
            finally
            {
                // The exit code is set on every path, including failures, and stays 0 only when
                // nothing failed.
                WriteLog("Setup is complete");
                Environment.ExitCode = (int)exitCode;
            }
        }
        static void ParseCommandArgument(string[] args)
        {
            try
            {
                foreach (String argument in args)
                {
                    // The match is exact and case-sensitive.
                    if (argument.Equals("-uninstall"))
                    {
                        bUninstall = true;
                    }
                    else if (argument.StartsWith("/l="))
                    {
                        // The path is made absolute against the current directory at parse time,
                        // which is still the folder setup was started from.
                        logFileName = Path.GetFullPath(argument.Substring(3));
                    }
                    else
                    {
                        exitCode = EXIT_CODE.UNKNOWN_OPTION;
                        // The exception type only carries control to the catch below.
                        throw new COMException();
                    }
                    // Only options that were recognized are added.
                    commandArg = commandArg + " " + argument;
                }
            }
            catch (Exception ex)
            {
                // Keeps UNKNOWN_OPTION; any other failure, such as an invalid /l= path, becomes
                // ERROR.
                if (exitCode != EXIT_CODE.UNKNOWN_OPTION) exitCode = EXIT_CODE.ERROR;
                throw ex;
            }
        }
        static void ReadINIFile()
        {
            // Starts true and is cleared only by the hardware ID check, so the catch can tell that
            // rejection apart from I/O or parse errors.
            bool bJALVENORConfirmed = true;
            try
            {
                // Splitting on both '=' and space means "DisplayName = My Device" gives
                // ["DisplayName", "My", "Device"]; values that contain spaces are broken up.
                char[] delimiters = new char[] { '=', ' ' };
                // The INI is read from the executable's folder, not from the current directory.
                string iniFilePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), iniFileName);
                using (StreamReader iniFileReader = new StreamReader(iniFilePath))
                {
                    // Peek returns -1 at end of stream, which ends the loop.
                    while (iniFileReader.Peek() >= 0)
                    {
                        string iniLine = iniFileReader.ReadLine();
                        if (!string.IsNullOrEmpty(iniLine))
                        {
                            string[] parameter = iniLine.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);
                            // Section header lines such as "[Setup]", blank lines and keys with
                            // no value are skipped.
                            if (parameter.Length > 1 && !parameter[0].Contains("["))
                            {
                                // Keys are compared case-sensitively; unknown keys are ignored,
                                // and a later duplicate key overwrites an earlier one.
                                if (parameter[0].CompareTo("DeviceName") == 0)
                                {
                                    deviceName = parameter[1];
                                }
                                else if (parameter[0].CompareTo("AddRegistry") == 0)
                                {
                                    // Any value other than Yes or No leaves the flag as it was,
                                    // false by default.
                                    if (parameter[1].CompareTo("Yes") == 0) bAddRegistry = true;
                                    else if (parameter[1].CompareTo("No") == 0) bAddRegistry = false;
                                }
                                else if (parameter[0].CompareTo("DisplayName") == 0)
                                {
                                    displayName = parameter[1];
                                    // Joins the split pieces with single spaces, so runs of spaces
                                    // in the value become one space.
                                    for (int i = 2; i < parameter.Length; i++)
                                    {
                                        displayName += " " + parameter[i];
                                    }
                                }
                                else if (parameter[0].CompareTo("DisplayVersion") == 0)
                                {
                                    displayVersion = parameter[1];
                                }
                                else if (parameter[0].CompareTo("INF") == 0)
                                {
                                    inf = parameter[1];
                                }
                                else if (parameter[0].CompareTo("HWID") == 0)
                                {
                                    hwId = parameter[1];
                                    // A hardware ID without "JALVENOR" stops setup. The flag lets
                                    // the catch block report NOT_JALVENOR_DRIVER instead of ERROR.
                                    if (!hwId.Contains("JALVENOR"))
                                    {
                                        bJALVENORConfirmed = false;
                                        throw new Exception();
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (bJALVENORConfirmed)
                {
                    exitCode = EXIT_CODE.ERROR;
                }
                else
                {
                    exitCode = EXIT_CODE.NOT_JALVENOR_DRIVER;
                }
                throw ex;
            }
        }
        /// <summary>
        /// Appends one timestamped line per call; logging stays off until logFileName is set.
        /// </summary>
        static void WriteLog(string message)
        {
            try
            {
                // Month/day/year with a 12-hour clock and an AM/PM marker, in the current culture.
                string dateTime = DateTime.Now.ToString("M/d/yyyy hh:mm:ss tt");
                if (logFileName != null)
                {
                    // Opens in append mode and closes the file after each message, so every line
                    // is on disk before the next step.
                    using (StreamWriter writer = new StreamWriter(logFileName, true))
                    {
                        writer.WriteLine("{0}: {1}", dateTime, message);
                    }
                }
            }
            catch (Exception ex)
            {
                // A log that could not be written is not tried again, so the catch and finally
                // blocks of Main can still set the exit code.
                logFileName = null;
                exitCode = EXIT_CODE.ERROR;
                throw ex;
            }
        }
        /// <summary>
        /// Copies the file by running cmd's copy command, quoting both paths so that spaces
        /// survive.
        /// </summary>
        static void CopyInstaller(string sourceFileName, string destFilePath)
        {
            try
            {
                Process process = new Process();
                // ".\" is the current directory, which Main has set to the executable's folder, so
                // a bare sourceFileName resolves there.
                process.StartInfo.WorkingDirectory = @".\";
                process.StartInfo.FileName = "cmd.exe";
                process.StartInfo.Arguments = "/C copy /Y \"" + sourceFileName + "\" \"" + destFilePath + "\"";
                // With shell execution, the Hidden window style keeps the console from showing.
                process.StartInfo.UseShellExecute = true;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.Start();
                // /Y overwrites an earlier copy without a prompt, and setup goes on only once the
                // copy has succeeded.
                process.WaitForExit();
                // A nonzero exit code from cmd means the copy failed.
                if (process.ExitCode != 0) throw new Exception();
                process.Close();
            }
            catch (Exception ex)
            {
                exitCode = EXIT_CODE.ERROR;
                throw ex;
            }
        }
        /// <summary>
        /// Scans every signed-driver row from WMI and logs the version of each row that mentions
        /// deviceName.
        /// </summary>
        static void GetInstalledDriverVersion()
        {
            try
            {
                ManagementObjectSearcher ms = new ManagementObjectSearcher("Select * from Win32_PnPSignedDriver");
                ManagementObjectCollection drivers = ms.Get();
                foreach (ManagementObject obj in drivers)
                {
                    // The match runs against this whole formatted string, so deviceName found in
                    // the manufacturer or version field also counts.
                    String output = string.Format("Device = '{0}', Manufacturer = '{1}', DriverVersion = '{2}' ",
                        obj["DeviceName"], obj["Manufacturer"], obj["DriverVersion"]);
                    if(output.Contains(deviceName))
                    {
                        // With several matches, the last row seen wins, though each is logged.
                        installedDriverVersion = string.Format("{0}", obj["DriverVersion"]);
                        WriteLog("Version of installed " + deviceName + " driver package: " + installedDriverVersion);
                    }
                }
            }
            catch (Exception ex)
            {
                exitCode = EXIT_CODE.ERROR;
                throw ex;
            }
        }
        static void InstallDriver()
        {
            try
            {
                WriteLog("Installing " + deviceName + " driver package...");
                // Changing directory makes the relative INF name resolve inside installLocation.
                Directory.SetCurrentDirectory(installLocation);
                string infFullPath = Path.GetFullPath(inf);
                // Updates every present device whose hardware ID matches hwId; the call returns
                // false when none is present, which ends setup with ERROR.
                if (!UpdateDriverForPlugAndPlayDevices(IntPtr.Zero, hwId, infFullPath, UDFPAPD_FLAGS.INSTALLFLAG_FORCE, IntPtr.Zero))
                {
                    throw new Exception();
                }
            }
            catch (Exception ex)
            {
                exitCode = EXIT_CODE.ERROR;
                throw ex;
            }
        }
        static void AddRegistry()
        {
            try
            {
                string uninstallKey;
                // On a 64-bit OS the 32-bit view's path is written out explicitly; DeleteRegistry
                // picks the same path, so it finds this key.
                if (Environment.Is64BitOperatingSystem)
                    uninstallKey = @"Software\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
                else
                    uninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
                // Returns null if the key is missing, which makes the next line throw and setup
                // end with ERROR.
                RegistryKey rkApp = Registry.LocalMachine.OpenSubKey(uninstallKey, true);
                // CreateSubKey opens an existing key, so running setup again overwrites the same
                // values.
                RegistryKey skApp = rkApp.CreateSubKey(deviceName);

                skApp.SetValue("DisplayName", displayName, RegistryValueKind.String);
                skApp.SetValue("DisplayVersion", displayVersion, RegistryValueKind.String);
                skApp.SetValue("InstallLocation", installLocation, RegistryValueKind.String);
                skApp.SetValue("InstallSource", installLocation, RegistryValueKind.String);
                // NoModify and NoRepair hide those actions for the entry in the installed-programs
                // list.
                skApp.SetValue("NoModify", 1, RegistryValueKind.DWord);
                skApp.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                skApp.SetValue("Publisher", publisher, RegistryValueKind.String);
                // Stored as an expandable string, so environment variables in the value are
                // expanded when it is read.
                skApp.SetValue("UninstallString", uninstallString, RegistryValueKind.ExpandString);
            }
            catch (Exception ex)
            {
                exitCode = EXIT_CODE.ERROR;
                throw ex;
            }
        }
        static void UninstallDriver()
        {
            IntPtr deviceInfoSet = IntPtr.Zero;
            try
            {
                SP_DEVINFO_DATA deviceInfoData = new SP_DEVINFO_DATA();
                deviceInfoData.cbSize = (UInt32)Marshal.SizeOf(typeof(SP_DEVINFO_DATA));
                // 1024 bytes; a device whose hardware ID list is longer makes the property call
                // fail, and that device is skipped.
                byte[] myPropertyBuff = new byte[1024];
                deviceInfoSet = SetupDiGetClassDevs(0, null, IntPtr.Zero, SDGCD_FLAGS.DIGCF_ALLCLASSES);
                // Both zero and -1 (the invalid handle value) count as failure.
                if (deviceInfoSet == IntPtr.Zero || deviceInfoSet == new IntPtr(-1))
                {
                    throw new Exception();
                }
                uint deviceMemberIndex = 0;
                while (SetupDiEnumDeviceInfo(deviceInfoSet, deviceMemberIndex, ref deviceInfoData))
                {
                    RegistryValueKind PropertyRegDataType;
                    int RequiredSize;
                    if (SetupDiGetDeviceRegistryProperty(deviceInfoSet, ref deviceInfoData,
                        SDGDRP_PROPERTY.SPDRP_HARDWAREID, out PropertyRegDataType, myPropertyBuff,
                        myPropertyBuff.Length, out RequiredSize))
                    {
                        UnicodeEncoding converter = new UnicodeEncoding();
                        // Decodes only the bytes reported, capped to the buffer, which gives the
                        // IDs separated by null characters; Contains then matches hwId inside any
                        // of them, including as part of a longer ID.
                        String devHardwareId = converter.GetString(myPropertyBuff, 0, Math.Max(0, Math.Min(RequiredSize, myPropertyBuff.Length)));
                        if (devHardwareId.Contains(hwId))
                        {
                            // A failed removal aborts the whole loop, so later matching devices
                            // are left in place.
                            if (!DiUninstallDevice(IntPtr.Zero, deviceInfoSet, ref deviceInfoData, 0, IntPtr.Zero))
                            {
                                throw new Exception();
                            }
                        }
                    }
                    // The index advances whether or not the device was removed.
                    deviceMemberIndex = deviceMemberIndex + 1;
                }
            }
            catch (Exception ex)
            {
                exitCode = EXIT_CODE.ERROR;
                throw ex;
            }
            finally
            {
                // Frees the set on every exit path once it has been obtained.
                if (deviceInfoSet != IntPtr.Zero) SetupDiDestroyDeviceInfoList(deviceInfoSet);
            }
        }
        static void DeleteDriver()
        {
            try
            {
                // Resolved against the executable's folder; when uninstall runs from the entry,
                // that is installLocation, which holds the copied INF.
                string infFileFullPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), inf);
                StringBuilder infNameDestination = new StringBuilder(260);
                int requiredSize = 0;
                // Copying the INF that is already in the store returns the name of its existing
                // copy; otherwise the package is added, then deleted below.
                if (SetupCopyOEMInf(infFileFullPath, null, OemSourceMediaType.SPOST_PATH, 0,
                    infNameDestination, 260, ref requiredSize, null))
                {
                    // SetupUninstallOEMInf needs only the file name, such as "oem12.inf", not the
                    // full path.
                    string destInfFileName = Path.GetFileName(infNameDestination.ToString());
                    if (!SetupUninstallOEMInf(destInfFileName, SUOI_FLAGS.SUOI_FORCEDELETE, IntPtr.Zero))
                    {
                        throw new Exception();
                    }
                }
                else
                {
                    throw new Exception();
                }
            }
            catch (Exception ex)
            {
                exitCode = EXIT_CODE.ERROR;
                throw ex;
            }
        }
        static void ScanForHardwareChanges()
        {
            try
            {
                UInt32 nodeId = 0;
                // A null device ID locates the root node of the device tree.
                UInt32 ret = CM_Locate_DevNode(ref nodeId, null, CMLDN_FLAGS.CM_LOCATE_DEVNODE_NORMAL);
                if (ret != CR_SUCCESS)
                {
                    throw new Exception();
                }
                else
                {
                    // Flag 0 requests a normal re-enumeration from the root, so hardware whose
                    // devices were removed is detected again.
                    ret = CM_Reenumerate_DevNode(nodeId, 0);
                    if (ret != CR_SUCCESS) throw new Exception();
                }
            }
            catch (Exception ex)
            {
                exitCode = EXIT_CODE.ERROR;
                throw ex;
            }
        }
        static void DeleteRegistry()
        {
            try
            {
                string regSubKey;
                if (Environment.Is64BitOperatingSystem)
                    regSubKey = @"Software\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
                else
                    regSubKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
                // The key path is chosen as in AddRegistry, so the same entry is found.
                RegistryKey rkApp = Registry.LocalMachine.OpenSubKey(regSubKey, true);
                RegistryKey skApp = rkApp.OpenSubKey(deviceName);
                // A missing subkey, as when AddRegistry was No, is not an error.
                if (skApp != null) rkApp.DeleteSubKey(deviceName);
            }
            catch (Exception ex)
            {
                exitCode = EXIT_CODE.ERROR;
                throw ex;
            }
        }
    }
}

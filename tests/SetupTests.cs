/*
 * Tests the setup program end to end as a separate process and judge it only by what it leaves on
 * disk: the device table and INF folder under a private WINDIR, a registry modeled as a directory
 * tree with values.xml files, the install folder and the logs. The constructor builds a fresh
 * setup folder and device table for each test, and WriteSetup can replace the package before a
 * run. Run sets the environment the stubs read, and the helper properties reread state after each
 * run. Dispose removes both the temporary folder and the fixed install folder, which lies outside
 * it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace ElneDex.Tests
{
    // Each test starts the built ElneDex.exe through stubs/run, in a setup folder and a WINDIR of its own.
    public class SetupTests : IDisposable
    {
        const string DeviceName = "JalvenorTest";
        const string HwId = @"ROOT\JALVENOR_TEST";
        /// <summary>
        /// Search starts from the test output folder; if no ancestor holds stubs/run,
        /// GetDirectoryName reaches null and Path.Combine throws.
        /// </summary>
        static readonly string Root = FindRoot();
        /// <summary>
        /// The build configuration is taken from the test output's parent folder, so a base
        /// directory ending bin/Debug/net8.0/ gives src/bin/Debug/net48/ElneDex.exe.
        /// </summary>
        static readonly string Exe = Path.Combine(Root, "src", "bin",
            new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net48", "ElneDex.exe");
        /// <summary>
        /// A fixed absolute path, not under work, so it is shared across tests and must be deleted
        /// in Dispose.
        /// </summary>
        static readonly string InstallLocation = Path.Combine("/usr/share/DravoliaMicro", DeviceName);
        readonly string work = Directory.CreateTempSubdirectory("elnedex").FullName;
        string Setup => Path.Combine(work, "setup");
        string SetupExe => Path.Combine(Setup, "ElneDex.exe");
        string Windir => Path.Combine(work, "windows");
        string Log => Path.Combine(InstallLocation, "Setup.log");
        string Devices => File.ReadAllText(Path.Combine(Windir, "devices"));
        string[] PublishedInfs => Directory.GetFiles(Path.Combine(Windir, "INF")).Select(Path.GetFileName).ToArray();
        /// <summary>
        /// Key and device names are lowercased here because the modeled registry keeps lowercase
        /// directory names under the 32-bit WOW6432Node view.
        /// </summary>
        string UninstallKey => Path.Combine(Windir, "registry", "LocalMachine", "software", "wow6432node",
            "microsoft", "windows", "currentversion", "uninstall", DeviceName.ToLowerInvariant());

        static string FindRoot()
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "run"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        public SetupTests()
        {
            Directory.CreateDirectory(Setup);
            // The INF folder must exist even before any install, since PublishedInfs lists it and
            // GetFiles throws on a missing folder.
            Directory.CreateDirectory(Path.Combine(Windir, "INF"));
            File.Copy(Exe, SetupExe);
            // Fields are hardware IDs joined by semicolons, name, manufacturer and INF; the empty
            // last field marks a device with no driver, which the ManagementObjectSearcher stub
            // skips. The second device never matches and must come through untouched.
            File.WriteAllText(Path.Combine(Windir, "devices"),
                HwId + ";ROOT\\DRAVOLIA_TEST\tJalvenorTest Adapter\tDravolia Microsystems, Inc.\t\n" +
                "PCI\\VEN_8086&DEV_A0ED\tUSB Host Controller\tGeneric USB xHCI\t\n");
            // Windows10-x64 matches the version string Install passes.
            WriteSetup("Windows10-x64", HwId, "Yes");
        }

        public void Dispose()
        {
            if (Directory.Exists(InstallLocation)) Directory.Delete(InstallLocation, true);
            Directory.Delete(work, true);
        }

        void WriteSetup(string driverFolder, string hwId, string addRegistry)
        {
            // DisplayName carries a double space; the first test expects it stored with a single
            // space.
            File.WriteAllText(Path.Combine(Setup, "Setup.ini"), "[Setup]\nDeviceName = " + DeviceName +
                "\nAddRegistry = " + addRegistry + "\nDisplayName = Jalvenor  Test Package\nDisplayVersion = 2.1.0.0" +
                "\nINF = test.inf\nHWID = " + hwId + "\n");
            string drivers = Path.Combine(Setup, "drivers", "production", driverFolder);
            Directory.CreateDirectory(drivers);
            File.WriteAllText(Path.Combine(drivers, "test.inf"),
                "[Version]\nDriverVer = 01/02/2026,2.1.0.0\n\n[Dravolia.NTamd64]\n%Desc% = Test_Install, " + HwId + "\n");
        }

        int Run(string exe, string windowsVersion, params string[] options)
        {
            var start = new ProcessStartInfo(Path.Combine(Root, "stubs", "run")) { RedirectStandardError = true };
            start.ArgumentList.Add(exe);
            foreach (string option in options) start.ArgumentList.Add(option);
            start.Environment["WINDIR"] = Windir;
            start.Environment["WINDOWS_VERSION"] = windowsVersion;
            using Process process = Process.Start(start);
            // Stderr is drained before WaitForExit so a full pipe cannot block the child while the
            // test waits on it.
            process.StandardError.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode;
        }

        /// <summary>
        /// 10.0.19045 is a Windows 10 version, picking the Windows10-x64 folder.
        /// </summary>
        int Install(params string[] options) => Run(SetupExe, "10.0.19045", options);

        /// <summary>
        /// Single throws if the value is missing or appears twice, failing the test.
        /// </summary>
        string UninstallValue(string name) => XDocument.Load(Path.Combine(UninstallKey, "values.xml")).Root.Elements()
            .Single(v => (string)v.Attribute("name") == name).Value;

        [Fact]
        public void InstallBindsDeviceCopiesPackageAndRegistersUninstallEntry()
        {
            Assert.Equal(0, Install());
            Assert.Equal(new[] { "ElneDex.exe", "Setup.ini", "Setup.log", "test.inf" },
                Directory.GetFiles(InstallLocation).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
            Assert.Equal(new[] { "oem0.inf" }, PublishedInfs);
            // Binding rewrites only the matched device's INF field to the published oem0.inf.
            Assert.Contains("JalvenorTest Adapter\tDravolia Microsystems, Inc.\toem0.inf\n", Devices);
            Assert.EndsWith("USB Host Controller\tGeneric USB xHCI\t\n", Devices);
            Assert.Equal("Jalvenor Test Package", UninstallValue("DisplayName"));
            Assert.Equal("2.1.0.0", UninstallValue("DisplayVersion"));
            Assert.Equal("Dravolia Microsystems, Inc.", UninstallValue("Publisher"));
            Assert.Equal(Path.Combine(InstallLocation, "ElneDex.exe") + " -uninstall", UninstallValue("UninstallString"));
            Assert.Contains(": JalvenorTest driver package 2.1.0.0 has been installed successfully", File.ReadAllText(Log));

            // A second run on an installed package logs its version and publishes no further INF.
            Assert.Equal(0, Install());
            Assert.Contains(": Version of installed JalvenorTest driver package: 2.1.0.0", File.ReadAllText(Log));
            Assert.Equal(new[] { "oem0.inf" }, PublishedInfs);
        }

        [Fact]
        public void UninstallStringRemovesDriverAndEntry()
        {
            Assert.Equal(0, Install());
            // Splitting on spaces works because InstallLocation has none: the string splits into
            // the executable path and "-uninstall".
            string[] uninstall = UninstallValue("UninstallString").Split(' ');

            Assert.Equal(0, Run(uninstall[0], "10.0.19045", uninstall.Skip(1).ToArray()));
            // Uninstalling empties the device's INF field again.
            Assert.Contains("JalvenorTest Adapter\tDravolia Microsystems, Inc.\t\n", Devices);
            Assert.Empty(PublishedInfs);
            Assert.False(Directory.Exists(UninstallKey));
            Assert.Contains(": JalvenorTest driver package has been uninstalled successfully", File.ReadAllText(Log));
        }

        [Fact]
        public void LogOptionWritesLogToFile()
        {
            string log = Path.Combine(work, "custom.log");
            Assert.Equal(0, Install("/l=" + log));
            Assert.Contains(": The setup program is executed with option /l=" + log, File.ReadAllText(log));
            Assert.Contains(": Setup is complete", File.ReadAllText(log));
            Assert.False(File.Exists(Log));

            // The relative path resolves against the setup folder holding the executable, not the
            // working directory Run leaves unchanged.
            Assert.Equal(0, Install("/l=relative.log"));
            Assert.Contains(": Setup is complete", File.ReadAllText(Path.Combine(Setup, "relative.log")));
        }

        [Fact]
        public void WindowsVersionPicksDriverFolder()
        {
            // With only a Windows8.1-x64 folder, 6.3.9600 installs, 6.2.9200 finds no folder and
            // fails with 0xf2, and 6.1.7601 is refused with 0xf0.
            Directory.Delete(Path.Combine(Setup, "drivers"), true);
            WriteSetup("Windows8.1-x64", HwId, "Yes");
            Assert.Equal(0, Run(SetupExe, "6.3.9600"));
            Assert.Equal(new[] { "oem0.inf" }, PublishedInfs);

            Assert.Equal(0xf2, Run(SetupExe, "6.2.9200"));
            Assert.Equal(0xf0, Run(SetupExe, "6.1.7601"));
            Assert.Contains(": The setup program can only run on Windows 8 or later version", File.ReadAllText(Log));
        }

        [Fact]
        public void AddRegistryNoInstallsWithoutUninstallEntry()
        {
            WriteSetup("Windows10-x64", HwId, "No");
            Assert.Equal(0, Install());
            Assert.Contains("\toem0.inf\n", Devices);
            Assert.False(Directory.Exists(UninstallKey));
        }

        [Fact]
        public void RefusalsExitWithTheirCodes()
        {
            Assert.Equal(0xf1, Install("-repair"));
            Assert.Contains(": The setup program is invoked with unknown option", File.ReadAllText(Log));
            // The refusal still logged into InstallLocation, so it is removed before checking that
            // the next refusal creates nothing.
            Directory.Delete(InstallLocation, true);

            WriteSetup("Windows10-x64", @"ROOT\OTHER_DEVICE", "Yes");
            Assert.Equal(0xf3, Install());
            Assert.False(Directory.Exists(InstallLocation));
            Assert.Empty(PublishedInfs);

            WriteSetup("Windows10-x64", @"ROOT\JALVENOR_ABSENT", "Yes");
            Assert.Equal(0xf2, Install());
            // Mono words a code that it does not know by its number: here ERROR_NO_SUCH_DEVINST.
            Assert.Contains(": Error occurs during the process: mono-io-layer-error (" + unchecked((int)0xE000020B) + ")",
                File.ReadAllText(Log));
            Assert.Empty(PublishedInfs);
        }
    }
}

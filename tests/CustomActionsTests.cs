using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Intel.Deployment.Branding;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

// One class: the tests share the process's environment and the static Log, so they run one at a time.
public class CustomActionsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder named after a
    /// new GUID.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "BrandingTests-" + Guid.NewGuid());
    /// <summary>
    /// A fresh product code for each test, so each test's TemporaryFolder is a different path.
    /// </summary>
    private readonly string productCode = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
    private string Package { get { return Path.Combine(folder, "brand.msi"); } }
    private string Devices { get { return Path.Combine(folder, "devices.txt"); } }
    /// <summary>
    /// The expected CustomActionData shows that the actions put the extracted drivers under this
    /// folder, in Drivers.
    /// </summary>
    private string TemporaryFolder { get { return Path.Combine(Path.GetTempPath(), productCode); } }

    public CustomActionsTests()
    {
        Directory.CreateDirectory(Path.Combine(folder, "Binary"));
        // The file goes into a Binary subfolder because an IDT import reads a stream cell's file
        // from a folder named after the table.
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MsiDb.exe"), Path.Combine(folder, "Binary", "MsiDb.exe"));
        // Each IDT file is a line of column names, a line of types, a line with the table and its
        // keys, and then one row per line.
        Write("Property.idt", "Property|Value", "s72|l0", "Property|Property", "ProductCode|" + productCode);
        // There is one component per branding group; component E covers both E1 and E2.
        Write("Component.idt", "Component", "s72", "Component|Component", "cmpDB_A", "cmpDB_B", "cmpDB_C", "cmpDB_D", "cmpDB_E");
        Write("Binary.idt", "Name|Data", "s72|v0", "Binary|Name", "MsiDb.exe|MsiDb.exe");
        // Branding B gives an enumerator, vendor and device instead of a hardware ID. No device
        // line carries DEV_B002, so cmpDB_B is expected Absent in both PrepareInstall tests.
        Write("DeviceBranding.idt", "ID|Component_|HardwareID|Enumerator|VendorID|DeviceID|Description", "s72|s72|S255|S72|S72|S72|l255", "DeviceBranding|ID",
            @"A|cmpDB_A|PCI\VEN_8086&DEV_A001||||Brand A",
            @"B|cmpDB_B||PCI|8086|B002|Brand B",
            @"C|cmpDB_C|PCI\VEN_8086&DEV_C003||||Brand C",
            @"D|cmpDB_D|PCI\VEN_8086&DEV_D004||||Brand D",
            @"E1|cmpDB_E|PCI\VEN_8086&DEV_E001||||Brand E1",
            @"E2|cmpDB_E|PCI\VEN_8086&DEV_E002||||Brand E2");
        // "%Intel% = Intel, NTamd64" sends the stub's InfInfo to sections Intel and Intel.NTamd64.
        // Section names are matched in any case, so [intel.ntamd64] is found, and the text after
        // ';' is dropped. That section yields the hardware IDs A001 and F00F.
        Write("brand.inf", "[Manufacturer]", "%Intel% = Intel, NTamd64 ; models", "[intel.ntamd64]",
            @"%A% = Install_A, PCI\VEN_8086&DEV_A001", @"%F% = Install_F, PCI\VEN_8086&DEV_F00F");
        // The file is empty, but it exists, so devices C, D and E2 that point at it have a valid
        // INF path.
        Write("installed.inf", "");
        Tool("gcab", "-c", "-n", "Drivers.cab", "brand.inf");
        Tool("msibuild", "brand.msi", "-i", "Property.idt", "-i", "Component.idt", "-i", "Binary.idt", "-i", "DeviceBranding.idt", "-a", "Drivers.cab", "Drivers.cab");
        // A yellow-banged device that the INF names; one with an Intel driver and a valid INF, which fails the filter;
        // one with a Microsoft driver, which passes it; and component E's two devices, of which one fails the filter.
        string installed = Path.Combine(folder, "installed.inf");
        // Write turns '|' into tabs, which gives the six fields the DeviceManager stub reads. An
        // empty driver field makes A and E1 yellow-banged, and device C lists two hardware IDs
        // separated by a space.
        Write("devices.txt",
            @"PCI\VEN_8086&DEV_A001|Device A||||",
            @"PCI\VEN_8086&DEV_C003 PCI\VEN_8086&DEV_C003&SUBSYS_1|Device C|c.inf|" + installed + "|Intel|",
            @"PCI\VEN_8086&DEV_D004|Device D|d.inf|" + installed + "|Microsoft|",
            @"PCI\VEN_8086&DEV_E001|Device E1||||",
            @"PCI\VEN_8086&DEV_E002|Device E2|e.inf|" + installed + "|Intel|");
        // Device.GetList reads this variable on every call, so it must be set before any action
        // runs.
        Environment.SetEnvironmentVariable("DEVICEMANAGER_DEVICES", Devices);
    }

    public void Dispose()
    {
        Directory.Delete(folder, true);
        if (Directory.Exists(TemporaryFolder))
        {
            Directory.Delete(TemporaryFolder, true);
        }
    }

    [Fact]
    public void SetTargetPath_sets_INSTALLFOLDER_to_the_full_path_switch_only()
    {
        // The switch sits inside IIF_MSI_SWITCHES. The expected INSTALLFOLDER is "branded"
        // resolved against the current directory.
        var withPath = Msiexec("IIF_MSI_SWITCHES=overall; /path:branded", "SetTargetPath");
        Assert.Equal(0, withPath.exitCode);
        Assert.Contains("PROPERTY CHANGE: INSTALLFOLDER = '" + Path.GetFullPath("branded") + "'", withPath.output);

        var withoutPath = Msiexec("IIF_MSI_SWITCHES=overall", "SetTargetPath");
        Assert.Equal(0, withoutPath.exitCode);
        Assert.DoesNotContain("INSTALLFOLDER", withoutPath.output);

        // The NUL character makes the path invalid. The action still succeeds with exit 0 and only
        // logs that it could not set the folder.
        var invalidPath = Msiexec("IIF_MSI_SWITCHES=path:bad\0path", "SetTargetPath");
        Assert.Equal(0, invalidPath.exitCode);
        Assert.Contains("Unable to set target folder.", invalidPath.output);
    }

    [Fact]
    public void PrepareInstall_installs_matched_brandings_that_pass_the_filter_and_schedules_the_driver_then_deferred_actions_run()
    {
        var result = Msiexec("PrepareInstall");

        Assert.Equal(0, result.exitCode);
        // C has an Intel driver with a valid INF, so the filter drops it. cmpDB_E is expected
        // Absent because one of its two devices fails the filter.
        AssertStates(result.output, "cmpDB_A: Local", "cmpDB_B: Absent", "cmpDB_C: Absent", "cmpDB_D: Local", "cmpDB_E: Absent");
        string driver = Path.Combine(TemporaryFolder, "Drivers", "brand.inf");
        // Only A001 is listed: it is yellow-banged and named by brand.inf.
        // HardwareIDInfFile0=InfFile0 ties hardware ID 0 to the INF copied under TemporaryFolder.
        Assert.Contains("CustomActionData: TemporaryFolder=" + TemporaryFolder + ";InfFile0=" + driver + @";HardwareID0=PCI\VEN_8086&DEV_A001;HardwareIDInfFile0=InfFile0" + Environment.NewLine, result.output);
        // The keys are hardware IDs with '\' and '&' turned into '_', so PCI\VEN_8086&DEV_A001
        // becomes PCI_VEN_8086_DEV_A001.
        Assert.Contains("CustomActionData: PCI_VEN_8086_DEV_A001=Brand A;PCI_VEN_8086_DEV_D004=Brand D" + Environment.NewLine, result.output);

        // InstallDrivers gave the device the driver and deleted the temporary folder; InstallDeviceBrandings wrote the descriptions.
        string[] devices = File.ReadAllLines(Devices);
        // The stub's Driver.Install set the driver name and a copy in DriverStore beside
        // devices.txt. The provider and package name stay empty, which gives the two trailing
        // tabs.
        Assert.Equal(@"PCI\VEN_8086&DEV_A001	Brand A	brand.inf	" + Path.Combine(folder, "DriverStore", "brand.inf") + "		", devices[0]);
        Assert.False(Directory.Exists(TemporaryFolder));
        // Device C was filtered out, so it keeps its own description.
        Assert.Contains("	Device C	", devices[1]);
        Assert.Contains("	Brand D	", devices[2]);
    }

    [Fact]
    public void PrepareInstall_with_overall_installs_the_filtered_brandings_too()
    {
        var result = Msiexec("IIF_MSI_SWITCHES=overall", "PrepareInstall");

        Assert.Equal(0, result.exitCode);
        AssertStates(result.output, "cmpDB_A: Local", "cmpDB_B: Absent", "cmpDB_C: Local", "cmpDB_D: Local", "cmpDB_E: Local");
        // With overall set, C, E1 and E2 are added after A and D in the branding data.
        Assert.Contains("CustomActionData: PCI_VEN_8086_DEV_A001=Brand A;PCI_VEN_8086_DEV_D004=Brand D;PCI_VEN_8086_DEV_C003=Brand C;PCI_VEN_8086_DEV_E001=Brand E1;PCI_VEN_8086_DEV_E002=Brand E2" + Environment.NewLine, result.output);
    }

    [Fact]
    public void PrepareInstall_fails_when_a_yellow_banged_device_in_an_INF_has_no_branding()
    {
        // Adds a yellow-banged device that brand.inf names but the DeviceBranding table does not.
        File.AppendAllText(Devices, "PCI\\VEN_8086&DEV_F00F\tDevice F\t\t\t\t\n");

        var result = Msiexec("PrepareInstall");

        Assert.Equal(1603, result.exitCode);
        Assert.Contains(@"missing from DeviceBranding table in MSI. 'PCI\VEN_8086&DEV_F00F'", result.output);
        // PrepareInstall fails, so the InstallDrivers action it scheduled never starts.
        Assert.DoesNotContain("Action start: InstallDrivers", result.output);
    }

    [Fact]
    public void InstallDeviceBrandings_logs_a_missing_device_as_failed_and_brands_the_others()
    {
        // The first key names no device; the test expects the action to log it and still brand D.
        var data = new CustomActionData { { "PCI_VEN_8086_DEV_0BAD", "Brand Gone" }, { "PCI_VEN_8086_DEV_D004", "Brand D" } };
        // Calls the action directly with an empty property set, so the session's CustomActionData
        // is exactly this data.
        var result = Capture(() => CustomActions.InstallDeviceBrandings(new Session(Package, new Dictionary<string, string>(), data)));

        Assert.Equal(ActionResult.Success, result.value);
        Assert.Matches(@"Branding device failed: +PCI\\VEN_8086&DEV_0BAD=""Brand Gone""", result.output);
        Assert.Contains("	Brand D	", File.ReadAllLines(Devices)[2]);
    }

    [Fact]
    public void Fail_fails_the_install()
    {
        Assert.Equal(1603, Msiexec("Fail").exitCode);
    }

    private (int exitCode, string output) Msiexec(params string[] args)
    {
        return Capture(() => Program.Main(new[] { Package }.Concat(args).ToArray()));
    }

    /// <summary>
    /// Console.Out is restored in finally even if run throws. The output is returned only when run
    /// returns.
    /// </summary>
    private static (T value, string output) Capture<T>(Func<T> run)
    {
        TextWriter console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            return (run(), output.ToString());
        }
        finally
        {
            Console.SetOut(console);
        }
    }

    private static void AssertStates(string output, params string[] states)
    {
        foreach (string state in states)
        {
            // Each state must end a line, so "cmpDB_A: Local" cannot match a longer component
            // name.
            Assert.Contains("Component " + state + Environment.NewLine, output);
        }
    }

    private void Write(string file, params string[] lines)
    {
        // Lines end in CRLF, so Write("installed.inf", "") writes a single CRLF.
        File.WriteAllText(Path.Combine(folder, file), string.Join("\r\n", lines).Replace('|', '\t') + "\r\n");
    }

    private void Tool(string program, params string[] args)
    {
        // The arguments are joined by spaces with no quoting, so none may contain a space. They
        // run in the test folder so that relative file names resolve there.
        using (Process process = Process.Start(new ProcessStartInfo(program, string.Join(" ", args)) { UseShellExecute = false, WorkingDirectory = folder }))
        {
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }
    }
}

/*
 * Drives the setup program end to end and checks the rules its steps rest on. Some tests launch
 * the built assembly under Mono and read its exit code and standard output, some open the setup
 * window, and the rest call SetupEngine and InstallerCore directly. Every test builds its fake
 * installed state in a scratch folder that stands in for ApplicationData. Static interrupt points
 * make the core stop at a named step and return code 99, so the next run has to recover. Dispose
 * clears those static points and deletes the folder, so no state carries into the next test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// One test a job, through the program as it joins itself, then the rules the jobs rest on. Each
/// test gets its own scratch ApplicationData folder; InstallerCore's test points are reset after it.
/// </summary>
public sealed class SetupTests : IDisposable
{
    /// <summary>
    /// A GUID-named folder under the temp path gives each test instance its own root, since xUnit
    /// makes a new instance for every test. Nothing is created here; Scratch creates the folder
    /// when a test first needs it.
    /// </summary>
    readonly string appData = Path.Combine(Path.GetTempPath(), "ralbenex-setup-test-" + Guid.NewGuid().ToString("N"));

    string Target { get { return InstallerCore.Target(appData); } }

    public void Dispose()
    {
        // These points are static, so a test that fails before resetting them would otherwise
        // leave them set for every later test.
        InstallerCore.InterruptPoint = null;
        InstallerCore.HoldPoint = null;
        InstallerCore.HoldAction = null;
        // A delete that fails is ignored, so cleanup never turns a passing test into a failure.
        try { Directory.Delete(appData, true); }
        catch { }
    }

    /// <summary>
    /// Makes the scratch ApplicationData folder and, when a bundle name is given, an installed
    /// CSXS/manifest.xml with that name and version.
    /// </summary>
    string Scratch(string name = null, string version = null)
    {
        Directory.CreateDirectory(appData);
        // With no name, only the empty root is made, which a test then treats as a computer with
        // nothing installed.
        if (name != null)
        {
            Directory.CreateDirectory(Path.Combine(Target, "CSXS"));
            // The manifest carries only the three attributes the tests vary. The bundle id always
            // comes from InstallerCore, so a "foreign" extension differs only in its name.
            File.WriteAllText(Path.Combine(Target, "CSXS", "manifest.xml"),
                "<ExtensionManifest ExtensionBundleId=\"" + InstallerCore.BundleId + "\" ExtensionBundleName=\""
                + name + "\" ExtensionBundleVersion=\"" + version + "\" />");
        }
        return appData;
    }

    /// <summary>
    /// Runs the built program under Mono with ApplicationData in the scratch folder.
    /// </summary>
    int RunProgram(string arguments, out string output)
    {
        ProcessStartInfo start = new ProcessStartInfo("mono",
            "\"" + typeof(SetupEngine).Assembly.Location + "\" " + arguments);
        start.UseShellExecute = false;
        start.RedirectStandardOutput = true;
        // Mono on Linux resolves ApplicationData from XDG_CONFIG_HOME, so this points the child
        // process at the scratch folder and keeps it off the real profile.
        start.EnvironmentVariables["XDG_CONFIG_HOME"] = Scratch();
        using (Process process = Process.Start(start))
        {
            // Standard output is read to the end before waiting for exit. Waiting first could
            // stall if the child fills the pipe buffer.
            output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    /// <summary>
    /// Writes the embedded package to the scratch folder, repacked through change when one is given.
    /// </summary>
    string Package(Action<ZipArchive> change = null)
    {
        using (MemoryStream bytes = new MemoryStream())
        {
            using (Stream resource = typeof(SetupEngine).Assembly.GetManifestResourceStream(SetupEngine.PackageResource))
                resource.CopyTo(bytes);
            if (change != null)
                using (ZipArchive archive = new ZipArchive(bytes, ZipArchiveMode.Update, true)) change(archive);
            string path = Path.Combine(Scratch(), "package.zxp");
            File.WriteAllBytes(path, bytes.ToArray());
            return path;
        }
    }

    static void Write(ZipArchive archive, string name, string text)
    {
        // Disposing the writer flushes the text and closes the entry's stream, which the archive
        // needs before it can save.
        using (StreamWriter writer = new StreamWriter(archive.CreateEntry(name).Open())) writer.Write(text);
    }

    [Fact]
    public void Check_ReportsThePlanAndChangesNothing()
    {
        string output;
        Assert.Equal(0, RunProgram("/check", out output));
        Assert.Contains("Package verified. Version 2.0.10.", output);
        Assert.Contains("Setup would: install.", output);
        // Check must only plan, so no install tree may appear under the scratch root.
        Assert.False(Directory.Exists(Path.Combine(appData, "Adobe")));
    }

    [Fact]
    public void Quiet_InstallsThenRepairs()
    {
        string output;
        Assert.Equal(0, RunProgram("/quiet", out output));
        Assert.StartsWith("Installed RalbeNex Illustrator Service 2.0.10.", output);
        Assert.True(File.Exists(Path.Combine(Target, "vendor", "signer.js")));
        Assert.True(InstallerCore.ServiceIsInstalled(appData));
        // The second run uses the upper-case switch, so it also shows that options are matched
        // without regard to case.
        Assert.Equal(0, RunProgram("/QUIET", out output));
        Assert.StartsWith("Repaired RalbeNex Illustrator Service 2.0.10.", output);
    }

    [Fact]
    public void QuietUninstall_RemovesTheExtensionAndLogsTheResult()
    {
        string output;
        string log = Path.Combine(Scratch(), "setup.log");
        Assert.Equal(0, RunProgram("/quiet", out output));
        Assert.Equal(0, RunProgram("/quiet /uninstall /log \"" + log + "\"", out output));
        Assert.False(Directory.Exists(Target));
        // The log is compared byte for byte. It must hold the exit code, then the message, each
        // ending in CRLF, with no byte order mark.
        Assert.Equal("0\r\nUninstalled RalbeNex Illustrator Service. Device identity was left in place.\r\n",
            Encoding.UTF8.GetString(File.ReadAllBytes(log)));
    }

    /// <summary>
    /// The cases cover an unknown switch, two operations that conflict, and /log with no path after
    /// it.
    /// </summary>
    [Theory]
    [InlineData("/quiet /bogus")]
    [InlineData("/quiet /check /uninstall")]
    [InlineData("/quiet /log")]
    public void BadOption_ExitsTwoAndChangesNothing(string arguments)
    {
        string output;
        Assert.Equal(2, RunProgram(arguments, out output));
        Assert.Equal("Unknown or incomplete option. Nothing was changed.", output.Trim());
        // RunProgram has just created the root, so an empty listing means the program wrote
        // nothing into it.
        Assert.Empty(Directory.GetFileSystemEntries(appData));
    }

    [Fact]
    public void Window_InstallsOnClick()
    {
        SynchronizationContext previous = SynchronizationContext.Current;
        // The worker posts its result through the current synchronization context. A Windows Forms
        // context makes that result land in the message queue that DoEvents pumps below.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        try
        {
            using (SetupForm window = new SetupForm(Scratch()))
            {
                window.Show();
                // Single fails the test if no button, or more than one, has this text.
                Button install = window.Controls.OfType<Button>().Single(b => b.Text == "Install");
                Button close = window.Controls.OfType<Button>().Single(b => b.Text == "Close");
                Assert.True(install.Enabled);
                // On a clean folder there is nothing to remove, so Uninstall stays hidden.
                Assert.False(window.Controls.OfType<Button>().Single(b => b.Text == "Uninstall").Visible);
                install.PerformClick();
                // The worker hands its result back through the window's message queue.
                for (DateTime end = DateTime.Now.AddSeconds(60); !close.Enabled && DateTime.Now < end; Thread.Sleep(10))
                    Application.DoEvents();
                Assert.Equal(0, window.ExitCode);
                Assert.True(InstallerCore.ServiceIsInstalled(appData));
                Assert.False(install.Visible);
            }
        }
        finally { SynchronizationContext.SetSynchronizationContext(previous); }
    }

    [Fact]
    public void Run_UpgradesAnOlderService()
    {
        SetupResult result = SetupEngine.Run(Scratch(InstallerCore.BundleName, "2.0.9"), "auto");
        Assert.Equal(0, result.Code);
        Assert.StartsWith("Upgraded RalbeNex Illustrator Service 2.0.10.", result.Message);
        Assert.Equal("2.0.10", InstallerCore.InstalledVersion(appData));
    }

    [Fact]
    public void Run_UpgradesTheEarlierProductAndBacksUpItsLicence()
    {
        Scratch(InstallerCore.LegacyName, "1.5.0");
        File.WriteAllText(Path.Combine(Target, "user.lic"), "licence");
        // Record files for the earlier product are placed in a folder outside the installed one.
        string records = Path.Combine(appData, "Microsoft", "Windows");
        Directory.CreateDirectory(records);
        File.WriteAllText(Path.Combine(records, "RalbeNexILST-AB12-3.RSX"), "record");
        // This file has nothing between the dash and the extension. The backup assertion shows it
        // must not be copied.
        File.WriteAllText(Path.Combine(records, "RalbeNexILST-.RSX"), "not a record");
        SetupResult result = SetupEngine.Run(appData, "auto");
        Assert.StartsWith("Upgraded ", result.Message);
        Assert.True(InstallerCore.ServiceIsInstalled(appData));
        string backup = Directory.GetDirectories(Path.Combine(appData, "RalbeNex", "illustrator-service-backups")).Single();
        // Ordinal order puts "RalbeNexILST-AB12-3.RSX" first, because 'R' (82) sorts before 'u'
        // (117). That makes the expected array stable.
        Assert.Equal(new[] { "RalbeNexILST-AB12-3.RSX", "user.lic" },
            Directory.GetFiles(backup).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
    }

    /// <summary>
    /// Each point stops the first run at a different stage. A stop while extracting leaves nothing
    /// to recover, so the second run reports a plain install. A stop during or after placement
    /// makes it report a recovery.
    /// </summary>
    [Theory]
    [InlineData("during-extract", "Installed ")]
    [InlineData("during-place", "Recovered ")]
    [InlineData("after-place", "Recovered ")]
    public void Run_FinishesAnInterruptedInstall(string point, string message)
    {
        InstallerCore.InterruptPoint = point;
        // Code 99 is what an interrupt point produces, so this checks that the first run really
        // stopped.
        Assert.Equal(99, SetupEngine.Run(Scratch(), "auto").Code);
        InstallerCore.InterruptPoint = null;
        SetupResult result = SetupEngine.Run(appData, "auto");
        Assert.Equal(0, result.Code);
        Assert.StartsWith(message, result.Message);
        Assert.True(InstallerCore.ServiceIsInstalled(appData));
        // No stage, prior copy or state is left beside the installed folder.
        Assert.Single(Directory.GetDirectories(Path.GetDirectoryName(Target)));
        Assert.Empty(Directory.GetFiles(Path.Combine(appData, "RalbeNex", "installer-state")));
    }

    [Fact]
    public void Execute_RestoresThePriorCopyAfterAnInterruptedRollback()
    {
        string package = Package();
        Scratch(InstallerCore.BundleName, "2.0.9");
        InstallerCore.InterruptPoint = "during-rollback";
        // Assert.Throws returns the exception, so its code can be checked. The rollback itself is
        // stopped here, leaving the older copy moved aside.
        Assert.Equal(99, Assert.Throws<InstallException>(() => InstallerCore.Execute(appData, package, "upgrade")).Code);
        InstallerCore.InterruptPoint = null;
        // The rerun finds the rollback unfinished and restores 2.0.9 instead of retrying the
        // upgrade.
        Assert.Equal("The previous installation was restored.", InstallerCore.Execute(appData, package, "upgrade"));
        Assert.Equal("2.0.9", InstallerCore.InstalledVersion(appData));
        Assert.Single(Directory.GetDirectories(Path.GetDirectoryName(Target)));
    }

    [Fact]
    public void Run_CompletesAnInterruptedUninstall()
    {
        Scratch(InstallerCore.BundleName, "2.0.10");
        // The stop comes after the installed folder has been moved away, so the second uninstall
        // finishes removing it.
        InstallerCore.InterruptPoint = "after-move";
        Assert.Equal(99, SetupEngine.Run(appData, "uninstall").Code);
        InstallerCore.InterruptPoint = null;
        SetupResult result = SetupEngine.Run(appData, "uninstall");
        Assert.Equal(0, result.Code);
        Assert.StartsWith("Recovered the interrupted uninstall.", result.Message);
        Assert.Empty(Directory.GetDirectories(Path.GetDirectoryName(Target)));
    }

    /// <summary>
    /// Each row gives the installed bundle name and version, or none, and then what the window
    /// should show: a text fragment, the main button's label, and whether running and removing are
    /// allowed.
    /// </summary>
    [Theory]
    [InlineData(null, null, "will install", "Install", true, false)]
    [InlineData(InstallerCore.BundleName, "2.0.10", "is already installed", "Repair", true, true)]
    [InlineData(InstallerCore.BundleName, "2.0.9", "Version 2.0.9 is installed", "Upgrade", true, true)]
    [InlineData(InstallerCore.LegacyName, "1.5.0", "The earlier RalbeNex Illustrator 1.5.0", "Upgrade", true, false)]
    [InlineData(InstallerCore.BundleName, "2.1.0", "A newer version (2.1.0)", "Install", false, true)]
    [InlineData("Another Extension", "1.0.0", "does not recognize", "Install", false, false)]
    public void Describe_FollowsThePlan(string name, string version, string text, string button, bool canRun, bool canRemove)
    {
        string actualButton;
        bool actualRun, actualRemove;
        Assert.Contains(text, SetupEngine.Describe(Scratch(name, version), out actualButton, out actualRun, out actualRemove));
        Assert.Equal(button, actualButton);
        Assert.Equal(canRun, actualRun);
        Assert.Equal(canRemove, actualRemove);
    }

    [Theory]
    [InlineData(0, "install", "2.0.10 is ready.")]
    [InlineData(0, "uninstall", "was removed from this computer.")]
    [InlineData(4, "install", "Adobe Illustrator is open.")]
    [InlineData(7, "install", "Another setup is already running.")]
    [InlineData(8, "install", "An earlier setup did not finish")]
    [InlineData(3, "install", "Raw message\r\n\r\nNothing on this computer was changed.")]
    [InlineData(6, "install", "Raw message\r\n\r\nPlease send a photo")]
    public void Friendly_SpeaksForEachCodeGroup(int code, string operation, string text)
    {
        // Codes 0, 4, 7 and 8 map to fixed wording. Codes 3 and 6 keep the raw message and add
        // advice after a blank line.
        Assert.Contains(text, SetupEngine.Friendly(new SetupResult { Code = code, Operation = operation, Message = "Raw message" }));
    }

    /// <summary>
    /// Every operation that does not fit the installed state is refused with code 5. An unknown
    /// operation is refused with code 2 and the usage text.
    /// </summary>
    [Theory]
    [InlineData(InstallerCore.BundleName, "2.0.10", "install", 5, "Run repair.")]
    [InlineData(InstallerCore.BundleName, "2.0.9", "repair", 5, "Repair only replaces the same version.")]
    [InlineData(InstallerCore.BundleName, "2.0.10", "upgrade", 5, "Use repair.")]
    [InlineData(InstallerCore.BundleName, "2.1.0", "install", 5, "A newer version is already installed.")]
    [InlineData("Another Extension", "1.0.0", "upgrade", 5, "not a RalbeNex Illustrator installation")]
    [InlineData(null, null, "uninstall", 5, "is not installed.")]
    [InlineData(null, null, "bogus", 2, "Usage:")]
    public void Execute_RefusesWhatDoesNotFit(string name, string version, string operation, int code, string message)
    {
        string package = Package();
        Scratch(name, version);
        InstallException refused = Assert.Throws<InstallException>(() => InstallerCore.Execute(appData, package, operation));
        Assert.Equal(code, refused.Code);
        Assert.Contains(message, refused.Message);
        // A refused folder is left as it was.
        Assert.Equal(name != null, File.Exists(Path.Combine(Target, "CSXS", "manifest.xml")));
    }

    [Fact]
    public void Execute_RefusesWhileIllustratorRuns()
    {
        InstallerCore.InterruptPoint = "illustrator";
        // The "illustrator" point makes the core act as if the application were running, and it
        // must refuse with code 4 before writing anything.
        Assert.Equal(4, Assert.Throws<InstallException>(() => InstallerCore.Execute(Scratch(), Package(), "install")).Code);
        // Neither the lock nor the state was written.
        Assert.False(Directory.Exists(Path.Combine(appData, "RalbeNex")));
    }

    [Fact]
    public void VerifyPinnedPackage_RefusesAChangedByte()
    {
        string package = Package();
        byte[] bytes = File.ReadAllBytes(package);
        // Flipping the lowest bit of the middle byte changes the file by one bit. For example, a
        // 1000-byte package has byte 500 toggled. Pinning must still reject it.
        bytes[bytes.Length / 2] ^= 1;
        File.WriteAllBytes(package, bytes);
        InstallException refused = Assert.Throws<InstallException>(() => InstallerCore.VerifyPinnedPackage(package));
        Assert.Equal(3, refused.Code);
        Assert.Equal("This package is not the accepted candidate.", refused.Message);
    }

    [Fact]
    public void VerifyArchive_PinsTheCertificateThatSigned()
    {
        string pinned = InstallerCore.VerifyArchive(Package()).CertificateSha256;
        // The signer's certificate followed by another one (any CA's), as a chain lists its issuer after it.
        byte[] other = new X509Certificate2(Directory.GetFiles("/etc/ssl/certs", "*.pem")[0]).RawData;
        string package = Package(archive =>
        {
            ZipArchiveEntry entry = archive.GetEntry("META-INF/signatures.xml");
            string xml;
            using (StreamReader reader = new StreamReader(entry.Open())) xml = reader.ReadToEnd();
            entry.Delete();
            // Every closing X509Data tag gains the extra certificate after the ones already there.
            // The signer's own certificate therefore stays first.
            Write(archive, "META-INF/signatures.xml", xml.Replace("</X509Data>",
                "<X509Certificate>" + Convert.ToBase64String(other) + "</X509Certificate></X509Data>"));
        });
        // The pinned hash must stay the signer's hash even though the chain now lists another
        // certificate.
        Assert.Equal(pinned, InstallerCore.VerifyArchive(package).CertificateSha256);
    }

    [Theory]
    [InlineData("changed", "The package signature is not valid.")]
    [InlineData("extra", "The package signature is not valid.")]
    [InlineData("missing", "The package is missing a required file.")]
    [InlineData("unsafe", "The package contains an unsafe path.")]
    [InlineData("unsigned", "The package signature is not valid.")]
    public void VerifyArchive_RefusesARepackedPackage(string change, string message)
    {
        string package = Package(archive =>
        {
            // "changed" removes main.js and writes new content under the same name. "missing" only
            // removes it.
            if (change == "changed" || change == "missing") archive.GetEntry("main.js").Delete();
            if (change == "changed") Write(archive, "main.js", "changed");
            if (change == "extra") Write(archive, "extra.js", "extra");
            // An entry name that climbs out of the extraction folder must be refused as unsafe
            // before any signature check can pass it.
            if (change == "unsafe") Write(archive, "../main.js", "unsafe");
            if (change == "unsigned") archive.GetEntry("META-INF/signatures.xml").Delete();
        });
        InstallException refused = Assert.Throws<InstallException>(() => InstallerCore.VerifyArchive(package));
        // All repacking faults share code 3 and differ only in the message.
        Assert.Equal(3, refused.Code);
        Assert.Equal(message, refused.Message);
    }
}

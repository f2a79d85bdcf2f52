/*
 * Unpacks the installer package embedded in this assembly into a fresh temporary folder and hands
 * it to InstallerCore to check, install, repair, upgrade or uninstall. The folder is deleted
 * afterwards, whatever the outcome. Run is the only method that changes anything. It returns a
 * SetupResult whose Code, Message and Operation Friendly turns into the text the user sees.
 * Describe only reads the computer's state through InstallerCore and tells the window which button
 * to offer and whether running or removing is allowed.
 */
using System;
using System.IO;

/// <summary>
/// The part of Setup that makes changes: it unpacks the installer package
/// carried inside this program, checks it, and runs it.
/// </summary>
public static class SetupEngine
{
    /// <summary>
    /// These names must match the names the package and icon are embedded under. If the package
    /// resource is not found, Unpack reports code 3.
    /// </summary>
    public const string PackageResource = "RalbeNex.Illustrator.Package.zxp";
    public const string IconResource = "RalbeNex.Illustrator.Setup.ico";
    /// <summary>
    /// Name the unpacked package gets inside its own temporary folder.
    /// </summary>
    const string PackageFile = "RalbeNex-Illustrator-Candidate.zxp";

    static string Unpack()
    {
        // A new GUID on each call gives every run its own folder, so two runs never share or
        // overwrite one unpacked package. Remove later deletes this whole folder.
        string folder = Path.Combine(Path.GetTempPath(),
            "ralbenex-illustrator-setup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string file = Path.Combine(folder, PackageFile);
        using (Stream resource = typeof(SetupEngine).Assembly
            .GetManifestResourceStream(PackageResource))
        {
            // Friendly reports code 3 with the note that nothing on this computer was changed.
            // That holds here, because nothing has been written outside the temporary folder yet.
            if (resource == null) throw new InstallException(3,
                "The setup file is damaged. Download it again.");
            using (FileStream output = File.Create(file))
            {
                resource.CopyTo(output);
            }
        }
        return file;
    }

    /// <summary>
    /// Deletes the folder Unpack made, with everything in it. A null path means Unpack never
    /// returned a file. Any failure to delete is ignored, so it cannot replace the result Run is
    /// returning.
    /// </summary>
    static void Remove(string file)
    {
        if (file == null) return;
        try { Directory.Delete(Path.GetDirectoryName(file), true); }
        catch { }
    }

    static bool StartsWith(string text, string start)
    {
        // The null check and ordinal comparison mean a null message from InstallerCore simply
        // counts as not completed.
        return text != null && text.StartsWith(start, StringComparison.Ordinal);
    }

    /// <summary>
    /// Decides from InstallerCore's returned text alone whether the operation finished. Uninstall
    /// accepts only its two prefixes, and every other operation accepts the install, repair,
    /// upgrade or recovery prefixes. For example, "Upgraded …" completes an upgrade but not an
    /// uninstall.
    /// </summary>
    static bool Completed(string operation, string message)
    {
        if (operation == "uninstall")
            return StartsWith(message, "Uninstalled ")
                || StartsWith(message, "Recovered the interrupted uninstall");
        return StartsWith(message, "Installed ")
            || StartsWith(message, "Repaired ")
            || StartsWith(message, "Upgraded ")
            || StartsWith(message, "Recovered RalbeNex Illustrator Service ");
    }

    /// <summary>
    /// Result codes are 0 for success (the default of a new SetupResult), 8 when two attempts both
    /// end without a completion message, the InstallException's own code, or 1 for any other
    /// exception. The package is unpacked for every request, check included, and the finally block
    /// removes it on every path.
    /// </summary>
    public static SetupResult Run(string appData, string request)
    {
        SetupResult result = new SetupResult();
        string package = null;
        try
        {
            package = Unpack();
            // A check verifies the package and reports both versions and the suggested operation.
            // It never calls Execute, so Code stays 0 and nothing is installed.
            if (request == "check")
            {
                PackageVerification verification = InstallerCore.VerifyPinnedPackage(package);
                string installed = InstallerCore.InstalledVersion(appData);
                result.Operation = "check";
                result.Done = true;
                result.Message = "Package verified. Version " + InstallerCore.PackageVersion
                    + ". Package hash " + verification.PackageSha256 + ". Installed version: "
                    + (installed ?? "none") + ". Setup would: "
                    + InstallerCore.SuggestOperation(appData) + ".";
                return result;
            }
            // Runs at most two attempts. If the first returns a message that Completed does not
            // accept, the operation is chosen again from the computer's new state and run once
            // more.
            for (int attempt = 0; attempt < 2 && !result.Done; attempt++)
            {
                if (request == "uninstall") result.Operation = "uninstall";
                else
                {
                    // Suggestion "repair" stays repair, "install" and "other" become install, and
                    // any other suggestion becomes upgrade.
                    string suggested = InstallerCore.SuggestOperation(appData);
                    result.Operation = suggested == "repair" ? "repair"
                        : (suggested == "install" || suggested == "other"
                            ? "install" : "upgrade");
                }
                result.Message = InstallerCore.Execute(appData, package, result.Operation);
                result.Done = Completed(result.Operation, result.Message);
            }
            // Friendly words code 8 as an earlier setup that did not finish and was cleaned up.
            if (!result.Done) result.Code = 8;
            return result;
        }
        catch (InstallException e)
        {
            result.Code = e.Code;
            result.Message = e.Message;
            return result;
        }
        catch (Exception e)
        {
            result.Code = 1;
            result.Message = "Setup failed. " + e.Message;
            return result;
        }
        finally
        {
            Remove(package);
        }
    }

    /// <summary>
    /// Turns a result into window text. Success is worded by Operation, codes 4, 7 and 8 get fixed
    /// advice, and 3 and 5 keep the message and add that nothing changed. Every other code shows
    /// the message with a request to contact support.
    /// </summary>
    public static string Friendly(SetupResult result)
    {
        if (result.Code == 0)
        {
            if (result.Operation == "uninstall")
                return "RalbeNex Illustrator Service was removed from this computer.\r\n\r\n"
                    + "Your activation on this computer was kept.";
            return "RalbeNex Illustrator Service " + InstallerCore.PackageVersion + " is ready.\r\n\r\n"
                + "Start Illustrator, then open:\r\nWindow > Extensions > RalbeNex Illustrator Service";
        }
        if (result.Code == 4)
            return "Adobe Illustrator is open.\r\n\r\nClose Illustrator completely, then try again.";
        if (result.Code == 7)
            return "Another setup is already running.\r\n\r\nWait for it to finish, then try again.";
        if (result.Code == 8)
            return "An earlier setup did not finish, and it was cleaned up.\r\n\r\nPlease try again.";
        if (result.Code == 3 || result.Code == 5)
            return result.Message + "\r\n\r\nNothing on this computer was changed.";
        return "Setup could not finish.\r\n\r\n" + result.Message
            + "\r\n\r\nPlease send a photo of this window to RalbeNex support.";
    }

    /// <summary>
    /// What this computer has and what Setup would do, shown on the window
    /// before (and instead of) doing anything.
    /// </summary>
    public static string Describe(string appData, out string button, out bool canRun,
        out bool canRemove)
    {
        string target = InstallerCore.PackageVersion.ToString();
        string suggested = InstallerCore.SuggestOperation(appData);
        string installed = InstallerCore.InstalledVersion(appData);
        canRemove = InstallerCore.ServiceIsInstalled(appData);
        canRun = true;
        button = "Install";
        // canRun stays true only for install, repair and upgrade. Any other suggestion, such as
        // "newer", falls through to the lines below, which clear canRun.
        if (suggested == "install")
            return "Setup will install RalbeNex Illustrator Service " + target
                + " on this computer.\r\n\r\nClose Adobe Illustrator first, then click Install.";
        if (suggested == "repair")
        {
            button = "Repair";
            return "RalbeNex Illustrator Service " + target + " is already installed"
                + " on this computer.\r\n\r\nClick Repair to install the same version again,"
                + " or Uninstall to remove it.\r\nClose Adobe Illustrator first.";
        }
        if (suggested == "upgrade")
        {
            button = "Upgrade";
            // When the service itself is detected, the upgrade text says activation is kept.
            // Otherwise the installed version is described as the earlier product, and the text
            // says a License ID and Activation code from support are needed.
            if (canRemove)
                return "Version " + installed + " is installed on this computer.\r\n"
                    + "Setup will upgrade it to " + target + ". Your activation is kept.\r\n\r\n"
                    + "Close Adobe Illustrator first, then click Upgrade.";
            return "The earlier RalbeNex Illustrator " + installed + " is installed on this computer.\r\n"
                + "Setup will replace it with RalbeNex Illustrator Service " + target + " and keep"
                + " a backup of the old license files.\r\n"
                + "The new version is activated with a License ID and an Activation code"
                + " from RalbeNex support.\r\n\r\n"
                + "Close Adobe Illustrator first, then click Upgrade.";
        }
        canRun = false;
        if (suggested == "newer")
            return "A newer version (" + installed + ") is already installed on this computer.\r\n\r\n"
                + "This setup will not replace it.";
        return "The Illustrator extension folder holds something this setup does not recognize.\r\n\r\n"
            + "Setup cannot continue. Please contact RalbeNex support.";
    }
}

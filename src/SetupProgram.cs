/*
 * Parses the command line, then either runs SetupEngine directly for /check or /quiet, printing
 * and optionally logging the message, or opens SetupForm and returns its ExitCode. Either way, the
 * process exit code is the SetupResult code, or 2 for options it cannot accept.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

static class SetupProgram
{
    const string Usage = "RalbeNex Illustrator Setup\r\n\r\n"
        + "Double-click the file to install, upgrade, repair or uninstall.\r\n\r\n"
        + "Options:\r\n"
        + "  /quiet               install, upgrade or repair without a window\r\n"
        + "  /quiet /uninstall    uninstall without a window\r\n"
        + "  /check               check the setup file and this computer; changes nothing\r\n"
        + "  /log <file>          write the result to a text file";

    [STAThread]
    static int Main(string[] args)
    {
        bool quiet = false;
        bool uninstall = false;
        bool check = false;
        bool bad = false;
        string log = null;
        for (int i = 0; i < args.Length; i++)
        {
            // Options are case-insensitive. /log takes the next argument as the file; /log given
            // last, or any unknown argument, marks the command line bad.
            string a = args[i].ToLowerInvariant();
            if (a == "/quiet") quiet = true;
            else if (a == "/uninstall") uninstall = true;
            else if (a == "/check") check = true;
            else if (a == "/log" && i + 1 < args.Length) log = args[++i];
            else bad = true;
        }
        // Also rejected are /uninstall without /quiet, and /check together with /uninstall. The
        // usage box appears only when neither /quiet nor /check was given.
        if (bad
            || (uninstall && !quiet)
            || (check && uninstall))
        {
            if (!quiet && !check)
                MessageBox.Show(Usage, "RalbeNex Illustrator Setup", MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            return Report(log, 2, "Unknown or incomplete option. Nothing was changed.");
        }
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        if (check || quiet)
        {
            // /check takes precedence over /quiet.
            SetupResult result = SetupEngine.Run(appData,
                check ? "check" : (uninstall ? "uninstall" : "auto"));
            return Report(log, result.Code, result.Message);
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        using (SetupForm window = new SetupForm(appData))
        {
            Application.Run(window);
            return window.ExitCode;
        }
    }

    /// <summary>
    /// Writes the code and message to the log file as UTF-8 without a byte order mark, then prints
    /// the message. Failures in either write are ignored, so the code is still returned.
    /// </summary>
    static int Report(string log, int code, string message)
    {
        if (log != null)
        {
            try
            {
                File.WriteAllText(log, code + "\r\n" + message + "\r\n", new UTF8Encoding(false));
            }
            catch { }
        }
        try { Console.Out.WriteLine(message); }
        catch { }
        return code;
    }
}

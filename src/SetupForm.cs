/*
 * Builds the single setup window, fills its status text and buttons from SetupEngine.Describe, and
 * runs SetupEngine.Run on a BackgroundWorker so the window keeps responding. Start disables the
 * buttons and sets busy, which also blocks closing. Finished runs on the UI thread: it clears
 * busy, stores the result code in ExitCode for the program to return, and either shows success or
 * re-reads the plan and shows the friendly error.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.IO;
using System.Windows.Forms;

/// <summary>
/// The one small window. It runs the work in the background (so the window
/// never freezes), exits with the stable install code, and can show the exact
/// technical detail behind a setup error without leaving the window.
/// </summary>
public sealed class SetupForm : Form
{
    readonly string appData;
    readonly Label status = new Label();
    readonly Button run = new Button();
    readonly Button remove = new Button();
    readonly Button close = new Button();
    readonly LinkLabel details = new LinkLabel();
    readonly BackgroundWorker worker = new BackgroundWorker();
    /// <summary>
    /// Raw code and message of the last run, shown by the Details link. It stays empty until a run
    /// finishes.
    /// </summary>
    string detailText = "";
    /// <summary>
    /// True from Start until Finished. It stops a second run from starting and cancels any attempt
    /// to close the window in the meantime.
    /// </summary>
    bool busy;
    /// <summary>
    /// Stays 0 if the window is closed without a run, so the program then exits with 0.
    /// </summary>
    public int ExitCode;

    public SetupForm(string appData)
    {
        this.appData = appData;
        SuspendLayout();
        Text = "RalbeNex Illustrator Setup";
        Font = new Font("Segoe UI", 9f);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(0xF4, 0xF6, 0xF7);

        Panel header = new Panel();
        header.BackColor = Color.White;
        header.SetBounds(0, 0, 500, 78);
        PictureBox picture = new PictureBox();
        picture.SetBounds(18, 15, 48, 48);
        picture.SizeMode = PictureBoxSizeMode.Zoom;
        // The icon is optional: any failure here leaves no header picture and the default window
        // icon.
        try
        {
            using (Stream stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream(SetupEngine.IconResource))
            {
                if (stream != null)
                {
                    // The 64×64 image feeds the header picture. The stream is then rewound,
                    // because this first read moved its position, so the window icon is read from
                    // the start.
                    using (Icon icon = new Icon(stream, 64, 64))
                    {
                        picture.Image = icon.ToBitmap();
                    }
                    stream.Position = 0;
                    Icon = new Icon(stream);
                }
            }
        }
        catch { }
        Label name = new Label();
        name.Text = "RalbeNex Illustrator Service";
        name.Font = new Font("Segoe UI", 13f, FontStyle.Bold);
        name.ForeColor = Color.FromArgb(0x28, 0x2c, 0x30);
        name.AutoSize = true;
        name.Location = new Point(78, 13);
        Label version = new Label();
        version.Text = "Version " + InstallerCore.PackageVersion + "  ·  Setup";
        version.ForeColor = Color.FromArgb(0x64, 0x6e, 0x76);
        version.AutoSize = true;
        version.Location = new Point(80, 43);
        header.Controls.Add(picture);
        header.Controls.Add(name);
        header.Controls.Add(version);

        Panel divider = new Panel();
        divider.BackColor = Color.FromArgb(0xd6, 0xdc, 0xe0);
        divider.SetBounds(0, 78, 500, 1);

        status.SetBounds(22, 96, 456, 128);
        status.ForeColor = Color.FromArgb(0x1e, 0x22, 0x26);
        details.Text = "Details";
        details.AutoSize = true;
        details.Location = new Point(22, 244);
        details.Visible = false;
        details.LinkClicked += delegate
        {
            MessageBox.Show(this, detailText, "Setup details", MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        };
        remove.Text = "Uninstall";
        remove.SetBounds(182, 238, 92, 28);
        remove.Click += delegate { Uninstall(); };
        run.SetBounds(282, 238, 96, 28);
        // "auto" lets SetupEngine choose install, repair or upgrade from the computer's state when
        // the run starts, whatever label the button shows.
        run.Click += delegate { Start("auto"); };
        close.Text = "Close";
        close.SetBounds(386, 238, 92, 28);
        close.Click += delegate { Close(); };
        // Tab order puts the main action first, then Close, then Uninstall and Details.
        run.TabIndex = 0;
        close.TabIndex = 1;
        remove.TabIndex = 2;
        details.TabIndex = 3;
        Controls.Add(header);
        Controls.Add(divider);
        Controls.Add(status);
        Controls.Add(run);
        Controls.Add(close);
        Controls.Add(remove);
        Controls.Add(details);
        AcceptButton = run;
        CancelButton = close;
        // The positions above are in 96-DPI pixels and are scaled to the screen's DPI.
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(500, 282);
        ResumeLayout(false);

        // DoWork runs off the UI thread and returns the SetupResult. RunWorkerCompleted comes back
        // on the UI thread, where Finished may touch the controls.
        worker.DoWork += delegate(object sender, DoWorkEventArgs e)
        {
            e.Result = SetupEngine.Run(appData, (string)e.Argument);
        };
        worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e)
        {
            Finished(e);
        };
        FormClosing += delegate(object sender, FormClosingEventArgs e)
        {
            if (busy) e.Cancel = true;
        };
        ShowPlan();
    }

    /// <summary>
    /// Asks Describe what this computer has, then sets the status text, the main button's label and
    /// enabled state, and the Uninstall button. If reading fails, both actions are disabled and
    /// only Close stays usable.
    /// </summary>
    void ShowPlan()
    {
        string button;
        bool canRun;
        bool canRemove;
        try
        {
            status.Text = SetupEngine.Describe(appData, out button, out canRun, out canRemove);
        }
        catch (Exception e)
        {
            status.Text = "Setup could not read this computer.\r\n\r\n" + e.Message;
            button = "Install";
            canRun = false;
            canRemove = false;
        }
        run.Text = button;
        run.Visible = true;
        run.Enabled = canRun;
        remove.Visible = canRemove;
        remove.Enabled = canRemove;
        FocusOn(canRun ? run : close);
    }

    void FocusOn(Button button)
    {
        ActiveControl = button;
        if (button.CanFocus) button.Focus();
    }

    void Uninstall()
    {
        // No is the default button, so pressing Enter does not uninstall.
        DialogResult r = MessageBox.Show(this,
            "Remove RalbeNex Illustrator Service from this computer?\r\n\r\n"
            + "Your activation on this computer is kept, so you can install it again later.",
            "RalbeNex Illustrator Setup", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
            MessageBoxDefaultButton.Button2);
        if (r == DialogResult.Yes) Start("uninstall");
    }

    void Start(string request)
    {
        // Every button, Close included, is disabled before the worker starts, so no input can
        // begin a second run; Finished re-enables Close.
        if (busy) return;
        busy = true;
        run.Enabled = false;
        remove.Enabled = false;
        close.Enabled = false;
        details.Visible = false;
        UseWaitCursor = true;
        status.Text = request == "uninstall" ? "Removing…" : "Working…";
        worker.RunWorkerAsync(request);
    }

    void Finished(RunWorkerCompletedEventArgs e)
    {
        busy = false;
        UseWaitCursor = false;
        close.Enabled = true;
        // A worker exception or a missing result becomes code 1 with the exception's message, the
        // same way Run reports unexpected exceptions.
        SetupResult result = e.Error == null ? (SetupResult)e.Result : null;
        if (result == null)
        {
            result = new SetupResult();
            result.Code = 1;
            result.Message = "Setup failed. " + (e.Error == null ? "" : e.Error.Message);
        }
        ExitCode = result.Code;
        detailText = "Code " + result.Code + "\r\n\r\n" + result.Message;
        details.Visible = true;
        // On success the action buttons are hidden and Close becomes the default. On failure,
        // ShowPlan re-reads the computer so the buttons fit its new state, and its status text is
        // then replaced by the error text.
        if (result.Code == 0)
        {
            status.Text = SetupEngine.Friendly(result);
            run.Visible = false;
            remove.Visible = false;
            AcceptButton = close;
            FocusOn(close);
        }
        else
        {
            ShowPlan();
            status.Text = SetupEngine.Friendly(result);
        }
    }
}

/*
 * Builds the window and connects it to Converter. Picking, dropping or typing an input runs Check,
 * which opens and checks the source on a worker thread and shows the result in a colored label.
 * Convert runs StartAsync, which opens the source again and converts it on a worker thread, while
 * log lines and progress come back to the UI thread through BeginInvoke. _cts is the state they
 * share: it is non-null while a conversion runs, which makes the Convert button act as Stop and
 * makes closing the window ask first.
 */
using System.Reflection;

namespace RallyConv;

/// <summary>
/// The window. Pick the disc or the game's exe; it is checked, and the window says whether it is a
/// retail CD's and which one. Pick where the game folder goes and what quality the music is made at,
/// then Convert.
/// </summary>
public sealed class MainForm : Form
{
    private readonly TextBox _input, _output;
    private readonly ComboBox _quality;
    private readonly Button _browseIn, _browseOut, _start;
    private readonly Label _check, _step;
    private readonly ProgressBar _bar;
    private readonly TextBox _log;
    /// <summary>
    /// Set at the start of a run and cleared in StartAsync's finally. FormClosing reads it to tell
    /// whether a run is in progress.
    /// </summary>
    private CancellationTokenSource? _cts;

    public MainForm()
    {
        Text = "Sega Rally Championship - data converter (Windows, PS Vita, Xbox 360)";
        ClientSize = new Size(720, 520);
        MinimumSize = new Size(600, 440);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 9f);
        // When the embedded resource app.ico is absent, the form keeps its default icon.
        using (var icon = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.ico"))
            if (icon != null) Icon = new Icon(icon);

        var intro = new Label
        {
            Text =
                "Makes the game folder for the Windows, PS Vita and Xbox 360 port from your Sega Rally PC CD\n" +
                "(USA, Europe, Europe rerelease, Europe v2.11 / Xplosiv or Japan). Choose the CD image\n" +
                "(.cue / .bin / .iso) or the game's exe on the CD (SRALLY\\RALLY.EXE). The files are checked,\n" +
                "the Direct3D version is made from them and the CD music is converted to MP3.",
            Location = new Point(12, 6), Size = new Size(696, 62), Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top
        };

        // These labels are not kept in fields. The layout below finds them again by their exact
        // text, so renaming a label means changing both places, or First throws.
        Label MakeLabel(string t) => new() { Text = t, AutoSize = true };
        _input = new TextBox { Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top };
        _browseIn = new Button { Text = "Browse...", Anchor = AnchorStyles.Right | AnchorStyles.Top };
        _check = new Label { AutoSize = true, Text = "", Location = new Point(130, 100), Anchor = AnchorStyles.Left | AnchorStyles.Top };

        _output = new TextBox { Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top };
        _browseOut = new Button { Text = "Browse...", Anchor = AnchorStyles.Right | AnchorStyles.Top };

        _quality = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110 };
        // StartAsync reads the number before the space as the bitrate. SelectedIndex 2 makes 192
        // kbps the default.
        _quality.Items.AddRange(new object[] { "128 kbps", "160 kbps", "192 kbps", "256 kbps", "320 kbps" });
        _quality.SelectedIndex = 2;

        _log = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            WordWrap = false,
            Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top | AnchorStyles.Bottom,
            Font = new Font(FontFamily.GenericMonospace, 8.5f),
            BackColor = SystemColors.Window
        };

        _step = new Label { AutoSize = true, Anchor = AnchorStyles.Left | AnchorStyles.Bottom };
        _bar = new ProgressBar { Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom, Height = 22 };
        _start = new Button { Text = "Convert", Width = 120, Height = 32, Anchor = AnchorStyles.Right | AnchorStyles.Bottom };

        Controls.AddRange(new Control[]
        {
            intro,
            MakeLabel("Game CD / image:"), _input, _browseIn, _check,
            MakeLabel("Output folder:"), _output, _browseOut,
            MakeLabel("Music quality:"), _quality,
            _log, _step, _bar, _start
        });
        // layout (the labels at x 12, edit boxes at 130, the buttons and the log)
        Controls.OfType<Label>().First(l => l.Text == "Game CD / image:").Location = new Point(12, 76);
        _input.SetBounds(130, 72, 480, 24);
        _browseIn.SetBounds(618, 71, 90, 26);
        _check.Location = new Point(130, 100);
        Controls.OfType<Label>().First(l => l.Text == "Output folder:").Location = new Point(12, 128);
        _output.SetBounds(130, 124, 480, 24);
        _browseOut.SetBounds(618, 123, 90, 26);
        Controls.OfType<Label>().First(l => l.Text == "Music quality:").Location = new Point(12, 162);
        _quality.Location = new Point(130, 158);
        _log.SetBounds(12, 192, 696, 230);
        _step.Location = new Point(12, 432);
        _bar.SetBounds(12, 452, 696, 22);
        _start.Location = new Point(588, 480);

        // The default output folder is SegaRallyChPC on the user's desktop.
        _output.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "SegaRallyChPC");

        _browseIn.Click += (_, _) =>
        {
            using var dlg = new OpenFileDialog
            {
                Title = "Choose the game CD image or the game's exe",
                Filter = "CD image or game exe (*.cue;*.bin;*.img;*.iso;*.exe)|*.cue;*.bin;*.img;*.iso;*.exe|All files (*.*)|*.*"
            };
            // The check runs as soon as a file is picked, so the label describes the new path
            // right away.
            if (dlg.ShowDialog(this) == DialogResult.OK) { _input.Text = dlg.FileName; Check(); }
        };
        _browseOut.Click += (_, _) =>
        {
            using var dlg = new FolderBrowserDialog { Description = "Where to put the converted files", UseDescriptionForTitle = true };
            if (dlg.ShowDialog(this) == DialogResult.OK) _output.Text = dlg.SelectedPath;
        };
        // Covers paths typed or pasted by hand. An empty box is left without a check.
        _input.Leave += (_, _) => { if (_input.Text.Length > 0) Check(); };
        _start.Click += async (_, _) => await StartAsync();

        AllowDrop = true;
        // Only file drops get the Copy effect. Any other data leaves the effect unset, so the drop
        // is refused.
        DragEnter += (_, e) => { if (e.Data!.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy; };
        DragDrop += (_, e) =>
        {
            var files = (string[]?)e.Data!.GetData(DataFormats.FileDrop);
            // When several files are dropped, only the first is used.
            if (files is { Length: > 0 }) { _input.Text = files[0]; Check(); }
        };
        FormClosing += (_, e) =>
        {
            // Closing during a run asks first, and No keeps the window open. Otherwise the token
            // is cancelled and the close goes ahead without waiting for the worker.
            if (_cts != null && MessageBox.Show(this, "Stop the conversion?", Text, MessageBoxButtons.YesNo) == DialogResult.No)
                e.Cancel = true;
            else
                _cts?.Cancel();
        };
    }

    /// <summary>Log lines from the conversion thread; it does not know about the window.</summary>
    private void Log(string s)
    {
        // When called from the conversion thread, Log posts itself to the UI thread and returns at
        // once, so the worker is never blocked by the window.
        if (InvokeRequired) { BeginInvoke(() => Log(s)); return; }
        _log.AppendText(s + Environment.NewLine);
    }

    private void SetCheck(bool? ok, string text)
    {
        _check.Text = text;
        // A null result means still checking and gets the normal text color.
        _check.ForeColor = ok == true ? Color.DarkGreen : ok == false ? Color.Firebrick : SystemColors.ControlText;
    }

    /// <summary>Open the input to say what is there, without writing anything.</summary>
    private async void Check()
    {
        // This is async void, so any failure must be caught inside the method. The try below does
        // that for the check itself.
        var path = _input.Text.Trim('"', ' ');
        if (!File.Exists(path)) { SetCheck(false, "File not found."); return; }
        SetCheck(null, "Checking...");
        try
        {
            var conv = new Converter { Log = Log };
            var (ok, md5) = await Task.Run(() =>
            {
                // The source is disposed as soon as the check ends. Only the yes/no result and the
                // md5 leave the worker thread.
                using var src = conv.OpenAndCheck(path, out var md5);
                return (src != null, md5);
            });
            // On success md5 is the one that names the disc in CdExes. A lookup failure falls to
            // the catch below.
            SetCheck(ok,
                ok ? $"Retail CD exe found: {Converter.CdExes[md5]} (md5 {md5})"
                   : "Not a retail CD's RALLY.EXE" + (md5 != null ? $" (md5 {md5})" : ""));
        }
        catch (Exception ex) { SetCheck(false, ex.Message); }
    }

    private async Task StartAsync()
    {
        // A second click while a run is in progress acts as Stop. It cancels the token and
        // returns, and the running call's finally block restores the buttons.
        if (_cts != null) { _cts.Cancel(); return; }
        var input = _input.Text.Trim('"', ' ');
        var output = _output.Text.Trim('"', ' ');
        if (!File.Exists(input)) { MessageBox.Show(this, "Choose the game CD image or exe first.", Text); return; }
        if (output.Length == 0) { MessageBox.Show(this, "Choose an output folder.", Text); return; }
        // Only this folder, output\data\DataDir, is checked for existing files before the run.
        var dest = Path.Combine(output, "data", Converter.DataDir);
        if (Directory.Exists(dest) && Directory.EnumerateFileSystemEntries(dest).Any() &&
            MessageBox.Show(this, $"{dest} already has files. Replace them?", Text, MessageBoxButtons.YesNo) != DialogResult.Yes)
            return;

        var conv = new Converter
        {
            Log = Log,
            Bitrate = int.Parse(((string)_quality.SelectedItem!).Split(' ')[0]),
            Progress = (p, s) => BeginInvoke(() => { _bar.Value = Math.Clamp(p, 0, 100); _step.Text = s; })
        };
        _cts = new CancellationTokenSource();
        _start.Text = "Stop";
        // The inputs are locked for the whole run. _start stays enabled so it can work as Stop.
        foreach (Control c in new Control[] { _input, _output, _browseIn, _browseOut, _quality }) c.Enabled = false;
        _log.Clear();
        var t0 = DateTime.Now;
        try
        {
            await Task.Run(() =>
            {
                // The source is opened and checked again here rather than reusing Check's result.
                // A failed check becomes an exception that the catch below shows.
                using var src = conv.OpenAndCheck(input, out _) ?? throw new InvalidDataException(
                    "This is not the RALLY.EXE of a retail Sega Rally Championship PC CD.");
                Log("Source: " + src.Description);
                // A cancellation that surfaces as OperationCanceledException is only logged as
                // Stopped, with no error box.
                conv.Run(src, output, _cts.Token);
            });
            // After the await, the code runs on the UI thread again, so the log and message box
            // are used directly.
            Log($"Finished in {(DateTime.Now - t0).TotalSeconds:0} s.");
            MessageBox.Show(this,
                $"Done. The game files are in\n{dest}\n\n" +
                "PS Vita: copy the \"data\" folder to ux0: (the game goes in ux0:data/segarallychpc/).\n\n" +
                "Xbox 360: copy the contents of data\\segarallychpc next to default.xex.\n\n" +
                $"Windows: put SegaRallyChPC.exe in {output}, next to \"data\".\n\n" +
                "The same steps are in README.txt in that folder.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (OperationCanceledException) { Log("Stopped."); }
        catch (Exception ex)
        {
            Log("ERROR: " + ex.Message);
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // The finally runs on every outcome (success, stop or error), so the next click starts
            // a fresh run.
            _cts = null;
            _start.Text = "Convert";
            foreach (Control c in new Control[] { _input, _output, _browseIn, _browseOut, _quality }) c.Enabled = true;
        }
    }
}

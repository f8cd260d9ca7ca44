/*
 * Builds the single window that collects a DRT timeline path, an AAF output path, an audio export
 * mode and a handle length, then runs converter.py under a Python runtime to write the AAF. The
 * constructor lays the controls out in a three-column table and stores every translatable text as
 * an action in a shared list, which ApplyLanguage replays whenever the English/Lithuanian choice
 * changes. A shared running flag lets only one task run at a time: activation checks and
 * conversions both set it, and drag-and-drop, closing and a second run are refused while it is
 * set. The converter's output lines are posted to the UI thread, where progress and stage markers
 * update the bar and status line and all other lines go to the log.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed class ConverterWindow : Form {
    private const string ProductName = "AAF Handoff";
    private static readonly Color Canvas = Color.FromArgb(12, 17, 34);
    private static readonly Color Field = Color.FromArgb(24, 31, 54);
    private static readonly Color Accent = Color.FromArgb(85, 221, 249);
    private static readonly Color Violet = Color.FromArgb(193, 135, 248);
    private static readonly Color TextColor = Color.FromArgb(239, 243, 255);
    private static readonly Color Muted = Color.FromArgb(174, 189, 218);
    private readonly TextBox drt = new TextBox();
    private readonly TextBox destination = new TextBox();
    private readonly NumericUpDown handles = new NumericUpDown();
    private readonly ComboBox language = new ComboBox();
    private readonly ComboBox exportMode = new ComboBox();
    private Button convertButton;
    /// <summary>
    /// Set only from the JSON returned by a successful license check; it gates Run and decides
    /// whether the convert button is enabled once any task ends.
    /// </summary>
    private bool activated;
    /// <summary>
    /// Actions that rewrite control texts for the current language; ApplyLanguage replays them in
    /// the order they were added.
    /// </summary>
    private readonly List<Action> localized = new List<Action>();
    private readonly TextBox log = new TextBox();
    private readonly Label status = new Label();
    private readonly Panel progress = new Panel();
    /// <summary>
    /// Percentage from 0 to 100 that the progress panel's Paint handler turns into a filled width.
    /// </summary>
    private int progressValue;
    private readonly Panel progressRow = new Panel();
    private readonly Label percent = new Label();
    private readonly FlowLayoutPanel actions = new FlowLayoutPanel();
    private readonly TableLayoutPanel content = new TableLayoutPanel();
    /// <summary>
    /// True while an activation dialog or a conversion is in progress; drag-enter, FormClosing, Run
    /// and RunActivationDialog all check it.
    /// </summary>
    private bool running;
    /// <summary>
    /// The export combo box's item index is cast straight to this enum, so the items added in the
    /// localisation action must stay in this same order.
    /// </summary>
    private enum ExportMode { MonoFullSource, MonoTrimmed, EmbeddedFullSource, EmbeddedTrimmed, Linked, Legacy }

    public ConverterWindow() {
        Text = ProductName;
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(640, 570);
        ClientSize = new Size(780, 630);
        AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = Canvas;
        ForeColor = TextColor;
        Font = new Font("Inter", 10F);
        Padding = new Padding(24);
        AllowDrop = true;
        // Offers a copy effect only when idle and only for file lists; any other drag leaves the
        // effect at None, so no drop follows.
        DragEnter += delegate(object sender, DragEventArgs e) { if (!running && e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy; };
        // Accepts exactly one dropped path with a .drt extension, compared case-insensitively;
        // several files or other extensions are ignored without a message.
        DragDrop += delegate(object sender, DragEventArgs e) { var items = (string[])e.Data.GetData(DataFormats.FileDrop); if (items != null && items.Length == 1 && Path.GetExtension(items[0]).Equals(".drt", StringComparison.OrdinalIgnoreCase)) ChooseInput(items[0]); };

        // Three columns: a fixed 130-pixel label column, a stretching field column, and a fixed
        // 112-pixel column for the Browse buttons and the language box.
        content.Dock = DockStyle.Fill;
        content.ColumnCount = 3;
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130F));
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112F));
        Controls.Add(content);
        // Each AddRow appends the next absolute-height row, so the row indices used below must
        // follow the order in which rows are added: 0 header, 1 subtitle, 2–3 paths, 4 mode, 5
        // handles, 6 buttons, 7 status, 8 log, 9 progress, 10 rule.
        AddRow(54);
        Panel header = new Panel { Dock = DockStyle.Fill };
        PictureBox mark = new PictureBox { Dock = DockStyle.Left, Width = 40, SizeMode = PictureBoxSizeMode.Zoom, AccessibleName = "AAF Handoff mark" };
        // The decoded image is copied into a new Bitmap because a GDI+ image built from a stream
        // needs that stream kept open; the copy lets the stream be disposed here. A missing
        // resource leaves the mark empty.
        using (Stream stream = typeof(ConverterWindow).Assembly.GetManifestResourceStream("Window-mark.png")) { if (stream != null) using (Image image = Image.FromStream(stream)) mark.Image = new Bitmap(image); }
        Label title = new Label { Text = ProductName, Dock = DockStyle.Fill, Padding = new Padding(10, 0, 0, 0), Font = new Font(Font.FontFamily, 22F, FontStyle.Bold), ForeColor = TextColor };
        // The fill-docked title is added before the left-docked mark, so docking gives the mark
        // its 40-pixel strip first and the title takes the remaining space.
        header.Controls.Add(title);
        header.Controls.Add(mark);
        Span(header, 0);
        AddRow(40);
        Label subtitle = new Label { ForeColor = Accent, Dock = DockStyle.Fill, Text = "DRT  →  AAF     ·     48 kHz / 24 bit" };
        content.Controls.Add(subtitle, 0, 1); content.SetColumnSpan(subtitle, 2);
        language.DropDownStyle = ComboBoxStyle.DropDownList; language.FlatStyle = FlatStyle.Flat; language.BackColor = Field; language.ForeColor = TextColor;
        language.Items.AddRange(new object[] { "English", "Lietuvių" }); language.SelectedIndex = 0; language.Dock = DockStyle.Fill; language.Margin = new Padding(0); language.AccessibleName = "Language";
        // Switching language replays every localisation action, and one of those actions rebuilds
        // the export mode list.
        content.Controls.Add(language, 2, 1); language.SelectedIndexChanged += delegate { ApplyLanguage(); };

        // Rows 2 and 3 each pair a label, an editable path box and a Browse button; choosing an
        // input also fills in a default output path.
        PathRow("DRT file", "DRT failas", drt, 2, delegate {
            using (OpenFileDialog dialog = new OpenFileDialog { Filter = "Resolve timeline (*.drt)|*.drt" })
                if (dialog.ShowDialog() == DialogResult.OK) ChooseInput(dialog.FileName);
        });
        PathRow("Output AAF", "Išvesties AAF", destination, 3, delegate {
            using (SaveFileDialog dialog = new SaveFileDialog { Filter = "AAF (*.aaf)|*.aaf", DefaultExt = "aaf", OverwritePrompt = false, FileName = Path.GetFileName(destination.Text) })
                if (dialog.ShowDialog() == DialogResult.OK) destination.Text = dialog.FileName;
        });
        AddRow(44);
        Label exportLabel = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Muted }; Bind(exportLabel, "Audio media", "Garso laikmena"); content.Controls.Add(exportLabel, 0, 4);
        exportMode.DropDownStyle = ComboBoxStyle.DropDownList; exportMode.FlatStyle = FlatStyle.Flat; exportMode.BackColor = Field; exportMode.ForeColor = TextColor; exportMode.Dock = DockStyle.Fill; exportMode.Margin = new Padding(0, 8, 0, 0); exportMode.AccessibleName = "Audio media";
        content.Controls.Add(exportMode, 1, 4); content.SetColumnSpan(exportMode, 2);
        AddRow(44);
        Label handlesLabel = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Muted }; Bind(handlesLabel, "Handles", "Handles"); content.Controls.Add(handlesLabel, 0, 5);
        FlowLayoutPanel handleRow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        // Handles range from 0 to 120 seconds in half-second steps, default 5, and reach the
        // converter as seconds per side.
        handles.Minimum = 0; handles.Maximum = 120; handles.DecimalPlaces = 1; handles.Increment = 0.5M; handles.Value = 5; handles.Width = 75; handles.BackColor = Field; handles.ForeColor = TextColor; handles.Margin = new Padding(0, 8, 8, 0);
        Label units = new Label { AutoSize = true, ForeColor = Muted, Margin = new Padding(0, 11, 0, 0) };
        // Enables the handles box only when the mode allows handles and nothing is running, then
        // picks the unit text: full-source modes say the value applies when trimmed, Linked says
        // full source audio is used, and other modes show plain seconds per side. A -1 index casts
        // to a value that matches neither case, so it gets the plain text.
        Action updateHandles = delegate { ExportMode mode = (ExportMode)exportMode.SelectedIndex; handles.Enabled = HandlesEditable() && !running; units.Text = IsFullSource(mode) ? L("seconds per side when trimmed", "sekundės kiekvienoje pusėje apkarpant") : mode == ExportMode.Linked ? L("Full source audio", "Visas šaltinio garsas") : L("seconds per side", "sekundės kiekvienoje pusėje"); };
        // Rebuilds the six items in the current language and keeps the selection, with Math.Max
        // turning the initial -1 into 0. Clearing the list fires SelectedIndexChanged with -1,
        // which HandlesEditable allows for. The items without DRT layout map to the two Mono
        // modes.
        localized.Add(delegate { int selectedMode = Math.Max(0, exportMode.SelectedIndex); exportMode.Items.Clear(); exportMode.Items.Add(L("Embedded · Pro · Full source audio", "Įterptas · Pro · Visas šaltinio garsas")); exportMode.Items.Add(L("Embedded · Pro · Trimmed audio", "Įterptas · Pro · Apkarpytas garsas")); exportMode.Items.Add(L("Embedded · Pro · DRT layout · Full source audio", "Įterptas · Pro · DRT išdėstymas · Visas garsas")); exportMode.Items.Add(L("Embedded · Pro · DRT layout · Trimmed audio", "Įterptas · Pro · DRT išdėstymas · Apkarpytas garsas")); exportMode.Items.Add(L("Linked BWF · full source audio", "Susieti BWF · visas šaltinio garsas")); exportMode.Items.Add(L("Embedded PCM · legacy", "Įterptas PCM · ankstesnis režimas")); exportMode.SelectedIndex = selectedMode; updateHandles(); });
        exportMode.SelectedIndexChanged += delegate { updateHandles(); };
        localized.Add(delegate { handles.AccessibleName = L("Handle seconds per side", "Handles sekundės kiekvienoje pusėje"); });
        handleRow.Controls.Add(handles); handleRow.Controls.Add(units); content.Controls.Add(handleRow, 1, 5); content.SetColumnSpan(handleRow, 2);
        AddRow(55);
        actions.Dock = DockStyle.Fill; actions.FlowDirection = FlowDirection.RightToLeft;
        // Starts disabled; only a license check or the end of a task enables it, and then only
        // according to the activated flag.
        convertButton = Button("", true); convertButton.Enabled = false; Bind(convertButton, "Convert to AAF", "Konvertuoti AAF"); convertButton.Width = 190; convertButton.Click += async delegate { await Run(); }; actions.Controls.Add(convertButton);
        Button activate = Button("", false); Bind(activate, "Activate…", "Aktyvuoti…"); activate.Width = 155; activate.Click += async delegate { await RunActivationDialog(); }; actions.Controls.Add(activate);
        Span(actions, 6);

        AddRow(32);
        status.Dock = DockStyle.Fill; status.ForeColor = Violet; status.AutoEllipsis = true; Span(status, 7);

        // The log row (row 8) is the only percentage row, so it takes all extra height when the
        // window grows.
        content.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        log.ReadOnly = true; log.Multiline = true; log.ScrollBars = ScrollBars.Vertical; log.WordWrap = false; log.Dock = DockStyle.Fill; log.Font = new Font("Cascadia Mono", 9F); StyleBox(log); Span(log, 8);
        AddRow(24);
        progress.Dock = DockStyle.Fill; progress.BackColor = Field; progress.AccessibleRole = AccessibleRole.ProgressBar; progress.Resize += delegate { progress.Invalidate(); };
        // Fills a left-aligned gradient bar in proportion to progressValue: a 600-pixel panel at
        // 42 % gives a fill of 600 * 42 / 100 = 252 pixels. Integer division truncates, and
        // nothing is drawn at 0 % or when the panel has no size.
        progress.Paint += delegate(object sender, PaintEventArgs e) { Rectangle area = progress.ClientRectangle; int fill = area.Width * progressValue / 100; if (fill <= 0 || area.Height <= 0) return; using (LinearGradientBrush brush = new LinearGradientBrush(area, Accent, Violet, 0F)) e.Graphics.FillRectangle(brush, 0, 0, fill, area.Height); };
        // The progress row stays hidden until the first conversion starts; the percent label docks
        // to the right of the filling panel.
        percent.Dock = DockStyle.Right; percent.Width = 52; percent.ForeColor = TextColor; percent.TextAlign = ContentAlignment.MiddleRight; progressRow.Dock = DockStyle.Fill; progressRow.Visible = false; progressRow.Controls.Add(progress); progressRow.Controls.Add(percent); Span(progressRow, 9);
        AddRow(6);
        Panel brandRule = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0, 3, 0, 0) };
        // Skips painting when the panel has no width, because a gradient brush cannot be built
        // over an empty rectangle.
        brandRule.Paint += delegate(object sender, PaintEventArgs e) { if (brandRule.ClientSize.Width == 0) return; using (LinearGradientBrush brush = new LinearGradientBrush(brandRule.ClientRectangle, Accent, Violet, 0F)) e.Graphics.FillRectangle(brush, brandRule.ClientRectangle); };
        // Closing is cancelled while a task runs, and the status line explains why.
        Span(brandRule, 10); FormClosing += delegate(object sender, FormClosingEventArgs e) { if (running) { e.Cancel = true; status.Text = L("Wait for the current task to finish.", "Palaukite, kol baigsis vykdoma užduotis."); } };
        // ApplyLanguage runs once here to set every bound text and fill the export list. When the
        // window is first shown, the license is checked, and the activation dialog opens if that
        // check does not succeed.
        ApplyLanguage(); Shown += async delegate { if (!await CheckActivation(null)) await RunActivationDialog(); };
    }

    /// <summary>
    /// Index 1 of the language box is Lithuanian; any other index, including -1, returns English.
    /// </summary>
    private string L(string english, string lithuanian) { return language.SelectedIndex == 1 ? lithuanian : english; }
    /// <summary>
    /// Captures the control and both texts in a closure so later language changes can rewrite the
    /// text.
    /// </summary>
    private void Bind(Control control, string english, string lithuanian) { localized.Add(delegate { control.Text = L(english, lithuanian); }); }
    /// <summary>
    /// Replaying also resets the status line to the initial prompt, replacing whatever message was
    /// shown.
    /// </summary>
    private void ApplyLanguage() { foreach (var update in localized) update(); status.Text = L("Choose or drop a DRT file.", "Pasirinkite arba įtempkite DRT failą."); }
    private void AddRow(int pixels) { content.RowStyles.Add(new RowStyle(SizeType.Absolute, pixels)); }
    private void Span(Control control, int row) { content.Controls.Add(control, 0, row); content.SetColumnSpan(control, 3); }
    private void StyleBox(TextBox field) { field.BackColor = Field; field.ForeColor = TextColor; field.BorderStyle = BorderStyle.FixedSingle; }
    /// <summary>
    /// Primary buttons use the accent fill with dark text and secondary ones the field colour;
    /// hover and press colours differ by kind.
    /// </summary>
    private Button Button(string label, bool primary) {
        Button button = new Button { Text = label, Height = 34, FlatStyle = FlatStyle.Flat, BackColor = primary ? Accent : Field, ForeColor = primary ? Canvas : TextColor, Margin = new Padding(8, 4, 0, 2), Cursor = Cursors.Hand };
        button.FlatAppearance.BorderSize = 0; button.FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(153, 240, 255) : Color.FromArgb(52, 47, 83); button.FlatAppearance.MouseDownBackColor = primary ? Color.FromArgb(125, 194, 251) : Color.FromArgb(69, 52, 108); return button;
    }
    private void PathRow(string english, string lithuanian, TextBox field, int row, Action browse) { AddRow(44); Label label = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Muted }; Bind(label, english, lithuanian); content.Controls.Add(label, 0, row); StyleBox(field); localized.Add(delegate { field.AccessibleName = L(english, lithuanian); }); field.Anchor = AnchorStyles.Left | AnchorStyles.Right; field.Margin = new Padding(0, 0, 8, 0); content.Controls.Add(field, 1, row); Button button = Button("", false); Bind(button, "Browse…", "Naršyti…"); button.Margin = new Padding(0); button.Dock = DockStyle.Fill; button.Click += delegate { browse(); }; content.Controls.Add(button, 2, row); }
    /// <summary>
    /// The default output sits beside the input with the extension swapped, e.g. D:\proj\cut.drt
    /// gives D:\proj\cut.aaf.
    /// </summary>
    private void ChooseInput(string path) { drt.Text = path; destination.Text = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path) + ".aaf"); }
    /// <summary>
    /// Interpreter lookup order: the RESOLVE_AAF_PYTHON environment variable if set, then
    /// runtime\python.exe next to the executable, then the Python shipped with DaVinci Resolve
    /// under Program Files, and finally plain python.exe, which Process.Start looks up on the PATH.
    /// </summary>
    private static string Python() { string configured = Environment.GetEnvironmentVariable("RESOLVE_AAF_PYTHON"); if (!String.IsNullOrEmpty(configured)) return configured; string bundled = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtime", "python.exe"); if (File.Exists(bundled)) return bundled; string resolve = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Blackmagic Design\\DaVinci Resolve\\ResolvePython\\ResolvePython.exe"); return File.Exists(resolve) ? resolve : "python.exe"; }
    /// <summary>
    /// Quotes one argument for the Windows command-line parser. Backslashes are counted and written
    /// only once the next character is known. Before a double quote they are doubled plus one
    /// escaping backslash, and a trailing run is doubled so it cannot escape the closing quote. For
    /// example a"b becomes "a\"b", and C:\a b\ becomes "C:\a b\\".
    /// </summary>
    private static string Quote(string value) { StringBuilder output = new StringBuilder("\""); int slashes = 0; foreach (char character in value) { if (character == '\\') { slashes++; continue; } if (character == '"') output.Append('\\', slashes + 1); output.Append('\\', slashes).Append(character); slashes = 0; } return output.Append('\\', 2 * slashes).Append('"').ToString(); }
    /// <summary>
    /// Called on the process's reader threads, so the work is posted to the UI thread with
    /// BeginInvoke, and the null sent at end of stream is dropped. A line [progress:N] with N all
    /// digits is applied only if N is not below the current value and is at most 100, so the bar
    /// never moves backwards. [stage:encoding] and [stage:verify] change the status, and every
    /// other line, including rejected progress lines, goes to the log.
    /// </summary>
    private void AppendLine(string line) { if (line == null || IsDisposed) return; BeginInvoke(new Action(delegate { int value; if (line.StartsWith("[progress:", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal) && Int32.TryParse(line.Substring("[progress:".Length, line.Length - "[progress:".Length - 1), NumberStyles.None, CultureInfo.InvariantCulture, out value) && value >= progressValue && value <= 100) SetProgress(value); else if (line == "[stage:encoding]") status.Text = L("Writing AAF…", "Kuriamas AAF…"); else if (line == "[stage:verify]") status.Text = L("Verifying AAF…", "Tikrinamas AAF…"); else log.AppendText(line + Environment.NewLine); })); }
    /// <summary>
    /// Also exposes the percentage as the panel's accessible description, then invalidates the
    /// panel so Paint redraws the bar.
    /// </summary>
    private void SetProgress(int value) { progressValue = value; percent.Text = value.ToString(CultureInfo.InvariantCulture) + "%"; progress.AccessibleDescription = percent.Text; progress.Invalidate(); }
    /// <summary>
    /// Linked has no handles. The value -1 shows up while the item list is being rebuilt.
    /// </summary>
    private bool HandlesEditable() { return exportMode.SelectedIndex >= 0 && exportMode.SelectedIndex != (int)ExportMode.Linked; }
    /// <summary>
    /// Only the two modes whose items say Full source audio pass --full-source; Linked is handled
    /// separately.
    /// </summary>
    private static bool IsFullSource(ExportMode mode) { return mode == ExportMode.MonoFullSource || mode == ExportMode.EmbeddedFullSource; }
    /// <summary>
    /// Runs converter.py with --license-status when code is null, otherwise with
    /// --activate-code-stdin, writing the code to the child's standard input and closing it instead
    /// of putting it on the command line. Both pipes are drained at the same time before waiting
    /// for exit. A non-zero exit shows the first stderr line and leaves activated unchanged.
    /// Otherwise stdout is parsed as a JSON object: its activated flag enables conversion, and
    /// edition pro selects index 0 while any other edition selects index 4 (Linked). Any exception
    /// reports a Python runtime problem.
    /// </summary>
    private async Task<bool> CheckActivation(string code) { string directory = AppDomain.CurrentDomain.BaseDirectory; ProcessStartInfo info = new ProcessStartInfo(Python(), Quote(Path.Combine(directory, "converter.py")) + (code == null ? " --license-status" : " --activate-code-stdin") + " --lang " + (language.SelectedIndex == 1 ? "lt" : "en")) { WorkingDirectory = directory, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = code != null, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 }; try { using (Process process = Process.Start(info)) { if (code != null) { process.StandardInput.Write(code); process.StandardInput.Close(); } Task<string> output = process.StandardOutput.ReadToEndAsync(); Task<string> error = process.StandardError.ReadToEndAsync(); await Task.WhenAll(output, error); process.WaitForExit(); if (process.ExitCode != 0) { status.Text = error.Result.Trim().Split('\n')[0].Trim(); return false; } Dictionary<string, object> state = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(output.Result); activated = state.ContainsKey("activated") && (bool)state["activated"]; convertButton.Enabled = activated; if (!activated) { status.Text = L("Activation required.", "Reikalingas aktyvavimas."); return false; } bool pro = (string)state["edition"] == "pro"; exportMode.SelectedIndex = pro ? 0 : 4; status.Text = pro ? L("Pro activated.", "Pro aktyvuota.") : L("Basic activated.", "Basic aktyvuota."); return true; } } catch (Exception) { status.Text = L("Activation could not be checked. Verify the Python runtime.", "Nepavyko patikrinti aktyvavimo. Patikrinkite Python diegimą."); return false; } }

    /// <summary>
    /// Holds the running flag so no conversion or second dialog can start meanwhile. Cancelling, or
    /// confirming with a blank code, returns without calling the converter; otherwise
    /// CheckActivation checks the code. The finally block clears running and sets the convert
    /// button from activated, whatever the outcome.
    /// </summary>
    private async Task RunActivationDialog() { if (running) return; running = true; try { using (Form dialog = new Form()) { dialog.Text = L("Activate AAF Handoff", "Aktyvuoti „AAF Handoff“"); dialog.FormBorderStyle = FormBorderStyle.FixedDialog; dialog.StartPosition = FormStartPosition.CenterParent; dialog.MaximizeBox = false; dialog.MinimizeBox = false; dialog.ShowInTaskbar = false; dialog.ClientSize = new Size(420, 150); dialog.BackColor = Canvas; dialog.ForeColor = TextColor; dialog.Font = Font; Label label = new Label { Text = L("Paste the activation code you received.", "Įklijuokite gautą aktyvavimo kodą."), Left = 16, Top = 17, Width = 388, Height = 26 }; TextBox code = new TextBox { Left = 16, Top = 50, Width = 388, MaxLength = 4096, UseSystemPasswordChar = true, AccessibleName = L("Activation code", "Aktyvavimo kodas") }; StyleBox(code); Button ok = Button(L("Activate", "Aktyvuoti"), true); ok.SetBounds(293, 94, 111, 34); ok.DialogResult = DialogResult.OK; Button cancel = Button(L("Cancel", "Atšaukti"), false); cancel.SetBounds(175, 94, 102, 34); cancel.DialogResult = DialogResult.Cancel; dialog.Controls.AddRange(new Control[] { label, code, ok, cancel }); dialog.AcceptButton = ok; dialog.CancelButton = cancel; dialog.ActiveControl = code; if (dialog.ShowDialog(this) != DialogResult.OK) return; if (String.IsNullOrWhiteSpace(code.Text)) { status.Text = L("Enter an activation code.", "Įveskite aktyvavimo kodą."); return; } await CheckActivation(code.Text); } } finally { running = false; convertButton.Enabled = activated; } }
    /// <summary>
    /// Validates the paths, builds the converter arguments, locks the form and runs the converter
    /// off the UI thread while its output fills the log and progress bar. Exit code 0 sets the bar
    /// to 100, and a start failure logs the exception message. The finally block re-enables every
    /// control, then reapplies the handles rule.
    /// </summary>
    private async Task Run() {
        if (running || !activated) return;
        // The input must exist and end in .drt; the output only needs an .aaf extension, and its
        // folder is not checked here.
        if (!File.Exists(drt.Text) || !Path.GetExtension(drt.Text).Equals(".drt", StringComparison.OrdinalIgnoreCase)) { status.Text = L("Choose an existing .drt file.", "Pasirinkite esamą .drt failą."); return; }
        if (!Path.GetExtension(destination.Text).Equals(".aaf", StringComparison.OrdinalIgnoreCase)) { status.Text = L("Choose an output .aaf file.", "Nurodykite išvesties .aaf failą."); return; }
        ExportMode mode = (ExportMode)exportMode.SelectedIndex;
        // All four embedded Pro modes share embedded-bwf and differ only by the --full-source and
        // --mono-layout flags added below.
        string exportArg = mode == ExportMode.Linked ? "linked-bwf" : (mode == ExportMode.Legacy ? "embedded-pcm" : "embedded-bwf");
        // Handles are formatted with the invariant culture, so the decimal separator is a period
        // (e.g. 2.5) in any locale. Every mode passes --handles, Linked included.
        string args = " --drt " + Quote(drt.Text) + " --progress --mode " + exportArg + (IsFullSource(mode) ? " --full-source" : "") + (mode == ExportMode.MonoFullSource || mode == ExportMode.MonoTrimmed ? " --mono-layout" : "") + " --handles " + handles.Value.ToString(CultureInfo.InvariantCulture) + " --output " + Quote(destination.Text);
        // Disables every table child except the log, status and progress row; disabling the
        // actions panel also disables both buttons inside it.
        running = true; foreach (Control control in content.Controls) if (control != log && control != status && control != progressRow) control.Enabled = false;
        SetProgress(0); progressRow.Visible = true; log.Clear(); status.Text = L("Checking DRT and source media…", "Tikrinamas DRT ir garso šaltiniai…");
        string directory = AppDomain.CurrentDomain.BaseDirectory;
        // The quoted script path comes first, and the language flag goes last, taken from the
        // language box at start time.
        string actualArgs = Quote(Path.Combine(directory, "converter.py")) + args + " --lang " + (language.SelectedIndex == 1 ? "lt" : "en");
        // Task.Run keeps the blocking WaitForExit off the UI thread; the await resumes on the UI
        // thread, so the status and progress can then be set directly.
        try { int exitCode = await Task.Run(delegate {
            using (Process process = new Process()) {
                process.StartInfo = new ProcessStartInfo(Python(), actualArgs) { WorkingDirectory = directory, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
                // Stops Python from writing .pyc cache files next to the script for this run.
                process.StartInfo.EnvironmentVariables["PYTHONDONTWRITEBYTECODE"] = "1";
                process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e) { AppendLine(e.Data); };
                process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e) { AppendLine(e.Data); };
                // Asynchronous line reading must begin after Start. The parameterless WaitForExit
                // then blocks the worker until the process ends and its redirected output events
                // have finished.
                process.Start(); process.BeginOutputReadLine(); process.BeginErrorReadLine(); process.WaitForExit(); return process.ExitCode;
            }
        } ); status.Text = exitCode == 0 ? L("AAF saved.", "AAF išsaugotas.") : L("The task failed. See the log.", "Užduotis nepavyko. Žr. žurnalą."); if (exitCode == 0) SetProgress(100); } catch (Exception error) { log.AppendText(error.Message); status.Text = L("Could not start the converter. Check the Python installation.", "Nepavyko paleisti konverterio. Patikrinkite Python diegimą."); } finally { running = false; foreach (Control control in content.Controls) control.Enabled = true; handles.Enabled = HandlesEditable(); }
    }
}

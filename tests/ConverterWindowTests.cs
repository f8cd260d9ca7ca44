/*
 * Drives ConverterWindow end to end under xUnit. It shows the window, answers the modal dialogs
 * the window opens, and reads its private controls and fields by reflection. Each test gets a
 * fresh temp folder, window and 50 ms timer. Answer queues the replies, triggers the action, and
 * pumps messages until the queue is empty and the window's running flag is clear, so a helper
 * returns only after its dialogs and any conversion have finished. Dispose stops the timer,
 * disposes the window and deletes the folder with everything the converter wrote.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Each test drives a real ConverterWindow with the stand-in converter.py beside the test's exe.
// Dialogs are answered from a timer, since ShowDialog runs its own message loop.
public sealed class ConverterWindowTests : IDisposable {
    /// <summary>
    /// The space in the name puts a space in every path the tests hand over, and the Guid keeps
    /// repeated or parallel runs from sharing files.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "aaf handoff " + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Answers are used in queue order, one per dialog, so a test lists its replies in the order
    /// the window opens the dialogs.
    /// </summary>
    private readonly Queue<Action<Form>> answers = new Queue<Action<Form>>();
    /// <summary>
    /// Holds the title of each dialog in the order it was answered, so tests can count the dialogs
    /// and check which ones appeared.
    /// </summary>
    private readonly List<string> dialogs = new List<string>();
    private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
    private readonly ConverterWindow window;
    /// <summary>
    /// Holds the last dialog answered, so a form that is still visible while it closes is not taken
    /// as a new dialog and given the next answer.
    /// </summary>
    private Form answered;

    public ConverterWindowTests() {
        // Installs a WinForms context on the test thread, so work the window posts back to the
        // current context runs here when Pump calls DoEvents.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        Directory.CreateDirectory(folder);
        window = new ConverterWindow();
        // A tick with no visible dialog, or with no answer left, does nothing and waits for the
        // next tick; the title is recorded before the answer runs, because the answer closes the
        // form.
        timer.Tick += delegate { Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form != window && form != answered && form.Visible); if (dialog == null || answers.Count == 0) return; answered = dialog; dialogs.Add(dialog.Text); answers.Dequeue()(dialog); };
        timer.Start();
    }

    public void Dispose() { timer.Dispose(); window.Dispose(); Directory.Delete(folder, true); }

    /// <summary>
    /// Relies on the dialog having a CancelButton; a dialog without one makes the tick throw.
    /// </summary>
    private static readonly Action<Form> Cancel = delegate(Form dialog) { dialog.CancelButton.PerformClick(); };
    // The activation dialog has one TextBox; Mono's file dialog takes its file name in an editable ComboBox.
    private static Action<Form> Type(string text) { return delegate(Form dialog) { Descendants(dialog).First(control => control is TextBox || (control as ComboBox)?.DropDownStyle == ComboBoxStyle.DropDown).Text = text; dialog.AcceptButton.PerformClick(); }; }
    /// <summary>
    /// Walks the tree depth first, yielding each child before its own children, so First picks the
    /// earliest matching control in layout order.
    /// </summary>
    private static IEnumerable<Control> Descendants(Control parent) { return parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Descendants(child))); }
    /// <summary>
    /// Returns null for an unknown name, so a misspelt field makes Get or Set throw instead of
    /// returning a default value.
    /// </summary>
    private static FieldInfo Field(string name) { return typeof(ConverterWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance); }
    private T Get<T>(string name) { return (T)Field(name).GetValue(window); }
    private void Set(string name, object value) { Field(name).SetValue(window, value); }
    /// <summary>
    /// Static is included so that static helpers such as Quote resolve; Invoke ignores the window
    /// argument for them.
    /// </summary>
    private object Call(string name, params object[] arguments) { return typeof(ConverterWindow).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).Invoke(window, arguments); }
    private string Status { get { return Get<Label>("status").Text; } }
    private bool Running { get { return Get<bool>("running"); } }
    private Button Convert { get { return Get<Button>("convertButton"); } }
    /// <summary>
    /// Activate is the second control in the actions panel, and Units is the control at index 1 of
    /// the panel that holds the handles box.
    /// </summary>
    private Control Activate { get { return Get<FlowLayoutPanel>("actions").Controls[1]; } }
    private Control Units { get { return Get<NumericUpDown>("handles").Parent.Controls[1]; } }

    /// <summary>
    /// DoEvents lets timer ticks, posted work and dialog closes run, and the 30 second limit turns
    /// a hang into a failed assert.
    /// </summary>
    private static void Pump(Func<bool> done) { DateTime stop = DateTime.Now.AddSeconds(30); while (!done()) { Assert.True(DateTime.Now < stop, "timed out"); Application.DoEvents(); Thread.Sleep(10); } }
    // Queues the dialog answers, does what opens the dialogs, and waits until all are answered and the task has ended.
    private void Answer(Action open, Action<Form>[] replies) { foreach (var reply in replies) answers.Enqueue(reply); open(); Pump(() => answers.Count == 0 && !Running); }
    /// <summary>
    /// Showing the window starts the licence check, which opens the activation dialog, so callers
    /// always pass at least one reply.
    /// </summary>
    private void Start(params Action<Form>[] replies) { Answer(window.Show, replies); }
    // The licence stays refused: the test sets the window's own flag, and a cancelled dialog brings Convert in line with it.
    private void StartActivated() { Start(Cancel); Set("activated", true); Click(Activate, Cancel); }
    /// <summary>
    /// The control must implement IButtonControl; this matters for Activate, which is typed only as
    /// Control.
    /// </summary>
    private void Click(Control button, params Action<Form>[] replies) { Answer(((IButtonControl)button).PerformClick, replies); }
    /// <summary>
    /// Invokes the protected OnDragDrop through Control, so the window's handler runs on a
    /// file-drop payload without a real drag.
    /// </summary>
    private void Drop(params string[] files) { typeof(Control).GetMethod("OnDragDrop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(window, new object[] { new DragEventArgs(new DataObject(DataFormats.FileDrop, files), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy) }); }
    /// <summary>
    /// The content depends on the name, so every timeline has its own SHA-256.
    /// </summary>
    private string Timeline(string name) { string path = Path.Combine(folder, name); File.WriteAllText(path, "timeline " + name); return path; }

    [Fact]
    public void StartChecksTheLicenceAndOpensTheActivationDialog() {
        Start(Cancel);
        // Only the activation dialog opens on start.
        Assert.Equal(new[] { "Activate AAF Handoff" }, dialogs);
        Assert.Equal("Activation required.", Status);
        Assert.False(Convert.Enabled);
    }

    [Fact]
    public void ActivationRefusesCodesAndCancelChangesNothing() {
        // An empty code is refused before any check and leaves its message in the status line.
        Start(Type(""));
        Assert.Equal("Enter an activation code.", Status);
        Click(Activate, Cancel);
        Assert.Equal("Enter an activation code.", Status);
        Click(Activate, Type("ABCD-1234"));
        Assert.Equal("This activation code was refused.", Status);
        Assert.False(Get<bool>("activated"));
        Assert.False(Convert.Enabled);
        // Three dialogs in all: one at start, one cancelled, and one with the refused code.
        Assert.Equal(3, dialogs.Count);
    }

    [Fact]
    public void DroppingOneDrtSuggestsTheAafBesideItAndIgnoresOtherDrops() {
        Start(Cancel);
        string timeline = Timeline("Reel 1.drt");
        Get<TextBox>("destination").Text = "/elsewhere/typed.aaf";
        // The drop replaces the typed destination with the .aaf beside the timeline.
        Drop(timeline);
        Assert.Equal(timeline, Get<TextBox>("drt").Text);
        Assert.Equal(Path.Combine(folder, "Reel 1.aaf"), Get<TextBox>("destination").Text);
        Drop(Timeline("notes.txt"));
        // A non-.drt file and a drop of two files both leave the source and the destination as
        // they were.
        Drop(Timeline("a.drt"), Timeline("b.drt"));
        Assert.Equal(timeline, Get<TextBox>("drt").Text);
        Assert.Equal(Path.Combine(folder, "Reel 1.aaf"), Get<TextBox>("destination").Text);
    }

    [Fact]
    public void BrowsingForTheOutputPicksAnAafPath() {
        Start(Cancel);
        string output = Path.Combine(folder, "Mix.aaf");
        // The control in column 2, row 3 is the output browse button; Type enters the path in the
        // save dialog.
        Click(Get<TableLayoutPanel>("content").GetControlFromPosition(2, 3), Type(output));
        Assert.Equal(output, Get<TextBox>("destination").Text);
    }

    [Fact]
    public void LithuanianRelabelsTextsAndKeepsTheAudioMediaChoice() {
        Start(Cancel);
        // Mode 3 is chosen before the language changes, to show that the items are relabelled
        // without losing the selection.
        Get<ComboBox>("exportMode").SelectedIndex = 3;
        Get<ComboBox>("language").SelectedIndex = 1;
        Assert.Equal("Konvertuoti AAF", Convert.Text);
        Assert.Equal("Aktyvuoti…", Activate.Text);
        Assert.Equal("Pasirinkite arba įtempkite DRT failą.", Status);
        Assert.Equal(3, Get<ComboBox>("exportMode").SelectedIndex);
        Assert.Equal("Įterptas · Pro · DRT išdėstymas · Apkarpytas garsas", Get<ComboBox>("exportMode").Text);
        Assert.Equal("sekundės kiekvienoje pusėje", Units.Text);
    }

    [Fact]
    public void EachAudioModeSetsHandlesAndHandsItsFlagsToTheConverter() {
        StartActivated();
        Drop(Timeline("Reel 1.drt"));
        Get<NumericUpDown>("handles").Value = 2.5M;
        // Rows follow the mode indexes. Only mode 4, the linked mode, disables handles, while the
        // handles value of 2.5 reaches every record.
        var expected = new[] {
            new { Handles = true, Units = "seconds per side when trimmed", Record = "mode: embedded-bwf\nfull source: yes\nmono layout: yes\n" },
            new { Handles = true, Units = "seconds per side", Record = "mode: embedded-bwf\nfull source: no\nmono layout: yes\n" },
            new { Handles = true, Units = "seconds per side when trimmed", Record = "mode: embedded-bwf\nfull source: yes\nmono layout: no\n" },
            new { Handles = true, Units = "seconds per side", Record = "mode: embedded-bwf\nfull source: no\nmono layout: no\n" },
            new { Handles = false, Units = "Full source audio", Record = "mode: linked-bwf\nfull source: no\nmono layout: no\n" },
            new { Handles = true, Units = "seconds per side", Record = "mode: embedded-pcm\nfull source: no\nmono layout: no\n" } };
        for (int mode = 0; mode < expected.Length; mode++) {
            Get<ComboBox>("exportMode").SelectedIndex = mode;
            Assert.Equal(expected[mode].Handles, Get<NumericUpDown>("handles").Enabled);
            Assert.Equal(expected[mode].Units, Units.Text);
            // The same output file is overwritten on each pass, so each assert checks only the
            // latest record.
            Click(Convert);
            Assert.Equal("AAF saved.", Status);
            Assert.Equal(expected[mode].Handles, Get<NumericUpDown>("handles").Enabled);
            Assert.Contains(expected[mode].Record + "handles: 2.5\n", File.ReadAllText(Path.Combine(folder, "Reel 1.aaf")));
        }
    }

    [Fact]
    public void ConvertLocksTheFormSavesTheAafAndReportsFailures() {
        StartActivated();
        string timeline = Timeline("Reel 1.drt");
        Drop(timeline);
        // PerformClick is called directly instead of through Click, so the locked state can be
        // observed while the task is still running.
        Convert.PerformClick();
        Assert.True(Running);
        // Only the log, the status label and the progress row stay enabled while the task runs.
        Assert.All(Get<TableLayoutPanel>("content").Controls.Cast<Control>(), control => Assert.Equal(control == Get<TextBox>("log") || control == Get<Label>("status") || control == Get<Panel>("progressRow"), control.Enabled));
        Pump(() => !Running);
        Assert.Equal("AAF saved.", Status);
        Assert.Equal("100%", Get<Label>("percent").Text);
        Assert.True(Get<TextBox>("drt").Enabled);
        // Lowercase hex without dashes, matching the hash line that the converter writes into the
        // record.
        string sha256 = BitConverter.ToString(SHA256.Create().ComputeHash(File.ReadAllBytes(timeline))).Replace("-", "").ToLowerInvariant();
        Assert.Contains("sha256: " + sha256 + "\n", File.ReadAllText(Path.Combine(folder, "Reel 1.aaf")));

        // A missing folder makes the converter itself fail, and its error reaches the log.
        Get<TextBox>("destination").Text = Path.Combine(folder, "missing", "Reel 1.aaf");
        Click(Convert);
        Assert.Equal("The task failed. See the log.", Status);
        Assert.Contains("Cannot write the output", Get<TextBox>("log").Text);

        // With the log cleared, the empty log at the end shows that neither failed check started
        // the converter.
        Get<TextBox>("log").Clear();
        Get<TextBox>("drt").Text = Path.Combine(folder, "absent.drt");
        Click(Convert);
        Assert.Equal("Choose an existing .drt file.", Status);
        Get<TextBox>("drt").Text = timeline;
        Get<TextBox>("destination").Text = Path.Combine(folder, "Reel 1.wav");
        Click(Convert);
        Assert.Equal("Choose an output .aaf file.", Status);
        Assert.Equal("", Get<TextBox>("log").Text);
    }

    [Fact]
    public void ClosingIsRefusedWhileATaskRuns() {
        StartActivated();
        Drop(Timeline("Reel 1.drt"));
        Convert.PerformClick();
        // The close is cancelled while the task runs, and the window stays open and visible.
        window.Close();
        Assert.Equal("Wait for the current task to finish.", Status);
        Assert.False(window.IsDisposed);
        Assert.True(window.Visible);
        // Waits for the task to end, so Dispose never runs under a live conversion.
        Pump(() => !Running);
    }

    [Fact]
    public void ProgressNeverMovesBackAndMarkersStayOutOfTheLog() {
        Start(Cancel);
        // Traced: 40 is taken, 30 would move back, and +50 and 101 are rejected, so the value
        // stays at 40. The encoding stage sets the status.
        foreach (string line in new[] { "[progress:40]", "[progress:30]", "[progress:+50]", "[progress:101]", "[stage:encoding]", "done" }) Call("AppendLine", line);
        // Lines may reach the log only once messages are pumped, so the test waits for the last
        // one.
        Pump(() => Get<TextBox>("log").Text.Contains("done"));
        Assert.Equal(40, Get<int>("progressValue"));
        Assert.Equal("Writing AAF…", Status);
        Assert.DoesNotContain("[stage:", Get<TextBox>("log").Text);
        Call("AppendLine", "[stage:verify]");
        Pump(() => Status == "Verifying AAF…");
    }

    [Fact]
    public void QuoteKeepsBackslashesAndEscapesQuotes() {
        // Backslashes stay single unless they come before a quote. The trailing backslash is
        // doubled before the closing quote, and a\"b becomes a\\\"b.
        Assert.Equal("\"C:\\out\\\\\"", Call("Quote", @"C:\out\"));
        Assert.Equal("\"a\\\\\\\"b\"", Call("Quote", "a\\\"b"));
    }
}

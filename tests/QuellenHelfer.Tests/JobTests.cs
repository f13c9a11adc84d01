/*
 * Drives MainForm end to end on the test thread: each test starts with no settings file and a
 * Windows Forms synchronization context, shows the form, posts WM_HOTKEY messages to its handle
 * and pumps the message loop until a status text or private field reaches the expected value.
 * Private fields are read by reflection, so renaming a MainForm field breaks these tests only at
 * run time. Target windows are xev processes whose printed key events are collected in
 * _targetOutput and counted to prove pastes. Everything added to _cleanup is disposed in reverse
 * order, and the previous synchronization context is then restored.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text;
using QuellenHelfer;
using Xunit;

namespace QuellenHelfer.Tests;

/// <summary>
/// One test for each job, through MainForm as the program runs it: hotkeys are posted to the
/// form's handle through the stand-in in stubs/, and a real X program (xev) is the target window.
/// </summary>
public sealed class JobTests : IDisposable
{
    /// <summary>
    /// These are sent as the WM_HOTKEY wParam, and the waits in Hotkey depend on the capture or
    /// paste reaction, so they must equal the ids MainForm handles for capture and paste.
    /// </summary>
    private const int CaptureHotkeyId = 1001;
    private const int PasteHotkeyId = 1002;
    private const string CopiedText = "Zitat über Quellen";
    private const string SourceUrl = "https://example.org/artikel";
    /// <summary>
    /// The expected clipboard texts are built with the platform's line break, so the assertions
    /// hold wherever the tests run.
    /// </summary>
    private static readonly string NewLine = Environment.NewLine;
    /// <summary>
    /// Deleted before and after every test, so each test starts from defaults and a setting saved
    /// in one test cannot leak into the next.
    /// </summary>
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuellenHelfer", "settings.json");

    private readonly SynchronizationContext? _previousContext = SynchronizationContext.Current;
    private readonly List<IDisposable> _cleanup = [];
    /// <summary>
    /// xev's output arrives on a thread-pool thread while the test thread reads it, so every access
    /// locks this builder.
    /// </summary>
    private readonly StringBuilder _targetOutput = new();

    public JobTests()
    {
        DeleteSettings();
        // Forms timers and posted continuations need this context on the test thread; Pump's
        // DoEvents then runs them.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
    }

    public void Dispose()
    {
        // Reverse order matters: in the Alt test the Alt release, added last, runs first, then the
        // form is disposed, then xev is killed.
        for (int index = _cleanup.Count - 1; index >= 0; index--) _cleanup[index].Dispose();
        DeleteSettings();
        SynchronizationContext.SetSynchronizationContext(_previousContext);
    }

    [Fact]
    public void Start_RestoresSavedDisplayModeOrderAndOpenTarget()
    {
        // The window must be running before the settings are saved, because the saved identity has
        // to match an open window for the form to restore it.
        WindowCandidate target = StartTargetWindow();
        new AppSettings { SourceDisplayMode = SourceDisplayMode.OpenButton, InsertionOrder = InsertionOrder.SourcesCollectedAtEnd, TargetWindow = target.Identity }.Save();

        MainForm form = ShowMainForm();

        // Index 2 is OpenButton and index 1 is SourcesCollectedAtEnd, following the
        // UiSelectionLogic index mapping.
        Assert.Equal(2, Field<RadioOptionGroup>(form, "_displayModeOptions").SelectedIndex);
        Assert.Equal(1, Field<RadioOptionGroup>(form, "_insertionOrderOptions").SelectedIndex);
        Assert.Equal(target.DisplayName, Field<WrappingLabel>(form, "_targetWindowDisplay").Text);
    }

    [Fact]
    public void Capture_RecordsTextAndTheWebAddressFromTheClipboardHtml()
    {
        MainForm form = ShowMainForm();

        Capture(form);

        CapturedContent captured = Field<CapturedContent>(form, "_captured");
        // One tuple compares all three values; LocalFilePath stays null because the source is a
        // web address.
        Assert.Equal((CopiedText, SourceUrl, (string?)null), (captured.Text, captured.SourceUrl, captured.LocalFilePath));
        Assert.Equal("Text und Quelle erfasst. Im Ziel Strg+Alt+V drücken.", StatusText(form));
    }

    [Fact]
    public void ManualPaste_PutsTextAndSourceNoteOnTheClipboardAsPlainTextHtmlAndRtf()
    {
        MainForm form = ShowMainForm();
        Capture(form);

        Hotkey(form, PasteHotkeyId, () => StatusText(form) == "Text und Quellenbox wurden eingefügt.");

        IDataObject data = Clipboard.GetDataObject()!;
        // With no saved settings the full address is shown, so the note is text, blank line, then
        // "Quelle: " with the URL.
        Assert.Equal(CopiedText + NewLine + NewLine + "Quelle: " + SourceUrl, data.GetData(DataFormats.UnicodeText));
        Assert.Contains($"<a href=\"{SourceUrl}\">{SourceUrl}</a>", (string)data.GetData(DataFormats.Html)!);
        Assert.Contains($"HYPERLINK \"{SourceUrl}\"", (string)data.GetData(DataFormats.Rtf)!);
    }

    [Fact]
    public void TargetWindow_ChosenInTheDialogIsSavedActivatedAndReceivesThePasteAfterCapture()
    {
        WindowCandidate target = StartTargetWindow();
        MainForm form = ShowMainForm();

        // The handler must be armed before the click, because the dialog is handled from inside
        // its own message loop via a timer.
        WhenDialogOpens<TargetWindowDialog>(dialog =>
        {
            ListBox windows = dialog.Controls.Find<ListBox>().Single();
            // LoadWindows always adds the manual entry first, before any window.
            Assert.Equal("Nur erfassen – manuell einfügen", windows.Items[0]);
            // Selected by handle, since two windows can share a display name.
            windows.SelectedItem = windows.Items.OfType<WindowCandidate>().Single(window => window.Handle == target.Handle);
            ((Button)dialog.AcceptButton!).PerformClick();
        });
        Field<RoundedButton>(form, "_chooseTargetButton").PerformClick();
        Assert.Equal(target.DisplayName, Field<WrappingLabel>(form, "_targetWindowDisplay").Text);
        Assert.Equal(target.Identity, AppSettings.Load().TargetWindow);

        Capture(form, "Text und Quelle direkt eingefügt in: " + target.DisplayName);
        WaitForPastesInTarget(1);
        // After the direct paste the note is still on the clipboard.
        Assert.Equal(CopiedText + NewLine + NewLine + "Quelle: " + SourceUrl, Clipboard.GetText());
    }

    /// <summary>
    /// The hotkey arrives while the user still holds Alt: the copy and paste keys go out without it.
    /// </summary>
    [Fact]
    public void TargetWindow_ReceivesCtrlVWithoutTheAltStillHeldFromTheHotkey()
    {
        WindowCandidate target = StartTargetWindow();
        new AppSettings { TargetWindow = target.Identity }.Save();
        MainForm form = ShowMainForm();
        Xdotool("keydown alt");
        // Registered for cleanup right away, so Alt is released even when an assertion fails.
        _cleanup.Add(new Disposer(() => Xdotool("keyup alt")));

        Capture(form, "Text und Quelle direkt eingefügt in: " + target.DisplayName);

        WaitForPastesInTarget(1);
        // In X11 state 0x4 is the Control mask alone; with Alt still held it would also carry 0x8.
        lock (_targetOutput) Assert.Matches(@"state 0x4, keycode \d+ \(keysym 0x76, v\)", _targetOutput.ToString());
    }

    [Fact]
    public void DisplayMode_ChangeIsSavedAndUsedInTheNote()
    {
        MainForm form = ShowMainForm();
        // Changing the selection saves at once, as the next line checks.
        Field<RadioOptionGroup>(form, "_displayModeOptions").SelectedIndex = 1;
        Assert.Equal(SourceDisplayMode.HostOnly, AppSettings.Load().SourceDisplayMode);

        Capture(form);
        Hotkey(form, PasteHotkeyId, () => StatusText(form) == "Text und Quellenbox wurden eingefügt.");

        // HostOnly mode shows only the URI host of the source.
        Assert.EndsWith("Quelle: example.org", Clipboard.GetText());
    }

    [Fact]
    public void Collection_PastesTextAloneCollectsTheSourceAndFinishesWithTheNumberedBlock()
    {
        WindowCandidate target = StartTargetWindow();
        new AppSettings { InsertionOrder = InsertionOrder.SourcesCollectedAtEnd, TargetWindow = target.Identity }.Save();
        MainForm form = ShowMainForm();
        var collection = Field<CollectedSourceSession>(form, "_collection");

        Capture(form, $"Text direkt eingefügt; Quelle 1 gesammelt für: {target.DisplayName}");
        // In collecting mode only the text and two line breaks are pasted; the source is kept as
        // number 1.
        Assert.Equal(CopiedText + NewLine + NewLine, Clipboard.GetText());
        Assert.Equal(target.Handle, collection.BoundTarget!.Handle);

        // While sources are collected the insertion order cannot be switched.
        var order = Field<RadioOptionGroup>(form, "_insertionOrderOptions");
        order.SelectedIndex = 0;
        // The switch back to index 0 is refused: both the shown selection and the saved order stay
        // at the collecting mode.
        Assert.Equal((1, InsertionOrder.SourcesCollectedAtEnd), (order.SelectedIndex, AppSettings.Load().InsertionOrder));

        Field<RoundedButton>(form, "_finishCollectionButton").PerformClick();
        // Finishing empties the collection and pastes the numbered block, so the target then has
        // two pastes in all.
        Pump(() => collection.Count == 0);
        Assert.Equal("Quellen" + NewLine + "Quelle 1: " + SourceUrl, Clipboard.GetText());
        WaitForPastesInTarget(2);
    }

    [Fact]
    public void About_OpensFromTheInfoButtonAndFitsAtNormalAndHighDpi()
    {
        MainForm form = ShowMainForm();
        bool opened = false;
        WhenDialogOpens<AboutDialog>(dialog =>
        {
            opened = true;
            dialog.Close();
        });
        // Find searches nested controls too, so the button is found inside the header's layout
        // panel.
        Field<MainHeaderCard>(form, "_header").Controls.Find<InfoGlyphButton>().Single().PerformClick();
        Assert.True(opened);

        foreach (int dpi in new[] { 96, 144 })
        {
            AboutLayoutProbe probe = AboutDialog.ProbeLayoutAtDpi(dpi);
            Assert.True(probe.ButtonContract && probe.Visible && probe.HasPaintableSize && probe.InsideActionHost && probe.InsideBody
                && probe.ContentInsideCard && probe.ExactContentFits && probe.ResponsibilityFits);
            // 4.5:1 is the WCAG AA contrast minimum for normal text.
            Assert.True(probe.Contrast >= 4.5);
        }

        ProcessStartInfo homepage = AboutDialogContent.CreateHomepageStartInfo();
        Assert.Equal(("https://fenterex-software.example/", true), (homepage.FileName, homepage.UseShellExecute));
    }

    [Fact]
    public void DogEasterEgg_TimelineRunsInLooksAndRunsOutOrOnlyLooksWithReducedMotion()
    {
        var timeline = new DogAnimationTimeline(800, 100, 120, reducedMotion: false);
        TimeSpan lookStart = timeline.RunInDuration;
        // Halfway through the run-out: run-in plus look time plus half of the run-out ticks.
        TimeSpan runOutHalf = lookStart + DogAnimationTimeline.LookDuration + TimeSpan.FromTicks(timeline.RunOutDuration.Ticks / 2);

        Assert.Equal((DogAnimationPhase.RunningIn, -100d, false), Summary(timeline.Evaluate(TimeSpan.Zero)));
        Assert.Equal((DogAnimationPhase.Looking, 340d, true), Summary(timeline.Evaluate(lookStart)));
        Assert.Equal((DogAnimationPhase.RunningOut, 575d, false), Summary(timeline.Evaluate(runOutHalf)));
        Assert.True(timeline.Evaluate(timeline.TotalDuration).IsCompleted);
        Assert.Equal(2, DogAnimationTimeline.CalculateWalkFrameIndex(100, 100));

        var reduced = new DogAnimationTimeline(800, 100, 120, reducedMotion: true);
        Assert.Equal((DogAnimationPhase.Looking, 340d, true), Summary(reduced.Evaluate(TimeSpan.FromMilliseconds(1300))));
        Assert.True(reduced.Evaluate(DogAnimationTimeline.ReducedMotionDuration).IsCompleted);

        // Left is rounded to six decimals so floating-point error does not break exact equality.
        static (DogAnimationPhase, double, bool) Summary(DogAnimationFrame frame) =>
            (frame.Phase, Math.Round(frame.Left, 6), frame.UsesLookPose);
    }

    [Fact]
    public void Tray_UserCloseHidesTheWindowInsteadOfEndingIt()
    {
        MainForm form = ShowMainForm();

        form.Close();
        Pump(() => !form.Visible);

        // Closing by the user only hides the form; it stays alive.
        Assert.False(form.IsDisposed);
    }

    [Fact]
    public void SecondStart_ActivationMessageBringsTheHiddenWindowBack()
    {
        MainForm form = ShowMainForm();
        form.Hide();
        // AcquireRole keeps the primary's handle in a static field, so any later call in this
        // process sees ERROR_ALREADY_EXISTS and gets Secondary.
        Assert.Equal(SingleInstanceRole.Primary, SingleInstanceActivation.AcquireRole());
        Assert.Equal(SingleInstanceRole.Secondary, SingleInstanceActivation.AcquireRole());

        // The broadcast reaches the hidden form because its handle still exists.
        SingleInstanceActivation.ActivatePrimary();

        Pump(() => form.Visible);
        // A hotkey message must never be taken for an activation request.
        Assert.False(SingleInstanceActivation.IsActivationMessage(NativeMethods.WmHotkey));
    }

    [Theory]
    [InlineData(96)]
    [InlineData(144)]
    public void LayoutProbes_EverythingFitsWithoutScrolling(int dpi)
    {
        MainFormLayoutProbe main = MainForm.ProbeLayoutAtDpi(dpi);
        Assert.Equal((3, 2, true, true, true), (main.SourceOptionCount, main.InsertionOptionCount, main.AllRadioButtonsInsideCards, main.StatusInsideClient, main.NoMainScroll));

        RadioGroupLayoutProbe radio = RadioOptionGroup.ProbeAtDpi(320, dpi, "Quelle direkt unter jedem Text", "Quellen am Ende sammeln");
        Assert.True(radio.AllVisibleAndContained && radio.AllTextsFullyVisible && radio.VerticallyOrdered && radio.MouseWheelSuppressed);

        HeaderLayoutProbe header = MainHeaderCard.ProbeLayoutAtDpi(dpi);
        Assert.Equal((2, true, true, true, true, true, true), (header.ActionCount, header.AllVisibleAndContained, header.InfoIsIconOnly,
            header.InfoRestIsQuiet, header.InfoIsTopRight, header.InfoDoesNotOverlapHotkeys, header.InfoAccessibilityConfigured));
    }

    private MainForm ShowMainForm()
    {
        var form = new MainForm(SystemIcons.Application);
        _cleanup.Add(form);
        // Hotkeys are posted to form.Handle, so the wait includes handle creation.
        form.Show();
        Pump(() => form.Visible && form.IsHandleCreated);
        return form;
    }

    /// <summary>
    /// Puts the copied text with its CF_HTML (SourceURL header) on the clipboard and presses
    /// Ctrl+Alt+C; waits for the given status or, without one, for the recorded capture.
    /// </summary>
    private void Capture(MainForm form, string? expectedStatus = null)
    {
        var data = new DataObject();
        data.SetData(DataFormats.UnicodeText, true, CopiedText);
        // The CF_HTML data carries the SourceURL header, which is where the expected source
        // address comes from.
        data.SetData(DataFormats.Html, true, ClipboardFormats.CreateTextOnlyHtmlClipboard(new CapturedContent(CopiedText, SourceUrl, DateTimeOffset.Now)));
        Clipboard.SetDataObject(data, true);
        Hotkey(form, CaptureHotkeyId, () => expectedStatus is null ? Field<CapturedContent?>(form, "_captured") is not null : StatusText(form) == expectedStatus);
    }

    private static void Hotkey(MainForm form, int id, Func<bool> done)
    {
        // PostMessage only queues the message; the form handles it during Pump's DoEvents.
        Assert.True(NativeMethods.PostMessage(form.Handle, (uint)NativeMethods.WmHotkey, new IntPtr(id), IntPtr.Zero));
        // Waiting for _hotkeyBusy to clear makes the next step start after the handler has
        // finished.
        Pump(() => done() && !Field<bool>(form, "_hotkeyBusy"));
    }

    /// <summary>
    /// Starts xev, an X program of another process that prints the keys it receives, and waits
    /// until the window service lists its window.
    /// </summary>
    private WindowCandidate StartTargetWindow()
    {
        // Placed at 1300,800 with a size of 200x150; its standard output is redirected so key
        // events can be read.
        var process = Process.Start(new ProcessStartInfo("xev", "-geometry 200x150+1300+800") { UseShellExecute = false, RedirectStandardOutput = true })!;
        process.OutputDataReceived += (_, line) => { lock (_targetOutput) _targetOutput.AppendLine(line.Data); };
        process.BeginOutputReadLine();
        _cleanup.Add(new Disposer(() => { process.Kill(); process.Dispose(); }));
        WindowCandidate? window = null;
        // The assignment inside the condition keeps the found window; polling repeats until the
        // window service lists xev.
        Pump(() => (window = new NativeWindowService().GetTargetWindows().FirstOrDefault(candidate => candidate.ProcessName == "xev")) is not null);
        return window!;
    }

    /// <summary>
    /// Waits for xdotool to exit so the key state is set before the test goes on.
    /// </summary>
    private static void Xdotool(string arguments) => Process.Start("xdotool", arguments)!.WaitForExit();

    /// <summary>
    /// xev prints the V key once for its press and once for its release.
    /// </summary>
    private void WaitForPastesInTarget(int count)
    {
        // The number of pieces minus one is the number of matches: two matches split the text into
        // three pieces.
        static int Occurrences(string text) => text.Split(["(keysym 0x76, v)"], StringSplitOptions.None).Length - 1;
        Pump(() => { lock (_targetOutput) return Occurrences(_targetOutput.ToString()) >= 2 * count; });
        // After the wait, an exact count makes a surplus paste that has already arrived fail the
        // test.
        lock (_targetOutput) Assert.Equal(2 * count, Occurrences(_targetOutput.ToString()));
    }

    /// <summary>
    /// Handles the next modal dialog of that type from inside its own message loop.
    /// </summary>
    private static void WhenDialogOpens<T>(Action<T> handle) where T : Form
    {
        // A Forms timer ticks on the UI thread, also inside a modal dialog's message loop.
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            T? dialog = Application.OpenForms.OfType<T>().FirstOrDefault(form => form.Visible);
            if (dialog is null) return;
            // Disposed before the handler runs, so each dialog is handled once.
            timer.Dispose();
            handle(dialog);
        };
        timer.Start();
    }

    private static string StatusText(MainForm form) => Field<WrappingLabel>(form, "_statusLabel").Text;

    private static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner)!;

    private static void Pump(Func<bool> done)
    {
        var watch = Stopwatch.StartNew();
        while (!done())
        {
            // Ten seconds is the limit for any awaited condition; the 10 ms sleep keeps the loop
            // from spinning.
            Assert.True(watch.ElapsedMilliseconds < 10000, "Zeitüberschreitung");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    private static void DeleteSettings()
    {
        if (File.Exists(SettingsPath)) File.Delete(SettingsPath);
    }

    /// <summary>
    /// Wraps a cleanup action so it can sit in _cleanup next to forms.
    /// </summary>
    private sealed class Disposer(Action dispose) : IDisposable
    {
        public void Dispose() => dispose();
    }
}

internal static class ControlSearch
{
    /// <summary>
    /// Depth first: a control is yielded before the matches among its own children.
    /// </summary>
    public static IEnumerable<T> Find<T>(this Control.ControlCollection controls) where T : Control =>
        controls.Cast<Control>().SelectMany(control => (control is T match ? [match] : Enumerable.Empty<T>()).Concat(control.Controls.Find<T>()));
}

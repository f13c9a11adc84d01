/*
 * Builds and runs the About window: a themed card with the product name and assembly version,
 * developer text, a homepage link, a close button pinned to the bottom and a dedication line whose
 * name part starts an animated overlay. The layout is built once in the constructor. OnLoad,
 * OnLocationChanged and OnDpiChanged then keep the window's size limits and the close-button row
 * matched to the current screen working area and DPI, and a re-entry flag stops the limit changes
 * from feeding back through OnLocationChanged. At most one overlay runs at a time, and Escape or
 * closing the dialog cancels it. ProbeLayoutAtDpi rebuilds the same control tree off screen at a
 * given DPI and reports whether the button, text and panels fit and how strongly the button text
 * contrasts.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace QuellenHelfer;

internal sealed class AboutDialog : Form
{
    /// <summary>
    /// Outer panel with one full-size cell; its 16 px padding shows the canvas colour around the
    /// card.
    /// </summary>
    private readonly TableLayoutPanel _root = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 1, Padding = new Padding(16), BackColor = AppTheme.Canvas };
    private readonly CardPanel _card = new();
    /// <summary>
    /// Five rows, configured in BuildInterface: identity, developer, a stretching spacer, the
    /// action row and the dedication.
    /// </summary>
    private readonly TableLayoutPanel _body = new() { Dock = DockStyle.Fill, AutoSize = false, ColumnCount = 1, RowCount = 5, BackColor = Color.Transparent };
    /// <summary>
    /// Action row: a stretching first column pushes the close button in the second column to the
    /// right edge.
    /// </summary>
    private readonly TableLayoutPanel _actions = new() { Dock = DockStyle.Fill, AutoSize = false, ColumnCount = 2, RowCount = 1, BackColor = Color.Transparent, Margin = Padding.Empty };
    private readonly TableLayoutPanel _developer = new() { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, BackColor = Color.Transparent };
    /// <summary>
    /// Kept as a field so ProbeLayoutAtDpi can check that its wrapped text fits vertically inside
    /// the developer panel.
    /// </summary>
    private readonly WrappingLabel _responsibilityLabel = new() { Text = "entwickelt moderne, praxisnahe Anwendungen, die Arbeitsabläufe vereinfachen, Daten strukturiert erfassen und digitale Prozesse verständlicher machen.", Dock = DockStyle.Top, AutoSize = true, AutoEllipsis = false, UseMnemonic = false, ForeColor = AppTheme.Text, Margin = new Padding(0, 0, 0, 10) };
    /// <summary>
    /// Shared with _body's fourth row so ApplyActionMetrics can change that row's height after the
    /// layout is built; 52 is the height in logical pixels.
    /// </summary>
    private readonly RowStyle _actionRowStyle = new(SizeType.Absolute, 52F);
    private readonly Button _closeButton = new() { Text = "Schließen", DialogResult = DialogResult.Cancel, AutoSize = false, Anchor = AnchorStyles.Right, FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false, BackColor = AppTheme.SurfaceSoft, ForeColor = AppTheme.Text, FlatAppearance = { BorderColor = AppTheme.Border, BorderSize = 1 }, TextAlign = ContentAlignment.MiddleCenter, Visible = true, Enabled = true };
    /// <summary>
    /// Set while ApplyWindowConstraints changes the size limits, so any move or resize those
    /// changes cause is not handled again.
    /// </summary>
    private bool _updatingWindowConstraints;
    /// <summary>
    /// Working area and DPI the current limits were calculated for; OnLocationChanged compares
    /// against them and recalculates only after a move to another working area or DPI.
    /// </summary>
    private Rectangle _constraintWorkingArea;
    private int _constraintDpi;
#if !MONO
    /// <summary>
    /// Overlay that is currently running, or null; StartDogEasterEgg refuses to start another while
    /// it is set.
    /// </summary>
    private DogEasterEggOverlay? _easterEgg;
#endif

    public AboutDialog(Icon appIcon)
    {
        Text = "Info zu QuellenHelfer";
        Icon = appIcon;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false; MaximizeBox = false;
        // Initial size in logical pixels; OnLoad replaces it with bounds calculated for the actual
        // screen.
        Width = 620; Height = 440;
        MinimumSize = new Size(520, 360);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = AppTheme.CreateUiFont();
        BackColor = AppTheme.Canvas;
        // Font is assigned before BuildInterface so that controls created there without their own
        // font inherit it.
        BuildInterface();
    }

#if MONO
    // Mono's WinForms has no Control.DeviceDpi; its forms are laid out at 96 dpi.
    private new int DeviceDpi => 96;
#endif

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        Rectangle workingArea = Screen.FromHandle(Handle).WorkingArea;
        int dpi = DeviceDpi;
        Rectangle bounds = UiSelectionLogic.CalculateAboutBounds(workingArea, dpi);
        // The limits are applied before Bounds is set, so the final size is clamped against the
        // limits for this screen and DPI rather than against the constructor's fixed minimum.
        ApplyWindowConstraints(workingArea, dpi);
        ApplyActionMetrics(dpi);
        Bounds = bounds;
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Runs again whenever the handle is recreated, so each new handle gets the window chrome.
        WindowAppearance.TryApplyFluentChrome(Handle);
    }

    protected override void OnLocationChanged(EventArgs e)
    {
        base.OnLocationChanged(e);
        // Skipped before the handle exists and while ApplyWindowConstraints itself is resizing the
        // window.
        if (!IsHandleCreated || _updatingWindowConstraints) return;

        // Screen.FromRectangle picks the screen holding most of the window; the limits change only
        // when that working area or the DPI differs from the ones last applied.
        Rectangle workingArea = Screen.FromRectangle(Bounds).WorkingArea;
        if (workingArea != _constraintWorkingArea || DeviceDpi != _constraintDpi)
            ApplyWindowConstraints(workingArea, DeviceDpi);
    }

#if !MONO
    protected override void OnDpiChanged(DpiChangedEventArgs e)
    {
        base.OnDpiChanged(e);
        int dpi = e.DeviceDpiNew;
        // The action row is resized even before a handle exists; only the window limits and bounds
        // need a live handle.
        ApplyActionMetrics(dpi);
        if (!IsHandleCreated) return;

        // Uses the suggested rectangle because the window is moving to the screen that caused the
        // DPI change, so the limits and bounds must come from that screen.
        Rectangle workingArea = Screen.FromRectangle(e.SuggestedRectangle).WorkingArea;
        ApplyWindowConstraints(workingArea, dpi);
        Bounds = UiSelectionLogic.CalculateAboutBounds(workingArea, dpi);
    }
#endif

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // While an overlay is running, Escape only cancels it and returns true, so the key is
        // consumed and does not reach the close button registered as CancelButton; otherwise
        // Escape falls through and closes the dialog.
#if !MONO
        if (keyData == Keys.Escape && _easterEgg is not null)
        {
            _easterEgg.Cancel();
            return true;
        }
#endif

        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Cancels any running overlay so it does not keep playing after the dialog closes.
#if !MONO
        _easterEgg?.Cancel();
#endif
        base.OnFormClosing(e);
    }

    private void ApplyWindowConstraints(Rectangle workingArea, int dpi)
    {
        // Re-entry guard; the flag is cleared in finally, so an exception from the size
        // calculation cannot leave later calls blocked.
        if (_updatingWindowConstraints) return;
        _updatingWindowConstraints = true;
        try
        {
            _constraintWorkingArea = workingArea;
            _constraintDpi = dpi;
            MinimumSize = UiSelectionLogic.CalculateAboutMinimumSize(workingArea, dpi);
            // The maximum is the whole working area, so the user cannot resize the dialog beyond
            // the screen it sits on.
            MaximumSize = workingArea.Size;
        }
        finally { _updatingWindowConstraints = false; }
    }

    private void BuildInterface()
    {
        _root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        _root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

        _card.Dock = DockStyle.Fill; _card.AutoSize = false; _card.Padding = new Padding(24); _card.Margin = Padding.Empty;
        _body.Dock = DockStyle.Fill;
        _body.AutoSize = false;
        // Row order: rows 0 (identity) and 1 (developer) size to content, row 2 takes all
        // remaining height and so keeps the action row and dedication at the bottom, row 3 uses
        // the shared absolute style, and row 4 sizes to the dedication line.
        _body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _body.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        _body.RowStyles.Add(_actionRowStyle);
        _body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        TableLayoutPanel identity = CreateStack(); identity.Margin = new Padding(0, 0, 0, 18);
        identity.Controls.Add(new WrappingLabel { Text = "QuellenHelfer", Font = AppTheme.CreateUiFont(19F, FontStyle.Bold), ForeColor = AppTheme.Text, Margin = new Padding(0, 0, 0, 3) });
        var version = typeof(AboutDialog).Assembly.GetName().Version ?? new Version(1, 0, 0, 0);
        identity.Controls.Add(new WrappingLabel { Text = $"Version {version.Major}.{version.Minor}.{Math.Max(0, version.Build)}", ForeColor = AppTheme.MutedText });
        _body.Controls.Add(identity, 0, 0);

        _developer.Dock = DockStyle.Top;
        _developer.AutoSize = true;
        _developer.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _developer.ColumnCount = 1;
        _developer.BackColor = Color.Transparent;
        _developer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        _developer.Margin = new Padding(0, 0, 0, 8);
        _developer.Controls.Add(new WrappingLabel { Text = "Entwickelt von", ForeColor = AppTheme.MutedText, Margin = new Padding(0, 0, 0, 5) });
        _developer.Controls.Add(new WrappingLabel { Text = "Fenmetor Fenterex Softwarelösungen", Font = AppTheme.CreateUiFont(13F, FontStyle.Bold), ForeColor = AppTheme.Text, Margin = new Padding(0, 0, 0, 4) });
        _developer.Controls.Add(_responsibilityLabel);
        var link = new LinkLabel { AutoSize = true, Text = "fenterex-software.example", LinkColor = AppTheme.Primary, ActiveLinkColor = AppTheme.PrimaryHover, VisitedLinkColor = AppTheme.Primary, LinkBehavior = LinkBehavior.HoverUnderline, Font = AppTheme.CreateUiFont(9.5F), AccessibleName = "Homepage fenterex-software.example öffnen", AccessibleDescription = "Öffnet die Homepage im Standardbrowser", AccessibleRole = AccessibleRole.Link, TabStop = true, Margin = Padding.Empty };
        // One link spans the whole text; the click handler ignores the link data and calls
        // OpenHomepage.
        link.Links.Add(0, "fenterex-software.example".Length, "https://fenterex-software.example/");
        link.LinkClicked += (_, _) => OpenHomepage();
        _developer.Controls.Add(link); _body.Controls.Add(_developer, 0, 1);

        _actions.ColumnCount = 2;
        _actions.RowCount = 1;
        _actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        // The second column sizes to the close button and the first takes the rest, so the button
        // sits at the right edge.
        _actions.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _actions.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        _actions.BackColor = Color.Transparent;
        _actions.Margin = Padding.Empty;
        _actions.Controls.Add(_closeButton, 1, 0);
        // Uses the form's current DeviceDpi; OnLoad and OnDpiChanged apply the DPI of the actual
        // screen later.
        ApplyActionMetrics();
        _body.Controls.Add(_actions, 0, 3);

        var dedication = new LinkLabel
        {
            Text = "Für meine Tochter Frida",
            Font = AppTheme.CreateUiFont(8F),
            ForeColor = AppTheme.MutedText,
            LinkColor = AppTheme.MutedText,
            ActiveLinkColor = AppTheme.Primary,
            VisitedLinkColor = AppTheme.MutedText,
            LinkBehavior = LinkBehavior.HoverUnderline,
            AccessibleName = "Für meine Tochter Frida",
            AccessibleDescription = "Das Wort Frida startet eine kleine Hundeanimation.",
            AccessibleRole = AccessibleRole.Link,
            TabStop = true,
            AutoSize = true,
            Margin = Padding.Empty
        };
        // LinkLabel makes its whole text one link by default. Clearing that leaves only the name
        // clickable, starting at AboutDialogContent.DedicationLinkStart and running for the name's
        // length.
        dedication.Links.Clear();
        dedication.Links.Add(AboutDialogContent.DedicationLinkStart, "Frida".Length, "dog-easter-egg");
#if !MONO
        dedication.LinkClicked += (_, _) => StartDogEasterEgg();
#endif
        dedication.Margin = new Padding(0, 10, 0, 0);
        _body.Controls.Add(dedication, 0, 4);

        _card.Controls.Add(_body); _root.Controls.Add(_card, 0, 0);
        Controls.Add(_root);
        // Enter and Escape both trigger the close button, whose DialogResult.Cancel closes the
        // dialog.
        AcceptButton = CancelButton = _closeButton;
    }

    private void ApplyActionMetrics() => ApplyActionMetrics(DeviceDpi);

    private void ApplyActionMetrics(int dpi)
    {
        // Row style, panel minimum and panel height all get the same scaled height so the table
        // row and the action panel agree.
        int height = AboutDialogContent.ScaleLogical(52, dpi);
        Size size = AboutDialogContent.ScaleCloseButton(dpi);
        _actionRowStyle.SizeType = SizeType.Absolute;
        _actionRowStyle.Height = height;
        _actions.MinimumSize = new Size(0, height);
        _actions.Height = height;
        _closeButton.MinimumSize = size;
        _closeButton.Size = size;
        // Keeps the button at the top of the z-order inside _actions.
        _closeButton.BringToFront();
    }

    internal static AboutLayoutProbe ProbeLayoutAtDpi(int dpi)
    {
        // Creates a real dialog but detaches its control tree and lays it out inside a plain
        // panel, so no window is shown.
        using var dialog = new AboutDialog(SystemIcons.Application);
        dialog.Controls.Remove(dialog._root);
        using var host = new Panel
        {
            Size = new Size(
                AboutDialogContent.ScaleLogical(620, dpi),
                AboutDialogContent.ScaleLogical(440, dpi)),
            BackColor = AppTheme.Canvas
        };
        // DPI values below 96 are treated as 96. For example, 144 gives a factor of 1.5 and scales
        // the detached tree once, while 96 leaves it unscaled.
        float factor = Math.Max(96, dpi) / 96f;
        if (factor != 1f) dialog._root.Scale(new SizeF(factor, factor));
        // Called after scaling so that the action row and the button get the exact sizes for this
        // DPI instead of scaled ones.
        dialog.ApplyActionMetrics(dpi);
        dialog._root.Dock = DockStyle.Fill;
        host.Controls.Add(dialog._root);
        PerformLayoutTree(host);

        // Action panel bounds in the card's client coordinates, used by exactContentFits.
        Rectangle actionBounds = BoundsRelativeTo(dialog._actions, dialog._card);
        // Measures the wrapped text at the label's laid-out width, using at least 1 so that a
        // collapsed label still yields a height.
        Size responsibilityMeasurement = TextRenderer.MeasureText(
            dialog._responsibilityLabel.Text,
            dialog._responsibilityLabel.Font,
            new Size(Math.Max(1, dialog._responsibilityLabel.ClientSize.Width), int.MaxValue),
            TextFormatFlags.Top | TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl | TextFormatFlags.NoPadding);
        // Exact type check, so a subclass of Button would report false.
        bool buttonContract = dialog._closeButton.GetType() == typeof(Button);
        bool handleCreated = dialog._closeButton.IsHandleCreated;
        string text = dialog._closeButton.Text;
        bool visible = dialog._closeButton.Visible;
        bool hasPaintableSize = dialog._closeButton.Width > 0 && dialog._closeButton.Height > 0;
        bool insideActionHost = dialog._actions.ClientRectangle.Contains(dialog._closeButton.Bounds);
        bool insideBody = dialog._body.ClientRectangle.Contains(dialog._actions.Bounds);
        bool contentInsideCard = dialog._card.ClientRectangle.Contains(dialog._body.Bounds);
        bool exactContentFits = dialog._card.ClientRectangle.Contains(actionBounds)
            && host.ClientRectangle.Contains(dialog._root.Bounds)
            && dialog._root.ClientRectangle.Contains(dialog._card.Bounds);
        // The text fits when the label lies inside the developer panel, has a width and is at
        // least as tall as the measured wrapped text.
        bool responsibilityFits = dialog._developer.ClientRectangle.Contains(dialog._responsibilityLabel.Bounds)
            && dialog._responsibilityLabel.ClientSize.Width > 0
            && dialog._responsibilityLabel.ClientSize.Height
                >= responsibilityMeasurement.Height;
        // Contrast of the close button's text against its own background, from 1 to 21.
        double contrast = ThemeColorLogic.ContrastRatio(dialog._closeButton.ForeColor, dialog._closeButton.BackColor);
        return new(
            buttonContract,
            handleCreated,
            text,
            visible,
            hasPaintableSize,
            insideActionHost,
            insideBody,
            contentInsideCard,
            exactContentFits,
            responsibilityFits,
            contrast);
    }

    /// <summary>
    /// Adds each parent's Location up to but excluding ancestor, which gives the position in
    /// ancestor's client coordinates. For example, a control at (0, 300) inside a child at (24, 24)
    /// of the ancestor yields (24, 324). If ancestor is not in the chain, the sum runs up to the
    /// top-level control.
    /// </summary>
    private static Rectangle BoundsRelativeTo(Control control, Control ancestor)
    {
        Point location = control.Location;
        for (Control? parent = control.Parent; parent is not null && !ReferenceEquals(parent, ancestor); parent = parent.Parent)
            location.Offset(parent.Location);
        return new(location, control.Size);
    }

    /// <summary>
    /// Creates each control, lays it out, recurses into its children, then lays it out again so it
    /// sees the sizes its children took.
    /// </summary>
    private static void PerformLayoutTree(Control control)
    {
        control.CreateControl();
        control.PerformLayout();
        foreach (Control child in control.Controls) PerformLayoutTree(child);
        control.PerformLayout();
    }

    private void OpenHomepage()
    {
        // Only these three failure types show a warning; any other exception propagates to the
        // caller.
        try { Process.Start(AboutDialogContent.CreateHomepageStartInfo()); }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException)
        {
            MessageBox.Show(this, "Die Homepage konnte nicht im Standardbrowser geöffnet werden. Bitte versuchen Sie es erneut oder öffnen Sie https://fenterex-software.example/ manuell.", "Homepage konnte nicht geöffnet werden", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

#if !MONO
    private void StartDogEasterEgg()
    {
        // Only one overlay at a time, and none once the dialog has no handle or is being disposed.
        if (_easterEgg is not null || !IsHandleCreated || IsDisposed || Disposing) return;
        Rectangle workingArea = Screen.FromHandle(Handle).WorkingArea;
        // Reduced motion is requested when the system has client-area animations turned off.
        bool reduceMotion = !NativeMethods.AreClientAreaAnimationsEnabled();
        var overlay = new DogEasterEggOverlay(workingArea, reduceMotion);
        _easterEgg = overlay;
        overlay.AnimationClosed += (_, _) =>
        {
            // Clears the field only if it still points at this overlay, so a late event from an
            // old overlay cannot clear a newer one.
            if (ReferenceEquals(_easterEgg, overlay)) _easterEgg = null;
        };
        // If showing fails, the field is reset and the overlay cancelled before the exception is
        // rethrown, so a later click can start a fresh overlay.
        try { overlay.ShowWithoutTakingFocus(Handle); }
        catch
        {
            if (ReferenceEquals(_easterEgg, overlay)) _easterEgg = null;
            overlay.Cancel();
            throw;
        }
    }
#endif

    /// <summary>
    /// Top-docked single-column panel that grows and shrinks with its content.
    /// </summary>
    private static TableLayoutPanel CreateStack() => new() { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, BackColor = Color.Transparent, ColumnStyles = { new ColumnStyle(SizeType.Percent, 100F) } };
}

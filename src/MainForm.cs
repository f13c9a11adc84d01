/*
 * Runs the tool's main window and its whole capture-and-paste flow. Global hotkeys registered on
 * the window handle arrive in WndProc and start one async operation at a time, guarded by
 * _hotkeyBusy. Ctrl+Alt+C copies the selection, reads the clipboard and stores a CapturedContent
 * with its detected source. Ctrl+Alt+V, or a chosen target window, puts text and source note back
 * on the clipboard as plain text, HTML and RTF and then sends the paste. In collected mode only
 * the text is pasted and each source goes into _collection, bound to one target window, until the
 * finish button pastes all sources as one block; display mode, insertion order and target are
 * saved through AppSettings whenever they change.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace QuellenHelfer;

/// <summary>
/// Main window and hotkey host: it holds the current capture, the chosen target and the open source
/// collection, and every capture, paste and finish path reads and updates that shared state on the
/// UI thread.
/// </summary>
public sealed class MainForm : Form
{
    /// <summary>
    /// Ids passed to RegisterHotKey; WM_HOTKEY reports the same id in wParam, which is how WndProc
    /// tells capture from paste.
    /// </summary>
    private const int CaptureHotkeyId = 1001;
    private const int PasteHotkeyId = 1002;

    /// <summary>
    /// The four settings cards are built in BuildInterface and stay null until then;
    /// ApplyResponsiveLayout relies on _targetCard being null to detect that they do not exist yet.
    /// </summary>
    private CardPanel? _targetCard;
    private CardPanel? _sourceModeCard;
    private CardPanel? _insertionCard;
    private CardPanel? _collectionCard;
    private readonly Icon _appIcon;
    private readonly AppSettings _settings;
    private readonly WrappingLabel _statusLabel = new();
    private readonly RadioOptionGroup _displayModeOptions =
        new(new[] { "Volle URL", "Nur Hauptseite", "Quellen-Button" });
    private readonly RadioOptionGroup _insertionOrderOptions =
        new(new[] { "Quelle direkt unter jedem Text", "Quellen am Ende sammeln" });
    private readonly WrappingLabel _targetWindowDisplay = new();
    private readonly RoundedButton _chooseTargetButton =
        new(ButtonVariant.Secondary);
    private readonly WrappingLabel _collectionStatusLabel = new();
    private readonly RoundedButton _finishCollectionButton =
        new(ButtonVariant.Primary);
    private readonly CardPanel _statusCard = new();
    private readonly Panel _scrollHost = new();
    private readonly TableLayoutPanel _mainLayout = new();
    private readonly TableLayoutPanel _settingsGrid = new();
    private readonly MainHeaderCard _header = new();
    private readonly NotifyIcon _trayIcon = new();
    private readonly IWindowService _windowService = new NativeWindowService();
    private readonly CollectedSourceSession _collection = new();

    /// <summary>
    /// Last capture from Ctrl+Alt+C; null until the first capture and reset to null whenever the
    /// insertion order changes.
    /// </summary>
    private CapturedContent? _captured;
    /// <summary>
    /// Null means manual mode: capture only, then paste with Ctrl+Alt+V into whatever window is
    /// active.
    /// </summary>
    private WindowCandidate? _selectedTarget;
    private bool _exitRequested;
    /// <summary>
    /// True while a hotkey or finish operation runs; a second hotkey press or finish click arriving
    /// meanwhile is dropped, not queued.
    /// </summary>
    private bool _hotkeyBusy;
    /// <summary>
    /// Suppresses ChangeInsertionOrder while the radio selection is being reset in code, so the
    /// reset does not count as a user change.
    /// </summary>
    private bool _updatingInsertionOrder;
    /// <summary>
    /// Marks that the current capture has already been pasted into the collection, so the same text
    /// cannot be added twice in collected mode.
    /// </summary>
    private bool _capturedAddedToCollection;
    /// <summary>
    /// Re-entry guard: changing MinimumSize or MaximumSize can move the window and raise
    /// OnLocationChanged while the limits are still being applied.
    /// </summary>
    private bool _updatingWindowConstraints;
    /// <summary>
    /// Working area and DPI that the current size limits were computed for; OnLocationChanged
    /// recomputes only when one of them differs.
    /// </summary>
    private Rectangle _constraintWorkingArea;
    private int _constraintDpi;
    /// <summary>
    /// Set only by ProbeLayoutAtDpi; in this mode no tray icon, hotkeys or window chrome are set
    /// up, so a form built just for measuring has no side effects.
    /// </summary>
    private readonly bool _layoutProbeMode;
    internal const string ManualTargetText = "Nur erfassen – manuell einfügen";

    public MainForm(Icon? appIcon = null)
        : this(appIcon, layoutProbeMode: false)
    {
    }

    /// <summary>
    /// Loads the settings before building the interface, because the radio groups take their
    /// initial selection from them. The tray icon is left out in probe mode.
    /// </summary>
    internal MainForm(Icon? appIcon, bool layoutProbeMode)
    {
        _layoutProbeMode = layoutProbeMode;
        _settings = AppSettings.Load();
        _appIcon = appIcon ?? AppIcon.Current;
        Text = "QuellenHelfer";
        Width = 1240;
        Height = 700;
        MinimumSize = new Size(760, 540);
        StartPosition = FormStartPosition.CenterScreen;
        // Abstände und Schriften skalieren mit der Windows-Anzeigeskalierung.
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = AppTheme.CreateUiFont(10F, FontStyle.Regular);
        BackColor = AppTheme.Canvas;
        Icon = _appIcon;
        BuildInterface();
        if (!_layoutProbeMode)
        {
            BuildTrayIcon();
        }
        // Attached after BuildInterface, so no resize during construction runs the layout switch
        // before the cards exist.
        Resize += (_, _) => ApplyResponsiveLayout();
    }

#if MONO
    // Mono's WinForms has no Control.DeviceDpi; its forms are laid out at 96 dpi.
    private new int DeviceDpi => 96;
#endif

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Window size comes from the screen the handle is on and its DPI. The limits are set
        // before Bounds is assigned, so the new bounds are taken under this screen's limits.
        Rectangle workingArea = Screen.FromHandle(Handle).WorkingArea;
        int dpi = DeviceDpi;
        Rectangle bounds = UiSelectionLogic.CalculateResponsiveMainBounds(workingArea, dpi);
        ApplyWindowConstraints(workingArea, dpi);
        Bounds = bounds;
        ApplyResponsiveLayout();
        // Runs after the first layout, so a saved target found among the open windows appears in
        // the target card as soon as the window is shown.
        RestoreTargetOnStartup();
        ActiveControl = _chooseTargetButton;
    }

    protected override void OnLocationChanged(EventArgs e)
    {
        base.OnLocationChanged(e);
        if (!IsHandleCreated || _updatingWindowConstraints)
        {
            return;
        }

        // Moving the window onto another monitor changes the working area; only then are the size
        // limits recomputed, not on every move.
        Rectangle workingArea = Screen.FromRectangle(Bounds).WorkingArea;
        if (workingArea != _constraintWorkingArea || DeviceDpi != _constraintDpi)
        {
            ApplyWindowConstraints(workingArea, DeviceDpi);
        }
    }

#if !MONO
    protected override void OnDpiChanged(DpiChangedEventArgs e)
    {
        base.OnDpiChanged(e);
        if (!IsHandleCreated)
        {
            return;
        }

        int dpi = e.DeviceDpiNew;
        // SuggestedRectangle is where Windows places the window at the new DPI, so its screen is
        // the monitor the window is moving onto. Limits and bounds are both recomputed for it.
        Rectangle workingArea = Screen.FromRectangle(e.SuggestedRectangle).WorkingArea;
        ApplyWindowConstraints(workingArea, dpi);
        Bounds = UiSelectionLogic.CalculateResponsiveMainBounds(workingArea, dpi);
        ApplyResponsiveLayout();
    }
#endif

    /// <summary>
    /// Stores the area and DPI used, then sets the minimum size from them and caps the maximum at
    /// the working area, so the window never grows beyond the visible screen part.
    /// </summary>
    private void ApplyWindowConstraints(Rectangle workingArea, int dpi)
    {
        if (_updatingWindowConstraints)
        {
            return;
        }

        _updatingWindowConstraints = true;
        try
        {
            _constraintWorkingArea = workingArea;
            _constraintDpi = dpi;
            MinimumSize = UiSelectionLogic.CalculateMainMinimumSize(workingArea, dpi);
            MaximumSize = workingArea.Size;
        }
        finally
        {
            _updatingWindowConstraints = false;
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // A probe form never registers hotkeys, so it cannot take Ctrl+Alt+C or Ctrl+Alt+V away
        // from a running instance.
        if (_layoutProbeMode)
        {
            return;
        }

        WindowAppearance.TryApplyFluentChrome(Handle);

        // RegisterHotKey binds the combination system-wide to this window handle; it fails when
        // another program already holds it, and the Win32 error is read right away, before any
        // other call can overwrite it.
        bool copyRegistered = NativeMethods.RegisterHotKey(
            Handle, CaptureHotkeyId, NativeMethods.ModControl | NativeMethods.ModAlt, (uint)Keys.C);
        int copyError = copyRegistered ? 0 : Marshal.GetLastWin32Error();

        bool pasteRegistered = NativeMethods.RegisterHotKey(
            Handle, PasteHotkeyId, NativeMethods.ModControl | NativeMethods.ModAlt, (uint)Keys.V);
        int pasteError = pasteRegistered ? 0 : Marshal.GetLastWin32Error();

        if (!copyRegistered || !pasteRegistered)
        {
            // The capture error is reported first; the paste error shows only when the capture
            // hotkey registered successfully.
            int error = copyError != 0 ? copyError : pasteError;
            // The warning is posted instead of shown here, so the message box does not open in the
            // middle of handle creation.
            BeginInvoke(new Action(() =>
            {
                MessageBox.Show(this,
                    $"Mindestens ein Tastenkürzel konnte nicht registriert werden (Windows-Fehler {error}).\n"
                        + "Bitte beenden Sie andere Programme, die Strg+Alt+C oder Strg+Alt+V verwenden.",
                    "QuellenHelfer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }));
        }
    }

    protected override void OnHandleDestroyed(EventArgs e)
    {
        // Both hotkeys are released while the handle still exists, since they are tied to it;
        // probe forms never registered any.
        if (!_layoutProbeMode)
        {
            NativeMethods.UnregisterHotKey(Handle, CaptureHotkeyId);
            NativeMethods.UnregisterHotKey(Handle, PasteHotkeyId);
        }
        base.OnHandleDestroyed(e);
    }

    protected override void WndProc(ref Message m)
    {
        // Another instance's activation request only brings this window forward and is not passed
        // on to the base handler.
        if (SingleInstanceActivation.IsActivationMessage(m.Msg))
        {
            ShowWindow();
            return;
        }

        if (m.Msg == NativeMethods.WmHotkey)
        {
            int id = m.WParam.ToInt32();
            // Unknown ids and presses during a running operation are ignored. The flag is set
            // before the async call starts, so a quick second press cannot start a parallel
            // operation; ExecuteHotkeyAsync clears it when done.
            if ((id == CaptureHotkeyId || id == PasteHotkeyId) && !_hotkeyBusy)
            {
                _hotkeyBusy = true;
                _ = ExecuteHotkeyAsync(id);
            }
        }
        base.WndProc(ref m);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (IsInfoShortcut(keyData))
        {
            _header.RequestInfo();
            return true;
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }

    internal static bool IsInfoShortcut(Keys keyData) =>
        keyData == (Keys.Alt | Keys.I);

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Closing the window by the user only hides it, so hotkeys keep working; a real exit needs
        // the tray menu, which sets _exitRequested first.
        if (!_exitRequested && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
            _trayIcon.ShowBalloonTip(1200, "QuellenHelfer", "Die App läuft im Infobereich weiter.", ToolTipIcon.Info);
            return;
        }

        // On a real exit with sources not yet pasted, the user must confirm. Answering No resets
        // _exitRequested, so the next click on the close button hides the window again instead of
        // asking.
        if (_exitRequested && _collection.Count > 0)
        {
            DialogResult result = MessageBox.Show(this,
                $"Die Sammlung enthält {_collection.Count} noch nicht ausgegebene Quelle(n). "
                    + "Beim Beenden werden sie verworfen. Trotzdem beenden?",
                "Offene Quellensammlung", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (result != DialogResult.Yes)
            {
                _exitRequested = false;
                e.Cancel = true;
                return;
            }
        }

        // Reached on a confirmed exit or on a close not started by the user; the tray icon is
        // hidden before disposal so it does not stay in the notification area.
        _trayIcon.Visible = false;
        _trayIcon.Dispose();
        base.OnFormClosing(e);
    }

    /// <summary>
    /// Builds the layout tree once: header, settings grid and status card in a single-column table
    /// inside a scroll host. The grid arrangement and the scrolling are then set by
    /// ApplyResponsiveLayout.
    /// </summary>
    private void BuildInterface()
    {
        SuspendLayout();
        _scrollHost.Dock = DockStyle.Fill;
        _scrollHost.AutoScroll = false;
        _scrollHost.BackColor = AppTheme.Canvas;
        _scrollHost.TabStop = false;

        _mainLayout.Dock = DockStyle.Fill;
        // Kompakte, klar getrennte Atmosphäre statt einengender Fensterränder.
        _mainLayout.Padding = new Padding(14, 12, 14, 12);
        _mainLayout.ColumnCount = 1;
        _mainLayout.RowCount = 3;
        _mainLayout.BackColor = AppTheme.Canvas;
        _mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Percent rows get weight 100 and all others 0, so the percent row takes the remaining
        // height and the other rows keep their own size.
        foreach (SizeType sizeType in UiSelectionLogic.CreateMainLayoutRowStyles())
        {
            _mainLayout.RowStyles.Add(new RowStyle(
                sizeType,
                sizeType == SizeType.Percent ? 100 : 0));
        }

        _header.InfoRequested += (_, _) => ShowAboutDialog();
        _mainLayout.Controls.Add(_header, 0, 0);
        _settingsGrid.Dock = DockStyle.Fill;
        _settingsGrid.BackColor = Color.Transparent;
        _settingsGrid.Margin = Padding.Empty;

        _targetCard = CreateCard("1  Zielprogramm", "Automatisch in ein geöffnetes Fenster einfügen oder manuell bleiben.", out TableLayoutPanel targetBody);
        TableLayoutPanel targetLine = new()
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 2,
            Margin = new Padding(0, 8, 0, 0)
        };
        targetLine.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        targetLine.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        Panel targetValueFrame = new()
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            BackColor = AppTheme.SurfaceSoft,
            Padding = new Padding(12, 10, 12, 10),
            Margin = new Padding(0, 4, 10, 4)
        };
        _targetWindowDisplay.Text = ManualTargetText;
        _targetWindowDisplay.Font = AppTheme.CreateUiFont(9.5F, FontStyle.Bold);
        _targetWindowDisplay.ForeColor = AppTheme.Text;
        _targetWindowDisplay.TabStop = false;
        _targetWindowDisplay.Margin = Padding.Empty;
        targetValueFrame.Controls.Add(_targetWindowDisplay);
        targetLine.Controls.Add(targetValueFrame, 0, 0);

        _chooseTargetButton.Text = "Ziel auswählen …";
        _chooseTargetButton.TabIndex = 0;
        _chooseTargetButton.Click += (_, _) => ChooseTargetWindow();
        targetLine.Controls.Add(_chooseTargetButton, 1, 0);
        targetBody.Controls.Add(targetLine);
        PrepareGridCard(_targetCard);

        _sourceModeCard = CreateCard("2  Quellenanzeige", "Sichtbarer Linktext; Ziel bleibt die vollständige Fundstelle.", out TableLayoutPanel displayBody);
        displayBody.Controls.Add(_displayModeOptions);
        // The saved mode is selected before the change handler is attached, so restoring it does
        // not save the settings again or set a status.
        _displayModeOptions.SelectedIndex = UiSelectionLogic.IndexFromSourceMode(_settings.SourceDisplayMode);
        _displayModeOptions.SelectedIndexChanged += (_, _) => ChangeDisplayMode();
        PrepareGridCard(_sourceModeCard);

        _insertionCard = CreateCard("3  Einfügeart", "Quelle direkt je Text oder gesammelt am Ende ausgeben.", out TableLayoutPanel orderBody);
        // Same order here: initial selection first, handler second, so startup does not run the
        // insertion-order change logic.
        _insertionOrderOptions.SelectedIndex = UiSelectionLogic.IndexFromInsertionOrder(_settings.InsertionOrder);
        _insertionOrderOptions.SelectedIndexChanged += (_, _) => ChangeInsertionOrder();
        orderBody.Controls.Add(_insertionOrderOptions);
        PrepareGridCard(_insertionCard);

        _collectionCard = CreateCard("Sammlung", "Texte zuerst; der Quellenblock folgt sicher an der erhaltenen Zielposition.", out TableLayoutPanel collectionBody);
        FlowLayoutPanel collectionActions = new()
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            WrapContents = true,
            Margin = new Padding(0, 8, 0, 0),
            BackColor = Color.Transparent
        };
        _collectionStatusLabel.Font = AppTheme.CreateUiFont(10F, FontStyle.Bold);
        _collectionStatusLabel.TabStop = false;
        _collectionStatusLabel.ForeColor = AppTheme.Text;
        _collectionStatusLabel.BackColor = AppTheme.SurfaceSoft;
        _collectionStatusLabel.Padding = new Padding(10, 8, 10, 8);
        _collectionStatusLabel.Margin = new Padding(0, 4, 12, 4);
        collectionActions.Controls.Add(_collectionStatusLabel);
        _finishCollectionButton.Text = "Quellen jetzt einfügen";
        _finishCollectionButton.Click += (_, _) => BeginFinishCollection();
        collectionActions.Controls.Add(_finishCollectionButton);
        RoundedButton clearCollectionButton = new(ButtonVariant.Quiet)
        {
            Text = "Neue Sammlung / leeren"
        };
        clearCollectionButton.Click += (_, _) => ClearCollectionWithConfirmation();
        collectionActions.Controls.Add(clearCollectionButton);
        collectionBody.Controls.Add(collectionActions);
        PrepareGridCard(_collectionCard);
        // Starts in two-column form; the first ApplyResponsiveLayout call switches to one column
        // if the window is too narrow.
        ArrangeSettingsCards(twoColumns: true);

        _mainLayout.Controls.Add(_settingsGrid, 0, 1);

        _statusCard.BackColor = AppTheme.StatusSurface;
        _statusCard.BorderColor = AppTheme.Border;
        _statusCard.Padding = new Padding(16, 13, 16, 13);
        _statusLabel.Text = "Bereit";
        _statusLabel.TabStop = false;
        _statusLabel.Font = AppTheme.CreateUiFont(9.5F, FontStyle.Bold);
        _statusLabel.ForeColor = AppTheme.StatusText;
        _statusLabel.Margin = Padding.Empty;
        _statusCard.Controls.Add(_statusLabel);
        _statusCard.Dock = DockStyle.Top;
        _statusCard.AutoSize = true;
        _statusCard.Margin = new Padding(0, 8, 0, 0);
        _mainLayout.Controls.Add(_statusCard, 0, 2);

        _scrollHost.Controls.Add(_mainLayout);
        Controls.Add(_scrollHost);
        // Sets the collection label and the enabled state of the finish button for the saved
        // insertion order before the window is first shown.
        RefreshCollectionStatus();
        ApplyResponsiveLayout();
        ResumeLayout(performLayout: true);
    }

    /// <summary>
    /// Switches between two layouts. Two columns fill the window with a 2x2 grid of equal cells and
    /// no scrolling; one column stacks the cards at their natural height inside a scrolling host.
    /// It returns early until the cards exist and while the client width is 0, for example when
    /// minimized.
    /// </summary>
    private void ApplyResponsiveLayout()
    {
        if (_targetCard is null || ClientSize.Width <= 0)
        {
            return;
        }

        bool twoColumns = UiSelectionLogic.UseTwoColumnMainLayout(ClientSize.Width);
        // Reads as (ColumnCount != 2) == twoColumns, so the grid is rebuilt only when its shape is
        // wrong: with 1 column and twoColumns true it is true == true and rebuilds; with 2 columns
        // and twoColumns true it is false == true and keeps the grid.
        if (_settingsGrid.ColumnCount != 2 == twoColumns)
        {
            ArrangeSettingsCards(twoColumns);
        }
        _scrollHost.AutoScroll = !twoColumns;
        _mainLayout.AutoSize = !twoColumns;
        _mainLayout.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _mainLayout.Dock = twoColumns ? DockStyle.Fill : DockStyle.Top;
        // In one-column mode the content stays at least 600 wide; for example, a scroll host 700
        // wide gives 676, while one 500 wide gives 600 and scrolls horizontally.
        _mainLayout.MinimumSize = twoColumns
            ? Size.Empty
            : new Size(Math.Max(600, _scrollHost.ClientSize.Width - 24), 0);
        _mainLayout.RowStyles[1] = new RowStyle(twoColumns ? SizeType.Percent : SizeType.AutoSize, twoColumns ? 100 : 0);
        _settingsGrid.AutoSize = !twoColumns;
        _settingsGrid.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _settingsGrid.Dock = twoColumns ? DockStyle.Fill : DockStyle.Top;
        foreach (CardPanel card in new[] { _targetCard, _sourceModeCard!, _insertionCard!, _collectionCard! })
        {
            card.AutoSize = !twoColumns;
            card.Dock = twoColumns ? DockStyle.Fill : DockStyle.Top;
        }
    }

    /// <summary>
    /// Removes and re-adds all four cards. Two columns place target and display mode on the left
    /// and insertion order and collection on the right; one column stacks them in that same order,
    /// each row sized to its card.
    /// </summary>
    private void ArrangeSettingsCards(bool twoColumns)
    {
        _settingsGrid.SuspendLayout();
        _settingsGrid.Controls.Clear();
        _settingsGrid.ColumnStyles.Clear();
        _settingsGrid.RowStyles.Clear();
        _settingsGrid.ColumnCount = twoColumns ? 2 : 1;
        _settingsGrid.RowCount = twoColumns ? 2 : 4;

        if (twoColumns)
        {
            _settingsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            _settingsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            _settingsGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            _settingsGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            _settingsGrid.Controls.Add(_targetCard!, 0, 0);
            _settingsGrid.Controls.Add(_sourceModeCard!, 0, 1);
            _settingsGrid.Controls.Add(_insertionCard!, 1, 0);
            _settingsGrid.Controls.Add(_collectionCard!, 1, 1);
        }
        else
        {
            _settingsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            foreach (CardPanel card in new[] { _targetCard!, _sourceModeCard!, _insertionCard!, _collectionCard! })
            {
                _settingsGrid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                // Controls.Count is the number of cards already added, so each card lands in the
                // next row: 0, 1, 2, 3.
                _settingsGrid.Controls.Add(card, 0, _settingsGrid.Controls.Count);
            }
        }

        _settingsGrid.ResumeLayout(performLayout: true);
    }

    /// <summary>
    /// Grid defaults shared by all cards; ApplyResponsiveLayout later changes AutoSize and Dock
    /// when the one-column layout is used.
    /// </summary>
    private static void PrepareGridCard(CardPanel card)
    {
        card.Dock = DockStyle.Fill;
        card.AutoSize = false;
        card.Padding = new Padding(16, 13, 16, 13);
        card.Margin = new Padding(4);
    }

    /// <summary>
    /// Returns the card plus, through body, the empty stack below its title and description, where
    /// the caller adds the card's controls.
    /// </summary>
    private CardPanel CreateCard(string title, string description, out TableLayoutPanel body)
    {
        CardPanel card = new() { Dock = DockStyle.Top };
        TableLayoutPanel stack = CreateStack();
        stack.Controls.Add(new WrappingLabel
        {
            Text = title,
            Font = AppTheme.CreateUiFont(12F, FontStyle.Bold),
            ForeColor = AppTheme.Text,
            Margin = new Padding(0, 0, 0, 3)
        });
        stack.Controls.Add(new WrappingLabel
        {
            Text = description,
            ForeColor = AppTheme.MutedText,
            Margin = new Padding(0, 0, 0, 3)
        });
        body = CreateStack();
        stack.Controls.Add(body);
        card.Controls.Add(stack);
        return card;
    }

    /// <summary>
    /// A one-column table with no fixed rows that grows with each control added, so controls stack
    /// top to bottom at their own height.
    /// </summary>
    private static TableLayoutPanel CreateStack()
    {
        TableLayoutPanel panel = new()
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            RowCount = 0,
            BackColor = Color.Transparent
        };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        return panel;
    }

    /// <summary>
    /// Checks the layout at a given DPI without showing a window. It builds a probe form, moves its
    /// content into a panel of the scaled 1240x700 size, scales it from the 96-dpi layout, lays it
    /// out and reports whether every radio button sits inside its card, whether the status card
    /// sits inside the panel, and whether the two-column layout was chosen.
    /// </summary>
    internal static MainFormLayoutProbe ProbeLayoutAtDpi(int dpi)
    {
        using MainForm form = new(SystemIcons.Application, layoutProbeMode: true);
        form.Controls.Remove(form._scrollHost);

        Size physicalSize = UiSelectionLogic.ScaleLogicalSize(
            new Size(1240, 700), dpi);
        using Panel container = new() { Size = physicalSize, BackColor = AppTheme.Canvas };
        // Scale überträgt die auf 96 dpi angelegte Anordnung auf die geprüfte DPI.
        float scaleFactor = Math.Max(96, dpi) / 96F;
        if (scaleFactor != 1F)
        {
            form._scrollHost.Scale(new SizeF(scaleFactor, scaleFactor));
        }
        form._scrollHost.Dock = DockStyle.Fill;
        container.Controls.Add(form._scrollHost);

        // Layout runs once so ClientSize is real, then the responsive switch may change docking
        // and auto-size, then layout runs again so the checked positions reflect the final
        // arrangement.
        PerformLayoutTree(container);
        form.ApplyResponsiveLayout();
        PerformLayoutTree(container);

        bool allOptionsVisible =
            form._displayModeOptions.Buttons.All(button => button.Visible && button.Width > 0 && button.Height > 0
                && form._sourceModeCard!.ClientRectangle.Contains(BoundsRelativeTo(button, form._sourceModeCard)))
            && form._insertionOrderOptions.Buttons.All(button => button.Visible && button.Width > 0 && button.Height > 0
                && form._insertionCard!.ClientRectangle.Contains(BoundsRelativeTo(button, form._insertionCard)));
        bool statusVisible = form._statusCard.Visible
            && form._statusCard.Width > 0
            && form._statusCard.Height > 0
            && container.ClientRectangle.Contains(BoundsRelativeTo(form._statusCard, container));
        return new MainFormLayoutProbe(
            form._displayModeOptions.Buttons.Count,
            form._insertionOrderOptions.Buttons.Count,
            allOptionsVisible,
            statusVisible,
            !form._scrollHost.AutoScroll,
            physicalSize);
    }

    /// <summary>
    /// Adds up the locations of each parent below the ancestor; a button at (5,5) in a panel at
    /// (10,20) inside the card gives (15,25). If the ancestor is not in the parent chain, the sum
    /// runs to the top-level control.
    /// </summary>
    internal static Rectangle BoundsRelativeTo(Control control, Control ancestor)
    {
        Point location = control.Location;
        for (Control? parent = control.Parent; parent is not null && !ReferenceEquals(parent, ancestor); parent = parent.Parent)
        {
            location.Offset(parent.Location);
        }

        return new Rectangle(location, control.Size);
    }

    /// <summary>
    /// Creates the handles and lays out each control before and after its children, so parents size
    /// themselves from the final sizes of their children.
    /// </summary>
    internal static void PerformLayoutTree(Control control)
    {
        control.CreateControl();
        control.PerformLayout();
        foreach (Control child in control.Controls)
        {
            PerformLayoutTree(child);
        }
        control.PerformLayout();
    }

    private void BuildTrayIcon()
    {
        ContextMenuStrip menu = new();
        menu.Items.Add("Öffnen", null, (_, _) => ShowWindow());
        menu.Items.Add(new ToolStripSeparator());
        // Only this menu item sets _exitRequested, which is what turns Close into a real exit in
        // OnFormClosing.
        menu.Items.Add("Beenden", null, (_, _) =>
        {
            _exitRequested = true;
            Close();
        });

        _trayIcon.Icon = _appIcon;
        _trayIcon.Text = "QuellenHelfer – Strg+Alt+C / Strg+Alt+V";
        _trayIcon.ContextMenuStrip = menu;
        _trayIcon.Visible = true;
        _trayIcon.DoubleClick += (_, _) => ShowWindow();
    }

    private void ShowAboutDialog()
    {
        using AboutDialog dialog = new(_appIcon);
        _ = dialog.ShowDialog(this);
    }

    /// <summary>
    /// Copies the selection of the foreground application and records text plus source. The
    /// foreground window is taken before the copy, for local-document detection; after sending the
    /// copy keys it waits 180 ms before reading, to give the source program time to fill the
    /// clipboard.
    /// </summary>
    private async Task CaptureFromActiveApplicationAsync()
    {
        SetStatus("Kopiere Auswahl …");
        _windowService.TryGetForegroundWindow(out WindowCandidate? sourceWindow);
        NativeMethods.SendCtrlKey(Keys.C);
        await Task.Delay(180);

        IDataObject? data = await GetClipboardDataWithRetryAsync();
        if (data is null)
        {
            Fail("Die Auswahl konnte nicht aus der Zwischenablage gelesen werden.");
            return;
        }

        FileDropSourceResult fileDrop = LocalDocumentSource.ResolveFileDrop(data);
        // A file drop with zero or several files is rejected; only a single valid file is accepted
        // as a source.
        if (fileDrop.IsFileDrop && !fileDrop.IsValidSingleFile)
        {
            Fail(fileDrop.Error
                ?? "Die Dateiauswahl konnte nicht eindeutig erfasst werden.");
            return;
        }

        string text;
        if (fileDrop.IsValidSingleFile)
        {
            // Explorer liefert bei Strg+C einer Datei als einzige lokale Quelleninformation
            // eine Datei-Drop-Liste. Der Dateiname dient deshalb als Vorschlagstext.
            text = Path.GetFileName(fileDrop.FilePath) ?? string.Empty;
        }
        else if (!data.GetDataPresent(DataFormats.UnicodeText))
        {
            text = string.Empty;
        }
        else
        {
            text = data.GetData(DataFormats.UnicodeText) as string ?? string.Empty;
        }

        // Empty or whitespace-only text stops the capture and keeps the previous _captured
        // unchanged.
        if (string.IsNullOrWhiteSpace(text))
        {
            Fail("Die Auswahl enthält keinen lesbaren Text.");
            return;
        }

        string? html = data.GetDataPresent(DataFormats.Html)
            ? data.GetData(DataFormats.Html) as string
            : null;
        // Source priority: a web address from the clipboard HTML wins. Only without one is a local
        // file looked for (file drop, then PDF in a browser, then an Office document, then an
        // Adobe PDF), and only if no local file is found is a web address guessed from the text
        // itself.
        string? link = ClipboardFormats.ExtractSourceUrl(html);
        string? localFile = link == null
            ? fileDrop.FilePath
                ?? LocalDocumentSource.TryResolveBrowserPdf(html, sourceWindow)
                ?? LocalDocumentSource.TryResolveOfficeDocument(sourceWindow)
                ?? LocalDocumentSource.TryResolveAdobePdf(sourceWindow)
            : null;
        link ??= localFile == null ? ClipboardFormats.GuessSourceFromText(text) : null;
        _captured = new CapturedContent(text, link, DateTimeOffset.Now, localFile);
        // A new capture has not been pasted anywhere yet, so the collected-mode double-paste guard
        // starts over.
        _capturedAddedToCollection = false;

        // With a chosen target the capture is pasted at once; the status messages below are only
        // for manual mode.
        if (_selectedTarget is not null)
        {
            await PasteDirectlyToSelectedTargetAsync(_selectedTarget);
            return;
        }

        SetStatus(
            _settings.InsertionOrder == InsertionOrder.SourcesCollectedAtEnd
                ? "Text erfasst. Im Ziel Strg+Alt+V drücken; die Quelle wird für den späteren Sammelblock vorgemerkt."
                : link == null && localFile == null
                    ? "Text erfasst, aber keine Webadresse oder lokale Quelldatei wurde sicher erkannt. Manuell mit Strg+Alt+V einfügen."
                    : "Text und Quelle erfasst. Im Ziel Strg+Alt+V drücken.");
        bool sourceAvailable = link != null || localFile != null;
        _trayIcon.ShowBalloonTip(900, "QuellenHelfer",
            sourceAvailable ? "Text und Quelle erfasst." : "Text erfasst – Quelle nicht verfügbar.",
            sourceAvailable ? ToolTipIcon.Info : ToolTipIcon.Warning);
    }

    /// <summary>
    /// Manual Ctrl+Alt+V. In collected mode it goes to the text-only path that also records the
    /// source; otherwise text and source note go to the clipboard together and are pasted into the
    /// active window.
    /// </summary>
    private async Task PasteToActiveApplicationAsync()
    {
        if (_captured is null)
        {
            Fail("Es wurde noch kein Text mit Strg+Alt+C erfasst.");
            return;
        }

        if (_settings.InsertionOrder == InsertionOrder.SourcesCollectedAtEnd)
        {
            await PasteCollectedTextManuallyAsync(_captured);
            return;
        }

        if (!await PutFormattedContentOnClipboardAsync(_captured, textOnly: false))
        {
            Fail("Die Zwischenablage wird gerade von einem anderen Programm verwendet.");
            return;
        }

        NativeMethods.SendCtrlKey(Keys.V);
        SetStatus("Text und Quellenbox wurden eingefügt.");
    }

    /// <summary>
    /// Runs one hotkey operation and turns any failure other than out-of-memory into a status
    /// message, so an exception never escapes the fire-and-forget call from WndProc. The finally
    /// block always clears _hotkeyBusy for the next press.
    /// </summary>
    private async Task ExecuteHotkeyAsync(int hotkeyId)
    {
        try
        {
            if (hotkeyId == CaptureHotkeyId)
            {
                await CaptureFromActiveApplicationAsync();
            }
            else if (hotkeyId == PasteHotkeyId)
            {
                await PasteToActiveApplicationAsync();
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Fail("Der Vorgang konnte nicht abgeschlossen werden: " + ex.Message);
        }
        finally
        {
            _hotkeyBusy = false;
        }
    }

    /// <summary>
    /// Pastes into the chosen target window. Order: validate the target, check that the collection
    /// is bound to the same window, fill the clipboard, activate the target, paste, then validate
    /// again. Each failure before the paste keys stops with nothing pasted.
    /// </summary>
    private async Task PasteDirectlyToSelectedTargetAsync(WindowCandidate target)
    {
        if (!_windowService.TryValidate(target, out WindowCandidate? validatedTarget) || validatedTarget is null)
        {
            // A target that no longer validates is dropped, so later captures fall back to manual
            // mode until another target is chosen.
            MarkTargetMissing("Das gewählte Zielfenster ist nicht mehr verfügbar. Es wurde nichts eingefügt.");
            return;
        }

        bool collectedMode = _settings.InsertionOrder == InsertionOrder.SourcesCollectedAtEnd;
        if (collectedMode && _collection.BoundTarget is not null
            && !CollectedSourceSession.IsSameRuntimeTarget(_collection.BoundTarget, validatedTarget))
        {
            Fail("Die offene Sammlung ist an ein anderes Zielfenster gebunden. Bitte zuerst Quellen einfügen oder die Sammlung leeren.");
            return;
        }

        bool clipboardSet = _captured is not null
            && await PutFormattedContentOnClipboardAsync(_captured, collectedMode);
        if (!clipboardSet)
        {
            Fail("Die Zwischenablage wird gerade von einem anderen Programm verwendet. Es wurde nichts eingefügt.");
            return;
        }

        if (!await _windowService.ActivateAsync(validatedTarget))
        {
            Fail("Das Zielfenster konnte nicht sicher aktiviert werden. Es wurde nichts eingefügt.");
            return;
        }

        NativeMethods.SendCtrlKey(Keys.V);
        await Task.Delay(120);
        // After the paste the target is validated again, and the refreshed identity replaces the
        // stored one and is saved; if validation fails, the earlier validated target is kept for
        // the collection.
        if (_windowService.TryValidate(validatedTarget, out WindowCandidate? confirmedTarget)
            && confirmedTarget is not null)
        {
            _selectedTarget = confirmedTarget;
            _settings.TargetWindow = confirmedTarget.Identity;
            _settings.Save();
            RefreshTargetDisplay();
            validatedTarget = confirmedTarget;
        }

        if (collectedMode && _captured is not null)
        {
            // The source joins the collection only after the text was pasted, bound to the target
            // just used.
            if (!_collection.TryAdd(_captured, validatedTarget, out string? error))
            {
                Fail(error ?? "Die Quelle konnte nicht zur Sammlung hinzugefügt werden.");
                return;
            }

            _capturedAddedToCollection = true;
            RefreshCollectionStatus();
            SetStatus($"Text direkt eingefügt; Quelle {_collection.Count} gesammelt für: {validatedTarget.DisplayName}");
        }
        else
        {
            SetStatus("Text und Quelle direkt eingefügt in: " + validatedTarget.DisplayName);
        }

        _trayIcon.ShowBalloonTip(900, "QuellenHelfer",
            collectedMode ? $"Text eingefügt, {_collection.Count} Quelle(n) gesammelt." : "Direkt in das gewählte Zielfenster eingefügt.",
            ToolTipIcon.Info);
    }

    /// <summary>
    /// Builds plain text, HTML and RTF for the same content in one packet, so the target program
    /// can choose the richest format it accepts. textOnly leaves out the source note; otherwise
    /// plain text is the text, a blank line, then the source text in the current display mode.
    /// </summary>
    private async Task<bool> PutFormattedContentOnClipboardAsync(CapturedContent content, bool textOnly)
    {
        SourceDisplayMode displayMode = _settings.SourceDisplayMode;
        string plain = textOnly
            ? ClipboardFormats.CreateTextOnlyPlainText(content)
            : content.Text + Environment.NewLine + Environment.NewLine
                + SourcePresentation.GetPlainText(content, displayMode);
        string html = textOnly
            ? ClipboardFormats.CreateTextOnlyHtmlClipboard(content)
            : ClipboardFormats.CreateHtmlClipboard(content, displayMode);
        string rtf = textOnly
            ? ClipboardFormats.CreateTextOnlyRtf(content)
            : ClipboardFormats.CreateRtf(content, displayMode);

        DataObject packet = new();
        packet.SetData(DataFormats.UnicodeText, true, plain);
        packet.SetData(DataFormats.Html, true, html);
        packet.SetData(DataFormats.Rtf, true, rtf);
        return await SetClipboardWithRetryAsync(packet);
    }

    /// <summary>
    /// Manual paste in collected mode. It rejects a capture already in the collection and a
    /// foreground window other than the one the collection is bound to, and it checks the
    /// foreground window again after filling the clipboard, because the clipboard write is awaited
    /// and the user may switch windows meanwhile.
    /// </summary>
    private async Task PasteCollectedTextManuallyAsync(CapturedContent content)
    {
        if (_capturedAddedToCollection)
        {
            Fail("Dieser Text wurde bereits eingefügt und in der Sammlung erfasst. Bitte zuerst einen neuen Text kopieren.");
            return;
        }

        if (!_windowService.TryGetForegroundWindow(out WindowCandidate? foreground) || foreground is null)
        {
            Fail("Das aktive Zielfenster konnte nicht sicher erkannt werden. Es wurde nichts eingefügt.");
            return;
        }

        if (_collection.BoundTarget is not null
            && !CollectedSourceSession.IsSameRuntimeTarget(_collection.BoundTarget, foreground))
        {
            Fail("Die offene Sammlung ist an ein anderes Zielfenster gebunden. Es wurde nichts eingefügt.");
            return;
        }

        if (!await PutFormattedContentOnClipboardAsync(content, textOnly: true))
        {
            Fail("Die Zwischenablage wird gerade von einem anderen Programm verwendet. Es wurde nichts eingefügt.");
            return;
        }

        if (!_windowService.TryGetForegroundWindow(out WindowCandidate? stillForeground)
            || stillForeground is null
            || !CollectedSourceSession.IsSameRuntimeTarget(foreground, stillForeground))
        {
            Fail("Das aktive Fenster hat sich geändert. Es wurde nichts eingefügt.");
            return;
        }

        NativeMethods.SendCtrlKey(Keys.V);
        // The first added source binds the collection to this window; later manual pastes must go
        // to the same window, as checked above.
        if (!_collection.TryAdd(content, stillForeground, out string? error))
        {
            Fail(error ?? "Die Quelle konnte nicht zur Sammlung hinzugefügt werden.");
            return;
        }
        _capturedAddedToCollection = true;
        await Task.Delay(120);
        // The window is validated again 120 ms after the paste, and a refreshed identity is stored
        // on the collection.
        if (_windowService.TryValidate(stillForeground, out WindowCandidate? confirmedTarget)
            && confirmedTarget is not null)
        {
            _collection.UpdateValidatedTarget(confirmedTarget);
        }
        RefreshCollectionStatus();
        SetStatus($"Text eingefügt; Quelle {_collection.Count} gesammelt. Für weitere Texte erneut Strg+Alt+C verwenden.");
    }

    /// <summary>
    /// Button handler for finishing the collection. It shares _hotkeyBusy with the hotkeys, so a
    /// finish cannot overlap a capture or paste, and a click during one is ignored.
    /// </summary>
    private async void BeginFinishCollection()
    {
        if (_hotkeyBusy)
        {
            return;
        }
        _hotkeyBusy = true;
        try
        {
            await FinishCollectionAsync();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Fail("Die Quellen konnten nicht eingefügt werden: " + ex.Message);
        }
        finally
        {
            _hotkeyBusy = false;
        }
    }

    /// <summary>
    /// Pastes all collected sources as one block into the bound window. The collection is kept on
    /// every failure and cleared only after the paste keys were sent; the count is read before
    /// clearing so the message can report it.
    /// </summary>
    private async Task FinishCollectionAsync()
    {
        // Both checks are needed: sources without a bound target, or a target without sources,
        // cannot be finished.
        if (_collection.Count == 0 || _collection.BoundTarget is null)
        {
            Fail("Die Sammlung enthält noch keine eingefügten Texte mit Quellen.");
            return;
        }

        if (!_windowService.TryValidate(_collection.BoundTarget, out WindowCandidate? target) || target is null)
        {
            Fail("Das an die Sammlung gebundene Zielfenster ist nicht mehr verfügbar. Es wurde nichts eingefügt.");
            return;
        }

        if (!await PutCollectedSourcesOnClipboardAsync(_collection.Items))
        {
            Fail("Die Zwischenablage wird gerade von einem anderen Programm verwendet. Die Sammlung bleibt erhalten.");
            return;
        }

        if (!await _windowService.ActivateAsync(target))
        {
            Fail("Das Sammlungsziel konnte nicht sicher aktiviert werden. Die Quellen wurden nicht eingefügt und bleiben gesammelt.");
            return;
        }

        int completedCount = _collection.Count;
        NativeMethods.SendCtrlKey(Keys.V);
        await Task.Delay(120);
        _collection.Clear();
        RefreshCollectionStatus();
        SetStatus($"{completedCount} Quelle(n) gesammelt nach den Texten eingefügt. Neue Sammlung ist bereit.");
        _trayIcon.ShowBalloonTip(1000, "QuellenHelfer",
            $"Quellensammlung mit {completedCount} Einträgen abgeschlossen.", ToolTipIcon.Info);
    }

    private async Task<bool> PutCollectedSourcesOnClipboardAsync(IReadOnlyList<CapturedContent> contents)
    {
        SourceDisplayMode displayMode = _settings.SourceDisplayMode;
        string plain = ClipboardFormats.CreateCollectedSourcesPlainText(contents, displayMode);
        string html = ClipboardFormats.CreateCollectedSourcesHtmlClipboard(contents, displayMode);
        string rtf = ClipboardFormats.CreateCollectedSourcesRtf(contents, displayMode);

        DataObject packet = new();
        packet.SetData(DataFormats.UnicodeText, true, plain);
        packet.SetData(DataFormats.Html, true, html);
        packet.SetData(DataFormats.Rtf, true, rtf);
        return await SetClipboardWithRetryAsync(packet);
    }

    /// <summary>
    /// Up to 8 attempts, 50 ms apart, for as long as another process holds the clipboard
    /// (ExternalException). Null after the last attempt means the clipboard could not be read.
    /// </summary>
    private static async Task<IDataObject?> GetClipboardDataWithRetryAsync()
    {
        for (int attempt = 0; attempt < 8; attempt++)
        {
            try
            {
                return Clipboard.GetDataObject();
            }
            catch (ExternalException)
            {
                await Task.Delay(50);
            }
        }

        return null;
    }

    /// <summary>
    /// Each outer attempt already retries 5 times at 80 ms inside SetDataObject, and copy: true
    /// keeps the data on the clipboard after this process exits. False only after all 8 outer
    /// attempts failed.
    /// </summary>
    private static async Task<bool> SetClipboardWithRetryAsync(DataObject data)
    {
        for (int attempt = 0; attempt < 8; attempt++)
        {
            try
            {
                Clipboard.SetDataObject(data, copy: true, retryTimes: 5, retryDelay: 80);
                return true;
            }
            catch (ExternalException)
            {
                await Task.Delay(50);
            }
        }

        return false;
    }

    /// <summary>
    /// Brings the window back from tray or minimized state and tries to make it the foreground
    /// window. It posts itself to the UI thread when called from another thread, and does nothing
    /// once the form is being disposed.
    /// </summary>
    private void ShowWindow()
    {
        if (IsDisposed || Disposing)
        {
            return;
        }

        if (InvokeRequired)
        {
            try
            {
                BeginInvoke(new Action(ShowWindow));
            }
            catch (InvalidOperationException)
            {
                // Das Fenster wurde zwischen Prüfung und Aufruf beendet.
            }
            return;
        }

        Show();
        if (WindowState == FormWindowState.Minimized)
        {
            WindowState = FormWindowState.Normal;
        }
        Activate();
        // Besides Activate, restore, bring-to-top and set-foreground are called directly on the
        // handle, so the window also comes forward when called from the tray.
        NativeMethods.ShowWindowAsync(Handle, NativeMethods.SwShowRestore);
        NativeMethods.BringWindowToTop(Handle);
        NativeMethods.SetForegroundWindow(Handle);
    }

    /// <summary>
    /// Asks for confirmation only when sources would be lost; an empty collection is reset without
    /// a question.
    /// </summary>
    private void ClearCollectionWithConfirmation()
    {
        if (_collection.Count > 0)
        {
            DialogResult result = MessageBox.Show(this,
                $"{_collection.Count} noch nicht ausgegebene Quelle(n) werden verworfen. Bereits eingefügte Texte und sonstiger Dokumentinhalt bleiben unverändert. Sammlung wirklich leeren?",
                "Neue Sammlung", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (result != DialogResult.Yes)
            {
                return;
            }
        }

        _collection.Clear();
        // Any capture held at this point counts as used, so the next manual paste in collected
        // mode needs a fresh Ctrl+Alt+C.
        _capturedAddedToCollection = _captured is not null;
        RefreshCollectionStatus();
        SetStatus("Neue leere Sammlung begonnen. Bereits eingefügter Dokumentinhalt wurde nicht verändert.");
    }

    /// <summary>
    /// The finish button is enabled only in collected mode with at least one source; in direct mode
    /// the label reports the collection as not active.
    /// </summary>
    private void RefreshCollectionStatus()
    {
        bool collectedMode = _settings.InsertionOrder == InsertionOrder.SourcesCollectedAtEnd;
        _collectionStatusLabel.Text = collectedMode
            ? $"Aktive Sammlung: {_collection.Count} Quelle(n)"
            : "Sammlung: nicht aktiv";
        _finishCollectionButton.Enabled = collectedMode && _collection.Count > 0;
    }

    /// <summary>
    /// Looks up the saved target among the currently open windows. If it is missing or not unique,
    /// manual mode is used, but the saved identity stays in the settings untouched.
    /// </summary>
    private void RestoreTargetOnStartup()
    {
        WindowTargetIdentity? saved = _settings.TargetWindow;
        _selectedTarget = WindowTargetLogic.MatchSavedTarget(
            saved, _windowService.GetTargetWindows());
        RefreshTargetDisplay();
        if (saved is not null && _selectedTarget is null)
        {
            SetStatus("Das gespeicherte Zielfenster ist nicht geöffnet oder nicht eindeutig. Sicherer manueller Modus ist aktiv.");
        }
    }

    /// <summary>
    /// Opens the target dialog with the current or saved identity preselected. Cancelling changes
    /// nothing; a different target is refused while the collection holds sources, because those
    /// sources belong to the bound window.
    /// </summary>
    private void ChooseTargetWindow()
    {
        WindowTargetIdentity? current = _selectedTarget?.Identity ?? _settings.TargetWindow;
        using TargetWindowDialog dialog = new(_windowService, current, _appIcon);
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        WindowCandidate? chosen = dialog.SelectedTarget;
        bool sameSelection = TargetSelectionLogic.IsSameSelection(_selectedTarget, chosen);
        if (_collection.Count > 0 && !sameSelection)
        {
            Fail("Während einer offenen Sammlung kann das Zielfenster nicht gewechselt werden. Bitte zuerst Quellen einfügen oder die Sammlung leeren.");
            return;
        }
        _selectedTarget = TargetSelectionLogic.ResolveCommit(_selectedTarget, chosen, true);
        // A null selection stores no target, so the next start also begins in manual mode.
        _settings.TargetWindow = _selectedTarget?.Identity;
        _settings.Save();
        RefreshTargetDisplay();
        SetStatus(_selectedTarget is null
            ? "Nur erfassen – anschließend im Ziel Strg+Alt+V drücken."
            : "Direkteinfügen aktiv: " + _selectedTarget.DisplayName);
    }

    private void RefreshTargetDisplay()
    {
        _targetWindowDisplay.Text = _selectedTarget?.DisplayName ?? ManualTargetText;
    }

    /// <summary>
    /// Drops the target and shows it as manual mode before reporting the error.
    /// </summary>
    private void MarkTargetMissing(string message)
    {
        _selectedTarget = null;
        RefreshTargetDisplay();
        Fail(message);
    }

    private void ChangeDisplayMode()
    {
        // A negative index means no option is selected; nothing is saved then.
        if (_displayModeOptions.SelectedIndex < 0)
        {
            return;
        }
        _settings.SourceDisplayMode = UiSelectionLogic.SourceModeFromIndex(_displayModeOptions.SelectedIndex);
        _settings.Save();
        SetStatus("Quellen-Darstellung gespeichert.");
    }

    /// <summary>
    /// Saves a new insertion order. While sources are collected, a switch is refused and the radio
    /// selection is set back to the saved order; the flag keeps that reset from re-entering this
    /// method.
    /// </summary>
    private void ChangeInsertionOrder()
    {
        if (_updatingInsertionOrder)
        {
            return;
        }

        if (_insertionOrderOptions.SelectedIndex < 0)
        {
            return;
        }

        InsertionOrder requested = UiSelectionLogic.InsertionOrderFromIndex(_insertionOrderOptions.SelectedIndex);
        if (_collection.Count > 0 && requested != _settings.InsertionOrder)
        {
            _updatingInsertionOrder = true;
            try
            {
                _insertionOrderOptions.SelectedIndex = UiSelectionLogic.IndexFromInsertionOrder(_settings.InsertionOrder);
            }
            finally
            {
                _updatingInsertionOrder = false;
            }
            Fail("Die Einfügeordnung kann während einer offenen Sammlung nicht gewechselt werden. Bitte zuerst Quellen einfügen oder die Sammlung leeren.");
            return;
        }

        _settings.InsertionOrder = requested;
        _settings.Save();
        // The previous capture is dropped, so text captured under the old order is never pasted
        // under the new one.
        _captured = null;
        _capturedAddedToCollection = false;
        RefreshCollectionStatus();
        SetStatus(requested == InsertionOrder.SourceBelowEachText
            ? "Einfügeordnung gespeichert: Quelle direkt unter jedem Text."
            : "Sammelmodus aktiv: Texte werden zuerst eingefügt; Quellen folgen über „Quellen jetzt einfügen“.");
    }

    /// <summary>
    /// The label shows a compacted text and normal color; the card colors are reset in case an
    /// earlier message changed them.
    /// </summary>
    private void SetStatus(string text)
    {
        _statusLabel.Text = UiSelectionLogic.CompactStatusText(text);
        _statusLabel.ForeColor = AppTheme.StatusText;
        _statusCard.BackColor = AppTheme.StatusSurface;
        _statusCard.BorderColor = AppTheme.Border;
        _statusCard.Invalidate();
    }

    /// <summary>
    /// Same as SetStatus but in error color, and the full text is also shown as a tray balloon, so
    /// a failure is seen while the window is hidden.
    /// </summary>
    private void Fail(string text)
    {
        _statusLabel.Text = UiSelectionLogic.CompactStatusText(text);
        _statusLabel.ForeColor = AppTheme.ErrorText;
        _statusCard.BackColor = AppTheme.StatusSurface;
        _statusCard.BorderColor = AppTheme.Border;
        _statusCard.Invalidate();
        _trayIcon.ShowBalloonTip(1200, "QuellenHelfer", text, ToolTipIcon.Warning);
    }
}

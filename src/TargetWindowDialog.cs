/*
 * Lets the user pick the window that each capture is pasted into, or the manual choice. The list
 * shows the manual entry first and then every open window of other programs by its display name;
 * the saved or current target is preselected when it is found exactly once. "Neu einlesen" reads
 * the windows again. OK, a double-click or Enter commits the selection; Cancel or Escape keeps the
 * old one.
 */
namespace QuellenHelfer;

internal sealed class TargetWindowDialog : Form
{
    private readonly IWindowService _windowService;
    private readonly ListBox _windows = new()
    {
        Dock = DockStyle.Fill,
        IntegralHeight = false,
        BorderStyle = BorderStyle.FixedSingle,
        BackColor = AppTheme.Surface,
        ForeColor = AppTheme.Text,
        Margin = new Padding(0, 10, 0, 10),
        AccessibleName = "Geöffnete Fenster"
    };
    private readonly RoundedButton _acceptButton = new(ButtonVariant.Primary) { Text = "Übernehmen" };
    private readonly RoundedButton _cancelButton = new(ButtonVariant.Secondary) { Text = "Abbrechen", DialogResult = DialogResult.Cancel };

    /// <summary>
    /// The window chosen with OK; null stands for the manual choice.
    /// </summary>
    public WindowCandidate? SelectedTarget { get; private set; }

    public TargetWindowDialog(IWindowService windowService, WindowTargetIdentity? current, Icon appIcon)
    {
        _windowService = windowService;
        Text = "Zielfenster auswählen";
        Icon = appIcon;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false; MaximizeBox = false;
        Width = 620; Height = 480;
        MinimumSize = new Size(480, 360);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = AppTheme.CreateUiFont();
        BackColor = AppTheme.Canvas;
        BuildInterface();
        LoadWindows(current);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        WindowAppearance.TryApplyFluentChrome(Handle);
    }

    private void BuildInterface()
    {
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 1, Padding = new Padding(16), BackColor = AppTheme.Canvas };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        var card = new CardPanel { Dock = DockStyle.Fill, AutoSize = false, Padding = new Padding(24), Margin = Padding.Empty };
        var body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, BackColor = Color.Transparent };
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        body.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        body.Controls.Add(new WrappingLabel { Text = "Zielfenster auswählen", Font = AppTheme.CreateUiFont(13F, FontStyle.Bold), ForeColor = AppTheme.Text, Margin = new Padding(0, 0, 0, 3) }, 0, 0);
        body.Controls.Add(new WrappingLabel { Text = "Erfasste Texte werden direkt in dieses Fenster eingefügt. Ohne Ziel fügen Sie selbst mit Strg+Alt+V ein.", ForeColor = AppTheme.MutedText, Margin = Padding.Empty }, 0, 1);
        _windows.DoubleClick += (_, _) => { if (_windows.SelectedIndex >= 0) Accept(); };
        body.Controls.Add(_windows, 0, 2);

        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, BackColor = Color.Transparent, Margin = Padding.Empty };
        _acceptButton.Click += (_, _) => Accept();
        var refreshButton = new RoundedButton(ButtonVariant.Secondary) { Text = "Neu einlesen" };
        refreshButton.Click += (_, _) => LoadWindows((_windows.SelectedItem as WindowCandidate)?.Identity);
        actions.Controls.Add(_acceptButton);
        actions.Controls.Add(_cancelButton);
        actions.Controls.Add(refreshButton);
        body.Controls.Add(actions, 0, 3);

        card.Controls.Add(body);
        root.Controls.Add(card, 0, 0);
        Controls.Add(root);
        AcceptButton = _acceptButton;
        CancelButton = _cancelButton;
        ActiveControl = _windows;
    }

    /// <summary>
    /// Lists the manual choice and the open windows and selects the window that matches the given
    /// identity once, else the manual choice.
    /// </summary>
    private void LoadWindows(WindowTargetIdentity? preselect)
    {
        IReadOnlyList<WindowCandidate> windows = _windowService.GetTargetWindows();
        _windows.BeginUpdate();
        _windows.Items.Clear();
        _windows.Items.Add(MainForm.ManualTargetText);
        foreach (WindowCandidate window in windows) _windows.Items.Add(window);
        _windows.EndUpdate();
        WindowCandidate? match = WindowTargetLogic.MatchSavedTarget(preselect!, windows);
        _windows.SelectedIndex = match is null ? 0 : _windows.Items.IndexOf(match);
    }

    private void Accept()
    {
        SelectedTarget = _windows.SelectedItem as WindowCandidate;
        DialogResult = DialogResult.OK;
    }
}

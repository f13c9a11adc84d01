/*
 * Shows the main window's header: the product name, one line on what the tool does, the two
 * hotkey actions as quiet labels and a round info button at the top right. A click on the button
 * and RequestInfo (Alt+I) both raise InfoRequested. ProbeLayoutAtDpi lays a header out off screen
 * at a given DPI and reports whether the actions and the info button are placed and configured as
 * intended.
 */
namespace QuellenHelfer;

internal sealed class MainHeaderCard : CardPanel
{
    private readonly TableLayoutPanel _layout = new()
    {
        Dock = DockStyle.Top,
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        ColumnCount = 2,
        RowCount = 3,
        BackColor = Color.Transparent
    };
    private readonly FlowLayoutPanel _actions = new()
    {
        AutoSize = true,
        WrapContents = true,
        Margin = new Padding(0, 8, 0, 0),
        BackColor = Color.Transparent
    };
    private readonly InfoGlyphButton _infoButton = new()
    {
        AccessibleName = "Info zu QuellenHelfer",
        AccessibleDescription = "Zeigt Version, Entwickler und Homepage an.",
        Anchor = AnchorStyles.Top | AnchorStyles.Right,
        Margin = new Padding(8, 0, 0, 0)
    };
    private readonly ToolTip _toolTip = new();

    public event EventHandler? InfoRequested;

    public MainHeaderCard()
    {
        Dock = DockStyle.Top;
        Padding = new Padding(16, 13, 16, 13);
        Margin = new Padding(4, 4, 4, 8);
        _layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        _layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _layout.Controls.Add(new WrappingLabel
        {
            Text = "QuellenHelfer",
            Font = AppTheme.CreateUiFont(16F, FontStyle.Bold),
            ForeColor = AppTheme.Text,
            Margin = new Padding(0, 0, 0, 2)
        }, 0, 0);
        _infoButton.Click += (_, _) => RequestInfo();
        _toolTip.SetToolTip(_infoButton, "Info zu QuellenHelfer (Alt+I)");
        _layout.Controls.Add(_infoButton, 1, 0);
        var description = new WrappingLabel
        {
            Text = "Erfasst markierten Text mit seiner Quelle und fügt ihn mit Quellenangabe wieder ein.",
            ForeColor = AppTheme.MutedText,
            Margin = Padding.Empty
        };
        _layout.Controls.Add(description, 0, 1);
        _layout.SetColumnSpan(description, 2);
        foreach (string action in new[] { "Strg+Alt+C erfassen", "Strg+Alt+V einfügen" })
        {
            _actions.Controls.Add(new WrappingLabel
            {
                Text = action,
                Dock = DockStyle.None,
                Font = AppTheme.CreateUiFont(9F),
                ForeColor = AppTheme.MutedText,
                BackColor = AppTheme.SurfaceSoft,
                Padding = new Padding(8, 4, 8, 4),
                Margin = new Padding(0, 0, 8, 0)
            });
        }
        _layout.Controls.Add(_actions, 0, 2);
        _layout.SetColumnSpan(_actions, 2);
        Controls.Add(_layout);
    }

    public void RequestInfo() => InfoRequested?.Invoke(this, EventArgs.Empty);

    protected override void Dispose(bool disposing)
    {
        if (disposing) _toolTip.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Lays a header out in a panel as wide as the main window at this DPI, scaled from the 96-dpi
    /// layout like MainForm.ProbeLayoutAtDpi, and measures it in the header's coordinates.
    /// </summary>
    internal static HeaderLayoutProbe ProbeLayoutAtDpi(int dpi)
    {
        using var header = new MainHeaderCard();
        using Panel container = new() { Size = UiSelectionLogic.ScaleLogicalSize(new Size(1240, 700), dpi), BackColor = AppTheme.Canvas };
        float scaleFactor = Math.Max(96, dpi) / 96F;
        if (scaleFactor != 1F) header.Scale(new SizeF(scaleFactor, scaleFactor));
        container.Controls.Add(header);
        MainForm.PerformLayoutTree(container);

        Rectangle info = MainForm.BoundsRelativeTo(header._infoButton, header);
        Rectangle[] actions = header._actions.Controls.Cast<Control>()
            .Select(action => MainForm.BoundsRelativeTo(action, header)).ToArray();
        int actionsTop = actions.Min(action => action.Top);
        InfoGlyphButton button = header._infoButton;
        bool usesGlyph = button.GlyphSource != InfoGlyphSource.SystemInformationIcon;
        return new HeaderLayoutProbe(
            actions.Length,
            header._actions.Controls.Cast<Control>().All(action => action.Visible)
                && actions.All(action => header.ClientRectangle.Contains(action)),
            header.Height,
            usesGlyph ? button.Text == InfoGlyphProvider.InfoGlyph : button.Text.Length == 0 && button.Image is not null,
            usesGlyph,
            button.FlatStyle == FlatStyle.Flat && button.FlatAppearance.BorderSize == 0
                && button.BackColor == ThemeColorLogic.FindOpaqueBackground(header),
            info.Left >= header.ClientSize.Width / 2 && info.Bottom <= actionsTop
                && header.ClientRectangle.Contains(info),
            !actions.Any(action => action.IntersectsWith(info)),
            !string.IsNullOrWhiteSpace(button.AccessibleName)
                && !string.IsNullOrWhiteSpace(button.AccessibleDescription)
                && header._toolTip.GetToolTip(button).Contains("Alt+I"));
    }
}

/*
 * Stacks radio buttons in one column and tracks the chosen one as an index, raising
 * SelectedIndexChanged whether the choice came from code or from a click. Each button drops
 * mouse-wheel messages, so scrolling over the group never changes the choice. ProbeAtDpi builds a
 * throwaway group in a fixed-width panel, scales it to a DPI, runs layout and reports containment,
 * text width, vertical order and native look as a RadioGroupLayoutProbe.
 */
namespace QuellenHelfer;

internal sealed class ScrollSafeRadioButton : RadioButton
{
    internal const int MouseWheelMessage = 0x020A;

    public ScrollSafeRadioButton()
    {
        AutoSize = true;
        AutoEllipsis = false;
        Appearance = Appearance.Normal;
        FlatStyle = FlatStyle.System;
        UseVisualStyleBackColor = true;
        AccessibleRole = AccessibleRole.RadioButton;
        Cursor = Cursors.Hand;
        Margin = new Padding(0, 4, 0, 4);
    }

    /// <summary>
    /// Static so the probe can check the rule without creating a window.
    /// </summary>
    internal static bool SuppressesSelectionChange(int message) =>
        message == MouseWheelMessage;

    protected override void WndProc(ref Message m)
    {
        // The mouse-wheel message is swallowed before the base sees it; every other message passes
        // through.
        if (SuppressesSelectionChange(m.Msg))
            return;
        base.WndProc(ref m);
    }
}

internal readonly record struct RadioGroupLayoutProbe(
    int OptionCount,
    bool UsesNativeRadioAppearance,
    bool AllVisibleAndContained,
    bool AllTextsFullyVisible,
    bool VerticallyOrdered,
    bool MouseWheelSuppressed);

internal sealed class RadioOptionGroup : TableLayoutPanel
{
    private readonly List<ScrollSafeRadioButton> _buttons = [];
    /// <summary>
    /// While the setter changes Checked, this flag makes the CheckedChanged handlers return early
    /// so the event fires only once.
    /// </summary>
    private bool _updatingSelection;
    /// <summary>
    /// Minus one means nothing is selected until the setter runs or a button is clicked.
    /// </summary>
    private int _selectedIndex = -1;

    public event EventHandler? SelectedIndexChanged;

    public int SelectedIndex
    {
        get => _selectedIndex;
        set
        {
            // Out-of-range values and the current index are ignored silently, with no event.
            if (value < 0 || value >= _buttons.Count || value == _selectedIndex)
                return;

            _updatingSelection = true;
            try
            {
                _selectedIndex = value;
                for (int index = 0; index < _buttons.Count; index++)
                    _buttons[index].Checked = index == value;
            }
            finally
            {
                // The finally resets the flag even if a CheckedChanged handler throws.
                _updatingSelection = false;
            }

            SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    internal IReadOnlyList<ScrollSafeRadioButton> Buttons => _buttons;

    public RadioOptionGroup(params string[] options)
    {
        Dock = DockStyle.Top;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        ColumnCount = 1;
        RowCount = options.Length;
        BackColor = Color.Transparent;
        Margin = new Padding(0, 6, 0, 0);
        ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100.0F));

        for (int index = 0; index < options.Length; index++)
        {
            // A per-iteration copy is captured so each handler keeps its own button's index.
            int buttonIndex = index;
            RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var button = new ScrollSafeRadioButton
            {
                Text = options[index],
                AccessibleName = options[index],
                TabIndex = index
            };
            button.CheckedChanged += (_, _) => SelectCheckedButton(buttonIndex, button);
            _buttons.Add(button);
            Controls.Add(button, 0, index);
        }
    }

    private void SelectCheckedButton(int index, RadioButton button)
    {
        // Unchecking the old button also raises CheckedChanged, and the Checked test drops it;
        // e.g. clicking option 2 while 0 is selected sets index 2 and raises one event.
        if (_updatingSelection || !button.Checked || index == _selectedIndex)
            return;
        _selectedIndex = index;
        SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
    }

    internal static RadioGroupLayoutProbe ProbeAtDpi(int availableWidth, int dpi, params string[] options)
    {
        using var host = new Panel { Size = new Size(availableWidth, 500) };
        using var group = new RadioOptionGroup(options) { Dock = DockStyle.Top };
        // DPI values below 96 are clamped to no scaling; 144 DPI gives a factor of 1.5.
        float scale = Math.Max(96, dpi) / 96.0F;
        if (scale != 1.0F) group.Scale(new SizeF(scale, scale));
        host.Controls.Add(group);
        // Handles are created and layout forced so the button bounds hold real positions before
        // they are measured.
        host.CreateControl();
        group.CreateControl();
        host.PerformLayout();
        group.PerformLayout();

        bool contained = group.Buttons.All(button =>
            button.Visible && group.ClientRectangle.Contains(button.Bounds));
        // A text counts as complete when the button is at least as wide as its preferred width.
        bool complete = group.Buttons.All(button =>
            button.Width >= button.GetPreferredSize(Size.Empty).Width);
        // Zip with Skip(1) pairs each button with the next; one button or none passes trivially.
        bool vertical = group.Buttons.Zip(group.Buttons.Skip(1))
            .All(pair => pair.First.Bottom <= pair.Second.Top);
        return new RadioGroupLayoutProbe(
            group.Buttons.Count,
            group.Buttons.All(button =>
                button.GetType() == typeof(ScrollSafeRadioButton)
                && button.Appearance == Appearance.Normal
                && button.AccessibleRole == AccessibleRole.RadioButton),
            contained,
            complete,
            vertical,
            ScrollSafeRadioButton.SuppressesSelectionChange(
                ScrollSafeRadioButton.MouseWheelMessage));
    }
}

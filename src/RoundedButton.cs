/*
 * Makes a flat button whose colors follow a primary or secondary variant, change on hover and gray
 * out when disabled, with its Region clipped to rounded corners on each resize. Every state change
 * funnels into ApplyColors, which takes the back, text and border colors from AppTheme.
 */
using System.Drawing.Drawing2D;

namespace QuellenHelfer;

internal sealed class RoundedButton : Button
{
    private readonly ButtonVariant _variant;

    public RoundedButton(ButtonVariant variant = ButtonVariant.Secondary)
    {
        _variant = variant;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        FlatStyle = FlatStyle.Flat;
        // Primary buttons draw no border; secondary buttons get a one-pixel border.
        FlatAppearance.BorderSize = variant != ButtonVariant.Primary ? 1 : 0;
        FlatAppearance.BorderColor = AppTheme.Border;
        Padding = new Padding(12, 5, 12, 5);
        Margin = new Padding(4);
        Cursor = Cursors.Hand;
        UseVisualStyleBackColor = false;
        // Setting colors here gives the button its resting look before any mouse or enable event
        // arrives.
        ApplyColors(false);
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        ApplyColors(true);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        ApplyColors(false);
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        Cursor = Enabled ? Cursors.Hand : Cursors.Default;
        // Toggling Enabled resets to the non-hover look; ApplyColors picks the gray colors when
        // disabled.
        ApplyColors(false);
    }

#if MONO
    // Mono's WinForms has no Control.DeviceDpi; its forms are laid out at 96 dpi.
    private new int DeviceDpi => 96;
#endif

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        using GraphicsPath path = CardPanel.CreateRoundedPath(
            ClientRectangle,
            Math.Max(3, (int)Math.Round(AppTheme.ButtonCornerRadius * DeviceDpi / 96.0f)));
        // The path above uses a 6-pixel radius scaled from 96 DPI, e.g. 9 at 144 DPI and never
        // under 3; the previous region is disposed first.
        Region?.Dispose();
        Region = new Region(path);
    }

    private void ApplyColors(bool hovered)
    {
        // Disabled is checked first so a hover can never bring back the active colors on a
        // disabled button.
        if (!Enabled)
        {
            BackColor = AppTheme.DisabledSurface;
            ForeColor = AppTheme.DisabledText;
            FlatAppearance.BorderColor = AppTheme.Border;
            return;
        }

        BackColor = _variant == ButtonVariant.Primary
            ? hovered ? AppTheme.PrimaryHover : AppTheme.Primary
            : hovered ? AppTheme.ControlHover : AppTheme.Surface;
        ForeColor = _variant == ButtonVariant.Primary ? Color.White : AppTheme.Text;
        FlatAppearance.BorderColor = AppTheme.Border;
    }
}

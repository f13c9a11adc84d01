/*
 * Draws a surface-colored panel with rounded corners by clipping its Region to a rounded path on
 * every resize and stroking a border along the same shape in OnPaint. The corner radius and border
 * width scale with DeviceDpi against 96, and the static path builder is shared with the button
 * controls.
 */
using System.Drawing.Drawing2D;

namespace QuellenHelfer;

internal class CardPanel : Panel
{
    public Color BorderColor { get; set; } = AppTheme.Border;

    /// <summary>
    /// Corner radius in pixels at 96 DPI; ScaleValue converts it before every use.
    /// </summary>
    public int CornerRadius { get; set; } = AppTheme.CardCornerRadius;

    public CardPanel()
    {
        BackColor = AppTheme.Surface;
        Padding = new Padding(20);
        Margin = new Padding(0, 0, 0, 14);
        DoubleBuffered = true;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
    }

#if MONO
    // Mono's WinForms has no Control.DeviceDpi; its forms are laid out at 96 dpi.
    private new int DeviceDpi => 96;
#endif

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        using GraphicsPath path = CreateRoundedPath(ClientRectangle, ScaleValue(CornerRadius));
        // Each resize makes a new Region, so the old one is disposed before it is replaced.
        Region?.Dispose();
        Region = new Region(path);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        var rectangle = ClientRectangle;
        // Shrinking by one pixel keeps the right and bottom strokes inside the client area instead
        // of clipped off.
        rectangle.Width--;
        rectangle.Height--;
        using GraphicsPath path = CreateRoundedPath(rectangle, ScaleValue(CornerRadius));
        // The pen widens with DPI, e.g. 1.5 pixels at 144 DPI, never thinner than 1.
        using var pen = new Pen(BorderColor, MathF.Max(1.0f, DeviceDpi / 96.0f));
        e.Graphics.DrawPath(pen, path);
    }

    /// <summary>
    /// Example: radius 8 at 144 DPI gives 8 * 1.5 = 12; the result is never below 1.
    /// </summary>
    private int ScaleValue(int value) =>
        Math.Max(1, (int)Math.Round(value * DeviceDpi / 96.0f));

    internal static GraphicsPath CreateRoundedPath(Rectangle rectangle, int radius)
    {
        var path = new GraphicsPath();
        if (rectangle.Width <= 0 || rectangle.Height <= 0)
            return path;

        // The diameter is capped by the shorter side so opposite arcs never overlap, e.g. radius 8
        // on a 100x10 rectangle gives diameter 10.
        int diameter = Math.Min(radius * 2, Math.Min(rectangle.Width, rectangle.Height));
        if (diameter <= 1)
        {
            path.AddRectangle(rectangle);
            return path;
        }

        // Arcs run clockwise from the top-left corner; consecutive arcs in one figure are joined
        // by straight edges.
        var arc = new Rectangle(rectangle.Location, new Size(diameter, diameter));
        path.AddArc(arc, 180, 90);
        arc.X = rectangle.Right - diameter;
        path.AddArc(arc, 270, 90);
        arc.Y = rectangle.Bottom - diameter;
        path.AddArc(arc, 0, 90);
        arc.X = rectangle.Left;
        path.AddArc(arc, 90, 90);
        path.CloseFigure();
        return path;
    }
}

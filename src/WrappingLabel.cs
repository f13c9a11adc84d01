/*
 * A label that wraps its text at the width its container gives it and takes the height of the
 * wrapped text, so the long German texts in the cards, the status card and the About dialog are
 * never cut. It measures with TextRenderer like the About dialog's layout probe.
 */
namespace QuellenHelfer;

internal sealed class WrappingLabel : Label
{
    private const TextFormatFlags MeasureFlags =
        TextFormatFlags.Top | TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl | TextFormatFlags.NoPadding;

    public WrappingLabel()
    {
        AutoSize = true;
        Dock = DockStyle.Top;
    }

    /// <summary>
    /// Without a proposed width (Mono's dock layout asks that way) a docked label spans its parent
    /// and wraps at the parent's width; otherwise it is as wide as its text, at most the proposed
    /// width.
    /// </summary>
    public override Size GetPreferredSize(Size proposedSize)
    {
        bool proposed = proposedSize.Width is > 0 and < int.MaxValue;
        bool fillsParent = !proposed && Dock != DockStyle.None && Parent is not null;
        int width = proposed ? proposedSize.Width : fillsParent ? Parent!.DisplayRectangle.Width : int.MaxValue;
        Size text = TextRenderer.MeasureText(Text, Font,
            new Size(Math.Max(1, width - Padding.Horizontal), int.MaxValue), MeasureFlags);
        return new Size(
            fillsParent ? width : Math.Min(width, text.Width + Padding.Horizontal),
            text.Height + Padding.Vertical);
    }
}

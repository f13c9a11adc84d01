/*
 * Colour calculations for the theme: relative luminance, the contrast ratio of two colours, and
 * the first opaque background up a control's parent chain.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace QuellenHelfer;

internal static class ThemeColorLogic
{
    public static double RelativeLuminance(Color color)
    {
        // Converts a 0–255 sRGB channel to linear light: small values scale linearly and larger
        // ones follow the 2.4 power curve. Alpha is ignored.
        static double Linearize(byte channel)
        {
            double value = channel / 255d;
            return value <= 0.04045 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
        }

        return 0.2126 * Linearize(color.R)
            + 0.7152 * Linearize(color.G)
            + 0.0722 * Linearize(color.B);
    }

    public static double ContrastRatio(Color first, Color second)
    {
        double lighter = Math.Max(RelativeLuminance(first), RelativeLuminance(second));
        double darker = Math.Min(RelativeLuminance(first), RelativeLuminance(second));
        // Argument order does not matter; white against black gives (1 + 0.05) / (0 + 0.05) = 21,
        // and equal colours give 1.
        return (lighter + 0.05) / (darker + 0.05);
    }

    public static Color FindOpaqueBackground(Control? start)
    {
        // Controls whose alpha is below 255 are skipped; if none is opaque or start is null,
        // Surface is returned.
        for (Control? current = start; current is not null; current = current.Parent)
        {
            if (current.BackColor.A == 255)
                return current.BackColor;
        }

        return AppTheme.Surface;
    }
}

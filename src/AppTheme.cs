/*
 * Defines the light colour palette, the card and button corner radii, and a font factory that
 * picks the first installed Segoe UI variant.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace QuellenHelfer;

internal static class AppTheme
{
    public const int CardCornerRadius = 8;
    public const int ButtonCornerRadius = 6;

    public static readonly Color Canvas = Color.FromArgb(243, 243, 243);
    public static readonly Color Surface = Color.FromArgb(251, 251, 251);
    public static readonly Color SurfaceSoft = Color.FromArgb(247, 247, 247);
    public static readonly Color Primary = Color.FromArgb(0, 103, 192);
    public static readonly Color PrimaryHover = Color.FromArgb(0, 90, 158);
    /// <summary>
    /// Accent is the same colour as Primary; StatusSurface below likewise reuses Surface.
    /// </summary>
    public static readonly Color Accent = Primary;
    public static readonly Color SelectionSurface = Color.FromArgb(235, 243, 251);
    public static readonly Color SelectionHover = Color.FromArgb(224, 238, 250);
    public static readonly Color ControlHover = Color.FromArgb(240, 240, 240);
    public static readonly Color ToggleInactive = Color.FromArgb(229, 229, 229);
    public static readonly Color ToggleBorder = Color.FromArgb(117, 117, 117);
    public static readonly Color DisabledSurface = Color.FromArgb(238, 238, 238);
    public static readonly Color DisabledText = Color.FromArgb(96, 96, 96);
    public static readonly Color Text = Color.FromArgb(26, 26, 26);
    public static readonly Color MutedText = Color.FromArgb(93, 93, 93);
    public static readonly Color Border = Color.FromArgb(229, 229, 229);
    public static readonly Color StatusSurface = Surface;
    public static readonly Color StatusText = Color.FromArgb(65, 65, 65);
    public static readonly Color SuccessSurface = Color.FromArgb(223, 246, 221);
    public static readonly Color SuccessText = Color.FromArgb(15, 107, 54);
    public static readonly Color SuccessBorder = Color.FromArgb(168, 220, 164);
    public static readonly Color ErrorSurface = Color.FromArgb(253, 231, 233);
    public static readonly Color ErrorText = Color.FromArgb(164, 38, 44);
    public static readonly Color ErrorBorder = Color.FromArgb(235, 178, 183);

    public static Font CreateUiFont(float size = 10F, FontStyle style = FontStyle.Regular)
    {
        // Families are tried from most to least specific. GDI+ silently substitutes another family
        // when the requested one is missing, so the created font's Name is compared with the
        // request to detect a real match.
        foreach (string family in new[] { "Segoe UI Variable Text", "Segoe UI Variable", "Segoe UI" })
        {
            try
            {
                // The test font is always disposed; a match returns a fresh font with the same
                // family, size and style.
                using var test = new Font(family, size, style, GraphicsUnit.Point);
                if (string.Equals(test.Name, family, StringComparison.OrdinalIgnoreCase))
                    return new Font(family, size, style, GraphicsUnit.Point);
            }
            catch (ArgumentException) { /* Try the next known family. */ }
        }

        // When no family matched, plain Segoe UI is requested anyway and may itself be
        // substituted.
        return new Font("Segoe UI", size, style, GraphicsUnit.Point);
    }
}

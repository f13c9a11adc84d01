/*
 * Builds a round info button that shows a glyph from an installed Segoe icon font, or else a
 * bitmap of the system information icon. InfoGlyphProvider picks the font from the installed
 * family names, preferring the Fluent font over MDL2. The button records which source it used in
 * GlyphSource and owns the icon font or the fallback bitmap, disposing it along with itself.
 */
using System.Collections.Generic;
using System.Drawing.Text;

namespace QuellenHelfer;

internal static class InfoGlyphProvider
{
    public const string FluentFontFamily = "Segoe Fluent Icons";
    public const string Mdl2FontFamily = "Segoe MDL2 Assets";
    public const string InfoGlyph = "\uE946";

    public static string? SelectFontFamily(IEnumerable<string> availableFamilies)
    {
        // A case-insensitive set matches family names regardless of casing and collapses
        // duplicates.
        var families = new HashSet<string>(availableFamilies, StringComparer.OrdinalIgnoreCase);
        if (families.Contains(FluentFontFamily)) return FluentFontFamily;
        // Null means neither icon font is present, and the caller then falls back to an image.
        return families.Contains(Mdl2FontFamily) ? Mdl2FontFamily : null;
    }
}

internal sealed class InfoGlyphButton : Button
{
    /// <summary>
    /// Set only on the fallback path; this button created the bitmap, so it disposes it.
    /// </summary>
    private readonly Image? _ownedFallbackImage;
    /// <summary>
    /// Set only on the font path; this button created the font, so it disposes it.
    /// </summary>
    private readonly Font? _ownedFont;
    public InfoGlyphSource GlyphSource { get; }

    public InfoGlyphButton()
    {
        AutoSize = false;
        // A fixed square size lets OnSizeChanged's half-side radius turn the button into a circle.
        Size = new Size(36, 36);
        MinimumSize = new Size(36, 36);
        FlatStyle = FlatStyle.Flat;
        UseVisualStyleBackColor = false;
        FlatAppearance.BorderSize = 0;
        BackColor = AppTheme.Surface;
        ForeColor = AppTheme.Text;
        FlatAppearance.MouseOverBackColor = AppTheme.ControlHover;
        FlatAppearance.MouseDownBackColor = AppTheme.SelectionSurface;
        TextAlign = ContentAlignment.MiddleCenter;
        ImageAlign = ContentAlignment.MiddleCenter;
        Cursor = Cursors.Hand;

        string? family = InfoGlyphProvider.SelectFontFamily(
            FontFamily.Families.Select(item => item.Name));
        if (family is not null)
        {
            Font = _ownedFont = new Font(family, 14.0F, FontStyle.Regular, GraphicsUnit.Point);
            Text = InfoGlyphProvider.InfoGlyph;
            GlyphSource = family.Equals(
                    InfoGlyphProvider.FluentFontFamily,
                    StringComparison.OrdinalIgnoreCase)
                ? InfoGlyphSource.SegoeFluentIcons
                : InfoGlyphSource.SegoeMdl2Assets;
        }
        else
        {
            // ToBitmap yields a new bitmap kept in the owned field so Dispose can release it.
            _ownedFallbackImage = SystemIcons.Information.ToBitmap();
            Image = _ownedFallbackImage;
            Text = string.Empty;
            GlyphSource = InfoGlyphSource.SystemInformationIcon;
        }
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        // The radius is half the shorter side, so a 36x36 button gets radius 18 and diameter 36, a
        // full circle.
        using var path = CardPanel.CreateRoundedPath(
            ClientRectangle,
            Math.Max(1, Math.Min(Width, Height) / 2));
        Region?.Dispose();
        Region = new Region(path);
    }

    protected override void Dispose(bool disposing)
    {
        // The owned bitmap is released only when disposing is true, before the base releases the
        // rest; the owned font after it, once the base no longer uses it.
        if (disposing) _ownedFallbackImage?.Dispose();
        base.Dispose(disposing);
        if (disposing) _ownedFont?.Dispose();
    }
}

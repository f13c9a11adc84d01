/*
 * Holds the results of a layout check on the About dialog: the close button, the fit of the
 * content in its panels and the contrast of the button text.
 */
namespace QuellenHelfer;

internal readonly record struct AboutLayoutProbe(
    bool ButtonContract,
    bool HandleCreated,
    string Text,
    bool Visible,
    bool HasPaintableSize,
    bool InsideActionHost,
    bool InsideBody,
    bool ContentInsideCard,
    bool ExactContentFits,
    bool ResponsibilityFits,
    double Contrast);

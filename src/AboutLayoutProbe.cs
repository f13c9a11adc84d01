/*
 * Holds the results of a layout check on the About dialog: the close button, the fit of the
 * content in its panels and the contrast of the button text.
 */
namespace QuellenHelfer;

internal readonly record struct AboutLayoutProbe(
    bool CloseButtonIsStandardButton,
    bool CloseButtonHandleCreated,
    string CloseButtonText,
    bool CloseButtonVisible,
    bool CloseButtonHasPaintableSize,
    bool CloseButtonInsideActionHost,
    bool ActionsInsideBody,
    bool ContentInsideCard,
    bool ExactContentFits,
    bool ResponsibilityFits,
    double CloseButtonContrast);

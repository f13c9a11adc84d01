/*
 * Holds the results of a layout check on a header row of hotkey actions and its info button.
 */
namespace QuellenHelfer;

internal readonly record struct HeaderLayoutProbe(
    int ActionCount,
    bool AllVisibleAndContained,
    int RequiredHeight,
    bool InfoIsIconOnly,
    bool InfoUsesWindowsGlyph,
    bool InfoRestIsQuiet,
    bool InfoIsTopRight,
    bool InfoDoesNotOverlapHotkeys,
    bool InfoAccessibilityConfigured);

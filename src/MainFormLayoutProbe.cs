/*
 * Main form layout measurements captured together, so checks compare one value.
 */
using System.Drawing;

namespace QuellenHelfer;

internal readonly record struct MainFormLayoutProbe(
    int SourceOptionCount,
    int InsertionOptionCount,
    bool AllRadioButtonsInsideCards,
    bool StatusInsideClient,
    bool NoMainScroll,
    Size PhysicalSize);

/*
 * Holds the About dialog's fixed content rules: where the clickable name starts in the
 * dedication, the DPI scaling of logical sizes, the close button's size and how the homepage is
 * opened.
 */
using System.Diagnostics;

namespace QuellenHelfer;

internal static class AboutDialogContent
{
    private const string HomepageUrl = "https://fenterex-software.example/";
    private static readonly Size CloseButtonLogicalSize = new(112, 34);

    public static int DedicationLinkStart { get; } = "Für meine Tochter Frida".IndexOf("Frida", StringComparison.Ordinal);

    /// <summary>
    /// DPI values below 96 count as 96, as in the layout probes. Example: 52 at 144 DPI gives 78.
    /// </summary>
    public static int ScaleLogical(int logical, int dpi) =>
        (int)Math.Round(logical * Math.Max(96, dpi) / 96.0, MidpointRounding.AwayFromZero);

    /// <summary>
    /// 34 logical pixels high, so the button fits the 52-pixel action row at every DPI.
    /// </summary>
    public static Size ScaleCloseButton(int dpi) =>
        UiSelectionLogic.ScaleLogicalSize(CloseButtonLogicalSize, dpi);

    /// <summary>
    /// Shell execution hands the address to the default browser.
    /// </summary>
    public static ProcessStartInfo CreateHomepageStartInfo() => new(HomepageUrl) { UseShellExecute = true };
}

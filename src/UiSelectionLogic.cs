/*
 * Holds the pure layout and selection rules of the main window and the About dialog: window bounds
 * and minimum sizes scaled to a DPI and kept inside the working area, the main table's row styles,
 * the order of the radio options, the switch between one and two card columns and the compact
 * status text.
 */
namespace QuellenHelfer;

internal static class UiSelectionLogic
{
    private static readonly Size MainLogicalSize = new(1240, 700);
    private static readonly Size MainLogicalMinimumSize = new(760, 540);
    private static readonly Size AboutLogicalSize = new(620, 440);
    private static readonly Size AboutLogicalMinimumSize = new(520, 360);

    /// <summary>
    /// Client width from which two cards fit side by side; the minimum window at 96 DPI (760
    /// pixels) falls below it and stacks the cards.
    /// </summary>
    private const int TwoColumnMinimumClientWidth = 900;
    private const int StatusTextMaximumLength = 160;

    public static Rectangle CalculateResponsiveMainBounds(Rectangle workingArea, int dpi) =>
        CenterInWorkingArea(workingArea, ScaleLogicalSize(MainLogicalSize, dpi));

    public static Size CalculateMainMinimumSize(Rectangle workingArea, int dpi) =>
        FitIntoWorkingArea(workingArea, ScaleLogicalSize(MainLogicalMinimumSize, dpi));

    public static Rectangle CalculateAboutBounds(Rectangle workingArea, int dpi) =>
        CenterInWorkingArea(workingArea, ScaleLogicalSize(AboutLogicalSize, dpi));

    public static Size CalculateAboutMinimumSize(Rectangle workingArea, int dpi) =>
        FitIntoWorkingArea(workingArea, ScaleLogicalSize(AboutLogicalMinimumSize, dpi));

    /// <summary>
    /// Example: 1240x700 at 144 DPI gives 1860x1050; below 96 DPI nothing is scaled.
    /// </summary>
    public static Size ScaleLogicalSize(Size logical, int dpi) =>
        new(AboutDialogContent.ScaleLogical(logical.Width, dpi), AboutDialogContent.ScaleLogical(logical.Height, dpi));

    /// <summary>
    /// Header and status card size to their content; the settings grid between them takes the
    /// rest.
    /// </summary>
    public static IEnumerable<SizeType> CreateMainLayoutRowStyles() =>
        [SizeType.AutoSize, SizeType.Percent, SizeType.AutoSize];

    /// <summary>
    /// Options in MainForm: "Volle URL", "Nur Hauptseite", "Quellen-Button".
    /// </summary>
    public static int IndexFromSourceMode(SourceDisplayMode mode) => mode switch
    {
        SourceDisplayMode.HostOnly => 1,
        SourceDisplayMode.OpenButton => 2,
        _ => 0
    };

    public static SourceDisplayMode SourceModeFromIndex(int index) => index switch
    {
        1 => SourceDisplayMode.HostOnly,
        2 => SourceDisplayMode.OpenButton,
        _ => SourceDisplayMode.FullUrl
    };

    /// <summary>
    /// Options in MainForm: "Quelle direkt unter jedem Text", "Quellen am Ende sammeln".
    /// </summary>
    public static int IndexFromInsertionOrder(InsertionOrder order) =>
        order == InsertionOrder.SourcesCollectedAtEnd ? 1 : 0;

    public static InsertionOrder InsertionOrderFromIndex(int index) =>
        index == 1 ? InsertionOrder.SourcesCollectedAtEnd : InsertionOrder.SourceBelowEachText;

    public static bool UseTwoColumnMainLayout(int clientWidth) =>
        clientWidth >= TwoColumnMinimumClientWidth;

    /// <summary>
    /// Collapses line breaks and whitespace runs to one space and trims; a longer text is cut to
    /// the maximum length with a closing "…".
    /// </summary>
    public static string CompactStatusText(string text)
    {
        string compact = string.Join(" ", text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return compact.Length <= StatusTextMaximumLength
            ? compact
            : compact[..(StatusTextMaximumLength - 1)].TrimEnd() + "…";
    }

    private static Size FitIntoWorkingArea(Rectangle workingArea, Size size) =>
        new(Math.Min(size.Width, workingArea.Width), Math.Min(size.Height, workingArea.Height));

    private static Rectangle CenterInWorkingArea(Rectangle workingArea, Size size)
    {
        Size fitted = FitIntoWorkingArea(workingArea, size);
        return new Rectangle(
            workingArea.X + (workingArea.Width - fitted.Width) / 2,
            workingArea.Y + (workingArea.Height - fitted.Height) / 2,
            fitted.Width,
            fitted.Height);
    }
}

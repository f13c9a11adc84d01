/*
 * Compares and commits the target chosen in the target dialog. Null stands for manual mode.
 */
namespace QuellenHelfer;

internal static class TargetSelectionLogic
{
    /// <summary>
    /// Two manual choices are the same; a window and manual mode are not; two windows are the same
    /// when they are the same running window.
    /// </summary>
    public static bool IsSameSelection(WindowCandidate? current, WindowCandidate? chosen) =>
        current is null || chosen is null
            ? current is null && chosen is null
            : CollectedSourceSession.IsSameRuntimeTarget(current, chosen);

    public static WindowCandidate? ResolveCommit(WindowCandidate? current, WindowCandidate? chosen, bool confirmed) =>
        confirmed ? chosen : current;
}

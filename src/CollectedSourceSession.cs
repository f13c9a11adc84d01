/*
 * Collects captures for one target window: the first TryAdd binds the session to that window,
 * later adds succeed only for the same running window and refresh the stored snapshot, and Clear
 * unbinds it.
 */
namespace QuellenHelfer;

/// <summary>
/// Hält mehrere erkannte Quellen für eine einmalige Zielfenster-Bindung.
/// </summary>
public sealed class CollectedSourceSession
{
    private readonly List<CapturedContent> _items = new();

    public int Count => _items.Count;
    /// <summary>
    /// Exposes the list itself, so readers see later adds and Clear.
    /// </summary>
    public IReadOnlyList<CapturedContent> Items => _items;
    public WindowCandidate? BoundTarget { get; private set; }

    public bool TryAdd(CapturedContent content, WindowCandidate target, out string? error)
    {
        // A rejected add leaves both the items and the binding unchanged.
        if (BoundTarget is not null && !IsSameRuntimeTarget(BoundTarget, target))
        {
            error = "Die Sammlung ist bereits an ein anderes Zielfenster gebunden.";
            return false;
        }

        BoundTarget = target;
        _items.Add(content);
        error = null;
        return true;
    }

    public void UpdateValidatedTarget(WindowCandidate target)
    {
        if (BoundTarget is not null && IsSameRuntimeTarget(BoundTarget, target))
            BoundTarget = target;
    }

    public void Clear()
    {
        _items.Clear();
        BoundTarget = null;
    }

    /// <summary>
    /// Same window means equal handle and process ID, process name ignoring case, and titles that
    /// WindowTargetLogic treats as equivalent.
    /// </summary>
    public static bool IsSameRuntimeTarget(WindowCandidate first, WindowCandidate second) =>
        first.Handle == second.Handle
        && first.ProcessId == second.ProcessId
        && string.Equals(first.ProcessName, second.ProcessName, StringComparison.OrdinalIgnoreCase)
        && WindowTargetLogic.AreEquivalentRuntimeTitles(first.WindowTitle, second.WindowTitle);
}

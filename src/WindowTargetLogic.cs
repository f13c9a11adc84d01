/*
 * Holds the pure rules for choosing target windows: which candidates qualify, how the list is
 * deduplicated and ordered, and how a saved process-name-and-title pair is matched to a freshly
 * enumerated window. WindowCandidate carries the data read from a handle. Its Identity is the part
 * meant for storage, since the handle itself is not part of it.
 */
namespace QuellenHelfer
{
    /// <summary>Stabiler Merkmalssatz eines Fensters anstelle des reinen HWND-Werts.</summary>
    public sealed record WindowTargetIdentity(
        [property: System.Text.Json.Serialization.JsonPropertyName("processName")] string ProcessName,
        [property: System.Text.Json.Serialization.JsonPropertyName("windowTitle")] string WindowTitle);

    /// <summary>Ein Fenster, das als Ziel in Frage kommt.</summary>
    public sealed record WindowCandidate(
        IntPtr Handle,
        int ProcessId,
        string ProcessName,
        string WindowTitle,
        bool IsVisible = true,
        bool IsCloaked = false)
    {
        /// <summary>Speicherbare Merkmale des ausgewählten Fensters.</summary>
        public WindowTargetIdentity Identity => new(ProcessName, WindowTitle);

        /// <summary>
        /// The friendly program name comes before the title, so WINWORD with Bericht.docx becomes
        /// "Word — Bericht.docx".
        /// </summary>
        public string DisplayName => WindowTargetLogic.GetFriendlyProcessName(ProcessName) + " — " + WindowTitle;

        public override string ToString() => DisplayName;
    }

    /// <summary>Reproduzierbare Regeln zum Filtern, Sortieren und Wiederverbinden.</summary>
    public static class WindowTargetLogic
    {
        /// <summary>
        /// Process names are compared ignoring case and after trimming, so "DWM" is excluded as
        /// well.
        /// </summary>
        private static readonly HashSet<string> ExcludedProcesses = new(StringComparer.OrdinalIgnoreCase)
        {
            "csrss", "dwm", "LockApp", "SearchHost", "SearchApp", "ShellExperienceHost",
            "StartMenuExperienceHost", "TextInputHost", "winlogon", "taskhostw"
        };

        /// <summary>
        /// Keeps the first candidate per handle, then sorts by friendly name and title in the
        /// current culture ignoring case, so chrome sorts as Chrome before Word.
        /// </summary>
        public static IReadOnlyList<WindowCandidate> FilterAndSort(IEnumerable<WindowCandidate> windows, int ownProcessId) =>
            windows.Where(window => IsSuitable(window, ownProcessId))
                .GroupBy(window => window.Handle)
                .Select(group => group.First())
                .OrderBy(window => GetFriendlyProcessName(window.ProcessName), StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(window => window.WindowTitle, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();

        /// <summary>Sucht ein neu entdecktes Fenster anhand der gespeicherten Merkmale.</summary>
        public static WindowCandidate? MatchSavedTarget(WindowTargetIdentity saved,
            IEnumerable<WindowCandidate> candidates)
        {
            // A null identity or a blank saved name or title never matches anything.
            if (saved is null || string.IsNullOrWhiteSpace(saved.ProcessName)
                || string.IsNullOrWhiteSpace(saved.WindowTitle)) return null;

            // Names and titles must match exactly apart from case and surrounding whitespace;
            // unlike AreEquivalentRuntimeTitles, a leading change marker is not ignored here.
            var matches = candidates
                .Where(candidate => string.Equals(candidate.ProcessName.Trim(), saved.ProcessName.Trim(), StringComparison.OrdinalIgnoreCase)
                    && string.Equals(candidate.WindowTitle.Trim(), saved.WindowTitle.Trim(), StringComparison.OrdinalIgnoreCase))
                .ToArray();

            // Nur ein eindeutiger Treffer stellt die Verbindung wieder her.
            return matches.Length == 1 ? matches[0] : null;
        }

        /// <summary>
        /// Vergleicht zwei Fenstertitel ohne Beachtung der Groß-/Kleinschreibung
        /// und ohne vorangestellten Änderungsindikator (* oder •).
        /// </summary>
        public static bool AreEquivalentRuntimeTitles(string selectedTitle, string currentTitle)
        {
            // Markers are stripped repeatedly before the second trim, so "•• Bericht" and
            // "bericht" compare equal.
            static string Normalize(string value) => value.Trim().TrimStart('*', '•').TrimStart();
            return string.Equals(Normalize(selectedTitle), Normalize(currentTitle),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Zero handles, this process, hidden or cloaked windows, blank names or titles, and the
        /// shell processes in ExcludedProcesses all fail.
        /// </summary>
        public static bool IsSuitable(WindowCandidate window, int ownProcessId) =>
            window.Handle != IntPtr.Zero && window.ProcessId != ownProcessId && window.IsVisible
            && !window.IsCloaked && !string.IsNullOrWhiteSpace(window.ProcessName)
            && !string.IsNullOrWhiteSpace(window.WindowTitle)
            && !ExcludedProcesses.Contains(window.ProcessName.Trim());

        /// <summary>
        /// Matching uppercases invariantly, so winword maps to Word; unknown names come back
        /// unchanged with their original casing.
        /// </summary>
        public static string GetFriendlyProcessName(string processName) => processName.ToUpperInvariant() switch
        {
            "WINWORD" => "Word", "POWERPNT" => "PowerPoint", "EXCEL" => "Excel",
            "MSACCESS" => "Access", "NOTEPAD" => "Editor", "CHROME" => "Chrome",
            "MSEDGE" => "Edge", "FIREFOX" => "Firefox", _ => processName
        };
    }
}

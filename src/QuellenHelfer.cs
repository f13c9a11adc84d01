/*
 * Declares the window-service contract the target picker relies on, plus small enums for instance
 * role, icon source, button style, dog animation phases, source display and insertion order.
 */
namespace QuellenHelfer
{
    internal enum SingleInstanceRole
    {
        Primary,
        Secondary
    }

    /// <summary>
    /// NativeWindowService implements this contract over Win32.
    /// </summary>
    internal interface IWindowService
    {
        IReadOnlyList<WindowCandidate> GetTargetWindows();
        bool TryGetForegroundWindow(out WindowCandidate current);
        bool TryValidate(WindowCandidate target, out WindowCandidate current);
        Task<bool> ActivateAsync(WindowCandidate target);
    }

    internal enum InfoGlyphSource
    {
        SegoeFluentIcons,
        SegoeMdl2Assets,
        SystemInformationIcon
    }

    internal enum ButtonVariant
    {
        Primary,
        Secondary,
        Quiet
    }

    internal enum DogAnimationPhase
    {
        RunningIn,
        Looking,
        RunningOut,
        Completed
    }

    public enum SourceDisplayMode
    {
        FullUrl,
        HostOnly,
        OpenButton
    }

    public enum InsertionOrder
    {
        SourceBelowEachText,
        SourcesCollectedAtEnd
    }
}

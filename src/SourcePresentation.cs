/*
 * Decides how a capture's source is shown in the pasted note: the visible link text for each
 * display mode and the plain-text line. The link target itself always stays the full address or
 * the file URI.
 */
namespace QuellenHelfer;

internal static class SourcePresentation
{
    private const string OpenButtonText = "Quelle öffnen";

    /// <summary>
    /// A web source shows its full address, its host or the button text; a local file shows its
    /// path, or its file name in HostOnly mode, and never the button text. Without a source the
    /// capture's DisplaySource notice is shown.
    /// </summary>
    public static string GetLinkText(CapturedContent content, SourceDisplayMode mode)
    {
        if (content.IsLocalFile)
            return mode == SourceDisplayMode.HostOnly ? Path.GetFileName(content.LocalFilePath!) : content.LocalFilePath!;

        if (string.IsNullOrWhiteSpace(content.SourceUrl) || !Uri.TryCreate(content.SourceUrl, UriKind.Absolute, out Uri? uri))
            return content.DisplaySource;

        return mode switch
        {
            SourceDisplayMode.HostOnly => uri.Host,
            SourceDisplayMode.OpenButton => OpenButtonText,
            _ => content.SourceUrl
        };
    }

    /// <summary>
    /// Plain text cannot hold a button, so a web source in OpenButton mode writes the button text
    /// followed by the target, like the collected list does.
    /// </summary>
    public static string GetPlainText(CapturedContent content, SourceDisplayMode mode) =>
        mode == SourceDisplayMode.OpenButton && !content.IsLocalFile && !string.IsNullOrWhiteSpace(content.LinkTarget)
            ? OpenButtonText + ": " + content.LinkTarget
            : "Quelle: " + GetLinkText(content, mode);
}

/*
 * Holds one capture: copied text, web address and capture time, plus an optional local file path
 * that, when non-blank, takes over: links use its file URI and the display shows the path itself.
 */
namespace QuellenHelfer;

public sealed record CapturedContent(
    string Text,
    string SourceUrl,
    DateTimeOffset CapturedAt,
    string? LocalFilePath = null)
{
    public bool IsLocalFile => !string.IsNullOrWhiteSpace(LocalFilePath);

    public string? LinkTarget => IsLocalFile ? LocalDocumentSource.CreateFileUri(LocalFilePath!) : SourceUrl;

    public string DisplaySource => IsLocalFile
        ? LocalFilePath!
        : (string.IsNullOrWhiteSpace(SourceUrl) ? "Quelle konnte nicht automatisch ermittelt werden" : SourceUrl);
}

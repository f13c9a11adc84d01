/*
 * Holds a drop result: whether files were dropped, the path, or an error.
 */
namespace QuellenHelfer;

internal readonly record struct FileDropSourceResult(bool IsFileDrop, string? FilePath, string? Error)
{
    public bool IsValidSingleFile => IsFileDrop && FilePath != null && Error == null;
}

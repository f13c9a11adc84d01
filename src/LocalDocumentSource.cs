/*
 * Resolves the local file a user is citing from one of three sources: a single dropped file, the
 * active Word or PowerPoint document, or a PDF shown in a browser or Adobe reader. Each resolver
 * first checks the foreground window's process name. It then reaches the running application
 * through COM, or reads the source address from the clipboard's HTML. The candidate path goes to a
 * shared validator that rejects blank, unrooted, malformed or missing paths. COM objects are bound
 * late by member name and released in finally blocks, and expected COM and conversion failures
 * become null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Forms = System.Windows.Forms;

namespace QuellenHelfer;

internal static class LocalDocumentSource
{
    /// <summary>
    /// Both native calls return this HRESULT on success; any other code is treated as nothing
    /// found.
    /// </summary>
    private const int Success = 0;

    [DllImport("ole32.dll", CharSet = CharSet.Unicode)]
    private static extern int CLSIDFromProgID(string progId, out Guid classId);

    [DllImport("oleaut32.dll")]
    private static extern int GetActiveObject(ref Guid classId, nint reserved, [MarshalAs(UnmanagedType.IUnknown)] out object? value);

    /// <summary>
    /// Returns the default result when the drop carries no file list, so callers can tell a
    /// non-file drop from a file drop that failed. A file list that is not a string array becomes
    /// empty and fails the one-file count.
    /// </summary>
    public static FileDropSourceResult ResolveFileDrop(Forms.IDataObject data)
    {
        if (!data.GetDataPresent(DataFormats.FileDrop))
        {
            return default;
        }

        return ResolveSingleFile(data.GetData(DataFormats.FileDrop) as string[] ?? Array.Empty<string>(), File.Exists);
    }

    /// <summary>
    /// Only non-blank paths are counted, and exactly one must remain. Every result built here
    /// passes true first, with either the full path or a message, never both. The existence check
    /// is passed in, so it can be replaced without touching the disk.
    /// </summary>
    internal static FileDropSourceResult ResolveSingleFile(IEnumerable<string> paths, Func<string, bool> fileExists)
    {
        string[] allowed = paths.Where(path => !string.IsNullOrWhiteSpace(path)).ToArray();
        if (allowed.Length != 1)
        {
            return new FileDropSourceResult(true, null, "Bitte wählen Sie im Explorer genau eine Datei aus.");
        }

        string normalized;
        try
        {
            normalized = Path.GetFullPath(allowed[0]);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return new FileDropSourceResult(true, null, "Der ausgewählte Dateipfad ist ungültig.");
        }

        // Rootedness is checked again after normalising, before the existence check runs.
        if (!Path.IsPathRooted(normalized) || !fileExists(normalized))
        {
            return new FileDropSourceResult(true, null, "Die ausgewählte Datei ist nicht mehr verfügbar.");
        }

        return new FileDropSourceResult(true, normalized, null);
    }

    public static string? TryResolveOfficeDocument(WindowCandidate? sourceWindow)
    {
        if (sourceWindow is null)
        {
            return null;
        }

        string processName = sourceWindow.ProcessName;
        if (!IsSupportedOfficeProcess(processName))
        {
            return null;
        }

        try
        {
            // GetRunningComObject only attaches to an instance that is already running; no
            // application is started.
            object? app = GetRunningComObject(processName.Equals("WINWORD", StringComparison.OrdinalIgnoreCase)
                ? "Word.Application"
                : "PowerPoint.Application");
            if (app is null)
            {
                return null;
            }

            object? activeWindow = null;
            object? document = null;
            try
            {
                activeWindow = GetProperty(app, "ActiveWindow");
                // The handle is read as Hwnd, then as HWND. If neither property exists, the null
                // converts to 0, which never equals a real window handle.
                long activeHandle = Convert.ToInt64(GetProperty(activeWindow, "Hwnd") ?? GetProperty(activeWindow, "HWND"), CultureInfo.InvariantCulture);
                // Stops a document from a different window of the same application being returned
                // in place of the one in the foreground.
                if (activeHandle != sourceWindow.Handle.ToInt64())
                {
                    return null;
                }

                document = GetProperty(app, processName.Equals("WINWORD", StringComparison.OrdinalIgnoreCase)
                    ? "ActiveDocument"
                    : "ActivePresentation");
                // directory is only checked for being non-blank; the returned path comes from
                // FullName alone.
                string? directory = GetProperty(document, "Path") as string;
                string? fullName = GetProperty(document, "FullName") as string;
                return ValidateExistingLocalPath(directory, fullName, File.Exists);
            }
            finally
            {
                // Released in reverse order of acquisition. ReleaseComObject skips nulls, so early
                // returns are covered.
                ReleaseComObject(document);
                ReleaseComObject(activeWindow);
                ReleaseComObject(app);
            }
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException or FormatException or OverflowException or ArgumentException or TargetInvocationException)
        {
            return null;
        }
    }

    public static string? TryResolveBrowserPdf(string? clipboardHtml, WindowCandidate? sourceWindow)
    {
        if (sourceWindow is null || !IsSupportedPdfBrowser(sourceWindow.ProcessName))
        {
            return null;
        }

        // Only file URIs qualify, so a PDF served from a web address yields null.
        Uri? uri = ClipboardFormats.ExtractSourceUri(clipboardHtml);
        if (uri is null || !uri.IsFile)
        {
            return null;
        }

        try
        {
            return ValidateExistingPdfPath(uri.LocalPath, File.Exists);
        }
        catch (Exception ex) when (ex is InvalidOperationException or UriFormatException)
        {
            return null;
        }
    }

    public static string? TryResolveAdobePdf(WindowCandidate? sourceWindow)
    {
        if (sourceWindow is null || !IsSupportedAdobeProcess(sourceWindow.ProcessName))
        {
            return null;
        }

        try
        {
            object? app = GetRunningComObject("AcroExch.App");
            if (app is null)
            {
                return null;
            }

            object? activeDocument = null;
            object? pdDocument = null;
            try
            {
                activeDocument = InvokeMethod(app, "GetActiveDoc");
                if (activeDocument is null)
                {
                    return null;
                }

                // If any call here returns null, later calls also return null, and the blank file
                // name is rejected by validation.
                pdDocument = InvokeMethod(activeDocument, "GetPDDoc");
                string? fullName = ValidateExistingPdfPath(
                    Convert.ToString(InvokeMethod(pdDocument, "GetFileName"), CultureInfo.InvariantCulture),
                    File.Exists);
                if (fullName is null)
                {
                    return null;
                }

                string? title = Convert.ToString(InvokeMethod(activeDocument, "GetTitle"), CultureInfo.InvariantCulture);
                // The reader's active document may not be the foreground window's, so its file
                // name or title must appear in that window's title.
                return AdobeDocumentMatchesForeground(fullName, title, sourceWindow.WindowTitle) ? fullName : null;
            }
            finally
            {
                ReleaseComObject(pdDocument);
                ReleaseComObject(activeDocument);
                ReleaseComObject(app);
            }
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException or FormatException or OverflowException or ArgumentException or TargetInvocationException)
        {
            return null;
        }
    }

    internal static bool IsSupportedOfficeProcess(string processName)
        => processName.Equals("WINWORD", StringComparison.OrdinalIgnoreCase)
            || processName.Equals("POWERPNT", StringComparison.OrdinalIgnoreCase);

    internal static bool IsSupportedPdfBrowser(string processName)
        => processName.Equals("msedge", StringComparison.OrdinalIgnoreCase)
            || processName.Equals("chrome", StringComparison.OrdinalIgnoreCase)
            || processName.Equals("firefox", StringComparison.OrdinalIgnoreCase);

    internal static bool IsSupportedAdobeProcess(string processName)
        => processName.Equals("Acrobat", StringComparison.OrdinalIgnoreCase)
            || processName.Equals("AcroRd32", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the normalised path only if it is rooted and the file exists; malformed input
    /// returns null instead of throwing.
    /// </summary>
    internal static string? ValidateExistingLocalPath(string? directory, string? fullName, Func<string, bool> fileExists)
    {
        if (string.IsNullOrWhiteSpace(directory) || string.IsNullOrWhiteSpace(fullName))
        {
            return null;
        }

        try
        {
            string normalized = Path.GetFullPath(fullName);
            return Path.IsPathRooted(normalized) && fileExists(normalized) ? normalized : null;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }

    internal static string? ValidateExistingPdfPath(string? fullName, Func<string, bool> fileExists)
    {
        if (string.IsNullOrWhiteSpace(fullName))
        {
            return null;
        }

        try
        {
            // Rootedness is tested before normalising, so a relative name such as doc.pdf is
            // rejected rather than resolved against the current directory. The extension test
            // ignores case, so .PDF passes.
            if (!Path.IsPathRooted(fullName) || !Path.GetExtension(fullName).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            string normalized = Path.GetFullPath(fullName);
            return fileExists(normalized) ? normalized : null;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }

    /// <summary>
    /// Example: C:\x\Bericht.pdf and the window title "Bericht.pdf - Adobe Acrobat" match on the
    /// file name. Otherwise the trimmed reader title is tried; blank names never match.
    /// </summary>
    internal static bool AdobeDocumentMatchesForeground(string fullPath, string? adobeTitle, string windowTitle)
    {
        string fileName = Path.GetFileName(fullPath);
        return (!string.IsNullOrWhiteSpace(fileName) && windowTitle.Contains(fileName, StringComparison.OrdinalIgnoreCase))
            || (!string.IsNullOrWhiteSpace(adobeTitle) && windowTitle.Contains(adobeTitle.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    public static string CreateFileUri(string fullPath)
        => new Uri(Path.GetFullPath(fullPath), UriKind.Absolute).AbsoluteUri;

    private static object? GetRunningComObject(string progId)
    {
        if (CLSIDFromProgID(progId, out Guid classId) != Success)
        {
            return null;
        }

        // Looks the class up among running COM objects; a failure code yields null rather than an
        // exception.
        return GetActiveObject(ref classId, IntPtr.Zero, out object? value) == Success ? value : null;
    }

    /// <summary>
    /// Late-bound property read. A missing member returns null, so callers can try another name;
    /// other invocation errors reach the caller's catch.
    /// </summary>
    private static object? GetProperty(object? target, string name)
    {
        if (target is null)
        {
            return null;
        }

        try
        {
            return target.GetType().InvokeMember(name, BindingFlags.GetProperty, binder: null, target, args: null);
        }
        catch (MissingMethodException)
        {
            return null;
        }
    }

    /// <summary>
    /// Parameterless late-bound method call, with the same null handling as GetProperty.
    /// </summary>
    private static object? InvokeMethod(object? target, string name)
    {
        if (target is null)
        {
            return null;
        }

        try
        {
            return target.GetType().InvokeMember(name, BindingFlags.InvokeMethod, binder: null, target, args: null);
        }
        catch (MissingMethodException)
        {
            return null;
        }
    }

    /// <summary>
    /// Releases the wrapper's reference right away instead of waiting for garbage collection;
    /// values that are not COM objects are ignored.
    /// </summary>
    private static void ReleaseComObject(object? value)
    {
        if (value is not null && Marshal.IsComObject(value))
        {
            Marshal.ReleaseComObject(value);
        }
    }
}

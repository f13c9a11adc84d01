/*
 * Supplies the application icon, which is loaded once on first access to AppIcon.Current and
 * shared from then on.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace QuellenHelfer;

internal static class AppIcon
{
    public static Icon Current { get; } = Load();

    private static Icon Load()
    {
        // Order: the .ico in the Assets folder beside the application, then the icon associated
        // with the executable, then the system default; the listed exceptions also fall back to
        // the default.
        string path = Path.Combine(AppContext.BaseDirectory, "Assets", "QuellenHelfer.ico");
        try
        {
            if (File.Exists(path))
                return new Icon(path);

            return Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return SystemIcons.Application;
        }
    }
}

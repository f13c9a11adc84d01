/*
 * Gives a window the rounded corners of current Windows through DWM. Older Windows, or a desktop
 * without DWM, keeps its square corners; that is no error.
 */
using System.Runtime.InteropServices;

namespace QuellenHelfer;

internal static class WindowAppearance
{
    private const int DwmwaWindowCornerPreference = 33;
    private const int DwmwcpRound = 2;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr hWnd, int attribute, ref int value, int size);

    /// <summary>
    /// True when DWM took the corner preference.
    /// </summary>
    public static bool TryApplyFluentChrome(IntPtr handle)
    {
        int preference = DwmwcpRound;
        try
        {
            return DwmSetWindowAttribute(handle, DwmwaWindowCornerPreference, ref preference, sizeof(int)) == 0;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
    }
}

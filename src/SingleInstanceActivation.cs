/*
 * Keeps the tool to one instance per session. A named mutex held for the process's lifetime
 * decides the role; a second start posts a registered window message to all top-level windows, and
 * the first instance's main window comes forward when it receives it.
 */
using System.Runtime.InteropServices;

namespace QuellenHelfer;

internal static class SingleInstanceActivation
{
    private const string MutexName = @"Local\QuellenHelfer.SingleInstance";
    private static readonly uint ActivationMessage = NativeMethods.RegisterWindowMessage("QuellenHelfer.ActivateInstance");
    private static IntPtr _instanceMutex;

    /// <summary>
    /// The primary keeps the mutex handle until the process ends; a secondary, whose handle comes
    /// with ERROR_ALREADY_EXISTS, closes it at once.
    /// </summary>
    public static SingleInstanceRole AcquireRole()
    {
        IntPtr mutex = NativeMethods.CreateMutex(IntPtr.Zero, true, MutexName);
        if (mutex != IntPtr.Zero && Marshal.GetLastWin32Error() == NativeMethods.ErrorAlreadyExists)
        {
            NativeMethods.CloseHandle(mutex);
            return SingleInstanceRole.Secondary;
        }

        _instanceMutex = mutex;
        return SingleInstanceRole.Primary;
    }

    public static void ActivatePrimary() =>
        NativeMethods.PostMessage(NativeMethods.HwndBroadcast, ActivationMessage, IntPtr.Zero, IntPtr.Zero);

    /// <summary>
    /// A failed registration yields 0, which must not turn every empty message into a request.
    /// </summary>
    public static bool IsActivationMessage(int message) =>
        ActivationMessage != 0 && message == (int)ActivationMessage;
}

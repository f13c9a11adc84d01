/*
 * Lists the top-level windows a user may pick, rechecks a chosen window before use and brings it
 * to the foreground through Win32 calls. Every path reads a window through ReadWindow, which turns
 * a handle into a WindowCandidate or null. Each result is then checked with WindowTargetLogic's
 * rules, using this process's id so the helper never targets itself. ActivateAsync calls
 * TryValidate first, so a closed or reused handle is refused before any input threads are joined.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;

namespace QuellenHelfer
{
    internal sealed class NativeWindowService : IWindowService
    {
        public IReadOnlyList<WindowCandidate> GetTargetWindows()
        {
            var windows = new List<WindowCandidate>();
            // The callback returns true for every window so enumeration never stops early; handles
            // that ReadWindow rejects are simply not added.
            NativeMethods.EnumWindows((handle, _) =>
            {
                var window = ReadWindow(handle);
                if (window is not null) windows.Add(window);
                return true;
            }, IntPtr.Zero);

            return WindowTargetLogic.FilterAndSort(windows, Environment.ProcessId);
        }

        public bool TryValidate(WindowCandidate target, out WindowCandidate current)
        {
            // On every false return current stays null despite the non-nullable type, so callers
            // must check the result first.
            current = null!;
            // IsWindow rejects destroyed handles cheaply before the process lookup in ReadWindow.
            if (!NativeMethods.IsWindow(target.Handle)) return false;

            var observed = ReadWindow(target.Handle);
            // A live handle alone is not enough because handles can be reused. Process id, process
            // name and title must still agree, with titles compared ignoring case and a leading *
            // or • change marker, and the window must still pass IsSuitable.
            if (observed is null
                || observed.ProcessId != target.ProcessId
                || !string.Equals(observed.ProcessName, target.ProcessName, StringComparison.OrdinalIgnoreCase)
                || !WindowTargetLogic.AreEquivalentRuntimeTitles(target.WindowTitle, observed.WindowTitle)
                || !WindowTargetLogic.IsSuitable(observed, Environment.ProcessId)) return false;

            current = observed;
            return true;
        }

        public bool TryGetForegroundWindow(out WindowCandidate current)
        {
            // ReadWindow yields null for an invisible or untitled foreground window, and false is
            // then returned with current null.
            current = ReadWindow(NativeMethods.GetForegroundWindow())!;
            return current is not null && WindowTargetLogic.IsSuitable(current, Environment.ProcessId);
        }

        public async Task<bool> ActivateAsync(WindowCandidate target)
        {
            if (!TryValidate(target, out var current) || current is null) return false;
            if (NativeMethods.IsIconic(current.Handle)) NativeMethods.ShowWindowAsync(current.Handle, NativeMethods.SwShowRestore);

            // Vordergrundrechte gehören nicht dem Zielprogramm, sondern dem Fenster,
            // das aktiv ist, wenn der Benutzer im Hauptfenster auf «Los!» drückt.
            // Diesen Thread-Kontext kurz mit QuellenHelfer und Ziel verknüpfen.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                var foreground = NativeMethods.GetForegroundWindow();
                var foregroundThread = foreground == IntPtr.Zero ? 0U : NativeMethods.GetWindowThreadProcessId(foreground, out _);
                var targetThread = NativeMethods.GetWindowThreadProcessId(current.Handle, out _);
                var ownThread = NativeMethods.GetCurrentThreadId();
                // Only threads other than this one are attached, and the target's thread is
                // skipped when it is also the foreground thread, so each thread is joined at most
                // once per attempt.
                var attachedToForeground = foregroundThread != 0 && foregroundThread != ownThread
                    && NativeMethods.AttachThreadInput(ownThread, foregroundThread, true);
                var attachedToTarget = targetThread != 0 && targetThread != ownThread && targetThread != foregroundThread
                    && NativeMethods.AttachThreadInput(ownThread, targetThread, true);
                try
                {
                    NativeMethods.BringWindowToTop(current.Handle);
                    NativeMethods.SetForegroundWindow(current.Handle);
                }
                finally
                {
                    // Detaching in finally, in reverse order, keeps the input queues from staying
                    // joined even if a call throws.
                    if (attachedToTarget) NativeMethods.AttachThreadInput(ownThread, targetThread, false);
                    if (attachedToForeground) NativeMethods.AttachThreadInput(ownThread, foregroundThread, false);
                }

                // The switch gets 90 ms to take effect; with three attempts, activation gives up
                // after about 270 ms of waiting.
                await Task.Delay(90);
                if (NativeMethods.GetForegroundWindow() == current.Handle) return true;
            }
            return false;
        }

        private static WindowCandidate? ReadWindow(IntPtr handle)
        {
            if (!NativeMethods.IsWindowVisible(handle)) return null;
            var length = NativeMethods.GetWindowTextLength(handle);
            if (length <= 0) return null;
            var title = new StringBuilder(length + 1);
            if (NativeMethods.GetWindowText(handle, title, title.Capacity) <= 0) return null;
            NativeMethods.GetWindowThreadProcessId(handle, out uint processId);
            if (processId == 0) return null;
            try
            {
                // This throws if the process has exited in the meantime; the filtered catch then
                // drops the window instead of failing the whole enumeration.
                using var process = Process.GetProcessById((int)processId);
                NativeMethods.DwmGetWindowAttribute(
                    handle,
                    NativeMethods.DWMWA_CLOAKED,
                    out int cloakedState,
                    sizeof(int));
                return new WindowCandidate(
                    handle,
                    (int)processId,
                    process.ProcessName,
                    title.ToString().Trim(),
                    true,
                    cloakedState != 0);
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or Win32Exception)
            {
                return null;
            }
        }
    }
}

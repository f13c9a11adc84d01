/*
 * Starts the tool: the first instance runs the main window, a second start asks the first one to
 * come forward and ends.
 */
namespace QuellenHelfer;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        if (SingleInstanceActivation.AcquireRole() == SingleInstanceRole.Secondary)
        {
            SingleInstanceActivation.ActivatePrimary();
            return;
        }

        Application.Run(new MainForm());
    }
}

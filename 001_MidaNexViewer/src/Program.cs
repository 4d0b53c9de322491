/*
 * Starts the viewer: configures WinForms, applies the theme, then runs the main window.
 */
namespace MidaNex.Viewer;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        MidaNexTheme.ApplyGlobalMaterialTheme();
        Application.Run(new MainForm());
    }
}

namespace MidaNex.Viewer;

/// <summary>
/// What the generated ApplicationConfiguration of newer .NET does, for .NET Framework.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

namespace Launcher;

// What the newer Windows Forms SDK generates for this call, done by hand for .NET Framework.
static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

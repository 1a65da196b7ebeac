using Shared;

namespace Launcher;

static class Program
{
    /// <summary>
    /// Best effort only: it runs inside the crash handlers, so a failure to write the log is
    /// swallowed rather than raising a second exception.
    /// </summary>
    static void Log(Exception e)
    {
        try
        {
            Directory.CreateDirectory(AppEnv.DataDir);
            File.AppendAllText(Path.Combine(AppEnv.DataDir, "error.log"), $"{DateTime.Now:s}  {e}\r\n\r\n");
        }
        catch { }
    }

    [STAThread]
    static void Main(string[] args)
    {
        // This launcher keeps its own data folder. Set before anything reads AppEnv.DataDir.
        AppEnv.DataDir = AppEnv.Override ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VALNOTIA Launcher");

        // Only one copy may run. The updater relaunches the exe itself and briefly needs
        // two processes alive at once, so it is allowed to wait for the old one to leave.
        using var mtx = new Mutex(false, AppEnv.Override == null ? "VALNOTIA_LAUNCHER" : "VALNOTIA_LAUNCHER_TEST");
        var relaunch = args.Contains("--updated");
        bool got;
        // A normal start does not wait at all and a second copy exits. A relaunch with --updated
        // waits up to 15 seconds for the old process to let go.
        try { got = mtx.WaitOne(relaunch ? 15000 : 0); }
        catch (AbandonedMutexException) { got = true; }
        if (!got) return;
        ApplicationConfiguration.Initialize();
        // Anything that escapes leaves the user with no window and no hint; say somewhere.
        Application.ThreadException += (_, e) =>
        {
            Log(e.Exception);
            MessageBox.Show("Something went wrong in the launcher:\n\n" + e.Exception.Message +
                "\n\nDetails were saved to error.log in %APPDATA%\\VALNOTIA Launcher.",
                "VALNOTIA Launcher", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        };
        // This only logs. An exception that reaches here still ends the process.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex) Log(ex);
        };
        Application.Run(new MainForm());
    }
}

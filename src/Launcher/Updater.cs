using System.Diagnostics;

namespace Launcher;

// Self-update. An exe cannot delete itself while it runs, but it can be renamed. So the
// running copy is renamed to <exe>.old, the downloaded file takes its name, and the
// leftover .old is removed on a later start.
public static class Updater
{
    public static Version Current { get; } = System.Reflection.Assembly.GetExecutingAssembly()
        .GetName().Version is { } v ? new Version(v.Major, v.Minor, Math.Max(v.Build, 0)) : new Version(1, 0, 0);

    // The file itself, not the assembly path: this also has to work when run under
    // `dotnet `, which returns the dll.
    public static string? ExePath
    {
        get
        {
            var p = Environment.ProcessPath;
            // When hosted by dotnet the process path names the host, not this program, so no swap
            // is attempted.
            if (p == null || Path.GetFileNameWithoutExtension(p).Equals("dotnet", StringComparison.OrdinalIgnoreCase)) return null;
            // A test copy must never swap itself for the one the user runs.
            if (Shared.AppEnv.Override != null) return null;
            return p;
        }
    }

    public static void CleanUp()
    {
        try
        {
            var exe = ExePath;
            if (exe != null && File.Exists(exe + ".old")) File.Delete(exe + ".old");
        }
        catch { }
    }

    /// On success the new build has been started and the caller should exit. On failure
    /// the old build is put back and the caller carries on.
    public static bool Install(string downloaded)
    {
        var exe = ExePath;
        if (exe == null) return false;
        try
        {
            // A stale .old from an earlier swap would make the rename below fail.
            if (File.Exists(exe + ".old")) File.Delete(exe + ".old");
            File.Move(exe, exe + ".old");
            // If this fails, the catch moves .old back, but only when nothing sits at exe.
            File.Move(downloaded, exe);
        }
        catch
        {
            // Put back whatever was there, so a failure here cannot leave the user with no
            // launcher at all.
            try { if (!File.Exists(exe) && File.Exists(exe + ".old")) File.Move(exe + ".old", exe); } catch { }
            return false;
        }
        // --updated makes the new process wait for this one's mutex instead of exiting at once.
        Process.Start(new ProcessStartInfo(exe, "--updated") { UseShellExecute = true });
        return true;
    }
}

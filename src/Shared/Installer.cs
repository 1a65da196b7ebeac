/*
 * Installs and removes downloaded packages in each sim's Community folder and remembers what it
 * installed. Two JSON files under AppEnv.DataDir hold the state: installed.json maps a
 * sim-and-product key to a version and the top-level folders that were unpacked, and settings.json
 * holds each sim's Community folder. The constructor loads both files, migrates older formats and
 * resolves the folders before any other call. Install runs a caller-supplied download into a
 * temporary zip, checks its SHA-256 when the build lists one, and unpacks it; Uninstall deletes
 * the recorded folders.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Shared;

public class Installer
{
    private string StatePath => Path.Combine(AppEnv.DataDir, "installed.json");

    /// <summary>Per-sim Community folders.</summary>
    private string SettingsPath => Path.Combine(AppEnv.DataDir, "settings.json");
    /// <summary>Legacy single-file override, folded into settings.json by Installer.</summary>
    private string OldCommunityFile => Path.Combine(AppEnv.DataDir, "community.txt");

    private Dictionary<string, Entry> installed = new();   // key: "<sim>|<product id>"
    private readonly Dictionary<Sim, string?> community = new();

    /// <summary>The sims this installer manages; Community folders are only auto-detected
    /// for these.</summary>
    public Sim[] Sims { get; }

    public Installer(params Sim[] sims)
    {
        Sims = sims.Length > 0 ? sims : Shared.Sims.All;
        // A missing or unreadable state file, or JSON null, leaves the dictionary empty instead of
        // failing construction.
        try { installed = JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(StatePath)) ?? new(); } catch { }
        // Keys written before sim scoping had no prefix — those were 2020 installs.
        foreach (var k in installed.Keys.Where(k => !k.Contains('|')).ToList())
        {
            // Re-keys each entry under the 2020 prefix. The keys were copied with ToList, so
            // changing the dictionary here doesn't break the loop.
            installed[Sim.Msfs2020 + "|" + k] = installed[k];
            installed.Remove(k);
        }
        Settings s = new();
        try { s = JsonSerializer.Deserialize<Settings>(File.ReadAllText(SettingsPath)) ?? s; } catch { }
        try
        {
            if (File.Exists(OldCommunityFile))
            {
                var legacy = File.ReadAllText(OldCommunityFile).Trim();
                if (legacy.Length > 0)
                {
                    // A legacy path that contains Limitless or 2024 goes to 2024 and any other
                    // goes to 2020, while ??= keeps a value already in settings.json. The file is
                    // then deleted, and SaveSettings below stores the merged result.
                    if (legacy.Contains("Limitless") || legacy.Contains("2024")) s.Community2024 ??= legacy;
                    else s.Community2020 ??= legacy;
                }
                File.Delete(OldCommunityFile);
            }
        }
        catch { }
        foreach (var sim in Shared.Sims.All)
        {
            var saved = sim == Sim.Msfs2020 ? s.Community2020 : s.Community2024;
            // A saved folder is used only while it still exists. Otherwise detection runs, but
            // only for sims this instance manages, and the rest stay null.
            community[sim] = !string.IsNullOrEmpty(saved) && Directory.Exists(saved) ? saved
                : this.Sims.Contains(sim) ? FindCommunity(sim) : null;
        }
        SaveSettings();
    }

    /// <summary>The effective Community folder for a sim (detected or custom).</summary>
    public string? Community(Sim sim) => community[sim];
    public bool Detected(Sim sim) => community[sim] is { } c && Directory.Exists(c);

    public void SetCommunity(Sim sim, string path)
    {
        community[sim] = path;
        SaveSettings();
    }

    public void Redetect(Sim sim)
    {
        community[sim] = FindCommunity(sim);
        SaveSettings();
    }

    private void SaveSettings()
    {
        try
        {
            Directory.CreateDirectory(AppEnv.DataDir);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(new Settings
            {
                Community2020 = community[Sim.Msfs2020], Community2024 = community[Sim.Msfs2024]
            }));
        }
        catch { }
    }

    /// <summary>
    /// Reads InstalledPackagesPath from UserCfg.opt, first under roaming AppData and then in the
    /// store package's LocalCache, and returns that path's Community subfolder. A failure on one
    /// file moves on to the next. If neither file gives an existing path, it falls back to
    /// Packages\Community under either root, and otherwise returns null.
    /// </summary>
    private static string? FindCommunity(Sim sim)
    {
        string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string root = Path.Combine(roaming, sim == Sim.Msfs2020 ? "Microsoft Flight Simulator" : "Microsoft Flight Simulator 2024");
        string packageLocalCache = Path.Combine(local, "Packages",
            sim == Sim.Msfs2020 ? "Microsoft.FlightSimulator_8wekyb3d8bbwe" : "Microsoft.Limitless_8wekyb3d8bbwe", "LocalCache");
        foreach (var cfg in new[] { Path.Combine(root, "UserCfg.opt"), Path.Combine(packageLocalCache, "UserCfg.opt") })
        {
            try
            {
                if (!File.Exists(cfg)) continue;
                var m = Regex.Match(File.ReadAllText(cfg), "InstalledPackagesPath\\s+\"([^\"]+)\"");
                if (!m.Success || !Directory.Exists(m.Groups[1].Value)) continue;
                // Computed data root (UserCfg.opt), not a hardcoded user folder. The
                // Community folder is created when it does not exist yet.
                string dir = Path.Combine(m.Groups[1].Value, "Community");
                Directory.CreateDirectory(dir);
                return dir;
            }
            catch { continue; }
        }
        foreach (var r in new[] { Path.Combine(root, "Packages", "Community"), Path.Combine(packageLocalCache, "Packages", "Community") })
            if (Directory.Exists(r)) return r;
        return null;
    }

    private static string Key(Sim sim, string id) => sim + "|" + id;

    public string? InstalledVersion(Sim sim, string id) => installed.TryGetValue(Key(sim, id), out var e) ? e.Version : null;

    /// <summary>
    /// Unlike SaveSettings, errors here propagate to the Install or Uninstall caller.
    /// </summary>
    private void Save()
    {
        Directory.CreateDirectory(AppEnv.DataDir);
        File.WriteAllText(StatePath, JsonSerializer.Serialize(installed));
    }

    /// <summary>Target-aware download → verify (sim build) → unpack into the Community folder.</summary>
    public async Task Install(Sim sim, Product p, Func<Product, Sim, string, IProgress<int>?, Task> download, IProgress<int> progress)
    {
        string? folder = community[sim];
        if (folder == null || !Directory.Exists(folder))
            throw new Exception("Choose your " + Shared.Sims.Name(sim) + " Community folder first.");
        var build = p.BuildFor(sim) ?? throw new Exception(p.Name + " has no " + Shared.Sims.Name(sim) + " build yet.");
        // A GUID in the name gives each call its own temp file, and the finally block deletes it
        // whether or not the install succeeds.
        string tmp = Path.Combine(Path.GetTempPath(), "73xinstall_" + Guid.NewGuid().ToString("N") + ".zip");
        try
        {
            await download(p, sim, tmp, progress);
            // An empty Sha256 skips the check; otherwise both hashes are lowercased so hex case
            // doesn't matter.
            if (build.Sha256.Length > 0)            // verify the downloaded archive
            {
                using var fs = File.OpenRead(tmp);
                string hash = Convert.ToHexString(await SHA256.HashDataAsync(fs)).ToLowerInvariant();
                if (hash != build.Sha256.ToLowerInvariant())
                    throw new Exception("Download is corrupt (checksum mismatch). Try again.");
            }
            var newFolders = Unpack(tmp, folder);
            // Replaces any earlier entry for this sim and product with the folders just unpacked,
            // which is what Uninstall later deletes.
            installed[Key(sim, p.Id)] = new Entry { Version = build.Version, Folders = newFolders };
            Save();
        }
        finally { try { File.Delete(tmp); } catch { } }
    }

    public void Uninstall(Sim sim, string id)
    {
        string? folder = community[sim];
        // With no Community folder nothing is deleted, but the entry is still removed.
        if (folder != null && installed.TryGetValue(Key(sim, id), out var e))
            foreach (var f in e.Folders) DeleteFolder(Path.Combine(folder, f));
        installed.Remove(Key(sim, id));
        Save();
    }

    private static void DeleteFolder(string? p) { try { if (p != null && Directory.Exists(p)) Directory.Delete(p, true); } catch { } }

    private static List<string> Unpack(string zip, string community)
    {
        using var archive = ZipFile.OpenRead(zip);
        // The trailing separator makes the prefix check exact: with root C:\Sim\Community\, a path
        // inside C:\Sim\Community2 does not match.
        string root = Path.GetFullPath(community).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // Collects the distinct top-level names, treating both slash kinds alike. Entries
        // pkgA/manifest.json and pkgA/a.bin yield [pkgA], while a loose readme.txt yields a name
        // with no manifest, which the check below rejects.
        var newFolders = archive.Entries
            .Select(e => e.FullName.Replace('\\', '/').Split('/')[0])
            .Where(n => n.Length > 0).Distinct().ToList();
        // packages are always <id>/... — anything else (flat files, traversal names) is refused
        foreach (var name in newFolders)
            if (name is "." or ".." || name.Contains(':') ||
                archive.Entries.All(e => e.FullName.Replace('\\', '/') != name + "/manifest.json"))
                throw new Exception("Unexpected package layout in the download (\"" + name + "\").");
        // Existing copies are deleted only after every name passes the layout check, so no files
        // from a previous version remain mixed in.
        foreach (var f in newFolders) DeleteFolder(Path.Combine(community, f));
        foreach (var entry in archive.Entries)
        {
            string dest = Path.GetFullPath(Path.Combine(community, entry.FullName));
            if (!dest.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new Exception("Download contains an unsafe path.");
            if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\')) Directory.CreateDirectory(dest);
            else { Directory.CreateDirectory(Path.GetDirectoryName(dest)!); entry.ExtractToFile(dest, true); }
        }
        return newFolders;
    }

    /// <summary>
    /// Folders holds top-level names relative to the Community folder, not full paths.
    /// </summary>
    private class Entry { public string Version { get; set; } = ""; public List<string> Folders { get; set; } = new(); }
    private class Settings { public string? Community2020 { get; set; } public string? Community2024 { get; set; } }
}

namespace Shared;

/// <summary>Per-user data directory; `X73_DATA_DIR` overrides it (portable use and tests).</summary>
public static class AppEnv
{
    public static readonly string? Override = Environment.GetEnvironmentVariable("X73_DATA_DIR");
    /// <summary>
    /// This is read once at type initialisation; the environment variable is not consulted again,
    /// though the field stays assignable.
    /// </summary>
    public static string DataDir = Override
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VALNOTIA V10 Beta Center");
}

/// <summary>One release-notes entry. The feed's contract is { version, date, notes }.</summary>
public class ChangelogEntry
{
    public string Version { get; set; } = "";
    public string Date { get; set; } = "";
    public string Notes { get; set; } = "";
}

/// <summary>One per-sim build of a product.</summary>
public class Build
{
    public long Size { get; set; }
    public string Version { get; set; } = "";
    public string Sha256 { get; set; } = "";
}

/// <summary>Product row. builds[] carries the per-sim builds.</summary>
public class Product
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public string Version { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string Thumb { get; set; } = "";
    public string? Requires { get; set; }
    public string Creator { get; set; } = "";
    public bool Owned { get; set; }
    public string Status { get; set; } = "published";
    public long Size { get; set; }
    public List<ChangelogEntry> Changelog { get; set; } = new();
    public Dictionary<string, Build> Builds { get; set; } = new();

    /// <summary>The build for a sim; null when the product isn't built for it. Products
    /// without builds[] fall back to the single legacy build, which serves every target.</summary>
    public Build? BuildFor(Sim sim)
    {
        // Legacy products return null only when both size and hash are empty. Otherwise the
        // top-level fields become one build shared by every sim.
        if (Builds.Count == 0)
            return Size <= 0 && Sha256.Length <= 0 ? null
                : new Build { Version = Version, Size = Size, Sha256 = Sha256 };
        // Msfs2020 looks up "2020"; every other sim looks up "2024".
        return Builds.TryGetValue(sim == Sim.Msfs2020 ? "2020" : "2024", out var b) ? b : null;
    }
    public bool Has(Sim sim) => BuildFor(sim) != null;
    /// <summary>
    /// Without a build for the sim, the product's own Version is reported.
    /// </summary>
    public string VersionFor(Sim sim) => BuildFor(sim)?.Version ?? Version;
}

/// <summary>Disk cache of the fetched thumbs, keyed by product id and thumb value;
/// survives restarts.</summary>
public static class ThumbCache
{
    public static async Task<Image?> Get(Product p, Func<Task<byte[]?>> download)
    {
        if (p.Thumb.Length == 0) return null;
        // Both values become part of the file name. Rejecting separators and other invalid
        // characters keeps the file inside the thumbs folder.
        if (p.Id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || p.Thumb.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return null;
        try
        {
            string dir = Path.Combine(AppEnv.DataDir, "thumbs");
            string file = Path.Combine(dir, p.Id + "_" + p.Thumb + ".img");
            byte[]? data = File.Exists(file) ? await File.ReadAllBytesAsync(file) : null;
            if (data == null)
            {
                data = await download();
                if (data == null) return null;
                // Bytes that don't decode are not kept, so the next call downloads again.
                using (var check = new MemoryStream(data)) using (Image.FromStream(check)) { }
                Directory.CreateDirectory(dir);
                // Earlier thumbs for this id are removed first, so a changed Thumb value replaces
                // the old file instead of piling up.
                foreach (var old in Directory.GetFiles(dir, p.Id + "_*.img")) File.Delete(old);
                await File.WriteAllBytesAsync(file, data);
            }
            using var ms = new MemoryStream(data);
            using var img = Image.FromStream(ms);
            return new Bitmap(img); // own a copy so the stream can be freed
        }
        catch { return null; }
    }
}

public static class Sims
{
    /// <summary>
    /// Every sim other than Msfs2020 is named as 2024.
    /// </summary>
    public static string Name(Sim s) => s == Sim.Msfs2020 ? "MSFS 2020" : "MSFS 2024";
    public static readonly Sim[] All = { Sim.Msfs2020, Sim.Msfs2024 };
}

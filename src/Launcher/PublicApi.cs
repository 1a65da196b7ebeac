using System.Net;
using System.Text.Json;
using Shared;

namespace Launcher;

// The small part of the API this launcher needs.
public class PublicApi
{
    readonly Config cfg;
    /// <summary>
    /// One client serves every call, so each request gets the same 20-second timeout.
    /// </summary>
    readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public PublicApi(Config c) { cfg = c; }

    string Url(string p) => cfg.ApiBase.TrimEnd('/') + "/public" + p;

    public bool Disabled { get; private set; }   // the API's catalogue kill-switch was on

    // The catalogue. Returns null products and an error string when it cannot be had,
    // so the caller can repaint its no-network page and retry rather than crash.
    public async Task<(List<Product>? products, string? error)> Catalog()
    {
        try
        {
            // Reset on every attempt, so a retry after the kill-switch is lifted clears it.
            Disabled = false;
            using var resp = await http.GetAsync(Url("/catalog"));
            // The API says 503 with {disabled:true} while the kill-switch is on. That
            // is a real state, not a network fault, so the page can say so.
            var body = await resp.Content.ReadAsStringAsync();
            // The body was read before this check so that a 503 payload can still be inspected.
            if (resp.StatusCode == HttpStatusCode.ServiceUnavailable)
            {
                try
                {
                    using var dj = JsonDocument.Parse(body);
                    // If "disabled" is not a boolean, GetBoolean throws and the catch treats this
                    // as an ordinary 503.
                    if (dj.RootElement.TryGetProperty("disabled", out var d) && d.GetBoolean())
                    {
                        Disabled = true;
                        return (null, dj.RootElement.GetProperty("error").GetString());
                    }
                }
                catch { /* fall through to the status check */ }
            }
            // Any other failing status throws here, and the outer catch turns it into the error
            // string.
            resp.EnsureSuccessStatusCode();
            using var j = JsonDocument.Parse(body);
            var products = new List<Product>();
            // Only a published aircraft counts as owned; liveries always do.
            foreach (var a in j.RootElement.GetProperty("aircraft").EnumerateArray())
            {
                var p = Read(a, "aircraft");
                // "status" must be present or the whole catalogue fails. A JSON null becomes
                // "soon".
                p.Status = a.GetProperty("status").GetString() ?? "soon";
                p.Owned = p.Status == "published";
                // The changelog is optional, but each entry needs version, date and notes or the
                // whole catalogue fails.
                if (a.TryGetProperty("changelog", out var cl) && cl.ValueKind == JsonValueKind.Array)
                    foreach (var c in cl.EnumerateArray())
                        p.Changelog.Add(new ChangelogEntry
                        {
                            Version = c.GetProperty("version").GetString() ?? "",
                            Date = c.GetProperty("date").GetString() ?? "",
                            Notes = c.GetProperty("notes").GetString() ?? "",
                        });
                products.Add(p);
            }
            foreach (var l in j.RootElement.GetProperty("liveries").EnumerateArray())
            {
                var p = Read(l, "livery");
                // "aircraft" must be present. A JSON null leaves Requires null.
                p.Requires = l.GetProperty("aircraft").GetString();
                p.Owned = true;
                products.Add(p);
            }
            return (products, null);
        }
        catch (Exception e) { return (null, e.Message); }
    }

    /// <summary>
    /// id, name, version, size, sha256 and thumb are required, and a missing one fails the whole
    /// catalogue. Builds are keyed by sim name, and a repeated key keeps the last value.
    /// </summary>
    static Product Read(JsonElement e, string type)
    {
        var p = new Product
        {
            Id = e.GetProperty("id").GetString() ?? "",
            Name = e.GetProperty("name").GetString() ?? "",
            Type = type,
            Version = e.GetProperty("version").GetString() ?? "",
            Size = e.GetProperty("size").GetInt64(),
            Sha256 = e.GetProperty("sha256").GetString() ?? "",
            Thumb = e.GetProperty("thumb").GetString() ?? "",
            Creator = e.TryGetProperty("creator", out var c) ? c.GetString() ?? "" : "",
        };
        // Per-sim builds, so each simulator downloads its own package.
        if (e.TryGetProperty("builds", out var bs) && bs.ValueKind == JsonValueKind.Object)
            foreach (var b in bs.EnumerateObject())
                p.Builds[b.Name] = new Build
                {
                    Version = b.Value.GetProperty("version").GetString() ?? "",
                    Size = b.Value.GetProperty("size").GetInt64(),
                    Sha256 = b.Value.GetProperty("sha256").GetString() ?? "",
                };
        return p;
    }

    // The thumbnail's bytes, or null when it cannot be had.
    public async Task<byte[]?> Thumbnail(string id)
    {
        try
        {
            // Escaped so the id stays one path segment even if it holds a slash.
            var r = await http.GetAsync(Url($"/thumbnail/{Uri.EscapeDataString(id)}"));
            return r.IsSuccessStatusCode ? await r.Content.ReadAsByteArrayAsync() : null;
        }
        catch { return null; }
    }

    // Streams straight to dest.
    public async Task Download(Product p, Sim sim, string dest, IProgress<int>? progress)
    {
        // Any Sim other than Msfs2020 asks for the 2024 build.
        var v = sim == Sim.Msfs2020 ? "2020" : "2024";
        using var resp = await http.SendAsync(new HttpRequestMessage(HttpMethod.Get,
            Url($"/download/{Uri.EscapeDataString(p.Id)}?sim={v}")), HttpCompletionOption.ResponseHeadersRead);
        if (!resp.IsSuccessStatusCode)
            throw new Exception("The download is not available right now (" + (int)resp.StatusCode + ").");
        // The server's length is preferred. Without it the sim's build size is used, then the
        // product size. A total of 0 means no progress is reported.
        var total = resp.Content.Headers.ContentLength ?? p.BuildFor(sim)?.Size ?? p.Size;
        using var src = await resp.Content.ReadAsStreamAsync();
        using var dst = File.Create(dest);
        var buf = new byte[81920];
        long done = 0;
        int n;
        while ((n = await src.ReadAsync(buf)) > 0)
        {
            await dst.WriteAsync(buf.AsMemory(0, n));
            done += n;
            // Computed in long to avoid overflow. Example: 40,960,000 of 81,920,000 bytes reports
            // 50. If more bytes arrive than total, the value can go above 100.
            if (total > 0) progress?.Report((int)(done * 100 / total));
        }
    }

    // ---- its own update ----

    string RootUrl(string p) => cfg.ApiBase.TrimEnd('/') + p;

    // Null when there is nothing to take, or the network is down. Offered updates are
    // signature-checked: this file replaces the program, so the signature is the whole
    // of what makes it safe to fetch one over plain network.
    public async Task<UpdateInfo?> CheckUpdate()
    {
        try
        {
            var r = await http.GetAsync(RootUrl("/launcher-update"));
            if (!r.IsSuccessStatusCode) return null;
            var u = JsonSerializer.Deserialize<UpdateInfo>(await r.Content.ReadAsStringAsync(),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // An unparsable version or a failed signature looks the same to the caller as no
            // update.
            if (u == null || !Version.TryParse(u.Version, out var v) || !u.SignatureOk()) return null;
            // The update must be strictly newer. Example: a manifest "1.2" is lower than Current
            // 1.2.0, because an unset part compares below 0.
            return v > Updater.Current ? u : null;
        }
        catch { return null; }
    }

    // Lands next to the running exe so the swap is a rename, not a copy across volumes.
    public async Task<string?> DownloadUpdate(UpdateInfo u, string dest)
    {
        // Any failure deletes the partial file and returns null.
        try
        {
            using var r = await http.GetAsync(RootUrl("/launcher-update/download"), HttpCompletionOption.ResponseHeadersRead);
            if (!r.IsSuccessStatusCode) return null;
            // Both streams are closed before the file is reopened, so the hash reads the finished
            // file.
            using (var src = await r.Content.ReadAsStreamAsync())
            using (var dst = File.Create(dest)) await src.CopyToAsync(dst);
            // Length and sha, not the signature, which was already checked on the claim.
            using var check = File.OpenRead(dest);
            if (check.Length != u.Size ||
                !Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(check))
                    .Equals(u.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                // Closed first because an open handle would stop the delete.
                check.Close();
                File.Delete(dest);
                return null;
            }
            return dest;
        }
        catch { try { File.Delete(dest); } catch { } return null; }
    }
}

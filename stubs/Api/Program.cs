// Stand-in for the catalogue API that the launcher's PublicApi talks to. It serves the
// products in data/products.json, zipping each build's folder under data/packages and
// computing its size and SHA-256, the thumbnails in data/thumbs, and the update manifest in
// data/update.json. `--disabled "reason"` (or the environment variable DISABLED) turns the
// catalogue's kill-switch on.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

var app = WebApplication.Create(args);
var data = Path.Combine(AppContext.BaseDirectory, "data");

JsonObject Load(string file) => JsonNode.Parse(File.ReadAllText(Path.Combine(data, file)))!.AsObject();
string Hex(byte[] b) => Convert.ToHexString(SHA256.HashData(b)).ToLowerInvariant();

// The same files give the same bytes on every run: sorted entries with a fixed time.
byte[] Zip(string package)
{
    var root = Path.Combine(data, "packages", package);
    using var ms = new MemoryStream();
    using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        foreach (var f in Directory.GetFiles(root, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            var entry = zip.CreateEntry(Path.GetRelativePath(root, f).Replace('\\', '/'));
            entry.LastWriteTime = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
            using var s = entry.Open();
            s.Write(File.ReadAllBytes(f));
        }
    return ms.ToArray();
}

byte[]? Thumb(JsonObject p) =>
    p["thumb"]?.GetValue<string>() is { } f && File.Exists(Path.Combine(data, "thumbs", f))
        ? File.ReadAllBytes(Path.Combine(data, "thumbs", f)) : null;

JsonObject? Find(string id)
{
    var products = Load("products.json");
    return products["aircraft"]!.AsArray().Concat(products["liveries"]!.AsArray())
        .Select(n => n!.AsObject()).FirstOrDefault(p => p["id"]!.GetValue<string>() == id);
}

// The update file that the manifest names; null where no manifest is set.
byte[]? UpdateFile() => File.Exists(Path.Combine(data, "update.json"))
    ? File.ReadAllBytes(Path.Combine(data, Load("update.json")["file"]!.GetValue<string>())) : null;

// A product's package for a sim: its build's, or for a legacy product its only one.
string? Package(JsonObject p, string sim) =>
    p["builds"] is JsonObject bs ? bs[sim]?["package"]?.GetValue<string>() : p["package"]?.GetValue<string>();

JsonObject Item(JsonObject p)
{
    var o = new JsonObject();
    foreach (var key in new[] { "id", "name", "version", "creator", "status", "aircraft", "changelog" })
        if (p[key] != null) o[key] = p[key]!.DeepClone();
    var thumb = Thumb(p);
    o["thumb"] = thumb == null ? "" : Hex(thumb)[..12];
    byte[]? top = p["package"] is { } legacy ? Zip(legacy.GetValue<string>()) : null;
    if (p["builds"] is JsonObject bs)
    {
        var builds = new JsonObject();
        foreach (var (sim, b) in bs)
        {
            var zip = Zip(b!["package"]!.GetValue<string>());
            builds[sim] = new JsonObject { ["version"] = b["version"]!.DeepClone(), ["size"] = zip.Length, ["sha256"] = Hex(zip) };
            top = zip; // the top-level fields are those of the last build
        }
        o["builds"] = builds;
    }
    o["size"] = top?.Length ?? 0;
    o["sha256"] = top == null ? "" : Hex(top);
    return o;
}

app.MapGet("/api/public/catalog", () =>
{
    if (app.Configuration["disabled"] is { Length: > 0 } reason)
        return Results.Json(new JsonObject { ["disabled"] = true, ["error"] = reason }, statusCode: 503);
    var products = Load("products.json");
    return Results.Json(new JsonObject
    {
        ["aircraft"] = new JsonArray([.. products["aircraft"]!.AsArray().Select(p => Item(p!.AsObject()))]),
        ["liveries"] = new JsonArray([.. products["liveries"]!.AsArray().Select(p => Item(p!.AsObject()))]),
    });
});

app.MapGet("/api/public/thumbnail/{id}", (string id) =>
    Find(id) is { } p && Thumb(p) is { } img
        ? Results.File(img, "image/png") : Results.NotFound());

app.MapGet("/api/public/download/{id}", (string id, string? sim) =>
    Find(id) is { } p && sim is "2020" or "2024" && Package(p, sim) is { } package
        ? Results.File(Zip(package), "application/zip", id + ".zip") : Results.NotFound());

// The manifest's sig is served as the file gives it: there is no signing key here, so the
// launcher refuses every manifest this serves.
app.MapGet("/api/launcher-update", () =>
{
    if (UpdateFile() is not { } file) return Results.NotFound();
    var u = Load("update.json");
    return Results.Json(new JsonObject
    {
        ["version"] = u["version"]!.DeepClone(), ["sha256"] = Hex(file), ["size"] = file.Length,
        ["notes"] = u["notes"]!.DeepClone(), ["required"] = u["required"]!.DeepClone(), ["sig"] = u["sig"]!.DeepClone(),
    });
});

app.MapGet("/api/launcher-update/download", () =>
    UpdateFile() is { } file ? Results.File(file, "application/octet-stream") : Results.NotFound());

app.Run();

using System.Text.Json;

namespace Launcher;

// Reads config.json beside the exe. Only the field this launcher uses.
public class Config
{
    public string ApiBase { get; set; } = "";

    // The site address is the API address with the /api stripped. A base ending "/api/" loses
    // the slash and then the four characters "/api"; any other base is returned unchanged.
    public string SiteUrl => ApiBase.TrimEnd('/').EndsWith("/api") ? ApiBase.TrimEnd('/')[..^4] : ApiBase;

    /// <summary>
    /// A missing file, unreadable JSON or a null result gives an empty ApiBase rather than an
    /// error.
    /// </summary>
    public static Config Load()
    {
        try
        {
            var p = Path.Combine(AppContext.BaseDirectory, "config.json");
            if (File.Exists(p))
                return JsonSerializer.Deserialize<Config>(File.ReadAllText(p),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new();
        }
        catch { }
        return new Config();
    }
}

/*
 * Checks Config: SiteUrl strips a trailing api segment from ApiBase, and Load reads config.json
 * beside the test binary, giving an empty ApiBase when that file is broken or missing.
 */
namespace Launcher.Tests;

public class ConfigTests
{
    [Theory]
    [InlineData("http://site.test/api/", "http://site.test")]
    [InlineData("http://site.test/api", "http://site.test")]
    [InlineData("http://site.test/v2/", "http://site.test/v2/")]
    public void SiteUrlDropsTheApiPart(string apiBase, string site) =>
        Assert.Equal(site, new Config { ApiBase = apiBase }.SiteUrl);

    [Fact]
    public void LoadReadsConfigJsonBesideTheExeAndFallsBackToEmpty()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "config.json");
        // Any existing config.json is kept so the finally block can put it back after the test
        // overwrites and deletes it.
        var kept = File.Exists(path) ? File.ReadAllText(path) : null;
        try
        {
            File.WriteAllText(path, """{"apiBase": "http://site.test/api/"}""");
            Assert.Equal("http://site.test/api/", Config.Load().ApiBase);
            File.WriteAllText(path, "{ broken");
            Assert.Equal("", Config.Load().ApiBase);
            File.Delete(path);
            Assert.Equal("", Config.Load().ApiBase);
        }
        finally { if (kept != null) File.WriteAllText(path, kept); }
    }
}

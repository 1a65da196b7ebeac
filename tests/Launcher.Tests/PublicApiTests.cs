/*
 * Checks PublicApi against a TestServer serving the shared test catalogue: parsing products,
 * builds, ownership and changelogs, failing the whole catalogue on a missing required field,
 * treating only a boolean disabled flag as the kill switch, and resolving per-simulator builds
 * with a fallback to a product's top-level fields. Catalog returns a products and error pair, and
 * in every case here one of the two is null.
 */
using Shared;

namespace Launcher.Tests;

public class PublicApiTests
{
    [Fact]
    public async Task CatalogReadsProductsBuildsAndChangelog()
    {
        using var server = new TestServer();
        server.Put("/api/public/catalog", Catalogue.Json);
        var (products, error) = await new PublicApi(new Config { ApiBase = server.Base }).Catalog();
        Assert.Null(error);
        var a1 = products!.Single(p => p.Id == "a1");
        // Builds are keyed by simulator year strings; l2 reports no build for 2020 through Has.
        Assert.Equal(("aircraft", true, "1.0", 2), (a1.Type, a1.Owned, a1.Builds["2020"].Version, a1.Changelog.Count));
        Assert.False(products!.Single(p => p.Id == "a2").Owned);
        var l2 = products!.Single(p => p.Id == "l2");
        Assert.Equal(("livery", "a1", "Bo", true, false), (l2.Type, l2.Requires, l2.Creator, l2.Owned, l2.Has(Sim.Msfs2020)));
    }

    [Fact]
    public async Task AMissingRequiredFieldFailsTheWholeCatalogue()
    {
        using var server = new TestServer();
        // Dropping the thumb field from one livery turns the whole response into an error, not a
        // list missing that entry.
        server.Put("/api/public/catalog", Catalogue.Json.Replace("\"thumb\": \"\", \"creator\": \"Bo\",", "\"creator\": \"Bo\","));
        var (products, error) = await new PublicApi(new Config { ApiBase = server.Base }).Catalog();
        Assert.Null(products);
        Assert.NotNull(error);
    }

    [Fact]
    public async Task OnlyTheKillSwitchCountsAsDisabled()
    {
        using var server = new TestServer();
        var api = new PublicApi(new Config { ApiBase = server.Base });
        server.Put("/api/public/catalog", """{"disabled": true, "error": "Back at six."}""", 503);
        // The error is the server's own text, and Disabled reflects the latest Catalog call.
        Assert.Equal((null, "Back at six."), await api.Catalog());
        Assert.True(api.Disabled);

        // A string "yes" is not the kill switch, so the server's text is not passed through and
        // Disabled resets to false; a plain 500 with a non-JSON body likewise yields an error
        // without disabling.
        server.Put("/api/public/catalog", """{"disabled": "yes", "error": "?"}""", 503);
        var (products, error) = await api.Catalog();
        Assert.Null(products);
        Assert.NotEqual("?", error);
        Assert.False(api.Disabled);
        server.Put("/api/public/catalog", "oops", 500);
        Assert.NotNull((await api.Catalog()).error);
        Assert.False(api.Disabled);
    }

    [Fact]
    public void BuildForFallsBackToTheLegacyBuildAndIsNullForAMissingSimulator()
    {
        // A product with only top-level Version, Size and Sha256 serves them as the build for
        // every simulator.
        var legacy = new Product { Version = "0.5", Size = 10, Sha256 = "ab" };
        Assert.All(Sims.All, s => Assert.Equal(("0.5", 10L, "ab"), (legacy.BuildFor(s)!.Version, legacy.BuildFor(s)!.Size, legacy.BuildFor(s)!.Sha256)));
        // Version alone produces no fallback build.
        Assert.Null(new Product { Version = "0.5" }.BuildFor(Sim.Msfs2024));
        var only2024 = new Product { Version = "9", Builds = { ["2024"] = new Build { Version = "1.0" } } };
        // Once Builds has an entry the fallback stops: 2020 gets no build, while VersionFor still
        // falls back to the top-level Version 9.
        Assert.Null(only2024.BuildFor(Sim.Msfs2020));
        Assert.Equal(("1.0", "9"), (only2024.VersionFor(Sim.Msfs2024), only2024.VersionFor(Sim.Msfs2020)));
    }
}

/*
 * Drives MainForm through reflection: TestEnv helpers read private fields, call private methods
 * such as LoadCatalog, Render and StatusOf, and pump the message loop until async work finishes.
 * Data directories and settings.json are prepared before the form is built so it picks up both
 * Community folders and the install records. Tests then check the sidebar, the catalogue page, the
 * switched-off and unreachable states, product status rules, and the liveries page's search,
 * filters and per-simulator install buttons.
 */
using Shared;
using static Launcher.Tests.TestEnv;

namespace Launcher.Tests;

public class MainFormTests
{
    static MainForm Form(TestServer server)
    {
        var form = new MainForm();
        // PublicApi reads the same Config on every call.
        Get<Config>(form, "cfg").ApiBase = server.Base;
        return form;
    }

    static void Load(MainForm form)
    {
        // LoadCatalog returns a Task; pumping keeps the UI thread processing messages so its
        // continuations can run, and returns once the task has completed.
        var loading = (Task)Call(form, "LoadCatalog")!;
        Pump(() => loading.IsCompleted);
    }
    static Panel Page(MainForm form) => Get<Panel>(form, "page");
    static IEnumerable<string> Texts(MainForm form) => All(Page(form)).OfType<Label>().Select(l => l.Text);

    // Both simulators' Community folders, found, with these install records.
    static void Simulators(string installedJson)
    {
        var data = FreshData();
        var c2020 = NewDir();
        var c2024 = NewDir();
        // In the $$ raw string single braces are literal JSON and double braces interpolate, so
        // both temp paths are saved as the Community folders.
        File.WriteAllText(Path.Combine(data, "settings.json"),
            $$"""{"Community2020": "{{c2020}}", "Community2024": "{{c2024}}"}""");
        File.WriteAllText(Path.Combine(data, "installed.json"), installedJson);
    }

    // The liveries page over the test catalogue, with both simulators found and these records.
    static MainForm LiveriesPage(string installedJson)
    {
        Simulators(installedJson);
        var server = new TestServer();
        server.Put("/api/public/catalog", Catalogue.Json);
        var form = Form(server);
        // The server is disposed together with the form, since callers only hold the form.
        form.Disposed += (_, _) => server.Dispose();
        Load(form);
        // Setting view and calling Render directly switches to the liveries page without clicking
        // the sidebar.
        Set(form, "view", "liveries");
        Call(form, "Render");
        return form;
    }

    static IEnumerable<Card> LiveryCards(MainForm form) => Get<FlowLayoutPanel>(form, "liveryGrid").Controls.OfType<Card>();
    /// <summary>
    /// Cards are identified by the placeholder text of their single ThumbBox.
    /// </summary>
    static string Name(Card card) => card.Controls.OfType<ThumbBox>().Single().Placeholder;

    [Fact]
    public void StartsWithSimulatorsNotFoundAndNoAircraftBeforeTheCatalogueLoads() => Ui(() =>
    {
        FreshData();
        using var form = new MainForm();
        var chips = Get<Dictionary<Sim, Label>>(form, "simChips");
        // With fresh data and no catalogue loaded, every simulator chip reads not found, and the
        // sidebar holds only the two fixed items plus a Loading label.
        Assert.All(Sims.All, s => Assert.Equal("●  " + Sims.Name(s) + " not found", chips[s].Text));
        var sidebar = Get<Panel>(form, "sidebar");
        Assert.Equal(["Liveries", "Settings"], sidebar.Controls.OfType<SideItem>().Select(i => i.Title).OrderBy(t => t));
        Assert.Contains(sidebar.Controls.OfType<Label>(), l => l.Text == "Loading...");
    });

    [Fact]
    public void ListsTheCatalogueAndShowsTheFirstAircraft() => Ui(() =>
    {
        FreshData();
        using var server = new TestServer();
        server.Put("/api/public/catalog", Catalogue.Json);
        using var form = Form(server);
        Load(form);

        var items = Get<Panel>(form, "sidebar").Controls.OfType<SideItem>().ToList();
        // The subtitle joins the offered version with a livery count; an aircraft marked soon
        // shows Coming soon instead and is disabled.
        Assert.Equal("v1.1  -  3 liveries", items.Single(i => i.Title == "X73-800").Subtitle);
        var soon = items.Single(i => i.Title == "X73-MAX");
        Assert.Equal("Coming soon", soon.Subtitle);
        Assert.True(soon.Disabled);

        var banner = Page(form).Controls.OfType<AircraftBanner>().Single();
        // The banner title is split just before the dash into two parts.
        Assert.Equal(("X73", "-800"), (banner.Title1, banner.Title2));
        Assert.Single(Texts(form), "LATEST");
        // Changelog lines appear as one label of bullet lines joined by newlines, and only one
        // label reads LATEST.
        Assert.Contains("•  one\n•  two", Texts(form));
    });

    [Fact]
    public void SaysNothingIsReleasedWhenNothingIsPublished() => Ui(() =>
    {
        FreshData();
        using var server = new TestServer();
        server.Put("/api/public/catalog", """{"aircraft": [], "liveries": []}""");
        using var form = Form(server);
        Load(form);
        Assert.Contains("Nothing released yet", Texts(form));
    });

    [Fact]
    public void SwitchedOffShowsTheReasonAndTryAgainLoads() => Ui(() =>
    {
        FreshData();
        using var server = new TestServer();
        // A 503 carrying disabled true is the kill switch, and its error text is shown as the
        // reason.
        server.Put("/api/public/catalog", """{"disabled": true, "error": "Back at six."}""", 503);
        using var form = Form(server);
        Load(form);
        Assert.Contains("The launcher is switched off for now", Texts(form));
        Assert.Contains("Back at six.", Texts(form));

        // Swapping the served catalogue then clicking Try again must reload; Pump waits until the
        // aircraft banner appears.
        server.Put("/api/public/catalog", Catalogue.Json);
        Click(All(Page(form)).OfType<PillButton>().Single(b => b.Text == "Try again"));
        Pump(() => Page(form).Controls.OfType<AircraftBanner>().Any());
    });

    [Fact]
    public void UnreachableServerSaysSo() => Ui(() =>
    {
        FreshData();
        using var server = new TestServer();
        using var form = Form(server);
        // Nothing is put on the server for the catalogue, so loading fails and the page reports
        // the server could not be reached.
        Load(form);
        Assert.Contains("Could not reach the VALNOTIA server", Texts(form));
    });

    [Fact]
    public void StatusRules() => Ui(() =>
    {
        // Records use Sim|id keys: soon is installed yet unreleased, p is at 1.0 in 2020 and 1.1
        // in 2024, old is at 0.9, and gone has a 2020 record.
        Simulators("""
            {"Msfs2020|soon": {"Version": "1.0"}, "Msfs2020|p": {"Version": "1.0"}, "Msfs2024|p": {"Version": "1.1"},
             "Msfs2020|old": {"Version": "0.9"}, "Msfs2020|gone": {"Version": "1.0"}}
            """);
        using var form = new MainForm();
        string Status(Sim sim, Product p) => (string)Call(form, "StatusOf", sim, p)!;
        // Make gives every listed simulator a build at version 1.0.
        Product Make(string id, string type = "livery", params string[] sims)
        {
            var p = new Product { Id = id, Type = type };
            foreach (var s in sims) p.Builds[s] = new Build { Version = "1.0" };
            return p;
        }

        // Coming soon takes precedence over an existing install record.
        Assert.Equal("Coming soon", Status(Sim.Msfs2020, new Product { Id = "soon", Type = "aircraft", Status = "soon" }));
        var p = Make("p", "aircraft", "2020", "2024");
        Assert.Equal("Installed", Status(Sim.Msfs2020, p));
        // Together with the next line this shows any version differing from the offered one, older
        // or newer, counts as an update.
        Assert.Equal("Update available", Status(Sim.Msfs2024, p)); // installed newer than offered
        Assert.Equal("Update available", Status(Sim.Msfs2020, Make("old", sims: "2020")));
        // gone has a 2020 record though only a 2024 build is offered; the record alone keeps it
        // Installed.
        Assert.Equal("Installed", Status(Sim.Msfs2020, Make("gone", sims: "2024")));
        var only2024 = Make("new", sims: "2024");
        // With no build and no record for a simulator the product is Not available there, but Not
        // installed where a build exists.
        Assert.Equal("Not available", Status(Sim.Msfs2020, only2024));
        Assert.Equal("Not installed", Status(Sim.Msfs2024, only2024));
    });

    [Fact]
    public void LiveriesPageSearchesByNameOrCreatorAndFilters() => Ui(() =>
    {
        // Only 2024 records exist: aircraft a1 plus two livery records, which the filters below
        // narrow to two installed cards and one update.
        using var form = LiveriesPage("""
            {"Msfs2024|a1": {"Version": "1.1"}, "Msfs2024|l1": {"Version": "0.9"}, "Msfs2024|l2": {"Version": "1.2"}}
            """);
        IEnumerable<string> Shown() => LiveryCards(form).Select(Name);
        Assert.Equal(["House Colours", "Nordic Air", "Sunset Charter"], Shown());

        var search = All(Page(form)).OfType<TextBox>().Single();
        // Search ignores case and matches the creator too: bo finds Nordic Air only through its
        // creator, and SUNSET finds Sunset Charter by name.
        search.Text = "bo";
        Assert.Equal(["Nordic Air"], Shown());
        search.Text = "SUNSET";
        Assert.Equal(["Sunset Charter"], Shown());
        // Clearing the search restores the full list before the filters are tried.
        search.Text = "";

        var filters = All(Page(form)).OfType<PillButton>().ToList();
        // Installed keeps the two liveries with records; Updates narrows to the one whose recorded
        // version differs from the offered one.
        Click(filters.Single(b => b.Text == "Installed"));
        Assert.Equal(["House Colours", "Nordic Air"], Shown());
        Click(filters.Single(b => b.Text == "Updates"));
        Assert.Equal(["House Colours"], Shown());
    });

    [Fact]
    public void LiveryInstallsOnlyWhereItsAircraftIsInstalledInThatSimulator() => Ui(() =>
    {
        using var form = LiveriesPage("""{"Msfs2024|a1": {"Version": "1.1"}}""");
        // Each card has one button per simulator; House Colours can install only in 2024, where
        // its aircraft a1 is recorded, while a simulator whose build is still pending shows a
        // disabled soon button.
        var house = LiveryCards(form).Single(c => Name(c) == "House Colours").Controls.OfType<PillButton>().ToList();
        Assert.False(house.Single(b => b.Text == "Install 2020").Enabled);
        Assert.True(house.Single(b => b.Text == "Install 2024").Enabled);
        var nordic = LiveryCards(form).Single(c => Name(c) == "Nordic Air").Controls.OfType<PillButton>();
        Assert.False(nordic.Single(b => b.Text == "2020 soon").Enabled);
    });
}

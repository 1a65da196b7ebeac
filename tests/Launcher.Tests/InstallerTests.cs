/*
 * Exercises Installer against a local TestServer. Each test starts with fresh app data and a new
 * Community folder registered for the 2020 simulator, serves a zip package, installs it through
 * PublicApi.Download, then inspects the folder and the install records. Records and chosen folders
 * persist across Installer instances, so fresh instances are used to prove what reached disk.
 * Other tests cover finding the Community folder from UserCfg.opt, settings.json and a legacy
 * community.txt.
 */
using System.Text.Json;
using Shared;
using static Launcher.Tests.TestEnv;

namespace Launcher.Tests;

public class InstallerTests : IDisposable
{
    readonly TestServer server = new();
    readonly string community;
    readonly Installer installer;

    public InstallerTests()
    {
        // FreshData runs before the Installer is built, so the folder saved by SetCommunity lands
        // in the new data directory's settings.json.
        FreshData();
        // Named Community, so a sibling such as Community2 would pass a prefix check without the separator.
        community = Directory.CreateDirectory(Path.Combine(NewDir(), "Community")).FullName;
        installer = new Installer();
        installer.SetCommunity(Sim.Msfs2020, community);
    }

    public void Dispose() => server.Dispose();

    // Serves the package and installs it as the window does: Installer with PublicApi.Download.
    Task Install(byte[] zip, string? sha = null)
    {
        server.Put("/api/public/download/a1?sim=2020", zip);
        var p = new Product { Id = "a1", Name = "X73-800", Type = "aircraft" };
        // Size and expected hash are taken from the zip itself, so the build matches unless a sha
        // is passed to force a mismatch.
        p.Builds["2020"] = new Build { Version = "1.0", Size = zip.Length, Sha256 = sha ?? Sha(zip).ToUpperInvariant() };
        return installer.Install(Sim.Msfs2020, p, new PublicApi(new Config { ApiBase = server.Base }).Download, new Progress<int>());
    }

    [Fact]
    public async Task InstallUnpacksThePackageAndRecordsTheBuildsVersion()
    {
        await Install(Zip("pkg/manifest.json", "pkg/sub/a.json"));
        Assert.True(File.Exists(Path.Combine(community, "pkg", "sub", "a.json")));
        Assert.Equal("1.0", installer.InstalledVersion(Sim.Msfs2020, "a1"));
        // Records are per simulator: installing for 2020 leaves 2024 with none.
        Assert.Null(installer.InstalledVersion(Sim.Msfs2024, "a1"));
        // A new Installer reads the record back, showing the version was persisted and not only
        // held in memory.
        Assert.Equal("1.0", new Installer().InstalledVersion(Sim.Msfs2020, "a1"));
    }

    [Fact]
    public async Task AChecksumMismatchInstallsNothing()
    {
        // A hash string that differs from the zip's forces the mismatch; afterwards the Community
        // folder must be empty and no record written, so nothing from the failed attempt stays on
        // disk.
        var e = await Assert.ThrowsAnyAsync<Exception>(() => Install(Zip("pkg/manifest.json"), new string('0', 64)));
        Assert.Contains("checksum mismatch", e.Message);
        Assert.Empty(Directory.GetFileSystemEntries(community));
        Assert.Null(installer.InstalledVersion(Sim.Msfs2020, "a1"));
    }

    /// <summary>
    /// Three refused shapes: a file at the archive root with no package folder, an entry climbing
    /// above the root, and one escaping through .. into a sibling folder whose name merely begins
    /// with Community.
    /// </summary>
    [Theory]
    [InlineData("flat.json")]
    [InlineData("../manifest.json")]
    [InlineData("pkg/manifest.json", "pkg/../../Community2/evil.json")]
    public async Task UnsafePackagesAreRefused(params string[] entries)
    {
        await Assert.ThrowsAnyAsync<Exception>(() => Install(Zip(entries)));
        Assert.Null(installer.InstalledVersion(Sim.Msfs2020, "a1"));
        // The sibling Community2 must not exist, which a bare string prefix check on the target
        // path would have let through.
        Assert.False(Directory.Exists(Path.Combine(community, "..", "Community2")));
    }

    [Fact]
    public async Task UninstallDeletesExactlyTheInstalledFolders()
    {
        // A folder the installer did not create must survive uninstall; only pkg and pkg2 from the
        // package are removed.
        Directory.CreateDirectory(Path.Combine(community, "other"));
        await Install(Zip("pkg/manifest.json", "pkg2/manifest.json"));
        installer.Uninstall(Sim.Msfs2020, "a1");
        Assert.Equal([Path.Combine(community, "other")], Directory.GetDirectories(community));
        // Uninstall also drops the persisted record, as a fresh Installer confirms.
        Assert.Null(new Installer().InstalledVersion(Sim.Msfs2020, "a1"));
    }

    [Fact]
    public void UserCfgOptNamesTheCommunityFolder()
    {
        // The variable is process-wide, so it is saved and restored; on non-Windows .NET resolves
        // the application data folder from XDG_CONFIG_HOME, which here points at a temp directory
        // holding a fake UserCfg.opt.
        var config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        try
        {
            var appData = NewDir();
            var packages = NewDir();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
            Directory.CreateDirectory(Path.Combine(appData, "Microsoft Flight Simulator"));
            File.WriteAllText(Path.Combine(appData, "Microsoft Flight Simulator", "UserCfg.opt"),
                $"Version 1\nInstalledPackagesPath \"{packages}\"\n");
            // FreshData after writing the file clears any saved folder, so Community has to fall
            // back to detection.
            FreshData();
            var found = new Installer().Community(Sim.Msfs2020);
            // The result is InstalledPackagesPath joined with Community, and the folder is created
            // if absent.
            Assert.Equal(Path.Combine(packages, "Community"), found);
            Assert.True(Directory.Exists(found));
        }
        finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config); }
    }

    [Fact]
    public void ChosenAndRedetectedFoldersAreKeptInSettings()
    {
        // Reads the saved Community2020 value straight from settings.json; GetString gives null
        // for a JSON null.
        string? Saved() => JsonDocument.Parse(File.ReadAllText(Path.Combine(AppEnv.DataDir, "settings.json")))
            .RootElement.GetProperty("Community2020").GetString();
        Assert.Equal(community, Saved());
        Assert.Equal(community, new Installer().Community(Sim.Msfs2020));
        installer.Redetect(Sim.Msfs2020);
        // Redetect clears the saved choice by writing null for that simulator.
        Assert.Null(Saved());
    }

    [Fact]
    public void AnOldCommunityTxtIsFoldedInOnce()
    {
        var data = FreshData();
        var folder = Directory.CreateDirectory(Path.Combine(NewDir(), "MSFS 2024", "Community")).FullName;
        // The legacy file holds one path with a trailing CRLF, under a folder named for the 2024
        // simulator; it is assigned to 2024 only, leaving 2020 unset.
        File.WriteAllText(Path.Combine(data, "community.txt"), folder + "\r\n");
        var i = new Installer();
        Assert.Equal((null, folder), (i.Community(Sim.Msfs2020), i.Community(Sim.Msfs2024)));
        // The old file is deleted once folded in, and a second Installer still finds the folder,
        // so it was moved into settings.
        Assert.False(File.Exists(Path.Combine(data, "community.txt")));
        Assert.Equal(folder, new Installer().Community(Sim.Msfs2024));
    }

    [Fact]
    public void RecordsWithoutASimulatorCountAs2020()
    {
        // A record keyed by a bare product id, unlike the Sim|id keys used elsewhere.
        File.WriteAllText(Path.Combine(AppEnv.DataDir, "installed.json"), """{"a1": {"Version": "0.9", "Folders": []}}""");
        var i = new Installer();
        Assert.Equal(("0.9", null), (i.InstalledVersion(Sim.Msfs2020, "a1"), i.InstalledVersion(Sim.Msfs2024, "a1")));
    }
}

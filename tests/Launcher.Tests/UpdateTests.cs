/*
 * Checks that DownloadUpdate writes the file and returns its path only when the served bytes match
 * both the expected size and SHA-256, and otherwise returns null and leaves no file.
 */
using static Launcher.Tests.TestEnv;

namespace Launcher.Tests;

public class UpdateTests
{
    [Fact]
    public async Task DownloadUpdateKeepsTheFileOnlyWhenSizeAndHashMatch()
    {
        using var server = new TestServer();
        var bytes = Zip("new.exe");
        server.Put("/api/launcher-update/download", bytes);
        var api = new PublicApi(new Config { ApiBase = server.Base });
        var dest = Path.Combine(NewDir(), "Launcher.exe.new");

        Assert.Equal(dest, await api.DownloadUpdate(new UpdateInfo { Size = bytes.Length, Sha256 = Sha(bytes).ToUpperInvariant() }, dest));
        Assert.Equal(bytes, File.ReadAllBytes(dest));

        // Each wrong case runs after a good download, so the file already at dest must be gone
        // afterwards too.
        foreach (var wrong in new[] { new UpdateInfo { Size = bytes.Length + 1, Sha256 = Sha(bytes) },
                                      new UpdateInfo { Size = bytes.Length, Sha256 = Sha([1]) } })
        {
            Assert.Null(await api.DownloadUpdate(wrong, dest));
            Assert.False(File.Exists(dest));
        }
    }
}

/*
 * Checks ThumbCache.Get, which keeps one image file per product under thumbs in the data
 * directory, named from id and thumb, and downloads only when that file is missing. The Download
 * stub counts its calls and returns a 4 by 3 PNG.
 */
using System.Drawing.Imaging;
using Shared;
using static Launcher.Tests.TestEnv;

namespace Launcher.Tests;

public class ThumbCacheTests
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so this count starts at zero every time.
    /// </summary>
    int downloads;

    Task<byte[]?> Download()
    {
        downloads++;
        using var bmp = new Bitmap(4, 3);
        using var ms = new MemoryStream();
        bmp.Save(ms, ImageFormat.Png);
        return Task.FromResult<byte[]?>(ms.ToArray());
    }

    [Fact]
    public async Task DownloadsOnceThenServesTheKeptFileUntilTheThumbChanges()
    {
        var thumbs = Path.Combine(FreshData(), "thumbs");
        var p = new Product { Id = "l1", Thumb = "t1" };
        Assert.Equal(4, (await ThumbCache.Get(p, Download))!.Width);
        Assert.Equal(4, (await ThumbCache.Get(p, Download))!.Width);
        Assert.Equal(1, downloads);

        p.Thumb = "t2";
        Assert.NotNull(await ThumbCache.Get(p, Download));
        Assert.Equal(2, downloads);
        // Changing Thumb gives a new file name, and the old l1_t1 file is removed, leaving only
        // one file.
        Assert.Equal([Path.Combine(thumbs, "l1_t2.img")], Directory.GetFiles(thumbs));
    }

    [Theory]
    [InlineData("../l1", "t1")]
    [InlineData("l1", "t/1")]
    public async Task ANameWithASeparatorGetsNoFile(string id, string thumb)
    {
        var data = FreshData();
        // An id or thumb containing a path separator yields null without calling the download or
        // creating any folder.
        Assert.Null(await ThumbCache.Get(new Product { Id = id, Thumb = thumb }, Download));
        Assert.Equal(0, downloads);
        Assert.Empty(Directory.GetFileSystemEntries(data));
    }
}

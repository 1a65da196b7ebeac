/*
 * Renders a HeroBanner offscreen and checks, by pixel brightness, that its headline is drawn light
 * over a dark background.
 */
using Shared;

namespace Launcher.Tests;

public class HeroBannerTests
{
    [Fact]
    public void PaintsItsHeadlineInLightPixelsOverTheDarkGround() => TestEnv.Ui(() =>
    {
        using var banner = new HeroBanner { Badge = "Beta", Lead = "For both simulators.", Size = new Size(900, 250) };
        using var bmp = new Bitmap(900, 250);
        banner.DrawToBitmap(bmp, new Rectangle(0, 0, 900, 250));
        bool Light(int x, int y) => bmp.GetPixel(x, y).GetBrightness() > 0.8f;
        // Scans a 100 by 60 box from (38, 76), 6000 points, of which more than 300 must be light.
        var headline = Enumerable.Range(38, 100).SelectMany(x => Enumerable.Range(76, 60).Select(y => (x, y))).Count(p => Light(p.x, p.y));
        Assert.True(headline > 300, $"{headline} light pixels in the headline");
        Assert.True(bmp.GetPixel(800, 40).GetBrightness() < 0.2f);
    });
}

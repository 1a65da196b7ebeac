/*
 * Paints the app's custom chrome: Card draws a rounded panel with a top-to-bottom gradient and a
 * one-pixel border, and HeroBanner draws a banner with optional background art, a badge pill, a
 * two-part headline and a lead paragraph. Both first clear their bounds to the parent's
 * background, so the area outside the rounded corners matches the container. HeroBanner builds its
 * background in an off-screen bitmap, paints it through the rounded path, and then draws the
 * border and text directly on top.
 */
using System.Drawing.Drawing2D;

namespace Shared;

/// <summary>Rounded, bordered container used for every panel.</summary>
public class Card : Panel
{
    public const int W = 304, H = 336, RowH = 44;
    public Card(int width, int height)
    {
        Size = new Size(width, height);
        Margin = new Padding(0, 0, 14, 14);
        BackColor = Theme.Panel;
        SetStyle(ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint, true);
    }
    /// <summary>
    /// Sizes a card from a row count, taking RowH off the height for each row below 2: simRows 2
    /// gives 304 by 336, 1 gives 304 by 292 and 0 gives 304 by 248. This overload also widens the
    /// margin to 18.
    /// </summary>
    public Card(int simRows = 2) : this(W, H - (2 - simRows) * RowH) { Margin = new Padding(0, 0, 18, 18); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Parent?.BackColor ?? Theme.Back);
        // One pixel comes off each side so the outline pen on the right and bottom edges stays
        // inside the control.
        var r = new Rectangle(0, 0, Width - 1, Height - 1);
        using var path = Theme.Round(r, 14);
        using var bg = new LinearGradientBrush(r, Theme.Panel2, Theme.Panel, 90f);
        g.FillPath(bg, path);
        using var pen = new Pen(Theme.Line);
        g.DrawPath(pen, path);
    }
}

/// <summary>Premium marketing banner.</summary>
public class HeroBanner : Control
{
    public string Badge { get; set; } = "";
    public string Lead { get; set; } = "";
    public HeroBanner() { DoubleBuffered = true; Height = 250; }

    protected override void OnPaint(PaintEventArgs e)
    {
        if (Width < 20 || Height < 20) return;
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        g.Clear(Parent?.BackColor ?? Theme.Back);

        using var path = Theme.Round(new Rectangle(0, 0, Width - 1, Height - 1), 16);
        using (var buf = new Bitmap(Width, Height))   // compose atmosphere off-screen: sprite-free
        using (var bg = Graphics.FromImage(buf))      // imagery never leaks past the rounded clip
        {
            bg.SmoothingMode = SmoothingMode.AntiAlias;
            var full = new Rectangle(0, 0, Width, Height);
            using (var dark = new SolidBrush(Theme.Back)) bg.FillRectangle(dark, full);

            var img = Assets.Hero;
            if (img != null)
            {
                bg.InterpolationMode = InterpolationMode.HighQualityBicubic;
                // Scales the art to cover the whole banner without distortion by taking the larger
                // of the two scale factors. For an 800 by 250 banner and a 1600 by 400 image, s =
                // max(0.5, 0.625) = 0.625, which gives 1000 by 250 drawn at x = -200, so the right
                // edges line up and 200 pixels are cut from the left.
                float s = Math.Max((float)Width / img.Width, (float)Height / img.Height);
                float iw = img.Width * s, ih = img.Height * s;
                // Vertically, 22 percent of any overflow sits above the top edge, so tall art is
                // cropped mostly from the bottom.
                bg.DrawImage(img, new RectangleF(Width - iw, (Height - ih) * 0.22f, iw, ih));
            }
            // horizontal legibility gradient
            var cb = new ColorBlend(4);
            cb.Colors = new[] { Color.FromArgb(252, 7, 8, 11), Color.FromArgb(235, 7, 8, 11),
                                Color.FromArgb(70, 7, 8, 11), Color.FromArgb(0, 7, 8, 11) };
            cb.Positions = new[] { 0f, .34f, .7f, 1f };
            using (var lb = new LinearGradientBrush(new Rectangle(-1, 0, Width + 2, Height), Color.Black, Color.Black, 0f) { InterpolationColors = cb })
                bg.FillRectangle(lb, full);
            using (var vb = new LinearGradientBrush(full, Color.FromArgb(0, 10, 10, 12), Color.FromArgb(200, 10, 10, 12), 90f))
                bg.FillRectangle(vb, full);
            using (var tb = new TextureBrush(buf)) g.FillPath(tb, path);
        }
        using (var pen = new Pen(Theme.Line)) g.DrawPath(pen, path);

        int x = 38;
        if (Badge.Length > 0)
        {
            using var bf = new Font("Segoe UI Semibold", 8.25f);
            // The pill is 44 pixels wider than the measured upper-case text: 26 on the left hold
            // the accent dot and padding, and 18 on the right.
            int bw = TextRenderer.MeasureText(g, Badge.ToUpperInvariant(), bf, new Size(2000, 30),
                TextFormatFlags.NoPadding).Width;
            var pill = new Rectangle(x, 34, bw + 44, 26);
            using (var p = Theme.Round(pill, 13))
            {
                using (var fb = new SolidBrush(Color.FromArgb(24, 120, 200, 255))) g.FillPath(fb, p);
                using (var bp = new Pen(Color.FromArgb(110, 120, 200, 255))) g.DrawPath(bp, p);
                using (var db = new SolidBrush(Theme.Accent)) g.FillEllipse(db, pill.X + 12, pill.Y + 9, 8, 8);
                TextRenderer.DrawText(g, Badge.ToUpperInvariant(), bf,
                    new Rectangle(pill.X + 26, pill.Y, bw + 16, pill.Height), Theme.Accent, TextFormatFlags.NoPadding | TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
            }
        }
        // Headline at a FIXED size (matches the brand mock). The renderer never shrinks
        // the title; the lead is confined to the copy column so a narrow window can't
        // bleed it under the art.
        using var fam = new FontFamily("Segoe UI");
        const int headPx = 52;
        int y1 = 76;
        int style = (int)(FontStyle.Bold | FontStyle.Italic);
        using var sf = StringFormat.GenericTypographic;
        using var headFont = new Font(fam, headPx, FontStyle.Bold | FontStyle.Italic, GraphicsUnit.Pixel);
        // The second word starts at the measured width of the first word plus a gap of 0.3 times
        // the pixel size, which is 15.6 pixels at 52.
        float w737 = g.MeasureString("737", headFont, 2000, sf).Width;
        float gap = headPx * 0.3f; // visible breathing room between the two words
        float stride = w737 + gap;
        using (var gp = new GraphicsPath())
        {
            gp.AddString("737", fam, style, headPx, new PointF(x, y1), sf);
            using (var wb = new SolidBrush(Color.FromArgb(244, 247, 251))) g.FillPath(wb, gp);
        }
        using (var gp = new GraphicsPath())
        {
            gp.AddString("for all.", fam, style, headPx, new PointF(x + stride, y1), sf);
            var box = gp.GetBounds();
            using var ab = new LinearGradientBrush(new RectangleF(box.X, box.Y, Math.Max(1, box.Width), Math.Max(1, box.Height)),
                Color.FromArgb(154, 216, 255), Theme.Blue, 0f);
            g.FillPath(ab, gp);
        }
        // The lead column is half the width plus 40, capped at 520, so an 800-pixel banner gives
        // 440 and anything wider than 960 gives 520. The text wraps inside a 70-pixel-high box
        // starting at y 150.
        if (Lead.Length > 0)
            using (var lf = new Font("Segoe UI", 11f))
                TextRenderer.DrawText(g, Lead, lf, new Rectangle(x, 150, Math.Min(Width / 2 + 40, 520), 70),
                    Color.FromArgb(200, 214, 228), TextFormatFlags.NoPadding | TextFormatFlags.WordBreak);
    }
}

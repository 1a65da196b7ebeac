using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace Shared;

/// <summary>Rounded button in the plain, primary or danger style, with an optional glyph and a
/// download's progress painted over it.</summary>
public class PillButton : Control
{
    bool primary, hover;
    int progress;
    string progressText = "";
    public int CornerRadius { get; set; } = 10;
    public bool Danger { get; set; }
    /// <summary>"download", "update" or "x": a glyph before the text.</summary>
    public string? Icon { get; set; }
    public bool Primary { get => primary; set { primary = value; Invalidate(); } }
    /// <summary>Percent done; may run past 100, so it is clamped when drawn.</summary>
    public int Progress { get => progress; set { progress = value; Invalidate(); } }
    /// <summary>While set, the download's state replaces the text, even on a disabled button.</summary>
    public string ProgressText { get => progressText; set { progressText = value; Invalidate(); } }

    public PillButton()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                 | ControlStyles.AllPaintingInWmPaint | ControlStyles.SupportsTransparentBackColor, true);
        // Transparent, so the rounded corners show whatever the button sits on.
        BackColor = Color.Transparent;
        ForeColor = Theme.Text;
        Font = new Font("Segoe UI Semibold", 9.5f);
        Cursor = Cursors.Hand;
    }

    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var r = new Rectangle(0, 0, Width - 1, Height - 1);
        using var path = Theme.Round(r, CornerRadius);
        var downloading = progressText.Length > 0;
        var lit = hover && Enabled;
        Color fore;
        if (downloading)
        {
            using (var bg = new SolidBrush(Theme.Panel2)) g.FillPath(bg, path);
            g.SetClip(path);
            using (var done = new SolidBrush(Color.FromArgb(150, Theme.Blue)))
                g.FillRectangle(done, 0, 0, Width * Math.Max(0, Math.Min(100, progress)) / 100, Height);
            g.ResetClip();
            fore = Theme.Text;
        }
        else if (!Enabled)
        {
            using (var bg = new SolidBrush(Theme.Panel)) g.FillPath(bg, path);
            fore = Color.FromArgb(88, 96, 110);
        }
        else if (primary)
        {
            using var bg = new LinearGradientBrush(r, lit ? Color.FromArgb(170, 224, 255) : Theme.Accent,
                lit ? Theme.Accent : Theme.Blue, 0f);
            g.FillPath(bg, path);
            fore = Theme.Back;
        }
        else
        {
            var tint = Danger ? Theme.Bad : Theme.Text;
            using (var bg = new SolidBrush(Color.FromArgb(lit ? 36 : 18, tint))) g.FillPath(bg, path);
            fore = Danger ? Theme.Bad : Theme.Text;
        }
        if (!primary || !Enabled || downloading)
            using (var pen = new Pen(Danger && Enabled ? Color.FromArgb(110, Theme.Bad) : Theme.Line)) g.DrawPath(pen, path);

        var glyph = Icon switch { "download" => "↓  ", "update" => "↻  ", "x" => "✕  ", _ => "" };
        TextRenderer.DrawText(g, downloading ? progressText : glyph + Text, Font, ClientRectangle, fore,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
    }
}

/// <summary>The thin progress strip in the bottom bar.</summary>
public class ThemedBar : Control
{
    int value;
    public int Value { get => value; set { this.value = Math.Max(0, Math.Min(100, value)); Invalidate(); } }
    public ThemedBar() { DoubleBuffered = true; BackColor = Theme.Panel; }

    protected override void OnPaint(PaintEventArgs e)
    {
        using var b = new SolidBrush(Theme.Accent);
        e.Graphics.FillRectangle(b, 0, 0, Width * value / 100, Height);
    }
}

/// <summary>One row of the sidebar.</summary>
public class SideItem : Control
{
    static readonly Font TitleFont = new("Segoe UI Semibold", 10f), SubFont = new("Segoe UI", 8.5f), GlyphFont = new("Segoe UI Symbol", 12f);
    bool selected, hover;
    public string Title { get; set; } = "";
    public string Subtitle { get; set; } = "";
    public string Glyph { get; set; } = "";
    public bool NoPicture { get; set; }
    public bool Selected { get => selected; set { selected = value; Invalidate(); } }
    /// <summary>Greyed; the caller wires no click then.</summary>
    public bool Disabled { get; set; }
    /// <summary>"", "accent" or "good".</summary>
    public string Dot { get; set; } = "";

    public SideItem()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                 | ControlStyles.AllPaintingInWmPaint, true);
        Height = 54;
        BackColor = Theme.Panel;
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        hover = true;
        Cursor = Disabled ? Cursors.Default : Cursors.Hand;
        Invalidate();
        base.OnMouseEnter(e);
    }
    protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(BackColor);
        if (selected || hover && !Disabled)
        {
            using var path = Theme.Round(new Rectangle(10, 3, Width - 21, Height - 7), 10);
            using (var b = new SolidBrush(selected ? Theme.Panel2 : Color.FromArgb(18, 21, 27))) g.FillPath(b, path);
            if (selected)
                using (var bar = new SolidBrush(Theme.Accent)) g.FillRectangle(bar, 10, 14, 3, Height - 28);
        }
        var x = 22;
        if (!NoPicture)
        {
            var sq = new Rectangle(22, (Height - 32) / 2, 32, 32);
            using (var path = Theme.Round(sq, 8))
            using (var b = new SolidBrush(Theme.Line)) g.FillPath(b, path);
            TextRenderer.DrawText(g, Glyph, GlyphFont, sq, selected ? Theme.Accent : Theme.Muted,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            x = 66;
        }
        var flags = TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding;
        TextRenderer.DrawText(g, Title, TitleFont, new Rectangle(x, 9, Width - x - 34, 20), Disabled ? Theme.Muted : Theme.Text, flags);
        TextRenderer.DrawText(g, Subtitle, SubFont, new Rectangle(x, 29, Width - x - 34, 18),
            Disabled ? Color.FromArgb(88, 96, 110) : Theme.Muted, flags);
        var dot = Dot switch { "accent" => Theme.Accent, "good" => Theme.Good, _ => Color.Empty };
        if (!dot.IsEmpty)
            using (var b = new SolidBrush(dot)) g.FillEllipse(b, Width - 32, Height / 2 - 4, 8, 8);
    }
}

/// <summary>A livery card's picture, with the livery's name until the picture arrives.</summary>
public class ThumbBox : Control
{
    Image? picture;
    public string Placeholder { get; set; } = "";
    /// <summary>Owned once set: it is disposed with the box.</summary>
    public Image? Picture { get => picture; set { picture = value; Invalidate(); } }

    public ThumbBox()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                 | ControlStyles.AllPaintingInWmPaint, true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The card's top corners are rounded, so what lies behind the card shows there.
        g.Clear(Parent?.Parent?.BackColor ?? Theme.Back);
        // Running the path past the bottom keeps only the top corners round.
        using var path = Theme.Round(new Rectangle(0, 0, Width - 1, Height + 28), 14);
        g.SetClip(path);
        if (picture == null)
        {
            using (var b = new LinearGradientBrush(ClientRectangle, Theme.Line, Theme.Panel2, 90f)) g.FillRectangle(b, ClientRectangle);
            TextRenderer.DrawText(g, Placeholder, Font, new Rectangle(12, 0, Width - 24, Height), Theme.Muted,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
            return;
        }
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        // Cover scaling: the larger ratio fills both sides and the overflow is cropped evenly.
        float s = Math.Max((float)Width / picture.Width, (float)Height / picture.Height);
        float iw = picture.Width * s, ih = picture.Height * s;
        g.DrawImage(picture, new RectangleF((Width - iw) / 2, (Height - ih) / 2, iw, ih));
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) picture?.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>The aircraft page's banner: the name in two tones, a lead line, chips and the
/// aircraft's art on the right. It hosts the page's Browse button.</summary>
public class AircraftBanner : Control
{
    public string Title1 { get; set; } = "";
    public string Title2 { get; set; } = "";
    public string Lead { get; set; } = "";
    public List<Chip> Chips { get; } = [];
    /// <summary>Owned once set: it is disposed with the banner. The caller invalidates.</summary>
    public Image? Photo { get; set; }

    public AircraftBanner() { DoubleBuffered = true; BackColor = Theme.Back; }

    protected override void OnPaint(PaintEventArgs e)
    {
        if (Width < 20 || Height < 20) return;
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Parent?.BackColor ?? Theme.Back);
        using var path = Theme.Round(new Rectangle(0, 0, Width - 1, Height - 1), 16);
        using (var buf = new Bitmap(Width, Height))
        using (var bg = Graphics.FromImage(buf))
        {
            var full = new Rectangle(0, 0, Width, Height);
            bg.Clear(Theme.Panel);
            if (Photo != null)
            {
                bg.InterpolationMode = InterpolationMode.HighQualityBicubic;
                // Cover-scaled and anchored right, the overflow cropped from the left under the text.
                float s = Math.Max((float)Width / Photo.Width, (float)Height / Photo.Height);
                float iw = Photo.Width * s, ih = Photo.Height * s;
                bg.DrawImage(Photo, new RectangleF(Width - iw, (Height - ih) * 0.22f, iw, ih));
            }
            // Darkens the text column and leaves the art on the right visible.
            var fade = new ColorBlend
            {
                Colors = [Color.FromArgb(250, Theme.Back), Color.FromArgb(225, Theme.Back), Color.FromArgb(60, Theme.Back), Color.FromArgb(0, Theme.Back)],
                Positions = [0f, .36f, .72f, 1f]
            };
            using (var lb = new LinearGradientBrush(new Rectangle(-1, 0, Width + 2, Height), Color.Black, Color.Black, 0f) { InterpolationColors = fade })
                bg.FillRectangle(lb, full);
            using (var tb = new TextureBrush(buf)) g.FillPath(tb, path);
        }
        using (var pen = new Pen(Theme.Line)) g.DrawPath(pen, path);

        using var fam = new FontFamily("Segoe UI");
        using var sf = StringFormat.GenericTypographic;
        const int headPx = 36;
        var style = (int)(FontStyle.Bold | FontStyle.Italic);
        using (var gp = new GraphicsPath())
        {
            gp.AddString(Title1, fam, style, headPx, new PointF(28, 22), sf);
            var w1 = Title1.Length > 0 ? gp.GetBounds().Right : 28;
            using (var wb = new SolidBrush(Color.FromArgb(244, 247, 251))) g.FillPath(wb, gp);
            using var gp2 = new GraphicsPath();
            gp2.AddString(Title2, fam, style, headPx, new PointF(w1 + 4, 22), sf);
            var box = gp2.GetBounds();
            using var ab = new LinearGradientBrush(new RectangleF(box.X, box.Y, Math.Max(1, box.Width), Math.Max(1, box.Height)),
                Color.FromArgb(154, 216, 255), Theme.Blue, 0f);
            g.FillPath(ab, gp2);
        }
        using var leadFont = new Font("Segoe UI", 10.5f);
        TextRenderer.DrawText(g, Lead, leadFont, new Rectangle(30, 74, Math.Max(1, Width / 2), 24),
            Color.FromArgb(200, 214, 228), TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);

        using var chipFont = new Font("Segoe UI Semibold", 8.5f);
        var x = 28;
        foreach (var chip in Chips)
        {
            var tone = chip.Kind switch { "accent" => Theme.Accent, "good" => Theme.Good, _ => Theme.Muted };
            var tw = TextRenderer.MeasureText(g, chip.Text, chipFont, new Size(2000, 30), TextFormatFlags.NoPadding).Width;
            var pill = new Rectangle(x, 122, tw + 24, 26);
            using (var p = Theme.Round(pill, 13))
            {
                using (var fb = new SolidBrush(Color.FromArgb(26, tone))) g.FillPath(fb, p);
                using (var bp = new Pen(Color.FromArgb(100, tone))) g.DrawPath(bp, p);
            }
            TextRenderer.DrawText(g, chip.Text, chipFont, pill, tone,
                TextFormatFlags.NoPadding | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            x += pill.Width + 8;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) Photo?.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>Windows calls for the scroll bars. Elsewhere (Mono) they fail, and the failure is
/// swallowed, as the form does for its dark title bar.</summary>
public static class Native
{
    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    static extern int SetWindowTheme(IntPtr hwnd, string app, string? idList);

    [DllImport("user32.dll")]
    static extern bool ShowScrollBar(IntPtr hwnd, int bar, bool show);

    public static void DarkScrollbars(Control c)
    {
        try { SetWindowTheme(c.Handle, "DarkMode_Explorer", null); } catch { }
    }

    // An AutoScroll panel shows a horizontal bar whenever its content touches the edge; the
    // pages are sized to the width, so it is only ever in the way.
    public static void HideHorizontalScrollbar(Control c)
    {
        try { ShowScrollBar(c.Handle, 0 /* SB_HORZ */, false); } catch { }
    }
}

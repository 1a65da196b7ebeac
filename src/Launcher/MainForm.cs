/*
 * Builds the whole launcher window and redraws it from scratch whenever state changes. The
 * constructor docks a header, a sidebar, a scrolling main area and a status strip, then loads the
 * catalog once the window is shown, or first installs a launcher update. Render reads the fields
 * view, selectedId, loaded, loadError, busy and the livery filters, disposes the old controls and
 * builds a new sidebar and page for Settings, the load error, Liveries, one aircraft or the empty
 * state. Install, uninstall and folder changes go through the installer, then call Render so every
 * status, badge and button reflects the new state.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using Shared;

namespace Launcher;

public class MainForm : Form
{
    /// <summary>
    /// Sidebar width in pixels; each sidebar item is one pixel narrower so the divider line on the
    /// sidebar's right edge stays visible.
    /// </summary>
    const int SidebarW = 252;
    /// <summary>
    /// Left offset of the page panel inside main; PageW also subtracts it twice, together with 24
    /// pixels of room for the vertical scrollbar.
    /// </summary>
    const int PadX = 28;
    readonly Config cfg;
    readonly PublicApi api;
    readonly Installer installer;
    /// <summary>
    /// Shared by every page, so tooltips set on controls that Render later disposes are simply
    /// abandoned along with those controls.
    /// </summary>
    readonly ToolTip tips = new() { InitialDelay = 300 };
    /// <summary>
    /// True while an install runs. Install, Update and Remove buttons built during that time are
    /// created disabled, so a second install cannot start until DoInstall clears it.
    /// </summary>
    bool busy;
    /// <summary>
    /// False until the first catalog request finishes, whether it succeeds or fails. While false,
    /// the sidebar shows a Loading line under the aircraft heading.
    /// </summary>
    bool loaded;
    /// <summary>Why the catalog could not be loaded; shown on the error page when the
    /// launcher is switched off, so it is not mistaken for the server being unreachable.</summary>
    string? loadError;
    /// <summary>
    /// Render writes back the id of the aircraft actually shown, so an id that no longer matches a
    /// published aircraft is replaced by the fallback choice.
    /// </summary>
    string? selectedId;
    string view = "aircraft"; // "aircraft", "liveries", "settings"
    /// <summary>Which aircraft's liveries the Liveries page shows - an aircraft id, or "all" for
    /// the whole collection.</summary>
    string liveryVariant = "all";
    /// <summary>
    /// Kept across renders so the search box is refilled with the same text when the Liveries page
    /// is rebuilt.
    /// </summary>
    string liverySearch = "";
    string liveryFilter = "all"; // "all", "installed" or "updates"
    /// <summary>
    /// Holds every catalog entry, aircraft and liveries together; the Type field tells them apart.
    /// It stays empty until a catalog load succeeds.
    /// </summary>
    List<Product> products = [];
    /// <summary>
    /// Takes the text after the seven characters of "--page="; for example "--page=liveries" gives
    /// "liveries". LoadCatalog reads it once to pick the first view and then clears it.
    /// </summary>
    string? startPage = Environment.GetCommandLineArgs().FirstOrDefault(a => a.StartsWith("--page="))?[7..];
    /// <summary>
    /// The main area's width at the last Render; the resize timer compares against it, so a change
    /// in height alone causes no redraw.
    /// </summary>
    int lastWidth;
    /// <summary>
    /// The grid on the current Liveries page; the filter and search handlers refill only this panel
    /// instead of rebuilding the whole page.
    /// </summary>
    FlowLayoutPanel? liveryGrid;
    /// <summary>The install button for each aircraft in each simulator, for live progress.</summary>
    readonly Dictionary<(Sim sim, string id), PillButton> installButtons = [];

    readonly Panel header = new() { Dock = DockStyle.Top, Height = 58, BackColor = Theme.Panel };
    readonly Dictionary<Sim, Label> simChips = [];
    readonly Panel sidebar = new() { Dock = DockStyle.Left, Width = SidebarW, BackColor = Theme.Panel };
    readonly Panel main = new() { Dock = DockStyle.Fill, BackColor = Theme.Back, AutoScroll = true };
    readonly Panel bottom = new() { Dock = DockStyle.Bottom, Height = 40, BackColor = Theme.Panel };
    readonly ThemedBar bar = new() { Dock = DockStyle.Top, Height = 3 };
    readonly Label status = Theme.Label("", 9f, color: Theme.Muted);
    readonly SideItem settingsItem = new() { Title = "Settings", Subtitle = "Simulators and folders", Glyph = "\u2699" };
    /// <summary>
    /// Debounces resizing: every Resize restarts the 140 ms timer, so only a pause that long
    /// triggers a redraw.
    /// </summary>
    readonly System.Windows.Forms.Timer resizeTimer = new() { Interval = 140 };
    /// <summary>
    /// The panel that holds the current page's content; Render replaces it with a new one each
    /// time.
    /// </summary>
    Panel page = new();

    /// <summary>Opening Settings is a view of the launcher rather than a separate window, so the
    /// two cannot be open at once - and the sidebar (home) is the way back.</summary>
    bool settingsOpen
    {
        // Settings is one value of view, so there is nothing separate to keep in sync.
        get => view == "settings";
        // Setting it to false only leaves Settings if Settings was open; any other view is left as
        // it is.
        set { if (value) view = "settings"; else if (view == "settings") view = "aircraft"; }
    }

    public MainForm()
    {
        cfg = Config.Load();
        api = new PublicApi(cfg);
        // Both simulators are passed in, so the installer tracks a Community folder for each one.
        installer = new Installer([Sim.Msfs2020, Sim.Msfs2024]);
        Text = "VALNOTIA Launcher";
        Font = new Font("Segoe UI", 9f);
        BackColor = Theme.Back;
        ForeColor = Theme.Text;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1120, 740);
        // The minimum size is converted from a client area, so the window frame does not eat into
        // the 1080 by 700 pixels of content.
        MinimumSize = SizeFromClientSize(new Size(1080, 700));

        // Header: logo on the left, simulator status chips on the right.
        var logo = new PictureBox
        {
            Image = Assets.Logo,
            SizeMode = PictureBoxSizeMode.Zoom,
            Size = new Size(112, 28),
            Location = new Point(24, 15),
            BackColor = Color.Transparent
        };
        // Placed just right of the 112-pixel-wide logo that starts at x 24.
        var brand = Theme.Label("LAUNCHER", 9f, bold: true, color: Theme.Muted);
        brand.Location = new Point(146, 21);
        header.Controls.AddRange([logo, brand]);
        foreach (var sim in Sims.All)
        {
            var chip = Theme.Label("", 9f, bold: true);
            chip.Cursor = Cursors.Hand;
            // Clicking any simulator chip opens Settings, where that simulator's folder can be
            // set.
            chip.Click += (_, _) => { settingsOpen = true; Render(); };
            simChips[sim] = chip;
            header.Controls.Add(chip);
        }
        // Chips are laid out from the right edge, so they are repositioned whenever the header
        // width changes.
        header.Resize += (_, _) => PlaceChips();

        // Sidebar: aircraft first, then the Liveries collection, with Settings pinned to the bottom.
        sidebar.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 1, BackColor = Theme.Line });
        // Anchored to the bottom, so the item stays pinned when the sidebar grows;
        // PlaceSettingsItem also sets its position on each resize.
        settingsItem.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
        settingsItem.Click += (_, _) => { settingsOpen = true; Render(); };
        sidebar.Controls.Add(settingsItem);
        sidebar.Resize += (_, _) => PlaceSettingsItem();

        status.Location = new Point(24, 12);
        bottom.Controls.AddRange([status, bar]);

        // Docking is applied from the control added last, so the header and the bottom strip take
        // the full window width, the sidebar fits between them and main fills what is left.
        Controls.Add(main);
        Controls.Add(sidebar);
        Controls.Add(bottom);
        Controls.Add(header);

        Native.DarkScrollbars(main);
        // Re-render only once the window stops changing size (maximising, dragging the border).
        main.Resize += (_, _) => { resizeTimer.Stop(); resizeTimer.Start(); };
        // The timer stops itself at once, so one pause produces a single Render.
        resizeTimer.Tick += (_, _) => { resizeTimer.Stop(); if (main.ClientSize.Width != lastWidth) Render(); };

        // Runs the layout that the Resize handlers would normally do, because no resize has
        // happened yet.
        PlaceSettingsItem();
        RefreshChips();
        Render();
        // Runs before any update check, so CheckForUpdate starts from a settled state.
        Updater.CleanUp();
        // An update that returns true means the launcher is exiting for a restart, so the catalog
        // is loaded only when no update was installed.
        Shown += async (_, _) => { if (!await CheckForUpdate(manual: false)) await LoadCatalog(); };
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        var dark = 1;
        // The value 1 is passed by reference. Any failure is swallowed, so the window still opens
        // if the call cannot be made.
        try { DwmSetWindowAttribute(Handle, 20, ref dark, sizeof(int)); } catch { }
    }

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    void PlaceChips()
    {
        // Walks the simulators from last to first, moving leftward from 24 pixels inside the right
        // edge. With a header 1120 wide and a last chip 150 wide, that chip lands at x 946, and
        // the next chip ends 18 pixels further left.
        var right = header.Width - 24;
        foreach (var sim in Enumerable.Reverse(Sims.All))
        {
            var chip = simChips[sim];
            right -= chip.Width;
            chip.Location = new Point(right, 21);
            right -= 18;
        }
    }

    void RefreshChips()
    {
        foreach (var sim in Sims.All)
        {
            // Updates the text and colour of each chip from detection. PlaceChips then runs again
            // because the text width, and so the chip width, may have changed.
            var found = installer.Detected(sim);
            simChips[sim].Text = "●  " + Sims.Name(sim) + (found ? "" : " not found");
            simChips[sim].ForeColor = found ? Theme.Good : Theme.Muted;
        }
        PlaceChips();
    }

    void PlaceSettingsItem()
    {
        settingsItem.Width = sidebar.Width - 1;
        // Keeps an 8-pixel gap above the sidebar's bottom edge.
        settingsItem.Location = new Point(0, sidebar.Height - settingsItem.Height - 8);
    }

    void Say(string msg) { status.ForeColor = Theme.Muted; status.Text = msg; }
    /// <summary>
    /// Static and takes the label, so any label can show an error; every call shown passes the
    /// status strip.
    /// </summary>
    static void Fail(Label l, string msg) { l.ForeColor = Theme.Bad; l.Text = msg; }

    async Task LoadCatalog()
    {
        // loadError is cleared first, so a retry starts with the normal pages.
        Say("Loading...");
        loadError = null;
        // loaded is set even on failure, so the sidebar stops showing "Loading...".
        var (catalog, error) = await api.Catalog();
        loaded = true;
        if (catalog == null)
        {
            // A null error still produces a non-null loadError, because a non-null loadError is
            // what makes Render choose the error page.
            loadError = error ?? "unknown error";
            Render();
            // The message is written after Render, since Render leaves the status strip alone; the
            // wording depends on whether the API reports itself switched off.
            Fail(status, api.Disabled ? "The launcher is switched off for now." : "Could not reach the server.");
            return;
        }
        // Only a successful load applies startPage, and startPage is then cleared, so a later
        // catalog reload never switches the view again.
        products = catalog;
        if (startPage == "settings") view = "settings";
        else if (startPage == "liveries") view = "liveries";
        startPage = null;
        Render();
        // The status line reports the first case that applies. Missing simulators come first, then
        // an update for any owned product in any simulator; otherwise the line is cleared.
        if (!Sims.All.Any(installer.Detected))
            Fail(status, "Could not find MSFS - set the Community folders in Settings.");
        else if (products.Any(p => p.Owned && Sims.All.Any(s => StatusOf(s, p) == "Update available")))
            Say("An update is available.");
        else Say("");
    }

    string StatusOf(Sim sim, Product p)
    {
        // An aircraft that is not "published" is always "Coming soon", whatever is on disk.
        // Liveries skip this check.
        if (p.Type == "aircraft" && p.Status != "published") return "Coming soon";
        // Two examples: no copy installed but a build exists for the simulator gives "Not
        // installed", and no build for it gives "Not available". Installed "1.2" against a catalog
        // "1.3" gives "Update available". A copy on disk with no build listed for that simulator
        // counts as "Installed".
        var v = installer.InstalledVersion(sim, p.Id);
        return v == null ? (p.Has(sim) ? "Not installed" : "Not available")
            : p.Has(sim) && v != p.VersionFor(sim) ? "Update available" : "Installed";
    }

    /// <summary>
    /// At a client width of 1100 this gives 1100 - 56 - 24 = 1020. Below about 600 pixels it never
    /// drops under 520, and the horizontal scrollbar is hidden after each Render.
    /// </summary>
    int PageW => Math.Max(520, main.ClientSize.Width - 2 * PadX - 24);
    IEnumerable<Product> Aircraft => products.Where(p => p.Type == "aircraft");
    IEnumerable<Product> AllLiveries => products.Where(l => l.Type == "livery").OrderBy(l => l.Name);
    IEnumerable<Product> LiveriesOf(Product a) => AllLiveries.Where(l => l.Requires == a.Id);
    /// <summary>
    /// Null when the livery's required aircraft is not in the catalog; callers then show no
    /// aircraft name and keep the livery's buttons disabled.
    /// </summary>
    Product? AircraftOf(Product livery) => Aircraft.FirstOrDefault(a => a.Id == livery.Requires);
    /// <summary>The aircraft being shown - the one chosen, otherwise the first published one.</summary>
    Product? Selected => Aircraft.FirstOrDefault(p => p.Id == selectedId && p.Status == "published")
                         ?? Aircraft.FirstOrDefault(p => p.Status == "published");

    void Render()
    {
        // Recorded first, so the resize timer will not redraw again for the width this pass uses.
        lastWidth = main.ClientSize.Width;
        var sel = Selected;
        // Buttons from the previous pass are about to be disposed, so the map is cleared before
        // the cards add new ones.
        selectedId = sel?.Id;
        installButtons.Clear();
        RenderSidebar(sel);
        main.SuspendLayout();
        // A snapshot is taken with ToList because removing controls changes the collection being
        // walked; each control is disposed, since it is not reused.
        foreach (var c in main.Controls.OfType<Control>().ToList()) { main.Controls.Remove(c); c.Dispose(); }
        // Each redraw starts at the top of the page.
        main.AutoScrollPosition = new Point(0, 0);

        page = new Panel { Location = new Point(PadX, 24), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Theme.Back };
        main.Controls.Add(page);

        // Settings wins over everything, so folders can still be changed after a failed load. The
        // error page comes next, then Liveries, then the aircraft page. With no published aircraft
        // the empty page shows.
        if (view == "settings") RenderSettings();
        else if (loadError != null) RenderError();
        else if (view == "liveries") RenderLiveriesPage();
        else if (sel != null) RenderAircraft(sel);
        else RenderEmpty();

        // Chips are refreshed after every page because Settings actions can change detection.
        RefreshChips();
        main.ResumeLayout();
        Native.HideHorizontalScrollbar(main);
    }

    void RenderSidebar(Product? sel)
    {
        // && binds tighter than ||, so this removes every SideItem except the pinned Settings
        // item, and every Label. The one-pixel divider panel stays.
        foreach (var c in sidebar.Controls.OfType<Control>()
                     .Where(c => c is SideItem && c != settingsItem || c is Label).ToList())
        {
            sidebar.Controls.Remove(c);
            c.Dispose();
        }

        // --- Aircraft -----------------------------------------------------
        var heading = Theme.Label("AIRCRAFT", 8.5f, bold: true, color: Theme.Muted);
        heading.Location = new Point(22, 18);
        sidebar.Controls.Add(heading);
        // The first item sits below the heading at y 18; each aircraft item then moves y down by
        // its height plus 2.
        var y = 44;
        if (!loaded)
        {
            var l = Theme.Label("Loading...", 9.5f, color: Theme.Muted);
            l.Location = new Point(22, y);
            sidebar.Controls.Add(l);
        }
        foreach (var p in Aircraft)
        {
            var published = p.Status == "published";
            // The count includes liveries whether or not they are installed.
            var nLiv = LiveriesOf(p).Count();
            // The dot shows "accent" when any simulator has an update. Failing that, it shows
            // "good" when any simulator has the aircraft installed; unreleased aircraft get no
            // dot.
            var item = new SideItem
            {
                Location = new Point(0, y),
                Width = sidebar.Width - 1,
                Title = p.Name,
                Subtitle = published ? $"v{p.Version}  -  {nLiv} {(nLiv == 1 ? "livery" : "liveries")}" : "Coming soon",
                NoPicture = true,
                Selected = published && view == "aircraft" && sel?.Id == p.Id,
                Disabled = !published,
                Dot = !published ? ""
                    : Sims.All.Any(s => StatusOf(s, p) == "Update available") ? "accent"
                    : Sims.All.Any(s => StatusOf(s, p) == "Installed") ? "good" : ""
            };
            // Only published aircraft can be selected; the others get a tooltip instead of a click
            // handler.
            if (published)
                item.Click += (_, _) => { selectedId = p.Id; view = "aircraft"; Render(); };
            else
                tips.SetToolTip(item, p.Name + " is not released yet");
            sidebar.Controls.Add(item);
            y += item.Height + 2;
        }

        // --- Liveries -----------------------------------------------------
        y += 14;
        var libHeading = Theme.Label("COLLECTION", 8.5f, bold: true, color: Theme.Muted);
        libHeading.Location = new Point(22, y);
        sidebar.Controls.Add(libHeading);
        y += 26;
        // The subtitle counts a livery as installed if any simulator has any version of it.
        var total = AllLiveries.Count();
        var libItem = new SideItem
        {
            Location = new Point(0, y),
            Width = sidebar.Width - 1,
            Title = "Liveries",
            Glyph = "▣",
            Selected = view == "liveries",
            Subtitle = total == 0 ? "None yet"
                : $"{total} available  -  {AllLiveries.Count(l => Sims.All.Any(s => installer.InstalledVersion(s, l.Id) != null))} installed"
        };
        libItem.Click += (_, _) => { view = "liveries"; Render(); };
        sidebar.Controls.Add(libItem);

        // Settings is selected only in its own view; BringToFront keeps it above a long aircraft
        // list that reaches the bottom.
        settingsItem.Selected = view == "settings";
        settingsItem.BringToFront();
    }

    void RenderEmpty()
    {
        var title = Theme.Label("Nothing released yet", 14f, bold: true);
        title.Location = new Point(0, 0);
        // Shown only when the load succeeded and no aircraft is published.
        var sub = Theme.Label("The first aircraft will appear here as soon as it is available.",
            10f, color: Theme.Muted);
        sub.Location = new Point(0, 34);
        page.Controls.AddRange([title, sub]);
    }

    void RenderError()
    {
        var disabled = api.Disabled;
        // The switched-off case shows the server's reason from loadError. Otherwise the page shows
        // a generic network hint and leaves the error text out.
        var title = Theme.Label(disabled ? "The launcher is switched off for now"
                                         : "Could not reach the VALNOTIA server",
                                14f, bold: true);
        title.Location = new Point(0, 0);
        var sub = Theme.Label(disabled ? (loadError ?? "Please check back later.")
                                       : "Check your internet connection and try again.",
                              10f, color: Theme.Muted);
        sub.Location = new Point(0, 34);
        var retry = Theme.Primary("Try again", 150, 44);
        retry.Location = new Point(0, 74);
        // Retry goes through LoadCatalog, which clears loadError and calls Render itself.
        retry.Click += async (_, _) => await LoadCatalog();
        page.Controls.AddRange([title, sub, retry]);
    }

    // --- Aircraft page ----------------------------------------------------

    void RenderAircraft(Product p)
    {
        // Measured once, so the banner, cards and changelog share one width.
        var W = PageW;
        var nLiveries = LiveriesOf(p).Count();
        // Splits the name at its first hyphen, which stays at the start of the second part.
        // "AB-12" gives "AB" and "-12". A name with no hyphen, or one that starts with a hyphen,
        // stays whole in the first part.
        var split = p.Name.IndexOf('-');
        var banner = new AircraftBanner
        {
            Location = new Point(0, 0),
            Size = new Size(W, 172),
            Title1 = split > 0 ? p.Name[..split] : p.Name,
            Title2 = split > 0 ? p.Name[split..] : "",
            Lead = "For MSFS 2020 and MSFS 2024"
        };
        banner.Chips.Add(new Chip("v" + p.Version, "accent"));
        banner.Chips.Add(new Chip($"{nLiveries} {(nLiveries == 1 ? "livery" : "liveries")}", "muted"));
        // Adds one chip for each simulator with the aircraft installed or with an update; "Not
        // installed" adds none.
        foreach (var sim in Sims.All)
        {
            var s = StatusOf(sim, p);
            if (s == "Installed") banner.Chips.Add(new Chip("Installed - " + Sims.Name(sim), "good"));
            else if (s == "Update available") banner.Chips.Add(new Chip("Update - " + Sims.Name(sim), "accent"));
        }
        page.Controls.Add(banner);
        // Not awaited, so the page appears at once and the photo arrives later.
        LoadBanner(banner, p);

        var browse = Theme.Button($"Browse liveries  ({nLiveries})  ›", 214, 38);
        browse.CornerRadius = 12;
        // Sits 18 pixels inside the banner's right edge, in the lower part of the 172-pixel-high
        // banner.
        browse.Location = new Point(W - 214 - 18, 116);
        browse.Click += (_, _) => { liveryVariant = p.Id; liveryFilter = "all"; liverySearch = ""; view = "liveries"; Render(); };
        banner.Controls.Add(browse);

        // Two cards side by side with a 14-pixel gap. At W = 1020 each card is 503 wide, and the
        // second starts at x 517.
        var w = (W - 14) / 2;
        var x = 0;
        foreach (var sim in Sims.All)
        {
            page.Controls.Add(SimCard(p, sim, new Point(x, 188), w));
            x += w + 14;
        }

        // The changelog starts at y 322, below the cards that begin at y 188 and are 104 high.
        RenderChangelog(p, W, 322);
    }

    Card SimCard(Product p, Sim sim, Point at, int w)
    {
        var card = new Card(w, 104) { Location = at, Margin = Padding.Empty };
        var detected = installer.Detected(sim);
        var status = StatusOf(sim, p);
        var title = Theme.Label(Sims.Name(sim), 13f, bold: true);
        title.Location = new Point(20, 16);
        // A simulator that is not detected overrides the status text. Otherwise the switch covers
        // "Not installed", and also "Coming soon", which the aircraft page never sees because only
        // published aircraft reach it.
        var subText = !detected ? "Not found" :
            status switch
            {
                "Installed" => "✓  Installed  v" + installer.InstalledVersion(sim, p.Id),
                "Update available" => "Update available  v" + p.VersionFor(sim),
                "Not available" => "No build for this simulator yet",
                _ => "Not installed  -  v" + p.VersionFor(sim)
            };
        var subColor = !detected ? Theme.Bad : status switch
        {
            "Installed" => Theme.Good,
            "Update available" => Theme.Accent,
            _ => Theme.Muted
        };
        var sub = Theme.Label(subText, 9.5f, color: subColor);
        sub.Location = new Point(21, 44);
        card.Controls.AddRange([title, sub]);

        PillButton btn;
        // Button choice: Set folder when the simulator is not found, Remove when installed, a
        // disabled Coming soon when there is no build, and Install or Update otherwise.
        if (!detected)
        {
            btn = Theme.Button("Set folder...", 178, 52);
            // Render runs before Say, so the hint survives; Render leaves the status strip alone.
            btn.Click += (_, _) => { settingsOpen = true; Render(); Say("Choose your " + Sims.Name(sim) + " Community folder."); };
        }
        else if (status == "Installed")
        {
            btn = Theme.Danger("Remove", 178, 52, "x");
            btn.Enabled = !busy;
            btn.Click += (_, _) => DoUninstall(sim, p);
            tips.SetToolTip(btn, "Remove " + p.Name + " from " + Sims.Name(sim));
        }
        else if (status == "Not available")
        {
            btn = Theme.Button("Coming soon", 178, 52);
            btn.Enabled = false;
            tips.SetToolTip(btn, p.Name + " has no " + Sims.Name(sim) + " build yet");
        }
        else
        {
            btn = Theme.Primary(status == "Update available" ? "Update" : "Install", 178, 52,
                status == "Update available" ? "update" : "download");
            btn.Enabled = !busy;
            btn.Click += async (_, _) => await DoInstall(sim, p);
            // Only Install and Update buttons are recorded, since only they show download
            // progress.
            installButtons[(sim, p.Id)] = btn;
        }
        btn.Font = new Font("Segoe UI Semibold", 11.5f);
        btn.CornerRadius = 14;
        // Right-aligned with a 16-pixel margin inside the card.
        btn.Location = new Point(w - 16 - 178, 26);
        card.Controls.Add(btn);

        // A second, smaller action to remove an installed copy offered an update.
        if (detected && status == "Update available")
        {
            var remove = Theme.Danger("Remove", 84, 28);
            remove.Enabled = !busy;
            remove.Location = new Point(20, 68);
            remove.Click += (_, _) => DoUninstall(sim, p);
            card.Controls.Add(remove);
        }
        return card;
    }

    void RenderChangelog(Product p, int W, int y0)
    {
        var heading = Theme.Label("What's new", 15f, bold: true);
        heading.Location = new Point(0, y0);
        page.Controls.Add(heading);

        // Each entry card goes 14 pixels below the previous one. The first card is the one marked
        // LATEST, so the newest entry needs to come first in Changelog.
        var y = y0 + 40;
        if (p.Changelog.Count == 0)
        {
            var empty = Theme.Label("No release notes yet.", 10f, color: Theme.Muted);
            empty.Location = new Point(0, y);
            page.Controls.Add(empty);
            return;
        }
        var latest = true;
        foreach (var c in p.Changelog)
        {
            var card = ChangelogCard(c, W, y, latest);
            page.Controls.Add(card);
            y += card.Height + 14;
            latest = false;
        }
    }

    /// <summary>The server stores one note each line; render plain "-" lines as bullet points.</summary>
    static string FormatNotes(string notes) => string.Join("\n",
        notes.Replace("\r", "").Split('\n').Select(l =>
        {
            // Carriage returns are dropped and trailing spaces trimmed. "- Fixed gear" and "* New
            // sound" become "•  Fixed gear" and "•  New sound", and other lines are kept as they
            // are.
            var line = l.TrimEnd();
            return line.StartsWith("- ") || line.StartsWith("* ") ? "•  " + line[2..] : line;
        }));

    Card ChangelogCard(ChangelogEntry c, int W, int y, bool latest)
    {
        var noteFont = new Font("Segoe UI", 10f);
        var notes = FormatNotes(c.Notes);
        var noteW = W - 44;
        // The height is measured with word wrapping at the label's width, so the card can be sized
        // to fit all the notes: 56 for the header, the notes, then 20 of bottom space.
        var noteH = TextRenderer.MeasureText(notes, noteFont, new Size(noteW, 0),
            TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height;
        var card = new Card(W, 56 + noteH + 20) { Location = new Point(0, y), Margin = Padding.Empty };

        var head = Theme.Label("v" + c.Version, 12f, true, Theme.Accent);
        head.Location = new Point(22, 16);
        using var headFont = new Font("Segoe UI", 12f, FontStyle.Bold);
        // The version's drawn width sets where the date goes, 14 pixels to its right.
        var headW = TextRenderer.MeasureText("v" + c.Version, headFont,
            new Size(2000, 30), TextFormatFlags.NoPadding).Width;
        var date = Theme.Label(c.Date, 9f, color: Theme.Muted);
        date.Location = new Point(22 + headW + 14, 20);
        card.Controls.AddRange([head, date]);
        if (latest)
        {
            using var dateFont = new Font("Segoe UI", 9f);
            var dateW = TextRenderer.MeasureText(c.Date, dateFont,
                new Size(2000, 30), TextFormatFlags.NoPadding).Width;
            // Highlight only the newest entry, so it is obvious where new releases land.
            var tag = Theme.Label("LATEST", 8f, bold: true, color: Theme.Good);
            // The tag follows the date, again 14 pixels after its measured width.
            tag.Location = new Point(22 + headW + 14 + dateW + 14, 21);
            card.Controls.Add(tag);
        }

        var text = new Label
        {
            Text = notes,
            Font = noteFont,
            ForeColor = Color.FromArgb(200, 214, 228),
            BackColor = Color.Transparent,
            AutoSize = false,
            Location = new Point(22, 52),
            Size = new Size(noteW, noteH)
        };
        card.Controls.Add(text);
        return card;
    }

    // --- Liveries ---------------------------------------------------------

    void RenderLiveriesPage()
    {
        var W = PageW;
        var all = AllLiveries.ToList();
        // Counts a livery as installed if any simulator has it; the aircraft count is the number
        // of distinct required ids.
        var installedCount = all.Count(l => Sims.All.Any(s => installer.InstalledVersion(s, l.Id) != null));
        var aircraftCount = all.Select(l => l.Requires).Distinct().Count();

        var title = Theme.Label("Liveries", 18f, bold: true);
        title.Location = new Point(0, 0);
        // The header counts every livery, whatever the filters, so it does not change while
        // searching.
        var subtext = all.Count == 0 ? "No liveries yet"
            : $"{all.Count} {(all.Count == 1 ? "livery" : "liveries")}  -  {aircraftCount} aircraft  -  {installedCount} installed";
        var sub = Theme.Label(subtext, 9.5f, color: Theme.Muted);
        sub.Location = new Point(2, 34);
        page.Controls.AddRange([title, sub]);

        if (all.Count == 0)
        {
            var empty = Theme.Label("New liveries appear here as they are released.", 10f, color: Theme.Muted);
            empty.Location = new Point(0, 74);
            page.Controls.Add(empty);
            return;
        }
        // If the aircraft this was opened for has since disappeared, fall back to everything.
        if (liveryVariant != "all" && !all.Any(l => l.Requires == liveryVariant)) liveryVariant = "all";

        var y = 66;
        // The saved search is put in through the initializer, before TextChanged is hooked up, so
        // it does not trigger a refill.
        var search = new TextBox
        {
            Location = new Point(0, y + 5),
            Width = 210,
            Text = liverySearch,
            BackColor = Theme.Field,
            ForeColor = Theme.Text,
            BorderStyle = BorderStyle.FixedSingle,
            Font = new Font("Segoe UI", 10f)
        };
        tips.SetToolTip(search, "Search liveries or creators");
        page.Controls.Add(search);
        var chips = new List<(string key, PillButton btn)>();
        var fx = 222;
        // Filter chips refill only the grid and recolour the chips in place, so the search box
        // keeps its text and focus. The chips list the handler reads is filled as the loop goes
        // on.
        foreach (var (key, label) in new[] { ("all", "All"), ("installed", "Installed"), ("updates", "Updates") })
        {
            var b = Theme.Button(label, 70, 36);
            b.Primary = liveryFilter == key;
            b.Location = new Point(fx, y);
            fx += 76;
            b.CornerRadius = 11;
            b.Click += (_, _) =>
            {
                liveryFilter = key;
                foreach (var (k, btn) in chips) btn.Primary = k == key;
                FillLiveryGrid(W);
            };
            chips.Add((key, b));
            page.Controls.Add(b);
        }

        // Which aircraft to show liveries for (or All), then the liveries themselves.
        var shown = all.Where(l => liveryVariant == "all" || l.Requires == liveryVariant).ToList();
        var vx = 0;
        var vy = y + 46;
        var allAircraft = Theme.Button("All aircraft", 108, 32);
        allAircraft.Primary = liveryVariant == "all";
        allAircraft.Location = new Point(vx, vy);
        vx += 114;
        allAircraft.CornerRadius = 11;
        // Changing the aircraft does a full Render, because the note above the grid and the chip
        // highlights depend on it.
        allAircraft.Click += (_, _) => { liveryVariant = "all"; Render(); };
        page.Controls.Add(allAircraft);
        foreach (var a in Aircraft)
        {
            var n = LiveriesOf(a).Count();
            var b = Theme.Button($"{a.Name}  ({n})", 124, 32);
            b.Primary = liveryVariant == a.Id;
            b.Location = new Point(vx, vy);
            vx += 130;
            b.CornerRadius = 11;
            // Aircraft with no liveries stay visible but disabled, with a tooltip that says why.
            b.Enabled = n > 0;
            if (n == 0) tips.SetToolTip(b, a.Status == "published" ? "No liveries for this aircraft yet" : a.Name + " is not released yet");
            b.Click += (_, _) => { liveryVariant = a.Id; Render(); };
            page.Controls.Add(b);
        }

        // True when no listed livery has its required aircraft installed in any simulator. A
        // livery with no required id checks an empty id instead.
        var needsParent = !shown.Any(l => Sims.All.Any(s => installer.InstalledVersion(s, l.Requires ?? "") != null));
        if (needsParent)
        {
            var note = Theme.Label(liveryVariant == "all"
                    ? "Install an aircraft first - liveries need it."
                    : "Install this aircraft first - its liveries need it.", 9.5f, color: Theme.Accent);
            note.Location = new Point(0, vy + 42);
            page.Controls.Add(note);
        }

        // The grid sits lower when the note is shown. Its width is capped at W + 14, which lets it
        // wrap into the column count FillLiveryGrid works out.
        liveryGrid = new FlowLayoutPanel
        {
            Left = 0,
            Top = vy + (needsParent ? 70 : 50),
            BackColor = Theme.Back,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = true,
            MaximumSize = new Size(W + 14, 0)
        };
        page.Controls.Add(liveryGrid);
        // Typing refills only the grid, so the TextBox is never disposed while the user types into
        // it.
        search.TextChanged += (_, _) => { liverySearch = search.Text; FillLiveryGrid(W); };
        FillLiveryGrid(W);
    }

    void FillLiveryGrid(int W)
    {
        // A null grid means the Liveries page has not been built yet, so there is nothing to fill.
        if (liveryGrid == null) return;
        liveryGrid.SuspendLayout();
        foreach (var c in liveryGrid.Controls.OfType<Control>().ToList()) { liveryGrid.Controls.Remove(c); c.Dispose(); }
        // A livery must pass all three tests: the aircraft choice, a case-insensitive match of the
        // search in its name or creator, and the installed or updates filter.
        var shown = AllLiveries.Where(l =>
            (liveryVariant == "all" || l.Requires == liveryVariant) &&
            (liverySearch.Length == 0 || l.Name.Contains(liverySearch, StringComparison.OrdinalIgnoreCase)
                                      || l.Creator.Contains(liverySearch, StringComparison.OrdinalIgnoreCase)) &&
            (liveryFilter == "all" || (liveryFilter == "installed" && InstalledAnywhere(l))
                                   || (liveryFilter == "updates" && AnyUpdate(l)))).ToList();
        // At W = 1020 there are 1034 / 238 = 4 columns, each 244 wide, taking 4 × 244 + 3 × 14 =
        // 1018 pixels. There are always at least two columns.
        var cols = Math.Max(2, (W + 14) / 238);
        var cardW = (W - 14 * (cols - 1)) / cols;
        foreach (var l in shown) liveryGrid.Controls.Add(LiveryCard(l, cardW));
        if (shown.Count == 0)
        {
            var none = Theme.Label(liveryFilter == "updates" ? "No updates - everything is up to date." : "No liveries match.", 10f, color: Theme.Muted);
            none.Margin = new Padding(0, 6, 0, 0);
            liveryGrid.Controls.Add(none);
        }
        liveryGrid.ResumeLayout();
        // Mono's FlowLayoutPanel sizes itself to one row whatever wraps; the wrapped height is
        // asked for at the grid's width.
        liveryGrid.MinimumSize = new Size(0, liveryGrid.GetPreferredSize(new Size(W + 14, 0)).Height);
    }

    Card LiveryCard(Product l, int cardW)
    {
        // The thumbnail height is 0.56 of the width; a 244-wide card gets a 136-high thumbnail and
        // a total height of 234.
        var thumbH = (int)(cardW * 0.56);
        var card = new Card(cardW, thumbH + 98);
        var thumb = new ThumbBox { Location = new Point(0, 0), Size = new Size(cardW, thumbH), Placeholder = l.Name };
        // Not awaited; LoadThumb checks afterward whether the card has already been thrown away.
        _ = LoadThumb(thumb, l);

        var name = Theme.Label(l.Name, 10.5f, bold: true);
        name.AutoSize = false;
        name.Size = new Size(cardW - 24, 22);
        name.Location = new Point(12, thumbH + 7);
        var parent = AircraftOf(l);
        var installed = Sims.All.Any(s => installer.InstalledVersion(s, l.Id) != null);
        var meta = (l.Creator.Length > 0 ? "by " + l.Creator + "  -  " : "") + "v" + l.Version
                   + (parent != null ? "  -  " + parent.Name : "");
        var credit = Theme.Label(meta, 8.5f, color: Theme.Muted);
        credit.AutoSize = false;
        credit.AutoEllipsis = true;
        // When an installed badge will be shown, the credit line gives up 96 pixels so the two do
        // not overlap; long text ends with an ellipsis, and the full text is in the tooltip.
        credit.Size = new Size(cardW - 24 - (installed ? 96 : 0), 18);
        credit.Location = new Point(12, thumbH + 29);
        tips.SetToolTip(credit, meta);
        card.Controls.AddRange([name, credit, thumb]);

        // Where it is installed, on the right of the credit line.
        var badge = string.Join("  ", Sims.All.Where(s => installer.InstalledVersion(s, l.Id) != null).Select(s => "✓ " + (s == Sim.Msfs2020 ? "2020" : "2024")));
        if (badge.Length > 0)
        {
            var tag = Theme.Label(badge, 8.5f, bold: true, color: Theme.Good);
            tag.AutoSize = false;
            tag.TextAlign = ContentAlignment.MiddleRight;
            tag.Size = new Size(96, 18);
            tag.Location = new Point(cardW - 12 - 96, thumbH + 30);
            card.Controls.Add(tag);
        }

        // Install/Update/Remove for each simulator, both disabled until the aircraft is there.
        var bw = (cardW - 24 - 8) / 2;
        var bx = 12;
        var by = thumbH + 52;
        foreach (var sim in Sims.All)
        {
            MiniButton(card, parent, l, sim, bx, by, bw);
            bx += bw + 8;
        }

        return card;
    }

    /// <summary>Install, update or remove one livery for one simulator, from its card.</summary>
    void MiniButton(Card card, Product? aircraft, Product l, Sim sim, int x, int y, int w)
    {
        // Checks run in order: simulator missing, no build for it, required aircraft not installed
        // in that same simulator, installed, and otherwise Install or Update. Any case except the
        // first two is disabled until the aircraft itself is installed there.
        var code = sim == Sim.Msfs2020 ? "2020" : "2024";
        var status = StatusOf(sim, l);
        var simFound = installer.Detected(sim);
        // Checked for each simulator, so a livery for one simulator needs the aircraft installed
        // in that simulator too.
        var haveParent = aircraft != null && installer.InstalledVersion(sim, aircraft.Id) != null;

        PillButton btn;
        string tip;
        if (!simFound)
        {
            btn = Theme.Button(code + " n/a", w, 34);
            btn.Enabled = false;
            tip = Sims.Name(sim) + " was not found";
        }
        else if (status == "Not available")
        {
            btn = Theme.Button(code + " soon", w, 34);
            btn.Enabled = false;
            tip = "This livery has no " + Sims.Name(sim) + " build yet";
        }
        else if (!haveParent)
        {
            btn = Theme.Button("Install " + code, w, 34);
            btn.Enabled = false;
            tip = $"Install {aircraft?.Name ?? "the aircraft"} for {Sims.Name(sim)} first";
        }
        else if (status == "Installed")
        {
            btn = Theme.Danger("Remove " + code, w, 34);
            btn.Enabled = !busy;
            btn.Click += (_, _) => DoUninstall(sim, l);
            tip = "Remove from " + Sims.Name(sim);
        }
        else
        {
            var update = status == "Update available";
            btn = Theme.Primary((update ? "Update " : "Install ") + code, w, 34, update ? "update" : "download");
            btn.Enabled = !busy;
            btn.Click += async (_, _) => await DoInstall(sim, l);
            tip = (update ? "Update" : "Install") + " for " + Sims.Name(sim);
            // Recorded so SetProgress can show download progress on this small button.
            installButtons[(sim, l.Id)] = btn;
        }
        btn.Font = new Font("Segoe UI Semibold", 8.75f);
        btn.Location = new Point(x, y);
        tips.SetToolTip(btn, tip);
        card.Controls.Add(btn);
    }

    async Task LoadThumb(ThumbBox box, Product p)
    {
        var img = await ThumbCache.Get(p, () => api.Thumbnail(p.Id));
        if (img == null) return;
        // The await may outlast the card, when Render has disposed it; the image is then disposed
        // rather than left unused.
        if (box.IsDisposed) { img.Dispose(); return; }
        box.Picture = img;
    }

    async Task LoadBanner(AircraftBanner banner, Product p)
    {
        var img = await ThumbCache.Get(p, () => api.Thumbnail(p.Id));
        if (img == null) return;
        if (banner.IsDisposed) { img.Dispose(); return; }
        // Invalidate makes the banner repaint now that the photo has arrived.
        banner.Photo = img;
        banner.Invalidate();
    }

    // --- Settings ---------------------------------------------------------

    void RenderSettings()
    {
        var title = Theme.Label("Settings", 18f, bold: true);
        title.Location = new Point(0, 0);
        page.Controls.Add(title);
        var sub = Theme.Label("Aircraft and liveries are installed into each simulator's Community folder. They are found automatically; change them here if yours is somewhere else.",
            9.5f, color: Theme.Muted);
        sub.AutoSize = false;
        // The description is capped at 700 pixels wide and given a fixed two-line height.
        sub.Size = new Size(Math.Min(PageW, 700), 38);
        sub.Location = new Point(2, 36);
        page.Controls.Add(sub);

        var y = 92;
        // Each simulator's card is 104 high and is placed 120 pixels below the last.
        foreach (var sim in Sims.All)
        {
            SimSettings(sim, y);
            y += 120;
        }

        var about = Theme.Label("About", 11f, bold: true, color: Theme.Accent);
        about.Location = new Point(0, y + 6);
        var ver = Assembly.GetExecutingAssembly().GetName().Version;
        // Shows the assembly's major, minor and build numbers together with the server address.
        var versionLabel = Theme.Label($"VALNOTIA Launcher {ver?.Major}.{ver?.Minor}.{ver?.Build}   -   server: {cfg.ApiBase}", 9f,
            color: Theme.Muted);
        versionLabel.Location = new Point(0, y + 34);
        var site = Theme.Button("Open the website", 160, 36);
        site.Location = new Point(0, y + 64);
        // Errors from starting the browser are swallowed, so the button simply does nothing.
        site.Click += (_, _) => { try { Process.Start(new ProcessStartInfo(cfg.SiteUrl) { UseShellExecute = true }); } catch { } };
        var terms = Theme.Button("Terms of service", 150, 36);
        terms.Location = new Point(170, y + 64);
        terms.Click += (_, _) => { try { Process.Start(new ProcessStartInfo(cfg.SiteUrl.TrimEnd('/') + "/terms") { UseShellExecute = true }); } catch { } };
        var privacy = Theme.Button("Privacy policy", 150, 36);
        privacy.Location = new Point(330, y + 64);
        privacy.Click += (_, _) => { try { Process.Start(new ProcessStartInfo(cfg.SiteUrl.TrimEnd('/') + "/privacy") { UseShellExecute = true }); } catch { } };
        var update = Theme.Button("Check for updates", 170, 36);
        update.Location = new Point(490, y + 64);
        update.Click += async (_, _) => await CheckForUpdate(manual: true);
        page.Controls.AddRange([about, versionLabel, site, terms, privacy, update]);
    }

    void SimSettings(Sim sim, int y)
    {
        var detected = installer.Detected(sim);
        var card = new Card(Math.Min(PageW, 720), 104) { Location = new Point(0, y), Margin = Padding.Empty };
        var title = Theme.Label(Sims.Name(sim) + " Community folder", 11f, bold: true, color: Theme.Accent);
        title.Location = new Point(18, 14);
        var status = Theme.Label(detected ? "Detected" : "Not found", 9f, bold: true,
                color: detected ? Theme.Good : Theme.Bad);
        status.Location = new Point(270, 16);
        var path = new TextBox
        {
            Location = new Point(18, 46),
            Width = card.Width - 36 - 318 - 6,
            ReadOnly = true,
            BackColor = Theme.Field,
            ForeColor = Theme.Text,
            BorderStyle = BorderStyle.FixedSingle,
            Font = new Font("Segoe UI", 10f),
            Text = installer.Community(sim) ?? "Not found - use Change... to pick it"
        };
        var x = path.Right + 8;
        var change = Theme.Button("Change...", 98, 28);
        change.Location = new Point(x, 44);
        var detect = Theme.Button("Auto-detect", 98, 28);
        detect.Location = new Point(x + 106, 44);
        var open = Theme.Button("Open", 98, 28);
        open.Location = new Point(x + 212, 44);
        open.Enabled = detected;
        change.Click += (_, _) =>
        {
            using var dlg = new FolderBrowserDialog { Description = "Select your " + Sims.Name(sim) + " Community folder" };
            if (dlg.ShowDialog() != DialogResult.OK) return;
            // A chosen folder is saved through the installer, and Render then rebuilds every page
            // that depends on detection.
            installer.SetCommunity(sim, dlg.SelectedPath);
            Render();
        };
        // Say runs before Render, which leaves the status strip alone, so the message stays
        // visible.
        detect.Click += (_, _) => { installer.Redetect(sim); Say(installer.Detected(sim) ? "Found " + Sims.Name(sim) + "." : "Could not find " + Sims.Name(sim) + " - use Change..."); Render(); };
        open.Click += (_, _) =>
        {
            var p = installer.Community(sim);
            if (p == null) return;
            var psi = new ProcessStartInfo("explorer.exe");
            psi.ArgumentList.Add(p);
            Process.Start(psi);
        };

        var hint = Theme.Label(detected ? "" : Sims.Name(sim) + " does not appear to be installed here, or its Community folder is somewhere unusual.",
            8.5f, color: Theme.Muted);
        hint.Location = new Point(18, 78);
        card.Controls.AddRange([title, status, path, change, detect, open, hint]);
        page.Controls.Add(card);
    }

    /// <summary>
    /// Adapts the API download to the delegate that installer.Install receives as its download
    /// step.
    /// </summary>
    Task Download(Product p, Sim sim, string dest, IProgress<int> prog) => api.Download(p, sim, dest, prog);

    void SetProgress(Sim sim, string id, int v)
    {
        // The button may be missing, because the product is not shown on this page, or already
        // disposed; the progress is then dropped.
        if (!installButtons.TryGetValue((sim, id), out var b) || b.IsDisposed) return;
        b.Progress = v;
        // Wide buttons show "Downloading 42%". The 178-pixel aircraft button qualifies, while a
        // livery button about 106 wide shows just "42%".
        b.ProgressText = b.Width >= 140 ? $"Downloading {v}%" : $"{v}%";
    }

    async Task DoInstall(Sim sim, Product p)
    {
        // busy is set before Render, so every rebuilt Install and Remove button is disabled for
        // the whole download.
        busy = true;
        bar.Value = 0;
        Say($"Downloading {p.Name} for {Sims.Name(sim)}...");
        Render();
        // Called after Render, so the progress goes onto the new button.
        SetProgress(sim, p.Id, 0);
        try
        {
            // Progress<int> is created here on the UI thread, so its callback runs there and can
            // update the bar and button directly.
            await installer.Install(sim, p, Download, new Progress<int>(v => { bar.Value = v; SetProgress(sim, p.Id, v); }));
            status.ForeColor = Theme.Good;
            status.Text = p.Name + " installed for " + Sims.Name(sim) + ".";
        }
        catch (Exception ex) { Fail(status, "Failed: " + ex.Message); }
        busy = false;
        bar.Value = 0;
        Render();
    }

    void DoUninstall(Sim sim, Product p)
    {
        if (MessageBox.Show($"Remove {p.Name} from {Sims.Name(sim)}?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // Runs only after the user answers Yes; a Render follows so every badge and button shows
        // the removal.
        installer.Uninstall(sim, p.Id);
        Say(p.Name + " removed from " + Sims.Name(sim) + ".");
        Render();
    }

    /// <summary>
    /// Stops a second update from starting while one is downloading or installing.
    /// </summary>
    bool updating;

    /// <summary>
    /// Checks for a newer launcher and, if there is one, installs it.
    /// Returns true when the launcher is restarting to finish an update.
    /// </summary>
    async Task<bool> CheckForUpdate(bool manual)
    {
        // A null ExePath means this copy cannot replace itself. Only a manual check reports that,
        // so the automatic check at startup stays silent.
        if (updating || Updater.ExePath == null)
        {
            if (manual) Say("Updates cannot be installed from this copy.");
            return false;
        }
        if (manual) Say("Checking for updates...");
        var info = await api.CheckUpdate();
        // A null result means no newer version; the automatic check says nothing and lets the
        // catalog load.
        if (info == null)
        {
            if (manual) Say("The launcher is up to date (" + Updater.Current + ").");
            return false;
        }

        // Only an optional update asks first; a required one skips the prompt and installs at
        // once.
        if (!info.Required)
        {
            var notes = info.Notes.Length > 0 ? "\n\n" + info.Notes : "";
            var answer = MessageBox.Show(this,
                $"Launcher {info.Version} is available (you have {Updater.Current}).{notes}\n\nUpdate now? The launcher will restart.",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            if (answer != DialogResult.Yes)
            {
                Say("");
                return false;
            }
        }

        updating = true;
        Say("Updating the launcher to " + info.Version + "...");
        // The new build is downloaded next to the current exe under a ".new" name, and
        // Updater.Install finishes the swap.
        var path = await api.DownloadUpdate(info, Updater.ExePath + ".new");
        if (path == null || !Updater.Install(path))
        {
            // The flag is cleared so a later check can try again; false lets the Shown handler go
            // on to load the catalog.
            updating = false;
            Fail(status, "The update could not be installed. You can keep using this version, or download the launcher again from the website.");
            return false;
        }
        // The new build has already taken this exe's place and been started; it waits for this
        // copy to exit.
        Application.Exit();
        return true;
    }

    /// <summary>
    /// True if any simulator has any version of the livery; used by the Installed filter.
    /// </summary>
    bool InstalledAnywhere(Product l) => Sims.All.Any(s => installer.InstalledVersion(s, l.Id) != null);

    /// <summary>
    /// True if any simulator reports "Update available" for the livery; used by the Updates filter.
    /// </summary>
    bool AnyUpdate(Product l) => Sims.All.Any(s => StatusOf(s, l) == "Update available");
}

/*
 * Drives a slide-in, fading game menu whose pages are all drawn with script draw calls each frame.
 * Open, OpenInventory, Close and Back only set the target page and the wantOpen flag. Draw then
 * eases openT toward that flag, paints the backdrop and calls the current page's drawing method. A
 * nonzero resetStep switches every page off in favour of a confirmation dialog: Back cancels it
 * and Layout defers edits behind it. The achievements and crew pages share the Header, Panel and
 * BackButton helpers, and their scroll offsets and selections live in fields so they survive
 * between frames.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using GTA;
using GTA.Math;
using GTA.Native;
using StreetsOfLS.Core;
using StreetsOfLS.Gangs;
using StreetsOfLS.Items;
using StreetsOfLS.Jobs;
using StreetsOfLS.Property;
using Control = GTA.Control;

namespace StreetsOfLS.Ui
{
    /// <summary>Native GTA-style menu, drawn entirely through script draw calls. Pages slide in.</summary>
    public partial class Menu
    {
        /// <summary>
        /// Tab 0 lists every achievement; tab i shows category i - 1 of Stats.Categories.
        /// </summary>
        private int achTab;
        private int achScroll;
        private int crewScroll;
        private string crewSelected;
        public const string Version = "Beta 0.7.0";
        private const int TileCount = 8;
        private readonly GangWar gw;
        private Page page;
        /// <summary>
        /// Animated opening amount from 0 to 1, used as draw opacity and slide offset, so the menu
        /// keeps drawing while it fades after Close.
        /// </summary>
        private float openT;
        /// <summary>
        /// Requested state: it flips at once on Open or Close, while openT follows it over several
        /// frames.
        /// </summary>
        private bool wantOpen;
        /// <summary>Opened straight onto the inventory: back closes the whole menu.</summary>
        private bool inventoryDirect;
        private string selectedGang;
        private int gangScroll;
        private int skinScroll;
        private int vehicleScroll;
        private EditorTab tab;
        private string newModel = "";
        private string confirmDeleteId;
        private float confirmDeleteUntil;
        /// <summary>
        /// Nonzero while the confirmation dialog is up: Draw skips the pages and blocks input, Back
        /// cancels it, and Layout refuses new edits.
        /// </summary>
        private int resetStep;
        private string pendingDifficulty;
        /// <summary>
        /// Layout edit held back until the dialog at resetStep is settled; Back drops it without
        /// running it.
        /// </summary>
        private Action pendingLayout;
        private readonly ItemsFeature items;
        /// <summary>
        /// Static and rebuilt each frame: Draw masks to the box left by the previous frame, then
        /// zeroes it before the pages draw.
        /// </summary>
        private static (float x, float y, float w, float h) tooltipBox;
        public SideJobs Jobs;
        public RealEstate Estate;
        private string extSelected;
        private bool otEditor;
        private int otScroll;
        private Dictionary<int, string> otNames;
        private const string PropertyId = "property";
        private int propScroll;
        private const string SkinId = "skin";
        private int skinListScroll;
        private bool skinLookTab;
        private string skinHover;
        private float skinHoverSince;
        private int skinLookScroll;
        private const string DensityId = "density";
        private int balanceScroll;
        private int invTab;
        private int invScroll;
        private string invSelected;
        private int marketScroll;
        private int marketSellScroll;
        private int modBalanceScroll;
        private float camX;
        private float camY;
        private float mapScale;
        private bool mapFitted;
        private int hoverDistrict;
        private int selectedDistrict;
        private bool holdingsView;
        private bool pressing;
        private bool dragging;
        private float pressX;
        private float pressY;
        private float dragCamX;
        private float dragCamY;
        private bool cacheWorld;
        private float boundsX1;
        private float boundsY1;
        private float boundsX2;
        private float boundsY2;
        private bool paintMode;
        private const float MaxScale = 1.2f;
        private int polTab;
        private int polGangScroll;
        private int polLogScroll;
        private int polEvent;
        private string polGang;
        private string polRole;
        public GangPowers Powers;
        private int powerCar;
        private int stashTab;
        private int stashScroll;
        private int stashInvScroll;
        private bool stashAnywhere;
        private int tradeTab;
        private int tradeScroll;
        private int haggle;
        private int vehicleClassIndex;
        private string tradeSelected;

        public Menu(GangWar gw, ItemsFeature items)
        {
            this.gw = gw;
            this.items = items;
        }

        /// <summary>
        /// True from Open until Close even while the fade is still running; Visible below also
        /// covers the fade-out.
        /// </summary>
        public bool IsOpen => wantOpen;
        /// <summary>Open and at the top: a second press of the menu key means "leave the menu", not "open it again".</summary>
        public bool OnHome => page == Page.Home;
        /// <summary>
        /// Uses the same 0.01 cut-off as Draw, so Visible turns false on the frame Draw stops
        /// drawing.
        /// </summary>
        public bool Visible => wantOpen || openT > 0.01f;

        public void Open()
        {
            // Each open starts at Home and clears inventoryDirect, so Back walks the normal page
            // tree.
            wantOpen = true;
            page = Page.Home;
            inventoryDirect = false;
            Ui.ResetFocus();
            Gfx.Sound("SELECT", "HUD_FRONTEND_DEFAULT_SOUNDSET");
        }

        public bool OnInventory => wantOpen && page == Page.Inventory;

        /// <summary>Open straight onto the inventory.</summary>
        public void OpenInventory()
        {
            wantOpen = true;
            page = Page.Inventory;
            inventoryDirect = true;
            Ui.ResetFocus();
            Gfx.Sound("SELECT", "HUD_FRONTEND_DEFAULT_SOUNDSET");
        }

        public void Close()
        {
            // Only the target flag changes; page is kept and Draw fades the menu out over the next
            // frames.
            wantOpen = false;
            Portraits.ReleaseAll();
            Ui.ResetFocus();
            Gfx.Sound("BACK", "HUD_FRONTEND_DEFAULT_SOUNDSET");
        }

        /// <summary>Back one level; at the top the menu closes.</summary>
        public void Back()
        {
            // The dialog takes priority: Back cancels it, drops the pending difficulty and layout
            // edit unrun, and leaves the page as it was.
            if (resetStep > 0) { resetStep = 0; pendingDifficulty = null; pendingLayout = null; Ui.ResetFocus(); Gfx.Sound("BACK", "HUD_FRONTEND_DEFAULT_SOUNDSET"); return; }
            // Top-level pages, and an inventory opened directly, have no parent, so Back leaves
            // the menu entirely.
            if (page == Page.Home || page == Page.Trade || page == Page.Market || page == Page.Stash
                || page == Page.Finale || (page == Page.Inventory && inventoryDirect))
            {
                Close();
                return;
            }
            // The territory editor returns to Gangs rather than to the hub.
            if (page == Page.TerrEditor) { page = Page.Gangs; Ui.ResetFocus(); Gfx.Sound("BACK", "HUD_FRONTEND_DEFAULT_SOUNDSET"); return; }
            // Hub sub-pages return to Hub and the three extras sections to Extras; any other page,
            // such as Achievements or an inventory reached from Home, falls back to Home.
            page = page == Page.Planning || page == Page.Gangs || page == Page.Settings
                   || page == Page.Politics || page == Page.Powers || page == Page.Crew ? Page.Hub
                 : page == Page.ExtrasSa || page == Page.ExtrasOnline || page == Page.ExtrasMisc ? Page.Extras : Page.Home;
            Ui.ResetFocus();
            Gfx.Sound("BACK", "HUD_FRONTEND_DEFAULT_SOUNDSET");
        }

        public void Draw()
        {
            // Eases toward 1 while open and toward 0 after Close, at rate 12, so the menu fades
            // over a few frames instead of vanishing.
            openT = Ui.Anim("menu#open", wantOpen ? 1f : 0f, 12f);
            // Once fully faded, snap to exactly 0 and draw nothing more.
            if (!wantOpen && openT < 0.01f) { openT = 0; return; }
            Gfx.Opacity = openT;
            Gfx.Rect(0, 0, Gfx.VW, 1080, Theme.Backdrop);
            // The UI frame is begun only while open and is ended under the same condition at the
            // bottom, so the pair always matches.
            if (wantOpen) Ui.BeginFrame();
            // Pages add this to their y: 24 px down when openT is 0, none when it is 1, and 12 px
            // at openT 0.5.
            float slide = (1f - openT) * 24f;
            // Set while the dialog is up and cleared again right after the page switch.
            Ui.Blocked = resetStep > 0;
            // The mask is skipped while the dialog shows, so the dialog is never clipped.
            if (tooltipBox.h > 0f && resetStep == 0) Gfx.SetMask(tooltipBox.x, tooltipBox.y, tooltipBox.w, tooltipBox.h);  // the strip yields to a warning
            tooltipBox = (0, 0, 0, 0);
            // With the dialog up no page is drawn at all, only the dialog further down.
            if (resetStep == 0)
                switch (this.page)
                {
                    case Page.Home: DrawHome(slide); break;
                    case Page.Hub: DrawHub(slide); break;
                    case Page.Planning: DrawPlanning(slide); break;
                    case Page.TerrEditor: DrawTerritoryEditor(slide); break;
                    case Page.Gangs: DrawGangs(slide); break;
                    case Page.Settings: DrawSettings(slide); break;
                    case Page.Inventory: DrawInventory(slide); break;
                    case Page.Trade: DrawTrade(slide); break;
                    case Page.Market: DrawMarket(slide); break;
                    case Page.Stash: DrawStash(slide); break;
                    case Page.Politics: DrawPolitics(slide); break;
                    case Page.Powers: DrawPowers(slide); break;
                    case Page.Achievements: DrawAchievements(slide); break;
                    case Page.Finale: DrawFinale(slide); break;
                    case Page.Crew: DrawCrew(slide); break;
                    case Page.Extras: DrawExtras(slide); break;
                    case Page.ExtrasSa: DrawExtrasSection(slide, ExtrasKind.Sa); break;
                    case Page.ExtrasOnline: DrawExtrasSection(slide, ExtrasKind.Online); break;
                    case Page.ExtrasMisc: DrawExtrasSection(slide, ExtrasKind.Misc); break;
                    case Page.ModSettings: DrawModSettings(slide); break;
                }
            Ui.Blocked = false;
            // Cleared after the pages so the tooltip and dialog below draw unclipped.
            Gfx.ClearMask();
            // The tooltip is drawn after every page so it sits on top of them.
            if (Ui.Tooltip != null && resetStep == 0) DrawTooltip(Ui.Tooltip);
            if (resetStep > 0) DrawResetDialog();
            if (wantOpen) Ui.EndFrame();
            Gfx.Opacity = 1f;
        }

        /// <summary>
        /// Accent bar at the left, title beside it, uppercase subtitle below, and the hint
        /// right-aligned at x + w.
        /// </summary>
        private void Header(float x, float y, float w, string title, string subtitle, string hint)
        {
            Gfx.Rect(x, y, 4, 84, Theme.Accent);
            Gfx.Text(title, x + 22, y - 6, 0.82f, Theme.Text, Align.Left, Gfx.FontTitle);
            Gfx.Text(subtitle.ToUpperInvariant(), x + 24, y + 58, 0.28f, Theme.Muted);
            PadHint(hint, x + w, y + 12);
        }

        /// <summary>ESC is the keyboard's word; on a pad the B button stands for it.</summary>
        private static void PadHint(string hint, float right, float y)
        {
            // The last ESC in the hint is the one swapped for the pad's B icon.
            int esc = hint.LastIndexOf("ESC", StringComparison.Ordinal);
            if (Pad.Active && esc >= 0)
            {
                // For a hint such as "ESC Back", the tail "Back" is right-aligned and the B icon
                // sits left of it, by the text width plus 34 px.
                string tail = hint.Substring(esc + 3).Trim();
                float tw = Gfx.TextWidth(tail, 0.3f);
                Gfx.Text(tail, right, y, 0.3f, Theme.Dim, Align.Right);
                Ui.PadIcons("B", right - tw - 34, y + 12, 22);
            }
            else Gfx.Text(hint, right, y, 0.3f, Theme.Dim, Align.Right);
        }

        private static void Label(string text, float x, float y)
            => Gfx.Text(text.ToUpperInvariant(), x, y, 0.28f, Theme.Muted);

        private static void Panel(float x, float y, float w, float h)
        {
            Gfx.Rect(x, y, w, h, Theme.Panel);
            Gfx.Rect(x, y, w, 2, Theme.Accent.WithAlpha(160));
        }

        /// <summary>
        /// Returns true after running Back, so the caller stops drawing a page that may now have
        /// changed or closed.
        /// </summary>
        private bool BackButton(float x, float y)
        {
            if (!Ui.Button("page.back", x, y, 44, 84, "<", BtnStyle.Ghost, true, 0.5f)) return false;
            Back();
            return true;
        }

        /// <summary>
        /// Forward navigation, the counterpart of Back: switches the page, resets focus and plays
        /// the select sound.
        /// </summary>
        private void Go(Page p) { page = p; Ui.ResetFocus(); Gfx.Sound("SELECT", "HUD_FRONTEND_DEFAULT_SOUNDSET"); }

        private void DrawAchievements(float slide)
        {
            const float w = 1320f, h = 900f;
            float x = (Gfx.VW - w) / 2f, y = 90f + slide;
            Panel(x, y, w, h);
            if (BackButton(x + 36, y + 30)) return;
            Header(x + 36 + 60, y + 30, w - 132, Loc.T("ach.title"),
                $"{Loc.T("ach.earnedcount")}: {Stats.EarnedCount} / {Stats.All.Length}", Loc.T("hint.back"));

            // The "all" tab comes first, which is why achTab is offset by one against
            // Stats.Categories.
            string[] tabs = new[] { Loc.T("inv.all") }
                .Concat(Stats.Categories.Select(c => Loc.T("ach.cat." + c))).ToArray();
            float ty = y + 132;
            // Tabs share the 1248 px inner width minus 8 px gaps, capped at 200: five tabs give
            // (1248 - 32) / 5 = 243.2, so each is 200.
            float tw = Math.Min(200f, (w - 72f - (tabs.Length - 1) * 8f) / tabs.Length);
            for (int i = 0; i < tabs.Length; i++)
                if (Ui.Button("ach.tab." + i, x + 36 + i * (tw + 8), ty, tw, 38, tabs[i],
                    achTab == i ? BtnStyle.Primary : BtnStyle.Normal, true, 0.28f))
                { achTab = i; achScroll = 0; }

            // Earned achievements come first, then the rest by progress fraction capped at 1; the
            // double cast keeps the division from truncating to zero.
            var list = Stats.All
                .Where(a => achTab == 0 || a.Category == Stats.Categories[achTab - 1])
                .OrderByDescending(a => Stats.Earned(a.Id))
                .ThenByDescending(a => Math.Min(1.0, (double)Stats.Get(a.Stat) / a.Goal))
                .ToList();

            float top = ty + 56;
            float listH = y + h - 36 - top;
            const float rowH = 96f, gap = 14f, colW = (w - 72f - gap) / 2f;
            // Visible rows, at least one: the list height is 900 - 36 - 188 = 676, and 676 / 96
            // gives 7 rows.
            int perCol = Math.Max(1, (int)(listH / rowH));
            // Two items per row, rounded up, so 13 achievements need 7 rows.
            int rowsTotal = (list.Count + 2 - 1) / 2;
            // Scrolls by rows, not items, so achScroll counts rows.
            Ui.Scroll(ref achScroll, rowsTotal, perCol, r => "ach.row." + r, x + 36, top, w - 72, perCol * rowH);

            var gold = new Col(242, 197, 17, 255);
            for (int i = 0; i < list.Count; i++)
            {
                // Items pair up into rows: even indices go in the left column, odd ones in the
                // right.
                int lane = i / 2;
                if (lane < achScroll || lane >= achScroll + perCol) continue;
                var a = list[i];
                float rx = x + 36 + (i % 2) * (colW + gap);
                float ry = top + (lane - achScroll) * rowH;
                bool earned = Stats.Earned(a.Id);
                // Clamped to the goal so the counter and bar never go past full.
                long value = Math.Min(Stats.Get(a.Stat), a.Goal);
                Gfx.Rect(rx, ry, colW, rowH - 10, earned ? Col.Lerp(Theme.Surface, gold, 0.08f) : Theme.Surface);
                Gfx.Rect(rx, ry, 5, rowH - 10, earned ? gold : Theme.Off);
                Gfx.Text(Gfx.Fit(Loc.T("ach." + a.Id), colW - 200, 0.36f), rx + 20, ry + 10, 0.36f,
                    earned ? gold : Theme.Text);
                Gfx.Text(Gfx.Fit(Loc.T("ach." + a.Id + ".d"), colW - 40, 0.25f), rx + 20, ry + 42,
                    0.25f, Theme.Muted);
                // Earned rows show the text from Stats.EarnedOn in place of the counter and bar.
                if (earned) Gfx.Text(Stats.EarnedOn(a.Id), rx + colW - 16, ry + 12, 0.25f, Theme.Dim, Align.Right);
                else
                {
                    Gfx.Text($"{value:N0} / {a.Goal:N0}", rx + colW - 16, ry + 12, 0.25f, Theme.Muted, Align.Right);
                    Gfx.Rect(rx + 20, ry + rowH - 26, colW - 40, 5, Theme.Off);
                    // The bar fills in proportion, so a value of 250 against a goal of 1000 fills
                    // a quarter of the track.
                    Gfx.Rect(rx + 20, ry + rowH - 26, (colW - 40) * value / a.Goal, 5, Theme.Accent);
                }
            }
        }

        private void DrawCrew(float slide)
        {
            const float w = 1320f, h = 900f;
            float x = (Gfx.VW - w) / 2f, y = 90f + slide;
            Panel(x, y, w, h);
            if (BackButton(x + 36, y + 30)) return;

            Crew crew = gw.Crew;
            // Slots above the base companion count: with MaxActive 4, MaxCompanions 3 and step 50,
            // extra is 1 and the next slot is shown at 100.
            int extra = crew.MaxActive - gw.S.MaxCompanions;
            // The next-slot hint appears only while extra slots remain and the step is positive.
            string next = extra < gw.S.CrewExtraMax && gw.S.CrewAuthorityStep > 0
                ? $"    {Loc.T("crew.next")} {(extra + 1) * gw.S.CrewAuthorityStep}" : "";
            Header(x + 36 + 60, y + 30, w - 132, Loc.T("crew.title"),
                $"{Loc.T("crew.active")}: {gw.Ai.CompanionCount} / {crew.MaxActive}{next}", Loc.T("hint.back"));

            // Living before dead, then those with the player, then those not marked hospitalised,
            // then highest level first; false sorts before true.
            var list = crew.Friends.OrderBy(f => f.Dead).ThenByDescending(f => crew.IsActive(f.Id))
                .ThenBy(f => f.HospitalUntil > 0).ThenByDescending(f => f.Level).ToList();
            float top = y + 140;
            float listW = 560;
            float listH = y + h - 36 - top;
            // With no friends only the empty message shows, and no card is drawn.
            if (list.Count == 0)
            {
                Gfx.Paragraph(Loc.T("crew.empty"), x + 36, top, listW, 0.3f, Theme.Muted);
                return;
            }
            // Falls back to the top of the list when nothing is selected or the chosen friend no
            // longer exists, for example after Forget.
            if (crewSelected == null || crew.Get(crewSelected) == null) crewSelected = list[0].Id;
            const float rowH = 66f;
            int perPage = Math.Max(1, (int)(listH / rowH));
            Ui.Scroll(ref crewScroll, list.Count, perPage, i => "crew." + list[i].Id, x + 36, top, listW, perPage * rowH);
            for (int i = 0; i < list.Count; i++)
            {
                Friend f = list[i];
                string id = "crew." + f.Id;
                // Rows outside the scroll window are not drawn; Ui.Ghost is called for their ids
                // instead.
                if (i < crewScroll || i >= crewScroll + perPage) { Ui.Ghost(id); continue; }
                float ry = top + (i - crewScroll) * rowH;
                bool hot = Ui.Reg(id, x + 36, ry, listW, 60);
                bool selected = crewSelected == f.Id;
                // Highlight eases in for the selected, hovered or focused row.
                float s = Ui.Anim(id, (selected || hot || Ui.Focused(id)) ? 1f : 0f, 14f);
                Gfx.Rect(x + 36, ry, listW, 60, Col.Lerp(Theme.Surface, Theme.SurfaceHi, s));
                Gfx.Rect(x + 36, ry, 5, 60, StatusColor(f));
                if (selected) Gfx.Frame(x + 36, ry, listW, 60, 1, Theme.Accent);
                Gfx.Text(Gfx.Fit(f.Name, listW - 200, 0.32f), x + 36 + 18, ry + 6, 0.32f,
                    f.Dead ? Theme.Dim : f.Unique ? new Col(242, 197, 17, 255) : Theme.Text);
                Gfx.Text($"{Loc.T("crew.level")} {f.Level}  /  {Loc.T("perk." + f.Perk)}  /  {StatusText(f)}",
                    x + 36 + 18, ry + 36, 0.24f, Theme.Muted);
                Hearts(f, x + 36 + listW - 18, ry + 10);
                // Reacts only when the selection actually changes, so reactivating the current row
                // plays no sound.
                if (Ui.Activated(id, hot) && crewSelected != f.Id)
                {
                    crewSelected = f.Id;
                    Gfx.Sound("SELECT", "HUD_FRONTEND_DEFAULT_SOUNDSET");
                }
            }

            // The card takes the rest of the panel: 1320 - 72 - 560 - 24 = 664 px wide.
            FriendCard(crew.Get(crewSelected), x + 36 + listW + 24, top, w - 36 - 36 - listW - 24, listH);
        }

        /// <summary>
        /// Checked in order dead, with the player, in hospital and ready; the first match wins.
        /// </summary>
        private Col StatusColor(Friend f)
        {
            if (f.Dead) return Theme.Off;
            if (gw.Crew.IsActive(f.Id)) return new Col(80, 160, 255, 255);
            if (f.HospitalUntil > gw.S.PlayTime) return Theme.Accent;
            return new Col(80, 200, 100, 255);
        }

        /// <summary>
        /// Councillor is checked before active, so a councillor shows the council text in every
        /// case except death.
        /// </summary>
        private string StatusText(Friend f)
        {
            if (f.Dead) return Loc.T("crew.dead");
            if (f.Councillor) return Loc.T("crew.oncouncil");
            if (gw.Crew.IsActive(f.Id)) return Loc.T("crew.withyou");
            // The time left is divided by 60 and rounded up, so 150 left reads as 3 minutes.
            if (f.HospitalUntil > gw.S.PlayTime)
                return $"{Loc.T("crew.inhospital")} {Math.Ceiling((f.HospitalUntil - gw.S.PlayTime) / 60f)} {Loc.T("set.min")}";
            return Loc.T("crew.ready");
        }

        /// <summary>One heart a life; the dead show none.</summary>
        private static void Hearts(Friend f, float x, float y)
        {
            // Three slots filled up to Lives; x is the right edge, so slot 0 sits at x - 66 and
            // slot 2 at x - 22.
            for (int i = 0; i < 3; i++)
                HeartIcon(x - (3 - i) * 22f, y, 18f, i < f.Lives && !f.Dead ? new Col(230, 60, 70, 255) : Theme.Off);
        }

        /// <summary>
        /// A heart built from six rectangles on a 6 x 6 unit grid; s = 18 gives 3 px units.
        /// </summary>
        private static void HeartIcon(float x, float y, float s, Col c)
        {
            float u = s / 6f;
            Gfx.Rect(x + u * 0.5f, y, u * 2, u, c);
            Gfx.Rect(x + u * 3.5f, y, u * 2, u, c);
            Gfx.Rect(x, y + u, s, u * 2, c);
            Gfx.Rect(x + u, y + u * 3f, u * 4, u, c);
            Gfx.Rect(x + u * 2, y + u * 4f, u * 2, u, c);
            Gfx.Rect(x + u * 2.5f, y + u * 5f, u, u * 0.8f, c);
        }

        private void FriendCard(Friend f, float x, float y, float w, float h)
        {
            // The background is drawn even for a null friend, so the card area stays filled.
            Gfx.Rect(x, y, w, h, Theme.Surface);
            if (f == null) return;
            Crew crew = gw.Crew;
            Gfx.Rect(x, y, w, 4, StatusColor(f));

            const float pad = 20f;
            const float photo = 150f;
            Gfx.Rect(x + pad, y + pad, photo, photo, new Col(18, 21, 28, 255));
            // Only a live character can be photographed; the dead keep the empty square.
            if (!f.Dead)
            {
                // Portraits.Get can give null, and then the square stays empty.
                string png = Portraits.Get("fr." + f.Id, f.Model, f.Look);
                if (png != null) Gfx.Sprite(png, png, x + pad, y + pad, photo, photo);
            }

            // Text column to the right of the photo.
            float px = x + photo + pad + 20f, pw = w - photo - 60f;
            // Paragraph returns the height it used, so ty lands just under the name however many
            // lines it wraps to.
            float ty = y + pad + Gfx.Paragraph(f.Name, px, y + 16f, pw, 0.48f,
                f.Unique ? new Col(242, 197, 17, 255) : Theme.Text, Gfx.FontTitle) + 6f;
            if (f.Unique) { Gfx.Text(Loc.T("crew.unique"), px, ty, 0.24f, new Col(242, 197, 17, 255)); ty += 24; }
            Gfx.Text(StatusText(f), px, ty, 0.28f, StatusColor(f));
            Hearts(f, x + w - pad, y + pad + 4);

            float cy = y + photo + pad + 20f;
            Label($"{Loc.T("crew.level")} {f.Level} / {10}", x + pad, cy);
            Gfx.Text($"{Loc.T("crew.kills")}: {f.Kills}", x + w - pad, cy, 0.26f, Theme.Muted, Align.Right);
            cy += 26f;
            // Progress within the current level: 100 XP per level, so an Xp of 250 gives 0.5; the
            // bar is full at level 10.
            float frac = f.Level >= 10 ? 1f : (f.Xp % 100) / 100f;
            Gfx.Rect(x + pad, cy, w - 2 * pad, 8, Theme.Off);
            Gfx.Rect(x + pad, cy, (w - 2 * pad) * frac, 8, new Col(80, 160, 255, 255));
            cy += 26f;
            Gfx.Text(Loc.T("crew.levelinfo"), x + pad, cy, 0.24f, Theme.Dim);
            cy += 40f;

            Label(Loc.T("crew.perk"), x + pad, cy); cy += 26f;
            Gfx.Text(Loc.T("perk." + f.Perk), x + pad, cy, 0.36f, Theme.Text);
            cy += 34f;
            cy += Gfx.Paragraph(Loc.T("perk." + f.Perk + ".d"), x + pad, cy, w - 2 * pad, 0.27f, Theme.Muted) + 20f;

            // One button a row.
            float bh = 42f, by = y + h - 4 * 50 - 10;
            // Living friends get up to three rows here: recall or call, buy life and train. The
            // dead skip straight to the remove button in the first row.
            if (!f.Dead)
            {
                bool inCrew = crew.IsActive(f.Id);
                // CantCall gives a reason or null; a reason replaces the label and disables the
                // button.
                string blocked = inCrew ? null : crew.CantCall(f);
                if (inCrew)
                {
                    if (Ui.Button("crew.recall", x + pad, by, w - 2 * pad, bh, Loc.T("crew.recall")))
                        crew.Recall(f);
                }
                else if (Ui.Button("crew.call", x + pad, by, w - 2 * pad, bh, blocked ?? Loc.T("crew.call"),
                    BtnStyle.Primary, blocked == null))
                {
                    // A failed call shows the error as a toast; a successful one closes the menu.
                    string err = crew.CallOver(f);
                    if (err != null) Toast.Show(f.Name, err, Theme.Accent);
                    else Close();
                }
                by += 50;
                // Lives stop at 3, the same count Hearts draws.
                bool maxed = f.Lives >= 3;
                if (Ui.Button("crew.life", x + pad, by, w - 2 * pad, bh,
                    maxed ? Loc.T("crew.fulllives") : $"{Loc.T("crew.buylife")}  ${gw.S.CrewLifePrice:N0}", BtnStyle.Normal, !maxed))
                {
                    string err = crew.BuyLife(f);
                    if (err != null) Toast.Show(f.Name, err, Theme.Accent);
                }
                by += 50;
                bool topped = f.Level >= 10;
                if (Ui.Button("crew.train", x + pad, by, w - 2 * pad, bh,
                    topped ? Loc.T("crew.maxlevel") : $"{Loc.T("crew.train")}  ${crew.TrainPrice(f):N0}", BtnStyle.Normal, !topped))
                {
                    string err = crew.Train(f);
                    if (err != null) Toast.Show(f.Name, err, Theme.Accent);
                }
                by += 50;
            }
            // The id carries the friend's id, so each friend has a separate button; it is disabled
            // for councillors.
            if (Ui.Button("crew.forget." + f.Id, x + pad, by, w - 2 * pad, bh,
                Loc.T(f.Dead ? "crew.remove" : "crew.forget"), BtnStyle.Danger, !f.Councillor, 0.28f))
            {
                crew.Forget(f);
                // Clearing the selection lets the next frame fall back to the first friend in the
                // list.
                crewSelected = null;
                Portraits.ReleaseAll();
            }
        }

        /// <summary>The layout is locked once the map is loaded or its territories are saved to disk;
        /// every layout edit then asks first.</summary>
        private bool LayoutLocked => gw.Map.Loaded || File.Exists(Storage.PathOf("territories.json"));

        /// <summary>
        /// Runs the edit at once while the layout is unlocked. Otherwise it stores the edit and
        /// raises the dialog at step 1; while the dialog shows, any new edit is dropped.
        /// </summary>
        private void Layout(Action change)
        {
            if (resetStep > 0) return;          // the layout change waits for what the reset settles
            if (!LayoutLocked) change();
            else { pendingLayout = change; resetStep = 1; Ui.ResetFocus(); }
        }
        private string otQuery = "", otLastQuery = "";
        private string skinQuery = "", skinLastQuery = "";
        private string lastQuery = "";
        private int cacheRevision = -1;
        private readonly List<(float X1, float Y1, float X2, float Y2, Col C)> landRects = new List<(float, float, float, float, Col)>();
        private readonly List<(string text, Vector2 at)> areaLabels = new List<(string, Vector2)>();
        private readonly Dictionary<int, Vector2> districtCenters = new Dictionary<int, Vector2>();
        private string paintGang = "";

        private const float LogoH = 96f;
        private const float LogoAspect = 3.7771204f;

        /// <summary>Subtitle under the wordmark.</summary>
        private static void LogoSubtitle(float lx, float ly)
        {
            // The wordmark is 96 x 3.777 ≈ 362.6 px wide; the subtitle starts 40.16% across it and
            // spans 58.9%, about 213.6 px.
            float lw = LogoH * LogoAspect;
            float x = lx + lw * 0.4016f, w = lw * 0.589f;
            // The font scale makes the text fill that span, capped at 0.34; Math.Max keeps a zero
            // width from dividing by zero.
            float scale = Math.Min(0.34f, 0.300f * w / Math.Max(1f, Gfx.TextWidth("SINGLEPLAYER OVERHAUL", 0.300f)));
            // Centred vertically at 76% of the logo height, about 73 px below ly.
            Gfx.TextMid("SINGLEPLAYER OVERHAUL", x, ly + LogoH * 0.76f, scale,
                new Col(205, 208, 214, 255), Align.Left);
        }

    }
}

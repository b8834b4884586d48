/*
 * Draws several pages of the pause menu for the Menu class: the balance slider lists, the map
 * editor's test actions, the inventory page with its item grid and detail card, and a gang's
 * black-market stall. Each draw method runs every frame. Widgets register with Ui by string key,
 * and rows that are scrolled out of view are ghosted so that scroll and focus stay consistent. On
 * the inventory and market pages, item icons are collected into a list while the page draws and
 * painted at the very end, so they sit above the cards. State that lasts across frames lives in
 * Menu fields such as invTab, invScroll, invSelected, marketScroll and marketSellScroll. Buy,
 * sell, use and drop buttons change Wallet.Money and items.Inv straight from their handlers.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using StreetsOfLS.Core;
using StreetsOfLS.Gangs;
using StreetsOfLS.Items;

namespace StreetsOfLS.Ui;

public partial class Menu
{
    // -------------------------------------------------------------------------
    //  Balance lists, scrolled here, one row per item.
    // -------------------------------------------------------------------------
    private void BalanceList(List<BalanceRow> rows, ref int scroll,
                             float x, float y, float w, float h)
    {
        // Rows sit on a 50-unit pitch, and vis is how many fit in h, never fewer than one; for
        // example, h = 420 gives 8 visible rows.
        int vis = Math.Max(1, (int)(h / 50f));
        // The scroll area is vis * 50 tall rather than h, so it ends at the last whole row.
        Ui.Scroll(ref scroll, rows.Count, vis, i => "bal." + rows[i].Key, x, y, w, vis * 50f);
        for (int i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            // Off-screen slider rows are ghosted so their keys stay known to Ui; section rows
            // register no widget, so they are skipped silently.
            if (i < scroll || i >= scroll + vis) { if (!r.Section) Ui.Ghost("bal." + r.Key); continue; }
            // Rows are placed relative to the scroll offset: with scroll = 3, row 5 draws at y +
            // 100.
            float ry = y + (i - scroll) * 50f;
            if (r.Section)
            {
                // A section header uses its explicit label when set, otherwise the localised key,
                // upper-cased.
                Gfx.Text((r.Label ?? Loc.T(r.Key)).ToUpperInvariant(),
                         x + 4, ry + 18, 0.27f, Theme.Accent, Align.Left, 0, false);
                continue;
            }
            // The value is read through the row's getter every frame, so a change made elsewhere
            // shows here at once.
            int v = r.Get();
            // The setter runs and the world is marked dirty only on a frame where the slider
            // reports a change.
            if (SettingSlider("bal." + r.Key, r.Label ?? Loc.T(r.Key), x, ry, w, ref v, r.Min, r.Max, r.Unit))
            {
                r.Set(v);
                gw.MarkDirty();
            }
        }
    }

    // -------------------------------------------------------------------------
    //  The map editor's Tools tab. Each test says why it refused, if it did.
    // -------------------------------------------------------------------------
    private void TestWar()
    {
        // The checks run in order and the first one to fail sets the reason; null means every
        // check passed.
        string fail = null;
        if (!gw.Enabled) fail = Loc.T("gw.offhint");
        else if (gw.S.Find(gw.S.MyGangId) == null) fail = Loc.T("gw.pickgang");
        else if (!gw.Wars.StartWar(null, gw.S.MyGangId)) fail = Loc.T("set.testfail");
        // On refusal the menu stays open and the toast explains why; on success the menu closes.
        if (fail != null) Toast.Show(Loc.T("set.testwar"), fail, Theme.Accent);
        else Close();
    }

    private void TestFinale()
    {
        // a finale needs the player's gang — say so rather than silently testing nothing
        string mine = gw.S.MyGangId;
        // The map must be loaded as well, since the loop below reads its districts.
        if (!gw.Enabled || !gw.Map.Loaded || gw.S.Find(mine) == null)
        {
            Toast.Show(Loc.T("set.testfinale"), Loc.T("gw.pickgang"), Theme.Accent);
            return;
        }
        gw.Politics.Quietly(() =>
        {
            // The loop runs over a copied list of district ids while owners are reassigned.
            foreach (int d in gw.Map.DistrictIds.ToList())
                if (gw.Map.DistrictActive(d, gw.S) && gw.Map.DistrictOwner(d) != mine)
                {
                    // For each active district not already held by the player's gang, the AI's
                    // hold is released before ownership moves; inactive districts are left alone.
                    gw.Ai.ReleaseDistrict(d);
                    gw.Map.SetDistrictOwner(d, mine);
                }
        });
        // and close out anything still running
        foreach (WarState w in gw.Map.Wars.ToList()) gw.Wars.Cancel(w.District);
        // A single territory-changed notice goes out after every owner and war is settled, rather
        // than one per district.
        gw.OnTerritoryChanged();
        Close();
    }

    private void TestLoot()
    {
        Ped me = Game.Player.Character;
        if (me == null || !me.Exists()) return;
        var rng = new Random();
        // One drop is made per rarity that has at least one catalog item; an empty rarity is
        // skipped but still keeps its slot in the spread.
        Rarity[] all = (Rarity[])Enum.GetValues(typeof(Rarity));
        for (int r = 0; r < all.Length; r++)
        {
            var pool = ItemCatalog.All.Where(it => it.Rarity == all[r]).ToList();
            if (pool.Count == 0) continue;
            // Drops line up 3 units ahead, centred on the player and 1.4 apart; with five rarities
            // the offsets are -2.8, -1.4, 0, 1.4 and 2.8.
            Vector3 at = me.Position + me.ForwardVector * 3f
                       + me.RightVector * ((r - (all.Length - 1) / 2f) * 1.4f);
            items.Drops.SpawnDrop(pool[rng.Next(pool.Count)], at, true);
        }
        Toast.Show(Loc.T("set.testloot"), "OK", Theme.Accent);
    }

    /// <summary>
    /// Draws a plain 52-high labelled strip with no interactive widget.
    /// </summary>
    private static void Row(float x, float y, float w, string label)
    {
        Gfx.Rect(x, y, w, 52, Theme.Surface);
        Gfx.TextMid(label, x + 18, y + 26, 0.34f, Theme.Text, Align.Left, 0, false);
    }

    // a labelled number slider — the label WRAPS instead of running off the card,
    // because several of these labels are longer than the slider lane's old width
    private static bool SettingSlider(string id, string label, float x, float y, float w,
                                      ref int v, int min, int max, string unit)
    {
        Gfx.Rect(x, y, w, 44, Theme.Surface);
        // The label may use 56% of the card; the slider begins at 60%, which leaves a small gap.
        float labelW = w * 0.56f;
        List<string> lines = Gfx.Wrap(label, labelW, 0.24f);
        // There are three cases. A label that fits at 0.30 scale draws once. One that wraps to a
        // single line at 0.24 draws centred. Otherwise the first line goes high and the rest is
        // joined and trimmed by Gfx.Fit onto a second line, so it never exceeds two lines.
        if (Gfx.TextWidth(label, 0.30f) <= labelW)
            Gfx.TextMid(label, x + 16, y + 22, 0.30f, Theme.Text, Align.Left, 0, false);
        else if (lines.Count == 1)
            Gfx.TextMid(lines[0], x + 16, y + 22, 0.24f, Theme.Text, Align.Left, 0, false);
        else
        {
            Gfx.TextMid(lines[0], x + 16, y + 13, 0.24f, Theme.Text, Align.Left, 0, false);
            Gfx.TextMid(Gfx.Fit(string.Join(" ", lines.Skip(1)), labelW, 0.24f), x + 16, y + 31,
                        0.24f, Theme.Text, Align.Left, 0, false);
        }
        // The slider takes the lane from 60% of the card width, less 96, so the right-aligned
        // value text after it keeps its room.
        bool ch = Ui.Slider(id, x + w * 0.60f, y + 11, w * 0.40f - 96, 22, ref v, min, max, Theme.Accent);
        // The value, already updated through ref, is right-aligned 16 units in, with the unit
        // after a space when it is non-empty. unit must not be null, since its Length is read.
        Gfx.TextMid(v + (unit.Length > 0 ? " " + unit : ""), x + w - 16, y + 22, 0.30f, Theme.Text, Align.Right, 0, false);
        return ch;
    }
    // -------------------------------------------------------------------------
    //  Inventory screen — the backpack, on its own page rather than wedged into the
    //  pause menu. Everyday goods and the gang's own stuff live in the same place.
    // -------------------------------------------------------------------------
    private void DrawInventory(float slide)
    {
        // The 1280-wide panel is centred horizontally, and slide shifts it vertically.
        float x = (Gfx.VW - 1280f) / 2, y = 110 + slide;
        Panel(x, y, 1280, 860);
        // When the back button is pressed, drawing stops before any contents.
        if (BackButton(x + 36, y + 30)) return;

        StreetsOfLS.Items.Inventory inv = items.Inv;
        string foot = $"{Loc.T("inv.items")}: {inv.TotalItems}    {Loc.T("inv.value")}: ${inv.TotalValue:N0}    {Loc.T("gr.cans")}: {gw.Graffiti.Cans}";
        Header(x + 36 + 60, y + 30, 1148,
               Loc.T("inv.title"), foot,
               gw.S.InventoryKey + " / ESC  " + Loc.T("inv.close"));

        // category tabs
        string[] tabs = {
            Loc.T("inv.all"),
            ItemCatalog.CategoryName(ItemCategory.Everyday),
            ItemCatalog.CategoryName(ItemCategory.Gang),
            ItemCatalog.CategoryName(ItemCategory.Rp)
        };
        // Tab t draws at 188-unit steps (180 wide plus an 8 gap). Picking a tab resets the grid
        // scroll to the top.
        float ty = y + 132;
        float tw = 180;
        for (int t = 0; t < tabs.Length; t++)
            if (Ui.Button("inv.tab." + t, x + 36 + t * (tw + 8), ty, tw, 38, tabs[t],
                          invTab == t ? BtnStyle.Primary : BtnStyle.Tab, true, 0.3f)) { invTab = t; invScroll = 0; }

        // The traders button sits just right of the title, so the title's width is measured at the
        // header's own text scale.
        float hdrEnd = Gfx.TextWidth(Loc.T("inv.title"), 0.82f, 4);
        float tradersX = x + 36 + 60 + 22 + hdrEnd + 30;
        float tradersY = y + 30 + 8;
        // While another tab is open, the traders button pulses: its frame and primary style show
        // whenever the sine is positive.
        bool tradersPulse = invTab != 4 && Math.Sin(Ui.Time * 4f) > 0;
        if (tradersPulse)
            Gfx.Frame(tradersX - 3, tradersY - 3, 206, 50, 2, new Col(80, 200, 100, 220));
        // Tab 4 is the traders page, and pressing the button again returns to the All tab.
        if (Ui.Button("inv.tab.traders", tradersX, tradersY, 200, 44,
                      (invTab == 4 ? "" : "$  ") + Loc.T("trade.tab"),
                      invTab == 4 || tradersPulse ? BtnStyle.Primary : BtnStyle.Normal, true, 0.32f))
        { invTab = invTab == 4 ? 0 : 4; invScroll = 0; }

        // grid of held items
        if (invTab == 4)
        {
            // The traders page fills the space below the tabs down to 36 units above the panel's
            // bottom and replaces the grid.
            float mTop = ty + 54;
            TraderCards(x + 36, mTop, 1208, (y + 860 - 36) - mTop);
            return;
        }

        // Tab 0 keeps everything; tab t keeps items whose category's numeric value is t - 1, so
        // the tab order must follow ItemCategory's values. OrderBy is stable, so combat items move
        // to the front and everything else keeps its inventory order.
        List<(ItemDef, int)> stacks = inv.Stacks()
            .Where(s => invTab == 0 || (int)s.Item1.Category == invTab - 1)
            .OrderBy(s => Drops.CombatIds.Contains(s.Item1.Id) ? 0 : 1).ToList();

        float gx = x + 36, gy = ty + 54;
        // The grid is 804 wide, leaving room on the right for the 380-wide detail card.
        float gridW = 1208 - 404;     // a column of room for the selected item's card
        float gh = (y + 860 - 36) - gy;

        var icons = new List<(string, float, float, float, float)>();
        Grid(stacks, gx, gy, gridW, gh, icons);

        // detail card for the selected item
        ItemDetails(stacks, x + 1280 - 36 - 380, gy - 54, 380, gh + 54, icons);

        // Icons are painted after the grid and card so that no rectangle covers them.
        foreach (var (id, ix, iy, isz, ia) in icons) Icons.Draw(id, ix, iy, isz, ia);
    }

    private void Grid(List<(ItemDef,int)> stacks, float x, float y, float w, float h,
                      List<(string,float,float,float,float)> icons)
    {
        if (stacks.Count == 0)
        {
            Gfx.Paragraph(Loc.T("inv.empty"), x + 10, y + 20, w - 20, 0.34f, Theme.Muted);
            return;
        }
        // Slots are 110 square on a 120 pitch. Adding 10 lets the last slot fit without its
        // trailing gap: w = 804 gives 6 columns.
        int cols = Math.Max(1, (int)((w + 10) / 120));
        int vis = Math.Max(1, (int)((h + 10) / 120));
        // This is ceiling division, so 13 stacks over 6 columns give 3 rows.
        int rows = (stacks.Count + cols - 1) / cols;
        // Scrolling works in whole rows, and each row is keyed by its first slot.
        Ui.Scroll(ref invScroll, rows, vis, r => "inv.slot." + stacks[r * cols].Item1.Id,
                  x, y, w, h);
        // The pulse runs from 0 to 1, which drives the legendary frame's alpha between 90 and 210.
        float gpulse = 0.5f + 0.5f * (float)Math.Sin(Ui.Time * 4f);
        for (int i = 0; i < stacks.Count; i++)
        {
            var (it, count) = stacks[i];
            string key = "inv.slot." + it.Id;
            int r = i / cols, c = i % cols;
            // Slots in rows outside the visible window are ghosted and not drawn.
            if (r < invScroll || r >= invScroll + vis) { Ui.Ghost(key); continue; }
            float sx = x + c * 120, sy = y + (r - invScroll) * 120;
            bool over = Ui.Reg(key, sx, sy, 110, 110);
            bool sel = invSelected == it.Id;
            // t eases toward 1 while the slot is focused, hovered or selected, and it drives both
            // the tint and the border colour.
            float t = Ui.Anim(key, (Ui.Focused(key) || over || sel) ? 1f : 0f);
            Col rc = ItemCatalog.Color(it.Rarity);
            if (it.Rarity == Rarity.Legendary)
                Gfx.Frame(sx - 4, sy - 4, 118, 118, 3, rc.WithAlpha((int)(90 + 120 * gpulse)));
            // The background moves toward the rarity colour by 0.28 × (0.6 + 0.4t): 0.168 when
            // idle and 0.28 when fully lit.
            Gfx.Rect(sx, sy, 110, 110, Col.Lerp(new Col(20, 23, 30, 255), Col.Lerp(new Col(20, 23, 30, 255), rc, 0.28f), 0.6f + 0.4f * t));
            Gfx.Rect(sx, sy + 110 - 5, 110, 5, rc);
            Gfx.Frame(sx, sy, 110, 110, sel ? 2 : 1, sel ? Theme.Text : Col.Lerp(rc.WithAlpha(90), rc, t));
            if (count > 1) Gfx.Text("x" + count, sx + 110 - 8, sy + 110 - 30, 0.28f, Theme.Text, Align.Right, 0, false);
            // The 72-unit icon is inset 19 units, which centres it in the 110 slot.
            icons.Add((it.Id, sx + 19, sy + 12, 72, 1f));
            if (Drops.CombatIds.Contains(it.Id))
            {
                float cw = Gfx.TextWidth(Loc.T("inv.combat"), 0.20f) + 10;
                Gfx.Rect(sx + 4, sy + 4, cw, 20, Theme.Accent);
                Gfx.Text(Loc.T("inv.combat"), sx + 9, sy + 4, 0.20f, Theme.Text, Align.Left, 0, false);
            }
            // Activation only records the selection; the detail card reads invSelected.
            if (Ui.Activated(key, over)) { invSelected = it.Id; Gfx.Sound("NAV_UP_DOWN"); }
        }
    }

    private void ItemDetails(List<(ItemDef,int)> stacks, float x, float y, float w, float h,
                             List<(string,float,float,float,float)> icons)
    {
        Gfx.Rect(x, y, w, h, Theme.Surface);
        // The selection persists across frames and tabs, so it is checked against what is held
        // now; once the last copy is gone, the prompt shows instead.
        ItemDef it = ItemCatalog.Get(invSelected);
        int count = it != null ? items.Inv.Count(it.Id) : 0;
        if (it == null || count == 0)
        {
            Gfx.Paragraph(Loc.T("inv.pick"), x + 20, y + 24, w - 40, 0.32f, Theme.Muted);
            return;
        }
        Col rc = ItemCatalog.Color(it.Rarity);

        Gfx.Rect(x, y, w, 4, rc);
        Gfx.Rect(x + (w - 150) / 2, y + 26, 150, 150, Col.Lerp(new Col(20, 23, 30, 255), rc, 0.22f));
        Gfx.Frame(x + (w - 150) / 2, y + 26, 150, 150, 2, rc);
        // The 128 icon sits 11 units inside the 150 frame, which centres it.
        icons.Add((it.Id, x + (w - 128) / 2, y + 26 + (150 - 128) / 2, 128, 1f));

        float cy = y + 196;
        // Paragraph returns the height it used, so cy moves below however many lines the name
        // wrapped to.
        cy += Gfx.Paragraph(it.Name, x + 20, cy, w - 40, 0.62f, rc, 4) + 6;
        Gfx.Text(ItemCatalog.RarityName(it.Rarity) + "  /  " + ItemCatalog.CategoryName(it.Category),
                 x + 20, cy, 0.28f, Theme.Muted, Align.Left, 0, false);
        cy += 34;
        Gfx.Text($"{Loc.T("inv.count")}: {count}", x + 20, cy, 0.32f, Theme.Text, Align.Left, 0, false);
        Gfx.Text($"${it.Price:N0}", x + w - 20, cy, 0.32f, new Col(110, 210, 120, 255), Align.Right, 0, false);
        cy += 36;

        // The description key is built from the category's enum name in lower case.
        cy += Gfx.Paragraph(Loc.T("inv.desc." + it.Category.ToString().ToLowerInvariant()),
                            x + 20, cy, w - 40, 0.28f, Theme.Muted) + 8;

        if (it.Usable)
        {
            RpAction a = RpActions.Get(it.UseKey);
            string tag = a.Consumable ? Loc.T("inv.consumable") : Loc.T("inv.reusable");
            cy += Gfx.Paragraph(Loc.T(a.LabelKey) + "  /  " + tag, x + 20, cy, w - 40, 0.28f, Theme.Accent) + 6;
            if (a.Combat) Gfx.Paragraph(Loc.T("use.fx." + it.UseKey) + ". " + Loc.T("inv.combat.note"),
                                        x + 20, cy, w - 40, 0.26f, new Col(120, 200, 255, 255));
        }

        // Three 44-high buttons on a 52 pitch take 156 units, placed 14 units above the card's
        // bottom.
        float by = y + h - 156 - 14;
        // The use button is enabled only for usable items and only while no roleplay action is
        // busy.
        if (Ui.Button("inv.use", x + 20, by, w - 40, 44,
                      it.Usable ? Loc.T(RpActions.Get(it.UseKey).LabelKey) : Loc.T("inv.notusable"),
                      BtnStyle.Primary, it.Usable && !items.Rp.Busy, 0.34f))
        {
            // Start returns a reason when it refuses and null when it starts, in which case the
            // menu closes.
            string why = items.Rp.Start(it, items.Inv);
            if (why != null) Toast.Show(it.Name, why, rc);
            else Close();
        }
        if (Ui.Button("inv.drop", x + 20, by + 52, w - 40, 44, Loc.T("inv.drop"), BtnStyle.Normal, true, 0.32f))
        {
            Ped me = Game.Player.Character;
            // The item is removed first; a world drop appears 2.5 units ahead only when the
            // removal succeeded and the player's ped exists.
            if (items.Inv.Remove(it.Id) && me != null && me.Exists())
                items.Drops.SpawnDrop(it, me.Position + me.ForwardVector * 2.5f, true);
        }
        Ui.Button("inv.sell", x + 20, by + 104, w - 40, 44, Loc.T("inv.sell"), BtnStyle.Normal, false, 0.3f);
    }

    // -------------------------------------------------------------------------
    //  Black market — weapons and goods sold from a gang's stall, on limited stock.
    // -------------------------------------------------------------------------
    public void OpenMarket()
    {
        // The page is set and the menu is flagged to open. Both list offsets start at the top so
        // that an earlier stall's scroll does not carry over.
        wantOpen = true;
        page = Page.Market;
        marketScroll = marketSellScroll = 0;
        Ui.ResetFocus();
        Gfx.Sound("SELECT");
    }

    private void DrawMarket(float slide)
    {
        GangAi.MarketStall stall = gw.Ai.Market;
        // The page is checked every frame and closes itself once the stall is gone or no longer
        // open for the player.
        if (stall == null || !gw.Ai.MarketStillOpen(Game.Player.Character)) { Close(); return; }

        float x = (Gfx.VW - 1320f) / 2f, y = 130 + slide;
        Gang gang = gw.S.Find(stall.GangId);
        var icons = new List<(string, float, float, float, float)>();
        Panel(x, y, 1320, 820);

        Gfx.Text(Loc.T("mk.title"), x + 34, y + 22, 0.72f, Theme.Text, Align.Left, 4);
        // When the stall's gang is not found, its name line is blank and muted.
        Gfx.Text(gang?.Name ?? "", x + 34, y + 76, 0.30f, gang != null ? Col.Rgb(gang.Color) : Theme.Muted);
        Gfx.Text(Loc.T("mk.note"), x + 34, y + 104, 0.26f, Theme.Dim);
        Gfx.Text($"${Wallet.Money:N0}", x + 1320 - 34, y + 30, 0.60f, new Col(110, 210, 120, 255), Align.Right, 4);
        Gfx.Text("ESC  " + Loc.T("inv.close"), x + 1320 - 34, y + 84, 0.26f, Theme.Dim, Align.Right);

        // two columns: what they sell, and what they will take off you
        float top = y + 150;
        // Each column is (1320 - 68 margin - 24 gap) / 2 = 614 wide.
        float colW = (1320f - 34f * 2f - 24f) / 2f;
        // The body is 820 - 150 - 68 = 602 units tall.
        float bodyH = y + 820 - 34 - top - 34;

        Label(Loc.T("mk.buy"), x + 34, top);
        float listY = top + 34;
        int cash = Wallet.Money;
        var wares = stall.Goods;
        // 602 / 52 gives 11 visible rows, a count both columns share.
        int vis = Math.Max(1, (int)(bodyH / 52f));
        // Buy rows are keyed by index, while sell rows further down are keyed by item id.
        Ui.Scroll(ref marketScroll, wares.Count, vis, i => "mkb." + i, x + 34, listY, colW, vis * 52f);
        for (int i = 0; i < wares.Count; i++)
        {
            string key = "mkb." + i;
            if (i < marketScroll || i >= marketScroll + vis) { Ui.Ghost(key); continue; }
            var o = wares[i];
            float ry = listY + (i - marketScroll) * 52f;
            // Weapons have no catalog entry and are named through Traders.WeaponName; an id
            // missing from the catalog shows raw and gets the Common colour.
            ItemDef it = o.IsWeapon ? null : ItemCatalog.Get(o.ItemId);
            string name = o.IsWeapon ? StreetsOfLS.Items.Traders.WeaponName(o.Weapon) : (it?.Name ?? o.ItemId);
            Gfx.Rect(x + 34, ry, colW, 48, Theme.Surface);
            Gfx.Rect(x + 34, ry, 4, 48, o.IsWeapon ? Theme.Accent
                            : ItemCatalog.Color(it != null ? it.Rarity : Rarity.Common));
            float nx = x + 34 + 16;
            // When an icon is shown, the name moves right to make room for it.
            if (it != null) { icons.Add((it.Id, x + 34 + 10, ry + 4, 40, 1f)); nx = x + 34 + 60; }
            Gfx.TextMid(Gfx.Fit(name, colW - 400, 0.30f), nx, ry + 24, 0.30f, Theme.Text);
            Gfx.TextMid(o.Left > 0 ? $"{Loc.T("mk.left")} {o.Left}" : Loc.T("mk.soldout"),
                        x + 34 + colW - 270, ry + 24, 0.26f, Theme.Muted, Align.Right);
            // Buying needs both enough cash and stock left. Cash is read once before the loop.
            bool afford = cash >= o.Price && o.Left > 0;
            Gfx.TextMid($"${o.Price:N0}", x + 34 + colW - 160, ry + 24, 0.30f,
                        afford ? new Col(110, 210, 120, 255) : Theme.Accent, Align.Right);
            if (Ui.Button(key, x + 34 + colW - 146, ry + 6, 136, 36, Loc.T("trade.buy"), BtnStyle.Primary, afford, 0.26f))
            {
                // Money and stock are taken before the goods are handed over.
                Wallet.Money -= o.Price;
                o.Left--;
                if (o.IsWeapon)
                {
                    Ped me = Game.Player.Character;
                    // The native check asks whether the player already owns the weapon: a repeat
                    // purchase adds 60 rounds, a first purchase gives 120.
                    bool had = Function.Call<bool>(Hash.HAS_PED_GOT_WEAPON, me, o.Weapon, false);
                    me.Weapons.Give(o.Weapon, had ? 60 : 120, true, true);
                }
                else items.Inv.Add(o.ItemId, 1);
                Stats.Add("market.buy");
                Gfx.Sound("PURCHASE", "HUD_LIQUOR_STORE_SOUNDSET");
                Toast.Show(Loc.T("trade.bought"), name, new Col(80, 200, 100, 255));
            }
        }

        // right column: what you are carrying, and what it nets here
        float cx = x + 34 + colW + 24;
        Label(Loc.T("mk.sell"), cx, top);
        var carried = items.Inv.Stacks();
        if (carried.Count == 0)
            Gfx.Paragraph(Loc.T("trade.nothing"), cx, listY + 6, colW, 0.30f, Theme.Muted);
        Ui.Scroll(ref marketSellScroll, carried.Count, vis, i => "mks." + carried[i].Item1.Id,
                  cx, listY, colW, vis * 52f);
        for (int i = 0; i < carried.Count; i++)
        {
            var (it, count) = carried[i];
            string key = "mks." + it.Id;
            if (i < marketSellScroll || i >= marketSellScroll + vis) { Ui.Ghost(key); continue; }
            float ry = listY + (i - marketSellScroll) * 52f;
            // The sell price is the item price times MarketSellPct percent, using integer
            // division, with a floor of 1. At 40%, a 250 item nets 100 and a 2 item would give 0,
            // raised to 1.
            int price = Math.Max(1, it.Price * gw.S.MarketSellPct / 100);
            Gfx.Rect(cx, ry, colW, 48, Theme.Surface);
            Gfx.Rect(cx, ry, 4, 48, ItemCatalog.Color(it.Rarity));
            icons.Add((it.Id, cx + 10, ry + 4, 40, 1f));
            Gfx.TextMid(Gfx.Fit(it.Name, colW - 400, 0.30f), cx + 60, ry + 24, 0.30f, ItemCatalog.Color(it.Rarity));
            Gfx.TextMid($"x{count}", cx + colW - 270, ry + 24, 0.26f, Theme.Muted, Align.Right);
            Gfx.TextMid($"${price:N0}", cx + colW - 160, ry + 24, 0.30f, new Col(110, 210, 120, 255), Align.Right);
            // Remove runs only on a click, and payment happens only when Remove reports success.
            if (Ui.Button(key, cx + colW - 146, ry + 6, 136, 36, Loc.T("trade.sell1"), BtnStyle.Normal, true, 0.26f)
                && items.Inv.Remove(it.Id))
            {
                Wallet.Money += price;
                Stats.Add("market.sell");
                Gfx.Sound("PURCHASE", "HUD_LIQUOR_STORE_SOUNDSET");
                Toast.Show(Loc.T("mk.sold"), $"{it.Name}  +${price:N0}", new Col(80, 200, 100, 255));
            }
        }
        // Icons from both columns are painted last, above the row rectangles.
        foreach (var (iid, ix, iy, isz, ia) in icons) Icons.Draw(iid, ix, iy, isz, ia);
    }
}

/*
 * Draws the end-of-game summary card and the gang editing pages of the menu, redrawing everything
 * and reading its buttons on each call, with a slide value that offsets the whole page vertically.
 * DrawGangs puts a scrollable gang list beside a tabbed editor for the selected gang. Edits are
 * written straight into the gang objects held by gw.S and followed by gw.MarkDirty. Menu fields
 * such as selectedGang, tab, newModel, lastQuery, the scroll offsets and the delete confirmation
 * pair carry state from one call to the next. The skin and vehicle tabs feed either the built-in
 * catalogs or search results into Checklist, which toggles models in and out of the gang's own
 * lists.
 */
using System;
using System.Linq;
using static StreetsOfLS.Ui.Ui;

namespace StreetsOfLS.Ui {
    /// <summary>
    /// The finale card and the gang war editors.
    /// <para>
    /// Colours are edited with sliders and models are found with a checklist filtered as you type.
    /// </para>
    /// </summary>
    public partial class Menu {
        // region Ending

        void DrawFinale(float slide) {
            // The card is 1200 wide and centred horizontally, with its top at 90 plus the slide
            // offset.
            float x = (Gfx.VW - 1200) / 2f, y = 90 + slide;
            Col gold = new Col(242, 197, 17, 255);
            // mine is null when no gang is set as the player's own: the bottom colour stripe is
            // then skipped, and the subtitle ends with an empty name because concatenating null
            // gives an empty string.
            var mine = gw.S.Find(gw.S.MyGangId);

            Gfx.Rect(x, y, 1200, 900, Theme.Panel.WithAlpha(250));
            Gfx.Rect(x, y, 1200, 5, gold);
            if (mine != null) Gfx.Rect(x, y + 900 - 5, 1200, 5, Col.Rgb(mine.Color));

            Gfx.Text(Core.Loc.T(gw.S.WorldTerritories ? "fin.titlew" : "fin.title").ToUpperInvariant(),
                x + 600, y + 40, 1.1f, gold, Align.Center, 4, true);
            Gfx.Text(Core.Loc.T("fin.sub") + " " + (mine?.Name), x + 600, y + 130, 0.42f, Theme.Text, Align.Center);
            Gfx.Text(Gangs.Politics.RankName(9), x + 600, y + 170, 0.32f, Theme.Muted, Align.Center);

            // Stored minutes are split into hours and remainder, so 135 minutes shows as 2 hours
            // and 15 minutes with localised unit words.
            long minutes = Core.Stats.Get("minutes");
            // Each row pairs a localisation key with a value that is already formatted; N0 gives
            // group separators and no decimals.
            var rows = new (string label, string value)[] {
                ("fin.time",      minutes / 60 + " " + Core.Loc.T("pw.h") + " " + minutes % 60 + " " + Core.Loc.T("set.min")),
                ("fin.captured",  Core.Stats.Get("captured").ToString("N0")),
                ("fin.lost",      Core.Stats.Get("districtslost").ToString("N0")),
                ("fin.wars",      Core.Stats.Get("warswon").ToString("N0")),
                ("fin.kills",     Core.Stats.Get("kills").ToString("N0")),
                ("fin.leaders",   Core.Stats.Get("leaderskilled").ToString("N0")),
                ("fin.army",      Core.Stats.Get("armycalls").ToString("N0")),
                ("fin.actions",   Core.Stats.Get("actions").ToString("N0")),
                ("fin.events",    Core.Stats.Get("events").ToString("N0")),
                ("fin.schemes",   Core.Stats.Get("schemesok").ToString("N0")),
                ("fin.betrayals", Core.Stats.Get("betrayals").ToString("N0")),
                ("fin.buildings", Core.Stats.Get("buildings").ToString("N0")),
                ("fin.trade",     "$" + Core.Stats.Get("trademoney").ToString("N0")),
                ("fin.stash",     "$" + Core.Stats.Get("stashmoney").ToString("N0")),
                ("fin.companions",Core.Stats.Get("companions").ToString("N0")),
                ("fin.fallen",    Core.Stats.Get("companionsdead").ToString("N0")),
                ("fin.graffiti",  Core.Stats.Get("graffiti").ToString("N0")),
                ("fin.ach",       Core.Stats.EarnedCount + " / " + Core.Stats.All.Length),
            };
            float colW = 532, rowY = y + 230, rowH = 50;
            // Rounds up so that the first column takes any odd row: the 18 rows here give 9 per
            // column, and i = 9 starts the second column.
            int perCol = (rows.Length + 1) / 2;
            for (int i = 0; i < rows.Length; i++) {
                // Columns start at x+48 and x+620, so the second one ends at x+1152 and leaves the
                // same 48-pixel margin as the left side.
                float cx = x + 48 + (i / perCol) * (colW + 40);
                float ry = rowY + (i % perCol) * rowH;
                Gfx.Rect(cx, ry, colW, rowH - 8, Theme.Surface);
                // Both label and value are vertically centred in the 42-high box, one left-aligned
                // and one right-aligned.
                Gfx.TextMid(Core.Loc.T(rows[i].label), cx + 16, ry + (rowH - 8) / 2, 0.3f, Theme.Muted);
                Gfx.TextMid(rows[i].value, cx + colW - 16, ry + (rowH - 8) / 2, 0.34f, Theme.Text, Align.Right);
            }

            if (Button("fin.continue", x + 420, y + 900 - 90, 360, 50, Core.Loc.T("fin.continue"), BtnStyle.Primary)) Close();
        }

        // region Gang war

        void DrawGangs(float slide) {
            float x = (Gfx.VW - 1180) / 2f, y = 180 + slide;
            Panel(x, y, 1180, 720);
            // When the back button fires, the method returns at once, so nothing else on this page
            // is drawn or handled on that call.
            if (BackButton(x + 40, y + 34)) return;

            Header(x + 40 + 60, y + 34, 1040, Core.Loc.T("hub.gangs"), Core.Loc.T("hub.gangs.desc"), Core.Loc.T("hint.back"));
            // The body starts 148 below the panel top and stops 40 above its bottom, so bodyH is
            // 720 - 148 - 40 = 532.
            float bodyY = y + 148, bodyH = 720 - (bodyY - y) - 40;

            GangList(x + 40, bodyY, 400, bodyH);
            var sel = gw.S.Find(selectedGang);
            // The editor starts after the 400-wide list and a 40 gap, and it is 1180 - 80 - 440 =
            // 660 wide.
            float ex = x + 40 + 440, ew = 1180 - 80 - 440;
            // selectedGang may name no current gang, for example after the last gang is deleted,
            // and a prompt is shown in its place.
            if (sel != null) GangEditor(sel, ex, bodyY, ew);
            else Gfx.Text(Core.Loc.T("gw.selectgang"), ex, bodyY + 20, 0.36f, Theme.Muted);
        }

        void MyGangSelector(float x, float y, float w, float h) {
            // The empty id comes first and stands for having no gang of one's own.
            var ids = new System.Collections.Generic.List<string> { "" };
            // Eliminated gangs are left out, except the current own gang, so the current value is
            // always found in the list.
            ids.AddRange(gw.S.Gangs.Where(g => !g.Eliminated || g.Id == gw.S.MyGangId).Select(g => g.Id));
            // An id that is not found gives -1, which is clamped to the no-gang entry.
            int cur = Math.Max(0, ids.IndexOf(gw.S.MyGangId));
            string shown = cur == 0 ? Core.Loc.T("gw.nogang") : gw.S.Find(ids[cur]).Name;
            if (cur > 0) Gfx.Rect(x, y + h - 3, w, 3, Col.Rgb(gw.S.Find(ids[cur]).Color));
            int t = Selector("gw.mine", x, y, w, h, shown);
            // The step wraps at both ends: with 4 ids, cur 0 and t = -1 give (0 - 1 + 4) % 4 = 3.
            if (t != 0) { gw.S.MyGangId = ids[(cur + t + ids.Count) % ids.Count]; gw.MarkDirty(); }
        }

        void GangList(float x, float y, float w, float h) {
            Label(Core.Loc.T("gw.gangs"), x, y);
            float top = y + 28;
            // Reserve room for the actions below.
            float listH = h - 28 - 48 - 14;
            // Rows are 58 apart, a 52-high row plus a 6 gap. With h = 532, listH = 442, which
            // gives 7 visible rows, and at least one row is kept.
            int rows = Math.Max(1, (int)(listH / 58));
            var gangs = gw.S.Gangs;
            Scroll(ref gangScroll, gangs.Count, rows, i => "gang." + gangs[i].Id, x, top, w, listH);

            for (int i = 0; i < gangs.Count; i++) {
                var g = gangs[i];
                string id = "gang." + g.Id;
                // Gangs scrolled out of view are not drawn, but Ghost still receives their id.
                if (i < gangScroll || i >= gangScroll + rows) { Ghost(id); continue; }
                float ry = top + (i - gangScroll) * 58;
                bool on = g.Id == selectedGang, hit = Reg(id, x, ry, w, 52);
                float glow = Anim(id, (Focused(id) || hit) ? 1 : 0);
                Gfx.Rect(x, ry, w, 52, on ? Theme.SurfaceHi : Col.Lerp(Theme.Surface, Theme.SurfaceHi, glow * 0.7f));
                if (on) Gfx.Frame(x, ry, w, 52, 1, Col.Rgb(g.Color, 200));
                else if (glow > 0.05f) Gfx.Frame(x, ry, w, 52, 1, Theme.Accent.Fade(glow));
                Gfx.Rect(x, ry, 6, 52, Col.Rgb(g.Color));
                Gfx.Rect(x + 20, ry + 15, 22, 22, Col.Rgb(g.Color));
                Gfx.Text(Gfx.Fit(g.Name, w - 150, 0.38f), x + 56, ry + 6, 0.38f, Theme.Text);
                // District counts need the map; without it the meta line carries only the custom
                // tag.
                int held = gw.Map.Loaded ? gw.Map.DistrictsOf(g.Id, gw.S).Count : 0;
                string meta = gw.Map.Loaded ? held + " " + Core.Loc.T("gw.districts") : "";
                if (g.Custom) meta += (meta.Length > 0 ? "  /  " : "") + Core.Loc.T("gw.custom");
                // For an eliminated gang, this text replaces the whole meta line, including the
                // custom tag.
                if (g.Eliminated) meta = Core.Loc.T("gw.eliminated");
                Gfx.Text(meta, x + 56, ry + 30, 0.26f, g.Eliminated ? Theme.Accent : Theme.Muted);
                if (g.Id == gw.S.MyGangId) {
                    string tag = Core.Loc.T("gw.mine");
                    float tw = Gfx.TextWidth(tag, 0.26f) + 16;
                    Gfx.Rect(x + w - tw - 12, ry + 15, tw, 22, Col.Rgb(g.Color));
                    Gfx.TextMid(tag, x + w - 12 - tw / 2, ry + 26, 0.26f, new Col(10, 10, 12), Align.Center);
                }
                // Only choosing a different gang resets the model list scrolls and cancels a
                // pending delete, so activating the gang that is already selected changes nothing.
                if (Activated(id, hit) && selectedGang != g.Id) { selectedGang = g.Id; skinScroll = vehicleScroll = 0; confirmDeleteId = null; Gfx.Sound("NAV_UP_DOWN", "HUD_FRONTEND_DEFAULT_SOUNDSET"); }
            }

            bool canRestore = gw.S.DeletedGangs.Count > 0;
            // The restore button appears only when deleted gangs exist, and the two buttons then
            // share the width with a 10 gap: 195 each when w is 400.
            float halfW = canRestore ? (w - 10) / 2 : w;
            if (canRestore && Button("gw.restore", x + halfW + 10, y + h - 48, halfW, 48, Core.Loc.T("gw.restore"), BtnStyle.Normal, true, 0.30f))
                gw.RestoreLoreGangs();
            if (Button("gw.add", x, y + h - 48, halfW, 48, Core.Loc.T("gw.add"), BtnStyle.Primary, true, canRestore ? 0.30f : 0.36f)) {
                var g = gw.AddCustomGang();
                selectedGang = g.Id; skinScroll = 0;
                // Scrolls so the last rows gangs are in view: with 10 gangs and 7 rows, gangScroll
                // becomes 3.
                gangScroll = Math.Max(0, gw.S.Gangs.Count - rows);
            }
        }

        void GangEditor(Gangs.Gang g, float x, float y, float w) {
            // Tab captions carry live counts, and the vehicle count is shown against the same cap
            // of 10 that ModelTab enforces.
            var tabs = new[] {
                (EditorTab.General, Core.Loc.T("gw.tab.general")),
                (EditorTab.Skins, Core.Loc.T("gw.tab.skins") + "  " + g.Skins.Count),
                (EditorTab.Vehicles, Core.Loc.T("gw.tab.vehicles") + "  " + g.Vehicles.Count + "/" + 10),
                (EditorTab.Territories, Core.Loc.T("gw.tab.territories") + "  " + (gw.Map.Loaded ? gw.Map.AllDistrictsOf(g.Id).Count : 0)),
            };
            // Four tabs with 8-pixel gaps: with w = 660, each tab is 163 wide.
            float tw = (w - 16) / tabs.Length;
            for (int i = 0; i < tabs.Length; i++) {
                float tx = x + i * (tw + 8);
                bool on = tab == tabs[i].Item1;
                if (Button("ed.tab." + i, tx, y, tw, 40, tabs[i].Item2, on ? BtnStyle.Primary : BtnStyle.Ghost, true, 0.32f)) tab = tabs[i].Item1;
            }

            float cy = y + 58;
            // The action buttons sit at a fixed 452 below the tab row, and the territory tab is
            // given the height down to 12 above them.
            float rowsBottom = y + 452;

            switch (tab) {
                case EditorTab.General: GeneralTab(g, x, cy, w); break;
                case EditorTab.Skins: ModelTab(g, false, x, cy, w); break;
                case EditorTab.Vehicles: ModelTab(g, true, x, cy, w); break;
                case EditorTab.Territories: TerritoryTab(g, x, cy, w, rowsBottom - cy - 12); break;
            }

            float bw = 388;
            bool mine = gw.S.MyGangId == g.Id;
            float ax = x + w - bw;
            // The button is disabled when the gang is already the player's own or is eliminated.
            if (Button("ed.mine", ax, rowsBottom, 206, 44, mine ? Core.Loc.T("gw.ismine") : Core.Loc.T("gw.setmine"),
                BtnStyle.Normal, !mine && !g.Eliminated, 0.32f)) { gw.S.MyGangId = g.Id; gw.MarkDirty(); }
            // Deletion takes two clicks: the first arms the button for this gang id for 3 seconds,
            // and only a second click inside that window deletes. Selecting another gang also
            // clears the armed id.
            bool armed = confirmDeleteId == g.Id && Time < confirmDeleteUntil;
            if (Button("ed.del", ax + 218, rowsBottom, 170, 44, armed ? Core.Loc.T("gw.confirmdel") : Core.Loc.T("gw.delete"), BtnStyle.Danger, true, armed ? 0.26f : 0.32f)) {
                // After deleting, the selection moves to the first remaining gang, or to null when
                // none are left, and DrawGangs then shows its prompt.
                if (armed) { gw.DeleteGang(g); selectedGang = gw.S.Gangs.FirstOrDefault()?.Id; confirmDeleteId = null; }
                else { confirmDeleteId = g.Id; confirmDeleteUntil = Time + 3; }
            }
        }

        void TerritoryTab(Gangs.Gang g, float x, float y, float w, float h) {
            if (!gw.Map.Loaded) {
                Gfx.Paragraph(Core.Loc.T("gw.terr.nomap"), x, y + 6, w, 0.30f, Theme.Muted);
                return;
            }
            float ty = y + 6;
            Gfx.Text(Core.Loc.T("gw.terr.holds") + ": " + gw.Map.DistrictsOf(g.Id, gw.S).Count, x, ty, 0.36f, Col.Rgb(g.Color));
            ty += 44;
            // Paragraph returns the height it used, which pushes the button below the wrapped
            // hint.
            ty += Gfx.Paragraph(Core.Loc.T("gw.terr.hint"), x, ty, w, 0.28f, Theme.Muted) + 20;
            if (Button("terr.open", x, ty, 340, 48, Core.Loc.T("terr.open"), BtnStyle.Primary, true, 0.32f)) {
                // paintGang is set before navigating, so the territory editor page has a gang to
                // work with.
                paintGang = g.Id;
                Go(Page.TerrEditor);
            }
        }

        void GeneralTab(Gangs.Gang g, float x, float y, float w) {
            Label(Core.Loc.T("gw.name"), x, y);
            string name = g.Name;
            // The name is written back and marked dirty only when TextField reports a change.
            if (TextField("ed.name." + g.Id, x, y + 24, w, 46, ref name, Core.Loc.T("gw.name"))) { g.Name = name; gw.MarkDirty(); }
            if (EditingId == "ed.name." + g.Id) Gfx.Text(Core.Loc.T("gw.typing"), x + w, y, 0.26f, Theme.Accent, Align.Right);

            float cy = y + 88;
            Label(Core.Loc.T("gw.color"), x, cy);
            float swatch = 36, gap = 8;
            // Presets — one click instead of three drags, for the common case.
            for (int i = 0; i < Gangs.Lore.Palette.Length; i++) {
                int c = Gangs.Lore.Palette[i];
                // Swatches are 36 square with an 8 gap and sit 24 below the label.
                float sx = x + i * (swatch + gap), sy = cy + 24;
                string sid = "ed.sw." + i;
                bool hit = Reg(sid, sx, sy, swatch, swatch);
                bool act = Focused(sid) || hit;
                Gfx.Rect(sx, sy, swatch, swatch, Col.Rgb(c));
                // Only an exact match with the gang's colour gets the heavy frame; focus alone
                // gets a thinner, muted one.
                if (g.Color == c) Gfx.Frame(sx - 4, sy - 4, swatch + 8, swatch + 8, 2, Theme.Text);
                else if (act) Gfx.Frame(sx - 3, sy - 3, swatch + 6, swatch + 6, 1, Theme.Muted);
                if (Activated(sid, hit)) { g.Color = c; gw.MarkDirty(); Gfx.Sound("SELECT", "HUD_FRONTEND_DEFAULT_SOUNDSET"); }
            }
            // The preview strip fills whatever width is left after the swatches plus 12.
            float dx = x + Gangs.Lore.Palette.Length * (swatch + gap) + 12;
            Gfx.Rect(dx, cy + 24, x + w - dx, swatch, Col.Rgb(g.Color));
            // The colour is shown as six hex digits, and the text turns dark on bright colours,
            // meaning Lum above 150.
            Gfx.TextMid("#" + g.Color.ToString("X6"), dx + (x + w - dx) / 2, cy + 24 + swatch / 2, 0.30f,
                Lum(g.Color) > 150 ? new Col(15, 15, 18) : Theme.Text, Align.Center);
            // The sliders edit local copies of the three channels, which are packed back into
            // Color only when one of them changes.
            int r = g.R, gr = g.G, b = g.B;
            float ty = cy + 24 + 50;
            // The non-short-circuit | makes all three sliders draw and take input on every call.
            // With ||, the G and B sliders would be skipped on any call where R changed.
            if (ChannelSlider("ed.r", "R", x, ty, w, ref r, new Col(230, 70, 70)) |
                ChannelSlider("ed.g", "G", x, ty + 28, w, ref gr, new Col(70, 200, 90)) |
                ChannelSlider("ed.b", "B", x, ty + 56, w, ref b, new Col(70, 120, 235)))
                { g.Color = (r << 16) | (gr << 8) | b; gw.MarkDirty(); }

            float ly = ty + 104;
            Label(Core.Loc.T("gw.status"), x, ly);
            int held = gw.Map.Loaded ? gw.Map.DistrictsOf(g.Id, gw.S).Count : 0;
            Gfx.Text(g.Eliminated ? Core.Loc.T("gw.eliminated") : held + " " + Core.Loc.T("gw.districts"), x, ly + 22,
                0.36f, g.Eliminated ? Theme.Accent : Theme.Text);
            // Only the first war that involves this gang, on either side, is shown.
            var war = gw.Map.Wars.FirstOrDefault(wr => wr.Attacker == g.Id || wr.Defender == g.Id);
            if (war != null) {
                var other = gw.S.Find(war.Attacker == g.Id ? war.Defender : war.Attacker);
                Gfx.Text(Core.Loc.T(war.Attacker == g.Id ? "gw.attacking" : "gw.defending") + ": " + (other?.Name),
                    x, ly + 52, 0.30f, Theme.Accent);
            }
        }

        void ModelTab(Gangs.Gang g, bool vehicle, float x, float y, float w) {
            // Type a model and see whether it exists, and how it is named.
            string searchId = "ed.search." + (vehicle ? "veh" : "ped");
            // Read before TextField runs, so the call on which editing ends can be detected below.
            bool wasEditing = EditingId == searchId;
            string query = newModel ?? "";
            TextField(searchId, x, y, w - 56, 44, ref query, Core.Loc.T(vehicle ? "gw.search.veh" : "gw.search.ped"));
            // While editing, newModel mirrors the live buffer untrimmed. On the call where editing
            // stops, it takes the trimmed buffer. Otherwise it keeps the field's value. newModel
            // is shared by both tabs and by every gang.
            if (EditingId == searchId) newModel = EditBuffer.ToString();
            else if (wasEditing) newModel = EditBuffer.ToString().Trim();
            else newModel = query;
            // Enabled only when there is text. Clearing the live buffer as well keeps an edit in
            // progress from bringing the old text back.
            if (Button("ed.search.clear", x + w - 46, y, 46, 44, "X", BtnStyle.Ghost, newModel.Length > 0, 0.34f)) {
                newModel = "";
                if (EditingId == searchId) EditBuffer.Clear();
            }

            var selected = vehicle ? g.Vehicles : g.Skins;
            Func<string, string> label = vehicle ? new Func<string, string>(Gangs.Lore.VehicleLabel) : Gangs.Lore.LabelOf;
            // Vehicles are capped at 10 per gang; skins have no practical cap.
            int cap = vehicle ? 10 : int.MaxValue;

            // The list is short and scrolls. Resets to the top when the query changes.
            float top = y + 58;
            string now = newModel.Trim();
            // A change in the trimmed query resets only the scroll of the tab being shown;
            // lastQuery is shared by both tabs.
            if (now != lastQuery) { lastQuery = now; if (vehicle) vehicleScroll = 0; else skinScroll = 0; }
            // An empty query lists the whole built-in catalog, and Checklist adds any selected
            // models that catalog does not contain.
            if (now.Length == 0) {
                var all = vehicle ? Gangs.Lore.VehicleCatalog.Select(v => v.Item1) : Gangs.Lore.PedCatalog.Select(p => p.Item1);
                if (vehicle) Checklist("veh.", all, selected, label, g, x, top, w, 8, ref vehicleScroll, cap);
                else Checklist("skin.", all, selected, label, g, x, top, w, 8, ref skinScroll, cap);
                return;
            }
            // Search returns at most 80 entries, which is why the count below gains a "+" once it
            // reaches 80.
            var catalog = Gangs.ModelCatalog.Search(now, vehicle, 80).Select(e => e.Model).ToList();
            string q = now.ToLowerInvariant();
            // A typed name that the game reports as a model of the right kind is put first,
            // lowercased, even when the catalog search did not return it.
            if (!catalog.Contains(q) && IsModel(q, vehicle)) catalog.Insert(0, q);
            Gfx.TextMid(catalog.Count == 0 ? Core.Loc.T("gw.nothing") : Core.Loc.T("gw.found") + ": " + catalog.Count + (catalog.Count >= 80 ? "+" : ""),
                x + w - 56 - 12 - (EditingId == searchId ? 52 : 0), y + 22, 0.26f, catalog.Count == 0 ? Theme.Accent : Theme.Muted, Align.Right);
            if (catalog.Count == 0) return;
            // Search results use their own id prefixes and do not append selected models, so only
            // matches are listed.
            if (vehicle) Checklist("vehs.", catalog, selected, label, g, x, top, w, 8, ref vehicleScroll, cap, false);
            else Checklist("skins.", catalog, selected, label, g, x, top, w, 8, ref skinScroll, cap, false);
        }

        static bool IsModel(string model, bool vehicle) {
            // unchecked makes hashes above int.MaxValue wrap to negative ints instead of throwing.
            int hash = unchecked((int)Gangs.ModelCatalog.HashOf(model));
            // Existence in the game's image is checked first, and only then the model type.
            if (!GTA.Native.Function.Call<bool>(GTA.Native.Hash.IS_MODEL_IN_CDIMAGE, hash)) return false;
            return GTA.Native.Function.Call<bool>(vehicle ? GTA.Native.Hash.IS_MODEL_A_VEHICLE : GTA.Native.Hash.IS_MODEL_A_PED, hash);
        }

        /// <summary>
        /// Every model is a checkbox — click toggles membership.
        /// <paramref name="appendSelected"/> keeps skins the lore list does not cover on screen (normal viewing) but
        /// is turned off while searching, so a query shows only what it matched.
        /// </summary>
        void Checklist(string prefix, System.Collections.Generic.IEnumerable<string> catalog, System.Collections.Generic.List<string> selected,
            Func<string, string> labelOf, Gangs.Gang g, float x, float y, float w, int visibleRows, ref int scroll, int limit, bool appendSelected = true) {
            // Models are laid out in two columns, so entry i sits in row i / 2 and column i % 2.
            var models = catalog.ToList();
            if (appendSelected) models.AddRange(selected.Where(m => !models.Contains(m)));

            float colW = (w - 12) / 2;
            // Rounds up, so 17 models need 9 rows.
            int rowsTotal = (models.Count + 1) / 2;
            // Each scroll row is identified by the first model in that row.
            Scroll(ref scroll, rowsTotal, visibleRows, i => prefix + models[i * 2], x, y, w, visibleRows * 36f);

            // At the limit, unchecked entries are dimmed and cannot be added, but checked ones can
            // still be removed.
            bool atLimit = selected.Count >= limit;
            for (int i = 0; i < models.Count; i++) {
                string m = models[i];
                string id = prefix + m;
                int row = i / 2, col = i % 2;
                // Only rows inside the scroll window are drawn; the rest get Ghost with their id.
                if (row < scroll || row >= scroll + visibleRows) { Ghost(id); continue; }
                float cx = x + col * (colW + 12), cy = y + (row - scroll) * 36f;
                bool on = selected.Contains(m);
                bool hit = Reg(id, cx, cy, colW, 36 - 4);
                float h = Anim(id, (Focused(id) || hit) ? 1 : 0);
                Gfx.Rect(cx, cy, colW, 36 - 4, Col.Lerp(Theme.Surface, Theme.SurfaceHi, h));
                if (h > 0.05f) Gfx.Frame(cx, cy, colW, 36 - 4, 1, Theme.Accent.Fade(h));
                // The 18-pixel checkbox is centred in the 32-high row, 7 below its top.
                float bx = cx + 10, by = cy + (36 - 4 - 18) / 2f;
                Gfx.Frame(bx, by, 18, 18, 2, on ? Col.Rgb(g.Color) : Theme.Dim);
                if (on) Gfx.Rect(bx + 5, by + 5, 8, 8, Col.Rgb(g.Color));
                string lbl = labelOf(m);
                Col textCol = on ? Theme.Text : (atLimit ? Theme.Dim : Theme.Muted);
                // The friendly name is what people read; the model is the small print beside it.
                Gfx.TextMid(Gfx.Fit(lbl, colW * 0.55f, 0.30f), cx + 38, cy + (36 - 4) / 2f, 0.30f, textCol);
                // The raw model name is printed only when its label differs from it.
                if (lbl != m) Gfx.TextMid(Gfx.Fit(m, colW * 0.36f, 0.24f), cx + colW - 10, cy + (36 - 4) / 2f, 0.24f, Theme.Dim, Align.Right);
                if (Activated(id, hit)) {
                    // A checked model is removed, and an unchecked one is added if there is room.
                    // Otherwise the error sound plays and continue skips the dirty mark and the
                    // confirmation sound.
                    if (on) selected.Remove(m);
                    else if (!atLimit) selected.Add(m);
                    else { Gfx.Sound("ERROR", "HUD_FRONTEND_DEFAULT_SOUNDSET"); continue; }
                    gw.MarkDirty();
                    // on still holds the state from before the click, so removal plays BACK and
                    // addition plays SELECT.
                    Gfx.Sound(on ? "BACK" : "SELECT", "HUD_FRONTEND_DEFAULT_SOUNDSET");
                }
            }
        }

        /// <summary>
        /// Weighs R, G and B as 3:6:1 out of 10, keeping the result within 0–255. Pure yellow
        /// 0xFFFF00 gives (765 + 1530) / 10 = 229, which counts as bright.
        /// </summary>
        static int Lum(int rgb) => (((rgb >> 16) & 0xFF) * 3 + ((rgb >> 8) & 0xFF) * 6 + (rgb & 0xFF)) / 10;

        /// <summary>One 0–255 channel as a slider.</summary>
        static bool ChannelSlider(string id, string label, float x, float y, float w, ref int v, Col fill) {
            Gfx.TextMid(label, x, y + 11, 0.30f, Theme.Muted);
            // The slider starts 24 in and leaves 60 at the right for the number, is bound to
            // 0–255, and its change flag is what ChannelSlider returns.
            bool c = Slider(id, x + 24, y, w - 84, 22, ref v, 0, 255, fill);
            Gfx.TextMid(v.ToString(), x + w, y + 11, 0.30f, Theme.Text, Align.Right);
            return c;
        }
    }
}

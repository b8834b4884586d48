/*
 * Draws the politics page and the district holdings panel as immediate-mode UI: every frame each
 * widget is drawn and its click is handled at once, calling straight into gw.Holdings and
 * gw.Politics. DrawPolitics draws the frame and tab strip, then dispatches to the pane for polTab.
 * The gangs and schemes tabs share PolGangList, which writes the selected gang into polGang;
 * GangCard then reads it. DrawPolitics re-validates polGang before any pane runs, so the panes can
 * rely on it. The menu fields polTab, polGang, polGangScroll and holdingsView carry state between
 * frames, and HoldingsPanel's back button clears holdingsView.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using StreetsOfLS.Core;
using StreetsOfLS.Gangs;

namespace StreetsOfLS.Ui
{
    public partial class Menu
    {
        /// <summary>
        /// Draws stash, laundering and building controls for district d, top to bottom, advancing
        /// py after each block. The catalogue rows and hover box are sized from whatever height is
        /// left.
        /// </summary>
        private void HoldingsPanel(float x, float y, float w, float h, int d)
        {
            var map = gw.Map; var hd = gw.Holdings; float py = y;
            var green = new Col(110, 210, 120, 255);

            Label(Loc.T("bld.stash"), x + 20, py); py += 24;
            Gfx.Text(string.Format("{0}: {1} {2}, ${3:N0}", Loc.T("bld.thisdistrict"), map.StashRes(d), Loc.T("eco.res"), map.StashMoney(d)),
                x + 20, py, 0.27f, Theme.Text); py += 24;
            Gfx.Text(string.Format("{0}: {1} {2}, ${3:N0}", Loc.T("bld.allgang"), hd.TotalStashRes, Loc.T("eco.res"), hd.TotalStashMoney),
                x + 20, py, 0.27f, Theme.Muted); py += 32;

            // Two button columns: a 20 px margin on each side and an 8 px gap, so w = 600 gives bw
            // = 276, with the second column starting at x + 304.
            float bw = (w - 48) / 2;
            // Move stash resources into the district.
            int room = 100 - map.Resources(d);
            // The label shows the smaller of 10, the room left under 100 and the stash, so a
            // district at 95 reads +5. MoveToDistrict is passed 10 either way.
            if (Ui.Button("hold.move", x + 20, py, bw, 40,
                $"{Loc.T("bld.move")} +{Math.Min(10, Math.Min(room, hd.TotalStashRes))}",
                BtnStyle.Primary, room > 0 && hd.TotalStashRes > 0))
                hd.MoveToDistrict(d, 10);
            // TakeMoney returns the amount taken, and the toast shows that figure rather than the
            // total read before the click.
            if (Ui.Button("hold.money", x + 28 + bw, py, bw, 40,
                $"{Loc.T("bld.takemoney")} ${hd.TotalStashMoney:N0}", enabled: hd.TotalStashMoney > 0))
            {
                int got = hd.TakeMoney();
                Toast.Show(Loc.T("bld.stash"), $"+${got:N0}", green);
            }
            py += 46;
            // The label prices a full 10 units. The toast uses the count SellStash actually
            // returns, so a stash of 4 reports 4 × SellPrice.
            if (Ui.Button("hold.sell", x + 20, py, bw, 40,
                $"{Loc.T("bld.sell")} 10 (+${10 * gw.S.SellPrice:N0})", enabled: hd.TotalStashRes >= 1))
            {
                int sold = hd.SellStash(10);
                Toast.Show(Loc.T("bld.sell"), $"{sold} {Loc.T("eco.res")}: +${sold * gw.S.SellPrice:N0}", green);
            }

            // Laundering turns money into district resources, up to a cap.
            int launderLeft = hd.LaunderLeft(d);
            // Capped by the remaining launder allowance and by district room: 4 left with room 30
            // gives want = 4. Enablement depends only on want, not on owning a laundry.
            int want = Math.Min(10, Math.Min(launderLeft, room));
            string ll = hd.Has(d, "laundry")
                ? $"{Loc.T("bld.launder")} ${want * gw.S.LaunderPrice:N0} > +{want}  ({launderLeft}/{gw.S.LaunderCap})"
                : Loc.T("bld.needlaundry");
            if (Ui.Button("hold.launder", x + 28 + bw, py, bw, 40, ll, enabled: want > 0))
            {
                // A non-null result from Launder is a reason string and is shown as a toast.
                var why = hd.Launder(d, want);
                if (why != null) Toast.Show(Loc.T("bld.launder"), why, Theme.Accent);
            }

            // Building catalogue.
            py += 56; Label($"{Loc.T("bld.buildings")}  {map.Buildings(d).Count}/{gw.S.MaxBuildings}", x + 20, py);
            py += 26;
            // Rows share the space above the hover box, capped at 42 px. With 300 px and
            // 10 defs each row gets 30.
            float rowH = Math.Min(42, (y + h - 60 - 96 - py) / Holdings.Defs.Length);
            // Collected during the loop and drawn once afterwards, so when rows overlap the last
            // hovered row wins.
            string hover = null;
            foreach (var b in Holdings.Defs)
            {
                bool has = map.HasBuilding(d, b.Id);
                // CantBuild is asked only for buildings not yet built. A row is clickable only
                // when it is unbuilt and has no reason against it.
                string why = has ? null : hd.CantBuild(d, b.Id);
                string lbltxt = has ? Loc.T("bld." + b.Id) + "  (" + Loc.T("bld.built") + ")"
                    : $"{Loc.T("bld." + b.Id)}  —  {hd.CostOf(b.Id)} {Loc.T("eco.res")}";
                if (Ui.Button("hold.b." + b.Id, x + 20, py, w - 40, rowH - 6, lbltxt,
                    has ? BtnStyle.Off : BtnStyle.Normal, !has && why == null))
                {
                    // A non-null result from Build is an error message, shown as a toast under the
                    // building's name.
                    string err = hd.Build(d, b.Id);
                    if (err != null) Toast.Show(Loc.T("bld." + b.Id), err, Theme.Accent);
                }
                if (Ui.Hover(x + 20, py, w - 40, rowH - 6))
                    hover = Loc.T("bld." + b.Id + ".d") + (why != null && !has ? "  (" + why + ")" : "");
                py += rowH;
            }
            // Same 60 + 96 px reserve used for rowH: the 84 px box sits at y + h − 150 and ends
            // above the back button at y + h − 54.
            float hy = y + h - 60 - 96 + 6;
            Gfx.Rect(x + 20, hy, w - 40, 84, Theme.SurfaceHi.WithAlpha(120));
            Gfx.Paragraph(hover ?? Loc.T("bld.hover"), x + 32, hy + 8, w - 64, 0.26f, hover != null ? Theme.Text : Theme.Dim);
            if (Ui.Button("hold.back", x + 20, y + h - 54, w - 40, 40, Loc.T("bld.back"), BtnStyle.Ghost))
                holdingsView = false;
        }

        /// <summary>
        /// Lists each gang that holds districts, with its district count and summed fighters,
        /// stopping once a row would pass y + h − 24. The finance line sits 34 px above the legend
        /// and is drawn only when the player's gang exists.
        /// </summary>
        private void Legend(float x, float y, float w, float h)
        {
            var map = gw.Map;
            if (gw.S.Find(gw.S.MyGangId) != null) GangHud.FinanceLine(gw, x + 20, y - 34, w - 40);
            Label(Loc.T("plan.legend"), x + 20, y);
            float yy = y + 26;
            foreach (var g in gw.S.Gangs)
            {
                var ds = map.DistrictsOf(g.Id, gw.S);
                if (ds.Count == 0) continue; // gangs without districts are not listed
                if (yy > y + h - 24) break;
                int fighters = ds.Sum(map.Fighters);
                Gfx.Rect(x + 20, yy + 4, 14, 14, Col.Rgb(g.Color));
                // Pact names on the ticker so you can see your own diplomacy working.
                string tag = g.Id == gw.S.MyGangId ? "" : PactTags(g.Id);
                // The own gang is named in its color with no tag. Others with pacts toward the
                // player are shown yellow with their pact tags, and the rest in plain text.
                Gfx.Text(Gfx.Fit(tag.Length > 0 ? g.Name + "  [" + tag + "]" : g.Name, w - 170, 0.28f),
                    x + 42, yy, 0.28f, g.Id == gw.S.MyGangId ? Col.Rgb(g.Color) : tag.Length > 0 ? new Col(242, 197, 17) : Theme.Text);
                Gfx.Text($"{ds.Count} / {fighters}", x + w - 20, yy, 0.28f, Theme.Muted, Align.Right);
                yy += 26;
            }
        }

        // ---------------------------------------------------------------
        // Politics page.

        private Politics Pol => gw.Politics;

        /// <summary>
        /// Draws a panel up to 1640 px wide and 960 tall, centred in the 1080-high virtual screen
        /// and shifted down by slide. The back button, an unloaded map or a missing player gang
        /// each end the frame early, before the tabs are drawn.
        /// </summary>
        private void DrawPolitics(float slide)
        {
            float w = Math.Min(Gfx.VW - 80, 1640), h = 960, pad = 32;
            float px = (Gfx.VW - w) / 2, py = (1080 - h) / 2 + slide;
            Panel(px, py, w, h);
            Tutorial.Saw("politics");

            if (BackButton(px + pad, py + 28)) return;
            Header(px + pad + 60, py + 28, w - 2 * pad - 60, Loc.T("hub.politics"),
                Loc.T("pol.subtitle"), Loc.T("hint.back"));

            // Authority bar.
            float ax = px + w - pad - 320, ay = py + 62;
            Gfx.Text($"{Loc.T("pol.authority")}: {Pol.Authority:0}", ax, ay, 0.32f, Theme.Text);
            Gfx.Rect(ax, ay + 30, 320, 8, Theme.Off);
            // The bar fills in proportion to Authority out of 100: an authority of 50 fills 160 of
            // 320 px.
            Gfx.Rect(ax, ay + 30, 320 * Pol.Authority / 100f, 8, new Col(242, 197, 17));

            if (!gw.Map.Loaded)
            {
                Gfx.Text(Loc.T("gw.offhint"), px + w / 2, py + h / 2, 0.4f, Theme.Muted, Align.Center);
                return;
            }
            if (gw.S.Find(gw.S.MyGangId) == null)
            {
                Gfx.Text(Loc.T("gw.pickgang"), px + w / 2, py + h / 2, 0.4f, Theme.Muted, Align.Center);
                return;
            }

            // The pending count is shown on the events tab label.
            int pend = Pol.D.Pending.Count;
            string[] tabs = { Loc.T("pol.tab.gangs"), Loc.T("pol.tab.schemes"), Loc.T("pol.tab.council"),
                              Loc.T("pol.tab.events") + (pend > 0 ? $" ({pend})" : ""),
                              Loc.T("pol.tab.relations") };
            float ty = py + 128, tw = 220f;
            for (int i = 0; i < tabs.Length; i++)
                // The event tab pulses while events are pending and it isn't open.
                if (Ui.Button("pol.tab." + i, px + pad + i * (tw + 8), ty, tw, 38, tabs[i],
                    polTab == i || (i == 3 && pend > 0 && polTab != 3 && Math.Sin(Ui.Time * 5) > 0) ? BtnStyle.Primary : BtnStyle.Off))
                { polTab = i; Ui.ResetFocus(); }

            float by = ty + 54, bh = py + h - pad - by, bw = w - 2 * pad;
            // Falls back to the first entry of AiGangs when the selection is unset, gone or the
            // player's own gang. It stays null when there are no other gangs.
            if (polGang == null || gw.S.Find(polGang) == null || polGang == gw.S.MyGangId)
                polGang = AiGangs().FirstOrDefault()?.Id;

            switch (polTab)
            {
                case 0: // GANGS: list + dossier
                    PolGangList(px + pad, by, 360, bh);
                    GangCard(px + pad + 380, by, bw - 380, bh); break;
                case 1: // SCHEMES
                    PolGangList(px + pad, by, 360, bh);
                    SchemesPane(px + pad + 380, by, bw - 380, bh); break;
                case 2: // COUNCIL
                    CouncilPane(px + pad, by, bw, bh); break;
                case 3: // EVENTS
                    EventsPane(px + pad, by, bw, bh); break;
                case 4: // RELATIONS
                    RelationsPane(px + pad, by, bw, bh); break;
            }
        }

        // ----- Who is at war with whom --------------------------------------

        private void RelationsPane(float x, float y, float w, float h)
        {
            // Only live gangs with land are listed. The player's gang is then forced to index 0,
            // inserted even if landless, so the player always comes first in both rows and
            // columns.
            var gangs = gw.S.Gangs.Where(g => !g.Eliminated && gw.Map.DistrictsOf(g.Id, gw.S).Count > 0).ToList();
            var myGang = gw.S.Find(gw.S.MyGangId);
            if (myGang != null && !gangs.Contains(myGang)) gangs.Insert(0, myGang);
            else if (myGang != null) { gangs.Remove(myGang); gangs.Insert(0, myGang); }
            if (gangs.Count == 0) return;

            // Header strip: the live coalition, if any.
            string tgt = Pol.CoalitionTarget;
            Gfx.Text(tgt != null
                ? $"{Loc.T("pol.coalition")}: {gw.S.Find(tgt)?.Name} ({Pol.CoalitionShare}% {Loc.T("pol.coalition.ofmap")})"
                : $"{Loc.T("pol.coalition.none")} ({gw.S.CoalitionPct}%)",
                x, y, 0.3f, tgt != null ? Theme.Accent : Theme.Muted);

            float top = y + 40;
            float rowLbl = 250;
            int n = gangs.Count;
            // Columns are capped at 110 px: w = 1576 with 6 gangs gives (1576 − 250) / 6 ≈ 221, so
            // 110 is used. Rows split the height minus 150 among n gangs plus the header row,
            // capped at 54.
            float colW = Math.Min(110, (w - rowLbl) / n);
            float rowH = Math.Min(54, (h - 150) / (n + 1));

            // Column headers — colors so rows and columns can be cross-read.
            for (int i = 0; i < n; i++)
            {
                var col = gangs[i];
                float cx = x + rowLbl + i * colW;
                Gfx.Rect(cx + 4, top, colW - 8, 6, Col.Rgb(col.Color));
                Gfx.Text(Gfx.Fit(col.Name, colW - 8, 0.22f), cx + colW / 2, top + 12, 0.22f, Theme.Text, Align.Center);
            }
            float gy = top + rowH;

            var wars = gw.Map.Wars; // live front lines
            for (int r = 0; r < n; r++)
            {
                var g = gangs[r];
                float gv = gy + r * rowH;
                Gfx.Rect(x, gv + 4, 6, rowH - 8, Col.Rgb(g.Color));
                Gfx.TextMid(Gfx.Fit(g.Name, rowLbl - 24, 0.28f), x + 16, gv + rowH / 2, 0.28f,
                    g.Id == gw.S.MyGangId ? new Col(242, 197, 17) : Theme.Text);

                for (int c = 0; c < n; c++)
                {
                    var o = gangs[c];
                    float cx = x + rowLbl + c * colW;
                    if (g == o) { Gfx.Rect(cx + 2, gv + 2, colW - 4, rowH - 4, Theme.Off); continue; }

                    // Opinion: red to green.
                    int op = Pol.Opinion(g.Id, o.Id);
                    // Shade strength scales with |op|: −50 blends halfway from the neutral gray
                    // toward red.
                    float mix = Math.Abs(op) / 100f;
                    var cell = op >= 0 ? Col.Lerp(new Col(30, 34, 42), new Col(40, 120, 60), mix)
                                       : Col.Lerp(new Col(30, 34, 42), new Col(140, 40, 40), mix);
                    Gfx.Rect(cx + 2, gv + 2, colW - 4, rowH - 4, cell);

                    // Pact or war tag lives in the cell itself.
                    string tag = "";
                    // Only one tag fits, chosen in this order: alliance, vassal, non-aggression,
                    // truce, tribute. A live war in either direction overrides all of them.
                    if (Pol.PactOf(g.Id, o.Id, "alliance") != null) tag = Loc.T("pol.tag.alliance");
                    else if (Pol.PactOf(g.Id, o.Id, "vassal") != null) tag = Loc.T("pol.tag.roof");
                    else if (Pol.PactOf(g.Id, o.Id, "nap") != null) tag = Loc.T("pol.tag.nap");
                    else if (Pol.PactOf(g.Id, o.Id, "truce") != null) tag = Loc.T("pol.tag.truce");
                    else if (Pol.PactOf(g.Id, o.Id, "tribute") != null) tag = "$";
                    bool fighting = wars.Any(wr => (wr.Attacker == g.Id && wr.Defender == o.Id) || (wr.Attacker == o.Id && wr.Defender == g.Id));
                    if (fighting) tag = Loc.T("pol.tag.war");

                    // When a tag is present the number moves 10 px left to make room for the
                    // right-aligned tag.
                    Gfx.TextMid(SignedInt(op), cx + colW / 2 - (tag != "" ? 10 : 0), gv + rowH / 2, 0.26f,
                        OpinionColor(op), Align.Center);
                    if (tag != "")
                        Gfx.TextMid(tag, cx + colW - 10, gv + rowH / 2, 0.24f, fighting ? Theme.Accent : new Col(242, 197, 17), Align.Right);

                    // Outlines each cell whose column is the coalition target, skipping the
                    // target's own row.
                    if (o.Id == tgt && g.Id != tgt) Gfx.Frame(cx + 2, gv + 2, colW - 4, rowH - 4, 1, Theme.Accent);
                }
            }
            Gfx.Paragraph(string.Format(Loc.T("pol.rel.legend"), gw.S.FriendOpinion),
                x, gy + n * rowH + 16, w, 0.25f, Theme.Dim);
        }

        // Every gang except the player's, eliminated and landless ones last.
        private List<Gang> AiGangs() => gw.S.Gangs.Where(g => g.Id != gw.S.MyGangId)
            .OrderBy(g => g.Eliminated).ThenBy(g => gw.Map.DistrictsOf(g.Id, gw.S).Count == 0).ToList();

        /// <summary>
        /// ±25 are the thresholds. Anything between them stays in the plain text color.
        /// </summary>
        private static Col OpinionColor(int op) => op >= 25 ? new Col(90, 210, 110) : op <= -25 ? new Col(235, 80, 80) : Theme.Text;
        /// <summary>
        /// Zero and negatives print as ToString gives them; only positives get a plus sign.
        /// </summary>
        private static string SignedInt(int v) => v > 0 ? "+" + v : v.ToString();

        // Pacts between a gang and the player's gang, as compact ticker text.
        private string PactTags(string g)
        {
            string mine = gw.S.MyGangId; var tags = new List<string>();
            foreach (var p in Pol.PactsOf(g).Where(p => p.Has(mine)))
            {
                string kind = p.Kind;
                if (p.Kind == "tribute") kind = p.A == mine ? "tribute.pay" : "tribute.get";
                if (p.Kind == "vassal") kind = p.A == mine ? "vassal.mine" : "vassal.theirs";
                string t = Loc.T("pact." + kind);
                // Timed pacts show the remaining time divided by 60 and rounded up: 90 left gives
                // 1.5, shown as 2.
                if (p.Until > 0) t += $" {Math.Ceiling((p.Until - gw.S.PlayTime) / 60)}{Loc.T("set.min")}";
                tags.Add(t);
            }
            return string.Join(" · ", tags);
        }

        /// <summary>
        /// Rows are 74 px apart and 68 px tall. vis is the number that fit, at least 1, and
        /// scrolling is driven by polGangScroll.
        /// </summary>
        private void PolGangList(float x, float y, float w, float h)
        {
            var gangs = AiGangs();
            int vis = Math.Max(1, (int)(h / 74));
            Ui.Scroll(ref polGangScroll, gangs.Count, vis, i => "pol.g." + gangs[i].Id, x, y, w, vis * 74);
            for (int i = 0; i < gangs.Count; i++)
            {
                var gg = gangs[i]; var key = "pol.g." + gg.Id;
                // Rows outside the scroll window are not drawn; their key is only passed to
                // Ui.Ghost.
                if (i < polGangScroll || i >= polGangScroll + vis) { Ui.Ghost(key); continue; }
                // A gang counts as dead when eliminated or when it holds no districts. Dead gangs
                // are drawn dimmed with a faded color strip.
                float iy = y + (i - polGangScroll) * 74; bool dead = gg.Eliminated || gw.Map.DistrictsOf(gg.Id, gw.S).Count == 0;
                bool hot = Ui.Reg(key, x, iy, w, 68), on = polGang == gg.Id;
                float hv = Ui.Anim(key, (on || Ui.Focused(key)) || hot ? 1f : 0f);
                Gfx.Rect(x, iy, w, 68, Col.Lerp(Theme.Surface, Theme.SurfaceHi, hv));
                Gfx.Rect(x, iy, 5, 68, Col.Rgb(gg.Color, dead ? 80 : 255));
                if (on) Gfx.Frame(x, iy, w, 68, 1, Theme.Accent);
                Gfx.Text(Gfx.Fit(gg.Name, w - 110, 0.34f), x + 18, iy + 8, 0.34f, dead ? Theme.Dim : Col.Rgb(gg.Color));
                int op = Pol.Opinion(gg.Id, gw.S.MyGangId);
                Gfx.Text(SignedInt(op), x + w - 14, iy + 8, 0.36f,
                    dead ? Theme.Dim : OpinionColor(op), Align.Right);
                // Pacts first, otherwise the leader's name.
                string sub = dead ? Loc.T("dip.gone") : PactTags(gg.Id);
                if (sub.Length == 0) sub = Pol.LeaderOf(gg.Id)?.Name ?? "";
                Gfx.Text(Gfx.Fit(sub, w - 32, 0.25f), x + 18, iy + 40, 0.25f, Theme.Muted);
                // Selecting a different gang updates polGang and plays a sound. Re-activating the
                // current one does nothing.
                if (Ui.Activated(key, hot) && polGang != gg.Id)
                { polGang = gg.Id; Gfx.Sound("SELECT", "HUD_FRONTEND_DEFAULT_SOUNDSET"); }
            }
        }

        // The leader's portrait, or a question mark when there is none.
        private void LeaderPortrait(string gang, float x, float y, float s)
        {
            // The dark square is drawn first so the portrait or the "?" sits on a background.
            Gfx.Rect(x, y, s, s, new Col(18, 21, 28));
            var ld = Pol.LeaderOf(gang);
            // The portrait key combines gang id and leader name. A missing leader or a null path
            // falls through to the "?".
            string path = ld != null ? Portraits.Get("leader." + gang + "." + ld.Name, ld.Model, null) : null;
            if (path != null) Gfx.Sprite(path, path, x, y, s, s);
            else Gfx.TextMid("?", x + s / 2, y + s / 2, 0.8f, Theme.Dim, Align.Center, 4);
        }

        /// <summary>
        /// The left column shows the leader, traits, holdings, opinion and its reasons. The right
        /// column lays out the diplomacy options returned by Pol.Options as a two-column button
        /// grid.
        /// </summary>
        private void GangCard(float x, float y, float w, float h)
        {
            var gg = gw.S.Find(polGang); Gfx.Rect(x, y, w, h, Theme.Surface);
            if (gg == null) return; string mine = gw.S.MyGangId;
            Gfx.Rect(x, y, w, 4, Col.Rgb(gg.Color));
            // Portrait + bio on the left, diplomacy on the right.
            float lw = Math.Min(520, w * 0.44f); float px = x + 20, py = y + 20;
            LeaderPortrait(gg.Id, px, py, 120);
            var ld = Pol.LeaderOf(gg.Id);
            Gfx.Text(Gfx.Fit(gg.Name, lw - 150, 0.5f), px + 136, py - 2, 0.5f, Col.Rgb(gg.Color), Align.Left, 4);
            Gfx.Text(Loc.T("pol.leader").ToUpperInvariant(), px + 136, py + 44, 0.24f, Theme.Dim);
            Gfx.Paragraph(ld?.Name ?? "?", px + 136, py + 62, lw - 150, 0.32f, Theme.Text);

            // Without intel only the first trait and a rounded resource count are shown.
            bool know = Pol.Intel(gg.Id); float iy = py + 136;
            Label(Loc.T("pol.traits"), px, iy); iy += 26;
            if (ld != null) for (int i = 0; i < ld.Traits.Count; i++)
            {
                // Without intel only trait 0 is revealed; later ones print as "???" and have no
                // description.
                bool seen = know || i == 0;
                Gfx.Text(seen ? Loc.T("tr." + ld.Traits[i]) : "???", px, iy, 0.3f, seen ? Theme.Text : Theme.Dim);
                if (seen) Gfx.Text(Gfx.Fit(Loc.T("tr." + ld.Traits[i] + ".d"), lw - 190, 0.24f),
                    px + 170, iy + 3, 0.24f, Theme.Muted);
                iy += 28;
            }
            if (!know) { Gfx.Text(Loc.T("pol.nointel"), px, iy, 0.24f, Theme.Dim); iy += 24; }
            iy += 8;
            int res = gw.Map.TotalResources(gg.Id, gw.S), ds = gw.Map.DistrictsOf(gg.Id, gw.S).Count;
            // Without intel the count is rounded to tens: 47 shows as 50. Math.Round rounds halves
            // to even, so 45 shows as 40.
            string resShow = know ? res.ToString() : $"{Loc.T("pol.approx")} {(int)(Math.Round(res / 10.0) * 10)}";
            Gfx.Text($"{Loc.T("plan.resources")}: {resShow}    {Loc.T("gw.districts")}: {ds}",
                px, iy, 0.28f, Theme.Muted);
            iy += 34;

            int op = Pol.Opinion(gg.Id, mine);
            Label(Loc.T("pol.opinion"), px, iy); Gfx.Text(SignedInt(op), px + lw - 20, iy - 6, 0.46f, OpinionColor(op), Align.Right, 4);
            iy += 30;
            // At most nine reasons are shown, and fewer if they would reach y + h − 70.
            foreach (var (why, d) in Pol.Reasons(gg.Id, mine).Take(9))
            {
                if (iy > y + h - 70) break;
                Gfx.Text(Gfx.Fit(why, lw - 90, 0.26f), px, iy, 0.26f, Theme.Muted);
                // Each delta is tripled before coloring, so a reason of ±9 or more gets the
                // opinion colors, while ±8 (24) stays plain.
                Gfx.Text(SignedInt(d), px + lw - 20, iy, 0.26f, OpinionColor(d * 3), Align.Right);
                iy += 24;
            }

            // Active pacts — tags say "you owe" / "they owe".
            string pacts = PactTags(gg.Id);
            if (pacts.Length > 0)
                Gfx.Paragraph(pacts, px, y + h - 50, lw - 20, 0.28f, new Col(242, 197, 17));

            // Diplomacy.
            float dx = x + lw + 30; float colW = (w - lw - 50 - 12) / 2;
            Label(Loc.T("pol.diplomacy"), dx, y + 20);
            var opts = Pol.Options(gg.Id);
            float by = y + 48, bh = 40;
            // (Count + 1) / 2 is the number of grid rows, rounded up: 7 options give 4 rows. The
            // rows share h − 70, capped at 48 px.
            float rowH = Math.Min(48, (h - 70) / Math.Max(1, (opts.Count + 1) / 2));
            for (int i = 0; i < opts.Count; i++)
            {
                var o = opts[i]; float ox = dx + (i % 2) * (colW + 12), oy = by + (i / 2) * rowH;
                // A non-null Why both disables the button and replaces the cost and chance text. A
                // negative Chance means no chance is shown, and without intel the chance is
                // rounded to tens.
                string why = o.Why ?? JoinNonEmpty(o.Cost > 0 ? $"{o.Cost} {Loc.T("eco.res")}" : null,
                    o.Chance >= 0 ? know ? $"{Loc.T("pol.chance")} {o.Chance}%" : $"{Loc.T("pol.chance")} {Loc.T("pol.approx")} {(int)(Math.Round(o.Chance / 10.0) * 10)}%" : null);
                if (Ui.Button("dip." + gg.Id + "." + o.Id, ox, oy, colW, bh,
                    o.Label + (why.Length > 0 ? "  (" + why + ")" : ""),
                    o.Hostile ? BtnStyle.Danger : BtnStyle.Normal, o.Why == null))
                    Pol.Act(gg.Id, o.Id);
            }
        }

        /// <summary>
        /// Drops null and empty parts, so when both are missing the result is "" and the button
        /// label gets no parentheses.
        /// </summary>
        private static string JoinNonEmpty(params string[] parts) =>
            string.Join(", ", parts.Where(p => !string.IsNullOrEmpty(p)));
    }
}

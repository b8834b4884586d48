/*
 * Draws the world map pane of the menu and the panels beside it, turning world coordinates into
 * screen pixels through camX, camY and mapScale; MapControls, MapInput and FitMap all read or
 * change those same fields. DrawMap paints from the back layer forward, so borders, badges and the
 * player marker sit on top of the land. The territory editor runs the same map pipeline in paint
 * mode, with a gang brush list. Outside paint mode, DistrictPanel shows the selected district, or
 * the hovered one, with its stats and actions. With neither, it falls back to the cash summary and
 * legend. selectedDistrict, hoverDistrict, paintMode, paintGang and holdingsView carry state
 * between these methods from frame to frame.
 */
using System;
using System.Drawing;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using StreetsOfLS.Core;
using StreetsOfLS.Gangs;
using Control = GTA.Control;

namespace StreetsOfLS.Ui
{
    public partial class Menu
    {
        /// <summary>
        /// Renders one frame of the map into the pane at (mx, my) with size mw by mh.
        /// </summary>
        private void DrawMap(float mx, float my, float mw, float mh)
        {
            // The pane centre shows world point (camX, camY); one world unit spans mapScale
            // pixels.
            float cx = mx + mw / 2f, cy = my + mh / 2f;
            float SX(float wx) => cx + (wx - camX) * mapScale;
            // World Y grows upward and screen Y grows downward, so Y is flipped. With cy = 500,
            // camY = 100 and mapScale = 0.5, world Y 300 lands at 500 - 100 = 400 px.
            float SY(float wy) => cy - (wy - camY) * mapScale;
            // Water fills the whole pane first and land is painted over it. Because of the Y flip,
            // each land rect passes SY(Y2) as its top edge and SY(Y1) as its bottom.
            Gfx.Rect(mx, my, mw, mh, Water);

            // Land, clipped to the map pane.
            foreach (var r in landRects) ClippedRect(SX(r.X1), SY(r.Y2), SX(r.X2), SY(r.Y1), mx, my, mw, mh, r.C);

            // Federal districts flash in the federals' colour.
            foreach (var fd in gw.S.FedDistricts)
                foreach (var z in gw.Map.DistrictZones(fd))
                    ClippedRect(SX(z.X1), SY(z.Y2), SX(z.X2), SY(z.Y1), mx, my, mw, mh, gw.Feds.FlashColour);

            var map = gw.Map;
            // Above 0.3 px per unit, borders between districts with the same owner are drawn too.
            // Below it, they are dropped unless selected or hovered.
            bool showIdle = mapScale > 0.3f;       // zoomed out, only owned borders survive
            int drawn = 0;
            int sel = selectedDistrict, hov = hoverDistrict;
            // Each border is a segment from p1 to p2 between districts a and b.
            foreach (var (p1, p2, a, b) in map.DistrictBorders())
            {
                // Borders touching a district with no cached centre are skipped entirely.
                if (!districtCenters.ContainsKey(a) || !districtCenters.ContainsKey(b)) continue;
                // True whenever the two sides' owners differ, including an owned district next to
                // an unowned one, whose owner is "".
                bool owned = map.DistrictOwner(a) != map.DistrictOwner(b);
                bool hit = a == sel || b == sel, hv = a == hov || b == hov;
                // Selection and hover keep a border visible at any zoom.
                if (!owned && !showIdle && !hit && !hv) continue;

                // Colour priority runs selected, then hovered, then owner boundary, then idle.
                Col c = hit ? Theme.Text
                    : hv ? new Col(220, 225, 235, 200)
                    : owned ? new Col(8, 10, 14, 230)          // the ink line
                    : new Col(0, 0, 0, 70);                     // idle border, faint
                // Thickness follows the same priority: 3 px selected, 2 px owner boundary or
                // hovered, 1 px idle.
                float th = hit ? 3f : (owned || hv) ? 2f : 1f;

                // Segments clipped entirely out of the pane return false and do not count toward
                // the cap.
                if (!Segment(SX(p1.X), SY(p1.Y), SX(p2.X), SY(p2.Y), th, c, mx, my, mw, mh)) continue;
                // At most 1200 visible segments are drawn per frame; the loop stops after that.
                if (++drawn > 1200) break;
            }

            // area labels once zoomed in enough
            if (mapScale > 0.05f)
                foreach (var (name, lp) in areaLabels)
                {
                    float sx = SX(lp.X), sy = SY(lp.Y);
                    // Labels within 40 px of the left or right edge, or 14 px of the top or
                    // bottom, are skipped so centred text stays inside the pane.
                    if (sx < mx + 40f || sx > mx + mw - 40f || sy < my + 14f || sy > my + mh - 14f) continue;
                    Gfx.Text(name.ToUpperInvariant(), sx, sy - 18f, 0.24f, new Col(200, 205, 215, 120), Align.Center);
                }

            // Who's in a district right now: an alarm pulse if a war is live there, else its fighter count.
            float pulse = 0.5f + 0.5f * (float)Math.Sin(Ui.Time * 6f);
            // This assumes at most one war per district, since ToDictionary throws on a duplicate
            // key.
            var wars = map.Wars.ToDictionary(w => w.District);
            // Only districts with a cached centre get a marker.
            foreach (var kv in districtCenters)
            {
                int d = kv.Key;
                var c = kv.Value;
                string own = map.DistrictOwner(d);
                bool isWar = wars.ContainsKey(d);
                // an unowned district without a war shows nothing
                if (own == "" && !isWar) continue;
                float sx = SX(c.X), sy = SY(c.Y);
                // A 16 px side margin and a 12 px top/bottom margin keep the badges inside the
                // pane.
                if (sx < mx + 16f || sx > mx + mw - 16f || sy < my + 12f || sy > my + mh - 12f) continue;

                if (isWar)
                {
                    // pulse runs from 0 to 1, so the war square's alpha swings between 120 and
                    // 240.
                    Gfx.Rect(sx - 15f, sy - 15f, 30f, 30f, Theme.Accent.WithAlpha((int)(120 + 120 * pulse)));
                    Gfx.TextMid("!", sx, sy, 0.5f, Theme.Text, Align.Center, 4);
                    continue;
                }
                string n = map.Fighters(d).ToString();
                // The badge is the count's text width plus 10 px padding, centred on the
                // district's centre point.
                float bw = Gfx.TextWidth(n, 0.28f) + 10f;
                Gfx.Rect(sx - bw / 2f, sy - 10f, bw, 20f, new Col(10, 12, 16, 190));
                Gfx.TextMid(n, sx, sy, 0.28f, Theme.Text, Align.Center);
            }

            // The player: a pulsing marker.
            Ped p = Game.Player.Character;
            // The player marker is drawn only while the player's character exists.
            if (p != null && p.Exists())
            {
                float px = SX(p.Position.X), py = SY(p.Position.Y);
                // The marker is placed only when its centre is strictly inside the pane.
                if (px > mx && px < mx + mw && py > my && py < my + mh)
                {
                    // The outer ring's half-size pulses between 10 and 16 px, so it spans 20 to 32
                    // px.
                    float s = 10f + 6f * pulse;
                    Gfx.Frame(px - s, py - s, s * 2, s * 2, 2f, Theme.Text.WithAlpha(150));
                    Gfx.Rect(px - 6, py - 6, 12, 12, Theme.Accent);
                    Gfx.Frame(px - 6, py - 6, 12, 12, 2f, Theme.Text);
                }
            }

            // With a pad, a crosshair marks the map's centre.
            if (Pad.Active)
            {
                // Four 10 px bars leave an 8 px gap around the pane centre, from -4 to +4 px on
                // each axis.
                float hx = mx + mw / 2f, hy = my + mh / 2f;
                Col c = Ui.Focused("map.view") ? Theme.Text : Theme.Text.WithAlpha(120);
                Gfx.Rect(hx - 14f, hy - 1f, 10f, 2f, c); Gfx.Rect(hx + 4f, hy - 1f, 10f, 2f, c);
                Gfx.Rect(hx - 1f, hy - 14f, 2f, 10f, c); Gfx.Rect(hx - 1f, hy + 4f, 2f, 10f, c);
            }
            // The pane frame turns 2 px and accent-coloured only when a pad is active and the map
            // view has focus.
            Gfx.Frame(mx, my, mw, mh, Ui.Focused("map.view") && Pad.Active ? 2f : 1f,
                Ui.Focused("map.view") && Pad.Active ? Theme.Accent : Theme.Border);
        }

        /// <summary>A rect clipped to the map's drawing area — keeps the fills off the nav column.</summary>
        private static void ClippedRect(float x1, float y1, float x2, float y2,
                                        float mx, float my, float mw, float mh, Col c)
        {
            // The result is the intersection of the rect with the pane; nothing is drawn when it
            // is empty. A rect from x 50 to 200 in a pane from 100 to 300 becomes 100 to 200.
            float a = Math.Max(x1, mx), b = Math.Max(y1, my);
            float d = Math.Min(x2, mx + mw), e = Math.Min(y2, my + mh);
            if (d > a && e > b) Gfx.Rect(a, b, d - a, e - b, c);
        }

        /// <summary>A clipped axis-aligned segment; the border data is plenty straight.</summary>
        private static bool Segment(float x1, float y1, float x2, float y2, float t, Col c,
                                    float mx, float my, float mw, float mh)
        {
            // Ends within 0.01 px in X count as vertical. Anything else is drawn as horizontal at
            // y1, so a diagonal segment would not follow its slope.
            if (Math.Abs(x1 - x2) < 0.01f)                      // vertical
            {
                float a = Math.Max(Math.Min(y1, y2), my), b = Math.Min(Math.Max(y1, y2), my + mh);
                // Returns false when the line lies outside the pane across its thickness axis, or
                // when clipping leaves no length.
                if (x1 < mx || x1 > mx + mw || b <= a) return false;
                // The line is centred on its path, offset by half its thickness.
                Gfx.Rect(x1 - t / 2f, a, t, b - a, c);
            }
            else
            {
                float a = Math.Max(Math.Min(x1, x2), mx), b = Math.Min(Math.Max(x1, x2), mx + mw);
                if (y1 < my || y1 > my + mh || b <= a) return false;
                Gfx.Rect(a, y1 - t / 2f, b - a, t, c);
            }
            return true;
        }

        /// <summary>
        /// Draws the zoom and camera buttons along the pane's bottom-left, plus the cash button
        /// outside paint mode.
        /// </summary>
        private void MapControls(float mx, float my, float mw, float mh)
        {
            // The row sits 54 px above the pane bottom. The hover strip checked below spans 364 px
            // for +, -, me and all (40+8+40+8+130+8+130). Outside paint mode it widens to 582 px
            // to take in the 210 px cash button at 372.
            float bx = mx + 14f, by = my + mh - 54f;
            // A click on these buttons is theirs: it neither selects nor paints the district under them.
            if (pressing && Ui.MouseClicked && Ui.Hover(bx, by, paintMode ? 364f : 582f, 40f)) pressing = false;
            // Each step zooms by a factor of 1.4, capped at MaxScale; zooming out is floored at
            // MinScale for this pane size.
            if (Ui.Button("map.zin", bx, by, 40f, 40f, "+", BtnStyle.Normal, true, 0.45f))
                mapScale = Math.Min(MaxScale, mapScale * 1.4f);
            if (Ui.Button("map.zout", bx + 48f, by, 40f, 40f, "-", BtnStyle.Normal, true, 0.45f))
                mapScale = Math.Max(MinScale(mw, mh), mapScale / 1.4f);
            // Centring on the player does nothing when the character is missing.
            if (Ui.Button("map.me", bx + 96, by, 130f, 40f, Loc.T("plan.me"), BtnStyle.Normal, true, 0.3f) &&
                Game.Player.Character is Ped p && p.Exists())
            {
                camX = p.Position.X; camY = p.Position.Y;
                // Zoom is raised to at least 0.25 so the player's surroundings are readable, and
                // never lowered.
                mapScale = Math.Max(mapScale, 0.25f);
            }
            if (Ui.Button("map.all", bx + 234f, by, 130f, 40f, Loc.T("plan.all"), BtnStyle.Normal, true, 0.3f))
                FitMap(mw, mh, true);

            // Paint mode shows its own hint and returns before the cash button, which keeps the
            // shorter hover strip above accurate.
            if (paintMode)
            {
                Gfx.Text(Loc.T(Pad.Active ? "terr.maphint.pad" : "terr.maphint"), mx + mw - 14, my + mh - 30, 0.24f,
                         new Col(200, 205, 215, 150), Align.Right);
                return;
            }

            // Collect the cash, right where the territory lives.
            int cash = gw.S.CashBox;
            // The button is disabled while the cash box is empty.
            if (Ui.Button("map.cash", bx + 372f, by, 210f, 40f,
                string.Format("{0} ${1:N0}", Loc.T("cash.take"), cash), BtnStyle.Primary, cash > 0, 0.28f))
            {
                // CollectCash returns the amount taken, which the toast shows next to the hourly
                // rate.
                int g = gw.Economy.CollectCash();
                Toast.Show(Loc.T("cash.title"), string.Format("+${0:N0}", g),
                    new Col(110, 210, 120, 255),
                    string.Format("${0:N0} / {1}", gw.Economy.IncomePerHour, Loc.T("cash.hour")));
            }

            Gfx.Text(Loc.T(Pad.Active ? "plan.hint.pad" : "plan.hint"), mx + mw - 14, my + mh - 30, 0.24f,
                     new Col(200, 205, 215, 150), Align.Right);
        }


        // ------------------------------------------------------- territory editor ---

        /// <summary>
        /// The territory editor, as its own screen: the map and a brush panel.
        /// </summary>
        private void DrawTerritoryEditor(float slide)
        {
            // The panel is at most 1720 px wide and 960 px tall, centred against a 1080 px height.
            // slide shifts it vertically.
            float w = Math.Min(Gfx.VW - 80f, 1720f), h = 960f, pad = 32f;
            float x = (Gfx.VW - w) / 2f, y = (1080f - h) / 2f + slide;
            Panel(x, y, w, h);
            // A back press this frame ends drawing at once.
            if (BackButton(x + pad, y + 28f)) return;
            Header(x + pad + 60f, y + 28f, w - 2 * pad - 60f, Loc.T("terr.title"), Loc.T("terr.subtitle"), Loc.T("hint.back"));

            // Without a loaded map, only a notice is drawn.
            if (!gw.Map.Loaded) { Gfx.Text(Loc.T("gw.terr.nomap"), x + w / 2, y + h / 2f, 0.4f, Theme.Muted, Align.Center); return; }
            // paintMode is set on every frame the editor draws, before MapControls reads it.
            paintMode = true;

            // Same pane, controls and pan/zoom as the main map, but the
            // rail is a brush instead of a view switch.
            float px = x + pad, py = y + 130f;
            // The map pane leaves room for the 380 px brush panel and a 24 px gap.
            float pw = w - 2 * pad - 380 - 24, ph = h - 130 - pad;
            // The cache is rebuilt before fitting and drawing, so both work from current district
            // data.
            RebuildMapCache();
            if (!mapFitted) FitMap(pw, ph, true);
            // Input runs before drawing, so this frame's pan, zoom and paint show at once. The
            // controls come after the map so they draw over it.
            MapInput(px, py, pw, ph);
            DrawMap(px, py, pw, ph);
            MapControls(px, py, pw, ph);

            BrushPanel(x + w - pad - 380, py, 380, ph);
        }

        /// <summary>
        /// Lists one brush per gang plus a neutral brush, with each brush's district count and the
        /// hovered district's owner.
        /// </summary>
        private void BrushPanel(float x, float y, float w, float h)
        {
            Gfx.Rect(x, y, w, h, Theme.Surface);
            var map = gw.Map;
            float yy = y + 18f;
            Gfx.Text(Loc.T("terr.brush").ToUpperInvariant(), x + 20, yy, 0.26f, Theme.Dim);
            yy += 30f;

            // Gangs, then a brush to make a district neutral again.
            var brushes = gw.S.Gangs.Select(g => (id: g.Id, name: g.Name, col: Col.Rgb(g.Color, 255))).ToList();
            // The neutral brush uses the empty id, the same value DistrictOwner reports for an
            // unowned district.
            brushes.Add(("", Loc.T("gw.terr.neutral"), Theme.Off));

            foreach (var b in brushes)
            {
                // The neutral brush's UI id ends in "-" instead of an empty suffix.
                string id = "terr.brush." + (b.id == "" ? "-" : b.id);
                // A null paintGang counts as "", so the neutral brush shows as selected until a
                // gang is picked.
                bool on = (paintGang ?? "") == b.id;
                var r = Ui.Reg(id, x + 12, yy, w - 24, 38f);
                // The highlight eases toward 1 when selected, 0.5 when focused or hovered, and 0
                // otherwise.
                float t = Ui.Anim(id, on ? 1f : (Ui.Focused(id) || r ? 0.5f : 0f), 14f);
                Gfx.Rect(x + 12, yy, w - 24, 38f, Col.Lerp(Theme.Panel.WithAlpha(140), Theme.SurfaceHi, t));
                if (on) Gfx.Frame(x + 12, yy, w - 24, 38f, 2f, b.col);
                Gfx.Rect(x + 22, yy + 9, 20f, 20f, b.col);

                // districts in LIVE territory, so federal no-gang districts never count as held
                int n = b.id == ""
                    ? map.DistrictIds.Count(d => map.DistrictActive(d, gw.S) && map.DistrictOwner(d) == "")
                    : map.DistrictsOf(b.id, gw.S).Count;
                // Names are fitted to the panel width minus room for the swatch and count.
                Gfx.TextMid(Gfx.Fit(b.name, w - 140, 0.30f), x + 52, yy + 19, 0.30f, on ? Theme.Text : Theme.Muted);
                Gfx.TextMid(n.ToString(), x + w - 24, yy + 19, 0.28f, Theme.Dim, Align.Right);

                // Activation sets the brush that map painting will use.
                if (Ui.Activated(id, r)) { paintGang = b.id; Gfx.Sound("SELECT", "HUD_FRONTEND_DEFAULT_SOUNDSET"); }
                yy += 44f;
                // The list stops once it comes within 150 px of the bottom, clear of the hover box
                // at h - 120.
                if (yy > y + h - 150) break;
            }

            // What the cursor is on, and who owns it.
            if (hoverDistrict != 0)
            {
                // The hover readout sits in the bottom 120 px, under a divider line.
                float qy = y + h - 120;
                Gfx.Rect(x + 12, qy, w - 24, 1f, Theme.Border);
                // Find on an unowned district's "" owner is expected to give null, which shows the
                // neutral label in muted colour.
                var who = gw.S.Find(map.DistrictOwner(hoverDistrict));
                Gfx.Text(Gfx.Fit(map.AreaName(hoverDistrict), w - 40, 0.4f, 4), x + 20, qy + 14, 0.4f, Theme.Text, Align.Left, 4);
                Gfx.Text(Gfx.Fit(who?.Name ?? Loc.T("gw.terr.neutral"), w - 40, 0.30f),
                         x + 20, qy + 60, 0.30f, who != null ? Col.Rgb(who.Color, 255) : Theme.Muted);
            }
        }

        /// <summary>
        /// Shows the selected district, falling back to the hovered one, with the cash panel and
        /// legend when neither exists.
        /// </summary>
        private void DistrictPanel(float x, float y, float w, float h)
        {
            Gfx.Rect(x, y, w, h, Theme.Surface);
            int d = selectedDistrict != 0 ? selectedDistrict : hoverDistrict;
            var map = gw.Map;
            float yy = y + 20f;
            // d is 0 only when nothing is selected or hovered.
            if (d == 0)
            {
                yy += Gfx.Paragraph(Loc.T("plan.pick"), x + 20, yy, w - 40, 0.32f, Theme.Muted) + 20f;
                CashPanel(x, yy, w);
                Legend(x, y + h - 300, w, 300);
                return;
            }
            else
            {
                string owner = map.DistrictOwner(d);
                var g = gw.S.Find(owner);
                Col gc = g != null ? Col.Rgb(g.Color, 255) : Theme.Muted;
                Gfx.Rect(x, y, w, 4f, gc);
                Gfx.Text(Loc.T("plan.district").ToUpperInvariant() + $"  #{d}", x + 20, yy, 0.26f, Theme.Dim);
                yy += 22f;
                yy += Gfx.Paragraph(map.AreaName(d), x + 20, yy, w - 40, 0.62f, Theme.Text, 4) + 8f;

                // owner line: a colour square + the gang's name
                Gfx.Rect(x + 20, yy + 4f, 18f, 18f, gc);
                Gfx.Text(Gfx.Fit(g?.Name ?? Loc.T("plan.neutral"), w - 70, 0.36f), x + 48, yy, 0.36f, g != null ? gc : Theme.Text);
                yy += 40f;

                // The holdings list takes over the rest of the panel.
                if (holdingsView && selectedDistrict == d && owner == gw.S.MyGangId && owner != "")
                {
                    HoldingsPanel(x, yy, w, (y + h) - yy, d);
                    return;
                }
                // Showing a hovered district instead of the selected one clears holdingsView.
                if (selectedDistrict != d) holdingsView = false;

                // Resources run from 0 to 100 and drive both the figure and the bar.
                int res = map.Resources(d);
                Label(Loc.T("plan.resources"), x + 20, yy);
                Gfx.Text($"{res}/100", x + w - 20, yy, 0.28f, Theme.Text, Align.Right);
                yy += 24f;
                Gfx.Rect(x + 20, yy, w - 40, 10f, Theme.Off);
                // The fill width is scaled by res/100. With w = 400 and res = 25, that gives 360 *
                // 0.25 = 90 px.
                Gfx.Rect(x + 20, yy, (w - 40) * res / 100f, 10f, g != null ? gc : Theme.Dim);
                yy += 24f;

                Label(Loc.T("plan.fighters"), x + 20, yy);
                Gfx.Text($"{map.Fighters(d)} / {map.MaxFightersOf(d)}", x + w - 20, yy, 0.28f, Theme.Text, Align.Right);
                yy += 34f;

                string me = gw.S.MyGangId;
                var war = map.Wars.FirstOrDefault(wr => wr.District == d);
                string status;
                Col sc = Theme.Text;
                // A live war takes priority, then neutral, mine and enemy, in that order.
                if (war != null) { status = Loc.T("plan.war") + ": " + gw.S.Find(war.Attacker)?.Name + " > " + gw.S.Find(war.Defender)?.Name; sc = Theme.Accent; }
                else if (g == null) status = Loc.T("plan.status.neutral");
                else if (owner == me) status = Loc.T("plan.status.mine");
                else status = Loc.T("plan.status.enemy");
                yy += Gfx.Paragraph(status, x + 20, yy, w - 40, 0.30f, sc) + 10f;

                // Area and distance, so a big zone reads as big before you send anyone to it.
                // Distance is from wherever YOU stand.
                float km = map.DistrictZones(d).Sum(z => z.Area) / 1e6f;
                // The distance is in 2D, from the district's centre to the player's X/Y, divided
                // by 1000. It shows "-" when there is no character. The size above is the summed
                // zone area divided by 1e6, so 2,500,000 reads 2.50.
                var pp = Game.Player.Character;
                string dist = pp != null && pp.Exists()
                    ? string.Format("{0:0.0} {1}", map.DistrictCenter(d).DistanceTo(new Vector2(pp.Position.X, pp.Position.Y)) / 1000f, Loc.T("plan.km"))
                    : "-";
                Gfx.Text(string.Format("{0}: {1:0.00} {2}    {3}: {4}", Loc.T("plan.size"), km, Loc.T("plan.km2"), Loc.T("plan.distance"), dist),
                         x + 20, yy, 0.26f, Theme.Muted);
                yy += 40f;

                Label(Loc.T("plan.actions"), x + 20, yy);
                yy += 28f;

                // A waypoint to the district's centre.
                if (Ui.Button("plan.route", x + 20, yy, w - 40, 44f, Loc.T("plan.route"), BtnStyle.Primary,
                              selectedDistrict != 0, 0.32f))
                {
                    var c = map.DistrictCenter(d);
                    // The waypoint goes to the district centre.
                    Function.Call(Hash.SET_NEW_WAYPOINT, c.X, c.Y);
                }
                yy += 52f;

                // Your own district: its buildings, and resources to buy.
                if (owner == me && g != null && selectedDistrict != 0)
                {
                    string bl = Loc.T("bld.title") + string.Format("  ({0}/{1})", map.Buildings(d).Count, gw.S.MaxBuildings);
                    if (Ui.Button("plan.holdings", x + 20, yy, w - 40, 44f, bl, BtnStyle.Normal, true, 0.30f))
                        holdingsView = true;
                    yy += 52f;
                    // Purchases are capped at 5 points and at the room left to 100. At 97, can is
                    // 3; at 100, it is 0, so the label reads full and the button is disabled.
                    int can = Math.Min(5, 100 - map.Resources(d));
                    string buyLbl = can > 0
                        ? $"{Loc.T("cash.buy")} +{can}  (${can * gw.S.ResourceBuyPrice:N0})"
                        : Loc.T("cost.full");
                    if (Ui.Button("plan.buyres", x + 20, yy, w - 40, 44f, buyLbl, BtnStyle.Normal, can > 0, 0.28f))
                    {
                        // BuyResources returns null on success or an error message, which picks
                        // the toast's text and colour.
                        string err = gw.Economy.BuyResources(d, can);
                        Toast.Show(Loc.T("cash.buy"), err ?? $"+{can} {Loc.T("eco.res")}", err != null ? Theme.Accent : new Col(110, 210, 120, 255));
                    }
                    yy += 52f;
                }

                // A war you're in, or a district you're defending against the feds: possess from here.
                if (war != null && (war.Attacker == me || war.Defender == me)
                    || gw.Feds.DefendingDistrict == d)
                {
                    // The button shows only when possession is available for this district from
                    // the current zone. Pressing it closes the menu before starting.
                    if (gw.Possession.Available(gw.CurrentZone) == d &&
                        Ui.Button("plan.possess", x + 20, yy, w - 40, 44f, Loc.T("pos.hint") + "  (" + Pad.Show(gw.S.PossessKey) + ")", BtnStyle.Danger, true, 0.30f))
                    { Close(); gw.Possession.Start(d); }
                    // Space is reserved only when the button was actually drawn.
                    if (gw.Possession.Available(gw.CurrentZone) == d) yy += 52f;
                }

                // Every mission kind, disabled with the reason when it can't start.
                if (g != null && owner != me && selectedDistrict != 0)
                    foreach (MissionKind k in Enum.GetValues(typeof(MissionKind)))
                    {
                        // CantStart returns null when the mission can start; otherwise its reason
                        // is shown and the button is disabled.
                        string why = gw.Missions.CantStart(k, d);
                        string lbl = Missions.Title(k) + (why != null ? "  (" + why + ")" : "");
                        if (Ui.Button("plan.act." + k, x + 20, yy, w - 40, 40f, lbl, BtnStyle.Normal, why == null, 0.28f))
                        {
                            // The menu closes before the mission starts.
                            Close(); gw.Missions.Start(k, d);
                        }
                        yy += 46f;
                    }

                // The strike power, on an enemy district once it's unlocked.
                if (g != null && owner != me && selectedDistrict != 0 && Powers != null && Powers.Unlocked("strike"))
                {
                    string why = Powers.CantUse("strike");
                    string lbl = Loc.T("pw.strike") + (why != null ? "  (" + why + ")" : "");
                    if (Ui.Button("plan.strike", x + 20, yy, w - 40, 40f, lbl, BtnStyle.Danger,
                                  why == null, 0.28f))
                    {
                        // Use receives the district id as a string and returns an error message,
                        // or null on success.
                        string err = Powers.Use("strike", d.ToString());
                        if (err != null) Toast.Show(Loc.T("pw.strike"), err, Theme.Accent);
                    }
                    yy += 46f;
                }
            }

            // The legend is added below a selected district only when more than 360 px of panel
            // remain.
            if (selectedDistrict != 0 && h - (yy - y) > 360) Legend(x, y + h - 300, w, 300);
        }

        /// <summary>
        /// The side panel with nothing selected: the income figures and the collect button.
        /// </summary>
        private void CashPanel(float x, float y, float w)
        {
            // Shows the cash summary and collect button; layout advances through the y parameter.
            var s = gw.S;
            Col green = new Col(110, 210, 120, 255);
            // Each Line call draws a key/value row and moves the shared y down 28 px.
            void Line(string key, string value, Col vc)
            {
                Gfx.Text(Loc.T(key), x + 20, y, 0.28f, Theme.Muted);
                Gfx.Text(value, x + w - 20, y, 0.28f, vc, Align.Right);
                y += 28f;
            }
            Label(Loc.T("cash.title"), x + 20, y); y += 28f;

            // Without a gang id, the district count is 0 instead of a lookup.
            int mine = string.IsNullOrEmpty(s.MyGangId) ? 0 : gw.Map.DistrictsOf(s.MyGangId, s).Count;
            Line("cash.districts", mine.ToString(), Theme.Text);
            Line("cash.rate", $"${gw.Economy.IncomePerHour:N0} / {Loc.T("cash.hour")}", green);
            Line("cash.box", $"${s.CashBox:N0}", s.CashBox > 0 ? green : Theme.Text);
            Line("cash.total", $"${s.CashEarned:N0}", Theme.Text);
            y += 6f;

            // The button is disabled while the cash box is empty.
            if (Ui.Button("plan.cash", x + 20, y, w - 40, 44f, $"{Loc.T("cash.take")}  ${s.CashBox:N0}", BtnStyle.Primary, s.CashBox > 0, 0.30f))
            {
                int g = gw.Economy.CollectCash();
                Toast.Show(Loc.T("cash.title"), string.Format("+${0:N0}", g), green);
            }
            // The hint sits 54 px below the button's top, just under its 44 px height.
            Gfx.Paragraph(Loc.T("cash.hint"), x + 20, y + 54f, w - 40, 0.24f, Theme.Dim);
        }
    }
}

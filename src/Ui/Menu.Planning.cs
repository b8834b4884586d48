/*
 * Draws the territory planning screen: a pannable, zoomable map of active zones tinted by owning
 * gang, with a district panel beside it. Each frame the cached rectangles, labels and bounds are
 * rebuilt only when the map revision or world territories change. The camera is fitted once, then
 * mouse or gamepad input is applied, and then the map is drawn. Input and drawing share the camera
 * fields camX, camY and mapScale, plus the hover and selected district ids, where zero means no
 * district.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using StreetsOfLS.Core;
using StreetsOfLS.Gangs;

namespace StreetsOfLS.Ui
{
    /// <summary>The planning map view.</summary>
    public partial class Menu
    {
        private void DrawPlanning(float slide)
        {
            // Clearing paint mode makes a click in this view select a district instead of
            // assigning it an owner, since MapInput branches on this flag.
            paintMode = false;
            // The panel is at most 1720 wide and leaves 40 on each side of the virtual width. Its
            // 960 height is centred in the 1080-high virtual screen and shifted by the slide
            // offset.
            float w = Math.Min(Gfx.VW - 80f, 1720f), h = 960f, pad = 32f;
            float px = (Gfx.VW - w) / 2f, py = (1080f - h) / 2f + slide;
            Panel(px, py, w, h);
            // A back press ends the frame here, so nothing else is drawn or handled after leaving
            // the view.
            if (BackButton(px + pad, py + 28f)) return;
            Header(px + pad + 60f, py + 28f, w - 2 * pad - 60f, Loc.T("hub.planning"),
                Loc.T("plan.subtitle"), Loc.T("hint.back"));
            // Without loaded map data there are no zones to cache or bound, so only a hint is
            // shown.
            if (!gw.Map.Loaded)
            {
                Gfx.Text(Loc.T("gw.offhint"), px + w / 2f, py + h / 2f, 0.4f, Theme.Muted,
                    Align.Center);
                return;
            }
            float mx = px + pad, my = py + 130f;
            // The map takes the width left after the 380-wide district panel and a 24 gap.
            float mw = w - 2 * pad - 380f - 24f, mh = h - 130f - pad;

            // The cache must come first because FitMap, MinScale and the pad clamp read the bounds
            // it computes. Input runs before drawing so a pan or zoom shows in the same frame.
            RebuildMapCache();
            // Fitting stops once mapFitted is set, so the user's later pans and zooms are kept
            // across frames.
            if (!mapFitted) FitMap(mw, mh, true);
            MapInput(mx, my, mw, mh);
            DrawMap(mx, my, mw, mh);
            MapControls(mx, my, mw, mh);
            DistrictPanel(px + w - pad - 380f, my, 380f, mh);
        }
        private void RebuildMapCache()
        {
            var map = gw.Map;
            if (cacheRevision == map.Revision && cacheWorld == gw.S.WorldTerritories) return;
            cacheRevision = map.Revision;
            cacheWorld = gw.S.WorldTerritories;

            landRects.Clear();
            List<Zone> active = map.AllZones.Where(z => Territory.Active(z, gw.S)).ToList();
            foreach (var group in active.GroupBy(z => z.Gang))
            {
                Gang g = gw.S.Find(group.Key);
                // A group whose gang id is not found keeps the plain land colour; a known gang
                // blends 72% of the way toward its colour.
                Col tint = g == null ? Land : Col.Lerp(Land, Col.Rgb(g.Color), 0.72f);
                foreach (var r in Territory.MergedRects(group.ToList(), float.MaxValue))
                    landRects.Add((r.X1, r.Y1, r.X2, r.Y2, tint));
            }

            // Click targets per district; one name per city area.
            districtCenters.Clear();
            foreach (int d in map.DistrictIds)
                if (map.DistrictActive(d, gw.S)) districtCenters[d] = map.DistrictCenter(d);

            areaLabels.Clear();
            foreach (var area in active.GroupBy(z => z.Code))
            {
                // Zones without a code, and those with the ocean code, get no name.
                if (string.IsNullOrEmpty(area.Key) || area.Key == "OCEANA") continue;
                float total = area.Sum(z => z.Area);
                if (total < 400000f) continue;                  // don't letter every block
                // The label sits at the area-weighted centre. Zones of area 300000 at x 0 and
                // 100000 at x 400 give a total of 400000 and x = 40000000 / 400000 = 100.
                var c = new Vector2(area.Sum(z => z.Center.X * z.Area) / total,
                                    area.Sum(z => z.Center.Y * z.Area) / total);
                string n = Game.GetLocalizedString(area.Key);
                // When the game has no text for the code, the empty or literal NULL result is
                // replaced by the raw code.
                areaLabels.Add((string.IsNullOrEmpty(n) || n == "NULL" ? area.Key : n, c));
            }

            boundsX1 = active.Min(z => z.X1); boundsX2 = active.Max(z => z.X2);
            boundsY1 = active.Min(z => z.Y1); boundsY2 = active.Max(z => z.Y2);
        }
        private void FitMap(float mw, float mh, bool all)
        {
            camX = (boundsX1 + boundsX2) / 2f;
            camY = (boundsY1 + boundsY2) / 2f;
            // The scale is screen units per world unit, taken from the tighter axis so the whole
            // bounds fit, with a 4% margin. A 1000 by 800 view over bounds of 10000 by 4000 gives
            // min(0.1, 0.2) × 0.96 = 0.096.
            mapScale = Math.Min(mw / (boundsX2 - boundsX1), mh / (boundsY2 - boundsY1)) * 0.96f;
            mapFitted = true;
        }
        private float MinScale(float mw, float mh)
        {
            // Zooming out stops at 60% of the scale at which the bounds exactly fill the tighter
            // axis.
            return Math.Min(mw / (boundsX2 - boundsX1), mh / (boundsY2 - boundsY1)) * 0.6f;
        }

        private void MapInput(float mx, float my, float mw, float mh)
        {
            Ui.Reg("map.view", mx, my, mw, mh);
            bool pad = Pad.Active;
            // Mouse hover is ignored while a gamepad is active; the gamepad path uses the view
            // centre as its cursor.
            bool over = Ui.Hover(mx, my, mw, mh) && !Ui.Blocked && !pad;
            float cx = mx + mw / 2f, cy = my + mh / 2f;

            if (pad && !Ui.Blocked && !Ui.Passive) PadMap(mw, mh);

            if (over && Ui.Wheel != 0)
            {
                // Screen y grows down while world y grows up, hence the opposite signs. The world
                // point under the cursor is found before the scale changes, and the camera is
                // moved afterwards so that point stays under the cursor. Each wheel step
                // multiplies the scale by 1.25, kept within MinScale and MaxScale.
                float wx = camX + (Ui.MX - cx) / mapScale, wy = camY - (Ui.MY - cy) / mapScale;
                mapScale = Math.Max(MinScale(mw, mh), Math.Min(MaxScale, mapScale * (float)Math.Pow(1.25, Ui.Wheel)));
                camX = wx - (Ui.MX - cx) / mapScale;
                camY = wy + (Ui.MY - cy) / mapScale;
            }
            if (over && Ui.MouseClicked)
            { pressing = true; dragging = false; pressX = Ui.MX; pressY = Ui.MY; dragCamX = camX; dragCamY = camY; }
            if (pressing && Ui.MouseHeld)
            {
                float ddx = Ui.MX - pressX, ddy = Ui.MY - pressY;
                // A drag starts only after the cursor moves more than 5 units (25 squared), so a
                // slightly shaky click still counts as a click.
                if (!dragging && ddx * ddx + ddy * ddy > 25f) dragging = true;
                if (dragging) { camX = dragCamX - ddx / mapScale; camY = dragCamY + ddy / mapScale; }
            }
            else if (pressing)
            {
                // A release without a drag counts as a click. It acts on hoverDistrict from the
                // previous frame, because the hover is recomputed only further down.
                if (!dragging && paintMode)
                {
                    // A null paint gang counts as an empty owner id. A district that already has
                    // the target owner is left alone, with no sound.
                    if (hoverDistrict != 0 && gw.Map.DistrictOwner(hoverDistrict) != (paintGang ?? ""))
                    {
                        gw.AssignDistrict(hoverDistrict, paintGang ?? "");
                        Gfx.Sound("SELECT", "HUD_FRONTEND_DEFAULT_SOUNDSET");
                    }
                }
                else if (!dragging)
                {
                    selectedDistrict = hoverDistrict;
                    // Clicking outside any district clears the selection and plays the back sound.
                    Gfx.Sound(selectedDistrict != 0 ? "SELECT" : "BACK", "HUD_FRONTEND_DEFAULT_SOUNDSET");
                }
                pressing = dragging = false;
            }
            hoverDistrict = 0;
            if (over)
            {
                float wx = camX + (Ui.MX - cx) / mapScale, wy = camY - (Ui.MY - cy) / mapScale;
                Zone z = gw.Map.ZoneAt(new Vector3(wx, wy, 0), gw.S);
                if (z != null) hoverDistrict = z.District;
            }
            else if (pad)
            {
                // Cursor locked to centre - the focused district is the selection.
                Zone z = gw.Map.ZoneAt(new Vector3(camX, camY, 0f), gw.S);
                if (z != null) hoverDistrict = z.District;
                if (Ui.Activated("map.view", false))
                {
                    if (paintMode)
                    {
                        if (hoverDistrict != 0 && gw.Map.DistrictOwner(hoverDistrict) != (paintGang ?? ""))
                        {
                            gw.AssignDistrict(hoverDistrict, paintGang ?? "");
                            Gfx.Sound("SELECT", "HUD_FRONTEND_DEFAULT_SOUNDSET");
                        }
                    }
                    else
                    {
                        selectedDistrict = hoverDistrict;
                        Gfx.Sound(selectedDistrict != 0 ? "SELECT" : "BACK", "HUD_FRONTEND_DEFAULT_SOUNDSET");
                    }
                }
            }
            if (selectedDistrict != 0 && !gw.Map.DistrictActive(selectedDistrict, gw.S))
                selectedDistrict = 0;       // switched worlds under an open panel
        }
        private void PadMap(float mw, float mh)
        {
            // Frame time is capped at 0.1 seconds so a hitch can't throw the camera far.
            float dt = Math.Min(0.1f, Ui.LastDt);
            float lx = Function.Call<float>(Hash.GET_DISABLED_CONTROL_NORMAL, 2, 195);
            float ly = Function.Call<float>(Hash.GET_DISABLED_CONTROL_NORMAL, 2, 196);
            if (Math.Abs(lx) < 0.15f) lx = 0f;
            if (Math.Abs(ly) < 0.15f) ly = 0f;
            // Full deflection pans 700 screen units per second, divided by the scale to give world
            // units. Pushing the stick down lowers world y.
            camX += lx * 700f * dt / mapScale;
            camY -= ly * 700f * dt / mapScale;
            // Zoom: a stick axis plus two buttons.
            float z = -Function.Call<float>(Hash.GET_DISABLED_CONTROL_NORMAL, 2, 198);
            if (Math.Abs(z) < 0.2f) z = 0f;
            if (Pad.Pressed(208)) z += 1f;          // zoom in
            if (Pad.Pressed(207)) z -= 1f;          // zoom out
            // Zoom is exponential in time: holding zoom in (z = 1) for a 0.05 second frame
            // multiplies the scale by 2.2^0.05, about 1.04, and one second gives 2.2.
            if (z != 0f)
                mapScale = Math.Max(MinScale(mw, mh),
                    Math.Min(MaxScale, mapScale * (float)Math.Pow(2.2, z * dt)));
            // Only the gamepad path keeps the camera centre inside the zone bounds.
            camX = Math.Max(boundsX1, Math.Min(boundsX2, camX));
            camY = Math.Max(boundsY1, Math.Min(boundsY2, camY));
        }
    }
}

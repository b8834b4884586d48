/*
 * Draws the menu's home hub, the reset confirmation dialog, the Extras pages and the
 * online-traffic catalog editor. Each routine runs once per frame and paints and handles input in
 * the same pass. Widgets register a hit area with Ui.Reg, ease a highlight value with Ui.Anim and
 * fire their action through Ui.Activated. State that must outlive a frame lives in menu fields:
 * resetStep for the reset dialog, extSelected for the Extras selection shared by all three
 * sections, and otQuery and otScroll for the editor. resetStep runs 0 (closed), then 1 (first
 * confirm), then 2 (final confirm that performs the wipe).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Native;
using GTA.UI;
using StreetsOfLS.Core;
using StreetsOfLS.Gangs;
using StreetsOfLS.Items;
using StreetsOfLS.Jobs;
using StreetsOfLS.Property;
using Screen = GTA.UI.Screen;

namespace StreetsOfLS.Ui
{
    public partial class Menu
    {
        // ---------------- Home ----------------

        void DrawHome(float slide)
        {
            // The 1040-wide panel is centred in the virtual width, and slide moves the whole panel
            // vertically.
            float x = (Gfx.VW - 1040) / 2, y = 205 + slide;
            Gfx.Rect(x, y, 1040, 670, Theme.Panel);
            Gfx.Rect(x, y, 1040, 2, Theme.Accent.WithAlpha(160));
            // The || stops early, so the logo is not drawn at all while the reset dialog is open,
            // and the text header is used instead. The text header is also the fallback whenever
            // Icons.Draw reports that the logo could not be drawn.
            if (resetStep > 0 || !Icons.Draw("logo", x + 40, y + 26, 362.60355f, LogoH, 1f))
            {
                Header(x + 40, y + 34, 960,
                    Loc.T("mod.title"), Loc.T("mod.subtitle"), Loc.T("hint.close"));
            }
            else
            {
                LogoSubtitle(x + 40, y + 26);
                PadHint(Loc.T("hint.close"), x + 1040 - 40, y + 46);
            }

            // Tiles are 225 by 222 with a 20 gap in a four-column grid placed 150 below the panel
            // top.
            float cw = 225, ch = 222;
            float gy = y + 150;
            for (int i = 0; i < TileCount; i++)
            {
                // Tile i sits at column i % 4 and row i / 4. For example, i = 5 gives column 1 and
                // row 1, which is x + 40 + 245 across and gy + 242 down.
                float tx = x + 40 + (i % 4) * (cw + 20), ty = gy + (i / 4) * (ch + 20);
                // The index fixes each tile's role: 0 is the Gang War card, 1 to 4 are feature
                // cards and any higher index is a locked placeholder. The inventory tile clears
                // inventoryDirect before it navigates.
                if (i == 0) GangWarTile(tx, ty, cw, ch);
                else if (i == 1) FeatureTile("tile.inv", "02", Loc.T("inv.title"), Loc.T("inv.desc"),
                    tx, ty, cw, ch, () => { inventoryDirect = false; Go(Page.Inventory); }, false);
                else if (i == 2) FeatureTile("tile.ach", "03", Loc.T("ach.title"),
                    Loc.T("ach.desc") + "  " + Stats.EarnedCount + "/" + Stats.All.Length, tx, ty, cw, ch, () => Go(Page.Achievements), false);
                else if (i == 3) FeatureTile("tile.extras", "04", Loc.T("ext.title"), Loc.T("ext.desc"), tx, ty, cw, ch, () => Go(Page.Extras), false);
                else if (i == 4) FeatureTile("tile.settings", "05", Loc.T("mset.title"), Loc.T("mset.desc"), tx, ty, cw, ch, () => Go(Page.ModSettings), true);
                else LockedTile(i, tx, ty, cw, ch);
            }

            // The credit text is built from fixed text plus the localized author string, and is
            // placed below the tile grid.
            string credit = "EMPIRE: SINGLEPLAYER OVERHAUL  Beta 0.7.0  —  " + Loc.T("mod.author");
            if (Pad.Active)
            {
                // With a pad, the menu key is drawn as button icons followed by the credit line.
                string spec = Pad.Spec(gw.S.MenuKey);
                // To centre the icons and the text as one line, their widths are measured first.
                // The total width is keyW, a 14 gap and restW.
                float keyW = Ui.PadIconsWidth(spec, 22), restW = Gfx.TextWidth("—  " + credit, 0.26f);
                // hx is the left edge that centres that total. For example, keyW 60 and restW 500
                // give hx = x + (1040 - 574) / 2 = x + 233.
                float hx = x + (1040 - keyW - 14 - restW) / 2;
                // The button icons are placed 11 below the text's y, at size 22.
                Ui.PadIcons(spec, hx, y + 670 - 34 + 11, 22);
                Gfx.Text("—  " + credit, hx + keyW + 14, y + 670 - 34, 0.26f, Theme.Dim);
            }
            else Gfx.Text(gw.S.MenuKey + "  —  " + credit, x + 520, y + 670 - 34, 0.26f, Theme.Dim, Align.Center);
            // The trash button sits in the bottom-right corner. Setting resetStep to 1 opens the
            // first confirmation step, and focus is reset so that input starts fresh in the
            // dialog.
            if (TrashButton("home.reset", x + 1040 - 40 - 44, y + 670 - 62, 44, 44)) { resetStep = 1; Ui.ResetFocus(); }
        }

        // Flat custom-drawn trash can: lid + handle + body with three slats.
        bool TrashButton(string id, float x, float y, float w, float h)
        {
            // Ui.Reg registers the square and reports whether the pointer is over it. The same id
            // drives the animation and the activation.
            bool hot = Ui.Reg(id, x, y, w, h);
            // hv eases toward 1 while the button is focused or hovered, at rate 14. It blends
            // every colour below from idle toward the reddish hover tint.
            float hv = Ui.Anim(id, Ui.Focused(id) || hot ? 1f : 0f, 14);
            Gfx.Rect(x, y, w, h, Col.Lerp(Theme.Surface, new Col(70, 28, 32), hv));
            Gfx.Frame(x, y, w, h, 1, Col.Lerp(Theme.Border, Theme.Accent, hv));
            Col c = Col.Lerp(Theme.Muted, Theme.Text, hv);
            float cx = x + w / 2, iy = y + 11;
            Gfx.Rect(cx - 4, iy, 8, 3, c);                 // handle
            Gfx.Rect(cx - 11, iy + 3, 22, 3, c);           // lid
            Gfx.Rect(cx - 8, iy + 8, 16, 15, c);           // body
            // bg repeats the button's background colour. The slats are gaps cut into the can body
            // by painting bars in that colour.
            Col bg = Col.Lerp(Theme.Surface, new Col(70, 28, 32), hv);
            // i runs over -1, 0 and 1, which puts 2-wide slats at cx - 5.5, cx - 1 and cx + 3.5.
            // They are 9 tall from iy + 11, so they stay inside the body, which spans cx ± 8 and
            // iy + 8 to iy + 23.
            for (int i = -1; i <= 1; i++) Gfx.Rect(cx + i * 4.5f - 1, iy + 11, 2, 9, bg);
            // The sound plays only in the frame the button activates, and that same flag is
            // returned to the caller.
            bool fire = Ui.Activated(id, hot);
            if (fire) Gfx.Sound("SELECT", "HUD_FRONTEND_DEFAULT_SOUNDSET");
            return fire;
        }

        // Themed tooltip card pinned where the mouse is, sized and word-wrapped to fit.
        static void DrawTooltip(string text)
        {
            const float width = 560, pad = 14, padY = 10;
            // The card fits the text's one-line width but is capped at 560, plus 14 padding on
            // each side. For example, text 300 wide gives w = 328.
            float w = Math.Min(width, Gfx.TextWidth(text, 0.3f)) + pad * 2;
            // The height is the number of wrapped lines at the inner width times the line advance,
            // plus 10 padding at the top and bottom.
            float h = Gfx.Wrap(text, w - pad * 2, 0.3f).Count * Gfx.LineAdvance(0.3f) + padY * 2;
            // The card is placed right of and below the cursor, but pulled left so its right edge
            // stays 8 inside the screen.
            float x = Math.Min(Ui.MX + 18, Gfx.VW - w - 8), y = Ui.MY + 24;
            // If the card would pass 8 above the bottom of the 1080-high frame, it flips to sit
            // above the cursor instead.
            if (y + h > 1080 - 8) y = Ui.MY - h - 12;
            // The draw order is raised so the card paints over the rest of the menu. It is set
            // back to 4 after drawing.
            Function.Call(Hash.SET_SCRIPT_GFX_DRAW_ORDER, 7);
            Gfx.Rect(x, y, w, h, new Col(8, 10, 14, 250));
            Gfx.Frame(x, y, w, h, 1, Theme.Accent);
            Gfx.Paragraph(text, x + pad, y + padY - 4, w - pad * 2, 0.3f, Theme.Text);
            // The drawn rectangle is recorded in tooltipBox.
            tooltipBox = (x, y, w, h);
            Function.Call(Hash.SET_SCRIPT_GFX_DRAW_ORDER, 4);
        }

        // ---------------- Reset ----------------

        void DrawResetDialog()
        {
            // The dialog is 640 by 360, centred horizontally, with its top fixed at 360.
            float w = 640, h = 360, x = (Gfx.VW - w) / 2, y = 360;
            // A translucent black layer over the whole screen dims the menu behind the dialog.
            Gfx.Rect(0, 0, Gfx.VW, 1080, new Col(0, 0, 0, 150));
            Gfx.Rect(x, y, w, h, Theme.Panel.WithAlpha(255));
            Gfx.Rect(x, y, w, 3, Theme.Accent);
            bool second = resetStep == 2;
            bool diff = pendingDifficulty != null;
            bool layout = pendingLayout != null;
            // On the first step, a pending difficulty change takes priority for the title and
            // body, then a pending layout change, then the generic first-step text. The second
            // step always uses the generic final-warning text.
            string title = diff && !second ? Loc.T("diff.change") + ": " + Difficulty.Name(pendingDifficulty)
                : layout && !second ? Loc.T("layout.change")
                : Loc.T(second ? "reset.title2" : "reset.title1");
            string body = diff && !second ? Loc.T("diff.change.body")
                : layout && !second ? Loc.T("layout.change.body")
                : Loc.T(second ? "reset.body2" : "reset.body1");
            Gfx.Text(title, x + 36, y + 26, 0.62f, Theme.Text, Align.Left, 4);
            Gfx.Paragraph(body, x + 36, y + 86, w - 72, 0.32f, Theme.Muted);
            float bw = 220, bh = 48;
            float by = y + h - bh - 30;
            // Cancel closes the dialog and drops both pending changes, so a later plain reset
            // cannot apply them.
            if (Ui.Button("reset.cancel", x + 36, by, bw, bh, Loc.T("reset.cancel"), BtnStyle.Normal, true, 0.34f))
            {
                resetStep = 0; pendingDifficulty = null; pendingLayout = null; Ui.ResetFocus(); return;
            }
            // Appending resetStep gives the second-step confirm its own widget id, separate from
            // the first-step confirm drawn in the same place.
            if (Ui.Button("reset.ok" + resetStep, x + w - 36 - bw, by, bw, bh,
                    Loc.T(second ? "reset.ok2" : "reset.ok1"), BtnStyle.Danger, true, 0.34f))
            {
                // The first confirm only advances to the second step, and the return skips the
                // wipe in this frame.
                if (!second) { resetStep = 2; Ui.ResetFocus(); return; }
                resetStep = 0;
                // Subsystems that may not exist are shut down or reset through ?. before the gang
                // war state is rebuilt.
                Powers?.Shutdown();
                Jobs?.Reset();
                Estate?.Reset();
                pendingLayout?.Invoke(); // new zone/district sizes before the war regrids
                // The layout is logged before pendingLayout is cleared, and it reads the settings
                // the invoked action has just applied.
                if (pendingLayout != null) Log.Write($"Territory layout changed: zones {gw.S.ZoneMin:0}-{gw.S.ZoneMax:0} m, districts {gw.S.DistrictSize} m.");
                pendingLayout = null;
                gw.ResetAll(pendingDifficulty); // difficulty, if changed, with the same wipe
                items.Reset();
                Stats.Reset();
                // The difficulty is logged while pendingDifficulty still holds the value that was
                // passed to ResetAll.
                if (pendingDifficulty != null) Log.Write("Difficulty changed to " + pendingDifficulty + ".");
                pendingDifficulty = null;
                // Menu state that pointed into the old data is cleared: the selected gang and the
                // gang and skin list scroll positions.
                selectedGang = null;
                gangScroll = skinScroll = 0;
                Ui.ResetFocus();
                Toast.Show(Loc.T("reset.done1"), Loc.T("reset.done2"));
            }
        }

        // ---------------- Gang War ----------------

        // Hub card for the Gang War with its own on/off switch; it opens the
        // Gang War page.
        void GangWarTile(float x, float y, float w, float h)
        {
            float tw = 58, th = 28;
            float tx = x + w - tw - 16, ty = y + 16;
            // The whole card is a hit area, and the switch gets a hover box padded by 6 on every
            // side.
            bool hot = Ui.Reg("tile.gw", x, y, w, h);
            bool toggleHover = Ui.Hover(tx - 6, ty - 6, tw + 12, th + 12);
            // The card's highlight is suppressed while the pointer is over the switch, so the two
            // do not light up together.
            float hv = Ui.Anim("tile.gw", Ui.Focused("tile.gw") || (hot && !toggleHover) ? 1f : 0f, 14);
            Gfx.Rect(x, y, w, h, Col.Lerp(Theme.Surface, Theme.SurfaceHi, hv));
            Gfx.Frame(x, y, w, h, 1, Col.Lerp(Theme.Border, Theme.Accent, hv));
            var gangs = gw.S.Gangs;
            // The top strip splits the width evenly among the gangs. Math.Max keeps the divisor at
            // 1 when there are none. For example, 4 gangs on a 225-wide card give bands 56.25
            // wide, and the extra 0.5 overlap hides seams. Alpha drops to 90 when the war is
            // disabled.
            float bw = w / Math.Max(1, gangs.Count);
            for (int i = 0; i < gangs.Count; i++)
                Gfx.Rect(x + i * bw, y, bw + 0.5f, 5, Col.Rgb(gangs[i].Color, gw.Enabled ? 255 : 90));
            bool on = gw.Enabled;
            Gfx.Text("01", x + 18, y + 20, 0.3f, Theme.Dim);
            Gfx.TextMid(Loc.T(on ? "on" : "off"), tx - 10, ty + th / 2, 0.3f, on ? Theme.Accent : Theme.Dim, Align.Right);
            float textW = w - 36;
            float ny = y + 66;
            ny += Gfx.Paragraph(Loc.T("gw.title"), x + 18, ny, textW, 0.6f, Theme.Text, 4);
            // The description is drawn as a wrapped paragraph only if at least two lines fit
            // between 10 below the title and 14 above the card bottom. Otherwise it is cut to one
            // fitted line.
            if ((y + h - 14 - (ny + 10)) >= 2 * Gfx.LineAdvance(0.28f))
                Gfx.Paragraph(Loc.T("gw.desc"), x + 18, ny + 10, textW, 0.28f, Theme.Muted);
            else Gfx.Text(Gfx.Fit(Loc.T("gw.desc"), textW, 0.28f), x + 18, ny + 10, 0.28f, Theme.Muted);
            // Activation is ignored while the switch is hovered, so clicking the switch toggles
            // the war without also opening the page.
            if (!toggleHover && Ui.Activated("tile.gw", hot)) { Gfx.Sound("SELECT", "HUD_FRONTEND_DEFAULT_SOUNDSET"); OpenGangWarPage(); }
            // Ui.Toggle flips on through ref and returns true on a change. Only then is the new
            // state pushed to gw.
            if (Ui.Toggle("tile.gw.switch", tx, ty, tw, th, ref on)) gw.SetEnabled(on);
        }

        /// <summary>Ordinary hub card: hover lift like the Gang War card, fires <paramref name="open"/>;
        /// <paramref name="gear"/> draws a small cog on settings cards.</summary>

        void FeatureTile(string id, string number, string title, string desc, float x, float y, float w, float h, Action open, bool gear = false)
        {
            bool hot = Ui.Reg(id, x, y, w, h);
            float hv = Ui.Anim(id, (Ui.Focused(id) || hot) ? 1f : 0f, 14);
            Gfx.Rect(x, y, w, h, Col.Lerp(Theme.Surface, Theme.SurfaceHi, hv));
            Gfx.Frame(x, y, w, h, 1, Col.Lerp(Theme.Border, Theme.Accent, hv));
            Gfx.Rect(x, y, w, 5, Theme.Accent.WithAlpha(200));
            Gfx.Text(number, x + 18, y + 20, 0.3f, Theme.Dim);
            // The cog is skipped while the reset dialog is open. When the icon cannot be drawn,
            // the hand-drawn Gear is the fallback. The icon's alpha rises from 0.7 to 1 with
            // hover.
            if (gear && resetStep == 0 && !Icons.Draw("ui_gear", x + w - 54, y + 18, 34, 0.7f + 0.3f * hv))
                Gear(x + w - 40, y + 34, Col.Lerp(Theme.Muted, Theme.Text, hv));
            float textW = w - 36;
            float ny = y + 66;
            ny += Gfx.Paragraph(title, x + 18, ny, textW, 0.6f, Theme.Text, 4);
            Gfx.Paragraph(desc, x + 18, ny + 10, textW, 0.28f, Theme.Muted);
            // The open action runs in the same frame, after the tile has finished drawing.
            if (Ui.Activated(id, hot)) open();
        }

        // Small cog for the settings tiles, drawn when the gear icon is not
        // available: eight teeth around a cross-shaped body with a hollow centre.
        static void Gear(float cx, float cy, Col c)
        {
            for (int k = 0; k < 8; k++)
            {
                // The eight teeth sit at 45° steps on a radius of 13, each as a 5 by 5 square
                // centred on its point.
                double a = k * Math.PI / 4;
                float gx = cx + (float)Math.Cos(a) * 13, gy = cy + (float)Math.Sin(a) * 13;
                Gfx.Rect(gx - 2.5f, gy - 2.5f, 5, 5, c);
            }
            // Two overlapping rectangles, 20 by 14 and 14 by 20, form the cross-shaped body. The 7
            // by 7 square in surface colour then punches the hollow centre.
            Gfx.Rect(cx - 10, cy - 7, 20, 14, c);
            Gfx.Rect(cx - 7, cy - 10, 14, 20, c);
            Gfx.Rect(cx - 3.5f, cy - 3.5f, 7, 7, Theme.Surface);
        }

        /// <summary>
        /// Draws a placeholder card for tiles that have no feature yet. It registers no hit area,
        /// so it cannot be hovered or activated. The number is i + 1 in two digits, so i = 5 shows
        /// "06". The two faded bars stand in for title and text lines.
        /// </summary>
        void LockedTile(int i, float x, float y, float w, float h)
        {
            Gfx.Rect(x, y, w, h, Theme.Surface.WithAlpha(120));
            Gfx.Frame(x, y, w, h, 1, Theme.Border.WithAlpha(120));
            Gfx.Text((i + 1).ToString("00"), x + 18, y + 20, 0.3f, Theme.Dim.WithAlpha(150));
            Gfx.Rect(x + 18, y + 70, w * 0.55f, 10, Theme.Off.WithAlpha(110));
            Gfx.Rect(x + 18, y + 90, w * 0.35f, 10, Theme.Off.WithAlpha(70));
            Gfx.Text(Loc.T("soon").ToUpperInvariant(), x + 18, y + h - 44, 0.28f, Theme.Dim.WithAlpha(170));
        }

        /// <summary>
        /// Switches to the hub page directly and keeps the current gang selection only if that gang
        /// still exists. Otherwise it picks the first gang's id, or null when there are no gangs.
        /// </summary>
        void OpenGangWarPage()
        {
            page = Page.Hub;
            Ui.ResetFocus();
            if (selectedGang == null || gw.S.Find(selectedGang) == null)
                selectedGang = gw.S.Gangs.FirstOrDefault()?.Id;
        }

        // Closes this menu, then opens the game's native single-player pause map.
        void OpenMap()
        {
            Close();
            // The frontend menu id is the string's hash cast unchecked to int, so a value above
            // int.MaxValue wraps instead of throwing.
            Function.Call(Hash.ACTIVATE_FRONTEND_MENU, unchecked((int)StringHash.AtStringHash("FE_MENU_VERSION_SP_PAUSE")), false, -1);
        }

        // ---- Extras ----

        void DrawExtras(float slide)
        {
            // Draws the Extras landing page with one card per section, each linking to its section
            // page.
            float x = (Gfx.VW - 1040) / 2f, y = 310 + slide, w = 1040, h = 460;
            Panel(x, y, w, h);
            if (BackButton(x + 40, y + 34)) return;
            Header(x + 40 + 60, y + 34, 900, Loc.T("ext.title"), Loc.T("ext.subtitle"), Loc.T("hint.back"));
            // Without a jobs subsystem, only the panel, back button and header are drawn.
            if (Jobs == null) return;

            // Three equal columns: SA jobs, online extras, misc.
            float cw = (w - 80 - 40) / 3f, ch = 240, gy = y + 160;
            // The SA card shows enabled jobs over all jobs. For example, 3 of 5 enabled reads
            // "3/5".
            int active = Jobs.All.FindAll(j => Jobs.IsEnabled(j.Id)).Count;
            FeatureTile("ext.tile.sa", "01", Loc.T("ext.sa"),
                Loc.T("ext.sa.d") + "  " + active + "/" + Jobs.All.Count,
                x + 40, gy, cw, ch, () => Go(Page.ExtrasSa));
            FeatureTile("ext.tile.online", "02", Loc.T("ext.online"), Loc.T("ext.online.d"), x + 40 + cw + 20, gy, cw, ch, () => Go(Page.ExtrasOnline));
            FeatureTile("ext.tile.misc", "03", Loc.T("ext.misc"), Loc.T("ext.misc.d"), x + 40 + 2 * (cw + 20), gy, cw, ch, () => Go(Page.ExtrasMisc));
        }

        // One detail page per kind, same column-list + right-detail language
        // as Side Jobs / Gang War; the kind decides which sections appear.
        void DrawExtrasSection(float slide, ExtrasKind kind)
        {
            // Draws one Extras section on a 1400-wide panel, with a selectable list on the left
            // and the selected entry's details on the right.
            float x = (Gfx.VW - 1400) / 2f, y = 90 + slide, h = 900;
            Panel(x, y, 1400, h);
            if (BackButton(x + 34, y + 28)) return;
            // The title key also names the subtitle, with ".d" appended.
            string title = kind == ExtrasKind.Online ? "ext.online" : kind == ExtrasKind.Sa ? "ext.sa" : "ext.misc";
            Header(x + 34 + 40 + 20, y + 28, 1400 - 34 * 2 - 40 - 20, Loc.T(title), Loc.T(title + ".d"), Loc.T("hint.back"));
            if (Jobs == null) return;
            float top = y + 130, bottom = y + h - 34;
            // The list column is 520 wide. The detail column gets the rest of the inner width:
            // 1400 - 68 - 520 - 20 = 792.
            float lx = x + 34, lw = 520, dx = lx + lw + 20, dw = 1400 - 34 * 2 - lw - 20;

            if (kind == ExtrasKind.Sa)
            {
                // Rows shrink so that every job fits the column with 10 gaps, capped at 118. The
                // column is 736 tall, so 5 jobs give (736 - 40) / 5 = 139.2, capped to 118, and 8
                // jobs give (736 - 70) / 8 = 83.25.
                float rowH = Math.Min(118f, (bottom - top - (Jobs.All.Count - 1) * 10) / Jobs.All.Count);
                // extSelected is shared by all three sections. Any value that is not a job id,
                // such as one left over from another section, is replaced by the first job.
                if (extSelected == null || Jobs.All.TrueForAll(j => j.Id != extSelected)) extSelected = Jobs.All[0].Id;
                SideJob sel = null;
                for (int i = 0; i < Jobs.All.Count; i++)
                {
                    SideJob j = Jobs.All[i];
                    if (j.Id == extSelected) sel = j;
                    JobRow(j, lx, top + i * (rowH + 10), lw, rowH);
                }
                // If no row matched the selection, the details fall back to the first job.
                JobDetails(sel ?? Jobs.All[0], dx, top, dw, bottom - top);
                return;
            }
            if (kind == ExtrasKind.Online)
            {
                // The online section has only two entries, so any other selection falls back to
                // the property entry.
                if (extSelected != PropertyId && extSelected != "onlinetraffic") extSelected = PropertyId;
                PropertyRow(lx, top, lw, 118);
                TrafficRow(lx, top + 118 + 10, lw, 118);
                if (extSelected == PropertyId) { PropertyDetails(dx, top, dw, bottom - top); return; }
                TrafficDetails(dx, top, dw, bottom - top);
                return;
            }
            // The misc section likewise falls back to density unless the skin entry is selected.
            if (extSelected != DensityId && extSelected != SkinId) extSelected = DensityId;
            DensityRow(lx, top, lw, 118);
            SkinRow(lx, top + 128, lw, 118);
            if (extSelected == SkinId) { SkinDetails(dx, top, dw, bottom - top); return; }
            DensityDetails(dx, top, dw, bottom - top);
        }

        /// <summary>
        /// Builds a job row's progress line. Trucker shows its delivery count with no goal. Taxi
        /// shows fares against BonusGoal until the bonus opens. Every other job shows its best run
        /// against BonusGoal "in a row", so best 3 with goal 10 reads "…: 3 / 10 …".
        /// </summary>
        string JobStatus(SideJob job)
        {
            bool open = Jobs.HasBonus(job.Id);
            if (job.Id == "trucker") return Loc.T("job.deliveries") + ": " + Jobs.Best(job.Id);
            if (job.Id == "taxi")
                return open ? Loc.T("job.bonusopen") + "   " + Loc.T("job.fares") + ": " + Jobs.Best(job.Id)
                    : Loc.T("job.fares") + ": " + Jobs.Best(job.Id) + " / " + job.BonusGoal;
            return open ? Loc.T("job.bonusopen") + "   " + Loc.T("job.bestrun") + ": " + Jobs.Best(job.Id)
                : Loc.T("job.bestrun") + ": " + Jobs.Best(job.Id) + " / " + job.BonusGoal + " " + Loc.T("job.inarow");
        }

        void JobRow(SideJob job, float x, float y, float w, float h)
        {
            string id = "ext.row." + job.Id;
            // The row is highlighted when it is selected, and the left stripe shows whether the
            // job is enabled.
            bool on = Jobs.IsEnabled(job.Id), sel = extSelected == job.Id;
            float tw = 60, lx = x + w - tw - 18, ty = y + 16;
            // The toggle's hover box is 40 tall, which is the 28-high switch padded by 6 above and
            // below. Row activation is ignored inside it.
            bool hot = Ui.Reg(id, x, y, w, h), toggleHover = Ui.Hover(lx - 6, ty - 6, tw + 12, 40);
            float hv = Ui.Anim(id, (sel || Ui.Focused(id) || (hot && !toggleHover)) ? 1f : 0f, 14);
            Gfx.Rect(x, y, w, h, Col.Lerp(Theme.Surface, Theme.SurfaceHi, hv));
            Gfx.Rect(x, y, 4, h, on ? new Col(80, 160, 255) : Theme.Off);
            if (sel) Gfx.Frame(x, y, w, h, 1, Theme.Accent);
            Gfx.Text(job.Title, x + 20, y + 12, 0.42f, on ? Theme.Text : Theme.Muted, Align.Left, 4);
            // The status line turns gold once the job's bonus is open.
            Gfx.Text(Gfx.Fit(JobStatus(job), w - 40, 0.25f), x + 20, y + h - 34, 0.25f, Jobs.HasBonus(job.Id) ? new Col(242, 197, 17) : Theme.Dim);
            Gfx.TextMid(Loc.T(on ? "on" : "off"), lx - 12, ty + 14, 0.28f, on ? new Col(80, 160, 255) : Theme.Dim, Align.Right);
            // The switch uses an id separate from the row's, so toggling a job does not select it.
            if (Ui.Toggle("ext." + job.Id, lx, ty, tw, 28, ref on)) Jobs.SetEnabled(job, on);
            if (!toggleHover && Ui.Activated(id, hot)) { extSelected = job.Id; Gfx.Sound("SELECT", "HUD_FRONTEND_DEFAULT_SOUNDSET"); }
        }

        string TrafficStatus() =>
            Loc.T("ot.share") + ": " + Jobs.TrafficShare + "%   " + Loc.T("ot.driven") + ": " + Jobs.OnlineDrivenCount;

        void TrafficRow(float x, float y, float w, float h)
        {
            bool on = Jobs.Traffic.Enabled, sel = extSelected == "onlinetraffic";
            float tw = 60, lx = x + w - tw - 18, ty = y + 16;
            bool hot = Ui.Reg("ext.row.onlinetraffic", x, y, w, h), toggleHover = Ui.Hover(lx - 6, ty - 6, tw + 12, 40);
            float hv = Ui.Anim("ext.row.onlinetraffic", (sel || Ui.Focused("ext.row.onlinetraffic") || (hot && !toggleHover)) ? 1f : 0f, 14);
            Gfx.Rect(x, y, w, h, Col.Lerp(Theme.Surface, Theme.SurfaceHi, hv));
            Gfx.Rect(x, y, 4, h, on ? new Col(80, 160, 255) : Theme.Off);
            if (sel) Gfx.Frame(x, y, w, h, 1, Theme.Accent);
            // The title is fitted to stop 110 short of the switch, which leaves room for the
            // on/off label.
            Gfx.Text(Gfx.Fit(Loc.T("ot.title"), lx - x - 110, 0.42f), x + 20, y + 12, 0.42f, on ? Theme.Text : Theme.Muted, Align.Left, 4);
            Gfx.Text(Gfx.Fit(TrafficStatus(), w - 40, 0.25f), x + 20, y + h - 34, 0.25f, Theme.Dim);
            Gfx.TextMid(Loc.T(on ? "on" : "off"), lx - 12, ty + 14, 0.28f, on ? new Col(80, 160, 255) : Theme.Dim, Align.Right);
            if (Ui.Toggle("ext.onlinetraffic", lx, ty, tw, 28, ref on)) Jobs.SetTrafficEnabled(on);
            // Selecting this row makes the right column show the traffic details.
            if (!toggleHover && Ui.Activated("ext.row.onlinetraffic", hot)) { extSelected = "onlinetraffic"; Gfx.Sound("SELECT", "HUD_FRONTEND_DEFAULT_SOUNDSET"); }
        }

        // ---- Traffic catalog editor ----

        // Display name for a model hash as the game itself renders it
        // (label → GXT), falling back to the label/hash.
        // Cached: this runs for every visible row on every frame.
        string OtName(int model)
        {
            // The cache is created on first use and holds each model's name for the life of the
            // menu, including the fallbacks.
            if (otNames == null) otNames = new Dictionary<int, string>();
            if (otNames.TryGetValue(model, out string name)) return name;
            string label = GTA.Vehicle.GetModelDisplayName(new GTA.Model(model));
            string gxt = string.IsNullOrEmpty(label) ? null : GTA.Game.GetLocalizedString(label);
            // The localized text is used unless it is empty or "NULL". Next comes the raw label,
            // and a hex rendering of the hash only when the label is null. For example, model -1
            // becomes "0xFFFFFFFF".
            otNames[model] = name = !string.IsNullOrEmpty(gxt) && gxt != "NULL" ? gxt : label ?? string.Format("0x{0:X8}", (uint)model);
            return name;
        }

        /// <summary>Traffic catalog editor: full-text search + a 2-column grid of
        /// every traffic model, allow/block toggled by click. Blocked models are
        /// listed first; the grid scrolls.</summary>
        void TrafficEditor(float x, float y, float w, float h)
        {
            Col allowCol = new Col(80, 160, 255);
            Gfx.Rect(x, y, w, h, Theme.Surface);
            Gfx.Rect(x, y, w, 4, allowCol);
            float ty = y + 22;
            ty += Gfx.Paragraph(Loc.T("ot.list"), x + 26, ty, w - 52, 0.5f, Theme.Text, 4) + 4;
            ty += Gfx.Paragraph(Loc.T("ot.list.d"), x + 26, ty, w - 52, 0.26f, Theme.Muted) + 12;

            // The stored query is synced three ways. While editing, it follows the live buffer. In
            // the frame editing ends, it takes the buffer trimmed. Otherwise it takes whatever
            // TextField left in typed.
            bool wasEditing = Ui.EditingId == "ext.ot.search";
            string typed = otQuery;
            Ui.TextField("ext.ot.search", x + 26, ty, w - 52 - 56, 44, ref typed, Loc.T("ot.search"));
            if (Ui.EditingId == "ext.ot.search") otQuery = Ui.EditBuffer.ToString();
            else if (wasEditing) otQuery = Ui.EditBuffer.ToString().Trim();
            else otQuery = typed;
            // The clear button is enabled only when there is text. While the field is being
            // edited, the edit buffer is also cleared, since the next frame reads the query back
            // from it.
            if (Ui.Button("ext.ot.clear", x + w - 26 - 46, ty, 46, 44, "X", BtnStyle.Ghost, otQuery.Length > 0, 0.34f))
            {
                otQuery = "";
                if (Ui.EditingId == "ext.ot.search") Ui.EditBuffer.Clear();
            }
            string query = otQuery.Trim().ToLowerInvariant();
            // Scrolling returns to the top whenever the normalized query changes.
            if (query != otLastQuery) { otLastQuery = query; otScroll = 0; }

            HashSet<int> blocked = Jobs.TrafficBlocked;
            // Filtering is a case-insensitive substring match on display names. Blocked models
            // sort first and then by name.
            List<int> list = Jobs.Traffic.AllModels()
                .Where(m => query.Length == 0 || OtName(m).ToLowerInvariant().Contains(query))
                .OrderBy(m => blocked.Contains(m) ? 0 : 1)
                .ThenBy(m => OtName(m))
                .ToList();

            float gridTop = ty + 58, gridBottom = y + h - 76;
            // Rows are 36 apart, and at least one row is shown even when little height is left.
            int rows = Math.Max(1, (int)((gridBottom - gridTop) / 36));
            float cellW = (w - 52 - 12) / 2;
            // Two models share a row, rounded up, so 7 models need 4 rows.
            int totalRows = (list.Count + 1) / 2;
            // The scroll callback maps a row to the id of its left cell, which is the first model
            // in that row.
            Ui.Scroll(ref otScroll, totalRows, rows, i => "ot.m." + list[i * 2], x + 26, gridTop, w - 52, rows * 36);
            if (list.Count == 0) Gfx.Text(Loc.T("gw.nothing"), x + 26, gridTop, 0.28f, Theme.Accent);

            for (int n = 0; n < list.Count; n++)
            {
                int model = list[n];
                string id = "ot.m." + model;
                int row = n / 2, col = n % 2;
                // Cells outside the visible window are not drawn and go to Ui.Ghost instead.
                if (row < otScroll || row >= otScroll + rows) { Ui.Ghost(id); continue; }
                // For example, n = 5 is row 2, column 1. With otScroll 1, it is drawn at gridTop +
                // 36.
                float rx = x + 26 + col * (cellW + 12), ry = gridTop + (row - otScroll) * 36;
                bool allowed = !blocked.Contains(model);
                bool hot = Ui.Reg(id, rx, ry, cellW, 32);
                float hv = Ui.Anim(id, Ui.Focused(id) || hot ? 1f : 0f, 14);
                Gfx.Rect(rx, ry, cellW, 32, Col.Lerp(Theme.Panel.WithAlpha(140), Theme.SurfaceHi, hv));
                Gfx.Rect(rx, ry, 4, 32, allowed ? allowCol : new Col(200, 60, 60));
                Gfx.TextMid(Gfx.Fit(OtName(model), cellW - 120, 0.28f), rx + 14, ry + 16, 0.28f, allowed ? Theme.Text : Theme.Dim, Align.Left);
                Gfx.TextMid(Loc.T(allowed ? "ot.allowed" : "ot.blocked"), rx + cellW - 10, ry + 16, 0.24f, allowed ? allowCol : new Col(220, 80, 80), Align.Right);
                if (Ui.Activated(id, hot))
                {
                    // Passing the current allowed flag flips the state: clicking an allowed model
                    // blocks it, and clicking a blocked one allows it.
                    Jobs.SetTrafficBlocked(model, allowed);
                    Gfx.Sound("SELECT", "HUD_FRONTEND_DEFAULT_SOUNDSET");
                }
            }

            float by = y + h - 64;
            if (Ui.Button("ext.ot.defaults", x + 26, by, 300, 44, Loc.T("ot.defaults"), BtnStyle.Normal, true, 0.3f))
                Jobs.ResetTrafficBlocked();
            if (Ui.Button("ext.ot.done", x + w - 326, by, 300, 44, Loc.T("ot.done"), BtnStyle.Primary, true, 0.3f))
            {
                // Clearing otEditor closes the editor, and focus is reset for the page it returns
                // to.
                otEditor = false;
                Ui.ResetFocus();
            }
        }
    }
}

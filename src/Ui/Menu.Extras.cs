/*
 * Draws the detail panels and list rows for the menu's extras: online traffic, owned property, ped
 * skins, crowd density and side jobs. It also has a public entry that opens the finale page. Each
 * method draws its whole area again on every call and reads its widgets in the same pass: a Ui
 * widget returns true, or a nonzero step, only when the user acted, and only then is the new value
 * written back to Jobs, Estate or Jobs.Skins. Rows set extSelected to their own id when activated.
 * Fields on the Menu carry state from one call to the next: the traffic editor flag, scroll
 * offsets, the skin search text, the selected skin tab and the hover timer.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using GTA;
using GTA.UI;
using StreetsOfLS.Core;
using StreetsOfLS.Gangs;
using StreetsOfLS.Jobs;
using StreetsOfLS.Property;

namespace StreetsOfLS.Ui
{
    public partial class Menu
    {
        // ---------------------------------------------------------------- online traffic

        private void TrafficDetails(float x, float y, float w, float h)
        {
            // While otEditor is set, TrafficEditor gets the whole panel. The list button further
            // down is what sets the flag here.
            if (otEditor)
            {
                TrafficEditor(x, y, w, h);
                return;
            }

            // The flag is read once, so the accent bar, the status text and the toggle label all
            // agree for this call, even if the toggle flips the setting below.
            bool on = Jobs.Traffic.Enabled;
            var accent = new Col(80, 160, 255);

            Gfx.Rect(x, y, w, h, Theme.Surface);
            Gfx.Rect(x, y, w, 4, on ? accent : Theme.Off);

            float ty = y + 22f;
            // Paragraph returns the height it used, so ty moves past however many lines the title
            // wrapped to. Every later block is placed from that running ty.
            ty += Gfx.Paragraph(Loc.T("ot.title"), x + 26f, ty, w - 52f, 0.66f, Theme.Text, 4) + 6f;
            Gfx.Text((on ? Loc.T("enabled") : Loc.T("disabled")).ToUpperInvariant(), x + 26f, ty, 0.26f, on ? accent : Theme.Dim, Align.Left, 0, false);
            ty += 40f;

            Label(Loc.T("ext.how"), x + 26f, ty);
            ty += 28f;
            ty += Gfx.Paragraph(Loc.T("ot.d"), x + 26f, ty, w - 52f, 0.3f, Theme.Text, 0) + 24f;

            Label(Loc.T("ot.share"), x + 26f, ty);
            int share = Jobs.TrafficShare;
            Gfx.Text(string.Format("{0}%", share), x + w - 26f, ty, 0.3f, Theme.Text, Align.Right, 0, false);
            ty += 34f;
            // The slider works on a local copy through ref and returns true only when the value
            // moved. TrafficShare is written only then, within 5 to 100 percent.
            if (Ui.Slider("ext.ot.share", x + 26f, ty, w - 52f, 30f, ref share, 5, 100, accent))
                Jobs.TrafficShare = share;
            ty += 52f;

            Gfx.Text(string.Format("{0}: {1}   {2}: {3}   {4}: {5}", Loc.T("ot.models"), Jobs.Traffic.ModelCount, Loc.T("ot.swapped"), Jobs.Traffic.SwappedCount, Loc.T("ot.driven"), Jobs.OnlineDrivenCount),
                x + 26f, ty, 0.28f, Theme.Muted, Align.Left, 0, false);

            float by = y + h - 64f;
            // The caption shows how many models are in the blocked list, for example "(3)".
            if (Ui.Button("ext.ot.edit", x + 26f, by, 300f, 44f, string.Format("{0} ({1})", Loc.T("ot.list"), Jobs.TrafficBlocked.Count), BtnStyle.Normal, true, 0.3f))
            {
                otEditor = true;
                // Focus is reset when the panel switches to the editor, so no control from this
                // view keeps keyboard focus.
                Ui.ResetFocus();
            }
            // The button names the opposite of the current state, and a press passes !on to
            // SetTrafficEnabled.
            string label = on ? Loc.T("ext.turnoff") : Loc.T("ext.turnon");
            if (Ui.Button("ext.toggle.onlinetraffic", x + w - 326f, by, 300f, 44f, label, on ? BtnStyle.Normal : BtnStyle.Primary, true, 0.3f))
                Jobs.SetTrafficEnabled(!on);
        }

        // ---------------------------------------------------------------- property

        private string PropertyStatus()
        {
            // Estate can be null. The owned count then falls back to 0, measured against the full
            // catalog size.
            return string.Format("{0}: {1} / {2}", Loc.T("prop.owned"), Estate?.OwnedCount ?? 0, Catalog.All.Count);
        }

        private void PropertyRow(float x, float y, float w, float h)
        {
            // A null Estate draws the row as off.
            bool on = Estate != null && Estate.Enabled;
            bool sel = extSelected == PropertyId;
            Col accent = new Col(30, 160, 80);

            const float togW = 60f;
            float togX = x + w - togW - 18f;
            float dy = y + 16f;

            bool hoverRow = Ui.Reg("ext.row.property", x, y, w, h);
            // The toggle's hover box is padded by 6 px on each side. Hovering it removes the row
            // highlight and blocks row activation, so a click on the toggle does not also select
            // the row.
            bool hoverTog = Ui.Hover(togX - 6f, dy - 6f, togW + 12f, 40f);
            // Anim eases toward 1 while the row is selected, focused or hovered outside the
            // toggle. The result blends the background from Surface to SurfaceHi.
            float sl = Ui.Anim("ext.row.property", sel || Ui.Focused("ext.row.property") || (hoverRow && !hoverTog) ? 1f : 0f, 14f);

            Gfx.Rect(x, y, w, h, Col.Lerp(Theme.Surface, Theme.SurfaceHi, sl));
            Gfx.Rect(x, y, 4, h, on ? accent : Theme.Off);
            if (sel) Gfx.Frame(x, y, w, h, 1f, Theme.Accent);

            // The title is fitted to the space left of the toggle, less 110 px for the on/off text
            // drawn before it.
            Gfx.Text(Gfx.Fit(Loc.T("prop.title"), togX - x - 110f, 0.42f), x + 20f, y + 12f, 0.42f, on ? Theme.Text : Theme.Muted, Align.Left, 4);
            Gfx.Text(Gfx.Fit(PropertyStatus(), w - 40f, 0.25f), x + 20f, y + h - 34f, 0.25f, Theme.Dim, Align.Left, 0);

            Gfx.TextMid(on ? Loc.T("on") : Loc.T("off"), togX - 12f, dy + 14f, 0.28f, on ? accent : Theme.Dim, Align.Right, 0, false);
            // No toggle is drawn or handled when Estate is null or while Estate.Inside is true. A
            // change to the local copy is pushed to Estate.Enabled.
            if (Estate != null && !Estate.Inside && Ui.Toggle("ext.prop.on", togX, dy, togW, 28f, ref on)) Estate.Enabled = on;

            // The row is activated only when the pointer is not on the toggle.
            if (!hoverTog && Ui.Activated("ext.row.property", hoverRow))
            {
                extSelected = PropertyId;
                Gfx.Sound("SELECT", "HUD_FRONTEND_DEFAULT_SOUNDSET");
            }
        }

        private void PropertyDetails(float x, float y, float w, float h)
        {
            Col accent = new Col(30, 160, 80);

            Gfx.Rect(x, y, w, h, Theme.Surface);
            Gfx.Rect(x, y, w, 4, accent);

            float ty = y + 22f;
            ty += Gfx.Paragraph(Loc.T("prop.title"), x + 26f, ty, w - 52f, 0.66f, Theme.Text, 4) + 6f;
            // The status line is a localisation key built from the suffix that
            // RealEstate.Character() returns.
            Gfx.Text(Loc.T("prop.char." + RealEstate.Character()).ToUpperInvariant(), x + 26f, ty, 0.26f, accent, Align.Left, 0, false);
            ty += 40f;

            Label(Loc.T("ext.how"), x + 26f, ty);
            ty += 28f;
            ty += Gfx.Paragraph(Loc.T("prop.d"), x + 26f, ty, w - 52f, 0.28f, Theme.Text, 0) + 18f;

            Label(Loc.T("prop.prices"), x + 26f, ty);
            int pct = Estate.PricePercent;
            Gfx.Text(string.Format("{0}%", pct), x + w - 26f, ty, 0.3f, Theme.Text, Align.Right, 0, false);
            ty += 32f;
            // The slider counts in steps of five percent. For example, 75% is step 15, and the
            // range 5 to 60 maps to 25% to 300%. Integer division truncates: 77% shows as step 15
            // and is saved as 75% only once the slider moves.
            int step = pct / 5;
            if (Ui.Slider("ext.prop.price", x + 26f, ty, w - 52f, 28f, ref step, 5, 60, accent))
                Estate.PricePercent = step * 5;
            ty += 46f;

            Label(string.Format("{0}: {1}", Loc.T("prop.owned"), Estate.OwnedCount), x + 26f, ty);
            ty += 30f;

            // the places you own; picking one sets a route there
            List<OwnedProperty> mine = Estate.Mine();
            // The owned list stops 84 px above the panel bottom, leaving room for the scroll
            // buttons and the site button. Each entry takes a 38 px slot.
            float listEnd = y + h - 84f;
            // At least one row is always shown. For example, 200 px of space gives (int)(200/38) =
            // 5 rows.
            int shown = Math.Max(1, (int)((listEnd - ty) / 38f));
            // propScroll is clamped to the range 0 to Count − shown, so a shorter list never
            // leaves the view past its end. With fewer entries than rows, it is 0.
            propScroll = Math.Max(0, Math.Min(propScroll, Math.Max(0, mine.Count - shown)));

            if (mine.Count == 0) Gfx.Text(Loc.T("prop.none"), x + 26f, ty, 0.28f, Theme.Dim, Align.Left, 0, false);

            for (int i = propScroll; i < mine.Count && i < propScroll + shown; i++)
            {
                OwnedProperty own = mine[i];
                PropertyDef def = Catalog.Get(own.Id);
                // An owned id with no catalog entry is skipped, but its slot index still counts,
                // so that slot stays blank.
                if (def == null) continue;

                // Each row's Ui id comes from the property id, so hover, focus and activation
                // follow the property rather than its position in the list.
                string rid = "ext.prop.o" + own.Id;
                float cy = ty + (i - propScroll) * 38f;
                bool hover = Ui.Reg(rid, x + 26f, cy, w - 52f, 34f);
                Gfx.Rect(x + 26f, cy, w - 52f, 34f, hover || Ui.Focused(rid) ? Theme.SurfaceHi : Theme.Panel.WithAlpha(120));
                Gfx.TextMid(Gfx.Fit(def.Name, w - 260f, 0.28f), x + 40f, cy + 17f, 0.28f, Theme.Text, Align.Left, 0, false);
                // The garage count "cars: used/size" appears only for properties whose GarageSize
                // is above zero.
                string cars = def.GarageSize > 0 ? string.Format("{0}: {1}/{2}", Loc.T("prop.cars"), Estate.CarsIn(own), def.GarageSize) : "";
                Gfx.TextMid(cars, x + w - 40f, cy + 17f, 0.26f, Theme.Muted, Align.Right, 0, false);

                if (Ui.Activated(rid, hover))
                {
                    // Picking an entry sets a route to that property and confirms it with a toast.
                    Estate.Route(def);
                    Toast.Show(Loc.T("prop.title"), def.Name, accent, Loc.T("prop.routed"), null);
                }
            }

            // The scroll buttons appear only when the list overflows. Each one is disabled at its
            // own end of the range.
            if (mine.Count > shown)
            {
                if (Ui.Button("ext.prop.up", x + 26f, listEnd - 4f, 60f, 30f, "^", BtnStyle.Normal, propScroll > 0, 0.26f))
                    propScroll--;
                if (Ui.Button("ext.prop.down", x + 92f, listEnd - 4f, 60f, 30f, "v", BtnStyle.Normal, propScroll < mine.Count - shown, 0.26f))
                    propScroll++;
            }

            float by = y + h - 64f;
            // The site button is enabled only while Estate is enabled and not Inside. The menu
            // closes before the site opens over the game.
            if (Ui.Button("ext.prop.site", x + w - 326f, by, 300f, 44f, Loc.T("prop.opensite"), BtnStyle.Primary, !Estate.Inside && Estate.Enabled, 0.3f))
            {
                Close();
                Dynasty8Site.Open(Estate);
            }
        }

        // ---------------------------------------------------------------- skins
        private string SkinLabel(string model)
        {
            // A null or empty model shows the "none" label instead of a model label.
            return string.IsNullOrEmpty(model) ? Loc.T("skin.none") : Lore.LabelOf(model);
        }

        private void SkinRow(float x, float y, float w, float h)
        {
            var skins = Jobs.Skins;
            bool on = skins.Enabled;
            bool sel = extSelected == SkinId;
            Col accent = new Col(80, 160, 255);

            const float togW = 60f;
            float togX = x + w - togW - 18f;
            float dy = y + 16f;

            bool hoverRow = Ui.Reg("ext.row.skin", x, y, w, h);
            bool hoverTog = Ui.Hover(togX - 6f, dy - 6f, togW + 12f, 40f);
            float sl = Ui.Anim("ext.row.skin", sel || Ui.Focused("ext.row.skin") || (hoverRow && !hoverTog) ? 1f : 0f, 14f);

            Gfx.Rect(x, y, w, h, Col.Lerp(Theme.Surface, Theme.SurfaceHi, sl));
            Gfx.Rect(x, y, 4, h, on ? accent : Theme.Off);
            if (sel) Gfx.Frame(x, y, w, h, 1f, Theme.Accent);

            Gfx.Text(Gfx.Fit(Loc.T("skin.title"), togX - x - 110f, 0.42f), x + 20f, y + 12f, 0.42f, on ? Theme.Text : Theme.Muted, Align.Left, 4);
            Gfx.Text(Gfx.Fit(SkinLabel(skins.Model), w - 40f, 0.25f), x + 20f, y + h - 34f, 0.25f, Theme.Dim, Align.Left, 0);

            Gfx.TextMid(on ? Loc.T("on") : Loc.T("off"), togX - 12f, dy + 14f, 0.28f, on ? accent : Theme.Dim, Align.Right, 0, false);
            // The toggle is offered only once a model has been chosen, and changes go through
            // skins.SetEnabled rather than a plain field write.
            if (!string.IsNullOrEmpty(skins.Model) && Ui.Toggle("ext.skin.on", togX, dy, togW, 28f, ref on)) skins.SetEnabled(on);

            if (!hoverTog && Ui.Activated("ext.row.skin", hoverRow))
            {
                extSelected = SkinId;
                Gfx.Sound("SELECT", "HUD_FRONTEND_DEFAULT_SOUNDSET");
            }
        }

        private void SkinDetails(float x, float y, float w, float h)
        {
            var skins = Jobs.Skins;
            Col accent = new Col(80, 160, 255);

            Gfx.Rect(x, y, w, h, Theme.Surface);
            Gfx.Rect(x, y, w, 4, skins.Enabled ? accent : Theme.Off);

            const float pic = 150f;
            // The text column leaves room for the 150 px portrait and a 20 px gap on the right.
            float tw = w - 52f - pic - 20f;
            float py = y + 22f;
            py += Gfx.Paragraph(Loc.T("skin.title"), x + 26f, py, tw, 0.66f, Theme.Text, 4) + 6f;
            Gfx.Text(Gfx.Fit((skins.Enabled ? SkinLabel(skins.Model) : Loc.T("skin.story")).ToUpperInvariant(), tw, 0.26f),
                x + 26f, py, 0.26f, skins.Enabled ? accent : Theme.Dim, Align.Left, 0, false);
            py += 34f;
            Gfx.Paragraph(Loc.T("skin.d"), x + 26f, py, tw, 0.26f, Theme.Muted);

            float picY = y + 22f;
            // The two tabs split the inner width equally, with a 10 px gap between them.
            float halfS = (w - 52f - 10f) / 2f;
            float tabY = picY + pic + 20f;

            // two tabs: the models, and the look of the chosen one
            if (Ui.Button("ext.skin.tab.models", x + 26f, tabY, halfS, 38f, Loc.T("skin.tab.models"), skinLookTab ? BtnStyle.Ghost : BtnStyle.Primary, true, 0.28f))
                skinLookTab = false;
            if (Ui.Button("ext.skin.tab.look", x + 36f + halfS, tabY, halfS, 38f, Loc.T("skin.tab.look"), skinLookTab ? BtnStyle.Primary : BtnStyle.Ghost, skins.CanEditLook, 0.28f))
                skinLookTab = true;
            // When the model's look cannot be edited, the view falls back to the models tab, even
            // if the look tab was picked earlier.
            if (!skins.CanEditLook) skinLookTab = false;

            if (skinLookTab)
            {
                // The look editor fills the space from below the tabs to 76 px above the bottom.
                // The portrait shows the active model while this tab is open.
                SkinLook(x, tabY + 52f, w, (y + h - 76f) - (tabY + 52f));
                SkinPortrait(x, y, w, pic, skins.Model);
                float b2y = y + h - 64f;
                if (Ui.Button("ext.skin.random", x + 26f, b2y, 220f, 44f, Loc.T("skin.random"), BtnStyle.Normal, true, 0.3f))
                    skins.RandomLook();
                if (Ui.Button("ext.skin.default", x + 256f, b2y, 220f, 44f, Loc.T("skin.default"), BtnStyle.Normal, true, 0.3f))
                    skins.DefaultLook();
                // Returning here skips the search box and the model list, which belong only to the
                // models tab.
                return;
            }

            float ty = tabY + 52f;

            // the search box: skin names, models, the lot
            bool wasEditing = Ui.EditingId == "ext.skin.search";
            string q = skinQuery;
            Ui.TextField("ext.skin.search", x + 26f, ty, w - 52f - 56f, 44f, ref q, Loc.T("gw.search.ped"));
            if (Ui.EditingId == "ext.skin.search") skinQuery = Ui.EditBuffer.ToString();
            else if (wasEditing) skinQuery = Ui.EditBuffer.ToString().Trim();
            else skinQuery = q;
            if (Ui.Button("ext.skin.clear", x + w - 26f - 46f, ty, 46f, 44f, "X", BtnStyle.Ghost, skinQuery.Length > 0, 0.34f))
            {
                skinQuery = "";
                // The edit buffer is cleared too while editing. Otherwise the next call would copy
                // the old text back into skinQuery.
                if (Ui.EditingId == "ext.skin.search") Ui.EditBuffer.Clear();
            }

            string query = skinQuery.Trim();
            // Any change to the trimmed query sends the list back to its top.
            if (query != skinLastQuery)
            {
                skinLastQuery = query;
                skinListScroll = 0;
            }

            // without a search you get what you last wore, then named figures; with one, the matching models
            var picks = new List<string>();
            if (query.Length == 0)
            {
                // Recent models come first, then the named figures from PedCatalog that are not
                // already listed, so no model appears twice.
                picks.AddRange(skins.Recent);
                foreach (var p in Lore.PedCatalog) if (!picks.Contains(p.Item1)) picks.Add(p.Item1);
            }
            else
            {
                var matches = ModelCatalog.Search(query, false, 80);
                // With a query, the list holds the model names of the entries ModelCatalog.Search
                // returns, in the order returned.
                picks.AddRange(System.Linq.Enumerable.Select(matches, e => e.Model));
            }

            float listY = ty + 58f;
            float listH = (y + h - 76f) - listY;
            // Picks fill a two-column grid with a 36 px row pitch. rows rounds up: 7 picks make 4
            // rows, and the last row has only a left cell.
            int shown = Math.Max(1, (int)(listH / 36f));
            float cw = (w - 52f - 12f) / 2f;
            int rows = (picks.Count + 1) / 2;

            // Scroll tracks whole rows, and each row is identified by the id of its left cell,
            // picks[i * 2].
            Ui.Scroll(ref skinListScroll, rows, shown,
                i => "skin.m." + picks[i * 2], x + 26f, listY, w - 52f, shown * 36f);

            // what the cursor sits on is shown in the portrait after a moment
            string hovered = null;

            if (picks.Count == 0) Gfx.Text(Loc.T("gw.nothing"), x + 26f, listY, 0.28f, Theme.Accent, Align.Left, 0, false);

            for (int i = 0; i < picks.Count; i++)
            {
                string m = picks[i];
                string rid = "skin.m." + m;
                // Index i maps to a grid cell. For example, i = 5 gives row 2 and column 1 (the
                // right column).
                int r = i / 2, col = i % 2;
                // Cells outside the visible rows go to Ui.Ghost instead of being registered and
                // drawn.
                if (r < skinListScroll || r >= skinListScroll + shown) { Ui.Ghost(rid); continue; }

                float tx = x + 26f + col * (cw + 12f), cy = listY + (r - skinListScroll) * 36f;
                // A pick is marked with the accent bar only when skins are on and it is the active
                // model.
                bool current = skins.Enabled && m == skins.Model;
                bool hover = Ui.Reg(rid, tx, cy, cw, 32f);
                float glow = Ui.Anim(rid, Ui.Focused(rid) || hover ? 1f : 0f, 14f);
                if (hover || Ui.Focused(rid)) hovered = m;
                Gfx.Rect(tx, cy, cw, 32f, Col.Lerp(Theme.Panel.WithAlpha(140), Theme.SurfaceHi, glow));
                if (current) Gfx.Rect(tx, cy, 4, 32f, accent);

                string lab = Lore.LabelOf(m);
                Gfx.TextMid(Gfx.Fit(lab, cw * 0.58f, 0.28f), tx + 14f, cy + 16f, 0.28f, current ? Theme.Text : Theme.Muted, Align.Left, 0, false);
                // The raw model name is added on the right only when the display label differs
                // from it.
                if (lab != m) Gfx.TextMid(Gfx.Fit(m, cw * 0.36f, 0.22f), tx + cw - 10f, cy + 16f, 0.22f, Theme.Dim, Align.Right, 0, false);

                if (Ui.Activated(rid, hover))
                {
                    skins.Choose(m);
                    Gfx.Sound("SELECT", "HUD_FRONTEND_DEFAULT_SOUNDSET");
                }
            }

            // The timer restarts whenever the hovered model changes. A quick sweep over the list
            // therefore does not change the portrait for each row it passes.
            if (hovered != skinHover)
            {
                skinHover = hovered;
                skinHoverSince = Ui.Time;
            }
            // A hovered model shows only after 0.35 s. Otherwise the portrait shows the active
            // model, or stays empty when skins are off.
            string showing = hovered != null && Ui.Time - skinHoverSince > 0.35f ? hovered : (skins.Enabled ? skins.Model : null);
            SkinPortrait(x, y, w, pic, showing);

            // The back button is enabled only while a skin is active, and it turns skins off.
            if (Ui.Button("ext.skin.off", x + w - 326f, y + h - 64f, 300f, 44f, Loc.T("skin.back"), BtnStyle.Normal, skins.Enabled, 0.3f))
                skins.SetEnabled(false);
        }

        /// <summary>The skin's portrait, beside the controls.</summary>
        private void SkinPortrait(float x, float y, float w, float pic, string model)
        {
            // The portrait sits in the top-right corner as a pic-sized square. A null model leaves
            // an empty panel.
            float px = x + w - 26f - pic, py = y + 22f;
            Gfx.Rect(px, py, pic, pic, Theme.Panel);
            if (model == null) return;

            string pid = "skin." + model;
            // The texture is requested with the model's stored look. Until it is ready, "..."
            // shows, and the no-preview text appears once Portraits reports a failure.
            string tex = Portraits.Get(pid, model, Jobs.Skins.LookFor(model));
            if (tex != null) Gfx.Sprite(tex, tex, px, py, pic, pic, 1f);
            else Gfx.TextMid(Portraits.Failed(pid) ? Loc.T("skin.nopreview") : "...", px + pic / 2f, py + pic / 2f, 0.3f, Theme.Dim, Align.Center, 0, false);
        }

        /// <summary>One row per part: a drawable and a colour, each with its own selector.</summary>
        private void SkinLook(float x, float y, float w, float h)
        {
            var skins = Jobs.Skins;

            // only the parts with something to pick from; a model without the wardrobe gets a short line instead
            var parts = new List<int>();
            // Twelve part slots are checked. A slot is listed if it has more than one drawable, or
            // if its current drawable has more than one texture.
            for (int i = 0; i < 12; i++)
                if (skins.Drawables(i) > 1 || skins.Textures(i, skins.Drawable(i)) > 1) parts.Add(i);

            if (parts.Count == 0)
            {
                Gfx.Text(Loc.T("skin.nolook"), x + 26f, y, 0.28f, Theme.Muted, Align.Left, 0, false);
                return;
            }

            // Rows use a 50 px pitch and are drawn 44 px tall. At least one row is shown.
            int shown = Math.Max(1, (int)(h / 50f));
            Ui.Scroll(ref skinLookScroll, parts.Count, shown, i => "skin.part." + parts[i], x + 26f, y, w - 52f, shown * 50f);

            float selW = (w - 52f) * 0.30f;
            for (int i = 0; i < parts.Count; i++)
            {
                int a = parts[i];
                // Both selectors of an off-screen part are ghosted.
                if (i < skinLookScroll || i >= skinLookScroll + shown) { Ui.Ghost("skin.part." + a); Ui.Ghost("skin.tex." + a); continue; }

                float cy = y + (i - skinLookScroll) * 50f;
                Gfx.Rect(x + 26f, cy, w - 52f, 44f, Theme.Panel.WithAlpha(140));
                Gfx.TextMid(Loc.T("skin.part." + SkinParts[a]), x + 40f, cy + 22f, 0.28f, Theme.Text, Align.Left, 0, false);

                // Math.Max(1) keeps the counts used as moduli below from being zero.
                int d = skins.Drawable(a), td = Math.Max(1, skins.Drawables(a));
                int t = skins.Texture(a), tn = Math.Max(1, skins.Textures(a, d));

                float sx1 = x + w - 26f - selW, sx0 = sx1 - 10f - selW;
                int s0 = Ui.Selector("skin.part." + a, sx0, cy + 3f, selW, 38f, string.Format("{0} / {1}", d + 1, td));
                // A selector step wraps around the drawable count. For example, with d = 0, s0 =
                // −1 and td = 5: (0 − 1 + 5) % 5 = 4. Changing the drawable also resets its colour
                // to 0.
                if (s0 != 0) skins.SetPart(a, (d + s0 + td) % td, 0);
                int s1 = Ui.Selector("skin.tex." + a, sx1, cy + 3f, selW, 38f, string.Format("{0} {1} / {2}", Loc.T("skin.colour"), t + 1, tn));
                // The colour wraps the same way, within the texture count of the current drawable.
                if (s1 != 0) skins.SetPart(a, d, (t + s1 + tn) % tn);
            }
        }

        // ---------------------------------------------------------------- density

        private bool DensityChanged => Jobs.PedDensity != 100 || Jobs.TrafficDensity != 100;

        private string DensityStatus()
        {
            return string.Format("{0}: {1}%   {2}: {3}%", Loc.T("den.peds"), Jobs.PedDensity, Loc.T("den.traffic"), Jobs.TrafficDensity);
        }

        private void DensityRow(float x, float y, float w, float h)
        {
            // Density has no on/off switch. The row counts as changed when either percentage
            // differs from 100.
            bool changed = DensityChanged;
            bool sel = extSelected == DensityId;
            bool hover = Ui.Reg("ext.row.density", x, y, w, h);
            float sl = Ui.Anim("ext.row.density", (sel || Ui.Focused("ext.row.density") || hover) ? 1f : 0f, 14f);

            Gfx.Rect(x, y, w, h, Col.Lerp(Theme.Surface, Theme.SurfaceHi, sl));
            Gfx.Rect(x, y, 4, h, changed ? new Col(80, 160, 255) : Theme.Off);
            if (sel) Gfx.Frame(x, y, w, h, 1f, Theme.Accent);

            Gfx.Text(Gfx.Fit(Loc.T("den.title"), w - 40f, 0.42f), x + 20f, y + 12f, 0.42f, changed ? Theme.Text : Theme.Muted, Align.Left, 4);
            Gfx.Text(Gfx.Fit(DensityStatus(), w - 40f, 0.25f), x + 20f, y + h - 34f, 0.25f, Theme.Dim, Align.Left, 0);

            // Without a toggle, hovering anywhere on the row can activate it.
            if (Ui.Activated("ext.row.density", hover))
            {
                extSelected = DensityId;
                Gfx.Sound("SELECT", "HUD_FRONTEND_DEFAULT_SOUNDSET");
            }
        }

        private void DensityDetails(float x, float y, float w, float h)
        {
            var accent = new Col(80, 160, 255);

            Gfx.Rect(x, y, w, h, Theme.Surface);
            Gfx.Rect(x, y, w, 4, DensityChanged ? accent : Theme.Off);

            float ty = y + 22f;
            ty += Gfx.Paragraph(Loc.T("den.title"), x + 26f, ty, w - 52f, 0.66f, Theme.Text, 4) + 6f;
            Gfx.Text((DensityChanged ? Loc.T("enabled") : Loc.T("den.vanilla")).ToUpperInvariant(), x + 26f, ty, 0.26f, DensityChanged ? accent : Theme.Dim, Align.Left, 0, false);
            ty += 40f;

            Label(Loc.T("ext.how"), x + 26f, ty);
            ty += 28f;
            ty += Gfx.Paragraph(Loc.T("den.d"), x + 26f, ty, w - 52f, 0.3f, Theme.Text, 0) + 24f;

            // A label, its percentage and a slider in steps of 10% over the 0 to 500% that den.d
            // tells of. Each stepper advances the captured ty by 78 px.
            void Stepper(string labelKey, int value, Action<int> set)
            {
                Label(Loc.T(labelKey), x + 26f, ty);
                Gfx.Text(string.Format("{0}%", value), x + w - 26f, ty, 0.3f, Theme.Text, Align.Right, 0, false);
                ty += 32f;
                // Integer division truncates a value off the 10% grid. For example, 95% shows as
                // step 9 and becomes 90% only if the slider moves.
                int step = value / 10;
                if (Ui.Slider("ext." + labelKey, x + 26f, ty, w - 52f, 28f, ref step, 0, 50, accent))
                    set(step * 10);
                ty += 46f;
            }
            // The pedestrian stepper runs first and the traffic stepper second. Each moves ty down
            // 78 px, so the extra-count line lands below both.
            Stepper("den.peds", Jobs.PedDensity, v => Jobs.PedDensity = v);
            Stepper("den.traffic", Jobs.TrafficDensity, v => Jobs.TrafficDensity = v);

            Gfx.Text(string.Format("{0}: {1}   {2}: {3}", Loc.T("den.extrapeds"), Jobs.Density.ExtraPeds, Loc.T("den.extracars"), Jobs.Density.ExtraCars),
                x + 26f, ty, 0.28f, Theme.Muted, Align.Left, 0, false);

            float by = y + h - 64f;
            // Reset is enabled only while a value differs from 100. Setting both back to 100 makes
            // DensityChanged false again.
            if (Ui.Button("ext.den.reset", x + w - 326f, by, 300f, 44f, Loc.T("den.reset"), BtnStyle.Normal, DensityChanged, 0.3f))
            {
                Jobs.PedDensity = 100;
                Jobs.TrafficDensity = 100;
            }
        }

        // ---------------------------------------------------------------- side jobs

        /// <summary>On or off, how much, and why it's worth it</summary>
        private void JobDetails(SideJob job, float x, float y, float w, float h)
        {
            bool on = Jobs.IsEnabled(job.Id);
            // A job with a bonus draws its bonus text and status line in gold.
            bool bonus = Jobs.HasBonus(job.Id);
            Gfx.Rect(x, y, w, h, Theme.Surface);
            Gfx.Rect(x, y, w, 4, on ? new Col(80, 160, 255) : Theme.Off);

            float ty = y + 22f;
            ty += Gfx.Paragraph(job.Title, x + 26f, ty, w - 52f, 0.66f, Theme.Text, 4) + 6f;
            Gfx.Text((on ? Loc.T("enabled") : Loc.T("disabled")).ToUpperInvariant(), x + 26f, ty, 0.26f, on ? new Col(80, 160, 255) : Theme.Dim, Align.Left, 0, false);
            ty += 40f;

            Label(Loc.T("ext.how"), x + 26f, ty);
            ty += 28f;
            ty += Gfx.Paragraph(Loc.T("job." + job.Id + ".d"), x + 26f, ty, w - 52f, 0.3f, Theme.Text, 0) + 24f;

            Label(Loc.T("job.bonus"), x + 26f, ty);
            ty += 28f;
            ty += Gfx.Paragraph(Loc.T("job." + job.Id + ".bonus"), x + 26f, ty, w - 52f, 0.3f, bonus ? new Col(242, 197, 17) : Theme.Text, 0) + 14f;
            Gfx.Text(JobStatus(job), x + 26f, ty, 0.28f, bonus ? new Col(242, 197, 17) : Theme.Muted, Align.Left, 0, false);

            float by = y + h - 64f;
            // The call-car button appears only for an enabled job that defines OwnVehicles. It
            // spawns the vehicle, then closes the menu.
            if (job.OwnVehicles != null && on && Ui.Button("ext.car." + job.Id, x + 26f, by, 300f, 44f, Loc.T("job.callcar"), BtnStyle.Primary, true, 0.3f))
            {
                Jobs.SpawnOwnVehicle(job);
                Close();
            }
            string label = on ? Loc.T("ext.turnoff") : Loc.T("ext.turnon");
            // The toggle passes the job object to SetEnabled, while the state is read by job.Id.
            if (Ui.Button("ext.toggle." + job.Id, x + w - 326f, by, 300f, 44f, label, on ? BtnStyle.Normal : BtnStyle.Primary, true, 0.3f))
                Jobs.SetEnabled(job, !on);
        }

        /// <summary>
        /// This public method opens the menu straight on the finale page. It clears
        /// inventoryDirect, resets focus and plays the gold medal sound.
        /// </summary>
        public void OpenFinale()
        {
            wantOpen = true;
            page = Page.Finale;
            inventoryDirect = false;
            Ui.ResetFocus();
            Gfx.Sound("MEDAL_GOLD", "HUD_AWARDS");
        }
    }
}

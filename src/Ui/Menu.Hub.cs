/*
 * Draws the gang-wars hub, its settings page and the gang outfit picker, as parts of a Menu that
 * is redrawn every frame. Each draw method lays out fixed-size panels around the screen centre and
 * registers widgets with Ui by string id. Each change is written straight to gw or its Settings,
 * and most are saved at once. Hub cards move to other pages through Go, while a difficulty change
 * is only staged in pendingDifficulty and resetStep. Sec and Num build the rows that the balance
 * list on the settings page shows.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GTA;
using GTA.Native;
using StreetsOfLS.Core;
using StreetsOfLS.Gangs;
using Control = GTA.Control;

namespace StreetsOfLS.Ui
{
    public partial class Menu
    {
        // ----------------------------------------------------------- Gang wars
        void DrawHub(float slide)
        {
            // The panel is centred horizontally, and slide shifts it down while the page animates
            // in or out.
            float x = (Gfx.VW - 1240f) / 2f, y = 110f + slide;
            Panel(x, y, 1240f, 860f);
            // When BackButton reports true, the rest of the hub is skipped for this frame.
            if (BackButton(x + 40f, y + 34f)) return;
            Header(x + 40f + 60f, y + 34f, 1240f - 2 * 40f - 60f, Loc.T("gw.title"), Loc.T("hub.subtitle"), Loc.T("hint.back"));
            float top = y + 140f;

            // The on/off switch.
            Gfx.Rect(x + 40f, top, 1240f - 2 * 40f, 60f, Theme.Surface);
            // Toggle needs a ref local, and the change reaches gw only through SetEnabled when
            // Toggle reports a flip.
            bool en = gw.Enabled;
            Gfx.TextMid(Loc.T("gw.toggle"), x + 40f + 20f, top + 30f, 0.36f, Theme.Text);
            if (Ui.Toggle("hub.enabled", x + 40f + 250f, top + 15f, 60f, 30f, ref en)) gw.SetEnabled(en);

            // Compact status line: my gang, my rank, what I hold, the wars.
            Gang my = gw.S.Find(gw.S.MyGangId);
            // Falls back to the "no gang" text when no gang is picked, and adds rank and share
            // only when the map is loaded; the 0.# format turns a share of 37.25 into "37.3%".
            Gfx.TextMid(Loc.T("gw.mygang") + ":  " + ((my != null ? my.Name : null) ?? Loc.T("gw.nogang")) +
                        (my != null && gw.Map.Loaded ? string.Format("   {0} ({1:0.#}%)", Politics.RankName(gw.Politics.Rank), gw.Politics.TerritoryShare) : ""),
                        x + 40f + 360f, top + 30f, 0.32f, my != null ? Col.Rgb(my.Color) : Theme.Muted);
            // The Wars list is read only once the map has loaded, and the count shows 0 before
            // that.
            int wars = gw.Map.Loaded ? gw.Map.Wars.Count : 0;
            Gfx.TextMid(Loc.T("hub.wars") + ":  " + wars, x + 1240f - 40f - 20f, top + 30f, 0.32f, wars > 0 ? Theme.Accent : Theme.Muted, Align.Right);

            // Once the finale has been shown, the hub carries a link back to it.
            if (gw.Politics.D.FinaleShown && Ui.Button("hub.finale", x + 1240f - 40f - 330f, top + 12f, 150f, 36f,
                Loc.T("fin.results"), BtnStyle.Ghost, true, 0.26f))
                OpenFinale();

            // The panels: each opens its own menu page.
            const float cw = (1240f - 2 * 40f - 40f) / 3f, ch = 250f, vgap = 20f;
            float first = top + 60f + 24f;
            // CX and CY both take the card index, so the cards form a three-column grid: index 4
            // gives column 4 % 3 = 1 and row 4 / 3 = 1.
            float CX(int c) { return x + 40f + c % 3 * (cw + 20f); }
            float CY(int r) { return first + r / 3 * (ch + vgap); }
            // Districts are counted only when there is a gang and a loaded map, and the stat line
            // stays empty without a gang.
            int owned = my != null && gw.Map.Loaded ? gw.Map.DistrictsOf(my.Id, gw.S).Count : 0;
            HubCard("hub.planning", "01", Loc.T("hub.planning"), Loc.T("hub.planning.desc"),
                my != null ? owned + " " + Loc.T("gw.districts") : "", CX(0), CY(0), cw, ch, Page.Planning);
            HubCard("hub.gangs", "02", Loc.T("hub.gangs"), Loc.T("hub.gangs.desc"), gw.S.Gangs.Count + " " + Loc.T("hub.gangcount"), CX(1), CY(1), cw, ch, Page.Gangs);
            int waiting = gw.Politics.D.Pending.Count;
            // The stat line shows the first that applies: endgame notice, then the number of
            // pending items, then authority.
            HubCard("hub.politics", "03", Loc.T("hub.politics"), Loc.T("hub.politics.desc"),
                gw.Endgame ? Loc.T("fed.politicsoff") : waiting > 0 ? Loc.T("ev.waiting") + ": " + waiting : string.Format("{0}: {1:0}", Loc.T("pol.authority"), gw.Politics.Authority), CX(2), CY(2), cw, ch, Page.Politics);
            HubCard("hub.powers", "04", Loc.T("pw.title"), Loc.T("pw.desc"), string.Format("{0}: {1:0}", Loc.T("pol.authority"), gw.Politics.Authority), CX(3), CY(3), cw, ch, Page.Powers);
            // Shows active companions against the crew limit, with the number of living friends in
            // brackets.
            HubCard("hub.crew", "05", Loc.T("crew.title"), Loc.T("crew.desc"), gw.Ai.CompanionCount + "/" + gw.Crew.MaxActive + "  (" + gw.Crew.Friends.Count(f => !f.Dead) + ")", CX(4), CY(4), cw, ch, Page.Crew);
            HubCard("hub.settings", "06", Loc.T("hub.settings"), Loc.T("hub.settings.desc"), "", CX(5), CY(5), cw, ch, Page.Settings);
        }

        /// <summary>One hub card: number, title, description and a stat line; activating it opens the target page.</summary>
        void HubCard(string id, string number, string title, string desc, string stat, float x, float y, float w, float h, Page target)
        {
            // Reg gives hover, and the animation value t eases toward 1 while the card is hovered
            // or focused, toward 0 otherwise.
            bool hover = Ui.Reg(id, x, y, w, h);
            float t = Ui.Anim(id, Ui.Focused(id) || hover ? 1f : 0f, 14f);
            Gfx.Rect(x, y, w, h, Col.Lerp(Theme.Surface, Theme.SurfaceHi, t));
            Gfx.Frame(x, y, w, h, 1f, Col.Lerp(Theme.Border, Theme.Accent, t));
            // The accent bar grows from a quarter of the card width at t = 0 to the full width at
            // t = 1.
            Gfx.Rect(x, y, w * (0.25f + 0.75f * t), 4f, Theme.Accent);
            Gfx.Text(number, x + 22f, y + 22f, 0.3f, Theme.Dim, Align.Left, 0, false, 0f);
            float ty = y + 70f;
            // Paragraph returns the height it used, so the description starts below the title
            // however many lines the title wraps to.
            ty += Gfx.Paragraph(title, x + 22f, ty, w - 44f, 0.66f, Theme.Text, 4);
            Gfx.Paragraph(desc, x + 22f, ty + 12f, w - 44f, 0.3f, Theme.Muted, 0);
            if (stat.Length > 0) Gfx.Text(stat, x + 22f, y + h - 44f, 0.3f, Theme.Accent, Align.Left, 0, false, 0f);
            Gfx.Text(">", x + w - 30f, y + h - 48f, 0.5f, Col.Lerp(Theme.Dim, Theme.Text, t), Align.Left, 0, false, 0f);
            if (Ui.Activated(id, hover))
            {
                // Before the Gangs page opens, selectedGang is reset to the first gang's id if it
                // is unset or names a gang that no longer exists; it stays null when there are no
                // gangs.
                if (target == Page.Gangs && (selectedGang == null || gw.S.Find(selectedGang) == null))
                    selectedGang = gw.S.Gangs.FirstOrDefault()?.Id;
                Go(target);
            }
        }

        // ------------------------------------------------------------ Settings
        void DrawSettings(float slide)
        {
            float x = (Gfx.VW - 1180f) / 2f, y = 20f + slide;
            Panel(x, y, 1180f, 1040f);
            if (BackButton(x + 40f, y + 34f)) return;
            Header(x + 40f + 60f, y + 34f, 1180f - 2 * 40f - 60f, Loc.T("hub.settings"), Loc.T("hub.settings.desc"), Loc.T("hint.back"));
            Settings S = gw.S;
            // Two columns: (1180 - 80 - 40) / 2 = 530 pixels each, with a 40-pixel gap between
            // them.
            const float w = (1180f - 2 * 40f - 40f) / 2f;
            float lx = x + 40f, rx = x + 40f + w + 40f, y0 = y + 148f, yy = y0;
            // Left column: general options.
            Label(Loc.T("set.general"), lx, yy); yy += 28f;
            bool wv; int alpha;
            bool en = gw.Enabled; Row(lx, yy, w, Loc.T("gw.toggle"));
            if (Ui.Toggle("set.enabled", lx + w - 76f, yy + 13f, 60f, 30f, ref en)) gw.SetEnabled(en);
            yy += 54f;
            Row(lx, yy, w, Loc.T("diff.title"));
            const float dw = 118f;
            for (int i = 0; i < Difficulty.All.Length; i++)
            {
                string d = Difficulty.All[i];
                bool cur = d == Difficulty.Current;
                // The buttons are right-aligned with a pitch of dw + 6 = 124, so the last one (i =
                // n - 1) ends 16 pixels short of the row edge.
                float bx = lx + w - 16 - (Difficulty.All.Length - i) * (dw + 6f) + 6f;
                // Clicking the current difficulty does nothing; any other one is only recorded in
                // pendingDifficulty, with resetStep set to 1, and Difficulty.Current is left
                // unchanged here.
                if (Ui.Button("set.diff." + d, bx, yy + 9f, dw, 38f, Difficulty.Name(d), cur ? BtnStyle.Select : BtnStyle.Ghost, true, 0.26f) && !cur)
                { pendingDifficulty = d; resetStep = 1; Ui.ResetFocus(); }
                if (Ui.Hover(bx, yy + 9f, dw, 38f)) Ui.Tooltip = Loc.T("diff." + d + ".d");
            }
            yy += 54f;
            Row(lx, yy, w, Loc.T("gw.mygang"));
            MyGangSelector(lx + w - 276f, yy + 8f, 260f, 40f); yy += 54f;
            GangSkinRow(lx, yy, w); yy += 54f;
            Row(lx, yy, w, Loc.T("gw.world"));
            bool wt = S.WorldTerritories;
            if (Ui.Toggle("set.world", lx + w - 76f, yy + 13f, 60f, 30f, ref wt)) gw.SetWorldTerritories(wt);
            yy += 54f;
            Row(lx, yy, w, Loc.T("set.fromzero"));
            if (Ui.Hover(lx, yy, w - 90f, 54f)) Ui.Tooltip = Loc.T("set.fromzero.d");
            bool fz = S.FromZero;
            // Turning FromZero on also records the current gang id in FromZeroDone, or an empty
            // string when no gang is picked.
            if (Ui.Toggle("set.fromzero", lx + w - 76f, yy + 13f, 60f, 30f, ref fz)) { S.FromZero = fz; if (fz) S.FromZeroDone = S.MyGangId ?? ""; gw.SaveSettings(); }
            yy += 54f;
            Row(lx, yy, w, Loc.T("set.voice"));
            // With only two voices, either direction from the selector swaps male and female.
            if (Ui.Selector("set.voicepick", lx + w - 286f, yy + 8f, 190f, 40f, Loc.T("set.voice." + S.StreakVoice)) != 0)
            { S.StreakVoice = S.StreakVoice == "male" ? "female" : "male"; gw.SaveSettings(); }
            wv = S.StreakVoiceOn; if (Ui.Toggle("set.voiceon", lx + w - 76f, yy + 13f, 60f, 30f, ref wv)) { S.StreakVoiceOn = wv; gw.SaveSettings(); }
            yy += 54f;
            Row(lx, yy, w, Loc.T("set.map"));
            if (Ui.Button("set.openmap", lx + w - 216f, yy + 8f, 200f, 40f, Loc.T("gw.openmap"), BtnStyle.Normal, true, 0.32f)) OpenMap();
            yy += 54f;
            alpha = S.MapAlpha;
            // Alpha is kept within 20 to 255, and the change is marked dirty rather than saved
            // here.
            if (SettingSlider("set.alpha", Loc.T("set.alpha"), lx, yy, w, ref alpha, 20, 255, "")) { S.MapAlpha = alpha; gw.MarkDirty(); }
            yy += 66f;
            // The hint's height is added to yy so the debug tools start below it.
            yy += Gfx.Paragraph(Loc.T("set.movedhint"), lx, yy, w, 0.26f, Theme.Dim) + 16f;

            // Debug mode adds the test tools below the general options.
            if (S.DebugMode) GangDebugTests(lx, yy, w);

            // Right column: the balance tunables, scrollable, in whatever height is left.
            Label(Loc.T("set.balance"), rx, y0); yy = y0 + 28f;
            // The right column starts again at y0, and the list gets the height down to 40 pixels
            // above the panel bottom; its scroll offset lives in balanceScroll between frames.
            BalanceList(BalanceRows(), ref balanceScroll, rx, yy, w, (y + 1040f - 40f) - yy);
        }

        // ------------------------------------------------ gang profile picker
        /// <summary>
        /// Lets the player pick one of their own gang's outfits and switch wearing it on or off.
        /// </summary>
        void GangSkinRow(float x, float y, float w)
        {
            Settings S = gw.S;
            Gang me = S.Find(S.MyGangId);
            // A gang without a skin list is treated as having no skins.
            List<string> skins = (me != null ? me.Skins : null) ?? new List<string>();
            string label = Loc.T("set.gangskin");
            Row(x, y, w, label);
            float sx = x + 18f + Gfx.TextWidth(label, 0.34f) + 14f;
            // The selector fills the space between the label and the toggle, but is never narrower
            // than 120 pixels.
            float sw = System.Math.Max(120f, x + w - 88f - sx);
            if (Ui.Hover(x, y, sx - x, 52f)) Ui.Tooltip = Loc.T("set.gangskin.d");
            // Without Jobs, a gang or any skins, only a short notice is drawn, so the code below
            // can rely on Jobs and me being non-null.
            if (Jobs == null || me == null || skins.Count == 0)
            { Gfx.TextMid(Loc.T(me == null ? "gw.pickgang" : "set.gangskin.none"), x + w - 16f, y + 26f, 0.26f, Theme.Dim, Align.Right); return; }
            // A stored model that is not among this gang's skins is replaced by the first one,
            // without a save.
            if (!skins.Contains(S.GangSkinModel ?? "")) S.GangSkinModel = skins[0];
            int dir = Ui.Selector("set.gangskinpick", sx, y + 8f, sw, 40f, Lore.LabelOf(S.GangSkinModel));
            if (dir != 0)
            {
                // Adding skins.Count keeps the index non-negative: with 3 skins, stepping back
                // from index 0 gives (0 - 1 + 3) % 3 = 2.
                int i = (skins.IndexOf(S.GangSkinModel) + dir + skins.Count) % skins.Count;
                S.GangSkinModel = skins[i]; gw.SaveSettings();
                // A new pick is put on at once only while wearing is switched on.
                if (S.GangSkinOn) Jobs.Skins.Choose(S.GangSkinModel);
            }
            // The toggle shows on only if the setting is on, Jobs.Skins is enabled and its current
            // model belongs to this gang.
            bool on = S.GangSkinOn && Jobs.Skins.Enabled && skins.Contains(Jobs.Skins.Model ?? "");
            if (Ui.Toggle("set.gangskinon", x + w - 76f, y + 13f, 60f, 30f, ref on))
            { S.GangSkinOn = on; gw.SaveSettings(); if (on) Jobs.Skins.Choose(S.GangSkinModel); else Jobs.Skins.SetEnabled(false); }
        }

        /// <summary>
        /// A section row carries only its key, with no bounds or accessors.
        /// </summary>
        static BalanceRow Sec(string key) { return new BalanceRow { Key = key }; }
        /// <summary>
        /// A numeric row keeps its bounds and unit together with the get and set delegates that
        /// read and write the underlying value.
        /// </summary>
        static BalanceRow Num(string key, int min, int max, string unit, System.Func<int> get, System.Action<int> set) { return new BalanceRow { Key = key, Min = min, Max = max, Unit = unit, Get = get, Set = set }; }
    }
}

using System;
using GTA;
using GTA.Native;
using StreetsOfLS.Core;
using StreetsOfLS.Gangs;

namespace StreetsOfLS.Ui
{
    /// <summary>
    /// Gameplay-time HUD: the current district's name and owning gang, its gang's strength here,
    /// the alert countdown, and the panels of whatever else is running.
    /// </summary>
    public static class GangHud
    {
        /// <summary>
        /// Panel width, right margin and first panel top, in the 1080-high layout space.
        /// </summary>
        private const float W = 340, Right = 40, Top = 200;

        /// <summary>Draws the whole HUD: panels stacked down the right edge, prompts at the bottom.</summary>
        public static void Draw(GangWar gw)
        {
            // Nothing draws over the pause menu, the prompts included.
            if (Function.Call<bool>(Hash.IS_PAUSE_MENU_ACTIVE)) return;

            float x = Gfx.VW - W - Right;
            float y = Top;
            // The banner is centred and takes no room in the stacked column.
            StreakBanner(gw.Streaks);

            // A district that is still at war keeps its panel after you leave it.
            var session = gw.Ai.Active ?? gw.Ai.WarAway;
            // Each panel returns the height it drew. The 8 px gap is added even when a panel
            // returns 0.
            if (session != null) y += DistrictPanel(gw, session, x, y) + 8;
            if (gw.Wars.Engaged != null) y += WarPanel(gw, gw.Wars.Engaged, x, y) + 8;
            if (gw.Ai.Neutral != null) y += NeutralPanel(gw, gw.Ai.Neutral, x, y) + 8;

            if (gw.Hitmen.Active)
            {
                var hitGang = gw.S.Find(gw.Hitmen.Gang);
                y += InfoPanel(x, y, Loc.T("hit.title"), $"{Loc.T("hit.left")}: {gw.Hitmen.Alive}/{gw.Hitmen.Total}",
                    hitGang?.Name, Col.Rgb(hitGang != null ? hitGang.Color : 0xFF4655)) + 8;
            }

            var missions = gw.Missions;
            if (missions.Active.HasValue)
            {
                // With 125.7 seconds left this reads "2:05". With no time left the clock note is
                // dropped.
                string clock = missions.TimeLeft > 0
                    ? $"{Math.Floor(missions.TimeLeft / 60f)}:{(int)missions.TimeLeft % 60:00}" : null;
                y += InfoPanel(x, y, Missions.Title(missions.Active.Value), missions.Objective, clock, Theme.Accent) + 8;
            }

            if (gw.Feds.Objective != null)
                y += InfoPanel(x, y, Loc.T("fed.title"), gw.Feds.Objective, null, new Col(60, 110, 240, 255)) + 8;

            if (gw.Politics.Objective != null)
            {
                var target = gw.S.Find(gw.Politics.Assassination?.Gang);
                y += InfoPanel(x, y, Loc.T("sch.assassinate"), gw.Politics.Objective, target?.Name,
                    Col.Rgb(target != null ? target.Color : 0xFF4655)) + 8;
            }

            // Events waiting for a decision: a pulsing reminder bottom right.
            int pending = gw.Politics.D.Pending.Count;
            if (pending > 0)
                Gfx.Text($"{Loc.T("ev.waiting")} ({pending})  —  {Pad.Show(gw.S.MenuKey)}", Gfx.VW - Right, 1020, 0.30f,
                    Theme.Accent.WithAlpha((int)(170 + 80 * Math.Sin(Ui.Time * 4))), Align.Right, 0, true);

            if (missions.Prompt != null) KeyPrompt("E", missions.Prompt);

            // Cutscene: letterbox bars and subtitle only.
            if (missions.Cutscene)
            {
                // The bars are 110 px at the top and bottom. Panels already stacked above stay on
                // screen, and everything after this block is skipped.
                Gfx.Rect(0, 0, Gfx.VW, 110, new Col(0, 0, 0, 255));
                Gfx.Rect(0, 970, Gfx.VW, 110, new Col(0, 0, 0, 255));
                if (missions.Subtitle != null)
                    Gfx.Text(missions.Subtitle, Gfx.VW / 2f, 996, 0.42f, Theme.Text, Align.Center, 0, true);
                return;
            }

            if (gw.Economy.Carried != null)
                y += InfoPanel(x, y, Loc.T("eco.carrying"), $"{gw.Economy.Carried.Amount} {Loc.T("eco.res")}",
                    Loc.T("eco.carrying.note"), new Col(242, 197, 17, 255)) + 8;

            // PossessPanel's height already includes its gap. The crew panel comes last, so its
            // height is not needed.
            y += PossessPanel(gw, x, y);
            CrewPanel(gw, x, y);
            RecruitPrompt(gw);

            if (gw.Economy.UnloadDistrict != 0)
                KeyPrompt(gw.S.UnloadKey, $"{Loc.T("eco.unload")} ({gw.Economy.Carried?.Amount ?? 0})");
        }

        /// <summary>Centre-top banner for a kill-streak milestone; fades out over its last half second.</summary>
        private static void StreakBanner(KillStreaks ks)
        {
            // A banner is taken to last 2.5 seconds. It fades in over its first sixth of a second
            // and out over its last half second. Its scale drops from 1.35 to 1.05 during the
            // first quarter second.
            float left = ks.BannerUntil - Ui.Time;
            if (ks.Banner == null || left <= 0) return;
            float age = 2.5f - left;
            float a = Math.Min(1f, Math.Min(age * 6f, left * 2f)); // fade in, fade out
            float scale = 1.05f + Math.Max(0f, 0.25f - age) * 1.2f; // small pop at the start
            var c = new Col(255, 200, 40, (int)(255 * a));
            Gfx.Text(ks.Banner.ToUpperInvariant(), Gfx.VW / 2f, 230, scale, c, Align.Center, 4, true);
            // The kill count appears from a spree of five, and its line moves down as the banner's
            // scale grows.
            if (ks.Spree >= 5)
                Gfx.Text($"{Loc.T("ks.kills")}: {ks.Spree}", Gfx.VW / 2f, 230 + scale * 70f,
                    0.36f, new Col(240, 240, 240, (int)(220 * a)), Align.Center, 0, true);
        }

        /// <summary>"Your gang — N resources" + hourly net, shared by every panel so the income is visible wherever you are.</summary>
        public static void FinanceLine(GangWar gw, float x, float y, float w)
        {
            int res = gw.Map.TotalResources(gw.S.MyGangId, gw.S);
            Gfx.Text($"{Loc.T("fin.gang")}: {res}", x, y, 0.26f, Theme.Text, Align.Left, 0, false);
            Gfx.Text($"{Loc.T("fin.hour")}  +{gw.IncomeLastHour} / -{gw.ExpenseLastHour}",
                x + w, y, 0.26f, Theme.Muted, Align.Right, 0, false);
        }

        /// <summary>A bordered counter panel: caption, big value, optional note — shared so every
        /// counter looks the same.</summary>
        private static float InfoPanel(float x, float y, string caption, string value, string note, Col accent)
        {
            // The height is fixed at 92 px and returned for stacking. The caption must not be
            // null, but a null or empty note is skipped.
            Gfx.Rect(x, y, W, 92, Theme.Panel.WithAlpha(215));
            Gfx.Rect(x, y, 4, 92, accent);
            Gfx.Text(caption.ToUpperInvariant(), x + 18, y + 10, 0.26f, Theme.Muted, Align.Left, 0, false);
            // Values that outgrow the line shrink to fit rather than stamping through the border.
            Gfx.Text(Gfx.Fit(value, W - 36, 0.5f, 4), x + 18, y + 26, 0.5f, accent, Align.Left, 4, false);
            if (!string.IsNullOrEmpty(note))
                Gfx.Text(Gfx.Fit(note, W - 36, 0.26f, 0), x + 18, y + 92 - 26, 0.26f, Theme.Text, Align.Left, 0, false);
            return 92;
        }

        /// <summary>The possession panel while active; otherwise the hint to take over a district from here
        /// (pad glyphs on a pad, the rebindable key otherwise).</summary>
        private static float PossessPanel(GangWar gw, float x, float y)
        {
            // If your gang is not found, the tint falls back to the accent colour.
            var myGang = gw.S.Find(gw.S.MyGangId);
            var tint = myGang != null ? Col.Rgb(myGang.Color) : Theme.Accent;
            // Both heights this method returns include the 8 px gap that follows the panel.
            if (gw.Possession.Active)
                return InfoPanel(x, y, Loc.T("pos.title"), gw.Map.AreaName(gw.Possession.District),
                    $"{Pad.Show(gw.S.PossessKey)}  {Loc.T("pos.back")}", tint) + 8;

            // 0 means no district can be taken from here, so nothing is drawn.
            int available = gw.Possession.Available(gw.CurrentZone);
            if (available == 0) return 0;

            Gfx.Rect(x, y, W, 40, Theme.Panel.WithAlpha(215));
            Gfx.Rect(x, y, 4, 40, Theme.Accent);

            float bx = x + 48;
            if (Pad.Active)
            {
                // The label starts 12 px after the glyphs, however wide they draw.
                bx = x + 14 + Ui.PadIcons(Pad.Spec(gw.S.PossessKey), x + 14, y + 20, 22) + 12;
            }
            else
            {
                Gfx.Rect(x + 14, y + 8, 24, 24, Theme.Text);
                Gfx.TextMid(gw.S.PossessKey, x + 26, y + 20, 0.32f, new Col(15, 15, 18, 255), Align.Center);
            }
            // The label is fitted to the space left between the key and the panel's 16 px right
            // padding.
            Gfx.TextMid(Gfx.Fit($"{Loc.T("pos.hint")}: {gw.Map.AreaName(available)}", x + W - 16 - bx, 0.28f, 0),
                bx, y + 20, 0.28f, Theme.Text);
            // The 40 px strip plus the 8 px gap.
            return 48;
        }

        /// <summary>One-line passive status ribbon at the bottom centre. Small, theme-coloured,
        /// no action — the tiny sibling of the action prompts.</summary>
        public static void HintLine(string text)
        {
            // Nothing over the pause menu.
            if (Function.Call<bool>(Hash.IS_PAUSE_MENU_ACTIVE)) return;
            float w = Gfx.TextWidth(text, 0.32f) + 40, h = 40;
            float x = (Gfx.VW - w) / 2, y = 890;
            Gfx.Rect(x, y, w, h, Theme.Panel);
            Gfx.Rect(x, y, 3, h, new Col(80, 160, 255, 255));
            Gfx.TextMid(text, Gfx.VW / 2, y + h / 2, 0.32f, Theme.Text, Align.Center);
        }

        /// <summary>A bottom-centre action prompt: a theme-coloured key chip (or pad glyphs) + label.</summary>
        public static void KeyPrompt(string key, string text)
        {
            if (Pad.Active)
            {
                // Pad owner: the glyph *is* the button. Same look as the chip it replaces.
                string spec = Pad.Spec(key);
                // The text starts 14 px after the glyphs, which are drawn from 10 px in.
                float icons = Ui.PadIconsWidth(spec, 24);
                float w = Gfx.TextWidth(text, 0.34f) + icons + 40, h = 40;
                float x = (Gfx.VW - w) / 2, y = 860;
                Gfx.Rect(x, y, w, h, Theme.Panel.WithAlpha(220));
                Ui.PadIcons(spec, x + 10, y + h / 2, 24);
                Gfx.TextMid(text, x + icons + 24, y + h / 2, 0.34f, Theme.Text);
                return;
            }
            // The chip is at least 24 px wide, which makes it square for a single letter and wider
            // for longer key names.
            float kw = Math.Max(24, Gfx.TextWidth(key, 0.30f) + 14);
            float w2 = Gfx.TextWidth(text, 0.34f) + kw + 46, h2 = 40;
            float x2 = (Gfx.VW - w2) / 2, y2 = 860;
            Gfx.Rect(x2, y2, w2, h2, Theme.Panel.WithAlpha(220));
            Gfx.Rect(x2 + 8, y2 + 8, kw, 24, Theme.Text);
            Gfx.TextMid(key, x2 + 8 + kw / 2, y2 + h2 / 2, 0.30f, new Col(15, 15, 18, 255),
                Align.Center);
            Gfx.TextMid(text, x2 + kw + 20, y2 + h2 / 2, 0.34f, Theme.Text);
        }

        /// <summary>A gang war between two rival gangs: how many of each are still here, and whether
        /// it's yours. Shown while the war is live.</summary>
        private static float WarPanel(GangWar gw, WarState w, float x, float y)
        {
            var attacker = gw.S.Find(w.Attacker);
            var defender = gw.S.Find(w.Defender);
            // If either gang is unknown, nothing is drawn and 0 is returned.
            if (attacker == null || defender == null) return 0;

            const float h = 92;
            Gfx.Rect(x, y, W, h, Theme.Panel.WithAlpha(215));
            // Split on the two gang colours so the sides read at a glance.
            Gfx.Rect(x, y, W / 2, 4, Col.Rgb(attacker.Color));
            Gfx.Rect(x + W / 2, y, W / 2, 4, Col.Rgb(defender.Color));

            Gfx.Text(Loc.T("hud.gangwar").ToUpperInvariant(), x + 18, y + 12, 0.26f, Theme.Muted, Align.Left, 0, false);

            // Attackers left in the raid vs defenders left in the district.
            var raid = gw.Wars.RaidOf(w);
            var sess = gw.Ai.SessionFor(w.District);
            // The counts include members still to spawn. A missing raid or session counts as 0.
            int al = raid != null ? raid.Alive + raid.ToSpawn : 0;
            int dl = sess != null ? sess.Alive + sess.Pending.Count : 0;

            float half = W / 2 - 18;
            Gfx.Text(Gfx.Fit($"{attacker.Name}  {al}", half - 8, 0.30f, 0), x + 18, y + 34, 0.30f, Col.Rgb(attacker.Color), Align.Left, 0, false);
            Gfx.Text(Gfx.Fit($"{dl}  {defender.Name}", half - 8, 0.30f, 0), x + W - 18, y + 34, 0.30f, Col.Rgb(defender.Color), Align.Right, 0, false);

            // Your gang's war asks for help; anyone else's is just watched.
            string me = gw.S.MyGangId;
            // The war counts as yours if either side is your gang.
            string note = w.Attacker == me || w.Defender == me
                ? Loc.T("hud.war.help") : Loc.T("hud.war.watch");
            Gfx.Text(Gfx.Fit(note, W - 36, 0.26f, 0), x + 18, y + 62, 0.26f, Theme.Text, Align.Left, 0, false);
            return h;
        }

        /// <summary>A bare turf capture: a capture meter and what's holding it up. Shown while one is live.</summary>
        private static float NeutralPanel(GangWar gw, NeutralCapture n, float x, float y)
        {
            var my = gw.S.Find(gw.S.MyGangId);
            if (my == null) return 0;

            const float h = 100;
            Gfx.Rect(x, y, W, h, Theme.Panel.WithAlpha(215));
            Gfx.Rect(x, y, 4, h, Theme.Muted);
            Gfx.Text(Loc.T("hud.neutral").ToUpperInvariant(), x + 18, y + 10, 0.26f, Theme.Muted, Align.Left, 0, false);

            // The meter: building this gang's hold.
            float frac = n.Progress / Math.Max(1f, gw.S.NeutralCaptureSeconds);
            Gfx.Text($"{Loc.T("hud.capture")}  {System.Math.Floor(n.Progress)}/{gw.S.NeutralCaptureSeconds:0} {Loc.T("hud.sec")}",
                x + 18, y + 30, 0.30f, Theme.Text, Align.Left, 0, false);
            const float b = 18f, bw = W - 2 * b;
            Gfx.Rect(x + b, y + 56, bw, 6, Theme.Off);
            Gfx.Rect(x + b, y + 56, bw * frac, 6, Col.Rgb(my.Color));

            // Status line: what's stopping you or closing in, counted down to the wire.
            string status;
            Col statusC = Theme.Muted;
            // This flips every third of a second. A countdown of 10 or less blinks between the
            // accent and text colours, while one above 10 stays accent.
            bool urgent = ((int)(Ui.Time * 3)) % 2 == 0;
            // Only one status shows, taken in this order: the return countdown, a live invasion,
            // too few resources, too little crew, then holding. A LeftAt of 0 or more means you
            // have left.
            if (n.LeftAt >= 0)
            {
                float left = Math.Max(0, n.LeftAt + gw.S.ReturnSeconds - Ui.Time);
                status = $"{Loc.T("hud.return")}  {Math.Ceiling(left)} {Loc.T("hud.sec")}";
                statusC = urgent || left > 10 ? Theme.Accent : Theme.Text;
            }
            else if (n.Invasion != null && !n.Invasion.Wiped)
            {
                var invader = gw.S.Find(n.Invasion.GangId);
                status = $"{Loc.T("hud.invasion")}: {invader?.Name}  {n.Invasion.Alive + n.Invasion.ToSpawn}";
                statusC = Theme.Accent;
            }
            else if (!n.CanAfford)
            {
                status = $"{Loc.T("cost.need")} {gw.S.NeutralCost} {Loc.T("eco.res")} ({Loc.T("cost.have")} {gw.Map.TotalResources(gw.S.MyGangId, gw.S)})";
                statusC = Theme.Accent;
            }
            else if (n.CompanionsNear < gw.S.NeutralMinCompanions)
            {
                status = $"{Loc.T("hud.needcrew")}  {n.CompanionsNear}/{gw.S.NeutralMinCompanions}";
                statusC = Theme.Accent;
            }
            else status = Loc.T("hud.holding");

            Gfx.Text(Gfx.Fit(status, W - 36, 0.28f, 0), x + 18, y + 72, 0.28f, statusC, Align.Left, 0, false);
            return h;
        }

        /// <returns>Panel height, so the next panel below stacks without overlapping it.</returns>
        private static float DistrictPanel(GangWar gw, Session s, float x, float y)
        {
            var gang = gw.S.Find(s.GangId);
            if (gang == null) return 0;

            bool mine = gang.Id == gw.S.MyGangId;
            // Left a district that is still at war: the panel stays, with the return countdown.
            bool away = s == gw.Ai.WarAway && s != gw.Ai.Active;
            // Own turf needs room for the cops countdown above the finance line.
            float h = mine ? (gw.Ai.OwnTurfWantedLeft > 0 ? 120 : 96) : 96;
            Col tint = Col.Rgb(gang.Color);

            Gfx.Rect(x, y, W, h, Theme.Panel.WithAlpha(215));
            Gfx.Rect(x, y, 4, h, tint);
            Gfx.Text((mine ? Loc.T("hud.own") : Loc.T("hud.territory")).ToUpperInvariant(), x + 18, y + 10, 0.26f, Theme.Muted, Align.Left, 0, false);
            Gfx.Text(Gfx.Fit(gang.Name, 170, 0.5f, 4), x + 18, y + 26, 0.5f, tint, Align.Left, 4, false);

            // Members here vs the district's whole roster.
            Gfx.Text($"{Loc.T("hud.members")}: {s.Alive + s.Pending.Count}/{Math.Max(s.Total, 0)}", x + W - 16, y + 12,
                0.26f, Theme.Muted, Align.Right, 0, false);
            Gfx.Text($"{Loc.T("plan.resources")}: {gw.Map.Resources(s.District)}/100", x + W - 16, y + 34,
                0.26f, Theme.Muted, Align.Right, 0, false);
            // Your own district returns from this block, so it never shows a return countdown or
            // an alert state.
            if (mine)
            {
                // Countdown until the cops leave your turf.
                float copsLeft = gw.Ai.OwnTurfWantedLeft;
                if (copsLeft > 0)
                    Gfx.Text($"{Loc.T("hud.copsleave")}  {Math.Ceiling(copsLeft)} {Loc.T("hud.sec")}", x + 18, y + h - 52,
                        0.28f, Theme.Text, Align.Left, 0, false);
                FinanceLine(gw, x + 18, y + h - 28, W - 36);
                return h;
            }

            // Status line: the return countdown, or the district's alert state.
            float statusY = y + h - 28;
            bool urgent = ((int)(Ui.Time * 3)) % 2 == 0;
            if (away)
            {
                float left = Math.Max(0f, s.LeftAt + gw.S.ReturnSeconds - Ui.Time);
                Gfx.Text($"{Loc.T("hud.return")}  {Math.Ceiling(left)} {Loc.T("hud.sec")}", x + 18, statusY, 0.30f,
                    urgent || left > 10 ? Theme.Accent : Theme.Text, Align.Left, 0, false);
                return h;
            }
            switch (s.Alert)
            {
                // The guarded Calm case must come before the plain one, because the reverse order
                // does not compile.
                case Alert.Calm when s.Idle <= 0.05f:
                    Gfx.Text(Loc.T("hud.calm"), x + 18, statusY, 0.28f, Theme.Muted, Align.Left, 0, false);
                    break;
                case Alert.Calm:
                    // Idle divided by NoticeSeconds, capped at 1, fills the 172 px bar.
                    float frac = Math.Min(1f, s.Idle / gw.S.NoticeSeconds);
                    Gfx.Text(Loc.T("hud.watching"), x + 18, statusY, 0.28f, Theme.Text, Align.Left, 0, false);
                    Gfx.Rect(x + 150, statusY + 8, 172, 6, Theme.Off);
                    // Yellow → accent as the gang works up to running you off their turf.
                    Gfx.Rect(x + 150, statusY + 8, 172 * frac, 6,
                        Col.Lerp(new Col(240, 200, 60, 255), Theme.Accent, frac));
                    break;
                case Alert.Provoked:
                    // The countdown runs to FireAt and stops at 0.
                    float left = Math.Max(0f, s.FireAt - Ui.Time);
                    Gfx.Text($"{Loc.T("hud.leave")}  {Math.Ceiling(left)} {Loc.T("hud.sec")}", x + 18, statusY, 0.30f,
                        urgent || left > 10 ? Theme.Accent : Theme.Text, Align.Left, 0, false);
                    break;
                case Alert.Hostile:
                    Gfx.Text(Gfx.Fit(Loc.T("hud.war"), W - 34, 0.30f, 0), x + 18, statusY, 0.30f, Theme.Accent, Align.Left, 0, false);
                    break;
            }

            return h;
        }

        private static void CrewPanel(GangWar gw, float x, float y)
        {
            var gang = gw.S.Find(gw.S.MyGangId);
            // The panel is hidden when you have no companions.
            if (gang == null || gw.Ai.CompanionCount == 0) return;
            const float h = 36;
            Col tint = Col.Rgb(gang.Color);
            Gfx.Rect(x, y, W, h, Theme.Panel.WithAlpha(200));
            Gfx.Rect(x, y, 4, h, tint);
            Gfx.TextMid($"{Loc.T("hud.crew")}  {gw.Ai.CompanionCount}/{gw.Crew.MaxActive}",
                x + 18, y + h / 2, 0.32f, tint);
        }

        private static void RecruitPrompt(GangWar gw)
        {
            if (!gw.Ai.AimedAtRecruitable) return;
            string verb = gw.Ai.AimedIsCompanion ? Loc.T("hud.dismiss") : Loc.T("hud.recruit");
            // Sized to the label, so a longer translation doesn't overflow the chip.
            float w = Gfx.TextWidth(verb, 0.34f) + 70, h = 40;
            // At 910 the chip sits below the 860 action-prompt row, which ends at 900. The key
            // chip always shows "E".
            float x = (Gfx.VW - w) / 2, y = 910;
            Gfx.Rect(x, y, w, h, Theme.Panel.WithAlpha(220));
            Gfx.Rect(x + 8, y + 8, 24, 24, Theme.Text);
            Gfx.TextMid("E", x + 20, y + h / 2, 0.34f, new Col(15, 15, 18, 255), Align.Center);
            Gfx.TextMid(verb, x + 44, y + h / 2, 0.34f, Theme.Text);
        }
    }
}

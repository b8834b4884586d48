/*
 * Draws the politics tabs (schemes, council, events), the gang powers page and the stash screen,
 * as part of the larger Menu class. Each method draws and handles input in the same pass: every
 * Ui.Button call both renders a button and reports a click, and the click's action (Pol, Powers or
 * a page change) runs right away, in the middle of the frame. Selections that must last from frame
 * to frame are kept in Menu fields: the chosen gang, seat, event, log scroll, car index and stash
 * tab. Panes place their content with a running y cursor that grows as each row is drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using StreetsOfLS.Core;
using StreetsOfLS.Gangs;
using Control = GTA.Control;
using Font = GTA.UI.Font;

namespace StreetsOfLS.Ui
{
    public partial class Menu
    {
        public Shipments Ships { get; set; }

        // ---- schemes -------------------------------------------------------------------

        private void SchemesPane(float x, float y, float w, float h)
        {
            // ay is the running vertical cursor: each block below draws at ay and then moves it
            // down by that block's height.
            Gfx.Rect(x, y, w, h, Theme.Surface);
            var targetGang = gw.S.Find(polGang);
            float ay = y + 18f;

            Label(Loc.T("sch.active"), x + 20f, ay);
            ay += 28f;
            // Copied into a list so that a cancel click during the loop cannot change the sequence
            // being enumerated.
            var running = Pol.PlayerSchemes.ToList();
            // The "none" line appears only when there is neither a scheme nor an assassination,
            // because an active assassination prints its own objective line further down.
            if (running.Count == 0 && Pol.Assassination == null)
            {
                Gfx.Text(Loc.T("sch.none"), x + 20f, ay, 0.28f, Theme.Dim);
                ay += 34f;
            }
            foreach (var s in running)
            {
                var target = gw.S.Find(s.Target);
                // Fraction of the scheme's time already elapsed, clamped to 0..1, with the
                // duration floored at 1 so a zero-length scheme cannot divide by zero. Example:
                // Start 100, End 400, PlayTime 250 gives 150 / 300 = 0.5.
                float pct = Math.Max(0f, Math.Min(1f, (gw.S.PlayTime - s.Start) / Math.Max(1f, s.End - s.Start)));
                Gfx.Text(Loc.T("sch." + s.Kind) + " — " + (target != null ? target.Name : ""), x + 20f, ay, 0.30f, Col.Rgb(target != null ? target.Color : 0xFFFFFF, 255));
                // The remaining minutes are rounded up, so 90 seconds left shows as 2. The text is
                // right-aligned at w - 160, which keeps it clear of the cancel button that starts
                // at w - 140.
                Gfx.Text(string.Format("{0} {1}%   {2} {3}%   {4} {5}", Loc.T("sch.success"), s.Success, Loc.T("sch.discovery"), s.Discovery,
                                     Math.Ceiling((s.End - gw.S.PlayTime) / 60f), Loc.T("set.min")),
                        x + w - 160f, ay, 0.26f, Theme.Muted, Align.Right);
                // The button id joins the kind and the target so that each running scheme gets its
                // own id.
                if (Ui.Button("sch.cancel." + s.Kind + s.Target, x + w - 140f, ay - 4f, 120f, 32f, Loc.T("sch.cancel"), BtnStyle.Ghost, true, 0.26f))
                {
                    Pol.CancelScheme(s);
                }
                // A track bar first, then the filled part scaled by pct on top of it.
                Gfx.Rect(x + 20f, ay + 30f, w - 180f, 6f, Theme.Off);
                Gfx.Rect(x + 20f, ay + 30f, (w - 180f) * pct, 6f, Theme.Accent);
                ay += 50f;
            }
            if (Pol.Assassination != null)
            {
                Gfx.Text(Pol.Objective, x + 20f, ay, 0.30f, Theme.Accent);
                ay += 36f;
            }

            // the chooser
            ay += 10f;
            // Without a rival gang picked there is nothing to aim schemes at, so the
            // chooser is skipped.
            if (targetGang == null) return;
            Label(Loc.T("sch.new") + ": " + targetGang.Name, x + 20f, ay);
            ay += 28f;
            var options = Pol.SchemeOptions(targetGang.Id);
            // Rows share the height left in the pane and are capped at 50. Max(1, …) guards an
            // empty option list. Example: 290 px left after the margin and 8 options gives rows of
            // 36.25.
            float rowH = Math.Min(50f, (y + h - ay - 10f) / Math.Max(1, options.Count));
            foreach (var o in options)
            {
                Gfx.Rect(x + 16f, ay, w - 32f, rowH - 6f, Theme.SurfaceHi.WithAlpha(120));
                Gfx.TextMid(Loc.T("sch." + o.Def.Id), x + 28f, ay + (rowH - 6f) / 2f, 0.30f, Theme.Text);
                // A non-null Why means the option can't be started: it replaces the button label
                // and disables the button.
                string why = o.Why;
                Gfx.TextMid(Gfx.Fit(Loc.T("sch." + o.Def.Id + ".d"), w * 0.36f, 0.24f), x + 250f, ay + (rowH - 6f) / 2f, 0.24f, Theme.Muted);
                Gfx.TextMid(string.Format("{0} {1}   {2} {3}   {4} {5}%   {6} {7}%", o.Cost, Loc.T("eco.res"),
                                          o.Minutes, Loc.T("set.min"), Loc.T("sch.success"), o.Success, Loc.T("sch.discovery"), o.Discovery),
                            x + w - 200f, ay + (rowH - 6f) / 2f, 0.24f, Theme.Muted, Align.Right);
                if (Ui.Button("sch.start." + o.Def.Id, x + w - 186f, ay + 4f, 160f, rowH - 14f, why ?? Loc.T("sch.start"), BtnStyle.Primary, why == null, 0.24f))
                {
                    Pol.StartScheme(targetGang.Id, o.Def.Id);
                }
                ay += rowH;
            }
        }
        // ---- council -------------------------------------------------------------------

        private void CouncillorPortrait(Councillor c, float x, float y, float s)
        {
            // A dark square always backs the portrait, so when Portraits.Get returns null only the
            // empty square shows.
            Gfx.Rect(x, y, s, s, new Col(18, 21, 28, 255));
            string path = Portraits.Get("cn." + c.Id, c.Model, null);
            if (path != null) Gfx.Sprite(path, path, x, y, s, s);
        }

        private string TraitList(List<string> traits)
        {
            // Each trait key is localised under the "tr." prefix, and the results are joined with
            // commas.
            return string.Join(", ", traits.Select(t => Loc.T("tr." + t)));
        }

        private void CouncilPane(float x, float y, float w, float h)
        {
            float left = w * 0.6f;
            // The height is split evenly across every council role and capped at 104 per row.
            float rowH = Math.Min(104f, h / Politics.Roles.Length);

            for (int i = 0; i < Politics.Roles.Length; i++)
            {
                string role = Politics.Roles[i];
                var c = Pol.Seat(role);
                float ry = y + i * rowH;
                // The seat chosen in polRole is highlighted and framed; the candidates column
                // fills that seat.
                bool picking = polRole == role;

                Gfx.Rect(x, ry, left, rowH - 8f, picking ? Theme.SurfaceHi : Theme.Surface);
                if (picking) Gfx.Frame(x, ry, left, rowH - 8f, 1f, Theme.Accent);

                // The portrait square follows the row height: at the full 104 it is 80 px.
                float ps = rowH - 24f;
                if (c != null) CouncillorPortrait(c, x + 10f, ry + 8f, ps);
                else
                {
                    Gfx.Rect(x + 10f, ry + 8f, ps, ps, new Col(18, 21, 28, 255));
                    // An empty seat shows a "+" placeholder in place of a portrait.
                    Gfx.TextMid("+", x + 10f + ps / 2f, ry + 8f + ps / 2f, 0.6f, Theme.Dim, Align.Center);
                }
                float bx = x + ps + 24f;
                Gfx.Text(Loc.T("cr." + role), bx, ry + 6f, 0.34f, Theme.Text);
                // Subtracting 300 from the width leaves room for the loyalty column at left - 260
                // and the pick button.
                Gfx.Text(Gfx.Fit(Loc.T("cr." + role + ".d"), left - ps - 300f, 0.24f), bx, ry + 34f, 0.24f, Theme.Muted);

                if (c != null)
                {
                    Gfx.Text(Gfx.Fit(string.Format("{0} — {1} {2}/5", c.Name, Loc.T("cr.skill"), c.Skill)
                                     + (c.Traits.Count > 0 ? ", " + TraitList(c.Traits) : ""), left - ps - 300f, 0.25f), bx, ry + 58f, 0.25f, Theme.Text);

                    float ax = x + left - 260f;
                    Gfx.Text(string.Format("{0} {1:0}", Loc.T("cr.loyalty"), c.Loyalty), ax, ry + 6f, 0.25f,
                             c.Loyalty < 25f ? Theme.Accent : Theme.Muted);
                    Gfx.Rect(ax, ry + 30f, 240f, 6f, Theme.Off);
                    // The bar treats loyalty as 0..100: a loyalty of 50 fills 120 of the 240 px.
                    Gfx.Rect(ax, ry + 30f, 240f * c.Loyalty / 100f, 6f, c.Loyalty < 25f ? Theme.Accent : new Col(90, 210, 110, 255));

                    if (Ui.Button("cr.reward." + role, ax, ry + 44f, 78f, 34f, Loc.T("cr.reward") + " (" + gw.S.RewardCost + ")", BtnStyle.Normal, true, 0.22f))
                    {
                        // Reward returns null on success and a reason string when refused, so a
                        // toast appears only on refusal.
                        string why = Pol.Reward(role);
                        if (why != null) Toast.Show(Loc.T("cr.reward"), c.Name, Theme.Accent, why);
                    }
                    // Skill tops out at 5; at that level the train button is disabled and shows
                    // the max label.
                    bool max = c.Skill >= 5;
                    if (Ui.Button("cr.train." + role, ax + 84f, ry + 44f, 104f, 34f,
                               max ? Loc.T("cr.maxskill") : string.Format("+1  ${0:N0}", Pol.TrainPrice(c)), BtnStyle.Normal, !max, 0.22f))
                    {
                        string why = Pol.Train(role);
                        // Train also returns null on success: the toast is green with the skill
                        // line then, and in accent colour with the reason otherwise.
                        Toast.Show(Loc.T("cr.train"), c.Name, why != null ? Theme.Accent : new Col(110, 210, 120, 255),
                                   why ?? (Loc.T("cr.skill") + " " + c.Skill + "/5"));
                    }
                    // The tooltip is set on hover whether or not the train button is enabled.
                    if (Ui.Hover(ax + 84f, ry + 44f, 104f, 34f)) Ui.Tooltip = Loc.T("cr.train.d");
                    if (Ui.Button("cr.fire." + role, ax + 194f, ry + 44f, 46f, 34f, Loc.T("cr.fire"), BtnStyle.Danger, true, 0.22f)) Pol.Dismiss(role);
                }

                // pick this seat to fill it from the candidate list
                if (Ui.Button("cr.pick." + role, x + left - (c != null ? 300f : 200f), ry + 8f, c != null ? 30f : 180f, 34f, c != null ? ">" : Loc.T("cr.appoint"), picking ? BtnStyle.Primary : BtnStyle.Normal, true, 0.26f))
                    polRole = role;
            }

            // candidates to fill the picked seat
            float rx = x + left + 20f, rw = w - left - 20f;
            Gfx.Rect(rx, y, rw, h, Theme.Surface);
            Label(Loc.T("cr.candidates"), rx + 20f, y + 18f);
            // Without a chosen seat the pane only asks for one; otherwise it names the seat and
            // the appointment cost.
            Gfx.Paragraph(polRole == null ? Loc.T("cr.pickrole")
                                          : string.Format("{0}: {1}  ({2} {3})", Loc.T("cr.for"), Loc.T("cr." + polRole), gw.S.CouncilCost, Loc.T("eco.res")), rx + 20f, y + 44f, rw - 40f, 0.26f, Theme.Muted);

            float cy = y + 84f;
            // A snapshot again, because Appoint may change the candidate list inside the loop.
            foreach (var cand in Pol.D.Candidates.ToList())
            {
                // Cards are 104 px tall plus spacing, and the loop stops at the first one that
                // would overrun the pane. No scrolling is offered, so later candidates are not
                // drawn.
                if (cy + 110f > y + h) break;
                Gfx.Rect(rx + 16f, cy, rw - 32f, 104f, Theme.SurfaceHi.WithAlpha(140));
                CouncillorPortrait(cand, rx + 24f, cy + 8f, 88f);
                Gfx.Text(Gfx.Fit(cand.Name, rw - 160f, 0.30f), rx + 124f, cy + 8f, 0.30f, Theme.Text);
                Gfx.Text(string.Format("{0} {1}/5   {2} {3:0}", Loc.T("cr.skill"), cand.Skill, Loc.T("cr.loyalty"), cand.Loyalty), rx + 124f, cy + 36f, 0.25f, Theme.Muted);
                Gfx.Text(Gfx.Fit(TraitList(cand.Traits), rw - 160f, 0.24f), rx + 124f, cy + 58f, 0.24f, Theme.Muted);

                // Hire buttons exist only once a seat is chosen, since Appoint needs a role.
                if (polRole != null && Ui.Button("cr.hire." + cand.Id, rx + rw - 156f, cy + 64f, 130f, 32f, Loc.T("cr.appoint"), BtnStyle.Primary, true, 0.24f))
                {
                    string why = Pol.Appoint(polRole, cand.Id);
                    if (why != null) Toast.Show(Loc.T("cr.appoint"), cand.Name, Theme.Accent, why);
                }
                cy += 112f;
            }
        }

        // ---- events --------------------------------------------------------------------

        private void EventsPane(float x, float y, float w, float h)
        {
            float lw = w * 0.58f;
            var pending = Pol.D.Pending;

            Gfx.Rect(x, y, lw, h, Theme.Surface);
            if (pending.Count == 0)
            {
                Gfx.Paragraph(Loc.T("ev.none"), x + 24f, y + 24f, lw - 48f, 0.30f, Theme.Muted);
            }
            else
            {
                // polEvent is clamped because resolving an event shrinks the pending list. The
                // empty case is handled above, so Count - 1 is at least 0 here.
                polEvent = Math.Max(0, Math.Min(polEvent, pending.Count - 1));
                for (int i = 0; i < pending.Count; i++)
                    if (Ui.Button("ev.pick." + i, x + 20f + i * 54f, y + 16f, 46f, 34f, (i + 1).ToString(),
                               i == polEvent ? BtnStyle.Primary : BtnStyle.Ghost, true, 0.28f))
                        polEvent = i;

                var p = pending[polEvent];
                var def = Pol.EventById(p.Id);
                if (def != null)
                {
                    var g = gw.S.Find(p.Gang);
                    float ey = y + 66f;
                    LeaderPortrait(p.Gang, x + 24f, ey, 110f);
                    Gfx.Paragraph(Pol.Format(def.Title, p), x + 152f, ey, lw - 180f, 0.52f, Col.Rgb(g != null ? g.Color : 0xFFFFFF, 255), 4);
                    // Seconds left are the expiry window minus the event's age, floored at zero.
                    // Example: a 10-minute window and an age of 135 s give 465 s, shown as 7:45.
                    float secsLeft = Math.Max(0f, gw.S.EventExpireMinutes * 60f - (gw.S.PlayTime - p.At));
                    Gfx.Text(string.Format("{0} {1}:{2:00}", Loc.T("ev.left"), (int)(secsLeft / 60f), (int)(secsLeft % 60f)), x + 152f, ey + 84f, 0.25f, Theme.Dim);
                    ey += 130f;
                    // Paragraph returns the height it used, which moves the cursor below the body
                    // text.
                    ey += Gfx.Paragraph(Pol.Format(def.Body, p), x + 24f, ey, lw - 48f, 0.32f, Theme.Text) + 20f;

                    for (int c = 0; c < def.Options.Count; c++)
                    {
                        var opt = def.Options[c];
                        // A blocked option is drawn disabled, with its reason in brackets after
                        // the text.
                        string why = Pol.OptionBlocked(opt);
                        string label = Pol.Format(opt.Text, p) + (why != null ? "  (" + why + ")" : "");
                        // The last option is drawn in the Normal style and every earlier one as
                        // Primary.
                        if (Ui.Button("ev.opt." + p.Id + "." + c, x + 24f, ey, lw - 48f, 44f, label,
                                   c == def.Options.Count - 1 ? BtnStyle.Normal : BtnStyle.Primary, why == null, 0.30f))
                        {
                            // After resolving, p and def no longer match the pending list. The
                            // method returns at once, skipping the chronicle for this frame, and
                            // resets focus because the set of buttons changes.
                            Pol.Resolve(p, c, false);
                            Ui.ResetFocus();
                            return;
                        }
                        ey += 48f;
                        string fx = Pol.Describe(opt.Effects, p);
                        // Effect text adds its own paragraph height; an option without effects
                        // gets a 6 px gap.
                        if (fx.Length > 0) ey += Gfx.Paragraph(fx, x + 30f, ey, lw - 60f, 0.24f, Theme.Muted) + 8f;
                        else ey += 6f;
                    }
                }
            }

            // chronicle
            float rx = x + lw + 20f, rw = w - lw - 20f;
            Gfx.Rect(rx, y, rw, h, Theme.Surface);
            Label(Loc.T("ev.chronicle"), rx + 20f, y + 18f);
            var log = Pol.D.Log;
            float ly = y + 48f;
            // The number of 52 px log rows that fit, at least one. Example: h = 600 gives (600 -
            // 60) / 52 = 10 rows.
            int rows = Math.Max(1, (int)((h - 60f) / 52f));
            // Ui.Scroll keeps polLogScroll in step with the log length and the visible row count;
            // the loop below draws only that window.
            Ui.Scroll(ref polLogScroll, log.Count, rows, i => "ev.log." + i, rx + 10f, ly, rw - 30f, rows * 52f);
            for (int i = polLogScroll; i < Math.Min(log.Count, polLogScroll + rows); i++)
            {
                var entry = log[i];
                float ry = ly + (i - polLogScroll) * 52f;
                Gfx.Rect(rx + 16f, ry + 4f, 4f, 40f, Col.Rgb(entry.Color, 255));
                // Minutes since the entry, truncated and never negative.
                int ago = (int)Math.Max(0f, (gw.S.PlayTime - entry.At) / 60f);
                Gfx.Text(ago + " " + Loc.T("set.min") + " " + Loc.T("ev.ago"), rx + 30f, ry + 2f, 0.22f, Theme.Dim);
                Gfx.Text(Gfx.Fit(entry.Text, rw - 60f, 0.25f), rx + 30f, ry + 22f, 0.25f, Theme.Text);
            }
        }

        // ---- powers -------------------------------------------------------------------

        private void DrawPowers(float slide)
        {
            // The panel is at most 1560 wide and keeps 40 px free on each side; it is centred
            // vertically in a 1080 reference height and moved by slide.
            float w = Math.Min(Gfx.VW - 80f, 1560f), h = 960f;
            const float pad = 32f;
            float x = (Gfx.VW - w) / 2f, y = (1080f - h) / 2f + slide;
            Panel(x, y, w, h);
            // When the back button is clicked, nothing else is drawn this frame.
            if (BackButton(x + pad, y + 28f)) return;
            Header(x + pad + 60f, y + 28f, w - 2f * pad - 60f, Loc.T("pw.title"), Loc.T("pw.subtitle"), Loc.T("hint.back"));

            // authority bar across the top: what your word is worth right now, and how far it goes
            float auth = gw.Politics.Authority;
            float ax = x + w - pad - 460f, ay = y + 66f, aw = 460f;
            // Two bars share the track: a faint one for UnlockLevel and a solid one for current
            // Authority. next is the power with the lowest threshold above UnlockLevel.
            float level = gw.Politics.D.UnlockLevel;
            var next = GangPowers.Defs.Where(d => Powers.AuthorityFor(d.Id) > level).OrderBy(d => Powers.AuthorityFor(d.Id)).FirstOrDefault();
            Gfx.Text(string.Format("{0}: {1:0} / 100", Loc.T("pol.authority"), auth), ax, ay, 0.30f, Theme.Text);
            Gfx.Rect(ax, ay + 30f, aw, 8f, Theme.Off);
            Gfx.Rect(ax, ay + 30f, aw * Math.Min(1f, level / 100f), 8f, new Col(242, 197, 17, 90));
            Gfx.Rect(ax, ay + 30f, aw * Math.Min(1f, auth / 100f), 8f, new Col(242, 197, 17, 255));
            foreach (var d in GangPowers.Defs)
            {
                // A tick marks each power's authority threshold on the 0..100 scale.
                Gfx.Rect(ax + aw * Powers.AuthorityFor(d.Id) / 100f - 1f, ay + 26f, 2f, 16f, Theme.Text.WithAlpha(120));
            }
            // When UnlockLevel is more than half a point above Authority, the "kept to" note takes
            // priority. Otherwise the next unlock is named, or the line stays empty when nothing
            // is left to unlock.
            Gfx.Text(Gfx.Fit(level > auth + 0.5f ? string.Format("{0} {1:0}. {2}", Loc.T("pw.keptto"), level, Loc.T("pw.keptto.note")) : next != null ? string.Format("{0}: {1} ({2})", Loc.T("pw.next"), Loc.T("pw." + next.Id), Powers.AuthorityFor(next.Id)) : "", aw, 0.24f), ax, ay + 46f, 0.24f, Theme.Muted);

            var mine = gw.S.Find(gw.S.MyGangId);
            // Without the feature enabled and an owned gang, only a hint is shown and no power
            // cards are drawn.
            if (!gw.Enabled || mine == null)
            {
                Gfx.Text(Loc.T(gw.Enabled ? "gw.pickgang" : "gw.offhint"), x + w / 2f, y + h / 2f, 0.40f, Theme.Muted, Align.Center);
                return;
            }
            float gap = 16f, top = y + 150f;
            // A grid of five columns and three rows with 16 px gaps. Example: w = 1560 gives (1560
            // - 64 - 64) / 5 = 286.4 px per card.
            float cw = (w - 2f * pad - 4f * gap) / 5f, ch = (y + h - pad - top - 2f * gap) / 3f;
            for (int i = 0; i < GangPowers.Defs.Length; i++)
            {
                var d = GangPowers.Defs[i];
                // index % 5 picks the column and index / 5 the row.
                PowerCard(d, i, x + pad + (i % 5) * (cw + gap), top + (i / 5) * (ch + gap), cw, ch, mine);
            }
        }

        private void PowerCard(PowerDef def, int index, float x, float y, float w, float h, Gang mine)
        {
            bool known = Powers.Unlocked(def.Id);
            string why = Powers.CantUse(def.Id);
            Powers.CooldownLeft(def.Id);
            Gfx.Rect(x, y, w, h, known ? Theme.Surface : Theme.Surface.WithAlpha(130));
            // The top stripe is grey when the power is locked, green when it is usable and in
            // accent colour when CantUse gives a reason.
            Gfx.Rect(x, y, w, 4f, !known ? Theme.Off : (why == null ? new Col(80, 200, 100, 255) : Theme.Accent.WithAlpha(170)));
            Gfx.Text((index + 1).ToString("00"), x + 16f, y + 14f, 0.28f, Theme.Dim);
            // CooldownMinutes is multiplied by 60 because FormatLeft is given seconds.
            Gfx.Text(Loc.T("pw.every") + " " + GangPowers.FormatLeft(Powers.CooldownMinutes(def.Id) * 60f), x + w - 16f, y + 14f, 0.24f, Theme.Dim, Align.Right);

            float ty = y + 40f;
            ty += Gfx.Paragraph(Loc.T("pw." + def.Id), x + 16f, ty, w - 32f, 0.42f, known ? Theme.Text : Theme.Dim, 4) + 4f;
            Gfx.Paragraph(Loc.T("pw." + def.Id + ".d"), x + 16f, ty, w - 32f, 0.25f, known ? Theme.Muted : Theme.Dim);

            float by = y + h - 50f;
            // A locked card shows only its authority requirement and has no use button.
            if (!known)
            {
                Gfx.Text(string.Format("{0}: {1} {2}", Loc.T("pw.locked"), Loc.T("pol.authority"), Powers.AuthorityFor(def.Id)), x + 16f, by + 12f, 0.28f, new Col(242, 197, 17, 255));
                return;
            }

            string par = null;
            if (def.Id == "car" && mine.Vehicles.Count > 0)
            {
                // Wraps powerCar into 0..Count-1, negatives included. Example: -1 with 3 vehicles
                // gives ((-1 % 3) + 3) % 3 = 2.
                powerCar = ((powerCar % mine.Vehicles.Count) + mine.Vehicles.Count) % mine.Vehicles.Count;
                int d = Ui.Selector("pw.car.sel", x + 16f, by - 46f, w - 32f, 38f, Lore.VehicleLabel(mine.Vehicles[powerCar]));
                // The selector returns the step chosen this frame, and it is added to the index.
                if (d != 0) powerCar += d;
                // The index is wrapped again after the step, so par is always a valid vehicle from
                // the gang's list.
                par = mine.Vehicles[((powerCar % mine.Vehicles.Count) + mine.Vehicles.Count) % mine.Vehicles.Count];
            }
            // Strike is not used from here: its button opens the Planning page with a toast asking
            // the player to pick a target there.
            if (def.Id == "strike")
            {
                if (Ui.Button("pw.use." + def.Id, x + 16f, by, w - 32f, 40f, why ?? Loc.T("pw.strike.map"), BtnStyle.Danger, why == null, 0.28f))
                {
                    Go(Page.Planning);
                    Toast.Show(Loc.T("pw.strike"), Loc.T("pw.strike.pick"), Theme.Accent);
                }
                return;
            }
            if (Ui.Button("pw.use." + def.Id, x + 16f, by, w - 32f, 40f, why ?? Loc.T("pw.use"), BtnStyle.Primary, why == null, 0.30f))
            {
                // Use returns null on success. After a success the menu closes, except for stash
                // and cops, which leave it open.
                string fail = Powers.Use(def.Id, par);
                if (fail != null) Toast.Show(Loc.T("pw." + def.Id), fail, Theme.Accent);
                else if (def.Id != "stash" && def.Id != "cops") Close();
            }
        }

        // ---- stash --------------------------------------------------------------------

        public void OpenStash(bool anywhere = false)
        {
            // Opens straight onto the stash page, with both scroll positions reset and focus
            // cleared.
            wantOpen = true;
            page = Page.Stash;
            stashAnywhere = anywhere;
            stashScroll = stashInvScroll = 0;
            Ui.ResetFocus();
            Gfx.Sound("SELECT", "HUD_FRONTEND_DEFAULT_SOUNDSET");
        }

        private void DrawStash(float slide)
        {
            // Without the anywhere flag, the stash needs a keeper next to the player. This is
            // checked every frame, so moving away closes the menu.
            if (!stashAnywhere && !gw.Ai.KeeperHere(Game.Player.Character)) { Close(); return; }
            float w = 1360f, h = 840f, x = (Gfx.VW - w) / 2f, y = 120f + slide;
            Panel(x, y, w, h);
            var mine = gw.S.Find(gw.S.MyGangId);
            Gfx.Text(Loc.T("keep.title"), x + 34f, y + 22f, 0.72f, Theme.Text, font: Gfx.FontTitle);
            Gfx.Text(mine != null ? mine.Name ?? "" : "", x + 34f, y + 76f, 0.30f, mine != null ? Col.Rgb(mine.Color, 255) : Theme.Muted);
            Gfx.Text("ESC  " + Loc.T("inv.close"), x + w - 34f, y + 30f, 0.26f, Theme.Dim, Align.Right);

            string[] tabs = { Loc.T("keep.tab.stash"), Loc.T("keep.tab.deal") };
            for (int t = 0; t < tabs.Length; t++)
                if (Ui.Button("keep.tab." + t, x + 34f + t * 228f, y + 112f, 220f, 38f, tabs[t],
                           stashTab == t ? BtnStyle.Primary : BtnStyle.Ghost, true, 0.28f))
                { stashTab = t; Ui.ResetFocus(); }

            float py = y + 170f;
            // Icon sprites are collected while the pane is drawn and drawn after it, so they
            // appear after every rectangle and text the pane draws.
            var sprites = new List<(string, float, float, float, float)>();
            // Tab 0 is the stash and tab 1 the deal pane; only the stash pane adds sprites to the
            // list.
            if (stashTab == 0) StashPane(x + 34f, py, w - 68f, y + h - 34f - py, sprites);
            else DealPane(x + 34f, py, w - 68f, y + h - 34f - py);
            foreach (var s in sprites) Icons.Draw(s.Item1, s.Item2, s.Item3, s.Item4, s.Item5);
        }
    }
}

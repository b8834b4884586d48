/*
 * Draws the mod settings screen in two columns: general options and debug test buttons on the
 * left, a scrollable balance table on the right. Each option change is written straight to the
 * Settings object and saved at once. Test buttons are placed by a closure from TestGrid that
 * counts its calls, so buttons must be requested in the same order every frame to keep their
 * places. Most tests report through a toast, and several close the menu once they start something
 * in the world.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using GTA;
using StreetsOfLS.Core;
using StreetsOfLS.Gangs;
using StreetsOfLS.Items;
using StreetsOfLS.Jobs;

namespace StreetsOfLS.Ui
{
    /// <summary>Settings: keybinds, the mod-owned balance tables, and the test buttons.</summary>
    public partial class Menu
    {
        // ====================================================================
        // MOD SETTINGS
        // ====================================================================

        private void DrawModSettings(float slide)
        {
            // A fixed 1180 by 1000 panel is centred horizontally, and the slide offset moves it
            // vertically.
            float pw = 1180f, px = (Gfx.VW - pw) / 2f, py = 40f + slide, ph = 1000f;
            Panel(px, py, pw, ph);
            if (BackButton(px + 40f, py + 34f)) return;
            Header(px + 100f, py + 34f, 1040f, Loc.T("mset.title"), Loc.T("mset.desc"), Loc.T("hint.back"));

            Settings s = gw.S;
            float cw = 530f;
            // The left column sits at x and the right at x2, each 530 wide with 40 between them;
            // option rows step 54 apart.
            float x = px + 40f, x2 = px + 40f + cw + 40f;
            float y = py + 148f;

            Label(Loc.T("set.general"), x, y); y += 28f;
            Row(x, y, cw, Loc.T("set.lang"));
            int dl = Ui.Selector("set.langpick", x + cw - 276f, y + 8f, 260f, 40f,
                Loc.T("set.lang." + (s.Language ?? "auto")));
            if (dl != 0)
            {
                string[] langs = { "auto", "ru", "en" };
                // An unknown stored language gives index -1, which is clamped to 0, so it counts
                // as auto.
                int cur = Math.Max(0, Array.IndexOf(langs, s.Language ?? "auto"));
                // Adding the array length keeps the modulo non-negative when stepping back. From
                // auto, dl -1 gives (0 - 1 + 3) % 3 = 2, which is en; from en, dl +1 gives (2 + 1
                // + 3) % 3 = 0, which is auto.
                s.Language = langs[(cur + dl + langs.Length) % langs.Length];
                // The choice is applied to Loc and refreshed before saving so labels switch
                // language straight away.
                Loc.Choice = s.Language;
                Loc.Refresh();
                gw.SaveSettings();
            }
            y += 54f;
            Row(x, y, cw, Loc.T("set.menukey"));
            int dkMenu = Ui.Selector("set.menukeypick", x + cw - 216f, y + 8f, 200f, 40f, s.MenuKey);
            if (dkMenu != 0)
            {
                // A key not written as F followed by a number keeps fk at 1.
                int fk = 1;
                if (s.MenuKey != null && s.MenuKey.Length > 1 && s.MenuKey[0] == 'F')
                    int.TryParse(s.MenuKey.Substring(1), out fk);
                // Cycles F1 to F12 with wrap-around. F12 with +1 gives (12 - 1 + 1 + 12) % 12 + 1
                // = 1, which is F1; F1 with -1 gives (0 - 1 + 12) % 12 + 1 = 12, which is F12.
                fk = (Math.Max(1, Math.Min(12, fk)) - 1 + dkMenu + 12) % 12 + 1;
                s.MenuKey = "F" + fk;
                gw.SaveSettings();
            }
            y += 54f;
            bool lose = s.LoseWeaponsOnDeath;
            Row(x, y, cw, Loc.T("set.loseweapons"));
            if (Ui.Toggle("set.loseweapons", x + cw - 76f, y + 13f, 60f, 30f, ref lose))
            {
                s.LoseWeaponsOnDeath = lose;
                gw.SaveSettings();
            }
            y += 54f;
            // The setting is stored as an off flag, so the toggle shows its inverse and writes the
            // inverse back.
            bool res = !s.ResumeOff;
            Row(x, y, cw, Loc.T("set.resume"));
            if (Ui.Hover(x, y, cw - 90f, 52f)) Ui.Tooltip = Loc.T("set.resume.d");
            if (Ui.Toggle("set.resume", x + cw - 76f, y + 13f, 60f, 30f, ref res))
            {
                s.ResumeOff = !res;
                gw.SaveSettings();
            }
            y += 54f;
            Row(x, y, cw, Loc.T("set.tutorial"));
            // Shows the current menu and inventory keys beside the tutorial toggle.
            Gfx.TextMid(s.MenuKey + " / " + s.InventoryKey, x + cw - 96, y + 28f, 0.26f,
                Theme.Dim, Align.Right);
            bool tutor = s.TutorialEnabled;
            if (Ui.Toggle("set.tutorial", x + cw - 76f, y + 13f, 60f, 30f, ref tutor))
            {
                s.TutorialEnabled = tutor;
                if (tutor) s.TutorialStep = 0;      // re-enabling restarts the walk-through
                gw.SaveSettings();
            }
            y += 54f;
            bool hide = s.HideHud;
            Row(x, y, cw, Loc.T("set.hidehud"));
            if (Ui.Hover(x, y, cw - 90f, 52f)) Ui.Tooltip = Loc.T("set.hidehud.d");
            if (Ui.Toggle("set.hidehud", x + cw - 76f, y + 13f, 60f, 30f, ref hide))
            {
                s.HideHud = hide;
                gw.SaveSettings();
            }
            y += 54f;
            bool dbg = s.DebugMode;
            Row(x, y, cw, Loc.T("set.debug"));
            if (Ui.Toggle("set.debugmode", x + cw - 76f, y + 13f, 60f, 30f, ref dbg))
            { s.DebugMode = dbg; gw.SaveSettings(); }
            // A wider gap separates the options from the test area below.
            y += 66f;

            // ── TEST BUTTONS ──
            if (!s.DebugMode) Gfx.Paragraph(Loc.T("set.debughint"), x, y, cw, 0.26f, Theme.Dim);
            else DebugTests(x, y, cw);

            // ── BALANCE TABLES ──
            Label(Loc.T("set.balance"), x2, y = py + 148f);
            // The right column restarts at the panel top. The list fills the height down to 40
            // above the panel bottom, and its scroll offset is kept in a field so it survives
            // between frames.
            BalanceList(ModBalanceRows(), ref modBalanceScroll, x2, py + 148f + 28f, cw,
                py + ph - 40f - (py + 148f + 28f));
        }

        /// <summary>Lays test buttons out four to a row under a label; each call places the next one.</summary>
        private Func<string, bool, bool> TestGrid(float lx, float ry, float colW)
        {
            // The label takes 26 units above the first row of buttons.
            Label(Loc.T("set.tests"), lx, ry); ry += 26f;
            // Four cells share the column with three 8-unit gaps, hence the 24; a 530 column gives
            // cells of 126.5.
            float cell = (colW - 24f) / 4f;
            // The counter is captured by the closure and starts at zero on every TestGrid call,
            // which happens once per frame.
            int i = 0;
            return (key, enabled) =>
            {
                // The call index picks the cell: the sixth call (i = 5) lands in column 1 of row
                // 1, at lx + 134.5 and ry + 46 for a 530 column.
                float bx = lx + (i % 4) * (cell + 8f), by = ry + (i / 4) * 46f;
                i++;
                return Ui.Button("set." + key, bx, by, cell, 40f,
                    Loc.T("set." + key), BtnStyle.Danger, enabled, 0.22f);
            };
        }

        private void DebugTests(float lx, float ry, float colW)
        {
            // Each tile call draws the next button and returns true when it was pressed this
            // frame.
            Func<string, bool, bool> tile = TestGrid(lx, ry, colW);

            if (tile("testtraders", true))
            {
                items.Traders.MaxRelations();
                Toast.Show(Loc.T("set.testtraders"), "100%", Theme.Accent);
            }
            if (tile("testloot", true)) TestLoot();
            if (tile("testjobs", true))
            {
                // With no jobs object the unlock is skipped, but the toast still shows.
                Jobs?.UnlockAllBonuses();
                Toast.Show(Loc.T("set.testjobs"), "OK", Theme.Accent);
            }
        }

        /// <summary>The other debug column - everything about gangs.</summary>
        private void GangDebugTests(float lx, float ry, float colW)
        {
            Func<string, bool, bool> tile = TestGrid(lx, ry, colW);

            if (tile("testwar", true)) TestWar();
            if (tile("testhit", true))
            {
                // A hit test needs the gang system on, no hit squad already active and a
                // successful start; only then does the menu close.
                if (!gw.Enabled) Toast.Show(Loc.T("set.testhit"), Loc.T("gw.offhint"), Theme.Accent);
                else if (gw.Hitmen.Active || !gw.Hitmen.Start())
                    Toast.Show(Loc.T("set.testhit"), Loc.T("set.testfail"), Theme.Accent);
                else Close();
            }
            if (tile("testevent", true))
            {
                if (!gw.Enabled) Toast.Show(Loc.T("set.testevent"), Loc.T("gw.offhint"), Theme.Accent);
                else if (!gw.Politics.FireEvent("*"))
                    Toast.Show(Loc.T("set.testevent"), Loc.T("set.testfail"), Theme.Accent);
            }
            if (tile("testauth", true))
            {
                // Authority is raised by 25 and capped at 100 directly on the data. The
                // AddAuthority call adds zero itself, and then the result is saved.
                gw.Politics.D.Authority = Math.Min(100f, gw.Politics.D.Authority + 25f);
                gw.Politics.AddAuthority(0f);
                gw.Politics.Save();
                Toast.Show(Loc.T("set.testauth"),
                    Loc.T("pol.authority") + ": " + gw.Politics.Authority.ToString("0"), Theme.Accent);
            }
            if (tile("testfinale", true)) TestFinale();
            // This button is enabled only while the feds system is active.
            if (tile("testfeds", gw.Feds.Active))
            {
                if (gw.Feds.StartAttack()) Close();
                else Toast.Show(Loc.T("set.testfeds"), Loc.T("set.testfail"), Theme.Accent);
            }
            if (tile("testcans", true)) gw.Graffiti.AddCans(10);
            if (tile("testraid", true))
            {
                Ped pl = Game.Player.Character;
                // A raid needs an active district in the gang AI; otherwise a no-district toast is
                // shown.
                if (gw.Ai.Active == null) Toast.Show(Loc.T("set.testraid"), Loc.T("set.testnodistrict"), Theme.Accent);
                else if (!gw.Ai.StartRaid(gw.Ai.Active, pl, true))
                    Toast.Show(Loc.T("set.testraid"), Loc.T("set.testfail"), Theme.Accent);
                else Close();
            }
            if (tile("testmarket", true))
            {
                // ForceHangout returns null on success, or a reason text that is shown instead of
                // closing the menu.
                string why = gw.Ai.ForceHangout("market");
                if (why != null) Toast.Show(Loc.T("set.testmarket"), why, Theme.Accent);
                else Close();
            }
            if (tile("testkeeper", true)) OpenStash(true);
            if (tile("testcontra", true))
            {
                // Rolls gang goods and keeps only the contraband ones.
                Random rnd = new Random();
                int n = 0;
                // Rolls stop at 2000 or at 150 kept items, so the count shown can fall short of
                // 150.
                for (int t = 0; t < 2000 && n < 150; t++)
                {
                    ItemDef d = ItemCatalog.Roll(ItemCategory.Gang, rnd);
                    if (!Shipments.IsContraband(d)) continue;
                    items.Inv.Add(d.Id);
                    n++;
                }
                Toast.Show(Loc.T("set.testcontra"), "+" + n, Theme.Accent);
            }
            if (tile("testship", true))
            {
                if (Ships == null || Ships.RivalActive || !Ships.StartRival(true))
                    Toast.Show(Loc.T("set.testship"), Loc.T("set.testfail"), Theme.Accent);
                else Close();
            }
            if (tile("testcombat", true))
            {
                foreach (string id in Drops.CombatIds) items.Inv.Add(id, 5);
                Toast.Show(Loc.T("set.testcombat"), "OK", Theme.Accent);
            }
            if (tile("testally", true))
            {
                // Picks a random other gang and makes it an ally.
                string mine = gw.S.MyGangId;
                // Candidates exclude the player's own gang and, when shipments exist, the rival
                // shipment gang.
                var cand = gw.S.Gangs.Where(g => g.Id != mine && g.Id != Ships?.RivalId).ToList();
                if (string.IsNullOrEmpty(mine) || cand.Count == 0)
                    Toast.Show(Loc.T("set.testally"), Loc.T("set.testfail"), Theme.Accent);
                else
                {
                    Gang ally = cand[new Random().Next(cand.Count)];
                    // Opinion is raised by 100 in both directions before the alliance pact is
                    // added and everything is saved.
                    gw.Politics.AddOpinion(ally.Id, mine, "op.debug", 100f, 0f);
                    gw.Politics.AddOpinion(mine, ally.Id, "op.debug", 100f, 0f);
                    gw.Politics.AddPact("alliance", mine, ally.Id, 0);
                    gw.Politics.Save();
                    Toast.Show(Loc.T("set.testally"), ally.Name, Col.Rgb(ally.Color, 255));
                }
            }
            if (tile("testshare", true))
            {
                // Pushes the player's holdings up to 40% of the land districts in one go.
                string mine = gw.S.MyGangId;
                var map = gw.Map;
                if (string.IsNullOrEmpty(mine) || !map.Loaded)
                    Toast.Show(Loc.T("set.testshare"), Loc.T("set.testfail"), Theme.Accent);
                else
                {
                    // Land districts are those with at least one zone outside the ocean code.
                    var land = map.DistrictIds.Where(d => map.DistrictZones(d).Any(z => z.Code != "OCEANA")).ToList();
                    // The target is 40% of land districts rounded up, minus those already held: 50
                    // land and 8 owned give 20 - 8 = 12. When the player already holds enough,
                    // this is zero or less and nothing is taken.
                    int need = (int)Math.Ceiling(land.Count * 0.4) - map.DistrictsOf(mine, gw.S).Count;
                    int taken = 0;
                    // Candidates must be in the empty-owner list for the current world and have no
                    // owner. They are sorted nearest first by x plus y distance from a fixed map
                    // point, with ties broken by map.Resources.
                    var order = land.Where(d => map.DistrictsOf("", gw.S).Contains(d)
                                             && map.DistrictOwner(d) == "")
                                    .OrderBy(d => Math.Abs(map.DistrictCenter(d).X - 72f)
                                             + Math.Abs(map.DistrictCenter(d).Y - 1283f))
                                    .ThenBy(map.Resources).ToList();
                    gw.Politics.Quietly(() =>
                    {
                        foreach (int d in order)
                        {
                            if (taken >= need) break;
                            map.SetDistrictOwner(d, mine); taken++;
                        }
                    });
                    // The territory change runs once, after the whole batch rather than per
                    // district.
                    map.Save();
                    gw.OnTerritoryChanged();
                    Toast.Show(Loc.T("set.testshare"), "+" + taken,
                        Theme.Accent, map.DistrictsOf(mine, gw.S).Count + " / " + land.Count);
                }
            }
            if (tile("testcoal", true))
            {
                // Shows the coalition target by gang name when found, or by raw id otherwise, with
                // the current share against the configured percentage.
                string tgt = gw.Politics.CoalitionTarget;
                string name = Loc.T("pol.coalition"),
                       value = tgt == null ? Loc.T("pol.coalition.none") : gw.S.Find(tgt)?.Name ?? tgt;
                Toast.Show(name, value, Theme.Accent,
                    gw.Politics.CoalitionShare + "% / " + gw.S.CoalitionPct + "%");
            }
            if (tile("resetcd", true))
            {
                // Clears the action and power cooldowns.
                gw.S.ActionLastRun.Clear();
                gw.Politics.D.PowerLast.Clear();
                gw.SaveSettings();
                gw.Politics.Save();
                Toast.Show(Loc.T("set.resetcd"), Loc.T("set.resetcd.done"), Theme.Accent);
            }
        }

        private List<BalanceRow> ModBalanceRows()
        {
            Settings s = gw.S;
            string min = Loc.T("set.min");
            // Each row binds a key, range and unit to getter and setter closures over the live
            // Settings object, so edits in the list write straight into it. Hospital minutes are
            // cast to int for the list.
            return new List<BalanceRow>
            {
                Sec("set.sec.traders"),
                Num("set.trrate", 10, 300, "%", () => s.TraderRepRate, v => s.TraderRepRate = v),
                Num("set.trcap", 1, 20, "%", () => s.TraderRepPerDealCap, v => s.TraderRepPerDealCap = v),
                Num("set.trhaggle", 0, 50, "%", () => s.TraderHaggleMax, v => s.TraderHaggleMax = v),
                Num("set.trhosp", 1, 180, min, () => (int)s.TraderHospitalMinutes, v => s.TraderHospitalMinutes = v),
                Num("set.trweap", 0, 100, "%", () => s.TraderWeaponRep, v => s.TraderWeaponRep = v),
                Num("set.trveh", 0, 100, "%", () => s.TraderVehicleRep, v => s.TraderVehicleRep = v),
            };
        }
    }
}

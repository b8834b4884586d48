/*
 * Tests of the gang war, in two halves. The first eight tests drive a whole Play session through
 * keys, clicks and walks, and check the drawn screen, the log and the saved JSON files. The rest
 * build a bare world with GangWorld and advance only the UI clock and the gang war's Tick, then
 * check map generation, saving, capture costs, the cash box, buying, buildings, the stash and
 * laundering. Playing, Enter, Hub and SelectHere set up state and menu paths that the job tests
 * chain, while Blipped, Near and Of pick peds by blip, distance and gang skin. The rule tests
 * share the gw field, and World must set it before Step, Go, Total or Set are used.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using GTA;
using GTA.Math;
using StreetsOfLS.Core;
using StreetsOfLS.Gangs;
using Xunit;
using static StreetsOfLS.Tests.Harness;

namespace StreetsOfLS.Tests
{
    /// <summary>
    /// Gang war (jobs 13-20) from the program's start, then the rules they rest on: the generated
    /// map and its districts, what a capture costs and who owns what after it, the cash box and the
    /// holdings. Mission outcomes are MissionsTests'.
    /// </summary>
    public class GangWarJobTests : IDisposable
    {
        // The UI clock is shared by every test of this process, and other tests set it where they
        // want it; these tests, which run it on by minutes, hand it back as they found it.
        readonly float clock = Ui.Ui.Time;
        /// <summary>
        /// xUnit makes a new instance for each test and disposes it afterwards, so the clock read
        /// when this instance was built goes back, and toasts raised here cannot reach the next
        /// test's screen.
        /// </summary>
        public void Dispose() { Ui.Ui.Time = clock; Ui.Toast.Clear(); }

        /// <summary>
        /// The player's gang id in every test here, and also the owner id the map queries compare
        /// against.
        /// </summary>
        const string Mine = "families";

        /// <summary>A game with the gang war on and the Families as the player's gang (a saved game's settings).</summary>
        static GangWar Playing(Play play)
        {
            GangWar gw = Gw(play);
            gw.SetEnabled(true);
            // Sets the player's gang straight in the settings object rather than through the Gang
            // manager page.
            gw.S.MyGangId = Mine;
            Ui.Toast.Clear(); // toasts left over from the tests before, in this same process
            return gw;
        }

        /// <summary>
        /// Formats with at most one decimal and the invariant culture, so "goto" commands always
        /// get a dot as the separator whatever the machine's locale: 123.46f becomes "123.5" and
        /// 80f becomes "80".
        /// </summary>
        static string F(float v) => v.ToString("0.#", CultureInfo.InvariantCulture);

        /// <summary>Walks the player into a district (the middle of its first zone).</summary>
        static void Enter(Play play, GangWar gw, int district)
        {
            // Only the district's first zone is used, so the point lies inside the district but is
            // not necessarily near the middle of the district as a whole.
            Vector2 c = gw.Map.DistrictZones(district)[0].Center;
            // Twenty frames run after the move, so the game has ticked at the new position before
            // the caller reads the screen.
            play.Do("goto " + F(c.X) + " " + F(c.Y), "frames 20");
        }

        /// <summary>F3, the Gang War tile, then a Hub card.</summary>
        static void Hub(Play play, string card)
        {
            play.Do("key F3", "wait 1");
            Click(play, "Gang War");
            play.Do("wait 1");
            // A null card leaves the Hub open on its front page.
            if (card != null) { Click(play, card); play.Do("wait 1"); }
        }

        /// <summary>The Planning map centred on the player, and the district under the player selected.</summary>
        static void SelectHere(Play play)
        {
            Hub(play, "Planning");
            Click(play, "To me");
            // The click at fixed screen coordinates depends on the Planning map's layout; after
            // "To me" centres the map, that point is the player's position.
            play.Do("click 758 589", "frames 3");
        }

        /// <summary>The text of the toast with this title: the line drawn 20 px under it.</summary>
        static string ToastText(string screen, string title)
        {
            // Each screen line holds two numbers and a text. Toasts are drawn with 58 as the first
            // number, so this captures the title's second number, its y. For a title at y 300, the
            // body is then looked for at "58 320".
            Match m = Regex.Match(screen, @"^\s+58\s+(\d+)  " + Regex.Escape(title) + "\r?$", RegexOptions.Multiline);
            if (!m.Success) return null;
            Match t = Regex.Match(screen, @"^\s+58\s+" + (int.Parse(m.Groups[1].Value) + 20) + "  (.*?)\r?$", RegexOptions.Multiline);
            // Null when either the title or the body line is missing, so a missing toast makes the
            // caller's Assert.Equal fail instead of throwing here.
            return t.Success ? t.Groups[1].Value : null;
        }

        /// <summary>
        /// Only living, existing peds whose blip handle still resolves through StandIn.GetBlip
        /// count. ToArray takes a snapshot, so callers can shoot or kill peds while looping over
        /// the result.
        /// </summary>
        static EntityData[] Blipped(Func<EntityData, bool> which) => StandIn.Entities.Values
            .Where(e => e.Kind == EntityKind.Ped && e.Exists && !e.Dead && StandIn.GetBlip(e.Blip) != null && which(e)).ToArray();

        static bool Near(EntityData e, float m) => e.Position.DistanceTo(StandIn.Player.Position) < m;

        /// <summary>
        /// Membership is judged only by model name against the gang's skin list, so a ped whose
        /// model appears in two gangs' lists counts for both.
        /// </summary>
        static bool Of(GangWar gw, string gang, EntityData e) => gw.S.Find(gang).Skins.Contains(GTA.Native.Natives.ModelName(e.Model));

        // ---------------- the jobs, as a player runs them ----------------

        [Fact]
        public void Job13_TheSwitchGeneratesTheMapDrawsItsAreasAndTheNextStartLoadsIt()
        {
            // Area blips are told apart from point blips by a width above zero, so this counts
            // only drawn territory areas.
            Func<int> areas = () => StandIn.Blips.Values.Count(b => b.Exists && b.Width > 0f);
            string settings, map;
            using (var play = new Play())
            {
                // The click at 660,385 hits the gang war switch on the first F3 page, and the next
                // assert reads the "ON" label drawn on that same row.
                play.Do("key F3", "wait 1", "click 660 385");
                Assert.Matches(@"(?m)^\s+\d+\s+385  ON\r?$", play.Screen);
                // Switching on writes the map file and the enabled setting at once, before any
                // further frames run.
                Assert.True(Play.Has("territories.json"));
                Assert.Matches("\"GangWarEnabled\":\\s*true", Play.File("settings.json"));
                Assert.True(areas() > 0);
                // the Hub's switch turns it off and the areas go; the gang settings' switch brings them back
                Click(play, "Gang War");
                // The click at 660,280 is the Hub's own switch, which turns the war off again.
                play.Do("wait 1", "click 660 280");
                Assert.Equal(0, areas());
                Assert.Matches("\"GangWarEnabled\":\\s*false", Play.File("settings.json"));
                Click(play, "Settings");
                // The Settings page's switch turns the war back on, and the areas are drawn again
                // straight away.
                play.Do("wait 1", "click 894 224");
                Assert.True(areas() > 0);
                play.Do("key F3", "wait 1");
                settings = Play.File("settings.json");
                map = Play.File("territories.json");
            }
            // The second session starts with only these two files copied into its data folder. The
            // log line must report exactly as many territories as the loaded map holds, which
            // shows the saved map was read.
            using (var play = new Play(dir => { File.WriteAllText(Path.Combine(dir, "settings.json"), settings); File.WriteAllText(Path.Combine(dir, "territories.json"), map); }))
            {
                Assert.Contains("Loaded " + Gw(play).Map.AllZones.Count + " territories", Play.File("StreetsOfLS.log"));
                Assert.True(areas() > 0);
            }
        }

        [Fact]
        public void Job14_TheGangsPageAddsRenamesColoursEquipsTakesDeletesAndRestores()
        {
            using (var play = new Play())
            {
                GangWar gw = Gw(play);
                gw.SetEnabled(true);
                Hub(play, "Gang manager");
                Click(play, "Ballas");
                // The selected gang's name is expected at this exact screen position in the page's
                // detail pane.
                Assert.Contains("  862   433  Ballas", play.Screen);
                Click(play, "+  Add your gang");
                // A new gang is appended last, marked Custom, and given between one and
                // StartDistricts districts at once.
                Gang g = gw.S.Gangs.Last();
                Assert.True(g.Custom);
                Assert.InRange(gw.Map.AllDistrictsOf(g.Id).Count, 1, Territory.StartDistricts);
                // The click focuses the name field and twelve Backspaces clear the name it was
                // given. "Red Kings" is then typed with Shift for the capitals and Return to
                // confirm.
                play.Do("click 1000 427", "key " + string.Join(" ", Enumerable.Repeat("Back", 12)), "key Shift,R E D Space Shift,K I N G S Return", "frames 3");
                // The click picks a colour swatch, which the next assert expects to be Palette[1].
                play.Do("click 912 510", "frames 3");
                Assert.Equal("Red Kings", g.Name);
                Assert.Equal(Lore.Palette[1], g.Color);
                // a skin and a car found by the model search
                Click(play, "Skins  0");
                // The model search for "BALLA" lists five matches, one of which is picked as the
                // gang's skin.
                play.Do("click 1100 402", "key B A L L A Return", "frames 3");
                Assert.Contains("Found: 5", play.Screen);
                Click(play, "Ballas — East");
                Click(play, "Vehicles  0/10");
                // The search field keeps "BALLA", so five Backspaces clear it before the car name
                // is typed.
                play.Do("click 1100 402", "key Back Back Back Back Back B U C C A N E E R Return", "frames 3");
                Click(play, "Buccaneer");
                Assert.Equal(new[] { "g_m_y_ballaeast_01" }, g.Skins);
                Assert.Equal(new[] { "buccaneer" }, g.Vehicles);
                Click(play, "Make it my gang");
                Assert.Equal(g.Id, gw.S.MyGangId);
                // The wait lets the settings save run before the file is read.
                play.Do("wait 1");
                Assert.Matches("\"Name\":\\s*\"Red Kings\"", Play.File("settings.json"));
                // delete takes two clicks; a story gang deleted comes back with the restore button
                Click(play, "Delete gang");
                Assert.NotNull(gw.S.Find(g.Id));
                Click(play, "Click again to delete");
                Assert.Null(gw.S.Find(g.Id));
                Assert.Equal("", gw.S.MyGangId);
                // The second delete runs on the gang the page shows next, which the asserts show
                // is the Families; its districts are freed along with it.
                Click(play, "Delete gang");
                Click(play, "Click again to delete");
                Assert.Null(gw.S.Find("families"));
                Assert.Empty(gw.Map.AllDistrictsOf("families"));
                // The restore puts the Families back at index 0 with districts again. The custom
                // gang is not brought back, and its name leaves the saved settings.
                Click(play, "Bring back story gangs");
                Assert.Equal("families", gw.S.Gangs[0].Id);
                Assert.True(gw.Map.AllDistrictsOf("families").Count > 0);
                play.Do("wait 1");
                Assert.DoesNotContain("Red Kings", Play.File("settings.json"));
            }
        }

        [Fact]
        public void Job15_ThePlanningMapSelectsARoutesAndTheEditorPaintsDistricts()
        {
            using (var play = new Play())
            {
                GangWar gw = Playing(play);
                // The first Ballas district is the target for both selection and painting.
                int d = gw.Map.DistrictsOf("ballas", gw.S)[0];
                Enter(play, gw, d);
                Hub(play, "Planning");
                string whole = play.Screen;
                // zoom in with the wheel, then drag the map
                play.Do("move 700 500", "control 241", "control 241", "hold 237", "move 800 600", "release 237", "frames 2");
                // The only check on zoom and drag is that the screen differs from the unzoomed
                // view.
                Assert.NotEqual(whole, play.Screen);
                Click(play, "To me");
                play.Do("click 758 589", "frames 3");
                // The panel shows the selected district's number and tells the player it is enemy
                // ground.
                Assert.Contains("DISTRICT  #" + d, play.Screen);
                Assert.Contains("Enemy territory", play.Screen);
                Click(play, "Set GPS route");
                Vector2 c = gw.Map.DistrictCenter(d);
                // The GPS route is checked as the waypoint blip placed at DistrictCenter, which
                // can differ from the first-zone centre Enter walked to.
                Assert.Contains("blip " + StandIn.WaypointBlip + " sprite 8 at " + F(c.X) + " " + F(c.Y), play.Do("map"));
                // the territory editor: the Families brush given to the district under the player
                play.Do("key Escape", "wait 1");
                Click(play, "Gang manager");
                play.Do("wait 1");
                // The Territories button's label includes the current count, so the label is built
                // from the map.
                Click(play, "Territories  " + gw.Map.AllDistrictsOf(Mine).Count);
                Click(play, "Open the territory map");
                play.Do("wait 1");
                Click(play, "The Families");
                // The count is taken after the brush is chosen and before painting. Since d
                // belonged to the Ballas, painting it adds exactly one district to the Families.
                int held = gw.Map.AllDistrictsOf(Mine).Count;
                Click(play, "To me");
                play.Do("click 758 589", "frames 3");
                Assert.Equal(Mine, gw.Map.DistrictOwner(d));
                Assert.Equal(held + 1, gw.Map.AllDistrictsOf(Mine).Count);
                Assert.Contains("Territory editor: district " + d + " -> families.", Play.File("StreetsOfLS.log"));
            }
        }

        [Fact]
        public void Job16_TheDistrictPanelPaysOutBuysBuildsLaundersAndEmptiesTheStash()
        {
            using (var play = new Play())
            {
                GangWar gw = Playing(play);
                // The player's district with the fewest resources is chosen. Starting resources
                // are at most 80, so buying 5 and laundering 10 stay under the cap of 100.
                int home = gw.Map.DistrictsOf(Mine, gw.S).OrderBy(gw.Map.Resources).First();
                Enter(play, gw, home);
                // Sixty-one seconds pass at least one minute's payment, so the box holds at least
                // a minute's share of the hourly income.
                play.Do("wait 61");
                int box = gw.S.CashBox, money = StandIn.Money;
                Assert.True(box >= gw.Economy.IncomePerHour / 60);
                Hub(play, "Planning");
                play.Do("move 1700 100", "frames 2");
                Assert.Contains("In the cash box", play.Screen);
                // The button shows the box in N0 form; under a culture with a comma group
                // separator, 1234 appears as "$1,234".
                Click(play, string.Format("Take  ${0:N0}", box));
                Assert.Equal(money + box, StandIn.Money);
                Assert.Equal(0, gw.S.CashBox);

                Click(play, "To me");
                play.Do("click 758 589", "frames 3");
                int res = gw.Map.Resources(home);
                // At the listed price of $20,000, the wallet totals below follow as money + box -
                // 20000.
                Click(play, "Buy resources +5  ($20,000)");
                Assert.Equal(res + 5, gw.Map.Resources(home));
                Assert.Equal(money + box - 20000, StandIn.Money);
                Click(play, "Buildings and stash  (0/3)");
                Click(play, "Laundromat  —  60 resources");
                Assert.Equal(new[] { "laundry" }, gw.Map.Buildings(home));
                // Resources are read again because the laundromat's 60 resources were taken from
                // the gang's districts, which may include this one.
                res = gw.Map.Resources(home);
                // Laundering $25,000 adds 10 resources and reaches the shown 10/10 limit. Together
                // with the purchase, that is 20000 + 25000 = 45000 taken from the wallet.
                Click(play, "Launder $25,000 > +10  (10/10)");
                Assert.Equal(res + 10, gw.Map.Resources(home));
                Assert.Equal(money + box - 45000, StandIn.Money);
                Assert.Matches("\"Buildings\":\\s*\\[\\s*\"laundry\"", Play.File("territories.json"));

                // a stash the district's overflow and a corner store filled
                gw.Map.AdjustStash(home, 30, 2000);
                play.Do("frames 2");
                res = gw.Map.Resources(home);
                // Moving into the district is limited to 10 and to the room left under 100: at 97
                // resources the button offers +3, at 60 it offers +10.
                Click(play, "Into the district +" + Math.Min(10, 100 - res));
                Assert.Equal(Math.Min(100, res + 10), gw.Map.Resources(home));
                Click(play, "Take money $2,000");
                // Ten stashed resources sell for $10,000, so the wallet total adds that to the
                // $2,000 taken.
                Click(play, "Sell resources 10 (+$10,000)");
                Assert.Equal(money + box - 45000 + 2000 + 10000, StandIn.Money);
                // The stash keeps what was neither moved nor sold: at 60 resources, 30 - 10 - 10
                // leaves 10.
                Assert.Equal(30 - 10 - Math.Min(10, 100 - res), gw.Map.StashRes(home));
                Assert.Equal(0, gw.Map.StashMoney(home));
            }
        }

        [Fact]
        public void Job17_AMissionStartsFromThePanelShowsItsGoalAndClockAndPaysOnSuccess()
        {
            using (var play = new Play())
            {
                GangWar gw = Playing(play);
                // Zero risk and a target of three make the deal finish after offers to three
                // buyers.
                gw.S.DealRisk = 0;
                gw.S.DealTarget = 3;
                int d = gw.Map.DistrictsOf("ballas", gw.S).First(x => gw.Map.Fighters(x) >= 3);
                // The district's resources and the gang's total are read before the mission for
                // the checks after it.
                int res = gw.Map.Resources(d), mine = gw.Map.TotalResources(Mine, gw.S);
                Enter(play, gw, d);
                SelectHere(play);
                Click(play, "Push product");
                play.Do("wait 1");
                Assert.Contains("PUSH PRODUCT", play.Screen);
                Assert.Contains("Offer the product: 0/3", play.Screen);
                // Right after the start, the mission clock is expected to read between 7:50 and
                // 7:59.
                Assert.Matches(@"(?m)^\s+\d+\s+\d+  7:5\d\r?$", play.Screen);
                // Each blipped ped within 45 m is treated as a buyer. The player is placed 1 m
                // beside it, the prompt is checked, and control 51 makes the offer.
                foreach (EntityData buyer in Blipped(e => Near(e, 45f)))
                {
                    play.Do("goto " + F(buyer.Position.X + 1f) + " " + F(buyer.Position.Y), "frames 2");
                    Assert.Contains("Offer the product", play.Screen);
                    play.Do("control 51", "frames 2");
                }
                Assert.Contains("Product pushed: +" + gw.S.DealReward + " resources", play.Screen);
                // The target district loses DealDrain, floored at zero, while the player's gang
                // gains exactly DealReward.
                Assert.Equal(Math.Max(0, res - gw.S.DealDrain), gw.Map.Resources(d));
                Assert.Equal(mine + gw.S.DealReward, gw.Map.TotalResources(Mine, gw.S));
                Assert.Equal(1, Stats.Get("deals"));
                SelectHere(play);
                // Once done, the mission button shows a 30-minute wait before it can be run again.
                Assert.Contains("Push product  (in 30 min)", play.Screen);
            }
        }

        [Fact]
        public void Job18_EnteringAZoneNamesItsGangAndOwnTurfHoldsTheWantedLevelBack()
        {
            using (var play = new Play())
            {
                GangWar gw = Playing(play);
                Enter(play, gw, gw.Map.DistrictsOf("ballas", gw.S)[0]);
                Assert.Contains("YOU ARE ENTERING THE TERRITORY OF", play.Screen);
                // The toast's body under the title is the owning gang's display name.
                Assert.Equal("Ballas", ToastText(play.Screen, "YOU ARE ENTERING THE TERRITORY OF"));
                Enter(play, gw, gw.Map.DistrictsOf(Mine, gw.S)[0]);
                Assert.Equal("The Families", ToastText(play.Screen, "YOUR GANG'S TERRITORY"));
                // Wanted level 2 on own turf starts a 45-second countdown.
                play.Do("wanted 2", "frames 2");
                Assert.Contains("Cops back off in  45 s", play.Screen);
                // After 43 seconds the level is still 2; three more seconds pass the 45 and it
                // drops to 0, and a fresh "wanted 3" is held back too.
                play.Do("wait 43");
                Assert.Equal(2, StandIn.Wanted);
                play.Do("wait 3", "wanted 3");
                Assert.Equal(0, StandIn.Wanted);
                Enter(play, gw, gw.Map.DistrictsOf("ballas", gw.S)[0]);
                // In enemy territory the same request stands, so the hold-back applies only on the
                // player's own turf.
                play.Do("wanted 3");
                Assert.Equal(3, StandIn.Wanted);
            }
        }

        [Fact]
        public void Job19_LoiteringProvokesAFightAndKillingTheFightersCapturesTheDistrict()
        {
            using (var play = new Play())
            {
                GangWar gw = Playing(play);
                // Both delays are cut to two seconds, so the warning and the shooting come within
                // the waits below.
                gw.S.NoticeSeconds = 2;
                gw.S.FireSeconds = 2;
                int d = gw.Map.DistrictsOf("ballas", gw.S)[0];
                gw.Map.SetResources(d, 12);
                // walked through until its members show up around the player
                foreach (Zone z in gw.Map.DistrictZones(d))
                {
                    play.Do("goto " + F(z.Center.X) + " " + F(z.Center.Y), "wait 1");
                    if (Blipped(e => Of(gw, "ballas", e)).Length > 0) break;
                }
                Assert.NotEmpty(Blipped(e => Of(gw, "ballas", e)));
                play.Do("wait 2");
                Assert.Contains("YOU'VE BEEN SPOTTED - LEAVE THE TERRITORY", play.Screen);
                play.Do("wait 2");
                Assert.Contains("THEY OPENED FIRE", play.Screen);
                string seen = "";
                // Up to 30 rounds of shooting every Ballas ped within 300 m, then two seconds.
                // Screens are gathered because the capture toast may be gone by the end.
                for (int i = 0; i < 30 && gw.Map.DistrictOwner(d) != Mine; i++)
                {
                    foreach (EntityData e in Blipped(e => Of(gw, "ballas", e) && Near(e, 300f))) play.Do("shoot " + e.Handle);
                    play.Do("wait 2");
                    seen += play.Screen;
                }
                Assert.Equal(Mine, gw.Map.DistrictOwner(d));
                Assert.Contains("TERRITORY CAPTURED BY", seen);
                Assert.Contains("District " + d + " captured from ballas by families.", Play.File("StreetsOfLS.log"));
            }
        }

        [Fact]
        public void Job20_RecruitedCompanionsFollowIntoANeutralDistrictTakeItAgainstAnInvasionAndAreLetGo()
        {
            using (var play = new Play())
            {
                GangWar gw = Playing(play);
                // A 20-second capture and an invasion chance of 1 make an invasion come while the
                // capture runs.
                gw.S.NeutralCaptureSeconds = 20;
                gw.S.InvasionChance = 1f;
                // The home district with the most zones gives the most places to walk through
                // while looking for two members.
                int home = gw.Map.DistrictsOf(Mine, gw.S).OrderByDescending(x => gw.Map.DistrictZones(x).Count).First();
                EntityData[] ours = new EntityData[0];
                foreach (Zone z in gw.Map.DistrictZones(home))
                {
                    play.Do("goto " + F(z.Center.X) + " " + F(z.Center.Y), "wait 2");
                    // Only members on foot, within 100 m and standing in the home district are
                    // taken as candidates.
                    ours = Blipped(e => Of(gw, Mine, e) && e.Vehicle == 0 && Near(e, 100f) && gw.Map.ZoneAt(e.Position, gw.S)?.District == home);
                    if (ours.Length >= 2) break;
                }
                string seen = "";
                foreach (EntityData m in ours.Take(2))
                {
                    // Aiming at each member shows the recruit prompt; control 51 takes it, and
                    // "aim" with no handle stops aiming.
                    play.Do("aim " + m.Handle);
                    Assert.Contains("Take as crew member", play.Screen);
                    play.Do("control 51", "aim");
                    seen += play.Screen;
                }
                Assert.Contains("JOINED YOUR CREW", seen);
                Assert.Contains("Crew  2/3", play.Screen);

                // The first district that is active and has no owner is the neutral target.
                int free = gw.Map.DistrictIds.First(x => gw.Map.DistrictActive(x, gw.S) && gw.Map.DistrictOwner(x) == "");
                Enter(play, gw, free);
                // Both companions must be within 5 m of the player right after the move.
                Assert.All(ours.Take(2), m => Assert.True(Near(m, 5f)));
                Assert.Contains("NEUTRAL DISTRICT", play.Screen);
                // For up to 40 seconds, every blipped ped not of the Families within 300 m is shot
                // each second; invaders are among them.
                for (int i = 0; i < 40 && gw.Map.DistrictOwner(free) != Mine; i++)
                {
                    play.Do("wait 1");
                    seen += play.Screen;
                    foreach (EntityData e in Blipped(e => !Of(gw, Mine, e) && Near(e, 300f))) play.Do("shoot " + e.Handle);
                }
                Assert.Contains("INVASION", seen);
                Assert.Equal(Mine, gw.Map.DistrictOwner(free));
                // The district taken gets NeutralCost resources, its price.
                Assert.Equal(gw.S.NeutralCost, gw.Map.Resources(free));

                // Aiming at a companion offers "Let go", and taking it drops the crew count back
                // to one.
                play.Do("aim " + ours[0].Handle);
                Assert.Contains("Let go", play.Screen);
                play.Do("control 51", "aim");
                Assert.Contains("Crew  1/3", play.Screen);
            }
        }
    

        // ---------------- the rules the jobs rest on ----------------

        GangWar gw;

        // A fresh world and data folder, the map generated, the Families the player's gang.
        void World() => gw = GangWorld();

        // The frame loop for the gang war alone: the clock, then its tick.
        void Step(float seconds)
        {
            // Whole frames of StandIn.FrameStep run until the seconds are covered, so the time run
            // is rounded up to a whole frame. Each frame advances the frame, then the UI clock,
            // then the gang war, so the war sees the updated time.
            for (float t = 0f; t < seconds; t += StandIn.FrameStep)
            {
                StandIn.NextFrame();
                Ui.Ui.Tick(StandIn.FrameStep);
                gw.Tick(StandIn.FrameStep);
            }
        }

        void Go(int district)
        {
            // Moves the player instantly to the first zone's centre at height 0 without running
            // any frame; a Step must follow before the game notices.
            Vector2 c = gw.Map.DistrictZones(district)[0].Center;
            StandIn.Move(StandIn.Player, new Vector3(c.X, c.Y, 0f));
        }

        /// <summary>
        /// The player's gang total: the sum of resources over its districts.
        /// </summary>
        int Total => gw.Map.TotalResources(Mine, gw.S);

        // A district's resources set for the test, without a save of the map each time.
        void Set(int district, int value) => gw.Map.AdjustResources(district, value - gw.Map.Resources(district), false);

        [Fact]
        public void TheGeneratedMapHasDistrictsOfOneKindAndEveryGangItsStart()
        {
            World();
            Territory map = gw.Map;
            // Every district's zones share a single World value.
            Assert.All(map.DistrictIds, d => Assert.Single(map.DistrictZones(d).Select(z => z.World).Distinct()));
            // Each zone's Gang matches the owner of its district.
            Assert.All(map.AllZones, z => Assert.Equal(map.DistrictOwner(z.District), z.Gang));
            int[] held = gw.S.Gangs.Select(g => map.AllDistrictsOf(g.Id).Count).ToArray();
            // two gangs start big, the rest small, each as far as free neighbours let it grow
            Assert.All(held, n => Assert.InRange(n, 1, Territory.BigGangDistricts));
            Assert.InRange(held.Count(n => n > Territory.StartDistricts), 1, Territory.BigGangs);
            // Unowned districts hold 0; owned ones start between 30 and 80.
            Assert.All(map.DistrictIds, d => Assert.InRange(map.Resources(d), map.DistrictOwner(d) == "" ? 0 : 30, map.DistrictOwner(d) == "" ? 0 : 80));
            // the zones tile the land (the stand-in's whole box) with sides from the smallest to the largest zone
            Assert.Equal(8400.0 * 12400.0, map.AllZones.Sum(z => (double)z.Area));
            // The short side and the long side of every zone both lie between ZoneMin and ZoneMax.
            Assert.All(map.AllZones, z => Assert.InRange(Math.Min(z.X2 - z.X1, z.Y2 - z.Y1), gw.S.ZoneMin, gw.S.ZoneMax));
            Assert.All(map.AllZones, z => Assert.InRange(Math.Max(z.X2 - z.X1, z.Y2 - z.Y1), gw.S.ZoneMin, gw.S.ZoneMax));
        }

        [Fact]
        public void ASavedMapLoadsBackWithItsOwnersResourcesBuildingsAndStash()
        {
            World();
            Territory map = gw.Map;
            int d = map.DistrictsOf("ballas", gw.S)[0];
            gw.AssignDistrict(d, Mine);
            map.SetResources(d, 64);
            map.AddBuilding(d, "lab");
            map.AdjustStash(d, 7, 900);
            // A second GangWar is initialised without any explicit save, so each change above must
            // already be written to the data folder.
            var again = new GangWar();
            again.Init();
            Assert.Equal(map.AllZones.Count, again.Map.AllZones.Count);
            Assert.All(map.DistrictIds, x => Assert.Equal(map.DistrictOwner(x), again.Map.DistrictOwner(x)));
            Assert.All(map.DistrictIds, x => Assert.Equal(map.Resources(x), again.Map.Resources(x)));
            Assert.Equal(new[] { "lab" }, again.Map.Buildings(d));
            Assert.Equal(7, again.Map.StashRes(d));
            Assert.Equal(900, again.Map.StashMoney(d));
        }

        [Fact]
        public void ADistrictClearedOfItsFightersIsTakenOnlyWhenTheGangCanPay()
        {
            World();
            Territory map = gw.Map;
            // Every Families district is emptied, then home gets AttackCost - 1, leaving the gang
            // exactly one resource short of an attack.
            foreach (int x in map.DistrictsOf(Mine, gw.S)) Set(x, 0);
            int home = map.DistrictsOf(Mine, gw.S)[0];
            Set(home, gw.S.AttackCost - 1);
            int d = map.DistrictsOf("ballas", gw.S)[0];
            // Resources, a lab and a stash are given to the target so that the capture can be
            // shown to wipe them.
            Set(d, 12);
            map.AddBuilding(d, "lab");
            map.AdjustStash(d, 5, 500, false);
            Go(d);
            // One second lets the game register the player inside d before the district turns
            // hostile.
            Step(1f);
            gw.Ai.MakeHostile(d);
            // Up to 60 half-second rounds, each killing every blipped Ballas ped with the player
            // as killer, until the session is gone or has no living or pending fighters.
            for (int i = 0; i < 60 && gw.Ai.SessionFor(d) != null && gw.Ai.SessionFor(d).Alive + gw.Ai.SessionFor(d).Pending.Count > 0; i++)
            {
                foreach (EntityData e in Blipped(e => Of(gw, "ballas", e))) StandIn.Kill(e, StandIn.Player.Handle);
                Step(0.5f);
            }
            Step(1f);
            // Although cleared, the district stays Ballas and the gang's total is untouched,
            // because the gang could not pay.
            Assert.Equal("ballas", map.DistrictOwner(d));
            Assert.Equal(gw.S.AttackCost - 1, Total);
            // With 50 in home, the capture goes through within the next second without another
            // fight.
            Set(home, 50);
            Step(1f);
            Assert.Equal(Mine, map.DistrictOwner(d));
            // The gang pays AttackCost and gains whatever d now holds: with an AttackCost of 20
            // and 10 in d, the total becomes 50 - 20 + 10 = 40.
            Assert.Equal(50 - gw.S.AttackCost + map.Resources(d), Total);
            // A capture leaves the district with no buildings and an empty stash.
            Assert.Empty(map.Buildings(d));
            Assert.Equal(0, map.StashRes(d) + map.StashMoney(d));
        }

        [Fact]
        public void ADistrictNobodyGuardsFallsToThePlayerAfterTenSecondsForItsPrice()
        {
            World();
            int d = gw.Map.DistrictsOf("ballas", gw.S)[0];
            // The district is set to zero resources before the player walks in.
            Set(d, 0);
            int total = Total;
            Go(d);
            // After 9 seconds the district still belongs to the Ballas; two more seconds pass the
            // ten-second mark and it changes hands.
            Step(9f);
            Assert.Equal("ballas", gw.Map.DistrictOwner(d));
            Step(2f);
            Assert.Equal(Mine, gw.Map.DistrictOwner(d));
            Assert.Equal(Territory.FreshResources, gw.Map.Resources(d));
            // The gang pays AttackCost, and the new district starts at FreshResources.
            Assert.Equal(total - gw.S.AttackCost + Territory.FreshResources, Total);
        }

        // Two of the player's gang, standing by, taken on as companions.
        void TwoCompanions()
        {
            Ped me = Game.Player.Character;
            for (int i = 0; i < 2; i++)
                Assert.True(gw.Ai.AddCompanion(new Ped(StandIn.Create(EntityKind.Ped, (int)Game.GenerateHash(gw.S.Find(Mine).Skins[0]), me.Position).Handle), me));
        }

        [Fact]
        public void ANeutralDistrictIsHeldWithTwoCompanionsAndItsPriceThenCostsExactlyThat()
        {
            World();
            gw.S.InvasionChance = 0f;
            int free = gw.Map.DistrictIds.First(x => gw.Map.DistrictActive(x, gw.S) && gw.Map.DistrictOwner(x) == "");
            Go(free);
            // Five seconds alone in the district make no progress.
            Step(5f);
            Assert.Equal(0f, gw.Ai.Neutral.Progress);
            TwoCompanions();
            int[] mine = gw.Map.DistrictsOf(Mine, gw.S).ToArray();
            int[] had = mine.Select(gw.Map.Resources).ToArray();
            // With every district emptied, the companions are there but the gang cannot pay, so
            // progress still stays at zero.
            foreach (int x in mine) Set(x, 0);
            Step(5f);
            Assert.False(gw.Ai.Neutral.CanAfford);
            Assert.Equal(0f, gw.Ai.Neutral.Progress);
            // Each district gets back its own earlier value, so the total returns to what it was.
            for (int i = 0; i < mine.Length; i++) Set(mine[i], had[i]);
            int total = Total;
            // One second short of NeutralCaptureSeconds the district is still unowned; two more
            // seconds complete the capture.
            Step(gw.S.NeutralCaptureSeconds - 1f);
            Assert.Equal("", gw.Map.DistrictOwner(free));
            Step(2f);
            Assert.Equal(Mine, gw.Map.DistrictOwner(free));
            Assert.Equal(gw.S.NeutralCost, gw.Map.Resources(free));
            // The gang pays NeutralCost from its districts and the new district holds NeutralCost,
            // so the total is unchanged.
            Assert.Equal(total, Total);
        }

        [Fact]
        public void ACaptureLeftUnderAnInvasionGoesToTheInvaders()
        {
            World();
            gw.S.InvasionChance = 1f;
            gw.S.NeutralCaptureSeconds = 20f;
            int free = gw.Map.DistrictIds.First(x => gw.Map.DistrictActive(x, gw.S) && gw.Map.DistrictOwner(x) == "");
            Go(free);
            Step(1f);
            TwoCompanions();
            // Twelve of the twenty seconds are enough for an invasion when its chance is 1, and
            // the district is still unowned.
            Step(12f);
            Squad invasion = gw.Ai.Neutral.Invasion;
            Assert.NotNull(invasion);
            Assert.Equal("", gw.Map.DistrictOwner(free));
            // The player leaves for home. Once ReturnSeconds have passed, the invaders' gang owns
            // the district and the neutral capture is dropped.
            Go(gw.Map.DistrictsOf(Mine, gw.S)[0]);
            Step(gw.S.ReturnSeconds + 1f);
            Assert.Equal(invasion.GangId, gw.Map.DistrictOwner(free));
            Assert.Null(gw.Ai.Neutral);
        }

        [Fact]
        public void TheCashBoxFillsEveryMinuteByTheResourcesHeldAndPaysIntoTheWallet()
        {
            World();
            // The hourly income is total resources times IncomePerResource: 300 resources at 10
            // each give 3000 an hour, which is 50 a minute.
            int perHour = Total * gw.S.IncomePerResource;
            Assert.Equal(perHour, gw.Economy.IncomePerHour);
            // The first frame already pays one minute's share, so the box holds perHour / 60.
            Step(0.1f);
            Assert.Equal(perHour / 60, gw.S.CashBox);
            // Another 60 seconds pay the second minute; integer division of perHour * 2 matches
            // what two payments hold.
            Step(60f);
            Assert.Equal(perHour * 2 / 60, gw.S.CashBox);
            int money = Wallet.Money, box = gw.S.CashBox;
            // Collecting returns the box, adds it to the wallet, empties the box and adds it to
            // CashEarned.
            Assert.Equal(box, gw.Economy.CollectCash());
            Assert.Equal(money + box, Wallet.Money);
            Assert.Equal(0, gw.S.CashBox);
            Assert.Equal(box, gw.S.CashEarned);
        }

        [Fact]
        public void BoughtResourcesStopAtAHundredAndAtTheWallet()
        {
            World();
            int d = gw.Map.DistrictsOf(Mine, gw.S)[0];
            Set(d, 97);
            Wallet.Money = 50000;
            // Asking 5 at 97 buys only the 3 that fit under 100 and charges for those 3 alone.
            Assert.Null(gw.Economy.BuyResources(d, 5));
            Assert.Equal(100, gw.Map.Resources(d));
            Assert.Equal(50000 - 3 * gw.S.ResourceBuyPrice, Wallet.Money);
            // A full district refuses with the "cost.full" text.
            Assert.Equal(Loc.T("cost.full"), gw.Economy.BuyResources(d, 5));
            Set(d, 50);
            Wallet.Money = 4 * gw.S.ResourceBuyPrice;
            // A wallet holding four prices cannot pay for five, and none are bought rather than a
            // part.
            Assert.StartsWith(Loc.T("trade.nomoney"), gw.Economy.BuyResources(d, 5));
            Assert.Equal(50, gw.Map.Resources(d));
            // A district of another gang refuses with "cost.notyours".
            Assert.Equal(Loc.T("cost.notyours"), gw.Economy.BuyResources(gw.Map.DistrictsOf("ballas", gw.S)[0], 5));
        }

        [Fact]
        public void BuildingsArePaidFromTheRichestDistrictsAndADistrictHoldsThree()
        {
            World();
            long before = Stats.Get("buildings");
            int[] mine = gw.Map.DistrictsOf(Mine, gw.S).ToArray();
            foreach (int x in mine) Set(x, 0);
            // The three districts hold 50, 30 and 10, so 90 in all; 50 left after the build means
            // the lab cost 40.
            Set(mine[0], 50);
            Set(mine[1], 30);
            Set(mine[2], 10);
            Assert.Null(gw.Holdings.Build(mine[2], "lab"));
            // 40 is shared out over the richest: 13 a pass, then the rest
            Assert.Equal(50, gw.Map.Resources(mine[0]) + gw.Map.Resources(mine[1]) + gw.Map.Resources(mine[2]));
            // The richest district stays at least as rich as the second after paying.
            Assert.True(gw.Map.Resources(mine[0]) >= gw.Map.Resources(mine[1]));
            Assert.Equal(Loc.T("bld.built"), gw.Holdings.CantBuild(mine[2], "lab"));
            // A second building of the same kind is refused as built; the safehouse is refused for
            // lack of resources.
            Assert.Equal(Loc.T("dip.nores"), gw.Holdings.CantBuild(mine[2], "safehouse"));
            // Putting 100 into the first district pays for two more buildings in the third.
            Set(mine[0], 100);
            Assert.Null(gw.Holdings.Build(mine[2], "corner"));
            Assert.Null(gw.Holdings.Build(mine[2], "garage"));
            // The third building fills the district, and the refusal names the limit of 3.
            Assert.Equal(Loc.T("bld.full") + " 3", gw.Holdings.CantBuild(mine[2], "medic"));
            Assert.Equal(Loc.T("bld.ownonly"), gw.Holdings.CantBuild(gw.Map.DistrictsOf("ballas", gw.S)[0], "medic"));
            // Stats count all three buildings built in this test.
            Assert.Equal(before + 3, Stats.Get("buildings"));
        }

        [Fact]
        public void WhatTheCapTurnsAwayFillsTheStashWhichMovesSellsAndPaysOut()
        {
            World();
            int[] mine = gw.Map.DistrictsOf(Mine, gw.S).ToArray();
            Set(mine[0], 95);
            // From 95, only 5 of the 25 fit under 100 and 5 is returned; OverflowPercent of the
            // other 20 goes to the stash, which later counts show as 4.
            Assert.Equal(5, gw.Map.AdjustResources(mine[0], 25, false));
            Assert.Equal(gw.S.OverflowPercent * 20 / 100, gw.Map.StashRes(mine[0]));
            gw.Map.AdjustStash(mine[1], 10, 700, false);
            Set(mine[2], 90);
            // the district's own stash first (none), then the fullest
            Assert.Equal(10, gw.Holdings.MoveToDistrict(mine[2], 30));
            Assert.Equal(100, gw.Map.Resources(mine[2]));
            Assert.Equal(4 + 10 - 10, gw.Holdings.TotalStashRes);
            Wallet.Money = 0;
            // Asking to sell 10 sells the 4 that remain and returns 4.
            Assert.Equal(4, gw.Holdings.SellStash(10));
            Assert.Equal(4 * gw.S.SellPrice, Wallet.Money);
            // TakeMoney pays out all stashed money, here the 700 placed in mine[1].
            Assert.Equal(700, gw.Holdings.TakeMoney());
            Assert.Equal(4 * gw.S.SellPrice + 700, Wallet.Money);
            Assert.Equal(0, gw.Holdings.TotalStashRes + gw.Holdings.TotalStashMoney);
        }

        [Fact]
        public void LaunderingIsCappedPerDistrictAndGangUntilTheResourceTickThatPaysTheCorners()
        {
            World();
            int[] mine = gw.Map.DistrictsOf(Mine, gw.S).ToArray();
            foreach (int x in mine.Take(2)) Set(x, 50);
            // Laundering needs a laundromat in the district.
            Assert.Equal(Loc.T("bld.needlaundry"), gw.Holdings.Launder(mine[0], 10));
            gw.Map.AddBuilding(mine[0], "laundry");
            gw.Map.AddBuilding(mine[1], "laundry");
            gw.Map.AddBuilding(mine[1], "corner");
            Wallet.Money = 100000;
            // Asking 20 launders only LaunderCap, and the wallet is charged for that amount alone.
            Assert.Null(gw.Holdings.Launder(mine[0], 20));
            Assert.Equal(50 + gw.S.LaunderCap, gw.Map.Resources(mine[0]));
            Assert.Equal(100000 - gw.S.LaunderCap * gw.S.LaunderPrice, Wallet.Money);
            // The district's cap is then reached, while the gang-wide cap keeps LaunderGangCap -
            // LaunderCap left for mine[1].
            Assert.Equal(Loc.T("bld.laundry.cap"), gw.Holdings.Launder(mine[0], 1));
            Assert.Equal(gw.S.LaunderGangCap - gw.S.LaunderCap, gw.Holdings.LaunderLeft(mine[1]));
            // the resource tick: the caps start over and the corner store pays into the stash
            gw.S.PlayTime = 10f;
            gw.S.NextResourceTick = 5f;
            gw.Economy.Tick(Game.Player.Character, null);
            // After the tick, mine[0] has its full cap again and the corner store has paid
            // CornerMoney into mine[1]'s stash.
            Assert.Equal(gw.S.LaunderCap, gw.Holdings.LaunderLeft(mine[0]));
            Assert.Equal(gw.S.CornerMoney, gw.Map.StashMoney(mine[1]));
        }
    }
}

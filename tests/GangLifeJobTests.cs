/*
 * Checks the gang-life jobs from two directions. The first group starts the whole program over a
 * saved settings file and drives it with the harness's text commands (keys, clicks, goto, frames,
 * waits, shots), then reads the drawn screen text, the saved files and the StandIn world. The
 * second group builds a GangWar directly through World() and calls its parts (Wars, Economy,
 * Possession, Graffiti, Hitmen, Streaks, Feds, Crew) with explicit elapsed times, so no frames
 * run. Both groups share the static StandIn world and the Storage folder, and each test in the
 * second group must call World() before it touches the gw or rival fields.
 */
using System;
using System.Globalization;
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
    /// Gang life: wars, supply vans, possession, graffiti, hangouts and the keeper, police raids,
    /// hitmen and streaks, the crew and the gang settings page.
    /// </summary>
    public class GangLifeJobTests
    {
        /// <summary>
        /// The player's gang id in every save. District owners are compared against it, and the
        /// empty owner "" marks a neutral district.
        /// </summary>
        const string Mine = "families";

        // ---- the program, started over a save of an earlier session --------------------------

        /// <summary>The program as the host starts it, over a save with Gang War on, The Families
        /// as the player's gang, debug mode on and the largest zones (a quick map); <paramref
        /// name="tune"/> edits that save.</summary>
        static Play Started(Action<Settings> tune = null, Action before = null)
        {
            // The callback writes the save the program reads when it starts, so every setting must
            // be in place before the first frame.
            return new Play(dir =>
            {
                // These zone and district sizes match those World() passes to GangWorld, so the
                // program-driven tests and the direct tests play on maps of the same scale.
                var s = new Settings { GangWarEnabled = true, MyGangId = Mine, DebugMode = true, TutorialEnabled = false,
                    ZoneMin = 200, ZoneMax = 600, DistrictSize = 1000 };
                // tune runs after the defaults so it can override any of them. RaidReady, for
                // example, adds OnFoot and a RaidResistChance of 0 on top; calling it first would
                // let the defaults overwrite its edits.
                tune?.Invoke(s);
                // The settings are written before the extra files, so a before that saves
                // graffiti.json or crew.json leaves both files side by side in the same folder.
                Storage.Save("settings.json", s);
                before?.Invoke();
            });
        }

        /// <summary>
        /// Re-read on every use, so after J hands the player a fighter, Me is that fighter; Player
        /// also makes a ped at the origin if none exists.
        /// </summary>
        static EntityData Me => StandIn.Player;

        /// <summary>F3, the Gang War tile, then a card of its page.</summary>
        static void OpenGangPage(Play play, string card)
        {
            // Each step is followed by frames, so the program can react before the next click
            // lands.
            play.Do("key F3", "frames 12");
            // Cards are reached by clicking their drawn text, so a renamed label breaks every test
            // that opens this page.
            Click(play, "Gang War");
            Click(play, card);
        }

        /// <summary>The height of a text drawn on the screen.</summary>
        static int RowY(Play play, string text)
            => int.Parse(Regex.Match(play.Screen, @"^\s*\d+\s+(\d+)\s\s" + Regex.Escape(text) + @"\s*$", RegexOptions.Multiline).Groups[1].Value);

        /// <summary>
        /// x and y are screen coordinates. With RowY they hit a switch or arrow at a fixed x on the
        /// row that carries a given label.
        /// </summary>
        static void ClickAt(Play play, int x, int y) => play.Do("click " + x + " " + y, "frames 12");

        /// <summary>
        /// InvariantCulture keeps the decimal point a dot whatever the machine's locale, so 12.5 is
        /// sent as "12.5" and never "12,5".
        /// </summary>
        static void Go(Play play, Vector2 at) => play.Do(string.Format(CultureInfo.InvariantCulture, "goto {0} {1}", at.X, at.Y));

        /// <summary>
        /// Sends z as 0 plus a heading in degrees, for tests that need the player facing something
        /// such as a wall.
        /// </summary>
        static void Go(Play play, Vector3 at, float heading = 0f)
            => play.Do(string.Format(CultureInfo.InvariantCulture, "goto {0} {1} 0 {2}", at.X, at.Y, heading));

        /// <summary>
        /// The player, dead peds and removed entities are left out before the caller's filter runs,
        /// so counts only cover other living peds.
        /// </summary>
        static EntityData[] LivingPeds(Func<EntityData, bool> which) => StandIn.Entities.Values
            .Where(e => e.Exists && e.Kind == EntityKind.Ped && !e.Dead && e.Handle != StandIn.PlayerPed && which(e)).ToArray();

        /// <summary>
        /// Null for a ped with no blip or with a removed one, since GetBlip rejects handle 0 and
        /// blips whose Exists is false.
        /// </summary>
        static string BlipName(EntityData e) => StandIn.GetBlip(e.Blip)?.Name;

        /// <summary>
        /// Matches by prefix, because some names carry a suffix such as the cargo amount in
        /// parentheses. Null means nothing of that kind exists yet, and callers poll on that.
        /// </summary>
        static BlipData MapBlip(string name) => StandIn.Blips.Values.FirstOrDefault(b => b.Exists && b.Name != null && b.Name.StartsWith(name));

        /// <summary>Shoots every living ped marked with the gang's name until <paramref name="done"/>.</summary>
        static void ShootDown(Play play, string gangName, Func<bool> done, int rounds = 80)
        {
            // At most rounds passes, 80 by default, stopping as soon as done holds. If it never
            // holds, the loop just ends and the caller's asserts report the state.
            for (int i = 0; i < rounds && !done(); i++)
            {
                // The list is rebuilt every pass, so peds that appear between passes are shot too
                // and peds that fell are skipped.
                foreach (EntityData e in LivingPeds(e => BlipName(e) == gangName)) play.Do("shoot " + e.Handle);
                // Ten frames between passes let the program see the deaths and update its wars
                // before done is asked again.
                play.Do("frames 10");
            }
        }

        /// <summary>A district of the active map owned by <paramref name="owner"/> (any rival when null).</summary>
        static int DistrictOf(GangWar gw, string owner)
            => gw.Map.DistrictIds.First(d => gw.Map.DistrictActive(d, gw.S) && (owner != null ? gw.Map.DistrictOwner(d) == owner
                : gw.Map.DistrictOwner(d) != "" && gw.Map.DistrictOwner(d) != Mine));

        /// <summary>The district of the gang with the most fighters.</summary>
        static int Strongest(GangWar gw, string gang) => gw.Map.DistrictsOf(gang, gw.S).OrderByDescending(gw.Map.Fighters).First();

        /// <summary>Walks the district's zones until <paramref name="done"/>.</summary>
        static void Walk(Play play, GangWar gw, int district, Func<bool> done)
        {
            // The zones are read once; their Center values are the goto targets.
            var zones = gw.Map.DistrictZones(district);
            // At most three passes over the zones: a district of 4 zones gives up to 12 visits,
            // fewer once done holds.
            for (int i = 0; i < 3 * zones.Count && !done(); i++)
            {
                // The index wraps with the modulo, so the walk cycles through the zones in order:
                // visit 5 of 4 zones goes back to the first zone.
                Go(play, zones[i % zones.Count].Center);
                // Each stop runs the program a while, so spawns near the player get their chance
                // to happen.
                play.Do("wait 3");
            }
        }

        /// <summary>Members of the gang on foot within 60 m of the player.</summary>
        static int OnFootNear(GangWar gw, string gang) => LivingPeds(e => e.Vehicle == 0 && e.Position.DistanceTo(Me.Position) < 60f
            && gw.S.Find(gang).Skins.Contains(GTA.Native.Natives.ModelName(e.Model))).Length;

        /// <summary>
        /// Walks up to a blip and presses control 51 beside it, for things the player opens on
        /// foot.
        /// </summary>
        static void PressE(Play play, BlipData at)
        {
            // A blip tied to an entity is reached at the entity's current position. If the entity
            // is gone, Get returns null and the blip's own position is used.
            Vector3 p = StandIn.Get(at.Entity)?.Position ?? at.Position;
            // The player stands one metre off along x, beside the target and not on it.
            Go(play, p + new Vector3(1f, 0f, 0f));
            // Three frames to settle at the spot, the press, then twelve frames for the menu to
            // draw.
            play.Do("frames 3", "control 51", "frames 12");
        }

        /// <summary>The program over a save with no resistance to raids, the player among four or more of the gang's members
        /// on foot in its strongest district, their count, and the gang's settings page open.</summary>
        static Play RaidReady(out GangWar gw, out int members)
        {
            // Both edits go into one tune: members walk on foot around the player, and raids meet
            // no resistance, which makes the arrest outcome deterministic enough to assert.
            var play = Started(s => { OnFoot(s); s.RaidResistChance = 0; });
            GangWar g = Gw(play);
            // Four members within 60 m give the raid people to arrest; the walk stops there or
            // after its passes.
            Walk(play, g, Strongest(g, Mine), () => OnFootNear(g, Mine) >= 4);
            gw = g;
            // Read before the raid starts. The raid tests compare Ai.Active.Total with this count
            // afterwards.
            members = g.Ai.Active.Total;
            // The page is left open because the raid is started from its test button.
            OpenGangPage(play, "Settings");
            return play;
        }

        /// <summary>A save where the set's members walk free around the player (no patrol cars, no
        /// gatherings of their own, seen from afar).</summary>
        static void OnFoot(Settings s) { s.PatrolCars = 0; s.HangoutsMax = 0; s.SpawnFarthest = 250; }

        // ---- one test a job ------------------------------------------------------------------

        [Fact]
        public void AWarOnYourGangIsWonOnTheSpotByShootingTheAttackers()
        {
            using (var play = Started())
            {
                GangWar gw = Gw(play);
                OpenGangPage(play, "Settings");
                // The debug-mode test button starts the attack at once, without waiting for a
                // rival's own decision.
                Click(play, "Test: a gang attacks your gang");
                play.Do("frames 5");
                Assert.Contains("YOUR DISTRICT IS UNDER ATTACK", play.Screen);
                // Single also proves exactly one war was started.
                WarState war = gw.Map.Wars.Single();
                Assert.Equal(Mine, war.Defender);
                // The war's map marker is found by its name prefix and must disappear when the war
                // ends.
                Assert.NotNull(MapBlip("Gang war"));

                // The first zone of the attacked district puts the player inside the fight.
                Go(play, gw.Map.DistrictZones(war.District)[0].Center);
                play.Do("frames 20");
                Assert.Contains("GANG WAR", play.Screen);
                // Blips carry the gang's display Name and not its id, so the attacker's id is
                // looked up first. Shooting stops once the war list is empty.
                ShootDown(play, gw.S.Find(war.Attacker).Name, () => gw.Map.Wars.Count == 0);

                Assert.Empty(gw.Map.Wars);
                // A won defence keeps the district with the player's gang.
                Assert.Equal(Mine, gw.Map.DistrictOwner(war.District));
                Assert.Contains("Victory for your gang", play.Screen);
                Assert.Null(MapBlip("Gang war"));
            }
        }

        [Fact]
        public void AStolenRivalVanIsUnloadedWithGInYourDistrict()
        {
            using (var play = Started())
            {
                GangWar gw = Gw(play);
                // Their vans roll out while the player walks their turf.
                int theirs = DistrictOf(gw, null);
                // Rival vans only appear while the player walks rival turf, so the walk polls for
                // the cargo blip.
                Walk(play, gw, theirs, () => MapBlip("Gang cargo") != null);
                BlipData cargo = MapBlip("Gang cargo");
                EntityData van = StandIn.Get(cargo.Entity);
                // The amount comes from the digits in parentheses in the blip's name; a name
                // ending "(25)" gives 25.
                int amount = int.Parse(Regex.Match(cargo.Name, @"\((\d+)\)").Groups[1].Value);
                Go(play, van.Position);
                // The drive command seats the player in a vehicle of this model, and the next
                // assert checks it is this very van.
                play.Do("drive " + GTA.Native.Natives.ModelName(van.Model), "frames 3");
                Assert.Equal(van.Handle, Me.Vehicle);
                Assert.Contains("CARGO STOLEN", play.Screen);

                // The home district's resources are read before delivery for the comparison below.
                int home = DistrictOf(gw, Mine), before = gw.Map.Resources(home);
                Go(play, gw.Map.DistrictZones(home)[0].Center);
                // Twenty frames inside the zone let the unload prompt appear.
                play.Do("frames 20");
                Assert.Contains("Unload the cargo on this territory (" + amount + ")", play.Screen);
                play.Do("key G", "frames 3");
                Assert.Contains("RESOURCES DELIVERED", play.Screen);
                // Resources are capped at 100: from 90 with 25 delivered the result is 100 and not
                // 115.
                Assert.Equal(Math.Min(100, before + amount), gw.Map.Resources(home));
                // The delivered van's cargo blip is removed.
                Assert.False(cargo.Exists);
            }
        }

        [Fact]
        public void KPaintsOverARivalTagWithASprayCan()
        {
            // Three spray cans are saved before start, and later asserts count down from that
            // number.
            using (var play = Started(before: () => Storage.Save("graffiti.json", new GraffitiFile { Cans = 3 })))
            {
                GangWar gw = Gw(play);
                // Walking through rival districts, their walls turn out to carry their tags.
                Func<Tag> rivalTag = () => Storage.Load<GraffitiFile>("graffiti.json").Tags.FirstOrDefault(t => t.Gang != Mine);
                // Visits at most 12 active rival districts and stops as soon as the saved graffiti
                // file holds a rival tag; the file is re-read on every check.
                foreach (int d in gw.Map.DistrictIds.Where(d => gw.Map.DistrictActive(d, gw.S)
                    && gw.Map.DistrictOwner(d) != "" && gw.Map.DistrictOwner(d) != Mine).Take(12))
                {
                    if (rivalTag() != null) break;
                    Go(play, gw.Map.DistrictZones(d)[0].Center);
                    play.Do("frames 20");
                }
                // The found tag must belong to the gang that owns the zone it sits in.
                Tag tag = rivalTag();
                Assert.Equal(tag.Gang, gw.Map.ZoneAt(tag.Pos, gw.S).Gang);

                // Up to the wall, facing it.
                Go(play, tag.Pos + tag.Normal, (float)(Math.Atan2(tag.Normal.X, -tag.Normal.Y) * 180 / Math.PI));
                // Twenty frames let the prompt show, with the can count taken from the saved file.
                play.Do("frames 20");
                Assert.Contains("Paint over their tag  (Spray cans: 3)", play.Screen);
                // Spraying takes time, so the wait runs long enough for the tag to finish.
                play.Do("key K", "wait 4.2");
                Assert.Contains("TAG SPRAYED", play.Screen);
                GraffitiFile file = Storage.Load<GraffitiFile>("graffiti.json");
                // One can is spent: 3 becomes 2.
                Assert.Equal(2, file.Cans);
                // The old tag is matched by its Seed, the value that tells tags apart.
                Assert.DoesNotContain(file.Tags, t => t.Seed == tag.Seed);
                // The new tag is the player's gang's and sits within 3 m of where the rival tag
                // was.
                Assert.Contains(file.Tags, t => t.Gang == Mine && t.Pos.DistanceTo(tag.Pos) < 3f);
            }
        }

        [Fact]
        public void AMarketAtAHangoutBuysAndSellsAndTheKeeperKeepsTheStash()
        {
            // OnFoot is passed as the tune itself: no patrol cars, no hangouts of the gang's own,
            // spawns out to 250 m.
            using (var play = Started(OnFoot))
            {
                GangWar gw = Gw(play);
                // The district with the most fighters gives the best odds of three members
                // gathering near the player.
                int home = Strongest(gw, Mine);
                // The test tile sets up a market hangout at a car's trunk once three of them are
                // around the player.
                for (int i = 0; i < 5 && MapBlip("Stolen goods market") == null; i++)
                {
                    // The test button only works with three members near, so each try first walks
                    // until they gather.
                    Walk(play, gw, home, () => OnFootNear(gw, Mine) >= 3);
                    OpenGangPage(play, "Settings");
                    Click(play, "Test: stolen goods market here");
                    // If no market appeared, F3 closes the menu and a short wait passes before the
                    // next of at most five tries.
                    if (MapBlip("Stolen goods market") == null) play.Do("key F3", "wait 3");
                }
                BlipData market = MapBlip("Stolen goods market");
                // The screen text goes into the failure message to show why no market appeared.
                Assert.True(market != null, "no market: " + play.Screen);
                // The market sits at a car, so PressE walks to that car's position.
                PressE(play, market);
                Assert.Contains("Cheaper than a trader", play.Screen);
                // Two pieces of the goods, and one sold back.
                int money = StandIn.Money;
                // Two purchases must leave the inventory with two pieces in all.
                Click(play, "Buy", 1);
                Click(play, "Buy", 2);
                Assert.True(StandIn.Money < money);
                // Counts are summed over all stacks, so one stack of 2 and two stacks of 1 both
                // give 2.
                Assert.Equal(2, Storage.Load<StreetsOfLS.Items.InventoryFile>("inventory.json").Items.Sum(i => i.Count));
                money = StandIn.Money;
                Click(play, "Sell one");
                Assert.True(StandIn.Money > money);
                Assert.Equal(1, Storage.Load<StreetsOfLS.Items.InventoryFile>("inventory.json").Items.Sum(i => i.Count));
                // Escape closes the market before the walk to the keeper.
                play.Do("key Escape", "frames 12");

                // The storekeeper at the base of the district.
                Walk(play, gw, home, () => MapBlip("Storekeeper") != null);
                BlipData keeper = MapBlip("Storekeeper");
                Assert.True(keeper != null, "no keeper: " + play.Screen);
                // The keeper's blip can appear before the ped reaches its spot, so the player goes
                // there and waits.
                Go(play, keeper.Position);
                play.Do("wait 4");
                // Single asserts exactly one living ped stands within 1 m of the blip.
                EntityData man = LivingPeds(e => e.Position.DistanceTo(keeper.Position) < 1f).Single();
                Go(play, man.Position + new Vector3(1f, 0f, 0f));
                // The same press as PressE, made by hand at the ped's own position.
                play.Do("frames 3", "control 51", "frames 12");
                // The stash starts empty, shown as a count of 0.
                Assert.Contains("IN THE STASH (0)", play.Screen);
                Click(play, "Leave one");
                Assert.Contains("IN THE STASH (1)", play.Screen);
                // The stash is a saved inventory file of its own, apart from inventory.json.
                Assert.Equal(1, Storage.Load<StreetsOfLS.Items.InventoryFile>("stash.json").Items.Single().Count);
                Click(play, "Take one");
                // Taking the only item back leaves the stash's item list empty, not a stack of 0.
                Assert.Empty(Storage.Load<StreetsOfLS.Items.InventoryFile>("stash.json").Items);
                Click(play, "Big deal");
                Assert.Contains("Load your contraband", play.Screen);
            }
        }

        [Fact]
        public void APoliceRaidOnYourDistrictTakesTheArrestedAway()
        {
            using (var play = RaidReady(out GangWar gw, out int members))
            {
                // Starts a raid in the district the player stands in.
                Click(play, "Test: police raid here");
                // Screens are concatenated because the arrest count may only show on an earlier
                // screen than the one where the raid ends.
                string seen = play.Screen;
                Assert.Contains("POLICE RAID", seen);
                // Up to 40 waits for the end message.
                for (int i = 0; i < 40 && !seen.Contains("RAID OVER"); i++) { play.Do("wait 3"); seen += play.Screen; }
                // The number of arrests is parsed from the text gathered over all screens.
                int taken = int.Parse(Regex.Match(seen, @"Arrested: (\d+)").Groups[1].Value);
                // With four or more members near and no resistance, between two and four are
                // taken.
                Assert.InRange(taken, 2, 4);
                // The arrested leave the gang's active count: with 6 members and 3 taken, 3
                // remain.
                Assert.Equal(members - taken, gw.Ai.Active.Total);
            }
        }

        [Fact]
        public void TheCrewPageCallsRecallsHealsTrainsAndForgetsAFriend()
        {
            // A friend with id f1, the sharp perk and two lives, saved as one of the player's
            // gang.
            var andre = new Friend { Id = "f1", First = "Andre", Last = "Johnson", Model = "g_m_y_famca_01", Perk = "sharp", Lives = 2, Gang = Mine };
            using (var play = Started(before: () => Storage.Save("crew.json", new CrewFile { Friends = { andre }, NextId = 2 })))
            {
                GangWar gw = Gw(play);
                OpenGangPage(play, "Your people");
                // The sharp perk shows as Sharpshooter on the crew page.
                Assert.Contains("Level 1  /  Sharpshooter  /  Ready", play.Screen);
                Click(play, "Call over");
                play.Do("frames 5");
                Assert.Contains("JOINED YOUR CREW", play.Screen);
                // Calling a friend over makes him an active crew member under his id.
                Assert.True(gw.Crew.IsActive("f1"));

                OpenGangPage(play, "Your people");
                // Sending him home clears the active state again.
                Click(play, "Send home");
                Assert.False(gw.Crew.IsActive("f1"));
                int money = StandIn.Money;
                Click(play, "Buy back a heart");
                // Buying back a heart costs CrewLifePrice, and the later check adds CrewTrainPrice
                // on top.
                Assert.Equal(money - gw.S.CrewLifePrice, StandIn.Money);
                Assert.Contains("All hearts", play.Screen);
                Click(play, "Train (+1 level)");
                Assert.Equal(money - gw.S.CrewLifePrice - gw.S.CrewTrainPrice, StandIn.Money);
                // One training raises the level from 1 to 2.
                Assert.Contains("Level 2  /  Sharpshooter", play.Screen);
                Click(play, "Remove from your people");
                Assert.Contains("Nobody yet.", play.Screen);
            }
            // Checked after the program is disposed: the removal is already in the saved crew
            // file.
            Assert.Empty(Storage.Load<CrewFile>("crew.json").Friends);
        }

        [Fact]
        public void TheGangSettingsPageStartsFromZeroTunesTheGangAndResetsToANewDifficulty()
        {
            // An empty gang id means no gang is chosen yet, so the page offers the choice.
            using (var play = Started(s => s.MyGangId = ""))
            {
                GangWar gw = Gw(play);
                OpenGangPage(play, "Settings");
                // The switches sit at the right end of their rows, the selectors' arrows before them.
                ClickAt(play, 894, RowY(play, "Gang starts from zero"));
                // The selector's arrow at x 904 steps the choice onto the player's gang.
                ClickAt(play, 904, RowY(play, "My gang"));
                Assert.Contains("The Families", play.Screen);
                // Closing the menu applies the choices, and with starting from zero the gang holds
                // exactly one district.
                play.Do("key F3", "frames 12");
                Assert.Contains("GANG STARTS FROM ZERO", play.Screen);
                Assert.Single(gw.Map.AllDistrictsOf(Mine));

                OpenGangPage(play, "Settings");
                // The two clicks on the voice row change the voice and turn it on; the saved
                // values are checked below.
                ClickAt(play, 824, RowY(play, "Kill streak voice"));
                ClickAt(play, 894, RowY(play, "Kill streak voice"));
                ClickAt(play, 843, RowY(play, "Zone opacity on the map"));
                ClickAt(play, 894, RowY(play, "Territories across the whole world"));
                ClickAt(play, 894, RowY(play, "Play as a gang member"));
                ClickAt(play, 1413, RowY(play, "Watching before they come"));
                // Each click is saved at once, so the file can be read while the page is still
                // open.
                Settings saved = Storage.Load<Settings>("settings.json");
                Assert.Equal(Mine, saved.MyGangId);
                Assert.Equal("female", saved.StreakVoice);
                Assert.True(saved.StreakVoiceOn);
                // Opacity is checked as a range of 250 to 255.
                Assert.InRange(saved.MapAlpha, 250, 255);
                Assert.True(saved.WorldTerritories);
                Assert.Equal(60f, saved.NoticeSeconds);
                Assert.True(saved.GangSkinOn);
                // The gang skin switch dresses the player in a model from the gang's skins and
                // records it in skins.json.
                Assert.Contains(Storage.Load<StreetsOfLS.Jobs.SkinFile>("skins.json").Model, gw.S.Find(Mine).Skins);
                Assert.Equal(Storage.Load<StreetsOfLS.Jobs.SkinFile>("skins.json").Model, GTA.Native.Natives.ModelName(Me.Model));

                Click(play, "Hard");
                Assert.Contains("Difficulty: Hard", play.Screen);
                Click(play, "Continue");
                // Erasing resets the save: the chosen difficulty stays and the gang choice goes
                // back to empty.
                Click(play, "Erase everything");
                saved = Storage.Load<Settings>("settings.json");
                Assert.Equal("hard", saved.Difficulty);
                Assert.Equal("", saved.MyGangId);
            }
        }

        [Fact]
        public void JTakesOverAFighterInTheWarAndTheFallenFighterLosesIt()
        {
            using (var play = Started())
            {
                GangWar gw = Gw(play);
                OpenGangPage(play, "Settings");
                Click(play, "Test: a gang attacks your gang");
                WarState war = gw.Map.Wars.Single();
                // The player's own ped handle, used to check the return after the fighter falls.
                int me = StandIn.PlayerPed;
                // Anywhere but in the war's own district.
                Go(play, gw.Map.DistrictZones(DistrictOf(gw, null))[0].Center);
                // Twenty frames outside the war's district before J is pressed.
                play.Do("frames 20");

                play.Do("key J", "frames 3");
                // J moves control to another ped, so PlayerPed changes.
                Assert.NotEqual(me, StandIn.PlayerPed);
                // The taken-over fighter stands in the war's district even though the player
                // pressed J elsewhere.
                Assert.Equal(war.District, gw.Map.ZoneAt(Me.Position, gw.S).District);
                // The fighter starts with PossessHealth health.
                Assert.Equal(gw.S.PossessHealth, Me.Health);
                Assert.Contains("FIGHTER CONTROL", play.Screen);

                // Damage equal to that health brings the fighter down and control goes back to the
                // player's own ped.
                play.Do("hurt " + gw.S.PossessHealth, "frames 3");
                Assert.Equal(me, StandIn.PlayerPed);
                Assert.Contains("Your fighter fell", play.Screen);
                // The fallen fighter costs the defence: the war ends and the attacker owns the
                // district.
                Assert.Empty(gw.Map.Wars);
                Assert.Equal(war.Attacker, gw.Map.DistrictOwner(war.District));
            }
        }
    
        // ---- the rules these rest on ---------------------------------------------------------

        GangWar gw;
        /// <summary>
        /// Set by World(): rival is the first gang other than the player's that holds a district on
        /// the generated map.
        /// </summary>
        string rival;

        // A fresh world and data folder, the quick map generated, The Families chosen.
        void World()
        {
            // A fresh world and data folder with the quick map's sizes, as the program-driven
            // tests use.
            gw = GangWorld(new Settings { ZoneMin = 200, ZoneMax = 600, DistrictSize = 1000 });
            rival = gw.S.Gangs.First(g => g.Id != Mine && gw.Map.DistrictsOf(g.Id, gw.S).Count > 0).Id;
        }

        /// <summary>
        /// Moves the player without running frames, so only the next direct call sees the new
        /// position.
        /// </summary>
        void GoTo(int district) => StandIn.Move(Me, new Vector3(gw.Map.DistrictZones(district)[0].Center.X, gw.Map.DistrictZones(district)[0].Center.Y, 0f));

        [Fact]
        public void AWarNobodyStepsIntoIsSettledByTheClockAndTheOddsFollowTheResources()
        {
            World();
            // The rival's resources across its districts before the war, to check that AttackCost
            // was paid.
            int paid = gw.Map.TotalResources(rival, gw.S);
            Assert.True(gw.Wars.StartWar(rival, Mine));
            WarState w = gw.Map.Wars.Single();
            // Starting a war takes AttackCost from the attacker's total.
            Assert.Equal(paid - gw.S.AttackCost, gw.Map.TotalResources(rival, gw.S));

            // Attacker districts at 100 and the contested district at 1 give the strong case; the
            // reverse below gives the weak case.
            foreach (int d in gw.Map.DistrictsOf(rival, gw.S)) gw.Map.SetResources(d, 100);
            gw.Map.SetResources(w.District, 1);
            float strong = gw.Wars.AttackerOdds(w);
            foreach (int d in gw.Map.DistrictsOf(rival, gw.S)) gw.Map.SetResources(d, 1);
            gw.Map.SetResources(w.District, 100);
            float weak = gw.Wars.AttackerOdds(w);
            // Odds stay inside bounds either way: the weak case falls between 0.1 and 0.5, the
            // strong case between 0.5 and 0.9.
            Assert.InRange(weak, 0.1f, 0.5f);
            Assert.InRange(strong, 0.5f, 0.9f);

            // Away from the fight, it lasts until its clock runs out.
            gw.Wars.Tick(w.EndsAt - gw.S.PlayTime - 1f, null, null);
            Assert.Contains(w, gw.Map.Wars);
            // The last second reaches EndsAt and settles the war by chance, so only one of the two
            // owners is asserted.
            gw.Wars.Tick(1f, null, null);
            Assert.Empty(gw.Map.Wars);
            Assert.Contains(gw.Map.DistrictOwner(w.District), new[] { w.Attacker, w.Defender });
        }

        [Fact]
        public void AGangThatLosesItsLastDistrictIsEliminatedAndComesBackLater()
        {
            World();
            // Its districts are handed over, the last left neutral; the player is far away.
            var held = gw.Map.AllDistrictsOf(rival);
            // Every district but the last goes to the player's gang and the last goes neutral,
            // leaving the rival with none.
            foreach (int d in held) gw.AssignDistrict(d, d == held.Last() ? "" : Mine);
            // The player is moved far from every district, so nothing nearby affects the comeback.
            StandIn.Move(Me, new Vector3(4300f, 8300f, 0f));
            Gang g = gw.S.Find(rival);
            Assert.True(g.Eliminated);
            // The comeback waits its minutes of play.
            gw.Wars.Tick(gw.S.RespawnMinutes * 60f - 60f, Game.Player.Character, null);
            Assert.True(g.Eliminated);
            // The last minute brings it back with exactly one active district.
            gw.Wars.Tick(60f, Game.Player.Character, null);
            Assert.False(g.Eliminated);
            int back = gw.Map.AllDistrictsOf(rival).Single();
            Assert.True(gw.Map.DistrictActive(back, gw.S));
        }

        [Fact]
        public void AnExpandingGangBuysANeutralDistrictNextToItsOwn()
        {
            World();
            // A rival's district next to another of its own left neutral.
            Func<int, string> owner = gw.Map.DistrictOwner;
            // A rival district with a neighbour of the same owner, so after it turns neutral its
            // former owner still borders it.
            int free = gw.Map.DistrictIds.First(d => gw.Map.DistrictActive(d, gw.S) && owner(d) != "" && owner(d) != Mine
                && gw.Map.Neighbours(d).Any(n => owner(n) == owner(d)));
            gw.AssignDistrict(free, "");
            // The owners are taken before Expand so the single changed district can be found.
            var owners = gw.Map.DistrictIds.ToDictionary(d => d, gw.Map.DistrictOwner);
            Assert.True(gw.Wars.Expand());
            // Single asserts that Expand changed exactly one district.
            int taken = owners.Keys.Single(d => gw.Map.DistrictOwner(d) != owners[d]);
            string g = gw.Map.DistrictOwner(taken);
            Assert.Equal("", owners[taken]);
            Assert.NotEqual(Mine, g);
            Assert.Contains(gw.Map.Neighbours(taken), d => owners[d] == g);
            // The bought district starts with NeutralCost resources.
            Assert.Equal(gw.S.NeutralCost, gw.Map.Resources(taken));
        }

        [Fact]
        public void YourDistrictsGrowByTheirIncomeOnEachResourceTick()
        {
            World();
            // Equal bounds make the income exactly 4 per tick.
            gw.S.OwnIncomeMin = gw.S.OwnIncomeMax = 4;
            int home = gw.Map.DistrictsOf(Mine, gw.S).First();
            gw.Map.SetResources(home, 50);
            // The next tick is due in 10 seconds, so the first call must change nothing.
            gw.S.NextResourceTick = gw.S.PlayTime + 10f;
            gw.Economy.Tick(null, null);
            Assert.Equal(50, gw.Map.Resources(home));
            gw.S.PlayTime += 10f;
            gw.Economy.Tick(null, null);
            // Once due, the district grows by 4: 50 becomes 54.
            Assert.Equal(54, gw.Map.Resources(home));
            // The next tick is scheduled ResourceTickMinutes after the current play time.
            Assert.Equal(gw.S.PlayTime + gw.S.ResourceTickMinutes * 60f, gw.S.NextResourceTick);
        }

        [Fact]
        public void AWoundedFighterFightsOnAndTheWarsEndBringsThePlayerBack()
        {
            World();
            int me = Me.Handle;
            Assert.True(gw.Wars.StartWar(rival, Mine));
            WarState w = gw.Map.Wars.Single();
            gw.Possession.Start(w.District);
            Assert.True(gw.Possession.Active);
            // Above three tenths of his health the fighter still stands.
            Me.Health = (int)(gw.S.PossessHealth * 0.35f);
            gw.Possession.Tick();
            Assert.True(gw.Possession.Active);
            // Cancelling the war ends the possession on the next tick.
            gw.Wars.Cancel(w.District);
            gw.Possession.Tick();
            Assert.False(gw.Possession.Active);
            // The player is back in the original ped, and the cancelled war leaves the district
            // with its defender.
            Assert.Equal(me, StandIn.PlayerPed);
            Assert.Equal(Mine, gw.Map.DistrictOwner(w.District));
        }

        [Fact]
        public void NoTagNextToYourOwnButARivalTagCanBePaintedOver()
        {
            World();
            int home = gw.Map.DistrictsOf(Mine, gw.S).First();
            GoTo(home);
            Zone zone = gw.Map.ZoneAt(Me.Position, gw.S);
            Ped p = Game.Player.Character;
            // The stand-in's wall stands 1.2 m ahead, facing the player.
            Vector3 wall = Me.Position + new Vector3(0f, 1.2f, 0.6f);
            // Each call replaces the whole graffiti file with one tag, reloads it and ticks once,
            // so each prompt reflects only that tag.
            Action<string, float> tagged = (gang, away) =>
            {
                // NY of -1 points the tag's face back toward the player, who stands 1.2 m lower on
                // y; away shifts it sideways on x.
                Storage.Save("graffiti.json", new GraffitiFile { Cans = 1, Tags = { new Tag { X = wall.X + away, Y = wall.Y, Z = wall.Z, NY = -1f, Gang = gang, District = home } } });
                gw.Graffiti.Load();
                gw.Graffiti.Tick(p, zone);
            };
            // One of the gang's own tags 11 m off blocks a new tag here, so no prompt shows.
            tagged(Mine, 11f);
            Assert.Null(gw.Graffiti.Prompt);
            // At 13 m the own tag no longer blocks, so the limit lies between 11 and 13 m.
            tagged(Mine, 13f);
            Assert.StartsWith(Loc.T("gr.paint"), gw.Graffiti.Prompt);
            // A rival tag 2 m off is offered for painting over.
            tagged(rival, 2f);
            Assert.StartsWith(Loc.T("gr.over"), gw.Graffiti.Prompt);
            // In a vehicle the player gets no prompt at all.
            StandIn.PutIntoVehicle(Me, StandIn.Create(EntityKind.Vehicle, (int)Game.GenerateHash("emperor"), Me.Position), -1);
            gw.Graffiti.Tick(p, zone);
            Assert.Null(gw.Graffiti.Prompt);
        }

        [Fact]
        public void BeatenHitmenPayResourcesAndHitmenWhoKillYouPayNothing()
        {
            World();
            Ped p = Game.Player.Character;
            int before = gw.Map.TotalResources(Mine, gw.S);
            Assert.True(gw.Hitmen.Start());
            string hunter = gw.S.Find(gw.Hitmen.Gang).Name;
            // Every hitman is marked with the hunting gang's name, one per hitman counted in
            // Total.
            Assert.Equal(gw.Hitmen.Total, LivingPeds(e => BlipName(e) == hunter).Length);
            // Each hitman is killed with the player as the killer.
            foreach (EntityData e in LivingPeds(e => BlipName(e) == hunter)) StandIn.Kill(e, StandIn.PlayerPed);
            gw.Hitmen.Tick(p);
            Assert.False(gw.Hitmen.Active);
            // The reward lands between HitRewardMin and HitRewardMax.
            Assert.InRange(gw.Map.TotalResources(Mine, gw.S) - before, gw.S.HitRewardMin, gw.S.HitRewardMax);

            before = gw.Map.TotalResources(Mine, gw.S);
            Assert.True(gw.Hitmen.Start());
            // The player dies with no killer recorded, and the hunt ends with nothing paid.
            StandIn.Kill(Me, 0);
            gw.Hitmen.Tick(p);
            Assert.False(gw.Hitmen.Active);
            Assert.Equal(before, gw.Map.TotalResources(Mine, gw.S));
        }

        [Fact]
        public void WreckingThePoliceCarsWithYourPeopleInsideFoilsTheRaid()
        {
            using (var play = RaidReady(out GangWar gw, out int members))
            {
                // The police and sheriff models the raid's cars can be.
                string[] cars = { "police", "police2", "police3", "sheriff", "sheriff2" };
                // A car counts as holding arrested people once any seat above 0 is taken, past the
                // driver at -1 and seat 0.
                Func<EntityData[]> seated = () => StandIn.Entities.Values.Where(e => e.Exists && e.Kind == EntityKind.Vehicle
                    && cars.Contains(GTA.Native.Natives.ModelName(e.Model)) && e.Seats.Keys.Any(k => k > 0)).ToArray();
                // No frames run after the click, so the raid is watched from its first frame.
                Click(play, "Test: police raid here", then: "frames 0");
                // Frame by frame, until the arrested sit in the back of the cruisers and the menu's grace on firing is over.
                for (int i = 0; i < 60 && (seated().Length == 0 || StandIn.FiringDisabled); i++) play.Do("frames 1");
                // At least one cruiser holds arrested people before any shot is fired.
                Assert.NotEmpty(seated());
                // Wrecking every loaded cruiser frees those inside.
                foreach (EntityData car in seated()) play.Do("shoot " + car.Handle);
                play.Do("frames 15");
                Assert.Contains("RAID FOILED", play.Screen);
                Assert.Matches(@"Freed: [1-4]", play.Screen);
                // The freed are back in the active count, so nobody is lost.
                Assert.Equal(members, gw.Ai.Active.Total);
            }
        }

        [Fact]
        public void QuickKillsCallADoubleFiveInAFightASpreeAndDyingEndsIt()
        {
            World();
            KillStreaks ks = gw.Streaks;
            // One kill alone shows no banner; a second quick kill in the same fight calls a
            // double.
            ks.OnKill(rival, 7);
            Assert.Null(ks.Banner);
            ks.OnKill(rival, 7);
            Assert.Equal(Loc.T("ks.double"), ks.Banner);
            // Slow kills in the same fight still count toward the spree; one of your own doesn't.
            Ui.Ui.Time += 10f; ks.OnKill(Mine, 7);
            // Three more rival kills, each 10 s apart, after one of the gang's own that does not
            // count: 2 + 3 gives a spree of 5.
            for (int i = 0; i < 3; i++) { Ui.Ui.Time += 10f; ks.OnKill(rival, 7); }
            Assert.Equal(Loc.T("ks.spree"), ks.Banner);
            Assert.Equal(5, ks.Spree);
            // A kill with a different second argument, 8 instead of 7, starts the spree again at
            // 1.
            ks.OnKill(rival, 8);
            Assert.Equal(1, ks.Spree);
            // The player's death, seen on the next tick, clears the spree.
            StandIn.Kill(Me, 0);
            ks.Tick(Game.Player.Character);
            Assert.Equal(0, ks.Spree);
        }

        [Fact]
        public void AfterTheFinaleAnIgnoredFederalAssaultTakesTheDistrictAndADefendedOneFails()
        {
            World();
            Ped p = Game.Player.Character;
            // Before the finale is marked shown, no federal attack can start.
            Assert.False(gw.Feds.StartAttack());
            gw.Politics.D.FinaleShown = true;
            Assert.True(gw.Feds.StartAttack());
            int d = gw.Feds.DefendingDistrict;
            // Advancing PlayTime by the full defence time and ticking with no zone means the
            // player never came.
            gw.S.PlayTime += gw.S.FedDefendMinutes * 60f;
            gw.Feds.Tick(p, null);
            // The ignored assault leaves the district neutral, marked as federal, with 0
            // resources.
            Assert.Equal("", gw.Map.DistrictOwner(d));
            Assert.True(gw.Feds.IsFed(d));
            Assert.Equal(0, gw.Map.Resources(d));

            Assert.True(gw.Feds.StartAttack());
            d = gw.Feds.DefendingDistrict;
            GoTo(d);
            // Ticking inside the attacked district raises the wanted level to 5.
            gw.Feds.Tick(p, gw.Map.ZoneAt(Me.Position, gw.S));
            Assert.Equal(5, StandIn.Wanted);
            gw.S.PlayTime += gw.S.FedDefendMinutes * 60f;
            gw.Feds.Tick(p, gw.Map.ZoneAt(Me.Position, gw.S));
            // Holding out for the defence time ends the assault: the district stays, nothing is
            // left to defend and the wanted level drops to 0.
            Assert.Equal(0, gw.Feds.DefendingDistrict);
            Assert.Equal(Mine, gw.Map.DistrictOwner(d));
            Assert.Equal(0, StandIn.Wanted);
        }

        [Fact]
        public void KillsAndTrainingLevelAFriendAndTheLastLifeEndsHim()
        {
            World();
            Friend f = gw.Crew.NewUnique("g_m_y_famca_01", false, "Test", null, "Friend", "sharp");
            Friend student = gw.Crew.NewUnique("g_m_y_famca_01", false, "Test", null, "Student", "student");
            // Ten kills each: the sharp friend reaches 100 xp and the student 150 from the same
            // kills.
            for (int i = 0; i < 10; i++) { gw.Crew.OnKill(f.Id, null); gw.Crew.OnKill(student.Id, null); }
            Assert.Equal(100, f.Xp);
            Assert.Equal(150, student.Xp);
            // 100 xp is level 2.
            Assert.Equal(2, f.Level);

            // Training buys exactly the rest of the next level, at a price that grows with it.
            Wallet.Money = 100000;
            // Train returns null when it succeeds and a reason text when it cannot.
            Assert.Null(gw.Crew.Train(student));
            // Training tops the xp up to exactly the next level's 200.
            Assert.Equal(200, student.Xp);
            // The price grows with the level: twice CrewTrainPrice here.
            Assert.Equal(100000 - 2 * gw.S.CrewTrainPrice, Wallet.Money);

            // One death costs a life, leaving 2, and sends him to hospital, so he cannot be
            // called.
            gw.Crew.OnDied(f.Id);
            Assert.Equal(2, f.Lives);
            Assert.StartsWith(Loc.T("crew.inhospital"), gw.Crew.CantCall(f));
            gw.Crew.OnDied(f.Id);
            // The third death leaves him dead for good; calling and buying a life both answer with
            // the dead text.
            gw.Crew.OnDied(f.Id);
            Assert.True(f.Dead);
            Assert.Equal(Loc.T("crew.dead"), gw.Crew.CantCall(f));
            Assert.Equal(Loc.T("crew.dead"), gw.Crew.BuyLife(f));
        }

        [Fact]
        public void AFirstRecruitKeepsHisOwnLook()
        {
            World();
            // A recruit of the gang's model at the player's position.
            var ped = new Ped(StandIn.Create(EntityKind.Ped, (int)Game.GenerateHash("g_m_y_famca_01"), Me.Position).Handle);
            // The native's arguments are ped, component, drawable, texture and palette: component
            // 3 gets drawable 2 and texture 1.
            GTA.Native.Function.Call(GTA.Native.Hash.SET_PED_COMPONENT_VARIATION, ped, 3, 2, 1, 0);
            // Adding the first companion also makes a crew friend from him.
            Assert.True(gw.Ai.AddCompanion(ped, Game.Player.Character));
            Friend f = gw.Crew.Friends.Single();
            // The friend's Look keeps the drawable at the component's index, and the texture is
            // read at index 15, as checked below.
            Assert.Equal(2, f.Look[3]);
            Assert.Equal(1, f.Look[15]);
        }
}
}

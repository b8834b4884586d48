/*
 * Exercises the items and traders code in two ways. The job tests start the whole program through
 * Play, drive it with text commands such as look, goto, key, click and frames, then read the
 * screen and the saved inventory.json and stash.json. The rule tests build ItemCatalog, Inventory,
 * Stash and Traders directly. Shared helpers write an inventory before start, count an item in a
 * saved file and pin Random to fixed answers. Rule tests call Play.Fresh and ItemCatalog.Load
 * before building anything, and Met brings a trader to the Here state before any sale or purchase.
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
using StreetsOfLS.Items;
using Xunit;
using static StreetsOfLS.Tests.Harness;

namespace StreetsOfLS.Tests
{
    /// <summary>
    /// Items and traders (jobs 40-45) from the program's start, then the rules they rest on: the
    /// rarity ladder of a drop roll, inventory and stash counts and saves, haggling and the
    /// reputation gates, and what a death costs by difficulty.
    /// </summary>
    public class ItemJobTests
    {
        /// <summary>
        /// Reads the private "items" field of the running program's main object through Field, so
        /// the test works on the live inventory the game uses rather than on a new one.
        /// </summary>
        static ItemsFeature Items(Play play) => Field<ItemsFeature>(MainOf(play), "items");

        /// <summary>An inventory.json laid down before the program starts.</summary>
        static Action<string> Carrying(params string[] idCount)
            => dir => File.WriteAllText(Path.Combine(dir, "inventory.json"), "{\"Items\":["
               + string.Join(",", idCount.Select(s => s.Split(' ')).Select(p => "{\"Id\":\"" + p[0] + "\",\"Count\":" + p[1] + "}")) + "]}");

        /// <summary>
        /// Parses with the invariant culture so coordinates like "12.5" taken from look or map
        /// output read the same on any machine locale.
        /// </summary>
        static float N(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>
        /// Returns the count of the first entry whose Id matches, found by regex in the saved JSON.
        /// The pattern needs Id before Count, so {"Id":"cigarettes","Count":2} gives 2.
        /// </summary>
        static int Count(string file, string id)
        {
            // A file that was never written counts as 0, the same as an id missing from it, so a
            // test cannot tell the two apart.
            if (!Play.Has(file)) return 0;
            Match m = Regex.Match(Play.File(file), "\"Id\"\\s*:\\s*\"" + id + "\"\\s*,\\s*\"Count\"\\s*:\\s*(\\d+)");
            return m.Success ? int.Parse(m.Groups[1].Value) : 0;
        }

        // ---------------- the jobs, as a player runs them ----------------

        [Fact]
        public void Job40_DeadGangMembersDropLootThatWalkingOverPicksUp()
        {
            using (var play = new Play())
            {
                // Spawning with the first gang's skin is what makes these peds count as gang
                // members when they die.
                string skin = Gw(play).S.Gangs[0].Skins[0];
                for (int i = 0; i < 20; i++) StandIn.Create(EntityKind.Ped, (int)Game.GenerateHash(skin), new Vector3(-3f, 0f, 0f));
                // Multiline lets ^ match each listed entity, so every ped that look reports is
                // shot by its number.
                foreach (Match m in Regex.Matches(play.Do("look"), @"^#(\d+) ped", RegexOptions.Multiline)) play.Do("shoot " + m.Groups[1].Value);
                // The frames give the deaths time to be processed and the drops time to be spawned
                // before the next look.
                play.Do("frames 20");
                // Twenty gang members at two 25% rolls each leave nothing one time in 10^5.
                Match drop = Regex.Match(play.Do("look"), @"^#\d+ prop \S+ at (\S+) (\S+)", RegexOptions.Multiline);
                Assert.True(drop.Success);
                // Nothing has been picked up yet, so no inventory file should exist. The first
                // pickup is what writes it.
                Assert.False(Play.Has("inventory.json"));
                // Walking onto the dropped prop's x and y is the whole pickup; there is no key
                // press.
                play.Do("goto " + drop.Groups[1].Value + " " + drop.Groups[2].Value);
                Assert.Contains("\"Count\"", Play.File("inventory.json"));
            }
        }

        [Fact]
        public void Job41_TheInventoryPageUsesDropsAndCallsTraders()
        {
            using (var play = new Play(Carrying("armor_plate 1", "energy_drink 1", "bandage 1", "cigarettes 2")))
            {
                EntityData me = StandIn.Player;
                // Taking 100 damage first leaves room for the bandage's +25 to show. The click at
                // 410 350 opens the selected item, the armor plate here, as the next check shows.
                play.Do("hurt 100", "key I", "wait 1", "click 410 350");
                Assert.Contains("Armor plate", play.Screen);
                Click(play, "Put on the plate");
                // The plate sets armor to 25 from zero.
                Assert.Equal(25, me.Armor);
                play.Do("key I", "wait 1", "click 410 350");
                Click(play, "Drink");
                play.Do("wait 1");
                Assert.Matches(@"Energy \d+", play.Screen);
                play.Do("key I", "wait 1", "click 410 350");
                int health = me.Health;
                Click(play, "Patch up");
                // Reading health just before the bandage makes the check independent of how much
                // the earlier damage took.
                Assert.Equal(health + 25, me.Health);
                Assert.Equal(0, Count("inventory.json", "bandage"));

                play.Do("key I", "wait 1", "click 410 350");
                Click(play, "Drop one");
                // Dropping one of two cigarettes leaves 1 in the saved file and puts a prop on the
                // ground, which look then finds.
                Assert.Equal(1, Count("inventory.json", "cigarettes"));
                Match drop = Regex.Match(play.Do("look"), @"^#\d+ prop \S+ at (\S+) (\S+)", RegexOptions.Multiline);
                play.Do("key I", "goto " + drop.Groups[1].Value + " " + drop.Groups[2].Value);
                Assert.Equal(2, Count("inventory.json", "cigarettes"));

                play.Do("key I", "wait 1");
                Click(play, "$  Traders");
                Assert.Contains("Find this trader", play.Screen);
            }
        }

        [Fact]
        public void Job42_TheGuitarPicksChordsByNumberAndStrumsOnAttack()
        {
            using (var play = new Play(Carrying("guitar 1")))
            {
                play.Do("key I", "wait 1", "click 410 350");
                // Choosing Play on the guitar puts the player into the chord screen; the further
                // frames argument is passed to Click as written.
                Click(play, "Play", then: "frames 0");
                // D3 selects the third chord and control 24, the attack control, strums it. This
                // should show Am, a down stroke and one chord counted in Stats.
                play.Do("wait 1", "key D3", "control 24");
                Assert.Contains("  960   824  Am", play.Screen);
                Assert.Contains("DOWN", play.Screen);
                Assert.Equal(1, Stats.Get("chords"));
                // walking away puts it down
                play.Do("wait 1", "goto 5 5", "frames 1");
                Assert.DoesNotContain("LMB strum down", play.Screen);
                Assert.Equal(1, Count("inventory.json", "guitar"));
            }
        }

        [Fact]
        public void Job43_ACalledTraderMeetsThePlayerAndTrades()
        {
            using (var play = new Play())
            {
                play.Do("key I", "wait 1");
                Click(play, "$  Traders");
                Click(play, "Find this trader");     // the first card: Vlad
                // The map output lists the called trader's meeting point. The test stops 10 units
                // east of it, then looks for the trader's ped by its model and blip.
                Match spot = Regex.Match(play.Do("map"), @"Vlad Lupescu at (\S+) (\S+)");
                play.Do(string.Format(CultureInfo.InvariantCulture, "goto {0} {1}", N(spot.Groups[1].Value) + 10f, N(spot.Groups[2].Value)));
                Match vlad = Regex.Match(play.Do("look"), @"ped a_m_m_polynesian_01 at (\S+) (\S+) \S+ blip Vlad");
                Assert.True(vlad.Success);
                // Standing 2 units from the ped and pressing control 51 opens his trade page.
                play.Do(string.Format(CultureInfo.InvariantCulture, "goto {0} {1}", N(vlad.Groups[1].Value), N(vlad.Groups[2].Value) + 2f));
                play.Do("control 51", "wait 1");
                Assert.Contains("Vlad Lupescu", play.Screen);
                Assert.Contains("Weapons  (50%)", play.Screen);

                Click(play, "RP items");
                play.Do("click 1491 412");
                Assert.Equal(1, Count("inventory.json", "cigarettes"));
                // The game starts the player with 50000, so a pack of cigarettes costs 30 here.
                Assert.Equal(50000 - 30, Game.Player.Money);
                Click(play, "Sell");
                play.Do("click 500 330");
                Click(play, "Sell one  $10");
                Assert.Equal(0, Count("inventory.json", "cigarettes"));
                // Selling the pack back pays 10, leaving the player 20 down on the round trip.
                Assert.Equal(50000 - 20, Game.Player.Money);
            }
        }

        [Fact]
        public void Job44_TheStashTakesAndGivesBackItems()
        {
            using (var play = new Play(Carrying("ammo_box 5")))
            {
                // The F3 clicks pass through the settings and map pages to reach the stash, so
                // these screen positions depend on that layout.
                play.Do("key F3", "wait 1", "click 560 700", "wait 1", "click 894 568", "key Escape", "wait 1",
                        "click 560 480", "wait 1", "click 1250 700", "wait 1");
                Click(play, "Stash + deal");
                // Leave (5) moves the whole stack of five at once. Take one then moves just one
                // back.
                Click(play, "Leave (5)");
                Assert.Equal(5, Count("stash.json", "ammo_box"));
                Assert.Equal(0, Count("inventory.json", "ammo_box"));
                Click(play, "Take one");
                Assert.Equal(4, Count("stash.json", "ammo_box"));
                Assert.Equal(1, Count("inventory.json", "ammo_box"));
            }
        }

        [Fact]
        public void Job45_DeathTakesTheWeaponsAndOnNormalTheInventory()
        {
            using (var play = new Play(Carrying("bandage 2")))
            {
                // These F3 clicks turn LoseWeaponsOnDeath on, as the next line confirms in
                // settings.json.
                play.Do("key F3", "wait 1", "click 560 700", "wait 1", "click 894 352", "key Escape", "wait 1", "key Escape", "wait 1");
                Assert.Contains("\"LoseWeaponsOnDeath\": true", Play.File("settings.json"));
                StandIn.Player.Weapons[unchecked((int)WeaponHash.Pistol)] = 50;
                play.Do("die", "frames 2");
                // Under the default difficulty the inventory file is gone as soon as the player
                // dies, before the respawn.
                Assert.False(Play.Has("inventory.json"));
                play.Do("respawn", "frames 2");
                // Weapons are taken only at the respawn, not at the death.
                Assert.Empty(StandIn.Player.Weapons);
                Assert.Contains("You lost all your weapons", play.Screen);
            }
        }

        // ---------------- the rules ----------------

        /// <summary>A Random that answers what it is told.</summary>
        class Fixed : Random
        {
            readonly int n; readonly double d;
            public Fixed(int n, double d = 0.0) { this.n = n; this.d = d; }
            /// <summary>
            /// Next(max) answers n capped at max - 1, so Fixed(99) gives 99 from Next(100) and 9
            /// from Next(10). NextDouble always answers d.
            /// </summary>
            public override int Next(int max) => Math.Min(n, max - 1);
            public override double NextDouble() => d;
        }

        [Fact]
        public void ARollClimbsTheRarityWeightsAndStepsDownWhereACategoryHasNone()
        {
            ItemCatalog.Load();
            Func<ItemCategory, int, Rarity> roll = (c, n) => ItemCatalog.Roll(c, new Fixed(n)).Rarity;
            // The boundaries put a gang roll of 0-59 at Common, 60-84 Uncommon, 85-94 Rare, 95-98
            // Epic and 99 Legendary.
            Assert.Equal(Rarity.Common, roll(ItemCategory.Gang, 59));
            Assert.Equal(Rarity.Uncommon, roll(ItemCategory.Gang, 60));
            Assert.Equal(Rarity.Rare, roll(ItemCategory.Gang, 85));
            Assert.Equal(Rarity.Epic, roll(ItemCategory.Gang, 95));
            Assert.Equal(Rarity.Legendary, roll(ItemCategory.Gang, 99));
            // nothing everyday is epic or legendary: the roll falls to the rare gold ring
            Assert.Equal("gold_ring", ItemCatalog.Roll(ItemCategory.Everyday, new Fixed(99)).Id);
            // An RP roll of 95 would be Epic but lands on Rare, so RP items also have nothing
            // above rare.
            Assert.Equal(Rarity.Rare, roll(ItemCategory.Rp, 95));
        }

        [Fact]
        public void StashAndInventoryMoveWholeCountsOrNothing()
        {
            Play.Fresh();
            ItemCatalog.Load();
            var inv = new Inventory();
            var stash = new Stash();
            // Trace: 3 bandages. Removing or depositing 4 fails and moves nothing. Depositing 2
            // leaves 1 and 2. Withdrawing 3 fails, withdrawing 2 gives 3 and 0. DepositAll then
            // returns 3 moved.
            inv.Add("bandage", 3);
            Assert.False(inv.Remove("bandage", 4));
            Assert.False(stash.Deposit(inv, "bandage", 4));
            Assert.True(stash.Deposit(inv, "bandage", 2));
            Assert.Equal(1, inv.Count("bandage"));
            Assert.Equal(2, stash.Count("bandage"));
            Assert.False(stash.Withdraw(inv, "bandage", 3));
            Assert.True(stash.Withdraw(inv, "bandage", 2));
            Assert.Equal(3, inv.Count("bandage"));
            Assert.Equal(0, stash.TotalItems);
            Assert.Equal(3, stash.DepositAll(inv));
            Assert.Equal(0, inv.TotalItems);
        }

        [Fact]
        public void InventoryAndStashSaveEveryChangeAndLoadOnlyKnownPositiveCounts()
        {
            Play.Fresh();
            ItemCatalog.Load();
            var inv = new Inventory();
            var stash = new Stash();
            // No Save is called anywhere. Each Add, Deposit and Remove writes its file, which is
            // why the fresh instances below load the changes.
            inv.Add("medkit", 2);
            inv.Add("wallet");
            stash.Deposit(inv, "medkit", 1);
            inv.Remove("wallet");
            Assert.DoesNotContain("wallet", Play.File("inventory.json"));
            var inv2 = new Inventory(); inv2.Load();
            var stash2 = new Stash(); stash2.Load();
            // 2 medkits, 1 deposited and the wallet removed leaves exactly one medkit carried.
            Assert.Equal(1, inv2.Count("medkit"));
            Assert.Equal(1, inv2.TotalItems);
            Assert.Equal(1, stash2.Count("medkit"));

            // Of these entries only soda loads. The unknown id and the zero count are both
            // dropped, so the total is 2.
            File.WriteAllText(Storage.PathOf("inventory.json"),
                "{\"Items\":[{\"Id\":\"no_such\",\"Count\":4},{\"Id\":\"beer\",\"Count\":0},{\"Id\":\"soda\",\"Count\":2}]}");
            inv2.Load();
            Assert.Equal(2, inv2.TotalItems);
            Assert.Equal(2, inv2.Count("soda"));
            // The stash lists only known ids but keeps the others in its file.
            File.WriteAllText(Storage.PathOf("stash.json"), "{\"Items\":[{\"Id\":\"no_such\",\"Count\":4}]}");
            // After loading a stash file with only an unknown id and depositing one soda, the
            // stash holds 1 listed item while its file still names no_such.
            stash2.Load();
            Assert.True(stash2.Deposit(inv2, "soda", 1));
            Assert.Equal(1, stash2.TotalItems);
            Assert.Contains("no_such", Play.File("stash.json"));
        }

        /// <summary>A trader called and met: the traders object, its settings and the player's inventory.</summary>
        static (Traders, Settings, Inventory) Met(TraderDef who)
        {
            Play.Fresh();
            ItemCatalog.Load();
            var s = new Settings();
            // Sets the static settings Difficulty reads through reflection. A new Settings is
            // taken to mean Normal.
            typeof(Difficulty).GetField("S", Any).SetValue(null, s);    // Normal
            var inv = new Inventory();
            var t = new Traders(inv, () => s);
            t.Call(who);
            // Putting the player at the private meeting point and ticking once is enough to move
            // the trader to Here.
            StandIn.Move(StandIn.Player, Field<Vector3>(t, "meetAt"));
            t.Tick();
            Assert.Equal(TraderState.Here, t.State);
            return (t, s, inv);
        }

        /// <summary>
        /// Replaces the trader's private Random so NextDouble, the haggling roll, answers the given
        /// value.
        /// </summary>
        static void Odds(Traders t, double roll) => typeof(Traders).GetField("rnd", Any).SetValue(t, new Fixed(0, roll));

        [Fact]
        public void HagglingPaysTheMarkupWhenHeAgreesAndTurnsHimHostileWhenHeRefuses()
        {
            var (t, s, inv) = Met(Traders.All[0]);
            ItemDef watch = ItemCatalog.Get("wristwatch");     // $250
            inv.Add(watch.Id, 4);
            int money = Game.Player.Money;

            // a discount is always taken, and earns more standing than a plain sale
            Assert.Null(t.Sell(watch, 1, 0f, out bool provoked));
            float plain = t.Rep("vlad");
            // A 30% discount on $250 pays 175. Standing rises by sqrt(175)/15 times 1.45 over the
            // plain sale.
            Assert.Null(t.Sell(watch, 1, -0.3f, out provoked));
            Assert.Equal((float)Math.Sqrt(175) / 15f * 1.45f, t.Rep("vlad") - plain, 3);
            Assert.Equal(money + 250 + 175, Game.Player.Money);

            // a markup past the cap is held to it (30%); at a lucky roll he pays it
            Odds(t, 0.1);
            // A 0.9 markup is held to 0.3, and a roll of 0.1 accepts it: 250 times 1.3 gives 325.
            Assert.Null(t.Sell(watch, 1, 0.9f, out provoked));
            Assert.Equal(money + 250 + 175 + 325, Game.Player.Money);
            s.TraderRep["vlad"] = 40f;

            // an unlucky roll: no sale, five points off, he and his guards turn
            Odds(t, 0.99);
            // Refusal returns a message, sells nothing and leaves 1 of the 4 watches after three
            // sales. It drops standing from 40 to 35 and sets his group to Hate toward the player.
            Assert.NotNull(t.Sell(watch, 1, 0.3f, out provoked));
            Assert.True(provoked);
            Assert.Equal(TraderState.Hostile, t.State);
            Assert.Equal(1, inv.Count(watch.Id));
            Assert.Equal(35f, t.Rep("vlad"));
            Assert.Equal(Relationship.Hate, Field<RelationshipGroup>(t, "group").GetRelationshipBetweenGroups(Game.Player.Character.RelationshipGroup));
        }

        [Fact]
        public void WeaponsAndCarsOpenAtTheirReputation()
        {
            var (t, s, inv) = Met(Traders.All[1]);
            // Money is raised so price can never be the reason a purchase fails.
            Game.Player.Money = 10000000;
            WeaponHash gun = t.WeaponsOf("docgreaser")[0];
            // Half a point under the weapon threshold refuses the sale with a message and gives no
            // weapon. Exactly at it, the sale goes through.
            s.TraderRep["docgreaser"] = s.TraderWeaponRep - 0.5f;
            Assert.False(t.CanBuyWeapons("docgreaser"));
            Assert.NotNull(t.BuyWeapon(gun));
            Assert.False(Game.Player.Character.Weapons.HasWeapon(gun));

            s.TraderRep["docgreaser"] = s.TraderWeaponRep;
            Assert.Null(t.BuyWeapon(gun));
            Assert.True(Game.Player.Character.Weapons.HasWeapon(gun));
            Assert.False(t.CanBuyVehicles("docgreaser"));
            Assert.NotNull(t.BuyVehicle(t.VehiclesOf("docgreaser")[0]));

            // Reaching the vehicle threshold opens cars, which stayed closed at the weapon
            // threshold.
            s.TraderRep["docgreaser"] = s.TraderVehicleRep;
            Assert.Null(t.BuyVehicle(t.VehiclesOf("docgreaser")[0]));
        }

        [Fact]
        public void AGunIsPricedByItsGroup()
        {
            // A knife is the cheapest kind of weapon, a rocket launcher the dearest.
            Assert.True(Traders.WeaponPrice(WeaponHash.Knife) < Traders.WeaponPrice(WeaponHash.Pistol));
            Assert.True(Traders.WeaponPrice(WeaponHash.Pistol) < Traders.WeaponPrice(WeaponHash.RPG));
        }

        [Fact]
        public void EasyKeepsTheInventoryAndOnlyTheSettingTakesWeaponsAfterTheRespawn()
        {
            using (var play = new Play())
            {
                Settings s = Gw(play).S;
                Inventory inv = Items(play).Inv;
                EntityData me = StandIn.Player;
                // Each death sets the difficulty and setting, adds 2 beers and a pistol, then
                // dies. Weapons must still be there before the respawn, and the beer count after
                // it is returned.
                Func<string, bool, int> die = (difficulty, loseWeapons) =>
                {
                    s.Difficulty = difficulty;
                    s.LoseWeaponsOnDeath = loseWeapons;
                    inv.Add("beer", 2);
                    me.Weapons[unchecked((int)WeaponHash.Pistol)] = 50;
                    play.Do("die", "frames 2");
                    Assert.NotEmpty(me.Weapons);
                    play.Do("respawn", "frames 2");
                    return inv.Count("beer");
                };
                // Easy keeps both beers. With the setting off, weapons survive.
                Assert.Equal(2, die(Difficulty.Easy, false));
                Assert.NotEmpty(me.Weapons);
                // Hard takes the inventory but, with the setting off, not the weapons.
                Assert.Equal(0, die(Difficulty.Hard, false));
                Assert.NotEmpty(me.Weapons);
                // Normal with the setting on takes both. The beers added on this run are lost
                // along with the rest.
                Assert.Equal(0, die(Difficulty.Normal, true));
                Assert.Empty(me.Weapons);
            }
        }
    }
}

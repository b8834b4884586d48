/*
 * Tests the gang politics layer two ways. The job tests run whole features through Play, a
 * scripted session driven by key, click, frames, wait, map, goto and shoot commands. They then
 * read the screen text and the save files after the session is disposed. The rule tests build a
 * GangWar with World and call Politics directly, using Turn to advance the UI clock 3 s before
 * each Politics.Tick. Settings such as the donation chance are written on the live GangWar from Gw
 * before the action they govern.
 */
using System;
using System.Globalization;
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
    public class PoliticsJobTests
    {
        // Home tile switch on, Hub, Gang manager, "Make it my gang" on the first gang, back to the Hub.
        static readonly string[] MyGang = { "key F3", "click 660 385", "click 560 500", "click 800 420", "click 1260 802", "key Escape" };
        // From the Hub: Mod settings' Debug switch, then the Gang War settings with its test tiles.
        static readonly string[] DebugTiles = { "key Escape", "click 560 700", "frames 10", "click 894 580", "key Escape", "click 560 500", "click 1200 690", "frames 10" };

        static EntityData Me => StandIn.Player;

        // ---- the jobs, from the program's start ----

        [Fact]
        public void AGiftFromThePoliticsPageWinsTheirOpinionAndIsSaved()
        {
            // The save file is read only after the using block has disposed the session.
            using (var play = new Play())
            {
                play.Do(MyGang);
                // Politics, then "Gift / bribe" on the dossier of the first rival.
                play.Do("click 1200 420", "frames 10", "click 1575 502");
                Assert.Contains(Loc.T("op.gifts"), play.Screen);
            }
            string saved = Play.File("politics.json");
            // The save records the action under a "|bribe" key and the opinion reason "op.gifts".
            Assert.Contains("|bribe", saved);
            Assert.Contains("\"op.gifts\"", saved);
        }

        [Fact]
        public void ACalledFriendWalksUpAndJoinsTheCrew()
        {
            using (var play = new Play())
            {
                play.Do(MyGang);
                // Gang capabilities, "Use" on Call a friend.
                play.Do("click 402 700", "frames 10", "click 355 429", "wait 1");
                Assert.Contains(Loc.T("pw.friend.done"), play.Screen);
                // One group member after the call: the friend who walked up.
                Assert.Equal(1, StandIn.PlayerGroup.MemberCount);
            }
            Assert.Contains("\"friend\"", Play.File("politics.json"));
        }

        [Fact]
        public void ABigDealDrivenToTheBuyerPaysForTheLoad()
        {
            using (var play = new Play())
            {
                play.Do(MyGang);
                play.Do(DebugTiles);
                // +150 contraband, the stash page, its Big deal tab, the first trader's truck.
                play.Do("click 742 866", "click 608 866", "frames 10", "click 652 255", "frames 10", "click 470 646", "frames 2");
                // Field reads the running main object's private "ships" member by name.
                var ships = Field<Shipments>(MainOf(play), "ships");
                Assert.True(ships.DealActive);
                // Starting the deal loads every contraband unit, leaving none in stock.
                Assert.Equal(0, ships.ContrabandUnits);
                string map = play.Do("map");
                // The map dump lists the buyer as "Name at X Y"; the two captures feed the goto
                // below.
                Match buyer = Regex.Match(map, Regex.Escape(Traders.All[0].Name) + @" at (\S+) (\S+)");
                int money = StandIn.Money;
                // Driving to the buyer's coordinates in the named vehicle should end the deal and
                // pay.
                play.Do("drive speedo", "goto " + buyer.Groups[1].Value + " " + buyer.Groups[2].Value, "wait 1");
                Assert.False(ships.DealActive);
                Assert.True(StandIn.Money > money);
                // The notice is compared upper-cased, the way the screen shows it.
                Assert.Contains(Loc.T("deal.done").ToUpperInvariant(), play.Screen);
            }
        }

        [Fact]
        public void ARivalShipmentIsCaughtItsCrewShotAndItsLoadTaken()
        {
            using (var play = new Play())
            {
                play.Do(MyGang);
                play.Do(DebugTiles);
                // The "Rival shipment" tile, back to the game, then 50 m from the truck's flashing blip.
                play.Do("click 877 866", "key Escape", "key Escape", "key Escape", "wait 1");
                // Captures: shipment name, then X and Y of the truck.
                Match at = Regex.Match(play.Do("map"), @"Shipment: (.+?) at (\S+) (\S+) ");
                // InvariantCulture keeps the decimal point stable in parse and format on any
                // machine locale; the player lands 50 units along X from the truck.
                play.Do(string.Format(CultureInfo.InvariantCulture, "goto {0} {1}", float.Parse(at.Groups[2].Value, CultureInfo.InvariantCulture) + 50f, at.Groups[3].Value));
                // Every blip named after the shipment gives an entity handle after '#', and all of
                // them go into one shoot command.
                var crew = Regex.Matches(play.Do("map"), @"blip \d+ " + Regex.Escape(at.Groups[1].Value) + @" at .* on #(\d+)").Cast<Match>().Select(m => m.Groups[1].Value);
                play.Do("shoot " + string.Join(" ", crew), "frames 2");
                // Once the crew is down, a loot blip marks the truck to walk to.
                Match truck = Regex.Match(play.Do("map"), @"blip \d+ " + Regex.Escape(Loc.T("ship.loot")) + @" at (\S+) (\S+)");
                play.Do("goto " + truck.Groups[1].Value + " " + truck.Groups[2].Value, "frames 2");
                Assert.Contains(Loc.T("ship.taken").ToUpperInvariant(), play.Screen);
                Assert.Equal(1, Stats.Get("hijacks"));
            }
            // Taking the load writes inventory.json.
            Assert.True(Play.Has("inventory.json"));
        }

        [Fact]
        public void ALiveStreamPaysDonationsForKillsAndJEndsIt()
        {
            using (var play = new Play())
            {
                play.Do(MyGang);
                play.Do(DebugTiles);
                play.Do("click 877 774");                                  // authority +25
                // A chance of 100 takes the roll out of the money check.
                Gw(play).S.LiveDonoChance = 100;    // the balance slider at 100 %
                play.Do("key Escape", "click 402 700", "frames 10", "click 1262 429", "wait 1");
                Assert.Contains(Loc.T("stream.live"), play.Screen);
                Assert.Contains("REC", play.Screen);
                // A gang ped 20 units away gives the stream a kill to reward.
                EntityData victim = StandIn.Create(EntityKind.Ped, (int)Game.GenerateHash("g_m_y_ballaeast_01"), Me.Position + new Vector3(20f, 0f, 0f));
                int money = StandIn.Money;
                play.Do("shoot " + victim.Handle, "wait 1");
                Assert.True(StandIn.Money > money);
                // J ends the stream, and the REC mark goes with it.
                play.Do("key J", "frames 2");
                Assert.Contains(Loc.T("stream.over"), play.Screen);
                Assert.DoesNotContain("REC", play.Screen);
            }
        }

        // ---- the rules they rest on ----

        GangWar gw;
        /// <summary>
        /// Gang ids of the player's gang and the first rival, set by World.
        /// </summary>
        string mine, rival;

        void World()
        {
            gw = GangWorld();
            mine = gw.S.MyGangId;
            rival = gw.S.Gangs[1].Id;
            // Clearing the rival leader's traits leaves opinion and authority as the only inputs
            // to the costs and chances below.
            gw.Politics.LeaderOf(rival).Traits.Clear();
        }

        void Turn()
        {
            // Each turn advances UI time by 3 s before ticking politics.
            Ui.Ui.Time += 3f;
            gw.Politics.Tick(Game.Player.Character);
        }

        [Fact]
        public void ASitDownIsLikelierWithOpinionCheaperWithAuthorityAndPaidBeforeTheRoll()
        {
            World();
            var pol = gw.Politics;
            Func<DiploOption> truce = () => pol.Options(rival).Single(o => o.Id == "truce");
            Assert.Equal(gw.S.TruceCost, truce().Cost);
            pol.D.Authority = 50f;
            // At authority 50 the truce costs 75% of TruceCost, rounded: a cost of 100 would
            // become 75.
            Assert.Equal((int)Math.Round(gw.S.TruceCost * 0.75), truce().Cost);
            pol.AddOpinion(rival, mine, "test", 40, 0);
            int chance = truce().Chance;
            pol.AddOpinion(rival, mine, "test", 40, 0);
            // Another 40 opinion adds 20 to the chance, half a point for each point of opinion
            // here.
            Assert.Equal(chance + 20, truce().Chance);

            // A gang on a hook has no choice; the hook is spent and the cost paid. A gift rolls
            // nothing and leaves the hook.
            pol.AddEffect(rival, "hook", 10);
            // A bribe on a hooked gang leaves the hook, and the truce chance reads 100.
            pol.Act(rival, "bribe");
            Assert.True(pol.HasEffect(rival, "hook"));
            Assert.Equal(100, truce().Chance);
            int res = gw.Map.TotalResources(mine, gw.S), cost = truce().Cost;
            // The truce spends the hook, takes its cost from the player's resources, and a second
            // one is refused as already in place.
            pol.Act(rival, "truce");
            Assert.NotNull(pol.PactOf(mine, rival, "truce"));
            Assert.Equal(res - cost, gw.Map.TotalResources(mine, gw.S));
            Assert.False(pol.HasEffect(rival, "hook"));
            Assert.Equal(Loc.T("dip.already"), truce().Why);
        }

        [Fact]
        public void TheLordOfAVassalHasNothingToStopPaying()
        {
            World();
            var pol = gw.Politics;
            // The rival is bound as vassal to the player; cancel finds nothing to cancel, leaving
            // the pact and the opinion unchanged.
            pol.AddPact("vassal", rival, mine, 0);
            int op = pol.Opinion(rival, mine);
            Assert.Equal(Loc.T("dip.nothingtocancel"), pol.Act(rival, "cancel"));
            Assert.NotNull(pol.PactOf(mine, rival, "vassal"));
            Assert.Equal(op, pol.Opinion(rival, mine));
        }

        [Fact]
        public void AHustleThatWorksPaysOffAndOneThatIsFoundOutCostsOpinionAndAuthority()
        {
            World();
            var pol = gw.Politics;
            pol.D.Authority = 50f;
            // StartScheme returns null when the scheme starts and a reason otherwise.
            Assert.Null(pol.StartScheme(rival, "spy"));
            Scheme s = pol.D.Schemes.Single();
            // Success 100 and Discovery 0 fix the outcome; PlayTime set to End lets the next Turn
            // resolve it.
            s.Success = 100; s.Discovery = 0;
            gw.S.PlayTime = s.End;
            Turn();
            Assert.True(pol.Intel(rival));
            Assert.True(pol.Authority > 50f);

            float auth = pol.Authority;
            int op = pol.Opinion(rival, mine);
            Assert.Null(pol.StartScheme(rival, "sabotage"));
            s = pol.D.Schemes.Single();
            s.Success = 0; s.Discovery = 100;
            gw.S.PlayTime = s.End;
            Turn();
            // A discovered sabotage costs exactly 30 opinion and some authority.
            Assert.Equal(op - 30, pol.Opinion(rival, mine));
            Assert.True(pol.Authority < auth);
        }

        [Fact]
        public void AnAssassinationFindsTheLeaderAndHisDeathBringsANewOne()
        {
            World();
            var pol = gw.Politics;
            Assert.Null(pol.StartScheme(rival, "assassinate"));
            Scheme s = pol.D.Schemes.Single();
            s.Success = 100; s.Discovery = 0;
            gw.S.PlayTime = s.End;
            Turn();
            // A successful assassination opens a hunt at a spot; 30 units from it, the next Turn
            // has the leader present, blipped with his name.
            var hunt = pol.Assassination;
            Assert.NotNull(hunt);
            Leader old = pol.LeaderOf(rival);
            StandIn.Move(Me, hunt.Spot + new Vector3(30f, 0f, 0f));
            Turn();
            Assert.NotNull(hunt.Leader);
            Assert.Equal(old.Name, hunt.Leader.AttachedBlip.Name);
            StandIn.Kill(StandIn.Get(hunt.Leader.Handle), Me.Handle);
            Turn();
            Assert.Null(pol.Assassination);
            Assert.Contains(rival, pol.D.LeaderKills);
            // After the kill a new leader object heads the rival gang.
            Assert.NotSame(old, pol.LeaderOf(rival));

            // Of two schemes on two gangs, the hunt that turns up second ends the first one, and
            // its mark on the map.
            StandIn.Move(Me, new Vector3(3000f, 6000f, 30f));
            Assert.Null(pol.StartScheme(rival, "assassinate"));
            Assert.Null(pol.StartScheme(gw.S.Gangs[2].Id, "assassinate"));
            foreach (Scheme each in pol.D.Schemes) { each.Success = 100; each.Discovery = 0; }
            // PlayTime at the later End lets both schemes resolve in one Turn.
            gw.S.PlayTime = pol.D.Schemes.Max(x => x.End);
            Turn();
            Assert.Single(StandIn.Blips.Values, b => b.Exists && b.Name == Loc.T("sch.assassinate"));
        }

        [Fact]
        public void PowersUnlockWithAuthorityKeepTheirLevelAndWaitOutTheirCooldown()
        {
            using (var play = new Play())
            {
                play.Do(MyGang);
                play.Do("key Escape", "key Escape", "wait 1");
                var g = Gw(play);
                var powers = Field<GangPowers>(MainOf(play), "powers");
                var pol = g.Politics;
                // Below the unlock, the reason names the authority needed, 34.
                Assert.Equal(Loc.T("pol.authority") + " 34", powers.CantUse("stash"));
                pol.D.Authority = 40f;
                // A zero add after setting the field puts the change through AddAuthority; six
                // seconds of waiting bring the unlock notice.
                pol.AddAuthority(0f);
                play.Do("wait 6");
                Assert.Contains(Loc.T("pw.stash"), play.Screen);
                Assert.Contains("stash", pol.D.PowersAnnounced);

                int money = StandIn.Money, pay = powers.StashPayout;
                Assert.Null(powers.Use("stash"));
                Assert.Equal(money + pay, StandIn.Money);
                // The stash cooldown is 360 minutes of play time, shown through FormatLeft.
                Assert.Equal(GangPowers.FormatLeft(360 * 60), powers.CantUse("stash"));
                // Advancing PlayTime by exactly that much clears it.
                g.S.PlayTime += 360 * 60;
                Assert.Null(powers.CantUse("stash"));

                // Authority lost keeps the level reached until two districts fall in a row.
                pol.D.Authority = 0f;
                Assert.True(powers.Unlocked("stash"));
                // At least two held districts are needed: the first loss keeps the power, and a
                // second in a row drops it.
                var held = g.Map.DistrictsOf(g.S.MyGangId, g.S);
                g.Map.SetDistrictOwner(held[0], g.S.Gangs[1].Id);
                Assert.True(powers.Unlocked("stash"));
                g.Map.SetDistrictOwner(held[1], g.S.Gangs[1].Id);
                Assert.False(powers.Unlocked("stash"));
            }
        }

        [Fact]
        public void ADealPaysThirtyPercentOverBookAndALostOneTakesTheLoad()
        {
            // Payout adds 30%: 1000 gives 1300. ChasersFor gives 4 at the minimum load and 10 at
            // the maximum.
            Assert.Equal(1300, Shipments.Payout(1000));
            Assert.Equal(4, Shipments.ChasersFor(Shipments.MinUnits));
            Assert.Equal(10, Shipments.ChasersFor(Shipments.MaxUnits));
            using (var play = new Play())
            {
                play.Do(MyGang);
                play.Do("key Escape", "key Escape", "wait 1");
                var ships = Field<Shipments>(MainOf(play), "ships");
                var items = Field<ItemsFeature>(MainOf(play), "items");
                ItemDef goods = ItemCatalog.All.First(Shipments.IsContraband);
                items.Inv.Add(goods.Id, 90);
                // 90 carried, 40 of them moved to the stash: 90 in all is still too little for the
                // first trader.
                items.Stash.Deposit(items.Inv, goods.Id, 40);
                Assert.Equal(Loc.T("deal.need"), ships.CantDeal(Traders.All[0]));
                // 20 more makes 110, enough to start.
                items.Inv.Add(goods.Id, 20);
                int money = StandIn.Money;
                Assert.Null(ships.StartDeal(Traders.All[0]));
                // Starting takes the whole load from both the inventory and the stash.
                Assert.Equal(0, items.Inv.Count(goods.Id) + items.Stash.Count(goods.Id));
                // Dying loses the deal; the goods stay gone and no money comes back.
                play.Do("die", "frames 2");
                Assert.False(ships.DealActive);
                Assert.Equal(0, items.Inv.Count(goods.Id) + items.Stash.Count(goods.Id));
                Assert.Equal(money, StandIn.Money);
                Assert.Contains(Loc.T("deal.lost.dead"), play.Screen);
            }
        }

        [Fact]
        public void OnlyThePlayersKillsOnStreamBringDonationsScaledByTheSlider()
        {
            using (var play = new Play())
            {
                play.Do(MyGang);
                play.Do("key Escape", "key Escape", "wait 1");
                var g = Gw(play);
                g.S.LiveDonoChance = 100;
                g.S.LiveDonoPct = 35;
                int model = (int)Game.GenerateHash("a_m_y_hipster_01");
                Func<EntityData> ped = () => StandIn.Create(EntityKind.Ped, model, Me.Position + new Vector3(15f, 0f, 0f));
                EntityData before = ped();
                // A kill before the stream starts must bring nothing.
                StandIn.Kill(before, Me.Handle);
                // Another test class may have left the stream's scan clock ahead of a UI clock it set back.
                typeof(LiveStream).GetField("nextScan", Any).SetValue(null, 0f);
                LiveStream.Start(120f);
                int money = StandIn.Money;
                // A kill credited to handle 0 rather than the player pays nothing.
                StandIn.Kill(ped(), 0);
                play.Do("frames 10");
                Assert.Equal(money, StandIn.Money);
                play.Do("shoot " + ped().Handle, "frames 10");
                // Donations come in fixed amounts; with LiveDonoPct 35 the gain must be one of
                // these six.
                Assert.Contains(StandIn.Money - money, new[] { 30, 70, 170, 350, 1750, 3500 });
                LiveStream.Stop(true);
            }
        }
    }
}

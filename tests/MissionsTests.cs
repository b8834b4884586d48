/*
 * Exercises the gang-war mission controller in a scripted world. Each test builds the same
 * two-district setup with World, starts one mission kind against the rival district, and drives it
 * by moving the player and calling Tick. It then checks the outcome. Tick passes the mission the
 * player's ped and the zone found at its position, so a Go or Move must come before the Tick that
 * should see the new spot. Marked finds the mission's live enemies through their blips. Succeeded
 * checks the end state every finished job shares.
 */
using System.Linq;
using GTA;
using GTA.Math;
using StreetsOfLS.Core;
using StreetsOfLS.Gangs;
using Xunit;
using static StreetsOfLS.Tests.Harness;

namespace StreetsOfLS.Tests
{
    public class MissionsTests
    {
        /// <summary>
        /// Rebuilt by World at the start of every test; home and enemy are district ids taken from
        /// the active districts.
        /// </summary>
        GangWar gw;
        int enemy, home;

        // A fresh world: the player's gang holds one district, a rival a full one elsewhere.
        void World()
        {
            gw = GangWorld();
            // Only districts active under these settings qualify; home is the first and enemy the
            // last, so they are two different districts only when at least two are active.
            var ids = gw.Map.DistrictIds.Where(d => gw.Map.DistrictActive(d, gw.S)).ToList();
            home = ids[0];
            enemy = ids.Last();
            gw.AssignDistrict(home, gw.S.MyGangId);
            gw.AssignDistrict(enemy, gw.S.Gangs[1].Id);
            // Fixed starting resources let the asserts below use plain numbers, e.g. a won brawl
            // leaves the enemy at 100 - BrawlReward.
            gw.Map.SetResources(home, 50);
            gw.Map.SetResources(enemy, 100);
            // Clearing the stamps means no mission kind starts out on cooldown; CantStartRules
            // sets the raid's stamp back on purpose.
            gw.S.ActionLastRun.Clear();
            gw.S.DealTarget = 2;
        }

        static EntityData Me => StandIn.Player;

        /// <summary>
        /// The map's total for the player's gang, read before and after a job to measure what it
        /// paid.
        /// </summary>
        int Mine => gw.Map.TotalResources(gw.S.MyGangId, gw.S);

        void Go(int district)
        {
            // The centre of the district's first zone, so ZoneAt on the next Tick resolves inside
            // that district.
            Vector2 c = gw.Map.DistrictZones(district)[0].Center;
            StandIn.Move(Me, new Vector3(c.X, c.Y, 0f));
        }

        void Tick()
        {
            Ped p = Game.Player.Character;
            gw.Missions.Tick(p, gw.Map.ZoneAt(p.Position, gw.S));
        }

        /// <summary>
        /// Control 51 is marked just-pressed for one Tick only, then cleared so later ticks don't
        /// see it again.
        /// </summary>
        void PressE() { StandIn.ControlsJustPressed.Add(51); Tick(); StandIn.ControlsJustPressed.Clear(); }

        // The mission's enemies are the living peds that carry a blip.
        static EntityData[] Marked() => StandIn.Entities.Values
            .Where(e => e.Kind == EntityKind.Ped && !e.Dead && StandIn.GetBlip(e.Blip) != null).ToArray();

        // Done: the job is over, counted, and its cooldown stamped.
        void Succeeded(string counter, string kind, long before)
        {
            Assert.Null(gw.Missions.Active);
            Assert.Equal(0, gw.Missions.HoldsDistrict);
            Assert.Equal(before + 1, Stats.Get(counter));
            // The key is the lower-case kind name, stamped with the play time of the finishing
            // tick, so PlayTime must not move between that Tick and this call.
            Assert.Equal(gw.S.PlayTime, gw.S.ActionLastRun[kind]);
        }

        [Fact]
        public void CantStartRules()
        {
            World();
            // CantStart returns null when the job may start and a localized reason otherwise.
            Assert.Null(gw.Missions.CantStart(MissionKind.Raid, enemy));
            Assert.Equal(Loc.T("act.enemyonly"), gw.Missions.CantStart(MissionKind.Raid, home));
            gw.Map.SetResources(enemy, 1);
            // With 1 resource the district can't field BrawlSide fighters, and the reason ends
            // with that number.
            Assert.Equal(Loc.T("act.needfighters") + " " + gw.S.BrawlSide, gw.Missions.CantStart(MissionKind.Brawl, enemy));
            gw.Map.SetResources(enemy, 100);
            // A raid stamped 60 seconds ago is still cooling down; only the message's prefix is
            // compared.
            gw.S.ActionLastRun["raid"] = gw.S.PlayTime - 60f;
            Assert.StartsWith(Loc.T("act.cooldown"), gw.Missions.CantStart(MissionKind.Raid, enemy));
            // Cooldowns are kept per kind, so the raid's stamp doesn't block a deal.
            Assert.Null(gw.Missions.CantStart(MissionKind.Deal, enemy));
            gw.Missions.Start(MissionKind.Deal, enemy);
            // While the deal is active, even a brawl start is refused as busy.
            Assert.Equal(Loc.T("act.busy"), gw.Missions.CantStart(MissionKind.Brawl, enemy));
            gw.Missions.Cancel();
            Assert.Null(gw.Missions.Active);
            Assert.Null(gw.Missions.Objective);
            Assert.DoesNotContain(StandIn.Blips.Values, b => b.Exists && b.Route);
            // Cancel stamps no cooldown: a deal can start again right away.
            Assert.Null(gw.Missions.CantStart(MissionKind.Deal, enemy));
        }

        [Fact]
        public void BrawlWonTakesTheDistrictsResources()
        {
            World();
            // BrawlSide fixes the enemy count, seen below as five marked peds.
            gw.S.BrawlSide = 5;
            long before = Stats.Get("brawls");
            int had = Mine;
            gw.Missions.Start(MissionKind.Brawl, enemy);
            // The target district is held from Start, before the player arrives.
            Assert.Equal(enemy, gw.Missions.HoldsDistrict);
            Go(enemy);
            // The first Tick inside the district brings out the fighters and starts the timer.
            Tick();
            Assert.Equal(5, Marked().Length);
            Assert.True(gw.Missions.TimeLeft > 0);
            foreach (var e in Marked()) StandIn.Kill(e, Me.Handle);
            // The Tick after the last kill finishes the job.
            Tick();
            Succeeded("brawls", "brawl", before);
            // The reward moves from the enemy district to the player's gang: 100 - BrawlReward
            // there, had + BrawlReward here.
            Assert.Equal(100 - gw.S.BrawlReward, gw.Map.Resources(enemy));
            Assert.Equal(had + gw.S.BrawlReward, Mine);
        }

        [Fact]
        public void NegotiationTalksThroughToAShareForEveryDistrict()
        {
            World();
            // A chance of 100 takes the roll out of the outcome.
            gw.S.NegotiationChance = 100;
            long before = Stats.Get("negotiations");
            gw.Missions.Start(MissionKind.Negotiate, enemy);
            Assert.Equal(Loc.T("act.negotiate.go"), gw.Missions.Objective);
            // Unlike Go, this uses the district centre as the meeting spot.
            Vector2 c = gw.Map.DistrictCenter(enemy);
            StandIn.Move(Me, new Vector3(c.X, c.Y, 0f));
            // Two ticks at the spot bring the objective to the meeting stage with an interaction
            // prompt.
            Tick();
            Tick();
            Assert.Equal(Loc.T("act.negotiate.meet"), gw.Missions.Objective);
            Assert.NotNull(gw.Missions.Prompt);
            PressE();
            Assert.True(gw.Missions.Cutscene);
            Assert.Equal(Loc.T("act.neg.l1"), gw.Missions.Subtitle);
            // The cutscene runs on UI time, not play time; each pass adds 4 s and ticks, stopping
            // when the job ends or after six passes (24 s).
            for (int i = 0; i < 6 && gw.Missions.Active != null; i++) { Ui.Ui.Time += 4f; Tick(); }
            Succeeded("negotiations", "negotiate", before);
            Assert.False(gw.Missions.Cutscene);
            // The share lands on the player's only district: 50 + NegotiationReward.
            Assert.Equal(50 + gw.S.NegotiationReward, gw.Map.Resources(home));
        }

        [Fact]
        public void RaidLeadsTheConvoyInAndClearsTheCrew()
        {
            World();
            gw.S.RaidEnemies = 5;
            long before = Stats.Get("raids");
            int had = Mine;
            // Vehicles are counted before Start to show the convoy is spawned at Start.
            int cars = StandIn.Entities.Values.Count(e => e.Kind == EntityKind.Vehicle);
            gw.Missions.Start(MissionKind.Raid, enemy);
            Assert.True(StandIn.Entities.Values.Count(e => e.Kind == EntityKind.Vehicle) > cars);
            Go(enemy);
            Tick();
            // Killing and ticking until no marked ped remains lets the test pass however many
            // groups the raid spawns.
            while (Marked().Length > 0)
            {
                foreach (var e in Marked()) StandIn.Kill(e, Me.Handle);
                Tick();
            }
            Succeeded("raids", "raid", before);
            Assert.Equal(had + gw.S.RaidReward, Mine);
        }

        [Fact]
        public void BossCarDrivenHomePays()
        {
            World();
            long before = Stats.Get("bosscars");
            int had = Mine;
            gw.Missions.Start(MissionKind.BossCar, enemy);
            Go(enemy);
            Tick();
            Assert.Equal(Loc.T("act.bosscar.steal"), gw.Missions.Objective);
            // Single also asserts there is exactly one blipped vehicle, the boss car.
            var car = StandIn.Entities.Values.Single(e => e.Kind == EntityKind.Vehicle && StandIn.GetBlip(e.Blip) != null);
            // Seat -1 puts the player in as driver.
            StandIn.PutIntoVehicle(Me, car, -1);
            Tick();
            Assert.Equal(Loc.T("act.bosscar.deliver"), gw.Missions.Objective);
            Assert.True(gw.Missions.TimeLeft > 0);
            // Reaching home in the car, within the delivery timer, finishes the job.
            Go(home);
            Tick();
            Succeeded("bosscars", "bosscar", before);
            Assert.Equal(had + gw.S.CarReward, Mine);
        }

        [Fact]
        public void DealCaughtEndsTheJobAndAPushedOnePays()
        {
            World();
            // With DealRisk 100, the first approach to a buyer is caught: the job ends and the
            // enemy district keeps all 100.
            gw.S.DealRisk = 100;
            gw.Missions.Start(MissionKind.Deal, enemy);
            Go(enemy);
            Tick();
            StandIn.Move(Me, Marked()[0].Position);
            PressE();
            Assert.Null(gw.Missions.Active);
            Assert.Equal(100, gw.Map.Resources(enemy));

            // Risk 0 runs the same job cleanly; E at each marked buyer completes it.
            gw.S.DealRisk = 0;
            long before = Stats.Get("deals");
            int had = Mine;
            gw.Missions.Start(MissionKind.Deal, enemy);
            Go(enemy);
            Tick();
            Assert.True(gw.Missions.TimeLeft > 0);
            foreach (var b in Marked()) { StandIn.Move(Me, b.Position); PressE(); }
            Succeeded("deals", "deal", before);
            // The drain comes off the enemy district while the player's gang gains DealReward.
            Assert.Equal(100 - gw.S.DealDrain, gw.Map.Resources(enemy));
            Assert.Equal(had + gw.S.DealReward, Mine);
        }
    }
}

/*
 * Drives the gang war that the harness's GangWorld builds through its politics, crew, map and
 * debug menu, and checks prisoners, pending events, wallet money, council seats and district
 * owners. Most tests first call World, which fills the fields that their later steps share; the
 * trophy test starts the whole program under Play instead. Random outcomes are met by looping
 * until they show or a cap is reached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using StreetsOfLS.Core;
using StreetsOfLS.Gangs;
using StreetsOfLS.Items;
using Xunit;
using static StreetsOfLS.Tests.Harness;

namespace StreetsOfLS.Tests
{
    public class GangsTests
    {
        GangWar gw;
        string mine, rival;

        // A fresh world and data folder, the map generated, the player's gang chosen.
        void World()
        {
            gw = GangWorld();
            mine = gw.S.MyGangId;
            // GangWorld made Gangs[0] the player's gang, so mine holds its id and rival takes the
            // next gang in the list.
            rival = gw.S.Gangs[1].Id;
        }

        [Fact]
        public void APrisonerTakenInAnEventOpensTheCaptiveEventAndTheRansom()
        {
            World();
            var pol = gw.Politics;
            // "captive" asks for a prisoner of the gang: none yet, so no gang qualifies.
            Assert.False(pol.FireEvent("captive"));
            // Option 0 of a "scout" event against the rival leaves one of its members a prisoner.
            pol.Resolve(new PendingEvent { Id = "scout", Gang = rival, At = gw.S.PlayTime }, 0);
            Assert.Contains(pol.D.Prisoners, p => p.Gang == rival);
            Assert.True(pol.FireEvent("captive"));
            // Single fails on zero or several entries, so this shows that one event was queued and
            // that it names the gang holding a prisoner.
            Assert.Equal(rival, pol.D.Pending.Single().Gang);
            Assert.Contains("+12", pol.Act(rival, "ransom"));
            Assert.Empty(pol.D.Prisoners);
        }

        [Fact]
        public void AnOptionThatNeedsMoneyWaitsUntilItCanBePaid()
        {
            World();
            var pol = gw.Politics;
            var pe = new PendingEvent { Id = "pay", Gang = rival, At = gw.S.PlayTime };
            pol.D.Pending.Add(pe);
            Wallet.Money = 1000;
            pol.Resolve(pe, 0);
            Assert.Contains(pe, pol.D.Pending);
            Assert.Equal(1000, Wallet.Money);
            Wallet.Money = 5000;
            // At 5000 the option is paid: the fall to 3000 shows it costs 2000, and the paid event
            // leaves the queue.
            pol.Resolve(pe, 0);
            Assert.DoesNotContain(pe, pol.D.Pending);
            Assert.Equal(3000, Wallet.Money);
        }

        [Fact]
        public void ACrewCouncillorFiredByAnEventCanBeCalledAgain()
        {
            World();
            var pol = gw.Politics;
            Friend f = gw.Crew.NewUnique("g_m_y_famca_01", false, "Test", null, "Seat", "sharp");
            // A crew member sits on the council under "f:" plus its friend id; Appoint returns
            // null when the seat is filled.
            string id = "f:" + f.Id;
            pol.D.Candidates.Add(new Councillor { Id = id, Name = f.Name });
            Assert.Null(pol.Appoint("enforcer", id));
            Assert.Equal(Loc.T("crew.oncouncil"), gw.Crew.CantCall(f));
            // "Refuse" on the pay event fires the councillor one time in five.
            for (int i = 0; i < 200 && pol.CouncillorById(id) != null; i++)
                pol.Resolve(new PendingEvent { Id = "pay", Gang = rival, At = gw.S.PlayTime, Councillor = id }, 1);
            // At one chance in five a round, all 200 rounds miss only about once in 10^19 (0.8^200
            // is about 4×10^-20).
            Assert.Null(pol.CouncillorById(id));
            Assert.Null(gw.Crew.CantCall(f));
        }

        [Fact]
        public void TheShareTileTakesFreeDistrictsUpToFortyPercent()
        {
            World();
            gw.S.WorldTerritories = true;
            var map = gw.Map;
            Func<int> others = () => map.DistrictIds.Count(d => map.DistrictOwner(d) != "" && map.DistrictOwner(d) != mine);
            int held = others();
            var menu = new Ui.Menu(gw, null);
            MethodInfo tiles = typeof(Ui.Menu).GetMethod("GangDebugTests", Any);
            // One pass lays the tiles out; the second clicks the middle of "testshare".
            Ui.Ui.MouseClicked = Ui.Ui.Blocked = Ui.Ui.Passive = false;
            tiles.Invoke(menu, new object[] { 0f, 0f, 530f });
            // Each drawn control is kept as x, y, width and height, so the click lands at its
            // centre.
            var r = ((Dictionary<string, float[]>)typeof(Ui.Ui).GetField("rects", Any).GetValue(null))["set.testshare"];
            Ui.Ui.MX = r[0] + r[2] / 2f; Ui.Ui.MY = r[1] + r[3] / 2f; Ui.Ui.MouseClicked = true;
            tiles.Invoke(menu, new object[] { 0f, 0f, 530f });
            Ui.Ui.MouseClicked = false;
            // The player's gang ends on 40% of all districts rounded up, e.g. 23 districts give
            // Ceiling(9.2) = 10, and the unchanged count of other owners shows that only free
            // districts were taken.
            Assert.Equal((int)Math.Ceiling(map.DistrictIds.Count() * 0.4), map.DistrictsOf(mine, gw.S).Count);
            Assert.Equal(held, others());
        }

        [Fact]
        public void ATrophyFromACrewKillLandsInTheInventory()
        {
            using (var play = new Play())
            {
                var g = Gw(play);
                var items = Field<ItemsFeature>(MainOf(play), "items");
                Friend f = g.Crew.NewUnique("g_m_y_famca_01", false, "Test", "Trophy", "Taker", "trophy");
                int before = items.Inv.TotalItems;
                // A trophy comes with 10% of the kills: 300 kills miss it one time in 10^13.
                for (int i = 0; i < 300 && items.Inv.TotalItems == before; i++) g.Crew.OnKill(f.Id, null);
                // The loop stops at the first change, so exactly one more item means a kill drops
                // a single trophy.
                Assert.Equal(before + 1, items.Inv.TotalItems);
            }
        }
    }
}

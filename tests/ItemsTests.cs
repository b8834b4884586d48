using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GTA;
using GTA.Math;
using StreetsOfLS.Gangs;
using StreetsOfLS.Items;
using StreetsOfLS.Jobs;
using StreetsOfLS.Property;
using StreetsOfLS.Ui;
using Xunit;

namespace StreetsOfLS.Tests
{
    public class ItemsTests
    {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        /// <summary>
        /// GetValue(null) reads a static field only; on an instance field it throws.
        /// </summary>
        static object Private(Type t, string name) => t.GetField(name, Any).GetValue(null);

        [Fact]
        public void EveryItemIdNamedInCodeIsInTheFile()
        {
            ItemCatalog.Load();
            // Only Item1, the id, of each CombatLoot pair is checked.
            var named = ((ValueTuple<string, int>[])Private(typeof(Drops), "CombatLoot")).Select(c => c.Item1)
                .Concat(Drops.CombatIds)
                .Concat((string[])Private(typeof(GangPowers), "Drugs"))
                .Concat(new[] { "spray_paint" })
                .Concat((System.Collections.Generic.HashSet<string>)Private(typeof(Traders), "FoodIds"));
            // Get returns null for an unknown id, so any id left here is named in code but missing
            // from the file.
            Assert.Empty(named.Where(id => ItemCatalog.Get(id) == null));
            Assert.True(Traders.IsFood(ItemCatalog.Get("soup4")));
            Assert.False(Traders.IsFood(ItemCatalog.Get("harmonica")));
            Assert.Contains(ItemCatalog.All, d => d.UseKey == "guitar");
            Assert.Contains(ItemCatalog.All, Shipments.IsContraband);
        }

        [Fact]
        public void EveryActionKeyIsReachableFromAnItem()
        {
            ItemCatalog.Load();
            var actions = (System.Collections.IDictionary)Private(typeof(RpActions), "actions");
            // An action key that no item carries as its UseKey could never be reached from the
            // inventory.
            Assert.Empty(actions.Keys.Cast<string>().Where(k => !ItemCatalog.All.Any(d => d.UseKey == k)));
        }

        [Fact]
        public void CategoryCodesAndLootLeanMapOntoTheTabs()
        {
            ItemCatalog.Load();
            Assert.Equal(ItemCategory.Gang, ItemCatalog.Get("armor_plate").Category);
            Assert.Equal(ItemCategory.Rp, ItemCatalog.Get("bandage").Category);
            Assert.Equal(ItemCategory.Everyday, ItemCatalog.Get("wallet").Category);
            // gang members lean toward gang gear (weapons), civilians toward RP items (supplies)
            var drops = new Drops(new Inventory(), () => null);
            // RollItem is private and takes the gang flag, so it is invoked by reflection 2000
            // times per count.
            MethodInfo roll = typeof(Drops).GetMethod("RollItem", Any);
            Func<bool, ItemCategory, int> count = (gang, cat) => Enumerable.Range(0, 2000)
                .Count(_ => ((ItemDef)roll.Invoke(drops, new object[] { gang })).Category == cat);
            // The same roll should give more gang gear than RP items for gang members, and the
            // opposite for civilians.
            Assert.True(count(true, ItemCategory.Gang) > count(true, ItemCategory.Rp));
            Assert.True(count(false, ItemCategory.Rp) > count(false, ItemCategory.Gang));
        }

        static string Door(RealEstate estate)
        {
            var args = new object[] { Game.Player.Character, null };
            var p = (PropertyDef)typeof(RealEstate).GetMethod("DoorNear", Any).Invoke(estate, args);
            // Invoke writes the out argument back into args[1], which gives how the door is
            // entered, e.g. "1 Apartment".
            return p == null ? "none" : p.Id + " " + args[1];
        }

        [Fact]
        public void DoorNearFindsTheOwnedDoorForFootOrWheel()
        {
            Play.Fresh();
            var estate = new RealEstate();
            PropertyDef flat = Catalog.Get(1), garage = Catalog.Get(24);
            estate.Mine().Add(new OwnedProperty { Id = flat.Id });
            estate.Mine().Add(new OwnedProperty { Id = garage.Id });
            EntityData me = StandIn.Player;

            StandIn.Move(me, flat.Door);
            Assert.Equal("1 Apartment", Door(estate));
            StandIn.Move(me, garage.Door);
            Assert.Equal("24 GarageWalk", Door(estate));
            // On foot at the flat's car door nothing matches: that door only counts from a
            // driver's seat.
            StandIn.Move(me, flat.CarDoor);
            Assert.Equal("none", Door(estate));
            // the door of a place not owned is not at hand
            StandIn.Move(me, Catalog.Get(5).Door);
            Assert.Equal("none", Door(estate));

            EntityData car = StandIn.Create(EntityKind.Vehicle, (int)Game.GenerateHash("sultan"), flat.CarDoor);
            StandIn.PutIntoVehicle(me, car, -1);
            // Seat -1 is the driver's; the same car with the player in seat 0 finds no door.
            Assert.Equal("1 Drive", Door(estate));
            StandIn.PutIntoVehicle(me, car, 0);
            Assert.Equal("none", Door(estate));
        }

        /// <summary>
        /// Never eligible and with empty start and tick, so only the SideJob base logic runs.
        /// </summary>
        class Job : SideJob
        {
            public Job(SideJobs mgr) : base(mgr) { }
            public override string Id => "test";
            public override bool Eligible(Vehicle v) => false;
            protected override void OnStart() { }
            protected override void OnTick(Ped p) { }
        }

        [Fact]
        public void TabStopsTheRunningJobWithoutFailing()
        {
            Play.Fresh();
            var mgr = new SideJobs();
            var job = new Job(mgr);
            mgr.All.Insert(0, job);
            job.Start();
            // Cleared so that the last toast entry can only come from the Tab press.
            Toast.Clear();
            mgr.TabPressed();
            Assert.False(job.Active);
            // a stop by the player is not a failure: its notice is not in the failure colour
            var shown = (System.Collections.IList)Private(typeof(Toast), "entries");
            object last = shown[shown.Count - 1];
            Assert.NotEqual(Theme.Accent, (Col)last.GetType().GetField("Color").GetValue(last));
        }
    }
}

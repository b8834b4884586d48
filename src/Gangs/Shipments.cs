using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using StreetsOfLS.Core;
using StreetsOfLS.Items;
using StreetsOfLS.Ui;

namespace StreetsOfLS.Gangs
{
    /// <summary>
    /// Shipments: two ways to make money out of contraband.
    ///
    ///   Big deal — load a truck with the contraband you carry or stash (101+ units, 600 at most,
    ///     priciest goods first), drive it to a buyer 4.5-6 km away within 20 minutes, and get paid
    ///     30% over book price plus rep with the trader.  Once the truck is under way, gang hit teams
    ///     (4-10 cars by load size) come after it; if you die or the truck is lost, so is the load.
    ///
    ///   Rival shipment — another gang's truck drives a 1.8-2.6 km route; catch it, kill the crew,
    ///     fight off the backup that comes to take it back and loot the cargo.  That gang will
    ///     think less of you for it.
    /// </summary>
    public class Shipments
    {
        public const int MinUnits = 101;
        /// <summary>
        /// ChasersFor scales linearly across MinUnits..MaxUnits with integer division: 101 units
        /// gives 4 cars, 350 gives 4 + 249*6/499 = 6, and 600 or more gives 10. Below 101 the Max
        /// clamp keeps it at 4.
        /// </summary>
        public const int MaxUnits = 600;
        const float PriceBonus = 1.30f;             // buyer pays 30% over book price
        const float RepBonus   = 0.15f;             // rep with the dealer for a clean delivery
        const float DealMinutes = 20f;              // make the run before the buyer walks
        const int TruckSprite = 477;

        readonly GangWar gw;
        readonly ItemsFeature items;
        readonly Random rnd = new Random();
        Deal deal;
        bool routeToBuyer;                          // GPS route points at the buyer (player in the truck) or at the truck
        Rival rival;
        public Shipments(GangWar gw, ItemsFeature items) { this.gw = gw; this.items = items; }

        Settings S => gw.S;

        // ---- the cargo ------------------------------------------------------------------------

        /// <summary>Gang goods that aren't combat items count as contraband.</summary>
        public static bool IsContraband(ItemDef d) =>
            d != null && d.Category == ItemCategory.Gang && !Drops.CombatIds.Contains(d.Id);

        /// <summary>All contraband you hold, carried and stashed, summed per item.</summary>
        public List<(ItemDef def, int qty)> ContrabandLot()
        {
            var tot = new Dictionary<string, (ItemDef, int)>();
            // Carried and stashed stacks of the same item merge under one Id key, so quantities
            // add.
            foreach (var (d, q) in items.Inv.Stacks().Concat(items.Stash.Stacks()))
                if (IsContraband(d))
                    tot[d.Id] = (d, (tot.TryGetValue(d.Id, out var a) ? a.Item2 : 0) + q);
            // Dictionary order is not price order; LoadLot sorts before taking.
            return tot.Values.ToList();
        }
        public int ContrabandUnits => ContrabandLot().Sum(s => s.qty);
        public int ContrabandValue => ContrabandLot().Sum(s => s.def.Price * s.qty);
        /// <summary>
        /// Payout example: a value of 1000 pays 1300. Math.Round rounds exact halves to even.
        /// </summary>
        public static int Payout(int value) => (int)Math.Round(value * PriceBonus);

        /// <summary>Truck model by load size: speedo, mule, or the phantom rig with a trailer.</summary>
        public static string TruckFor(int units) => units <= 150 ? "speedo" : units <= 350 ? "mule" : "phantom";

        /// <summary>Hit teams after it: 4 -> 10 cars as the load grows.</summary>
        public static int ChasersFor(int units) => Math.Max(4, Math.Min(10, 4 + (Math.Min(units, MaxUnits) - MinUnits) * 6 / (MaxUnits - MinUnits)));

        /// <summary>The biggest lot that fits the truck, priciest goods first; MaxUnits cap.</summary>
        public List<(ItemDef def, int qty)> LoadLot()
        {
            var lot = new List<(ItemDef, int)>();
            int left = MaxUnits;
            // OrderByDescending is stable, so goods of equal price keep ContrabandLot's order.
            // Example: 400 units at $50 and 300 at $20 load as 400 + 200.
            foreach (var (d, q) in ContrabandLot().OrderByDescending(x => x.def.Price))
            {
                if (left <= 0) break;
                int take = Math.Min(q, left); lot.Add((d, take)); left -= take;
            }
            return lot;
        }
        /// <summary>
        /// Both properties rebuild the lot from the current inventory and stash on every read.
        /// </summary>
        public int LoadUnits => LoadLot().Sum(s => s.qty);
        public int LoadValue => LoadLot().Sum(s => s.def.Price * s.qty);

        void OrderChaser(Chaser c, Ped player, Entity target)
        {
            // The next order time is set before anything else, so a dead or unseated driver is
            // retried only after 3 s and not every tick.
            c.NextOrder = Ui.Ui.Time + 3f;
            var driver = c.Ride.Driver;
            if (driver != null && !driver.Dead && driver.Ped.Exists() && driver.Ped.IsInVehicle())
            {
                // The driver chases the player while the player drives anything, and only drives
                // to the target's position when the player is on foot.
                if (player.IsInVehicle()) Function.Call(Hash.TASK_VEHICLE_CHASE, driver.Ped, player);
                else GangAi.DriveTo(driver.Ped, c.Ride.Vehicle, target.Position, 25f, GangAi.StyleRushed, 15f);
            }
            foreach (var m in c.Ride.Crew)
            {
                if (m.Dead || !m.Ped.Exists()) continue;
                // Skipping the driver keeps the combat task from replacing the vehicle chase.
                if (m == driver && player.IsInVehicle()) continue;     // the driver keeps chasing
                Function.Call(Hash.TASK_COMBAT_PED, m.Ped, player, 0, 16);
            }
        }

        /// <summary>Spawn one 2-4 crew car on a road in a ring behind the player.</summary>
        Chaser SpawnChaser(Gang gang, Ped player, float minR, float maxR)
        {
            for (int k = 0; k < 8; k++)
            {
                // Atan2 of the negated forward vector is the angle straight behind the player. The
                // random term spreads it ±1.3 rad (about ±74°), so chasers come from behind and to
                // the sides.
                double ang = Math.Atan2(-player.ForwardVector.Y, -player.ForwardVector.X) + (rnd.NextDouble() - 0.5) * 2.6;
                float dist = minR + (float)rnd.NextDouble() * (maxR - minR);
                var at = player.Position + new Vector3((float)Math.Cos(ang) * dist, (float)Math.Sin(ang) * dist, 0f);
                var n = new OutputArgument(); var h = new OutputArgument();
                // A ring point with no road node costs one of the 8 attempts.
                if (!Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING, at.X, at.Y, at.Z, n, h, 1, 3f, 0f)) continue;
                var spot = n.GetResult<Vector3>();
                // Snapping to the nearest node can pull the spot toward the player. Anything under
                // 70% of minR is rejected, e.g. 98 m when minR is 140.
                if (spot.DistanceTo(player.Position) < minR * 0.7f) continue;
                // Half a metre of lift keeps the car from spawning into the road surface.
                // rnd.Next(2, 5) gives a crew of 2-4.
                var ride = gw.Ai.SpawnRide(gang, spot + new Vector3(0f, 0f, 0.5f), h.GetResult<float>(), rnd.Next(2, 5));
                // A failed SpawnRide ends the attempt at once rather than trying another spot.
                if (ride == null) return null;
                foreach (var m in ride.Crew)
                {
                    Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, m.Ped, 1, true);     // can use vehicles
                    Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, m.Ped, 2, true);     // can do drive-bys
                    Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, m.Ped, 3, true);     // can leave the vehicle
                    if (gang.Id == "feds") Federals.Arm(m.Ped, rnd);
                    GangAi.EnemyBlip(m, gang);
                    GangAi.Flash(m, true);
                }
                return new Chaser { Ride = ride };
            }
            return null;
        }

        /// <summary>Drive the hit teams after the truck; retire the dead, the wrecked and the ones
        /// left more than 650 m behind.  Orders are renewed every 3 s.</summary>
        int UpdateChasers(List<Chaser> list, Ped player, Entity target)
        {
            // Iterates a copy because retired chasers are removed from the list inside the loop.
            foreach (var c in list.ToList())
            {
                foreach (var m in c.Ride.Crew)
                    if (!m.Dead && (!m.Ped.Exists() || m.Ped.IsDead)) { m.Dead = true; m.Blip?.Delete(); m.Blip = null; }
                bool alive = c.Ride.Crew.Any(m => !m.Dead);
                var v = c.Ride.Vehicle;
                // The 650 m limit is measured from the player, not from the truck.
                bool gone = v == null || !v.Exists() || v.Position.DistanceTo(player.Position) > 650f;
                if (!alive || gone) { ReleaseChaser(c); list.Remove(c); continue; }
                if (Ui.Ui.Time >= c.NextOrder) OrderChaser(c, player, target);
            }
            // The count is taken after removals, so callers see only cars still in play.
            return list.Count;
        }

        /// <summary>Let a chaser's crew walk/leave; used on wins, losses and full cleanups.</summary>
        static void ReleaseChaser(Chaser c)
        {
            foreach (var m in c.Ride.Crew)
            {
                m.Blip?.Delete(); m.Blip = null;
                if (!m.Ped.Exists()) continue;
                // Living crew still seated are set to wander off in their car instead of idling
                // where they stopped.
                if (!m.Ped.IsDead && m.Ped.IsInVehicle())
                    Function.Call(Hash.TASK_VEHICLE_DRIVE_WANDER, m.Ped, m.Ped.CurrentVehicle, 15f, GangAi.StyleNormal);
                m.Ped.MarkAsNoLongerNeeded();
            }
            GangAi.ReleaseCar(c.Ride.Vehicle);
        }

        /// <summary>Nearest road node and its heading, or false if there isn't one.</summary>
        bool RoadNode(Vector3 near, out Vector3 node, out float heading)
        {
            var n = new OutputArgument(); var h = new OutputArgument();
            bool ok = Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING, near.X, near.Y, near.Z, n, h, 1, 3f, 0f);
            // On failure the outs are zeroed; callers must use the return value and not the node.
            node = ok ? n.GetResult<Vector3>() : Vector3.Zero;
            heading = ok ? h.GetResult<float>() : 0f;
            return ok;
        }

        /// <summary>A road node near a spot but not right on it (5-250 m), trying the 12 closest.</summary>
        bool NearestRoad(Vector3 at, out Vector3 node, out float heading)
        {
            node = Vector3.Zero; heading = 0f;
            for (int nth = 1; nth <= 12; nth++)
            {
                var n = new OutputArgument(); var h = new OutputArgument(); var under = new OutputArgument();
                if (!Function.Call<bool>(Hash.GET_NTH_CLOSEST_VEHICLE_NODE_WITH_HEADING, at.X, at.Y, at.Z, nth, n, h, under, 1, 3f, 0f)) continue;
                var p = n.GetResult<Vector3>();
                float dist = p.DistanceTo(at);
                // Nth-closest nodes come in rising distance order, so the first one past 250 m
                // ends the search.
                if (dist > 250f) break;
                if (dist < 5f) continue;                    // too close to the spot itself
                node = p; heading = h.GetResult<float>();
                return true;
            }
            return false;
        }

        /// <summary>A random district zone centre between the two (flat) distances, optionally filtered.</summary>
        Vector3 LandPointAround(Vector3 from, float minR, float maxR, Func<Vector3, bool> ok = null)
        {
            // Distances are flat (XY). Every candidate takes from.Z as its height, not the ground
            // height.
            var f = new Vector2(from.X, from.Y);
            var pool = new List<Vector3>();
            foreach (int rz in gw.Map.DistrictIds)
                foreach (var z in gw.Map.DistrictZones(rz))
                {
                    float dist = z.Center.DistanceTo(f);
                    if (dist < minR || dist > maxR) continue;
                    var pt = new Vector3(z.Center.X, z.Center.Y, from.Z);
                    if (ok == null || ok(pt)) pool.Add(pt);
                }
            // Vector3.Zero means no zone fit; every caller checks for it.
            return pool.Count > 0 ? pool[rnd.Next(pool.Count)] : Vector3.Zero;
        }

        /// <summary>Paint the body in a gang's colours.</summary>
        static void Paint(Vehicle v, Gang g)
        {
            if (v == null || g == null) return;
            Function.Call(Hash.SET_VEHICLE_CUSTOM_PRIMARY_COLOUR, v, g.R, g.G, g.B);
            // The secondary colour is a third of each channel, e.g. 200,90,30 becomes 66,30,10.
            Function.Call(Hash.SET_VEHICLE_CUSTOM_SECONDARY_COLOUR, v, g.R / 3, g.G / 3, g.B / 3);
        }

        Vehicle MakeVehicle(string model, Vector3 pos, float heading)
        {
            var m = ModelCatalog.ToModel(model);
            if (!Spawn.Known(m) || !m.IsVehicle || !Spawn.Load(m, 2000)) return null;
            var v = Spawn.Vehicle(m, pos, heading);
            // The model is released once the vehicle exists.
            m.MarkAsNoLongerNeeded();
            if (v == null || !v.Exists()) return null;
            // Kept persistent for the job; GangAi.ReleaseCar hands it back.
            v.IsPersistent = true;
            Function.Call((Hash)0x49733E92263139D1, v, 5f);
            return v;
        }

        /// <summary>Labelled map blip on an entity, optionally flashing.</summary>
        static int EntityBlip(Entity e, int sprite, int rgb, string name, bool flash)
        {
            int b = Function.Call<int>(Hash.ADD_BLIP_FOR_ENTITY, e);
            Function.Call(Hash.SET_BLIP_SPRITE, b, sprite);
            // Packs 0xRRGGBB into 0xRRGGBBAA with full alpha.
            Function.Call(Hash.SET_BLIP_COLOUR, b, rgb << 8 | 0xFF);
            if (flash) { Function.Call(Hash.SET_BLIP_FLASHES, b, true); Function.Call(Hash.SET_BLIP_FLASH_INTERVAL, b, 500); }
            new Blip(b) { Name = name };
            return b;
        }
        /// <summary>
        /// Zeroes the handle, so a second call does nothing.
        /// </summary>
        static void DeleteBlip(ref int b) { if (b != 0) new Blip(b).Delete(); b = 0; }

        /// <summary>Who runs the chase: the Feds when they're active (or 30% of the time on loads over
        /// 350), otherwise a gang with turf and cars that isn't friendly with yours.</summary>
        Gang PickChasers(int units)
        {
            if (gw.Feds.Active || (units > 350 && rnd.Next(100) < 30)) return Federals.Gang;
            string mine = S.MyGangId;
            var pool = S.Gangs.Where(g => g.Id != mine && !g.Eliminated && g.Vehicles.Count > 0
                    && gw.Map.DistrictsOf(g.Id, S).Count > 0 && !gw.Politics.Friendly(g.Id, mine)).ToList();
            // With no eligible gang, the Feds run the chase.
            return pool.Count > 0 ? pool[rnd.Next(pool.Count)] : Federals.Gang;     // nobody else: the Feds
        }

        // ---- own deal (fence) ------------------------------------------------------------------

        public bool DealActive => deal != null;
        public string DealHint { get; private set; }

        /// <summary>The reason a deal won't start; null means Start Deal will go.</summary>
        public string CantDeal(TraderDef t)
        {
            // The checks run in order and the first reason found is returned.
            if (deal != null) return Loc.T("deal.busy");
            if (!gw.Enabled || string.IsNullOrEmpty(S.MyGangId)) return Loc.T("gw.offhint");
            if (ContrabandUnits < MinUnits) return Loc.T("deal.need");
            if (t != null && items.Traders.HospitalLeft(t.Id) > 0f) return Loc.T("trade.hospital");
            return null;
        }

        /// <summary>Load the truck, spot the buyer a few klicks away, and off goes the hunt.</summary>
        public string StartDeal(TraderDef t)
        {
            string why = CantDeal(t); if (why != null) return why;
            var p = Game.Player.Character;
            var lot = LoadLot();
            int units = lot.Sum(s => s.qty), value = lot.Sum(s => s.def.Price * s.qty);
            // The truck starts on a road near the player; the buyer waits 4.5-6 km out, at a spot the
            // traders allow if there is one.
            if (!NearestRoad(p.Position, out var start, out var heading)) return Loc.T("pw.noroad");
            var dest = LandPointAround(p.Position, 4500f, 6000f, n => items.Traders.SpotAllowed == null || items.Traders.SpotAllowed(n));
            // Falls back to any district point in range when the traders' filter allows none.
            if (dest == Vector3.Zero) dest = LandPointAround(p.Position, 4500f, 6000f);
            if (dest == Vector3.Zero) return Loc.T("pw.noroad");                      // no district point that far out

            string truckModel = TruckFor(units);
            var truck = MakeVehicle(truckModel, start + new Vector3(0f, 0f, 0.5f), heading);
            if (truck == null) return Loc.T("pw.fail");
            var gang = S.Find(S.MyGangId);
            Paint(truck, gang);
            Vehicle trailer = null;
            if (truckModel == "phantom")
            {
                // The trailer spawns 10 m behind the cab along its facing. If it fails, the rig
                // goes without one.
                var back = -truck.ForwardVector * 10f;
                trailer = MakeVehicle("trailers", truck.Position + back, heading);
                if (trailer != null) { Paint(trailer, gang); Function.Call(Hash.ATTACH_VEHICLE_TO_TRAILER, truck, trailer, 1.0f); }
            }

            // Take the load now: carried first, then the stash.
            foreach (var (def, qty) in lot)
            {
                // Goods are taken only after the truck exists, so a failed spawn costs nothing.
                // The lot merged bag and stash, so the bag pays first and the stash covers the
                // rest.
                int fromBag = Math.Min(qty, items.Inv.Count(def.Id));
                if (fromBag > 0) items.Inv.Remove(def.Id, fromBag);
                if (qty > fromBag) items.Stash.TakeOut(def.Id, qty - fromBag);
            }

            // Matches the truck blip carrying the route below. TickDeal switches it only when the
            // player enters or leaves the truck.
            routeToBuyer = false;
            // The chasing gang is chosen once here; ChasersFor(units) fixes the total for the
            // whole run.
            deal = new Deal
            {
                Trader = t, Cargo = lot, Units = units, Value = value,
                Truck = truck, Trailer = trailer, Start = start, Dest = dest,
                Chasers = PickChasers(units), ChasersTotal = ChasersFor(units),
                Deadline = Ui.Ui.Time + DealMinutes * 60f
            };
            deal.TruckBlip = EntityBlip(truck, TruckSprite, gang != null ? gang.Color : 0xFFFFFF, Loc.T("deal.truck"), false);
            Function.Call(Hash.SET_BLIP_ROUTE, deal.TruckBlip, true);            // route to the truck until the player gets in
            deal.DestBlip = Function.Call<int>(Hash.ADD_BLIP_FOR_COORD, dest.X, dest.Y, dest.Z);
            Function.Call(Hash.SET_BLIP_SPRITE, deal.DestBlip, 52);
            Function.Call(Hash.SET_BLIP_COLOUR, deal.DestBlip, 2);                // green
            new Blip(deal.DestBlip) { Name = t.Name };
            // Set to Hate for the run; EndDeal sets it back to Dislike on any outcome.
            gw.Ai.SetAttitude(deal.Chasers.Id, Relationship.Hate);
            Toast.Show(Loc.T("deal.title"), $"{units} {Loc.T("deal.units")} → {t.Name}", new Col(242, 197, 17), Loc.T("deal.start.note"));
            Log.Write($"Big deal: {units} units worth ${value} to {t.Id} in a {truckModel}; chasers {deal.Chasers.Id} x{deal.ChasersTotal}.");
            return null;
        }

        void TickDeal(Ped p)
        {
            var d = deal;
            DealHint = null;
            // Failure checks run in order: player death, then the truck, then the clock.
            if (p.IsDead) { EndDeal(Loc.T("deal.lost.dead")); return; }
            if (d.Truck == null || !d.Truck.Exists() || d.Truck.IsDead) { EndDeal(Loc.T("deal.lost.truck")); return; }
            if (Ui.Ui.Time > d.Deadline) { EndDeal(Loc.T("deal.lost.time")); return; }

            bool routeBuyer = p.IsInVehicle(d.Truck);
            if (routeBuyer != routeToBuyer)
            {
                routeToBuyer = routeBuyer;
                Function.Call(Hash.SET_BLIP_ROUTE, d.TruckBlip, !routeBuyer);
                Function.Call(Hash.SET_BLIP_ROUTE, d.DestBlip, routeBuyer);
            }

            // Dest keeps the player's starting height until it is snapped to a road, so distance
            // stays flat until then.
            float flat = new Vector2(d.Truck.Position.X, d.Truck.Position.Y).DistanceTo(new Vector2(d.Dest.X, d.Dest.Y));
            // The snap happens once within 450 m; if no node is found it is retried on later
            // ticks.
            if (!d.DestOnRoad && flat < 450f && RoadNode(d.Dest, out var stop, out _))
            {
                d.Dest = stop; d.DestOnRoad = true;
                Function.Call(Hash.SET_BLIP_COORDS, d.DestBlip, stop.X, stop.Y, stop.Z);
            }
            float left = d.DestOnRoad ? d.Truck.Position.DistanceTo(d.Dest) : flat;

            // Never negative, because the deadline was checked above. 754 s shows as 12:34.
            int sec = (int)(d.Deadline - Ui.Ui.Time);
            DealHint = $"{Loc.T("deal.title")}: {d.Trader.Name}  {left:0} m  {sec / 60}:{sec % 60:00}";

            // The buyer turns up once the truck is within 220 m and waits at the drop.
            if (d.DestOnRoad && left < 220f && (d.Buyer == null || !d.Buyer.Exists()))
            {
                var m = new Model(d.Trader.Model);
                if (Spawn.Known(m) && Spawn.Load(m, 1000))
                {
                    d.Buyer = Spawn.Ped(m, d.Dest + new Vector3(3f, 3f, 0.5f));
                    m.MarkAsNoLongerNeeded();
                    if (d.Buyer != null && d.Buyer.Exists())
                    {
                        d.Buyer.IsPersistent = true; d.Buyer.BlockPermanentEvents = true;
                        d.Buyer.IsInvincible = true;                       // the buyer can't be shot before the deal
                        Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, d.Buyer, "WORLD_HUMAN_STAND_IMPATIENT", 0, true);
                    }
                }
            }
            if (d.DestOnRoad && left < 150f)
                Function.Call(Hash.DRAW_MARKER, 1, d.Dest.X, d.Dest.Y, d.Dest.Z - 1f, 0f, 0f, 0f, 0f, 0f, 0f, 8f, 8f, 1.5f, 242, 197, 17, 120, false, false, 2, false, null, null, false);

            // Completion depends on the truck alone: within 9 m of the drop and under 2 m/s.
            if (d.DestOnRoad && left < 9f && d.Truck.Speed < 2f)
            { CompleteDeal(); return; }

            // The chase: hit teams start once the truck is 250 m from the start with the player in it,
            // one car every 6 s, at most 3 alive at a time, until the total is used up.
            bool underway = d.Truck.Position.DistanceTo(d.Start) > 250f && p.IsInVehicle(d.Truck);
            // Runs every tick, so losses and stragglers are pruned even before the chase starts.
            int alive = UpdateChasers(d.Chase, p, d.Truck);
            if (underway && d.ChasersSpawned < d.ChasersTotal && alive < 3 && Ui.Ui.Time >= d.NextChaser)
            {
                // The timer is set before spawning, so a failed spawn also waits 6 s. NextChaser
                // starts at 0, so the first car comes as soon as the run is under way.
                d.NextChaser = Ui.Ui.Time + 6f;
                var c = SpawnChaser(d.Chasers, p, 140f, 240f);
                if (c != null)
                {
                    d.Chase.Add(c); d.ChasersSpawned++; OrderChaser(c, p, d.Truck);
                    if (d.ChasersSpawned == 1) Toast.Show(Loc.T("deal.chase"), d.Chasers.Name, Col.Rgb(d.Chasers.Color), Loc.T("deal.chase.note"));
                }
            }
        }

        void CompleteDeal()
        {
            // Pays on the book value fixed at start.
            var d = deal; int pay = Payout(d.Value);
            Wallet.Money += pay;
            items.Traders.BulkDeal(d.Trader.Id, d.Cargo, RepBonus);
            Stats.Add("deals", 1); Stats.Add("deal.units", d.Units);
            // One authority point per 100 units, capped at 5: 250 units gives 2.5.
            gw.Politics.AddAuthority(Math.Min(5f, d.Units / 100f));
            Gfx.Sound("Mission_Pass_Notify", "DLC_HEISTS_GENERAL_FRONTEND_SOUNDS");
            Toast.Show(Loc.T("deal.done"), $"+${pay:N0}", new Col(110, 210, 120), $"{d.Trader.Name}: {d.Units} {Loc.T("deal.units")}");
            Log.Write($"Big deal done: {d.Units} units, paid ${pay}.");
            EndDeal(null, success: true);
        }

        void EndDeal(string reason, bool success = false)
        {
            var d = deal; if (d == null) return;
            DeleteBlip(ref d.TruckBlip); DeleteBlip(ref d.DestBlip);
            foreach (var c in d.Chase) ReleaseChaser(c);
            d.Chase.Clear();
            // Reset even on failure or shutdown, since StartDeal always set Hate.
            gw.Ai.SetAttitude(d.Chasers.Id, Relationship.Dislike);
            if (d.Buyer != null && d.Buyer.Exists())
            {
                d.Buyer.IsInvincible = false;
                Function.Call(Hash.CLEAR_PED_TASKS, d.Buyer);
                Function.Call(Hash.TASK_WANDER_STANDARD, d.Buyer, 10f, 10);
                d.Buyer.MarkAsNoLongerNeeded();
            }
            GangAi.ReleaseCar(d.Trailer);
            GangAi.ReleaseCar(d.Truck);
            // The local d keeps the data for the failure toast after the field is cleared.
            deal = null; DealHint = null;
            // A null reason, as on success or shutdown, shows no toast.
            if (!success && reason != null)
            {
                Toast.Show(Loc.T("deal.failed"), reason, Theme.Accent, $"{d.Units} {Loc.T("deal.units")} {Loc.T("deal.gone")}");
                Log.Write($"Big deal failed: {reason}.");
            }
        }

        // ---- rival shipment (hijack) -----------------------------------------------------------

        public bool RivalActive => rival != null;
        public string RivalId => rival?.Gang.Id;
        public string RivalHint { get; private set; }

        /// <summary>Try to set one up; refuses while another is live.  `near` starts the truck
        /// 500-800 m from the player instead of 2-2.8 km.</summary>
        public bool StartRival(bool near = false)
        {
            if (rival != null || !gw.Enabled || !gw.Map.Loaded) return false;
            var p = Game.Player.Character; if (p == null || !p.Exists() || p.IsDead) return false;
            string mine = S.MyGangId;
            // Gangs at peace with yours are skipped; without a gang of your own, any rival can
            // roll.
            var pool = S.Gangs.Where(g => g.Id != mine && !g.Eliminated && gw.Map.DistrictsOf(g.Id, S).Count > 0
                                          && (string.IsNullOrEmpty(mine) || !gw.Politics.AtPeace(g.Id, mine))).ToList();
            if (pool.Count == 0) return false;
            var gang = pool[rnd.Next(pool.Count)];
            var from = near ? LandPointAround(p.Position, 500f, 800f) : LandPointAround(p.Position, 2000f, 2800f);
            if (from == Vector3.Zero) return false;
            // The end point must also be over 1500 m flat from the player, so the route leads away
            // from them.
            var to = LandPointAround(from, 1800f, 2600f, n => n.DistanceTo(new Vector3(p.Position.X, p.Position.Y, n.Z)) > 1500f);
            if (to == Vector3.Zero) return false;

            // 30-70 random contraband units on a $5,000-12,000 budget; past the budget only common
            // goods get in, up to 10% over.
            var picks = new Dictionary<string, int>();
            // rnd.Next's upper bound is exclusive, so this gives 30-70 units and a $5,000-12,000
            // budget.
            int want = rnd.Next(30, 71), budget = rnd.Next(5000, 12001), spent = 0, units = 0;
            // 400 rolls is a hard cap, so a catalogue that rarely rolls contraband can end with
            // fewer units than wanted.
            for (int tries = 0; units < want && tries < 400; tries++)
            {
                var d = ItemCatalog.Roll(ItemCategory.Gang, rnd);
                if (!IsContraband(d)) continue;
                // Past the budget, only Common goods still get in, and the loop stops at the first
                // one that would pass 110%. A budget of 10,000 allows up to 11,000 in all.
                if (spent + d.Price > budget) { if (d.Rarity > Rarity.Common) continue; if (spent + d.Price > budget * 1.1f) break; }
                picks[d.Id] = (picks.TryGetValue(d.Id, out var a) ? a : 0) + 1; spent += d.Price; units++;
            }
            if (units == 0) return false;

            // 9 m/s is about 32 km/h; a 2200 m route gets 244 + 60 = 304 s.
            float dist = from.DistanceTo(to);
            rival = new Rival
            {
                Gang = gang, From = from, To = to, StartAt = Ui.Ui.Time,
                Duration = (dist / 9f + 60f),                       // ~32 km/h plus a minute
                Cargo = picks.Select(kv => (ItemCatalog.Get(kv.Key), kv.Value)).ToList(),
                Units = units, Value = spent
            };
            rival.Blip = Function.Call<int>(Hash.ADD_BLIP_FOR_COORD, from.X, from.Y, from.Z);
            Function.Call(Hash.SET_BLIP_SPRITE, rival.Blip, TruckSprite);
            Function.Call(Hash.SET_BLIP_COLOUR, rival.Blip, gang.Color << 8 | 0xFF);
            Function.Call(Hash.SET_BLIP_FLASHES, rival.Blip, true);
            Function.Call(Hash.SET_BLIP_FLASH_INTERVAL, rival.Blip, 500);
            new Blip(rival.Blip) { Name = Loc.T("ship.blip") + ": " + gang.Name };
            Toast.Show(Loc.T("ship.title"), gang.Name, Col.Rgb(gang.Color), Loc.T("ship.note"));
            Gfx.Sound("Hack_Success", "DLC_HEIST_BIOLAB_PREP_HACKING_SOUNDS");
            Log.Write($"Rival shipment: {gang.Id}, {units} units worth ${spent}, {dist:0} m from {from.X:0},{from.Y:0}.");
            return true;
        }

        /// <summary>Where the truck would be by now along its straight route, before it's spawned.</summary>
        Vector3 RivalVirtualPos(Rival r)
        {
            // A straight line between the points, not the road path; clamped at the end.
            float f = Math.Min(1f, (Ui.Ui.Time - r.StartAt) / r.Duration);
            return Vector3.Lerp(r.From, r.To, f);
        }

        void TickRival(Ped p)
        {
            var r = rival;
            RivalHint = null;

            // Player death ends the shipment with no toast.
            if (p.IsDead) { EndRival(null); return; }

            // Still far off: move the blip along the route; spawn the truck once the player is within 380 m.
            if (r.Truck == null)
            {
                var pos = RivalVirtualPos(r);
                Function.Call(Hash.SET_BLIP_COORDS, r.Blip, pos.X, pos.Y, pos.Z);
                if (Ui.Ui.Time - r.StartAt > r.Duration) { EndRival(Loc.T("ship.missed")); return; }
                // If SpawnRivalTruck fails it leaves Truck null, and this branch retries next
                // tick.
                if (p.Position.DistanceTo(pos) < 380f) SpawnRivalTruck(r, pos, p);
                return;
            }

            if (!r.Truck.Exists()) { EndRival(Loc.T("ship.missed")); return; }
            foreach (var m in r.Crew)
                if (!m.Dead && (!m.Ped.Exists() || m.Ped.IsDead)) { m.Dead = true; m.Blip?.Delete(); m.Blip = null; }

            // Crew alive: attack them and they fight back.  Once they're all down the truck can be
            // looted, and the gang sends backup to take it back.
            if (!r.CrewDown)
            {
                if (r.Crew.All(m => m.Dead))
                {
                    r.CrewDown = true;
                    // 2-4 backup cars. NextBackup starts at 0, so the first comes on the next
                    // check.
                    r.BackupLeft = rnd.Next(2, 5);
                    DeleteBlip(ref r.Blip);
                    r.Blip = EntityBlip(r.Truck, TruckSprite, 0x50C864, Loc.T("ship.loot"), true);
                    // Set to Hate only once the crew is down; EndRival resets it only in that
                    // case.
                    gw.Ai.SetAttitude(r.Gang.Id, Relationship.Hate);
                    Toast.Show(Loc.T("ship.crewdown"), r.Gang.Name, Col.Rgb(r.Gang.Color), Loc.T("ship.crewdown.note"));
                }
                else
                {
                    // Give it up once it reaches its goal or you're 900 m off; any damage to the crew or truck earns a fight.
                    float d = p.Position.DistanceTo(r.Truck.Position);
                    if (new Vector2(r.Truck.Position.X, r.Truck.Position.Y).DistanceTo(new Vector2(r.To.X, r.To.Y)) < 30f || d > 900f) { EndRival(Loc.T("ship.missed")); return; }
                    // Only crew not already fighting are tasked, so running combat isn't restarted
                    // every tick.
                    if (r.Crew.Any(m => !m.Dead && m.Ped.HasBeenDamagedBy(p)) || r.Truck.HasBeenDamagedBy(p))
                        foreach (var m in r.Crew.Where(m => !m.Dead && m.Ped.Exists()))
                            if (!m.Ped.IsInCombat) Function.Call(Hash.TASK_COMBAT_PED, m.Ped, p, 0, 16);
                    RivalHint = $"{Loc.T("ship.blip")}: {r.Gang.Name}  {d:0} m";
                    return;
                }
            }

            UpdateChasers(r.Backup, p, r.Truck);
            if (r.BackupLeft > 0 && Ui.Ui.Time >= r.NextBackup)
            {
                r.NextBackup = Ui.Ui.Time + 7f;
                var c = SpawnChaser(r.Gang, p, 120f, 220f);
                if (c != null) { r.Backup.Add(c); r.BackupLeft--; OrderChaser(c, p, r.Truck); }
            }
            float dist = p.Position.DistanceTo(r.Truck.Position);
            RivalHint = $"{Loc.T("ship.loot")}  {dist:0} m";
            // Looting needs the player on foot within 4.5 m of the truck.
            if (!p.IsInVehicle() && dist < 4.5f) { LootRival(); return; }
            if (dist > 900f) EndRival(Loc.T("ship.missed"));
        }

        /// <summary>Spawn the materialised truck with its crew on a road, aimed along the route.</summary>
        void SpawnRivalTruck(Rival r, Vector3 at, Ped p)
        {
            if (!RoadNode(at, out var node, out float heading)) return;
            // A node's heading may point either way along the road: turn it to face the destination.
            var to = r.To - node;
            // Game heading is degrees with 0 = north and counter-clockwise positive, hence
            // Atan2(-x, y). A route due east (x > 0, y = 0) gives -90, the same as 270.
            float toward = (float)(Math.Atan2(-to.X, to.Y) * 180.0 / Math.PI);
            // Folds the heading difference into -180..180. The +540 keeps the operand positive for
            // headings 0-360 against toward -180..180. For example, heading 10 against toward -170
            // gives |0 - 180| = 180, so the heading flips to 190.
            if (Math.Abs(((heading - toward + 540f) % 360f) - 180f) > 90f) heading = (heading + 180f) % 360f;
            var v = MakeVehicle(r.Units > 50 ? "mule" : "speedo", node + new Vector3(0f, 0f, 0.5f), heading);
            if (v == null) return;
            Paint(v, r.Gang);
            r.Truck = v;
            foreach (var seat in new[] { VehicleSeat.Driver, VehicleSeat.Passenger })
            {
                // Spawned 2 m above the node, then warped into the seat.
                var ped = gw.Ai.SpawnGangPed(r.Gang, node + new Vector3(0f, 0f, 2f));
                if (ped == null) continue;
                Function.Call(Hash.SET_PED_INTO_VEHICLE, ped, v, (int)seat);
                Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, ped, 3, true);     // can leave the vehicle
                var mem = new Member { Ped = ped };
                GangAi.EnemyBlip(mem, r.Gang);
                r.Crew.Add(mem);
            }
            // With no crew the truck is removed and Truck is null again, so the shipment goes back
            // to its blip-only state.
            if (r.Crew.Count == 0) { v.Delete(); r.Truck = null; return; }
            GangAi.DriveTo(r.Crew[0].Ped, v, r.To, 18f, GangAi.StyleNormal, 10f);
            DeleteBlip(ref r.Blip);
            r.Blip = EntityBlip(v, TruckSprite, r.Gang.Color, Loc.T("ship.blip") + ": " + r.Gang.Name, true);
        }

        void LootRival()
        {
            var r = rival;
            // All loot goes into the carried inventory.
            foreach (var (d, q) in r.Cargo) items.Inv.Add(d.Id, q);
            Stats.Add("hijacks", 1);
            gw.Politics.AddOpinion(r.Gang.Id, S.MyGangId, "op.hijack", -15f, 2f);
            gw.Politics.AddAuthority(1f);
            Gfx.Sound("PICK_UP", "HUD_FRONTEND_DEFAULT_SOUNDSET");
            Toast.Show(Loc.T("ship.taken"), $"{r.Units} {Loc.T("deal.units")}  (~${r.Value:N0})", new Col(110, 210, 120), r.Gang.Name);
            Log.Write($"Rival shipment of {r.Gang.Id} taken: {r.Units} units, ${r.Value}.");
            EndRival(null);
        }

        void EndRival(string reason)
        {
            var r = rival; if (r == null) return;
            DeleteBlip(ref r.Blip);
            foreach (var c in r.Backup) ReleaseChaser(c);
            foreach (var m in r.Crew) { m.Blip?.Delete(); if (m.Ped.Exists()) m.Ped.MarkAsNoLongerNeeded(); }
            GangAi.ReleaseCar(r.Truck);
            if (r.CrewDown) gw.Ai.SetAttitude(r.Gang.Id, Relationship.Dislike);
            rival = null; RivalHint = null;
            if (reason != null) Toast.Show(Loc.T("ship.title"), reason, Theme.Accent, r.Gang.Name);
        }

        public string Hint => DealHint ?? RivalHint;

        public void Tick()
        {
            var p = Game.Player.Character; if (p == null || !p.Exists()) return;
            if (!gw.Enabled) { Shutdown(); return; }
            // A deal and a rival shipment can both run; a live rival skips the roll below.
            if (deal != null) TickDeal(p);
            if (rival != null) { TickRival(p); return; }
            // One roll per interval (at least 5 minutes) while the map is loaded and you have a gang.
            if (gw.Map.Loaded && !string.IsNullOrEmpty(S.MyGangId))
            {
                // An unset roll time is seeded with the raw interval. Later intervals are at least
                // 5 minutes.
                if (S.NextShipRoll <= 0) S.NextShipRoll = S.PlayTime + S.ShipIntervalMinutes * 60f;
                if (S.PlayTime >= S.NextShipRoll)
                {
                    S.NextShipRoll = S.PlayTime + Math.Max(5, S.ShipIntervalMinutes) * 60f;  // fixed cadence
                    // The roll is spent even when the player is dead or possessing.
                    if (rnd.Next(100) < S.ShipChance && !p.IsDead && !gw.Possession.Active) StartRival();
                }
            }
        }

        public void Shutdown()
        {
            // A job in progress: hand the goods back rather than lose them with the mission.
            if (deal != null) { foreach (var (def, qty) in deal.Cargo) items.Inv.Add(def.Id, qty); EndDeal(null); }
            if (rival != null) EndRival(null);
        }

        class Chaser
        {
            public Ride Ride;
            public float NextOrder;
        }

        /// <summary>
        /// State of one big deal, alive from StartDeal to EndDeal.
        /// </summary>
        class Deal
        {
            public TraderDef Trader;
            public List<(ItemDef def, int qty)> Cargo;
            public int Units;
            public int Value;
            public Vehicle Truck;
            public Vehicle Trailer;
            public int TruckBlip;
            public int DestBlip;
            public Vector3 Start;
            public Vector3 Dest;
            public bool DestOnRoad;
            public Ped Buyer;
            public Gang Chasers;
            public int ChasersTotal;
            public int ChasersSpawned;
            public float Deadline;
            public float NextChaser;
            public readonly List<Chaser> Chase = new List<Chaser>();
        }

        /// <summary>
        /// Rival shipment state. Truck stays null until the player comes within 380 m.
        /// </summary>
        class Rival
        {
            public Gang Gang;
            public Vector3 From;
            public Vector3 To;
            public float StartAt;
            public float Duration;
            public int Blip;
            public Vehicle Truck;
            public bool CrewDown;
            public int BackupLeft;
            public float NextBackup;
            public List<(ItemDef def, int qty)> Cargo;
            public int Units;
            public int Value;
            public readonly List<Member> Crew = new List<Member>();
            public readonly List<Chaser> Backup = new List<Chaser>();
        }
    }
}

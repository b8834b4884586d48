/*
 * Spawns and steers gang vehicles and ends attacking squads. Squads and sessions get cars through
 * FindRoadSpawn, which picks a road node a set distance from the player, and SpawnRide, which
 * fills the car with crew, driver first. The update loops share each Ride's timers. NextOrder
 * re-issues a driving task every few seconds, Unload sets Unloaded and a FightAt 1.5 s later, and
 * the next pass after FightAt sends the crew to fight and lets the car go. Session cars are parked
 * one at a time by ParkVehicles. EndSquad sends survivors off, releases the cars and resets
 * relationships. The nested types and static tables hold data for hangouts, idle crew activity and
 * police raids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Native;
using GTA.Math;
using StreetsOfLS.Core;
using StreetsOfLS.Ui;

namespace StreetsOfLS.Gangs
{
    public partial class GangAi
    {
        /// <summary>
        /// Tears down a squad at most once: if Remove finds nothing, as for null, an unknown squad
        /// or a second call, the method returns before doing anything.
        /// </summary>
        public void EndSquad(Squad q)
        {
            if (q == null || !this.squads.Remove(q))
            {
                return;
            }
            this.gw.Streaks.EndFight(DistrictOf(q));
            Ped player = Game.Player.Character;
            foreach (Member m in q.Members)
            {
                // Every member's blip is removed, including members whose ped no longer exists.
                m.Blip?.Delete();
                m.Blip = null;
                if (!m.Ped.Exists())
                {
                    continue;
                }
                if (!m.Dead)
                {
                    // Living members stop their combat tasks and wander within 40 m of where they
                    // stand, so they do not keep fighting after the squad ends.
                    Function.Call(Hash.CLEAR_PED_TASKS, m.Ped);
                    Vector3 at = m.Ped.Position;
                    Function.Call(Hash.TASK_WANDER_IN_AREA, m.Ped, at.X, at.Y, at.Z, 40f, 3f, 6f);
                    // A survivor counts as nearby if it is within 150 m of the player or on
                    // screen. Those that are neither are deleted at once. Nearby survivors and
                    // dead bodies are only marked as no longer needed, so the game removes them
                    // later.
                    bool nearby = player != null && (m.Ped.Position.DistanceTo(player.Position) <= 150f
                        || m.Ped.IsOnScreen);
                    if (!nearby)
                    {
                        m.Ped.Delete();
                        continue;
                    }
                }
                m.Ped.MarkAsNoLongerNeeded();
            }
            foreach (Ride r in q.Rides)
            {
                // The cars are released, not deleted, so the game can clean them up in its own
                // time.
                GangAi.ReleaseCar(r.Vehicle);
            }
            if (q.TargetGang != null)
            {
                // Puts the attacking gang and its target gang back on neutral terms.
                Group(q.GangId).SetRelationshipBetweenGroups(Group(q.TargetGang), Relationship.Neutral, true);
            }
            // q has already been removed from squads, so this only counts other squads. Example:
            // with a second hostile squad of the same gang still out, the gang stays hostile to
            // the player.
            bool anyOfIt = this.squads.Any(o => o.GangId == q.GangId && o.HostileToPlayer)
                || this.sessions.Values.Any(s => s.GangId == q.GangId && s.Alert == Alert.Hostile);
            if (q.HostileToPlayer && !anyOfIt)
            {
                this.SetAttitude(q.GangId, Relationship.Neutral);
            }
        }

        /// <summary>Parks one gang car at a time at the roadside inside the gang's zones.</summary>
        private void ParkVehicles(Session s, Ped player)
        {
            // Tries at most one car every 0.5 s, through nextPark, and only while the session
            // still has cars to park.
            if (s.VehiclesToPark <= 0 || Ui.Ui.Time < this.nextPark)
            {
                return;
            }
            this.nextPark = Ui.Ui.Time + 0.5f;
            Gang g = this.S.Find(s.GangId);
            if (g == null || g.Vehicles.Count == 0)
            {
                // Without a gang or any cars, the counter is cleared so parking stops for this
                // session.
                s.VehiclesToPark = 0;
                return;
            }
            Vector2 from = new Vector2(player.Position.X, player.Position.Y);
            Vector2 dir;
            // A failed point lookup returns without using up the count, so the same car is tried
            // again on a later tick.
            if (!NearPoint(s.Zones, from, out dir))
            {
                return;
            }
            OutputArgument outPoint = new OutputArgument();
            OutputArgument outDir = new OutputArgument();
            if (!Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING, dir.X, dir.Y, player.Position.Z, outPoint, outDir, 1, 3f, 0f))
            {
                return;
            }
            Vector3 mid = outPoint.GetResult<Vector3>();
            float heading = outDir.GetResult<float>();
            // Turns heading minus 90 degrees into radians and moves 5 m from the node, square to
            // the road. Example: heading 90 gives inward 0, so pos is (mid.X, mid.Y + 5).
            float inward = (heading - 90f) * (float)Math.PI / 180f;
            Vector3 pos = new Vector3(mid.X - (float)Math.Sin(inward) * 5f,
                mid.Y + (float)Math.Cos(inward) * 5f, mid.Z + 0.5f);
            // A spot outside the zones, or within 25 m of the player, still uses up one car. This
            // stops bad spots from being retried forever.
            if (!InZones(s.Zones, pos) || pos.DistanceTo(player.Position) < 25f)
            {
                s.VehiclesToPark--;
                return;
            }
            string name = g.Vehicles[this.rnd.Next(g.Vehicles.Count)];
            Model model = ModelCatalog.ToModel(name);
            // The count drops before the model loads, so a failed load or spawn also uses up that
            // car.
            s.VehiclesToPark--;
            if (!Spawn.Known(model) || !model.IsVehicle || !Spawn.Load(model, 1000, null))
            {
                return;
            }
            Vehicle v = Spawn.Vehicle(model, pos, heading, null);
            model.MarkAsNoLongerNeeded();
            if (v == null || !v.Exists())
            {
                return;
            }
            // The car is kept persistent and added to s.Vehicles, so the session holds it from now
            // on.
            v.IsPersistent = true;
            Function.Call((Hash)0x49733E92263139D1, v, 5f);
            Function.Call(Hash.SET_VEHICLE_CUSTOM_PRIMARY_COLOUR, v, g.R, g.G, g.B);
            // The secondary colour is the gang colour divided by three with integer division:
            // (200, 90, 31) gives (66, 30, 10).
            Function.Call(Hash.SET_VEHICLE_CUSTOM_SECONDARY_COLOUR, v, g.R / 3, g.G / 3, g.B / 3);
            s.Vehicles.Add(v);
        }

        /// <summary>
        /// The outer edge of the squad car spawn band, equal to SpawnFar.
        /// </summary>
        private float RideTo
        {
            get
            {
                return this.SpawnFar;
            }
        }

        /// <summary>
        /// Inner edge: 60% of SpawnFar, and never more than 90 m: SpawnFar 100 gives 60.
        /// </summary>
        private float RideFrom
        {
            get
            {
                return Math.Min(90f, this.SpawnFar * 0.6f);
            }
        }

        /// <summary>A road node between min and max metres from the player, optionally inside the zones.</summary>
        private bool FindRoadSpawn(System.Collections.Generic.List<Zone> zones, Vector3 player, float min, float max, bool insideZones, out Vector3 pos, out float heading)
        {
            // Both outputs are set first, so callers get defined values when the method returns
            // false.
            pos = Vector3.Zero;
            heading = 0f;
            Vector2 p = new Vector2(player.X, player.Y);
            // The total zone area is passed to RandomPoint along with the zones on every try.
            float area = zones.Sum<Zone>(z => z.Area);
            // Makes up to 12 tries and returns false if none fits.
            for (int i = 0; i < 12; i++)
            {
                Vector2 center = this.RandomPoint(zones, area);
                float d = center.DistanceTo(p);
                // The random point is checked against the distance band before the native road
                // lookup.
                if (d < min || d > max)
                {
                    continue;
                }
                OutputArgument outPoint = new OutputArgument();
                OutputArgument outDir = new OutputArgument();
                if (!Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING, center.X, center.Y, player.Z, outPoint, outDir, 1, 3f, 0f))
                {
                    continue;
                }
                Vector3 mid = outPoint.GetResult<Vector3>();
                float dm = mid.DistanceTo(player);
                // The snapped node must not be nearer than min, but it may lie up to 40 m beyond
                // max. Example: with min 60 and max 100, a node 130 m away passes, but one at 145
                // m does not.
                if (dm < min || dm > max + 40f)
                {
                    continue;
                }
                // Only callers that ask for it also require the node itself to be inside the
                // zones.
                if (insideZones && !InZones(zones, mid))
                {
                    continue;
                }
                // Lifted 0.5 m above the node.
                pos = mid + new Vector3(0f, 0f, 0.5f);
                heading = outDir.GetResult<float>();
                return true;
            }
            return false;
        }

        /// <summary>A car packed to capacity with gang-skinned peds; the first is at the wheel.</summary>
        internal Ride SpawnRide(Gang gang, Vector3 pos, float heading, int count)
        {
            // Returns null when the gang has no cars or when Politics.CarsBurned says so for this
            // gang.
            if (gang.Vehicles.Count == 0 || this.gw.Politics.CarsBurned(gang.Id))
            {
                return null;
            }
            Model model = ModelCatalog.ToModel(gang.Vehicles[this.rnd.Next(gang.Vehicles.Count)]);
            if (!Spawn.Known(model) || !model.IsVehicle || !Spawn.Load(model, 1000, null))
            {
                return null;
            }
            Vehicle v = Spawn.Vehicle(model, pos, heading, null);
            model.MarkAsNoLongerNeeded();
            if (v == null || !v.Exists())
            {
                return null;
            }
            v.IsPersistent = true;
            Function.Call((Hash)0x49733E92263139D1, v, 5f);
            // a Los Santos car is never factory standard
            Function.Call(Hash.SET_VEHICLE_CUSTOM_PRIMARY_COLOUR, v, gang.R, gang.G, gang.B);
            Function.Call(Hash.SET_VEHICLE_CUSTOM_SECONDARY_COLOUR, v, gang.R / 3, gang.G / 3, gang.B / 3);
            // The health multiplier from politics, plus a garage bonus at pos only for the
            // player's gang.
            float boost = this.gw.Politics.VehicleHealthMul(gang.Id)
                + (gang.Id == this.S.MyGangId ? this.gw.Holdings.GarageBonus(pos) : 0f);
            // Values up to 1.01 leave the stock health. Example: a boost of 1.2 sets BodyHealth to
            // 1200 and scales MaxHealth by 1.2 before refilling Health.
            if (boost > 1.01f)
            {
                v.BodyHealth = 1000f * boost;
                v.MaxHealth = (int)(v.MaxHealth * boost);
                v.Health = v.MaxHealth;
            }
            Ride ride = new Ride
            {
                Vehicle = v,
                Since = Ui.Ui.Time
            };
            VehicleSeat[] seats = { VehicleSeat.Driver, VehicleSeat.Passenger, VehicleSeat.LeftRear, VehicleSeat.RightRear };
            // The crew is capped at four seats and at capacity plus one for the driver. Example: a
            // car with PassengerCapacity 1 takes at most 2.
            count = Math.Min(count, Math.Min(seats.Length, v.PassengerCapacity + 1));
            // Seats fill in order, starting with the driver, so Crew[0] is the driver that
            // Ride.Driver returns.
            for (int seat = 0; seat < count; seat++)
            {
                Model? ped = this.PickModel(gang);
                if (!ped.HasValue)
                {
                    // The first failure stops the filling, so the filled seats never have a gap.
                    break;
                }
                Ped p = Spawn.PedOnSeat(v, seats[seat], ped.Value, null);
                ped.Value.MarkAsNoLongerNeeded();
                if (p == null || !p.Exists())
                {
                    break;
                }
                this.SetupGangPed(p, gang, false);
                ride.Crew.Add(new Member { Ped = p, Ride = ride });
            }
            if (ride.Crew.Count == 0)
            {
                // A car with no crew is deleted and null is returned.
                v.Delete();
                return null;
            }
            return ride;
        }

        /// <summary>
        /// Passes the target coordinates, speed, style and stop distance straight to the long-range
        /// drive task.
        /// </summary>
        internal static void DriveTo(Ped driver, Vehicle v, Vector3 target, float speed, int style, float stopRange)
        {
            Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD_LONGRANGE, driver, v, target.X, target.Y, target.Z, speed, style, stopRange);
        }

        private static void Cruise(Ped driver, Vehicle v)
        {
            Function.Call(Hash.TASK_VEHICLE_DRIVE_WANDER, driver, v, 10f, GangAi.StyleNormal);
        }

        internal static void LeaveCar(Ped ped, Vehicle v)
        {
            Function.Call(Hash.TASK_LEAVE_VEHICLE, ped, v, 256);
        }

        /// <summary>Let go of a car so the game may clean it up.</summary>
        internal static void ReleaseCar(Vehicle v)
        {
            // Releasing a null or vanished car does nothing.
            if (v != null && v.Exists())
            {
                v.MarkAsNoLongerNeeded();
            }
        }

        private bool SendCar(Squad q, Ped player)
        {
            Gang g = this.GangOf(q.GangId);
            // Needs at least two still to spawn, and fewer than two cars still driving in, so at
            // most two squad cars approach at once.
            if (g == null || g.Vehicles.Count == 0 || q.ToSpawn < 2
                || q.Rides.Count(r => !r.Unloaded) >= 2)
            {
                return false;
            }
            Vector3 pos;
            float heading;
            // Looks for a spot between RideFrom and RideTo from the player, and does not require
            // it to be inside the zones.
            if (!this.FindRoadSpawn(q.Zones, player.Position, this.RideFrom, this.RideTo, false, out pos, out heading))
            {
                return false;
            }
            // Crew size is 2 to 4, because Next's upper bound is exclusive, and never more than
            // ToSpawn. Example: ToSpawn 3 with a roll of 4 gives 3.
            Ride ride = this.SpawnRide(g, pos, heading, Math.Min(q.ToSpawn, this.rnd.Next(2, 5)));
            if (ride == null)
            {
                return false;
            }
            q.Rides.Add(ride);
            foreach (Member m in ride.Crew)
            {
                q.Members.Add(m);
                this.SquadBlip(q, m);
            }
            // Subtracts the crew that actually spawned, which can be fewer than asked for.
            q.ToSpawn -= ride.Crew.Count;
            GangAi.DriveTo(ride.Driver.Ped, ride.Vehicle, player.Position, 25f, GangAi.StyleRushed, 18f);
            // The next DriveTo is due in 3 s, which lets UpdateRushRides keep chasing the moving
            // player.
            ride.NextOrder = Ui.Ui.Time + 3f;
            return true;
        }

        /// <summary>Drive up to the player, then let them go.</summary>
        private void UpdateRushRides(System.Collections.Generic.List<Ride> rides, Ped player)
        {
            foreach (Ride r in rides)
            {
                // Unloaded cars only wait for FightAt. After it passes, FightAt is set to MaxValue
                // so the fight order and car release happen once.
                if (r.Unloaded)
                {
                    if (Ui.Ui.Time >= r.FightAt)
                    {
                        r.FightAt = float.MaxValue;
                        foreach (Member m in r.Crew.Where(m => !m.Dead && m.Ped.Exists()))
                        {
                            FightHated(m.Ped);
                        }
                        GangAi.ReleaseCar(r.Vehicle);
                    }
                    continue;
                }
                Member driver = r.Driver;
                bool gone = r.Vehicle == null || !r.Vehicle.Exists() || r.Vehicle.IsDead;
                bool lost = driver == null || driver.Dead || !driver.Ped.Exists() || !driver.Ped.IsInVehicle();
                float gap = gone ? 0f : r.Vehicle.Position.DistanceTo(player.Position);
                // Gets 8 s of grace before a slow car counts as stuck.
                bool stuck = Ui.Ui.Time - r.Since > 8f && !gone && r.Vehicle.Speed < 0.5f;
                // The crew gets out when the car is gone, the driver is lost, the car is within 30
                // m of the player, the car is stuck, or 45 s have passed since the spawn.
                if (gone || lost || gap < 30f || stuck || Ui.Ui.Time - r.Since > 45f)
                {
                    this.Unload(r);
                    continue;
                }
                if (Ui.Ui.Time >= r.NextOrder)
                {
                    // The player keeps moving, so the target is renewed every 3 s.
                    GangAi.DriveTo(driver.Ped, r.Vehicle, player.Position, 25f, GangAi.StyleRushed, 18f);
                    r.NextOrder = Ui.Ui.Time + 3f;
                }
            }
        }

        private void Unload(Ride r)
        {
            r.Unloaded = true;
            // The 1.5 s delay gives the crew time to get out before the fight order in the update
            // loops.
            r.FightAt = Ui.Ui.Time + 1.5f;
            // Only living crew still in a vehicle are told to leave it.
            foreach (Member m in r.Crew.Where(m => !m.Dead && m.Ped.Exists() && m.Ped.IsInVehicle()))
            {
                GangAi.LeaveCar(m.Ped, m.Ped.CurrentVehicle);
            }
        }

        /// <summary>One patrol car a second while the session still has crew waiting to be placed.</summary>
        private void SpawnPatrols(Session s, Ped player)
        {
            // A patrol takes two pending crew, so at least two must be waiting. Spawns are at most
            // one per second.
            if (s.PatrolsToSpawn <= 0 || s.Pending.Count < 2 || Ui.Ui.Time < this.nextPatrol)
            {
                return;
            }
            this.nextPatrol = Ui.Ui.Time + 1f;
            Gang g = this.S.Find(s.GangId);
            if (g == null || g.Vehicles.Count == 0)
            {
                s.PatrolsToSpawn = 0;
                return;
            }
            Vector3 pos;
            float heading;
            // The inner edge here is capped at 80 m, not RideFrom's 90, and the node must lie
            // inside the session zones.
            if (!this.FindRoadSpawn(s.Zones, player.Position, Math.Min(80f, this.SpawnFar * 0.6f), this.SpawnFar, true, out pos, out heading))
            {
                return;
            }
            // The count drops once a road spot is found, even if the spawn then fails.
            s.PatrolsToSpawn--;
            Ride ride = this.SpawnRide(g, pos, heading, 2);
            if (ride == null)
            {
                return;
            }
            ride.Patrol = true;
            s.Rides.Add(ride);
            s.Vehicles.Add(ride.Vehicle);
            foreach (Member m in ride.Crew)
            {
                s.Members.Add(m);
                // Each crew member placed in a car replaces one pending entry, taken from the end.
                // With at most two crew and at least two pending, this cannot underflow.
                s.Pending.RemoveAt(s.Pending.Count - 1);
                // Only crews of other gangs get enemy blips.
                if (s.GangId != this.S.MyGangId)
                {
                    EnemyBlip(m, this.S.Find(s.GangId));
                }
            }
            GangAi.Cruise(ride.Driver.Ped, ride.Vehicle);
            // Patrols cruise freely, and their first check in UpdatePatrols comes 6 s later.
            ride.NextOrder = Ui.Ui.Time + 6f;
        }

        /// <summary>Under attack, cars converge and the crew pile out.</summary>
        private void PatrolsToFight(Session s, Ped player)
        {
            float now = Ui.Ui.Time;
            foreach (Ride r in s.Rides)
            {
                if (r.Unloaded)
                {
                    if (now >= r.FightAt)
                    {
                        r.FightAt = float.MaxValue;
                        foreach (Member m in r.Crew.Where(m => !m.Dead && m.Ped.Exists()))
                        {
                            FightHated(m.Ped);
                        }
                        GangAi.ReleaseCar(r.Vehicle);
                    }
                    continue;
                }
                Member driver = r.Driver;
                bool gone = r.Vehicle == null || !r.Vehicle.Exists() || r.Vehicle.IsDead;
                bool lost = driver == null || driver.Dead || !driver.Ped.Exists() || !driver.Ped.IsInVehicle();
                if (gone || lost)
                {
                    this.Unload(r);
                    continue;
                }
                // Since keeps being pushed forward while the car moves faster than 1 m/s, so it
                // marks the last time the car was moving.
                if (r.Vehicle.Speed > 1f)
                {
                    r.Since = now;
                }
                float gap = r.Vehicle.Position.DistanceTo(player.Position);
                // The player's own gang gets out at once. Others get out within 40 m of the
                // player, or after 6 s without moving.
                if (s.GangId == this.S.MyGangId || gap < 40f || now - r.Since > 6f)
                {
                    this.Unload(r);
                    continue;
                }
                if (now >= r.NextOrder)
                {
                    // Chases a little slower than squad cars and stops at 25 m, re-targeting every
                    // 3 s.
                    GangAi.DriveTo(driver.Ped, r.Vehicle, player.Position, 22f, GangAi.StyleRushed, 25f);
                    r.NextOrder = now + 3f;
                }
            }
        }

        private void UpdatePatrols(Session s, Ped player)
        {
            // A hostile alert or war mode hands the patrols to PatrolsToFight instead of cruising.
            if (s.Alert == Alert.Hostile || s.WarMode)
            {
                this.PatrolsToFight(s, player);
                return;
            }
            foreach (Ride r in s.Rides)
            {
                Member driver = r.Driver;
                // Skips cars whose driver is dead, gone, out of the car or a provoker, and cars
                // that no longer exist.
                if (driver == null || driver.Dead || driver.Provoker || !driver.Ped.Exists()
                    || !driver.Ped.IsInVehicle() || r.Vehicle == null || !r.Vehicle.Exists())
                {
                    continue;
                }
                if (Ui.Ui.Time < r.NextOrder)
                {
                    continue;
                }
                r.NextOrder = Ui.Ui.Time + 6f;
                // A car that has left the zones is sent to a random point inside them at its
                // current height, slowly and with normal driving.
                if (!InZones(s.Zones, r.Vehicle.Position))
                {
                    Vector2 point = this.RandomPoint(s.Zones, s.Zones.Sum<Zone>(z => z.Area));
                    GangAi.DriveTo(driver.Ped, r.Vehicle, new Vector3(point.X, point.Y, r.Vehicle.Position.Z), 12f, GangAi.StyleNormal, 10f);
                    continue;
                }
                // A car stopped inside the zones is told to resume cruising.
                if (r.Vehicle.Speed < 0.5f)
                {
                    GangAi.Cruise(driver.Ped, r.Vehicle);
                }
            }
        }

        private enum HangoutKind { Car, Smoke, Battle, Circle, Party, Market }

        /// <summary>A gathering outside a hangout: cars, a rapper and a DJ, a watching crowd.</summary>
        private class Hangout
        {
            public GangAi.HangoutKind Kind;
            public Vehicle Car;
            public Member Rapper, Dj;
            public string Station;
            public bool Shut;
            public float NextRadio;
            public Member A, B;
            public Vector3 Center;
            public float NextGesture, NextBeat;
            public bool TurnA;
            public bool Seen;
            public bool Music;
            public MarketStall Stall;
            public Blip Blip;
            public readonly List<Member> Crowd = new List<Member>();
            public readonly List<Prop> Props = new List<Prop>();
            // crew who left the cars to dance
            public readonly HashSet<Member> Dancing = new HashSet<Member>();
        }

        /// <summary>What a stall sells - a weapon, or an item by its id.</summary>
        public class MarketOffer
        {
            public string ItemId;
            public WeaponHash Weapon;
            public int Price;
            public int Left;
            /// <summary>
            /// An offer with no ItemId counts as a weapon, and Weapon then says which one.
            /// </summary>
            public bool IsWeapon => ItemId == null;
        }

        /// <summary>One dealer's tarp and what is on it.</summary>
        public class MarketStall
        {
            public string GangId;
            public Ped Seller;
            public readonly List<MarketOffer> Goods = new List<MarketOffer>();
        }

        /// <summary>What one crew member is up to when nothing else is going on.</summary>
        private enum Act { None, Scenario, Patrol, Chat, ChatPartner, Rap, Deal, Mug }

        private class Life
        {
            public GangAi.Act Act;
            /// <summary>When this stops: a new thing to do gets picked.</summary>
            public float Until;
            /// <summary>Next move in a conversation.</summary>
            public float StepAt;
            /// <summary>Next rap breath.</summary>
            public float NextBeat;
            public int Step;
            /// <summary>This crew mate's talking partner, where a pair is sitting together.</summary>
            public Member Partner;
            /// <summary>A buyer or target, where there is one.</summary>
            public Ped Target;
        }

        private static readonly string[] Scenarios =
        {
            "WORLD_HUMAN_HANG_OUT_STREET", "WORLD_HUMAN_SMOKING", "WORLD_HUMAN_DRINKING",
            "WORLD_HUMAN_STAND_IMPATIENT", "WORLD_HUMAN_GUARD_STAND"
        };

        private static readonly string[] Insults =
        {
            "GENERIC_INSULT_HIGH", "GENERIC_CURSE_HIGH", "GENERIC_FUCK_YOU", "CHALLENGE_THREATEN",
            "GENERIC_INSULT_MED"
        };

        private static readonly GTA.WeaponHash[] HeavyLoadout =
        {
            WeaponHash.AssaultRifle, WeaponHash.CarbineRifle, WeaponHash.SpecialCarbine,
            WeaponHash.CompactRifle, WeaponHash.BullpupRifle, WeaponHash.PumpShotgun,
            WeaponHash.SawnOffShotgun, WeaponHash.AssaultShotgun, WeaponHash.AssaultSMG, WeaponHash.MG,
            WeaponHash.CombatMG, WeaponHash.Gusenberg,
        };

        private static readonly WeaponHash[] Heaviest = { WeaponHash.RPG, WeaponHash.GrenadeLauncher };
        /// <summary>
        /// The hash of the melee group name, worked out once when the class loads.
        /// </summary>
        private static readonly int MeleeGroup = (int)StringHash.AtStringHash("GROUP_MELEE", 0u);

        private static readonly List<Member> Flashers = new List<Member>();

        /// <summary>The ambient street-gang relationship groups, by gang id.</summary>
        private static readonly Dictionary<string, string[]> StreetGroups =
            new Dictionary<string, string[]>
            {
                ["families"] = new[] { "AMBIENT_GANG_FAMILY" },
                ["ballas"] = new[] { "AMBIENT_GANG_BALLAS" },
                ["vagos"] = new[] { "AMBIENT_GANG_MEXICAN" },
                ["aztecas"] = new[] { "AMBIENT_GANG_MEXICAN" },
                ["marabunta"] = new[] { "AMBIENT_GANG_MARABUNTE", "AMBIENT_GANG_SALVA" },
                ["lost"] = new[] { "AMBIENT_GANG_LOST" },
                ["kkangpae"] = new[] { "AMBIENT_GANG_KOREAN" },
                ["oneil"] = new[] { "AMBIENT_GANG_HILLBILLY" },
                ["cult"] = new[] { "AMBIENT_GANG_CULT" },
            };

        private static readonly string[] Stations =
        {
            "RADIO_03_HIPHOP_NEW", "RADIO_09_HIPHOP_OLD", "RADIO_14_DANCE_02", "RADIO_12_REGGAE"
        };

        /// <summary>Hand signs thrown between a crew: taunts, challenges and dismissals.</summary>
        private static readonly string[] Gestures =
        {
            "gesture_bring_it_on", "gesture_damn", "gesture_hand_down", "gesture_point",
            "gesture_you_soft", "gesture_why", "gesture_me"
        };

        /// <summary>What a pair sitting together gesture toward one another.</summary>
        private static readonly string[] TalkGestures =
        {
            "gesture_hello", "gesture_shrug_hard", "gesture_why", "gesture_point", "gesture_me",
            "gesture_hand_down", "gesture_no_way"
        };

        /// <summary>A circle is a standing crowd: a smoke, a drink, a look around.</summary>
        private static readonly string[] CrowdScenarios =
        {
            "WORLD_HUMAN_SMOKING", "WORLD_HUMAN_DRINKING", "WORLD_HUMAN_HANG_OUT_STREET",
            "WORLD_HUMAN_SMOKING_POT", "WORLD_HUMAN_PARTYING"
        };

        /// <summary>What a watching crowd does: cheering and partying.</summary>
        private static readonly string[] CheerScenarios =
        {
            "WORLD_HUMAN_CHEERING", "WORLD_HUMAN_PARTYING", "WORLD_HUMAN_HANG_OUT_STREET"
        };

        /// <summary>Dance moves: an animation dictionary and a clip each.</summary>
        private static readonly (string Dict, string Clips)[] Dances =
        {
            ("missfbi3_sniping", "dance_m_default"),
            ("special_ped@mountain_dancer@monologue_3@monologue_3a", "mnt_dnc_buttwag"),
            ("move_clown@p_m_two_idles@", "fidget_short_dance"),
            ("anim@mp_player_intcelebrationmale@uncle_disco", "uncle_disco"),
            ("anim@mp_player_intcelebrationmale@raise_the_roof", "raise_the_roof"),
            ("anim@mp_player_intcelebrationmale@salsa_roll", "salsa_roll"),
        };

        /// <summary>
        /// Pistols, light automatics, short shotguns and melee weapons.
        /// </summary>
        private static readonly GTA.WeaponHash[] CheapGuns =
        {
            WeaponHash.Pistol,
            WeaponHash.SNSPistol,
            WeaponHash.VintagePistol,
            WeaponHash.CombatPistol,
            WeaponHash.HeavyPistol,
            WeaponHash.MicroSMG,
            WeaponHash.MachinePistol,
            WeaponHash.SawnOffShotgun,
            WeaponHash.DoubleBarrelShotgun,
            WeaponHash.Knife,
            WeaponHash.Machete,
            WeaponHash.Bat,
            WeaponHash.Hatchet,
        };
        /// <summary>What a crew does with itself between things - hanging out, smoking, dealing,
        /// working out, or just standing around. Scenario-based so there is nothing to animate by hand.</summary>
        private static readonly string[] LifeScenarios =
        {
            "WORLD_HUMAN_HANG_OUT_STREET", "WORLD_HUMAN_SMOKING", "WORLD_HUMAN_DRINKING",
            "WORLD_HUMAN_SMOKING_POT", "WORLD_HUMAN_STAND_MOBILE", "WORLD_HUMAN_LEANING",
            "WORLD_HUMAN_GUARD_STAND", "WORLD_HUMAN_DRUG_DEALER", "WORLD_HUMAN_PUSH_UPS",
            "WORLD_HUMAN_SIT_UPS", "WORLD_HUMAN_MUSCLE_FLEX", "WORLD_HUMAN_STAND_IMPATIENT",
        };

        /// <summary>Police cars for a raid - regular patrol cars and the sheriff's.</summary>
        private static readonly string[] CopCars = { "police", "police2", "police3" };
        /// <summary>
        /// The sheriff's cars are kept apart from the regular police models.
        /// </summary>
        private static readonly string[] SheriffCars = { "sheriff", "sheriff2" };

        /// <summary>Officers taking a crew mate off the street.</summary>
        private enum ArrestStage { Approach, HandsUp, Boarding, InCar, Resist, Free }
        private class Arrest
        {
            public Member M;
            public Ped Cop;
            public Vehicle Car;
            public int Seat;
            public ArrestStage Stage;
            public float At;
        }

        private enum RaidStage { Arriving, Arresting, Leaving }

        /// <summary>A police raid on a session: the cars, the officers and their arrests.</summary>
        private class Raid
        {
            public Session S;
            public RaidStage Stage;
            public Vector3 Target;
            public float StartedAt;
            public float StageAt;
            public bool Seen;
            public int Taken;
            public int Freed;
            public readonly List<Vehicle> Cars = new List<Vehicle>();
            public readonly List<Ped> Cops = new List<Ped>();
            public readonly List<Arrest> Arrests = new List<Arrest>();
            public readonly HashSet<Vehicle> Driving = new HashSet<Vehicle>();
        }
    }
}

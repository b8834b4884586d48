/*
 * Builds and runs gang hangouts for each session, and drops them all once the set is alerted, at
 * war or raided. On a calm call, UpdateHangout ticks the live hangouts first. Then, no more than
 * once every three seconds, it tries to add one more until a per-session target count is reached.
 * The free members available decide which kinds can be offered. Each builder finds a spot through
 * FootSpot or CurbCar, teleports members with Place and starts scenarios, returning null when no
 * spot, car or model can be had. The hangouts, hangoutTarget and nextHangoutTry dictionaries are
 * keyed by session and carry the state between calls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using StreetsOfLS.Core;
using StreetsOfLS.Items;
using StreetsOfLS.Ui;

namespace StreetsOfLS.Gangs
{
    /// <summary>Gang turf hangouts. Out of the player's sight, free members
    /// of a set hold a session: a turf car with the doors open and the radio
    /// up, a smoke circle, a face-off with a cheering ring, a crowd circle,
    /// a block party around a grill and a boombox, or a block market at a
    /// car's open trunk. A scare, a war or a raid breaks them all up.</summary>
    public partial class GangAi
    {
        /// <summary>
        /// Runs one session's hangouts. It tears them all down on trouble, ticks the rest, and may
        /// build one new hangout per attempt.
        /// </summary>
        void UpdateHangout(Session s, Ped player)
        {
            List<Hangout> list;
            // The session's list is created on first use, so every later lookup finds one.
            if (!hangouts.TryGetValue(s, out list))
                hangouts[s] = list = new List<Hangout>();
            // Cleared on every call, before any early return.
            MarketPrompt = false;
            if (s.Alert != Alert.Calm || s.WarMode || RaidOn(s))
            {   // a scare, a war or another gang landing — the set breaks up
                // Each hangout is ended before the list is emptied, so members and props are
                // released rather than just forgotten.
                foreach (Hangout x in list) EndHangout(x);
                list.Clear();
                return;
            }
            // Loops over a copy, so the list can change during a tick without breaking the
            // enumeration.
            foreach (Hangout h in list.ToList()) TickHangout(s, h, player);
            int target;
            if (!hangoutTarget.TryGetValue(s, out target))
                hangoutTarget[s] = target = Math.Min(Math.Max(0, S.HangoutsMax), 2 + rnd.Next(3));
            if (list.Count >= target) return;
            float next;
            if (nextHangoutTry.TryGetValue(s, out next) && Ui.Ui.Time < next) return;
            // The next try is stamped before anything is built, so a failed build also waits three
            // seconds.
            nextHangoutTry[s] = Ui.Ui.Time + 3f;     // checks, roll or not
            // Members who are dead, in a vehicle, provoking, befriended, on screen or already in a
            // hangout are left out, so nobody visibly teleports.
            List<Member> free = s.Members.Where(m => !m.Dead && m.Ped.Exists() && !m.Ped.IsInVehicle()
                && !m.Provoker && m.FriendId == null
                && !m.Ped.IsOnScreen && !InHangout(m)).ToList();
            Gang gang = S.Find(s.GangId);
            List<HangoutKind> options = new List<HangoutKind>();
            // Car and Battle need four free members, with Car also needing gang vehicles. Smoke
            // and Circle need three.
            if (free.Count >= 4 && gang != null && gang.Vehicles.Count > 0) options.Add(HangoutKind.Car);
            if (free.Count >= 4) options.Add(HangoutKind.Battle);
            if (free.Count >= 3) options.Add(HangoutKind.Smoke);
            if (free.Count >= 3) options.Add(HangoutKind.Circle);
            // The party check scans every session's list, not only this one.
            if (free.Count >= 4 && !hangouts.Values.Any(l => l.Any(h => h.Kind == HangoutKind.Party)))
                options.Add(HangoutKind.Party);     // one block party per city
            // At most one market per session, and only when the gang has vehicles to park at the
            // curb.
            if (free.Count >= 3 && gang != null && gang.Vehicles.Count > 0
                && list.All(h => h.Kind != HangoutKind.Market))
                options.Add(HangoutKind.Market);
            if (options.Count == 0) return;
            // the mix — a fresh kind each time until they have all had a turn
            List<HangoutKind> fresh = options.Where(k => list.All(h => h.Kind != k)).ToList();
            // Kinds not yet running in this session are preferred. For example, with Smoke and
            // Circle running and options Smoke, Circle and Battle, only Battle is fresh and gets
            // picked. With no fresh kind, any option may repeat.
            HangoutKind kind = (fresh.Count > 0 ? fresh : options)[rnd.Next((fresh.Count > 0 ? fresh : options).Count)];
            Hangout made;
            switch (kind)
            {
                case HangoutKind.Market: made = MakeMarket(s, gang, free, player, false); break;
                case HangoutKind.Party: made = MakeParty(s, free, player, false); break;
                case HangoutKind.Car: made = MakeCarHangout(s, gang, free, player); break;
                default: made = MakeFootHangout(s, kind, free, player); break;
            }
            // A null build adds nothing, and the next try comes after the three-second wait.
            if (made != null) list.Add(made);
        }

        /// <summary>A street spot for an out-of-the-way hangout.</summary>
        bool FootSpot(Session s, Ped player, out Vector3 spot, bool near = false)
        {
            // Makes up to 12 random tries and leaves spot at Vector3.Zero when all of them fail.
            spot = Vector3.Zero;
            for (int a = 0; a < 12; a++)
            {
                double ang = rnd.NextDouble() * Math.PI * 2;
                // Far spots fall on a ring 45 to 105 metres from the player. Near spots fall 15
                // metres out plus up to SpawnNear.
                float dist = near ? 15f + (float)rnd.NextDouble() * SpawnNear
                    : 45f + (float)rnd.NextDouble() * 60f;   // far from every player
                Vector3 c = player.Position + new Vector3((float)Math.Cos(ang) * dist,
                    (float)Math.Sin(ang) * dist, 0);
                OutputArgument outp = new OutputArgument();
                // The probe starts two metres above the player's height and asks for a safe ped
                // coordinate with flag 16. A miss just costs one try.
                if (!Function.Call<bool>(Hash.GET_SAFE_COORD_FOR_PED,
                    c.X, c.Y, player.Position.Z + 2f, true, outp, 16))
                    continue;
                Vector3 node = outp.GetResult<Vector3>();
                // Far spots must lie inside the set's zones, while near spots may fall anywhere.
                if (!InZones(s.Zones, node) && !near) continue;   // near: a back alley
                // Rejects nodes more than 25 metres above or below the player, such as rooftops or
                // underpasses.
                if (Math.Abs(node.Z - player.Position.Z) > 25f) continue;
                // never build a far hangout in view
                if (!near && Function.Call<bool>(Hash.IS_SPHERE_VISIBLE, node.X, node.Y, node.Z, 5f)) continue;
                spot = node;
                return true;
            }
            return false;
        }

        static void Place(Member m, Vector3 at, Vector3 lookAt)
        {
            // Tasks are cleared first, so a running task does not pull the ped back or turn it
            // after the teleport.
            Function.Call(Hash.CLEAR_PED_TASKS_IMMEDIATELY, m.Ped);
            m.Ped.Position = at;
            m.Ped.Heading = (lookAt - at).ToHeading();
        }

        /// <summary>Smoke circle / crowd circle / face-off — foot builds.</summary>
        Hangout MakeFootHangout(Session s, HangoutKind kind, List<Member> free, Ped player)
        {
            Vector3 center;
            if (!FootSpot(s, player, out center)) return null;
            // A face-off takes 4 to 6 members and the other kinds 3 to 6, always capped by the
            // free count. The first n of the free list are taken.
            int n = kind == HangoutKind.Battle ? Math.Min(free.Count, 4 + rnd.Next(3))
                : Math.Min(free.Count, 3 + rnd.Next(4));
            Hangout h = new Hangout { Kind = kind, Center = center };
            List<Member> pick = free.Take(n).ToList();
            h.Crowd.AddRange(pick);
            if (kind == HangoutKind.Smoke)
            {
                h.TurnA = rnd.Next(2) == 0;              // weed or cigarettes
                for (int i = 0; i < pick.Count; i++)
                {
                    // Members are spread evenly on a 1.1 metre ring facing the middle. With four
                    // members, they stand at 0, 90, 180 and 270 degrees.
                    double ang = Math.PI * 2 * i / pick.Count;
                    Vector3 at = center + new Vector3((float)Math.Cos(ang) * 1.1f, (float)Math.Sin(ang) * 1.1f, 0);
                    Place(pick[i], at, center);
                    Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, pick[i].Ped,
                        h.TurnA ? "WORLD_HUMAN_SMOKING_POT" : "WORLD_HUMAN_SMOKING", 0, true);
                }
                return h;
            }
            if (kind == HangoutKind.Circle)
            {
                for (int i = 0; i < pick.Count; i++)
                {
                    double ang = Math.PI * 2 * i / pick.Count;
                    Vector3 at = center + new Vector3((float)Math.Cos(ang) * 1.5f,
                        (float)Math.Sin(ang) * 1.5f, 0);
                    Place(pick[i], at, center);
                    Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, pick[i].Ped,
                        CrowdScenarios[rnd.Next(CrowdScenarios.Length)], 0, true);
                }
                return h;
            }
            // The face-off only gets here with at least four free members, so pick[0] and pick[1]
            // exist. They stand 2.4 metres apart on the X axis, facing each other.
            h.A = pick[0];
            h.B = pick[1];
            Place(h.A, center + new Vector3(-1.2f, 0, 0), center + new Vector3(1.2f, 0, 0));
            Place(h.B, center + new Vector3(1.2f, 0, 0), center + new Vector3(-1.2f, 0, 0));
            for (int i = 2; i < pick.Count; i++)
            {
                // The cheerers from index 2 on form a 4 metre ring, turned by 0.4 radians. Max(1,
                // ...) guards the division when only the two fighters remain.
                double ang = Math.PI * 2 * (i - 2) / Math.Max(1, pick.Count - 2) + 0.4;
                Vector3 at = center + new Vector3((float)Math.Cos(ang) * 4f, (float)Math.Sin(ang) * 4f, 0);
                Place(pick[i], at, center);
                Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, pick[i].Ped,
                    CheerScenarios[rnd.Next(CheerScenarios.Length)], 0, true);
            }
            h.TurnA = true;
            // The first beat is scheduled six seconds after the build.
            h.NextBeat = Ui.Ui.Time + 6f;
            return h;
        }

        /// <summary>A turf car parked up, doors open, music on, a crowd at the side.</summary>
        Hangout MakeCarHangout(Session s, Gang gang, List<Member> free, Ped player)
        {
            Vehicle car = CurbCar(s, gang, player, false);
            if (car == null) return null;
            // The engine is turned on before the doors open, and Radio turns it on again.
            Function.Call(Hash.SET_VEHICLE_ENGINE_ON, car, true, true, false);
            // Door indices 0 to 3 open the four side doors.
            for (int d = 0; d < 4; d++)
                Function.Call(Hash.SET_VEHICLE_DOOR_OPEN, car, d, false, false);
            Hangout h = new Hangout { Kind = HangoutKind.Car, Car = car, Station = Stations[rnd.Next(Stations.Length)],
                Center = car.Position };
            // The crowd size is 3 to 5, capped at one less than the free count, so free[crowd] is
            // the member just past the crowd. With 4 free and a roll of 5, crowd is 3 and the DJ
            // is free[3].
            int crowd = Math.Min(free.Count - 1, 3 + rnd.Next(3));
            h.Dj = free[crowd];
            Function.Call(Hash.CLEAR_PED_TASKS_IMMEDIATELY, h.Dj.Ped);
            // Seat -1 puts the DJ in the driver's seat.
            Function.Call(Hash.SET_PED_INTO_VEHICLE, h.Dj.Ped, car, -1);
            Radio(h);
            // The crowd gathers around a point 3.2 metres off the car's right side.
            Vector3 gather = car.Position + car.RightVector * 3.2f;
            for (int i = 0; i < crowd; i++)
            {
                Member m = free[i];
                // Angles run from 0.15π to 0.85π, laid out along forward (2.6 m) and right (1.6
                // m). A crowd of three stands at 0.15π, 0.5π and 0.85π.
                double ang = Math.PI * (0.15 + 0.7 * i / Math.Max(1, crowd - 1));
                Vector3 at = gather + car.ForwardVector * (float)Math.Cos(ang) * 2.6f
                    + car.RightVector * (float)Math.Sin(ang) * 1.6f;
                Place(m, at, gather);
                h.Crowd.Add(m);
            }
            // The first crowd member is the rapper and gets no scenario here. The others cycle
            // through CrowdScenarios by index.
            h.Rapper = h.Crowd[0];
            for (int i = 1; i < h.Crowd.Count; i++)
                Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, h.Crowd[i].Ped,
                    CrowdScenarios[(i - 1) % CrowdScenarios.Length], 0, true);
            return h;
        }

        /// <summary>A turf car parked at the curb — near the player when asked,
        /// else somewhere out of sight in the set's zones.</summary>
        Vehicle CurbCar(Session s, Gang gang, Ped player, bool near)
        {
            Vector3 spot = Vector3.Zero;
            float heading = 0;
            // The loop stops as soon as a spot is set, after at most 12 tries. A node at the exact
            // origin would read as no spot.
            for (int a = 0; a < 12 && spot == Vector3.Zero; a++)
            {
                double ang = rnd.NextDouble() * Math.PI * 2;
                float dist = near ? 18f + (float)rnd.NextDouble() * SpawnNear
                    : 45f + (float)rnd.NextDouble() * 60f;
                Vector3 c = player.Position + new Vector3((float)Math.Cos(ang) * dist,
                    (float)Math.Sin(ang) * dist, 0);
                OutputArgument outp = new OutputArgument(), hdg = new OutputArgument();
                if (!Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING,
                    c.X, c.Y, c.Z, outp, hdg, 1, 3f, 0f)) continue;
                Vector3 node = outp.GetResult<Vector3>();
                if (!near && (!InZones(s.Zones, node) || Function.Call<bool>(Hash.IS_SPHERE_VISIBLE,
                    node.X, node.Y, node.Z, 4f))) continue;
                heading = hdg.GetResult<float>();
                // A direction is taken from the node heading, and the car is set 4.5 metres along
                // it from the node.
                Vector3 f = new Vector3((float)Math.Cos(heading * Math.PI / 180.0),
                    (float)Math.Sin(heading * Math.PI / 180.0), 0);
                spot = node + f * 4.5f;
            }
            // Returns null when no node passed within 12 tries.
            if (spot == Vector3.Zero) return null;
            // Assumes gang is non-null with vehicles, which UpdateHangout checks before offering a
            // car or market.
            Model model = ModelCatalog.ToModel(gang.Vehicles[rnd.Next(gang.Vehicles.Count)]);
            // Waits up to 1000 ms for the model and gives up if it does not load.
            if (!Spawn.Known(model) || !Spawn.Load(model, 1000, null)) return null;
            Vehicle car = Spawn.Vehicle(model, spot, heading, null);
            model.MarkAsNoLongerNeeded();
            if (car == null || !car.Exists()) return null;
            // The car is made persistent and added to the session's vehicles.
            car.IsPersistent = true;
            Function.Call(Hash.SET_VEHICLE_DIRT_LEVEL, car, 5f);
            Function.Call(Hash.SET_VEHICLE_CUSTOM_PRIMARY_COLOUR, car, gang.R, gang.G, gang.B);
            s.Vehicles.Add(car);
            return car;
        }

        /// <summary>Spawn a prop, pin it in place, register it on the build for cleanup.</summary>
        Prop PlaceProp(Hangout h, string model, Vector3 at, float heading)
        {
            Model m = new Model(model);
            // Returns null for an unknown or unloaded model, and the build carries on without that
            // prop.
            if (!Spawn.Known(m) || !Spawn.Load(m, 1000, null)) return null;
            Prop p = Spawn.Prop(m, at, false, true, null);
            m.MarkAsNoLongerNeeded();
            if (p == null || !p.Exists()) return null;
            p.Heading = heading;
            p.IsPersistent = true;
            // The prop is frozen so bumps do not move it.
            Function.Call(Hash.FREEZE_ENTITY_POSITION, p, true);
            h.Props.Add(p);
            return p;
        }

        /// <summary>The block party — a BBQ grill, a boombox playing a station
        /// and a cooler; one member works the grill, the rest stand around.</summary>
        Hangout MakeParty(Session s, List<Member> free, Ped player, bool near)
        {
            Vector3 spot;
            if (!FootSpot(s, player, out spot, near)) return null;
            Hangout h = new Hangout { Kind = HangoutKind.Party, Center = spot, Station = Stations[rnd.Next(Stations.Length)] };
            // A random heading sets how the whole layout is turned.
            float heading = (float)rnd.NextDouble() * 360f;
            Prop grill = PlaceProp(h, "prop_bbq_5", spot, heading);
            double rad = heading * Math.PI / 180.0;
            // The forward vector is (-sin, cos) of the heading, and right is perpendicular to it.
            // The boombox sits 3.2 metres ahead and 1.4 metres right, turned back toward the
            // grill. The cooler sits behind and to the left.
            Vector3 fwd = new Vector3((float)-Math.Sin(rad), (float)Math.Cos(rad), 0);
            Vector3 right = new Vector3(fwd.Y, -fwd.X, 0);
            Prop box = PlaceProp(h, "prop_boombox_01", spot + fwd * 3.2f + right * 1.4f, heading + 180);
            PlaceProp(h, "prop_coolbox_01", spot - fwd * 2.4f - right * 1.6f, heading);
            if (box != null)
            {
                // A single shared BoomboxEmitter is linked to this box. UpdateHangout only offers
                // a party when none exists in any session.
                Function.Call(Hash.LINK_STATIC_EMITTER_TO_ENTITY, BoomboxEmitter, box);
                Function.Call(Hash.SET_EMITTER_RADIO_STATION, BoomboxEmitter, h.Station);
                Function.Call(Hash.SET_STATIC_EMITTER_ENABLED, BoomboxEmitter, true);
                // Music is flagged only when the boombox actually spawned.
                h.Music = true;     // the boombox carries the set music
            }
            // The party takes 4 to 7 members, capped by the free count. crowd[0] is the chef.
            int n = Math.Min(free.Count, 4 + rnd.Next(4));
            List<Member> crowd = free.Take(n).ToList();
            h.Crowd.AddRange(crowd);
            Member chef = crowd[0];
            Vector3 grillSide = spot - fwd * 0.9f;
            Place(chef, grillSide, spot);
            // The BBQ scenario needs the grill. Without it, the chef just stands.
            if (grill != null)
                Function.Call(Hash.TASK_START_SCENARIO_AT_POSITION, chef.Ped, "PROP_HUMAN_BBQ",
                    grillSide.X, grillSide.Y, grillSide.Z, (spot - grillSide).ToHeading(), 0, true, false);
            else
                Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, chef.Ped, "WORLD_HUMAN_STAND_IMPATIENT", 0, true);
            for (int i = 1; i < crowd.Count; i++)
            {
                // Guests stand 3 to 4.5 metres out. Starting at index 1 leaves slot 0 empty. With
                // four people, guests sit near 90, 180 and 270 degrees, each plus 0.3 radians.
                double ang = Math.PI * 2 * i / crowd.Count + 0.3;
                float d = 3f + (float)rnd.NextDouble() * 1.5f;
                Vector3 at = spot + new Vector3((float)Math.Cos(ang) * d, (float)Math.Sin(ang) * d, 0);
                Place(crowd[i], at, spot);
                Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, crowd[i].Ped,
                    CrowdScenarios[rnd.Next(CrowdScenarios.Length)], 0, true);
            }
            return h;
        }

        /// <summary>The block market — a turf car with the trunk open, the
        /// seller behind it and a guard or two at the side; a blip marks the
        /// seller.</summary>
        Hangout MakeMarket(Session s, Gang gang, List<Member> free, Ped player, bool near)
        {
            Vehicle car = CurbCar(s, gang, player, near);
            if (car == null) return null;
            // Door index 5 is the trunk.
            Function.Call(Hash.SET_VEHICLE_DOOR_OPEN, car, 5, false, false);   // the trunk
            Hangout h = new Hangout { Kind = HangoutKind.Market, Car = car, Center = car.Position };
            // The car's length is the model's max Y minus its min Y. The seller stands half a
            // length plus one metre behind the centre.
            float len = car.Model.Dimensions.Item2.Y - car.Model.Dimensions.Item1.Y;
            Vector3 behind = car.Position - car.ForwardVector * (len / 2f + 1f);
            // Two or three members are taken, capped by the free count.
            int crew = Math.Min(free.Count, 2 + rnd.Next(2));
            List<Member> folk = free.Take(crew).ToList();
            h.Crowd.AddRange(folk);
            Member seller = folk[0];
            // The seller faces away from the car, toward the street.
            Place(seller, behind, behind - car.ForwardVector * 3f);
            Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, seller.Ped, "WORLD_HUMAN_STAND_IMPATIENT", 0, true);
            for (int i = 1; i < folk.Count; i++)
            {
                // The first guard stands 2.2 metres to the right and the second 2.2 metres to the
                // left, each 0.6 metres toward the car.
                Vector3 at = behind + car.RightVector * (i == 1 ? 2.2f : -2.2f) + car.ForwardVector * 0.6f;
                Place(folk[i], at, at - car.ForwardVector * 3f);
                Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, folk[i].Ped,
                    i == 1 ? "WORLD_HUMAN_GUARD_STAND" : "WORLD_HUMAN_SMOKING", 0, true);
            }
            h.Rapper = seller;
            // The stall records the gang and the seller ped, and is stocked right away.
            h.Stall = new MarketStall { GangId = s.GangId, Seller = seller.Ped };
            StockMarket(h.Stall);
            h.Blip = seller.Ped.AddBlip();              // find the vendor
            h.Blip.Sprite = BlipSprite.GunCar;
            h.Blip.Color = BlipColor.Yellow;
            h.Blip.Scale = 1;
            h.Blip.IsShortRange = false;
            h.Blip.Name = Loc.T("mk.title");
            return h;
        }

        void StockMarket(MarketStall st)
        {
            // piece goods
            foreach (ItemDef it in ItemCatalog.All.Where(d => d.Category != ItemCategory.Gang && d.Price > 0)
                .OrderBy(_ => rnd.Next()).Take(6))
                st.Goods.Add(new MarketOffer { ItemId = it.Id,
                    Price = Math.Max(5, it.Price * S.MarketPricePct / 100), Left = 1 + rnd.Next(3) });
            // surplus guns
            foreach (GTA.WeaponHash w in CheapGuns.Where(w => Function.Call<bool>(Hash.IS_WEAPON_VALID, w))
                .OrderBy(_ => rnd.Next()).Take(2))
                st.Goods.Add(new MarketOffer { Weapon = w,
                    Price = Math.Max(50, Traders.WeaponPrice(w) * S.MarketPricePct / 300 / 50 * 50), Left = 1 });
        }

        /// <summary>
        /// Expects h.Car to exist. The engine has to run for the radio to play, and loud mode
        /// raises the volume outside the car.
        /// </summary>
        static void Radio(Hangout h)
        {
            Vehicle car = h.Car;
            Function.Call(Hash.SET_VEHICLE_ENGINE_ON, car, true, true, false);
            Function.Call(Hash.SET_VEHICLE_RADIO_ENABLED, car, true);
            Function.Call(Hash.SET_VEHICLE_RADIO_LOUD, car, true);
            Function.Call(Hash.SET_VEH_RADIO_STATION, car, h.Station);
        }

        static void ShutCar(Hangout h)
        {
            // Runs only once per hangout. The flag is set before the existence check, so a
            // vanished car still counts as shut.
            if (h.Shut) return;
            h.Shut = true;
            if (h.Car == null || !h.Car.Exists()) return;
            Function.Call(Hash.SET_VEHICLE_DOORS_SHUT, h.Car, false);
            Function.Call(Hash.SET_VEHICLE_RADIO_LOUD, h.Car, false);
        }

        /// <summary>
        /// A member counts here only if set, alive in both records, still existing and not
        /// provoking.
        /// </summary>
        static bool Fine(Member m) => m != null && !m.Dead && m.Ped.Exists() && !m.Ped.IsDead && !m.Provoker;

        bool PlayGesture(Ped p, string[] set)
        {
            // The dictionary is requested on every call. Until it loads, this returns false and
            // plays nothing, so callers simply try again later.
            Function.Call(Hash.REQUEST_ANIM_DICT, GestureDict);
            if (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, GestureDict)) return false;
            Function.Call(Hash.TASK_PLAY_ANIM, p, GestureDict, set[rnd.Next(set.Length)],
                4f, -4f, -1, 0, 0f, false, false, false);
            return true;
        }

        void TickHangout(Session s, Hangout h, Ped player)
        {
            // A hangout is counted in stats once, the first time the player comes within 14 metres
            // of its centre.
            if (!h.Seen && h.Center.DistanceTo(player.Position) < 14f)
            {
                h.Seen = true;
                if (h.Kind == HangoutKind.Battle) Stats.Add("hang.battle", 1L);
                Stats.Add("hang.any", 1L);
            }
            // Each kind has its own tick. Unknown kinds do nothing.
            switch (h.Kind)
            {
                case HangoutKind.Car: TickCar(h, player); return;
                case HangoutKind.Smoke: TickSmoke(h, player); return;
                case HangoutKind.Battle: TickBattle(h, player); return;
                case HangoutKind.Circle: TickCircle(h, player); return;
                case HangoutKind.Party: TickParty(h, player); return;
                case HangoutKind.Market: TickMarket(h, player); return;
                default: return;
            }
        }
    }
}

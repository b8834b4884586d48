using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using StreetsOfLS.Core;
using StreetsOfLS.Ui;

namespace StreetsOfLS.Gangs
{
    public partial class GangAi
    {
        /// <summary>
        /// True only for a living member of a rival gang's session that is hostile or at war, or of
        /// a rival squad that is hostile to the player or targeting the player's gang. Members
        /// flagged Dead never count, even while their ped still exists.
        /// </summary>
        bool IsHostileFighter(Ped t)
        {
            foreach (var s in sessions.Values)
                if ((s.Alert == Alert.Hostile || s.WarMode) && s.GangId != S.MyGangId
                    && s.Members.Any(m => !m.Dead && m.Ped.Handle == t.Handle))
                    return true;
            foreach (var k in squads)
                if (k.GangId != S.MyGangId && (k.HostileToPlayer || k.TargetGang == S.MyGangId)
                    && k.Members.Any(m => !m.Dead && m.Ped.Handle == t.Handle))
                    return true;
            return false;
        }

        /// <summary>Hand-mate AI must stand down while we drive a car: it keeps issuing
        /// combat tasks that abort the SetPedIntoVehicle warp and leave the player in the
        /// driver's chair with nobody in the passenger seat.</summary>
        public void SuspendCompanions(Ped leader)
        {
            // A copy is iterated, and dead or missing companions are skipped and never enter
            // suspended.
            foreach (var m in companions.ToList())
            {
                if (!m.Ped.Exists() || m.Ped.IsDead) continue;
                // Taken out of the leader's group here; ResumeCompanions adds them back.
                if (leader.PedGroup.Contains(m.Ped)) leader.PedGroup.Remove(m.Ped);
                Function.Call(Hash.CLEAR_PED_TASKS, m.Ped);
                // Held where they stand until the leader resumes them.
                Function.Call(Hash.TASK_GUARD_CURRENT_POSITION, m.Ped, 10f, 10f, true);
                suspended.Add(m);
            }
        }

        public void ResumeCompanions(Ped leader)
        {
            foreach (var m in suspended)
            {
                // Companions dismissed while suspended are skipped, as are dead or despawned ones.
                // suspended is emptied either way.
                if (!m.Ped.Exists() || m.Ped.IsDead || !companions.Contains(m)) continue;
                Function.Call(Hash.CLEAR_PED_TASKS, m.Ped);
                leader.PedGroup.Add(m.Ped, false);
                m.Ped.NeverLeavesGroup = true;
            }
            suspended.Clear();
        }

        /// <summary>
        /// Dismisses every companion without a goodbye.
        /// </summary>
        public void DismissAll()
        {
            // A copy is iterated so the loop stays valid if Dismiss changes companions.
            foreach (var m in companions.ToList()) Dismiss(m, sayBye: false);
        }

        Session Start(Zone zone)
        {
            var s = new Session
            {
                District = zone.District,
                GangId = zone.Gang,
                Zones = gw.Map.DistrictZones(zone.District)
            };
            int fighters = gw.Map.Fighters(s.District);
            s.Total = fighters;
            // Total starts as the district's full fighter count; in a war it is capped by the raid
            // count.
            var war = gw.Wars.WarIn(s.District);
            // War mode: the owning gang answers with only part of its strength.
            if (war != null)
            {
                s.WarMode = true;
                s.Total = Math.Min(fighters, Difficulty.RaidCount(rnd));
            }
            var gang = S.Find(s.GangId);
            // Parked vehicles appear only outside a war and only for a gang with vehicles:
            // rnd.Next(1, 4) gives 1 to 3.
            s.VehiclesToPark = gang != null && gang.Vehicles.Count > 0 && war == null
                ? rnd.Next(1, 4) : 0;
            // PatrolCars is clamped to 0..4, so rnd.Next(1, patrol + 1) gives 1..patrol. For
            // example, 7 gives 1 to 4 and 0 gives none.
            int patrol = Math.Max(0, Math.Min(4, S.PatrolCars));
            s.PatrolsToSpawn = gang != null && gang.Vehicles.Count > 0 && war == null && patrol > 0
                ? rnd.Next(1, patrol + 1) : 0;
            float area = s.Zones.Sum(z => z.Area);
            // Every fighter gets an area-weighted point up front. Sessions are keyed by district,
            // so this replaces any earlier session there.
            for (int i = 0; i < s.Total; i++)
                s.Pending.Add(new PendingSpawn { Point = RandomPoint(s.Zones, area) });
            sessions[s.District] = s;
            SetAttitude(s.GangId, s.GangId == S.MyGangId ? Relationship.Respect : Relationship.Neutral);
            // When the player's gang is the attacker, the defenders are hostile from the first
            // spawn.
            if (war != null && war.Attacker == S.MyGangId) GoHostile(s);
            Log.Write($"District {s.District} ({s.GangId}): {s.Total} members, {s.Zones.Count} zones.");
            return s;
        }

        /// <summary>
        /// A point chosen by AREA, not per zone, so small zones do not collect most of a
        /// district's members. The chosen cell is the one the roll falls into.
        /// </summary>
        GTA.Math.Vector2 RandomPoint(List<Zone> zones, float totalArea)
        {
            // Example: zone areas 100 and 300 give a total of 400. A roll of 250 passes the first
            // zone (leaving 150) and lands in the second. The last zone is the default for a roll
            // that lands at the very end.
            float roll = (float)rnd.NextDouble() * totalArea;
            var chosen = zones[zones.Count - 1];
            foreach (var z in zones)
            {
                if (roll < z.Area) { chosen = z; break; }
                roll -= z.Area;
            }
            // There is a 5-unit margin inside each edge. The span is at least 1, so a zone
            // narrower than 11 units yields a point past its far edge. InDistrict then rejects
            // that point.
            return new GTA.Math.Vector2(
                chosen.X1 + 5 + (float)rnd.NextDouble() * Math.Max(1, chosen.X2 - chosen.X1 - 10),
                chosen.Y1 + 5 + (float)rnd.NextDouble() * Math.Max(1, chosen.Y2 - chosen.Y1 - 10));
        }

        void SpawnPending(Session s, Ped player)
        {
            // One shared timer throttles all sessions, and at most one member spawns per call.
            if (s.Pending.Count == 0 || Ui.Ui.Time < nextSpawn) return;
            bool hunt = s.Alert == Alert.Hostile || s.WarMode;
            nextSpawn = Ui.Ui.Time + (hunt ? 1.5f : 0.15f);
            var playerPoint = new GTA.Math.Vector2(player.Position.X, player.Position.Y);
            PendingSpawn pending;
            if (hunt)
            {
                // Oldest first, with a fresh point near the player each time.
                pending = s.Pending[0];
                // A failed search returns without counting an attempt, so the oldest pending stays
                // first for the next tick.
                if (!NearPoint(s, playerPoint, out pending.Point)) return;
            }
            else
            {
                // Outside a fight only stored points already in the SpawnNear..SpawnFar ring
                // qualify. Others wait until the player moves near them.
                pending = s.Pending.FirstOrDefault(p =>
                {
                    float d = p.Point.DistanceTo(playerPoint);
                    return d <= SpawnFar && d >= SpawnNear;
                });
            }
            if (pending == null) return;
            var pos = FindGround(pending.Point, player.Position.Z);
            // Re-checked against the player after the ground scan, so a fighter is never
            // spawned right on top of them.
            Ped ped = pos != Vector3.Zero && InDistrict(s, pos)
                && pos.DistanceTo(player.Position) >= SpawnNear
                ? CreateMember(s, pos) : null;
            // Try again at another point before declaring the zone unspawnable, so
            // one bad coordinate cannot itself leave a block empty.
            if (ped == null)
            {
                // After six failed tries the spawn is dropped and Total shrinks with it. Otherwise
                // the spawn gets a new area-weighted point.
                if (++pending.Attempts >= 6)
                {
                    s.Pending.Remove(pending);
                    s.Total--;
                }
                else pending.Point = RandomPoint(s.Zones, s.Zones.Sum(z => z.Area));
                return;
            }
            s.Pending.Remove(pending);
        }

        /// <summary>
        /// A point in this session's zones within spawning range of the player.
        /// </summary>
        bool NearPoint(Session s, GTA.Math.Vector2 player, out GTA.Math.Vector2 point) => NearPoint(s.Zones, player, out point);
        bool NearPoint(List<Zone> zones, GTA.Math.Vector2 player, out GTA.Math.Vector2 point)
        {
            // Example: SpawnFar 200 gives outer 164 and inner min(50, 82) = 50.
            float outer = SpawnFar * 0.82f;
            float inner = Math.Min(50f, outer * 0.5f);

            // Only zones that reach into the outer radius around the player are sampled.
            var near = zones.Where(z =>
            {
                // This is the distance from the player to the rectangle along each axis, zero when
                // the player lies within that axis span.
                float dx = Math.Max(0, Math.Max(z.X1 - player.X, player.X - z.X2));
                float dy = Math.Max(0, Math.Max(z.Y1 - player.Y, player.Y - z.Y2));
                return dx * dx + dy * dy <= outer * outer;
            }).ToList();
            // When no zone reaches the outer radius, all zones are sampled, and the final check
            // usually fails.
            if (near.Count == 0) near = zones;
            float area = near.Sum(z => z.Area);
            for (int t = 0; t < 20; t++)
            {
                point = RandomPoint(near, area);
                float dist = point.DistanceTo(player);
                if (dist >= inner && dist <= outer) return true;
            }
            // Past twenty tries any point between SpawnNear and SpawnFar is accepted.
            point = RandomPoint(near, area);
            float d = point.DistanceTo(player);
            // The last try is judged against the wider SpawnNear..SpawnFar ring. On false, point
            // still holds a value.
            return d >= SpawnNear && d <= SpawnFar;
        }

        /// <summary>
        /// Walkable ground for a spawn point, probed from the player's own height rather
        /// than from high above, then held close to the level of the nearest road.
        /// </summary>
        internal static Vector3 FindGround(GTA.Math.Vector2 p, float hintZ)
        {
            var on = new OutputArgument();
            // The node search starts at the player's height, so a road on another level near the
            // same spot is less likely to win.
            bool hit = Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE, p.X, p.Y, hintZ, on, 0, 3f, 0f);
            // No road node, or one far from the probe: fall back to open ground.
            var flat = hit ? on.GetResult<Vector3>() : Vector3.Zero;
            // A road node more than 120 units away in 2D is treated as no road.
            if (!hit || new GTA.Math.Vector2(flat.X, flat.Y).DistanceTo(p) > 120f) return OpenGround(p);
            // A metre above the road level.
            var around = new Vector3(p.X, p.Y, flat.Z + 1f);
            // Pavement first, then any safe ground, each held near the road's height.
            if (StreetLevel(around, true, SafePavement, flat.Z, out var c)
             || StreetLevel(around, false, SafeAny, flat.Z, out c)) return c;
            // Otherwise plain ground, if it lies close to the road's height.
            var got = new OutputArgument();
            if (Function.Call<bool>(Hash.GET_GROUND_Z_FOR_3D_COORD, p.X, p.Y, flat.Z + 2f, got, false, false))
            {
                float pz = got.GetResult<float>();
                if (Math.Abs(pz - flat.Z) < 4f) return new Vector3(p.X, p.Y, pz);
            }
            // Vector3.Zero means no ground was found; SpawnPending checks for it.
            return Vector3.Zero;
        }

        /// <summary>
        /// A point with no road nearby: the ground is probed from above and the height is
        /// still checked against a safe ped coordinate.
        /// </summary>
        static Vector3 OpenGround(GTA.Math.Vector2 p)
        {
            var on = new OutputArgument();
            // Probed from 1000 units up, so the highest surface is found.
            if (!Function.Call<bool>(Hash.GET_GROUND_Z_FOR_3D_COORD, p.X, p.Y, 1000f, on, false, false)) return Vector3.Zero;
            var c = new Vector3(p.X, p.Y, on.GetResult<float>() + 1f);
            // The safe coordinate must lie within 4 units of the ground point plus one.
            if (!SafeCoord(c, false, SafeAny, out var s) || Math.Abs(s.Z - c.Z) >= 4f) return Vector3.Zero;
            return s;
        }

        /// <summary>One probe attempt: the safe coordinate is kept only if it lies close to
        /// the street's height.</summary>
        static bool StreetLevel(Vector3 probe, bool onPavement, int flags, float streetZ, out Vector3 result)
            => SafeCoord(probe, onPavement, flags, out result) && result.Z - streetZ < MaxAboveStreet
                && streetZ - result.Z < 10f;

        /// <summary>A safe coordinate for a ped near the probe.</summary>
        static bool SafeCoord(Vector3 probe, bool onSidewalk, int flags, out Vector3 result)
        {
            var o = new OutputArgument();
            bool hit = Function.Call<bool>(Hash.GET_SAFE_COORD_FOR_PED, probe.X, probe.Y, probe.Z, onSidewalk, o, flags);
            result = hit ? o.GetResult<Vector3>() : Vector3.Zero;
            return hit;
        }

        /// <summary>Inside one of the session's zones.</summary>
        static bool InDistrict(Session s, Vector3 p) => InZones(s.Zones, p);

        /// <summary>
        /// The predicate spawning is judged against: one or more rectangles, 2D only.
        /// </summary>
        internal static bool InZones(List<Zone> zones, Vector3 p)
            => zones.Any(z => z.Contains(p.X, p.Y));

        Ped CreateMember(Session s, Vector3 pos)
        {
            var gang = S.Find(s.GangId);
            // Returns null with no member added when the gang is unknown or the spawn fails.
            if (gang == null) return null;
            var ped = SpawnGangPed(gang, pos);
            if (ped == null) return null;

            var m = new Member { Ped = ped };
            s.Members.Add(m);
            if (s.GangId != S.MyGangId) EnemyBlip(m, S.Find(s.GangId));
            else FriendlyBlip(m);

            // A new member joins the session's current state: attacking, fighting hated targets,
            // or idling.
            if (s.Alert == Alert.Hostile) Attack(m);
            else if (s.WarMode) FightHated(m.Ped);
            else Idle(m);
            return ped;
        }

        /// <summary>Shared spawn of a gang ped: model from the gang's pool, collision,
        /// settling, gang setup and the armory bonus for the player's gang.</summary>
        internal Ped SpawnGangPed(Gang gang, Vector3 pos)
        {
            var model = PickModel(gang);
            if (model == null) return null;
            Function.Call(Hash.REQUEST_COLLISION_AT_COORD, pos.X, pos.Y, pos.Z);
            var ped = Core.Spawn.Ped(model.Value, pos, (float)rnd.NextDouble() * 360f);
            // Only the model request is released; the ped that was created keeps its model.
            model.Value.MarkAsNoLongerNeeded();
            if (ped == null || !ped.Exists()) return null;
            // The ped is checked by Settle until SettleSeconds have passed.
            settling.Add((ped, Ui.Ui.Time + SettleSeconds));
            SetupGangPed(ped, gang);
            if (gang.Id == S.MyGangId && gw.Holdings.Has(pos, "armory")) { ped.Weapons.Give(rnd.Next(2) == 0 ? WeaponHash.CarbineRifle : WeaponHash.AssaultSMG, 300, true, true); ped.Armor = 60; }
            return ped;
        }

        /// <summary>
        /// Walkable ground under a spawn is checked only at its coordinates; this
        /// lowers any fighter still standing above the ground back to it.
        /// Skips vehicle-bound, ragdolling, falling, climbing and jumping peds.
        /// </summary>
        void Settle(Ped player)
        {
            // Runs every half second. The loop goes backward so RemoveAt does not skip entries.
            if (settling.Count == 0 || Ui.Ui.Time < nextSettle) return;
            nextSettle = Ui.Ui.Time + 0.5f;
            var d = new OutputArgument();
            for (int i = settling.Count - 1; i >= 0; i--)
            {
                var (ped, until) = settling[i];
                if (!ped.Exists() || ped.IsDead || Ui.Ui.Time > until) { settling.RemoveAt(i); continue; }
                if (ped.IsInVehicle() || ped.IsRagdoll || ped.IsFalling || ped.IsClimbing || ped.IsJumping) continue;
                if (Function.Call<float>(Hash.GET_ENTITY_HEIGHT_ABOVE_GROUND, ped) < StandingHeight) continue;
                var pos = ped.Position;
                if (!Function.Call<bool>(Hash.GET_GROUND_Z_FOR_3D_COORD, pos.X, pos.Y, pos.Z + 0.5f, d, false, false)) continue;
                float z = d.GetResult<float>();
                // A ped is lowered only when it stands between StandingHeight and 6 units above
                // the ground found. A larger gap is left alone.
                if (pos.Z - z < StandingHeight || pos.Z - z > 6f) continue;
                ped.Position = new Vector3(pos.X, pos.Y, z);
            }
        }

        /// <summary>Shared member setup: persistence, outfit, the gang weapon set with
        /// the occasional heavy carrier, and the AI attributes that make firefights
        /// cross a block instead of dissolving into a push-in with fists.</summary>
        internal void SetupGangPed(Ped ped, Gang gang, bool keepLook = false)
        {
            // With keepLook set, the existing outfit and props are kept.
            if (!keepLook)
            {
                Function.Call(Hash.SET_PED_RANDOM_COMPONENT_VARIATION, ped, 0);
                Function.Call(Hash.SET_PED_RANDOM_PROPS, ped);
            }
            ped.IsPersistent = true;
            ped.RelationshipGroup = Group(gang.Id);
            var loadout = Lore.Loadouts.TryGetValue(gang.Id, out var lo) ? lo : Lore.DefaultLoadout;
            // Federals are armed by Federals.Arm, and the gang loadout is not used for them.
            if (gang.Id == "feds") Federals.Arm(ped, rnd);
            else if (Difficulty.HeavyWeapons && rnd.Next(100) < HeavyShare) GiveHeavy(ped);
            else ped.Weapons.Give(PickLoadoutWeapon(loadout), 250, false, true);
            // Next's upper bound is exclusive, so accuracy is 20 to 44.
            ped.Accuracy = rnd.Next(20, 45);
            float hp = gw.Politics.FighterHealthMul(gang.Id);
            // Health is changed only for a multiplier more than 1% from one, with a floor of 110.
            // Example: max health 200 at 0.5 gives 100, raised to 110.
            if (Math.Abs(hp - 1) > 0.01f)
            {
                int h = Math.Max(110, (int)(ped.MaxHealth * hp));
                Function.Call(Hash.SET_PED_MAX_HEALTH, ped, h);
                Function.Call(Hash.SET_ENTITY_HEALTH, ped, h);
            }
            Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, ped, 46, true);
            Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, ped, 5, true);
            Function.Call(Hash.SET_PED_COMBAT_ABILITY, ped, 1);
        }

        /// <summary>
        /// One loadout weapon per fighter. A melee weapon is picked only one time in eight,
        /// or when the set offers nothing else; a set with neither yields a pistol.
        /// </summary>
        WeaponHash PickLoadoutWeapon(WeaponHash[] set)
        {
            var melee = set.Where(w => Function.Call<int>(Hash.GET_WEAPONTYPE_GROUP, w) == MeleeGroup).ToArray();
            var ranged = set.Where(w => Function.Call<int>(Hash.GET_WEAPONTYPE_GROUP, w) != MeleeGroup).ToArray();
            // Example: a set of two ranged weapons and one melee weapon gives the melee weapon one
            // time in eight.
            if (melee.Length > 0 && (ranged.Length == 0 || rnd.Next(8) == 0))
                return melee[rnd.Next(melee.Length)];
            return ranged.Length > 0 ? ranged[rnd.Next(ranged.Length)] : WeaponHash.Pistol;
        }

        /// <summary>A heavy weapon and a sidearm, decided at spawn. At most one fighter
        /// at a time also carries one of the heaviest weapons.</summary>
        void GiveHeavy(Ped ped)
        {
            ped.Weapons.Give(HeavyLoadout[rnd.Next(HeavyLoadout.Length)], 400, false, true);
            ped.Weapons.Give(WeaponHash.Pistol, 100, false, false);
            // A new heaviest-weapon carrier is chosen only when none is alive, with a 25% chance
            // per heavy fighter.
            if ((heavyCarrier == null || !heavyCarrier.Exists() || heavyCarrier.IsDead) && rnd.Next(100) < 25)
            {
                ped.Weapons.Give(Heaviest[rnd.Next(Heaviest.Length)], 12, true, true);
                heavyCarrier = ped;
            }
        }

        /// <summary>
        /// An idle member out of combat is put back to work: it fights hated targets nearby,
        /// or, when chasing a player who is out of range, heads for the player.
        /// </summary>
        void Rouse(Member m, Ped player, bool chasePlayer)
        {
            // Each member is checked at most every four seconds.
            float now = Ui.Ui.Time;
            if (now < m.RouseAt) return;
            // The timer is set before the other checks, so a skipped member also waits four
            // seconds.
            m.RouseAt = now + 4f;
            var ped = m.Ped;
            if (ped == null || !ped.Exists() || ped.IsDead || ped.IsInVehicle() || ped.IsRagdoll || ped.IsGettingUp) return;
            if (Function.Call<bool>(Hash.IS_PED_IN_COMBAT, ped.Handle, 0)) return;
            // A member still moving faster than 0.6 is left to its current task.
            if (ped.Velocity.Length() > 0.6f) return;
            float d = ped.Position.DistanceTo(player.Position);
            // A member fights where it stands when not chasing or when within 90 m of the
            // player. Otherwise it goes to the player.
            if (!chasePlayer || d < 90f) { FightHated(ped); return; }
            Function.Call(Hash.TASK_GO_TO_ENTITY, ped, player, -1, 30f, 3f, 1073741824, 0);
        }

        /// <summary>Fights any hated target within 250 units of the ped.</summary>
        internal static void FightHated(Ped ped)
        {
            Function.Call(Hash.TASK_COMBAT_HATED_TARGETS_AROUND_PED, ped, 250f, 0);
        }

        /// <summary>Puts a district's session into war mode and sets its living
        /// members on hated targets.</summary>
        public void EngageDefenders(int district)
        {
            var s = SessionFor(district);
            // Calling this again on a session already at war does nothing.
            if (s == null || s.WarMode) return;
            s.WarMode = true;
            foreach (var m in s.Members.Where(m => !m.Dead)) FightHated(m.Ped);
        }

        /// <summary>Turns the district's session hostile at once.</summary>
        public void MakeHostile(int district)
        {
            var s = SessionFor(district);
            if (s != null) GoHostile(s);
        }

        internal Gang GangOf(string id) => id == "feds" ? Federals.Gang : S.Find(id);

        /// <summary>
        /// A district given away outright releases whatever fight the old owner was holding
        /// there.
        /// </summary>
        public void ReleaseDistrict(int district)
        {
            var s = SessionFor(district);
            if (s != null) Release(s);
        }

        Model? PickModel(Gang gang)
        {
            var pool = gang.Skins.Count == 0
                ? ((IEnumerable<string>)Lore.DefaultGangs().FirstOrDefault(g => g.Id == gang.Id)?.Skins
                    ?? new List<string> { "g_m_y_strpunk_01", "g_m_y_strpunk_02" })
                : gang.Skins;
            // Skins are tried in random order, and the first known ped model that loads is used.
            // Returns null when none load.
            foreach (var skin in pool.OrderBy(_ => rnd.Next()))
            {
                var hash = ModelCatalog.ToModel(skin);
                if (!Core.Spawn.Known(hash) || !hash.IsPed) continue;
                if (Core.Spawn.Load(hash)) return hash;
            }
            return null;
        }

        void Idle(Member m)
        {
            if (m.Ped.IsInVehicle())
            {
                var v = m.Ped.CurrentVehicle;
                // Only the driver is set cruising; passengers keep their tasks.
                if (v.Driver != null && v.Driver.Handle == m.Ped.Handle) Cruise(m.Ped, v);
                return;
            }
            Function.Call(Hash.CLEAR_PED_TASKS, m.Ped);
            if (rnd.NextDouble() < 0.5)
                Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, m.Ped, Scenarios[rnd.Next(Scenarios.Length)], 0, true);
            else
            {
                var c = m.Ped.Position;
                Function.Call(Hash.TASK_WANDER_IN_AREA, m.Ped, c.X, c.Y, c.Z, 25f, 3f, 6f);
            }
        }

        void UpdateMembers(Session s, Ped player)
        {
            foreach (var m in s.Members)
            {
                if (m.Dead) continue;
                if (!m.Ped.Exists() || m.Ped.IsDead)
                {
                    // Dead is set first so each death is handled once. A despawned ped drains
                    // resources but credits no one.
                    m.Dead = true;
                    m.Blip?.Delete(); m.Blip = null;
                    if (m.Ped.Exists() && KilledBy(m.Ped, player))
                    {
                        s.KilledByPlayer++;
                        gw.Politics.OnPlayerKilledFighter(s.GangId);
                        gw.Streaks.OnKill(s.GangId, s.District);
                    }
                    else if (m.Ped.Exists()) CreditCompanion(m.Ped);
                    if (s.GangId != S.MyGangId && m.Ped.Exists()) gw.Graffiti.OnEnemyDown(m.Ped);
                    DrainForDeath(s);
                    // Only a rival session that is not yet hostile turns hostile on a player kill.
                    if (s.GangId != S.MyGangId && s.Alert != Alert.Hostile && m.Ped.Exists() && KilledBy(m.Ped, player))
                        GoHostile(s);
                    if (m.Ped.Exists()) m.Ped.MarkAsNoLongerNeeded();
                }
                else if (s.GangId != S.MyGangId && s.Alert != Alert.Hostile && m.Ped.HasBeenDamagedBy(player))
                    GoHostile(s);
            }
            if (s.Alert == Alert.Hostile || s.WarMode)
                foreach (var m in s.Members.Where(m => !m.Dead)) Rouse(m, player, s.GangId != S.MyGangId && s.Alert == Alert.Hostile);

            // Shooting turns a gang that is not friendly to the player hostile, when its
            // session is the active one or one of its members stands within 60 units.
            if (s.GangId != S.MyGangId && s.Alert != Alert.Hostile && !s.WarMode && player.IsShooting
                && !FriendlyToPlayer(s.GangId))
            {
                if (s == Active || s.Members.Any(m => !m.Dead && m.Ped.Position.DistanceTo(player.Position) < 60f))
                    GoHostile(s);
            }
        }

        const float DeathDrainTotal = 35f;

        void DrainForDeath(Session s)
        {
            // Example: KillDrainX100 of 100 and MaxFighters of 35 give 1 per death. At 50 it is
            // 0.5, so one resource goes every second death, and the fraction carries in
            // DeathDrain.
            float amount = S.KillDrainX100 / 100f * DeathDrainTotal / Difficulty.MaxFighters
                * (s.GangId == S.MyGangId ? gw.Holdings.DrainFactor(s.District) : 1f);
            s.DeathDrain += amount;
            int whole = (int)s.DeathDrain;
            if (whole <= 0) return;
            s.DeathDrain -= whole;
            // The whole part is consumed even when the district has changed owner, but resources
            // drop only for the session's gang.
            if (gw.Map.DistrictOwner(s.District) == s.GangId)
                gw.Map.AdjustResources(s.District, -whole);
        }

        void CreditCompanion(Ped victim)
        {
            var killer = victim.Killer;
            if (killer == null || !killer.Exists()) return;
            var friend = companions.FirstOrDefault(x =>
                x.Ped.Exists() && x.Ped.Handle == killer.Handle);
            // Only companions with a FriendId are credited.
            if (friend?.FriendId != null) gw.Crew.OnKill(friend.FriendId, friend.Ped);
        }

        /// <summary>
        /// Killed by the player, either directly or by the vehicle the player is in.
        /// </summary>
        internal static bool KilledBy(Ped victim, Ped player)
        {
            var k = victim.Killer;
            if (k == null || !k.Exists()) return false;
            if (k.Handle == player.Handle) return true;
            // A vehicle kill counts only while the player is still in that vehicle at the check.
            return player.IsInVehicle() && k.Handle == player.CurrentVehicle.Handle;
        }

        internal bool FriendlyToPlayer(string gangId) =>
            !string.IsNullOrEmpty(S.MyGangId) && gw.Politics.Friendly(gangId, S.MyGangId);
    }
}

/*
 * Runs police raids on a gang and the gang's squads of fighters. TickRaid moves a raid from
 * Arriving through Arresting to Leaving. Before each stage step it checks every arrest for a
 * rescue. Each arrest moves from hands up or resisting to boarding and then into a car, or it goes
 * free. FinishRaid either removes the prisoners who are still in their car from the gang session
 * or releases them, clears the shared raid field and sets a 300-second cooldown. StartSquad adds a
 * squad to the shared squads list. UpdateSquads then tracks member deaths, turns the squad on the
 * player once he hurts it, and spawns its reinforcements one at a time.
 */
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
        private void TickRaid(Raid r, Ped player, float now)
        {
            var s = r.S;
            // Sets Seen and bumps the stat only once per raid, the first time a live car comes
            // within 40 m of the player.
            if (!r.Seen && r.Cars.Any(c => c.Exists() && c.Position.DistanceTo(player.Position) < 40f))
            {
                r.Seen = true;
                Stats.Add("raid.seen", 1);
            }

            // An alerted or at-war session, or a raid older than 240 seconds, forces the leave.
            // Once the raid is already Leaving, this check falls through, and the switch below
            // runs TickLeaving.
            if (s.Alert != Alert.Calm || s.WarMode || now - r.StartedAt > 240f)
                if (r.Stage != RaidStage.Leaving) { BeginLeaving(r, now); return; }

            // Runs in every stage, Leaving included, so a prisoner can still be freed while the
            // cars drive off.
            foreach (var a in r.Arrests) CheckRescue(r, a);

            switch (r.Stage)
            {
                case RaidStage.Arriving:
                    // Waits until any live car is within 22 m of the target, but for no more than
                    // 50 seconds from StageAt. After that the arrests start wherever the cars are.
                    if (!r.Cars.Any(c => c.Exists() && c.Position.DistanceTo(r.Target) < 22f)
                        && now - r.StageAt < 50f)
                    {
                        return;
                    }

                    r.Stage = RaidStage.Arresting;
                    r.StageAt = now;
                    foreach (var c in r.Cars)
                    {
                        if (!c.Exists()) continue;
                        foreach (var cop in r.Cops.Where(x => Up(x) && x.IsInVehicle(c)))
                            Function.Call(Hash.TASK_LEAVE_VEHICLE, cop, c, 256);
                    }

                    foreach (var a in r.Arrests)
                    {
                        // A member who is no longer Fine at arrival is dropped from the raid as
                        // Free rather than arrested.
                        if (!Fine(a.M)) { a.Stage = ArrestStage.Free; continue; }
                        a.At = now;
                        // rnd.Next(100) gives 0 to 99, so with a setting of 30 the values 0 to 29
                        // resist, which is 30 percent.
                        if (rnd.Next(100) < S.RaidResistChance)
                            a.Stage = ArrestStage.Resist;
                        else
                            Surrender(a);
                    }

                    // A resister fights from the moment the team gets there.
                    if (r.Arrests.Any(a => a.Stage == ArrestStage.Resist))
                    {
                        foreach (var a in r.Arrests.Where(a => a.Stage == ArrestStage.Resist))
                            StartResist(r, a, player);
                    }

                    break;

                case RaidStage.Arresting:
                    TickArrests(r, player, now);
                    break;

                case RaidStage.Leaving:
                    TickLeaving(r, player, now);
                    break;
            }
        }

        // Weapon away and hands up until an officer comes for him.
        private static void Surrender(Arrest a)
        {
            var p = a.M.Ped;
            Function.Call(Hash.CLEAR_PED_TASKS, p);
            Function.Call(Hash.SET_CURRENT_PED_WEAPON, p, (uint)WeaponHash.Unarmed, true);
            Function.Call(Hash.SET_PED_CAN_SWITCH_WEAPON, p, false);
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, p, true);
            Function.Call(Hash.TASK_HANDS_UP, p, -1, 0, -1, false);
            a.Stage = ArrestStage.HandsUp;
        }

        // A resister gets his weapons back and turns on the nearest officer.
        private void StartResist(Raid r, Arrest a, Ped player)
        {
            var p = a.M.Ped;
            Function.Call(Hash.SET_PED_CAN_SWITCH_WEAPON, p, true);
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, p, false);
            // Picks the nearest officer who is still up. If none is up, the resister only gets his
            // weapons and events back and receives no combat task.
            var c = r.Cops.Where(Up).OrderBy(x => x.Position.DistanceTo(p.Position)).FirstOrDefault();
            if (c != null) Function.Call(Hash.TASK_COMBAT_PED, p, c, 0, 16);
            if (p.Position.DistanceTo(player.Position) < 40f) p.PlayAmbientSpeech("GENERIC_FUCK_YOU");
        }

        // Resisters are fought first; then each surrendered member is walked to his cruiser
        // until everyone is in a car or let go.
        private void TickArrests(Raid r, Ped player, float now)
        {
            var cops = r.Cops.Where(Up).ToList();
            if (cops.Count == 0)
            {
                BeginLeaving(r, now);
                return;
            }

            // Resisters who are no longer Fine count as beaten: they drop to Free and stop holding
            // up the other arrests.
            var fighters = r.Arrests.Where(a => a.Stage == ArrestStage.Resist && Fine(a.M)).ToList();
            foreach (var a in r.Arrests.Where(a => a.Stage == ArrestStage.Resist && !Fine(a.M)))
                a.Stage = ArrestStage.Free;

            // While anyone resists, every officer and every resister keeps fighting the nearest
            // one of the other side.
            if (fighters.Count > 0)
            {
                // StageAt serves here as a two-second throttle for re-tasking, so during a fight
                // it no longer marks when the stage began.
                if (now - r.StageAt > 2f)
                {
                    r.StageAt = now;
                    foreach (var cop in cops)
                    {
                        // Each officer takes the fighter nearest to him. The combat task is
                        // reissued only if he is not already fighting that fighter, so a running
                        // fight is not restarted.
                        var t = fighters.OrderBy(a => a.M.Ped.Position.DistanceTo(cop.Position)).First();
                        if (!Function.Call<bool>(Hash.IS_PED_IN_COMBAT, cop, t.M.Ped))
                            Function.Call(Hash.TASK_COMBAT_PED, cop, t.M.Ped, 0, 16);
                    }

                    foreach (var a in fighters)
                    {
                        if (!Function.Call<bool>(Hash.IS_PED_IN_COMBAT, a.M.Ped, 0)) // 0 = anyone
                        {
                            var near = cops.OrderBy(x => x.Position.DistanceTo(a.M.Ped.Position)).First();
                            Function.Call(Hash.TASK_COMBAT_PED, a.M.Ped, near, 0, 16);
                        }
                    }
                }

                // While any fight goes on, surrendered members stay put and no one is walked to a
                // car.
                return;
            }

            foreach (var a in r.Arrests)
            {
                if (a.Stage == ArrestStage.Free || a.Stage == ArrestStage.InCar) continue;
                // A prisoner whose member is no longer Fine, or whose assigned cruiser is missing
                // or dead, is let go.
                if (!Fine(a.M) || a.Car == null || !a.Car.Exists() || a.Car.IsDead)
                {
                    Release(a);
                    continue;
                }

                var p = a.M.Ped;

                if (a.Stage == ArrestStage.HandsUp)
                {
                    if (a.Cop == null || !Up(a.Cop))
                    {
                        // Spreads prisoners over the officers: the fewest hands-up prisoners comes
                        // first, then distance. For example, if officer A holds two and officer B
                        // holds one, B is chosen even when he is farther away.
                        a.Cop = cops.OrderBy(c => r.Arrests.Count(o => o.Cop == c && o.Stage == ArrestStage.HandsUp))
                            .ThenBy(c => c.Position.DistanceTo(p.Position))
                            .First();

                        // The officer walks up with his gun on him.
                        Function.Call(Hash.TASK_GOTO_ENTITY_AIMING, a.Cop, p, 2f, 20f);
                        // Restarts the clock, so the 20-second walk-up below counts from this
                        // assignment.
                        a.At = now;
                    }

                    // The walk-up is allowed 20 seconds; once they pass, boarding starts even if
                    // the officer never got close.
                    if (a.Cop.Position.DistanceTo(p.Position) < 2.6f || now - a.At > 20f)
                    {
                        a.Stage = ArrestStage.Boarding;
                        a.At = now;
                        Function.Call(Hash.CLEAR_PED_TASKS, p);
                        Function.Call(Hash.TASK_ENTER_VEHICLE, p, a.Car, 30000, a.Seat, 1f, 1, 0);
                        // The officer trails the prisoner at an offset of 1.2 m behind him while
                        // he walks to the car.
                        Function.Call(Hash.TASK_FOLLOW_TO_OFFSET_OF_ENTITY, a.Cop, p,
                            0f, -1.2f, 0f, 1f, -1, 1f, true);
                    }
                }
                else if (a.Stage == ArrestStage.Boarding)
                {
                    // Boarding has three checks in order: already seated, then a forced seating,
                    // then a retry.
                    if (p.IsInVehicle(a.Car))
                    {
                        a.Stage = ArrestStage.InCar;
                    }
                    else if (now - a.At > 25f || (now - a.At > 10f && !p.IsOnScreen))
                    {
                        // Taking too long, or nobody is watching: put him straight into his seat.
                        Function.Call(Hash.SET_PED_INTO_VEHICLE, p, a.Car, a.Seat);
                        a.Stage = ArrestStage.InCar;
                    }
                    else if (now - a.At > 3f && !Function.Call<bool>(Hash.GET_IS_TASK_ACTIVE, p, 160))
                    {
                        // No longer trying to get in: tell him again.
                        Function.Call(Hash.TASK_ENTER_VEHICLE, p, a.Car, 30000, a.Seat, 1f, 1, 0);
                    }
                }
            }

            // Also true when the raid has no arrests at all, so such a raid starts leaving at
            // once.
            if (r.Arrests.All(a => a.Stage == ArrestStage.InCar || a.Stage == ArrestStage.Free))
                BeginLeaving(r, now);
        }

        private static void Release(Arrest a)
        {
            // Set first, so the arrest counts as Free even when the ped is already gone or dead.
            a.Stage = ArrestStage.Free;
            if (!a.M.Ped.Exists() || a.M.Ped.IsDead) return;
            Function.Call(Hash.SET_PED_CAN_SWITCH_WEAPON, a.M.Ped, true);
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, a.M.Ped, false);
            if (a.M.Ped.IsInVehicle())
                Function.Call(Hash.TASK_LEAVE_VEHICLE, a.M.Ped, a.M.Ped.CurrentVehicle, 256);
            else
                Function.Call(Hash.CLEAR_PED_TASKS, a.M.Ped);
        }

        // A prisoner goes free once the team has arrived and his cruiser is gone (destroyed or
        // undriveable) or the police are all down.
        private void CheckRescue(Raid r, Arrest a)
        {
            // A resister is never rescued here, and nothing happens while the team is still
            // arriving.
            if (a.Stage == ArrestStage.Free || a.Stage == ArrestStage.Resist || r.Stage == RaidStage.Arriving) return;
            // A cruiser that exists but can no longer be driven also counts as gone.
            bool carGone = a.Car == null || !a.Car.Exists() || a.Car.IsDead || !a.Car.IsDriveable;
            bool noCops = !r.Cops.Any(Up);
            if (!carGone && !noCops) return;
            // Only a prisoner already boarding or seated adds to Freed. A prisoner still holding
            // his hands up is released without being counted.
            if (a.Stage == ArrestStage.InCar || a.Stage == ArrestStage.Boarding)
            {
                r.Freed++;
                if (r.S.GangId == S.MyGangId) Stats.Add("raid.rescue", 1);
            }

            Release(a);
        }

        private void BeginLeaving(Raid r, float now)
        {
            r.Stage = RaidStage.Leaving;
            r.StageAt = now;
            // Anyone who is not seated goes free, including resisters and members still walking to
            // a car.
            foreach (var a in r.Arrests.Where(a => a.Stage != ArrestStage.InCar)) Release(a);
            foreach (var c in r.Cops.Where(Up))
            {
                // Blocks non-temporary events on the officer, so events such as gunfire don't pull
                // him out of the task of getting into a car.
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, c, true);
                var car = r.Cars.Where(x => x.Exists() && !x.IsDead)
                    .OrderBy(x => x.Position.DistanceTo(c.Position)).FirstOrDefault();
                // No live car was found for this officer.
                if (car == null)
                {
                    // No car left: walk off.
                    Function.Call(Hash.TASK_WANDER_STANDARD, c, 10f, 10);
                    continue;
                }

                // The nearest car without a driver gets one; otherwise he rides along.
                var seat = (car.Driver == null || !car.Driver.Exists() || car.Driver == c)
                    ? -1
                    : 0; // -1 = driver's seat, 0 = front passenger
                // Officers who are already inside the chosen car are not re-tasked.
                if (!c.IsInVehicle(car))
                    Function.Call(Hash.TASK_ENTER_VEHICLE, c, car, 20000, seat, 2f, 1, 0);
            }
        }

        // A car drives off once every officer still up is in a car or has been left behind.
        private void TickLeaving(Raid r, Ped player, float now)
        {
            // A car without a living driver never departs on its own.
            foreach (var car in r.Cars.Where(c => c.Exists() && !c.IsDead))
            {
                var first = car.Driver;
                if (first == null || !first.Exists() || first.IsDead) continue;
                // This car leaves when each officer still up is inside it, is inside another raid
                // car, or stands more than 30 m away.
                if (r.Cops.Where(Up).All(c => c.IsInVehicle(car)
                        || r.Cars.Any(o => o != car && c.IsInVehicle(o))
                        || c.Position.DistanceTo(car.Position) > 30f))
                    if (r.Driving.Add(car))
                    {
                        car.IsSirenActive = false;
                        Function.Call(Hash.TASK_VEHICLE_DRIVE_WANDER, first, car, 18f, StyleNormal);
                    }
            }

            // Done when every car is gone, dead, more than 160 m from the player, or more than 80
            // m away and off screen. ReleaseAfter since the leave began is the fallback.
            bool noOneLeft = r.Cars.All(c => !c.Exists() || c.IsDead
                || c.Position.DistanceTo(player.Position) > 160f
                || (c.Position.DistanceTo(player.Position) > 80f && !c.IsOnScreen));
            if (noOneLeft || now - r.StageAt > ReleaseAfter) FinishRaid(r, true);
        }

        private void FinishRaid(Raid r, bool takeAway)
        {
            var s = r.S;
            foreach (var a in r.Arrests)
            {
                // A prisoner is taken only on a real finish where he is still seated in his own
                // live cruiser. Everyone else who is not already Free is released.
                if (takeAway && a.Stage == ArrestStage.InCar && Fine(a.M) && a.Car != null
                    && a.Car.Exists() && !a.Car.IsDead && a.M.Ped.IsInVehicle(a.Car))
                {
                    r.Taken++;
                    s.Members.Remove(a.M);
                    // Clamped so the session total cannot go below zero.
                    s.Total = Math.Max(0, s.Total - 1);
                    DrainForDeath(s);
                    a.M.Blip?.Delete();
                    a.M.Ped.Delete();
                }
                else if (a.Stage != ArrestStage.Free)
                {
                    Release(a);
                }
            }

            foreach (var c in r.Cops)
            {
                if (!c.Exists()) continue;
                // Dead or unseen officers are deleted outright. Those the player can see are
                // handed back to the game, so they don't vanish in view.
                if (!c.IsOnScreen || c.IsDead) c.Delete();
                else c.MarkAsNoLongerNeeded();
            }

            foreach (var c in r.Cars)
            {
                if (!c.Exists()) continue;
                if (!c.IsOnScreen || c.IsDead) c.Delete();
                else c.MarkAsNoLongerNeeded();
            }

            // The toast shows only on a real finish whose session is still in sessions. If any
            // members were taken, that result is shown instead of the freed count.
            if (takeAway && sessions.ContainsValue(s))
            {
                var gang = S.Find(s.GangId);
                if (r.Taken > 0)
                    Toast.Show(Loc.T("raid.done"), gang?.Name ?? "", new Col(70, 130, 255),
                        $"{Loc.T("raid.taken")}: {r.Taken}");
                else if (r.Freed > 0)
                    Toast.Show(Loc.T("raid.failed"), gang?.Name ?? "", new Col(80, 200, 100),
                        $"{Loc.T("raid.freed")}: {r.Freed}");
            }

            Log.Write($"Police raid over in district {s.District}: {r.Taken} taken, {r.Freed} freed.");
            raid = null;
            // The cooldown is taken from the UI clock, not from the now value passed into the
            // ticks.
            raidCooldownUntil = Ui.Ui.Time + 300f;
        }

        private void ReleaseRaid(Session s)
        {
            // A null session ends whatever raid is active. Ending it with takeAway false releases
            // the prisoners instead of taking them.
            if (raid != null && (s == null || raid.S == s)) FinishRaid(raid, false);
        }

        public bool IsSquadActive(Squad q) => q != null && squads.Contains(q);
        /// <summary>
        /// ToSpawn starts at count and drops only when a member is actually spawned, so Total keeps
        /// the original size.
        /// </summary>
        public Squad StartSquad(string gangId, List<Zone> zones, int count, bool hostileToPlayer, string targetGang)
        {
            var q = new Squad
            {
                GangId = gangId,
                Zones = zones,
                Total = count,
                ToSpawn = count,
                HostileToPlayer = hostileToPlayer,
                TargetGang = targetGang
            };
            squads.Add(q);
            // The hatred toward the target gang is set in both directions through the final
            // argument.
            if (targetGang != null) Group(gangId).SetRelationshipBetweenGroups(Group(targetGang), Relationship.Hate, true);
            if (hostileToPlayer) SetAttitude(gangId, Relationship.Hate);
            Log.Write($"Squad of {gangId} x{count} (target {targetGang ?? "player"}).");
            return q;
        }

        private void SquadTurnsOnPlayer(Squad q)
        {
            // The flag makes this run only once, however many hits or kills follow.
            if (q.HostileToPlayer) return;
            q.HostileToPlayer = true;
            SetAttitude(q.GangId, Relationship.Hate); // they fight the player now, like any enemy gang
            // Each living member's blip is replaced with an enemy blip, and he is set to fight
            // those he hates.
            foreach (var m in q.Members.Where(m => !m.Dead))
            {
                m.Blip?.Delete();
                m.Blip = null;
                EnemyBlip(m, S.Find(q.GangId));
                Flash(m, true);
                FightHated(m.Ped);
            }
        }

        private void UpdateSquads(Ped player)
        {
            var pp = new Vector2(player.Position.X, player.Position.Y);
            // Loops over a copy, so the squads list can change during the pass without breaking
            // the loop.
            foreach (var q in squads.ToList())
            {
                foreach (var m in q.Members)
                {
                    if (m.Dead) continue;
                    if (!m.Ped.Exists() || m.Ped.IsDead)
                    {
                        // A member is marked Dead once, so his kill is counted only on the tick it
                        // is first seen.
                        m.Dead = true;
                        m.Blip?.Delete();
                        m.Blip = null;
                        // The killer check needs the ped to still exist. A ped that has already
                        // been removed earns the player nothing.
                        if (m.Ped.Exists() && KilledBy(m.Ped, player))
                        {
                            q.KilledByPlayer++;
                            SquadTurnsOnPlayer(q);
                            // The district comes from the squad's first zone, or is -2 when there
                            // is none.
                            gw.Streaks.OnKill(q.GangId, DistrictOf(q));
                        }

                        if (m.Ped.Exists()) m.Ped.MarkAsNoLongerNeeded();
                    }
                    // Being hit by the player is what switches a squad over to him.
                    else if (!q.HostileToPlayer && m.Ped.HasBeenDamagedBy(player))
                    {
                        SquadTurnsOnPlayer(q);
                    }
                }

                // Members on foot are those with no ride or whose ride has already unloaded, so
                // passengers are left to their car.
                UpdateRushRides(q.Rides, player);

                // Members on foot are roused against their target.
                foreach (var m in q.Members.Where(m => !m.Dead
                             && (m.Ride == null || m.Ride.Unloaded)))
                    Rouse(m, player, q.HostileToPlayer);

                // Reinforcements arrive one at a time, by car when one can be sent.
                if (q.ToSpawn > 0 && !(Ui.Ui.Time < q.NextSpawn))
                {
                    q.NextSpawn = Ui.Ui.Time + 1.2f;
                    if (SendCar(q, player))
                    {
                        q.NextSpawn = Ui.Ui.Time + 5f; // a ride brings the next few a little later
                        // Moves straight to the next squad. A car-borne batch doesn't also spawn a
                        // member on foot in the same pass.
                        continue;
                    }

                    // A foot spawn needs a zone point near the player and ground under it. The
                    // point must be inside the squad's zones and no closer than SpawnNear.
                    if (!NearPoint(q.Zones, pp, out var near)) continue;
                    var g = FindGround(near, player.Position.Z);
                    if (g == Vector3.Zero) continue;
                    if (!InZones(q.Zones, g)) continue; // outside the squad's streets
                    if (g.DistanceTo(player.Position) < SpawnNear) continue; // next to the player
                    var gang = GangOf(q.GangId);
                    var ped = gang == null ? null : SpawnGangPed(gang, g);
                    if (ped == null) continue;
                    q.ToSpawn--;
                    var mm = new Member {Ped = ped};
                    q.Members.Add(mm);
                    SquadBlip(q, mm);
                    FightHated(ped);
                }
            }
        }

        private void SquadBlip(Squad q, Member m)
        {
            // Every squad gets an enemy blip except the player's own gang, and that one only while
            // it is not hostile to him.
            if (q.HostileToPlayer || (q.GangId != S.MyGangId && q.TargetGang == S.MyGangId))
            {
                EnemyBlip(m, S.Find(q.GangId));
                return;
            }

            if (q.GangId != S.MyGangId) { EnemyBlip(m, S.Find(q.GangId)); return; }
            m.Blip = m.Ped.AddBlip();
            m.Blip.Scale = 0.6f;
            m.Blip.IsShortRange = false;
            m.Blip.Color = BlipColor.Blue; // the player's own gang
        }

        private static int DistrictOf(Squad q) =>
            q.Zones != null && q.Zones.Count > 0 ? q.Zones[0].District : -2;
    }
}

/*
 * Runs hit squads: cars of rival gang members spawned behind the player that hunt the player until
 * every hitman is dead, the player dies, the player gets far enough away or the run is cancelled.
 * Tick drives everything. While idle it first serves the revenge queue kept in Settings, then
 * makes the timed random roll. While active it marks fallen crew, refreshes orders every few
 * seconds, pays out when no hitman is left, and ends the run once the squad has been out of range
 * too long. Start picks the gang and spawns cars through SpawnCar, and End is the single exit that
 * releases peds, blips and cars and resets the gang's attitude.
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
    /// <summary>Hitmen: every so often a random rival rolls a squad of cars (2–4 men)
    /// that hunts the player down. Beat all hitmen to "win".</summary>
    public class HitSquad
    {
        private readonly GangWar gw;
        private readonly Random rnd = new Random();
        /// <summary>
        /// Rides of the current run; SpawnCar fills it and only End empties it.
        /// </summary>
        private readonly List<Ride> cars = new List<Ride>();
        /// <summary>
        /// Ui time at which every hitman was first out of range; -1 means at least one is still
        /// within LostDistance.
        /// </summary>
        private float lostSince = -1f;
        private const float LostDistance = 600f;      // out of sight = gone too far away
        private const float LostSeconds = 60f;

        public HitSquad(GangWar gw) { this.gw = gw; }

        private Settings S { get { return gw.S; } }

        public bool Active { get; private set; }
        public string Gang { get; private set; }        // who hunts
        /// <summary>
        /// Crew size at launch across all cars; it sets the reward scale and does not fall as
        /// hitmen die.
        /// </summary>
        public int Total { get; private set; }

        public int Alive
        {
            get
            {
                // Counts living hitmen from the peds themselves and not only the Dead flag, so a
                // ped that despawned or died since the last Tick already stops counting.
                return cars.Sum(r => r.Crew.Count(m =>
                    !m.Dead && m.Ped.Exists() && !m.Ped.IsDead));
            }
        }

        /// <summary>Queues a revenge squad from a gang, sent a while later.</summary>
        private const float RevengeDelay = 180f;

        public void QueueRevenge(string gang)
        {
            if (string.IsNullOrEmpty(gang) || gang == S.MyGangId) return;
            // RevengeGangs and RevengeAt are parallel lists with one due time per gang; if either
            // is missing or they are out of step, both are rebuilt empty and any queued entries
            // are dropped.
            if (S.RevengeGangs == null || S.RevengeAt == null
                || S.RevengeGangs.Count != S.RevengeAt.Count)
            { S.RevengeGangs = new List<string>(); S.RevengeAt = new List<float>(); }
            S.RevengeGangs.Add(gang);
            // The due time is in PlayTime seconds, so the squad comes three minutes of play later.
            S.RevengeAt.Add(S.PlayTime + RevengeDelay);
            gw.MarkDirty();
        }

        /// <summary>Starts any due revenge squad; true while revenge work is pending.</summary>
        private bool TickRevenge()
        {
            if (S.RevengeGangs == null || S.RevengeAt == null || S.RevengeGangs.Count == 0) return false;
            if (S.RevengeGangs.Count != S.RevengeAt.Count)
            { S.RevengeGangs.Clear(); S.RevengeAt.Clear(); return false; }
            // Only the head entry is examined, so queued squads leave one at a time in queue order
            // and a later entry waits even if it is already due.
            if (S.PlayTime < S.RevengeAt[0]) return false;
            string gid = S.RevengeGangs[0];
            Gang g = S.Find(gid);
            // The gang must still exist, not be eliminated, have vehicles and hold a district,
            // which is the same filter Start applies to its candidates.
            bool usable = g != null && !g.Eliminated && g.Vehicles.Count > 0
                          && gw.Map.DistrictsOf(g.Id, S).Count > 0;
            if (usable && !Start(gid, true)) return true;   // could not start — keep queued, retry
            // Reached when the squad started or the gang is no longer usable; either way the entry
            // is consumed, and an unusable gang returns false so the normal roll can still run
            // this tick.
            S.RevengeGangs.RemoveAt(0); S.RevengeAt.RemoveAt(0);
            gw.MarkDirty();
            return usable;
        }

        public void Tick(Ped player)
        {
            if (!Active)
            {
                if (TickRevenge()) return;
                // the first roll waits one interval, so it never hits instantly
                if (S.NextHitRoll <= 0f) S.NextHitRoll = S.PlayTime + S.HitIntervalMinutes * 60f;
                if (S.PlayTime < S.NextHitRoll) return;
                // The next roll is scheduled before the chance is tested, so a failed roll or a
                // failed Start still waits a full interval. Example: HitChance 25 launches on
                // rnd.Next(100) values 0 to 24, one roll in four.
                S.NextHitRoll = S.PlayTime + S.HitIntervalMinutes * 60f;
                if (rnd.Next(100) < S.HitChance) Start();
                return;
            }
            if (player == null || !player.Exists()) return;
            // A dead player ends the run as a failure before any crew bookkeeping.
            if (player.IsDead) { End(false, Loc.T("hit.dead")); return; }

            foreach (var car in cars)
            {
                foreach (var m in car.Crew)
                {
                    // A hitman found gone or dead is flagged once and loses his blip, and the flag
                    // keeps later ticks from handling him again.
                    if (!m.Dead &&
                        (!m.Ped.Exists() || m.Ped.IsDead))
                    {
                        m.Dead = true;
                        m.Blip?.Delete(); m.Blip = null;
                        continue;
                    }
                    if (!m.Dead) GangAi.Flash(m, true);
                }
                // Each car has its own three-second order timer, set by Order.
                if (Ui.Ui.Time >= car.NextOrder) Order(car, player);
            }

            if (Alive == 0)
            {
                // bigger crews pay more — beating five hitmen is not beating two
                float scale = Math.Max(0f, Math.Min(1f, (Total - 2) / 10f));
                // The scale grows from 0 at two men to 1 at twelve or more. Example: Total 5 gives
                // (5 - 2) / 10 = 0.3, so the reward is HitRewardMin plus 30 percent of the gap to
                // HitRewardMax. The toast shows what GiveResources reports as given.
                int res = (int)Math.Round(S.HitRewardMin + (S.HitRewardMax - S.HitRewardMin) * scale);
                int got = gw.Map.GiveResources(S.MyGangId, res, S);
                End(true, "+" + got + " " + Loc.T("eco.res"));
                return;
            }

            // lost them: out of sight long enough means the contract failed
            bool seen = cars.SelectMany(r => r.Crew).Any(m =>
                !m.Dead && m.Ped.Exists() && m.Ped.Position.DistanceTo(player.Position) < LostDistance);
            // The lost timer starts on the first tick with no hitman in range and is cleared
            // whenever one comes back, so the sixty seconds must be unbroken.
            if (seen) lostSince = -1f;
            else if (lostSince < 0f) lostSince = Ui.Ui.Time;
            else if (Ui.Ui.Time - lostSince > LostSeconds) End(false, Loc.T("hit.lost"));
        }

        // ---- launch -------------------------------------------------------

        public bool Start() { return Start(null, false); }

        /// <summary>Starts a hit squad from a named gang (or any at random).</summary>
        public bool Start(string gangId, bool revenge)
        {
            // Refuses while a run is active or when the player has no gang yet.
            if (Active || string.IsNullOrEmpty(S.MyGangId) || S.Find(S.MyGangId) == null) return false;
            Ped player = Game.Player.Character;
            if (player == null || !player.Exists() || player.IsDead) return false;

            var gangs = S.Gangs.Where(g => g.Id != S.MyGangId && !g.Eliminated && g.Vehicles.Count > 0
                                           && gw.Map.DistrictsOf(g.Id, S).Count > 0).ToList();
            // A named gang narrows the candidates to that one gang, so a request for an unusable
            // gang fails rather than falling back to a random pick.
            if (gangId != null) gangs = gangs.Where(g => g.Id == gangId).ToList();
            if (gangs.Count == 0) return false;
            Gang gang = gangs[rnd.Next(gangs.Count)];

            // Between 1 and HitCarsMax cars, with at least one even if the setting is zero or
            // negative.
            int carCount = rnd.Next(1, Math.Max(1, S.HitCarsMax) + 1);
            for (int i = 0; i < carCount; i++) SpawnCar(gang, player);
            // Each spawn may fail; if no car was placed the run does not start and no state
            // changes.
            if (cars.Count == 0) return false;

            Active = true;
            Gang = gang.Id;
            Total = cars.Sum(r => r.Crew.Count);
            lostSince = -1f;
            // The gang is set to hate here, and End sets it back to neutral.
            gw.Ai.SetAttitude(gang.Id, Relationship.Hate);
            if (revenge)
                Toast.Show(Loc.T("hit.title"), gang.Name + " " + Loc.T("hit.revenge"),
                    Col.Rgb(gang.Color), Loc.T("hit.revenge.note") + "  " + Total + " " + Loc.T("hit.count"));
            else
                Toast.Show(Loc.T("hit.title"), gang.Name + " " + Loc.T("hit.sent"),
                    Col.Rgb(gang.Color), Total + " " + Loc.T("hit.count"));
            Log.Write("Hitmen: " + gang.Id + ", " + cars.Count + " cars, " + Total + " men.");
            return true;
        }

        private void SpawnCar(Gang gang, Ped player)
        {
            // Up to six random probes. A failed probe moves on to another point, and if all six
            // fail this car is skipped.
            for (int attempt = 0; attempt < 6; attempt++)
            {
                Vector3 node;
                // Atan2 of the negated forward vector gives the heading straight behind the
                // player, and the random term spreads it by up to 1.2 radians to either side.
                double angle = Math.Atan2(-player.ForwardVector.Y, -player.ForwardVector.X)
                               + (rnd.NextDouble() - 0.5) * 2.4;      // behind, give or take
                // The probe lies 130 to 240 units away, and the road node found near it must still
                // be at least 90 units from the player.
                float dist = 130f + (float)rnd.NextDouble() * 110f;
                Vector3 probe = player.Position + new Vector3(
                    (float)Math.Cos(angle) * dist, (float)Math.Sin(angle) * dist, 0f);
                var outNode = new OutputArgument();
                var outHeading = new OutputArgument();
                if (!Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING,
                        probe.X, probe.Y, probe.Z, outNode, outHeading, 1, 3.0f, 0f)) continue;
                node = outNode.GetResult<Vector3>();
                if (node.DistanceTo(player.Position) < 90f) continue;
                // Skips nodes within 8 units of a car already placed, so cars of one squad do not
                // spawn inside each other.
                if (cars.Any(c => c.Vehicle.Exists()
                                  && c.Vehicle.Position.DistanceTo(node) < 8f)) continue;
                // The car is placed half a unit above the node, and the crew size is 2, 3 or 4.
                Ride r = gw.Ai.SpawnRide(gang, node + new Vector3(0f, 0f, 0.5f), outHeading.GetResult<float>(),
                    rnd.Next(2, 5));
                // A null ride ends the attempts for this car instead of retrying at another node.
                if (r == null) return;
                foreach (var m in r.Crew)
                {
                    Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, m.Ped, 1, true);
                    Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, m.Ped, 2, true);
                    Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, m.Ped, 3, true);
                    // Accuracy is drawn from 30 to 54.
                    m.Ped.Accuracy = rnd.Next(30, 55);
                    GangAi.EnemyBlip(m, gang);
                    GangAi.Flash(m, true);
                }
                cars.Add(r);
                // First orders are given at once rather than at the next Tick.
                Order(r, player);
                return;
            }
        }

        private static void Order(Ride r, Ped player)
        {
            // Schedules the next refresh three seconds later; Tick calls Order again once Ui time
            // reaches it.
            r.NextOrder = Ui.Ui.Time + 3f;
            var d = r.Driver;
            bool driving = d != null && !d.Dead && d.Ped.Exists() && d.Ped.IsInVehicle();
            // When the driver is in a vehicle and so is the player, the driver chases and is left
            // out of the combat orders below. Otherwise every living crew member, driver included,
            // gets a combat task.
            if (driving && player.IsInVehicle())
                Function.Call(Hash.TASK_VEHICLE_CHASE, d.Ped, player);
            foreach (var m in r.Crew)
            {
                if (m.Dead || !m.Ped.Exists()) continue;
                if (driving && m == d && player.IsInVehicle()) continue;
                Function.Call(Hash.TASK_COMBAT_PED, m.Ped, player, 0, 16);
            }
        }

        // ---- end ----------------------------------------------------------

        private void End(bool success, string message)
        {
            // Only a win adds authority and counts in stats.
            if (success)
            {
                gw.Politics.AddAuthority(2f);
                Stats.Add("hitmen");
            }
            Active = false;
            foreach (var r in cars)
            {
                foreach (var m in r.Crew)
                {
                    m.Blip?.Delete(); m.Blip = null;
                    if (m.Ped.Exists())
                    {
                        // Tasks are cleared only for living peds, but every existing ped, dead or
                        // alive, is released, and so is its car.
                        if (!m.Ped.IsDead) Function.Call(Hash.CLEAR_PED_TASKS, m.Ped);
                        m.Ped.MarkAsNoLongerNeeded();
                    }
                }
                GangAi.ReleaseCar(r.Vehicle);
            }
            cars.Clear();
            // Gang is kept after the run so the closing toast can use the gang's colour; the hex
            // value is only a fallback for when the gang is gone.
            if (Gang != null) gw.Ai.SetAttitude(Gang, Relationship.Neutral);
            Gang g = S.Find(Gang);
            Toast.Show(Loc.T("hit.title"), Loc.T(success ? "hit.won" : "hit.over"),
                success ? new Col(80, 200, 100) : Col.Rgb(g != null ? g.Color : 0xFF4655),
                message);
            if (success) Gfx.Sound("Mission_Pass_Notify", "DLC_HEISTS_GENERAL_FRONTEND_SOUNDS");
            Log.Write("Hitmen over: " + (success ? "beaten" : message) + ".");
        }

        public void Cancel()
        {
            // Does nothing when no run is active; otherwise the run ends as a failure.
            if (Active) End(false, Loc.T("act.cancelled"));
        }
    }
}

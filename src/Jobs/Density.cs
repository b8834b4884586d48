/*
 * Controls population density for percentages from 0 to 500. Below 100 % it scales the game's
 * per-frame density multipliers down. Above 100 % it keeps a target number of extra wandering
 * pedestrians and driven traffic cars, spawned mostly behind the camera view. Tick runs the steps
 * in order: multipliers, pruning, a half-second world scan, a two-second ambient count that sets
 * the targets, trimming of extras above the target, a diagnostic log, then throttled spawning.
 * Every entity it creates is kept in one of two lists until Prune, the trim methods or DropAll
 * delete or release it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Native;
using GTA.Math;
using StreetsOfLS.Core;

namespace StreetsOfLS.Jobs
{
    // Dichte 0–500 %: unter 100 % drosseln die Multiplikatoren, darüber setzen wir
    // zusätzliche Fussgänger und Autos in die Welt – meist hinter dem Blick und fern
    // der Kamera. Was zu weit weg ist, wird wieder abgeräumt.
    public class Density
    {
        public const int Default = 100;
        public const int Max = 500;

        /// <summary>
        /// Upper caps for the pedestrian and car targets, however large the density or the ambient
        /// count gets.
        /// </summary>
        const int MaxPeds = 150, MaxCars = 80;             // Obergrenze unserer Zutaten
        /// <summary>
        /// World-wide totals from the half-second scan; SpawnCar stops once either total is
        /// reached.
        /// </summary>
        const int WorldPedLimit = 190;
        const int WorldCarLimit = 170;
        /// <summary>
        /// Minimum ambient base, so quiet areas still get extras; at 300 % and only 5 ambient cars,
        /// the car target is 12 * 200 / 100 = 24.
        /// </summary>
        const int PedFloor = 20, CarFloor = 12;            // Mindestbasis für das Ziel
        /// <summary>
        /// Radii for the ambient counts; CarRadius is also the outer limit for where cars may
        /// spawn.
        /// </summary>
        const float PedRadius = 90f, CarRadius = 170f;
        /// <summary>
        /// Extras farther than this from the player are pruned; the gap to the spawn distances
        /// keeps fresh spawns from being removed at once.
        /// </summary>
        const float PedDrop = 130f, CarDrop = 230f;        // Grenze für das Beseitigen

        SideJobs jobs;
        /// <summary>
        /// Time stamps compared against Ui.Ui.Time, which throttle the world scan, the count,
        /// spawning and logging.
        /// </summary>
        float nextCount, nextWorld, nextPedSpawn, nextCarSpawn, nextLog;
        float pedBase, carBase;                            // geglättete Umgebungszählung
        int pedTarget, carTarget, ambientPeds, ambientCars;
        int worldPeds, worldCars;                          // Zähler des Welt-Scan (alle Treffer)
        int pedTries, pedNoSpot, pedSeen, pedMade;         // Diagnose (Log alle 15 s)
        int carTries, carNoNode, carSeen, carBlocked, carMade;

        readonly Random rnd = new Random();
        /// <summary>
        /// Extras this class created and still tracks; ExtraPeds and ExtraCars report their sizes.
        /// </summary>
        readonly List<Ped> peds = new List<Ped>();
        readonly List<(Vehicle car, Ped driver)> cars = new List<(Vehicle, Ped)>();
        /// <summary>
        /// Start at Default, so the first tick with a raised density triggers an instant population
        /// fill.
        /// </summary>
        int lastPp = Default, lastTp = Default;   // Werte des letzten Ticks

        public Density(SideJobs jobs) { this.jobs = jobs; }

        public int ExtraPeds { get { return peds.Count; } }
        public int ExtraCars { get { return cars.Count; } }

        public void Tick(Ped player)
        {
            // The player's chosen percentages, read fresh every tick so a change takes effect at
            // once.
            int pp = jobs.PedDensity, tp = jobs.TrafficDensity;
            // Runs before any early return, because the THIS_FRAME natives only last one frame and
            // must be set on every tick.
            Multipliers(pp, tp);
            float now = Ui.Ui.Time;
            // Pruning happens before the counts and spawns, so extras that died or drifted too far
            // are freed first.
            Prune(player);

            // Welt-Scan sparsam – er ist das teure Glied.
            if (now >= nextWorld)
            {
                nextWorld = now + 0.5f;
                worldPeds = World.GetAllPeds().Length;
                worldCars = World.GetAllVehicles().Length;
            }
            // Targets are recomputed only every two seconds and stay fixed between counts.
            if (now >= nextCount)
            {
                nextCount = now + 2f;
                ambientPeds = AmbientPeds(player);
                ambientCars = AmbientCars(player);
                // Die Basis steigt sofort mit der Zählung und sinkt nur langsam.
                pedBase = Math.Max(ambientPeds, pedBase - 1f);
                carBase = Math.Max(ambientCars, carBase - 1f);
                // Only the percentage above 100 adds extras. At 300 % with a base of 30 the target
                // is round(30 * 200 / 100) = 60, capped at 150; at or below 100 % it is 0.
                pedTarget = pp > Default
                    ? Math.Min(MaxPeds, (int)Math.Round(Math.Max(pedBase, PedFloor) * (pp - Default) / 100f))
                    : 0;
                carTarget = tp > Default
                    ? Math.Min(MaxCars, (int)Math.Round(Math.Max(carBase, CarFloor) * (tp - Default) / 100f))
                    : 0;
            }

            // A slack of 8 peds (4 cars) stops churn around the target; once the slack is passed,
            // the list is trimmed all the way back to the target. With a target of 60 and 69
            // extras, the 9 farthest are dropped.
            if (peds.Count > pedTarget + 8) DropFarthestPeds(player, peds.Count - pedTarget);
            if (cars.Count > carTarget + 4) DropFarthestCars(player, cars.Count - carTarget);

            // Diagnostics are written only while either density is above 100 %.
            if (pp > Default || tp > Default)
            {
                if (now >= nextLog)
                {
                    nextLog = now + 15f;
                    Log.Write($"Density: peds {pp}% ambient {ambientPeds} extras {peds.Count}/{pedTarget} (tries {pedTries}, no spot {pedNoSpot}, seen {pedSeen}, made {pedMade}); "
                        + $"traffic {tp}% ambient {ambientCars} extras {cars.Count}/{carTarget} (tries {carTries}, no node {carNoNode}, seen {carSeen}, blocked {carBlocked}, made {carMade}); "
                        + $"world peds {worldPeds}, vehicles {worldCars}");
                    // Counters are reset after each log line, so every line covers one 15-second
                    // window.
                    pedTries = pedNoSpot = pedSeen = pedMade = 0;
                    carTries = carNoNode = carSeen = carBlocked = carMade = 0;
                }
            }
            // This return skips only spawning; multipliers, pruning and trimming above it still
            // run.
            if (player.IsDead || Game.IsCutsceneActive || Function.Call<bool>(Hash.IS_PLAYER_SWITCH_IN_PROGRESS)) return;
            // At most two attempts per tick. A success pushes nextPedSpawn past now, which ends
            // the loop, so a second attempt only happens after a failed first one.
            for (int i = 0; i < 2 && peds.Count < pedTarget && now >= nextPedSpawn; i++)
                if (SpawnPeds(player)) nextPedSpawn = now + 0.12f;
            if (cars.Count < carTarget && now >= nextCarSpawn)
                if (SpawnCar(player)) nextCarSpawn = now + 0.35f;
        }

        // ------- Multiplikatoren (jeden Tick) -------
        void Multipliers(int pp, int tp)
        {
            if (pp != Default)
            {
                // Clamped to 1: above 100 % the game multipliers stay at normal, and the extra
                // spawns supply the rest.
                float f = Math.Min(1f, pp / 100f);
                Function.Call(Hash.SET_PED_DENSITY_MULTIPLIER_THIS_FRAME, f);
                Function.Call(Hash.SET_SCENARIO_PED_DENSITY_MULTIPLIER_THIS_FRAME, f, f);
                if (pp > Default)
                {
                    // Budget and model-budget calls are made only when density is raised above 100
                    // %.
                    Function.Call(Hash.SET_PED_POPULATION_BUDGET, 3);
                    Function.Call(Hash.SET_REDUCE_PED_MODEL_BUDGET, false);
                }
            }
            if (tp != Default)
            {
                float f = Math.Min(1f, tp / 100f);
                Function.Call(Hash.SET_VEHICLE_DENSITY_MULTIPLIER_THIS_FRAME, f);
                Function.Call(Hash.SET_RANDOM_VEHICLE_DENSITY_MULTIPLIER_THIS_FRAME, f);
                Function.Call(Hash.SET_PARKED_VEHICLE_DENSITY_MULTIPLIER_THIS_FRAME, f);
                if (tp > Default)
                {
                    Function.Call(Hash.SET_VEHICLE_POPULATION_BUDGET, 3);
                    Function.Call(Hash.SET_REDUCE_VEHICLE_MODEL_BUDGET, false);
                }
            }
            // Fires only on the tick where a percentage rises compared with the previous tick, not
            // on every tick while it stays high.
            if (pp > lastPp) Function.Call(Hash.INSTANTLY_FILL_PED_POPULATION);
            if (tp > lastTp) Function.Call(Hash.INSTANTLY_FILL_VEHICLE_POPULATION);
            lastPp = pp; lastTp = tp;
        }

        // Umgebung: Fussgänger bzw. Verkehr, ohne Missionsfiguren und Spieler.
        static int AmbientPeds(Ped player) =>
            World.GetNearbyPeds(player.Position, PedRadius).Count(p =>
                p.Exists() && !p.IsDead && !p.IsInVehicle() && p.IsHuman
                && !Function.Call<bool>(Hash.IS_ENTITY_A_MISSION_ENTITY, p)
                && !Function.Call<bool>(Hash.IS_PED_A_PLAYER, p));

        /// <summary>
        /// Counts traffic cars within CarRadius, leaving out the car the player is sitting in.
        /// </summary>
        static int AmbientCars(Ped player) =>
            World.GetNearbyVehicles(player.Position, CarRadius).Count(v => TrafficCar(v) && v != player.CurrentVehicle);

        /// <summary>
        /// A vehicle counts as traffic only if it is alive, not a mission entity, is a car or bike,
        /// and has a living driver who is not a player. Parked or empty vehicles do not count.
        /// </summary>
        static bool TrafficCar(Vehicle v)
        {
            if (!v.Exists() || v.IsDead || Function.Call<bool>(Hash.IS_ENTITY_A_MISSION_ENTITY, v)) return false;
            Ped d = v.Driver;
            return d != null && d.Exists() && !d.IsDead
                && !Function.Call<bool>(Hash.IS_PED_A_PLAYER, d)
                && (v.Model.IsCar || v.Model.IsBike);
        }

        // ------- Punkte um den Spieler: meist hinter dem Blick -------
        Vector3 Around(Vector3 pp, float nearMin, float nearMax, float farMin, float farMax, out bool behind)
        {
            // 75 % of points fall behind the camera and use the near distance band; the other 25 %
            // use any direction and the far band.
            behind = rnd.NextDouble() < 0.75;
            Vector3 dir = GameplayCamera.Direction;
            double a = Math.Atan2(dir.Y, dir.X);
            // Angles behind the camera are its heading plus π, spread by up to ±0.55π (about ±99°)
            // around that.
            double ang = behind ? a + Math.PI + (rnd.NextDouble() - 0.5) * Math.PI * 1.1
                                : rnd.NextDouble() * Math.PI * 2;
            float dist = behind ? nearMin + (float)rnd.NextDouble() * (nearMax - nearMin)
                                : farMin + (float)rnd.NextDouble() * (farMax - farMin);
            // The result keeps the player's height; callers snap it to a ped coordinate or a road
            // node.
            return pp + new Vector3((float)Math.Cos(ang) * dist, (float)Math.Sin(ang) * dist, 0f);
        }

        // Ist der Punkt für die Kamera sichtbar?
        static bool OnScreen(Vector3 at, float radius)
        {
            // Tested one metre above the point, roughly at body height rather than on the ground.
            return Function.Call<bool>(Hash.IS_SPHERE_VISIBLE, at.X, at.Y, at.Z + 1f, radius);
        }

        // ------- Peds: kleine Gruppen auf sicheren Fussgängerpunkten -------

        bool SpawnPeds(Ped player)
        {
            // Gates on the count from the last scan. worldPeds is raised for every ped made here,
            // so the gate keeps working between scans.
            if (worldPeds >= 187) return false;
            pedTries++;
            Vector3 pp = player.Position;
            Vector3 at = Around(pp, 25f, 75f, 70f, 110f, out bool behind);
            OutputArgument arg = new OutputArgument();
            Vector3 spot;
            // Asks for a safe ped coordinate with flag 16 first and retries with 0 if that fails;
            // if both fail, the attempt counts as "no spot".
            if (Function.Call<bool>(Hash.GET_SAFE_COORD_FOR_PED, at.X, at.Y, pp.Z + 2f, true, arg, 16))
                spot = arg.GetResult<Vector3>();
            else if (Function.Call<bool>(Hash.GET_SAFE_COORD_FOR_PED, at.X, at.Y, pp.Z + 2f, true, arg, 0))
                spot = arg.GetResult<Vector3>();
            else { pedNoSpot++; return false; }
            float distance = spot.DistanceTo(pp);
            // The safe coordinate can be far from the requested point, so its distance and height
            // are checked again: 20–115 m away and at most 30 m above or below the player.
            if (distance < 20f || distance > 115f || Math.Abs(spot.Z - pp.Z) > 30f) { pedNoSpot++; return false; }
            // Anything visible closer than 60 m is rejected; points in front are also rejected
            // when visible up to 95 m.
            if (distance < 60f && OnScreen(spot, 1.5f)) { pedSeen++; return false; }
            if (!behind && OnScreen(spot, 1.5f) && distance < 95f) { pedSeen++; return false; }
            // One to three peds per group; the loop also stops when the target is reached.
            int group = 1 + rnd.Next(3);
            for (int i = 0; i < group && peds.Count < pedTarget; i++)
            {
                // Each member is scattered up to 1.5 m around the spot along X and Y, at the
                // spot's height.
                Vector3 sp = spot + new Vector3((float)(rnd.NextDouble() - 0.5) * 3f, (float)(rnd.NextDouble() - 0.5) * 3f, 0f);
                Ped p = Function.Call<Ped>(Hash.CREATE_RANDOM_PED, sp.X, sp.Y, spot.Z);
                if (p == null || !p.Exists()) continue;
                Function.Call(Hash.TASK_WANDER_STANDARD, p, 10f, 10);
                peds.Add(p);
                pedMade++;
                worldPeds++;
            }
            // Returns true even if no ped was created, so the spawn delay still starts after a
            // usable spot is found.
            return true;
        }

        bool SpawnCar(Ped player)
        {
            if (worldCars >= WorldCarLimit || worldPeds >= WorldPedLimit) return false;
            carTries++;
            Vector3 pp = player.Position;
            // Models are picked from the distinct models of nearby traffic cars, so new cars match
            // the local traffic; with no traffic nearby nothing is spawned.
            var fleet = World.GetNearbyVehicles(pp, CarRadius).Where(TrafficCar)
                             .Select(v => v.Model.Hash).Distinct().ToList();
            if (fleet.Count == 0) return false;
            int hash = fleet[rnd.Next(fleet.Count)];
            // A model is used only if it is already loaded; this method never requests one.
            if (!Function.Call<bool>(Hash.HAS_MODEL_LOADED, hash)) return false;
            Vector3 at = Around(pp, 60f, 120f, 110f, CarRadius, out bool behind);
            OutputArgument aNode = new OutputArgument(), aHead = new OutputArgument();
            if (!Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING, at.X, at.Y, pp.Z,
                    aNode, aHead, 1, 3.0f, 0f)) { carNoNode++; return false; }
            Vector3 node = aNode.GetResult<Vector3>();
            float heading = aHead.GetResult<float>();
            float distance = node.DistanceTo(pp);
            // Accepts road nodes 50–200 m away and at most 40 m above or below the player; other
            // nodes count as "no node".
            if (distance < 50f || distance > 200f || Math.Abs(node.Z - pp.Z) > 40f) { carNoNode++; return false; }
            if (distance < 110f && OnScreen(node, 3f)) { carSeen++; return false; }
            if (!behind && OnScreen(node, 3f) && distance < 150f) { carSeen++; return false; }
            // Any vehicle within 7 m or ped within 4 m of the node blocks the spawn, which keeps
            // cars from spawning inside others.
            if (World.GetNearbyVehicles(node, 7f).Length > 0 || World.GetNearbyPeds(node, 4f).Length > 0)
            { carBlocked++; return false; }
            Vehicle car = Spawn.Vehicle(new Model(hash), node + new Vector3(0f, 0f, 0.3f), heading);
            Ped driver = null;
            if (car != null && car.Exists())
                driver = Function.Call<Ped>(Hash.CREATE_RANDOM_PED_AS_DRIVER, car, false);
            // A car without a driver is deleted again, so the list only ever holds car and driver
            // pairs.
            if (car == null || driver == null || !driver.Exists())    // Fahrer-Fehlschlag ⇒ Auto zurück
            {
                if (car != null && car.Exists()) car.Delete();
                return false;
            }
            Function.Call((Hash)0x49733E92263139D1, car, 5f);
            Function.Call(Hash.SET_VEHICLE_ENGINE_ON, car, true, true, false);
            // The driver wanders at speed 17, and an initial forward speed of 8 gets the car
            // moving at once instead of starting from a standstill.
            Function.Call(Hash.TASK_VEHICLE_DRIVE_WANDER, driver, car, 17f, 786603);
            Function.Call(Hash.SET_VEHICLE_FORWARD_SPEED, car, 8f);
            cars.Add((car, driver));
            carMade++;
            worldCars++;
            // The driver is a ped as well, so both world counters go up until the next scan.
            worldPeds++;
            return true;
        }

        // ------- Beseitigen -------
        void Prune(Ped player)
        {
            Vector3 pp = player.Position;
            // Runs backwards so RemoveAt does not shift entries that have not been checked yet.
            for (int i = peds.Count - 1; i >= 0; i--)
            {
                Ped p = peds[i];
                if (p.Exists() && !p.IsDead && p.Position.DistanceTo(pp) < PedDrop) continue;
                Drop(p);
                peds.RemoveAt(i);
            }
            for (int i = cars.Count - 1; i >= 0; i--)
            {
                var c = cars[i];
                // A car stays tracked only while it is alive, within CarDrop, not taken by the
                // player, and its living driver is still inside it.
                bool keep = c.car.Exists() && !c.car.IsDead
                    && c.car.Position.DistanceTo(pp) < CarDrop
                    && c.car != player.CurrentVehicle && c.driver != null && c.driver.Exists()
                    && !c.driver.IsDead && c.driver.IsInVehicle(c.car);
                if (keep) continue;
                DropCar(cars[i]);
                cars.RemoveAt(i);
            }
        }

        void DropFarthestPeds(Ped player, int n)
        {
            Vector3 pp = player.Position;
            // ToList fixes the selection first, so removing from peds during the loop does not
            // break the enumeration.
            foreach (Ped p in peds.OrderByDescending(x => x.Position.DistanceTo(pp)).Take(n).ToList())
            { Drop(p); peds.Remove(p); }
        }

        void DropFarthestCars(Ped player, int n)
        {
            Vector3 pp = player.Position;
            // Same pattern as for peds, sorted by the car's distance.
            foreach (var c in cars.OrderByDescending(x => x.car.Position.DistanceTo(pp)).Take(n).ToList())
            { DropCar(c); cars.Remove(c); }
        }

        // Nur löschen, was weit weg und nicht im Bild ist.
        static bool Gone(Entity e)
        {
            Ped me = Game.Player.Character;
            // Returns false when there is no player character, so every entity is then only
            // released.
            return me != null && e.Position.DistanceTo(me.Position) > 80f && !e.IsOnScreen;
        }

        static void Drop(Ped p)
        {
            if (p == null || !p.Exists()) return;
            // Living peds are deleted only when far, off screen and on foot; all others are handed
            // back to the game.
            if (!p.IsDead && Gone(p) && !p.IsInVehicle()) p.Delete(); // Tote bleiben liegen
            else p.MarkAsNoLongerNeeded();
        }

        static void DropCar((Vehicle car, Ped driver) c)
        {
            Ped me = Game.Player.Character;
            // The player's current or last vehicle is never deleted, only released.
            bool keep = c.car != null && c.car.Exists() && me != null
                && (c.car == me.CurrentVehicle || c.car == me.LastVehicle); // nicht das eigene oder eben verlassene
            if (c.car != null && c.car.Exists() && !keep && Gone(c.car))
            {
                // Fahrer im Wagen gleich mit löschen.
                if (c.driver != null && c.driver.Exists() && c.driver.IsInVehicle(c.car)) c.driver.Delete();
                c.car.Delete();
                if (c.driver != null && c.driver.Exists()) c.driver.MarkAsNoLongerNeeded();
            }
            else
            {
                if (c.car != null && c.car.Exists()) c.car.MarkAsNoLongerNeeded();
                if (c.driver != null && c.driver.Exists()) c.driver.MarkAsNoLongerNeeded();
            }
        }

        // Sofort alles, was wir beigetragen haben (Jobende, Onlinegehen, …).
        public void DropAll()
        {
            foreach (Ped p in peds) Drop(p);
            foreach (var c in cars) DropCar(c);
            // Lists are cleared after the drop calls, so nothing is tracked anymore.
            peds.Clear(); cars.Clear();
            // Zero targets stop any spawning until the next count computes new ones.
            pedTarget = carTarget = 0;
        }
    }
}

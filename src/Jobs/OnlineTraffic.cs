using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using StreetsOfLS.Core;
using StreetsOfLS.Ui;

namespace StreetsOfLS.Jobs
{
    // Swaps a share of unseen street traffic for DLC models of the same kind
    // (car or bike). The driver is moved across and the speed carries over.
    public class OnlineTraffic
    {
        public const string Id = "onlinetraffic";
        public const int DefaultShare = 30;
        private readonly SideJobs jobs;

        public bool Enabled { get { return jobs.IsEnabled(Id); } }
        public int SwappedCount { get; private set; }
        /// <summary>
        /// Reading this builds the model list on first use.
        /// </summary>
        public int ModelCount { get { return Models().Count; } }

        public OnlineTraffic(SideJobs jobs)
        {
            this.jobs = jobs;
        }

        // Every DLC car and bike in the game's image whose class fits road
        // traffic. The full list is built once; the returned list leaves out
        // the models on the player's traffic blocked list.
        private List<int> Models()
        {
            // After ListChanged clears the filtered list, it is rebuilt from the cached full list
            // without querying the game again.
            if (models != null) return models;
            if (all != null)
            {
                var blockedNow = jobs.TrafficBlocked;
                models = all.Where(delegate(int h) { return !blockedNow.Contains(h); }).ToList();
                return models;
            }
            all = new List<int>();
            models = new List<int>();
            var count = Function.Call<int>(Hash.GET_NUM_DLC_VEHICLES);
            for (int i = 0; i < count;i++)
            {
                var hash = Function.Call<int>(Hash.GET_DLC_VEHICLE_MODEL, i);
                if (hash == 0 || !Function.Call<bool>(Hash.IS_MODEL_IN_CDIMAGE, hash)) continue;
                if (!Function.Call<bool>(Hash.IS_MODEL_A_VEHICLE, hash)) continue;
                if (!TrafficClasses.Contains(Function.Call<int>(Hash.GET_VEHICLE_CLASS_FROM_NAME, hash))) continue;
                var car = Function.Call<bool>(Hash.IS_THIS_MODEL_A_CAR, hash);
                var bike = Function.Call<bool>(Hash.IS_THIS_MODEL_A_BIKE, hash);
                if (!car && !bike) continue;
                // The set drops duplicate hashes and also lets Candidate skip vehicles that are
                // already DLC models.
                if (modelSet.Add(hash)) all.Add(hash);
            }
            var blocked = jobs.TrafficBlocked;
            models = all.Where(delegate(int h) { return !blocked.Contains(h); }).ToList();
            Log.Write("Online traffic: " + all.Count + " DLC vehicles of " + count
                + " fit traffic, " + (all.Count - models.Count) + " blocked.");
            return models;
        }

        // Every fitting DLC model, blocked or not.
        public List<int> AllModels()
        {
            // The call makes sure the full list exists. The list itself is returned, not a copy.
            Models();
            return all;
        }

        // The blocked list changed: whatever the pool still holds under an
        // unticked model goes back, so the change shows at once.
        public void ListChanged()
        {
            // The next Models call then applies the new blocked list.
            models = null;
            var blocked = jobs.TrafficBlocked;
            // ToList is needed because Release removes from the pool while it is being walked.
            foreach (var model in pool.Where(blocked.Contains).ToList()) Release(model);
        }

        // Every quarter second: look after the swapped cars, request DLC
        // models into the pool, and swap up to three unseen traffic vehicles
        // into loaded pool models. Each pool model serves 3 swaps before it
        // is released again.
        public void Tick(Ped player)
        {
            if (!Enabled) { DropAll(); return; }
            var time = Ui.Ui.Time;
            TrackDriven(player);
            if (time >= nextPrune)
            {
                // Handles of entities that no longer exist are dropped every 30 s, so the sets
                // don't keep growing.
                nextPrune = time + 30f;
                Prune();
            }
            if (time < nextScan) return;
            nextScan = time + 0.25f;
            // With every model blocked or none found, nothing is requested and nothing is swapped.
            if (Models().Count == 0) return;
            Keep(player);
            FillPool();
            if (time >= nextLog)
            {
                nextLog = time + 60f;
                Log.Write("Online traffic: " + SwappedCount + " swapped, " + kept.Count
                    + " kept, " + pool.Count(Loaded) + " models ready.");
            }
            var share = jobs.TrafficShare;
            var converted = 0;
            foreach (var vehicle in World.GetNearbyVehicles(player.Position, 260f))
            {
                if (seen.Contains(vehicle.Handle)) continue;
                if (!Candidate(vehicle, player)) { seen.Add(vehicle.Handle); continue; }
                // Vehicles still in view are not marked, so they can be tried again once they
                // drift out of sight.
                if (!Unseen(vehicle, player)) continue;
                var bike = vehicle.Model.IsBike;
                // A requested model loads over later ticks, so only loaded models of the same kind
                // (bike or not) qualify.
                var ready = pool.Where(delegate(int m)
                    { return Loaded(m) && Function.Call<bool>(Hash.IS_THIS_MODEL_A_BIKE, m) == bike; }).ToList();
                if (ready.Count == 0) continue;
                // A vehicle is marked seen only once a ready model of its kind exists. Until then
                // it is retried each scan, and after that it gets exactly one share roll.
                seen.Add(vehicle.Handle);
                // The share is a percentage against 0..99. At 30 about 30 in 100 eligible vehicles
                // swap, at 0 none do, and at 100 all do.
                if (rnd.Next(100) >= share) continue;
                var model = ready[rnd.Next(ready.Count)];
                Swap(vehicle, model);
                uses[model] = (uses.TryGetValue(model, out var u) ? u : 0) + 1;
                // An armed model is dropped at once, and any other model after its third use, so
                // the pool keeps cycling through new models.
                if (armed.Contains(model) || uses[model] >= UsesPerModel) Release(model);
                // At most three swaps per scan.
                if (++converted >= 3) break;
            }
        }

        private static bool Loaded(int m)
        {
            return Function.Call<bool>(Hash.HAS_MODEL_LOADED, m);
        }

        private void FillPool()
        {
            var cars = pool.Count(delegate(int m)
                { return !Function.Call<bool>(Hash.IS_THIS_MODEL_A_BIKE, m); });
            var bikes = pool.Count - cars;
            // Up to 20 picks a tick, until 5 cars and 2 bikes are requested.
            for (var i = 0; i < 20 && (cars < PoolCars || bikes < PoolBikes); i++)
            {
                var model = Pick();
                // Pick returns 0 when it finds nothing usable; models already in the pool are
                // skipped.
                if (model == 0 || pool.Contains(model)) continue;
                var bike = Function.Call<bool>(Hash.IS_THIS_MODEL_A_BIKE, model);
                // Once one kind is full, further picks of that kind are passed over.
                if (bike ? bikes >= PoolBikes : cars >= PoolCars) continue;
                Function.Call(Hash.REQUEST_MODEL, model);
                pool.Add(model);
                uses[model] = 0;
                if (bike) bikes++; else cars++;
            }
        }

        private void Release(int model)
        {
            pool.Remove(model);
            uses.Remove(model);
            Function.Call(Hash.SET_MODEL_AS_NO_LONGER_NEEDED, model);
        }

        // Swapped cars and their drivers are held while they drive on nearby.
        // Once gone, dead, too far, taken by the player or left without their
        // driver, they go back to the game.
        private void Keep(Ped player)
        {
            // Walking backwards keeps RemoveAt from skipping entries. Over the cap, the newest
            // entries go first until 40 remain.
            for (var i = kept.Count - 1; i >= 0; i--)
            {
                var (car, driver) = kept[i];
                var gone = !car.Exists() || car.IsDead
                    || car.Position.DistanceTo(player.Position) > KeepDistance
                    || car == player.CurrentVehicle
                    || driver == null || !driver.Exists() || driver.IsDead || !driver.IsInVehicle(car);
                // Over the cap, the newest entries go as well.
                if (gone || kept.Count > MaxKept)
                {
                    if (car.Exists()) car.MarkAsNoLongerNeeded();
                    if (driver != null && driver.Exists()) driver.MarkAsNoLongerNeeded();
                    kept.RemoveAt(i);
                }
            }
        }

        // Traffic turned off: release everything we own back to vanilla.
        private void DropAll()
        {
            foreach (var model in pool.ToList()) Release(model);
            foreach (var k in kept)
            {
                if (k.car.Exists()) k.car.MarkAsNoLongerNeeded();
                if (k.driver != null && k.driver.Exists()) k.driver.MarkAsNoLongerNeeded();
            }
            kept.Clear();
        }

        // A random model that is not known to be armed; 0 after 8 misses.
        private int Pick()
        {
            var list = Models();
            if (list.Count == 0) return 0;
            // Eight tries keep the loop bounded when most models are marked armed.
            for (var tries = 0; tries < 8; tries++)
            {
                var model = list[rnd.Next(list.Count)];
                if (!armed.Contains(model)) return model;
            }
            return 0;
        }

        // Ambient traffic of a fitting class with a live, non-player,
        // non-mission driver and no passengers; DLC models are left alone.
        private bool Candidate(Vehicle v, Ped player)
        {
            if (!v.Exists() || v.IsDead) return false;
            if (modelSet.Contains(v.Model.Hash)) return false;
            if (Function.Call<bool>(Hash.IS_ENTITY_A_MISSION_ENTITY, v)) return false;
            // The player's current and last vehicles are never swapped.
            if (v == player.LastVehicle || v == player.CurrentVehicle) return false;
            if (!TrafficClasses.Contains((int)v.ClassType)) return false;
            var driver = v.Driver;
            if (driver == null || !driver.Exists() || driver.IsDead) return false;
            if (Function.Call<bool>(Hash.IS_PED_A_PLAYER, driver)) return false;
            if (Function.Call<bool>(Hash.IS_ENTITY_A_MISSION_ENTITY, driver)) return false;
            return v.PassengerCount == 0;
        }

        private static bool Unseen(Vehicle v, Ped player)
        {
            var distance = v.Position.DistanceTo(player.Position);
            // A vehicle 60 m away and on screen is skipped, while one 120 m away counts even if it
            // is on screen. Nothing within 35 m is ever swapped.
            return distance > 35f && (distance > 100f || !v.IsOnScreen);
        }

        private bool Swap(Vehicle old, int model)
        {
            var position = old.Position;
            var heading = old.Heading;
            var speed = old.Speed;
            var driver = old.Driver;
            // The new car spawns 40 m above the old one so the two never overlap; it is moved down
            // only after the old car is deleted.
            var fresh = Spawn.Vehicle(new Model(model), position + new Vector3(0f, 0f, 40f), heading);
            if (fresh == null || !fresh.Exists()) return false;
            // An armed one spawned after all: ban it and use something else.
            if (Function.Call<bool>(Hash.DOES_VEHICLE_HAVE_WEAPONS, fresh))
            {
                armed.Add(model);
                fresh.Delete();
                return false;
            }
            // The driver goes into the new car before the old car is deleted, so the driver is no
            // longer inside it when it is removed.
            Function.Call(Hash.SET_PED_INTO_VEHICLE, driver, fresh, -1);
            old.Delete();
            fresh.Position = position;
            fresh.Heading = heading;
            Function.Call(Hash.SET_VEHICLE_ON_GROUND_PROPERLY, fresh, 5f);
            Function.Call(Hash.SET_VEHICLE_ENGINE_ON, fresh, true, true, false);
            // A car below 1 m/s is left standing rather than pushed forward.
            if (speed > 1f) Function.Call(Hash.SET_VEHICLE_FORWARD_SPEED, fresh, speed);
            Function.Call(Hash.TASK_VEHICLE_DRIVE_WANDER, driver, fresh, 17f, 786603);
            seen.Add(fresh.Handle);
            swapped.Add(fresh.Handle);
            SwappedCount++;
            // The driver is kept from being cleaned up while it is held; Keep or DropAll hands it
            // back.
            driver.IsPersistent = true;
            kept.Add((fresh, driver));
            return true;
        }

        // Taking the wheel of a swapped car is reported once per vehicle.
        private void TrackDriven(Ped player)
        {
            var v = player.CurrentVehicle;
            // The report fires only when the vehicle changes. Getting back into the same car
            // without driving another in between does not report it again.
            if (v == null || !v.Exists() || v.Handle == lastDriven
                || player.SeatIndex != VehicleSeat.Driver) return;
            lastDriven = v.Handle;
            if (swapped.Contains(v.Handle)) jobs.OnlineCarDriven(v.Model.Hash);
        }

        private void Prune()
        {
            seen.RemoveWhere(delegate(int h) { return !Function.Call<bool>(Hash.DOES_ENTITY_EXIST, h); });
            swapped.RemoveWhere(delegate(int h) { return !Function.Call<bool>(Hash.DOES_ENTITY_EXIST, h); });
        }

        private readonly System.Random rnd = new System.Random();
        private List<int> models;
        private readonly HashSet<int> modelSet = new HashSet<int>();
        private readonly HashSet<int> armed = new HashSet<int>();
        private readonly HashSet<int> seen = new HashSet<int>();
        private readonly HashSet<int> swapped = new HashSet<int>();
        private readonly List<int> pool = new List<int>();
        private readonly Dictionary<int, int> uses = new Dictionary<int, int>();
        private readonly List<(Vehicle car, Ped driver)> kept = new List<(Vehicle, Ped)>();
        private List<int> all;
        private float nextScan, nextPrune, nextLog;
        private int lastDriven;
        private const int PoolCars = 5;      // car models requested at once
        private const int PoolBikes = 2;
        private const int UsesPerModel = 3;  // spawns before a model is released
        private const int MaxKept = 40;      // cap on swapped vehicles held
        private const float KeepDistance = 280f;

        // Road traffic classes: cars, motorcycles, off-road and vans.
        private static readonly HashSet<int> TrafficClasses = new HashSet<int> {
            (int)VehicleClass.Compacts, (int)VehicleClass.Sedans,
            (int)VehicleClass.SUVs, (int)VehicleClass.Coupes,
            (int)VehicleClass.Muscle, (int)VehicleClass.SportsClassics,
            (int)VehicleClass.Sports, (int)VehicleClass.Super,
            (int)VehicleClass.Motorcycles, (int)VehicleClass.OffRoad, (int)VehicleClass.Vans
        };

        // Models on the traffic blocked list by default.
        private static readonly string[] Silly = {
            "veto", "veto2", "monster", "monster3", "monster4", "monster5", "monstrociti", "marshall",
            "rcbandito", "minitank", "cerberus", "cerberus2", "cerberus3", "bruiser", "bruiser2", "bruiser3",
            "brutus", "brutus2", "brutus3", "dominator4", "dominator5", "dominator6", "impaler2", "impaler3",
            "impaler4", "imperator", "imperator2", "imperator3", "issi4", "issi5", "issi6", "slamvan4",
            "slamvan5", "slamvan6", "zr380", "zr3802", "zr3803", "deathbike", "deathbike2", "deathbike3",
            "scarab", "scarab2", "scarab3", "dune2", "dune4", "dune5", "phantom2", "boxville5", "zhaba",
            "trophytruck2"
        };

        public static IEnumerable<int> DefaultBlocked()
        {
            // Names are hashed the same way the game hashes model names.
            return Silly.Select(delegate(string n) { return Game.GenerateHash(n); });
        }
    }
}

/*
 * Runs escalating levels of chasing a crewed getaway car. NewLevel spawns a car on a road within a
 * radius that grows with Level. It fills its seats with crooks whose count, weapons and accuracy
 * scale with Level, sets the first crook driving, and sets a deadline. OnTick clears the wanted
 * level, counts living crooks and, once none remain, pays through LevelDone and schedules the next
 * level 4 later via nextLevelAt. While a level runs, drivers flee once the player is within 90;
 * from level 5, crooks not already fighting attack within 35.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA; using GTA.Math; using GTA.Native;
using StreetsOfLS.Core; using StreetsOfLS.Ui;

namespace StreetsOfLS.Jobs
{
    /// <summary>
    /// Police patrol: a getaway car somewhere nearby with the crooks already inside (armed from
    /// level 3). Take them all down; each next level starts a little further away and gets harder.
    /// </summary>
    public class Vigilante : SideJob
    {
        static readonly string[] Police = { "police", "police2", "police3", "police4", "policeb",
                                            "policet", "sheriff", "sheriff2", "fbi", "fbi2", "pranger", "riot", "polmav" };
        static readonly string[] Cars = { "sultan", "buffalo", "tailgater", "oracle", "fugitive",
                                          "baller", "dominator", "felon", "schafter2", "washington" };
        static readonly string[] Crooks = { "g_m_y_strpunk_01", "g_m_y_strpunk_02", "a_m_y_methhead_01",
                                            "g_m_y_mexgoon_02", "g_m_y_ballaorig_01", "a_m_y_mexthug_01",
                                            "g_m_m_armgoon_01", "g_m_y_korean_01" };

        Vehicle car;
        /// <summary>
        /// Nonzero only during the pause between levels; OnTick treats any positive value as
        /// waiting.
        /// </summary>
        float nextLevelAt;
        /// <summary>
        /// Set once per level so the flee order is issued only once; NewLevel resets it.
        /// </summary>
        bool fleeing;
        /// <summary>
        /// Holds every crook spawned this level, dead or alive, so the kill count keeps its total.
        /// </summary>
        readonly List<Ped> crooks = new List<Ped>();

        public Vigilante(SideJobs m) : base(m) { }
        public override string Id { get { return "vigilante"; } }
        public override bool Eligible(Vehicle v) { return ModelIs(v, Police); }
        protected override void OnStart() { nextLevelAt = 0; NewLevel(); }

        void NewLevel()
        {
            crooks.Clear();
            fleeing = false;
            var p = Game.Player.Character;
            // Level 0 gives 250 and level 10 gives 650; the 900 cap applies from level 17. The
            // spot lies between 70% and 100% of the radius.
            float radius = Math.Min(900f, 250f + Level * 40f);
            Vector3 spot; float h;
            if (!RoadSpot(p.Position, radius * 0.7f, radius, out spot, out h, true)) { Stop(Loc.T("pw.noroad"), true); return; }
            car = SpawnVehicle(Cars[Rnd.Next(Cars.Length)], spot, h);
            if (car == null) { Stop(Loc.T("pw.fail"), true); return; }

            // Integer division: levels 0–2 give 1 crook, 3–5 give 2, 6–8 give 3 and 9 and up give
            // 4.
            int n = Math.Min(4, 1 + Level / 3);
            var seats = new[] { VehicleSeat.Driver, VehicleSeat.Passenger, VehicleSeat.LeftRear, VehicleSeat.RightRear };
            // The loop is also bounded by the car's seats, and n ≤ 4 keeps i inside the seats
            // array.
            for (int i = 0; i < n && i < car.PassengerCapacity + 1; i++)
            {
                var mdl = new Model(Crooks[Rnd.Next(Crooks.Length)]);
                // A model that fails to load skips that seat, so a level can start with fewer
                // crooks than n.
                if (!Spawn.Load(mdl, 1500)) continue;
                var c = Spawn.PedOnSeat(car, seats[i], mdl);
                mdl.MarkAsNoLongerNeeded();
                if (c == null) continue;
                Track(c);
                // Levels 3–6 get a pistol and 7 and up a MicroSMG, each with 300 rounds.
                if (Level >= 3) c.Weapons.Give(Level >= 7 ? WeaponHash.MicroSMG : WeaponHash.Pistol, 300, true, true);
                // Level 3 gives 22, and the 60 cap applies from level 13.
                c.Accuracy = Math.Min(60, 10 + Level * 4);
                Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, c, 46, Level >= 5);
                Function.Call(Hash.SET_PED_FLEE_ATTRIBUTES, c, 0, false);
                crooks.Add(c);
                Blip(c, 1, Loc.T("job.vigilante.crook"), false);
            }
            // With no crook spawned the level can't be won, so the job ends.
            if (crooks.Count == 0) { Stop(Loc.T("pw.fail"), true); return; }
            // The first crook added gets the driving task at speed 18 + Level.
            Function.Call(Hash.TASK_VEHICLE_DRIVE_WANDER, crooks[0], car, 18f + Level, 786468);
            // A spawn 200 away gives 90 + 25 = 115 on the clock.
            EndsAt = Ui.Ui.Time + 90f + spot.DistanceTo(p.Position) / 8f;
            Toast.Show(Title, string.Format("{0} {1}", Loc.T("job.level"), Level), new Col(80, 160, 255, 255), Loc.T("job.vigilante.go"));
        }

        protected override void OnTick(Ped p)
        {
            NoWanted();
            if (nextLevelAt > 0)
            {
                Objective = Loc.T("job.nextlevel");
                if (Ui.Ui.Time >= nextLevelAt) { nextLevelAt = 0; NewLevel(); }
                return;
            }
            // A crook that no longer exists counts as taken down, just like a dead one.
            int alive = crooks.Count(c => c.Exists() && !c.IsDead);
            Objective = string.Format("{0}: {1}/{2}", Loc.T("job.vigilante.kill"), crooks.Count - alive, crooks.Count);
            Detail = null;

            if (alive == 0)
            {
                // Pay grows with the square of the level: level 4 pays 800.
                LevelDone(50 * Level * Level);
                EndsAt = 0;
                nextLevelAt = Ui.Ui.Time + 4f;
                return;
            }
            var live = crooks.Where(c => c.Exists() && !c.IsDead).ToList();
            // Safe because alive > 0 here, so live is never empty.
            float near = live.Min(c => c.Position.DistanceTo(p.Position));
            if (!fleeing && near < 90f)
            {
                fleeing = true;
                // Only crooks in the driver's seat get the flee task; passengers ride along.
                foreach (var c in live.Where(c => c.IsInVehicle() && c.SeatIndex == VehicleSeat.Driver))
                    Function.Call(Hash.TASK_SMART_FLEE_PED, c, p, 1000f, -1, false, false);
            }
            if (Level >= 5 && near < 35f)
            {
                // Crooks already in combat are skipped so the order isn't reissued every tick.
                foreach (var c in live.Where(c => !c.IsInCombat))
                    c.Task.Combat(p);
            }
        }
    }
}

/*
 * Runs the firefighter side job in levels. Each level places parked cars on road spots around the
 * player and marks them on the map; a car is set alight once the player comes within 160 m. From
 * level 3 on, a cowering person is placed next to each car. A site counts as put out when, with
 * the player within 70 m, neither the car nor its person is burning and no fires remain within 7
 * m. Once all sites are out, the level is paid, its script fires are removed, and after a
 * four-second pause a new level is built. OnStop removes the script fires and car fires that are
 * still tracked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using StreetsOfLS.Core;
using StreetsOfLS.Ui;

namespace StreetsOfLS.Jobs
{
    // Feuerwehr: Autos am Strassenrand fangen Feuer, sobald man in die Nähe kommt –
    // hinfahren und löschen. Ab Stufe 3 kauert neben jedem Wrack ein Mensch, der
    // mitbrennt. Stufe 1: ein Brand, alle vier Stufen einer mehr (max. 4).
    public class Firefighter : SideJob
    {
        public Firefighter(SideJobs m) : base(m) { }
        public override string Id { get { return "firefighter"; } }
        public override bool Eligible(Vehicle v) { return ModelIs(v, "firetruk"); }

        static readonly string[] Cars = { "asea", "emperor", "premier", "ingot", "stanier", "primo", "regina",
                                          "tornado", "blista", "dilettante" };
        static readonly string[] People = { "a_m_y_genstreet_01", "a_m_m_salton_01", "a_f_y_tourist_01", "a_m_y_hipster_01" };

        class Site
        {
            /// <summary>
            /// Taken from the car when the site is created; distance checks and the fire count use
            /// this point, not the car's current position.
            /// </summary>
            public Vector3 Pos;
            public Vehicle Car;
            public Ped Victim;
            /// <summary>
            /// Lit is set when the fire starts and Out once it is put out; sites that are out are
            /// skipped in OnTick.
            /// </summary>
            public bool Lit, Out;
            public int Blip;
            /// <summary>
            /// Handles from START_SCRIPT_FIRE, which ClearFires later removes.
            /// </summary>
            public readonly List<int> Fires = new List<int>();
        }

        readonly List<Site> sites = new List<Site>();
        /// <summary>
        /// Nonzero only during the pause between levels, when it holds the time at which the next
        /// level starts.
        /// </summary>
        float nextLevelAt;

        protected override void OnStart() { nextLevelAt = 0f; NewLevel(); }

        void NewLevel()
        {
            // Fires are cleared before the old sites are dropped; after sites.Clear their handles
            // could not be reached anymore.
            ClearFires();
            sites.Clear();
            Ped p = Game.Player.Character;
            // One site for levels 1–3, two for 4–7, three for 8–11, and four from level 12 on.
            int n = Math.Min(4, 1 + Level / 4);
            // Level 1 gives a reach of 300, so spots lie 180–300 m away; the reach stops growing
            // at 1100 from level 17 on.
            float reach = Math.Min(1100f, 250f + Level * 50f);
            for (int i = 0; i < n; i++)
            {
                Vector3 at; float head;
                // A site whose road spot or car cannot be made is skipped, so a level may end up
                // with fewer sites than n.
                if (!RoadSpot(p.Position, reach * 0.6f, reach, out at, out head, true)) continue;
                Vehicle car = SpawnVehicle(Cars[Rnd.Next(Cars.Length)], at, head);
                if (car == null) continue;
                Function.Call(Hash.SET_ENTITY_PROOFS, car, false, false, true, false, false, false, false, false);   // explodiert nicht
                car.IsEngineRunning = false;
                var s = new Site { Pos = car.Position, Car = car };
                if (Level >= 3)
                {
                    s.Victim = SpawnPed(People[Rnd.Next(People.Length)], car.Position + car.RightVector * 3f);
                    if (s.Victim != null)
                    {
                        // The person cannot die while cowering next to the fire; this is undone
                        // once the site is out.
                        s.Victim.IsInvincible = true;
                        Function.Call(Hash.TASK_COWER, s.Victim, -1);
                    }
                }
                s.Blip = Blip(car, 1, Loc.T("job.firefighter.fire"), false);
                sites.Add(s);
            }
            // If no site could be placed, the job stops with the no-road message.
            if (sites.Count == 0) { Stop(Loc.T("pw.noroad"), true); return; }
            // Time limit: 70 s, plus the farthest site's distance divided by 7, plus 25 s per
            // site. One site 280 m away gives 70 + 40 + 25 = 135 s.
            EndsAt = Ui.Ui.Time + 70f + sites.Max(s => s.Pos.DistanceTo(p.Position)) / 7f + sites.Count * 25f;
            Toast.Show(Title, Loc.T("job.level") + " " + Level, new Col(80, 160, 255, 255),
                       Loc.T("job.firefighter.go") + ": " + sites.Count);
        }

        void Light(Site s)
        {
            s.Lit = true;
            Function.Call(Hash.START_ENTITY_FIRE, s.Car);
            for (int i = 0; i < 3; i++)
            {
                Vector3 at = s.Pos + new Vector3((float)(Rnd.NextDouble() - 0.5) * 4f, (float)(Rnd.NextDouble() - 0.5) * 4f, -0.4f);
                // Three script fires are placed within ±2 m of the site, slightly below its
                // recorded position.
                s.Fires.Add(Function.Call<int>(Hash.START_SCRIPT_FIRE, at.X, at.Y, at.Z, 12, false));
            }
            if (s.Victim != null && s.Victim.Exists()) Function.Call(Hash.START_ENTITY_FIRE, s.Victim);
        }

        protected override void OnTick(Ped p)
        {
            // During the pause, only the next-level text is shown; when the pause ends, the new
            // level is built and this tick does nothing else.
            if (nextLevelAt > 0f)
            {
                Objective = Loc.T("job.nextlevel");
                if (Ui.Ui.Time < nextLevelAt) return;
                nextLevelAt = 0f;
                NewLevel();
                return;
            }
            foreach (var s in sites.Where(x => !x.Out))
            {
                float d = s.Pos.DistanceTo(p.Position);
                // Lighting happens once, within 160 m; a site is not checked on the same tick that
                // it is lit.
                if (!s.Lit) { if (d < 160f) Light(s); continue; }
                if (d > 70f) continue;     // zu weit weg, zählt nicht
                bool burning = s.Car != null && s.Car.Exists() && Function.Call<bool>(Hash.IS_ENTITY_ON_FIRE, s.Car);
                bool victimBurns = s.Victim != null && s.Victim.Exists() && Function.Call<bool>(Hash.IS_ENTITY_ON_FIRE, s.Victim);
                int fires = Function.Call<int>(Hash.GET_NUMBER_OF_FIRES_IN_RANGE, s.Pos.X, s.Pos.Y, s.Pos.Z, 7f);
                // All three checks must be clear at once. Even a small remaining fire, or a person
                // who is still burning, keeps the site open.
                if (!burning && !victimBurns && fires <= 0)
                {
                    s.Out = true;
                    Unblip(s.Blip);
                    if (s.Victim != null && s.Victim.Exists())
                    {
                        s.Victim.IsInvincible = false;
                        Function.Call(Hash.TASK_WANDER_STANDARD, s.Victim, 10f, 10);
                    }
                    PlayCheckpointSound();
                }
            }
            int putOut = sites.Count(s => s.Out);
            Objective = Loc.T("job.firefighter.put") + ": " + putOut + "/" + sites.Count;
            Detail = null;
            if (putOut < sites.Count) return;
            // The reward grows with the square of the level: level 3 pays 50 * 9 = 450.
            LevelDone(50 * Level * Level);
            ClearFires();
            // Clearing EndsAt stops the time limit during the pause between levels.
            EndsAt = 0f;
            nextLevelAt = Ui.Ui.Time + 4f;
        }

        static void PlayCheckpointSound()
        {
            Gfx.Sound("CHECKPOINT_NORMAL", "HUD_MINI_GAME_SOUNDSET");
        }

        void ClearFires()
        {
            foreach (var s in sites)
            {
                foreach (int h in s.Fires) Function.Call(Hash.REMOVE_SCRIPT_FIRE, h);
                s.Fires.Clear();
                if (s.Car != null && s.Car.Exists()) Function.Call(Hash.STOP_ENTITY_FIRE, s.Car);
            }
        }

        protected override void OnStop()
        {
            ClearFires();
        }
    }
}

/*
 * Runs an ambulance side job in levels: each level places bleeding pedestrians on kerbs around the
 * player, who must pick them up, at most three at a time, and stop at the nearest of six hospitals
 * to unload them. NewLevel spawns the patients and sets the deadline. OnTick then checks for
 * deaths, keeps the patients writhing, takes time off for crash damage, boards patients at their
 * stops and delivers them. The patients list is the shared state: each entry moves from waiting to
 * Aboard to Delivered. Once every entry is Delivered the level pays out, and a four-second pause
 * comes before the next NewLevel.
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
    public class Paramedic : SideJob
    {
        /// <summary>
        /// Per-patient state. Blip holds a map marker handle, with 0 meaning none. Aboard is set
        /// once the ped is told to board and is cleared again if the ped is left behind. Delivered
        /// never resets within a level.
        /// </summary>
        private class Patient
        {
            public Ped Ped;
            public int Blip;
            public bool Aboard;
            public bool Delivered;
            /// <summary>
            /// Road point beside the patient where the ambulance must stop to pick them up.
            /// </summary>
            public Vector3 Stop;
        }

        private static readonly Vector3[] Hospitals =
        {
            new Vector3(298f, -584f, 43f),
            new Vector3(340f, -1396f, 32f),
            new Vector3(-449f, -341f, 34f),
            new Vector3(1151f, -1529f, 34f),
            new Vector3(1839f, 3672f, 34f),
            new Vector3(-247f, 6331f, 32f)
        };
        private static readonly string[] People = { "a_m_y_hipster_01", "a_f_y_tourist_01", "a_m_m_bevhills_01",
            "a_f_m_downtown_01", "a_m_y_genstreet_01", "a_f_y_hipster_02", "a_m_o_soucent_01", "a_f_y_soucent_02" };
        /// <summary>
        /// Most patients that may be aboard at once. It is also the denominator shown in the HUD
        /// detail line.
        /// </summary>
        private const int Capacity = 3;

        private readonly List<Patient> patients = new List<Patient>();
        private int hospitalBlip;
        /// <summary>
        /// Nonzero only between levels, where it holds the Ui time at which the next level starts.
        /// </summary>
        private float nextLevelAt;
        private float nextGroan;
        /// <summary>
        /// BodyHealth seen on the previous tick in an eligible vehicle. The value -1 means no
        /// reading yet, so the first tick only records a baseline and takes no time off.
        /// </summary>
        private float lastBody = -1f;
        /// <summary>
        /// Earliest Ui time at which the crash warning toast may show again.
        /// </summary>
        private float nextHurtToast;

        private const string WritheDict = "combat@damage@writhe";
        private const float DeliveryBonus = 30f;

        protected override string TimeoutText => Loc.T("job.paramedic.bled");

        public Paramedic(SideJobs m) : base(m)
        {
        }

        public override string Id => "paramedic";

        public override bool Eligible(Vehicle v) => ModelIs(v, "ambulance");

        /// <summary>
        /// Clears the crash baseline and any pending intermission so a restarted job doesn't carry
        /// state from an earlier run.
        /// </summary>
        protected override void OnStart()
        {
            lastBody = -1f;
            nextLevelAt = 0f;
            NewLevel();
        }

        private void NewLevel()
        {
            patients.Clear();
            hospitalBlip = 0;
            Ped p = Game.Player.Character;
            float sum = 0;
            // Makes Level spawn attempts. Failed road searches or spawns are skipped, so a level
            // can end up with fewer patients than Level.
            for (int i = 0; i < Level; i++)
            {
                Vector3 spot;
                // The search ring grows with level and is capped at 1200. At Level 3 it runs from
                // 150 to 580 m; at Level 14 the formula gives 1240, so 1200 is used.
                if (!RoadSpot(p.Position, 150f, Math.Min(1200f, 400f + Level * 60f), out spot, out _)) continue;
                Ped ped = SpawnPed(People[Rnd.Next(People.Length)], Kerb(spot));
                if (ped == null) continue;
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, ped, true);
                Bleed(ped);
                var pt = new Patient { Ped = ped, Stop = RoadBeside(ped) };
                pt.Blip = Blip(ped, 2, Loc.T("job.paramedic.patient"), false);
                patients.Add(pt);
                sum += ped.Position.DistanceTo(p.Position);
            }
            // If no patient could be placed, the job ends here, before any deadline is set.
            if (patients.Count == 0) { Stop(Loc.T("pw.noroad"), true); return; }
            // The divisor grows with patient count. For two patients 300 m and 500 m away, sum is
            // 800 and the divisor is 7 × 1, giving 40 + 114.3 ≈ 154 s. With three patients the
            // divisor becomes 10.5.
            EndsAt = Ui.Ui.Time + 40f + sum / (7f * Math.Max(1f, patients.Count / 2f));
            Toast.Show(Title, $"{Loc.T("job.level")} {Level}", new Col(80, 160, 255, 255),
                $"{Loc.T("job.paramedic.go")}: {patients.Count}");
        }

        /// <summary>
        /// Pass first = true for a freshly spawned ped, which also applies wounds and a blood
        /// decal. Pass false only to restart the writhing pose.
        /// </summary>
        private void Bleed(Ped ped, bool first = true)
        {
            if (first)
            {
                Function.Call(Hash.APPLY_PED_DAMAGE_PACK, ped, "BigHitByVehicle", 0f, 1f);
                Function.Call(Hash.APPLY_PED_DAMAGE_PACK, ped, "SCR_Dumpster", 0f, 1f);
            }
            Function.Call(Hash.REQUEST_ANIM_DICT, WritheDict);
            // The animation dictionary may not be loaded yet. In that case a slumped scenario is
            // used, and later groan ticks retry the animation because the check for writhe_loop
            // fails.
            if (Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, WritheDict))
                Function.Call(Hash.TASK_PLAY_ANIM, ped, WritheDict, "writhe_loop", 4f, -4f, -1, 1, 0f,
                    false, false, false);
            else
                Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, ped, "WORLD_HUMAN_BUM_SLUMPED", 0, true);
            // Returns before the decal on repeat calls, so restarting the pose doesn't stack more
            // decals under the ped.
            if (!first) return;
            Vector3 at = ped.Position;
            Function.Call(Hash.ADD_DECAL, 1010, at.X, at.Y, at.Z - 0.9f, 0f, 0f, -1f, 0f, 1f, 0f, 1.6f, 1.6f, 0.35f, 0f, 0f, 1f, -1f, false, false, false);
        }

        /// <summary>
        /// Picks by straight-line distance from the given point, not by driving distance.
        /// </summary>
        private Vector3 NearestHospital(Vector3 from)
            => Hospitals.OrderBy(h => h.DistanceTo(from)).First();

        protected override void OnTick(Ped p)
        {
            // During the pause between levels nothing else runs. When the time is reached, the
            // next level is built and this tick ends.
            if (nextLevelAt > 0f)
            {
                Objective = Loc.T("job.nextlevel");
                if (Ui.Ui.Time < nextLevelAt) return;
                nextLevelAt = 0f;
                NewLevel();
                return;
            }
            Vehicle amb = p.CurrentVehicle;
            // Any waiting or aboard patient who has despawned or died ends the whole job. Patients
            // already delivered are ignored.
            if (patients.Any(x => !x.Delivered && (!x.Ped.Exists() || x.Ped.IsDead)))
            {
                Stop(Loc.T("job.paramedic.died"), true);
                return;
            }
            int aboard = patients.Count(x => x.Aboard && !x.Delivered);
            int saved = patients.Count(x => x.Delivered);

            // Every 4 to 8 seconds, waiting patients whose animation has dropped are put back into
            // it, and any undelivered patient within 30 m of the player speaks.
            if (Ui.Ui.Time >= nextGroan)
            {
                nextGroan = Ui.Ui.Time + 4f + (float)Rnd.NextDouble() * 4f;
                foreach (Patient x in patients.Where(x => !x.Delivered && x.Ped.Exists()))
                {
                    if (!x.Aboard && !Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, x.Ped, WritheDict, "writhe_loop", 3))
                        Bleed(x.Ped, false);
                    if (x.Ped.Position.DistanceTo(p.Position) < 30f)
                        x.Ped.PlayAmbientSpeech("GENERIC_SHOCKED_HIGH");
                }
            }

            if (amb != null && Eligible(amb))
            {
                float body = amb.BodyHealth;
                // Only drops larger than 10 count, and only while someone is aboard. The penalty
                // is a quarter of the drop, capped at 15 s. A drop from 1000 to 960 costs 10 s; a
                // drop of 100 would give 25, so 15 is used.
                if (lastBody >= 0f && body < lastBody - 10f && aboard > 0)
                {
                    EndsAt -= Math.Min(15f, (lastBody - body) / 4f);
                    if (Ui.Ui.Time >= nextHurtToast)
                    {
                        nextHurtToast = Ui.Ui.Time + 5f;
                        Toast.Show(Title, Loc.T("job.paramedic.careful"), Theme.Accent, key: "careful");
                    }
                }
                lastBody = body;
            }

            Detail = $"{Loc.T("job.paramedic.aboard")}: {aboard}/{Capacity}   {Loc.T("job.paramedic.saved")}: {saved}/{patients.Count}";

            // This runs before the vehicle check, so a level can complete while the player is on
            // foot. For example, Level 2 with two patients pays 50·4 + 100·2 = 400.
            if (saved == patients.Count)
            {
                LevelDone(50 * Level * Level + 100 * patients.Count);
                EndsAt = 0f;
                nextLevelAt = Ui.Ui.Time + 4f;
                return;
            }
            if (amb == null || !Eligible(amb)) return;

            // Patients marked aboard who never got in, aren't entering and are more than 25 m from
            // the ambulance go back to waiting and get their blip again.
            foreach (Patient x in patients.Where(x => x.Aboard && !x.Delivered && !x.Ped.IsInVehicle(amb)
                && !x.Ped.IsGettingIntoVehicle && x.Ped.Position.DistanceTo(amb.Position) > 25f))
            {
                x.Aboard = false;
                x.Blip = Blip(x.Ped, 2, Loc.T("job.paramedic.patient"), false);
                aboard--;
            }

            foreach (Patient x in patients.Where(x => !x.Aboard && !x.Delivered))
            {
                StopMarker(x.Stop, 80, 220, 120);
                // Each waiting patient's marker is still drawn when the ambulance is full.
                // Boarding needs free capacity and a stop at that patient's road point.
                if (aboard >= Capacity || !StoppedFor(amb, x.Stop, x.Ped, StopRadius)) continue;
                // Tries the rear seats first, then the front passenger seat. The cast comparison
                // keeps only seat indexes below the vehicle's passenger count, and of those only
                // free seats.
                VehicleSeat? seat = new[] { VehicleSeat.LeftRear, VehicleSeat.RightRear, VehicleSeat.Passenger }
                    .Cast<VehicleSeat?>().FirstOrDefault(s => (int)s.Value < amb.PassengerCapacity && amb.IsSeatFree(s.Value));
                // With no usable seat, no later patient could board either, so the loop stops for
                // this tick.
                if (seat == null) break;
                Function.Call(Hash.CLEAR_PED_TASKS, x.Ped);
                Function.Call(Hash.TASK_ENTER_VEHICLE, x.Ped, amb, 20000, seat.Value, 2f, 1, 0);
                x.Aboard = true;
                Unblip(x.Blip);
                x.Blip = 0;
                aboard++;
                // Each pickup adds 20 s to the deadline.
                EndsAt += 20f;
            }

            // The target hospital is recomputed every tick from the ambulance's current position,
            // so driving elsewhere can change which hospital counts.
            Vector3 hosp = RoadNear(NearestHospital(amb.Position));
            if (aboard > 0 && hospitalBlip == 0)
                hospitalBlip = Blip(hosp, 1, Loc.T("job.paramedic.hospital"), true);
            if (aboard == 0 && hospitalBlip != 0) { Unblip(hospitalBlip); hospitalBlip = 0; }
            if (aboard > 0) StopMarker(hosp, 230, 70, 80);

            // Delivery waits until every aboard patient is actually seated. A patient still
            // walking to the door blocks arrival.
            bool allClear = patients.Where(x => x.Aboard && !x.Delivered).All(x => x.Ped.IsInVehicle(amb));
            bool arrived = aboard > 0 && allClear && StoppedAt(amb, hosp, 8f);

            Objective = aboard == 0 ? Loc.T("job.paramedic.pick")
                : aboard < Capacity && patients.Any(x => !x.Aboard && !x.Delivered) ? Loc.T("job.paramedic.pickordrive")
                : Loc.T("job.paramedic.drive");
            if (!arrived) return;

            int done = 0;
            // Only patients who still exist and sit in this ambulance are unloaded. They are
            // released to wander near the hospital.
            foreach (Patient x in patients.Where(x => x.Aboard && !x.Delivered && x.Ped.Exists() && x.Ped.IsInVehicle(amb)).ToList())
            {
                x.Delivered = true; done++;
                Function.Call(Hash.TASK_LEAVE_VEHICLE, x.Ped, amb, 0);
                Function.Call(Hash.TASK_WANDER_STANDARD, x.Ped, 10f, 10);
            }
            Unblip(hospitalBlip);
            hospitalBlip = 0;
            // The 30 s per-patient bonus applies only if patients remain. When the last one is
            // delivered, the next tick finishes the level instead. Unloading two patients adds 60
            // s.
            if (done > 0 && patients.Any(x => !x.Delivered))
            {
                EndsAt += DeliveryBonus * done;
                Toast.Show(Title, $"+{DeliveryBonus * done:0} {Loc.T("hud.sec")}", new Col(80, 160, 255, 255), key: "medtime");
            }
        }
    }
}

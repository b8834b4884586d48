/*
 * Runs an endless chain of taxi fares in three stages that OnTick advances. NextFare spawns a
 * waiting pedestrian near a road 80–280 from the player and blips them. Stage 0 waits for the taxi
 * to stop beside the fare and orders them in. Stage 1 waits until they are aboard, then picks a
 * destination 600–2400 away and starts the clock. Stage 2 waits for a stop at the destination,
 * pays from distance and time left plus any streak bonus, releases the fare and calls NextFare
 * again; fare, stage, dest, tripDist and fareBlip carry state between ticks.
 */
using System;
using GTA; using GTA.Math; using GTA.Native;
using StreetsOfLS.Core; using StreetsOfLS.Ui;

namespace StreetsOfLS.Jobs
{
    /// <summary>
    /// Pick up a waiting fare and drive them to a random destination. The pay grows with the
    /// distance and with the time left on the clock, and every fifth fare in a row earns a streak bonus.
    /// </summary>
    public class Taxi : SideJob
    {
        /// <summary>
        /// Pedestrian models; each fare gets one picked at random.
        /// </summary>
        static readonly string[] People = { "a_m_y_business_01", "a_f_y_business_01", "a_m_m_tourist_01",
            "a_f_y_tourist_02", "a_m_y_hipster_02", "a_f_y_vinewood_01", "a_m_m_bevhills_02", "a_f_m_bevhills_01" };
        /// <summary>
        /// stage is 0 for waiting, 1 for boarding and 2 for driving; streak counts fares delivered
        /// since OnStart and is reset nowhere else.
        /// </summary>
        Ped fare; int stage, streak, fareBlip;
        /// <summary>
        /// tripDist is fixed at boarding as the straight-line distance to dest, so detours don't
        /// change the pay.
        /// </summary>
        Vector3 dest, pickup; float tripStart, tripDist;

        public Taxi(SideJobs m) : base(m) { }
        public override string Id { get { return "taxi"; } }
        public override bool Eligible(Vehicle v) { return ModelIs(v, "taxi"); }
        public override int BonusGoal { get { return 50; } }
        protected override string LevelWord { get { return "job.fares"; } }

        protected override void OnStart()
        {
            streak = 0;
            NextFare();
        }

        void NextFare()
        {
            var p = Game.Player.Character;
            stage = 0;
            Vector3 spot; float h;
            // Failing to find a road spot, or failing to spawn the fare below, ends the whole job
            // rather than retrying.
            if (!RoadSpot(p.Position, 80f, 280f, out spot, out h)) { Stop(Loc.T("pw.noroad"), true); return; }
            fare = SpawnPed(People[Rnd.Next(People.Length)], Kerb(spot));
            if (fare == null) { Stop(Loc.T("pw.fail"), true); return; }
            // The pickup point is on the road beside the fare, so the marker and stop check sit
            // where the car can actually halt.
            pickup = RoadBeside(fare);
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, fare, true);
            Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, fare, "WORLD_HUMAN_STAND_MOBILE", 0, true);
            fareBlip = Blip(fare, 5, Loc.T("job.taxi.fare"), false);
            EndsAt = 0;   // the timer starts when he gets in
        }

        protected override void OnTick(Ped p)
        {
            var v = p.CurrentVehicle;
            // Checked before any stage logic, so a fare who vanishes or dies at any point ends the
            // job.
            if (fare == null || !fare.Exists() || fare.IsDead) { Stop(Loc.T("job.taxi.lostfare"), true); return; }
            Detail = string.Format("{0}: {1}   {2}: {3}", Loc.T("job.taxi.streak"), streak, Loc.T("job.taxi.total"), Mgr.Best(Id));
            switch (stage)
            {
                case 0:
                    Objective = Loc.T("job.taxi.pick");
                    StopMarker(pickup);
                    // Until the car has stopped for the fare here, the stage stays 0 and this
                    // check repeats next tick.
                    if (!StoppedFor(v, pickup, fare, StopRadius)) break;
                    Function.Call(Hash.CLEAR_PED_TASKS, fare);
                    // The fare gets up to 20000 to reach the car; stage 1 then simply waits until
                    // they are inside.
                    Function.Call(Hash.TASK_ENTER_VEHICLE, fare, v, 20000, 1, 2f, 1, 0);
                    stage = 1;
                    break;

                case 1:
                    Objective = Loc.T("job.taxi.boarding");
                    // v is null while the player is on foot, so boarding only completes into the
                    // car the player is sitting in.
                    if (v == null || !fare.IsInVehicle(v)) break;
                    Vector3 spot; float h;
                    if (!RoadSpot(v.Position, 600f, 2400f, out spot, out h)) { Stop(Loc.T("pw.noroad"), true); return; }
                    dest = spot;
                    Unblip(fareBlip);
                    fareBlip = Blip(dest, 5, Loc.T("job.taxi.dest"), true);
                    tripDist = dest.DistanceTo(v.Position);
                    tripStart = Ui.Ui.Time;
                    // The allowance grows with distance: a tripDist of 1100 gives 25 + 100 = 125
                    // added to the current time.
                    EndsAt = Ui.Ui.Time + 25f + tripDist / 11f;
                    fare.PlayAmbientSpeech("TAXID_BEGIN_JOURNEY", SpeechModifier.Standard);
                    stage = 2;
                    break;

                case 2:
                    Objective = string.Format("{0}: {1:0.0} km", Loc.T("job.taxi.drive"), dest.DistanceTo(p.Position) / 1000f);
                    StopMarker(dest);
                    // If the fare leaves the car, arriving does nothing until they are back in it.
                    if (v == null || !fare.IsInVehicle(v)) break;
                    if (!StoppedAt(v, dest, 8f)) break;
                    // Clamped at zero so a late arrival earns only the base and distance parts,
                    // never less.
                    float left = Math.Max(0, EndsAt - Ui.Ui.Time);
                    // Example: tripDist 1000 and 30 left gives 25 + 600 + 60 = 685.
                    int pay = (int)(25 + tripDist * 0.6f + left * 2f);   // beat the clock, keep more
                    streak++;
                    // The bonus grows with each fifth fare: streak 5 adds 500, streak 10 adds
                    // 1000.
                    if (streak % 5 == 0) { pay += 500 * (streak / 5); Toast.Show(Title, string.Format("{0}: {1}", Loc.T("job.taxi.streak"), streak), new Col(242, 197, 17, 255), string.Format("+${0:N0}", 500 * (streak / 5))); }
                    Pay(pay);
                    Toast.Show(Title, string.Format("+${0:N0}", pay), new Col(80, 200, 100, 255), Loc.T("job.taxi.paid"));
                    Function.Call(Hash.TASK_LEAVE_VEHICLE, fare, v, 0);
                    Function.Call(Hash.TASK_WANDER_STANDARD, fare, 10f, 10);
                    Untrack(fare);
                    fare.MarkAsNoLongerNeeded();
                    // Cleared before NextFare assigns a new fare, so the old pedestrian is left to
                    // wander on its own.
                    fare = null;
                    Unblip(fareBlip);
                    Level++;
                    Mgr.AddCount(this);
                    NextFare();
                    break;
            }
        }
    }
}

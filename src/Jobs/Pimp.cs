/*
 * Runs a multi-stage side job in the listed cars. A spawned woman is picked up at a kerb, driven
 * to a spawned client and left with him for a timed wait. Sometimes the player must fight the
 * client, and then the woman is driven off again. The stage field drives the switch in OnTick, and
 * each case moves to the next stage. The girl, the client and the blip handles are shared across
 * stages and are replaced or cleared by NewGirl, NewClient and BackToCar. OnStart calls NewGirl
 * first, because every tick ends the job when girl is missing or dead.
 */
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using StreetsOfLS.Core;
using StreetsOfLS.Ui;

namespace StreetsOfLS.Jobs
{
    public class Pimp : SideJob
    {
        /// <summary>
        /// Normal order is PickGirl, Boarding, ToClient, Working, then Return. Trouble can replace
        /// the end of Working and also leads to Return.
        /// </summary>
        private enum Stage { PickGirl, Boarding, ToClient, Working, Trouble, Return }
        private static readonly string[] Girls = { "s_f_y_hooker_01", "s_f_y_hooker_02", "s_f_y_hooker_03" };
        private static readonly string[] Clients =
        {
            "a_m_m_business_01", "a_m_y_business_02", "a_m_m_salton_02",
            "a_m_m_tourist_01", "a_m_y_vinewood_01", "a_m_m_bevhills_01"
        };
        private static readonly string[] Cars = { "buccaneer2", "virgo", "peyote", "voodoo", "chino2", "faction2" };

        private Stage stage;
        private Ped girl, client;
        /// <summary>
        /// meet is the kerb point where the client stands; corner and meetRoad are the road points
        /// beside the woman and the client where the car must stop.
        /// </summary>
        private Vector3 meet, corner, meetRoad;
        private float workEnds;
        /// <summary>
        /// Rolled per meeting; when true, the client turns hostile partway through the wait.
        /// </summary>
        private bool violent;
        private int girlBlip, targetBlip;

        public Pimp(SideJobs m) : base(m)
        {
        }

        public override string Id => "pimp";
        public override int BonusGoal => 10;
        public override string[] OwnVehicles => Cars;

        public override bool Eligible(Vehicle v) => ModelIs(v, Cars);

        /// <summary>
        /// Walking is allowed only while the woman is with the client, so the player can leave the
        /// car to watch or fight.
        /// </summary>
        protected override bool AllowOnFoot => stage == Stage.Working || stage == Stage.Trouble;

        protected override void OnStart()
        {
            NewGirl();
        }

        private void NewGirl()
        {
            Ped p = Game.Player.Character;
            Vector3 spot;
            float h;
            if (!RoadSpot(p.Position, 150f, 500f, out spot, out h)) { Stop(Loc.T("pw.noroad"), true); return; }
            girl = SpawnPed(Girls[Rnd.Next(Girls.Length)], Kerb(spot));
            if (girl == null) { Stop(Loc.T("pw.fail"), true); return; }
            corner = RoadBeside(girl);
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, girl, true);
            Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, girl, "WORLD_HUMAN_PROSTITUTE_HIGH_CLASS", 0, true);
            girlBlip = Blip(girl, 8, Loc.T("job.pimp.girl"), false);
            stage = Stage.PickGirl;
            // For a woman 400 m away, the deadline is 60 + 50 = 110 s from now.
            EndsAt = Ui.Ui.Time + 60f + girl.Position.DistanceTo(p.Position) / 8f;
        }

        private void NewClient(Vehicle car)
        {
            Vector3 spot;
            float h;
            // The client is placed at least 300 m from the car. The outer bound grows as in the
            // ambulance job and is capped at 1200 m.
            if (!RoadSpot(car.Position, 300f, System.Math.Min(1200f, 400f + Level * 60f), out spot, out h)) { Stop(Loc.T("pw.noroad"), true); return; }
            meet = Kerb(spot);
            client = SpawnPed(Clients[Rnd.Next(Clients.Length)], meet);
            if (client == null) { Stop(Loc.T("pw.fail"), true); return; }
            meetRoad = RoadBeside(client);
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, client, true);
            Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, client, "WORLD_HUMAN_STAND_IMPATIENT", 0, true);
            targetBlip = Blip(client, 5, Loc.T("job.pimp.client"), true);
            stage = Stage.ToClient;
            // For a meeting 900 m away, the deadline is 30 + 100 = 130 s from now.
            EndsAt = Ui.Ui.Time + 30f + meet.DistanceTo(car.Position) / 9f;
        }

        protected override void OnTick(Ped p)
        {
            Vehicle car = p.CurrentVehicle;
            if (girl == null || !girl.Exists() || girl.IsDead) { Stop(Loc.T("job.pimp.lostgirl"), true); return; }
            // Cleared every tick because this job shows no detail line.
            Detail = null;

            switch (stage)
            {
                case Stage.PickGirl:
                    Objective = Loc.T("job.pimp.pick");
                    StopMarker(corner, 230, 90, 200);
                    if (!StoppedFor(car, corner, girl)) break;
                    Function.Call(Hash.CLEAR_PED_TASKS, girl);
                    // Seat 0 is the front passenger seat.
                    Function.Call(Hash.TASK_ENTER_VEHICLE, girl, car, 20000, 0, 2f, 1, 0);
                    Unblip(girlBlip);
                    stage = Stage.Boarding;
                    EndsAt = 0f;
                    break;

                case Stage.Boarding:
                    Objective = Loc.T("job.taxi.boarding");
                    // Stays in Boarding until she is seated in the player's current car; only then
                    // is a client spawned.
                    if (car == null || !girl.IsInVehicle(car)) break;
                    NewClient(car);
                    break;

                case Stage.ToClient:
                    if (client == null || !client.Exists() || client.IsDead) { Stop(Loc.T("job.pimp.noclient"), true); return; }
                    Objective = $"{Loc.T("job.pimp.drive")}: {meet.DistanceTo(p.Position) / 1000f:0.0} km";
                    StopMarker(meetRoad, 230, 90, 200);
                    // Needs the car stopped within 8 m of the client's road point with the woman
                    // still inside.
                    if (car == null || !girl.IsInVehicle(car) || !StoppedFor(car, meetRoad, client, 8f)) break;
                    Function.Call(Hash.TASK_LEAVE_VEHICLE, girl, car, 0);
                    // Both walk to a point 6 m in front of the client, with the client's target
                    // shifted 1 m so they don't meet on the same spot.
                    Vector3 to = meet + client.ForwardVector * 6f;
                    Function.Call(Hash.TASK_GO_TO_COORD_ANY_MEANS, girl, to.X, to.Y, to.Z, 1f, 0, false, 786603, 0f);
                    Function.Call(Hash.TASK_GO_TO_COORD_ANY_MEANS, client, to.X + 1f, to.Y, to.Z, 1f, 0, false, 786603, 0f);
                    Unblip(targetBlip);
                    workEnds = Ui.Ui.Time + 25f;
                    // One meeting in four turns violent.
                    violent = Rnd.Next(100) < 25;
                    EndsAt = 0f;
                    stage = Stage.Working;
                    break;

                case Stage.Working:
                    float left = workEnds - Ui.Ui.Time;
                    Objective = $"{Loc.T("job.pimp.wait")} {System.Math.Ceiling(System.Math.Max(0f, left))} {Loc.T("hud.sec")}";
                    // With a 25 s wait, this fires once 10 s have passed. Clearing violent keeps
                    // it from firing again.
                    if (violent && left < 15f && client != null && client.Exists())
                    {
                        violent = false;
                        client.Weapons.Give(Rnd.Next(2) == 0 ? WeaponHash.Knife : WeaponHash.Pistol, 60, true, true);
                        Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, client, false);
                        client.Task.Combat(girl, 0, (TaskThreatResponseFlags)16);
                        targetBlip = Blip(client, 1, Loc.T("job.pimp.bad"), false);
                        // She can't be hurt while the client attacks her, and this is undone when
                        // the fight ends.
                        girl.IsInvincible = true;
                        stage = Stage.Trouble;
                        Toast.Show(Title, Loc.T("job.pimp.trouble"), Theme.Accent);
                    }
                    else if (left <= 0f)
                    {
                        // Falls back to the last vehicle because the player may be on foot during
                        // the wait.
                        BackToCar(car ?? p.LastVehicle);
                    }
                    break;

                case Stage.Trouble:
                    Objective = Loc.T("job.pimp.protect");
                    // Trouble lasts until the client is gone or dead. Winning pays 150 per level
                    // on top of the later level pay.
                    if (client != null && client.Exists() && !client.IsDead) break;
                    girl.IsInvincible = false;
                    Pay(150 * Level);
                    BackToCar(car ?? p.LastVehicle);
                    break;

                case Stage.Return:
                    Objective = Loc.T("job.pimp.return");
                    if (car == null || !Eligible(car)) break;
                    if (!girl.IsInVehicle(car))
                    {
                        // She is re-tasked to board only when within 30 m and not already getting
                        // in. Otherwise the stage keeps waiting.
                        if (girl.Position.DistanceTo(car.Position) < 30f && !girl.IsGettingIntoVehicle)
                            Function.Call(Hash.TASK_ENTER_VEHICLE, girl, car, 15000, 0, 2f, 1, 0);
                        break;
                    }
                    // At Level 3 this pays 100 + 180 = 280.
                    LevelDoneKeepGirl(100 + 60 * Level);
                    break;
            }
        }

        /// <summary>
        /// Releases the client to wander and stops tracking him, then sends the woman back to the
        /// car. The job remains in Return until she is seated.
        /// </summary>
        private void BackToCar(Vehicle car)
        {
            Unblip(targetBlip);
            if (client != null && client.Exists())
            {
                Function.Call(Hash.TASK_WANDER_STANDARD, client, 10f, 10);
                Untrack(client);
                client.MarkAsNoLongerNeeded();
            }
            client = null;
            if (car != null && car.Exists())
                Function.Call(Hash.TASK_ENTER_VEHICLE, girl, car, 20000, 0, 2f, 1, 0);
            stage = Stage.Return;
        }

        private void LevelDoneKeepGirl(int money)
        {
            Pay(money);
            Toast.Show(Title, $"{Loc.T("job.leveldone")} {Level}", new Col(80, 200, 100, 255), $"+${money:N0}");
            Mgr.Progress(this, Level);
            Level++;
            Vehicle car = Game.Player.Character.CurrentVehicle;
            // Level has already been incremented, so this branch follows completion of levels 4,
            // 8, 12 and so on. The woman is released and a new one is spawned; otherwise she stays
            // and a new client is set up.
            if ((Level - 1) % 4 == 0 && car != null)
            {
                Function.Call(Hash.TASK_LEAVE_VEHICLE, girl, car, 0);
                Function.Call(Hash.TASK_WANDER_STANDARD, girl, 10f, 10);
                Untrack(girl);
                girl.MarkAsNoLongerNeeded();
                girl = null;
                NewGirl();
            }
            else if (car != null)
            {
                NewClient(car);
            }
        }
    }
}

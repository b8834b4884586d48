/*
 * Runs one street job at a time, in which a stranger asks the player for help and joins the
 * player's crew if the job is seen through. Start picks the stranger's look, name and job kind and
 * spawns them at a ground point around the player. It returns a localized reason on failure or
 * null on success. Repeated Tick calls then move a stage machine from GoMeet to Intro, Task,
 * Return and Outro; BeginTask sets up the job once and TickTask checks its goal on later ticks.
 * Every end goes through Finish, which releases all spawned peds, cars, props and blips and, on
 * success, registers the stranger as a crew member.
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
    /// <summary>
    /// A stranger on the street needs help with a job. See it through and
    /// they join your crew with their own name, look and perk; fail and
    /// they walk away.
    /// </summary>
    public class StreetMission
    {
        /// <summary>
        /// Owner; through it the mission reads the player's gang (S), creates crew members (Crew)
        /// and calls into Ai and Politics.
        /// </summary>
        private readonly GangWar gw;
        private readonly Random rnd = new Random();
        /// <summary>
        /// Every hostile ped spawned for the current mission; Finish releases and clears them, and
        /// Harassed and Ambush wait until all of them are dead or gone.
        /// </summary>
        private readonly List<Ped> thugs = new List<Ped>();
        /// <summary>
        /// Created once per instance on the first Thug call and kept across missions, since Finish
        /// leaves groupMade set.
        /// </summary>
        private RelationshipGroup thugGroup;
        private bool groupMade;

        /// <summary>
        /// The lowercase names feed localization keys (sm.kind.x, sm.x.intro) and stat keys
        /// (sm.k.x), so renaming a member changes the keys it reads.
        /// </summary>
        private enum Kind { Harassed, CarBack, Debtor, Cops, Ride, Bag, Ambush }
        /// <summary>
        /// Listed in flow order, but not every kind passes through all of them: Harassed jumps from
        /// Intro to Return, and Ride goes from Task straight to Outro.
        /// </summary>
        private enum Stage { GoMeet, Intro, Task, Return, Outro }

        private Kind kind;
        private Stage stage;
        private Ped stranger;   // the person whose mission this is
        private Ped target;     // the debtor
        private Vehicle car;    // the stolen car
        private Vector3 dest;   // ride destination / bag spot
        private Prop bag;
        private bool hasBag;
        /// <summary>
        /// Ambush phase flag: false while the stranger walks to the meet spot, true once the thugs
        /// have been spawned; ambushAt is when that happened.
        /// </summary>
        private bool ambushed;
        private float ambushAt;
        private Vehicle chaser; // who is coming after the two of you
        /// <summary>
        /// Raw native handle of the single route blip; 0 means none, and Route and RouteTo delete
        /// the old one before adding a new one.
        /// </summary>
        private int blip;
        /// <summary>
        /// stageAt marks when the current stage began, but TickTask also resets it as a timer
        /// (Debtor's gunpoint wait, Ride and Cops re-entry throttles); endsAt is the hard deadline
        /// set 600 s after Start.
        /// </summary>
        private float stageAt, endsAt;
        private bool female, debtPaid;
        /// <summary>
        /// Set true only at the end of a successful Start and false only in Finish.
        /// </summary>
        public bool Active { get; private set; }
        /// <summary>
        /// Cleared at the top of every Tick, so it shows only what the current tick wrote.
        /// </summary>
        public string Hint { get; private set; }
        /// <summary>
        /// Cleared by Tick once sayUntil has passed, even while no mission is active.
        /// </summary>
        public string Subtitle { get; private set; }   // someone on screen

        // ---- the person, for real ------------------------------------
        private static readonly string[] Males =
        {
            "a_m_y_hipster_01", "a_m_y_genstreet_01", "a_m_y_stbla_02", "a_m_y_soucent_02",
            "a_m_y_skater_01", "a_m_y_downtown_01", "a_m_y_mexthug_01", "a_m_y_stwhi_01"
        };
        /// <summary>
        /// Female models; Start picks from this list or Males according to the 40% roll.
        /// </summary>
        private static readonly string[] Females =
        {
            "a_f_y_hipster_02", "a_f_y_genhot_01", "a_f_y_soucent_02", "a_f_y_skater_01",
            "a_f_y_eastsa_03", "a_f_y_vinewood_04"
        };
        /// <summary>
        /// Model pool for every hostile ped, whether harassers, guards, chase-car crew or
        /// ambushers.
        /// </summary>
        private static readonly string[] Thugs =
            { "g_m_y_strpunk_01", "g_m_y_strpunk_02", "a_m_y_methhead_01", "g_m_y_pologoon_01" };
        /// <summary>
        /// Used both for the stolen car in CarBack and for any chase car.
        /// </summary>
        private static readonly string[] Cars =
            { "dominator", "gauntlet", "buffalo", "sultan", "tailgater", "phoenix", "blista", "futo" };
        private static readonly string[] MaleFirst =
        {
            "Isaiah", "Mateo", "Dion", "Kyle", "Rafael", "Jerome", "Cody", "Tomas"
        };
        private static readonly string[] FemaleFirst =
        {
            "Kiara", "Luz", "Shay", "Ivy", "Daniela", "Tasha", "Mia", "Roxy"
        };
        private static readonly string[] Last =
            { "Moreno", "Banks", "Walsh", "Cruz", "Daniels", "Ayala", "Pope", "Navarro" };
        private static readonly string[] Nick =
            { "Spark", "Kid", "Lucky", "Wheels", "Doc", "Flash", "Nails", "Shorty" };

        /// <summary>
        /// Chosen in Start and kept after Finish, so L and Say still work on the last stranger's
        /// first name.
        /// </summary>
        private string first, nick, last, model;
        /// <summary>
        /// With a nickname, e.g. first Kyle, nick Doc, last Cruz, this gives Kyle "Doc" Cruz;
        /// without one it gives Kyle Cruz.
        /// </summary>
        private string Name => nick != null ? first + " \"" + nick + "\" " + last : first + " " + last;

        public StreetMission(GangWar gw) { this.gw = gw; }

        /// <summary>
        /// Looks up a localized line and fills in {name} with the first name only and {gang} with
        /// the player's gang name, or with an empty string if that gang is not found.
        /// </summary>
        private string L(string key)
        {
            return Loc.T(key).Replace("{name}", first)
                .Replace("{gang}", gw.S.Find(gw.S.MyGangId)?.Name ?? "");
        }

        // ---- start ---------------------------------------------------
        public string Start()
        {
            // Only one mission at a time; a second call while Active returns the busy text and
            // changes nothing.
            if (Active) return Loc.T("pw.busy");
            Ped p = Game.Player.Character;
            // The stranger appears 180 to 380 m away, so the player has to travel to the meeting.
            if (!RoadSpot(p, 180f, 380f, out var at)) return Loc.T("pw.noroad");

            // 40% chance of a female stranger, which also picks the matching first-name list.
            female = rnd.Next(100) < 40;
            model = female ? Females[rnd.Next(Females.Length)] : Males[rnd.Next(Males.Length)];
            first = female ? FemaleFirst[rnd.Next(FemaleFirst.Length)] : MaleFirst[rnd.Next(MaleFirst.Length)];
            last = Last[rnd.Next(Last.Length)];
            // Half of the strangers get a nickname, which only changes how Name is formatted.
            nick = rnd.NextDouble() < 0.5 ? Nick[rnd.Next(Nick.Length)] : null;
            // The kind is chosen before spawning because it decides below whether the stranger
            // cowers or waits with a phone.
            kind = NextKind();
            stranger = SpawnPed(model, at);
            // If the model will not spawn, the mission never becomes Active, even though the name
            // and kind were already rolled.
            if (stranger == null) return Loc.T("pw.fail");
            // Stops the stranger from reacting to events around them, so the cower or phone task
            // below is not interrupted.
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, stranger, true);
            // Only a harassed stranger can be hurt at this point, so the harassers can kill them
            // and fail the job through Tick's dead check.
            stranger.IsInvincible = kind != Kind.Harassed;

            // If they are being harassed, they cower and the harassers stand over them.
            if (kind == Kind.Harassed)
            {
                Function.Call(Hash.TASK_COWER, stranger, -1);
                // Three harassers on a 3 m circle at 0, 2.1 and 4.2 radians (about 0, 120 and 241
                // degrees) around the stranger.
                for (int i = 0; i < 3; i++)
                {
                    Ped t = SpawnPed(Thugs[rnd.Next(Thugs.Length)], at + new Vector3(
                        (float)Math.Cos(i * 2.1) * 3f, (float)Math.Sin(i * 2.1) * 3f, 0));
                    if (t == null) continue;
                    // The first harasser gets a pistol and the other two get bats.
                    Thug(t, i == 0 ? WeaponHash.Pistol : WeaponHash.Bat);
                    Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, t, stranger, -1);
                    thugs.Add(t);
                }
            }
            else
            {
                Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, stranger, "WORLD_HUMAN_STAND_MOBILE", 0, true);
            }

            // The first route blip points at the stranger; colour 5 is the native blip colour
            // index used for every friendly pin here.
            blip = Function.Call<int>(Hash.ADD_BLIP_FOR_ENTITY, stranger);
            Function.Call(Hash.SET_BLIP_COLOUR, blip, 5);
            Function.Call(Hash.SET_BLIP_ROUTE, blip, true);
            new Blip(blip).Name = Loc.T("sm.title");

            Active = true;
            stage = Stage.GoMeet;
            // The 600 s limit covers the whole job, including travel to the meeting.
            endsAt = Ui.Ui.Time + 600f;
            Toast.Show(Loc.T("sm.title"), Loc.T("sm.kind." + kind.ToString().ToLowerInvariant()),
                new Col(242, 197, 17), Loc.T("sm.go"));
            return null;
        }

        // A shuffled 'bag' of the kinds rather than pure chance, so you see all of them before repeats.
        private Kind NextKind()
        {
            // Refills with every kind once, in an order shuffled by random sort keys, and then
            // hands them out from the front; with seven kinds, a bag lasts seven missions.
            if (bagOfKinds.Count == 0)
            {
                bagOfKinds.AddRange(((Kind[])Enum.GetValues(typeof(Kind)))
                    .OrderBy(k => rnd.Next()).Where(k => k != kind || !Active));
            }
            Kind k2 = bagOfKinds[0]; bagOfKinds.RemoveAt(0);
            return k2;
        }
        /// <summary>
        /// Kept across missions, which makes the cycling of kinds work.
        /// </summary>
        private readonly List<Kind> bagOfKinds = new List<Kind>();

        // A car on the nearest road, with three of them in it.
        private Vehicle ChaseCar(Ped p, float minR, float maxR)
        {
            // Returns null if no ground point is found or the car will not spawn; the thugs
            // themselves may spawn in fewer than three.
            if (!RoadSpot(p, minR, maxR, out var at)) return null;
            // On the road, not beside it.
            var out1 = new OutputArgument();
            // Snaps the point to the nearest vehicle node; if that lookup fails, the raw ground
            // point is kept.
            if (Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE,
                at.X, at.Y, at.Z, out1, 1, 3f, 0f))
                at = out1.GetResult<Vector3>();
            var cm = new Model(Cars[rnd.Next(Cars.Length)]);
            if (!Spawn.Load(cm, 2000)) return null;
            // Spawned 0.5 m above the point with heading 0, so it settles onto the ground.
            var v = Spawn.Vehicle(cm, at + new Vector3(0, 0, 0.5f), 0);
            cm.MarkAsNoLongerNeeded();
            if (v == null || !v.Exists()) return null;
            // Kept persistent until Finish marks it as no longer needed.
            v.IsPersistent = true;
            for (int i = 0; i < 3; i++)
            {
                // Each thug is spawned 3 m above the car and then placed straight into a seat.
                Ped t = SpawnPed(Thugs[rnd.Next(Thugs.Length)], at + new Vector3(0, 0, 3f));
                if (t == null) continue;
                Thug(t, i == 0 ? WeaponHash.MicroSMG : WeaponHash.Pistol);
                // Seat index i - 1 gives -1 (driver), 0 and 1, so the first thug drives.
                Function.Call(Hash.SET_PED_INTO_VEHICLE, t, v, i - 1);
                Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, t, 2, true);
                // The crew starts out hunting the player straight away.
                t.Task.Combat(p);
                thugs.Add(t);
            }
            return v;
        }
        /// <summary>
        /// Tries up to 20 random points at a uniform distance between minR and maxR in any
        /// direction (e.g. minR 180, maxR 380 and a roll of 0.5 give 280 m). It returns the first
        /// point with ground no more than 40 m above or below the player. Nothing here checks for a
        /// road; callers that need one snap to a vehicle node afterwards. On failure pos stays at
        /// zero.
        /// </summary>
        private bool RoadSpot(Ped p, float minR, float maxR, out Vector3 pos)
        {
            pos = Vector3.Zero;
            for (int i = 0; i < 20; i++)
            {
                double a = rnd.NextDouble() * Math.PI * 2;
                float r = minR + (float)rnd.NextDouble() * (maxR - minR);
                Vector3 probe = p.Position + new Vector3((float)Math.Cos(a) * r, (float)Math.Sin(a) * r, 0);
                Vector3 gz = GangAi.FindGround(new Vector2(probe.X, probe.Y), p.Position.Z);
                if (gz == Vector3.Zero || Math.Abs(gz.Z - p.Position.Z) > 40f) continue;
                pos = gz;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Returns null if the model is unknown, does not load in time or does not spawn; a
        /// returned ped is persistent until Finish or success releases it.
        /// </summary>
        private Ped SpawnPed(string name, Vector3 at)
        {
            var m = new Model(name);
            if (!Spawn.Known(m) || !Spawn.Load(m, 1500)) return null;
            Ped p = Spawn.Ped(m, at);
            // This releases the model, not the ped.
            m.MarkAsNoLongerNeeded();
            if (p == null || !p.Exists()) return null;
            p.IsPersistent = true;
            return p;
        }
        /// <summary>
        /// Makes t a hostile thug in the shared group, armed with w, and marks it on the map with a
        /// small red blip.
        /// </summary>
        private void Thug(Ped t, WeaponHash w)
        {
            if (!groupMade) { thugGroup = World.AddRelationshipGroup("SOL_THUGS"); groupMade = true; }
            t.RelationshipGroup = thugGroup;
            // Reapplied on every call, so the hatred follows whatever group the player's character
            // is in at that moment.
            thugGroup.SetRelationshipBetweenGroups(Game.Player.Character.RelationshipGroup, Relationship.Hate, true);
            // 120 rounds, with the weapon equipped at once.
            t.Weapons.Give(w, 120, true, true);
            Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, t, 46, true);
            t.AddBlip();
            if (t.AttachedBlip != null) { t.AttachedBlip.Color = BlipColor.Red; t.AttachedBlip.Scale = 0.7f; }
        }
        /// <summary>
        /// Shows a line as "First: text" for the given seconds; the ambient speech is always the
        /// same greeting, whatever the key.
        /// </summary>
        private void Say(string key, float seconds = 4f)
        {
            Subtitle = first + ": " + L(key);
            sayUntil = Ui.Ui.Time + seconds;
            if (stranger != null && stranger.Exists()) stranger.PlayAmbientSpeech("GENERIC_HI");
        }
        private float sayUntil;

        /// <summary>
        /// Replaces the single route blip with a fixed map point.
        /// </summary>
        private void Route(Vector3 at, int colour, string name)
        {
            if (blip != 0) new Blip(blip).Delete();
            blip = Function.Call<int>(Hash.ADD_BLIP_FOR_COORD, at.X, at.Y, at.Z);
            Function.Call(Hash.SET_BLIP_COLOUR, blip, colour);
            Function.Call(Hash.SET_BLIP_ROUTE, blip, true);
            new Blip(blip).Name = name;
        }
        /// <summary>
        /// Replaces the single route blip with one that follows a moving entity.
        /// </summary>
        private void RouteTo(Entity e, int colour, string name)
        {
            if (blip != 0) new Blip(blip).Delete();
            blip = Function.Call<int>(Hash.ADD_BLIP_FOR_ENTITY, e);
            Function.Call(Hash.SET_BLIP_COLOUR, blip, colour);
            Function.Call(Hash.SET_BLIP_ROUTE, blip, true);
            new Blip(blip).Name = name;
        }

        // ---- the mission, beat by beat --------------------------------
        public void Tick()
        {
            // Cleared before the Active check, so no hint is left on screen after Finish.
            Hint = null;
            if (Ui.Ui.Time > sayUntil) Subtitle = null;
            if (!Active) return;
            Ped p = Game.Player.Character;
            if (p == null || !p.Exists()) return;
            // These checks come before the stage switch, so death, loss of the stranger or the
            // deadline fail the job from any stage.
            if (p.IsDead) { Finish(false, Loc.T("act.dead")); return; }
            // Ride and Cops make the stranger invincible, but despawning still counts as a
            // failure.
            if (stranger == null || !stranger.Exists() || stranger.IsDead)
            {
                Finish(false, Loc.T("sm.fail.dead")); return;
            }
            if (Ui.Ui.Time > endsAt) { Finish(false, Loc.T("act.timeout")); return; }

            // The distance from the player to the stranger, used by GoMeet and Return and passed
            // to TickTask for Ride and Cops.
            float d = stranger.Position.DistanceTo(p.Position);

            switch (stage)
            {
                case Stage.GoMeet:
                    Hint = $"{Loc.T("sm.title")}: {d:0} m";
                    // If they are being harassed, the thugs come for you too.
                    if (kind == Kind.Harassed)
                    {
                        // Harassers start fighting once the player is within 45 m, and only idle
                        // ones get the order.
                        if (d < 45f)
                            foreach (Ped t in thugs) if (t.Exists() && !t.IsDead && !t.IsInCombat)
                                t.Task.Combat(p);
                        // While any harasser lives, the meeting cannot start, however close the
                        // player stands.
                        bool anyAlive = thugs.Any(t => t.Exists() && !t.IsDead);
                        if (anyAlive)
                        {
                            if (d < 45f) Hint = Loc.T("sm.harassed.fight");
                            return;
                        }
                    }
                    // The meeting starts only within 6 m.
                    if (d > 6f) return;

                    // From here on the stranger can be hurt, including during Ambush.
                    stranger.IsInvincible = false;
                    // Ends the cower or scenario task before turning the stranger to face the
                    // player.
                    Function.Call(Hash.CLEAR_PED_TASKS, stranger);
                    Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, stranger, p, 2000);
                    Say("sm." + kind.ToString().ToLowerInvariant() + ".intro", 6f);
                    stage = Stage.Intro;
                    stageAt = Ui.Ui.Time;
                    break;

                case Stage.Intro:
                    // Leaves 5 s of the 6 s intro line on screen before the job is set up.
                    if (Ui.Ui.Time - stageAt < 5f) return;
                    BeginTask(p);
                    break;

                case Stage.Task:
                    TickTask(p, d);
                    break;

                case Stage.Return:
                    Hint = $"{Loc.T("sm.return")} {first}: {d:0} m";
                    // For CarBack the stolen car must also be within 15 m of the stranger, so
                    // walking back alone does not count.
                    bool atDoor = d < 8f && (kind != Kind.CarBack || car != null && car.Exists()
                        && car.Position.DistanceTo(stranger.Position) < 15f);
                    // Ambush reaches Return only once its thugs are cleared, and this check keeps
                    // that true if any are still alive.
                    if (kind == Kind.Ambush) atDoor = atDoor && thugs.All(t => !t.Exists() || t.IsDead);
                    if (!atDoor) return;
                    Function.Call(Hash.CLEAR_PED_TASKS, stranger);
                    Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, stranger, p, 2000);
                    Say("sm.outro", 5f);
                    stage = Stage.Outro;
                    stageAt = Ui.Ui.Time;
                    break;

                case Stage.Outro:
                    if (Ui.Ui.Time - stageAt < 4f) return;
                    Finish(true, null);
                    break;
            }
        }

        private void BeginTask(Ped p)
        {
            // Sets the default stage first; Harassed overrides it, and any failure calls Finish,
            // which ends the mission.
            stage = Stage.Task; stageAt = Ui.Ui.Time;
            switch (kind)
            {
                case Kind.Harassed:
                    // The harassers are already dealt with; nothing more to do.
                    stage = Stage.Return;
                    break;

                case Kind.CarBack:
                    // The car appears 250 to 450 m away with a random heading.
                    if (!RoadSpot(p, 250f, 450f, out var cp)) { Finish(false, Loc.T("pw.noroad")); return; }
                    var cm = new Model(Cars[rnd.Next(Cars.Length)]);
                    if (!Spawn.Load(cm, 2000)) { Finish(false, Loc.T("pw.fail")); return; }
                    car = Spawn.Vehicle(cm, cp, (float)rnd.NextDouble() * 360);
                    cm.MarkAsNoLongerNeeded();
                    if (car == null) { Finish(false, Loc.T("pw.fail")); return; }
                    car.IsPersistent = true;
                    for (int i = 0; i < 2; i++)
                    {
                        // Two pistol guards stand 3 m to either side of the car and 2 m ahead of
                        // it, each guarding an 8 m radius.
                        Ped t = SpawnPed(Thugs[rnd.Next(Thugs.Length)], cp + new Vector3(i == 0 ? 3f : -3f, 2f, 0));
                        if (t == null) continue;
                        Thug(t, WeaponHash.Pistol);
                        Function.Call(Hash.TASK_GUARD_CURRENT_POSITION, t, 8f, 8f, true);
                        thugs.Add(t);
                    }
                    RouteTo(car, 5, Loc.T("sm.carback.car"));
                    Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, stranger,
                        "WORLD_HUMAN_STAND_IMPATIENT", 0, true);
                    break;

                case Kind.Debtor:
                    // The debtor is a random male model 200 to 380 m away.
                    if (!RoadSpot(p, 200f, 380f, out var dp)) { Finish(false, Loc.T("pw.noroad")); return; }
                    target = SpawnPed(Males[rnd.Next(Males.Length)], dp);
                    if (target == null) { Finish(false, Loc.T("pw.fail")); return; }
                    // He wanders the area; find him, make him see you or your gun, and he pays $1500.
                    Function.Call(Hash.TASK_WANDER_IN_AREA, target, dp.X, dp.Y, dp.Z, 20f, 2f, 5f);
                    RouteTo(target, 1, Loc.T("sm.debtor.target"));
                    Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, stranger,
                        "WORLD_HUMAN_SMOKING", 0, true);
                    debtPaid = false;
                    break;

                case Kind.Ride:
                    // The destination is 600 to 1000 m away and then snapped to a vehicle node so
                    // it lies on a road.
                    if (!RoadSpot(p, 600f, 1000f, out dest)) { Finish(false, Loc.T("pw.noroad")); return; }
                    var onRd = new OutputArgument();
                    if (Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE,
                        dest.X, dest.Y, dest.Z, onRd, 1, 3f, 0f))
                        dest = onRd.GetResult<Vector3>();
                    // Ride starts with no chaser; TickTask spawns one once the car is moving.
                    stranger.IsInvincible = true;   // they're with you; don't get hurt
                    chaser = null;
                    // They get into the car you're driving, or follow you on foot.
                    if (p.IsInVehicle())
                        Function.Call(Hash.TASK_ENTER_VEHICLE, stranger,
                            p.CurrentVehicle, 10000, 0, 2f, 1, 0);
                    else p.PedGroup.Add(stranger, false);
                    Route(dest, 5, Loc.T("sm.ride.dest"));
                    break;

                case Kind.Bag:
                    // The bag prop is placed 200 to 400 m away and lifted 0.5 m so it drops onto
                    // the ground.
                    if (!RoadSpot(p, 200f, 400f, out var bp)) { Finish(false, Loc.T("pw.noroad")); return; }
                    var bm = new Model("prop_cs_heist_bag_02");
                    if (!Spawn.Load(bm, 2000)) { Finish(false, Loc.T("pw.fail")); return; }
                    bag = Spawn.Prop(bm, bp + new Vector3(0, 0, 0.5f), true, true);
                    bm.MarkAsNoLongerNeeded();
                    if (bag == null) { Finish(false, Loc.T("pw.fail")); return; }
                    bag.IsPersistent = true;
                    hasBag = false;
                    // dest records the spot, while the route blip marks it on the map.
                    dest = bp;
                    Route(bp, 5, Loc.T("sm.bag.bag"));
                    Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, stranger,
                        "WORLD_HUMAN_STAND_IMPATIENT", 0, true);
                    break;

                case Kind.Ambush:
                    // They take you somewhere private to set up a meet.
                    double angle = rnd.NextDouble() * Math.PI * 2;
                    Vector3 probe = stranger.Position + new Vector3((float)Math.Cos(angle) * 40f,
                        (float)Math.Sin(angle) * 40f, 0);
                    Vector3 ground = GangAi.FindGround(new Vector2(probe.X, probe.Y), stranger.Position.Z);
                    dest = ground != Vector3.Zero ? ground : stranger.Position;
                    Function.Call(Hash.TASK_GO_TO_COORD_ANY_MEANS, stranger, dest.X, dest.Y, dest.Z, 1f, 0, false, GangAi.StyleNormal, 0f);
                    // The route follows the stranger, so the player walks with them to the meet.
                    RouteTo(stranger, 5, first);
                    ambushed = false;
                    break;

                case Kind.Cops:
                    // No route pin. You are meant to notice the car is full
                    // of cops, not read a marker off the map.
                    if (blip != 0) { new Blip(blip).Delete(); blip = 0; }
                    // Setting wanted level 2 starts the chase; TickTask waits for it to fall to 0.
                    Game.Player.WantedLevel = 2;
                    stranger.IsInvincible = true;
                    if (p.IsInVehicle())
                        Function.Call(Hash.TASK_ENTER_VEHICLE, stranger, p.CurrentVehicle, 10000, 0, 2f, 1, 0);
                    else p.PedGroup.Add(stranger, false);
                    break;
            }
        }

        // One beat of the mission itself.
        private void TickTask(Ped p, float d)
        {
            switch (kind)
            {
                case Kind.CarBack:
                    if (car == null || !car.Exists() || car.IsDead)
                    { Finish(false, Loc.T("sm.fail.car")); return; }
                    // The job is done as soon as the player sits in the car; Return then checks
                    // that it is brought near the stranger.
                    Hint = p.IsInVehicle(car) ? Loc.T("sm.carback.drive") : Loc.T("sm.carback.get");
                    if (!p.IsInVehicle(car)) return;
                    RouteTo(stranger, 5, first); stage = Stage.Return;
                    break;

                case Kind.Debtor:
                    if (target == null || !target.Exists() || target.IsDead)
                    { Finish(false, Loc.T("sm.fail.debtor")); return; }
                    float td = target.Position.DistanceTo(p.Position);
                    // Beyond 15 m the hint shows the distance; closer, it tells the player to
                    // press.
                    Hint = td > 15f ? $"{Loc.T("sm.debtor.find")}: {td:0} m" : Loc.T("sm.debtor.press");
                    // He pays as soon as he sees you, or after two seconds at gunpoint.
                    bool showGun = td < 15f && Game.Player.IsAiming
                        && Game.Player.TargetedEntity != null
                        && Game.Player.TargetedEntity.Handle == target.Handle;
                    // Line of sight in front of the debtor means he faces the player, which is
                    // enough for him to pay on this tick.
                    bool sees = Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY_IN_FRONT, target, p, true);
                    // With neither sight nor gunpoint, stageAt is reset, so the 2 s gunpoint timer
                    // restarts every time the aim breaks.
                    if (!showGun && !sees) { stageAt = Ui.Ui.Time; return; }
                    // Gunpoint alone must last 2 s; e.g. with the last reset at 9.9 s, payment
                    // comes on the first tick after 11.9 s.
                    if (Ui.Ui.Time - stageAt < 2f && !sees) return;
                    debtPaid = true;
                    Wallet.Money += 1500;
                    target.PlayAmbientSpeech("GENERIC_FRIGHTENED_HIGH");
                    // Once he has paid, he runs.
                    Function.Call(Hash.TASK_SMART_FLEE_PED, target, p, 200f, -1, false, false);
                    target.AttachedBlip?.Delete();
                    target.MarkAsNoLongerNeeded();
                    // Nulling target keeps the debtor from being checked again and keeps Finish
                    // from touching him.
                    target = null;
                    Toast.Show(Loc.T("sm.title"), "+$1,500", new Col(110, 210, 120), Loc.T("sm.debtor.paid"));
                    RouteTo(stranger, 5, first); stage = Stage.Return;
                    break;

                case Kind.Ride:
                    // Fails if the player gets more than 80 m from the stranger.
                    if (d > 80f) { Finish(false, Loc.T("sm.fail.lost")); return; }
                    Vehicle veh = p.CurrentVehicle;
                    // If you got OUT, they come with you on foot.
                    if (veh == null)
                    {
                        // On foot, the stranger follows as a member of the player's group until
                        // the player gets back in a car.
                        if (!p.PedGroup.Contains(stranger)) p.PedGroup.Add(stranger, false);
                        Hint = Loc.T("sm.ride.car");
                        return;
                    }
                    // If they are not in YOUR car, send them to it.
                    if (!stranger.IsInVehicle(veh))
                    {
                        // stageAt throttles the enter-vehicle order to one every 3 s, so the task
                        // is not restarted on every tick.
                        if (Ui.Ui.Time - stageAt > 3f)
                        {
                            stageAt = Ui.Ui.Time;
                            Function.Call(Hash.TASK_ENTER_VEHICLE, stranger, veh, 10000, 0, 2f, 1, 0);
                        }
                        Hint = Loc.T("sm.ride.wait");
                        return;
                    }
                    // Once you are moving, someone comes after the two of you.
                    if (chaser == null && veh.Speed > 8f)
                    {
                        chaser = ChaseCar(p, 120f, 200f);
                        if (chaser != null) Say("sm.ride.chased");
                    }
                    // Measure from you to the destination.
                    float rd = dest.DistanceTo(p.Position);
                    Hint = $"{Loc.T("sm.ride.drive")}: {rd:0} m";
                    // Arrival means within 12 m of the destination.
                    if (rd > 12f) return;
                    // Arrived: he steps out himself.
                    if (p.PedGroup.Contains(stranger)) p.PedGroup.Remove(stranger);
                    stranger.IsInvincible = false;
                    Function.Call(Hash.TASK_LEAVE_VEHICLE, stranger, veh, 0);
                    Say("sm.outro", 5f);
                    // Ride skips Return: the job ends at the destination.
                    stage = Stage.Outro; stageAt = Ui.Ui.Time;
                    break;

                case Kind.Bag:
                    if (!hasBag)
                    {
                        if (bag == null || !bag.Exists()) { Finish(false, Loc.T("pw.fail")); return; }
                        float bd = bag.Position.DistanceTo(p.Position);
                        Hint = $"{Loc.T("sm.bag.find")}: {bd:0} m";
                        // The bag is picked up only on foot and within 2 m; deleting the prop
                        // stands for the pickup.
                        if (bd > 2f || p.IsInVehicle()) return;
                        bag.Delete(); bag = null;
                        hasBag = true;
                        Toast.Show(Loc.T("sm.title"), Loc.T("sm.bag.got"),
                            new Col(242, 197, 17), Loc.T("sm.bag.rivals"));
                        // As you grab it, someone comes in from the street.
                        chaser = ChaseCar(p, 70f, 130f);
                        RouteTo(stranger, 5, first); stage = Stage.Return;
                    }
                    break;

                case Kind.Ambush:
                    // Once he gets there, or after 25 seconds, he cowers and
                    // his friends close in.
                    if (!ambushed)
                    {
                        Hint = Loc.T("sm.ambush.cover");
                        // Stays in the walking phase until the stranger is within 4 m of dest or
                        // 25 s have passed since BeginTask.
                        if (stranger.Position.DistanceTo(dest) > 4f && Ui.Ui.Time - stageAt < 25f) break;
                        ambushed = true;
                        Function.Call(Hash.TASK_COWER, stranger, -1);
                        // They come in from 50 to 65 m out, from one side,
                        // walking up to him.
                        double aa = rnd.NextDouble() * Math.PI * 2;
                        for (int i = 0; i < 3; i++)
                        {
                            // Three ambushers on an arc around one random direction, at offsets of
                            // -0.35, 0 and +0.35 radians (about 20 degrees apart) and 50 to 65 m
                            // out.
                            double a = aa + (i - 1) * 0.35;
                            float r = 50f + (float)rnd.NextDouble() * 15f;
                            Vector3 at = GangAi.FindGround(new Vector2(
                                dest.X + (float)Math.Cos(a) * r, dest.Y + (float)Math.Sin(a) * r), dest.Z);
                            if (at == Vector3.Zero) continue;
                            Ped t = SpawnPed(Thugs[rnd.Next(Thugs.Length)], at);
                            if (t == null) continue;
                            // The third ambusher gets a bat and the others pistols.
                            Thug(t, i == 2 ? WeaponHash.Bat : WeaponHash.Pistol);
                            Function.Call(Hash.SET_PED_ACCURACY, t, 15);           // poor aim
                            Function.Call(Hash.SET_PED_SHOOT_RATE, t, 40);
                            Function.Call(Hash.TASK_GO_TO_ENTITY, t, stranger, -1, 20f, 2f, 0f, 0);
                            thugs.Add(t);
                        }
                        ambushAt = Ui.Ui.Time;
                        Say("sm.ambush.setup");
                        // Ends this tick right after spawning; the fight logic starts on the next
                        // tick.
                        break;
                    }
                    Hint = Loc.T("sm.ambush.fight");
                    // For the first six seconds they only open fire once close or in sight.
                    foreach (Ped t in thugs.Where(t => t.Exists() && !t.IsDead && !t.IsInCombat))
                    {
                        // Only idle thugs are handled: during the first 6 s they hold unless
                        // within 22 m of the stranger or facing the player with line of sight, and
                        // after that all idle ones attack.
                        if (Ui.Ui.Time - ambushAt <= 6f &&
                            t.Position.DistanceTo(stranger.Position) >= 22f &&
                            !Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY_IN_FRONT, t, p, true)) continue;
                        // Each attacker picks the stranger or the player at even odds; once in
                        // combat a thug keeps its target, as the filter skips it.
                        t.Task.Combat(rnd.Next(2) == 0 ? stranger : p);
                    }
                    // If no ambusher spawned, the list is empty and the job moves straight to
                    // Return.
                    if (thugs.Any(t => t.Exists() && !t.IsDead)) break;
                    stage = Stage.Return;
                    break;

                case Kind.Cops:
                    if (d > 80f) { Finish(false, Loc.T("sm.fail.lost")); return; }
                    // On foot the stranger joins the player's group; in a car they are told to get
                    // in, at most once every 3 s.
                    if (!p.IsInVehicle() && !p.PedGroup.Contains(stranger)) p.PedGroup.Add(stranger, false);
                    if (p.IsInVehicle() && !stranger.IsInVehicle() && Ui.Ui.Time - stageAt > 3f)
                    {
                        stageAt = Ui.Ui.Time;
                        Function.Call(Hash.TASK_ENTER_VEHICLE, stranger, p.CurrentVehicle, 10000, 0, 2f, 1, 0);
                    }
                    Hint = Loc.T("sm.cops.lose");
                    // Shake off the wanted level, then take them back.
                    if (Game.Player.WantedLevel > 0) break;
                    // The stranger leaves the group and becomes vulnerable again before the walk
                    // back.
                    if (p.PedGroup.Contains(stranger)) p.PedGroup.Remove(stranger);
                    stranger.IsInvincible = false;
                    stage = Stage.Return;
                    break;
            }
        }

        // ---- finish: banked only if you actually see it through -------
        private void Finish(bool success, string why)
        {
            // Cleared first, so Tick does nothing more even while the cleanup below runs.
            Active = false;
            if (blip != 0) { new Blip(blip).Delete(); blip = 0; }
            // Thugs, the debtor and the cars are only marked as no longer needed, so the game
            // removes them in time; the bag is deleted at once.
            foreach (Ped t in thugs) if (t.Exists()) { t.AttachedBlip?.Delete(); t.MarkAsNoLongerNeeded(); }
            thugs.Clear();
            if (target != null && target.Exists()) { target.AttachedBlip?.Delete(); target.MarkAsNoLongerNeeded(); }
            target = null;
            if (car != null && car.Exists()) car.MarkAsNoLongerNeeded();
            car = null;
            if (chaser != null && chaser.Exists()) chaser.MarkAsNoLongerNeeded();
            chaser = null;
            if (bag != null && bag.Exists()) bag.Delete();
            bag = null;

            Ped p = Game.Player.Character;
            if (!success)
            {
                // On failure the stranger is released and becomes a normal ped that leaves.
                if (stranger != null && stranger.Exists())
                {
                    if (p != null && p.PedGroup.Contains(stranger)) p.PedGroup.Remove(stranger);
                    stranger.IsInvincible = false;
                    stranger.MarkAsNoLongerNeeded();
                }
                stranger = null;
                Toast.Show(Loc.T("sm.title"), Loc.T("sm.failed"), Theme.Accent, why);
                return;
            }

            // A random perk is drawn for the new crew member, and the look is read from the live
            // ped before it is set up again.
            string perk = Crew.Perks[rnd.Next(Crew.Perks.Length)];
            var m = gw.Crew.NewUnique(model, female, first, nick, last, perk, Crew.LookOf(stranger));
            Gang mine = gw.S.Find(gw.S.MyGangId);
            stranger.IsInvincible = false;
            // He is YOUR man now.
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, stranger, false);
            if (mine != null) gw.Ai.SetupGangPed(stranger, mine, true);
            // If the ped cannot be added as a companion, it is released, but the member made by
            // NewUnique stays; the toast says they will join later.
            if (!gw.Ai.AddCompanion(stranger, p, m.Id))
            {
                Toast.Show(Loc.T("sm.joined"), Name, new Col(242, 197, 17), Loc.T("sm.joined.later"));
                stranger.MarkAsNoLongerNeeded();
            }
            gw.Politics.AddAuthority(1f);
            // The colour 0xF2C511 is the same yellow as Col(242, 197, 17) used in the toasts.
            gw.Politics.Chronicle(Loc.T("sm.joined") + ": " + Name, 0xF2C511);
            Stats.Add("sm.k." + kind.ToString().ToLowerInvariant(), 1);
            // Records how many distinct kinds have ever been completed; e.g. two CarBack and one
            // Ride give 2.
            Stats.Max("sm.kinds", Enum.GetNames(typeof(Kind)).Count(k =>
                Stats.Get("sm.k."+k.ToLowerInvariant()) > 0));
            stranger = null;
        }

        /// <summary>
        /// Ends an active mission as cancelled; with no active mission it does nothing.
        /// </summary>
        public void Shutdown() { if (Active) Finish(false, Loc.T("act.cancelled")); }
    }
}

/*
 * Runs one district job at a time against a gang that holds an enemy district: a brawl, a
 * negotiation, a raid, a stolen boss car or a deal. CantStart gates a job, Start records the
 * district and its owner and routes the player there, and each later Tick call hands off to the
 * kind's own step method, which moves the private Stage forward and sets Objective, Prompt and
 * Subtitle for the UI. The lists of spawned peds and cars, the route blip, the boss, the car and
 * the clock are shared by every step and belong to the running job. Finish clears all of it, pays
 * or charges the player, and is the only way a job ends, so Start must come before any Tick has an
 * effect.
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
    /// The district actions of the Planning page: one job at a time against an enemy district,
    /// from its panel button through its steps to a reward or a failure.
    /// </summary>
    public class Missions
    {
        private readonly GangWar gw;
        private readonly Random rnd = new Random();
        private readonly List<Member> enemies = new List<Member>();   // brawlers, raiders, guards, buyers
        private readonly List<Member> friends = new List<Member>();   // your side of the brawl
        private readonly List<Ride> convoy = new List<Ride>();
        /// <summary>
        /// Deal buyers already sold to; being a set, one buyer is counted once however often the
        /// prompt is pressed.
        /// </summary>
        private readonly HashSet<Member> served = new HashSet<Member>();

        /// <summary>
        /// The kinds use their own paths: Brawl and Raid go Go then Fight, Negotiate goes Go, Meet,
        /// Talk, BossCar goes Go, Steal, Deliver, and Deal goes Go then Offer.
        /// </summary>
        private enum Stage { Go, Fight, Meet, Talk, Steal, Deliver, Offer }

        private Stage stage;
        private int district;
        private string gang;          // who holds the district
        private Vector3 spot;         // the meeting point; height 0 until the player is near
        /// <summary>
        /// Raw handle of the route blip; 0 means there is none, which DropRoute relies on before
        /// deleting.
        /// </summary>
        private int blip;
        private Ped boss;
        private Vehicle car;
        private float endsAt;         // 0 while no clock runs
        private int toSpawn;          // raiders still to come
        /// <summary>
        /// The negotiation subtitle shown now, counted from 1; lineAt is when it appeared.
        /// </summary>
        private int line;
        private float lineAt;
        /// <summary>
        /// Set once the player drives off in the boss car; Finish uses it to charge a penalty on
        /// failure, and Cancel clears it to spare that charge.
        /// </summary>
        private bool stolen;
        /// <summary>
        /// Set by Hostile so that Finish puts the owners' attitude back to Neutral.
        /// </summary>
        private bool hated;

        private const float MeetRange = 120f, TalkRange = 3f, OfferRange = 2.5f, LineSeconds = 3.5f;
        /// <summary>
        /// RaidWave caps how many raiders are alive at once, not how many come in all.
        /// </summary>
        private const int ConvoyCars = 3, RaidWave = 8;
        /// <summary>
        /// Finish picks an entry by (int)k, so this order has to match the numeric values of
        /// MissionKind.
        /// </summary>
        private static readonly string[] Counters = { "brawls", "negotiations", "raids", "bosscars", "deals" };

        public Missions(GangWar gw) { this.gw = gw; }

        private Settings S { get { return gw.S; } }

        public MissionKind? Active { get; private set; }
        /// <summary>The district the running job keeps to itself, 0 for none.</summary>
        public int HoldsDistrict { get { return Active.HasValue ? district : 0; } }
        /// <summary>
        /// Zero when no job or no clock runs, and never negative once the clock is past; with
        /// endsAt 130 and the time 100 it reports 30.
        /// </summary>
        public float TimeLeft { get { return Active.HasValue && endsAt > 0 ? Math.Max(0f, endsAt - Ui.Ui.Time) : 0f; } }
        public string Objective { get; private set; }
        public string Prompt { get; private set; }
        public string Subtitle { get; private set; }
        public bool Cutscene { get; private set; }

        /// <summary>
        /// The key is "act." plus the lowercased kind, so BossCar reads "act.bosscar".
        /// </summary>
        public static string Title(MissionKind k) { return Loc.T("act." + k.ToString().ToLowerInvariant()); }

        // ---- can it start ------------------------------------------------

        /// <summary>Null when the job can start in the district, otherwise the reason.</summary>
        public string CantStart(MissionKind k, int d)
        {
            // Only one activity at a time: a running job, a street event or a possession blocks a
            // new job.
            if (Active.HasValue || gw.Street.Active || gw.Possession.Active) return Loc.T("act.busy");
            string owner = gw.Map.DistrictOwner(d);
            // Without a gang of your own no district is an enemy's.
            if (string.IsNullOrEmpty(S.MyGangId) || owner == "" || owner == S.MyGangId || S.Find(owner) == null)
                return Loc.T("act.enemyonly");
            // A district under war cannot host a job.
            if (gw.Wars.WarIn(d) != null) return Loc.T("act.war");
            // Each kind has its own cooldown on play time, whichever district it ran in.
            float last;
            // The cooldown entry is written by Finish on success only, so a failed job leaves the
            // kind free to try again.
            if (S.ActionLastRun.TryGetValue(Key(k), out last))
            {
                // Worked through: last run at 600 s, a 10-minute cooldown and 1000 s of play leave
                // 200 s, shown as Math.Ceiling(3.33) = 4 minutes.
                float left = last + S.ActionCooldownMinutes * 60f - S.PlayTime;
                if (left > 0) return Loc.T("act.cooldown") + " " + Math.Ceiling(left / 60f) + " " + Loc.T("set.min");
            }
            // A brawl and a deal are met by the district's own fighters.
            int need = k == MissionKind.Brawl ? S.BrawlSide : k == MissionKind.Deal ? S.DealTarget : 0;
            // Negotiation, raid and boss car need no fighters, since need is 0 for them.
            if (gw.Map.Fighters(d) < need) return Loc.T("act.needfighters") + " " + need;
            return null;
        }

        /// <summary>
        /// The same lowercase name keys the cooldown dictionary and the log lines.
        /// </summary>
        private static string Key(MissionKind k) { return k.ToString().ToLowerInvariant(); }

        // ---- start -------------------------------------------------------

        public void Start(MissionKind k, int d)
        {
            // Checked again here, so a call that arrives after conditions changed does nothing.
            if (CantStart(k, d) != null) return;
            Ped p = Game.Player.Character;
            if (p == null || !p.Exists() || p.IsDead) return;
            // Not null: CantStart has just refused any owner that S.Find cannot resolve.
            Gang g = S.Find(gw.Map.DistrictOwner(d));
            Active = k;
            district = d;
            gang = g.Id;
            stage = Stage.Go;
            // Per-job values are reset here; the lists were already emptied by the last Finish.
            endsAt = 0;
            stolen = false;
            hated = false;
            // Whatever the owners had on the street there goes quiet; the job brings its own.
            gw.Ai.ReleaseDistrict(d);
            Vector2 c = gw.Map.DistrictCenter(d);
            // Height 0 stands until Meet finds the ground; until then distances to it are taken in
            // 2D.
            spot = new Vector3(c.X, c.Y, 0);
            // The negotiation route gets its own blip colour; every other kind shares one.
            Route(spot, k == MissionKind.Negotiate ? 5 : 1, Title(k));
            string note = gw.Map.AreaName(d);
            if (k == MissionKind.Raid)
            {
                Gang mine = S.Find(S.MyGangId);
                // Up to ConvoyCars cars; ConvoyCar can fail to place one, so the convoy may be
                // smaller, and with no own gang none is made.
                for (int i = 0; i < ConvoyCars && mine != null; i++) ConvoyCar(mine, p);
                note += "  " + convoy.Count + " " + Loc.T("act.raid.cars");
            }
            // Goal reads the convoy count, so it must run after the cars are spawned.
            Objective = Goal();
            Toast.Show(Title(k), g.Name, Col.Rgb(g.Color), note);
            Log.Write("District action " + Key(k) + " against " + g.Id + " in district " + d + ".");
        }

        // The objective of the first step, before the player gets there.
        private string Goal()
        {
            // Only called while a job is active, as Active.Value throws otherwise.
            switch (Active.Value)
            {
                case MissionKind.Brawl: return Loc.T("act.brawl.left") + ": " + S.BrawlSide;
                case MissionKind.Negotiate: return Loc.T("act.negotiate.go");
                case MissionKind.Raid: return Loc.T("act.raid.go") + "  (" + convoy.Count + " " + Loc.T("act.raid.cars") + ")";
                case MissionKind.BossCar: return Loc.T("act.bosscar.go");
                // Deal is the one kind left for the default branch.
                default: return Loc.T("act.deal.offer") + ": 0/" + S.DealTarget;
            }
        }

        // ---- the job, beat by beat ----------------------------------------

        public void Tick(Ped player, Zone zone)
        {
            // Cleared on every call, so the prompt shows only while a step keeps setting it.
            Prompt = null;
            if (!Active.HasValue || player == null || !player.Exists()) return;
            // Death and then the clock are checked before any step runs; either ends the job as a
            // failure.
            if (player.IsDead) { Finish(false, Loc.T("act.dead")); return; }
            if (endsAt > 0 && Ui.Ui.Time > endsAt) { Finish(false, Loc.T("act.timeout")); return; }
            // True only when the player's zone belongs to this job's district.
            bool inside = zone != null && zone.District == district;
            switch (Active.Value)
            {
                case MissionKind.Brawl: TickBrawl(player, inside); break;
                case MissionKind.Negotiate: TickTalks(player); break;
                case MissionKind.Raid: TickRaid(player, inside); break;
                case MissionKind.BossCar: TickCar(player, zone, inside); break;
                case MissionKind.Deal: TickDeal(player, inside); break;
            }
        }

        private void TickBrawl(Ped player, bool inside)
        {
            // The Go branch sets up the fight once on entry and then falls through to count
            // enemies on the same call.
            if (stage == Stage.Go)
            {
                if (!inside) return;
                // Wall against wall, right where you walked in: either fists or bats all round.
                Gang g = S.Find(gang), mine = S.Find(S.MyGangId);
                bool fists = rnd.Next(2) == 0;
                Hostile();
                // The enemy wall stands around a point 25 units ahead of the player, each 2 to 10
                // units from it.
                Vector3 front = player.Position + player.ForwardVector * 25f;
                for (int i = 0; i < S.BrawlSide; i++)
                {
                    Member m = Enemy(g, Near(front, 2f, 10f), player);
                    if (m == null) continue;
                    Arm(m.Ped, fists);
                    // Integer arithmetic: a MaxHealth of 200 with a 50 bonus gives 200 * 150 / 100
                    // = 300, set as both maximum and current health.
                    int hp = m.Ped.MaxHealth * (100 + S.BrawlHpBonus) / 100;
                    Function.Call(Hash.SET_PED_MAX_HEALTH, m.Ped, hp);
                    Function.Call(Hash.SET_ENTITY_HEALTH, m.Ped, hp);
                }
                // Your side matches BrawlSide in count, less any spawns that fail.
                for (int i = 0; i < S.BrawlSide && mine != null; i++)
                {
                    Ped f = gw.Ai.SpawnGangPed(mine, Near(player.Position, 2f, 8f));
                    if (f == null) continue;
                    Arm(f, fists);
                    GangAi.FightHated(f);
                    friends.Add(new Member { Ped = f });
                }
                // The player fights with the same weapons as everyone else.
                if (fists) player.Weapons.Select(WeaponHash.Unarmed, true);
                else player.Weapons.Give(WeaponHash.Bat, 1, true, true);
                // If no enemy could spawn the brawl fails, with no reason text.
                if (enemies.Count == 0) { Finish(false, null); return; }
                Toast.Show(Title(MissionKind.Brawl), Loc.T(fists ? "act.brawl.fists" : "act.brawl.armed"),
                    Theme.Accent, g.Name);
                DropRoute();
                endsAt = Ui.Ui.Time + S.BrawlMinutes * 60f;
                stage = Stage.Fight;
            }
            // Alive also retires the fallen, so the count shown drops as they die.
            int left = Alive();
            Objective = Loc.T("act.brawl.left") + ": " + left;
            if (left > 0) return;
            // The winners take their cut of the district.
            int taken = -gw.Map.AdjustResources(district, -S.BrawlReward);
            int got = gw.Map.GiveResources(S.MyGangId, taken, S);
            Finish(true, "+" + got + " " + Loc.T("eco.res"));
        }

        private void TickTalks(Ped player)
        {
            switch (stage)
            {
                case Stage.Go:
                    Objective = Loc.T("act.negotiate.go");
                    // Only horizontal distance counts, as spot still has height 0 here.
                    if (player.Position.DistanceTo2D(spot) > MeetRange) return;
                    // Meet fails only when the boss cannot be spawned.
                    if (!Meet(player)) { Finish(false, Loc.T("act.negotiate.broken")); return; }
                    stage = Stage.Meet;
                    return;
                case Stage.Meet:
                    // Checked first in both Meet and Talk, so any harm to the boss or a guard ends
                    // the talks before anything else happens.
                    if (Broken(player)) return;
                    Objective = Loc.T("act.negotiate.meet");
                    if (boss.Position.DistanceTo(player.Position) > TalkRange) return;
                    if (player.IsInVehicle()) { Objective = Loc.T("act.negotiate.outcar"); return; }
                    Prompt = Title(MissionKind.Negotiate);
                    // A just-pressed check, so holding the key starts the talk once.
                    if (!Function.Call<bool>(Hash.IS_CONTROL_JUST_PRESSED, 0, Control.Context)) return;
                    // Both turn to face each other with no time limit for the length of the talk.
                    Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, boss, player, -1);
                    Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, player, boss, -1);
                    // Raised for the whole talk; Finish lowers it.
                    Cutscene = true;
                    // The first line shows at once; each next line follows LineSeconds later.
                    line = 1; lineAt = Ui.Ui.Time;
                    Subtitle = Loc.T("act.neg.l1");
                    stage = Stage.Talk;
                    return;
                case Stage.Talk:
                    if (Broken(player)) return;
                    Objective = Loc.T("act.negotiate.talk");
                    // The five lines go by in turn, boss and player.
                    if (Ui.Ui.Time - lineAt < LineSeconds) return;
                    lineAt = Ui.Ui.Time;
                    if (++line <= 5) { Subtitle = Loc.T("act.neg.l" + line); return; }
                    // Authority and the envoy on the council speak for you too.
                    if (rnd.Next(100) < S.NegotiationChance + gw.Politics.NegotiationBonus)
                    {
                        // Every district of your gang gains NegotiationReward; the map is saved
                        // once after the loop.
                        foreach (int d in gw.Map.DistrictsOf(S.MyGangId, S)) gw.Map.AdjustResources(d, S.NegotiationReward, false);
                        gw.Map.Save();
                        Finish(true, "+" + S.NegotiationReward + " " + Loc.T("act.negotiate.each"));
                        return;
                    }
                    // The talks failed, and the boss who turned you down pays for it with his place.
                    Finish(false, Loc.T("act.negotiate.no"));
                    // Runs after Finish, which leaves the gang field untouched, so it still names
                    // the district's owners.
                    gw.Politics.NewLeader(gang, "act.negotiate.ousted");
                    return;
            }
        }

        // The boss and two guards at the meeting point.
        private bool Meet(Ped player)
        {
            Gang g = S.Find(gang);
            // The ground is looked for near the player's height; Vector3.Zero means none was
            // found, and the player's height is used instead.
            Vector3 at = GangAi.FindGround(new Vector2(spot.X, spot.Y), player.Position.Z);
            spot = at != Vector3.Zero ? at : new Vector3(spot.X, spot.Y, player.Position.Z);
            // The current leader's model if there is one, otherwise a fixed boss model.
            var model = ModelCatalog.ToModel(gw.Politics.LeaderOf(gang)?.Model ?? "g_m_m_chiboss_01");
            // An unknown model, or one that does not load within the wait, falls back to the fixed
            // model.
            if (!Spawn.Known(model) || !Spawn.Load(model, 1000)) model = new Model("g_m_m_chiboss_01");
            boss = Spawn.Ped(model, spot);
            model.MarkAsNoLongerNeeded();
            if (boss == null || !boss.Exists()) return false;
            gw.Ai.SetupGangPed(boss, g, false);
            // Blocking events keeps the boss in his scenario instead of reacting to the world
            // around him.
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, boss, true);
            Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, boss, "WORLD_HUMAN_SMOKING", 0, true);
            // Two guards, 2.5 units either side of the boss; a failed spawn leaves just one or
            // none.
            for (int i = 0; i < 2; i++)
            {
                Ped gp = gw.Ai.SpawnGangPed(g, boss.Position + boss.RightVector * (i == 0 ? 2.5f : -2.5f));
                if (gp == null) continue;
                Function.Call(Hash.TASK_GUARD_CURRENT_POSITION, gp, 6f, 6f, true);
                // The guards join enemies, so Broken watches them and Finish releases them; unlike
                // raiders they get no blip or flash.
                enemies.Add(new Member { Ped = gp });
            }
            // From here the route follows the boss himself, not the map point.
            RouteTo(boss, 5, gw.Politics.LeaderOf(gang)?.Name ?? g.Name);
            return true;
        }

        // Anyone hurt at the meeting ends it, and the guards open up.
        private bool Broken(Ped player)
        {
            // Any damage the player has dealt to the boss or a guard counts, as does any of them
            // being gone or dead.
            bool hurt = boss == null || !boss.Exists() || boss.IsDead || boss.HasBeenDamagedBy(player)
                || enemies.Any(m => !m.Ped.Exists() || m.Ped.IsDead || m.Ped.HasBeenDamagedBy(player));
            if (!hurt) return false;
            foreach (var m in enemies.Where(m => m.Ped.Exists() && !m.Ped.IsDead))
                Function.Call(Hash.TASK_COMBAT_PED, m.Ped, player, 0, 16);
            Finish(false, Loc.T("act.negotiate.broken"));
            return true;
        }

        private void TickRaid(Ped player, bool inside)
        {
            if (stage == Stage.Go)
            {
                Objective = Goal();
                // Each car gets a fresh order at most every 3 seconds, and only while its driver
                // sits in it more than 20 units from the player.
                foreach (var r in convoy.Where(r => Ui.Ui.Time >= r.NextOrder))
                {
                    // The convoy keeps to your tail.
                    r.NextOrder = Ui.Ui.Time + 3f;
                    var d = r.Driver;
                    if (d != null && d.Ped.Exists() && !d.Ped.IsDead && d.Ped.IsInVehicle(r.Vehicle)
                        && r.Vehicle.Position.DistanceTo(player.Position) > 20f)
                        GangAi.DriveTo(d.Ped, r.Vehicle, player.Position, 30f, GangAi.StyleRushed, 12f);
                }
                if (!inside) return;
                // Reaching the district makes its owners hostile before the convoy crews get out
                // to fight.
                Hostile();
                foreach (var m in convoy.SelectMany(r => r.Crew).Where(m => m.Ped.Exists() && !m.Ped.IsDead))
                {
                    if (m.Ped.IsInVehicle()) GangAi.LeaveCar(m.Ped, m.Ped.CurrentVehicle);
                    GangAi.FightHated(m.Ped);
                }
                // The whole crew to beat; RaidWave limits how many of them stand at once.
                toSpawn = S.RaidEnemies;
                DropRoute();
                stage = Stage.Fight;
            }
            int alive = Alive();
            // They come in waves around you until the whole crew is down.
            Gang g = S.Find(gang);
            // With 20 raiders and a wave of 8, the first call spawns up to 8, and later calls top
            // up to 8 living until all 20 have come.
            while (toSpawn > 0 && alive < RaidWave && g != null)
            {
                // A failed spawn is tried again on the next tick.
                if (Enemy(g, Near(player.Position, 35f, 70f), player) == null) break;
                toSpawn--; alive++;
            }
            // The count shown is those alive plus those still to come; both must reach zero for
            // the reward.
            Objective = Loc.T("act.raid.left") + ": " + (alive + toSpawn);
            if (alive + toSpawn > 0) return;
            int got = gw.Map.GiveResources(S.MyGangId, S.RaidReward, S);
            Finish(true, "+" + got + " " + Loc.T("eco.res"));
        }

        private void TickCar(Ped player, Zone zone, bool inside)
        {
            if (stage == Stage.Go)
            {
                Objective = Loc.T("act.bosscar.go");
                if (!inside) return;
                // If the car cannot be placed the job fails with no reason text.
                if (!BossCar(player)) { Finish(false, null); return; }
                stage = Stage.Steal;
            }
            // From the Steal stage on, a car that is gone or destroyed ends the job.
            if (car == null || !car.Exists() || car.IsDead) { Finish(false, Loc.T("act.bosscar.wrecked")); return; }
            // Only the driver's seat counts; riding as a passenger does not.
            bool driving = player.IsInVehicle(car) && car.Driver == player;
            if (stage == Stage.Steal)
            {
                Objective = Loc.T("act.bosscar.steal");
                if (!driving) return;
                // Seen: the guards come after you and the clock starts.
                stolen = true;
                Hostile();
                foreach (var m in enemies.Where(m => m.Ped.Exists() && !m.Ped.IsDead))
                    Function.Call(Hash.TASK_COMBAT_PED, m.Ped, player, 0, 16);
                Toast.Show(Title(MissionKind.BossCar), Loc.T("act.bosscar.alarm"), Theme.Accent, null);
                // Your district whose centre is nearest; FirstOrDefault yields 0 when your gang
                // holds none, and then the route is dropped.
                int home = gw.Map.DistrictsOf(S.MyGangId, S)
                    .OrderBy(d => gw.Map.DistrictCenter(d).DistanceTo(new Vector2(player.Position.X, player.Position.Y)))
                    .FirstOrDefault();
                if (home != 0) { Vector2 c = gw.Map.DistrictCenter(home); Route(new Vector3(c.X, c.Y, 0), 2, Title(MissionKind.BossCar)); }
                else DropRoute();
                // The clock runs only from the theft, not while the player approaches the car.
                endsAt = Ui.Ui.Time + S.CarMinutes * 60f;
                stage = Stage.Deliver;
            }
            Objective = Loc.T("act.bosscar.deliver");
            // Delivery counts in any zone your gang holds, not just the routed district.
            if (!driving || zone == null || zone.Gang != S.MyGangId) return;
            int got = gw.Map.GiveResources(S.MyGangId, S.CarReward, S);
            Finish(true, "+" + got + " " + Loc.T("eco.res"));
        }

        // The boss's ride, parked on a road near you, with two guards beside it.
        private bool BossCar(Ped player)
        {
            Gang g = S.Find(gang);
            if (g == null || g.Vehicles.Count == 0) return false;
            // Used as is, with heading 0, when no probe finds a road node inside the district.
            Vector3 at = player.Position + player.ForwardVector * 40f;
            float heading = 0f;
            // Up to eight random probes 40 to 90 units away; the first road node that lies in the
            // district's zones wins.
            for (int i = 0; i < 8; i++)
            {
                Vector3 probe = Near(player.Position, 40f, 90f);
                OutputArgument on = new OutputArgument(), hd = new OutputArgument();
                if (!Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING,
                        probe.X, probe.Y, probe.Z, on, hd, 1, 3f, 0f)) continue;
                Vector3 node = on.GetResult<Vector3>();
                if (!GangAi.InZones(gw.Map.DistrictZones(district), node)) continue;
                // Raised half a unit above the node.
                at = node + new Vector3(0, 0, 0.5f);
                heading = hd.GetResult<float>();
                break;
            }
            // A random entry from the gang's vehicle list.
            Model model = ModelCatalog.ToModel(g.Vehicles[rnd.Next(g.Vehicles.Count)]);
            if (!Spawn.Known(model) || !model.IsVehicle || !Spawn.Load(model, 1000)) return false;
            car = Spawn.Vehicle(model, at, heading);
            model.MarkAsNoLongerNeeded();
            if (car == null || !car.Exists()) return false;
            // Kept persistent until Finish releases it.
            car.IsPersistent = true;
            Function.Call(Hash.SET_VEHICLE_CUSTOM_PRIMARY_COLOUR, car, g.R, g.G, g.B);
            // The secondary colour is the gang colour at a third, in integers: 150, 60, 30 becomes
            // 50, 20, 10.
            Function.Call(Hash.SET_VEHICLE_CUSTOM_SECONDARY_COLOUR, car, g.R / 3, g.G / 3, g.B / 3);
            for (int i = 0; i < 2; i++)
            {
                // Two guards, 3 units either side of the car.
                Ped gp = gw.Ai.SpawnGangPed(g, car.Position + car.RightVector * (i == 0 ? 3f : -3f));
                if (gp == null) continue;
                Function.Call(Hash.TASK_GUARD_CURRENT_POSITION, gp, 6f, 6f, true);
                enemies.Add(new Member { Ped = gp });
            }
            RouteTo(car, 1, Title(MissionKind.BossCar));
            return true;
        }

        private void TickDeal(Ped player, bool inside)
        {
            Gang g = S.Find(gang);
            if (stage == Stage.Go)
            {
                Objective = Goal();
                if (!inside) return;
                // The district's fighters hang about, waiting to be offered.
                for (int i = 0; i < S.DealTarget && g != null; i++)
                {
                    // The buyers spawn 15 to 40 units from the player and wait in place.
                    Ped b = gw.Ai.SpawnGangPed(g, Near(player.Position, 15f, 40f));
                    if (b == null) continue;
                    Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, b, "WORLD_HUMAN_STAND_IMPATIENT", 0, true);
                    var m = new Member { Ped = b };
                    GangAi.EnemyBlip(m, g);
                    enemies.Add(m);
                }
                DropRoute();
                // The clock starts on arrival in the district.
                endsAt = Ui.Ui.Time + S.DealMinutes * 60f;
                stage = Stage.Offer;
            }
            Objective = Loc.T("act.deal.offer") + ": " + served.Count + "/" + S.DealTarget;
            // No offers can be made from a vehicle.
            if (player.IsInVehicle()) return;
            // The first unserved, living buyer in list order within OfferRange, not necessarily
            // the closest.
            Member near = enemies.FirstOrDefault(m => !served.Contains(m) && m.Ped.Exists() && !m.Ped.IsDead
                && m.Ped.Position.DistanceTo(player.Position) <= OfferRange);
            if (near == null) return;
            Prompt = Loc.T("act.deal.offer");
            if (!Function.Call<bool>(Hash.IS_CONTROL_JUST_PRESSED, 0, Control.Context)) return;
            // DealRisk is a percent chance per offer; with 10 every single offer has a 10% chance
            // of blowing the whole deal.
            if (rnd.Next(100) < S.DealRisk)
            {
                // Seen through: every one of them turns on you.
                Hostile();
                foreach (var m in enemies.Where(m => m.Ped.Exists() && !m.Ped.IsDead))
                    Function.Call(Hash.TASK_COMBAT_PED, m.Ped, player, 0, 16);
                Finish(false, Loc.T("act.deal.caught"));
                return;
            }
            served.Add(near);
            near.Blip?.Delete(); near.Blip = null;
            near.Ped.PlayAmbientSpeech("GENERIC_THANKS");
            // Success needs DealTarget buyers served; buyers that die or failed to spawn cannot be
            // served, which leaves only the clock to end the job.
            if (served.Count < S.DealTarget) return;
            // The district loses DealDrain and your gang gains DealReward; the two amounts are set
            // apart.
            gw.Map.AdjustResources(district, -S.DealDrain);
            int got = gw.Map.GiveResources(S.MyGangId, S.DealReward, S);
            Finish(true, Loc.T("act.deal.go") + ": +" + got + " " + Loc.T("eco.res"));
        }

        // ---- helpers -------------------------------------------------------

        // The district's owners turn on you; pacts with them do not survive it.
        private void Hostile()
        {
            hated = true;
            gw.Ai.SetAttitude(gang, Relationship.Hate);
            gw.Politics.OnPlayerAggression(gang);
        }

        /// <summary>
        /// Spawns one enemy, sends it at the player, blips and flashes it and registers it in
        /// enemies; null if the spawn fails.
        /// </summary>
        private Member Enemy(Gang g, Vector3 at, Ped player)
        {
            Ped ped = gw.Ai.SpawnGangPed(g, at);
            if (ped == null) return null;
            var m = new Member { Ped = ped };
            Function.Call(Hash.TASK_COMBAT_PED, ped, player, 0, 16);
            GangAi.EnemyBlip(m, g);
            GangAi.Flash(m, true);
            enemies.Add(m);
            return m;
        }

        private static void Arm(Ped ped, bool fists)
        {
            // Everything is taken away first, so a brawler holds a bat or nothing.
            ped.Weapons.RemoveAll();
            if (!fists) ped.Weapons.Give(WeaponHash.Bat, 1, true, true);
        }

        // Living enemies; the fallen lose their blips.
        private int Alive()
        {
            // Each fallen member is marked once, so its blip is removed once and it stays out of
            // the count.
            foreach (var m in enemies.Where(m => !m.Dead && (!m.Ped.Exists() || m.Ped.IsDead)))
            {
                m.Dead = true;
                m.Blip?.Delete(); m.Blip = null;
            }
            return enemies.Count(m => !m.Dead);
        }

        // Ground at a random point min..max from a spot, or the point itself at the spot's height.
        private Vector3 Near(Vector3 at, float min, float max)
        {
            // The radius is uniform between min and max, so points bunch toward the inner edge;
            // min 2, max 10 and a draw of 0.5 give r = 6.
            double a = rnd.NextDouble() * Math.PI * 2;
            float r = min + (float)rnd.NextDouble() * (max - min);
            var p = new Vector2(at.X + (float)Math.Cos(a) * r, at.Y + (float)Math.Sin(a) * r);
            Vector3 gz = GangAi.FindGround(p, at.Z);
            return gz != Vector3.Zero ? gz : new Vector3(p.X, p.Y, at.Z);
        }

        private void ConvoyCar(Gang mine, Ped p)
        {
            // Six tries, each probe shifted 4 units further right; for the second car on its third
            // try that is 25 behind and 8 to the right.
            for (int attempt = 0; attempt < 6; attempt++)
            {
                // Behind you, a car length further back for each car already there.
                Vector3 probe = p.Position - p.ForwardVector * (15f + 10f * convoy.Count) + p.RightVector * (4f * attempt);
                var outNode = new OutputArgument();
                var outHeading = new OutputArgument();
                if (!Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING,
                        probe.X, probe.Y, probe.Z, outNode, outHeading, 1, 3.0f, 0f)) continue;
                Vector3 node = outNode.GetResult<Vector3>();
                // A node within 8 units of an existing convoy car is skipped.
                if (convoy.Any(c => c.Vehicle.Exists() && c.Vehicle.Position.DistanceTo(node) < 8f)) continue;
                Ride r = gw.Ai.SpawnRide(mine, node + new Vector3(0f, 0f, 0.5f), outHeading.GetResult<float>(), 4);
                // A failed spawn gives up on this car rather than trying further nodes.
                if (r == null) return;
                convoy.Add(r);
                return;
            }
        }

        /// <summary>
        /// Any earlier route blip is removed first, so only one route shows at a time.
        /// </summary>
        private void Route(Vector3 at, int colour, string name)
        {
            DropRoute();
            blip = Function.Call<int>(Hash.ADD_BLIP_FOR_COORD, at.X, at.Y, at.Z);
            Function.Call(Hash.SET_BLIP_COLOUR, blip, colour);
            Function.Call(Hash.SET_BLIP_ROUTE, blip, true);
            new Blip(blip).Name = name;
        }

        private void RouteTo(Entity e, int colour, string name)
        {
            DropRoute();
            blip = Function.Call<int>(Hash.ADD_BLIP_FOR_ENTITY, e);
            Function.Call(Hash.SET_BLIP_COLOUR, blip, colour);
            Function.Call(Hash.SET_BLIP_ROUTE, blip, true);
            new Blip(blip).Name = name;
        }

        private void DropRoute()
        {
            // Deletes only a blip this class made, then marks none.
            if (blip != 0) new Blip(blip).Delete();
            blip = 0;
        }

        // ---- the end ---------------------------------------------------------

        private void Finish(bool success, string why)
        {
            // Must only run while a job is active.
            MissionKind k = Active.Value;
            // Cleared first, so Tick stops driving the job from this frame on.
            Active = null;
            // UI state goes first, so the HUD shows nothing from this job after it ends.
            Objective = null; Prompt = null; Subtitle = null; Cutscene = false;
            endsAt = 0;
            DropRoute();
            // Everyone is handed back to the game, not deleted: a fight in progress goes on.
            foreach (var m in enemies.Concat(friends).Concat(convoy.SelectMany(r => r.Crew)))
            {
                m.Blip?.Delete(); m.Blip = null;
                if (m.Ped.Exists()) m.Ped.MarkAsNoLongerNeeded();
            }
            // Convoy cars are released along with their crews.
            foreach (var r in convoy) GangAi.ReleaseCar(r.Vehicle);
            enemies.Clear(); friends.Clear(); convoy.Clear(); served.Clear();
            if (boss != null && boss.Exists()) boss.MarkAsNoLongerNeeded();
            boss = null;
            GangAi.ReleaseCar(car);
            car = null;
            // The attitude goes back to Neutral, whatever it was before the job.
            if (hated) gw.Ai.SetAttitude(gang, Relationship.Neutral);

            if (success)
            {
                // Starts this kind's cooldown, counted on play time.
                S.ActionLastRun[Key(k)] = S.PlayTime;
                gw.MarkDirty();
                Stats.Add("actions");
                Stats.Add(Counters[(int)k]);
                // Each success adds one authority point.
                gw.Politics.AddAuthority(1f);
                Gfx.Sound("Mission_Pass_Notify", "DLC_HEISTS_GENERAL_FRONTEND_SOUNDS");
            }
            else if (k == MissionKind.BossCar && stolen)
            {
                // The boss wants his car back: losing it after the theft costs you.
                int lost = gw.Map.DrainResources(S.MyGangId, S.CarPenalty, S);
                // Only a theft that fails costs resources; the amount drained is shown after the
                // reason.
                why += "  -" + lost + " " + Loc.T("eco.res");
            }
            Toast.Show(Title(k), Loc.T(success ? "act.success" : "act.fail"),
                success ? new Col(80, 200, 100) : Theme.Accent, why);
            // On success the log says done; otherwise it carries the reason.
            Log.Write("District action " + Key(k) + " in district " + district + ": " + (success ? "done" : why) + ".");
        }

        public void Cancel()
        {
            // A job called off from outside costs no penalty.
            if (!Active.HasValue) return;
            // Cleared so Finish takes the plain failure path and charges nothing.
            stolen = false;
            Finish(false, Loc.T("act.cancelled"));
        }
    }
}

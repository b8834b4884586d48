/*
 * Runs the player gang's special powers: it checks whether a power may be used, starts it, and
 * then drives any follow-up work frame by frame. Use calls CantUse, sets the gang's attitude, and
 * then calls the power's starter. Powers that finish at once (stash, cops, live, street, aircraft,
 * strike) create no job. The others add a Job that the owner's calls to Tick advance by Kind until
 * Finish removes it. Air strike rockets live in three separate lists (queued, falling, fires) that
 * TickStrikes works through on every Tick, even when no job is open. Cooldowns are stamped in
 * politics data by Used, and only after a power succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using StreetsOfLS.Core;
using StreetsOfLS.Items;
using StreetsOfLS.Ui;
using UI = StreetsOfLS.Ui.Ui;

namespace StreetsOfLS.Gangs
{
    /// <summary>
    /// Extra perks of the player's gang. Every power needs a level of authority and has its own cooldown.
    /// </summary>
    public class GangPowers
    {
        // driving style: obey traffic lights, be normal - the authentic way for a gang to drive around
        private const int DriveStyle = 786603;
        // fast but still controlled
        private const int RushStyle = 786468;

        /// <summary>
        /// The gang-war owner supplies the settings, map, AI, politics and sub-features that every
        /// power reads from; it is fixed at construction.
        /// </summary>
        private readonly GangWar gw;
        private readonly ItemsFeature items;
        private readonly Random rnd = new Random();
        // set by the owner: whether a menu is on screen
        public Func<bool> MenuOpen = () => false;

        /// <summary>
        /// Both dependencies are stored as given; nothing else is set up until Tick or Use is
        /// called.
        /// </summary>
        public GangPowers(GangWar gw, ItemsFeature items) { this.gw = gw; this.items = items; }

        private Settings S { get { return gw.S; } }
        private PoliticsData D { get { return gw.Politics.D; } }
        private Gang MyGang { get { return S.Find(S.MyGangId); } }
        /// <summary>
        /// Cooldowns are measured in this saved play time, while job stages and deadlines use
        /// UI.Time, so the two clocks are never mixed within one check.
        /// </summary>
        private float Now { get { return S.PlayTime; } }

        /// <summary>What the gang is doing about them right now - shown on the HUD.</summary>
        public string Hint { get; private set; }

        /// <summary>What the player should do about it (board the limo etc).</summary>
        public string Prompt { get; private set; }

        // ---------------- the catalogue ----------------

        public static readonly PowerDef[] Defs = new[]
        {
            new PowerDef { Id = "friend",    Authority = 0,  Cooldown = 15  },
            new PowerDef { Id = "car",       Authority = 10, Cooldown = 15  },
            new PowerDef { Id = "street",    Authority = 10, Cooldown = 180 },
            new PowerDef { Id = "live",      Authority = 10, Cooldown = 30  },
            new PowerDef { Id = "squad",     Authority = 18, Cooldown = 15  },
            new PowerDef { Id = "smuggle",   Authority = 26, Cooldown = 15  },
            new PowerDef { Id = "stash",     Authority = 34, Cooldown = 360 },
            new PowerDef { Id = "drugs",     Authority = 42, Cooldown = 120 },
            new PowerDef { Id = "cops",      Authority = 50, Cooldown = 120 },
            new PowerDef { Id = "heli",      Authority = 58, Cooldown = 60  },
            new PowerDef { Id = "plane",     Authority = 66, Cooldown = 60  },
            new PowerDef { Id = "motorcade", Authority = 74, Cooldown = 240 },
            new PowerDef { Id = "strike",    Authority = 85, Cooldown = 60  },
            new PowerDef { Id = "army",      Authority = 95, Cooldown = 240 }
        };

        // aircraft models to pick from
        private static readonly string[] Helis = { "frogger", "maverick", "swift", "supervolito", "volatus", "buzzard2", "havok" };
        /// <summary>
        /// Each aircraft starter picks one of these at random and falls back to the first entry
        /// when that spawn fails.
        /// </summary>
        private static readonly string[] Planes = { "cuban800", "duster", "mammatus", "velum2", "vestra", "stunt", "dodo" };
        /// <summary>
        /// Item ids handed out by the drugs power; ids that ItemCatalog does not know are skipped
        /// when the handout is made.
        /// </summary>
        private static readonly string[] Drugs = { "weed_bag", "weed_brick", "coke_baggie", "coke_brick", "meth_bag", "meth_crystal", "heroin", "ecstasy", "lean", "crack" };
        /// <summary>
        /// Hash of the rocket weapon that TickStrikes fires from the sky; it is computed once for
        /// the class.
        /// </summary>
        private static readonly int StrikeRocket = Game.GenerateHash("WEAPON_AIRSTRIKE_ROCKET");
        /// <summary>
        /// Ped models for the army; each soldier takes one at random.
        /// </summary>
        private static readonly string[] Soldiers = { "s_m_y_marine_01", "s_m_y_marine_03", "s_m_m_marine_01" };
        /// <summary>
        /// One of these is given to each soldier, with 600 rounds.
        /// </summary>
        private static readonly WeaponHash[] ArmyGuns =
        {
            WeaponHash.CarbineRifle, WeaponHash.AdvancedRifle, WeaponHash.CarbineRifleMk2, WeaponHash.CombatPDW
        };

        /// <summary>How far around the player the rockets of a strike fall.</summary>
        private const float StrikeView = 450f;

        // explosion types used by the air strike
        private const int ExpCar = 7;
        private const int ExpPlane = 8;
        private const int ExpTanker = 31;
        private const int ExpBlimp = 29;
        private const int ExpBombWide = 60;
        private const int ExpOrbital = 59;

        // how far the army may be from the player before it is dismissed
        private const float ArmyLeash = 500f;

        // ---------------- the queue ----------------

        private class Job
        {
            /// <summary>
            /// Kind is the power id and chooses the tick handler. Stage counts through that power's
            /// steps. StageAt and Deadline are UI.Time stamps whose meaning depends on the stage.
            /// Ped and Car are the main helper and vehicle, while Peds and Cars hold escorts, squad
            /// members or soldiers for bulk cleanup.
            /// </summary>
            public string Kind;
            public int Stage;
            public float StageAt;
            public float Deadline;
            public Ped Ped;
            public Vehicle Car;
            public string Model;
            public Vector3 Target;
            public readonly List<Ped> Peds = new List<Ped>();
            public readonly List<Vehicle> Cars = new List<Vehicle>();
            /// <summary>
            /// A coordinate blip handle that Finish deletes when it is non-zero.
            /// </summary>
            public int Blip;
        }
        /// <summary>
        /// Open jobs. Busy keeps at most one job per Kind, and Finish is the only place a job is
        /// taken out apart from Shutdown.
        /// </summary>
        private readonly List<Job> jobs = new List<Job>();
        /// <summary>
        /// Rocket impacts waiting for their due UI.Time; QueueSalvos fills this list and
        /// TickStrikes empties it.
        /// </summary>
        private readonly List<(Vector3 at, float when)> strikeQueue = new List<(Vector3, float)>();
        /// <summary>
        /// Script fire handles and the UI.Time at which each is put out; StrikeBlast caps the list
        /// at 30 entries.
        /// </summary>
        private readonly List<(int fire, float until)> strikeFires = new List<(int, float)>();
        // rockets in the air: where they hit, and when they burst at the latest
        private readonly List<(Vector3 at, float until)> strikeFalling = new List<(Vector3, float)>();

        /// <summary>Authority needed for a power (0 when not configured).</summary>
        public int AuthorityFor(string id)
        {
            // Reads the configured authority; an id missing from settings counts as 0, so that
            // power is unlocked for every level.
            int a;
            return S.PowerAuthority.TryGetValue(id, out a) ? a : 0;
        }

        /// <summary>
        /// Cooldown in minutes from settings; a power with no entry falls back to 15 minutes.
        /// </summary>
        public int CooldownMinutes(string id)
        {
            int m;
            return S.PowerCooldown.TryGetValue(id, out m) ? m : 15;
        }

        /// <summary>Seconds left before the power can be used again (0 = ready).</summary>
        public float CooldownLeft(string id)
        {
            // A power never used has no stamp and is ready. Otherwise the result is last use plus
            // the cooldown minus now. For example, a 15-minute cooldown used at play time 1000 s
            // leaves 1000 + 900 - 1300 = 600 s at time 1300, and Math.Max keeps it from going
            // below 0.
            float last;
            if (!D.PowerLast.TryGetValue(id, out last)) return 0f;
            return Math.Max(0f, last + CooldownMinutes(id) * 60f - Now);
        }

        /// <summary>
        /// True when the stored unlock level reaches the power's configured authority.
        /// </summary>
        public bool Unlocked(string id)
        {
            return D.UnlockLevel >= AuthorityFor(id);
        }

        /// <summary>
        /// True while a job of this Kind is open. Powers that create no job are never busy and are
        /// held back only by their cooldown.
        /// </summary>
        private bool Busy(string id)
        {
            return jobs.Any(j => j.Kind == id);
        }

        /// <summary>Why a power can not be used right now, or null when ready.</summary>
        public string CantUse(string id)
        {
            // The checks run in order and the first failing one gives the message. A locked power
            // therefore reports its authority before any cooldown, and the power-specific checks
            // in the switch run only once the general ones pass.
            if (!gw.Enabled || !gw.Map.Loaded) return Loc.T("gw.offhint");
            if (MyGang == null) return Loc.T("gw.pickgang");
            if (!Unlocked(id)) return Loc.T("pol.authority") + " " + AuthorityFor(id);
            float left = CooldownLeft(id);
            if (left > 0f) return FormatLeft(left);
            Ped me = Game.Player.Character;
            if (me == null || !me.Exists() || me.IsDead) return Loc.T("use.busy");
            if (gw.Possession.Active) return Loc.T("act.busy");
            if (Busy(id)) return Loc.T("pw.busy");
            switch (id)
            {
                case "friend":
                    // The friend power is refused when the companion count already fills the
                    // crew's active limit, and the message shows the counts, such as "3/3".
                    if (gw.Ai.CompanionCount >= gw.Crew.MaxActive) return Loc.T("gw.crewfull") + " " + gw.Ai.CompanionCount + "/" + gw.Crew.MaxActive;
                    break;
                case "car":
                    // Only the car power needs this; Use later picks a random entry from the same
                    // list, so it must not be empty.
                    if (MyGang.Vehicles.Count == 0) return Loc.T("pw.nocars");
                    break;
                case "street":
                    if (gw.Street.Active || gw.Missions.Active.HasValue) return Loc.T("act.busy");
                    break;
                case "live":
                    if (LiveStream.Live) return Loc.T("pw.busy");
                    break;
                case "smuggle":
                    // no trader may be open already
                    if (items.Traders.State != TraderState.Away) return Loc.T("pw.traderbusy");
                    break;
                case "cops":
                    if (Game.Player.WantedLevel == 0) return Loc.T("pw.nowanted");
                    break;
                case "heli":
                case "plane":
                    // Both aircraft are refused while the player sits in any vehicle.
                    if (me.IsInVehicle()) return Loc.T("pw.outcar");
                    break;
            }
            return null;
        }

        /// <summary>
        /// Rounds up to whole minutes and switches to hours past 59. For example, 30 s gives "1
        /// min", and 3725 s gives ceil(62.08) = 63, which shows as "1 h 3 min".
        /// </summary>
        public static string FormatLeft(float seconds)
        {
            int m = (int)Math.Ceiling(seconds / 60f);
            if (m < 60) return m + " " + Loc.T("set.min");
            return (m / 60) + " " + Loc.T("pw.h") + " " + (m % 60) + " " + Loc.T("set.min");
        }

        /// <summary>
        /// Stamps the cooldown in play time, saves politics data straight away so the stamp
        /// survives a reload, and bumps the general and per-power statistics.
        /// </summary>
        private void Used(string id)
        {
            D.PowerLast[id] = Now;
            gw.Politics.Save();
            Stats.Add("powers", 1);
            if (id == "motorcade") Stats.Add("motorcades", 1);
            if (id == "heli" || id == "plane") Stats.Add("aircraft", 1);
            if (id == "strike") Stats.Add("strikes", 1);
            if (id == "live") Stats.Add("stream.started", 1);
            if (id == "army") Stats.Add("armycalls", 1);
        }

        /// <summary>
        /// Uses a power. `arg` is whatever the power needs: a car model for "car", district id for "strike".
        /// Returns an error, or null when it worked.
        /// </summary>
        public string Use(string id, string arg = null)
        {
            // Any refusal from CantUse is returned unchanged, so no cooldown starts.
            string cant = CantUse(id);
            if (cant != null) return cant;
            Ped p = Game.Player.Character;
            Gang g = MyGang;
            // The gang's attitude is set to respect before the switch, so this happens even when
            // the chosen power then fails.
            gw.Ai.SetAttitude(g.Id, Relationship.Respect);
            // Each branch either finishes at once or hands back the starter's error. A non-null
            // cant skips Used, so failed attempts start no cooldown.
            switch (id)
            {
                case "friend":
                    cant = OnFoot(id, p, g, 1);
                    break;
                case "street":
                    cant = gw.Street.Start();
                    break;
                case "live":
                    // starts the gang's live stream for a while
                    LiveStream.Start(Math.Max(1, S.LiveMinutes) * 60f);
                    Toast.Show(Loc.T("pw.live"), g.Name, new Col(145, 70, 255, 255), Math.Max(1, S.LiveMinutes) + " " + Loc.T("set.min"));
                    break;
                case "car":
                    // With no model argument, a random model from the gang's own vehicle list is
                    // delivered; CantUse has already made sure that list is not empty.
                    cant = CarDelivery(p, g, arg ?? g.Vehicles[rnd.Next(g.Vehicles.Count)]);
                    break;
                case "squad":
                    // The squad job starts empty with StageAt set to its arrival time, and
                    // TickSquad spawns the members once that time has passed.
                    jobs.Add(new Job { Kind = id, StageAt = UI.Time + S.SquadDelay });
                    Toast.Show(Loc.T("pw.squad"), g.Name, Col.Rgb(g.Color), Loc.T("pw.squad.eta") + " " + S.SquadDelay + " " + Loc.T("hud.sec"));
                    break;
                case "smuggle":
                    cant = OnFoot(id, p, g, 1);
                    break;
                case "stash":
                    // the gang pools its money and hands over what it can afford right now
                    int pay = StashPayout;
                    Wallet.Money += pay;
                    Gfx.Sound("PURCHASE", "HUD_LIQUOR_STORE_SOUNDSET");
                    Toast.Show(Loc.T("pw.stash"), "+$" + pay.ToString("N0"), new Col(110, 210, 120, 255), gw.Map.DistrictsOf(S.MyGangId, S).Count + " " + Loc.T("pw.stash.districts"));
                    break;
                case "drugs":
                    cant = OnFoot(id, p, g, 1);
                    break;
                case "cops":
                    // the gang makes the wanted level go away
                    Function.Call(Hash.CLEAR_PLAYER_WANTED_LEVEL, Game.Player);
                    Game.Player.WantedLevel = 0;
                    Toast.Show(Loc.T("pw.cops"), g.Name, Col.Rgb(g.Color), Loc.T("pw.cops.done"));
                    break;
                case "heli":
                    cant = Aircraft(p, g, Helis, false);
                    break;
                case "plane":
                    cant = Aircraft(p, g, Planes, true);
                    break;
                case "motorcade":
                    cant = Motorcade(p, g);
                    break;
                case "strike":
                    int d;
                    // An argument that does not parse becomes district 0, which Strike refuses
                    // with its pick message.
                    cant = Strike(p, int.TryParse(arg, out d) ? d : 0);
                    break;
                case "army":
                    cant = Army(p, g);
                    break;
                // An unknown id returns null without calling Used, so it neither runs anything nor
                // starts a cooldown.
                default:
                    return null;
            }
            // Only a power that worked starts its cooldown and counts toward statistics.
            if (cant == null) Used(id);
            return cant;
        }

        // ---------------- spawning helpers ----------------

        /// <summary>A clear, drivable spot a little way away, facing the same way as the road there.</summary>
        private bool RoadSpot(Ped p, float minR, float maxR, out Vector3 pos, out float heading)
        {
            // The out values are set first so that every return path leaves them defined, even
            // when all tries fail.
            pos = Vector3.Zero;
            heading = 0f;
            // Makes up to 20 tries. Each picks a random angle and a random radius between minR and
            // maxR around the player, then snaps that point to the closest road node and its
            // heading.
            for (int n = 0; n < 20; n++)
            {
                double a = rnd.NextDouble() * Math.PI * 2.0;
                float r = minR + (float)rnd.NextDouble() * (maxR - minR);
                Vector3 want = p.Position + new Vector3((float)Math.Cos(a) * r, (float)Math.Sin(a) * r, 0f);
                OutputArgument node = new OutputArgument();
                OutputArgument head = new OutputArgument();
                if (!Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING,
                        want.X, want.Y, want.Z, node, head, 1, 3.0f, 0f)) continue;
                Vector3 at = node.GetResult<Vector3>();
                // Rejects nodes that snapped too close, under 60% of minR (27 m when minR is 45),
                // and nodes more than 30 m above or below the player, such as roads on a bridge or
                // under an overpass.
                if (at.DistanceTo(p.Position) < minR * 0.6f || Math.Abs(at.Z - p.Position.Z) > 30f)
                    continue;
                // prefer a spot out of the player's sight; the last tries take any
                if (n < 14 && Function.Call<bool>(Hash.IS_SPHERE_VISIBLE, at.X, at.Y, at.Z, 2.0f))
                    continue;
                // Raised half a metre so a vehicle spawned there does not start inside the road
                // surface.
                pos = at + new Vector3(0f, 0f, 0.5f);
                heading = head.GetResult<float>();
                return true;
            }
            return false;
        }

        /// <summary>A gang member spawned at the given spot.</summary>
        private Ped GangPed(Gang g, Vector3 pos)
        {
            // Returns null when the AI cannot spawn the member, and callers treat that as a failed
            // power.
            Ped ped = gw.Ai.SpawnGangPed(g, pos);
            if (ped == null) return null;
            // the player can not lock on to a helper
            Function.Call(Hash.SET_PED_CAN_BE_TARGETTED_BY_PLAYER, ped, Game.Player, false);
            return ped;
        }

        /// <summary>A persistent vehicle painted in the gang's colours.</summary>
        private Vehicle PaintedVehicle(string model, Vector3 pos, float heading, Gang g)
        {
            Model m = ModelCatalog.ToModel(model);
            // Unknown models, or models that do not load within 2000 ms, give null before anything
            // is spawned.
            if (!Spawn.Known(m) || !Spawn.Load(m, 2000)) return null;
            Vehicle v = Spawn.Vehicle(m, pos, heading);
            // The model is released as soon as the vehicle exists; the vehicle itself is kept
            // alive by IsPersistent.
            m.MarkAsNoLongerNeeded();
            if (v == null || !v.Exists()) return null;
            v.IsPersistent = true;
            Function.Call(Hash.SET_VEHICLE_CUSTOM_PRIMARY_COLOUR, v, g.R, g.G, g.B);
            // The secondary colour is the gang colour at a third of its brightness; for example,
            // (255, 90, 30) becomes (85, 30, 10) by integer division.
            Function.Call(Hash.SET_VEHICLE_CUSTOM_SECONDARY_COLOUR, v, g.R / 3, g.G / 3, g.B / 3);
            Function.Call((Hash)0x49733E92263139D1, v, 5f);
            return v;
        }

        private static int CoordBlip(Vector3 at, int sprite, int colour, string name)
        {
            int h = Function.Call<int>(Hash.ADD_BLIP_FOR_COORD, at.X, at.Y, at.Z);
            Function.Call(Hash.SET_BLIP_SPRITE, h, sprite);
            Function.Call(Hash.SET_BLIP_COLOUR, h, colour);
            new Blip(h).Name = name;
            return h;
        }

        /// <summary>
        /// Removes any attached map blip first, so the marker does not stay behind once the game is
        /// free to clean the entity up.
        /// </summary>
        private static void Release(Entity e)
        {
            if (e == null || !e.Exists()) return;
            if (e.AttachedBlip != null) e.AttachedBlip.Delete();
            e.MarkAsNoLongerNeeded();
        }

        /// <summary>
        /// Dead or missing peds are only released. Living ones get their tasks cleared and are sent
        /// off.
        /// </summary>
        private static void SendAway(Ped ped, bool run)
        {
            if (ped == null || !ped.Exists() || ped.IsDead)
            {
                Release(ped);
                return;
            }
            Function.Call(Hash.CLEAR_PED_TASKS, ped);
            // The target lies 60 m behind the way the ped faces, so it turns away from the player.
            // It runs at speed 3 or walks at 1.2, and the task times out after 30 s.
            Vector3 far = ped.Position + ped.ForwardVector * -60f;
            Function.Call(Hash.TASK_GO_STRAIGHT_TO_COORD, ped, far.X, far.Y, far.Z, run ? 3f : 1.2f, 30000, 0f, 0f);
            if (ped.AttachedBlip != null) ped.AttachedBlip.Delete();
            ped.MarkAsNoLongerNeeded();
        }

        /// <summary>
        /// Requests the dictionary and plays the animation only when it is already loaded;
        /// otherwise nothing plays and false is returned.
        /// </summary>
        private bool PlayAnim(Ped ped, string dict, string name, int flags, int ms = -1)
        {
            Function.Call(Hash.REQUEST_ANIM_DICT, dict);
            if (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, dict)) return false;
            Function.Call(Hash.TASK_PLAY_ANIM, ped, dict, name, 4f, -4f, ms, flags, 0f, false, false, false);
            return true;
        }

        // ---------------- the powers ----------------

        private string OnFoot(string kind, Ped p, Gang g, int count)
        {
            Vector3 pos;
            float head;
            // Looks for a road point 45 to 80 m away. Failing that, it uses a point 40 m behind
            // the player. The spot is then snapped to the ground, and a zero result from
            // FindGround falls back to the point behind again.
            if (!RoadSpot(p, 45f, 80f, out pos, out head))
                pos = p.Position - p.ForwardVector * 40f;
            pos = GangAi.FindGround(new Vector2(pos.X, pos.Y), p.Position.Z);
            if (pos == Vector3.Zero) pos = p.Position - p.ForwardVector * 40f;
            Ped ped = GangPed(g, pos);
            if (ped == null) return Loc.T("pw.fail");
            ped.AddBlip();
            if (ped.AttachedBlip != null) { ped.AttachedBlip.Color = BlipColor.Green; ped.AttachedBlip.Name = Loc.T("pw." + kind); }
            // walk up to the player
            Function.Call(Hash.TASK_GO_TO_ENTITY, ped, p, -1, 2.5f, 2.5f, 0f, 0);
            // Stage 0 is the walk. StageAt marks the last time the walk was ordered, and a 120 s
            // deadline limits how long it may take.
            jobs.Add(new Job { Kind = kind, Ped = ped, StageAt = UI.Time, Deadline = UI.Time + 120f });
            Toast.Show(Loc.T("pw." + kind), g.Name, Col.Rgb(g.Color), Loc.T("pw.onway"));
            return null;
        }

        /// <summary>
        /// Advances friend, smuggle and drugs couriers. Stage 0 walks the ped to the player. At 4 m
        /// the kind-specific handover starts and sets stage 1. Smuggle also uses stage 2 for its
        /// pickup animation before leaving.
        /// </summary>
        private void TickOnFoot(Job j, Ped p)
        {
            // A courier that died or vanished ends the job with no handover and no refund of the
            // cooldown.
            if (j.Ped == null || !j.Ped.Exists() || j.Ped.IsDead) { Release(j.Ped); Finish(j); return; }
            Vector3 at = j.Ped.Position;
            float dist = at.DistanceTo(p.Position);
            if (j.Stage == 0)
            {
                // Once the deadline passes, the ped is moved 3 m behind the player, and dist is
                // set to 3 so the handover below starts on this same tick.
                if (UI.Time > j.Deadline)
                {
                    // the map never led there - bring the courier to them instead of waiting forever
                    j.Ped.Position = p.Position - p.ForwardVector * 3f;
                    dist = 3f;
                }
                else if (UI.Time - j.StageAt > 3f && dist > 3.5f)
                {
                    // if a stubborn ped did not reach the player, point it at them again
                    j.StageAt = UI.Time;
                    Function.Call(Hash.TASK_GO_TO_ENTITY, j.Ped, p, -1, 2.5f, dist > 25f ? 3f : 2f, 0f, 0);
                }
                Hint = Loc.T("pw." + j.Kind) + ": " + dist.ToString("0") + " m";
                // 4 m is the handover range; until then the HUD hint shows the distance.
                if (dist > 4f) return;
                Function.Call(Hash.CLEAR_PED_TASKS, j.Ped);
                Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, j.Ped, p, 1500);
                j.Stage = 1;
                j.StageAt = UI.Time;
                switch (j.Kind)
                {
                    case "friend":
                        // join the player's crew
                        j.Ped.AttachedBlip?.Delete();
                        // If the crew refuses the ped, it walks away instead. Either way j.Ped is
                        // cleared so that later cleanup does not release a ped the crew may now
                        // own.
                        if (!gw.Ai.AddCompanion(j.Ped, p)) SendAway(j.Ped, false);
                        else Toast.Show(Loc.T("pw.friend"), Loc.T("pw.friend.done"), new Col(80, 160, 255, 255));
                        // Cleared so that Shutdown's Release(j.Ped) cannot touch the new
                        // companion.
                        j.Ped = null;
                        Finish(j);
                        break;
                    case "smuggle":
                        // through the phone, from anywhere: the courier stays by them until the order is in
                        if (!items.Traders.StartRemote(j.Ped, "Gang courier", "Связной банды"))
                        {
                            SendAway(j.Ped, true);
                            j.Ped = null;
                            Finish(j);
                            break;
                        }
                        // The courier waits up to 5 more minutes for the remote order.
                        j.Deadline = UI.Time + 5f * 60f;
                        Toast.Show(Loc.T("pw.smuggle"), Loc.T("pw.smuggle.here"), new Col(80, 200, 100, 255));
                        break;
                    case "drugs":
                        // a handover at their feet, and a few things show up in the inventory
                        PlayAnim(j.Ped, "mp_common", "givetake1_a", 0, 2500);
                        PlayAnim(p, "mp_common", "givetake1_b", 0, 2500);
                        break;
                }
                return;
            }
            // waiting for the player to finish the smuggle / look at their package
            switch (j.Kind)
            {
                case "smuggle":
                    // bought something (the remote order went in) or walked away - done either way
                    bool bought = items.Traders.RemoteDeals > 0 && !MenuOpen();
                    // The player being over 30 m away, the 5-minute limit passing, or the remote
                    // session ending from the trader side all end the deal.
                    bool gone = dist > 30f || UI.Time > j.Deadline || !items.Traders.Remote;
                    Hint = Loc.T("pw.smuggle.hint");
                    // Stage 1 closes the session and plays a pickup animation. Stage 2 lets it run
                    // about 1.6 s before the courier runs off.
                    if (j.Stage == 1 && (bought || gone))
                    {
                        items.Traders.EndRemote();
                        PlayAnim(j.Ped, "pickup_object", "pickup_low", 0, 1500);
                        j.Stage = 2;
                        j.StageAt = UI.Time;
                    }
                    else if (j.Stage == 2 && UI.Time - j.StageAt > 1.6f)
                    {
                        SendAway(j.Ped, true);
                        j.Ped = null;
                        Finish(j);
                    }
                    break;
                case "drugs":
                    // Waits 2.6 s so the 2.5 s give-and-take animations finish before any items
                    // appear.
                    if (UI.Time - j.StageAt < 2.6f) break;
                    // The upper bound of Next is exclusive. With DrugsMax 10 this draws 6 to 10
                    // items, and with DrugsMax 3 it is Next(5, 6), always 5. Every draw can repeat
                    // a type, and the made counts group them for the toast, which lists at most
                    // four types.
                    int count = rnd.Next(Math.Max(5, S.DrugsMax * 3 / 5), Math.Max(6, S.DrugsMax + 1));
                    var made = new Dictionary<string, int>();
                    for (int n = 0; n < count; n++)
                    {
                        string id = Drugs[rnd.Next(Drugs.Length)];
                        if (ItemCatalog.Get(id) == null) continue;
                        items.Inv.Add(id, 1);
                        int old;
                        made[id] = made.TryGetValue(id, out old) ? old + 1 : 1;
                    }
                    Toast.Show(Loc.T("pw.drugs"), "+" + made.Values.Sum() + " " + Loc.T("pw.drugs.items"),
                        new Col(80, 200, 100, 255), string.Join(", ", made.Select(kv => ItemCatalog.Get(kv.Key)?.Name + " x" + kv.Value).Take(4)));
                    SendAway(j.Ped, false);
                    j.Ped = null;
                    Finish(j);
                    break;
            }
        }

        /// <summary>
        /// The car is spawned on a road 120 to 220 m away, with a gang driver, and a 150 s deadline
        /// for reaching the player.
        /// </summary>
        private string CarDelivery(Ped p, Gang g, string model)
        {
            Vector3 pos;
            float head;
            // When no road point is found, the power fails before anything is spawned, so nothing
            // needs cleaning up.
            if (!RoadSpot(p, 120f, 220f, out pos, out head)) return Loc.T("pw.noroad");
            Vehicle v = PaintedVehicle(model, pos, head, g);
            if (v == null) return Loc.T("pw.fail");
            Ped driver = Spawn.PedOnSeat(v, VehicleSeat.Driver, ModelCatalog.ToModel(PickSkin(g)));
            // A car without a driver is deleted at once, so a failed delivery leaves nothing
            // behind.
            if (driver == null || !driver.Exists()) { v.Delete(); return Loc.T("pw.fail"); }
            gw.Ai.SetupGangPed(driver, g, false);
            v.AddBlip();
            if (v.AttachedBlip != null) { v.AttachedBlip.Color = BlipColor.Green; v.AttachedBlip.Name = Loc.T("pw.car"); }

            var job = new Job { Kind = "car", Ped = driver, Car = v, Deadline = UI.Time + 150f };
            // The driver heads to where the player stands now at speed 25; TickCar refreshes the
            // target as the player moves.
            GangAi.DriveTo(driver, v, p.Position, 25f, RushStyle, 8f);
            jobs.Add(job);
            Toast.Show(Loc.T("pw.car"), Lore.VehicleLabel(model), Col.Rgb(g.Color), Loc.T("pw.onway"));
            return null;
        }

        private static bool SeatExists(Vehicle v, VehicleSeat seat)
        {
            return (int)seat < v.PassengerCapacity;
        }

        private string PickSkin(Gang g)
        {
            // A gang with no skins uses a fixed default ped model.
            if (g.Skins.Count == 0) return "g_m_y_famca_01";
            return g.Skins[rnd.Next(g.Skins.Count)];
        }

        /// <summary>
        /// Stage 0 drives to the player. At 14 m the driver gets out and stage 1 starts. After 2.5
        /// s the driver walks off and the car is left to the player with a new blip.
        /// </summary>
        private void TickCar(Job j, Ped p)
        {
            if (j.Car == null || !j.Car.Exists() || j.Car.IsDead)
            {
                Release(j.Ped);
                Finish(j);
                return;
            }
            float dist = j.Car.Position.DistanceTo(p.Position);
            if (j.Stage == 0)
            {
                Hint = Loc.T("pw.car") + ": " + dist.ToString("0") + " m";
                // Past the deadline with the car still over 20 m away, it is moved to a road point
                // 15 to 30 m from the player. When no point is found, only dist is changed; the
                // next tick measures the real distance again.
                if (UI.Time > j.Deadline && dist > 20f)
                {
                    // the driver never found the player - bring the car to them rather than losing it
                    Vector3 at;
                    float head;
                    if (RoadSpot(p, 15f, 30f, out at, out head))
                    {
                        j.Car.Position = at;
                        j.Car.Heading = head;
                    }
                    dist = 15f;
                }
                else if (UI.Time - j.StageAt > 4f && dist > 14f)
                {
                    j.StageAt = UI.Time;
                    GangAi.DriveTo(j.Ped, j.Car, p.Position, dist > 60f ? 25f : 10f, RushStyle, 8f);
                }
                if (dist > 14f) return;
                // hand the keys over: the driver gets out and leaves the car to the player
                Function.Call(Hash.TASK_LEAVE_VEHICLE, j.Ped, j.Car, 0);
                j.Stage = 1;
                j.StageAt = UI.Time;
                return;
            }
            // Gives the driver 2.5 s to climb out before being sent away.
            if (UI.Time - j.StageAt < 2.5f) return;
            SendAway(j.Ped, false);
            j.Ped = null;
            // the car stays, marked as theirs on the map
            if (j.Car.AttachedBlip != null) j.Car.AttachedBlip.Delete();
            j.Car.AddBlip();
            if (j.Car.AttachedBlip != null) { j.Car.AttachedBlip.Color = BlipColor.Green; j.Car.AttachedBlip.Name = Loc.T("pw.yourcar"); }
            Toast.Show(Loc.T("pw.car"), Loc.T("pw.car.done"), new Col(80, 160, 255, 255));
            j.Car.MarkAsNoLongerNeeded();
            j.Car = null;
            Finish(j);
        }

        // ---------------- the squad ----------------

        private void TickSquad(Job j, Ped p)
        {
            // A player who has left every gang ends the job; members already spawned stay in Peds
            // with no further handling here.
            Gang g = MyGang;
            if (g == null) { Finish(j); return; }
            if (j.Stage == 0)
            {
                // In stage 0, StageAt is the arrival time set by Use, so wait counts down to it.
                float wait = j.StageAt - UI.Time;
                Hint = Loc.T("pw.squad") + ": " + Math.Ceiling(Math.Max(0, wait)) + " " + Loc.T("hud.sec");
                if (wait > 0f) return;
                // Members spawn only when the wait is over; those that fail to spawn are skipped,
                // so the squad can be smaller than SquadSize.
                for (int n = 0; n < S.SquadSize; n++)
                {
                    // Members form a staggered line behind the player. n = 0 stands 18 m back and
                    // 2.5 m to the left, n = 1 stands 20 m back in the centre, and n = 2 stands 22
                    // m back and 2.5 m to the right.
                    Vector3 at = p.Position - p.ForwardVector * (18f + n * 2f) + p.RightVector * (n - 1) * 2.5f;
                    Vector3 g2 = GangAi.FindGround(new Vector2(at.X, at.Y), p.Position.Z);
                    Ped ped = GangPed(g, g2 == Vector3.Zero ? at : g2);
                    if (ped == null) continue;
                    p.PedGroup.Add(ped, false);
                    ped.NeverLeavesGroup = true;
                    ped.AddBlip();
                    if (ped.AttachedBlip != null) { ped.AttachedBlip.Color = BlipColor.Green; ped.AttachedBlip.Scale = 0.7f; }
                    j.Peds.Add(ped);
                }
                Toast.Show(Loc.T("pw.squad"), g.Name, Col.Rgb(g.Color), Loc.T("pw.squad.here"));
                j.Stage = 1;
                j.Deadline = UI.Time + S.BodyguardMinutes * 60f;
                return;
            }
            // Dead or removed members are dropped each tick; an empty list ends the squad early.
            j.Peds.RemoveAll(x => !x.Exists() || x.IsDead);
            // The squad stays while anyone is alive and the BodyguardMinutes deadline has not
            // passed.
            if (j.Peds.Count > 0 && UI.Time < j.Deadline)
            {
                Hint = Loc.T("pw.squad") + ": " + j.Peds.Count + "  " + FormatLeft(j.Deadline - UI.Time);
                return;
            }
            // Members are taken out of the player's group before they are sent away, so they do
            // not keep following.
            foreach (Ped ped in j.Peds)
            {
                if (p.PedGroup.Contains(ped)) p.PedGroup.Remove(ped);
                SendAway(ped, false);
            }
            j.Peds.Clear();
            Finish(j);
        }

        // ---------------- the sky ----------------

        private string Aircraft(Ped p, Gang g, string[] models, bool plane)
        {
            // Planes need a road node 40 to 120 m away as a runway. Helicopters keep the player's
            // heading.
            Vector3 pos;
            float head = p.Heading;
            if (plane)
            {
                if (!RoadSpot(p, 40f, 120f, out pos, out head)) return Loc.T("pw.noroad");
            }
            else
            {
                // a helicopter just needs a safe spot in front of the player
                OutputArgument z = new OutputArgument();
                Vector3 want = p.Position + p.ForwardVector * 14f;
                // Asks for a safe ped spot near a point 14 m ahead; when there is none, the raw
                // point is used.
                pos = Function.Call<bool>(Hash.GET_SAFE_COORD_FOR_PED, want.X, want.Y, want.Z, false, z, 16)
                    ? z.GetResult<Vector3>() : want;
            }
            string m = models[rnd.Next(models.Length)];
            // Spawned 1 m above the chosen point.
            Vehicle v = PaintedVehicle(m, pos + new Vector3(0f, 0f, 1f), head, g);
            // A failed random model is retried once with the first model in the list.
            if (v == null) { m = models[0]; v = PaintedVehicle(m, pos + new Vector3(0f, 0f, 1f), head, g); }
            if (v == null) return Loc.T("pw.fail");
            // left empty for the player to fly
            v.AddBlip();
            if (v.AttachedBlip != null) { v.AttachedBlip.Color = BlipColor.Green; v.AttachedBlip.Name = Loc.T(plane ? "pw.plane" : "pw.heli"); }
            // Released at once: the aircraft is neither tracked by a job nor cleaned up later.
            v.MarkAsNoLongerNeeded();
            Toast.Show(Loc.T(plane ? "pw.plane" : "pw.heli"), v.DisplayName ?? m, Col.Rgb(g.Color), Loc.T("pw.aircraft.done"));
            return null;
        }

        // ---------------- the motorcade ----------------

        private string Motorcade(Ped p, Gang g)
        {
            // The limo is spawned on a road 140 to 260 m away and given a 180 s deadline to reach
            // the player.
            Vector3 pos;
            float head;
            if (!RoadSpot(p, 140f, 260f, out pos, out head)) return Loc.T("pw.noroad");
            // Heading in degrees becomes a ground-plane direction (-sin, cos). Heading 0 gives (0,
            // 1), and heading 90 gives (-1, 0).
            Vector3 forward = new Vector3((float)-Math.Sin(head * Math.PI / 180.0), (float)Math.Cos(head * Math.PI / 180.0), 0f);
            // the director's car is a stretch limo, the three following cars the gang's own
            Vehicle limo = PaintedVehicle("stretch", pos, head, g);
            if (limo == null) return Loc.T("pw.fail");
            Ped driver = Spawn.PedOnSeat(limo, VehicleSeat.Driver, ModelCatalog.ToModel(PickSkin(g)));
            if (driver == null) { limo.Delete(); return Loc.T("pw.fail"); }
            gw.Ai.SetupGangPed(driver, g, false);
            var job = new Job { Kind = "motorcade", Ped = driver, Car = limo, Deadline = UI.Time + 180f };
            limo.AddBlip();
            if (limo.AttachedBlip != null) { limo.AttachedBlip.Color = BlipColor.Green; limo.AttachedBlip.Name = Loc.T("pw.motorcade"); }

            // Three gang cars spawn 9, 18 and 27 m behind the limo along the road. Any that fail
            // to spawn are skipped, and their crews are kept in job.Peds for cleanup.
            for (int n = 1; n <= 3; n++)
            {
                Ride car = gw.Ai.SpawnRide(g, pos - forward * (9f * n), head, 2);
                if (car == null) continue;
                job.Cars.Add(car.Vehicle);
                foreach (Member m in car.Crew) job.Peds.Add(m.Ped);
                // place is 1 to 3, so the escort gaps are 11, 16 and 21 m.
                Escort(car.Driver?.Ped, car.Vehicle, limo, n);
            }
            // The limo drives at speed 20 to where the player stands now; TickMotorcade re-aims
            // it.
            GangAi.DriveTo(driver, limo, p.Position, 20f, DriveStyle, 10f);
            jobs.Add(job);
            Toast.Show(Loc.T("pw.motorcade"), g.Name, Col.Rgb(g.Color), Loc.T("pw.onway"));
            return null;
        }

        private static void Escort(Ped driver, Vehicle car, Vehicle limo, int place)
        {
            // A car without a living driver gets no escort order.
            if (driver == null || !driver.Exists()) return;
            // follow behind the limo, slightly offset, at higher speed to catch up
            Function.Call(Hash.TASK_VEHICLE_ESCORT, driver, car, limo, -1, 30f, DriveStyle, 6f + place * 5f, 20, 20f);
        }

        /// <summary>
        /// Fills at with the coordinate of the first blip of the type queried here, and returns
        /// false when no waypoint is active or no such blip exists.
        /// </summary>
        private static bool Waypoint(out Vector3 at)
        {
            at = Vector3.Zero;
            if (!Function.Call<bool>(Hash.IS_WAYPOINT_ACTIVE)) return false;
            int h = Function.Call<int>(Hash.GET_FIRST_BLIP_INFO_ID, 8);
            if (!Function.Call<bool>(Hash.DOES_BLIP_EXIST, h)) return false;
            at = Function.Call<Vector3>(Hash.GET_BLIP_INFO_ID_COORD, h);
            return true;
        }

        private void TickMotorcade(Job j, Ped p)
        {
            // Losing the limo or its driver ends the whole motorcade, escorts included.
            Vehicle limo = j.Car;
            if (limo == null || !limo.Exists() || limo.IsDead || j.Ped == null || !j.Ped.Exists() || j.Ped.IsDead)
            {
                EndMotorcade(j);
                return;
            }
            float dist = limo.Position.DistanceTo(p.Position);
            // Stage 0 drives to the player, stage 1 waits for the player to board, and stage 2
            // follows the map waypoint. In stage 2 StageAt is only a flag for the arrival toast,
            // not a time.
            bool boarded = p.IsInVehicle(limo);
            switch (j.Stage)
            {
                case 0: // rolling up to the player
                {
                    Hint = Loc.T("pw.motorcade") + ": " + dist.ToString("0") + " m";
                    Vector3 at;
                    float head;
                    // After the deadline, a limo still over 30 m away is moved to a road point 20
                    // to 40 m from the player, and dist is set to 20 so it does not also re-drive
                    // this tick.
                    if (UI.Time > j.Deadline && dist > 30f && RoadSpot(p, 20f, 40f, out at, out head))
                    {
                        limo.Position = at;
                        limo.Heading = head;
                        dist = 20f;
                    }
                    else if (UI.Time - j.StageAt > 4f && dist > 16f)
                    {
                        j.StageAt = UI.Time;
                        GangAi.DriveTo(j.Ped, limo, p.Position, dist > 60f ? 20f : 8f, DriveStyle, 10f);
                    }
                    // At 16 m the limo is halted with a temporary action lasting up to 100000 ms,
                    // and the job waits for the player.
                    if (dist > 16f) return;
                    // Issued again on arrival and when the waypoint is removed, each time the limo
                    // should stand.
                    Function.Call(Hash.TASK_VEHICLE_TEMP_ACTION, j.Ped, limo, 1, 100000);
                    j.Stage = 1;
                    break;
                }
                case 1: // waiting for the player to get in
                    // On boarding, Target is reset to zero so the first waypoint always counts as
                    // new, and StageAt is set to 0 so the arrival toast can fire.
                    if (boarded) { j.Stage = 2; j.Target = Vector3.Zero; j.StageAt = 0f; break; }
                    // The enter prompt shows only within 10 m and on foot. Pressing the context
                    // control tells the player to enter the limo.
                    if (dist < 10f && !p.IsInVehicle())
                    {
                        Prompt = Loc.T("pw.motorcade.enter");
                        if (Function.Call<bool>(Hash.IS_CONTROL_JUST_PRESSED, 0, Control.Context))
                            Function.Call(Hash.TASK_ENTER_VEHICLE, p, limo, 10000, 1, 2f, 1, 0);
                    }
                    else Hint = Loc.T("pw.motorcade.wait");
                    // Walking more than 150 m away cancels the pick-up.
                    if (dist > 150f) EndMotorcade(j);
                    break;
                case 2: // driving - wait for the destination
                {
                    // A player who got out is waited for, but more than 80 m away ends the
                    // motorcade.
                    if (!boarded)
                    {
                        // they stepped out: wait for them to get back in
                        Hint = Loc.T("pw.motorcade.back");
                        if (dist > 80f) { EndMotorcade(j); break; }
                        if (dist < 10f && !p.IsInVehicle())
                        {
                            Prompt = Loc.T("pw.motorcade.enter");
                            if (Function.Call<bool>(Hash.IS_CONTROL_JUST_PRESSED, 0, Control.Context))
                                Function.Call(Hash.TASK_ENTER_VEHICLE, p, limo, 10000, 1, 2f, 1, 0);
                        }
                        break;
                    }
                    Vector3 dest;
                    // Without a waypoint the limo waits; a destination it was driving to is
                    // dropped and the limo is halted once.
                    if (!Waypoint(out dest))
                    {
                        Hint = Loc.T("pw.motorcade.pick");
                        // Checked so that the halt order is sent once, not on every tick.
                        if (j.Target != Vector3.Zero)
                        {
                            j.Target = Vector3.Zero;
                            Function.Call(Hash.TASK_VEHICLE_TEMP_ACTION, j.Ped, limo, 1, 100000);
                        }
                        break;
                    }
                    // Re-routes only when the waypoint moved more than 5 m, so the drive task is
                    // not restarted on every tick.
                    if (dest.DistanceTo2D(j.Target) > 5f)
                    {
                        j.Target = dest;
                        Vector3 g2 = GangAi.FindGround(new Vector2(dest.X, dest.Y), limo.Position.Z);
                        Vector3 goal = g2 == Vector3.Zero ? dest : g2;
                        GangAi.DriveTo(j.Ped, limo, goal, 22f, DriveStyle, 15f);
                        // Escort gaps are worked out from the position among surviving cars, so
                        // the line closes up when one is lost.
                        foreach (var k in j.Cars.Where(c => c.Exists() && !c.IsDead).Select((c, i) => (c, i)))
                            Escort(k.c.Driver, k.c, limo, k.i + 1);
                    }
                    // The 30 m arrival radius and the 40 m reset form a band. A limo within 30 m
                    // toasts once and sets the flag, and only going back past 40 m clears the flag
                    // for a later arrival.
                    float left = limo.Position.DistanceTo2D(j.Target);
                    Hint = left < 30f ? Loc.T("pw.motorcade.arrived") : Loc.T("pw.motorcade.going") + " " + (left / 1000f).ToString("0.0") + " km";
                    if (left < 30f && j.StageAt == 0f)
                    {
                        j.StageAt = 1f;
                        Function.Call(Hash.TASK_VEHICLE_TEMP_ACTION, j.Ped, limo, 1, 100000);
                        Toast.Show(Loc.T("pw.motorcade"), Loc.T("pw.motorcade.arrived"), new Col(80, 160, 255, 255));
                    }
                    // Between 30 and 40 m the flag keeps its value, so jitter near the radius does
                    // not repeat the toast.
                    if (left > 40f) j.StageAt = 0f;
                    break;
                }
            }
        }

        /// <summary>
        /// Escorts and their crews are released. The director drives off with the limo instead of
        /// vanishing, and the job is removed.
        /// </summary>
        private void EndMotorcade(Job j)
        {
            foreach (Vehicle v in j.Cars)
            {
                if (v.AttachedBlip != null) v.AttachedBlip.Delete();
                Release(v);
            }
            foreach (Ped ped in j.Peds) Release(ped);
            // the director drives off with the limo
            if (j.Car != null && j.Car.AttachedBlip != null) j.Car.AttachedBlip.Delete();
            // Only a living director in an existing limo is given the wander task before both are
            // released.
            if (j.Ped != null && j.Ped.Exists() && !j.Ped.IsDead && j.Car != null && j.Car.Exists())
                Function.Call(Hash.TASK_VEHICLE_DRIVE_WANDER, j.Ped, j.Car, 12f, DriveStyle);
            Release(j.Ped);
            Release(j.Car);
            j.Cars.Clear();
            j.Peds.Clear();
            j.Ped = null;
            j.Car = null;
            Finish(j);
        }

        // ---------------- the heavy ones ----------------

        /// <summary>What the gang's shared purse is good for handing over this time round.</summary>
        public int StashPayout
        {
            get
            {
                // The base cut is StashCash, never below 100. The gang's district count scales it.
                int cut = Math.Max(100, S.StashCash);
                int districts = string.IsNullOrEmpty(S.MyGangId) ? 0 : gw.Map.DistrictsOf(S.MyGangId, S).Count;
                // Clamped between 10 and 75 times the cut. With a cut of 500: 4 districts give
                // max(5000, min(37500, 2000)) = 5000, 20 districts give 10000, and 100 districts
                // are capped at 37500.
                return Math.Max(cut * 10, Math.Min(cut * 75, cut * districts));
            }
        }

        /// <summary>
        /// Damage, politics and the chronicle entry happen for any valid enemy district however far
        /// away. Rockets are queued only when it is near, and a counter-war may start.
        /// </summary>
        private string Strike(Ped p, int district)
        {
            Territory t = gw.Map;
            // District 0 is refused; an empty owner string is refused too.
            string owner = district == 0 ? "" : t.DistrictOwner(district);
            if (district == 0 || owner == "" || owner == S.MyGangId) return Loc.T("pw.strike.pick");
            Gang enemy = S.Find(owner);
            // Lowers the district's resources by StrikeDamage before anything else, so the
            // economic effect does not depend on rockets.
            t.AdjustResources(district, -S.StrikeDamage, true);
            gw.Politics.OnPlayerAggression(owner);
            gw.Politics.AddOpinion(owner, S.MyGangId, "op.strike", -40f, 2f);
            Toast.Show(Loc.T("pw.strike"), t.AreaName(district), Col.Rgb(enemy != null ? enemy.Color : 0xFF3355),
                (enemy != null ? enemy.Name : "") + ": -" + S.StrikeDamage + " " + Loc.T("eco.res"));
            gw.Politics.Chronicle(Loc.T("pw.strike") + ": " + t.AreaName(district) + " (" + (enemy != null ? enemy.Name : "") + ") -" + S.StrikeDamage,
                enemy != null ? enemy.Color : 0xFF3355);
            // rockets only fall when the district is near the player; far away only its resources suffer
            float sight = t.DistrictZones(district).Select(z => EdgeDistance(z, p.Position)).DefaultIfEmpty(9999f).Min();
            // sight is the shortest distance from the player to any of the district's zones, or
            // 9999 when it has none. Rockets are queued within 900 m.
            if (sight < 900f)
            {
                int queued = QueueSalvos(district, p);
                Gfx.Sound("Air_Defences_Activated", "DLC_sum20_Business_Battle_AC_Sounds");
                Log.Write("Air strike on district " + district + " (" + owner + "): " + sight.ToString("0") + " m away, " + queued + " rockets.");
            }
            else Log.Write("Air strike on district " + district + " (" + owner + "): " + sight.ToString("0") + " m away, too far to see, resources only.");
            // sometimes somebody fires back
            if (rnd.Next(100) < 40) gw.Wars.StartWar(owner, S.MyGangId);
            // Returns success even when no rocket was queued, so the cooldown still starts.
            return null;
        }

        /// <summary>The closest the district's turf comes to the player, in metres (0 when they are standing on it).</summary>
        private static float EdgeDistance(Zone z, Vector3 at)
        {
            // Distance from a point to an axis-aligned rectangle whose corners may be in either
            // order. For a zone spanning 0 to 100 on both axes and a player at (130, 50): dx = 30,
            // dy = 0, giving 30 m. Inside the rectangle both are 0.
            float dx = Math.Max(0f, Math.Max(Math.Min(z.X1, z.X2) - at.X, at.X - Math.Max(z.X1, z.X2)));
            float dy = Math.Max(0f, Math.Max(Math.Min(z.Y1, z.Y2) - at.Y, at.Y - Math.Max(z.Y1, z.Y2)));
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Lines up the whole barrage, to be dropped by the tick over the following seconds: the salvos fall on
        /// the part of the district near the player, a couple of rockets of each onto its gang members.
        /// </summary>
        private int QueueSalvos(int district, Ped p)
        {
            // A district with no zones queues nothing and returns 0.
            var zones = gw.Map.DistrictZones(district);
            if (zones.Count == 0) return 0;
            Vector3 near = p.Position;
            // only the part of the turf near the player
            var live = new List<Zone>();
            // Each zone is clipped to a 900 m square centred on the player (±StrikeView). A zone
            // lying wholly outside ends up with X2 below X1 or Y2 below Y1.
            foreach (Zone z0 in zones)
            {
                var z = new Zone
                {
                    X1 = Math.Max(Math.Min(z0.X1, z0.X2), near.X - StrikeView), X2 = Math.Min(Math.Max(z0.X1, z0.X2), near.X + StrikeView),
                    Y1 = Math.Max(Math.Min(z0.Y1, z0.Y2), near.Y - StrikeView), Y2 = Math.Min(Math.Max(z0.Y1, z0.Y2), near.Y + StrikeView)
                };
                // Only pieces wider and deeper than 10 m are kept; if none are left, the whole
                // unclipped district is used.
                if (z.X2 - z.X1 > 10f && z.Y2 - z.Y1 > 10f) live.Add(z);
            }
            if (live.Count == 0) live = zones;
            Session session = gw.Ai.SessionFor(district);
            // Living members of the district's active gang session, if any, are the preferred
            // rocket targets.
            var targets = session != null ? session.Members.Where(m => !m.Dead && m.Ped.Exists()).Select(m => m.Ped).ToList() : new List<Ped>();
            // The total area weights the zone pick below, so larger pieces get proportionally more
            // rockets.
            float area = live.Sum(z => Math.Abs((z.X2 - z.X1) * (z.Y2 - z.Y1)));
            OutputArgument gz = new OutputArgument();
            // the salvos follow each other a couple of seconds apart
            float t = UI.Time + 4f;
            // StrikeSalvos and StrikePerSalvo are each used as at least 1. With 3 salvos the
            // rockets are due at about now + 4, + 6.4 and + 8.8 s, each delayed by up to a further
            // 0.8 s.
            int salvoCount = Math.Max(1, S.StrikeSalvos);
            int per = Math.Max(1, S.StrikePerSalvo);
            for (int n = 0; n < salvoCount; n++)
            {
                float when = t + n * 2.4f;
                for (int k = 0; k < per; k++)
                {
                    Vector3 at;
                    // In each salvo, at most the first two rockets go to random session members
                    // when there are any; the rest land at random points.
                    if (k < 2 && targets.Count > 0)
                        // a couple straight onto a gang member, for show
                        at = targets[rnd.Next(targets.Count)].Position;
                    else
                    {
                        // Weighted pick: a random value up to the total area is reduced by each
                        // zone's area until it reaches 0. With areas 300 and 100 and a pick of
                        // 350, the first zone leaves 50 and the second zone is chosen. The last
                        // zone is the default for rounding.
                        float pick = (float)rnd.NextDouble() * area;
                        Zone z = live[live.Count - 1];
                        foreach (Zone c in live)
                        {
                            pick -= Math.Abs((c.X2 - c.X1) * (c.Y2 - c.Y1));
                            if (pick <= 0f) { z = c; break; }
                        }
                        float x = z.X1 + (float)rnd.NextDouble() * (z.X2 - z.X1);
                        float y = z.Y1 + (float)rnd.NextDouble() * (z.Y2 - z.Y1);
                        // Ground height is probed from 1000 m up; when that fails, the player's
                        // own height is used.
                        float gh = Function.Call<bool>(Hash.GET_GROUND_Z_FOR_3D_COORD, x, y, 1000f, gz, false, false)
                            ? gz.GetResult<float>() : p.Position.Z;
                        at = new Vector3(x, y, gh);
                    }
                    // none of the rockets lands close to the player
                    if (at.DistanceTo(p.Position) < 40f) continue;
                    // Impacts within 40 m of the player are dropped, so a salvo can have fewer
                    // rockets than StrikePerSalvo.
                    strikeQueue.Add((at, when + (float)rnd.NextDouble() * 0.8f));
                }
            }
            // Returns the size of the whole queue, which also counts any rockets still pending
            // from earlier strikes.
            return strikeQueue.Count;
        }

        /// <summary>Drops what is due and clears up what has passed. Safe to call when nothing is queued.</summary>
        private void TickStrikes(Ped p)
        {
            // All three lists are walked backwards so RemoveAt does not shift entries still to be
            // visited.
            for (int n = strikeQueue.Count - 1; n >= 0; n--)
            {
                var item = strikeQueue[n];
                Vector3 at = item.at;
                // Entries not yet due stay in the queue.
                if (UI.Time < item.when) continue;
                strikeQueue.RemoveAt(n);
                // a real rocket comes down from the sky; without the weapon asset only the blast is made
                Function.Call(Hash.REQUEST_WEAPON_ASSET, StrikeRocket, 31, 0);
                // With the rocket asset loaded, a real projectile is fired from 240 to 280 m up
                // and 30 to 70 m sideways from the impact, and the impact is tracked as falling.
                // Without the asset the blast is made straight away.
                if (Function.Call<bool>(Hash.HAS_WEAPON_ASSET_LOADED, StrikeRocket))
                {
                    double a = rnd.NextDouble() * Math.PI * 2.0;
                    // The sideways offset gives the rocket a slanted path instead of a vertical
                    // drop.
                    float r = 30f + (float)rnd.NextDouble() * 40f;
                    Vector3 from = at + new Vector3((float)Math.Cos(a) * r, (float)Math.Sin(a) * r, 240f + (float)rnd.NextDouble() * 40f);
                    Function.Call(Hash.SHOOT_SINGLE_BULLET_BETWEEN_COORDS, from.X, from.Y, from.Z,
                        at.X, at.Y, at.Z, 250, true, StrikeRocket, 0, true, false, -1f);
                    // Six seconds is the latest time the blast is made if the rocket is never seen
                    // to explode.
                    strikeFalling.Add((at, UI.Time + 6f));
                }
                else StrikeBlast(at, p);
            }
            // a rocket that has landed, or taken too long, becomes a blast
            for (int n = strikeFalling.Count - 1; n >= 0; n--)
            {
                // A falling rocket becomes a blast as soon as any explosion appears within 18 m of
                // its impact point, or when its 6 s run out.
                var w = strikeFalling[n];
                Vector3 at = w.at;
                if (UI.Time < w.until && !Function.Call<bool>(Hash.IS_EXPLOSION_IN_SPHERE, -1, at.X, at.Y, at.Z, 18f))
                    continue;
                strikeFalling.RemoveAt(n);
                StrikeBlast(at, p);
            }
            // put out fires whose time is up
            for (int n = strikeFires.Count - 1; n >= 0; n--)
            {
                // Fires are put out once their end time passes; handles come from StrikeBlast.
                if (UI.Time >= strikeFires[n].until)
                {
                    Function.Call(Hash.REMOVE_SCRIPT_FIRE, strikeFires[n].fire);
                    strikeFires.RemoveAt(n);
                }
            }
        }

        private void StrikeBlast(Vector3 at, Ped p)
        {
            // With no player, the distance counts as 999 so the blast goes ahead.
            float dist = p != null && p.Exists() ? at.DistanceTo(p.Position) : 999f;
            // No blast within 35 m of the player at all, in addition to the 40 m filter applied
            // when queueing.
            if (dist < 35f) return;
            // Beyond 120 m, one blast in five uses the orbital type; otherwise the wide bomb type
            // is used.
            int exp = dist > 120f && rnd.Next(100) < 20 ? ExpOrbital : ExpBombWide;
            Function.Call(Hash.ADD_EXPLOSION, at.X, at.Y, at.Z, exp, 3f, true, false, 2.5f, false);
            // Two to four smaller secondary explosions follow, 5 to 12 m around the impact, each
            // of a randomly chosen type.
            int more = 2 + rnd.Next(3);
            for (int n = 0; n < more; n++)
            {
                double a = rnd.NextDouble() * Math.PI * 2.0;
                float r = 5f + (float)rnd.NextDouble() * 7f;
                Vector3 q = at + new Vector3((float)Math.Cos(a) * r, (float)Math.Sin(a) * r, 0f);
                // Secondary explosions within 30 m of the player are skipped.
                if (q.DistanceTo(p != null ? p.Position : Vector3.Zero) < 30f) continue;
                int e = rnd.Next(4);
                Function.Call(Hash.ADD_EXPLOSION, q.X, q.Y, q.Z, e == 0 ? ExpTanker : e == 1 ? ExpBlimp : e == 2 ? ExpPlane : ExpCar,
                    2f, true, false, 1f, false);
            }
            // some blasts leave a fire behind for a while
            if (rnd.Next(100) < 35 && strikeFires.Count < 30)
            {
                // A fire, with a 35% chance and while fewer than 30 strike fires burn, lasts 20 to
                // 30 s; a zero handle is not tracked.
                int fire = Function.Call<int>(Hash.START_SCRIPT_FIRE, at.X, at.Y, at.Z, 12, true);
                if (fire != 0) strikeFires.Add((fire, UI.Time + 20f + (float)rnd.NextDouble() * 10f));
            }
        }

        // ---------------- the army ----------------

        /// <summary>
        /// A tank and two army trucks full of soldiers that come to the player and fight for the gang for a
        /// few minutes.
        /// </summary>
        private string Army(Ped p, Gang mine)
        {
            // The convoy spawns on a road 130 to 230 m away and has 120 s to reach the player.
            Vector3 pos;
            float head;
            // No road point means failure before anything is spawned.
            if (!RoadSpot(p, 130f, 230f, out pos, out head)) return Loc.T("pw.noroad");
            // back points against the road heading, so the trucks spawn behind the tank.
            Vector3 back = -new Vector3((float)-Math.Sin(head * Math.PI / 180.0), (float)Math.Cos(head * Math.PI / 180.0), 0f);
            var job = new Job { Kind = "army", StageAt = UI.Time, Deadline = UI.Time + 120f };
            // the tank with one crewman, then two trucks with the soldiers
            Vehicle apc = ArmyVehicle("rhino", pos, head, job, 1, mine, true);
            // Without the tank the power fails and any peds already listed are deleted.
            if (apc == null)
            {
                foreach (Ped ped in job.Peds) ped.Delete();
                return Loc.T("pw.fail");
            }
            // ArmySoldiers counts per truck and is used as at least 1; four or fewer take the
            // smaller truck model.
            int men = Math.Max(1, S.ArmySoldiers);
            // Truck spawn failures are ignored, so the army can arrive with only the tank.
            for (int n = 1; n <= 2; n++)
                ArmyVehicle(men <= 4 ? "crusader" : "barracks", pos + back * (12f * n), head, job, men, mine, false);
            // The tank is kept as job.Car so that TickArmy can tell its crew apart and report it
            // in the hint.
            job.Car = apc;
            jobs.Add(job);
            Toast.Show(Loc.T("pw.army"), mine.Name, new Col(130, 170, 90, 255), job.Peds.Count + " " + Loc.T("pw.army.men") + " - " + Loc.T("pw.onway"));
            Gfx.Sound("Air_Defences_Activated", "DLC_sum20_Business_Battle_AC_Sounds");
            return null;
        }

        /// <summary>
        /// Spawns a persistent vehicle with its engine running and a green blip, seats up to crew
        /// soldiers in it, and adds them and the vehicle to the job.
        /// </summary>
        private Vehicle ArmyVehicle(string model, Vector3 pos, float heading, Job j, int crew, Gang mine, bool isTank)
        {
            Model m = ModelCatalog.ToModel(model);
            // The vehicle model gets 2500 ms to load; on failure null is returned and nothing is
            // added to the job.
            if (!Spawn.Known(m) || !Spawn.Load(m, 2500)) return null;
            Vehicle v = Spawn.Vehicle(m, pos, heading);
            m.MarkAsNoLongerNeeded();
            if (v == null || !v.Exists()) return null;
            v.IsPersistent = true;
            Function.Call((Hash)0x49733E92263139D1, v, 5f);
            Function.Call(Hash.SET_VEHICLE_ENGINE_ON, v, true, true, false);
            v.AddBlip();
            if (v.AttachedBlip != null)
            {
                // the tank gets the tank icon
                if (isTank) Function.Call(Hash.SET_BLIP_SPRITE, v.AttachedBlip.Handle, 421);
                v.AttachedBlip.Color = BlipColor.Green;
                v.AttachedBlip.Name = Loc.T("pw.army");
            }
            // At most one soldier per seat, counting the driver. With crew 6 and capacity 3, 4 are
            // seated.
            int seats = Math.Min(crew, v.PassengerCapacity + 1);
            for (int n = 0; n < seats; n++)
            {
                Model mm = ModelCatalog.ToModel(Soldiers[rnd.Next(Soldiers.Length)]);
                if (!Spawn.Load(mm, 1500)) continue;
                // Seat n - 1 maps the first soldier to the driver seat (-1) and the rest to
                // passenger seats 0, 1 and so on. Soldiers whose model fails to load or whose
                // spawn fails are skipped.
                Ped s = Spawn.PedOnSeat(v, (VehicleSeat)(n - 1), mm);
                mm.MarkAsNoLongerNeeded();
                if (s == null || !s.Exists()) continue;
                Soldier(s, mine);
                j.Peds.Add(s);
            }
            // The vehicle joins Cars even if no soldier could be seated in it.
            j.Cars.Add(v);
            return v;
        }

        /// <summary>
        /// Makes the soldier persistent and armed, with 100 armour and 300 health, on the gang's
        /// side.
        /// </summary>
        private void Soldier(Ped ped, Gang mine)
        {
            ped.IsPersistent = true;
            // Joining the gang's relationship group makes them treat the gang's friends and foes
            // as their own.
            ped.RelationshipGroup = gw.Ai.Group(mine.Id);
            ped.Weapons.Give(ArmyGuns[rnd.Next(ArmyGuns.Length)], 600, true, true);
            ped.Armor = 100;
            ped.MaxHealth = 300;
            ped.Health = 300;
            // Accuracy is drawn from 45 to 64; the upper bound of Next is exclusive.
            ped.Accuracy = rnd.Next(45, 65);
            // the player can not lock on to them
            Function.Call(Hash.SET_PED_CAN_BE_TARGETTED_BY_PLAYER, ped, Game.Player, false);
            // fight rather than flee, and stick to the task
            Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, ped, 46, true);
            Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, ped, 1, true);
            Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, ped, 2, true);
            Function.Call(Hash.SET_PED_FLEE_ATTRIBUTES, ped, 0, false);
            Function.Call(Hash.SET_PED_KEEP_TASK, ped, true);
        }

        /// <summary>Keeps the army together and near the player while the leash holds.</summary>
        private void TickArmy(Job j, Ped p)
        {
            // Stage 0 drives the convoy to the player and unloads the soldiers on arrival. Stage 1
            // keeps them fighting near the player until the time runs out or the leash breaks.
            j.Peds.RemoveAll(x => !x.Exists() || x.IsDead);
            Vehicle tank = j.Car;
            bool tankOk = tank != null && tank.Exists() && !tank.IsDead;
            // When every soldier is dead, the army ends at once, with the message for a lost army.
            if (j.Peds.Count == 0) { EndArmy(j, false); return; }
            if (j.Stage == 0)
            {
                Hint = Loc.T("pw.army") + ": " + Loc.T("pw.onway");
                bool arrived = j.Cars.Any(c => c.Exists() && c.Position.DistanceTo(p.Position) < 35f);
                // Past the 120 s deadline without any vehicle within 35 m, all vehicles are moved
                // to one road point 25 to 50 m away, each offset 6 m diagonally. The army counts
                // as arrived even when no point is found.
                if (UI.Time > j.Deadline && !arrived)
                {
                    Vector3 at;
                    float head;
                    if (RoadSpot(p, 25f, 50f, out at, out head))
                        for (int n = 0; n < j.Cars.Count; n++)
                            if (j.Cars[n].Exists()) { j.Cars[n].Position = at + new Vector3(n * 6f, n * 6f, 0f); j.Cars[n].Heading = head; }
                    arrived = true;
                }
                // Drivers are re-ordered to the player every 4 s at speed 22 until some vehicle
                // gets within 35 m.
                if (!arrived)
                {
                    if (UI.Time - j.StageAt > 4f)
                    {
                        j.StageAt = UI.Time;
                        foreach (Vehicle v in j.Cars.Where(c => c.Exists() && c.Driver != null && c.Driver.Exists()))
                            GangAi.DriveTo(v.Driver, v, p.Position, 22f, RushStyle, 15f);
                    }
                    return;
                }
                // everyone but the tank crew gets out
                foreach (Ped x in j.Peds.Where(x => x.IsInVehicle() && (!tankOk || !x.IsInVehicle(tank))))
                    Function.Call(Hash.TASK_LEAVE_VEHICLE, x, x.CurrentVehicle, 0);
                // Soldiers in the trucks get out; the tank crew stays inside while the tank is
                // intact.
                Toast.Show(Loc.T("pw.army"), MyGang?.Name ?? "", new Col(130, 170, 90, 255), Loc.T("pw.army.here"));
                j.Stage = 1;
                // In stage 1, StageAt is the next re-task time, and 0 makes the first pass happen
                // at once.
                j.StageAt = 0f;
                // ArmyMinutes is held between 1 and 5 minutes, so settings of 0 or 10 give 1 and 5
                // minutes.
                j.Deadline = UI.Time + Math.Min(5, Math.Max(1, S.ArmyMinutes)) * 60f;
                return;
            }

            // When time is up, the soldiers walk away through EndArmy instead of being deleted.
            if (UI.Time >= j.Deadline) { EndArmy(j, true); return; }
            // the player left them far behind: the army is gone
            if (j.Peds.All(x => x.Position.DistanceTo(p.Position) > ArmyLeash) &&
                (!tankOk || tank.Position.DistanceTo(p.Position) > ArmyLeash))
            {
                // Every soldier and the tank beyond ArmyLeash: everything is deleted on the spot,
                // blips first, with no walk-off.
                Toast.Show(Loc.T("pw.army"), MyGang?.Name ?? "", new Col(130, 170, 90, 255), Loc.T("pw.army.far"));
                foreach (Ped x in j.Peds) { if (x.AttachedBlip != null) x.AttachedBlip.Delete(); x.Delete(); }
                foreach (Vehicle v in j.Cars) if (v.Exists()) { if (v.AttachedBlip != null) v.AttachedBlip.Delete(); v.Delete(); }
                j.Peds.Clear();
                j.Cars.Clear();
                j.Car = null;
                Finish(j);
                return;
            }
            Hint = Loc.T("pw.army") + ": " + j.Peds.Count + " " + Loc.T("pw.army.men") + (tankOk ? " + " + Loc.T("pw.army.tank") : "") + "  " + FormatLeft(j.Deadline - UI.Time);
            // From here on, the re-tasking runs only once every 3 s.
            if (UI.Time < j.StageAt) return;
            j.StageAt = UI.Time + 3f;

            Vector3 center = p.Position;
            foreach (Ped x in j.Peds)
            {
                // Soldiers already fighting keep their current task.
                if (Function.Call<bool>(Hash.IS_PED_IN_COMBAT, x, 0)) continue;
                Vector3 at = x.Position;
                float dist = at.DistanceTo(center);
                // fight anything hostile around them
                Function.Call(Hash.TASK_COMBAT_HATED_TARGETS_AROUND_PED, x, x.IsInVehicle() ? 140f : 90f, 0);
                // Every idle soldier is told to fight within 140 m if in a vehicle or 90 m on
                // foot. Those more than 20 m from the player are also moved: drivers drive,
                // soldiers on foot follow at speed 3.
                if (dist < 20f) continue;
                // Passengers get only the combat order; their vehicle's driver does the moving.
                if (x.IsInVehicle() && x.CurrentVehicle.Driver == x)
                    GangAi.DriveTo(x, x.CurrentVehicle, center, 14f, DriveStyle, 20f);
                else if (!x.IsInVehicle())
                    Function.Call(Hash.TASK_GO_TO_ENTITY, x, p, -1, 8f, 3f, 0f, 0);
            }
        }

        /// <summary>
        /// timeUp picks the leave message; otherwise the army was lost. Soldiers walk off and
        /// vehicles are released before the job is removed.
        /// </summary>
        private void EndArmy(Job j, bool timeUp)
        {
            Toast.Show(Loc.T("pw.army"), MyGang?.Name ?? "", new Col(130, 170, 90, 255), Loc.T(timeUp ? "pw.army.leave" : "pw.army.lost"));
            // the soldiers walk off instead of vanishing
            foreach (Ped x in j.Peds) SendAway(x, false);
            // Vehicles are only released, not driven away, and Release skips any that no longer
            // exist.
            foreach (Vehicle v in j.Cars) Release(v);
            j.Peds.Clear();
            j.Cars.Clear();
            j.Car = null;
            Finish(j);
        }

        // ---------------- bookkeeping ----------------

        private void Finish(Job j)
        {
            // Deletes the job's coordinate blip if one was set, then drops the job; the job's
            // entities are left to the caller.
            if (j.Blip != 0) { new Blip(j.Blip).Delete(); j.Blip = 0; }
            jobs.Remove(j);
        }
        /// <summary>
        /// Called each frame by the owner. It runs strikes and unlock notices, then advances every
        /// job by Kind. With jobs open, a dead or missing player, or a disabled gang war, cancels
        /// everything through Shutdown.
        /// </summary>
        public void Tick()
        {
            // Cleared each frame so only what this frame's jobs write is shown; with several jobs
            // open, the last one ticked wins.
            Hint = null;
            Prompt = null;
            Ped p = Game.Player.Character;
            // Strikes are ticked before the job checks, so rockets keep falling even with no job
            // open.
            TickStrikes(p);
            AnnounceUnlocks();
            // Returns before the player check, so Shutdown runs only while something is open.
            if (jobs.Count == 0) return;
            // Any open job is cancelled when the player is dead or missing or the gang war is off.
            if (p == null || !p.Exists() || p.IsDead || !gw.Enabled)
            {
                Shutdown();
                return;
            }
            // A copy is walked because the handlers call Finish, which removes from jobs during
            // the loop.
            foreach (Job j in jobs.ToList())
            {
                switch (j.Kind)
                {
                    case "friend":
                    case "smuggle":
                    case "drugs":
                        TickOnFoot(j, p);
                        break;
                    case "car":
                        TickCar(j, p);
                        break;
                    case "squad":
                        TickSquad(j, p);
                        break;
                    case "motorcade":
                        TickMotorcade(j, p);
                        break;
                    case "army":
                        TickArmy(j, p);
                        break;
                    default:
                        Finish(j);
                        break;
                }
            }
        }

        // tells the player when a new power is unlocked
        private void AnnounceUnlocks()
        {
            // Runs at most once every 5 s of UI time; lastAnnounced starts at -1 so the first call
            // runs.
            if (!gw.Enabled || MyGang == null || UI.Time < lastAnnounced) return;
            // The next allowed time is truncated to whole seconds.
            lastAnnounced = (int)UI.Time + 5;
            // powers lost again are announced again once regained
            D.PowersAnnounced.RemoveAll(id => !Unlocked(id));
            foreach (PowerDef d in Defs)
            {
                // Each newly unlocked power is recorded and saved at once, so it is announced only
                // once across reloads.
                if (!Unlocked(d.Id) || D.PowersAnnounced.Contains(d.Id)) continue;
                D.PowersAnnounced.Add(d.Id);
                gw.Politics.Save();
                // Powers with no authority requirement are recorded silently, since they were
                // never locked.
                if (AuthorityFor(d.Id) > 0)
                    Toast.Show(Loc.T("pw.unlocked"), Loc.T("pw." + d.Id), new Col(242, 197, 17, 255), Loc.T("pw.unlocked.note"));
            }
        }
        /// <summary>
        /// UI time before which AnnounceUnlocks does nothing.
        /// </summary>
        private int lastAnnounced = -1;

        /// <summary>
        /// Cancels everything at once. It closes a remote trade, takes squad members out of the
        /// player's group, releases every tracked ped and vehicle, and clears the rocket queues and
        /// fires.
        /// </summary>
        public void Shutdown()
        {
            // Closes a remote trade still open from a smuggle job.
            if (items.Traders.Remote) items.Traders.EndRemote();
            foreach (Job j in jobs.ToList())
            {
                Ped p = Game.Player.Character;
                foreach (Ped ped in j.Peds)
                {
                    // Group membership is removed first, so released squad members stop following
                    // the player.
                    if (p != null && p.Exists() && ped.Exists() && p.PedGroup.Contains(ped))
                        p.PedGroup.Remove(ped);
                    Release(ped);
                }
                foreach (Vehicle v in j.Cars) Release(v);
                Release(j.Ped);
                Release(j.Car);
                Finish(j);
            }
            // Cleared again after the loop; by then Finish has already taken each job out.
            jobs.Clear();
            strikeQueue.Clear();
            strikeFalling.Clear();
            foreach (var f in strikeFires) Function.Call(Hash.REMOVE_SCRIPT_FIRE, f.fire);
            strikeFires.Clear();
        }
    }
}

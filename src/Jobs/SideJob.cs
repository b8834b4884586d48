/*
 * Runs one side job from start to stop on top of abstract hooks a subclass fills in. Start resets
 * state and calls OnStart; the manager then calls Tick each frame, which checks death, the
 * out-of-vehicle countdown and the time limit before handing control to OnTick. Subclasses spawn
 * through SpawnPed and SpawnVehicle and mark through Blip, so every entity and blip lands in two
 * private lists. Cleanup empties those lists after each LevelDone and on Stop. The static and
 * road-search helpers feed spawn points, stop markers and arrival checks to the subclasses.
 */
using System;
using GTA;
using GTA.Math;
using GTA.Native;
using StreetsOfLS.Core;
using StreetsOfLS.Ui;

namespace StreetsOfLS.Jobs
{
    /// <summary>
    /// One side job. Subclasses drive their own little mission: spawn npcs, blip
    /// things, watch the player, pay out. The base class runs the lifecycle - the
    /// 30s "get back in" rule, the time limit, the level chain, cleanup.
    /// </summary>
    public abstract class SideJob
    {
        /// <summary>
        /// Grace period, in the same seconds as Ui.Ui.Time, that the player may spend outside an
        /// eligible vehicle before the job fails.
        /// </summary>
        protected const float ReturnSeconds = 30f;
        protected readonly SideJobs Mgr;
        protected const float StopRadius = 6f;

        public abstract string Id { get; }
        public string Title         => Loc.T("job." + Id);
        /// <summary>
        /// Decides which vehicle counts as the job vehicle; Tick treats every other vehicle, or
        /// none, as being out of the car.
        /// </summary>
        public abstract bool Eligible(GTA.Vehicle v);
        protected abstract void OnStart();
        protected abstract void OnTick(GTA.Ped p);
        protected readonly Random Rnd = new Random();

        /// <summary>
        /// Entities owned by the job, made persistent by Track and released by Cleanup.
        /// </summary>
        readonly System.Collections.Generic.List<GTA.Entity> spawned = new System.Collections.Generic.List<GTA.Entity>();
        /// <summary>
        /// Raw blip handles created by the Blip overloads; Cleanup deletes them all.
        /// </summary>
        readonly System.Collections.Generic.List<int> blips = new System.Collections.Generic.List<int>();
        /// <summary>
        /// Time the player left the vehicle, or -1 while inside, which means no countdown is
        /// running.
        /// </summary>
        float outSince = -1f;

        protected SideJob(SideJobs mgr) => Mgr = mgr;

        public string Objective { get; protected set; } = "";
        /// <summary>Stops for the collector.</summary>
        public virtual int BonusGoal => 12;
        /// <summary>Vehicles a contract brings of its own - on the car-jacking list.</summary>
        public virtual string[] OwnVehicles => null;

        public bool Active { get; private set; }
        public int  Level  { get; protected set; }
        public int  Earned { get; private set; }
        public float EndsAt { get; protected set; }          // 0 = no clock
        public string Detail { get; protected set; }

        // lifecycle ------------------------------------------------------
        public void Start()
        {
            // All counters are reset before OnStart so a subclass always sees a fresh level 1 and
            // no clock or objective, even when the same instance is reused.
            Active = true;
            Level = 1; Earned = 0; EndsAt = 0; outSince = -1f; Objective = ""; Detail = null;
            Toast.Show(Title, Loc.T("job.started"), new Col(80, 160, 255), Loc.T("job.tabtostop"));
            OnStart();
        }

        public void Stop(string reason, bool fail)
        {
            // Guard makes repeated calls a no-op, so a stop from Tick and one from the phone can't
            // pay out or save twice.
            if (!Active) return;
            Active = false;
            // OnStop runs before Cleanup, so a subclass can still reach its tracked entities and
            // blips there.
            OnStop();
            Cleanup();
            // Level points at the level in progress, so one less is shown; after three LevelDone
            // calls Level is 4 and the toast reports 3. Math.Max keeps it at 0 if Level was never
            // set.
            var summary = $"{Loc.T("job.earned")}: ${Earned:N0}   {Loc.T(LevelWord)}: {Math.Max(0, Level - 1)}";
            Toast.Show(Title, reason ?? Loc.T("job.ended"),
                       fail ? Theme.Accent : new Col(80, 160, 255), summary);
            Mgr.Save();
        }

        protected virtual string LevelWord   => "job.levels";
        protected virtual string TimeoutText => Loc.T("act.timeout");

        protected virtual void OnStop() { }

        /// <summary>
        /// `p` is the player's ped.
        /// </summary>
        public void Tick(GTA.Ped p)
        {
            if (!Active) return;
            if (p == null || !p.Exists()) return;

            // A dead player ends the job as a failure before any vehicle check.
            if (p.IsDead) { Stop(Loc.T("act.dead"), true); return; }

            // 30 seconds out and it's over
            var v = p.CurrentVehicle;
            bool inside = v != null && v.Exists() && Eligible(v);
            if (!inside)
            {
                // Only the first frame outside records the time, so the countdown keeps running
                // across frames.
                if (outSince < 0f) outSince = Ui.Ui.Time;
                // Example: out at 100 s, at 112.3 s left is 30 - 12.3 = 17.7, shown as 18; at 130
                // s left reaches 0 and the job stops.
                float left = ReturnSeconds - (Ui.Ui.Time - outSince);
                if (left <= 0f) { Stop(Loc.T("job.leftcar"), true); return; }
                Detail = $"{Loc.T("job.backin")} {Math.Ceiling(left)} {Loc.T("hud.sec")}";
                // Jobs that don't allow being on foot pause here, skipping the time limit and
                // OnTick, while the countdown text is shown.
                if (!AllowOnFoot) return;
            }
            else
            {
                // Getting back in clears the countdown fully, so the next exit starts a fresh 30
                // seconds.
                outSince = -1f;
            }

            // The time limit is checked only when EndsAt has been set above zero by a subclass.
            if (EndsAt > 0f && Ui.Ui.Time > EndsAt) { Stop(TimeoutText, true); return; }

            OnTick(p);
        }

        // money / level plumbing for subclasses
        protected virtual bool AllowOnFoot => false;

        protected void Pay(int money)
        {
            // Zero or negative amounts are ignored, so nothing is taken from the wallet and no
            // sound plays.
            if (money <= 0) return;
            Wallet.Money += money;
            Earned += money;
            Stats.Add("jobmoney", money);
            Gfx.Sound("PURCHASE", "HUD_LIQUOR_STORE_SOUNDSET");
        }

        protected void LevelDone(int money)
        {
            Pay(money);
            Toast.Show(Title, $"{Loc.T("job.leveldone")} {Level}",
                       new Col(80, 200, 100), $"+${money:N0}");
            // The manager is told about the level just finished, before Level is incremented.
            Mgr.Progress(this, Level);
            Level++;
            // Everything spawned and blipped for the finished level is released, so the subclass
            // must spawn anew for the next one.
            Cleanup();
        }

        // bookkeeping helpers so nothing the job spawns is left lying around
        protected T Track<T>(T e) where T : GTA.Entity
        {
            // Persistent keeps the game from despawning the entity mid-job; null or gone entities
            // pass through untracked, so spawn failures still return null.
            if (e != null && e.Exists()) { e.IsPersistent = true; spawned.Add(e); }
            return e;
        }
        /// <summary>Take an entity off the job's list - for when the player steals or keeps it.</summary>
        protected void Untrack(GTA.Entity e) { spawned.Remove(e); }

        protected int Blip(GTA.Entity e, int colour, string name, bool route = false)
        {
            int b = Function.Call<int>(Hash.ADD_BLIP_FOR_ENTITY, e);
            Function.Call(Hash.SET_BLIP_COLOUR, b, colour);
            Function.Call(Hash.SET_BLIP_ROUTE, b, route);
            if (route) Function.Call(Hash.SET_BLIP_ROUTE_COLOUR, b, colour);
            // The Blip wrapper is used only to set the name on the raw handle.
            new Blip(b) { Name = name };
            blips.Add(b);
            return b;
        }

        protected int Blip(Vector3 at, int colour, string name, bool route = true)
        {
            int b = Function.Call<int>(Hash.ADD_BLIP_FOR_COORD, at.X, at.Y, at.Z);
            Function.Call(Hash.SET_BLIP_COLOUR, b, colour);
            Function.Call(Hash.SET_BLIP_ROUTE, b, route);
            if (route) Function.Call(Hash.SET_BLIP_ROUTE_COLOUR, b, colour);
            new Blip(b) { Name = name };
            blips.Add(b);
            return b;
        }

        /// <summary>
        /// Handle 0 is ignored, so callers may pass an unset blip field.
        /// </summary>
        protected void Unblip(int b) { if (b != 0) { new Blip(b).Delete(); blips.Remove(b); } }

        protected void Cleanup()
        {
            // Only blips made through the Blip overloads are in this list; blips attached to
            // spawned entities are removed in the loop below.
            foreach (int b in blips) new Blip(b).Delete();
            blips.Clear();
            foreach (var e in spawned)
            {
                if (e == null || !e.Exists()) continue;
                e.AttachedBlip?.Delete();
                // Entities are released to the game rather than deleted, so the game may despawn
                // them in its own time.
                e.MarkAsNoLongerNeeded();
            }
            spawned.Clear();
        }

        // ------------------------------------------------------------------
        // helpers for the job missions
        // ------------------------------------------------------------------

        static readonly Hash NodeProperties = (Hash)0x0568566ACBB5DEDC;
        static readonly Hash RoadBoundary = (Hash)0xA0F8A7517A273C05;
        static readonly Hash GroundNormal = (Hash)0x8BDC7BFC57A81E76;

        /// <summary>A road node somewhere around `from`, out of sight when
        /// possible.</summary>
        protected bool RoadSpot(Vector3 from, float minR, float maxR,
                                out Vector3 pos, out float heading, bool hidden = true)
        {
            pos = Vector3.Zero;
            heading = 0f;
            // Picks a random point on a ring between minR and maxR and snaps it to the nearest
            // vehicle node; up to 24 tries.
            for (int i = 0; i < 24; i++)
            {
                double a = Rnd.NextDouble() * Math.PI * 2;
                float  r = minR + (float)Rnd.NextDouble() * (maxR - minR);
                var    searchFrom = from + new Vector3((float)Math.Cos(a) * r, (float)Math.Sin(a) * r, 0f);
                var    onRoad = new OutputArgument();
                var    ahead = new OutputArgument();
                if (!Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING,
                        searchFrom.X, searchFrom.Y, searchFrom.Z, onRoad, ahead, 1, 3f, 0f))
                    continue;
                var nodePos = onRoad.GetResult<Vector3>();
                // Snapping can pull the node back towards the start; with minR 100 a node closer
                // than 60 is rejected.
                if (nodePos.DistanceTo2D(from) < minR * 0.6f) continue;
                // Only the first 16 tries demand an unseen spot; the last 8 accept a visible one
                // rather than failing.
                if (hidden && i < 16 &&
                    Function.Call<bool>(Hash.IS_SPHERE_VISIBLE, nodePos.X, nodePos.Y, nodePos.Z, 3f))
                    continue;
                // Lifted half a metre so a spawn doesn't clip into the road.
                pos = nodePos + new Vector3(0f, 0f, 0.5f);
                heading = ahead.GetResult<float>();
                return true;
            }
            return false;
        }

        /// <summary>A spot a lorry can stop at, out of sight when possible. Junctions
        /// and slopes are skipped, and the spot is pulled towards the road's edge;
        /// falls back to <see cref="RoadSpot"/>.</summary>
        protected bool TruckSpot(Vector3 from, float minR, float maxR,
                                 out Vector3 pos, out float heading, bool hidden = true)
        {
            // Same ring search as RoadSpot with 40 tries and stricter filters; if every try fails
            // it falls back to RoadSpot, which may still return false.
            for (int tries = 0; tries < 40; tries++)
            {
                double a = Rnd.NextDouble() * Math.PI * 2;
                float r = minR + (float)Rnd.NextDouble() * (maxR - minR);
                var searchFrom = from + new Vector3((float)Math.Cos(a) * r, (float)Math.Sin(a) * r, 0f);
                var onRoad = new OutputArgument();
                var ahead = new OutputArgument();
                if (!Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING,
                        searchFrom.X, searchFrom.Y, searchFrom.Z, onRoad, ahead, 1, 3f, 0f))
                    continue;
                var nodePos = onRoad.GetResult<Vector3>();
                float nodeHeading = ahead.GetResult<float>();
                if (nodePos.DistanceTo2D(from) < minR * 0.6f) continue;
                var props = new OutputArgument();
                var streetFlags = new OutputArgument();
                // A node is skipped when any of the listed bits is set in the street flags the
                // native returns.
                if (Function.Call<bool>(NodeProperties, nodePos.X, nodePos.Y, nodePos.Z, props, streetFlags)
                    && (streetFlags.GetResult<int>() & (4 | 8 | 16 | 64 | 128 | 1024)) != 0)
                    continue;
                // The first 28 tries require a hidden spot, using a wider 4-metre sphere than
                // RoadSpot.
                if (hidden && tries < 28 &&
                    Function.Call<bool>(Hash.IS_SPHERE_VISIBLE,
                        nodePos.X, nodePos.Y, nodePos.Z, 4f))
                    continue;
                var normal = new OutputArgument();
                var inNormal = new OutputArgument();
                // The ground normal is sampled from 2 m above the node; a Z component below 0.975,
                // a tilt of roughly 13 degrees or more, rejects the spot.
                if (Function.Call<bool>(GroundNormal, nodePos.X, nodePos.Y, nodePos.Z + 2f,
                                        normal, inNormal)
                    && inNormal.GetResult<Vector3>().Z < 0.975f)
                    continue;
                pos = nodePos;
                var boundary = new OutputArgument();
                if (Function.Call<bool>(RoadBoundary, nodePos.X, nodePos.Y, nodePos.Z, nodeHeading, boundary))
                {
                    var edge = boundary.GetResult<Vector3>();
                    var pull = new Vector3(nodePos.X - edge.X, nodePos.Y - edge.Y, 0f);
                    float len = pull.Length();
                    // The spot is moved to 2.2 m in from the road boundary along the
                    // boundary-to-node line, only when the node is 2.5 to 15 m from that boundary.
                    // Example: a node 8 m from the edge ends up 2.2 m from it; at 20 m the node
                    // itself is kept.
                    if (len > 2.5f && len < 15f)
                        pos = edge + pull / len * 2.2f;
                }
                pos = pos + new Vector3(0f, 0f, 0.5f);
                heading = nodeHeading;
                return true;
            }
            return RoadSpot(from, minR, maxR, out pos, out heading, hidden);
        }

        /// <summary>The kerb next to a route node - the verge a buyer or drop waits at.</summary>
        protected Vector3 Kerb(Vector3 node)
        {
            var kerb = new OutputArgument();
            // Falls back to the node itself when no safe ped coordinate is found.
            if (!Function.Call<bool>(Hash.GET_SAFE_COORD_FOR_PED, node.X, node.Y, node.Z, true, kerb, 16))
                return node;
            return kerb.GetResult<Vector3>();
        }

        protected static void StopMarker(Vector3 at, int r = 242, int g = 197, int b = 17)
        {
            var player = Game.Player.Character;
            // Not drawn beyond 250 m; DRAW_MARKER lasts a single frame, so callers must call this
            // every tick.
            if (player == null || player.Position.DistanceTo(at) > 250f) return;
            Function.Call(Hash.DRAW_MARKER,
                1, at.X, at.Y, at.Z - 1.1f, 0f, 0f, 0f, 0f, 0f, 0f, 12f, 12f, 1.4f,
                r, g, b, 110, false, false, 2, false, null, null, false);
        }

        protected static bool StoppedAt(Vehicle v, Vector3 at, float radius = StopRadius)
        {
            if (v == null || !v.Exists()) return false;
            // With the default radius the car must be within 7 m in 2D and less than 6 m off in
            // height; speed under 1.5 then counts as stopped.
            if (v.Position.DistanceTo2D(at) >= radius + 1f || System.Math.Abs(v.Position.Z - at.Z) >= 6f) return false;
            return v.Speed < 1.5f;
        }

        /// <summary>Stopped where the job asked, or at the person waiting for it.</summary>
        protected static bool StoppedFor(Vehicle v, Vector3 marker, GTA.Ped person, float radius = StopRadius)
        {
            return StoppedAt(v, marker, radius)
                || (person != null && person.Exists() && StoppedAt(v, person.Position, 12f));
        }

        /// <summary>The road next to wherever the person is standing. If no road is
        /// near, the spot itself is used.</summary>
        protected static Vector3 RoadBeside(GTA.Ped person)
        {
            var p = person.Position;
            var to = new OutputArgument();
            // Checks the 1st to 4th closest nodes and returns the first within 4 m of height and
            // 30 m across; if the native fails the loop ends and the ped's own position is
            // returned.
            for (int r = 1; r <= 4; r++)
            {
                if (!Function.Call<bool>(Hash.GET_NTH_CLOSEST_VEHICLE_NODE,
                        p.X, p.Y, p.Z, r, to, 1, 3f, 0f))
                    break;
                var road = to.GetResult<Vector3>();
                if (System.Math.Abs(road.Z - p.Z) >= 4f || road.DistanceTo2D(p) >= 30f) continue;
                return road;
            }
            return p;
        }

        /// <summary>The road node closest to `spot`; the spot itself when none is
        /// found.</summary>
        protected static Vector3 RoadNear(Vector3 spot)
        {
            var to = new OutputArgument();
            if (!Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE,
                    spot.X, spot.Y, spot.Z, to, 1, 3f, 0f))
                return spot;
            return to.GetResult<Vector3>();
        }

        protected Ped SpawnPed(string model, Vector3 at)
        {
            var m = new Model(model);
            // Returns null when the model is unknown or doesn't load; the model request is
            // released once the ped exists.
            if (!Spawn.Known(m) || !Spawn.Load(m, 1500)) return null;
            var p = Spawn.Ped(m, at);
            m.MarkAsNoLongerNeeded();
            return Track(p);
        }

        /// <summary>Load + spawn a vehicle. Null when the model is missing - a job
        /// shouldn't assume a DLC is installed.</summary>
        protected GTA.Vehicle SpawnVehicle(string model, Vector3 at, float heading)
        {
            var m = new Model(model);
            if (!Spawn.Known(m) || !Spawn.Load(m, 2000)) return null;
            var v = Spawn.Vehicle(m, at, heading);
            m.MarkAsNoLongerNeeded();
            // Settles the new vehicle onto the ground before it is tracked.
            if (v != null && v.Exists()) GTA.Native.Function.Call(GTA.Native.Hash.SET_VEHICLE_ON_GROUND_PROPERLY, v, 5f);
            return Track(v);
        }

        protected static bool Stopped(Vehicle v) => v != null && v.Exists() && v.Speed < 1.5f;

        protected static void NoWanted()
        {
            if (Game.Player.WantedLevel == 0) return;
            // Clears the wanted level through the native and the property alike; an early return
            // skips both when there is none.
            Function.Call(Hash.CLEAR_PLAYER_WANTED_LEVEL, Game.Player);
            Game.Player.WantedLevel = 0;
        }

        protected static bool ModelIs(GTA.Vehicle v, params string[] models)
        {
            if (v == null || !v.Exists()) return false;
            var h = v.Model.Hash;
            // Compares each given name's hash with the vehicle's model hash; any match returns
            // true.
            foreach (var m in models) if ((int)StringHash.AtStringHash(m) == h) return true;
            return false;
        }

        /// <summary>From the mobile phone: give up and keep what was earned.</summary>
        public void ForceStop() => Stop(Loc.T("act.cancelled"), false);
    }
}

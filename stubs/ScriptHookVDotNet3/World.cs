// Stand-in of the game's world for the script hook's API (not the real game): plain records of
// entities, blips, groups, fires and the player, kept in memory. Nothing here runs AI, physics,
// rendering or sound; the natives and the wrapper classes read and write these records.
using System;
using System.Collections.Generic;
using System.Linq;
using GTA.Math;
using GTA.Native;

namespace GTA
{
    public enum EntityKind { Ped, Vehicle, Prop }

    /// <summary>One entity of the stand-in world.</summary>
    public class EntityData
    {
        public int Handle;
        public EntityKind Kind;
        public int Model;
        public Vector3 Position;
        public float Heading;
        public float Speed;
        public Vector3 Velocity;
        public int Health = 200, MaxHealth = 200, Armor;
        public float BodyHealth = 1000f, EngineHealth = 1000f;
        public bool Dead;
        public int Killer;
        public bool Exists = true;
        public bool Persistent, Visible = true, Frozen, Invincible, Collision = true, OnFire;
        public int Blip;
        public int Vehicle;                 // ped: the vehicle it sits in (0 = on foot)
        public int Seat = -3;               // ped: its seat (-1 driver)
        public int LastVehicle;
        public readonly Dictionary<int, int> Seats = new Dictionary<int, int>(); // vehicle: seat -> ped
        public int SeatCount = 4;           // vehicle: driver + passengers
        public int Group;                   // ped group handle
        public int RelationshipGroup;       // hash
        public int Trailer;                 // vehicle: the hitched trailer
        public int AttachedTo;
        public readonly Dictionary<int, int> Weapons = new Dictionary<int, int>(); // weapon hash -> ammo
        public int CurrentWeapon = unchecked((int)0xA2719263); // unarmed
        public int LastDamager;
        public bool Shooting, Aiming;
        public int Target;
        public readonly Dictionary<string, object> Bag = new Dictionary<string, object>(); // any other state a native sets
    }

    public class BlipData
    {
        public int Handle;
        public Vector3 Position;
        public int Entity;
        public int Sprite = 1, Color, Alpha = 255, Priority, Display = 2;
        public float Scale = 1f, Rotation;
        public string Name;
        public bool ShortRange, Route, Flashing, Friendly, Exists = true;
        public float Width, Height; // area blips
    }

    /// <summary>
    /// The state of the stand-in world. The host and the tests drive it (the player's inputs and
    /// world actions); the API classes and the natives answer from it.
    /// </summary>
    public static class StandIn
    {
        public static readonly Dictionary<int, EntityData> Entities = new Dictionary<int, EntityData>();
        public static readonly Dictionary<int, BlipData> Blips = new Dictionary<int, BlipData>();
        public static int PlayerPed;
        public static int Money = 50000;
        /// <summary>The cash stat of the story character that the session plays (player_zero): the same money as Money.</summary>
        public static readonly int CashStat = Game.GenerateHash("SP0_TOTAL_CASH");
        public static int Wanted, MaxWanted = 5;
        public static int AimedAt;
        public static int FrameCount;
        public static int GameTime;
        public static float FrameStep = 1f / 30f;
        public static TimeSpan TimeOfDay = new TimeSpan(12, 0, 0);
        public static int WaypointBlip;
        public static bool KeyboardInUse = true;
        /// <summary>The game's pause menu is up (the host opens it with Escape or P unless the frame disabled them).</summary>
        public static bool PauseMenu;
        /// <summary>Controls disabled and the player's firing disabled by the scripts in the last frame.</summary>
        public static readonly HashSet<int> ControlsDisabled = new HashSet<int>();
        public static bool FiringDisabled;

        /// <summary>Controls pressed this frame (group ignored), and those just pressed.</summary>
        public static readonly HashSet<int> ControlsHeld = new HashSet<int>();
        public static readonly HashSet<int> ControlsJustPressed = new HashSet<int>();
        public static readonly HashSet<int> ControlsJustReleased = new HashSet<int>();
        public static readonly Dictionary<int, float> ControlNormals = new Dictionary<int, float>();
        public static readonly HashSet<System.Windows.Forms.Keys> KeysHeld = new HashSet<System.Windows.Forms.Keys>();

        /// <summary>What the player would have seen: notifications and subtitles since the last read.</summary>
        public static readonly List<string> Messages = new List<string>();
        /// <summary>The texts drawn this frame and the last (x, y, text).</summary>
        public static List<Tuple<float, float, string>> Drawn = new List<Tuple<float, float, string>>();
        public static List<Tuple<float, float, string>> LastDrawn = new List<Tuple<float, float, string>>();

        public static readonly Dictionary<int, int> Stats = new Dictionary<int, int>();
        public static readonly Dictionary<string, object> Globals = new Dictionary<string, object>();

        internal static int nextHandle = 100;
        internal static int NewHandle() => ++nextHandle;

        public static EntityData Get(int handle)
            => handle != 0 && Entities.TryGetValue(handle, out EntityData d) && d.Exists ? d : null;

        public static EntityData Create(EntityKind kind, int model, Vector3 pos, float heading = 0f)
        {
            var d = new EntityData { Handle = NewHandle(), Kind = kind, Model = model, Position = pos, Heading = heading };
            if (kind == EntityKind.Vehicle) { d.Health = 1000; d.MaxHealth = 1000; }
            if (kind == EntityKind.Prop) { d.Health = 1000; d.MaxHealth = 1000; }
            Entities[d.Handle] = d;
            return d;
        }

        public static void Delete(int handle)
        {
            EntityData d = Get(handle);
            if (d == null) return;
            if (d.Kind == EntityKind.Ped) LeaveVehicle(d);
            if (d.Kind == EntityKind.Vehicle)
                foreach (int p in d.Seats.Values.ToList()) { EntityData pd = Get(p); if (pd != null) LeaveVehicle(pd); }
            d.Exists = false;
            if (d.Blip != 0 && Blips.TryGetValue(d.Blip, out BlipData b)) b.Exists = false;
            Entities.Remove(handle);
        }

        /// <summary>The ped of the player, the leader of the player's group; made at the world's centre on first use.</summary>
        public static EntityData Player
        {
            get
            {
                EntityData p = Get(PlayerPed);
                if (p == null)
                {
                    p = Create(EntityKind.Ped, (int)Game.GenerateHash("player_zero"), new Vector3(0f, 0f, 0f));
                    p.Persistent = true;
                    PlayerPed = p.Handle;
                }
                return p;
            }
        }

        /// <summary>The player's own group, led by whichever ped is the player's.</summary>
        public static int PlayerGroupHandle;
        public static PedGroup PlayerGroup
        {
            get
            {
                if (PlayerGroupHandle == 0 || !PedGroup.Groups.ContainsKey(PlayerGroupHandle)) PlayerGroupHandle = new PedGroup().Handle;
                PedGroup.Leaders[PlayerGroupHandle] = Player.Handle;
                return new PedGroup(PlayerGroupHandle);
            }
        }

        public static void PutIntoVehicle(EntityData ped, EntityData veh, int seat)
        {
            if (ped == null || veh == null) return;
            if (seat == -2) // any free seat
            {
                seat = -1;
                while (seat < veh.SeatCount - 1 && veh.Seats.ContainsKey(seat)) seat++;
                if (veh.Seats.ContainsKey(seat)) return;
            }
            LeaveVehicle(ped);
            if (veh.Seats.TryGetValue(seat, out int other) && Get(other) != null) LeaveVehicle(Get(other));
            veh.Seats[seat] = ped.Handle;
            ped.Vehicle = veh.Handle;
            ped.LastVehicle = veh.Handle;
            ped.Seat = seat;
            ped.Position = veh.Position;
        }

        public static void LeaveVehicle(EntityData ped)
        {
            EntityData veh = Get(ped.Vehicle);
            if (veh != null && veh.Seats.TryGetValue(ped.Seat, out int h) && h == ped.Handle) veh.Seats.Remove(ped.Seat);
            if (veh != null) ped.Position = veh.Position + new Vector3(-2f, 0f, 0f);
            ped.Vehicle = 0;
            ped.Seat = -3;
        }

        /// <summary>Moves an entity; a vehicle takes its occupants and its hitched trailer along.</summary>
        public static void Move(EntityData d, Vector3 to)
        {
            d.Position = to;
            if (d.Kind == EntityKind.Vehicle)
                foreach (int p in d.Seats.Values) { EntityData pd = Get(p); if (pd != null) pd.Position = to; }
            if (d.Kind == EntityKind.Vehicle && Get(d.Trailer) is EntityData t) Move(t, to);
            if (d.Kind == EntityKind.Ped && Get(d.Vehicle) is EntityData v) Move(v, to);
        }

        private static int trafficMade;

        /// <summary>
        /// The city's traffic: n cars of the base game's road models, each with a driver, on the
        /// roads 40-250 m around the player. They are ambient (not persistent) and stand where put.
        /// </summary>
        public static void AddTraffic(int n)
        {
            var road = new[] { VehicleClass.Compacts, VehicleClass.Sedans, VehicleClass.SUVs, VehicleClass.Coupes, VehicleClass.Muscle,
                VehicleClass.SportsClassics, VehicleClass.Sports, VehicleClass.Super, VehicleClass.Motorcycles, VehicleClass.OffRoad, VehicleClass.Vans };
            string[] models = Models.VehicleNames.Where(v => road.Contains(v.Item2) && !Models.DlcVehicleNames.Contains(v.Item1)).Select(v => v.Item1).ToArray();
            Vector3 at = Player.Position;
            for (int i = 0; i < n; i++, trafficMade++)
            {
                double a = trafficMade * 2.4;
                float r = 40f + (trafficMade * 53) % 210;
                EntityData car = Create(EntityKind.Vehicle, (int)Models.Hash(models[trafficMade % models.Length]),
                    at + new Vector3((float)System.Math.Cos(a) * r, (float)System.Math.Sin(a) * r, 0f), (float)(a * 180.0 / System.Math.PI) % 360f);
                car.Speed = 10f;
                PutIntoVehicle(Create(EntityKind.Ped, unchecked((int)(uint)PedHash.Hipster01AMY), car.Position), car, -1);
            }
        }

        /// <summary>The group a ped leads walks with it: its living members on foot come up behind it.</summary>
        public static void FollowLeader(EntityData leader)
        {
            int n = 0;
            foreach (var g in PedGroup.Leaders.Where(l => l.Value == leader.Handle).Select(l => l.Key).ToList())
                foreach (int h in PedGroup.Groups.TryGetValue(g, out List<int> members) ? members : new List<int>())
                    if (Get(h) is EntityData m && !m.Dead && m.Vehicle == 0) Move(m, leader.Position + new Vector3(1.5f * n++ - 1.5f, -2f, 0f));
        }

        /// <summary>Kills an entity; the killer is remembered as its source of death.</summary>
        public static void Kill(EntityData d, int killer)
        {
            if (d == null || d.Dead) return;
            d.Health = 0;
            d.Dead = true;
            d.Killer = killer;
            if (killer != 0) d.LastDamager = killer;
        }

        public static int AddBlip(Vector3 pos, int entity)
        {
            var b = new BlipData { Handle = NewHandle(), Position = pos, Entity = entity };
            Blips[b.Handle] = b;
            EntityData e = Get(entity);
            if (e != null) e.Blip = b.Handle;
            return b.Handle;
        }

        public static BlipData GetBlip(int handle)
            => handle != 0 && Blips.TryGetValue(handle, out BlipData b) && b.Exists ? b : null;

        // The ground: land inside this box, sea outside it.
        public static bool IsLand(float x, float y) => x >= -4000f && x <= 4400f && y >= -4000f && y <= 8400f;

        public static void Note(string text)
        {
            lock (Messages) Messages.Add(text);
        }

        /// <summary>
        /// Vehicles on a long drive: each covers its way in DriveFrames frames while its driver
        /// sits at the wheel, and stops where it is when the driver is gone or is the player.
        /// </summary>
        public static readonly Dictionary<int, (Vector3 To, int Left)> Drives = new Dictionary<int, (Vector3, int)>();
        public const int DriveFrames = 45;

        private static void DriveOn()
        {
            foreach (var kv in Drives.ToList())
            {
                EntityData v = Get(kv.Key);
                EntityData driver = v != null && v.Seats.TryGetValue(-1, out int h) ? Get(h) : null;
                if (driver == null || driver.Dead || driver.Handle == PlayerPed || kv.Value.Left <= 0) { Drives.Remove(kv.Key); continue; }
                Move(v, v.Position + (kv.Value.To - v.Position) / kv.Value.Left);
                Drives[kv.Key] = (kv.Value.To, kv.Value.Left - 1);
            }
        }

        /// <summary>Starts the next frame: advances the clock and clears the frame's inputs and drawings.</summary>
        public static void NextFrame()
        {
            DriveOn();
            FrameCount++;
            GameTime += (int)(FrameStep * 1000f);
            TimeOfDay = TimeOfDay.Add(TimeSpan.FromSeconds(FrameStep * 30.0));
            if (TimeOfDay.TotalHours >= 24) TimeOfDay = TimeOfDay.Subtract(TimeSpan.FromHours(24));
            ControlsJustPressed.Clear();
            ControlsJustReleased.Clear();
            ControlsDisabled.Clear();
            FiringDisabled = false;
            LastDrawn = Drawn;
            Drawn = new List<Tuple<float, float, string>>();
        }

        /// <summary>Clears the whole world, for a fresh start.</summary>
        public static void Reset()
        {
            Entities.Clear(); Blips.Clear(); Drives.Clear(); Stats.Clear(); Globals.Clear();
            ControlsHeld.Clear(); ControlsJustPressed.Clear(); ControlsJustReleased.Clear(); ControlNormals.Clear();
            KeysHeld.Clear(); Messages.Clear(); Drawn.Clear(); LastDrawn.Clear();
            Natives.Reset();
            PlayerPed = 0; PlayerGroupHandle = 0; Money = 50000; Wanted = 0; MaxWanted = 5; AimedAt = 0; WaypointBlip = 0;
            FrameCount = 0; GameTime = 0; KeyboardInUse = true; trafficMade = 0; PauseMenu = false;
            ControlsDisabled.Clear(); FiringDisabled = false;
        }
    }
}

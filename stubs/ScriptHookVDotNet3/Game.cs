// Stand-in of the script hook's Script, Game, World, Model, Blip and group classes (not the real
// library). The host (stubs/Host) creates the scripts and raises their events.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using GTA.Math;
using GTA.Native;

namespace GTA
{
    public abstract class Script
    {
        public event EventHandler Tick;
        public event KeyEventHandler KeyDown;
        public event EventHandler Aborted;

        public int Interval { get; set; }
        public string Name => GetType().FullName;

        /// <summary>Ends this frame: the clock moves on one frame and the script goes on.</summary>
        public static void Yield()
        {
            StandIn.NextFrame();
        }

        // The host's side of the script: it raises the events, as the script hook does.
        public void RaiseTick() => Tick?.Invoke(this, EventArgs.Empty);
        public void RaiseKeyDown(Keys key) => KeyDown?.Invoke(this, new KeyEventArgs(key));
        public void RaiseAborted() => Aborted?.Invoke(this, EventArgs.Empty);
    }

    public enum Language { English, French, German, Italian, Spanish, Portuguese, Polish, Russian }

    public static class Game
    {
        public static Player Player { get; } = new Player(0);
        public static int GameTime => StandIn.GameTime;
        public static float LastFrameTime => StandIn.FrameStep;
        public static Language Language { get; set; } = Language.English;
        /// <summary>
        /// Always false here, while the library asks the game whether it is loading.
        /// </summary>
        public static bool IsLoading => false;
        /// <summary>
        /// Always false here, while the library reports whether a cutscene is playing.
        /// </summary>
        public static bool IsCutsceneActive => false;
        public static int MaxWantedLevel { get => StandIn.MaxWanted; set => StandIn.MaxWanted = value; }

        public static bool IsKeyPressed(Keys key) => StandIn.KeysHeld.Contains(key);

        /// <summary>The game's one-at-a-time hash of the lower-cased name; the name is remembered.</summary>
        public static int GenerateHash(string input) => unchecked((int)Models.Hash(input));

        /// <summary>Game texts: the stand-in has none but the labels the mod set itself.</summary>
        public static string GetLocalizedString(string label)
            => label != null && StandIn.Globals.TryGetValue("label:" + label, out object t) ? (string)t : null;
    }

    public static class StringHash
    {
        public static uint AtStringHash(string input, uint initialHash = 0) => Models.Hash(input, initialHash);
    }

    public static class GameplayCamera
    {
        /// <summary>
        /// A fixed offset from the player's position, 4 m back along world Y and 1.5 m up, whatever
        /// way the player faces; the library reads the camera's real position.
        /// </summary>
        public static Vector3 Position => StandIn.Player.Position + new Vector3(0f, -4f, 1.5f);
        /// <summary>
        /// The player character's facing here, not the camera's aim as in the library.
        /// </summary>
        public static Vector3 Direction => Game.Player.Character.ForwardVector;
    }

    public readonly struct Model : IEquatable<Model>
    {
        public Model(int hash) { Hash = hash; }
        public Model(uint hash) { Hash = unchecked((int)hash); }
        public Model(string name) : this(Models.Hash(name)) { }
        public Model(VehicleHash hash) : this((uint)hash) { }

        public int Hash { get; }
        public bool IsPed => Models.KindOf(Hash) == EntityKind.Ped;
        public bool IsVehicle => Hash != 0 && Models.KindOf(Hash) == EntityKind.Vehicle;
        public bool IsBike => IsVehicle && Models.ClassOf(Hash) == VehicleClass.Motorcycles;
        public bool IsBicycle => IsVehicle && Models.ClassOf(Hash) == VehicleClass.Cycles;
        public bool IsCar => IsVehicle && !IsBike && !IsBicycle && !IsBoat && !IsHelicopter && !IsPlane && !IsTrain;
        public bool IsBoat => IsVehicle && Models.ClassOf(Hash) == VehicleClass.Boats;
        public bool IsHelicopter => IsVehicle && Models.ClassOf(Hash) == VehicleClass.Helicopters;
        public bool IsPlane => IsVehicle && Models.ClassOf(Hash) == VehicleClass.Planes;
        public bool IsTrain => IsVehicle && Models.ClassOf(Hash) == VehicleClass.Trains;
        /// <summary>
        /// Two fixed boxes here, one for every vehicle model and one for all other models, where
        /// the library asks the game for each model's own bounds.
        /// </summary>
        public (Vector3 rearBottomLeft, Vector3 frontTopRight) Dimensions
            => IsVehicle ? (new Vector3(-1f, -2.4f, -0.6f), new Vector3(1f, 2.4f, 0.9f))
               : (new Vector3(-0.4f, -0.4f, -1f), new Vector3(0.4f, 0.4f, 1f));

        /// <summary>
        /// Empty in this stub; in the library it releases the loaded model so the game may unload
        /// it.
        /// </summary>
        public void MarkAsNoLongerNeeded() { }

        public bool Equals(Model o) => Hash == o.Hash;
        public override bool Equals(object o) => o is Model m && Equals(m);
        public override int GetHashCode() => Hash;
        public override string ToString() => "0x" + ((uint)Hash).ToString("X8");
        public static bool operator ==(Model a, Model b) => a.Hash == b.Hash;
        public static bool operator !=(Model a, Model b) => a.Hash != b.Hash;

        internal string Name() => Models.NameOf(Hash) ?? "";
    }

    public sealed class Blip : PoolObject, IEquatable<Blip>
    {
        public Blip(int handle) : base(handle) { }

        private BlipData B => StandIn.GetBlip(Handle) ?? new BlipData { Exists = false };

        public override bool Exists() => StandIn.GetBlip(Handle) != null;
        public override void Delete() { BlipData b = StandIn.GetBlip(Handle); if (b != null) b.Exists = false; }

        public BlipSprite Sprite { get => (BlipSprite)B.Sprite; set => B.Sprite = (int)value; }
        public BlipColor Color { get => (BlipColor)B.Color; set => B.Color = (int)value; }
        public float Scale { get => B.Scale; set => B.Scale = value; }
        public string Name { get => B.Name; set => B.Name = value; }
        public bool IsShortRange { get => B.ShortRange; set => B.ShortRange = value; }
        public bool IsFriendly { get => B.Friendly; set => B.Friendly = value; }

        public bool Equals(Blip o) => !(o is null) && Handle == o.Handle;
        public override bool Equals(object o) => o is Blip b && Equals(b);
        public override int GetHashCode() => Handle;
        public static implicit operator Native.InputArgument(Blip b) => new Native.InputArgument(b?.Handle ?? 0);
    }

    public sealed class PedGroup : PoolObject
    {
        internal static readonly Dictionary<int, List<int>> Groups = new Dictionary<int, List<int>>();
        internal static readonly Dictionary<int, int> Leaders = new Dictionary<int, int>();

        public PedGroup() : base(StandIn.NewHandle()) { Groups[Handle] = new List<int>(); }
        public PedGroup(int handle) : base(handle) { if (!Groups.ContainsKey(handle)) Groups[handle] = new List<int>(); }

        public override bool Exists() => Groups.ContainsKey(Handle);
        public override void Delete() { Groups.Remove(Handle); Leaders.Remove(Handle); }

        private List<int> Members => Groups.TryGetValue(Handle, out List<int> l) ? l : new List<int>();
        public int MemberCount => Members.Count(h => StandIn.Get(h) != null);
        public float SeparationRange { get; set; }

        public void Add(Ped ped, bool leader)
        {
            if (ped == null) return;
            ped.PedGroup?.Remove(ped);
            ped.D.Group = Handle;
            if (leader) Leaders[Handle] = ped.Handle;
            else if (!Members.Contains(ped.Handle)) Members.Add(ped.Handle);
        }
        public void Remove(Ped ped)
        {
            if (ped == null) return;
            Members.Remove(ped.Handle);
            if (ped.D.Group == Handle) ped.D.Group = 0;
        }
        public bool Contains(Ped ped) => ped != null && (Members.Contains(ped.Handle) || (Leaders.TryGetValue(Handle, out int l) && l == ped.Handle));
    }

    public struct RelationshipGroup : IEquatable<RelationshipGroup>
    {
        public RelationshipGroup(int hash) { Hash = hash; }
        public int Hash { get; }

        public void SetRelationshipBetweenGroups(RelationshipGroup target, Relationship relationship, bool bidirectionally = false)
        {
            World.SetRelationship(Hash, target.Hash, (int)relationship);
            if (bidirectionally) World.SetRelationship(target.Hash, Hash, (int)relationship);
        }
        public Relationship GetRelationshipBetweenGroups(RelationshipGroup target)
            => (Relationship)World.GetRelationshipBetweenGroups(Hash, target.Hash);

        public bool Equals(RelationshipGroup o) => Hash == o.Hash;
        public override bool Equals(object o) => o is RelationshipGroup r && Equals(r);
        public override int GetHashCode() => Hash;
    }

    public sealed class RaycastResult
    {
        internal RaycastResult(bool hit, Vector3 pos, Vector3 normal)
        { DidHit = hit; HitPosition = pos; SurfaceNormal = normal; }
        public bool DidHit { get; }
        public Vector3 HitPosition { get; }
        public Vector3 SurfaceNormal { get; }
    }

    public static class World
    {
        internal static readonly Random Rng = new Random(1);
        private static readonly Dictionary<long, int> relations = new Dictionary<long, int>();

        internal static void SetRelationship(int a, int b, int r) => relations[((long)a << 32) ^ (uint)b] = r;
        internal static int GetRelationshipBetweenGroups(int a, int b)
            => a == b && a != 0 ? (int)Relationship.Respect : relations.TryGetValue(((long)a << 32) ^ (uint)b, out int r) ? r : (int)Relationship.Neutral;
        internal static void ResetRelationships() => relations.Clear();

        public static TimeSpan CurrentTimeOfDay { get => StandIn.TimeOfDay; set => StandIn.TimeOfDay = value; }

        public static RelationshipGroup AddRelationshipGroup(string name)
            => new RelationshipGroup(unchecked((int)Models.Hash(name)));

        private static IEnumerable<EntityData> All(EntityKind k) => StandIn.Entities.Values.Where(e => e.Exists && e.Kind == k).ToList();

        public static Ped[] GetAllPeds(params Model[] models) => Pick(All(EntityKind.Ped), models).Select(e => new Ped(e.Handle)).ToArray();
        public static Vehicle[] GetAllVehicles(params Model[] models) => Pick(All(EntityKind.Vehicle), models).Select(e => new Vehicle(e.Handle)).ToArray();
        public static Prop[] GetAllProps(params Model[] models) => Pick(All(EntityKind.Prop), models).Select(e => new Prop(e.Handle)).ToArray();
        public static Blip[] GetAllBlips(params BlipSprite[] sprites)
            => StandIn.Blips.Values.Where(b => b.Exists && (sprites.Length == 0 || sprites.Contains((BlipSprite)b.Sprite))).Select(b => new Blip(b.Handle)).ToArray();

        public static Ped[] GetNearbyPeds(Ped ped, float radius, params Model[] models)
            => GetNearbyPeds(ped.Position, radius, models).Where(p => p.Handle != ped.Handle).ToArray();
        public static Ped[] GetNearbyPeds(Vector3 pos, float radius, params Model[] models)
            => Pick(All(EntityKind.Ped), models).Where(e => e.Position.DistanceTo(pos) <= radius).Select(e => new Ped(e.Handle)).ToArray();
        public static Vehicle[] GetNearbyVehicles(Vector3 pos, float radius, params Model[] models)
            => Pick(All(EntityKind.Vehicle), models).Where(e => e.Position.DistanceTo(pos) <= radius).Select(e => new Vehicle(e.Handle)).ToArray();

        private static IEnumerable<EntityData> Pick(IEnumerable<EntityData> all, Model[] models)
            => models == null || models.Length == 0 ? all : all.Where(e => models.Any(m => m.Hash == e.Model));

        public static Blip CreateBlip(Vector3 position) => new Blip(StandIn.AddBlip(position, 0));

        /// <summary>
        /// The stand-in's walls: a probe from a point on land hits a wall that stands in a ring
        /// around the player, 1.2 m away from the player's position, facing back along the probe.
        /// </summary>
        public static RaycastResult Raycast(Vector3 source, Vector3 direction, float maxDistance, IntersectFlags options, Entity ignoreEntity = null)
            => Natives.Raycast(source, source + direction.Normalized * maxDistance);
    }
}

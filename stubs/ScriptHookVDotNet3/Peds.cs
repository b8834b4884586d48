// Stand-in of the script hook's Ped, Vehicle, Player and their helpers (not the real library).
// Tasks finish at once: a ped sent somewhere is there, one told to enter a vehicle is in it.
using System;
using System.Collections.Generic;
using System.Linq;
using GTA.Math;

namespace GTA
{
    public sealed class Ped : Entity
    {
        public Ped(int handle) : base(handle) { }

        public static PedHash[] GetAllModels() => (PedHash[])Enum.GetValues(typeof(PedHash));

        public int Armor { get => D.Armor; set => D.Armor = value; }
        public int Accuracy { get => D.Bag.TryGetValue("accuracy", out object a) ? (int)a : 50; set => D.Bag["accuracy"] = value; }
        public Vehicle CurrentVehicle => StandIn.Get(D.Vehicle) != null ? new Vehicle(D.Vehicle) : null;
        public Vehicle LastVehicle => StandIn.Get(D.LastVehicle) != null ? new Vehicle(D.LastVehicle) : null;
        public Vehicle VehicleTryingToEnter => null;
        public VehicleSeat SeatIndex => D.Vehicle != 0 ? (VehicleSeat)D.Seat : VehicleSeat.None;
        public bool IsInVehicle() => StandIn.Get(D.Vehicle) != null;
        public bool IsInVehicle(Vehicle v) => v != null && D.Vehicle == v.Handle;
        public bool IsSittingInVehicle() => IsInVehicle();
        public bool IsSittingInVehicle(Vehicle v) => IsInVehicle(v);
        public bool IsOnFoot => !IsInVehicle();
        public bool IsGettingIntoVehicle => false;
        public bool IsInCombat => false;
        public bool IsInCombatAgainst(Ped p) => false;
        public bool IsShooting => D.Shooting;
        public bool IsAiming => D.Aiming;
        public bool IsReloading => false;
        public bool IsRagdoll => false;
        public bool IsJumping => false;
        public bool IsFalling => false;
        public bool IsClimbing => false;
        public bool IsGettingUp => false;
        public bool IsSwimming => IsInWater;
        public bool IsWalking => false;
        public bool IsRunning => false;
        public bool IsSprinting => false;
        public bool IsStopped => true;
        public bool IsIdle => true;
        public bool IsFleeing => false;
        public bool IsInjured => IsDead;
        public bool IsHuman => !Model.Name().Contains("_c_");
        public bool IsPlayer => Handle == StandIn.PlayerPed;
        public bool IsInGroup => D.Group != 0;
        public bool IsInPoliceVehicle => false;
        public bool IsOnBike => IsInVehicle() && CurrentVehicle.Model.IsBike;
        public bool NeverLeavesGroup { get; set; }
        public bool BlockPermanentEvents { get => D.Bag.ContainsKey("block"); set { if (value) D.Bag["block"] = true; else D.Bag.Remove("block"); } }
        public bool CanRagdoll { get; set; } = true;
        public bool CanBeTargetted { get; set; } = true;
        public bool CanSufferCriticalHits { get; set; } = true;
        public bool CanWrithe { get; set; } = true;
        public bool CanBeDraggedOutOfVehicle { get; set; } = true;
        public bool CanBeKnockedOffBike { get; set; } = true;
        public bool CanFlyThroughWindscreen { get; set; } = true;
        public bool DropsEquippedWeaponOnDeath { get; set; }
        public bool IsEnemy { get; set; }
        public bool IsPriorityTargetForEnemies { get; set; }
        public int ShootRate { get; set; }
        public float DrivingSpeed { get; set; }
        public DrivingStyle DrivingStyle { get; set; }
        public FiringPattern FiringPattern { get; set; }
        public Gender Gender => Model.Name().StartsWith("a_f_") || Model.Name().StartsWith("s_f_") || Model.Name().StartsWith("g_f_") ? Gender.Female : Gender.Male;
        public Entity TargetedEntity => D.Aiming ? FromHandle(D.Target) : null;
        public WeaponCollection Weapons => new WeaponCollection(this);
        public TaskInvoker Task => new TaskInvoker(this);
        public PedBoneCollection Bones => new PedBoneCollection(this);
        // The player's ped always leads the player's own group, as in the game.
        public PedGroup PedGroup => D.Group != 0 ? new PedGroup(D.Group) : IsPlayer ? StandIn.PlayerGroup : null;
        public RelationshipGroup RelationshipGroup
        {
            get => new RelationshipGroup(D.RelationshipGroup);
            set => D.RelationshipGroup = value.Hash;
        }

        public Relationship GetRelationshipWithPed(Ped other)
            => (Relationship)World.GetRelationshipBetweenGroups(D.RelationshipGroup, other?.D.RelationshipGroup ?? 0);

        public void PlayAmbientSpeech(string speechName, SpeechModifier modifier = SpeechModifier.Standard) { }
        public void PlayAmbientSpeech(string speechName, string voiceName, SpeechModifier modifier = SpeechModifier.Standard) { }
        public void SetIntoVehicle(Vehicle v, VehicleSeat seat) => StandIn.PutIntoVehicle(D, v?.D, (int)seat);
        public void Clone() { }
        public bool IsHeadtracking(Entity e) => false;
        public void ApplyDamage(int amount) { Health -= amount; }
        public void Resurrect() { D.Dead = false; D.Health = D.MaxHealth; }
        public bool IsInArea(Vector3 a, Vector3 b) => false;
        public void GiveHelmet(bool canBeRemoved, HelmetType type, int textureIndex) { }
        public void RemoveHelmet(bool instantly) { }
        public void Kill(Entity killer) => StandIn.Kill(D, killer?.Handle ?? 0);
    }

    public sealed class Vehicle : Entity
    {
        public Vehicle(int handle) : base(handle) { }

        public static VehicleHash[] GetAllModels() => (VehicleHash[])Enum.GetValues(typeof(VehicleHash));
        public static VehicleClass GetModelClass(Model model) => Models.ClassOf(model.Hash);
        public static string GetClassDisplayName(VehicleClass c) => "VEH_CLASS_" + (int)c;
        public static string GetModelDisplayName(Model model) => Models.NameOf(model.Hash)?.ToUpperInvariant() ?? "CARNOTFOUND";
        public static string GetModelMakeName(Model model) => null;

        public VehicleClass ClassType => GetModelClass(Model);
        public string DisplayName => GetModelDisplayName(Model);
        public string LocalizedName => Game.GetLocalizedString(DisplayName);
        public Ped Driver => GetPedOnSeat(VehicleSeat.Driver);
        public Ped GetPedOnSeat(VehicleSeat seat)
            => D.Seats.TryGetValue((int)seat, out int h) && StandIn.Get(h) != null ? new Ped(h) : null;
        public bool IsSeatFree(VehicleSeat seat) => GetPedOnSeat(seat) == null;
        public int PassengerCapacity => System.Math.Max(0, D.SeatCount - 1);
        public int PassengerCount => Passengers.Length;
        public Ped[] Passengers => D.Seats.Where(kv => kv.Key >= 0 && StandIn.Get(kv.Value) != null).Select(kv => new Ped(kv.Value)).ToArray();
        public Ped[] Occupants => D.Seats.Where(kv => StandIn.Get(kv.Value) != null).Select(kv => new Ped(kv.Value)).ToArray();
        public float BodyHealth { get => D.BodyHealth; set => D.BodyHealth = value; }
        public float EngineHealth { get => D.EngineHealth; set => D.EngineHealth = value; }
        public float PetrolTankHealth { get => D.PetrolTankHealth; set => D.PetrolTankHealth = value; }
        public bool IsDriveable => !IsDead && D.EngineHealth > 0f;
        public bool IsEngineRunning { get; set; }
        public float EngineTorqueMultiplier { get; set; } = 1f;
        public bool IsSirenActive { get; set; }
        public bool IsStolen { get; set; }
        public bool IsStopped => D.Speed < 0.1f;
        public bool IsOnAllWheels => true;
        public bool HasSiren => false;
        public bool IsConvertible => false;
        public bool CanTiresBurst { get; set; } = true;
        public bool IsWanted { get; set; }
        public bool NeedsToBeHotwired { get; set; }
        public bool PreviouslyOwnedByPlayer { get; set; }
        public bool HasTrailer => StandIn.Get(D.Trailer) != null;
        public VehicleLockStatus LockStatus { get; set; }
        public float ForwardSpeed => D.Speed;
        public string Mods => null;
        public float DirtLevel { get; set; }
        public VehicleColor PrimaryColor { get; set; }
        public VehicleColor SecondaryColor { get; set; }
        public string NumberPlate { get; set; } = "STANDIN";

        public Ped CreatePedOnSeat(VehicleSeat seat, Model model)
        {
            EntityData p = StandIn.Create(EntityKind.Ped, model.Hash, D.Position);
            StandIn.PutIntoVehicle(p, D, (int)seat);
            return new Ped(p.Handle);
        }
        public Ped CreateRandomPedOnSeat(VehicleSeat seat) => CreatePedOnSeat(seat, new Model(PedHash.Hipster01AMY));
        public void Repair() { D.BodyHealth = 1000f; D.EngineHealth = 1000f; D.Health = D.MaxHealth; }
        public void Explode() { StandIn.Kill(D, 0); D.EngineHealth = -4000f; }
        public void PlaceOnGround() { }
        public void Wash() => DirtLevel = 0f;
        public void SoundHorn(int duration) { }
        public void StartAlarm() { }
    }

    public sealed class Player
    {
        public Player(int handle) { Handle = handle; }
        public int Handle { get; }

        public Ped Character => new Ped(StandIn.Player.Handle);
        public int Money { get => StandIn.Money; set => StandIn.Money = value; }
        public int WantedLevel { get => StandIn.Wanted; set => StandIn.Wanted = System.Math.Max(0, System.Math.Min(StandIn.MaxWanted, value)); }
        public bool IsDead => Character.IsDead;
        public bool IsAlive => !IsDead;
        public bool IsAiming => Character.IsAiming;
        public bool IsTargettingAnything => TargetedEntity != null;
        public bool IsInvincible { get; set; }
        public bool CanControlCharacter { get; set; } = true;
        public bool IgnoredByPolice { get; set; }
        public bool IgnoredByEveryone { get; set; }
        public string Name => "Player";
        public Vehicle LastVehicle => Character.LastVehicle;
        public Entity TargetedEntity => Entity.FromHandle(StandIn.AimedAt);
        public bool IsTargeting(Entity e) => e != null && StandIn.AimedAt == e.Handle;
        public Vector3 WantedCenterPosition { get; set; }
        public static implicit operator Native.InputArgument(Player p) => new Native.InputArgument(p.Handle);
    }

    public sealed class WeaponCollection
    {
        private readonly Ped owner;
        internal WeaponCollection(Ped owner) { this.owner = owner; }

        public Weapon Current => new Weapon(owner, (WeaponHash)owner.D.CurrentWeapon);
        public Weapon this[WeaponHash hash] => HasWeapon(hash) ? new Weapon(owner, hash) : null;
        public Weapon BestWeapon
            => owner.D.Weapons.Count == 0 ? new Weapon(owner, WeaponHash.Unarmed)
               : new Weapon(owner, (WeaponHash)owner.D.Weapons.Keys.Last());

        public bool HasWeapon(WeaponHash hash) => hash == WeaponHash.Unarmed || owner.D.Weapons.ContainsKey((int)hash);

        public Weapon Give(WeaponHash hash, int ammoCount, bool equipNow, bool isAmmoLoaded)
        {
            owner.D.Weapons.TryGetValue((int)hash, out int ammo);
            owner.D.Weapons[(int)hash] = ammo + ammoCount;
            if (equipNow) owner.D.CurrentWeapon = (int)hash;
            return new Weapon(owner, hash);
        }

        public bool Select(WeaponHash hash) => Select(hash, true);
        public bool Select(WeaponHash hash, bool equipNow)
        {
            if (!HasWeapon(hash)) return false;
            owner.D.CurrentWeapon = (int)hash;
            return true;
        }
        public bool Select(Weapon weapon) => weapon != null && Select(weapon.Hash);

        public void Remove(WeaponHash hash)
        {
            owner.D.Weapons.Remove((int)hash);
            if (owner.D.CurrentWeapon == (int)hash) owner.D.CurrentWeapon = unchecked((int)WeaponHash.Unarmed);
        }
        public void Remove(Weapon weapon) { if (weapon != null) Remove(weapon.Hash); }

        public void RemoveAll()
        {
            owner.D.Weapons.Clear();
            owner.D.CurrentWeapon = unchecked((int)WeaponHash.Unarmed);
        }
    }

    public sealed class Weapon
    {
        private readonly Ped owner;
        internal Weapon(Ped owner, WeaponHash hash) { this.owner = owner; Hash = hash; }

        public WeaponHash Hash { get; }
        public bool IsPresent => owner.Weapons.HasWeapon(Hash);
        public WeaponGroup Group => WeaponData.GroupOf(Hash);
        public int Ammo
        {
            get => owner.D.Weapons.TryGetValue((int)Hash, out int a) ? a : 0;
            set { if (Hash != WeaponHash.Unarmed) owner.D.Weapons[(int)Hash] = value; }
        }
        public int AmmoInClip { get => Ammo; set => Ammo = value; }
        public int MaxAmmo => 9999;
        public int MaxAmmoInClip => 30;
        public bool InfiniteAmmo { get; set; }
        public bool InfiniteAmmoClip { get; set; }
        public string DisplayName => GetDisplayNameFromHash(Hash);
        public string LocalizedName => Game.GetLocalizedString(DisplayName);
        public Model Model => new Model((int)Hash);

        public static string GetDisplayNameFromHash(WeaponHash hash) => "WT_" + hash.ToString().ToUpperInvariant();
    }

    public sealed class TaskInvoker
    {
        private readonly Ped ped;
        internal TaskInvoker(Ped ped) { this.ped = ped; }

        public void ClearAll() { }
        public void ClearAllImmediately() { if (ped.IsInVehicle()) StandIn.LeaveVehicle(ped.D); }
        public void ClearSecondary() { }
        public void ClearLookAt() { }
        public void Wait(int ms) { }
        public void StandStill(int duration) { }
        public void Combat(Ped target, int unk = 0, TaskThreatResponseFlags flags = TaskThreatResponseFlags.CanFightArmedPedsWhenNotArmed) { }
        public void FightAgainst(Ped target) { }
        public void FightAgainst(Ped target, int duration) { }
        public void FightAgainstHatedTargets(float radius) { }
        public void FleeFrom(Ped ped, int duration = -1) { }
        public void FleeFrom(Vector3 pos, int duration = -1) { }
        public void ReactAndFleeFrom(Ped ped) { }
        public void Cower(int duration) { }
        public void HandsUp(int duration) { }
        public void LookAt(Entity target, int duration = -1) { }
        public void LookAt(Vector3 target, int duration = -1) { }
        public void AimAt(Entity target, int duration) { }
        public void AimAt(Vector3 target, int duration) { }
        public void ShootAt(Ped target, int duration = -1, FiringPattern pattern = FiringPattern.Default) { }
        public void ShootAt(Vector3 position, int duration = -1, FiringPattern pattern = FiringPattern.Default) { }
        public void TurnTo(Entity target, int duration = -1) { }
        public void TurnTo(Vector3 target, int duration = -1) { }
        public void WanderAround() { }
        public void WanderAround(Vector3 position, float radius) { }
        public void StartScenario(string name, float heading) { }
        public void StartScenario(string name, Vector3 position, float heading) { }
        public void PlayAnimation(string dict, string name) { }
        public void PlayAnimation(string dict, string name, float blendIn, int duration, AnimationFlags flags) { }
        public void PlayAnimation(string dict, string name, float blendIn, float blendOut, int duration, AnimationFlags flags, float playbackRate) { }
        public void GuardCurrentPosition() { }
        public void Jump() { }
        public void Climb() { }
        public void SlideTo(Vector3 position, float heading) => StandIn.Move(ped.D, position);
        public void RunTo(Vector3 position, bool ignorePaths = false, int timeout = -1) => StandIn.Move(ped.D, position);
        public void GoTo(Vector3 position, int timeout = -1) => StandIn.Move(ped.D, position);
        public void GoTo(Entity target, Vector3 offset = default, int timeout = -1) => StandIn.Move(ped.D, target.Position + offset);
        public void GoStraightTo(Vector3 position, int timeout = -1, float targetHeading = 0f, float distanceToSlide = 0f) => StandIn.Move(ped.D, position);
        public void FollowToOffsetFromEntity(Entity target, Vector3 offset, float movementSpeed, int timeout = -1, float distanceToFollow = 10f, bool persistFollowing = true)
            => StandIn.Move(ped.D, target.Position + offset);
        public void DriveTo(Vehicle vehicle, Vector3 target, float radius, float speed, DrivingStyle style = DrivingStyle.Normal) => StandIn.Move(vehicle.D, target);
        public void CruiseWithVehicle(Vehicle vehicle, float speed, DrivingStyle style = DrivingStyle.Normal) { }
        public void ChaseWithGroundVehicle(Ped target) { }
        public void VehicleChase(Ped target) { }
        public void EnterVehicle(Vehicle vehicle, VehicleSeat seat = VehicleSeat.Any, int timeout = -1, float speed = 1f, EnterVehicleFlags flag = EnterVehicleFlags.None)
            => StandIn.PutIntoVehicle(ped.D, vehicle?.D, (int)seat);
        public void WarpIntoVehicle(Vehicle vehicle, VehicleSeat seat) => StandIn.PutIntoVehicle(ped.D, vehicle?.D, (int)seat);
        public void LeaveVehicle(LeaveVehicleFlags flags = LeaveVehicleFlags.None) => StandIn.LeaveVehicle(ped.D);
        public void LeaveVehicle(Vehicle vehicle, LeaveVehicleFlags flags) => StandIn.LeaveVehicle(ped.D);
        public void LeaveVehicle(Vehicle vehicle, bool closeDoor) => StandIn.LeaveVehicle(ped.D);
        public void WarpOutOfVehicle(Vehicle vehicle) => StandIn.LeaveVehicle(ped.D);
        public void ParkVehicle(Vehicle vehicle, Vector3 position, float heading, float radius = 20f, bool keepEngineOn = false) => StandIn.Move(vehicle.D, position);
        public void PerformSequence(TaskSequence sequence) { }
        public void UseMobilePhone() { }
        public void PutAwayMobilePhone() { }
        public void EveryoneLeaveVehicle(Vehicle vehicle) { foreach (Ped p in vehicle.Occupants) StandIn.LeaveVehicle(p.D); }
    }

    public sealed class TaskSequence : IDisposable
    {
        public TaskSequence() { AddTask = new TaskInvoker(new Ped(0)); }
        public TaskInvoker AddTask { get; }
        public int Handle => 0;
        public void Close() { }
        public void Close(bool repeat) { }
        public void Dispose() { }
    }

    public sealed class PedBoneCollection
    {
        private readonly Ped owner;
        internal PedBoneCollection(Ped owner) { this.owner = owner; }
        public PedBone this[Bone bone] => new PedBone(owner, bone);
    }

    public sealed class PedBone
    {
        private readonly Ped owner;
        internal PedBone(Ped owner, Bone bone) { this.owner = owner; Bone = bone; }
        public Ped Owner => owner;
        public Bone Bone { get; }
        public int Index => (int)Bone;
        public Vector3 Position => owner.Position + new Vector3(0f, 0f, Bone == Bone.SkelHead ? 0.7f : 0.3f);
    }
}

// Stand-in of the script hook's Ped, Vehicle, Player and their helpers (not the real library).
// Tasks finish at once: a ped sent somewhere is there, one told to enter a vehicle is in it.
using System;
using System.Collections.Generic;
using System.Linq;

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
        public VehicleSeat SeatIndex => D.Vehicle != 0 ? (VehicleSeat)D.Seat : VehicleSeat.None;
        public bool IsInVehicle() => StandIn.Get(D.Vehicle) != null;
        public bool IsInVehicle(Vehicle v) => v != null && D.Vehicle == v.Handle;
        /// <summary>
        /// These state checks are fixed at false in this stub, whereas the script hook queries the
        /// game for the ped's actual state each time.
        /// </summary>
        public bool IsGettingIntoVehicle => false;
        public bool IsInCombat => false;
        public bool IsShooting => D.Shooting;
        public bool IsAiming => D.Aiming;
        public bool IsRagdoll => false;
        public bool IsJumping => false;
        public bool IsFalling => false;
        public bool IsClimbing => false;
        public bool IsGettingUp => false;
        public bool IsRunning => false;
        public bool IsSprinting => false;
        /// <summary>
        /// This stub works out whether the ped is human, and its gender, from the model name,
        /// whereas the script hook asks the game through natives.
        /// </summary>
        public bool IsHuman => !Model.Name().Contains("_c_");
        public bool IsPlayer => Handle == StandIn.PlayerPed;
        public bool NeverLeavesGroup { get; set; }
        public bool BlockPermanentEvents { get => D.Bag.ContainsKey("block"); set { if (value) D.Bag["block"] = true; else D.Bag.Remove("block"); } }
        public bool CanRagdoll { get; set; } = true;
        public Gender Gender => Model.Name().StartsWith("a_f_") || Model.Name().StartsWith("s_f_") || Model.Name().StartsWith("g_f_") ? Gender.Female : Gender.Male;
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

        /// <summary>
        /// This does nothing in this stub, whereas the script hook makes the ped say the named
        /// speech line.
        /// </summary>
        public void PlayAmbientSpeech(string speechName, SpeechModifier modifier = SpeechModifier.Standard) { }
    }

    public sealed class Vehicle : Entity
    {
        public Vehicle(int handle) : base(handle) { }

        public static VehicleHash[] GetAllModels() => (VehicleHash[])Enum.GetValues(typeof(VehicleHash));
        public static VehicleClass GetModelClass(Model model) => Models.ClassOf(model.Hash);
        public static string GetClassDisplayName(VehicleClass c) => "VEH_CLASS_" + (int)c;
        public static string GetModelDisplayName(Model model) => Models.NameOf(model.Hash)?.ToUpperInvariant() ?? "CARNOTFOUND";

        public VehicleClass ClassType => GetModelClass(Model);
        public string DisplayName => GetModelDisplayName(Model);
        public Ped Driver => GetPedOnSeat(VehicleSeat.Driver);
        public Ped GetPedOnSeat(VehicleSeat seat)
            => D.Seats.TryGetValue((int)seat, out int h) && StandIn.Get(h) != null ? new Ped(h) : null;
        public bool IsSeatFree(VehicleSeat seat) => GetPedOnSeat(seat) == null;
        public int PassengerCapacity => System.Math.Max(0, D.SeatCount - 1);
        public int PassengerCount => Passengers.Length;
        public Ped[] Passengers => D.Seats.Where(kv => kv.Key >= 0 && StandIn.Get(kv.Value) != null).Select(kv => new Ped(kv.Value)).ToArray();
        public float BodyHealth { get => D.BodyHealth; set => D.BodyHealth = value; }
        public bool IsDriveable => !IsDead && D.EngineHealth > 0f;
        public bool IsEngineRunning { get; set; }
        public float EngineTorqueMultiplier { get; set; } = 1f;
        public bool IsSirenActive { get; set; }
    }

    public sealed class Player
    {
        public Player(int handle) { Handle = handle; }
        public int Handle { get; }

        public Ped Character => new Ped(StandIn.Player.Handle);
        public int Money { get => StandIn.Money; set => StandIn.Money = value; }
        public int WantedLevel { get => StandIn.Wanted; set => StandIn.Wanted = System.Math.Max(0, System.Math.Min(StandIn.MaxWanted, value)); }
        public bool IsAiming => Character.IsAiming;
        public Entity TargetedEntity => Entity.FromHandle(StandIn.AimedAt);
        public static implicit operator Native.InputArgument(Player p) => new Native.InputArgument(p.Handle);
    }

    public sealed class WeaponCollection
    {
        private readonly Ped owner;
        internal WeaponCollection(Ped owner) { this.owner = owner; }

        public Weapon Current => new Weapon(owner, (WeaponHash)owner.D.CurrentWeapon);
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
        public WeaponGroup Group => WeaponData.GroupOf(Hash);
        public int Ammo
        {
            get => owner.D.Weapons.TryGetValue((int)Hash, out int a) ? a : 0;
            set { if (Hash != WeaponHash.Unarmed) owner.D.Weapons[(int)Hash] = value; }
        }
        /// <summary>
        /// These are fixed values in this stub, whereas the script hook reads the weapon's maximum
        /// ammo and clip size from the game.
        /// </summary>
        public int MaxAmmo => 9999;
        public int MaxAmmoInClip => 30;

        public static string GetDisplayNameFromHash(WeaponHash hash) => "WT_" + hash.ToString().ToUpperInvariant();
    }

    public sealed class TaskInvoker
    {
        private readonly Ped ped;
        internal TaskInvoker(Ped ped) { this.ped = ped; }

        /// <summary>
        /// This is ignored in this stub, so no fight starts, whereas the script hook gives the ped
        /// a task to attack the target.
        /// </summary>
        public void Combat(Ped target, int unk = 0, TaskThreatResponseFlags flags = TaskThreatResponseFlags.CanFightArmedPedsWhenNotArmed) { }
        public void WarpOutOfVehicle(Vehicle vehicle) => StandIn.LeaveVehicle(ped.D);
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
    }
}

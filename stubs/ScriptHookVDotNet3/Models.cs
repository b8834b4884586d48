// Stand-in of the game's model store (not the real game): every model is known, valid and
// loaded at once. The hash is the game's one-at-a-time hash of the lower-cased name; every name
// that is hashed is remembered, and a model's kind follows its name.
using System.Collections.Generic;
using System.Linq;

namespace GTA
{
    internal static partial class Models
    {
        private static readonly Dictionary<int, string> names = new Dictionary<int, string>();
        private static readonly Dictionary<int, VehicleClass> classes = new Dictionary<int, VehicleClass>();

        static Models()
        {
            foreach (string n in PedNames) Hash(n);
            foreach ((string n, VehicleClass c) in VehicleNames) classes[(int)Hash(n)] = c;
            foreach (string n in new[] { "weapon_unarmed", "prop_acc_guitar_01" }) Hash(n);
        }

        public static uint Hash(string input, uint initial = 0)
        {
            if (input == null) return 0;
            string s = input.ToLowerInvariant();
            uint h = initial;
            foreach (char c in s)
            {
                h += (byte)c;
                h += h << 10;
                h ^= h >> 6;
            }
            h += h << 3;
            h ^= h >> 11;
            h += h << 15;
            if (initial == 0) lock (names) names[unchecked((int)h)] = s;
            return h;
        }

        public static string NameOf(int hash)
        {
            lock (names) return names.TryGetValue(hash, out string n) ? n : null;
        }

        public static EntityKind KindOf(int hash)
        {
            if (System.Enum.IsDefined(typeof(PedHash), unchecked((uint)hash))) return EntityKind.Ped;
            if (System.Enum.IsDefined(typeof(VehicleHash), unchecked((uint)hash))) return EntityKind.Vehicle;
            string n = NameOf(hash);
            // A hash with no remembered name counts as a vehicle here, so IS_MODEL_A_VEHICLE
            // answers true for it; the game answers false for a hash that names no model.
            if (n == null) return EntityKind.Vehicle;
            foreach (string p in new[] { "a_", "g_", "s_", "u_", "csb_", "ig_", "cs_", "mp_", "player_" })
                if (n.StartsWith(p)) return EntityKind.Ped;
            foreach (string p in new[] { "prop_", "p_", "v_", "weapon_", "w_", "gadget_" })
                if (n.StartsWith(p)) return EntityKind.Prop;
            return EntityKind.Vehicle;
        }

        /// <summary>
        /// Unlisted models report Sedans here; the game gives each vehicle model its own class.
        /// </summary>
        public static VehicleClass ClassOf(int hash)
            => classes.TryGetValue(hash, out VehicleClass c) ? c : VehicleClass.Sedans;
    }

    internal static class WeaponData
    {
        private static readonly Dictionary<WeaponHash, WeaponGroup> groups = new Dictionary<WeaponHash, WeaponGroup>
        {
            { WeaponHash.Unarmed, WeaponGroup.Unarmed }, { WeaponHash.Knife, WeaponGroup.Melee }, { WeaponHash.Bat, WeaponGroup.Melee },
            { WeaponHash.Machete, WeaponGroup.Melee }, { WeaponHash.Hatchet, WeaponGroup.Melee },
            { WeaponHash.MicroSMG, WeaponGroup.SMG }, { WeaponHash.SMG, WeaponGroup.SMG }, { WeaponHash.AssaultSMG, WeaponGroup.SMG },
            { WeaponHash.CombatPDW, WeaponGroup.SMG }, { WeaponHash.Gusenberg, WeaponGroup.SMG }, { WeaponHash.MachinePistol, WeaponGroup.SMG },
            { WeaponHash.AssaultRifle, WeaponGroup.AssaultRifle }, { WeaponHash.CarbineRifle, WeaponGroup.AssaultRifle },
            { WeaponHash.CarbineRifleMk2, WeaponGroup.AssaultRifle }, { WeaponHash.AdvancedRifle, WeaponGroup.AssaultRifle },
            { WeaponHash.SpecialCarbine, WeaponGroup.AssaultRifle }, { WeaponHash.BullpupRifle, WeaponGroup.AssaultRifle },
            { WeaponHash.CompactRifle, WeaponGroup.AssaultRifle }, { WeaponHash.MG, WeaponGroup.MG }, { WeaponHash.CombatMG, WeaponGroup.MG },
            { WeaponHash.PumpShotgun, WeaponGroup.Shotgun }, { WeaponHash.SawnOffShotgun, WeaponGroup.Shotgun },
            { WeaponHash.AssaultShotgun, WeaponGroup.Shotgun }, { WeaponHash.DoubleBarrelShotgun, WeaponGroup.Shotgun },
            { WeaponHash.SniperRifle, WeaponGroup.Sniper }, { WeaponHash.GrenadeLauncher, WeaponGroup.Heavy }, { WeaponHash.RPG, WeaponGroup.Heavy },
            { WeaponHash.Grenade, WeaponGroup.Thrown }, { WeaponHash.Molotov, WeaponGroup.Thrown }, { WeaponHash.PetrolCan, WeaponGroup.PetrolCan },
        };

        /// <summary>
        /// Weapons missing from the table report Pistol here, whatever they are; the game returns
        /// each weapon's own group.
        /// </summary>
        public static WeaponGroup GroupOf(WeaponHash h) => groups.TryGetValue(h, out WeaponGroup g) ? g : WeaponGroup.Pistol;
        public static bool IsValid(uint h) => System.Enum.IsDefined(typeof(WeaponHash), h);
    }
}

using System;

namespace StreetsOfLS.Gangs {
    /// One difficulty — the balance of the whole gang game, dialled in one place.
    /// Every constructor and calculation reads  Current  instead of a fixed
    /// number, so raising the difficulty re-balances economy, wars and AI
    /// without touching any of those systems directly.
    ///
    /// Normal reproduces the settings the mod has always shipped with.
    public static class Difficulty {
        public const string Easy = "easy";
        public const string Normal = "normal";
        public const string Hard = "hard";
        public static readonly string[] All = { Easy, Normal, Hard };

        internal static Settings S;

        public static string Current {
            // Missing settings and an empty difficulty both fall back to Normal.
            get { return S != null && !string.IsNullOrEmpty(S.Difficulty) ? S.Difficulty : Normal; }
        }
        public static bool IsEasy { get { return Current == Easy; } }
        public static bool IsHard { get { return Current == Hard; } }
        /// <summary>
        /// Each entry of All needs a matching "diff." key in the localisation table.
        /// </summary>
        public static string Name(string d) { return Core.Loc.T("diff." + d); }

        // ---- the dial: how many fighters one battle can send in -----------
        //
        // Each difficulty reads its own figure from the settings; 35 while
        // no settings are loaded.
        public static int MaxFighters {
            // Math.Max keeps this at least 1, so StreakAuthority never divides by zero. With no
            // settings loaded, a Hard streak step is worth 30 / 35 ≈ 0.86.
            get { return S != null ? Math.Max(1, IsEasy ? S.FightersEasy : IsHard ? S.FightersHard : S.FightersNormal) : 35; }
        }

        // ---- pacing: how often gangs go to war ----
        public static float WarChance { get { return IsHard ? 2.295f : 1.7f; } }

        // ---- raids: how many fighters drift in to hold a district ---------

        public static float RaidSize { get { return IsEasy ? 1.0f : IsHard ? 2.0f : 1.5f; } }
        public static int RaidFloor { get { return IsHard ? 15 : 10; } }
        public static int RaidCount(Random rnd) {
            // Reads S with no null check, so settings must be loaded. Taking min and max here
            // still works if RaidMin is set above RaidMax.
            int lo = Math.Min(S.RaidMin, S.RaidMax);
            int hi = Math.Max(S.RaidMin, S.RaidMax);
            // Random.Next excludes its upper bound, hence hi + 1. On Hard with RaidMin 4 and
            // RaidMax 8, a roll of 6 gives 12, which is lifted to the floor of 15.
            return Math.Max(RaidFloor, (int)Math.Round(rnd.Next(lo, hi + 1) * RaidSize));
        }

        // ---- expansion: how far a crew will reach to backfill taken turf --

        public static float ExpansionChance { get { return IsEasy ? 0.5f : IsHard ? 2.2f : 1f; } }
        public static float ExpansionInterval { get { return IsHard ? 0.5f : 1f; } }

        // ---- crew power: a multiplier. Normal is exactly 1 and touches nothing.

        public static float Authority { get { return IsEasy ? 1.35f : IsHard ? 0.65f : 1f; } }

        /// What one streak step is worth, read against the battle strength.
        public static float StreakAuthority { get { return (IsHard ? 30f : 40f) / MaxFighters; } }

        public static float TraderRep { get { return IsEasy ? 1.35f : IsHard ? 0.65f : 1f; } }

        // ---- equipment: which crews carry heavy guns ----
        public static bool HeavyWeapons { get { return IsHard; } }

        // ---- death: whether the player keeps what he was carrying ----

        public static bool LoseInventoryOnDeath { get { return !IsEasy; } }

        // ---- economy: how fast resources drift ----
        public static float Income { get { return IsEasy ? 1.25f : IsHard ? 0.8f : 1f; } }
    }
}

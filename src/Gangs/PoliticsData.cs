/*
 * Holds the gang-politics state as data-contract classes with fixed member orders, so that the
 * single PoliticsData root can serialize every leader, opinion, pact, scheme, effect, councillor
 * and chronicle entry. Records refer to gangs, leaders and councillors by string ids and not by
 * object references. Next to them sit plain classes for diplomacy choices, events and schemes,
 * which are not marked for serialization; their Text, Title and Body properties read Loc.IsRussian
 * each time to pick the English or Russian string. The static Traits class rolls trait sets with
 * no clashes, builds leader names from name pools chosen per gang, and picks a leader skin from a
 * Gang's skin list.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using StreetsOfLS.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace StreetsOfLS.Gangs {
    [DataContract] public class Leader {
        [DataMember(Order = 0)] public string Name;
        [DataMember(Order = 1)] public string Model;
        /// <summary>
        /// Traits starts as an empty list and not null, so code can read or add to a new leader's
        /// traits without a null check.
        /// </summary>
        [DataMember(Order = 2)] public List<string> Traits = new List<string>();
        [DataMember(Order = 3)] public float Since;
    }

    /// <summary>A remembered dislike or sympathy between two leaders.</summary>
    [DataContract] public class OpinionMod {
        [DataMember(Order = 0)] public string From;
        [DataMember(Order = 1)] public string To;
        [DataMember(Order = 2)] public string Reason;
        [DataMember(Order = 3)] public float Value;
        [DataMember(Order = 4)] public float Decay;
    }

    /// <summary>An agreement between two gangs.</summary>
    [DataContract] public class Pact {
        [DataMember(Order = 0)] public string Kind;
        [DataMember(Order = 1)] public string A;
        [DataMember(Order = 2)] public string B;
        [DataMember(Order = 3)] public float Until;
        [DataMember(Order = 4)] public int Amount;
        [DataMember(Order = 5)] public int DistrictA;
        [DataMember(Order = 6)] public int DistrictB;
        [DataMember(Order = 7)] public float Since;
        /// <summary>
        /// True when g is either party, compared by plain string equality.
        /// </summary>
        public bool Has(string g) { return A == g || B == g; }
        /// <summary>
        /// Returns B when g equals A, and A in every other case, so a gang that is neither party
        /// also gets A; the result only makes sense for a gang that Has accepts.
        /// </summary>
        public string Other(string g) { return A == g ? B : A; }
    }

    /// <summary>A quiet scheme run by one gang against another.</summary>
    [DataContract] public class Scheme {
        [DataMember(Order = 0)] public string Kind;
        [DataMember(Order = 1)] public string Owner;
        [DataMember(Order = 2)] public string Target;
        [DataMember(Order = 3)] public string Target2;
        [DataMember(Order = 4)] public float Start;
        [DataMember(Order = 5)] public float End;
        [DataMember(Order = 6)] public int Success;
        [DataMember(Order = 7)] public int Discovery;
    }

    /// <summary>
    /// A timed change on a gang.
    /// </summary>
    [DataContract] public class Effect {
        [DataMember(Order = 0)] public string Kind;
        [DataMember(Order = 1)] public string Gang;
        [DataMember(Order = 2)] public float Until;
        [DataMember(Order = 3)] public int Value;
    }

    [DataContract] public class Councillor {
        [DataMember(Order = 0)] public string Role;
        [DataMember(Order = 1)] public string Name;
        [DataMember(Order = 2)] public string Model;
        /// <summary>
        /// Starts empty for the same reason as Leader.Traits, so both candidates and sitting
        /// councillors can be handled without null checks.
        /// </summary>
        [DataMember(Order = 3)] public List<string> Traits = new List<string>();
        [DataMember(Order = 4)] public int Skill;
        [DataMember(Order = 5)] public float Loyalty;
        [DataMember(Order = 6)] public string Id;
    }

    [DataContract] public class Prisoner {
        [DataMember(Order = 0)] public string Gang;
        [DataMember(Order = 1)] public string Name;
    }

    [DataContract] public class PendingEvent {
        [DataMember(Order = 0)] public string Id;
        [DataMember(Order = 1)] public string Gang;
        [DataMember(Order = 2)] public string Gang2;
        [DataMember(Order = 3)] public int District;
        [DataMember(Order = 4)] public string Councillor;
        [DataMember(Order = 5)] public float At;
    }

    [DataContract] public class Chronicle {
        [DataMember(Order = 0)] public float At;
        [DataMember(Order = 1)] public string Text;
        [DataMember(Order = 2)] public int Color;
    }

    /// <summary>
    /// Each member has its own Order from 0 to 26, which fixes where it sits in the serialized
    /// output, so a new member needs an unused Order.
    /// </summary>
    [DataContract]
    public class PoliticsData {
        public const int CurrentVersion = 1;
        /// <summary>
        /// A newly built state is stamped with CurrentVersion (1), so a Version read back from
        /// stored data can be compared with the current format number.
        /// </summary>
        [DataMember(Order = 0)] public int Version = CurrentVersion;
        [DataMember(Order = 1)] public Dictionary<string, Leader> Leaders = new Dictionary<string, Leader>();
        [DataMember(Order = 2)] public List<OpinionMod> Opinions = new List<OpinionMod>();
        [DataMember(Order = 3)] public List<Pact> Pacts = new List<Pact>();
        [DataMember(Order = 4)] public float Authority;
        [DataMember(Order = 5)] public List<Councillor> Council = new List<Councillor>();
        [DataMember(Order = 6)] public List<Councillor> Candidates = new List<Councillor>();
        [DataMember(Order = 7)] public float NextCandidates;
        [DataMember(Order = 8)] public List<Scheme> Schemes = new List<Scheme>();
        [DataMember(Order = 9)] public List<Effect> Effects = new List<Effect>();
        [DataMember(Order = 10)] public List<Prisoner> Prisoners = new List<Prisoner>();
        [DataMember(Order = 11)] public List<PendingEvent> Pending = new List<PendingEvent>();
        [DataMember(Order = 12)] public List<Chronicle> Log = new List<Chronicle>();
        [DataMember(Order = 13)] public Dictionary<string, float> EventLast = new Dictionary<string, float>();
        [DataMember(Order = 14)] public float NextEvent;
        [DataMember(Order = 15)] public float NextTenMinutes;
        [DataMember(Order = 16)] public Dictionary<string, float> DiploLast = new Dictionary<string, float>();
        [DataMember(Order = 17)] public bool Seeded;
        [DataMember(Order = 18)] public float NextNews;
        [DataMember(Order = 19)] public List<string> LeaderKills = new List<string>();
        /// <summary>
        /// Starts at 1 instead of the default 0.
        /// </summary>
        [DataMember(Order = 20)] public int NextId = 1;
        [DataMember(Order = 21)] public Dictionary<string, float> PowerLast = new Dictionary<string, float>();
        [DataMember(Order = 22)] public List<string> PowersAnnounced = new List<string>();
        [DataMember(Order = 23)] public float UnlockLevel;
        [DataMember(Order = 24)] public int LossStreak;
        [DataMember(Order = 25)] public int Rank;
        [DataMember(Order = 26)] public bool FinaleShown;
    }

    public class DiploOption {
        public string Id;
        public string Label;
        public int Cost;
        public string Why;
        public bool Hostile;
        public int Chance = -1;
    }

    public class EventOption {
        public string En, Ru;
        /// <summary>
        /// Computed on every read, so a change of Loc.IsRussian shows up at once without rebuilding
        /// the options; a missing translation comes back as null.
        /// </summary>
        public string Text { get { return Loc.IsRussian ? Ru : En; } }
        public string Effects;
    }
    public class EventDef {
        public string Id, TitleEn, TitleRu, TextEn, TextRu;
        public string Title { get { return Loc.IsRussian ? TitleRu : TitleEn; } }
        public string Body { get { return Loc.IsRussian ? TextRu : TextEn; } }
        /// <summary>
        /// Each definition gets a weight of 10 unless it sets its own.
        /// </summary>
        public int Weight = 10;
        public List<string> Conds = new List<string>();
        /// <summary>
        /// Readonly only fixes the list object; options are still added to it after construction.
        /// </summary>
        public readonly List<EventOption> Options = new List<EventOption>();
    }

    public class SchemeDef {
        public string Id;
        public int Cost, Minutes, Success, Discovery;
        public bool Social;
    }
    /// <summary>
    /// Keeps its own Cost, Minutes, Success and Discovery next to Def, and nothing here ties them
    /// to Def's values, so an offered option can differ from its definition.
    /// </summary>
    public class SchemeOption {
        public SchemeDef Def;
        public int Cost, Minutes, Success, Discovery;
        public string Why;
    }

    /// <summary>Personality traits, and how they sit with one another.</summary>
    public static class Traits {
        // A trait clashes with itself and with its listed opposite.
        public static bool Clashes(string a, string b) {
            // Checks each pair in both orders, so Clashes("coward", "bold") is true even though
            // only ("bold", "coward") is listed. Because a == b also counts as a clash, Roll never
            // picks the same trait twice.
            return a == b || Opposites.Any(o => (o.Item1 == a && o.Item2 == b) || (o.Item1 == b && o.Item2 == a));
        }

        public const string Hothead = "hothead", Greedy = "greedy", Coward = "coward", Paranoid = "paranoid", Ambitious = "ambitious",
            Schemer = "schemer", Vengeful = "vengeful", Honest = "honest", Liar = "liar", Generous = "generous", Mad = "mad", Charismatic = "charismatic",
            Lazy = "lazy", Diligent = "diligent", Sadist = "sadist", Merciful = "merciful", Addict = "addict", Calculating = "calculating",
            Proud = "proud", Drunk = "drunk", OldSchool = "oldschool", Bold = "bold", Diplomat = "diplomat", Pious = "pious";

        /// <summary>
        /// All 24 traits; CouncilTraits below is a 10-trait subset used as a narrower pool for
        /// Roll.
        /// </summary>
        public static readonly string[] All = { Hothead, Greedy, Coward, Paranoid, Ambitious, Schemer, Vengeful, Honest, Liar, Generous, Mad, Charismatic,
            Lazy, Diligent, Sadist, Merciful, Addict, Calculating, Proud, Drunk, OldSchool, Bold, Diplomat, Pious };
        public static readonly string[] CouncilTraits = { Greedy, Honest, Liar, Diligent, Lazy, Ambitious, Paranoid, Drunk, Diplomat, Generous };

        /// <summary>
        /// Each opposite pair is listed once, and Clashes handles order. The literals must match
        /// the constants above exactly, because the comparison is plain string equality; hothead
        /// has three opposites (coward, diplomat, calculating), and coward has three as well.
        /// </summary>
        private static readonly System.ValueTuple<string, string>[] Opposites = {A("hothead", "coward"), A("hothead", "diplomat"),
            A("honest", "liar"), A("lazy", "diligent"), A("sadist", "merciful"), A("greedy", "generous"), A("calculating", "mad"),
            A("proud", "coward"), A("oldschool", "schemer"), A("bold", "coward"), A("hothead", "calculating")};
        private static System.ValueTuple<string, string> A(string a, string b) { return new System.ValueTuple<string, string>(a, b); }

        /// <summary>
        /// The forced trait goes in first with no check against the pool, the clash rules or count,
        /// so count 0 with a forced trait still returns one item. Random draws from the pool are
        /// skipped if they clash with any trait already chosen.
        /// </summary>
        public static List<string> Roll(Random rnd, int count, string[] pool = null, string forced = null) {
            pool = pool ?? All;
            var r = new List<string>();
            if (forced != null) r.Add(forced);
            int g = 0;
            // g counts every draw, rejected ones included, so the loop stops after 100 tries and
            // the list can be shorter than count. Example: CouncilTraits holds three clashing
            // pairs (honest/liar, diligent/lazy, greedy/generous), so at most 7 traits can
            // coexist, and Roll(rnd, 8, CouncilTraits) always returns 7 or fewer.
            while (r.Count < count && g++ < 100) {
                var t = pool[rnd.Next(pool.Length)];
                if (r.Any(x => Clashes(x, t))) continue;
                r.Add(t);
            }
            return r;
        }

        // Names follow the gang's flavour; any other gang gets one set, picked by its id.
        private static readonly string[] BlackFirst = { "Darnell","Tyrone","Marcus","Andre","DeShawn","Jamal","Lamar","Terrell","Curtis","Reggie","Malik","Dwayne" };
        private static readonly string[] BlackLast = { "Jackson","Washington","Brooks","Harris","Coleman","Pierce","Bell","Simmons","Jenkins","Grant" };
        private static readonly string[] LatinoFirst = { "Hector","Ramon","Luis","Esteban","Javier","Raul","Mateo","Diego","Carlos","Ernesto","Joaquin","Rafael" };
        private static readonly string[] LatinoLast = { "Ortega","Ramirez","Fuentes","Delgado","Castillo","Morales","Navarro","Reyes","Salazar","Vega" };
        private static readonly string[] WhiteFirst = { "Billy","Earl","Dale","Wade","Cletus","Randy","Buck","Travis","Hank","Floyd","Jimmy","Cody" };
        private static readonly string[] WhiteLast = { "Hollis","Tucker","McCoy","Boone","Pruitt","Dawson","Hatcher","Riggs","Beaumont","Colter" };
        private static readonly string[] KoreanFirst = { "Min-ho","Jae-won","Sung-min","Dong-hyun","Tae-yang","Hyun-woo","Ji-hoon","Seung-ho" };
        private static readonly string[] KoreanLast = { "Park","Kim","Lee","Choi","Jung","Kang","Yoon","Han" };
        private static readonly string[] Nicks = { "Smokey","Big","Lil","Ghost","Ice","Loco","Shadow","Snake","Tank","Doc","Preacher","Spider","Bones","Chains","Razor","Diesel","Spooky","Flaco","Gordo","Puppet","Saint","Viper","Mad Dog","Blade" };

        /// <summary>
        /// Returns a two-element array of first names then last names, so Name can index p[0] and
        /// p[1].
        /// </summary>
        private static string[][] PoolFor(string gangId) {
            switch (gangId) {
                case "families": case "ballas": return new[] { BlackFirst, BlackLast };
                case "vagos": case "aztecas": case "madrazo": case "marabunta": return new[] { LatinoFirst, LatinoLast };
                case "oneil": case "lost": case "cult": return new[] { WhiteFirst, WhiteLast };
                case "kkangpae": return new[] { KoreanFirst, KoreanLast };
                default:
                    var all = new[] { BlackFirst, LatinoFirst, WhiteFirst, KoreanFirst };
                    var lasts = new[] { BlackLast, LatinoLast, WhiteLast, KoreanLast };
                    // Any gang id not listed above is mapped by its hash to one of four matched
                    // first/last pairs, so the first and last names always come from the same set,
                    // and the same id gets the same set within a run.
                    int idx = Math.Abs(gangId.GetHashCode()) % all.Length;
                    return new[] { all[idx], lasts[idx] };
            }
        }

        public static string Name(Random rnd, string gangId) {
            var p = PoolFor(gangId);
            var first = p[0][rnd.Next(p[0].Length)];
            var last = p[1][rnd.Next(p[1].Length)];
            // First and last names are drawn before the 0.6 roll, so about six names in ten carry
            // a quoted nickname between them, as in Marcus "Ghost" Bell; the rest are plain, as in
            // Marcus Bell.
            if (rnd.NextDouble() < 0.6) return first + " \"" + Nicks[rnd.Next(Nicks.Length)] + "\" " + last;
            return first + " " + last;
        }

        /// <summary>Prefers a senior-looking skin of the gang, then any male one.</summary>
        public static string LeaderModel(Gang g, Random rnd) {
            // Matching is by substring, so any skin id with "boss", "og", "lieut" or "speak"
            // anywhere in it counts as senior, as do ids starting with "a_m_o_" and the two named
            // ig_ skins.
            var seniors = g.Skins.Where(s => s.Contains("boss") || s.Contains("og") || s.Contains("lieut")
                || s.Contains("speak") || s == "ig_clay" || s == "ig_terry" || s.StartsWith("a_m_o_")).ToList();
            if (seniors.Count > 0) return seniors[rnd.Next(seniors.Count)];
            // A second pass keeps every skin not starting with "g_f_" or "a_f_", so ids with any
            // other prefix count as male here.
            var men = g.Skins.Where(s => !s.StartsWith("g_f_") && !s.StartsWith("a_f_")).ToList();
            if (men.Count > 0) return men[rnd.Next(men.Count)];
            // Last resort: the first skin of the gang, or a fixed model id when the gang has no
            // skins, so the method always returns a non-null string.
            return g.Skins.Count > 0 ? g.Skins[0] : "g_m_m_chiboss_01";
        }

    }
}

/*
 * Holds the fixed gang data: a roster of ten gangs, weapon lists keyed by gang id, a single zone
 * bounding-box override, display-name tables for vehicle and ped models, and a color palette.
 * DefaultGangs builds the roster anew on each call, while the other tables are shared static
 * fields. Roster ids are the keys Loadouts uses, and each gang's Color is one of the Palette
 * values written in decimal; for example, 2996298 is 0x2DB84A. Both label lookups search their own
 * table first and pass any model they lack to ModelCatalog.
 */
using System.Collections.Generic;
using GTA;

namespace StreetsOfLS.Gangs
{
    /// <summary>Lore: the default Los Santos gangs, their loadouts, and display names.</summary>
    public static class Lore
    {
        /// <summary>
        /// Builds a new list and new Gang objects on every call, so a caller that edits the result
        /// does not change what the next call returns. A gang may list HomeZones, WorldZones or
        /// both: O'Neil, Madrazo and the cult have only WorldZones, while Aztecas and the Lost have
        /// both. Some entries are shared between gangs, such as buccaneer for Families and Aztecas,
        /// voodoo2 for Vagos and Marabunta, and g_m_y_mexgang_01 for Aztecas and Madrazo.
        /// </summary>
        public static List<Gang> DefaultGangs()
        {
            // Nested initializers such as HomeZones = { ... } call Add on the collection each Gang
            // already exposes rather than assigning a new one, so these items are appended to
            // whatever Gang creates.
            return new List<Gang>
            {
                new Gang { Id = "families", Name = "The Families", Color = 2996298,
                    HomeZones = { "GROVE", "CHAMH", "STRAW" },
                    Vehicles = { "buccaneer", "chino", "emperor" },
                    Skins = { "g_m_y_famca_01", "g_m_y_famdnf_01", "g_m_y_famfor_01", "g_f_y_families_01" } },
                new Gang { Id = "ballas", Name = "Ballas", Color = 10174417,
                    HomeZones = { "DAVIS" },
                    Vehicles = { "baller", "faction", "peyote" },
                    Skins = { "g_m_y_ballaeast_01", "g_m_y_ballaorig_01", "g_m_y_ballasout_01", "g_f_y_ballas_01", "csb_ballasog" } },
                new Gang { Id = "vagos", Name = "Los Santos Vagos", Color = 15910161,
                    HomeZones = { "RANCHO", "CYPRE" },
                    Vehicles = { "tornado", "manana", "voodoo2" },
                    Skins = { "g_m_y_mexgoon_01", "g_m_y_mexgoon_02", "g_m_y_mexgoon_03", "g_f_y_vagos_01", "csb_vagspeak" } },
                new Gang { Id = "aztecas", Name = "Varrios Los Aztecas", Color = 2081750,
                    HomeZones = { "MURRI" }, WorldZones = { "HARMO", "RTRAK" },
                    Vehicles = { "virgo", "primo", "buccaneer" },
                    Skins = { "g_m_y_azteca_01", "g_m_y_mexgang_01", "a_m_y_mexthug_01" } },
                new Gang { Id = "marabunta", Name = "Marabunta Grande", Color = 3106024,
                    HomeZones = { "EBURO" },
                    Vehicles = { "tornado3", "emperor2", "voodoo2" },
                    Skins = { "g_m_y_salvaboss_01", "g_m_y_salvagoon_01", "g_m_y_salvagoon_02", "g_m_y_salvagoon_03" } },
                new Gang { Id = "lost", Name = "The Lost MC", Color = 10921638,
                    HomeZones = { "EAST_V", "SLAB" },
                    WorldZones = { "SANDY", "ALAMO", "DESRT", "GREATC" },
                    Vehicles = { "daemon", "hexer", "gburrito" },
                    Skins = { "g_m_y_lost_01", "g_m_y_lost_02", "g_m_y_lost_03", "g_f_y_lost_01", "ig_terry", "ig_clay" } },
                new Gang { Id = "kkangpae", Name = "Kkangpae", Color = 14168366,
                    HomeZones = { "KOREAT" },
                    Vehicles = { "fugitive", "sultan", "asea" },
                    Skins = { "g_m_y_korean_01", "g_m_y_korean_02", "g_m_y_korlieut_01", "g_m_m_korboss_01" } },
                new Gang { Id = "oneil", Name = "O'Neil Brothers", Color = 9132587,
                    WorldZones = { "GRAPES", "PALETO", "PALFOR", "PROCOB", "CMSW" },
                    Vehicles = { "bodhi2", "rebel", "sadler" },
                    Skins = { "a_m_m_hillbilly_01", "a_m_m_hillbilly_02", "a_m_m_salton_01", "a_m_m_salton_02", "csb_ramp_hic", "a_m_y_methhead_01" } },
                new Gang { Id = "madrazo", Name = "Madrazo Cartel", Color = 15759898,
                    WorldZones = { "TONGVAV", "TONGVAH", "CHU", "BANHAMC", "BHAMCA" },
                    Vehicles = { "cavalcade", "granger", "baller2" },
                    Skins = { "g_m_m_mexboss_01", "g_m_m_mexboss_02", "g_m_y_mexgang_01", "csb_ramp_mex" } },
                new Gang { Id = "cult", Name = "Altruist Cult", Color = 15221651,
                    WorldZones = { "MTCHIL", "MTGORDO", "MTJOSE", "CCREAK" },
                    Vehicles = { "bfinjection", "mesa", "rebel2" },
                    Skins = { "a_m_o_acult_01", "a_m_o_acult_02", "a_m_y_acult_01", "a_m_y_acult_02", "a_m_m_acult_01" } },
            };
        }

        /// <summary>Per-gang weapon loadouts.</summary>
        public static readonly Dictionary<string, WeaponHash[]> Loadouts = new Dictionary<string, WeaponHash[]>
        {
            { "lost", new[] { WeaponHash.SawnOffShotgun, WeaponHash.Pistol, WeaponHash.Bat, WeaponHash.Knife } },
            { "oneil", new[] { WeaponHash.PumpShotgun, WeaponHash.DoubleBarrelShotgun, WeaponHash.Hatchet } },
            { "madrazo", new[] { WeaponHash.AssaultRifle, WeaponHash.Pistol50, WeaponHash.MicroSMG } },
            { "cult", new[] { WeaponHash.PumpShotgun, WeaponHash.Machete, WeaponHash.Pistol } },
        };

        /// <summary>
        /// Loadouts covers only four of the ten roster ids (lost, oneil, madrazo, cult). Families,
        /// Ballas, Vagos, Aztecas, Marabunta and Kkangpae have no entry there, and this list is
        /// tied to no gang id.
        /// </summary>
        public static readonly WeaponHash[] DefaultLoadout =
        {
            WeaponHash.Pistol, WeaponHash.SNSPistol, WeaponHash.MicroSMG, WeaponHash.Bat, WeaponHash.Knife,
        };

        /// <summary>Lore overrides: a zone id and its bounding box.</summary>
        public static readonly (string ZoneId, float MinX, float MinY, float MaxX, float MaxY)[] Overrides =
        {
            ("GROVE", -50f, -2050f, 250f, -1850f),
        };

        /// <summary>Display names for the vehicle models the gangs use.</summary>
        public static readonly (string Model, string Name)[] VehicleCatalog =
        {
            ("buccaneer", "Buccaneer"), ("chino", "Chino"), ("emperor", "Emperor"), ("emperor2", "Emperor (rusty)"),
            ("baller", "Baller"), ("baller2", "Baller LE"), ("faction", "Faction"), ("peyote", "Peyote"),
            ("tornado", "Tornado"), ("tornado3", "Tornado (rusty)"), ("manana", "Manana"), ("voodoo2", "Voodoo (rusty)"), ("voodoo", "Voodoo"),
            ("virgo", "Virgo"), ("primo", "Primo"), ("moonbeam", "Moonbeam"),
            ("daemon", "Daemon"), ("hexer", "Hexer"), ("gburrito", "Gang Burrito"), ("zombiea", "Zombie Bobber"),
            ("fugitive", "Fugitive"), ("sultan", "Sultan"), ("asea", "Asea"), ("washington", "Washington"),
            ("bodhi2", "Bodhi"), ("rebel", "Rebel (rusty)"), ("rebel2", "Rebel"), ("sadler", "Sadler"),
            ("cavalcade", "Cavalcade"), ("granger", "Granger"),
            ("bfinjection", "BF Injection"), ("mesa", "Mesa"), ("sabregt", "Sabre Turbo"), ("blade", "Blade"),
            ("impaler", "Impaler"), ("dukes", "Dukes"),
        };

        /// <summary>
        /// Returns the display name for a vehicle model by scanning VehicleCatalog in order and
        /// handing any miss to ModelCatalog.VehicleLabel. Every vehicle in DefaultGangs has an
        /// entry here, so gang vehicles resolve without the fallback. The table also names extra
        /// models such as moonbeam and dukes.
        /// </summary>
        public static string VehicleLabel(string model)
        {
            // Linear search over the 36 pairs, so cost grows with the table. No model appears
            // twice, so the first match is the only match.
            foreach (var kv in VehicleCatalog)
            {
                // String == compares ordinally and case-sensitively. For example, "voodoo2" gives
                // "Voodoo (rusty)", but "Voodoo2" misses and goes on to the fallback; a null model
                // matches nothing here.
                if (kv.Model == model) return kv.Name;
            }
            // Reached for any model not in the table, including null and differently cased names.
            // What it returns is decided by ModelCatalog.
            return ModelCatalog.VehicleLabel(model);
        }

        /// <summary>Display names for the common gang/mission/civilian ped models.
        /// Anything else falls back to the model catalog.</summary>
        public static readonly (string Model, string Name)[] PedCatalog =
        {
            ("g_m_y_famca_01", "Families — Carson"), ("g_m_y_famdnf_01", "Families — DNF"),
            ("g_m_y_famfor_01", "Families — Forum"), ("g_f_y_families_01", "Families — female"),
            ("g_m_y_ballaeast_01", "Ballas — East"), ("g_m_y_ballaorig_01", "Ballas — Original"),
            ("g_m_y_ballasout_01", "Ballas — South"), ("csb_ballasog", "Ballas — OG"),
            ("g_f_y_ballas_01", "Ballas — female"),
            ("g_m_y_mexgoon_01", "Vagos — goon 1"), ("g_m_y_mexgoon_02", "Vagos — goon 2"),
            ("g_m_y_mexgoon_03", "Vagos — goon 3"), ("g_f_y_vagos_01", "Vagos — female"),
            ("csb_vagspeak", "Vagos — speaker"),
            ("g_m_y_azteca_01", "Aztecas"), ("g_m_y_mexgang_01", "Mexican gang"),
            ("a_m_y_mexthug_01", "Mexican thug"), ("csb_ramp_mex", "Mexican — rampage"),
            ("g_m_m_mexboss_01", "Cartel boss 1"), ("g_m_m_mexboss_02", "Cartel boss 2"),
            ("g_m_y_salvaboss_01", "Marabunta — boss"), ("g_m_y_salvagoon_01", "Marabunta — goon 1"),
            ("g_m_y_salvagoon_02", "Marabunta — goon 2"), ("g_m_y_salvagoon_03", "Marabunta — goon 3"),
            ("g_m_y_lost_01", "Lost MC 1"), ("g_m_y_lost_02", "Lost MC 2"), ("g_m_y_lost_03", "Lost MC 3"),
            ("g_f_y_lost_01", "Lost MC — female"), ("ig_terry", "Lost MC — Terry"), ("ig_clay", "Lost MC — Clay"),
            ("g_m_y_korean_01", "Kkangpae 1"), ("g_m_y_korean_02", "Kkangpae 2"),
            ("g_m_y_korlieut_01", "Kkangpae — lieutenant"), ("g_m_m_korboss_01", "Kkangpae — boss"),
            ("g_m_m_armboss_01", "Armenian — boss"), ("g_m_m_armgoon_01", "Armenian — goon"),
            ("g_m_y_armgoon_02", "Armenian — goon 2"), ("g_m_m_armlieut_01", "Armenian — lieutenant"),
            ("g_m_m_chiboss_01", "Triads — boss"), ("g_m_m_chigoon_01", "Triads — goon 1"),
            ("g_m_m_chigoon_02", "Triads — goon 2"), ("g_m_m_chicold_01", "Triads — enforcer"),
            ("g_m_y_pologoon_01", "Polo goon 1"), ("g_m_y_pologoon_02", "Polo goon 2"),
            ("g_m_y_strpunk_01", "Street punk 1"), ("g_m_y_strpunk_02", "Street punk 2"),
            ("a_m_m_hillbilly_01", "Hillbilly 1"), ("a_m_m_hillbilly_02", "Hillbilly 2"),
            ("csb_ramp_hic", "Hillbilly — rampage"),
            ("a_m_y_methhead_01", "Methhead"), ("g_m_m_chemwork_01", "Meth lab worker"),
            ("a_m_m_salton_01", "Salton 1"), ("a_m_m_salton_02", "Salton 2"),
            ("a_m_o_acult_01", "Altruist — old 1"), ("a_m_o_acult_02", "Altruist — old 2"),
            ("a_m_y_acult_01", "Altruist — young 1"), ("a_m_y_acult_02", "Altruist — young 2"),
            ("a_m_m_acult_01", "Altruist — adult"),
        };

        /// <summary>
        /// Works like VehicleLabel, but for peds: it scans PedCatalog and falls back to
        /// ModelCatalog.PedLabel. Every skin listed in DefaultGangs has an entry, and the table
        /// also names models no default gang uses, such as the Armenian and Triad peds.
        /// </summary>
        public static string LabelOf(string model)
        {
            // Linear scan in table order. No model name repeats in PedCatalog, so order does not
            // change which label is returned.
            foreach (var kv in PedCatalog)
            {
                // Uses the same ordinal, case-sensitive match as the vehicle lookup; for example,
                // "ig_terry" yields "Lost MC — Terry".
                if (kv.Model == model) return kv.Name;
            }
            // Any model absent from PedCatalog, null included, is labelled by ModelCatalog
            // instead.
            return ModelCatalog.PedLabel(model);
        }

        /// <summary>Turf palette.</summary>
        public static readonly int[] Palette =
        {
            0x2DB84A, 0x9B3FD1, 0xF2C511, 0x1FC3D6, 0x2F64E8,
            0xA6A6A6, 0xD8312E, 0xF07A1A, 0xE84393, 0x7ED957,
            0x8B5A2B, 0xFFFFFF,
        };
    }
}

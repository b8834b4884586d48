/*
 * Builds searchable lists of ped and vehicle models from the game's hash enums, names each one in
 * English and Russian, and answers text searches and label lookups against them. The lists are
 * built lazily: the first read of Peds or PedLabel runs BuildPeds, and the first read of Vehicles
 * or VehicleLabel runs BuildVehicles. Each build method fills its list and its model-to-entry
 * dictionary together. A model's name is recovered by hashing candidate strings until one equals
 * the enum value. A model with no matching name keeps a 0x hex form, which HashOf reads back as
 * the same hash. Describe and Finish then produce display names and a normalised search index,
 * which Search filters by substring and ranks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using GTA;
using GTA.Native;
using StreetsOfLS.Core;

namespace StreetsOfLS.Gangs
{
    /// <summary>
    /// Catalog of spawnable peds and vehicles, built from the game's own model lists:
    ///   • peds:     the mod's own gang models first, then every hash in GTA.PedHash that is in the
    ///               game's CD image (animals skipped),
    ///   • vehicles: every hash in GTA.VehicleHash outside the excluded vehicle classes.
    /// Ped names are built from their enum names in English and Russian; vehicles use the game's
    /// localized name where there is one.
    /// Models whose name can't be recovered are shown as their raw 0x… hash.
    /// </summary>
    public static class ModelCatalog
    {
        /// <summary>
        /// One catalog row. Model is the key for the label dictionaries and what HashOf turns into
        /// a spawnable hash. Index is filled only by Finish and is the only text Search filters on.
        /// </summary>
        public class Entry
        {
            public string Model;   // canonical name (hex hash when unknown) — this is what the game spawns
            public string En;      // English
            public string Ru;      // Russian
            public bool Curated;   // taken from the mod's own catalogs

            // everything a search query can hit, precomputed & normalised (lower case, Latin + translit)
            internal string Index;

            /// <summary>
            /// The language is chosen from Loc.IsRussian on every read, so existing entries follow
            /// a language switch without being rebuilt. Search also sorts ties by this value.
            /// </summary>
            public string Label { get { return Loc.IsRussian ? Ru : En; } }
        }

        /// <summary>
        /// Null until the first build. The null checks in the properties and label lookups are what
        /// trigger BuildPeds or BuildVehicles.
        /// </summary>
        private static List<Entry> peds, vehicles;
        /// <summary>
        /// Map a model string to its entry with the default case-sensitive comparer, keeping the
        /// first entry when two share the same string.
        /// </summary>
        private static Dictionary<string, Entry> pedByModel, vehicleByModel;

        /// <summary>
        /// These tables are filled once by the static constructor, which the language runs before
        /// any member is used, so the lazy builds see them ready.
        /// </summary>
        private static readonly Regex AmbientName;
        private static readonly string[] Prefixes;
        private static readonly HashSet<string> Animals;
        private static readonly (string, string)[] Translit;
        private static readonly VehicleClass[] NoGangCars;
        private static readonly Dictionary<VehicleClass, (string, string)> ClassNames;
        private static readonly Dictionary<string, (string, string)> Words;
        private static readonly Dictionary<string, string> Names;

        static ModelCatalog()
        {
            // "Hipster01AMY" → group "Hipster", variant "01", type A, sex M, age Y.
            AmbientName = new Regex(@"^([A-Za-z]+)(\d\d)([AGSU])([MF])([YMO])$");
            // DeriveModel tries these in this order, joining each prefix to each candidate name.
            // There is no empty prefix, so a derived model name always starts with one of them.
            // With 34 prefixes and up to four candidates, one enum name costs at most 136 hash
            // computations.
            Prefixes = new[]
            {
                "ig_", "cs_", "csb_", "hc_", "mp_", "mp_m_", "mp_f_", "mp_g_m_", "mp_s_m_",
                "u_m_y_", "u_m_m_", "u_m_o_", "u_f_y_", "u_f_m_", "u_f_o_",
                "s_m_y_", "s_m_m_", "s_m_o_", "s_f_y_", "s_f_m_", "s_f_o_",
                "a_m_y_", "a_m_m_", "a_m_o_", "a_f_y_", "a_f_m_", "a_f_o_",
                "g_m_y_", "g_m_m_", "g_m_o_", "g_f_y_", "g_f_m_", "g_f_o_",
                "a_c_",
            };
            // Matched against the lowercased PedHash enum name, which catches animals whose model
            // name could not be derived and so escape the a_c_ prefix check.
            Animals = new HashSet<string>
            {
                "boar", "cat", "chickenhawk", "chimp", "chimp02", "chop", "chop2", "cormorant", "cow", "coyote", "crow",
                "deer", "dolphin", "fish", "hammershark", "hen", "humpback", "husky", "killerwhale", "mountainlion",
                "panther", "pig", "pigeon", "poodle", "pug", "rabbit", "rabbit02", "rat", "retriever", "rhesus",
                "rottweiler", "seagull", "shepherd", "stingray", "tigershark", "westy",
            };
            // ToCyrillic takes the first rule that matches at the current position, so the
            // two-letter rules must stay above the single letters. With "sh" listed first, "shop"
            // gives "шоп" rather than "схоп".
            Translit = new[]
            {
                ("sh", "ш"), ("ch", "ч"), ("zh", "ж"), ("kh", "х"), ("ts", "ц"), ("th", "т"), ("ph", "ф"), ("ck", "к"),
                ("ee", "и"), ("oo", "у"), ("ya", "я"), ("yu", "ю"), ("yo", "йо"), ("qu", "кв"),
                ("a", "а"), ("b", "б"), ("c", "к"), ("d", "д"), ("e", "е"), ("f", "ф"), ("g", "г"), ("h", "х"), ("i", "и"),
                ("j", "дж"), ("k", "к"), ("l", "л"), ("m", "м"), ("n", "н"), ("o", "о"), ("p", "п"), ("q", "к"), ("r", "р"),
                ("s", "с"), ("t", "т"), ("u", "у"), ("v", "в"), ("w", "в"), ("x", "кс"), ("y", "и"), ("z", "з"),
            };
            // BuildVehicles leaves vehicles of these classes out of the catalog entirely.
            NoGangCars = new[] { VehicleClass.Trains, VehicleClass.Boats, VehicleClass.Planes, VehicleClass.Cycles, VehicleClass.Helicopters };
            // Class words in both languages are appended to each vehicle's search index. After
            // Norm, "suv" or "внедорожник" finds SUV-class models, and multi-word values such as
            // "motorcycle bike" make each word searchable.
            ClassNames = new Dictionary<VehicleClass, (string, string)>
            {
                { VehicleClass.Compacts, ("compact", "компактный") }, { VehicleClass.Sedans, ("sedan", "седан") },
                { VehicleClass.SUVs, ("SUV", "внедорожник") }, { VehicleClass.Coupes, ("coupe", "купе") },
                { VehicleClass.Muscle, ("muscle car", "маслкар") }, { VehicleClass.SportsClassics, ("sports classic", "спортивная классика") },
                { VehicleClass.Sports, ("sports car", "спорткар") }, { VehicleClass.Super, ("supercar", "суперкар") },
                { VehicleClass.Motorcycles, ("motorcycle bike", "мотоцикл байк") }, { VehicleClass.OffRoad, ("off-road", "бездорожье") },
                { VehicleClass.Industrial, ("industrial", "промышленный") }, { VehicleClass.Utility, ("utility", "служебный") },
                { VehicleClass.Vans, ("van", "фургон") }, { VehicleClass.Cycles, ("bicycle", "велосипед") },
                { VehicleClass.Boats, ("boat", "лодка") }, { VehicleClass.Helicopters, ("helicopter", "вертолёт") },
                { VehicleClass.Planes, ("plane", "самолёт") }, { VehicleClass.Service, ("service", "сервис") },
                { VehicleClass.Emergency, ("emergency", "экстренные службы") }, { VehicleClass.Military, ("military", "военный") },
                { VehicleClass.Commercial, ("commercial truck", "грузовик") }, { VehicleClass.Trains, ("train", "поезд") },
                { VehicleClass.OpenWheel, ("open wheel", "болид") },
            };
            // The format is key|English|Russian, with entries separated by semicolons. A key with
            // a type letter and colon, such as G:ballas, applies only to ambient peds of that type
            // and is looked up before the plain key. Plain keys also serve RuFromModel and the
            // single-word lookups in NameToRussian.
            Words = Parse(
                "G:ballaeast|Ballas East|Баллас Восток;G:ballaorig|Ballas Original|Баллас Ориджинал;G:ballasout|Ballas South|Баллас Юг;" +
                "G:ballas|Ballas|Баллас;G:famca|Families Carson|Фэмилис Карсон;G:famdnf|Families DNF|Фэмилис DNF;" +
                "G:famfor|Families Forum|Фэмилис Форум;G:families|Families|Фэмилис;G:mexgoon|Vagos|Вагос;G:vagos|Vagos|Вагос;" +
                "G:azteca|Aztecas|Ацтеки;G:mexgang|Mexican gangster|Мексиканский бандит;G:mexboss|Cartel boss|Босс картеля;" +
                "G:salvaboss|Marabunta boss|Босс Марабунты;G:salvagoon|Marabunta|Марабунта;G:lost|Lost MC|Лост МС;" +
                "G:korean|Kkangpae|Корейская банда;G:korlieut|Kkangpae lieutenant|Лейтенант корейцев;G:korboss|Kkangpae boss|Босс корейцев;" +
                "G:armboss|Armenian boss|Армянский босс;G:armgoon|Armenian goon|Армянский бандит;G:armlieut|Armenian lieutenant|Армянский лейтенант;" +
                "G:chiboss|Triad boss|Босс триады;G:chigoon|Triad goon|Бандит триады;G:chicold|Triad enforcer|Каратель триады;" +
                "G:pologoon|Polo goon|Бандит поло;G:strpunk|Street punk|Уличный панк;G:chemwork|Meth lab worker|Варщик мета;" +
                "acult|Altruist|Альтруист;afriamer|African American|Афроамериканец;beach|Beachgoer|Пляжник;beachvesp|Vespucci beach|Пляжник Веспуччи;" +
                "bevhills|Rich|Богач;business|Businessman|Бизнесмен;busicas|Casual businessman|Бизнесмен;downtown|Downtown|Житель центра;" +
                "eastsa|East LS|Житель Восточного ЛС;epsilon|Epsilonist|Эпсилонист;farmer|Farmer|Фермер;fitness|Fitness|Фитнес;" +
                "fatwhite|Fat|Толстяк;fatlatin|Fat Latino|Толстый латинос;gay|Gay|Гей;stbla|Street|Уличный;stwhi|Street|Уличный;genfat|Fat|Толстяк;genhot|Hot|Красотка;genstreet|Passer-by|Прохожий;golfer|Golfer|Гольфист;hasjew|Hasidic Jew|Хасид;" +
                "hiker|Hiker|Путешественник;hillbilly|Hillbilly|Деревенщина;hippie|Hippie|Хиппи;hippy|Hippie|Хиппи;hipster|Hipster|Хипстер;" +
                "indian|Indian|Индиец;korean|Korean|Кореец;ktown|Koreatown|Житель Корейского квартала;latino|Latino|Латиноамериканец;methhead|Methhead|Наркоман;" +
                "mexthug|Mexican thug|Мексиканский громила;motox|Motocross rider|Мотокроссер;musclbeac|Muscle Beach|Качок;" +
                "polynesian|Polynesian|Полинезиец;runner|Runner|Бегун;salton|Salton|Житель пустыни;skater|Skater|Скейтер;" +
                "skidrow|Skid Row|Бездомный;soucent|South Central|Житель Южного ЛС;sunbathe|Sunbather|Загорающий;surfer|Surfer|Сёрфер;" +
                "tennis|Tennis player|Теннисист;tourist|Tourist|Турист;tramp|Tramp|Бродяга;trampbeac|Beach tramp|Пляжный бродяга;" +
                "vinewood|Vinewood|Житель Вайнвуда;yoga|Yoga|Йог;cyclist|Cyclist|Велосипедист;roadcyc|Road cyclist|Велогонщик;" +
                "dhill|Downhill rider|Даунхиллер;paparazzi|Paparazzi|Папарацци;rurmeth|Meth cook|Варщик мета;scdressy|Dressy|Модница;" +
                "airhostess|Flight attendant|Стюардесса;ammucity|Ammu-Nation clerk|Продавец оружия;armoured|Armored guard|Инкассатор;" +
                "armymech|Army mechanic|Армейский механик;autopsy|Coroner|Патологоанатом;barman|Barman|Бармен;bartender|Bartender|Бармен;" +
                "baywatch|Lifeguard|Спасатель;blackops|Black ops|Спецагент;bouncer|Bouncer|Вышибала;busboy|Busboy|Помощник официанта;" +
                "chef|Chef|Повар;chemsec|Chemical plant guard|Охранник химзавода;ciasec|IAA agent|Агент IAA;clown|Clown|Клоун;" +
                "construct|Construction worker|Строитель;cop|Cop|Полицейский;dealer|Dealer|Дилер;dockwork|Dock worker|Докер;" +
                "doctor|Doctor|Врач;doorman|Doorman|Швейцар;factory|Factory worker|Рабочий завода;fiboffice|FIB agent|Агент FIB;fibsec|FIB security|Охранник FIB;" +
                "fireman|Firefighter|Пожарный;gardener|Gardener|Садовник;highsec|Security guard|Охранник;hooker|Hooker|Проститутка;" +
                "hwaycop|Highway cop|Дорожный патруль;janitor|Janitor|Уборщик;maid|Maid|Горничная;marine|Marine|Морпех;" +
                "mariachi|Mariachi|Марьячи;migrant|Migrant|Мигрант;paramedic|Paramedic|Медик;pilot|Pilot|Пилот;postal|Postman|Почтальон;" +
                "prisguard|Prison guard|Тюремный охранник;prisoner|Prisoner|Заключённый;prismuscl|Muscled prisoner|Заключённый-качок;" +
                "ranger|Park ranger|Рейнджер;robber|Robber|Грабитель;scientist|Scientist|Учёный;scrubs|Nurse|Медсестра;" +
                "security|Security guard|Охранник;sheriff|Sheriff|Шериф;snowcop|Snow cop|Полицейский в зимней форме;" +
                "stripper|Stripper|Стриптизёрша;swat|SWAT|Спецназ;trucker|Trucker|Дальнобойщик;ups|Courier|Курьер;" +
                "uscg|Coast guard|Береговая охрана;valet|Valet|Парковщик;waiter|Waiter|Официант;winclean|Window cleaner|Мойщик окон;" +
                "xmech|Mechanic|Механик;busker|Busker|Уличный музыкант;strvend|Street vendor|Уличный торговец;" +
                "strpreach|Street preacher|Уличный проповедник;lsmetro|Metro worker|Работник метро;lathandy|Handyman|Разнорабочий;" +
                "autoshop|Mechanic|Автомеханик;pestcont|Pest control|Дезинсектор;dwservice|Utility worker|Коммунальщик");
            // Holds key|Russian pairs for single words, which NameToRussian consults before Words.
            Names = ParseNames(
                "michael|Майкл;franklin|Франклин;trevor|Тревор;lamar|Ламар;lester|Лестер;amanda|Аманда;jimmy|Джимми;" +
                "tracy|Трейси;dave|Дэйв;steve|Стив;devin|Девин;simeon|Симеон;wade|Уэйд;ron|Рон;floyd|Флойд;denise|Дениз;" +
                "stretch|Стретч;tanisha|Таниша;male|мужчина;female|женщина;man|мужчина;woman|женщина;boy|парень;girl|девушка;" +
                "old|пожилой;young|молодой;boss|босс;guard|охранник;driver|водитель;agent|агент;worker|рабочий;" +
                "mechanic|механик;priest|священник;fat|толстый;freemode|онлайн");
        }

        /// <summary>
        /// The first read runs BuildPeds, which also fills pedByModel. Later reads return the same
        /// list instance.
        /// </summary>
        public static List<Entry> Peds { get { if (peds == null) BuildPeds(); return peds; } }
        public static List<Entry> Vehicles { get { if (vehicles == null) BuildVehicles(); return vehicles; } }

        /// <summary>
        /// The uint hash is reinterpreted as an int. In the default unchecked context, hashes above
        /// 0x7FFFFFFF become negative ints with the same bits.
        /// </summary>
        public static Model ToModel(string name)
        {
            return new Model((int)HashOf(name));
        }

        /// <summary>Hash of a model name; names written as "0x…" are read as the hex hash itself.</summary>
        public static uint HashOf(string name)
        {
            uint hex;
            // A name counts as hex only when everything after 0x parses. "0x0000ABCD" returns
            // 0xABCD, while "0xZZ" fails and is hashed as ordinary text.
            if (name != null && name.StartsWith("0x") && uint.TryParse(name.Substring(2), NumberStyles.HexNumber, null, out hex))
                return hex;
            // Null is hashed as the empty string instead of throwing.
            return StringHash.AtStringHash(name ?? "", 0);
        }

        /// <summary>
        /// Always gives eight uppercase digits: 0xABCD becomes "0x0000ABCD", which HashOf parses
        /// back to the same value.
        /// </summary>
        private static string Hex(uint h) { return "0x" + h.ToString("X8"); }

        public static string PedLabel(string model)
        {
            if (pedByModel == null) BuildPeds();
            Entry e;
            // An unknown model returns the string itself, so hex names and uncatalogued models
            // still display as something.
            return pedByModel.TryGetValue(model, out e) ? e.Label : model;
        }

        public static string VehicleLabel(string model)
        {
            if (vehicleByModel == null) BuildVehicles();
            Entry e;
            return vehicleByModel.TryGetValue(model, out e) ? e.Label : model;
        }

        /// <summary>
        /// Search: every word must occur in the entry's search text (for Russian words of five or more
        /// letters the last letter is dropped, so "полице" finds "полицейский"). Ranking: exact model,
        /// then model starts with query, then name starts with query; curated entries before the rest.
        /// </summary>
        public static List<Entry> Search(string query, bool vehicle, int max = 80)
        {
            // Because the split happens after Norm, underscores and em dashes also separate words.
            // Runs of spaces produce no empty words.
            var words = Norm(query).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // A blank or null query returns an empty list rather than the whole catalog.
            if (words.Length == 0) return new List<Entry>();
            // q is the query with its spaces collapsed and is used only for ranking, not for
            // filtering.
            var q = string.Join(" ", words);
            // Stemming applies only to words containing a Cyrillic letter. "банды" (five letters)
            // becomes "банд" and matches "банда", while the English "gangs" stays whole.
            var stems = words.Select(w => w.Length >= 5 && IsCyr(w) ? w.Substring(0, w.Length - 1) : w).ToArray();
            var src = vehicle ? Vehicles : Peds;
            // Every stem must be a substring of the index, in any order and even in the middle of
            // a word. Ties in Score go to curated entries first, then sort by display label.
            return src
                .Where(e => stems.All(w => e.Index.Contains(w)))
                .OrderBy(e => Score(e, q)).ThenBy(e => e.Curated ? 0 : 1).ThenBy(e => e.Label, StringComparer.CurrentCultureIgnoreCase)
                .Take(max).ToList();
        }

        /// <summary>
        /// Lower is better. For the query "adder", a model named adder scores 0. For "add" the same
        /// model scores 1. An entry whose label or either name starts with the query scores 2, and
        /// any other match scores 3.
        /// </summary>
        private static int Score(Entry e, string q)
        {
            if (e.Model == q) return 0;
            if (e.Model.StartsWith(q)) return 1;
            // The names pass through Norm here, so letter case and ё don't block the prefix test.
            if (Norm(e.Label).StartsWith(q) || Norm(e.En).StartsWith(q) || Norm(e.Ru).StartsWith(q)) return 2;
            return 3;
        }

        /// <summary>lower case, ё→е, '—' and '_' → space (so "streets_of_ls" is searchable by "streets").</summary>
        private static string Norm(string s)
        {
            // Trim only strips the ends. Inner runs of spaces remain, and Search's split discards
            // them.
            return (s ?? "").ToLowerInvariant().Replace('ё', 'е').Replace('—', ' ').Replace('_', ' ').Trim();
        }

        /// <summary>
        /// Only the range а through я is tested. ё falls outside it, but in Search, Norm has
        /// already turned it into е.
        /// </summary>
        private static bool IsCyr(string s) { return s.Any(c => c >= 'а' && c <= 'я'); }

        /// <summary>Finalises an entry: adds the transliterations to the search blob.</summary>
        private static void Finish(Entry e, string extra)
        {
            // Model goes in twice, as given and without underscores. "a_m_y_hipster_01" therefore
            // also yields "amyhipster01", and Norm adds "a m y hipster 01", so any of these
            // spellings matches. ToCyrillic(En) lets Russian speakers type English names by their
            // sound.
            e.Index = Norm(e.Model + " " + e.Model.Replace("_", "") + " " + e.En + " " + e.Ru + " " + ToCyrillic(e.En) + " " + extra);
        }

        /// <summary>
        /// Curated peds from Lore.PedCatalog go in first and claim their hashes in done. The enum
        /// pass then skips those models, so the curated entry and its English name win.
        /// </summary>
        private static void BuildPeds()
        {
            var list = new List<Entry>();
            var done = new HashSet<uint>();
            // the mod's own gang peds first
            foreach (var kv in Lore.PedCatalog)
            {
                uint h = StringHash.AtStringHash(kv.Item1, 0u);
                // A repeated name in the curated list is dropped after its first appearance.
                if (!done.Add(h)) continue;
                var e = new Entry { Model = kv.Item1, En = kv.Item2, Curated = true };
                // Russian comes from the model's group word when RuFromModel recognises it;
                // otherwise the English name is reused.
                e.Ru = RuFromModel(kv.Item1) ?? kv.Item2;
                // Adds "gang" and "банда" to each curated ped's index, so either word finds it.
                Finish(e, "gang " + "банда");
                list.Add(e);
            }
            foreach (PedHash ph in Ped.GetAllModels())
            {
                uint h = (uint)ph;
                if (!done.Add(h)) continue;
                // Enum.GetName returns null for a value with no named member. Such models skip
                // name derivation and become hex entries.
                string name = Enum.GetName(typeof(PedHash), ph);
                string model = name == null ? null : DeriveModel(name, h);
                // A derived a_c_ model name marks an animal.
                if (model != null && model.StartsWith("a_c_")) continue;   // animal
                if (name != null && Animals.Contains(name.ToLowerInvariant())) continue;
                // Hashes the game reports as absent from its CD image are dropped.
                if (!Function.Call<bool>(Hash.IS_MODEL_IN_CDIMAGE, (int)h)) continue;   // real game model
                // When no candidate name hashed back to h, the entry falls back to the hex form.
                var e = new Entry { Model = model ?? Hex(h) };
                Describe(e, name, model);
                list.Add(e);
            }
            peds = list;
            pedByModel = new Dictionary<string, Entry>();
            // Keeps the first entry for each model string, so a curated entry shadows a later one
            // with the same text.
            foreach (var e in list) if (!pedByModel.ContainsKey(e.Model)) pedByModel[e.Model] = e;
            Log.Write("Model catalog: " + list.Count + " ped models, " + list.Count(e => e.Model.StartsWith("0x")) + " without a name.");
        }

        /// <summary>
        /// PedHash enum name → spawnable model name. Most map to "&lt;prefix&gt;&lt;rest-lowercased&gt;" or that
        /// plus "_01" (ambient peds are variation 1); the ambient pattern is checked first.
        /// </summary>
        private static string DeriveModel(string name, uint h)
        {
            // Ambient enum names are tried first: "Hipster01AMY" gives the candidate
            // "a_m_y_hipster_01".
            var m = AmbientName.Match(name);
            if (m.Success)
            {
                string cand = char.ToLowerInvariant(m.Groups[3].Value[0]) + "_" + char.ToLowerInvariant(m.Groups[4].Value[0]) + "_" + char.ToLowerInvariant(m.Groups[5].Value[0]) + "_" + m.Groups[1].Value.ToLowerInvariant() + "_" + m.Groups[2].Value;
                // A candidate counts only if it hashes to the enum value; otherwise the generic
                // candidates below are tried.
                if (StringHash.AtStringHash(cand, 0) == h) return cand;
            }
            string n = name.ToLowerInvariant();
            // Drops a trailing "cutscene" (eight letters), so "lamarcutscene" becomes "lamar".
            string baseName = n.EndsWith("cutscene") ? n.Substring(0, n.Length - 8) : n;
            // When there is no trailing number, baseName plus "_01" is also tried.
            var cands = new List<string> { baseName };
            // Splits off a trailing number after a letter. "snowcop1" becomes stem "snowcop" and
            // number "1", which adds the candidates "snowcop_01", "snowcop_1" and "snowcop".
            var num = Regex.Match(baseName, @"^(.*?[a-z])(\d+)$");
            if (num.Success)
            {
                cands.Add(num.Groups[1].Value + "_" + num.Groups[2].Value.PadLeft(2, '0'));
                cands.Add(num.Groups[1].Value + "_" + num.Groups[2].Value);
                cands.Add(num.Groups[1].Value);
            }
            else cands.Add(baseName + "_01");
            // The first prefix-and-candidate pair whose hash equals h wins. Because prefixes form
            // the outer loop, a match under an earlier prefix is found before any match under a
            // later one.
            foreach (string p in Prefixes)
                foreach (string c in cands)
                    if (StringHash.AtStringHash(p + c, 0) == h) return p + c;
            // Returning null tells BuildPeds to use the hex form instead.
            return null;
        }

        /// <summary>
        /// Sets En, Ru and the extra search words from the enum name. The model is used only to
        /// tell online peds from story peds.
        /// </summary>
        private static void Describe(Entry e, string name, string model)
        {
            if (name == null)
            {
                // A nameless hash shows as "#" plus its eight hex digits: "0x0000ABCD" gives
                // "#0000ABCD".
                e.En = e.Ru = "#" + e.Model.Substring(2);
                Finish(e, "");
                return;
            }
            var m = AmbientName.Match(name);
            string search = "";
            if (m.Success)
            {
                string group = m.Groups[1].Value.ToLowerInvariant();
                string variant = m.Groups[2].Value;
                char type = m.Groups[3].Value[0];
                char sex = m.Groups[4].Value[0];
                char age = m.Groups[5].Value[0];
                // The typed key wins: for "Ballas01GFY", "G:ballas" is tried before "ballas". On a
                // miss, TryGetValue leaves tw as (null, null), which the next lines test.
                Words.TryGetValue(type + ":" + group, out var tw);
                if (tw.Item1 == null) Words.TryGetValue(group, out tw);
                // An unknown group falls back to the spaced enum group, and the Russian falls back
                // to the English text.
                string bareEn = tw.Item1 ?? Pretty(m.Groups[1].Value);
                string bareRu = tw.Item2 ?? bareEn;
                bool female = sex == 'F', old = age == 'O';
                // Tracing "Ballas01GFY" gives En "Ballas 01 (F)" and Ru "Баллас 01 (ж)".
                // Middle-aged (M) peds get no age tag.
                e.En = bareEn + " " + variant + (female ? " (F)" : "") + (old ? " (old)" : "");
                e.Ru = bareRu + " " + variant + (female ? " (ж)" : "") + (old ? " (пожил.)" : "");
                // The search words are sex, then age (none for middle age), then the type words
                // from TypeWords.
                search = (female ? "female женщина девушка " : "male мужчина парень ") + (old ? "old пожилой старый " : age == 'Y' ? "young молодой " : "") + TypeWords(type);
            }
            else
            {
                // This check is case-sensitive, unlike the one in DeriveModel, which lowercases
                // the name first.
                bool cutscene = name.EndsWith("Cutscene");
                string core = cutscene ? name.Substring(0, name.Length - 8) : name;
                e.En = Pretty(core) + (cutscene ? " (cutscene)" : "");
                // The Russian is built word by word from the spaced English, before the suffix is
                // added.
                e.Ru = NameToRussian(Pretty(core)) + (cutscene ? " (катсцена)" : "");
                // mp_ models are tagged online. All others, including those with no derived model,
                // are tagged story.
                search = model != null && model.StartsWith("mp_") ? "online онлайн" : "story сюжет";
            }
            Finish(e, search);
        }

        private static string TypeWords(char type)
        {
            // Type A and any other letter fall to the default street words.
            switch (type)
            {
                case 'G': return "gang банда";
                case 'S': return "service служба работа";
                case 'U': return "unique особый";
                default: return "street прохожий";
            }
        }

        /// <summary>
        /// Reads a curated model name such as "g_m_y_ballaeast_01", where part 0 is the type
        /// letter, part 1 the sex and part 3 the group. That example gives "Баллас Восток 01".
        /// </summary>
        private static string RuFromModel(string model)
        {
            var p = model.Split('_');
            // Names with fewer than four parts return null, and BuildPeds then uses the English
            // name.
            if (p.Length < 4) return null;
            string group = p[3];
            // Tries the typed key and then the plain key, as Describe does. An unknown group
            // returns null.
            if (!Words.TryGetValue(char.ToUpperInvariant(p[0][0]) + ":" + group, out var tw) && !Words.TryGetValue(group, out tw)) return null;
            bool female = p[1] == "f";
            // Only part 4 is appended, and a female model adds "(ж)".
            return tw.Item2 + (p.Length > 4 ? " " + p[4] : "") + (female ? " (ж)" : "");
        }

        /// <summary>"UnionChaunt" → "Union Chaunt", "Snowcop01" → "Snowcop 01".</summary>
        private static string Pretty(string id)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < id.Length; i++)
            {
                char c = id[i];
                // A space goes before an uppercase letter that follows a lowercase one. It also
                // goes before the last capital of an uppercase run that a lowercase letter follows
                // ("FIBAgent" becomes "FIB Agent"), and before the first digit of a number.
                if (i > 0 && ((char.IsUpper(c) && (char.IsLower(id[i - 1]) || (i + 1 < id.Length && char.IsLower(id[i + 1]) && char.IsUpper(id[i - 1])))) ||
                    (char.IsDigit(c) && !char.IsDigit(id[i - 1]))))
                    sb.Append(' ');
                // Only the first character is forced to upper case; the rest keep their case.
                sb.Append(i == 0 ? char.ToUpperInvariant(c) : c);
            }
            return sb.ToString();
        }

        /// <summary>Word-for-word Russian approximation of generated English: known words → dictionary, the rest → transliteration + capitalisation.</summary>
        private static string NameToRussian(string en)
        {
            // Each word is tried in order against Names, then the plain keys of Words, then kept
            // as-is if it is all digits; otherwise it is transliterated. "Michael" becomes
            // "Майкл", and "Snowcop" becomes "Полицейский в зимней форме" through Words.
            return string.Join(" ", en.Split(' ').Select(w =>
            {
                string lw = w.ToLowerInvariant();
                if (Names.TryGetValue(lw, out var mod)) return mod;
                if (Words.TryGetValue(lw, out var tw)) return tw.Item2;
                if (w.All(char.IsDigit)) return w;
                string cy = ToCyrillic(w);
                // The first letter is capitalised after transliteration, so "Zed" becomes "зед"
                // and then "Зед".
                return cy.Length > 0 ? char.ToUpperInvariant(cy[0]) + cy.Substring(1) : cy;
            }));
        }

        /// <summary>Latin letters → Cyrillic, so a Russian-speaking player can search the game's own words by their pronunciation.</summary>
        private static string ToCyrillic(string s)
        {
            // The input is lowercased first, so the rules need only lower-case keys.
            s = (s ?? "").ToLowerInvariant();
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; )
            {
                bool fine = false;
                foreach (var rule in Translit)
                {
                    // Compares over the rule's length. Near the end of s, a shorter remainder
                    // simply fails to match.
                    if (string.CompareOrdinal(s, i, rule.Item1, 0, rule.Item1.Length) == 0)
                    {
                        sb.Append(rule.Item2);
                        i += rule.Item1.Length;
                        fine = true;
                        break;
                    }
                }
                // Characters without a rule, such as digits, spaces and Cyrillic, are copied
                // unchanged.
                if (!fine) { sb.Append(s[i]); i++; }
            }
            return sb.ToString();
        }

        /// <summary>
        /// No curated entries are inserted first. Curated is set by looking each recovered name up
        /// in Lore.VehicleCatalog.
        /// </summary>
        private static void BuildVehicles()
        {
            var list = new List<Entry>();
            var done = new HashSet<uint>();
            foreach (VehicleHash vh in Vehicle.GetAllModels())
            {
                uint h = (uint)vh;
                // A hash that appears more than once in GetAllModels is handled only the first
                // time.
                if (!done.Add(h)) continue;
                var model = new Model((int)h);
                var cls = Vehicle.GetModelClass(model);
                if (NoGangCars.Contains(cls)) continue;
                string enumName = Enum.GetName(typeof(VehicleHash), vh);
                // gameName is never null below this line. The enum name is tried before the
                // display name, and a name counts only if its hash equals h; otherwise the entry
                // keeps the hex form.
                string gameName = Vehicle.GetModelDisplayName(model) ?? "";
                // the enum name or the game's display name, whichever hashes back to this model
                string name = new[] { enumName?.ToLowerInvariant(), gameName.ToLowerInvariant() }.FirstOrDefault(n => !string.IsNullOrEmpty(n) && StringHash.AtStringHash(n, 0) == h);
                string gxt = Game.GetLocalizedString(gameName);
                // The display name also serves as a text label. An empty result or the literal
                // "NULL" counts as having no localized text.
                if (string.IsNullOrEmpty(gxt) || gxt == "NULL") gxt = null;
                // When the game runs in Russian its text is Russian, so the English column is
                // built from the enum name instead. Otherwise the game's text is used when there
                // is any.
                string enName = Loc.GameIsRussian || gxt == null ? Pretty(enumName ?? gameName) : gxt;
                // Ru takes the game text only in a Russian game; otherwise it repeats the English.
                var e = new Entry { Model = name ?? Hex(h), En = enName, Ru = Loc.GameIsRussian && gxt != null ? gxt : enName, Curated = Lore.VehicleCatalog.Any(v => v.Item1 == name) };
                // An unmapped class leaves cn as (null, null), which the concatenation turns into
                // empty text.
                ClassNames.TryGetValue(cls, out var cn);
                Finish(e, gameName + " " + enumName + " " + cn.Item1 + " " + cn.Item2);
                list.Add(e);
            }
            vehicles = list;
            vehicleByModel = new Dictionary<string, Entry>();
            // Keeps the first entry for each model string.
            foreach (var e in list) if (!vehicleByModel.ContainsKey(e.Model)) vehicleByModel[e.Model] = e;
            Log.Write("Model catalog: " + list.Count + " vehicle models.");
        }

        /// <summary>"model|English|Russian;model|…" → model → (en, ru).</summary>
        private static Dictionary<string, (string, string)> Parse(string data)
        {
            // Fragments without exactly three fields are skipped. Keys and values are trimmed, and
            // a repeated key keeps its first occurrence because GroupBy keeps source order.
            return data.Split(';')
                .Select(s => s.Trim().Split('|'))
                .Where(p => p.Length == 3)
                .GroupBy(p => p[0].Trim())
                .ToDictionary(g => g.Key, g => (g.First()[1].Trim(), g.First()[2].Trim()));
        }

        /// <summary>"model|Russian;…" → model → Russian name.</summary>
        private static Dictionary<string, string> ParseNames(string data)
        {
            // Works the same way as Parse but keeps only fragments with exactly two fields.
            return data.Split(';')
                .Select(s => s.Trim().Split('|'))
                .Where(p => p.Length == 2)
                .GroupBy(p => p[0].Trim())
                .ToDictionary(g => g.Key, g => g.First()[1].Trim());
        }
    }
}

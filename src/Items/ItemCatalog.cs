/*
 * Loads item definitions once from an embedded pipe-separated text resource into an ordered list
 * and an id lookup, then serves lookups, rarity colors, localized names and weighted random picks.
 * Load has to run before Get or Roll can find anything. Until it does, both collections are empty,
 * so Get returns null and Roll returns null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using StreetsOfLS.Core;
using StreetsOfLS.Ui;

namespace StreetsOfLS.Items
{
    public static class ItemCatalog
    {
        private static readonly Dictionary<string, ItemDef> byId = new Dictionary<string, ItemDef>();
        public static IReadOnlyList<ItemDef> All { get; private set; } = new List<ItemDef>();

        /// <summary>
        /// Returns null for a null id or for an id that was not loaded.
        /// </summary>
        public static ItemDef Get(string id) { ItemDef d; return id != null && byId.TryGetValue(id, out d) ? d : null; }

        public static void Load()
        {
            // This is the load-once guard. If the resource yields no valid lines, All stays empty
            // and every later call parses the resource again.
            if (All.Count > 0) return;
            var list = new List<ItemDef>();
            using (var stm = typeof(ItemCatalog).Assembly.GetManifestResourceStream("items.txt"))
            using (var reader = new StreamReader(stm, Encoding.UTF8))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Length == 0 || line[0] == '#') continue;
                    var c = line.Split('|');
                    // Each line needs exactly nine fields. The fifth and sixth columns are not
                    // read here.
                    if (c.Length != 9) continue;
                    // Category and rarity codes are compared untrimmed, so " g" becomes an
                    // Everyday item. An unparsable price becomes 0.
                    var d = new ItemDef
                    {
                        Id = c[0].Trim(),
                        Category = c[1] == "g" ? ItemCategory.Gang : c[1] == "r" ? ItemCategory.Rp : ItemCategory.Everyday,
                        Rarity = ParseRarity(c[2]),
                        Price = int.TryParse(c[3], out var p) ? p : 0,
                        Use = c[6].Trim(), NameEn = c[7].Trim(), NameRu = c[8].Trim()
                    };
                    // A repeated id overwrites the lookup entry with the later line, while All
                    // keeps both rows.
                    list.Add(d); byId[d.Id] = d;
                }
            }
            // All is replaced only after the whole resource has been parsed.
            All = list;
            Log.Write("Item catalog: " + list.Count + " items.");
        }

        private static Rarity ParseRarity(string s)
        {
            // Codes are matched untrimmed and case-sensitively. Anything unrecognized, including a
            // blank field, counts as Common.
            switch (s)
            {
                case "u": return Rarity.Uncommon;
                case "r": return Rarity.Rare;
                case "e": return Rarity.Epic;
                case "l": return Rarity.Legendary;
                default: return Rarity.Common;
            }
        }

        public static Col Color(Rarity r)
        {
            switch (r)
            {
                case Rarity.Uncommon: return new Col(76, 200, 96, 255);
                case Rarity.Rare: return new Col(64, 146, 245, 255);
                case Rarity.Epic: return new Col(170, 92, 245, 255);
                case Rarity.Legendary: return new Col(255, 140, 30, 255);
                default: return new Col(160, 166, 178, 255);
            }
        }

        /// <summary>
        /// Builds a key such as rarity.epic from the lowercased enum name.
        /// </summary>
        public static string RarityName(Rarity r) => Loc.T("rarity." + r.ToString().ToLowerInvariant());
        public static string CategoryName(ItemCategory c) => Loc.T("cat." + c.ToString().ToLowerInvariant());

        private static readonly int[] RarityWeights = { 60, 25, 10, 4, 1 };

        /// <summary>Pick a weighted-random item of a category (falls back down the rarity ladder).</summary>
        public static ItemDef Roll(ItemCategory category, Random rnd)
        {
            int roll = rnd.Next(100);
            int acc = 0;
            Rarity target = Rarity.Common;
            // The weights sum to 100, so the first cumulative bound above the roll picks index i,
            // which is cast to the rarity with that value. For example, a roll of 72 passes 60,
            // stops at 85 and gives value 1.
            for (int i = 0; i < RarityWeights.Length; i++) { acc += RarityWeights[i]; if (roll < acc) { target = (Rarity)i; break; } }
            // Falls back to lower rarity values, down to 0, when the category has nothing at the
            // target. If no rarity level matches, the result is null.
            for (int r = (int)target; r >= 0; r--)
            {
                var pool = All.Where(d => d.Category == category && (int)d.Rarity == r).ToList();
                if (pool.Count > 0) return pool[rnd.Next(pool.Count)];
            }
            return null;
        }
    }
}

/*
 * Keeps the player's item counts in a dictionary keyed by item id and mirrors them to
 * inventory.json through Storage. InventoryFile and InventoryEntry are the saved form: Save
 * flattens the dictionary into entries, and Load rebuilds it. Add and Remove save after each
 * change, and Clear empties memory and deletes the file.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using StreetsOfLS.Core;

namespace StreetsOfLS.Items
{
    [DataContract]
    public class InventoryEntry
    {
        [DataMember(Order = 0)] public string Id;
        [DataMember(Order = 1)] public int Count;
    }

    [DataContract]
    public class InventoryFile
    {
        [DataMember(Order = 0)] public List<InventoryEntry> Items = new List<InventoryEntry>();
    }

    /// <summary>The player's stash: item id → count. Persisted, so pickups survive between sessions.</summary>
    public class Inventory
    {
        const string File = "inventory.json";
        readonly Dictionary<string, int> counts = new Dictionary<string, int>();

        /// <summary>
        /// Unknown ids read as zero, so Add and Remove work on ids never stored.
        /// </summary>
        public int Count(string id) { int n; return counts.TryGetValue(id, out n) ? n : 0; }
        public int TotalItems { get { return counts.Values.Sum(); } }
        /// <summary>
        /// Price times count, summed; ids the catalog doesn't know add nothing, e.g. 3 items at
        /// price 50 give 150.
        /// </summary>
        public int TotalValue { get { return counts.Sum(kv => (ItemCatalog.Get(kv.Key) != null ? ItemCatalog.Get(kv.Key).Price : 0) * kv.Value); } }

        /// <summary>Items sorted nicest-first for the inventory screen.</summary>
        public List<(ItemDef Item, int Count)> Stacks()
        {
            return counts.Where(kv => kv.Value > 0)
                .Select(kv => (Item: ItemCatalog.Get(kv.Key), Count: kv.Value))
                .Where(x => x.Item != null)
                .OrderByDescending(x => x.Item.Rarity)
                .ThenBy(x => x.Item.Name)
                .ToList();
        }

        public void Load()
        {
            // Cleared first, so a null load result leaves an empty stash rather than the old
            // counts.
            counts.Clear();
            var f = Storage.Load<InventoryFile>(File);
            if (f == null || f.Items == null) return;
            // Entries with no id, a count below one or an id the catalog doesn't know are skipped.
            foreach (var e in f.Items)
                if (e.Id != null && e.Count > 0 && ItemCatalog.Get(e.Id) != null)
                    counts[e.Id] = e.Count;
        }

        public void Save()
        {
            Storage.Save(File, new InventoryFile
            {
                Items = counts.Select(kv => new InventoryEntry { Id = kv.Key, Count = kv.Value }).ToList(),
            });
        }

        public void Add(string id, int n = 1)
        {
            counts[id] = Count(id) + n;
            Save();
        }

        public bool Remove(string id, int n = 1)
        {
            int have = Count(id);
            // Too few held returns false with nothing changed; removing exactly the held count
            // drops the key, so no zero entry is saved.
            if (have < n) return false;
            if (have == n) counts.Remove(id); else counts[id] = have - n;
            Save();
            return true;
        }

        public void Clear() { counts.Clear(); Storage.Delete(File); }
    }
}

using System.Collections.Generic;
using System.Linq;
using StreetsOfLS.Core;

namespace StreetsOfLS.Items
{
    /// <summary>A stash of items kept apart from what the player carries. Items move between the player's
    /// inventory and here on request.
    ///
    /// <para>Backed by one file, written on every change.</para></summary>
    public class Stash
    {
        const string File = "stash.json";
        readonly Dictionary<string, int> counts = new Dictionary<string, int>();

        /// <summary>
        /// An id that was never stored or has been removed counts as 0.
        /// </summary>
        public int Count(string id) { int c; return counts.TryGetValue(id, out c) ? c : 0; }
        public int TotalItems { get { return Stacks().Sum(s => s.Item2); } }
        /// <summary>
        /// Ids missing from the catalog are left out of the list but kept in the file. Sorted
        /// rarest first, then by name.
        /// </summary>
        public List<(ItemDef, int)> Stacks() => counts.Where(kv => kv.Value > 0).Select(kv => (ItemCatalog.Get(kv.Key), kv.Value))
                                                      .Where(x => x.Item1 != null).OrderByDescending(x => x.Item1.Rarity).ThenBy(x => x.Item1.Name).ToList();

        public void Load()
        {
            counts.Clear();
            InventoryFile f = Storage.Load<InventoryFile>(File);
            if (f == null || f.Items == null) return;
            foreach (InventoryEntry e in f.Items)
                if (e.Id != null && e.Count > 0) counts[e.Id] = e.Count;
        }

        void Save()
        {
            Storage.Save(File, new InventoryFile { Items = counts.Select(kv => new InventoryEntry { Id = kv.Key, Count = kv.Value }).ToList() });
        }

        /// <summary>Move n from the player to here. False if the player doesn't have them.</summary>
        public bool Deposit(Inventory inv, string id, int n)
        {
            // Taken from the inventory first, so the stash grows only when the player had all n.
            if (n <= 0 || !inv.Remove(id, n)) return false;
            counts[id] = Count(id) + n;
            Stats.Add("stash.in", n);
            Save();
            return true;
        }

        /// <summary>Move n from here to the player. False if there aren't that many here.</summary>
        public bool Withdraw(Inventory inv, string id, int n)
        {
            int have = Count(id); if (n <= 0 || have < n) return false;
            // The entry is removed when it reaches 0, so no zero counts are saved.
            if (have == n) counts.Remove(id); else counts[id] = have - n;
            inv.Add(id, n);
            Save();
            return true;
        }

        /// <summary>Take this many out of the stash <em>without</em> putting them in the player's inventory.
        /// Returns how many actually came out (0..n).</summary>
        public int TakeOut(string id, int n)
        {
            // Asking for 5 with 3 stored gives 3. Asking for n ≤ 0 or an empty stack returns 0
            // without saving.
            int have = Count(id); int take = System.Math.Min(n, have); if (take <= 0) return 0;
            if (take == have) counts.Remove(id); else counts[id] = have - take;
            Save();
            return take;
        }

        /// <summary>Everything a player carries → here. How many items moved.</summary>
        public int DepositAll(Inventory inv)
        {
            int n = 0;
            // Each stack is moved and saved on its own, so the file is written once per stack.
            foreach (var s in inv.Stacks()) { if (Deposit(inv, s.Item1.Id, s.Item2)) n += s.Item2; }
            return n;
        }
        /// <summary>Everything here → the player. How many items moved.</summary>
        public int WithdrawAll(Inventory inv)
        {
            int n = 0;
            // Stacks() is a copy, so removing entries while looping is safe
            foreach (var s in Stacks()) { if (Withdraw(inv, s.Item1.Id, s.Item2)) n += s.Item2; }
            return n;
        }

        /// <summary>
        /// Deletes the file rather than saving an empty list.
        /// </summary>
        public void Clear() { counts.Clear(); Storage.Delete(File); }
    }
}

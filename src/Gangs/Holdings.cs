/*
 * Manages the player's gang buildings, district stashes and laundering on top of the Territory
 * map. Building checks and bonuses require the district to be owned by the player's gang, and
 * resources and money move between district stashes, district resource counts and the wallet. The
 * constructor hooks overflow and safehouse fighter rules into the map. OnResourceTick pays corner
 * stores and resets laundering caps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using StreetsOfLS.Core;
using StreetsOfLS.Ui;

namespace StreetsOfLS.Gangs
{
    /// <summary>A building type and its default cost.</summary>
    public class BuildingDef
    {
        public string Id;
        public int Cost;          // resources
    }

    public class Holdings
    {
        private readonly GangWar gw;
        /// <summary>
        /// Units laundered per district since the last OnResourceTick; the sum of all entries is
        /// the gang-wide total.
        /// </summary>
        private readonly Dictionary<int, int> laundered = new Dictionary<int, int>();

        public static readonly BuildingDef[] Defs = new[]
        {
            new BuildingDef { Id = "safehouse", Cost = 70 },
            new BuildingDef { Id = "garage", Cost = 40 },
            new BuildingDef { Id = "lab", Cost = 40 },
            new BuildingDef { Id = "corner", Cost = 40 },
            new BuildingDef { Id = "laundry", Cost = 60 },
            new BuildingDef { Id = "lookout", Cost = 45 },
            new BuildingDef { Id = "armory", Cost = 55 },
            new BuildingDef { Id = "medic", Cost = 50 },
        };

        public Holdings(GangWar gw)
        {
            this.gw = gw;
            // The map calls these delegates later, so they read the current settings. Overflow
            // goes to the player's gang, at 20 percent when no settings are loaded.
            gw.Map.OverflowGang = () => gw.S?.MyGangId ?? "";
            gw.Map.OverflowPercent = () => gw.S?.OverflowPercent ?? 20;
            // A safehouse adds SafehouseFighters only in districts the player owns.
            gw.Map.FighterBonus = d =>
                Mine(d) && gw.Map.HasBuilding(d, "safehouse") ? gw.S.SafehouseFighters : 0;
        }

        private Settings S { get { return gw.S; } }
        private Territory Map { get { return gw.Map; } }

        private bool Mine(int d)
        {
            // False when there are no settings or no gang is chosen, so every ownership-gated
            // action refuses then.
            return gw.S != null && !string.IsNullOrEmpty(gw.S.MyGangId)
                   && Map.DistrictOwner(d) == gw.S.MyGangId;
        }

        public int CostOf(string id)
        {
            int c;
            // A cost in settings overrides the default, and an id found in neither place makes
            // First throw.
            return S.BuildingCost.TryGetValue(id, out c)
                ? c : Defs.First(b => b.Id == id).Cost;
        }

        public bool Has(Vector3 at, string id)
        {
            Zone z = Map.ZoneAt(at, S);
            return z != null && Mine(z.District) && Map.HasBuilding(z.District, id);
        }

        public bool Has(int d, string id) { return Mine(d) && Map.HasBuilding(d, id); }

        /// <summary>Null if buildable, else the reason.</summary>
        public string CantBuild(int d, string id)
        {
            // Checks run in a fixed order and the first one that fails supplies the message:
            // ownership, duplicate, building cap, active war, then funds summed over the gang's
            // districts.
            if (!Mine(d)) return Loc.T("bld.ownonly");
            if (Map.HasBuilding(d, id)) return Loc.T("bld.built");
            if (Map.Buildings(d).Count >= S.MaxBuildings)
                return Loc.T("bld.full") + " " + S.MaxBuildings;
            if (gw.Wars.WarIn(d) != null) return Loc.T("act.war");
            if (Map.TotalResources(S.MyGangId, S) < CostOf(id)) return Loc.T("dip.nores");
            return null;
        }

        public string Build(int d, string id)
        {
            string cant = CantBuild(d, id);
            if (cant != null) return cant;
            // Build runs CantBuild itself, so callers need not check first. Resources are spent
            // before the building is added.
            Map.SpendResources(S.MyGangId, CostOf(id), S);
            Map.AddBuilding(d, id);
            Stats.Add("buildings");
            gw.Politics.AddAuthority(1f);
            Toast.Show(Loc.T("bld.done"), Loc.T("bld." + id), new Col(242, 197, 17), Map.AreaName(d));
            gw.Politics.Chronicle(
                Loc.T("bld.done") + ": " + Loc.T("bld." + id) + " — " + Map.AreaName(d),
                0xF2C511);
            return null;
        }

        // ---- stash ---------------------------------------------------------

        public int TotalStashRes
        {
            get { return S == null ? 0 : Map.DistrictsOf(S.MyGangId, S).Sum(d => Map.StashRes(d)); }
        }

        public int TotalStashMoney
        {
            get { return S == null ? 0 : Map.DistrictsOf(S.MyGangId, S).Sum(d => Map.StashMoney(d)); }
        }

        /// <summary>Puts stashed resources into a district, its own stash first.</summary>
        public int MoveToDistrict(int d, int amount)
        {
            if (!Mine(d)) return 0;
            // District resources are capped at 100. Example: with 85 held and 30 asked, at most 15
            // move, and a district already at or above 100 gets nothing.
            amount = Math.Min(amount, 100 - Map.Resources(d));
            int moved = 0;
            // The target district's own stash is drained first, then the others from the largest
            // stash down, until the amount is met.
            foreach (int from in Map.DistrictsOf(S.MyGangId, S)
                                    .OrderBy(x => x == d ? 0 : 1)
                                    .ThenByDescending(x => Map.StashRes(x)))
            {
                if (moved >= amount) break;
                int take = Math.Min(Map.StashRes(from), amount - moved);
                if (take > 0) { Map.AdjustStash(from, -take, 0, false); moved += take; }
            }
            // Resources go to the district in one step after all the stashes have been drawn from.
            if (moved > 0) Map.AdjustResources(d, moved, true);
            return moved;
        }

        /// <summary>Cashes out all banked money at once.</summary>
        public int TakeMoney()
        {
            int total = 0;
            foreach (int d in Map.DistrictsOf(S.MyGangId, S))
            {
                int m = Map.StashMoney(d);
                // Each district's banked money is removed and summed. The map is saved once
                // afterwards, even when nothing was taken.
                if (m > 0) { total += m; Map.AdjustStash(d, 0, -m, false); }
            }
            Map.Save();
            if (total > 0)
            {
                Wallet.Money += total;
                Stats.Add("stashmoney", total);
            }
            return total;
        }

        /// <summary>Sells banked resources at the sell price. Returns what went.</summary>
        public int SellStash(int amount)
        {
            int sold = 0;
            // Sells from the largest stashes first, and a zero or negative amount sells nothing.
            // Income is units sold times SellPrice, with no room limit as in MoveToDistrict.
            foreach (int d in Map.DistrictsOf(S.MyGangId, S).OrderByDescending(x => Map.StashRes(x)))
            {
                int take = Math.Min(Map.StashRes(d), amount - sold);
                if (take <= 0) continue;
                Map.AdjustStash(d, -take, 0, false);
                sold += take;
            }
            Map.Save();
            if (sold > 0) Wallet.Money += sold * S.SellPrice;
            return sold;
        }

        /// <summary>Most resources the laundry can still wash today.</summary>
        public int LaunderLeft(int d)
        {
            if (!Has(d, "laundry")) return 0;
            int today;
            // Both the district cap and the gang-wide cap apply. Example: LaunderCap 30 with 10
            // done here leaves 20, and LaunderGangCap 50 with 40 done in total leaves 10, so 10 is
            // returned.
            int here = Math.Max(0, S.LaunderCap - (laundered.TryGetValue(d, out today) ? today : 0));
            int gang = Math.Max(0, S.LaunderGangCap - laundered.Values.Sum());
            return Math.Min(here, gang);
        }

        /// <summary>Washes resources into money. Null = done.</summary>
        public string Launder(int d, int amount)
        {
            if (!Has(d, "laundry")) return Loc.T("bld.needlaundry");
            // The amount is also held to the district's room below 100 resources, and any cut to
            // zero or below reports the cap message.
            amount = Math.Min(Math.Min(amount, LaunderLeft(d)), 100 - Map.Resources(d));
            if (amount <= 0) return Loc.T("bld.laundry.cap");
            int cost = amount * S.LaunderPrice;
            if (Wallet.Money < cost) return Loc.T("trade.nomoney");
            Wallet.Money -= cost;
            // The money is paid and the amount recorded before the resources are added, so
            // LaunderLeft drops at once.
            int t; laundered[d] = (laundered.TryGetValue(d, out t) ? t : 0) + amount;
            Map.AdjustResources(d, amount, true);
            Stats.Add("laundered", amount);
            return null;
        }

        /// <summary>Resource tick: corner stores collect, the laundry cap resets.</summary>
        public void OnResourceTick()
        {
            // The laundry log is cleared before the settings check, so the caps reset even when no
            // gang is set.
            laundered.Clear();
            if (S == null || string.IsNullOrEmpty(S.MyGangId)) return;
            foreach (int d in Map.DistrictsOf(S.MyGangId, S))
                if (Map.HasBuilding(d, "corner"))
                    Map.AdjustStash(d, 0, S.CornerMoney, false);
            Map.Save();
        }

        /// <summary>Extra income for a district with a lab.</summary>
        public int LabIncome(int d)
        {
            return Has(d, "lab") ? S.LabIncome : 0;
        }

        /// <summary>A multiplier for the heist money drain: below 1 when a medic is home.</summary>
        public float DrainFactor(int d)
        {
            // Example: MedicShare 25 gives 0.75.
            return Has(d, "medic") ? 1f - S.MedicShare / 100f : 1f;
        }

        /// <summary>Garage bonus as a fraction, inside a district with a garage.</summary>
        public float GarageBonus(Vector3 at)
        {
            // Example: GarageBonus 15 gives 0.15; the value is zero outside an owned district with
            // a garage.
            return Has(at, "garage") ? S.GarageBonus / 100f : 0f;
        }
    }
}

/*
 * Builds the trade screen's buy tabs. Each tab turns its wares into rows of key, name, price, verb
 * and a purchase callback, and hands them to BuyList. BuyList draws only the scrolled-into-view
 * slice, disables buttons the player cannot afford, and runs the callback on click. A callback
 * returns null on success or a refusal message, which becomes a toast. BuyList and both tabs share
 * tradeScroll, and the RP tab also passes icon ids that must stay index-aligned with its rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using StreetsOfLS.Core;
using StreetsOfLS.Gangs;
using StreetsOfLS.Items;
using GTA;

namespace StreetsOfLS.Ui
{
    public partial class Menu
    {
        /// <summary>The catalog's RP items, with the spray cans on top.</summary>
        private void BuyRpTab(float x, float y, float w, float h, List<(string icon, float ix, float iy, float isz, float alpha)> icons)
        {
            var list = ItemCatalog.All.Where(d => d.Category == ItemCategory.Rp).Select(d =>
                ("rp." + d.Id, d.Name, Traders.RpBuyPrice(d), Loc.T("trade.buy"), (Func<string>)(() => items.Traders.BuyRp(d)))).ToList();
            // Built from the same filter and order as list, so ids[i] names the icon of row i.
            var ids = ItemCatalog.All.Where(d => d.Category == ItemCategory.Rp).Select(d => d.Id).ToList();
            var can = gw.S.SprayCanPrice;
            // The pack of five costs can*9/2 with integer division: at 10 it is 45 instead of 50,
            // and at 3 it is 13. It is inserted first, so the single can inserted next ends up
            // above it.
            list.Insert(0, ("can5", string.Format("{0} x5  ({1}: {2})", Loc.T("gr.can"), Loc.T("gr.have"), gw.Graffiti.Cans),
                can * 9 / 2, Loc.T("trade.buy"), (Func<string>)(() => BuyCans(5, can * 9 / 2))));
            list.Insert(0, ("can1", string.Format("{0}  ({1}: {2})", Loc.T("gr.can"), Loc.T("gr.have"), gw.Graffiti.Cans),
                can, Loc.T("trade.buy"), (Func<string>)(() => BuyCans(1, can))));
            // One id for each of the two can rows keeps ids aligned with list after both
            // insertions.
            ids.Insert(0, "spray_paint");
            ids.Insert(0, "spray_paint");
            BuyList(x, y, w, h, list, ids, icons);
        }

        /// <summary>Spray cans sell as a count, not as items: count plus price,
        /// cans*9/2 for a pack of five — 10% cheaper.</summary>
        private string BuyCans(int n, int price)
        {
            // Refuses without touching the wallet or the can count.
            if (Wallet.Money < price) return Loc.T("trade.nomoney");
            Wallet.Money -= price;
            gw.Graffiti.AddCans(n);
            return null;
        }

        /// <summary>Vehicles sorted into the game's own classes: the selector
        /// steps through the classes the trader's vehicles fall into.</summary>
        private void VehicleTab(float x, float y, float w, float h)
        {
            Traders tr = items.Traders;
            List<VehicleHash> all = tr.VehiclesOf(tr.Current.Id);
            // Distinct classes in enum order, so the selector always steps through them in the
            // same sequence.
            List<VehicleClass> classes = all.Select(Traders.ClassOf).Distinct().OrderBy(c => c).ToList();
            // A trader with no vehicles shows nothing, not even the selector.
            if (classes.Count == 0) return;
            // Clamped because the stored index may come from a trader with more classes.
            vehicleClassIndex = Math.Max(0, Math.Min(classes.Count - 1, vehicleClassIndex));
            int d = Ui.Selector("trade.vclass", x, y, 420f,40f, string.Format("{0}  ({1})", Game.GetLocalizedString(Vehicle.GetClassDisplayName(classes[vehicleClassIndex])),
                all.Count(v => Traders.ClassOf(v) == classes[vehicleClassIndex])));
            // Wraps around both ends: with 3 classes, index 0 and d = -1 gives (0 - 1 + 3) % 3 =
            // 2. Scroll resets because the row list changes.
            if (d != 0) { vehicleClassIndex = (vehicleClassIndex + d + classes.Count) % classes.Count; tradeScroll = 0; }
            VehicleClass cls = classes[vehicleClassIndex];
            // Rows are cheapest first, keyed by the vehicle's numeric hash so each button key is
            // distinct.
            List<(string, string, int, string, Func<string>)> rows = all.Where(v => Traders.ClassOf(v) == cls).Select(v =>
                ("v" + ((uint)v).ToString(), Traders.VehicleName(v), Traders.VehiclePrice(v), Loc.T("trade.buy"), (Func<string>)(() => tr.BuyVehicle(v)))).OrderBy(r => r.Item3).ToList();
            BuyList(x, y + 52f, w, h - 52f, rows);
        }

        private void BuyList(float x, float y, float w, float h, List<(string key, string name, int price, string verb, Func<string> apply)> rows,
            List<string> iconIds = null, List<(string icon, float ix, float iy, float isz, float alpha)> icons = null)
        {
            // Each row takes 48 pixels, and at least one row shows even when h is under 48; h =
            // 300 gives 6.
            int vis = Math.Max(1, (int)(h / 48f));
            // The balance is read once, so every row this frame is judged against the same amount,
            // even after a purchase.
            Ui.Scroll(ref tradeScroll, rows.Count, vis, i => "buy." + rows[i].key, x, y, w, vis * 48f); int money = Wallet.Money;
            for (int i = 0; i < rows.Count; i++)
            {
                (string key, string name, int price, string verb, Func<string> apply) r = rows[i];
                // Rows outside the window from tradeScroll to tradeScroll + vis are still passed
                // to Ui.Ghost under their button key before being skipped.
                if (i < tradeScroll || i >= tradeScroll + vis) { Ui.Ghost("buy." + r.key); continue; }
                float yy = y + (i - tradeScroll) * 48f;
                Gfx.Rect(x, yy, w, 44f, Theme.Surface);
                // Icons are only queued here; the caller draws them.
                float tx = x + 16f;
                if (iconIds != null && icons != null)
                {
                    // Indexed by row, so iconIds needs at least rows.Count entries.
                    icons.Add((iconIds[i], x + 8f, yy + 4f, 36f, 1f));
                    tx = x + 56f;
                }
                // The name is fitted to the width left over by the price and button columns.
                Gfx.TextMid(Gfx.Fit(r.name, w - 420f, 0.32f), tx, yy + 22f, 0.32f, Theme.Text, Align.Left);
                bool afford = money >= r.price;
                // The price is green when affordable and drawn in the accent colour otherwise.
                Gfx.TextMid(string.Format("${0:N0}", r.price), x + w - 200f, yy + 22f, 0.32f, afford ? new Col(110, 210, 120, 255) : Theme.Accent, Align.Right);
                // The button is disabled when the player cannot afford the row.
                if (Ui.Button("buy." + r.key, x + w - 180f, yy + 4f, 170f, 36f, r.verb, BtnStyle.Primary, afford, 0.28f))
                {
                    string why = r.apply();
                    if (why != null) Toast.Show(r.name, why, Theme.Accent);
                    else
                    {
                        // The purchase sound and green toast play only when the callback returned
                        // null.
                        Gfx.Sound("PURCHASE", "HUD_LIQUOR_STORE_SOUNDSET");
                        Toast.Show(Loc.T("trade.bought"), r.name, new Col(80, 200, 100, 255));
                    }
                }
            }
        }

        private static readonly string[] SkinParts = { "head", "beard", "hair", "torso", "legs", "bag", "shoes", "acc", "under", "armor", "decal", "top" };
        private static readonly Col Water = new Col(12, 24, 38, 255);
        private static readonly Col Land = new Col(44, 50, 61, 255);

        /// <summary>One row of the balance editor; a row without a getter is a section header.</summary>
        private class BalanceRow
        {
            public string Key;
            public string Unit;
            public string Label;
            public int Min;
            public int Max;
            public Func<int> Get;
            public Action<int> Set;
            /// <summary>
            /// A row with no getter is treated as a section header.
            /// </summary>
            public bool Section { get { return Get == null; } }
        }

        private enum EditorTab { General, Skins, Vehicles, Territories }

        /// <summary>The three grids the Extras page opens into.</summary>
        private enum ExtrasKind { Sa, Online, Misc }

        private enum Page
        {
            Home,
            Hub,
            Planning,
            Gangs,
            Settings,
            Inventory,
            Trade,
            Politics,
            Powers,
            Achievements,
            Finale,
            Crew,
            Extras,
            ModSettings,
            ExtrasSa,
            ExtrasOnline,
            ExtrasMisc,
            Market,
            Stash,
            TerrEditor
        }
    }
}

/*
 * Draws the trade-related menu pages: a two-column stash screen, the contraband deal screen, the
 * trader picker cards and the open trader's shop window with sell, buy, weapon and vehicle tabs.
 * Each pane is rebuilt every frame from the current stash, inventory, shipment and trader objects,
 * and button presses call straight into them (Withdraw, Deposit, StartDeal, Call, Sell, SellAll).
 * Item icons are not drawn inline: rows append (id, x, y, size, 1) tuples to a shared list, which
 * DrawTrade draws after every rectangle so icons land on top. Scrolling lists still pass
 * off-screen row ids to Ui.Ghost instead of drawing them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GTA;
using GTA.Native;
using GTA.UI;
using StreetsOfLS.Core;
using StreetsOfLS.Gangs;
using StreetsOfLS.Items;

namespace StreetsOfLS.Ui
{
    public partial class Menu
    {
        /// <summary>
        /// Lays out stash contents on the left and the player's inventory on the right, each
        /// scrolled on its own (stashScroll, stashInvScroll) but with the same visible row count.
        /// Per-row buttons move one unit or the whole stack between the two. Bottom buttons move
        /// everything at once.
        /// </summary>
        private void StashPane(float x, float y, float w, float h, List<(string, float, float, float, float)> icons)
        {
            var st = items.Stash;
            var inv = items.Inv;
            Gfx.Paragraph(Loc.T("keep.note"), x, y, w, 0.26f, Theme.Dim);
            // Splits the width into two columns with a 24-unit gutter; for w = 1252 each column is
            // (1252 - 24) / 2 = 614 wide.
            float half = (w - 24) / 2;
            float top = y + 74;
            Label($"{Loc.T("keep.stash")} ({st.TotalItems})", x, y + 40);
            Label($"{Loc.T("keep.yours")} ({inv.TotalItems})", x + half + 24, y + 40);
            float rowH = 52;
            // The column height leaves 74 units above for the note and labels and 58 below for the
            // bulk buttons. For h = 600, colH = 468 and rows = 9. The Math.Max keeps at least one
            // row even when the pane is shorter than one row.
            float colH = h - 74 - 58;
            int rows = Math.Max(1, (int)(colH / rowH));
            var left = st.Stacks();
            if (left.Count == 0) Gfx.Paragraph(Loc.T("keep.empty"), x, top + 6, half, 0.3f, Theme.Muted);
            // Ui.Scroll gets a function mapping a list index to its row id, matching the "kst."
            // ids the loop below builds.
            Ui.Scroll(ref stashScroll, left.Count, rows, i => "kst." + left[i].Item1.Id, x, top, half, rows * rowH);
            for (int i = 0; i < left.Count; i++)
            {
                var (def, n) = left[i];
                string id = "kst." + def.Id;
                // Rows outside the scroll window are not drawn, but both of their button ids are
                // still passed to Ui.Ghost.
                if (i < stashScroll || i >= stashScroll + rows)
                {
                    Ui.Ghost(id);
                    Ui.Ghost(id + ".all");
                    continue;
                }
                // Rows are placed relative to the first visible index, so the row at stashScroll
                // sits at top.
                float ry = top + (i - stashScroll) * rowH;
                StashRow(def, n, x, ry, half, rowH, icons);
                // The two 116-wide buttons end 10 units inside the column's right edge, beyond
                // where StashRow stops drawing the name and count.
                if (Ui.Button(id, x + half - 250, ry + 6, 116, 36, Loc.T("keep.take1"), BtnStyle.Normal, true, 0.24f)) st.Withdraw(inv, def.Id, 1);
                if (Ui.Button(id + ".all", x + half - 126, ry + 6, 116, 36, Loc.T("keep.takeall") + $" ({n})", BtnStyle.Primary, true, 0.24f)) st.Withdraw(inv, def.Id, n);
            }
            float rx = x + half + 24;
            var right = inv.Stacks();
            if (right.Count == 0) Gfx.Paragraph(Loc.T("trade.nothing"), rx, top + 6, half, 0.3f, Theme.Muted);
            Ui.Scroll(ref stashInvScroll, right.Count, rows, i => "kin." + right[i].Item.Id, rx, top, half, rows * rowH);
            for (int i = 0; i < right.Count; i++)
            {
                var (def, n) = right[i];
                string id = "kin." + def.Id;
                // The inventory column repeats the stash column's scroll and ghost rules under
                // "kin." ids, but deposits into the stash instead of withdrawing.
                if (i < stashInvScroll || i >= stashInvScroll + rows)
                {
                    Ui.Ghost(id);
                    Ui.Ghost(id + ".all");
                    continue;
                }
                float ry = top + (i - stashInvScroll) * rowH;
                StashRow(def, n, rx, ry, half, rowH, icons);
                if (Ui.Button(id, rx + half - 250, ry + 6, 116, 36, Loc.T("keep.give1"), BtnStyle.Normal, true, 0.24f)) st.Deposit(inv, def.Id, 1);
                if (Ui.Button(id + ".all", rx + half - 126, ry + 6, 116, 36, Loc.T("keep.giveall") + $" ({n})", BtnStyle.Primary, true, 0.24f)) st.Deposit(inv, def.Id, n);
            }
            float btnY = y + h - 46;
            // Enabled only while the stash has stacks. The toast shows the count WithdrawAll
            // returns rather than one computed here.
            if (Ui.Button("keep.takeeverything", x, btnY, half, 44, Loc.T("keep.takeeverything"), BtnStyle.Normal, left.Count > 0, 0.3f))
            {
                int n = st.WithdrawAll(inv);
                Toast.Show(Loc.T("keep.title"), $"{Loc.T("keep.taken")}: {n}", Theme.Accent);
            }
            // Enabled only while the inventory has stacks, reporting the count DepositAll returns.
            if (Ui.Button("keep.giveeverything", rx, btnY, half, 44, Loc.T("keep.giveeverything"), BtnStyle.Primary, right.Count > 0, 0.3f))
            {
                int n = st.DepositAll(inv);
                Toast.Show(Loc.T("keep.title"), $"{Loc.T("keep.given")}: {n}", Theme.Accent);
            }
        }

        /// <summary>
        /// Draws one row: a background shortened by 4 units to leave a gap between rows, a 4-wide
        /// rarity stripe, the icon queued at 40 units, the rarity-coloured name, and the count.
        /// </summary>
        private static void StashRow(ItemDef def, int n, float x, float ry, float w, float rowH, List<(string, float, float, float, float)> icons)
        {
            Gfx.Rect(x, ry, w, rowH - 4, Theme.Surface);
            Gfx.Rect(x, ry, 4, rowH - 4, ItemCatalog.Color(def.Rarity));
            icons.Add((def.Id, x + 10, ry + 4, 40, 1));
            // The name is fitted to w - 340 so it cannot run under the count at w - 262 or the
            // buttons from w - 250.
            Gfx.TextMid(Gfx.Fit(def.Name, w - 340, 0.28f), x + 60, ry + (rowH - 4) / 2, 0.28f, ItemCatalog.Color(def.Rarity), Align.Left);
            Gfx.TextMid("x" + n, x + w - 262, ry + (rowH - 4) / 2, 0.26f, Theme.Muted, Align.Right);
        }

        // ---------- Deal (shipments and payouts) ----------
        private void DealPane(float x, float y, float w, float h)
        {
            // The pane draws nothing when no shipment object exists.
            var s = Ships;
            if (s == null) return;
            int contraband = s.ContrabandUnits, value = s.LoadValue, qty = s.LoadUnits;
            float cy = y;
            cy += Gfx.Paragraph(Loc.T("deal.desc"), x, cy, w, 0.28f, Theme.Muted) + 16;

            // A deal needs at least 101 contraband units; with exactly 100 the count turns to the
            // accent colour and only the "need" line follows.
            bool ready = contraband >= 101;
            Gfx.Text($"{Loc.T("deal.have")}: {contraband} {Loc.T("deal.units")}", x, cy, 0.36f, ready ? Theme.Text : Theme.Accent);
            cy += 40;
            if (ready)
            {
                // The load line shows how many units will ship against a displayed ceiling of 600,
                // along with their value.
                Gfx.Text($"{Loc.T("deal.load")}: {qty} / {600} {Loc.T("deal.units")}  (${value:N0})", x, cy, 0.3f, Theme.Text);
                cy += 36;
            }
            if (!ready)
            {
                Gfx.Text(Loc.T("deal.need"), x, cy, 0.3f, Theme.Accent);
                return;
            }
            // Truck type and chaser count both come from the load quantity; the truck name is a
            // localisation key built from TruckFor's result.
            string veh = Loc.T("deal.truck." + Shipments.TruckFor(qty));
            Gfx.Text($"{Loc.T("deal.vehicle")}: {veh}    {Loc.T("deal.chasers")}: {Shipments.ChasersFor(qty)}", x, cy, 0.3f, Theme.Text);
            cy += 36;
            // Shows the shipment payout next to the plain load value so the two can be compared.
            Gfx.Text($"{Loc.T("deal.pay")}: ${Shipments.Payout(value):N0}  ({Loc.T("deal.instead")} ${value:N0})", x, cy, 0.34f, new Col(110, 210, 120, 255));
            cy += 56;
            // While a deal is running the trader cards are hidden, so no second deal can be
            // started from here.
            if (s.DealActive)
            {
                Gfx.Text(Loc.T("deal.busy"), x, cy, 0.32f, Theme.Accent);
                return;
            }
            Label(Loc.T("deal.pick"), x, cy); cy += 34;
            // The cards share the width with a 16-unit gap between each two. For example, five
            // cards in w = 1252 give cardW = (1252 - 4 × 16) / 5 = 237.6.
            float cardW = (w - 16 * (Traders.All.Length - 1)) / Traders.All.Length;
            for (int i = 0; i < Traders.All.Length; i++)
            {
                var def = Traders.All[i];
                float dx = x + i * (cardW + 16);
                // CantDeal returns a reason string when this trader cannot take the deal, or null
                // when it can. The reason replaces the button label and disables it.
                var block = s.CantDeal(def);
                Gfx.Rect(dx, cy, cardW, 150, Theme.Surface);
                Gfx.Text(Gfx.Fit(def.Name, cardW - 24, 0.3f), dx + 12, cy + 14, 0.3f, Theme.Text);
                Gfx.Text($"{Loc.T("trade.relations")}: {items.Traders.Rep(def.Id):0}%", dx + 12, cy + 50, 0.26f, Theme.Muted);
                if (Ui.Button("deal.go." + def.Id, dx + 12, cy + 92, cardW - 24, 44, block ?? Loc.T("deal.go"), BtnStyle.Danger, block == null, 0.26f))
                {
                    // StartDeal follows the same convention: null means the deal started and the
                    // menu closes, any text is shown as a toast and the menu stays open.
                    string why = s.StartDeal(def);
                    if (why != null) Toast.Show(Loc.T("deal.title"), why, Theme.Accent);
                    else Close();
                }
            }
        }

        // ---------- Traders ----------
        public void OpenTrade()
        {
            // Prepares the menu to open on the trade page with the first tab, no scroll and
            // neutral haggle, and clears focus so no leftover focused button carries over.
            wantOpen = true;
            page = Page.Trade;
            inventoryDirect = true;
            tradeTab = 0;
            tradeScroll = 0;
            haggle = 0;
            Ui.ResetFocus();
            Gfx.Sound("SELECT", "HUD_FRONTEND_DEFAULT_SOUNDSET");
        }

        /// <summary>
        /// Draws one card per trader with portrait, relationship bar, trade volume, weapon and
        /// vehicle unlock state, and a call button.
        /// </summary>
        private void TraderCards(float x, float y, float w, float h)
        {
            var traders = items.Traders;
            Tutorial.Saw("traders");
            // Uses the same width split as the deal cards, a 16-unit gap between neighbours.
            float cardW = (w - 16 * (Traders.All.Length - 1)) / Traders.All.Length;
            // Cards never grow taller than 430 even if the area allows; the call button is
            // anchored to the card's bottom.
            float cardH = Math.Min(h, 430);
            for (int i = 0; i < Traders.All.Length; i++)
            {
                var def = Traders.All[i];
                float dx = x + i * (cardW + 16);
                Gfx.Rect(dx, y, cardW, cardH, Theme.Surface);
                // The top stripe is green for the trader already called (Current) and
                // accent-coloured for the others.
                bool at = traders.Current == def;
                Gfx.Rect(dx, y, cardW, 4, at ? new Col(80, 200, 100, 255) : Theme.Accent.WithAlpha(150));

                // Big centred portrait.
                float pic = Math.Min(140, cardW - 40);
                // The portrait is at most 140 square and shrinks to leave 20 units on each side of
                // narrow cards, centred horizontally.
                float px = dx + (cardW - pic) / 2;
                float py = y + 18;
                Gfx.Rect(px, py, pic, pic, new Col(18, 21, 28, 255));
                var portrait = Portraits.Get(def.Id, def.Model, null);
                if (portrait != null) Gfx.Sprite(portrait, portrait, px, py, pic, pic);
                else Gfx.TextMid("?", px + pic / 2, py + pic / 2, 0.8f, Theme.Dim, Align.Center, 4);
                float cy = py + pic + 12;

                cy += Gfx.Paragraph(def.Name, dx + 14, cy, cardW - 28, 0.42f, Theme.Text, 4) + 6;
                float rep = traders.Rep(def.Id);
                Gfx.Text($"{Loc.T("trade.relations")}: {rep:0}%", dx + 14, cy, 0.26f, Theme.Muted);
                cy += 22;
                RepBar(dx + 14, cy, cardW - 28, rep);
                cy += 20;
                Gfx.Text($"{Loc.T("trade.volume")}: ${traders.Volume(def.Id):N0}", dx + 14, cy, 0.26f, Theme.Muted);
                cy += 24;
                // Each purchase category shows "open" once unlocked, otherwise the relationship
                // percentage from settings needed to unlock it.
                Gfx.Paragraph(
                    $"{Loc.T("trade.weapons")}: " + (traders.CanBuyWeapons(def.Id) ? Loc.T("trade.open") : $"{gw.S.TraderWeaponRep}%") +
                    $"   {Loc.T("trade.vehicles")}: " + (traders.CanBuyVehicles(def.Id) ? Loc.T("trade.open") : $"{gw.S.TraderVehicleRep}%"),
                    dx + 14, cy, cardW - 28, 0.24f, Theme.Dim);

                // The button is enabled only when this trader is not already coming and CantCall
                // gives no reason; in that case it calls the trader and closes the menu.
                string block = traders.CantCall(def);
                string label = at ? Loc.T("trade.onway") : block ?? Loc.T("trade.call");
                if (Ui.Button("trader.call." + def.Id, dx + 14, y + cardH - 54, cardW - 28, 40, label,
                    at || block != null ? BtnStyle.Normal : BtnStyle.Primary, !at && block == null, 0.28f))
                {
                    traders.Call(def);
                    Close();
                }
            }
        }

        /// <summary>
        /// Draws relationship 0–100 as a bar: grey below 50, green from 50, orange from 90. With w
        /// = 360 and rep = 75 the fill is 270 wide and green.
        /// </summary>
        private static void RepBar(float x, float y, float w, float rep)
        {
            Gfx.Rect(x, y, w, 8, Theme.Off);
            Gfx.Rect(x, y, w * rep / 100, 8, rep >= 90 ? new Col(255, 140, 30, 255) : rep >= 50 ? new Col(80, 200, 100, 255) : new Col(160, 166, 178, 255));
            // Tick marks sit at the 50% and 90% colour thresholds, centred by the -1 offset on
            // their 2-unit width.
            Gfx.Rect(x + w * 0.50f - 1, y - 3, 2, 14, Theme.Text.WithAlpha(160));
            Gfx.Rect(x + w * 0.90f - 1, y - 3, 2, 14, Theme.Text.WithAlpha(160));
        }

        /// <summary>
        /// Draws the shop window for the trader who has arrived, with a header, four tabs and the
        /// active tab's content.
        /// </summary>
        private void DrawTrade(float slide)
        {
            var t = items.Traders;
            var def = t.Current;
            // The window closes itself as soon as there is no current trader or the trader is no
            // longer in the Here state.
            if (def == null || t.State != TraderState.Here)
            {
                Close();
                return;
            }
            float w = 1320, h = 880;
            float x = (Gfx.VW - w) / 2f, y = 100 + slide;
            Panel(x, y, w, h);
            var icons = new List<(string, float, float, float, float)>();

            float logo = LogoH;
            Gfx.Rect(x + 34, y + 26, logo, logo, new Col(18, 21, 28, 255));
            // A remote trader gets no portrait, only the dark placeholder square.
            var portrait = t.Remote ? null : Portraits.Get(def.Id, def.Model, null);
            if (portrait != null) Gfx.Sprite(portrait, portrait, x + 34, y + 26, logo, logo);
            Gfx.Text(def.Name, x + 34 + logo + 20, y + 22, 0.72f, Theme.Text, Align.Left, 4);
            float rep = t.Rep(def.Id);
            Gfx.Text($"{Loc.T("trade.relations")}: {rep:0.0}%   {Loc.T("trade.volume")}: ${t.Volume(def.Id):N0}", x + 34 + logo + 22, y + 76, 0.28f, Theme.Muted);
            RepBar(x + 34 + logo + 22, y + 104, 360, rep);
            Gfx.Text($"${Wallet.Money:N0}", x + w - 34, y + 30, 0.6f, new Col(110, 210, 120, 255), Align.Right, 4);
            Gfx.Text("ESC  " + Loc.T("inv.close"), x + w - 34, y + 84, 0.26f, Theme.Dim, Align.Right);

            string[] tabs = { Loc.T("trade.sell"), Loc.T("trade.buyrp"), Loc.T("trade.weapons"), Loc.T("trade.vehicles") };
            // Selling is always available. Buying and both purchase categories need the trader in
            // person, and weapons and vehicles also need the relationship unlock.
            bool[] tabOn = { true, !t.Remote, !t.Remote && t.CanBuyWeapons(def.Id), !t.Remote && t.CanBuyVehicles(def.Id) };
            // A remote trader forces the sell tab even if another tab was chosen earlier.
            if (t.Remote) tradeTab = 0;
            float ty = y + 140;
            float tabW = 200;
            for (int i = 0; i < tabs.Length; i++)
            {
                // A locked tab appends its unlock percentage, but only when the trader is present.
                // Only tabs 2 and 3 can reach this, so index 2 picks the weapon threshold and 3
                // the vehicle one.
                string tl = tabOn[i] || t.Remote ? tabs[i] : $"{tabs[i]}  ({(i == 2 ? gw.S.TraderWeaponRep : gw.S.TraderVehicleRep)}%)";
                // Changing tab resets the scroll and clears the sell selection so the new tab
                // starts clean.
                if (Ui.Button("trade.tab." + i, x + 34 + i * (tabW + 8), ty, tabW, 38, tl,
                    tradeTab == i ? BtnStyle.Primary : BtnStyle.Tab, tabOn[i], 0.28f)) { tradeTab = i; tradeScroll = 0; tradeSelected = null; }
            }
            float ay = ty + 54;
            // The content area runs from below the tabs to 34 units above the panel's bottom.
            float ah = y + h - 34 - ay;
            switch (tradeTab)
            {
                case 0: SellTab(x + 34, ay, 1252, ah, icons); break;
                case 1: BuyRpTab(x + 34, ay, 1252, ah, icons); break;
                // Builds weapon rows with id "w" plus the hash value. A weapon the player already
                // owns is sold as ammo at a fifth of its price, never below 50; a 1,000 weapon
                // becomes 200 and a 100 weapon 50. Rows are ordered by the price shown.
                case 2: BuyList(x + 34, ay, 1252, ah,
                    t.WeaponsOf(def.Id).Select(wp => ($"w{(uint)wp}", Traders.WeaponName(wp),
                        PlayerHasWeapon(wp) ? Math.Max(50, Traders.WeaponPrice(wp) / 5) : Traders.WeaponPrice(wp),
                        PlayerHasWeapon(wp) ? Loc.T("trade.ammo") : Loc.T("trade.buy"), (Func<string>)(() => t.BuyWeapon(wp)))).OrderBy(r => r.Item3).ToList(), null, null); break;
                case 3: VehicleTab(x + 34, ay, 1252, ah); break;
            }
            // Icons queued by the tabs are drawn last so they cover the rectangles drawn before
            // them.
            foreach (var i in icons) Icons.Draw(i.Item1, i.Item2, i.Item3, i.Item4, i.Item5);
        }

        /// <summary>
        /// Queries the game whether the player's ped has this weapon; the false argument leaves out
        /// weapons held only in the weapon wheel's all-weapons check.
        /// </summary>
        private static bool PlayerHasWeapon(WeaponHash w)
        {
            return Function.Call<bool>(Hash.HAS_PED_GOT_WEAPON, Game.Player.Character, w, false);
        }

        /// <summary>
        /// Shows the inventory as a selectable list with a 420-wide detail panel on the right for
        /// haggling and selling the picked item.
        /// </summary>
        private void SellTab(float x, float y, float w, float h, List<(string, float, float, float, float)> icons)
        {
            var t = items.Traders;
            var stacks = items.Inv.Stacks();
            // For w = 1252 the list is 1252 - 444 = 808 wide and the panel starts 832 units in,
            // leaving a 24-unit gap.
            float rx = x + w - 420;
            float rw = w - 420 - 24;
            // With an empty inventory only the notice is drawn; the detail panel and bulk button
            // are skipped.
            if (stacks.Count == 0) { Gfx.Paragraph(Loc.T("trade.nothing"), x, y + 10, rw, 0.32f, Theme.Muted); return; }
            const float rowH = 52;
            int visible = Math.Max(1, (int)(h / rowH));
            Ui.Scroll(ref tradeScroll, stacks.Count, visible, i => "sell." + stacks[i].Item.Id, x, y, rw, visible * rowH);
            for (int n = 0; n < stacks.Count; n++)
            {
                var (def, count) = stacks[n];
                string id = "sell." + def.Id;
                // Off-screen rows are ghosted and skipped, as in the stash columns.
                if (n < tradeScroll || n >= tradeScroll + visible) { Ui.Ghost(id); continue; }
                float ry = y + (n - tradeScroll) * rowH;
                bool r = Ui.Reg(id, x, ry, rw, 48);
                bool pick = tradeSelected == def.Id;
                // The row highlight eases towards full when the row is focused, hovered or
                // selected, and back to none otherwise.
                float a = Ui.Anim(id, (Ui.Focused(id) || r || pick) ? 1 : 0, 14f);
                var rc = ItemCatalog.Color(def.Rarity);
                Gfx.Rect(x, ry, rw, 48, Col.Lerp(Theme.Surface, Theme.SurfaceHi, a));
                Gfx.Rect(x, ry, 4, 48, rc);
                icons.Add((def.Id, x + 12, ry + 4, 40, 1));
                Gfx.TextMid(Gfx.Fit(def.Name, rw - 260, 0.32f), x + 62, ry + 24, 0.32f, rc, Align.Left);
                Gfx.TextMid($"x{count}", x + rw - 150, ry + 24, 0.3f, Theme.Muted, Align.Right);
                Gfx.TextMid($"${def.Price:N0}", x + rw - 14, ry + 24, 0.3f, new Col(110, 210, 120, 255), Align.Right);
                // Picking a row resets haggle to 0, so an offset set for one item does not carry
                // over to the next.
                if (Ui.Activated(id, r)) { tradeSelected = def.Id; haggle = 0; Gfx.Sound("NAV_UP_DOWN", "HUD_FRONTEND_DEFAULT_SOUNDSET"); }
            }

            Gfx.Rect(rx, y, 420, h, Theme.Surface);
            var picked = ItemCatalog.Get(tradeSelected);
            int have = picked != null ? items.Inv.Count(picked.Id) : 0;
            // With no pick, or a picked item no longer in the inventory, the panel shows a prompt
            // and still offers bulk selling at the current haggle multiplier.
            if (picked == null || have == 0)
            {
                Gfx.Paragraph(Loc.T("trade.pick"), rx + 20, y + 20, 380, 0.3f, Theme.Muted);
                BulkButton(rx + 20, y + h - 60, 380, 1 + haggle / 100f);
                return;
            }
            var rc2 = ItemCatalog.Color(picked.Rarity);
            icons.Add((picked.Id, rx + 155, y + 18, 110, 1));
            float ny = y + 140;
            ny += Gfx.Paragraph(picked.Name, rx + 20, ny, 380, 0.5f, rc2, 4) + 8;
            Gfx.Text($"{Loc.T("trade.base")}: ${picked.Price:N0}   {Loc.T("inv.count")}: {have}", rx + 20, ny, 0.28f, Theme.Muted);
            ny += 40;

            int maxOff = gw.S.TraderHaggleMax;
            Label(Loc.T("trade.haggle"), rx + 20, ny);
            ny += 26;
            // Haggle is a whole percentage within plus or minus TraderHaggleMax; positive asks for
            // more, negative gives a discount.
            Ui.Slider("trade.haggle", rx + 20, ny, 380, 22, ref haggle, -maxOff, maxOff, haggle >= 0 ? Theme.Accent : new Col(80, 200, 100, 255));
            ny += 32;
            // At zero or below the deal is shown as certain. Above zero the shown chance drops
            // linearly to 15% at the maximum; with haggle equal to maxOff it is (1 - 0.85) × 100 =
            // 15%. Math.Max keeps a zero maximum from dividing by zero.
            string odds = haggle <= 0 ? Loc.T("trade.always") : $"{Loc.T("trade.chance")} {Math.Round((1 - (double)haggle / Math.Max(1, maxOff) * 0.85) * 100)}%";
            Gfx.Text($"{(haggle > 0 ? "+" : "")}{haggle}%   {odds}", rx + 20, ny, 0.28f, haggle > 0 ? Theme.Accent : new Col(80, 200, 100, 255));
            ny += 24;
            if (haggle > 0) Gfx.Paragraph(Loc.T("trade.risk"), rx + 20, ny, 380, 0.24f, Theme.Dim);
            else if (haggle < 0) Gfx.Paragraph(Loc.T("trade.discount"), rx + 20, ny, 380, 0.24f, Theme.Dim);

            // The haggle percentage becomes a price multiplier: an item priced 200 at +10% shows
            // 200 × 1.1 = 220.
            float m = 1 + haggle / 100f;
            int sell1 = (int)Math.Round(picked.Price * m);
            // MassSellCount decides how many units "sell all" offers; at zero the label reads
            // "keep one" and the button is disabled.
            int all = t.MassSellCount(picked);
            float bty = y + h - 164;
            if (Ui.Button("trade.sell1", rx + 20, bty, 380, 44, $"{Loc.T("trade.sell1")}  ${sell1:N0}", BtnStyle.Primary, true, 0.32f)) DoSell(picked, 1);
            string sellAllLabel = all > 0 ? $"{Loc.T("trade.sellall")} ({all})  ${(int)Math.Round(picked.Price * all * m):N0}" : Loc.T("trade.keepone");
            if (Ui.Button("trade.sellall", rx + 20, bty + 52, 380, 44, sellAllLabel, BtnStyle.Normal, all > 0, 0.30f)) DoSell(picked, all);
            BulkButton(rx + 20, bty + 104, 380, m);
        }

        /// <summary>
        /// Offers to sell the trader's bulk lot in one press, labelled with its total units and
        /// gross value scaled by multiplier k. Disabled when the lot is empty.
        /// </summary>
        private void BulkButton(float x, float y, float w, float k)
        {
            var lot = items.Traders.BulkLot();
            int units = lot.Sum(l => l.Item2);
            // The gross is rounded once on the whole lot, not per item.
            int gross = (int)Math.Round(lot.Sum(l => l.Item1.Price * l.Item2) * k);
            bool on = units > 0;
            if (!Ui.Button("trade.bulk", x, y, w, 44,
                on ? $"{Loc.T("trade.bulk")} ({units})  ${gross:N0}" : Loc.T("trade.bulk"),
                BtnStyle.Danger, on, 0.30f)) return;
            // SellAll receives the haggle as a fraction and returns an error string or null, plus
            // the money earned and whether the sale made the player wanted.
            string err = items.Traders.SellAll(haggle / 100f, out bool wanted, out int money);
            // If the player became wanted the menu closes at once and no toast is shown.
            if (wanted) { Close(); return; }
            if (err != null) Toast.Show(Loc.T("trade.bulk"), err, Theme.Accent);
            else { Gfx.Sound("PURCHASE", "HUD_LIQUOR_STORE_SOUNDSET"); Toast.Show(Loc.T("trade.bulk"), $"+${money:N0}", new Col(80, 200, 100, 255)); }
        }

        /// <summary>
        /// Sells count units of one item at the current haggle. A wanted result closes the menu, an
        /// error appears as a toast, success only plays the purchase sound.
        /// </summary>
        private void DoSell(ItemDef d, int count)
        {
            string err = items.Traders.Sell(d, count, haggle / 100f, out bool wanted);
            if (wanted) { Close(); return; }
            if (err != null) Toast.Show(d.Name, err, Theme.Accent);
            else Gfx.Sound("PURCHASE", "HUD_LIQUOR_STORE_SOUNDSET");
        }
    }
}

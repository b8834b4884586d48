/*
 * Owns the item subsystems (inventory, stash, drops, traders, roleplay runner and guitar), passes
 * the inventory and settings into drops and traders, and drives them all through Init, Tick, Reset
 * and Shutdown. Tick also tracks death so that losses happen once per death, not on every tick
 * spent dead. Reset differs from Shutdown only in that it also clears the inventory and stash.
 */
using System;
using GTA;
using StreetsOfLS.Core;
using StreetsOfLS.Gangs;
using StreetsOfLS.Ui;

namespace StreetsOfLS.Items
{
    public class ItemsFeature
    {
        private readonly Func<Settings> settings;
        public Inventory Inv { get; } = new Inventory();
        public Stash Stash { get; } = new Stash();
        public Drops Drops { get; }
        public Traders Traders { get; }
        public RpRunner Rp { get; } = new RpRunner();
        public GuitarPlayer Guitar { get; } = new GuitarPlayer();

        public ItemsFeature(Func<Settings> settings)
        {
            this.settings = settings;
            Drops = new Drops(Inv, settings);
            Traders = new Traders(Inv, settings);
        }

        public void Init()
        {
            // The catalog is loaded before the inventory and stash load.
            ItemCatalog.Load();
            Inv.Load();
            Stash.Load();
        }

        public void Tick()
        {
            var player = Game.Player.Character;
            // Runs before the other subsystems tick, so a death is handled in the same tick it is
            // first seen.
            LoseOnDeath(player);
            Drops.Tick(player);
            Guitar.Tick(Rp.PlayingInstrument);
            Rp.Tick();
            Traders.Tick();
        }

        private void LoseOnDeath(Ped player)
        {
            bool dead = player != null && player.Exists() && player.IsDead;
            // Strip weapons on death if the setting is on.
            if (dead && !wasDead)
            {
                // A null settings object counts as the option being off. The option is read only
                // at the moment of death.
                bool strip = settings()?.LoseWeaponsOnDeath ?? false;
                if (strip) stripWeapons = true;
            }
            // Weapons are removed only once the player is alive again. The flag therefore survives
            // the whole dead period and is cleared when the removal happens.
            if (!dead && stripWeapons && player != null && player.Exists())
            {
                stripWeapons = false;
                player.Weapons.RemoveAll();
                Toast.Show(Loc.T("set.loseweapons"), Loc.T("inv.weaponslost"), Theme.Accent);
                Log.Write("Died: weapons lost (setting on).");
            }

            // Inventory: lost only when the difficulty says so, on the rising edge.
            if (dead && !wasDead && Difficulty.LoseInventoryOnDeath && Inv.TotalItems > 0)
            {
                // Counted before Clear so the toast and log can report how many items were lost.
                int lost = Inv.TotalItems;
                Inv.Clear();
                Stats.Add("inventorylost", 1);
                Toast.Show(Loc.T("inv.lost"), lost + " " + Loc.T("inv.lost.items"), Theme.Accent, Loc.T("inv.lost.note"));
                Log.Write($"Died: {lost} inventory items lost ({Difficulty.Current}).");
            }
            // Updated last, so both rising-edge checks above compare against the previous tick's
            // state.
            wasDead = dead;
        }
        private bool wasDead;
        private bool stripWeapons;

        public void Reset()
        {
            Traders.Dismiss(false);
            Portraits.ReleaseAll();
            Guitar.Shutdown();
            Rp.Shutdown();
            Drops.Clear();
            Inv.Clear();
            Stash.Clear();
        }

        public void Shutdown()
        {
            Traders.Dismiss(false);
            Portraits.ReleaseAll();
            Guitar.Shutdown();
            Rp.Shutdown();
            Drops.Clear();
        }
    }
}

using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using StreetsOfLS.Core;
using StreetsOfLS.Gangs;
using StreetsOfLS.Items;
using StreetsOfLS.Jobs;
using StreetsOfLS.Property;
using StreetsOfLS.Ui;

namespace StreetsOfLS
{
    /// <summary>
    /// The script entry point. It runs once per AppDomain, builds every feature once the player ped
    /// exists, and routes keyboard and pad input to them.
    /// </summary>
    public class Main : Script
    {
        private ItemsFeature items;
        private GangPowers powers;
        private Shipments ships;
        private SideJobs jobs;
        private RealEstate estate;
        private readonly GangWar gangWar = new GangWar();
        private Ui.Menu menu;
        private bool ready;
        private float pauseGuardUntil;
        private float fireGuardUntil;
        private const string InstanceKey = "EMPIRE.SinglePlayerOverhaul.Instance";
        private Keys menuKey = Keys.F3;
        private Keys inventoryKey = Keys.I;
        private Keys unloadKey = Keys.G;
        private Keys possessKey = Keys.J;
        private Keys graffitiKey = Keys.K;

        public Main()
        {
            // 0 ticks every frame. The disable-control calls last only one frame, so they must
            // repeat every frame.
            Interval = 0;
            string self = typeof(Main).Assembly.Location;
            // The key holds the path of the first copy loaded in this AppDomain. A reload of that
            // same file passes. The comparison ignores case because Windows paths do.
            string held = AppDomain.CurrentDomain.GetData(InstanceKey) as string;
            if (held != null && !string.Equals(held, self, StringComparison.OrdinalIgnoreCase))
            {
                // Another copy is already running: stay off instead of doubling every menu,
                // F3, the mod bar and the pause block. Tell the player once where they are.
                Log.Write("A second copy of EMPIRE was found and stays off: " + self
                    + " (the running copy is " + held + "). Delete one of them.");
                // The notice waits until the player ped exists, and the flag keeps it to a single
                // show.
                bool told = false;
                Tick += (s, e) =>
                {
                    if (told || Game.Player.Character == null || !Game.Player.Character.Exists()) return;
                    told = true;
                    Notification.Show("~r~EMPIRE~s~: " + Loc.T("dup.copy") + "~n~"
                        + Path.GetFileName(Path.GetDirectoryName(self)) + "/"
                        + Path.GetFileName(self));
                };
                // Returning here leaves OnTick and OnKeyDown unsubscribed, so this copy only ever
                // shows the one notice.
                return;
            }
            // Recorded only after the duplicate check, so any copy that loads later finds this
            // path and stays off.
            AppDomain.CurrentDomain.SetData(InstanceKey, self);
            Log.Environment(Ui.Menu.Version);
            Tick += OnTick;
            KeyDown += OnKeyDown;
            Aborted += (s, e) =>
            {
                // Every feature field is null until Startup has run, so shutting down before then
                // would throw.
                if (ready)
                {
                    LiveStream.Stop(true);
                    StreamCamera.Stop();
                    jobs.Shutdown();
                    estate.Shutdown();
                    powers.Shutdown();
                    ships.Shutdown();
                    gangWar.Shutdown();
                    items.Shutdown();
                    Stats.Save();
                }
            };
        }

        private int errors;

        private void OnTick(object sender, EventArgs e)
        {
            try { TickBody(); }
            catch (Exception ex)
            {
                Log.Write("Error (kept running): " + ex);
                // Always release the menu's input block on a throw.
                if ((errors++) % 50 == 0)
                    Ui.Toast.Show("EMPIRE", Loc.T("err.title"), Ui.Theme.Accent,
                        ex.GetType().Name + ": " + ex.Message);
                Ui.Ui.Blocked = false;
                Ui.Gfx.Opacity = 1f;
            }
        }

        private void TickBody()
        {
            if (!ready)
            {
                if (!Game.Player.Character.Exists()) return;
                Startup();
            }
            // The UI clock and the frame start come before anything draws, and pad input is read
            // before the features tick.
            Ui.Ui.Tick(Game.LastFrameTime);
            Stats.Tick(Game.LastFrameTime);
            Gfx.BeginFrame();
            PadTick();
            // The pad pips must yield the frame to Hide HUD like every other overlay
            Gfx.HudHidden = gangWar.S.HideHud && !menu.Visible;
            Resume.Tick(!gangWar.S.ResumeOff);
            gangWar.Tick(Game.LastFrameTime);
            // Skipped while the menu is open.
            if (!menu.IsOpen) gangWar.CheckFromZero();
            items.Tick();
            LogCounters();
            powers.Tick();
            ships.Tick();
            jobs.Tick();
            estate.Tick();
            Ui.Tutorial.Tick(gangWar, menu.IsOpen);
            StreamCamera.Tick(gangWar.S);
            // keep the stream feature's possess key in sync with the menu setting
            LiveStream.Key = gangWar.S.PossessKey ?? "J";
            LiveStream.Tick(gangWar);
            // The site takes the whole frame: pause stays blocked and no HUD, prompt or menu is
            // drawn.
            if (Dynasty8Site.Active)
            {
                Dynasty8Site.Tick();
                BlockPause();
                return;
            }
            // Keep firing blocked while the menu is open and for a short grace period after.
            if (menu.Visible) fireGuardUntil = Ui.Ui.Time + 0.5f;
            if (Ui.Ui.Time < fireGuardUntil) BlockAttack();
            if (menu.Visible)
            {
                BlockGameInput();
                menu.Draw();
                return;
            }
            // Hide HUD: own pieces off, native HUD and radar off
            if (gangWar.S.HideHud)
            {
                if (Ui.Ui.Time < pauseGuardUntil) BlockPause();
                Function.Call(Hash.HIDE_HUD_AND_RADAR_THIS_FRAME);
                Function.Call((Hash)0x25F87B30C382FCA7);
                StreamCamera.Draw();
                LiveStream.Draw();
                return;
            }
            StreamCamera.Draw();
            LiveStream.Draw();
            if (Ui.Ui.Time < pauseGuardUntil) BlockPause();
            if (gangWar.Enabled && !estate.Inside) Ui.GangHud.Draw(gangWar);
            // Only one hint line shows. The estate outranks powers, then shipments, then the
            // street.
            if (estate.Hint != null)
                Ui.GangHud.HintLine(estate.Hint);
            else if (powers.Hint != null)
                Ui.GangHud.HintLine(powers.Hint);
            else if (ships.Hint != null)
                Ui.GangHud.HintLine(ships.Hint);
            else if (gangWar.Street.Hint != null)
                Ui.GangHud.HintLine(gangWar.Street.Hint);
            if (gangWar.Street.Subtitle != null)
                Gfx.Text(gangWar.Street.Subtitle, Gfx.VW / 2f, 940f, 0.42f, Ui.Theme.Text,
                    Align.Center, shadow: true);
            // Only one of these prompts shows. The jobs prompt below is a separate chain and can
            // appear alongside it.
            if (estate.Prompt != null)
                Ui.GangHud.KeyPrompt(estate.PromptKey, estate.Prompt);
            else if (powers.Prompt != null)
                Ui.GangHud.KeyPrompt("E", powers.Prompt);
            else if (gangWar.Enabled && !estate.Inside && gangWar.Graffiti.Prompt != null)
                Ui.GangHud.KeyPrompt(gangWar.S.GraffitiKey, gangWar.Graffiti.Prompt);
            jobs.Draw();
            if (jobs.Prompt != null)
                Ui.GangHud.KeyPrompt("TAB", jobs.Prompt);
            else if (jobs.RecruitPrompt != null)
                Ui.GangHud.KeyPrompt("E", jobs.RecruitPrompt);
            if (jobs.NitroText != null)
                Gfx.Text(jobs.NitroText, Gfx.VW - 40f, 750f, 0.30f, new Col(80, 200, 255), Align.Right);
            Ui.Toast.Draw();
            Ui.Tutorial.Draw(gangWar);
            // Fresh pickups
            Ui.PickupLog.Draw();
            // "E to trade" when standing at a trader spot
            if (items.Traders.PromptVisible) Ui.GangHud.KeyPrompt("E", Loc.T("trade.prompt"));
            // "E - market" near the city market and "E - see my goods" at a gang base
            else if (gangWar.Enabled && gangWar.Ai.MarketPrompt && !menu.IsOpen)
                Ui.GangHud.KeyPrompt("E", Loc.T("mk.prompt"));
            else if (gangWar.Enabled && gangWar.Ai.KeeperPrompt && !menu.IsOpen)
                Ui.GangHud.KeyPrompt("E", Loc.T("keep.prompt"));
            items.Guitar.DrawHud();
            // RP work-session bonus on its own line
            string rpBuff = items.Rp.BuffText;
            if (rpBuff != null)
                Gfx.Text(rpBuff, Gfx.VW - 40f, 200f - 52f, 0.34f,
                    new Col(120, 200, 255), Align.Right);
        }

        private float nextCounters;

        // Entity counters for the long-session log, so a crash report shows
        // whether ped/prop/blip budgets were running out
        private void LogCounters()
        {
            // nextCounters starts at 0, so the first call logs at once and later calls log every
            // 120 s.
            if (Ui.Ui.Time < nextCounters) return;
            nextCounters = Ui.Ui.Time + 120f;
            int peds = World.GetAllPeds().Length;
            int deadPeds = World.GetAllPeds().Count(p => p.IsDead);
            Log.Write("Counters: peds " + peds + " (dead " + deadPeds + "), vehicles "
                + World.GetAllVehicles().Length + ", props " + World.GetAllProps().Length
                + ", " + "blips " + World.GetAllBlips().Length + ", drops "
                + items.Drops.DropCount + ", bodies tracked " + items.Drops.BodyCount + ", "
                + "memory " + (GC.GetTotalMemory(false) / 1048576) + " MB.");
        }

        private void Startup()
        {
            // Set before the try, so Startup runs at most once, even when it throws.
            ready = true;
            try
            {
                // This first refresh runs before the settings load, so it uses whatever choice Loc
                // already holds. The second refresh applies the saved language, and an empty
                // language becomes "auto".
                Loc.Refresh();
                Stats.Load();
                gangWar.Init();
                // one place for the setting: everything below resolves Loc.T first
                Loc.Choice = string.IsNullOrEmpty(gangWar.S.Language) ? "auto" : gangWar.S.Language;
                Loc.Refresh();
                // menu key from settings (default F3)
                if (!Enum.TryParse(gangWar.S.MenuKey, true, out menuKey)) menuKey = Keys.F3;
                if (!Enum.TryParse(gangWar.S.InventoryKey, true, out inventoryKey)) inventoryKey = Keys.I;
                if (!Enum.TryParse(gangWar.S.UnloadKey, true, out unloadKey)) unloadKey = Keys.G;
                if (!Enum.TryParse(gangWar.S.PossessKey, true, out possessKey)) possessKey = Keys.J;
                if (!Enum.TryParse(gangWar.S.GraffitiKey, true, out graffitiKey)) graffitiKey = Keys.K;
                // A lambda, so items always reads the current settings object.
                items = new ItemsFeature(() => gangWar.S);
                items.Init();
                items.Drops.IsEnemyFighter = ped => gangWar.Enabled && gangWar.Ai.IsEnemyFighter(ped);
                gangWar.Crew.GiveItem = id => items.Inv.Add(id);
                powers = new GangPowers(gangWar, items);
                jobs = new SideJobs();
                jobs.Load();
                jobs.Skins.Busy = () => gangWar.Possession.Active;
                estate = new RealEstate();
                estate.Load();
                menu = new Ui.Menu(gangWar, items) { Powers = powers, Jobs = jobs, Estate = estate };
                jobs.MenuOpen = () => menu.IsOpen;
                powers.MenuOpen = () => menu.IsOpen;
                // Handler escalation opens Politics with the finale preselected
                gangWar.Politics.FinaleReached += () => menu.OpenFinale();
                // Requests that arrive while the menu is open are dropped.
                items.Traders.TradeRequested += () => { if (!menu.IsOpen) menu.OpenTrade(); };
                // walk into the open city market and pick a deal
                gangWar.Ai.MarketRequested += () => { if (!menu.IsOpen) menu.OpenMarket(); };
                // open my goods at one of your own bases
                gangWar.Ai.KeeperRequested += () => { if (!menu.IsOpen) menu.OpenStash(false); };
                ships = new Shipments(gangWar, items);
                menu.Ships = ships;
                // Trader spots are only allowed in zones nobody holds or that belong to the player's gang
                items.Traders.SpotAllowed = pos =>
                {
                    // With gang war off or the map not loaded, every spot is allowed.
                    if (!gangWar.Enabled || !gangWar.Map.Loaded) return true;
                    string owner = gangWar.Map.OwnerAt(pos, gangWar.S);
                    return string.IsNullOrEmpty(owner) || owner == gangWar.S.MyGangId;
                };
                // keep the menu drawing while the game waits
                Core.Frame.DuringWait = DuringWait;
                Log.Write("EMPIRE Beta 0.7.0 started. Menu key " + menuKey
                    + ", Russian UI: " + Loc.IsRussian
                    + ", Gang War: " + gangWar.Enabled + ".");
            }
            catch (Exception ex)
            {
                Log.Write("Startup failed: " + ex);
                // Rethrown to OnTick, which logs the exception a second time and keeps the script
                // running.
                throw;
            }
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (!ready) return;
            if (Dynasty8Site.Active)
            {
                if (e.KeyCode == Keys.Escape || e.KeyCode == Keys.Back)
                {
                    Dynasty8Site.Close();
                    // Guards the next 0.4 s so the same Escape press cannot open the pause menu.
                    pauseGuardUntil = Ui.Ui.Time + 0.4f;
                }
                return;
            }
            // With the menu closed, the estate gets each key first and consumes it by returning
            // true.
            if (!menu.IsOpen && estate.KeyDown(e.KeyCode)) return;
            // While the player is typing into a menu editor field, these keys belong to the
            // edit: the menu key must type into the field, not tear the menu down
            if (menu.IsOpen && Ui.Ui.FeedEdit(e)) return;
            // Reread on every press, so a rebind made in the menu applies at once. A bad value
            // keeps the last good key.
            if (Enum.TryParse(gangWar.S.MenuKey, true, out Keys mk)) menuKey = mk;
            if (e.KeyCode == menuKey)
            {
                if (menu.IsOpen) CloseMenu();
                else if (!Function.Call<bool>(Hash.IS_PAUSE_MENU_ACTIVE)) menu.Open();
                return;
            }
            // Guitar chord change: while the guitar is held (not in a menu) the number row
            // picks a chord instead of being the inventory hotbar
            if (!menu.IsOpen && items.Guitar.Active)
            {
                // Only D1..D8 and NumPad1..NumPad8 pick chords, mapped to 0..7 (D3 gives 2). Every
                // other key falls through to the normal handling.
                int chord = e.KeyCode >= Keys.D1 && e.KeyCode <= Keys.D8
                    ? (int)(e.KeyCode - Keys.D1)
                    : (e.KeyCode >= Keys.NumPad1 && e.KeyCode <= Keys.NumPad8
                        ? (int)(e.KeyCode - Keys.NumPad1) : -1);
                if (chord >= 0) { items.Guitar.SelectChord(chord); return; }
            }
            // G=unload stashed drugs, J=possess, K=graffiti (rebindable)
            if (!menu.IsOpen && gangWar.Enabled)
            {
                // The key is consumed only when an unload actually happens. Otherwise it continues
                // to the checks below.
                if (e.KeyCode == unloadKey && gangWar.Economy.TryUnload()) return;
                if (e.KeyCode == graffitiKey && !estate.Inside) { gangWar.Graffiti.TryPaint(); return; }
                if (e.KeyCode == possessKey
                    && (gangWar.Possession.Active || gangWar.Possession.Available(gangWar.CurrentZone) != 0))
                { gangWar.Possession.Toggle(gangWar.CurrentZone); return; }
            }
            // pressing the possess key on your own live stream ends it
            if (!menu.IsOpen && e.KeyCode == possessKey && LiveStream.Live) { LiveStream.Stop(false); return; }
            // There is no return here, so Tab also reaches the checks below.
            if (!menu.IsOpen && e.KeyCode == Keys.Tab) jobs.TabPressed();
            // While the menu is open on any other page, this key is swallowed and does nothing.
            if (e.KeyCode == inventoryKey)
            {
                if (menu.OnInventory) { CloseMenu(); return; }
                if (!menu.IsOpen && !Function.Call<bool>(Hash.IS_PAUSE_MENU_ACTIVE)) menu.OpenInventory();
                return;
            }
            if (!menu.IsOpen) return;
            switch (e.KeyCode)
            {
                case Keys.Back:
                case Keys.Escape:
                {
                    // Read before Back(), because Back() changes the page.
                    bool wasHome = menu.OnHome;
                    menu.Back();
                    // closing back to the game: guard the next few frames from the
                    // ESC that lands in the same frame
                    if (wasHome) pauseGuardUntil = Ui.Ui.Time + 0.4f;
                    break;
                }
                case Keys.Up: Ui.Ui.PushNav(Nav.Up); break;
                case Keys.Down: Ui.Ui.PushNav(Nav.Down); break;
                case Keys.Left: Ui.Ui.PushNav(Nav.Left); break;
                case Keys.Right: Ui.Ui.PushNav(Nav.Right); break;
                case Keys.Return:
                case Keys.Space: Ui.Ui.PushNav(Nav.Enter); break;
            }
        }

        // Pad navigation: the frontend up/down/left/right controls repeat as arrow keys,
        // accept = ENTER, cancel = ESC. Nothing is routed while the user is typing.
        private void PadTick()
        {
            // The pad routes nothing while the site is up or while any text is being typed.
            if (!ready || !Pad.Active || Dynasty8Site.Active || Pad.AnyTyping) return;
            Settings c = gangWar.S;
            // Copied every frame so pad combos follow rebinds.
            Pad.MenuKey = c.MenuKey; Pad.InventoryKey = c.InventoryKey;
            Pad.UnloadKey = c.UnloadKey; Pad.GraffitiKey = c.GraffitiKey; Pad.PossessKey = c.PossessKey;
            if (menu.IsOpen)
            {
                if (Ui.Ui.EditingId != null) return;
                // With the modifier held, 187 and 188 act as the menu and inventory keys instead
                // of Down and Up.
                if (Pad.Modifier)
                {
                    Pad.BlockShadowed();
                    // Route through Key() so the chord goes through the same handler as the keyboard
                    if (Pad.JustPressed(Pad.Down)) { Key(menuKey); return; }
                    if (Pad.JustPressed(Pad.Up)) Key(inventoryKey);
                    return;
                }
                if (Pad.Repeat(Pad.Up)) Key(Keys.Up);
                if (Pad.Repeat(Pad.Down)) Key(Keys.Down);
                if (Pad.Repeat(Pad.Left)) Key(Keys.Left);
                if (Pad.Repeat(Pad.Right)) Key(Keys.Right);
                if (Pad.JustPressed(Pad.A)) Key(Keys.Return);
                if (Pad.JustPressed(Pad.B)) Key(Keys.Escape);
                return;
            }
            if (Function.Call<bool>(Hash.IS_PAUSE_MENU_ACTIVE)) return;
            Keys combo = Pad.Combo(menuKey, inventoryKey, unloadKey, graffitiKey, possessKey);
            // H goes straight to the estate, skipping OnKeyDown.
            if (combo == Keys.H) { estate.KeyDown(Keys.H); return; }
            if (combo != Keys.None) { Key(combo); return; }
            // Context reaches only the estate as E, not the keyboard handler.
            if (Function.Call<bool>(Hash.IS_CONTROL_JUST_PRESSED, 0, GTA.Control.Context))
                estate.KeyDown(Keys.E);
        }

        // Route a pad-chosen press through the same handler the keyboard uses.
        private void Key(Keys k) { OnKeyDown(this, new KeyEventArgs(k)); }

        private void CloseMenu()
        {
            menu.Close();
            pauseGuardUntil = Ui.Ui.Time + 0.4f;
        }

        // Called by Core.Frame between script yields, so the overlay
        // keeps redrawing while we block
        private void DuringWait()
        {
            // The menu is null until Startup has run.
            if (!ready || menu == null) return;
            // No menu, just a grace window: firing is blocked, the menu stays out of it
            if (!menu.Visible && Ui.Ui.Time >= fireGuardUntil) return;
            // no attacks while the menu is up or within its grace window
            BlockAttack();
            if (!menu.Visible) return;
            BlockGameInput();
            // Reset in finally, so a throw from Draw cannot leave the UI passive.
            Ui.Ui.Passive = true;
            try { menu.Draw(); }
            finally { Ui.Ui.Passive = false; }
        }

        private static void BlockAttack()
        {
            Function.Call(Hash.DISABLE_PLAYER_FIRING, Game.Player, true);
            int[] fireControls = { 24, 25, 69, 70, 92, 114, 140, 141, 142, 143, 257, 263, 264, 331 };
            foreach (int c in fireControls)
                Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, c, true);
        }

        private static void BlockGameInput()
        {
            Function.Call((Hash)0x5F4B6931816E599B, 0);
            BlockPause();
        }

        private static void BlockPause()
        {
            Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 199, true);
            Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 200, true);
            Function.Call(Hash.DISABLE_CONTROL_ACTION, 2, 199, true);
            Function.Call(Hash.DISABLE_CONTROL_ACTION, 2, 200, true);
        }
    }
}

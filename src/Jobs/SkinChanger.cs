/*
 * Puts a chosen ped model on the player and keeps it there, taking it off for missions, cutscenes,
 * shops, death and arrest so the story character comes back. All settings live in one SkinFile
 * kept through Storage: the chosen model, the recent list, the base story character, its saved
 * outfit and the per-model looks. Choose and SetEnabled write those settings and then call PutOn
 * or TakeOff. Tick must run every frame: it calls Rescue, then handles character switches and
 * respawns, and on a timer puts the model back on. PutOn and TakeOff both go through Swap, which
 * carries weapons, health, armour and the vehicle seat across the model change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using StreetsOfLS.Core;
using StreetsOfLS.Ui;

namespace StreetsOfLS.Jobs
{
    public class SkinChanger
    {
        private const string FileName = "skins.json";

        /// <summary>
        /// Holds all persisted state. Load and Reset replace the whole object, so keep no
        /// references to its lists.
        /// </summary>
        private SkinFile data = new SkinFile();
        /// <summary>
        /// Earliest time for the next model check. It moves 0.3 s ahead normally, 3 s after a death
        /// or arrest, and 4 or 15 s after the model was changed by something else.
        /// </summary>
        private float nextCheck;
        /// <summary>
        /// Set while a character switch runs, so the first tick after the switch can react to where
        /// it ended.
        /// </summary>
        private bool switching;
        private float resumeAt;
        /// <summary>
        /// Set after death or arrest; Tick then waits for the respawn to settle before checking the
        /// model again.
        /// </summary>
        private bool respawning;
        /// <summary>
        /// Last constructed object, read by the static ProxyCharacter.
        /// </summary>
        private static SkinChanger instance;
        /// <summary>
        /// On a legacy build, model checks are held off for 8 s after Load; otherwise zero, which
        /// never blocks.
        /// </summary>
        private float startAt;
        private int quickRepeats;
        private float nextFallCheck;
        private int fallChecks;
        /// <summary>
        /// Starts at -1000 so the first comparison falls far outside both the 5 s and the 60 s
        /// windows in Tick.
        /// </summary>
        private float lastOnAt = -1000f;
        /// <summary>
        /// Static because Swap is static. Rescue only acts within 60 s of this time.
        /// </summary>
        private static float lastSwap = -1000f;

        /// <summary>
        /// Hook for other code; while it returns true, Tick does nothing after its switch handling.
        /// </summary>
        public Func<bool> Busy = () => false;

        public SkinChanger()
        {
            instance    = this;
        }

        public bool Enabled { get { return data.Enabled; } }
        public string Model { get { return data.Model; } }
        public IReadOnlyList<string> Recent { get { return data.Recent; } }

        /// <summary>
        /// StoryModels and StoryKeys are parallel arrays: index n of one matches index n of the
        /// other, and StoryModelNames below uses the same order.
        /// </summary>
        private static readonly uint[] StoryModels = { 225514697u, 2602752943u, 2608926626u };
        private static readonly string[] StoryKeys = { "michael", "franklin", "trevor" };
        private static string StoryKeyOf(Ped p)
        {
            if (p == null || !p.Exists()) return null;
            // Model.Hash is an int, and casting it to uint lets it match the unsigned table
            // entries.
            int n = Array.IndexOf(StoryModels, (uint)p.Model.Hash);
            return n >= 0 ? StoryKeys[n] : null;
        }

        /// <summary>
        /// Gives the saved base key only while a non-story model is on. It gives null when there is
        /// no instance, no base, or a story character is on.
        /// </summary>
        public static string ProxyCharacter
        {
            get
            {
                if (instance == null || string.IsNullOrEmpty(instance.data.Base)) return null;
                if (StoryKeyOf(Game.Player.Character) != null) return null;
                return instance.data.Base;
            }
        }

        private static readonly string[] StoryModelNames = { "player_zero", "player_one", "player_two" };

        private static readonly string[] ShopScripts = { "gunclub_shop", "clothes_shop_sp", "hairdo_shop_sp", "tattoo_shop", "carmod_shop" };

        /// <summary>
        /// Evaluated once, when the type is first used.
        /// </summary>
        private static readonly bool IsLegacy = DetectLegacy();

        /// <summary>
        /// Number of component slots read and written. Look arrays hold twice this many values:
        /// drawables first, then textures.
        /// </summary>
        public const int Components = 12;

        public void Load()
        {
            // A null result from Storage falls back to a fresh file. Missing collections are
            // replaced with empty ones, so later Remove, Insert and TryGetValue calls always have
            // a target.
            data = Storage.Load<SkinFile>(FileName) ?? new SkinFile();
            data.Recent = data.Recent ?? new List<string>();
            data.Looks  = data.Looks ?? new Dictionary<string, int[]>();
            // Treated as a swap time, so Rescue watches the first 60 s after loading.
            lastSwap    = Ui.Ui.Time;
            startAt     = IsLegacy ? Ui.Ui.Time + 8f : 0f;
        }

        private static bool DetectLegacy()
        {
            try
            {
                // An executable name ending in "_Enhanced" (any case) means not legacy, and any
                // other name means legacy. If the process can't be read, the result is false.
                string exe = Path.GetFileNameWithoutExtension(Process.GetCurrentProcess().MainModule.FileName);
                return !exe.EndsWith("_Enhanced", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        public void Save()
        {
            Storage.Save(FileName, data);
        }

        public void Reset()
        {
            if (data.Enabled)
            {
                // Runs before the data is replaced, because TakeOff needs data.Base and the saved
                // outfit.
                TakeOff(true);
            }
            data = new SkinFile();
            Storage.Delete(FileName);
        }

        /// <summary>
        /// Moves the model to the front of Recent. For example, [a,b,c] with b chosen becomes
        /// [b,a,c].
        /// </summary>
        public void Choose(string model)
        {
            data.Model = model;
            data.Recent.Remove(model);
            data.Recent.Insert(0, model);
            // Keeps at most 12 entries, newest first and without duplicates.
            if (data.Recent.Count > 12) data.Recent.RemoveRange(12, data.Recent.Count - 12);
            data.Enabled = true;
            Save();
            PutOn();
        }

        public void SetEnabled(bool on)
        {
            // Enabling with no model chosen is ignored, and nothing is saved.
            if (on && string.IsNullOrEmpty(data.Model)) return;
            data.Enabled = on;
            Save();
            if (on) PutOn(); else TakeOff(true);
        }

        public void Tick()
        {
            Ped p = Game.Player.Character;
            if (p == null || !p.Exists()) return;
            Rescue();

            // While a switch is running, nothing else is done.
            if (Function.Call<bool>(Hash.IS_PLAYER_SWITCH_IN_PROGRESS))
            {
                switching = true;
                return;
            }

            if (switching)
            {
                switching = false;

                string storyKey = StoryKeyOf(p);
                // If the switch ended on a story character while the skin was on, the skin is
                // turned off and that character becomes the base.
                if (data.Enabled && storyKey != null)
                {
                    data.Enabled = false;
                    data.Base = storyKey;
                    Save();
                    Toast.Show(Loc.T("skin.title"), Loc.T("skin.off.switch"), Theme.Accent);
                }
                return;
            }

            // Nothing below runs until PutOn has recorded a base character.
            if (string.IsNullOrEmpty(data.Base) || Busy()) return;

            bool dead   = p.IsDead;
            bool cuffed = Function.Call<bool>(Hash.IS_PLAYER_BEING_ARRESTED, Game.Player, true);

            // Death or arrest in a custom model: the base model goes back on first, so the respawn
            // happens as the story character.
            if ((dead || cuffed) && StoryKeyOf(p) == null)
            {
                TakeOff(false);
                // Swap leaves at least 1 health, so the new ped is set back to 0 to keep the
                // death.
                if (dead) Function.Call(Hash.SET_ENTITY_HEALTH, Game.Player.Character, 0, 0);
                Log.Write("Skin: " + (dead ? "died" : "busted") + " as " + data.Model + ", back to " + data.Base + " for the respawn.");
                respawning = true;
                nextCheck  = Ui.Ui.Time + 3f;
                return;
            }

            // Already a story character: only wait for the respawn.
            if (dead || cuffed) { respawning = true; return; }

            if (respawning)
            {
                bool settled = !Function.Call<bool>(Hash.IS_SCREEN_FADED_OUT)
                             && !Function.Call<bool>(Hash.IS_SCREEN_FADING_IN)
                             && Function.Call<bool>(Hash.IS_PLAYER_CONTROL_ON, Game.Player)
                             && Function.Call<bool>(Hash.HAS_COLLISION_LOADED_AROUND_ENTITY, p);
                // Each unsettled tick pushes resumeAt 2 s further on, so checks resume only after
                // 2 s of settled state.
                if (!settled) { resumeAt = Ui.Ui.Time + 2f; return; }
                if (Ui.Ui.Time < resumeAt) return;
                respawning = false;
            }

            if (!data.Enabled || string.IsNullOrEmpty(data.Model) || Ui.Ui.Time < nextCheck || Ui.Ui.Time < startAt) return;
            nextCheck = Ui.Ui.Time + 0.3f;

            // After the respawn wait, dead and cuffed are always false here; loading screens and
            // fades still block the check.
            bool gone = dead || cuffed || Game.IsLoading || Function.Call<bool>(Hash.IS_SCREEN_FADED_OUT);
            if (gone) return;

            bool mission       = Function.Call<bool>(Hash.GET_MISSION_FLAG);
            bool cutscene      = Game.IsCutsceneActive;
            bool shop = InShop(p);

            bool asOff = mission || cutscene || shop;
            Model want = Gangs.ModelCatalog.ToModel(data.Model);
            bool wear  = p.Model.Hash == want.Hash;

            // During a mission, cutscene or shop visit the custom model is removed. tookOff marks
            // any later mismatch as this class's own doing.
            if (asOff)
            {
                if (wear)
                {
                    TakeOff(false);
                    Log.Write(string.Format("Skin: off for now (mission {0}, cutscene {1}, shop {2}).", mission, cutscene, shop));
                }
                tookOff = true;
                return;
            }

            if (wear) { tookOff = false; return; }

            // A mismatch within 5 s of the last put-on, which this class didn't cause, is counted
            // as interference. Example: put on at t=100 and found changed at t=102, so
            // quickRepeats becomes 1 and the retry comes at about t=106. After that, each repeat
            // waits 15 s.
            if (!tookOff && Ui.Ui.Time - lastOnAt < 5f)
            {
                quickRepeats++;
                float wait = quickRepeats == 1 ? 4f : 15f;
                // Unknown models are logged as their hash in 8 hex digits.
                string model = StoryKeyOf(p) ?? ((uint)p.Model.Hash).ToString("X8");
                Log.Write(string.Format("Skin: model changed by something else (now {0}), retry in {1:0} s.", model, wait));
                nextCheck = Ui.Ui.Time + wait;
                // Marked as this class's own, so the retry after the wait is not counted as another
                // quick repeat; lastOnAt stays, so the count holds within the 60 s window.
                tookOff = true;
                return;
            }
            // The repeat count clears only when more than 60 s have passed since the last put-on.
            if (Ui.Ui.Time - lastOnAt > 60f) quickRepeats = 0;

            tookOff = false;
            PutOn();
            lastOnAt = Ui.Ui.Time;
        }

        /// <summary>
        /// True only inside an interior while at least one listed shop script has a running thread.
        /// </summary>
        private static bool InShop(Ped p)
        {
            if (Function.Call<int>(Hash.GET_INTERIOR_FROM_ENTITY, p) == 0) return false;
            foreach (string s in ShopScripts)
                if (Function.Call<int>(Hash.GET_NUMBER_OF_THREADS_RUNNING_THE_SCRIPT_WITH_THIS_HASH, Game.GenerateHash(s)) > 0)
                    return true;
            return false;
        }

        /// <summary>
        /// Draws the money at the upper right while ProxyCharacter is set and the pause menu is
        /// closed.
        /// </summary>
        public void DrawHud()
        {
            if (ProxyCharacter == null || Function.Call<bool>(Hash.IS_PAUSE_MENU_ACTIVE)) return;
            Gfx.Text("$" + Wallet.Money.ToString("N0"), Gfx.VW - 40f, 112f,
                     0.46f, new Col(114, 204, 114, 255), Align.Right, 0, true);
        }

        private void PutOn()
        {
            Ped p = Game.Player.Character;
            if (p == null || !p.Exists()) return;

            Model want = Gangs.ModelCatalog.ToModel(data.Model);
            // An unknown or non-ped model turns the skin off with a toast, instead of trying again
            // each tick.
            if (!Spawn.Known(want) || !want.IsPed)
            {
                Toast.Show(Loc.T("skin.title"), data.Model, Theme.Accent, Loc.T("skin.bad"));
                data.Enabled = false;
                Save();
                return;
            }
            if (p.Model.Hash == want.Hash) return;

            // If the model fails to load, it returns quietly; Tick tries again on its timer.
            if (!Spawn.Load(want, 3000)) return;

            string story = StoryKeyOf(p);
            // Base and outfit are recorded only when leaving a story character, so moving between
            // custom models keeps the original base and clothes.
            if (story != null)
            {
                data.Base = story;
                SaveOutfit(p);
            }
            Swap(want);
            want.MarkAsNoLongerNeeded();
            // Reads Character again, because Swap replaced the ped.
            ApplyLook(Game.Player.Character);
            Save();
            Log.Write("Skin: " + data.Model + " on over " + data.Base + ".");
        }

        private void TakeOff(bool log = true)
        {
            Ped p = Game.Player.Character;
            if (p == null || !p.Exists()) return;

            // Already a story character: nothing to undo.
            if (StoryKeyOf(p) != null) return;

            int n = Array.IndexOf(StoryKeys, data.Base ?? "");
            // An unknown or missing base falls back to index 1, "franklin".
            if (n < 0) n = 1;
            Model want = new Model(StoryModelNames[n]);
            if (!Spawn.Load(want, 3000)) return;
            Swap(want);
            want.MarkAsNoLongerNeeded();
            // Clothes are restored only if an outfit was ever saved; otherwise Swap's default
            // components stay.
            if (data.HasOutfit) LoadOutfit(Game.Player.Character);
            if (log) Log.Write("Skin off: back to " + StoryKeys[n] + ".");
        }

        // Carries weapons, health, armour and the vehicle seat over to the new model.
        private static void Swap(Model m)
        {
            Ped p = Game.Player.Character;
            List<(uint, int)> weapons = new List<(uint, int)>();
            uint current = (uint)p.Weapons.Current.Hash;
            // Weapons are found by testing every WeaponHash value except Unarmed, and each is
            // stored with its ammo.
            foreach (WeaponHash w in Enum.GetValues(typeof(WeaponHash)))
            {
                if (w != WeaponHash.Unarmed && Function.Call<bool>(Hash.HAS_PED_GOT_WEAPON, p, w, false))
                    weapons.Add(((uint)w, Function.Call<int>(Hash.GET_AMMO_IN_PED_WEAPON, p, w)));
            }
            // Health is kept as a fraction. For example, 150 of 200 gives 0.75, and on a ped with
            // a maximum of 400 that becomes 300.
            float health = p.MaxHealth > 0 ? (float)p.Health / p.MaxHealth : 1f;
            int armor    = p.Armor;
            Vehicle veh  = p.CurrentVehicle;
            // -3 marks "not in a vehicle".
            int seat     = veh != null && veh.Exists() ? (int)p.SeatIndex : -3;

            Function.Call(Hash.SET_PLAYER_MODEL, Game.Player, m.Hash);
            lastSwap = Ui.Ui.Time;
            // SET_PLAYER_MODEL replaces the ped, so the old reference is dropped.
            p = Game.Player.Character;

            if (seat != -3 && veh.Exists() && !p.IsInVehicle(veh))
                Function.Call(Hash.SET_PED_INTO_VEHICLE, p, veh, seat);
            Function.Call(Hash.SET_PED_DEFAULT_COMPONENT_VARIATION, p);
            foreach ((uint, int) w in weapons)
                Function.Call(Hash.GIVE_WEAPON_TO_PED, p, w.Item1, System.Math.Max(w.Item2, 1), false, false);
            if (weapons.Any(w => w.Item1 == current))
                Function.Call(Hash.SET_CURRENT_PED_WEAPON, p, current, true);
            // At least 1 health, so a swap alone never kills the player.
            p.Health = System.Math.Max(1, (int)(p.MaxHealth * health));
            p.Armor  = armor;
            Function.Call(Hash.SET_ENTITY_COLLISION, p, true, true);
            Function.Call(Hash.FREEZE_ENTITY_POSITION, p, false);
            Function.Call(Hash.SET_ENTITY_VISIBLE, p, true, false);
        }

        /// <summary>
        /// Starts true, so the first put-on in a session is never counted as interference.
        /// </summary>
        private bool tookOff = true;

        /// <summary>
        /// Counts as under the map when no ground is found from 1 m above the ped and it falls
        /// faster than 6 m/s.
        /// </summary>
        private static bool UnderMap(Ped p)
        {
            Vector3 pos = p.Position;
            OutputArgument gz = new OutputArgument();
            if (Function.Call<bool>(Hash.GET_GROUND_Z_FOR_3D_COORD, pos.X, pos.Y, pos.Z + 1f, gz, false, false)) return false;
            return p.Velocity.Z < -6f;
        }

        /// <summary>
        /// Probes for ground from height 1000 and places the ped 1 m above it. Returns false, and
        /// moves nothing, when no ground is found.
        /// </summary>
        private static bool LiftOut(Ped p)
        {
            Vector3 pos = p.Position;
            OutputArgument gz = new OutputArgument();
            if (!Function.Call<bool>(Hash.GET_GROUND_Z_FOR_3D_COORD, pos.X, pos.Y, 1000f, gz, false, false)) return false;
            Function.Call(Hash.SET_ENTITY_COLLISION, p, true, true);
            Function.Call(Hash.FREEZE_ENTITY_POSITION, p, false);
            Function.Call(Hash.SET_ENTITY_COORDS_NO_OFFSET, p, pos.X, pos.Y, gz.GetResult<float>() + 1f, false, false, false, false);
            return true;
        }

        /// <summary>
        /// Runs at most once a second, only on foot, outdoors and alive, and only within 60 s after
        /// a swap. Two under-map readings in a row are needed before lifting.
        /// </summary>
        public void Rescue()
        {
            if (Ui.Ui.Time < nextFallCheck) return;
            nextFallCheck = Ui.Ui.Time + 1f;
            Ped p = Game.Player.Character;
            if (p == null || !p.Exists() || p.IsDead || p.IsInVehicle() || Function.Call<int>(Hash.GET_INTERIOR_FROM_ENTITY, p) != 0) return;
            if (string.IsNullOrEmpty(data.Base) || Ui.Ui.Time - lastSwap > 60f) return;

            if (!UnderMap(p)) { fallChecks = 0; return; }
            if (++fallChecks < 2) return;
            fallChecks = 0;
            Vector3 before = p.Position;
            if (LiftOut(p)) Log.Write(string.Format("Skin: player under the map at {0} (no ground below, falling), lifted out.", before));
        }

        /// <summary>
        /// Stores drawable, texture and palette for each component, plus 8 prop slots, in the
        /// persisted data.
        /// </summary>
        private void SaveOutfit(Ped p)
        {
            for (int c = 0; c < Components; c++)
            {
                data.Drawable[c] = Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, p, c);
                data.Texture[c]  = Function.Call<int>(Hash.GET_PED_TEXTURE_VARIATION, p, c);
                data.Palette[c]  = Function.Call<int>(Hash.GET_PED_PALETTE_VARIATION, p, c);
            }
            for (int c = 0; c < 8; c++)
            {
                data.Prop[c]        = Function.Call<int>(Hash.GET_PED_PROP_INDEX, p, c);
                data.PropTexture[c] = Function.Call<int>(Hash.GET_PED_PROP_TEXTURE_INDEX, p, c);
            }
            data.HasOutfit = true;
        }

        private void LoadOutfit(Ped p)
        {
            for (int c = 0; c < Components; c++)
                Function.Call(Hash.SET_PED_COMPONENT_VARIATION, p, c, data.Drawable[c], data.Texture[c], data.Palette[c]);
            for (int c = 0; c < 8; c++)
            {
                // A negative prop index means the slot was empty, so the prop is cleared.
                if (data.Prop[c] < 0) Function.Call(Hash.CLEAR_PED_PROP, p, c);
                else Function.Call(Hash.SET_PED_PROP_INDEX, p, c, data.Prop[c], data.PropTexture[c], true);
            }
        }

        private bool Wearing(Ped p)
        {
            return p != null && p.Exists() && !string.IsNullOrEmpty(data.Model)
                && p.Model.Hash == Gangs.ModelCatalog.ToModel(data.Model).Hash;
        }

        /// <summary>
        /// Look editing needs the skin on and the chosen model actually worn.
        /// </summary>
        public bool CanEditLook { get { return data.Enabled && Wearing(Game.Player.Character); } }

        public int Drawables(int c) { return Function.Call<int>(Hash.GET_NUMBER_OF_PED_DRAWABLE_VARIATIONS, Game.Player.Character, c); }
        public int Textures(int c, int d) { return Function.Call<int>(Hash.GET_NUMBER_OF_PED_TEXTURE_VARIATIONS, Game.Player.Character, c, d); }
        public int Drawable(int c) { return Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, Game.Player.Character, c); }
        public int Texture(int c) { return Function.Call<int>(Hash.GET_PED_TEXTURE_VARIATION, Game.Player.Character, c); }

        public void SetPart(int c, int d, int t)
        {
            Ped p = Game.Player.Character;
            if (!CanEditLook) return;
            // An invalid texture falls back to 0. The palette is always set to 0.
            if (!Function.Call<bool>(Hash.IS_PED_COMPONENT_VARIATION_VALID, p, c, d, t)) t = 0;
            Function.Call(Hash.SET_PED_COMPONENT_VARIATION, p, c, d, t, 0);
            RememberLook(p);
        }

        public void RandomLook()
        {
            Ped p = Game.Player.Character;
            if (!CanEditLook) return;
            Function.Call(Hash.SET_PED_RANDOM_COMPONENT_VARIATION, p, 0);
            RememberLook(p);
        }

        public void DefaultLook()
        {
            Ped p = Game.Player.Character;
            if (!CanEditLook) return;
            Function.Call(Hash.SET_PED_DEFAULT_COMPONENT_VARIATION, p);
            // Drops the stored look, so the next PutOn leaves default components.
            data.Looks.Remove(data.Model);
            Save();
        }

        public int[] LookFor(string model)
        {
            int[] look;
            // Returns null for a null model or when no look is stored.
            return model != null && data.Looks != null && data.Looks.TryGetValue(model, out look) ? look : null;
        }

        private void RememberLook(Ped p)
        {
            // Layout: drawables at 0–11, textures at 12–23. For example, component 3 uses look[3]
            // and look[15].
            int[] look = new int[Components * 2];
            for (int c = 0; c < Components; c++)
            {
                look[c]              = Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, p, c);
                look[Components + c] = Function.Call<int>(Hash.GET_PED_TEXTURE_VARIATION, p, c);
            }
            data.Looks[data.Model] = look;
            Save();
        }

        private void ApplyLook(Ped p)
        {
            int[] look;
            // Skipped when no look is stored or it is too short. Components that fail validation
            // keep what they had.
            if (!data.Looks.TryGetValue(data.Model, out look) || look == null || look.Length < Components * 2) return;
            for (int c = 0; c < Components; c++)
            {
                if (Function.Call<bool>(Hash.IS_PED_COMPONENT_VARIATION_VALID, p, c, look[c], look[Components + c]))
                    Function.Call(Hash.SET_PED_COMPONENT_VARIATION, p, c, look[c], look[Components + c], 0);
            }
        }

        public void Shutdown()
        {
            // Persists the current settings without changing the model.
            Save();
        }
    }
}

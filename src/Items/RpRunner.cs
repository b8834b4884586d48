using System;
using System.Collections.Generic;
using System.Drawing;
using GTA;
using GTA.Math;
using GTA.Native;
using StreetsOfLS.Core;
using StreetsOfLS.Ui;

namespace StreetsOfLS.Items
{
    using Ui = StreetsOfLS.Ui.Ui;

    /// <summary>
    /// Plays one RP action at a time. Bare-handed so a weapon isn't raised, animation played over the time asked for,
    /// and a prop held for those that carry one. A second use stops the first, and moving, jumping or aiming
    /// gives the player control back.
    /// </summary>
    public class RpRunner
    {
        /// <summary>
        /// Only one action runs at a time; null means idle, and Busy and Tick both key off this.
        /// </summary>
        RpAction current;
        float endsAt, startedAt;
        Prop prop;
        // Some scenarios only give the expected prop after a while. If the prop isn't in hand,
        // retry the scenario a few times, then fall back to the explicit dict/anim clip.
        float scenarioCheckAt = float.MaxValue;
        int scenarioTries;
        const int MaxScenarioTries = 6;
        string fx;
        float fxEndsAt;
        float speedUntil, guardUntil;   // timed combat-kit buffs
        bool speedOn, guardOn;  // applied to the player right now
        string propOverride;

        public bool Busy { get { return current != null; } }
        public bool PlayingInstrument { get { return current != null && current.Instrument; } }

        /// <summary>Runs the action. Returns a message to show if it couldn't (e.g. already busy).</summary>
        public string Start(ItemDef item, Inventory inv)
        {
            RpAction a = RpActions.Get(item.UseKey);
            propOverride = item.UseProp;
            Ped p = Game.Player.Character;
            if (a == null) return Loc.T("use.cant");                 // not an RP item — nothing to "play"
            if (a.Combat) return UseCombat(item, a, inv, p);
            if (p.IsInVehicle()) return Loc.T("use.vehicle");
            if (p.IsInWater || p.IsRagdoll || p.IsInCombat) return Loc.T("use.busy");
            Stop();                                                  // a second use cancels the first

            if (a.Consumable && !inv.Remove(item.Id, 1)) return Loc.T("use.cant");
            Stats.Add("used", 1);
            if (Traders.IsFood(item)) Stats.Add("eaten", 1);

            Function.Call(Hash.CLEAR_PED_TASKS, p);
            Function.Call(Hash.SET_CURRENT_PED_WEAPON, p, WeaponHash.Unarmed, true);

            // Reset so a scenario check left from an earlier action cannot fire on this one.
            scenarioCheckAt = float.MaxValue;
            if (a.Scenario != null)
            {
                Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, p, a.Scenario, 0, true);
                if (a.ScenarioProp != null)
                {
                    // The first start counts as a try, so there are at most six starts in total.
                    scenarioTries = 1;
                    // Wait 2.5 s before checking for the prop, to give the scenario time to hand
                    // it over.
                    scenarioCheckAt = Ui.Time + 2.5f;
                }
            }
            else
            {
                PlayClip(p, a);
            }
            if (a.Fx != null)
            {
                EndFx();
                fx = a.Fx; fxEndsAt = Ui.Time + a.FxMs / 1000f;
                Function.Call(Hash.ANIMPOSTFX_PLAY, a.Fx, 0, true);
            }

            // Armour is capped at 100, so 80 plus 50 gives 100.
            if (a.Armor > 0) p.Armor = Math.Min(100, p.Armor + a.Armor);
            if (a.Heal > 0) p.Health = Math.Min(p.MaxHealth, p.Health + a.Heal);

            current = a; startedAt = Ui.Time;
            // A duration of 0 or less never times out; only input, death or another use ends it.
            endsAt = a.Duration > 0 ? Ui.Time + a.Duration : float.MaxValue;
            return null;
        }

        /// <summary>Combat kits: no animation. Gives ammo, raises the armour, heals, or starts the timed buffs.</summary>
        string UseCombat(ItemDef item, RpAction a, Inventory inv, Ped p)
        {
            if (p.IsDead) return Loc.T("use.busy");
            // Refused before the item is removed, so a full-armour use costs nothing.
            if (a.Armor > 0 && p.Armor >= 100) return Loc.T("use.fullarmor");
            if (a.Ammo && !GiveAmmo(p, true)) return Loc.T("use.noweapon");   // check before spending it
            if (!inv.Remove(item.Id, 1)) return Loc.T("use.cant");
            if (a.Ammo) GiveAmmo(p, false);
            if (a.Armor > 0) { p.Armor = Math.Min(100, p.Armor + a.Armor); Stats.Add("use.plate", 1); }
            if (a.Heal > 0) p.Health = Math.Min(p.MaxHealth, p.Health + a.Heal);
            // A repeat use restarts the timer from now rather than adding to the time left.
            if (a.Buff == "speed") speedUntil = Ui.Time + a.BuffSeconds;
            if (a.Buff == "guard") guardUntil = Ui.Time + a.BuffSeconds;
            Stats.Add("used", 1); Stats.Add("use.combat", 1);
            Gfx.Sound("PICK_UP");
            Toast.Show(item.Name, Loc.T("use.fx." + item.UseKey), ItemCatalog.Color(item.Rarity));
            return null;
        }

        /// <summary>Two magazines (at least ten rounds each) onto the gun in hand, or the best weapon carried.
        /// False with nothing usable.</summary>
        static bool GiveAmmo(Ped p, bool check)
        {
            Weapon w = p.Weapons.Current;
            // An unarmed, melee or thrown current weapon falls back to the best weapon carried.
            if (w == null || w.Hash == WeaponHash.Unarmed || w.Group == WeaponGroup.Melee || w.Group == WeaponGroup.Thrown) w = p.Weapons.BestWeapon;
            if (w == null || w.Hash == WeaponHash.Unarmed || w.Group == WeaponGroup.Melee) return false;
            if (check) return true;
            // A 30-round clip gives 60 rounds, and a 6-round clip is raised to 10 and gives 20.
            // The total is capped at MaxAmmo.
            int clip = Math.Max(10, w.MaxAmmoInClip);
            w.Ammo = Math.Min(w.MaxAmmo, w.Ammo + clip * 2);
            return true;
        }

        /// <summary>Speed and guard buffs, reapplied every frame while they last and reset once when they run out.</summary>
        void TickBuffs(Ped p)
        {
            // A missing or dead ped pulls both end times back to now, so the buffs lapse and the
            // reset below runs this frame. Math.Min never moves a past end time later.
            if (p == null || !p.Exists() || p.IsDead) { speedUntil = Math.Min(speedUntil, Ui.Time); guardUntil = Math.Min(guardUntil, Ui.Time); }
            bool speed = Ui.Time < speedUntil, guard = Ui.Time < guardUntil;
            // speedOn still true while speed is false means the buff just ran out. The multiplier
            // is set back to 1 once, and then no more calls are made.
            if (speed || speedOn) Function.Call(Hash.SET_RUN_SPRINT_MULTIPLIER_FOR_PLAYER, Game.Player, speed ? 1.35f : 1f);
            if (speed) Function.Call(Hash.RESTORE_PLAYER_STAMINA, Game.Player, 1f);
            if (guard || guardOn)
            {
                Function.Call(Hash.SET_PLAYER_WEAPON_DEFENSE_MODIFIER, Game.Player, guard ? 0.7f : 1f);
                Function.Call(Hash.SET_PLAYER_MELEE_WEAPON_DEFENSE_MODIFIER, Game.Player, guard ? 0.7f : 1f);
            }
            // Buffs are recorded as applied only after this frame's calls, and the next frame uses
            // this to detect the switch-off.
            speedOn = speed; guardOn = guard;
        }

        /// <summary>What is still working, and for how long — <c>null</c> when nothing is.</summary>
        public string BuffText
        {
            get
            {
                List<string> parts = new List<string>();
                // Shows whole seconds rounded up, so 2.3 s left shows as 3. It reads speedOn, so
                // the text changes only after a Tick.
                if (speedOn) parts.Add(Loc.T("buff.speed") + " " + Math.Ceiling(speedUntil - Ui.Time).ToString("F0"));
                if (guardOn) parts.Add(Loc.T("buff.guard") + " " + Math.Ceiling(guardUntil - Ui.Time).ToString("F0"));
                return parts.Count == 0 ? null : string.Join("   ", parts.ToArray());
            }
        }

        void PlayClip(Ped p, RpAction a)
        {
            if (a.AnimDict == null || !LoadDict(a.AnimDict)) return;
            // -1 leaves the clip's length to the clip and its flags.
            int durMs = a.Duration > 0 ? (int)(a.Duration * 1000) : -1;
            Function.Call(Hash.TASK_PLAY_ANIM, p, a.AnimDict, a.Anim, 8.0f, -8.0f, durMs, a.AnimFlags, 0f, false, false, false);
            if (a.Prop != null) AttachProp(p, a);
        }

        /// <summary>True when an object of one of the comma-listed models nearby is attached to the ped — the way to tell
        /// that a scenario actually gave the item.</summary>
        static bool HoldsProp(Ped p, string models)
        {
            Vector3 pos = p.Position;
            foreach (string part in models.Split(','))
            {
                int hash = unchecked((int)StringHash.AtStringHash(part.Trim()));
                // Searches a 3 m radius around the ped. A result of 0 means no object of that
                // model is near.
                int prop = Function.Call<int>(Hash.GET_CLOSEST_OBJECT_OF_TYPE, pos.X, pos.Y, pos.Z, 3f, hash, false, false, false);
                if (prop != 0 && Function.Call<bool>(Hash.IS_ENTITY_ATTACHED_TO_ENTITY, prop, p)) return true;
            }
            return false;
        }

        void CheckScenarioProp(Ped p)
        {
            if (Ui.Time < scenarioCheckAt) return;
            if (HoldsProp(p, current.ScenarioProp)) { scenarioCheckAt = float.MaxValue; return; }
            // The task is cleared at once, so a retry or the clip does not blend with the failed
            // scenario.
            Function.Call(Hash.CLEAR_PED_TASKS_IMMEDIATELY, p);
            if (scenarioTries < MaxScenarioTries)
            {
                scenarioTries++;
                Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, p, current.Scenario, 0, false);
                scenarioCheckAt = Ui.Time + 2.5f;
            }
            else
            {
                scenarioCheckAt = float.MaxValue;
                PlayClip(p, current);
                Log.Write("RP: scenario " + current.Scenario + " never gave " + current.ScenarioProp + "; using the clip.");
            }
            // Restart the 0.8 s input grace after every retry or fallback so a held key does not
            // cancel it.
            startedAt = Ui.Time;
        }

        static bool LoadDict(string dict)
        {
            Function.Call(Hash.REQUEST_ANIM_DICT, dict);
            // Waits at most 50 × 20 ms, about 1 s, and blocks the script while it waits. If the
            // dictionary is still not loaded, no clip plays.
            for (int i = 0; i < 50 && !Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, dict); i++) Frame.Wait(20);
            return Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, dict);
        }

        void AttachProp(Ped p, RpAction a)
        {
            // The item's own prop is tried first, then the action's prop if that model is unknown.
            Model model = new Model(propOverride ?? a.Prop);
            if (propOverride != null && !Spawn.Known(model)) model = new Model(a.Prop);
            if (!Spawn.Known(model) || !Spawn.Load(model, 1000)) return;   // no prop, but the animation still plays
            prop = Spawn.Prop(model, p.Position, false, false);
            // Only the model request is released; the spawned prop stays until Stop deletes it.
            model.MarkAsNoLongerNeeded();
            if (prop == null || !prop.Exists()) { prop = null; return; }
            prop.AttachTo(p.Bones[a.PropBone], a.PropPos, a.PropRot);
        }

        /// <summary>Seconds of game time the current screen effect still has to run.</summary>
        public float FxLeft { get { return fx == null ? 0 : Math.Max(0, fxEndsAt - Ui.Time); } }

        void EndFx()
        {
            if (fx == null) return;
            Function.Call(Hash.ANIMPOSTFX_STOP, fx);
            // the usual "In"/"Out" pair — stopping an "...In" effect plays its "...Out" counterpart
            if (fx.EndsWith("In")) Function.Call(Hash.ANIMPOSTFX_PLAY, fx.Substring(0, fx.Length - 2) + "Out", 0, false);
            fx = null;
        }

        public void Tick()
        {
            TickBuffs(Game.Player.Character);
            // The screen effect ends when its time is up or when the player dies.
            if (fx != null && (Ui.Time >= fxEndsAt || Game.Player.Character.IsDead)) EndFx();
            if (current == null) return;
            Ped p = Game.Player.Character;
            if (p == null || !p.Exists() || p.IsDead) { Stop(); return; }
            if (current.ScenarioProp != null) CheckScenarioProp(p);
            if (current == null) return;
            // 0.3 is the stick dead zone. Instruments ignore aim, so aiming does not stop them.
            bool manual = Ui.Time - startedAt > 0.8f &&      // ignore the first instant (key still down)
                (Math.Abs(Function.Call<float>(Hash.GET_CONTROL_NORMAL, 0, 30)) > 0.3f
                 || Math.Abs(Function.Call<float>(Hash.GET_CONTROL_NORMAL, 0, 31)) > 0.3f
                 || Function.Call<bool>(Hash.IS_CONTROL_JUST_PRESSED, 0, 22)             // jump
                 || (!current.Instrument && Function.Call<bool>(Hash.IS_CONTROL_PRESSED, 0, 25)));  // aim
            // Time-out is checked before input, so both paths end in the same Stop.
            if (Ui.Time >= endsAt) { Stop(); return; }                // finished and stopped itself
            if (manual) Stop();                                      // done *or* cancelled — give control back
        }

        /// <summary>
        /// Zeroing the end times and ticking once resets any applied multipliers to 1.
        /// </summary>
        public void Shutdown() { Stop(); EndFx(); speedUntil = guardUntil = 0; TickBuffs(Game.Player.Character); }

        public void Stop()
        {
            if (current == null) return;
            current = null;
            Ped p = Game.Player.Character;
            // Tasks are cleared only on a living ped. The prop is deleted either way.
            if (p != null && p.Exists() && !p.IsDead) Function.Call(Hash.CLEAR_PED_TASKS, p);
            if (prop != null && prop.Exists()) prop.Delete();
            prop = null;
        }
    }
}

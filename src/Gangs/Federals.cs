using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using StreetsOfLS.Core;
using StreetsOfLS.Ui;

namespace StreetsOfLS.Gangs
{
    /// <summary>
    /// The federal occupation. Once the politics finale has been shown, the Feds (FIB / NOOSE)
    /// may storm one of your districts every so often, and you have a timer to hold it.
    ///
    /// Fight them on the spot until the timer runs out and the district stays yours. Lose, and the
    /// area is emptied of its resources and held by the feds until you retake it with your crew.
    /// </summary>
    public class Federals
    {
        /// <summary>
        /// The key the gang AI is handed when a federal squad is started; it is also the Id of the
        /// Gang below.
        /// </summary>
        public const string Id = "feds";

        /// <summary>
        /// The federal agency in the gang system. Only the occupation sends it into a fight.
        /// </summary>
        public static readonly Gang Gang = new Gang
        {
            Id = Id,
            Name = "FIB / NOOSE",
            Color = 0x1A2440,
            Skins = new List<string> { "s_m_y_swat_01", "s_m_m_fibsec_01", "s_m_m_ciasec_01" },
            Vehicles = new List<string> { "fbi", "fbi2", "riot", "police4" }
        };

        /// <summary>
        /// Each agent draws one of these as his primary weapon.
        /// </summary>
        static readonly WeaponHash[] Guns = { WeaponHash.CarbineRifle, WeaponHash.SpecialCarbine,
                                              WeaponHash.AssaultSMG, WeaponHash.PumpShotgun, WeaponHash.CombatMG };

        /// <summary>Issue them the good guns and the armour.</summary>
        public static void Arm(Ped ped, Random rnd)
        {
            // The primary weapon is equipped at once. The sidearm below is given but not drawn.
            ped.Weapons.Give(Guns[rnd.Next(Guns.Length)], 500, true, true);
            // A sidearm as well.
            ped.Weapons.Give(WeaponHash.CombatPistol, 120, false, false);
            ped.Armor = 100;
            // Random.Next excludes the upper bound, so accuracy runs from 35 to 59.
            ped.Accuracy = rnd.Next(35, 60);
        }

        private readonly GangWar gw;
        readonly Random rnd = new Random();
        /// <summary>
        /// At most one fight runs at a time, either a defence or a retake. It is null when neither
        /// is on.
        /// </summary>
        Assault cur;

        bool blipRed;
        float nextFlash;
        readonly List<int> areaBlips = new List<int>();

        public Federals(GangWar gw) { this.gw = gw; }

        private Settings S { get { return gw.S; } }
        private Territory Map { get { return gw.Map; } }

        /// <summary>On once the politics finale has been shown and the player runs a gang.</summary>
        public bool Active { get { return gw.Politics.D.FinaleShown && !String.IsNullOrEmpty(S.MyGangId); } }
        public bool IsFed(int district) { return S.FedDistricts.Contains(district); }

        /// <summary>Hold the player's wanted star up while a fight is actually on.</summary>
        public bool ForceWanted { get { return cur != null && cur.Engaged; } }

        /// <summary>The district being defended right now, 0 if none.</summary>
        public int DefendingDistrict { get { return cur == null || cur.Retake ? 0 : cur.District; } }

        /// <summary>Objective banner line for the gang-war panel; null when nothing is happening.</summary>
        public string Objective { get; private set; }

        // --------------------------------------------------------------- the per-frame driver

        public void Tick(Ped player, Zone zone)
        {
            Objective = null;
            // Switching the feature off mid-fight ends the fight, so no squad, skull blip or
            // forced wanted level is left behind.
            if (!Active) { if (cur != null) End(); HideBlips(); return; }
            // The occupied areas keep flashing even on ticks with no live player.
            FlashBlips();
            if (player == null || !player.Exists()) return;

            // The very first time the occupation is actually switched on, say what it is.
            if (!S.FedIntroShown)
            {
                // The flag is set and saved before the toast, so the intro shows once per save.
                S.FedIntroShown = true;
                gw.SaveSettings();
                Toast.Show(Loc.T("fed.intro"), Loc.T("fed.intro.body"), new Col(0x3C, 0x6E, 0xF0), Loc.T("fed.intro.note"));
            }

            // The roll: once every FedIntervalMinutes of play time, a FedChance percent chance of an attack.
            if (S.NextFedRoll <= 0f) S.NextFedRoll = S.PlayTime + S.FedIntervalMinutes * 60f;
            // No roll is taken while a fight is on. The deadline stays passed, so the roll comes
            // on the first tick after the fight ends.
            if (cur == null && S.PlayTime >= S.NextFedRoll)
            {
                // The next roll is scheduled before the chance is tested, so a miss still waits a
                // full interval. For example, FedChance 25 lets 25 of the 100 values from
                // rnd.Next(100) start an attack.
                S.NextFedRoll = S.PlayTime + S.FedIntervalMinutes * 60f;
                if (rnd.Next(100) < S.FedChance) StartAttack();
            }

            if (cur == null) { WatchRetake(player, zone); return; }
            if (cur.Retake) { TickRetake(player, zone); return; }
            TickDefence(player, zone);
        }

        // --------------------------------------------------------------- the attack

        public bool StartAttack()
        {
            // Returns false when the feature is off, a fight is running, or no district is
            // eligible.
            if (!Active || cur != null) return false;
            // Only one of our districts that is not already being fought over.
            var pick = Map.DistrictsOf(S.MyGangId, S).Where(x => gw.Wars.WarIn(x) == null).ToList();
            if (pick.Count == 0) return false;
            int d = pick[rnd.Next(pick.Count)];

            // The pool never starts below 3. A district with 1 fighter still gets a pool of 3.
            cur = new Assault
            {
                District = d,
                EndsAt = S.PlayTime + S.FedDefendMinutes * 60f,
                Pool = Math.Max(3, Map.Fighters(d))
            };
            cur.Blip = Skull(d);

            Toast.Show(Loc.T("fed.attack"), Map.AreaName(d), Theme.Accent,
                       $"{Loc.T("fed.attack.note")} {S.FedDefendMinutes} {Loc.T("set.min")}");
            Gfx.Sound("Mission_Failed");
            Log.Write($"Federals storm district {d} (fighters {cur.Pool}).");
            return true;
        }

        private void TickDefence(Ped player, Zone zone)
        {
            var a = cur;
            // Lost the district by some other route - nothing left to defend.
            if (Map.DistrictOwner(a.District) != S.MyGangId) { End(); return; }

            bool here = (gw.Possession.Active && gw.Possession.District == a.District)
                     || (zone != null && zone.District == a.District);

            float left = a.EndsAt - S.PlayTime;
            Objective = $"{Loc.T("fed.defend")} {Map.AreaName(a.District)}: {Clock(left)}   {Loc.T("fed.fighters")}: {a.Pool}";

            // The player only counts as engaged while standing in the district. Once set, Engaged
            // stays set for the rest of the fight.
            if (here)
            {
                a.Engaged = true;
                FiveStars();
                KeepWave(a, player);
                if (player.IsDead) { Lose(); return; }
            }

            if (left <= 0f)
            {
                // The timer ran out. The player wins only by having shown up at some point;
                // ignoring the attack loses the district.
                if (a.Engaged) Win(); else Lose();
            }
        }

        /// <summary>Every defender lost comes off the pool; when it runs dry the district falls.</summary>
        public bool OnBodyLost()
        {
            // Losses during a retake never touch the pool.
            if (cur == null || cur.Retake) return false;
            // The pool is clamped so it never drops below zero. A true return means defenders are
            // still left.
            cur.Pool = Math.Max(0, cur.Pool - 1);
            if (cur.Pool <= 0) { Lose(); return false; }
            return true;
        }

        private void Win()
        {
            // The district is read before End clears cur.
            int d = cur.District;
            End();
            Stats.Add("fedsrepelled", 1);
            var me = S.Find(S.MyGangId);
            Toast.Show(Loc.T("fed.won"), Map.AreaName(d), Col.Rgb(me != null ? me.Color : 0xFFFFFF),
                       Loc.T("fed.won.note"));
            Gfx.Sound("Mission_Pass_Notify");
            Log.Write($"Federals repelled in district {d}.");
        }

        private void Lose()
        {
            int d = cur.District;
            End();
            // Any possession in the district is ended before its owner changes.
            if (gw.Possession.Active && gw.Possession.District == d) gw.Possession.Return(false);
            gw.Ai.ReleaseDistrict(d);

            Map.SetDistrictOwner(d, "");
            // Subtracting the current amount leaves exactly zero; 45 resources means an adjustment
            // of -45.
            Map.AdjustResources(d, -Map.Resources(d), false);     // an occupied area holds nothing
            // The check keeps the list free of duplicates when the same district is lost again.
            if (!S.FedDistricts.Contains(d)) S.FedDistricts.Add(d);
            gw.SaveSettings();
            gw.OnTerritoryChanged();
            // The area marks are rebuilt so the newly occupied district flashes.
            ShowBlips();

            Stats.Add("fedlost", 1);
            Toast.Show(Loc.T("fed.lost"), Map.AreaName(d), Theme.Accent, Loc.T("fed.lost.note"));
            Log.Write($"Federals took district {d}.");
        }

        // --------------------------------------------------------------- the retake

        private void WatchRetake(Ped player, Zone zone)
        {
            if (zone == null || !IsFed(zone.District)) return;
            // A retake never starts while a possession is active.
            if (gw.Possession.Active) return;
            int crew = gw.Ai.CompanionsNear(player);
            // At least two companions must be nearby. The banner shows the count, such as "1/2".
            if (crew < 2) { Objective = Loc.T("fed.zone") + ": " + Loc.T("fed.zone.need") + " " + crew + "/2"; return; }

            // A retake has no fighter pool, because OnBodyLost ignores it.
            cur = new Assault { District = zone.District, Retake = true,
                                EndsAt = S.PlayTime + S.FedRetakeMinutes * 60f };
            cur.Blip = Skull(zone.District);
            Toast.Show(Loc.T("fed.retake"), Map.AreaName(zone.District), Theme.Accent,
                       $"{Loc.T("fed.retake.note")} {S.FedRetakeMinutes} {Loc.T("set.min")}");
            Log.Write($"Retake of federal district {zone.District} started.");
        }

        private void TickRetake(Ped player, Zone zone)
        {
            var a = cur;
            // Death fails the retake wherever the player is.
            if (player.IsDead) { FailRetake(); return; }

            bool here = zone != null && zone.District == a.District;
            float left = a.EndsAt - S.PlayTime;

            if (!here)
            {
                // Leaving the area is allowed, but you have ReturnSeconds to come back or the retake fails.
                if (a.AwaySince < 0f) a.AwaySince = Ui.Ui.Time;
                // The away clock uses Ui time, while the retake timer keeps running on play time.
                // With ReturnSeconds 30 and 12 s away, 18 s remain.
                float back = S.ReturnSeconds - (Ui.Ui.Time - a.AwaySince);
                Objective = $"{Loc.T("fed.back")} {Math.Ceiling(Math.Max(0f, back))} {Loc.T("hud.sec")}";
                if (back <= 0f) FailRetake();
                return;
            }
            // Coming back resets the away allowance in full.
            a.AwaySince = -1f;
            a.Engaged = true;

            Objective = Loc.T("fed.retaking") + " " + Map.AreaName(a.District) + ": " + Clock(left);
            FiveStars();
            KeepWave(a, player);

            // The retake completes only on a tick when the player is inside the district.
            if (left > 0f) return;

            int d = a.District;
            End();
            S.FedDistricts.Remove(d);
            Map.SetDistrictOwner(d, S.MyGangId);
            // This sets resources to exactly 30 whatever was there; 0 resources means an
            // adjustment of +30.
            Map.AdjustResources(d, 30 - Map.Resources(d), false);
            gw.SaveSettings();
            gw.OnTerritoryChanged();
            ShowBlips();

            Stats.Add("fedretaken", 1);
            var me = S.Find(S.MyGangId);
            Toast.Show(Loc.T("fed.retaken"), Map.AreaName(d), Col.Rgb(me != null ? me.Color : 0xFFFFFF));
            Gfx.Sound("Mission_Pass_Notify");
            Log.Write($"Federal district {d} retaken.");
        }

        private void FailRetake()
        {
            int d = cur.District;
            End();
            Toast.Show(Loc.T("fed.retake.fail"), Map.AreaName(d), Theme.Accent);
            Log.Write($"Retake of district {d} failed.");
        }

        // --------------------------------------------------------------- the attackers

        /// <summary>
        /// Hand the fight to the gang AI as a hostile squad, and send a fresh one when it is wiped out
        /// or no longer active.
        /// </summary>
        private void KeepWave(Assault a, Ped player)
        {
            // The current wave is kept while the AI still runs it and it has not been wiped.
            if (a.Wave != null && gw.Ai.IsSquadActive(a.Wave) && !a.Wave.Wiped) return;
            // The old squad is ended before a new one is started, so the AI never holds two.
            if (a.Wave != null) gw.Ai.EndSquad(a.Wave);
            int n = Difficulty.IsHard ? 12 : Difficulty.IsEasy ? 6 : 9;
            a.Wave = gw.Ai.StartSquad(Id, Map.DistrictZones(a.District), n, true, S.MyGangId);
            // This runs again with every new wave.
            gw.Ai.EngageDefenders(a.District);
        }

        static void FiveStars()
        {
            // The cap is raised first so a level of 5 can take hold.
            Game.MaxWantedLevel = 5;
            // The call is skipped once at five stars, so the level is not re-applied every frame.
            if (Function.Call<int>(Hash.GET_PLAYER_WANTED_LEVEL, Game.Player) >= 5) return;
            Function.Call(Hash.SET_PLAYER_WANTED_LEVEL, Game.Player, 5, false);
            Function.Call(Hash.SET_PLAYER_WANTED_LEVEL_NOW, Game.Player, false);
        }

        private void End()
        {
            if (cur == null) return;
            if (cur.Wave != null) gw.Ai.EndSquad(cur.Wave);
            if (cur.Blip != 0) new Blip(cur.Blip).Delete();
            // The flag is read before cur is cleared. The wanted level is only wiped if the fight
            // was engaged, so an ignored attack leaves the player's own stars alone.
            bool engaged = cur.Engaged;
            cur = null;
            Objective = null;
            if (engaged)
            {
                Function.Call(Hash.SET_PLAYER_WANTED_LEVEL, Game.Player, 0, false);
                Function.Call(Hash.SET_PLAYER_WANTED_LEVEL_NOW, Game.Player, false);
            }
        }

        private static string Clock(float seconds)
        {
            // Seconds round up and clamp at zero: 125.3 becomes 126, shown as "2:06", and a
            // negative value shows "0:00".
            int s = Math.Max(0, (int)Math.Ceiling(seconds));
            return (s / 60) + ":" + (s % 60).ToString("00");
        }

        private int Skull(int d)
        {
            var c = Map.DistrictCenter(d);
            int b = Function.Call<int>(Hash.ADD_BLIP_FOR_COORD, c.X, c.Y, 0f);
            Function.Call(Hash.SET_BLIP_SPRITE, b, 303);              // skull
            Function.Call(Hash.SET_BLIP_COLOUR, b, 3);
            Function.Call(Hash.SET_BLIP_FLASHES, b, true);
            Function.Call(Hash.SET_BLIP_AS_SHORT_RANGE, b, false);
            Function.Call(Hash.SET_BLIP_ROUTE, b, true);
            new Blip(b).Name = Loc.T("fed.blip");
            return b;
        }

        // --------------------------------------------------------------- area marking

        public void ShowBlips()
        {
            // Existing blips are cleared first, so repeated calls never stack area blips.
            HideBlips();
            if (!S.GangWarEnabled) return;
            foreach (int d in S.FedDistricts)
                foreach (Zone z in Map.DistrictZones(d))
                {
                    float w = z.X2 - z.X1, h = z.Y2 - z.Y1;
                    // The area blip is centred on the zone rectangle. X1 100 and X2 300 give a
                    // width of 200 and a centre X of 200.
                    int b = Function.Call<int>(Hash.ADD_BLIP_FOR_AREA, z.X1 + w / 2f, z.Y1 + h / 2f, 0f, w, h);
                    Function.Call(Hash.SET_BLIP_ROTATION, b, 0);
                    // Alpha is capped at 255, so MapAlpha 230 gives 255.
                    Function.Call(Hash.SET_BLIP_ALPHA, b, System.Math.Min(255, S.MapAlpha + 40));
                    Function.Call(Hash.SET_BLIP_DISPLAY, b, 3);
                    Function.Call(Hash.SET_BLIP_AS_SHORT_RANGE, b, true);
                    Function.Call(Hash.SET_BLIP_HIDDEN_ON_LEGEND, b, true);
                    areaBlips.Add(b);
                }
            // Zero lets the next FlashBlips recolour the new blips at once.
            nextFlash = 0f;
        }

        public void HideBlips()
        {
            foreach (int b in areaBlips) new Blip(b).Delete();
            areaBlips.Clear();
        }

        /// <summary>Flash the occupied areas red and blue, like a light bar.</summary>
        private void FlashBlips()
        {
            // The marks are redrawn after HideBlips has cleared them, for example after the
            // feature was off.
            if (areaBlips.Count == 0 && S.FedDistricts.Count > 0 && S.GangWarEnabled) ShowBlips();
            if (Ui.Ui.Time < nextFlash) return;
            // The colour toggles every half second, so one red and blue cycle takes 1 s.
            nextFlash = Ui.Ui.Time + 0.5f;
            blipRed = !blipRed;
            // Colours are RGBA ints. 0xD82020FF is above int.MaxValue, so it needs an unchecked
            // cast.
            int colour = blipRed ? unchecked((int)0xD82020FF) : 0x2050E0FF;
            foreach (int b in areaBlips) Function.Call(Hash.SET_BLIP_COLOUR, b, colour);
        }

        /// <summary>
        /// This follows the same red and blue phase as the map blips, at alpha 0x96.
        /// </summary>
        public Col FlashColour { get { return blipRed ? new Col(0xD8, 0x20, 0x20, 0x96) : new Col(0x20, 0x50, 0xE0, 0x96); } }

        /// <summary>Ends any fight and clears the area marks from the map.</summary>
        public void Shutdown()
        {
            End();
            HideBlips();
        }

        public void Reset()
        {
            Shutdown();
        }

        #region Assault
        /// <summary>
        /// The state of one running fight, either a defence or a retake.
        /// </summary>
        class Assault
        {
            public int District;
            public bool Retake;
            public float EndsAt;
            /// <summary>
            /// Only the defence uses the pool.
            /// </summary>
            public int Pool;
            public bool Engaged;
            public Squad Wave;
            public int Blip;
            /// <summary>
            /// Stays at -1 while the player is inside the retake district.
            /// </summary>
            public float AwaySince = -1f;
        }
        #endregion
    }
}

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using StreetsOfLS.Core;
using StreetsOfLS.Ui;
using Col = StreetsOfLS.Ui.Col;
using Theme = StreetsOfLS.Ui.Theme;

namespace StreetsOfLS.Gangs
{
    /// <summary>
    /// The interior of contested ground. Gang members notice a stranger who idles on their turf,
    /// then come over with insults and shoves, and finally attack. Friends of the gang are left alone.
    /// </summary>
    public partial class GangAi
    {
        void Watch(Session s, Ped player, float dt)
        {
            // Once a gang is hostile, it stays that way here; only Release turns it back.
            if (s.Alert == Alert.Hostile) return;
            if (FriendlyToPlayer(s.GangId))
            {
                if (s.Alert == Alert.Provoked) CalmDown(s); // a friend of the gang → nothing escalates
                // The idle time is cleared, so a gang that stops being friendly starts counting
                // from zero.
                s.Idle = 0;
                return;
            }

            if (s.Alert == Alert.Calm)
            {
                // Standing around draws attention; moving on lets it fade.
                var speed = player.IsInVehicle() ? player.CurrentVehicle.Speed : player.Speed;
                // Idle time drains at the same rate it builds up. For example, standing still for
                // 4 s and then moving for 1 s leaves 3 s.
                if (speed < IdleSpeed) s.Idle += dt; else s.Idle = Math.Max(0f, s.Idle - dt);
                // A district where everyone is dead never provokes.
                if (s.Idle >= S.NoticeSeconds && s.Alive > 0) Provoke(s, player);
                return;
            }

            // Provoked long enough: the quarrel turns into a fight.
            if (Ui.Ui.Time >= s.FireAt) { GoHostile(s); return; }

            // The provokers close in: drive up, get out, walk over, then insult and shove.
            foreach (var m in s.Members)
            {
                if (!m.Provoker || m.Dead) continue;
                if (Ui.Ui.Time < m.NextAct) continue;

                var dist = m.Ped.Position.DistanceTo(player.Position);
                if (m.Ped.IsInVehicle())
                {
                    var car = m.Ped.CurrentVehicle;
                    // Only the driver is given a destination; passengers just wait for the next
                    // check.
                    bool driving = car.Driver != null && car.Driver.Handle == m.Ped.Handle;
                    // Beyond 22 m the member keeps driving, and closer than that gets out.
                    if (dist > 22f)
                    {
                        if (driving) DriveTo(m.Ped, car, player.Position, 15f, StyleNormal, 12f);
                        m.NextAct = Ui.Ui.Time + 2.5f;
                    }
                    else
                    {
                        LeaveCar(m.Ped, car);
                        m.NextAct = Ui.Ui.Time + 1.8f;
                    }
                    continue;
                }

                // The 2.6 m threshold sits above the 1.8 m stop distance, so a member who has
                // arrived moves on to insults.
                if (dist > 2.6f)
                {
                    // The member stops within 1.8 m; from more than 15 m away it uses the faster
                    // 2.5 speed.
                    Function.Call(Hash.TASK_GO_TO_ENTITY, m.Ped, player, -1, 1.8f, dist > 15f ? 2.5f : 1.2f, 1 << 30, 0);
                    m.NextAct = Ui.Ui.Time + 1.5f;
                    continue;
                }

                Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, m.Ped, player, 1200);
                m.Ped.PlayAmbientSpeech(Insults[rnd.Next(Insults.Length)], SpeechModifier.ForceShouted);
                // A member shoves only from within 1.9 m, and only when the player is on foot.
                if (dist < 1.9f && !player.IsInVehicle()) Shove(m.Ped, player);
                // The gap between insults is random, from 2.5 to 4.5 s.
                m.NextAct = Ui.Ui.Time + 2.5f + (float)rnd.NextDouble() * 2f;
            }
        }

        void Provoke(Session s, Ped player)
        {
            s.Alert = Alert.Provoked;
            s.FireAt = Ui.Ui.Time + S.FireSeconds;
            // Send three to five of the nearest — enough to be unmissable before it turns ugly.
            int want = rnd.Next(3, 6);
            foreach (var m in s.Members.Where(m => !m.Dead)
                                      .OrderBy(m => m.Ped.Position.DistanceTo(player.Position)).Take(want))
            { m.Provoker = true; m.NextAct = 0; if (!m.Ped.IsInVehicle()) Function.Call(Hash.CLEAR_PED_TASKS, m.Ped); }
            // The living crew of a provoker's car come along too.
            foreach (var drv in s.Members.Where(m => m.Provoker && m.Ride != null).ToList())
                foreach (var c in drv.Ride.Crew.Where(c => !c.Dead)) c.Provoker = true;

            var gang = S.Find(s.GangId);
            Toast.Show(Loc.T("gw.noticed"), gang?.Name ?? "",
                Col.Rgb(gang?.Color ?? 0xFF4655), null);
            // The dictionary is requested now so it has time to load before the first shove; Shove
            // skips the animation if it is still not loaded.
            Function.Call(Hash.REQUEST_ANIM_DICT, ShoveDict);
        }

        void Shove(Ped ped, Ped player)
        {
            if (Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, ShoveDict))
                Function.Call(Hash.TASK_PLAY_ANIM, ped, ShoveDict, ShoveAnim, 8f, -8f, 1200, 48, 0f, false, false, false);
            // Now and then the shove knocks the player over.
            if (rnd.NextDouble() < 0.35)
            {
                var away = (player.Position - ped.Position).Normalized;
                // The player ragdolls for 600 to 900 ms, then gets pushed away from the shover
                // with a horizontal force of 6 and a lift of 1.
                Function.Call(Hash.SET_PED_TO_RAGDOLL, player, 600, 900, 0, false, false, false);
                Function.Call(Hash.APPLY_FORCE_TO_ENTITY, player, 1, away.X * 6f, away.Y * 6f, 1f, 0f, 0f, 0f, 0, false, true, true, false, true);
            }
        }

        /// <summary>The player turned out to be a friend — the gang shrugs and goes back to idling.</summary>
        void CalmDown(Session s)
        {
            s.Alert = Alert.Calm; s.Idle = 0;
            foreach (var m in s.Members.Where(m => m.Provoker && !m.Dead)) { m.Provoker = false; Idle(m); }
        }

        /// <summary>Done shoving: the gang turns hostile to the player and every living member attacks,
        /// each with an enemy blip.</summary>
        void GoHostile(Session s)
        {
            // This makes repeat calls no-ops, so members are not tasked twice and the toast does
            // not repeat.
            if (s.Alert == Alert.Hostile) return;
            s.Alert = Alert.Hostile;
            // The relation is set to hate before the combat tasks are given.
            SetAttitude(s.GangId, Relationship.Hate);
            foreach (var m in s.Members.Where(m => !m.Dead)) Attack(m);
            var gang = S.Find(s.GangId);
            Toast.Show(Loc.T("gw.war"), gang?.Name ?? "",
                Col.Rgb(gang?.Color ?? 0xFF4655), null);
        }

        void Attack(Member m)
        {
            var player = Game.Player.Character;
            Function.Call(Hash.TASK_COMBAT_PED, m.Ped, player, 0, 16);
            // No gang is passed, so attackers get a red blip with Rgb set to -1.
            EnemyBlip(m);
        }

        #region Blips

        static void FriendlyBlip(Member m)
        {
            if (m.Blip != null) return;
            m.Blip = m.Ped.AddBlip();
            m.Blip.Color = BlipColor.Green; m.Blip.Scale = 0.5f; m.Blip.IsShortRange = true; m.Blip.IsFriendly = true;
        }

        /// <summary>Flips the war phase every 0.4 seconds. Members of sessions hostile to the player, and of
        /// squads that are hostile to the player or target the player's gang, flash; the player's own gang
        /// never does.</summary>
        void UpdateWarBlips()
        {
            if (Ui.Ui.Time < nextWarBlips) return;
            // The colour flips at each beat, so one full on-off cycle takes two beats.
            nextWarBlips = Ui.Ui.Time + 0.4f;       // ~0.8s cycle
            WarPhaseRed = !WarPhaseRed;

            foreach (var s in sessions.Values)
            {
                bool warRed = s.GangId != S.MyGangId && s.Alert == Alert.Hostile;
                foreach (var m in s.Members) if (!m.Dead) Flash(m, warRed);
            }

            foreach (var sq in squads)
            {
                bool warRed = sq.GangId != S.MyGangId && (sq.HostileToPlayer || sq.TargetGang == S.MyGangId);
                foreach (var m in sq.Members) if (!m.Dead) Flash(m, warRed);
            }

            // Drop flashers that are gone; repaint the rest for this phase.
            for (int i = Flashers.Count - 1; i >= 0; i--)
            {
                var m = Flashers[i];
                // The loop walks backwards so that RemoveAt never skips the entry after the one it
                // removes.
                if (m.Dead || m.Blip == null || m.Ped == null || !m.Ped.Exists() || m.Ped.IsDead)
                    Flashers.RemoveAt(i);
                else Paint(m, WarPhaseRed);
            }
        }

        /// <summary>Repaint a stored blip. The <c>ShownRed</c> guard avoids redundant native writes; a
        /// red phase, or a member without a gang colour, is painted plain red, otherwise the gang colour.</summary>
        static void Paint(Member m, bool red)
        {
            // Flash(m, false) runs for every calm member on every beat, so this guard keeps those
            // repeated calls from writing to the native each time.
            if (m.Blip == null || m.ShownRed == red) return;
            m.ShownRed = red;
            // The gang colour is shifted up one byte and the low byte is set to 0xFF; for example,
            // 0xFF4655 becomes 0xFF4655FF.
            if (!red && m.Rgb >= 0)
                Function.Call(Hash.SET_BLIP_COLOUR, m.Blip.Handle, (m.Rgb << 8) | 0xFF);
            else m.Blip.Color = BlipColor.Red;
        }

        /// <summary>Start or stop a member's war flicker — a bigger blip while it lasts — tracked in
        /// <c>Flashers</c> so the per-beat repaint stays cheap.</summary>
        internal static void Flash(Member m, bool on)
        {
            // Members without a blip never enter Flashers.
            if (m.Blip == null || m.Flashing == on) return;
            m.Flashing = on;
            m.Blip.Scale = on ? 0.75f : 0.6f;
            // The Contains check keeps a member from being listed twice.
            if (on) { if (!Flashers.Contains(m)) Flashers.Add(m); }
            else { Flashers.Remove(m); Paint(m, false); }
        }

        /// <summary>Give a gang member an enemy blip in its gang's colour, or red without a gang.</summary>
        internal static void EnemyBlip(Member m, Gang gang = null)
        {
            // A member only ever gets one blip, so a member who already has one, friendly or
            // enemy, keeps its old colour and name.
            if (m.Blip != null || m.Ped == null || !m.Ped.Exists()) return;
            m.Flashing = false; m.ShownRed = false;
            // Here -1 means there is no gang colour, and Paint then falls back to plain red.
            m.Rgb = gang != null ? gang.Color : -1;
            m.Blip = m.Ped.AddBlip();
            if (gang != null) Function.Call(Hash.SET_BLIP_COLOUR, m.Blip.Handle, (gang.Color << 8) | 0xFF);
            else m.Blip.Color = BlipColor.Red;
            m.Blip.Scale = 0.6f; m.Blip.IsShortRange = false; m.Blip.Name = gang?.Name ?? "Enemy";
        }
        #endregion

        #region Unlocking

        /// <summary>Once nobody holds the district any more, the player's gang may take it over — provided
        /// the player has a gang and it can pay the attack cost.</summary>
        void CheckCapture(Session s)
        {
            if (s.GangId == S.MyGangId || s.Pending.Count > 0) return;   // own ground, or the fight is still on
            if (s.Alive > 0) return;                                     // somebody is still holding it
            if (gw.Wars.WarIn(s.District) != null) return;                // a running war owns this district

            // A district left empty for EmptyCaptureSeconds is the player's gang's for the taking;
            // otherwise the player must have killed some of its members.
            if (s.Members.Count == 0 && gw.Map.Fighters(s.District) == 0)
            {
                // A negative EmptySince means the timer has not started yet, so the toast appears
                // only when the timer starts.
                if (s.EmptySince < 0)                                    // cleared but unclaimed — start watching
                {
                    s.EmptySince = Ui.Ui.Time;
                    Ui.Toast.Show(Loc.T("gw.empty"), S.Find(s.GangId)?.Name ?? "",
                        Theme.Accent, $"{Loc.T("gw.empty.note")} {EmptyCaptureSeconds:0} {Loc.T("hud.sec")}", "empty");
                }
                // The district stays unclaimable until EmptyCaptureSeconds have passed since it
                // was first found empty.
                if (Ui.Ui.Time - s.EmptySince < EmptyCaptureSeconds) return;
            }
            else if (s.Members.Count == 0 || s.KilledByPlayer == 0) return;  // nothing here to "take"

            if (string.IsNullOrEmpty(S.MyGangId))      // claimable, but the player hasn't founded a gang to wear it
            {
                // Each hint shows once per session, because this check runs again every time it is
                // called.
                if (!s.NoGangHintShown) { s.NoGangHintShown = true; Ui.Toast.Show(Loc.T("gw.cleared"), Loc.T("gw.pickgang"), Theme.Accent); }
                return;
            }

            var gang = S.Find(S.MyGangId);
            // The cost is paid before anything changes hands; if the payment fails, ownership,
            // wars and relations are left as they were.
            if (!gw.Map.SpendResources(S.MyGangId, S.AttackCost, S))   // paid takeover — broke, and it stays someone else's
            {
                if (!s.NoFundsHintShown) { s.NoFundsHintShown = true; Ui.Toast.Show(Loc.T("gw.cleared"), Loc.T("cost.nofunds"), Theme.Accent, $"{Loc.T("cost.need")}: {S.AttackCost}"); }
                return;
            }

            // The owner is read before SetDistrictOwner replaces it, because the old gang is still
            // needed for the log and for the neutral reset below.
            var previous = s.GangId;
            gw.Map.SetDistrictOwner(s.District, S.MyGangId);          // the street is theirs now
            gw.Wars.Cancel(s.District);
            Log.Write($"District {s.District} captured from {previous} by {S.MyGangId}.");
            SetAttitude(previous, Relationship.Neutral);              // the old owners back to neutral

            Release(s);
            Active = null;
            gw.OnTerritoryChanged();
            Ui.Toast.Show(Loc.T("gw.captured"), gang.Name, Col.Rgb(gang.Color), null);
            Gfx.Sound("Mission_Pass_Notify", "DLC_HEISTS_GENERAL_FRONTEND_SOUNDS");
        }
        #endregion

        #region Teardown

        void Release(Session s)
        {
            // The raid and hangouts are released first, while the member list is still filled.
            ReleaseRaid(s);
            ReleaseHangout(s);
            var player = Game.Player.Character;
            foreach (var m in s.Members)
            {
                m.Blip?.Delete(); m.Blip = null;
                if (!m.Ped.Exists()) continue;
                // Without a player, every member counts as far.
                bool far = player == null || m.Ped.Position.DistanceTo(player.Position) > 150f;
                // Only living members who are more than 150 m away and off screen get deleted;
                // everyone else, including bodies, is handed back to the game.
                if (!m.Dead & far && !m.Ped.IsOnScreen) m.Ped.Delete();
                else
                {
                    // The living wander off rather than stand there.
                    if (!m.Dead && s.Alert == Alert.Hostile)
                    {
                        Function.Call(Hash.CLEAR_PED_TASKS, m.Ped);
                        var p = m.Ped.Position;
                        Function.Call(Hash.TASK_WANDER_IN_AREA, m.Ped, p.X, p.Y, p.Z, 30f, 3f, 6f);
                    }
                    m.Ped.MarkAsNoLongerNeeded();
                }
            }
            s.Members.Clear();
            foreach (var v in s.Vehicles) if (v.Exists()) v.MarkAsNoLongerNeeded();
            s.Vehicles.Clear();
            // Removing the session here also keeps it from being counted by the check at the end.
            sessions.Remove(s.District);
            gw.Streaks.EndFight(s.District);

            if (Active == s) Active = null;
            // Release removed this session from sessions above, so this check sees only the other
            // sessions; the gang goes back to neutral only when none of them is still hostile with
            // the player.
            if (s.Alert == Alert.Hostile && !sessions.Values.Any(o => o.GangId == s.GangId && o.Alert == Alert.Hostile))
                SetAttitude(s.GangId, Relationship.Neutral);
        }

        public void ReleaseGang(string gangId)
        {
            // ToList takes a copy, because Release removes the session from sessions while the
            // loop is still running.
            foreach (var s in sessions.Values.Where(s => s.GangId == gangId).ToList()) Release(s);
            foreach (var q in squads.Where(q => q.GangId == gangId || q.TargetGang == gangId).ToList()) EndSquad(q);
            if (WarAway != null && WarAway.GangId == gangId) WarAway = null;
        }

        public void ReleaseAll()
        {
            ReleaseKeeper();
            foreach (var s in sessions.Values.ToList()) Release(s);
            foreach (var q in squads.ToList()) EndSquad(q);
            neutral = null; Active = null; WarAway = null;
            DismissAll();
            // The wanted level cap is restored only if this code had lowered it.
            if (wantedSuppressed) { Game.MaxWantedLevel = 5; wantedSuppressed = false; }
        }

        #endregion

        /// <summary>Every few seconds, unless a mission runs: the stock street gangs tied to the player's gang
        /// respect the player and that gang. When the player's gang changes, or the gang war is off, the
        /// street gangs tied to the previous gang go back to neutral.</summary>
        void StreetGangFriendly(Ped player)
        {
            if (Ui.Ui.Time < nextStreetGang) return;
            nextStreetGang = Ui.Ui.Time + 5f;
            // A mission runs its own gangs — leave its groups alone.
            if (Function.Call<bool>(Hash.GET_MISSION_FLAG)) return;
            // The empty string stands for no alliance, either when the war is off or when the
            // player has no gang.
            string set = gw.Enabled ? S.MyGangId ?? "" : "";
            // On the first run streetGangSet is null, so there is nothing to reset.
            if (streetGangSet != null && streetGangSet != set && StreetGroups.TryGetValue(streetGangSet, out var oldG))
                foreach (var g in oldG) SetStreetGroup(g, player, Relationship.Neutral);   // back to neutral
            streetGangSet = set;
            // The new set is recorded even if it has no street groups.
            if (!StreetGroups.TryGetValue(set, out var allyG)) return;
            foreach (var g in allyG)
            {
                SetStreetGroup(g, player, Relationship.Respect);
                // The street group and the player's gang respect each other.
                int a = Function.Call<int>(Hash.GET_HASH_KEY, g), b = Group(set).Hash;
                // The relation is set in both directions.
                Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, 1, a, b);
                Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, 1, b, a);
            }
        }

        /// <summary>Set the relation between one stock gang's relationship group and the player's, both ways.</summary>
        static void SetStreetGroup(string name, Ped player, Relationship r)
        {
            int g = Function.Call<int>(Hash.GET_HASH_KEY, name), pg = player.RelationshipGroup.Hash;
            Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, (int)r, g, pg);
            Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, (int)r, pg, g);
        }

        #region Gang relations

        internal RelationshipGroup Group(string gangId)
        {
            // Groups are created on first use and cached, so each gang id maps to one group.
            if (!groups.TryGetValue(gangId, out var g))
                groups[gangId] = g = World.AddRelationshipGroup("SOL_" + gangId.ToUpperInvariant());
            return g;
        }

        /// <summary>Sets the gang's relation to the player. Unless it is respect, the gang's relation to the
        /// player's own gang follows: hate stays hate, anything else becomes neutral.</summary>
        internal void SetAttitude(string gangId, Relationship r)
        {
            var player = Game.Player.Character;
            // With no player character, nothing changes, including the gang-to-gang relation.
            if (player == null || !player.Exists()) return;
            var g = Group(gangId);
            g.SetRelationshipBetweenGroups(player.RelationshipGroup, r, true);
            // Respect, or the player's own gang, leaves the gang-to-gang relation untouched.
            if (!string.IsNullOrEmpty(S.MyGangId) && gangId != S.MyGangId && r != Relationship.Respect)
            {
                g = Group(gangId);
                g.SetRelationshipBetweenGroups(Group(S.MyGangId), r == Relationship.Hate ? Relationship.Hate : Relationship.Neutral, true);
            }
        }
        #endregion

        public event Action MarketRequested;
        public bool MarketPrompt { get; private set; }
        public MarketStall Market { get; private set; }            // the stall you're standing at, for the panel

        /// <summary>True while the player still stands at a living seller's stall in a calm district.</summary>
        public bool MarketStillOpen(Ped player)
            => Market != null && Market.Seller != null && Market.Seller.Exists() && !Market.Seller.IsDead
                && Active != null && Active.Alert == Alert.Calm
                && player.Position.DistanceTo(Market.Seller.Position) < 5f
                && hangouts.Values.Any(l => l.Any(h => h.Stall == Market));

        bool InHangout(Member m) => hangouts.Values.Any(l => l.Any(h => h.Crowd.Contains(m) || h.Dj == m));

        /// <summary>Console-only test hook: force one merchant stall or party into the player's loaded,
        /// quiet district. Returns null after planting it, or a localized refusal.</summary>
        public string ForceHangout(string kind)
        {
            var player = Game.Player.Character;
            var s = Active;
            if (s == null || s.Alert != Alert.Calm || s.WarMode || RaidOn(s)) return Loc.T("set.testnodistrict");
            if (!hangouts.TryGetValue(s, out var list)) hangouts[s] = list = new List<Hangout>();
            var want = kind == "party" ? HangoutKind.Party : HangoutKind.Market;

            // One of each kind at a time, and no more than four in all.
            foreach (var h in list.Where(h => h.Kind == want).ToList()) { DropHangout(h); list.Remove(h); }
            // After the same kind has been dropped, a full list loses its oldest entry, so the
            // list never holds more than four after the add.
            if (list.Count >= 4) { DropHangout(list[0]); list.RemoveAt(0); }

            var pool = s.Members.Where(m => !m.Dead && m.Ped.Exists() && !m.Ped.IsInVehicle()
                && !m.Provoker && m.FriendId == null && !InHangout(m) && !InRaid(m)).ToList();
            var gang = S.Find(s.GangId);
            // At least three free members are needed, and a market also needs a gang vehicle.
            if (pool.Count < 3 || gang == null || (want == HangoutKind.Market && gang.Vehicles.Count == 0)) return Loc.T("set.testfail");

            foreach (var m in pool) EndLife(m, true);
            var made = want == HangoutKind.Party ? MakeParty(s, pool, player, true) : MakeMarket(s, gang, pool, player, true);
            if (made == null) return Loc.T("set.testfail");
            list.Add(made);
            return null;
        }
    }
}

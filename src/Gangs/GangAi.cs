/*
 * Runs the gang AI every frame. Tick keeps one Session per district the player has entered, keyed
 * by district number, and starts a new one when the player enters a district held by a gang.
 * Sessions are released when the player is far away, has been gone too long, or has stayed away
 * from a hostile gang past its return window. Each tick updates all sessions' members and patrols,
 * then companions, squads, wanted level and recruiting; spawning, parking, hangouts and watching
 * run only for the district the player stands in. Recruited peds move from a session's member list
 * into the companions list, and threat checks read the sessions and squads to tell rival fighters
 * from the player's own gang.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using StreetsOfLS.Core;
using StreetsOfLS.Ui;

namespace StreetsOfLS.Gangs
{
    public partial class GangAi
    {
        private const float SpawnNear = 20f;
        /// <summary>
        /// Clamps the spawn setting to 40..250; for example, a setting of 300 gives 250 and a
        /// setting of 10 gives 40.
        /// </summary>
        private float SpawnFar => Math.Max(40f, Math.Min(250f, S.SpawnFarthest));
        private const float ReleaseAfter = 90f;
        private const float ReleaseDistance = 600f;
        private const float IdleSpeed = 1.5f;
        private const string ShoveDict = "reaction@shove";
        private const string ShoveAnim = "shove_var_a";
        private readonly GangWar gw;
        private float nextSpawn, nextPatrol;
        /// <summary>
        /// Latch so the death handlers run once per death; it is reset on the first tick with a
        /// living player.
        /// </summary>
        private bool deathHandled;
        private readonly Random rnd = new Random();
        private readonly Dictionary<int, Session> sessions = new Dictionary<int, Session>();
        private readonly Dictionary<string, RelationshipGroup> groups = new Dictionary<string, RelationshipGroup>();
        /// <summary>
        /// Time the player entered their own gang's turf, or -1 while they are elsewhere.
        /// </summary>
        private float ownTurfSince = -1f;

        // Companions the player has recruited - a separate, friendlier lot.
        private readonly List<Member> companions = new List<Member>();
        private readonly List<Member> suspended = new List<Member>();
        private readonly List<(Ped ped, float endsAt)> settling = new List<(Ped, float)>();
        private readonly Dictionary<Session, List<Hangout>> hangouts = new Dictionary<Session, List<Hangout>>();
        private readonly Dictionary<Session, int> hangoutTarget = new Dictionary<Session, int>();
        private readonly Dictionary<Session, float> nextHangoutTry = new Dictionary<Session, float>();
        private readonly Dictionary<Member, Life> life = new Dictionary<Member, Life>();
        private readonly List<Squad> squads = new List<Squad>();
        private float nextRaidRoll, raidCooldownUntil;
        private float nextPark, nextSeparation;
        private Member aimed;
        /// <summary>
        /// GroupSize caps how many companions join the player's ped group; any beyond it become
        /// escorts.
        /// </summary>
        private const int GroupSize = 7, HeavyShare = 15;
        /// <summary>
        /// CompanionReach is both the group's separation range and the radius companions search for
        /// threats.
        /// </summary>
        private const float CompanionReach = 175f, SettleSeconds = 12f, StandingHeight = 1.3f;
        private float nextSettle;
        private Ped heavyCarrier;
        private float nextWarBlips;
        internal static bool WarPhaseRed;
        private const int SafePavement = 28, SafeAny = 24;
        private const float MaxAboveStreet = 4f;
        private const float EmptyCaptureSeconds = 10f;
        private const string GestureDict = "gestures@m@standing@casual";
        private const string BoomboxEmitter = "SE_Script_Placed_Prop_Emitter_Boombox";
        private const int KeeperSprite = 306;
        private Ped keeper;
        private int keeperBlip, keeperDistrict;
        private float nextKeeperTry, nextLifePrune;
        internal const int StyleRushed = 1074528293;
        internal const int StyleNormal = 786603;
        private float nextStreetGang;
        private string streetGangSet;
        private const string DealDict = "mp_common";

        private NeutralCapture neutral;
        private Raid raid;

        public GangAi(GangWar gw) => this.gw = gw;

        public Session Active { get; private set; }
        public Session WarAway { get; private set; }
        private Settings S => gw.S;

        public void Tick(float dt, Ped player, Zone zone)
        {
            if (player == null || !player.Exists() || player.IsDead)
            {
                // If the player is missing rather than dead, the death handlers are skipped, but
                // everything is still released.
                if (player != null && player.Exists() && player.IsDead && !deathHandled)
                {
                    deathHandled = true;
                    OnPlayerDied();
                    gw.Wars.OnPlayerDied();
                }
                ReleaseAll();
                return;
            }
            deathHandled = false;
            Settle(player);
            StreetGangFriendly(player);
            Session zoneSession = null;
            // A district with no gang, or the one the missions hold, gets no session, so Active
            // ends up null.
            if (zone != null && zone.Gang != "" && zone.District != gw.Missions.HoldsDistrict)
            {
                // A stored session whose gang no longer matches the zone's gang is replaced, so
                // the turf can change owners.
                if (!sessions.TryGetValue(zone.District, out zoneSession) || zoneSession.GangId != zone.Gang)
                {
                    if (zoneSession != null) Release(zoneSession);
                    zoneSession = Start(zone);
                }
                // LeftAt of -1 marks a session as occupied; the away timer below reads it as zero.
                zoneSession.LeftAt = -1f;
            }
            // The session the player just left starts its away timer, and a provoked alert is
            // calmed so it doesn't linger.
            if (Active != null && Active != zoneSession)
            {
                Active.LeftAt = Ui.Ui.Time;
                Active.EmptySince = -1f;
                if (Active.Alert == Alert.Provoked) CalmDown(Active);
            }

            Active = zoneSession;
            // Cleared each tick and set again below while a hostile session is still inside its
            // return window.
            WarAway = null;
            // Iterates a copy because Release removes entries from sessions inside the loop.
            foreach (var s in sessions.Values.ToList())
            {
                UpdateMembers(s, player);
                UpdatePatrols(s, player);
                if (s == Active) continue;
                var away = s.LeftAt > 0f ? Ui.Ui.Time - s.LeftAt : 0f;
                // Hostile sessions are released only past ReturnSeconds; for example, with 60 s,
                // leaving at 100 and now 161, the gang is abandoned. Other sessions go when the
                // first zone's centre is more than 600 away in 2D, or after 90 s away, since &&
                // binds before ||.
                if (s.Alert == Alert.Hostile)
                {
                    if (away > S.ReturnSeconds)
                    {
                        var g = S.Find(s.GangId);
                        Toast.Show(Loc.T("gw.abandoned"), g?.Name ?? "", Col.Rgb(g != null ? g.Color : 0xFF4655, 255));
                        Release(s);
                    }
                    else WarAway = s;
                }
                else if (s.Zones.Count > 0 && new Vector2(player.Position.X, player.Position.Y).DistanceTo(s.Zones[0].Center) > ReleaseDistance || away > ReleaseAfter)
                    Release(s);
            }
            UpdateCompanions(player);
            UpdateSquads(player);
            UpdateWarBlips();
            UpdateNeutral(dt, player, zone);
            UpdateWanted(player);
            // Recruiting needs the player's own turf; elsewhere s is null, so aiming can only
            // dismiss companions.
            TryRecruit(Active != null && Active.GangId == S.MyGangId ? Active : null, player);
            if (raid != null) TickRaid(raid, player, Ui.Ui.Time);
            UpdateKeeper(Active, player);
            // Without an active district, the market prompt is cleared and all per-district work
            // is skipped.
            if (Active == null) { MarketPrompt = false; return; }
            SpawnPatrols(Active, player);
            SpawnPending(Active, player);
            ParkVehicles(Active, player);
            UpdateHangout(Active, player);
            UpdateLife(Active, player);
            UpdateRaid(Active, player);
            // Only rival, non-war sessions watch the player.
            if (Active.GangId != S.MyGangId && !Active.WarMode) Watch(Active, player, dt);
            CheckCapture(Active);
        }

        /// <summary>
        /// Counts living companions within 60 units of the player.
        /// </summary>
        public int CompanionsNear(Ped player) => companions.Count(m => m.Ped.Exists() && !m.Ped.IsDead && m.Ped.Position.DistanceTo(player.Position) < 60);
        public float OwnTurfWantedLeft { get; private set; }

        private void UpdateWanted(Ped player)
        {
            // A forced wanted level bypasses all suppression and clears the countdown.
            if (gw.Feds.ForceWanted) { wantedSuppressed = false; OwnTurfWantedLeft = 0f; return; }
            bool ownTurf = Active != null && !string.IsNullOrEmpty(S.MyGangId) && Active.GangId == S.MyGangId;
            if (!ownTurf) ownTurfSince = -1f;
            else if (ownTurfSince < 0f) ownTurfSince = Ui.Ui.Time;
            // Example: a window of 30, entering at 100, and now 120 gives held 20, not yet
            // permitted; if wanted, OwnTurfWantedLeft is 10.
            float held = ownTurf ? Ui.Ui.Time - ownTurfSince : 0f;
            float window = gw.Politics.WantedDelay(S.OwnTurfWantedDelay);
            bool permitted = ownTurf && held >= window;
            bool badLife = Function.Call<int>(Hash.GET_PLAYER_WANTED_LEVEL, Game.Player) > 0;
            OwnTurfWantedLeft = ownTurf && !permitted && badLife ? window - held : 0f;
            // A fight in progress (a hostile session, a live hostile squad, a mission or hitmen)
            // also suppresses police.
            bool hostile = sessions.Values.Any(s => s.Alert == Alert.Hostile) || squads.Any(q => q.HostileToPlayer && q.Alive + q.ToSpawn > 0)
                || gw.Missions.Active != null || gw.Hitmen.Active;
            if (hostile || permitted)
            {
                // The flag makes MaxWantedLevel get written once when suppression starts and once
                // when it ends, not every frame.
                if (!wantedSuppressed) { Game.MaxWantedLevel = 0; wantedSuppressed = true; }
                if (Function.Call<int>(Hash.GET_PLAYER_WANTED_LEVEL, Game.Player) > 0)
                {
                    // Both calls are needed: the first sets the level to zero and the second
                    // applies it at once.
                    Function.Call(Hash.SET_PLAYER_WANTED_LEVEL, Game.Player, 0, false);
                    Function.Call(Hash.SET_PLAYER_WANTED_LEVEL_NOW, Game.Player, false);
                }
            }
            else if (wantedSuppressed) { Game.MaxWantedLevel = 5; wantedSuppressed = false; }
        }
        /// <summary>
        /// True while this class has set MaxWantedLevel to 0.
        /// </summary>
        private bool wantedSuppressed;
        public int CompanionCount => companions.Count;
        public IReadOnlyList<Member> Companions => companions;
        public Session SessionFor(int district) => sessions.TryGetValue(district, out var s) ? s : null;

        // The ped under the aim: a gang member to recruit, or a companion to dismiss.
        public bool AimedAtRecruitable => aimed != null;
        public bool AimedIsCompanion => aimed != null && companions.Contains(aimed);

        private void TryRecruit(Session s, Ped player)
        {
            // Reset every tick so AimedAtRecruitable reflects only the current frame's aim.
            aimed = null;
            if (gw.Possession.Active || !Game.Player.IsAiming) return;
            var target = Game.Player.TargetedEntity;
            if (target == null || !target.Exists()) return;
            // Companions are matched first, so aiming at one means dismissing, never recruiting.
            aimed = companions.FirstOrDefault(m => m.Ped.Handle == target.Handle)
                 ?? s?.Members.FirstOrDefault(m => !m.Dead && m.Ped.Handle == target.Handle);
            // Control 51 is the context key (E).
            if (aimed == null || !Function.Call<bool>(Hash.IS_CONTROL_JUST_PRESSED, 0, Control.Context)) return;
            if (companions.Contains(aimed)) { Dismiss(aimed, true); aimed = null; return; }
            if (s == null) return;
            // Crew capacity comes from gw.Crew.MaxActive; a full crew shows a count such as 4/4
            // and recruits no one.
            if (companions.Count >= gw.Crew.MaxActive)
            {
                Toast.Show(Loc.T("gw.crewfull"), $"{companions.Count}/{gw.Crew.MaxActive}", Theme.Accent);
                return;
            }
            Recruit(s, aimed, player);
        }

        /// <returns>False when the crew is full or the ped is unusable; nothing is handed over.</returns>
        public bool AddCompanion(Ped ped, Ped player, string friendId = null)
        {
            if (companions.Count >= gw.Crew.MaxActive || ped == null || !ped.Exists()) return false;
            Enlist(new Member { Ped = ped, FriendId = friendId }, player);
            return true;
        }
        /// <summary>
        /// Dismisses only the first companion with a matching friend id.
        /// </summary>
        public void DismissFriend(string friendId)
        {
            var m = companions.FirstOrDefault(x => x.FriendId == friendId);
            if (m != null) Dismiss(m, true);
        }

        private void Recruit(Session s, Member m, Ped player)
        {
            s.Members.Remove(m);
            // Clamped so the session's total never goes below zero.
            s.Total = Math.Max(0, s.Total - 1);
            Enlist(m, player);
        }

        /// <summary>
        /// Shared by recruiting and AddCompanion: the ped is listed first, then removed from its
        /// life and hangout routines, so ambient behaviour stops steering it.
        /// </summary>
        private void Enlist(Member m, Ped player)
        {
            companions.Add(m);
            EndLife(m);
            LeaveHangout(m);
            // The crew may assign or replace the friend id, and the returned id is the one kept.
            m.FriendId = gw.Crew.OnJoined(m.Ped, m.FriendId);
            Function.Call(Hash.CLEAR_PED_TASKS, m.Ped);
            m.Ped.IsPersistent = true;
            // A full player group can't take more; the rest escort on their own task.
            m.Escort = player.PedGroup.MemberCount >= GroupSize;
            if (!m.Escort)
            {
                player.PedGroup.Add(m.Ped, false);
                m.Ped.NeverLeavesGroup = true;
            }
            Function.Call(Hash.SET_PED_CAN_BE_TARGETTED_BY_PLAYER, m.Ped, Game.Player, false); // they're on your side now
            Fighter(m.Ped);
            // Any blip left from gang membership is deleted before the friendly blue one is made.
            m.Blip?.Delete();
            m.Blip = m.Ped.AddBlip();
            m.Blip.Color = BlipColor.Blue;
            m.Blip.Scale = 0.75f;
            m.Blip.IsFriendly = true;
            m.Ped.PlayAmbientSpeech("GENERIC_YES", SpeechModifier.Standard);
            Gfx.Sound("SELECT", "HUD_FRONTEND_DEFAULT_SOUNDSET");
        }

        private void Dismiss(Member m, bool sayBye)
        {
            // List and blip are cleared before the existence check, so a ped that is already gone
            // still leaves the crew.
            companions.Remove(m);
            m.Blip?.Delete(); m.Blip = null;
            if (!m.Ped.Exists()) return;
            var p = Game.Player.Character;
            // Removed from the group explicitly, since NeverLeavesGroup was set on joining.
            if (p != null && p.Exists() && p.PedGroup.Contains(m.Ped)) p.PedGroup.Remove(m.Ped);
            if (sayBye && !m.Ped.IsDead)
            {
                // A quiet "BYE" and then they wander off around where they stood.
                m.Ped.PlayAmbientSpeech("GENERIC_BYE", SpeechModifier.Standard);
                Function.Call(Hash.CLEAR_PED_TASKS, m.Ped);
                var fp = m.Ped.Position;
                Function.Call(Hash.TASK_WANDER_IN_AREA, m.Ped, fp.X, fp.Y, fp.Z, 40f, 3f, 6f);
                Gfx.Sound("BACK", "HUD_FRONTEND_DEFAULT_SOUNDSET");
            }
            // Hands the ped back to the game to clean up once it is out of sight.
            m.Ped.MarkAsNoLongerNeeded();
        }

        private void UpdateCompanions(Ped player)
        {
            foreach (var m in companions.ToList())
                if (!m.Ped.Exists() || m.Ped.IsDead)
                {
                    // Only friend-linked companions report their death to the crew.
                    if (m.FriendId != null) gw.Crew.OnDied(m.FriendId);
                    Dismiss(m, false);
                }
            // While any companion is suspended, all steering pauses; cleanup above still runs.
            if (suspended.Count > 0) return;

            bool moving = player.Speed > 0.5f || player.IsInVehicle();
            // The separation range is refreshed every 5 s, not every frame.
            if (companions.Count > 0 && Ui.Ui.Time >= nextSeparation)
            {
                player.PedGroup.SeparationRange = CompanionReach;
                nextSeparation = Ui.Ui.Time + 5f;
            }
            // Counts escorts as they are visited, giving each escort its own formation slot.
            int idle = 0;
            foreach (var comp in companions)
            {
                Ped p = comp.Ped;
                // An escort moves back into the group once a slot frees up.
                if (comp.Escort && player.PedGroup.MemberCount < GroupSize)
                { comp.Escort = false; Function.Call(Hash.CLEAR_PED_TASKS, p); }
                if (!comp.Escort && !player.PedGroup.Contains(p))
                {
                    // If the group is full, the companion becomes an escort instead of failing to
                    // join each frame.
                    if (player.PedGroup.MemberCount < GroupSize) { player.PedGroup.Add(p, false); p.NeverLeavesGroup = true; }
                    else comp.Escort = true; // a full squad stays close on its own task instead of bouncing
                }
                // NextAct is 0 only before the first action, so combat settings are applied once.
                if (comp.NextAct == 0f) Fighter(p);

                // A fight with someone who isn't a threat is dropped, and a new target is picked right away.
                if (p.IsInCombat && Ui.Ui.Time >= comp.NextTargetCheck)
                {
                    // The combat target is checked at most every 0.7 s.
                    comp.NextTargetCheck = Ui.Ui.Time + 0.7f;
                    int tgt = Function.Call<int>(Hash.GET_PED_TARGET_FROM_COMBAT_PED, p, 0);
                    // A zero target, or the player as target, is left alone.
                    if (tgt != 0 && tgt != player.Handle)
                    {
                        var attacker = Entity.FromHandle(tgt) as Ped;
                        if (attacker != null && attacker.Exists() && !attacker.IsDead && !IsThreat(attacker, p, player))
                        {
                            Function.Call(Hash.CLEAR_PED_TASKS, p);
                            // 0.001 makes the threat scan below run at once, without matching the
                            // 0 that re-applies Fighter.
                            comp.NextAct = 0.001f;
                        }
                    }
                }
                if (Ui.Ui.Time >= comp.NextAct && !p.IsInVehicle() && !p.IsInCombat)
                {
                    // Threat scans are spaced 1 to 1.5 s apart.
                    comp.NextAct = Ui.Ui.Time + 1f + (float)rnd.NextDouble() * 0.5f;
                    var threat = NearestThreat(p, player);
                    if (threat != null)
                    {
                        Function.Call(Hash.TASK_COMBAT_PED, p, threat.Handle, 0, 16);
                        comp.StuckSince = -1f;
                        // An engaged companion skips escort and stuck handling this tick.
                        continue;
                    }
                }
                if (comp.Escort) { EscortFollow(comp, player, idle++); continue; }
                // Counts as stuck only while the player moves and the companion stands nearly
                // still more than 12 away.
                if (moving && !p.IsInCombat && !p.IsInVehicle() && !p.IsGettingIntoVehicle
                    && p.Speed < 0.3f && p.Position.DistanceTo(player.Position) > 12f)
                {
                    // Example: stalled from time 10, the task is cleared at 13.
                    if (comp.StuckSince < 0f) comp.StuckSince = Ui.Ui.Time;
                    else if (Ui.Ui.Time - comp.StuckSince >= 3f)
                    {
                        // Wedged: clear the task; only far off-screen stragglers are brought over.
                        comp.StuckSince = -1f;
                        Function.Call(Hash.CLEAR_PED_TASKS, p);
                        if (p.Position.DistanceTo(player.Position) > 150f && !p.IsOnScreen)
                            p.Position = player.Position - player.ForwardVector * 6f;
                    }
                }
                else comp.StuckSince = -1f;
            }
        }

        // Escorts are companions the group can't hold: they take a free seat in the player's
        // vehicle, or follow on foot at an offset behind the player.
        private void EscortFollow(Member m, Ped player, int slot)
        {
            Ped p = m.Ped;
            float now = Ui.Ui.Time;
            if (p.IsInCombat || now < m.EscortOrderAt) return;   // never re-issue mid-task / mid-walk
            // At most one order every 3 s, so a new order doesn't cut off a walk in progress.
            m.EscortOrderAt = now + 3f;
            float dist = p.Position.DistanceTo(player.Position);
            if (dist > 150f && !p.IsOnScreen && !p.IsInVehicle())
            { p.Position = player.Position - player.ForwardVector * 6f; return; }   // off-screen stragglers skip the walk

            Vehicle veh = player.CurrentVehicle;
            if (veh != null && veh.Exists())
            {
                if (p.IsInVehicle(veh)) return;   // already aboard - don't yank them out and make them walk home
                // Seats are tried from 0 upward, skipping the driver seat, which is -1 in these
                // natives.
                int max = Function.Call<int>(Hash.GET_VEHICLE_MAX_NUMBER_OF_PASSENGERS, veh);
                for (int seat = 0; seat < max; seat++)
                    if (Function.Call<bool>(Hash.IS_VEHICLE_SEAT_FREE, veh, seat, false))
                    {
                        // The enter task times out after 10000 ms.
                        Function.Call(Hash.TASK_ENTER_VEHICLE, p, veh, 10000, seat, 2f, 1, 0);
                        m.EscortOrderAt = now + 6f;   // walking to the car — leave them to it
                        return;
                    }
            }
            else if (p.IsInVehicle())
            { Function.Call(Hash.TASK_LEAVE_ANY_VEHICLE, p, 0, 0); return; }

            // A cascade behind you and to each side; close up once they've fallen back.
            int row = slot / 4 + 2, col = slot % 4;
            // Example: slot 5 gives row 3 and column 1, an offset of -0.8 sideways and -5.4
            // behind; the walk speed rises from 2 to 3 beyond 15 away.
            Function.Call(Hash.TASK_FOLLOW_TO_OFFSET_OF_ENTITY, p, player,
                (col - 1.5f) * 1.6f, -1.8f * row, 0f, dist > 15f ? 3.0f : 2.0f, -1, 1.5f, true);
        }

        // Fighting style for a recruit: always fight, use cover, chase and charge, never flee.
        private static void Fighter(Ped ped)
        {
            Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, ped, 46, true); // always fight
            Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, ped, 5, true);  // fight armed peds when unarmed
            Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, ped, 0, true);  // use cover
            Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, ped, 17, false); // always flee
            Function.Call(Hash.SET_PED_FLEE_ATTRIBUTES, ped, 0, false);
            Function.Call(Hash.SET_PED_COMBAT_ABILITY, ped, 2);
            Function.Call(Hash.SET_PED_COMBAT_RANGE, ped, 2);
            Function.Call(Hash.SET_PED_COMBAT_MOVEMENT, ped, 2);
            Function.Call(Hash.SET_PED_ALERTNESS, ped, 3);
            // Seeing and hearing ranges of 225 reach past the 175 threat search radius.
            Function.Call(Hash.SET_PED_SEEING_RANGE, ped, 225f);
            Function.Call(Hash.SET_PED_HEARING_RANGE, ped, 225f);
            Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, ped, 21, true); // chase on foot
            Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, ped, 50, true); // charge
        }

        /// <summary>
        /// Starts at CompanionReach, so only peds strictly inside it can win; the player and
        /// companions never count.
        /// </summary>
        private Ped NearestThreat(Ped ped, Ped player)
        {
            Ped best = null;
            float bd = CompanionReach;
            var peds = World.GetNearbyPeds(ped, CompanionReach, Array.Empty<Model>());
            foreach (var t in peds)
            {
                if (t.IsDead || t.Handle == player.Handle || companions.Any(c => c.Ped.Handle == t.Handle)) continue;
                if (!IsThreat(t, ped, player)) continue;
                float d = t.Position.DistanceTo(ped.Position);
                if (d < bd) { bd = d; best = t; }
            }
            return best;
        }

        // A threat is a hostile gang fighter, or someone fighting the player or the companion
        // without running away. Fighters of the player's own gang never are. Someone who merely
        // hates the player counts when armed, or when brawling close by.
        private bool IsThreat(Ped t, Ped companion, Ped player)
        {
            // The rival check runs first, so a ped matched by both lists counts as a threat.
            if (IsHostileFighter(t)) return true;
            if (FriendlyFighter(t)) return false;
            // True when t is in combat with the player or with this companion.
            bool hatesAlly = Function.Call<bool>(Hash.IS_PED_IN_COMBAT, t.Handle, player.Handle)
                          || Function.Call<bool>(Hash.IS_PED_IN_COMBAT, t.Handle, companion.Handle);
            // Animals count only while fighting us close to the player.
            if (!t.IsHuman)
                return hatesAlly && t.Position.DistanceTo(player.Position) < 30f;
            // Someone fighting us is a threat until they flee.
            if (hatesAlly)
                return !Function.Call<bool>(Hash.IS_PED_FLEEING, t.Handle);
            bool melee = Function.Call<bool>(Hash.IS_PED_IN_MELEE_COMBAT, t.Handle) || t.Weapons.Current.Group == WeaponGroup.Melee;
            if (Function.Call<int>(Hash.GET_RELATIONSHIP_BETWEEN_PEDS, t.Handle, player.Handle) == (int)Relationship.Hate)
            {
                // A ped that hates the player and fights at range counts only while holding a
                // weapon; a brawler counts within 60 of the player.
                if (!melee) return t.Weapons.Current.Hash != WeaponHash.Unarmed;
                return t.Position.DistanceTo(player.Position) < 60f;
            }
            return false;
        }

        /// <summary>
        /// Matches rival session members, their ride crews and rival squads, and finally any ped
        /// using a rival gang's skin model, even outside any session.
        /// </summary>
        public bool IsEnemyFighter(Ped t)
        {
            if (t == null) return false;
            foreach (var s in sessions.Values)
                if (s.GangId != S.MyGangId && (s.Members.Any(m => m.Ped.Handle == t.Handle)
                    || s.Rides.Any(r => r.Crew.Any(m => m.Ped.Handle == t.Handle)))) return true;
            foreach (var q in squads)
                if (q.GangId != S.MyGangId && q.Members.Any(m => m.Ped.Handle == t.Handle)) return true;
            // Anyone wearing a rival gang's skin counts too.
            int hash = t.Model.Hash;
            return S.Gangs.Any(g => g.Id != S.MyGangId && g.Skins.Any(m => (int)ModelCatalog.HashOf(m) == hash));
        }

        /// <summary>
        /// Only the player's own gang's session members count here; squads and ride crews are not
        /// checked.
        /// </summary>
        private bool FriendlyFighter(Ped t)
        {
            foreach (var s in sessions.Values)
                if (s.GangId == S.MyGangId && s.Members.Any(m => m.Ped.Handle == t.Handle)) return true;
            return false;
        }
    }
}

/*
 * Drives the ambient life of gang members (chats, rap beats, drug deals and muggings), the
 * player's capture of an unowned district, and police raids on a calm gang session. StartDeal and
 * StartMug fill a member's Life record, and TickLife then advances it as a timed state machine
 * using Step, StepAt, NextBeat and Until; an act ends when Until is pulled to the current time.
 * UpdateNeutral keeps the single shared `neutral` capture, which ends through WinNeutral,
 * LoseNeutral or CancelNeutral, and each of these nulls the field. UpdateRaid rolls at most once a
 * minute, and StartRaid builds the shared `raid` by spawning up to two police units and assigning
 * the chosen members to back seats.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using StreetsOfLS.Core;
using Toast = StreetsOfLS.Ui.Toast;
using Col = StreetsOfLS.Ui.Col;
using Loc = StreetsOfLS.Core.Loc;

namespace StreetsOfLS.Gangs
{
    // Street life of gang members, neutral district captures and police raids.
    public partial class GangAi
    {
        /// <summary>
        /// Returns the nearest ped within 30 m that is alive, human, on foot, not a player, not a
        /// mission entity and not a gang member or companion, or null if there is none.
        /// </summary>
        private Ped Passerby(Member m)
        {
            return GTA.World.GetNearbyPeds(m.Ped.Position, 30f)
                .Where(p => p.Exists() && !p.IsDead && p.IsHuman && !p.IsInVehicle()
                            && !GTA.Native.Function.Call<bool>(Hash.IS_PED_A_PLAYER, p)
                            && !GTA.Native.Function.Call<bool>(Hash.IS_ENTITY_A_MISSION_ENTITY, p)
                            && !IsMemberPed(p))
                .OrderBy(p => p.Position.DistanceTo(m.Ped.Position)).FirstOrDefault();
        }

        private bool IsMemberPed(Ped p)
        {
            // Compares handles against every member of every session and against the companions
            // list, so each candidate ped costs a full scan.
            return sessions.Values.Any(s => s.Members.Any(x => x.Ped.Handle == p.Handle))
                   || companions.Any(c => c.Ped.Handle == p.Handle);
        }

        // A drug hand-off: the member walks up to the nearest passerby, who waits for them.
        private bool StartDeal(Member m, Life l, float now)
        {
            Ped buyer = Passerby(m);
            // With no passerby nothing is changed and the caller gets false, so it can pick
            // another act.
            if (buyer == null)
                return false;
            l.Act = Act.Deal;
            l.Target = buyer;
            l.Step = 0;
            l.StepAt = now;
            // The deal is capped at 35 seconds, while TickLife also gives up on the approach after
            // 15.
            l.Until = now + 35f;
            // Kept persistent so the game does not despawn the buyer mid-deal; TickLife or EndLife
            // releases it with MarkAsNoLongerNeeded.
            buyer.IsPersistent = true;

            Function.Call(Hash.CLEAR_PED_TASKS, m.Ped);
            Function.Call(Hash.TASK_GO_TO_ENTITY, m.Ped, buyer, -1, 1.2f, 1.2f, 0f, 0);
            // The buyer waits 8 seconds, which is shorter than TickLife's 15-second approach
            // timeout.
            Function.Call(Hash.TASK_STAND_STILL, buyer, 8000);
            return true;
        }

        // A mugging: the member holsters their weapon and walks up to the nearest passerby.
        private bool StartMug(Member m, Life l, float now)
        {
            Ped victim = Passerby(m);
            if (victim == null)
                return false;
            l.Act = Act.Mug;
            l.Target = victim;
            l.Step = 0;
            l.StepAt = now;
            // A mugging is capped at 30 seconds overall.
            l.Until = now + 30f;
            victim.IsPersistent = true;

            // Switching to unarmed before the approach puts the member's weapon away for the
            // hold-up.
            Function.Call(Hash.SET_CURRENT_PED_WEAPON, m.Ped, (uint)WeaponHash.Unarmed, true);
            Function.Call(Hash.CLEAR_PED_TASKS, m.Ped);
            Function.Call(Hash.TASK_GO_TO_ENTITY, m.Ped, victim, -1, 1.2f, 2f, 0f, 0);
            return true;
        }

        // Paces the chat, rap, deal and mug beats of one member.
        private void TickLife(Session s, Member m, Life l, Ped player, float now)
        {
            switch (l.Act)
            {
                case Act.Chat:
                {
                    // Without a living partner the chat is over.
                    Member p = l.Partner;
                    // A partner counts as gone if it is null, flagged Dead, despawned or dead in
                    // the world.
                    if (p == null || p.Dead || !p.Ped.Exists() || p.Ped.IsDead)
                    {
                        l.Until = now;
                        break;
                    }
                    if (l.Step == 0)
                    {
                        // Wait until the two are close, but no longer than 15 seconds.
                        if (m.Ped.Position.DistanceTo(p.Ped.Position) > 1.9f && now - l.StepAt < 15f)
                            break;
                        // Step 1 starts once the pair is within 1.9 m or after 15 seconds of
                        // walking, whichever comes first, and the first talking beat follows a
                        // second later.
                        l.Step = 1;
                        Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, m.Ped, p.Ped, -1);
                        Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, p.Ped, m.Ped, -1);
                        l.NextBeat = now + 1f;
                        break;
                    }
                    if (now < l.NextBeat)
                        break;
                    // Beats come every 2.5 to 4.5 seconds; for example, a roll of 0.5 gives 3.5
                    // seconds.
                    l.NextBeat = now + 2.5f + (float)rnd.NextDouble() * 2f;
                    // A coin flip picks which of the two talks, so either side of the pair can
                    // speak on any beat.
                    Member talker = rnd.Next(2) == 0 ? m : p;
                    PlayGesture(talker.Ped, TalkGestures);
                    // Speech is only played within 25 m of the player; the gesture plays at any
                    // distance.
                    if (talker.Ped.Position.DistanceTo(player.Position) < 25f)
                        talker.Ped.PlayAmbientSpeech(rnd.Next(2) == 0 ? "CHAT_STATE" : "CHAT_RESP");
                    break;
                }
                case Act.Rap:
                {
                    if (now < l.NextBeat)
                        break;
                    // Rap beats come every 1.6 to 2.8 seconds, which is faster than chat.
                    l.NextBeat = now + 1.6f + (float)rnd.NextDouble() * 1.2f;
                    PlayGesture(m.Ped, Gestures);
                    // One beat in three, and only within 30 m of the player, adds a cheer or an
                    // insult.
                    if (rnd.Next(3) == 0 && m.Ped.Position.DistanceTo(player.Position) < 30f)
                        m.Ped.PlayAmbientSpeech(rnd.Next(2) == 0 ? "GENERIC_CHEER" : "GENERIC_INSULT_MED");
                    break;
                }
                case Act.Deal:
                {
                    Ped buyer = l.Target;
                    if (buyer == null || !buyer.Exists() || buyer.IsDead)
                    {
                        l.Until = now;
                        break;
                    }
                    if (l.Step == 0)
                    {
                        // StepAt is still the start time from StartDeal here, so the 15-second
                        // timeout covers the whole walk to the buyer.
                        if (m.Ped.Position.DistanceTo(buyer.Position) > 1.6f)
                        {
                            if (now - l.StepAt > 15f) l.Until = now;
                            break;
                        }
                        // Both peds turn to face each other for 1.5 seconds before the hand-off
                        // animation.
                        l.Step = 1;
                        l.StepAt = now;
                        Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, buyer, m.Ped, 1500);
                        Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, m.Ped, buyer, 1500);
                    }
                    else if (l.Step == 1 && now - l.StepAt > 1.2f)
                    {
                        // The dictionary is requested on every tick until it has loaded, and until
                        // then the step stays at 1 and is retried.
                        Function.Call(Hash.REQUEST_ANIM_DICT, DealDict);
                        if (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, DealDict))
                            break;
                        // The give and take halves play together on both peds for 2000 ms each.
                        Function.Call(Hash.TASK_PLAY_ANIM, m.Ped, DealDict, "givetake1_a", 8f, -8f, 2000, 0, 0f, false, false, false);
                        Function.Call(Hash.TASK_PLAY_ANIM, buyer, DealDict, "givetake1_b", 8f, -8f, 2000, 0, 0f, false, false, false);
                        l.Step = 2;
                        l.StepAt = now;
                    }
                    else if (l.Step == 2 && now - l.StepAt > 2.5f)
                    {
                        // After 2.5 seconds the buyer is sent wandering and released, and the
                        // member switches to a dealer scenario for 15 to 30 seconds.
                        Function.Call(Hash.TASK_WANDER_STANDARD, buyer, 10f, 10);
                        buyer.MarkAsNoLongerNeeded();
                        l.Target = null;
                        Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, m.Ped, "WORLD_HUMAN_DRUG_DEALER", 0, true);
                        l.Act = Act.Scenario;
                        l.Until = now + 15f + (float)rnd.NextDouble() * 15f;
                    }
                    break;
                }
                case Act.Mug:
                {
                    Ped victim = l.Target;
                    if (victim == null || !victim.Exists() || victim.IsDead)
                    {
                        l.Until = now;
                        break;
                    }
                    if (l.Step == 0)
                    {
                        // The mugger closes to 1.7 m, slightly farther than a dealer, and the same
                        // 15-second timeout from StartMug applies.
                        if (m.Ped.Position.DistanceTo(victim.Position) > 1.7f)
                        {
                            if (now - l.StepAt > 15f) l.Until = now;
                            break;
                        }
                        l.Step = 1;
                        l.StepAt = now;
                        // Clearing the victim's tasks first removes the stand-still or wander task
                        // so that the hands-up task takes over.
                        Function.Call(Hash.CLEAR_PED_TASKS, victim);
                        Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, m.Ped, victim, 1000);
                        // The victim holds their hands up for 4500 ms, which matches the
                        // 4.5-second wait before step 1 ends.
                        Function.Call(Hash.TASK_HANDS_UP, victim, 4500, m.Ped, -1, false);
                        PlayGesture(m.Ped, new[] { "gesture_bring_it_on", "gesture_you_soft", "gesture_point" });
                        if (m.Ped.Position.DistanceTo(player.Position) < 30f)
                            m.Ped.PlayAmbientSpeech("GENERIC_INSULT_HIGH");
                    }
                    else if (l.Step == 1 && now - l.StepAt > 4.5f)
                    {
                        // One mugging in three ends with a dismissive hand gesture.
                        if (rnd.Next(3) == 0)
                            Function.Call(Hash.TASK_PLAY_ANIM, m.Ped, GestureDict, "gesture_hand_down",
                                4f, -4f, 1200, 0, 0f, false, false, false);
                        // The victim flees up to 100 m from the mugger and is released, and the
                        // member smokes for 4 seconds as a short scenario.
                        Function.Call(Hash.TASK_SMART_FLEE_PED, victim, m.Ped, 100f, -1, false, false);
                        if (victim.Position.DistanceTo(player.Position) < 30f)
                            victim.PlayAmbientSpeech("GENERIC_FRIGHTENED_HIGH");
                        victim.MarkAsNoLongerNeeded();
                        l.Target = null;
                        l.Act = Act.Scenario;
                        l.Until = now + 4f;
                        Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, m.Ped, "WORLD_HUMAN_SMOKING", 0, true);
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Releases the member's target ped and unlinks a chat partner, but only when that
        /// partner's Life points back to this member. With remove false, the member keeps a blank
        /// Life that expires a second later instead of being dropped.
        /// </summary>
        private void EndLife(Member m, bool remove = true)
        {
            Life l;
            if (!life.TryGetValue(m, out l))
                return;
            if (l.Target != null && l.Target.Exists())
                l.Target.MarkAsNoLongerNeeded();
            Life pl;
            if (l.Partner != null && life.TryGetValue(l.Partner, out pl) && pl.Partner == m)
            {
                // A ChatPartner only mirrors the other side's chat and would otherwise linger
                // until its own timer.
                if (pl.Act == Act.ChatPartner)
                    life[l.Partner] = new Life { Until = Ui.Ui.Time };
                else if (pl.Act == Act.Chat)
                    pl.Until = 0f;
            }
            if (remove)
                life.Remove(m);
            else
                life[m] = new Life { Until = Ui.Ui.Time + 1f };
        }

        /// <summary>
        /// Null when no capture is running.
        /// </summary>
        public NeutralCapture Neutral { get { return neutral; } }

        private void UpdateNeutral(float dt, Ped player, Zone zone)
        {
            // A capture runs only in a zone with an empty Gang, when the player's gang id is set
            // and found, and when gw.Feds.IsFed is false for the district.
            bool capturing = zone != null && zone.Gang == "" && !string.IsNullOrEmpty(S.MyGangId)
                && S.Find(S.MyGangId) != null && !gw.Feds.IsFed(zone.District);

            if (neutral != null)
            {
                // Leaving the district, or moving to another one, cancels the capture at once
                // unless an invasion is still alive; in that case the return clock runs and
                // progress is frozen, because this branch returns.
                if (!capturing || zone.District != neutral.District)
                {
                    if (neutral.Invasion == null || neutral.Invasion.Wiped)
                    {
                        CancelNeutral();
                    }
                    else
                    {
                        // A negative LeftAt means the player is present, so only the first tick
                        // away stamps the time.
                        if (neutral.LeftAt < 0f)
                            neutral.LeftAt = Ui.Ui.Time;
                        // Staying away longer than ReturnSeconds hands the district to the
                        // invaders.
                        if (Ui.Ui.Time - neutral.LeftAt > S.ReturnSeconds)
                            LoseNeutral();
                        return;
                    }
                }
            }
            if (!capturing)
                return;

            if (neutral == null)
            {
                neutral = new NeutralCapture { District = zone.District };
                // Whether this capture gets contested is decided once, up front.
                if (rnd.NextDouble() < S.InvasionChance)
                    neutral.InvasionAt = 10f + (float)rnd.NextDouble() *
                        Math.Max(1f, S.NeutralCaptureSeconds - 30f);
            }
            // Being back in the district clears the return clock.
            neutral.LeftAt = -1f;
            neutral.CompanionsNear = CompanionsNear(player);
            neutral.CanAfford = gw.Map.TotalResources(S.MyGangId, S) >= S.NeutralCost;
            // Progress only grows while enough companions are near and the gang can pay
            // NeutralCost, and it is clamped at NeutralCaptureSeconds.
            if (neutral.CompanionsNear >= S.NeutralMinCompanions && neutral.CanAfford)
                neutral.Progress = Math.Min(S.NeutralCaptureSeconds, neutral.Progress + dt);

            // Fires once, because Invasion is non-null afterwards or StartInvasion sets InvasionAt
            // to −1.
            if (neutral.InvasionAt >= 0f && neutral.Invasion == null && neutral.Progress >= neutral.InvasionAt)
                StartInvasion();

            // Winning needs full progress, no invasion or a wiped one, and resources that still
            // cover the cost.
            if (neutral.Progress >= S.NeutralCaptureSeconds
                && (neutral.Invasion == null || neutral.Invasion.Wiped) && neutral.CanAfford)
                WinNeutral();
        }

        private void StartInvasion()
        {
            // Only other gangs that are not eliminated and still hold at least one district can
            // invade.
            List<Gang> others = S.Gangs.Where(g => g.Id != S.MyGangId && !g.Eliminated
                && gw.Map.CountFor(g.Id, S) > 0).ToList();
            if (others.Count == 0)
            {
                // With no candidate gang, the planned invasion is dropped for this capture.
                neutral.InvasionAt = -1f;
                return;
            }
            Gang theirs = others[rnd.Next(others.Count)];
            // The range is inclusive and tolerates swapped settings; for example, min 5 and max 3
            // give Next(3, 6), which is 3 to 5 invaders.
            int count = rnd.Next(Math.Min(S.InvasionMin, S.InvasionMax), Math.Max(S.InvasionMin, S.InvasionMax) + 1);
            List<Zone> zones = gw.Map.DistrictZones(neutral.District);
            neutral.Invasion = StartSquad(theirs.Id, zones, count, true, S.MyGangId);
            Toast.Show(Loc.T("gw.invasion"), theirs.Name, Col.Rgb(theirs.Color), Loc.T("gw.invasion.note"));
        }

        private void WinNeutral()
        {
            Gang me = S.Find(S.MyGangId);
            int district = neutral.District;
            EndSquad(neutral.Invasion);
            // The field is cleared before the map is changed, so the capture is finished even if
            // the territory callbacks trigger further updates.
            neutral = null;
            gw.Map.SpendResources(me.Id, S.NeutralCost, S);
            gw.Map.SetDistrictOwner(district, me.Id);
            // Passes NeutralCost minus the district's current resources; for example, a cost of 50
            // and current resources of 20 pass +30.
            gw.Map.AdjustResources(district, S.NeutralCost - gw.Map.Resources(district), true);
            gw.OnTerritoryChanged();
            Toast.Show(Loc.T("gw.captured"), me.Name, Col.Rgb(me.Color),
                "-" + S.NeutralCost + " " + Loc.T("eco.res"));
            Ui.Gfx.Sound("Mission_Pass_Notify", "DLC_HEISTS_GENERAL_FRONTEND_SOUNDS");
            Log.Write("Neutral district " + district + " taken by " + me.Id + ".");
        }

        private void LoseNeutral()
        {
            // Both callers make sure Invasion is non-null; if its gang can no longer be found, the
            // capture is dropped without changing the owner.
            Gang lost = S.Find(neutral.Invasion.GangId);
            int district = neutral.District;
            EndSquad(neutral.Invasion);
            neutral = null;
            if (lost == null)
                return;
            gw.Map.SetDistrictOwner(district, lost.Id);
            gw.OnTerritoryChanged();
            Toast.Show(Loc.T("gw.lostneutral"), lost.Name, Col.Rgb(lost.Color));
            Log.Write("Neutral district " + district + " lost to invaders " + lost.Id + ".");
        }

        private void CancelNeutral()
        {
            // Works with a null capture as well, passing a null squad to EndSquad.
            EndSquad(neutral == null ? null : neutral.Invasion);
            neutral = null;
        }

        private void OnPlayerDied()
        {
            // A death during a live invasion gives the district to the invaders; otherwise the
            // capture is simply abandoned.
            if (neutral != null && neutral.Invasion != null && !neutral.Invasion.Wiped)
                LoseNeutral();
            else
                CancelNeutral();
        }

        /// <summary>
        /// A member is held by a raid until their arrest reaches the Free stage.
        /// </summary>
        private bool InRaid(Member m) { return raid != null && raid.Arrests.Any(a => a.M == m && a.Stage != ArrestStage.Free); }
        private bool RaidOn(Session s) { return raid != null && raid.S == s; }

        // Rolled once a minute; PoliceRaidChance is the chance in percent of a raid within ten rolls.
        private void UpdateRaid(Session s, Ped player)
        {
            // Only one raid exists at a time, and none is rolled during the cooldown.
            float now = Ui.Ui.Time;
            if (raid != null)
                return;
            if (now < nextRaidRoll || now < raidCooldownUntil)
                return;
            // The next roll is scheduled before the session checks, so a minute that is blocked
            // still uses up its roll.
            nextRaidRoll = now + 60f;
            if (S.PoliceRaidChance <= 0 || s.Alert != Alert.Calm || s.WarMode || Busy())
                return;
            double rolls = 10.0;
            // Spreads the ten-roll chance evenly over the rolls, capped at 99%: perRoll = 1 − (1 −
            // c)^(1/10); for example, 50% gives about 6.7% a minute.
            double perRoll = 1.0 - Math.Pow(1.0 - Math.Min(99, S.PoliceRaidChance) / 100.0, 1.0 / rolls);
            if (rnd.NextDouble() < perRoll)
                StartRaid(s, player, false);
        }

        private bool Busy()
        {
            // A wanted level, a forced fed wanted state, an active mission, active hitmen or
            // active possession all block raids.
            return GTA.Native.Function.Call<int>(Hash.GET_PLAYER_WANTED_LEVEL, GTA.Game.Player) > 0 || gw.Feds.ForceWanted
                || gw.Missions.Active != null || gw.Hitmen.Active || gw.Possession.Active;
        }

        public bool StartRaid(Session s, Ped player, bool debug)
        {
            // The same guards as in UpdateRaid apply here, so a debug call cannot stack raids or
            // hit a session that is alert or at war.
            if (raid != null || s == null || s.Alert != Alert.Calm || s.WarMode)
                return false;
            // Only living members on foot, without a FriendId and not marked Provoker, can be
            // arrested.
            List<Member> members = s.Members.Where(m => !m.Dead && m.Ped.Exists() && !m.Ped.IsDead
                && !m.Ped.IsInVehicle() && m.FriendId == null && !m.Provoker).ToList();
            if (members.Count < 2)
                return false;
            // The anchor is the member whose distance from the player is closest to 40 m; for
            // example, members at 10, 35 and 70 m pick the one at 35 m.
            Member anchor = members.OrderBy(m => Math.Abs(m.Ped.Position.DistanceTo(player.Position) - 40f)).First();
            // Takes 2 to 4 members nearest the anchor, including the anchor itself at distance 0,
            // but never more than there are.
            List<Member> chosen = members.OrderBy(m => m.Ped.Position.DistanceTo(anchor.Ped.Position))
                .Take(Math.Min(members.Count, 2 + rnd.Next(3))).ToList();

            Raid r = new Raid { S = s, Target = anchor.Ped.Position, StartedAt = Ui.Ui.Time, StageAt = Ui.Ui.Time };
            // Countryside raids come in sheriff cruisers, city raids in police cars.
            bool countryside = GTA.Native.Function.Call<int>(Hash.GET_HASH_OF_MAP_AREA_AT_COORDS, r.Target.X, r.Target.Y, r.Target.Z)
                == GTA.Game.GenerateHash("countryside");
            string[] carModels = countryside ? SheriffCars : CopCars;
            string cop = countryside ? "s_m_y_sheriff_01" : "s_m_y_cop_01";
            for (int u = 0; u < 2; u++)
            {
                Vector3 at; float heading;
                // Debug raids spawn 50 to 90 m away and may be in view, while normal raids spawn
                // 110 to 170 m away and out of sight.
                if (!RoadSpot(r.Target, debug ? 50f : 110f, debug ? 40f : 60f, !debug, out at, out heading))
                    continue;
                Model carModel = new Model(carModels[rnd.Next(carModels.Length)]);
                Model copModel = new Model(cop);
                if (!Spawn.Load(carModel, 1500) || !Spawn.Load(copModel, 1500))
                    continue;
                Vehicle car = Spawn.Vehicle(carModel, at, heading);
                if (car == null || !car.Exists())
                    continue;
                car.IsPersistent = true;
                Function.Call(Hash.SET_VEHICLE_ON_GROUND_PROPERLY, car, 5f);
                Function.Call(Hash.SET_VEHICLE_SIREN, car, true);
                r.Cars.Add(car);
                // Seat −1 is the driver and seat 0 is the front passenger, which leaves the back
                // seats for the arrested members.
                for (int seat = -1; seat <= 0; seat++)
                {
                    Ped c = Function.Call<Ped>(Hash.CREATE_PED_INSIDE_VEHICLE, car, 6, copModel.Hash, seat, false, true);
                    if (c == null || !c.Exists())
                        continue;
                    c.IsPersistent = true;
                    c.Weapons.Give(WeaponHash.Pistol, 200, true, true);
                    Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, c, true);
                    r.Cops.Add(c);
                }
                carModel.MarkAsNoLongerNeeded();
                copModel.MarkAsNoLongerNeeded();
                Ped d = car.Driver;
                if (d != null && d.Exists())
                    Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD_LONGRANGE, d, car, r.Target.X, r.Target.Y, r.Target.Z, 22f, 786468, 14f);
            }
            // Without a car and at least two cops, everything spawned is deleted and no raid
            // starts.
            if (r.Cars.Count == 0 || r.Cops.Count < 2)
            {
                foreach (Ped c in r.Cops) if (c.Exists()) c.Delete();
                foreach (Vehicle car in r.Cars) if (car.Exists()) car.Delete();
                return false;
            }

            int ci = 0;
            foreach (Member m in chosen)
            {
                if (ci >= r.Cars.Count * 2)
                    break;
                r.Arrests.Add(new Arrest { M = m, Car = r.Cars[ci % r.Cars.Count], Seat = 1 + ci / r.Cars.Count, Stage = ArrestStage.Approach });
                ci++;
            }
            raid = r;
            foreach (Arrest a in r.Arrests)
            {
                // Arrested members drop their ambient act and their hangout spot.
                EndLife(a.M);
                LeaveHangout(a.M);
            }
            Gang gang = S.Find(s.GangId);
            // The toast reads differently when the raid hits the player's own gang.
            Toast.Show(Loc.T("raid.start"), gang?.Name ?? "", new Col(70, 130, 255),
                Loc.T(s.GangId == S.MyGangId ? "raid.start.mine" : "raid.start.them"));
            Log.Write("Police raid in district " + s.District + " (" + s.GangId + "): " + r.Arrests.Count + " to arrest.");
            return true;
        }

        // A road node for one police unit, between min and min + spread away from `from`.
        // With hidden set, spots the camera can see are skipped.
        private bool RoadSpot(Vector3 from, float min, float spread, bool hidden, out Vector3 pos, out float heading)
        {
            // Tries up to 16 random points on a ring from min to min + spread around `from`,
            // snapping each to the closest vehicle node; for example, min 110 and spread 60 probe
            // 110 to 170 m away.
            pos = Vector3.Zero;
            heading = 0f;
            for (int t = 0; t < 16; t++)
            {
                double a = rnd.NextDouble() * Math.PI * 2.0;
                float d = min + (float)rnd.NextDouble() * spread;
                Vector3 probe = from + new Vector3((float)Math.Cos(a) * d, (float)Math.Sin(a) * d, 0f);
                OutputArgument node = new OutputArgument();
                OutputArgument head = new OutputArgument();
                if (!Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING, probe.X, probe.Y, probe.Z, node, head, 1, 3f, 0f))
                    continue;
                Vector3 p = node.GetResult<Vector3>();
                if (hidden && Function.Call<bool>(Hash.IS_SPHERE_VISIBLE, p.X, p.Y, p.Z, 4f))
                    continue;
                // A node with any vehicle within 4 m is skipped so that the police car does not
                // spawn into it.
                if (World.GetNearbyVehicles(p, 4f).Length > 0)
                    continue;
                // Raised 0.5 m so the car is placed above the road before
                // SET_VEHICLE_ON_GROUND_PROPERLY settles it.
                pos = p + new Vector3(0f, 0f, 0.5f);
                heading = head.GetResult<float>();
                return true;
            }
            return false;
        }

        private static bool Up(Ped p)
        {
            // True only for a ped that exists and is alive.
            return p != null && p.Exists() && !p.IsDead;
        }
    }
}

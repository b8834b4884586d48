/*
 * Runs the gang hangout scenes frame by frame, tears them down, manages the turf keeper ped with
 * its map blip and talk prompt, and schedules ambient routines for calm gang members. Each scene
 * tick compares Ui.Ui.Time against timestamps stored on the Hangout (NextGesture, NextBeat,
 * NextRadio) and returns early until one is due, then pushes it forward by a randomised interval.
 * EndHangout holds the teardown that DropHangout and ReleaseHangout share. UpdateLife prunes, ends
 * or ticks each member's Life entry, and Pick replaces an expired routine by rolling once and
 * falling through a chain of Start methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using StreetsOfLS.Core;

namespace StreetsOfLS.Gangs
{
    public partial class GangAi
    {
        /// <summary>
        /// Car scene: a DJ keeps the radio going while the rapper gestures and sometimes shouts.
        /// </summary>
        private void TickCar(Hangout h, Ped player)
        {
            Vehicle car = h.Car;

            // && binds tighter than ||, so the scene shuts when the player is driving the car, or
            // when the car is null, gone or wrecked. The null check in the first term comes before
            // Driver is read.
            if (car != null && car.Exists() && car.Driver != null && car.Driver.Handle == player.Handle || car == null || !car.Exists() || car.IsDead)
            {
                ShutCar(h);
                return;
            }

            // The radio is refreshed at most every 5 s, and only while the DJ is alive and seated
            // in this car.
            if (Ui.Ui.Time >= h.NextRadio && h.Dj != null && h.Dj.Ped.Exists() && !h.Dj.Ped.IsDead && h.Dj.Ped.IsInVehicle(car))
            {
                h.NextRadio = Ui.Ui.Time + 5f;
                Radio(h);
            }

            Member rapper = h.Rapper;

            if (!Fine(rapper) || Ui.Ui.Time < h.NextGesture)
            {
                return;
            }

            // NextGesture is not moved when no gesture plays, so the next tick tries again.
            if (!PlayGesture(rapper.Ped, Gestures))
            {
                return;
            }

            // The next gesture comes 1.8 to 3.2 s later.
            h.NextGesture = Ui.Ui.Time + 1.8f + (float)rnd.NextDouble() * 1.4f;

            // One chance in three to speak, and only within 40 m of the player.
            if (rnd.Next(3) == 0)
            {
                if (rapper.Ped.Position.DistanceTo(player.Position) < 40f)
                {
                    rapper.Ped.PlayAmbientSpeech(rnd.Next(2) == 0 ? "GENERIC_CHEER" : "GENERIC_INSULT_MED");
                }
            }
        }

        /// <summary>
        /// Smoking scene, re-evaluated every 4 to 8 s; TurnA picks the pot or plain smoking
        /// scenario and is not changed here.
        /// </summary>
        private void TickSmoke(Hangout h, Ped player)
        {
            float now = Ui.Ui.Time;

            if (now < h.NextGesture)
            {
                return;
            }

            h.NextGesture = now + 4f + (float)rnd.NextDouble() * 4f;
            string scenario = h.TurnA ? "WORLD_HUMAN_SMOKING_POT" : "WORLD_HUMAN_SMOKING";

            // Only peds without a scenario task get one, so a running scenario is not restarted on
            // every pass.
            foreach (Member mbr in h.Crowd.Where(m => Fine(m) && !Function.Call<bool>(Hash.PED_HAS_USE_SCENARIO_TASK, m.Ped)))
            {
                Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, mbr.Ped, scenario, 0, true);
            }

            // OrderBy with a random key shuffles the valid members, so the first one is a random
            // talker.
            Member talker = h.Crowd.Where(Fine).OrderBy(_ => rnd.Next()).FirstOrDefault();

            if (talker != null)
            {
                if (talker.Ped.Position.DistanceTo(player.Position) < 30f && rnd.Next(2) == 0)
                {
                    // With TurnA set, speech is a cheer half the time and otherwise CHAT_STATE or
                    // CHAT_RESP at a quarter each; without it, the two chat lines split evenly.
                    talker.Ped.PlayAmbientSpeech(h.TurnA && rnd.Next(2) == 0 ? "GENERIC_CHEER" : rnd.Next(2) == 0 ? "CHAT_STATE" : "CHAT_RESP");
                }
            }
        }

        /// <summary>
        /// Rap battle between A and B; nothing happens unless both pass Fine.
        /// </summary>
        private void TickBattle(Hangout h, Ped player)
        {
            if (!Fine(h.A) || !Fine(h.B))
            {
                return;
            }

            float now = Ui.Ui.Time;
            // The fighter is chosen before a beat can flip TurnA, but the beat branch returns
            // without using it.
            Member fighter = h.TurnA ? h.A : h.B;

            if (now >= h.NextBeat)
            {
                // Each beat hands the turn to the other fighter for 5 to 8 s.
                h.TurnA = !h.TurnA;
                h.NextBeat = now + 5f + (float)rnd.NextDouble() * 3f;
                // The cheerer is any valid crowd member other than the two fighters.
                Member cheerer = h.Crowd.Where(m => m != h.A && m != h.B && Fine(m)).OrderBy(_ => rnd.Next()).FirstOrDefault();

                if (cheerer != null)
                {
                    if (cheerer.Ped.Position.DistanceTo(player.Position) < 40f)
                    {
                        cheerer.Ped.PlayAmbientSpeech("GENERIC_CHEER");
                    }
                }

                // Both fighters turn to face each other for 1.5 s, and the beat tick ends without
                // a gesture.
                Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, h.A.Ped, h.B.Ped, 1500);
                Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, h.B.Ped, h.A.Ped, 1500);
                return;
            }

            if (now < h.NextGesture)
            {
                return;
            }

            if (!PlayGesture(fighter.Ped, Gestures))
            {
                return;
            }

            // While a turn runs, the active fighter gestures every 1.3 to 2.3 s.
            h.NextGesture = now + 1.3f + (float)rnd.NextDouble();

            if (rnd.Next(2) == 0)
            {
                if (fighter.Ped.Position.DistanceTo(player.Position) < 40f)
                {
                    fighter.Ped.PlayAmbientSpeech(rnd.Next(2) == 0 ? "GENERIC_INSULT_HIGH" : "GENERIC_INSULT_MED");
                }
            }
        }

        /// <summary>
        /// Talking circle, every 2.5 to 5 s: one random member faces the centre and talks while the
        /// rest idle.
        /// </summary>
        private void TickCircle(Hangout h, Ped player)
        {
            float now = Ui.Ui.Time;

            if (now < h.NextGesture)
            {
                return;
            }

            h.NextGesture = now + 2.5f + (float)rnd.NextDouble() * 2.5f;
            Member talker = h.Crowd.Where(Fine).OrderBy(_ => rnd.Next()).FirstOrDefault();

            if (talker == null)
            {
                return;
            }

            Function.Call(Hash.TASK_TURN_PED_TO_FACE_COORD, talker.Ped, h.Center.X, h.Center.Y, h.Center.Z, 800);
            // The gesture result is ignored, so the timer has already advanced even if nothing
            // plays.
            PlayGesture(talker.Ped, TalkGestures);

            if (talker.Ped.Position.DistanceTo(player.Position) < 30f)
            {
                talker.Ped.PlayAmbientSpeech(rnd.Next(2) == 0 ? "CHAT_STATE" : "CHAT_RESP");
            }

            // Every other valid member without a scenario gets a random crowd scenario.
            foreach (Member mbr in h.Crowd.Where(m => m != talker && Fine(m) && !Function.Call<bool>(Hash.PED_HAS_USE_SCENARIO_TASK, m.Ped)))
            {
                Function.Call(
                    Hash.TASK_START_SCENARIO_IN_PLACE,
                    mbr.Ped,
                    CrowdScenarios[rnd.Next(CrowdScenarios.Length)],
                    0,
                    true);
            }
        }

        /// <summary>
        /// Party scene, every 4 to 8 s; each pass either adds one dancer or sends one back to a
        /// crowd scenario.
        /// </summary>
        private void TickParty(Hangout h, Ped player)
        {
            float now = Ui.Ui.Time;

            if (now < h.NextGesture)
            {
                return;
            }

            h.NextGesture = now + 4f + (float)rnd.NextDouble() * 4f;
            // The first crowd member is the cook and never dances; on an empty crowd it is null
            // and rest is empty too.
            Member cook = h.Crowd.FirstOrDefault();
            Member[] rest = h.Crowd.Where(m => m != cook && Fine(m)).ToArray();

            if (rest.Length == 0)
            {
                return;
            }

            Member dancer = rest[rnd.Next(rest.Length)];

            // The dancer cap is half the other members, at least one; with 5 others the cap is 2.
            // Picking someone already dancing, or reaching the cap, sends one dancer back instead.
            if (h.Dancing.Contains(dancer) || h.Dancing.Count >= Math.Max(1, rest.Length / 2))
            {
                // The chosen dancer goes back if already dancing; otherwise the first entry of
                // Dancing does.
                Member back = h.Dancing.Contains(dancer) ? dancer : h.Dancing.First();
                h.Dancing.Remove(back);

                if (Fine(back))
                {
                    Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, back.Ped, CrowdScenarios[rnd.Next(CrowdScenarios.Length)], 0, true);
                }
            }
            else
            {
                (string dict, string clip) = Dances[rnd.Next(Dances.Length)];

                // The animation dictionary loads asynchronously, so the first request may not be
                // ready yet.
                Function.Call(Hash.REQUEST_ANIM_DICT, dict);

                if (Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, dict))
                {
                    Function.Call(Hash.CLEAR_PED_TASKS, dancer.Ped);
                    // Duration -1 with flag 1 loops the clip until the ped's tasks are replaced.
                    Function.Call(Hash.TASK_PLAY_ANIM, dancer.Ped, dict, clip, 4f, (-4f), (-1), 1, 0f, false, false, false);

                    h.Dancing.Add(dancer);
                }
                else
                {
                    // When the dictionary is not loaded yet, the next try comes after 0.5 s
                    // instead of a full 4 to 8 s wait.
                    h.NextGesture = now + 0.5f;
                }
            }

            // One chance in four for speech, even when the dancer was just sent back or did not
            // start.
            if (rnd.Next(4) == 0)
            {
                if (dancer.Ped.Position.DistanceTo(player.Position) < 30f)
                {
                    dancer.Ped.PlayAmbientSpeech(rnd.Next(2) == 0 ? "GENERIC_CHEER" : "CHAT_STATE");
                }
            }
        }

        /// <summary>
        /// Market stall: the Rapper slot holds the vendor and the Car slot holds the stall vehicle.
        /// </summary>
        private void TickMarket(Hangout h, Ped player)
        {
            Member vendor = h.Rapper;
            Vehicle stall = h.Car;

            // A missing vendor or a destroyed stall removes the blip, leaving the player nothing
            // to walk to.
            if (!Fine(vendor) || stall == null || !stall.Exists() || stall.IsDead)
            {
                h.Blip?.Delete();
                h.Blip = null;

                return;
            }

            if (player.IsInVehicle())
            {
                return;
            }

            // The prompt shows only on foot within 2.4 m of the vendor.
            if (player.Position.DistanceTo(vendor.Ped.Position) >= 2.4f)
            {
                return;
            }

            // This sets the prompt flag and the current stall for the UI each frame the player
            // stands close enough.
            MarketPrompt = true;
            Market = h.Stall;

            // The Context control on pad 0 must be newly pressed this frame, so holding it fires
            // once.
            if (!Function.Call<bool>(Hash.IS_CONTROL_JUST_PRESSED, 0, Control.Context))
            {
                return;
            }

            Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, vendor.Ped, player, 2000);
            vendor.Ped.PlayAmbientSpeech("GENERIC_HI");
            // The vendor greets the player before listeners of MarketRequested handle the request.
            MarketRequested?.Invoke();
        }

        /// <summary>
        /// Shared teardown: shuts the car, lets the crowd keep their current tasks, stops the music
        /// and removes the props and blip.
        /// </summary>
        private static void EndHangout(Hangout h)
        {
            ShutCar(h);

            foreach (Member mbr in h.Crowd)
            {
                if (mbr.Ped.Exists())
                {
                    // Keep-task lets each ped finish its current task after the scene stops
                    // driving it.
                    Function.Call(Hash.SET_PED_KEEP_TASK, mbr.Ped, true);
                }
            }

            if (h.Music)
            {
                h.Music = false;
                // The flag is cleared first, so a second call does not disable the emitter again.
                Function.Call(Hash.SET_STATIC_EMITTER_ENABLED, BoomboxEmitter, false);
            }

            foreach (Prop prop in h.Props)
            {
                if (prop.Exists())
                {
                    // Props in view are unfrozen and released so they do not vanish in front of
                    // the player; props out of view are deleted at once.
                    if (prop.IsOnScreen)
                    {
                        Function.Call(Hash.FREEZE_ENTITY_POSITION, prop, false);
                        prop.MarkAsNoLongerNeeded();
                    }
                    else
                    {
                        prop.Delete();
                    }
                }
            }

            h.Props.Clear();
            h.Blip?.Delete();
            h.Blip = null;
        }

        /// <summary>
        /// A stronger teardown than EndHangout alone: it also clears the tasks of the crowd and DJ
        /// and releases the car.
        /// </summary>
        private void DropHangout(Hangout h)
        {
            EndHangout(h);

            foreach (Member mbr in h.Crowd.Concat(new[] { h.Dj }).Where(Fine))
            {
                Function.Call(Hash.CLEAR_PED_TASKS, mbr.Ped);
            }

            if (h.Car != null && h.Car.Exists())
            {
                h.Car.MarkAsNoLongerNeeded();
            }
        }

        /// <summary>
        /// Removes a member from every hangout of every session, including the rapper, DJ and
        /// fighter slots. The hangout itself keeps running without them.
        /// </summary>
        private void LeaveHangout(Member m)
        {
            foreach (List<Hangout> group in hangouts.Values)
            {
                foreach (Hangout h in group)
                {
                    h.Crowd.Remove(m);

                    if (h.Rapper == m)
                    {
                        h.Rapper = null;
                    }

                    if (h.Dj == m)
                    {
                        h.Dj = null;
                    }

                    if (h.A == m)
                    {
                        h.A = null;
                    }

                    if (h.B == m)
                    {
                        h.B = null;
                    }
                }
            }

            if (m.Ped.Exists())
            {
                Function.Call(Hash.SET_PED_KEEP_TASK, m.Ped, true);
            }
        }

        /// <summary>
        /// The session's target and retry time are forgotten even when it has no hangouts.
        /// </summary>
        private void ReleaseHangout(Session s)
        {
            hangoutTarget.Remove(s);
            nextHangoutTry.Remove(s);

            if (!hangouts.TryGetValue(s, out List<Hangout> list))
            {
                return;
            }

            hangouts.Remove(s);

            foreach (Hangout h in list)
            {
                EndHangout(h);

                if (h.Car != null && h.Car.Exists())
                {
                    // Unlike DropHangout, the car radio is switched off before the car is
                    // released.
                    Function.Call(Hash.SET_VEHICLE_RADIO_ENABLED, h.Car, false);
                    h.Car.MarkAsNoLongerNeeded();
                }
            }
        }

        public Vector3 KeeperSpot { get; private set; }
        public bool KeeperPrompt { get; private set; }
        public event Action KeeperRequested;

        public bool KeeperHere(Ped player)
        {
            // This uses a 6 m radius, wider than the 2.4 m needed for the talk prompt.
            return keeper != null && keeper.Exists() && !keeper.IsDead && player != null && player.Position.DistanceTo(keeper.Position) < 6f;
        }

        /// <summary>
        /// Places one keeper ped and blip in the player's own calm district and raises
        /// KeeperRequested when the player talks to them.
        /// </summary>
        private void UpdateKeeper(Session s, Ped player)
        {
            // Reset on every call, so the prompt shows only on frames where the check below
            // passes.
            KeeperPrompt = false;

            // && binds tighter than ||, so a session with both Alive and Total at or below 0
            // releases the keeper, along with a null session, another gang, war mode or a hostile
            // alert.
            if (s == null || s.GangId != S.MyGangId || s.WarMode || s.Alert == Alert.Hostile || s.Alive <= 0 && s.Total <= 0)
            {
                ReleaseKeeper();
                return;
            }

            // Entering another district drops the old keeper and forces a new spot search.
            if (keeperDistrict != s.District)
            {
                ReleaseKeeper();
                keeperDistrict = s.District;
                KeeperSpot = Vector3.Zero;
            }

            // Vector3.Zero means no spot has been found; searches run at most every 2 s.
            if (KeeperSpot == Vector3.Zero)
            {
                if (Ui.Ui.Time < nextKeeperTry)
                {
                    return;
                }

                nextKeeperTry = Ui.Ui.Time + 2f;
                KeeperSpot = FindKeeperSpot(s, player);

                if (KeeperSpot == Vector3.Zero)
                {
                    return;
                }
            }

            Gang g = S.Find(s.GangId);

            // The blip is created once per spot and stays until ReleaseKeeper.
            if (keeperBlip == 0)
            {
                keeperBlip = Function.Call<int>(Hash.ADD_BLIP_FOR_COORD, KeeperSpot.X, KeeperSpot.Y, KeeperSpot.Z);
                Function.Call(Hash.SET_BLIP_SPRITE, keeperBlip, KeeperSprite);

                int color = g != null ? g.Color : 16777215;

                // The gang colour is shifted into RRGGBB00 and given full alpha; the white
                // fallback 16777215 becomes 0xFFFFFFFF, which as an int is -1.
                Function.Call(Hash.SET_BLIP_COLOUR, keeperBlip, ((color << 8) | 255));
                Function.Call(Hash.SET_BLIP_SCALE, keeperBlip, 0.8f);
                Function.Call(Hash.SET_BLIP_AS_SHORT_RANGE, keeperBlip, true);

                new Blip(keeperBlip).Name = Loc.T("keep.blip");
            }

            if (keeper == null || !keeper.Exists() || keeper.IsDead)
            {
                // The keeper respawns only within 160 m of the spot, and shares the nextKeeperTry
                // timer with the spot search, here with a 3 s wait.
                if (player.Position.DistanceTo(KeeperSpot) < 160f && Ui.Ui.Time >= nextKeeperTry)
                {
                    nextKeeperTry = Ui.Ui.Time + 3f;

                    if (keeper != null && keeper.Exists())
                    {
                        keeper.MarkAsNoLongerNeeded();
                    }

                    keeper = g != null ? SpawnGangPed(g, KeeperSpot) : null;

                    if (keeper != null)
                    {
                        // The keeper has no weapons, cannot be hurt, ignores world events and does
                        // not ragdoll, so they stay at the spot holding a clipboard.
                        keeper.Weapons.RemoveAll();
                        keeper.IsInvincible = true;
                        keeper.BlockPermanentEvents = true;
                        keeper.CanRagdoll = false;
                        Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, keeper, "WORLD_HUMAN_CLIPBOARD", 0, true);
                    }
                }
            }

            if (keeper == null || !keeper.Exists() || keeper.IsDead || player.IsInVehicle())
            {
                return;
            }

            if (player.Position.DistanceTo(keeper.Position) < 2.4f)
            {
                KeeperPrompt = true;

                if (Function.Call<bool>(Hash.IS_CONTROL_JUST_PRESSED, 0, Control.Context))
                {
                    Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, keeper, player, 2000);
                    keeper.PlayAmbientSpeech("GENERIC_HI");
                    KeeperRequested?.Invoke();
                }
            }
        }

        /// <summary>
        /// Returns Vector3.Zero on failure, which UpdateKeeper reads as "no spot yet".
        /// </summary>
        private Vector3 FindKeeperSpot(Session s, Ped player)
        {
            if (s.Zones == null || s.Zones.Count == 0)
            {
                return Vector3.Zero;
            }

            // The zone with the largest absolute area is used; First is safe because the empty
            // case returned above.
            Zone zone = s.Zones.OrderByDescending(q => Math.Abs(q.Area)).First();
            Vector3 ground = FindGround(zone.Center, player.Position.Z);

            if (ground != Vector3.Zero)
            {
                return ground;
            }

            OutputArgument result = new OutputArgument();

            // When no ground is found at the zone centre, the nearest road node is tried, then
            // checked with SafeCoord.
            if (!Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE, zone.Center.X, zone.Center.Y, player.Position.Z, result, 0, 3f, 0f))
            {
                return Vector3.Zero;
            }

            return SafeCoord(result.GetResult<Vector3>(), true, 16, out Vector3 spot) ? spot : Vector3.Zero;
        }

        private void ReleaseKeeper()
        {
            if (keeperBlip != 0)
            {
                new Blip(keeperBlip).Delete();
                keeperBlip = 0;
            }

            if (keeper != null && keeper.Exists())
            {
                // A keeper in view is made vulnerable and released to the game; one out of view is
                // deleted.
                if (keeper.IsOnScreen)
                {
                    keeper.IsInvincible = false;
                    keeper.MarkAsNoLongerNeeded();
                }
                else
                {
                    keeper.Delete();
                }
            }

            keeper = null;
            keeperDistrict = 0;
            KeeperSpot = Vector3.Zero;
            KeeperPrompt = false;
        }

        /// <summary>
        /// Runs the ambient routines of one session's members while the session is calm.
        /// </summary>
        private void UpdateLife(Session s, Ped player)
        {
            float now = Ui.Ui.Time;

            if (now >= nextLifePrune)
            {
                // Every 10 s, entries for dead or vanished members are ended; ToList copies the
                // keys so EndLife can change the dictionary.
                nextLifePrune = now + 10f;

                foreach (Member gone in life.Keys.Where(m => m.Dead || !m.Ped.Exists()).ToList())
                {
                    EndLife(gone, true);
                }
            }

            // Any alert other than Calm, or war mode, ends every routine, and no new routine
            // starts.
            if (s.Alert != Alert.Calm || s.WarMode)
            {
                foreach (Member m in s.Members)
                {
                    if (life.ContainsKey(m))
                    {
                        EndLife(m, false);
                    }
                }

                return;
            }

            foreach (Member m in s.Members)
            {
                // Members who are busy elsewhere (provoker, friend, in a vehicle, hangout or raid)
                // lose their routine and are skipped.
                if (m.Dead || !m.Ped.Exists() || m.Ped.IsDead || m.Provoker || m.FriendId != null || m.Ped.IsInVehicle() || InHangout(m) || InRaid(m))
                {
                    if (life.ContainsKey(m))
                    {
                        EndLife(m, true);
                    }

                    continue;
                }

                if (!life.TryGetValue(m, out Life l))
                {
                    // A new entry expires 0 to 8 s from now, so members do not all pick at once.
                    l = life[m] = new Life { Until = now + (float)rnd.NextDouble() * 8f };
                }

                if (l.Act == Act.ChatPartner)
                {
                    // A chat partner whose initiator has gone or stopped chatting with them goes
                    // idle now and picks on this pass.
                    if (l.Partner == null || !life.TryGetValue(l.Partner, out Life pl) || pl.Act != Act.Chat || pl.Partner != m)
                    {
                        l.Act = Act.None;
                        l.Until = now;
                    }
                }

                TickLife(s, m, l, player, now);

                // A chat partner never picks by itself; its routine runs until the initiator's
                // chat ends or the check above frees it.
                if (now >= l.Until && l.Act != Act.ChatPartner)
                {
                    Pick(s, m, l, player, now);
                }
            }
        }

        /// <summary>
        /// One roll of 0 to 99 picks a routine, and a failed Start method falls through to the next
        /// band. With street crime and a roll of 40, a failed deal skips chat and rap and starts a
        /// patrol; a failed mug always falls to a scenario, since its roll is at least 60.
        /// </summary>
        private void Pick(Session s, Member m, Life l, Ped player, float now)
        {
            EndLife(m, false);
            // The old entry is ended and replaced, so no Step or Partner value carries over.
            l = life[m] = new Life();

            int roll = rnd.Next(100);
            bool street = rnd.Next(100) < S.StreetCrimeChance;

            if (street && roll < 60 && StartDeal(m, l, now))
            {
                return;
            }

            if (street && roll >= 60 && StartMug(m, l, now))
            {
                return;
            }

            if (roll < 15 && StartChat(s, m, l, now))
            {
                return;
            }

            // A roll of 0 to 14 whose chat found no mate also lands here and raps.
            if (roll < 22)
            {
                StartRap(m, l, now);
                return;
            }

            if (roll < 50)
            {
                StartPatrol(s, m, l, now);
                return;
            }

            l.Act = Act.Scenario;
            // The fallback scenario lasts 25 to 60 s.
            l.Until = now + 25f + (float)rnd.NextDouble() * 35f;
            Function.Call(Hash.CLEAR_PED_TASKS, m.Ped);
            Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, m.Ped, LifeScenarios[rnd.Next(LifeScenarios.Length)], 0, true);
        }

        /// <summary>
        /// Patrols for 35 to 75 s toward a random point in the session's zones, capped at 70 m
        /// away.
        /// </summary>
        private void StartPatrol(Session s, Member m, Life l, float now)
        {
            l.Act = Act.Patrol;
            l.Until = now + 35f + (float)rnd.NextDouble() * 40f;

            float total = s.Zones.Sum(z => z.Area);
            Vector2 target = RandomPoint(s.Zones, total);
            Vector2 here = new Vector2(m.Ped.Position.X, m.Ped.Position.Y);

            if (target.DistanceTo(here) > 70f)
            {
                // A target 100 m away is pulled in to the point 70 m along the same direction.
                target = here + Vector2.Normalize(target - here) * 70f;
            }

            Vector3 ground = FindGround(target, m.Ped.Position.Z);

            if (ground == Vector3.Zero)
            {
                // Without ground at the target, the member wanders within 30 m of where they
                // stand, and their current tasks are not cleared first.
                Function.Call(Hash.TASK_WANDER_IN_AREA, m.Ped, m.Ped.Position.X, m.Ped.Position.Y, m.Ped.Position.Z, 30f, 3f, 6f);
                return;
            }

            Function.Call(Hash.CLEAR_PED_TASKS, m.Ped);
            Function.Call(Hash.TASK_GO_TO_COORD_ANY_MEANS, m.Ped, ground.X, ground.Y, ground.Z, 1f, 0, false, StyleNormal, 0f);
        }

        private bool StartChat(Session s, Member m, Life l, float now)
        {
            // The nearest member within 18 m who is on foot, not in a hangout or raid, and has no
            // routine or only an idle, patrol or scenario routine.
            Member mate = s.Members
                .Where(o => o != m && !o.Dead && o.Ped.Exists() && !o.Ped.IsInVehicle() && !o.Provoker && o.FriendId == null && !InHangout(o) && !InRaid(o) && o.Ped.Position.DistanceTo(m.Ped.Position) < 18f && (!life.TryGetValue(o, out Life ol) || ol.Act == Act.Scenario || ol.Act == Act.Patrol || ol.Act == Act.None))
                .OrderBy(o => o.Ped.Position.DistanceTo(m.Ped.Position))
                .FirstOrDefault();

            if (mate == null)
            {
                return false;
            }

            // The mate's own routine is ended and replaced with a ChatPartner entry that points
            // back at the initiator.
            EndLife(mate, false);
            life[mate] = new Life { Act = Act.ChatPartner, Partner = m };
            l.Act = Act.Chat;
            l.Partner = mate;
            l.Step = 0;
            l.StepAt = now;
            l.Until = now + 25f + (float)rnd.NextDouble() * 20f;

            Function.Call(Hash.CLEAR_PED_TASKS, m.Ped);
            Function.Call(Hash.CLEAR_PED_TASKS, mate.Ped);

            // The initiator walks to the mate, who faces them with no time limit; Step and StepAt
            // start the chat sequence from now.
            Function.Call(Hash.TASK_GO_TO_ENTITY, m.Ped, mate.Ped, (-1), 1.3f, 1f, 0f, 0);
            Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, mate.Ped, m.Ped, (-1));

            return true;
        }

        /// <summary>
        /// Sets a 15 to 25 s rap routine and clears tasks; no new task is issued here.
        /// </summary>
        private void StartRap(Member m, Life l, float now)
        {
            l.Act = Act.Rap;
            l.Until = now + 15f + (float)rnd.NextDouble() * 10f;
            Function.Call(Hash.CLEAR_PED_TASKS, m.Ped);
        }
    }
}

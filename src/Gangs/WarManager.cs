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
    /// Runs the territory game each tick: timed war and expansion rolls, resolving wars with or
    /// without the player, the skull blips, and gangs being eliminated and coming back.
    /// </summary>
    public class WarManager
    {
        readonly GangWar gw;
        readonly Random rnd = new Random();
        float nextSave;
        float nextRespawnCheck;

        public WarManager(GangWar gw) { this.gw = gw; }

        Settings S { get { return gw.S; } }
        Territory Map { get { return gw.Map; } }
        List<WarState> Wars { get { return Map.Wars; } }

        /// <summary>
        /// Only the first war in a district is returned; StartWar skips contested districts, so it
        /// never opens a second war in one.
        /// </summary>
        public WarState WarIn(int district) { return Wars.FirstOrDefault(w => w.District == district); }
        /// <summary>The battle the player is caught up in.</summary>
        public WarState Engaged { get; private set; }

        /// <summary>The squad fighting a war, if one is out.</summary>
        public Squad RaidOf(WarState w)
        {
            Squad squad;
            if (w == null || !raids.TryGetValue(w, out squad)) return null;
            return squad;
        }

        /// <summary>Map blips marking each war.</summary>
        readonly Dictionary<WarState, int> skulls = new Dictionary<WarState, int>();
        const int SkullSprite = 303;

        readonly Dictionary<WarState, Squad> raids = new Dictionary<WarState, Squad>();
        readonly HashSet<WarState> intervened = new HashSet<WarState>();
        const float SettingsSaveEvery = 30f;

        public void OnLoaded()
        {
            // Seeded at load so CheckEliminations only reacts to districts lost after this point,
            // not to a gang that already had none.
            lastCounts = S.Gangs.ToDictionary(g => g.Id, g => Map.AllDistrictsOf(g.Id).Count);
            // Zero or less means no roll has been scheduled yet, so a saved schedule is kept. With
            // WarIntervalMinutes 10 the first roll comes 600 s of play time from now.
            if (S.NextWarRoll <= 0)
                S.NextWarRoll = S.PlayTime + S.WarIntervalMinutes * 60f;
            RefreshSkulls();
        }

        public void Tick(float dt, Ped player, Zone zone)
        {
            // All timers here run on PlayTime seconds, so they stand still whenever Tick isn't
            // called.
            S.PlayTime += dt;

            // nextSave starts at zero, so the first tick saves, then every 30 s of play time.
            if (S.PlayTime >= nextSave) { nextSave = S.PlayTime + SettingsSaveEvery; gw.SaveSettings(); }

            if (S.PlayTime >= S.NextWarRoll && !gw.Endgame)
            {
                // Rescheduled before the roll, so a failed roll still waits a full interval.
                S.NextWarRoll = S.PlayTime + S.WarIntervalMinutes * 60f;
                if (rnd.NextDouble() < S.WarChance * Difficulty.WarChance)
                    StartPoliticalWar();
            }

            // Neutral districts get claimed over time instead of sitting empty.
            float expandEvery = S.ExpansionIntervalMinutes * Difficulty.ExpansionInterval * 60f;
            // With 5 minutes and a multiplier of 1.5 this is 450 s. Interval changes only take
            // effect at the next reschedule.
            if (S.NextExpansionRoll <= 0) S.NextExpansionRoll = S.PlayTime + expandEvery;
            if (S.PlayTime >= S.NextExpansionRoll && !gw.Endgame)
            {
                S.NextExpansionRoll = S.PlayTime + expandEvery;
                if (rnd.NextDouble() < S.ExpansionChance * Difficulty.ExpansionChance) Expand();
            }

            // Respawn checks share the 30 s period with the settings save.
            if (S.PlayTime >= nextRespawnCheck && !gw.Endgame) { nextRespawnCheck = S.PlayTime + SettingsSaveEvery; Respawns(player); }

            // Only an existing, living player can be engaged; otherwise every war falls to the
            // clock.
            bool onFoot = player != null && player.Exists() && !player.IsDead;
            // Cleared each tick so it names only a war the player is standing in right now.
            Engaged = null;

            // Iterates a copy because Finish removes from Wars.
            foreach (var w in Wars.ToList())
            {
                // Somebody else won this one off-screen; don't let the fight drag on.
                if (Map.DistrictOwner(w.District) != w.Defender) { Finish(w, null, autonomous: false); continue; }

                // Skips the clock check below; Fight keeps pushing EndsAt forward instead.
                if (onFoot && zone != null && zone.District == w.District)
                {
                    Engaged = w;
                    Fight(w, player);
                    continue;
                }

                // Nobody's in it, so once the clock runs out it goes one way or the other.
                if (S.PlayTime >= w.EndsAt)
                    Finish(w, rnd.NextDouble() < AttackerOdds(w) ? w.Attacker : w.Defender, autonomous: true);
            }
        }

        /// <summary>
        /// Runs each tick while the player is in the district. It raises the attacking squad once
        /// and settles the war when one side is gone.
        /// </summary>
        void Fight(WarState w, Ped player)
        {
            // Don't let it expire while everybody's busy with you.
            w.EndsAt = Math.Max(w.EndsAt, S.PlayTime + 30f);

            string me = S.MyGangId;
            Squad squad;
            Session session;

            // The war is fought by a squad, not by picking up a district-sized battlefield.
            if (!raids.TryGetValue(w, out squad) || !gw.Ai.IsSquadActive(squad))
            {
                // Capped by the fighters across all the attacker's districts. When that total is
                // zero the uncapped count is used.
                int want = Difficulty.RaidCount(rnd);
                // Can't put more of them on the street at once than they have members in it.
                int available = Map.DistrictsOf(w.Attacker, S).Sum(d => Map.Fighters(d));
                if (available > 0)
                    want = Math.Min(want, available);
                // Only true when the player has a gang.
                bool defenderIsMe = !string.IsNullOrEmpty(me) && w.Defender == me;
                squad = gw.Ai.StartSquad(w.Attacker, Map.DistrictZones(w.District), want, defenderIsMe, w.Defender);
                raids[w] = squad;
                // The defenders were on patrol until now; call up every one of their crews in the
                // district rather than leaving it to whichever crew happened to come with this war.
                gw.Ai.EngageDefenders(w.District);
                // When the player's gang is attacking, that district's defenders turn on the
                // player.
                if (w.Attacker == me) gw.Ai.MakeHostile(w.District);
            }

            session = gw.Ai.SessionFor(w.District);
            // No session means nothing to count, so the result waits for a later tick.
            if (session == null) return;

            // Counted off the squad and the session, including those still waiting to spawn.
            int attackersLeft = squad.Alive + squad.ToSpawn;
            // Pending defenders count as left, so a war isn't settled before they spawn.
            int defendersLeft = session.Alive + session.Pending.Count;

            // && binds tighter than ||. The player has stepped in when either side is hostile to
            // them without being their own gang. Once set, this holds until Finish.
            if (session.Alert == Alert.Hostile && w.Defender != me || squad.HostileToPlayer && w.Attacker != me)
                intervened.Add(w);
            // Only a player whose gang is neither side can count as a third attacker.
            bool youCountAsAttacker = intervened.Contains(w) && !string.IsNullOrEmpty(me) && w.Attacker != me && w.Defender != me;

            if (attackersLeft == 0 && defendersLeft == 0)
            {
                // Level: the defenders hold it, unless you stepped in yourself.
                Finish(w, youCountAsAttacker ? me : w.Defender, autonomous: false);
            }
            else if (attackersLeft == 0)
            {
                // With the attackers gone, a third-party player who is still hostile to the
                // defenders has to finish them off first.
                if (!youCountAsAttacker || session.Alert != Alert.Hostile) Finish(w, w.Defender, autonomous: false);
            }
            else if (defendersLeft == 0 && session.Members.Count > 0)
            {
                // An empty session never hands the district to the attackers. A player who stepped
                // in and is still hostile to the squad has to deal with it first.
                if (!youCountAsAttacker || !squad.HostileToPlayer) Finish(w, w.Attacker, autonomous: false);
            }
        }

        /// <summary>The odds of the attackers taking it, weighted by the resources on either side.</summary>
        public float AttackerOdds(WarState w)
        {
            var atk = Map.DistrictsOf(w.Attacker, S);
            float attackingWith = atk.Count == 0 ? 0f : (float)atk.Average(d => Map.Resources(d));
            float declaredOn = Map.Resources(w.District);
            float odds = attackingWith + declaredOn <= 0
                ? 0.5f : attackingWith / (attackingWith + declaredOn);

            // The politics between the two shift the odds on top of the base.
            odds += gw.Politics.OddsShift(w);

            return Math.Max(0.1f, Math.Min(0.9f, odds));
        }

        /// <summary>Dying in your own war while you're the one in it - the other side takes it.</summary>
        public void OnPlayerDied()
        {
            // Only matters when the player's gang is one of the two sides; dying as a third party
            // changes nothing.
            var w = Engaged; string me = S.MyGangId;
            if (w == null || string.IsNullOrEmpty(me)) return;
            if (w.Defender == me) Finish(w, w.Attacker, autonomous: false);
            else if (w.Attacker == me) Finish(w, w.Defender, autonomous: false);
        }

        /// <summary>Giving up your own war in a district - the other side takes it.</summary>
        public void Forfeit(int district)
        {
            var w = WarIn(district); string me = S.MyGangId;
            if (w == null || string.IsNullOrEmpty(me)) return;
            if (w.Defender == me) Finish(w, w.Attacker, autonomous: false);
            else if (w.Attacker == me) Finish(w, w.Defender, autonomous: false);
        }

        /// <summary>Takes a war off the map without anyone winning it - for fights that have to be
        /// called off because a cutscene or a story mission has the territory.</summary>
        public void Cancel(int district)
        {
            var w = WarIn(district);
            if (w != null) Finish(w, null, autonomous: false);
        }

        /// <summary>Claims a neutral district for somebody. Picks a gang that isn't eliminated and can
        /// afford it, and takes a neutral district next to one of its own.</summary>
        public bool Expand()
        {
            // The player's gang never expands here. Sorting by random times weight favours heavier
            // gangs, but a weight of zero puts a gang last rather than removing it.
            foreach (var g in S.Gangs.Where(g => g.Id != S.MyGangId && !g.Eliminated
                                                 && Map.TotalResources(g.Id, S) >= S.NeutralCost)
                                     .OrderByDescending(g => rnd.NextDouble() * gw.Politics.ExpansionWeight(g.Id))
                                     .ToList())
            {
                var target = Map.DistrictsOf(g.Id, S)
                    .SelectMany(d => Map.Neighbours(d)).Distinct()
                    .Where(d => Map.DistrictOwner(d) == "" && Map.DistrictActive(d, S) && WarIn(d) == null)
                    .ToList();
                if (target.Count == 0) continue;

                int district = target[rnd.Next(target.Count)];
                // If the spend fails, the next gang is tried.
                if (!Map.SpendResources(g.Id, S.NeutralCost, S)) continue;

                Map.SetDistrictOwner(district, g.Id);
                Map.AdjustResources(district, S.NeutralCost - Map.Resources(district));
                gw.OnTerritoryChanged();

                Toast.Show(Loc.T("exp.taken"), g.Name, Col.Rgb(g.Color),
                    Map.AreaName(district));
                Log.Write($"Expansion: {g.Id} took neutral district {district} for {S.NeutralCost}.");
                // At most one district is claimed per call.
                return true;
            }
            return false;
        }

        /// <summary>One dispute, picked by the state of the map rather than at random: each pair of
        /// gangs is weighted by their politics, and neighbours are far likelier to fight.</summary>
        bool StartPoliticalWar()
        {
            // A gang attacks once at a time, so only ones that aren't already attacking.
            var busy = new HashSet<string>(Wars.Select(w => w.Attacker));

            // Attacker id, defender id and weight. Pairs that don't share a border keep a fifth of
            // their weight: weights 2 (bordering) and 2 (not bordering) become 2 and 0.4, so the
            // first is picked about 83% of the time.
            var candidates = new List<(string, string, float)>();
            foreach (var a in S.Gangs.Where(g => !g.Eliminated && !busy.Contains(g.Id) && g.Id != S.MyGangId))
            {
                if (Map.TotalResources(a.Id, S) < S.AttackCost) continue;
                if (Map.DistrictsOf(a.Id, S).Count == 0) continue;

                // The player's gang can be picked as a defender, but never as an attacker.
                foreach (var d in S.Gangs.Where(g => g != a && !g.Eliminated
                                                     && Map.DistrictsOf(g.Id, S).Count > 0))
                {
                    float weight = gw.Politics.WarWeight(a.Id, d.Id);
                    if (weight > 0) candidates.Add((a.Id, d.Id, gw.Politics.Borders(a.Id, d.Id) ? weight : weight * 0.2f));
                }
            }

            float total = candidates.Sum(c => c.Item3);
            if (total <= 0) return false;

            double roll = rnd.NextDouble() * total;
            foreach (var c in candidates)
            {
                roll -= c.Item3;
                // If StartWar turns the chosen pair down, the roll is spent and no other pair is
                // tried.
                if (roll <= 0) return StartWar(c.Item1, c.Item2);
            }
            return false;
        }

        /// <summary>Starts a fight over one of the defender's districts.</summary>
        public bool StartWar(string attacker, string defender)
        {
            // A null attacker or defender means any gang will do for that side.
            var busy = new HashSet<string>(Wars.Select(w => w.Attacker));
            var contested = new HashSet<int>(Wars.Select(w => w.District));

            // Shuffled so no gang is always tried first.
            foreach (var g in S.Gangs.Where(g => !g.Eliminated && !busy.Contains(g.Id) && g.Id != defender
                                                 && (attacker == null || g.Id == attacker)
                                                 && Map.DistrictsOf(g.Id, S).Count > 0)
                                     .OrderBy(_ => rnd.Next()).ToList())
            {
                if (Map.TotalResources(g.Id, S) < S.AttackCost) continue;

                // Anywhere the defender holds that borders the attacker.
                var theirs = Map.DistrictsOf(g.Id, S);
                // Neutral districts and gangs at peace with the attacker are never targets.
                var options = theirs.SelectMany(d => Map.Neighbours(d)).Distinct()
                    .Where(d => Map.DistrictActive(d, S) && !contested.Contains(d))
                    .Where(d => { var o = Map.DistrictOwner(d); return o != "" && o != g.Id
                        && (defender == null || o == defender)
                        && !gw.Politics.AtPeace(g.Id, o); })
                    .ToList();

                if (options.Count == 0)
                {
                    // Not next to anything they own, so it has to come in by road. The nearest rival
                    // district to the one they already have, rather than one at random.
                    var home = Map.DistrictCenter(theirs[0]);
                    // theirs[0] exists because of the district-count filter above. Take(1) leaves
                    // a single option, so the random pick below has one choice.
                    options = Map.DistrictIds
                        .Where(d => Map.DistrictActive(d, S) && !contested.Contains(d))
                        .Where(d => { var o = Map.DistrictOwner(d); return o != "" && o != g.Id
                            && (defender == null || o == defender)
                            && !gw.Politics.AtPeace(g.Id, o); })
                        .OrderBy(d => Map.DistrictCenter(d).DistanceTo(home))
                        .Take(1).ToList();
                }
                if (options.Count == 0) continue;

                int district = options[rnd.Next(options.Count)];
                // Affordability was checked above, so the result isn't rechecked.
                Map.SpendResources(g.Id, S.AttackCost, S);
                // Defender comes from the actual owner, which fills it in when the caller passed
                // null.
                var w = new WarState
                {
                    Attacker = g.Id,
                    Defender = Map.DistrictOwner(district),
                    District = district,
                    EndsAt = S.PlayTime + S.WarMinutes * 60f,
                };
                Wars.Add(w);
                Map.Save();
                gw.OnTerritoryChanged();
                RefreshSkulls();
                AnnounceStart(w);
                gw.Politics.OnWarStarted(w);
                Log.Write($"War: {w.Attacker} attacks {w.Defender} in district {w.District}.");
                return true;
            }
            return false;
        }

        /// <summary>
        /// A null winner ends the war without moving the district. The war is removed from every
        /// list first, and its squad and blip go with it.
        /// </summary>
        void Finish(WarState w, string winner, bool autonomous)
        {
            Wars.Remove(w);
            gw.Streaks.EndFight(w.District);
            Squad squad;
            if (raids.TryGetValue(w, out squad)) { gw.Ai.EndSquad(squad); raids.Remove(w); }
            intervened.Remove(w);
            int blip;
            if (skulls.TryGetValue(w, out blip)) { new Blip(blip).Delete(); skulls.Remove(w); }
            if (winner != null && winner != Map.DistrictOwner(w.District))
            {
                // The district is released before it changes hands.
                gw.Ai.ReleaseDistrict(w.District);
                Map.SetDistrictOwner(w.District, winner);
            }
            else
                Map.Save();

            if (winner != null)
                AnnounceResult(w, winner, autonomous);
            gw.Politics.OnWarFinished(w, winner);

            Log.Write($"War over in district {w.District}: winner {winner ?? "none"}{(autonomous ? " (coin flip)" : "")}.");
            gw.OnTerritoryChanged();
        }

        // ---- Presentation ---------------------------------------------------

        void AnnounceStart(WarState w)
        {
            var a = S.Find(w.Attacker); var d = S.Find(w.Defender);
            if (a == null || d == null) return;
            string me = S.MyGangId;
            if (w.Defender == me)
                Toast.Show(Loc.T("war.onyou"), a.Name, Col.Rgb(a.Color), Loc.T("war.onyou.note"));
            else if (w.Attacker == me)
                Toast.Show(Loc.T("war.yours"), d.Name, Col.Rgb(d.Color), Loc.T("war.yours.note"));
            else
                Toast.Show(Loc.T("war.started"), a.Name + "  vs  " + d.Name, Col.Rgb(a.Color), Loc.T("war.started.note"));
        }

        void AnnounceResult(WarState w, string winner, bool autonomous)
        {
            var g = S.Find(winner);
            if (g == null) return;
            bool byAttack = winner == w.Attacker;
            string me = S.MyGangId;
            // A player whose gang was neither side but still won gets the takeover message.
            string msg = winner == me && me != w.Attacker && me != w.Defender ? Loc.T("war.taken")
                : byAttack ? Loc.T("war.won.attacker") : Loc.T("war.won.defender");
            string note = null;
            if (winner == me) note = Loc.T("war.note.youwon");
            else if (w.Attacker == me || w.Defender == me) note = Loc.T("war.note.youlost");
            // The clock-settled note only shows when the player's gang had no part in it.
            if (autonomous && note == null) note = Loc.T("war.note.auto");
            Toast.Show(msg, g.Name, Col.Rgb(g.Color), note);
        }

        /// <summary>
        /// Deletes every skull and rebuilds one per war. With gang wars disabled the map ends up
        /// with none.
        /// </summary>
        public void RefreshSkulls()
        {
            foreach (var b in skulls.Values) new Blip(b).Delete();
            skulls.Clear();
            if (!S.GangWarEnabled) return;
            foreach (var w in Wars)
            {
                // A district without a session has nothing there, so the skull would be a lie.
                if (!Map.DistrictActive(w.District, S)) continue;
                Vector2 c = Map.DistrictCenter(w.District);
                int blip = Function.Call<int>(Hash.ADD_BLIP_FOR_COORD, c.X, c.Y, 0f);
                Function.Call(Hash.SET_BLIP_SPRITE, blip, SkullSprite);
                Function.Call(Hash.SET_BLIP_COLOUR, blip, 1);
                Function.Call(Hash.SET_BLIP_SCALE, blip, 1f);
                // Not short-range, so the skull shows map-wide; the high priority keeps it above
                // other blips.
                Function.Call(Hash.SET_BLIP_AS_SHORT_RANGE, blip, false);
                Function.Call(Hash.SET_BLIP_FLASHES, blip, true);
                Function.Call(Hash.SET_BLIP_PRIORITY, blip, 500);
                new Blip(blip).Name = Loc.T("war.blip");
                skulls[w] = blip;
            }
        }

        /// <summary>
        /// Also ends every raid squad, so Fight raises a new one the next time the player is
        /// engaged.
        /// </summary>
        public void HideSkulls()
        {
            foreach (var b in skulls.Values) new Blip(b).Delete();
            skulls.Clear();
            foreach (var sq in raids.Values) gw.Ai.EndSquad(sq);
            raids.Clear();
        }

        // ---- Eliminations and comebacks -------------------------------------

        Dictionary<string, int> lastCounts = new Dictionary<string, int>();

        public void CheckEliminations()
        {
            foreach (var g in S.Gangs)
            {
                // Counts every district the gang owns, not just the active ones.
                int now = Map.AllDistrictsOf(g.Id).Count;
                int before;
                // A gang with no entry reads as 0 before, so it can't be eliminated on its first
                // check.
                lastCounts.TryGetValue(g.Id, out before);
                lastCounts[g.Id] = now;

                // Fires only on the change from some districts to none, and only once per
                // elimination.
                if (before > 0 && now == 0 && !g.Eliminated)
                {
                    g.Eliminated = true;
                    g.EliminatedAt = S.PlayTime;
                    gw.SaveSettings();
                    Toast.Show(Loc.T("gang.eliminated"), g.Name, Col.Rgb(g.Color),
                        Loc.T("gang.eliminated.note"));
                    Log.Write($"Gang {g.Id} eliminated.");
                }
            }
        }

        void Respawns(Ped player)
        {
            // A gang comes back only once RespawnMinutes have passed since it was eliminated.
            foreach (var g in S.Gangs.Where(g => g.Eliminated && S.PlayTime - g.EliminatedAt >= S.RespawnMinutes * 60f))
            {
                bool unconfigured = g.HomeZones.Count == 0;
                // A gang with nowhere designated can only come back into world territory, so while
                // that is off it stays out of the map.
                if (unconfigured && !S.WorldTerritories) continue;

                var around = player != null && player.Exists()
                    ? (Vector2?)new Vector2(player.Position.X, player.Position.Y) : null;
                // 0 means no neutral district was found. The search is centred on the player
                // within 400 when the player exists.
                int d = Map.RandomNeutral(rnd, unconfigured, around, 400f);
                if (d == 0) continue;
                g.Eliminated = false;
                gw.Politics.NewLeader(g.Id, "pol.comeback");
                Map.SetDistrictOwner(d, g.Id);
                gw.SaveSettings();
                gw.OnTerritoryChanged();
                Toast.Show(Loc.T("gang.back"), g.Name, Col.Rgb(g.Color), Loc.T("gang.back.note"));
                Log.Write($"Gang {g.Id} is back in district {d}.");
            }
        }
    }
}

/*
 * Rank, intrigue and the assassination mission. Rank follows the share of active districts the
 * player owns and fires FinaleReached once at full control. Schemes are stored in D.Schemes with
 * an end time; TickSchemes finishes the due ones, rolling success and discovery for the player's
 * own or resolving AI attacks on the player, while AiSchemes starts at most one AI scheme per
 * ten-minute phase. A successful assassination scheme becomes a timed mission: a map blip, then a
 * leader and guards spawned on approach, ended by EndAssassination on kill, death or timeout.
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
    public partial class Politics
    {
        /// <summary>
        /// Base values per scheme: resource cost, duration in minutes (scaled by the SchemeTime
        /// percent), and success and discovery chances in percent; Social schemes also draw on the
        /// envoy's skill.
        /// </summary>
        public static readonly SchemeDef[] SchemeDefs =
        {
            new SchemeDef { Id = "assassinate", Cost = 25, Minutes = 8, Success = 45, Discovery = 35 },
            new SchemeDef { Id = "frame", Cost = 15, Minutes = 6, Success = 50, Discovery = 30, Social = true },
            new SchemeDef { Id = "informant", Cost = 10, Minutes = 5, Success = 60, Discovery = 20, Social = true },
            new SchemeDef { Id = "spy", Cost = 8, Minutes = 4, Success = 70, Discovery = 15 },
            new SchemeDef { Id = "sabotage", Cost = 10, Minutes = 5, Success = 60, Discovery = 25 },
            new SchemeDef { Id = "arson", Cost = 12, Minutes = 5, Success = 55, Discovery = 30 },
            new SchemeDef { Id = "cops", Cost = 8, Minutes = 4, Success = 65, Discovery = 20 },
            new SchemeDef { Id = "blackmail", Cost = 15, Minutes = 7, Success = 45, Discovery = 30, Social = true },
            new SchemeDef { Id = "poison", Cost = 12, Minutes = 6, Success = 50, Discovery = 30 },
            new SchemeDef { Id = "mutiny", Cost = 30, Minutes = 10, Success = 35, Discovery = 35, Social = true },
            new SchemeDef { Id = "rob", Cost = 15, Minutes = 6, Success = 45, Discovery = 35 },
            new SchemeDef { Id = "discord", Cost = 12, Minutes = 6, Success = 50, Discovery = 25, Social = true },
            new SchemeDef { Id = "bribecouncil", Cost = 15, Minutes = 6, Success = 55, Discovery = 20, Social = true },
        };

        /// <summary>
        /// Scheme kinds the AI may run against the player.
        /// </summary>
        private static readonly string[] AiKinds = { "sabotage", "rob", "arson", "cops" };

        // Доля карты — процент активных районов, которыми владеет игрок.
        public float TerritoryShare
        {
            get
            {
                if (!HasGang || !Map.Loaded) return 0;
                // Share counts only active districts: 12 held out of 48 active gives 25%.
                int total = Map.DistrictIds.Count(d => Map.DistrictActive(d, S));
                return total != 0 ? 100f * Map.DistrictsOf(Mine, S).Count / total : 0;
            }
        }

        /// <summary>
        /// Minimum territory percent for each rank, by index.
        /// </summary>
        public static readonly int[] RankShares = { 0, 2, 5, 10, 15, 22, 30, 45, 65, 85 };
        public event Action FinaleReached;

        public int Rank
        {
            get
            {
                float s = TerritoryShare;
                int r = 0;
                // Rank is the highest index whose threshold the share meets: 25% passes 22 at
                // index 5, so rank 5.
                for (int i = 0; i < RankShares.Length; i++) if (s >= RankShares[i]) r = i;
                return r;
            }
        }

        public static string RankName(int r)
        {
            // Out-of-range ranks are clamped, and the top rank has a separate name when world
            // territories are on.
            r = Math.Max(0, Math.Min(RankShares.Length - 1, r));
            return Loc.T(r == RankShares.Length - 1 && Difficulty.S != null && Difficulty.S.WorldTerritories ? "rank.9w" : "rank." + r);
        }

        private void TickRank()
        {
            if (!HasGang) return;
            int r = Rank;
            // Only a rise is announced; a drop just updates the stored rank.
            if (r > D.Rank)
            {
                var g = S.Find(Mine);
                Toast.Show(Loc.T("rank.up"), RankName(r), new Col(242, 197, 17, 255), g != null ? g.Name : null);
                Chronicle(Loc.T("rank.up") + ": " + RankName(r), 0xf2c511);
            }
            if (r != D.Rank) { D.Rank = r; Dirty(); }
            // Statistics keep the best rank reached, counted from 1.
            Stats.Max("rank", r + 1);
            // The finale fires once per save; the small tolerance absorbs float rounding at 100%,
            // and the save is written at once.
            if (!D.FinaleShown && TerritoryShare >= 99.999f)
            {
                D.FinaleShown = true;
                Stats.Add("finale", 1);
                Stats.Add("finale." + Difficulty.Current, 1);
                Chronicle(Loc.T("fin.title"), 0xf2c511);
                Save();
                FinaleReached?.Invoke();
            }
        }

        // ------------------------------------------------------------------
        // ИНТРИГИ
        // ------------------------------------------------------------------

        public IEnumerable<Scheme> PlayerSchemes { get { return D.Schemes.Where(s => s.Owner == Mine); } }

        public List<SchemeOption> SchemeOptions(string target)
        {
            var list = new List<SchemeOption>();
            var g = S.Find(target);
            if (g == null || target == Mine) return list;
            int myRes = HasGang ? TotalOf(Mine) : 0;
            foreach (var def in SchemeDefs)
            {
                // Duration scales by percent with integer division and a one-minute floor: 8
                // minutes at SchemeTime 150 gives 12.
                var o = new SchemeOption { Def = def, Cost = def.Cost, Minutes = Math.Max(1, def.Minutes * S.SchemeTime / 100) };
                o.Success = Math.Max(5, Math.Min(95, def.Success + SuccessBonus(def, target)));
                o.Discovery = Math.Max(5, Math.Min(95, def.Discovery + DiscoveryBonus(target)));
                // Blocking reasons are checked in order and only the first is kept; blocked
                // schemes stay listed.
                if (!HasGang) o.Why = Loc.T("gw.pickgang");
                else if (g.Eliminated || Map.DistrictsOf(target, S).Count == 0) o.Why = Loc.T("dip.gone");
                else if (PlayerSchemes.Count() >= MaxPlayerSchemes) o.Why = Loc.T("sch.max");
                else if (PlayerSchemes.Any(s => s.Target == target && s.Kind == def.Id)) o.Why = Loc.T("sch.running");
                else if (def.Id == "assassinate" && Assassination != null) o.Why = Loc.T("sch.running");   // только одна охота за раз
                else if (def.Id == "frame" && FrameVictim(target) == null) o.Why = Loc.T("sch.noneighbour");
                else if (def.Id == "discord" && !D.Pacts.Any(p => p.Has(target) && !p.Has(Mine) && p.Kind != "vendetta")) o.Why = Loc.T("sch.nopacts");
                else if (myRes < o.Cost) o.Why = Loc.T("dip.nores");
                list.Add(o);
            }
            return list;
        }

        /// <summary>
        /// Spymaster skill adds 3 points per level and, for social schemes, the envoy 2 per level;
        /// a paranoid target costs 15, a drunk or addicted one gives 10.
        /// </summary>
        private int SuccessBonus(SchemeDef def, string target)
        {
            float b = CouncilSkill("spymaster") * 3 + S.SchemeSuccessBonus;
            if (def.Social) b += CouncilSkill("envoy") * 2;
            if (HasTrait(target, "paranoid")) b -= 15;
            if (HasTrait(target, "schemer")) b -= 5;
            if (HasTrait(target, "drunk") || HasTrait(target, "addict")) b += 10;  // не замечает
            if (HasEffect(target, "informant")) b += 10;
            return (int)Math.Round(b);
        }

        /// <summary>
        /// Spymaster skill lowers discovery by 3 per level, and a paranoid target raises it by 20.
        /// </summary>
        private int DiscoveryBonus(string target)
        {
            float b = S.SchemeDiscoveryBonus - CouncilSkill("spymaster") * 3;
            if (HasTrait(target, "paranoid")) b += 20;
            if (HasTrait(target, "lazy") || HasTrait(target, "drunk")) b -= 10;
            return (int)Math.Round(b);
        }

        // Сосед цели, которого можно стравить с ней.
        private string FrameVictim(string target)
        {
            // The first gang in list order, other than the player, that borders the target; it is
            // the one turned against the target when framing works.
            return S.Gangs.Where(x => x.Id != target && x.Id != Mine && !x.Eliminated && Borders(x.Id, target))
                .Select(x => x.Id).FirstOrDefault();
        }

        public string StartScheme(string target, string kind)
        {
            // Validation is left to SchemeOptions, so the menu and this call agree.
            var o = SchemeOptions(target).FirstOrDefault(x => x.Def.Id == kind);
            if (o == null || o.Why != null) return o?.Why;
            Map.SpendResources(Mine, o.Cost, S);
            // The frame victim is fixed now, and the success and discovery chances are frozen at
            // their current values.
            D.Schemes.Add(new Scheme
            {
                Kind = kind, Owner = Mine, Target = target, Target2 = kind == "frame" ? FrameVictim(target) : null,
                Start = Now, End = Now + o.Minutes * 60f, Success = o.Success, Discovery = o.Discovery,
            });
            Dirty();
            var g = S.Find(target);
            Toast.Show(Loc.T("sch.started"), Loc.T("sch." + kind), Col.Rgb(g != null ? g.Color : 0xffffff), g?.Name + " — " + o.Minutes + " " + Loc.T("set.min"));
            return null;
        }

        public void CancelScheme(Scheme s)
        {
            // Cancelling refunds nothing.
            D.Schemes.Remove(s);
            Dirty();
        }

        private void TickSchemes()
        {
            // Due schemes are removed before their outcome; one whose target gang no longer exists
            // ends without effect.
            foreach (var s in D.Schemes.Where(s => Now >= s.End).ToList())
            {
                D.Schemes.Remove(s);
                Dirty();
                if (S.Find(s.Target) == null) continue;
                if (s.Owner == Mine) FinishPlayerScheme(s); else FinishAiScheme(s);
            }
        }

        private void FinishPlayerScheme(Scheme s)
        {
            var t = S.Find(s.Target);
            // Success and discovery are rolled independently, so a failed scheme can still be
            // discovered and a success can be exposed.
            bool ok = rnd.Next(100) < s.Success;
            bool found = rnd.Next(100) < s.Discovery;
            string what = Loc.T("sch." + s.Kind), msg;
            if (!ok) { msg = Loc.T("sch.failed") + (found ? ". " + Discovered(s) : ""); Toast.Show(what, t.Name, Theme.Accent, msg); Chronicle(what + ": " + t.Name + " — " + msg, t.Color); return; }
            switch (s.Kind)
            {
                case "assassinate":
                    // Success only opens the mission, and discovery makes its guards hostile from
                    // the start; this returns before the shared success bookkeeping below.
                    StartAssassination(s.Target, found);
                    return;
                case "frame":
                    if (s.Target2 != null && S.Find(s.Target2) != null)
                    {
                        // The framed neighbour turns on the target and attacks it.
                        AddOpinion(s.Target2, s.Target, "op.framed", -40, 3);
                        gw.Wars.StartWar(s.Target2, s.Target);
                        msg = S.Find(s.Target2).Name + " > " + t.Name;
                    }
                    else msg = Loc.T("sch.fizzled");
                    break;
                case "informant":
                    AddEffect(s.Target, "informant", 60);
                    msg = Loc.T("sch.informant.ok");
                    break;
                case "spy":
                    AddEffect(s.Target, "intel", 60);
                    msg = Loc.T("sch.spy.ok");
                    break;
                case "sabotage":
                {
                    var dd = Map.DistrictsOf(s.Target, S);
                    if (dd.Count == 0) { msg = Loc.T("sch.fizzled"); break; }
                    // Hits the target's richest district.
                    int dn = dd.OrderByDescending(Map.Resources).First();
                    Map.AdjustResources(dn, -15, true);
                    msg = Map.AreaName(dn) + " -15";
                    break;
                }
                case "arson":
                    AddEffect(s.Target, "cars", 60);
                    msg = Loc.T("sch.arson.ok"); break;
                case "cops":
                    AddEffect(s.Target, "cops", 60);
                    Map.DrainResources(s.Target, 5, S);
                    msg = Loc.T("sch.cops.ok"); break;
                case "blackmail":
                    // A hook lasts 120 minutes; while it holds, the target accepts any rolled
                    // diplomatic offer.
                    AddEffect(s.Target, "hook", 120);
                    msg = Loc.T("sch.blackmail.ok"); break;
                case "poison":
                    AddEffect(s.Target, "poison", 30);
                    msg = Loc.T("sch.poison.ok"); break;
                case "mutiny":
                    NewLeader(s.Target, "pol.coup");
                    // The bonus is added after NewLeader, which halves the old grudges, so the new
                    // leadership keeps the full +15.
                    if (!found) AddOpinion(s.Target, Mine, "op.helpedcoup", 15, 1);
                    msg = Loc.T("pol.newleader") + ": " + LeaderOf(s.Target)?.Name; break;
                case "rob":
                {
                    // The player gets what GiveResources grants of whatever could be drained, up
                    // to 20.
                    int taken = Map.DrainResources(s.Target, 20, S);
                    int got = Map.GiveResources(Mine, taken, S);
                    msg = "+" + got + " " + Loc.T("eco.res"); break;
                }
                case "discord":
                {
                    // Breaks the first non-vendetta pact of the target that doesn't involve the
                    // player, and both parties lose 30 opinion of each other.
                    var p = D.Pacts.FirstOrDefault(x => x.Has(s.Target) && !x.Has(Mine) && x.Kind != "vendetta");
                    if (p == null) { msg = Loc.T("sch.fizzled"); break; }
                    D.Pacts.Remove(p);
                    string other = p.Other(s.Target);
                    AddOpinion(s.Target, other, "op.discord", -30, 3);
                    AddOpinion(other, s.Target, "op.discord", -30, 3);
                    msg = t.Name + " / " + S.Find(other)?.Name; break;
                }
                case "bribecouncil":
                    AddEffect(s.Target, "bribed", 60);
                    AddEffect(s.Target, "intel", 60);
                    msg = Loc.T("sch.bribecouncil.ok"); break;
                default: msg = ""; break;
            }
            Stats.Add("schemesok", 1);
            // An undiscovered success earns one point of authority; discovery instead costs
            // opinion and 5 authority.
            if (found) msg += ". " + Discovered(s); else AddAuthority(1);
            Toast.Show(what, t.Name, Col.Rgb(t.Color), msg);
            Chronicle(what + ": " + t.Name + " — " + msg, t.Color);
        }

        // Раскрытие: минус отношение цели и авторитет.
        private string Discovered(Scheme s)
        {
            // Old-school targets resent discovery more: −45 instead of −30.
            float pen = HasTrait(s.Target, "oldschool") ? -45 : -30;
            AddOpinion(s.Target, Mine, "op.scheme", pen, 3);
            AddAuthority(-5);
            Stats.Add("schemesfound", 1);
            return Loc.T("sch.discovered");
        }

        // ------------------------------------------------------------------
        // ПЛАНЫ AI ПРОТИВ ИГРОКА
        // ------------------------------------------------------------------

        private void AiSchemes()
        {
            if (!HasGang) return;
            // Only living rivals with districts take part, each running at most one scheme at a
            // time.
            foreach (var g in S.Gangs.Where(g => g.Id != Mine && !g.Eliminated && Map.DistrictsOf(g.Id, S).Count > 0))
            {
                if (D.Schemes.Any(s => s.Owner == g.Id)) continue;   // один ход за раз
                bool leaking = HasEffect(g.Id, "leak");
                // A gang schemes if its leak effect is active, if a schemer leader dislikes the
                // player, or if its opinion of the player is −60 or worse.
                if (!(leaking || (HasTrait(g.Id, "schemer") && Opinion(g.Id, Mine) < 0) || Opinion(g.Id, Mine) <= -60)) continue;
                if (HasTrait(g.Id, "oldschool")) continue;
                // Old-school leaders never scheme, and honest ones don't while at peace with the
                // player.
                if (AtPeace(g.Id, Mine) && HasTrait(g.Id, "honest")) continue;
                if (rnd.Next(100) >= S.AiSchemeChance) continue;
                string kind = AiKinds[rnd.Next(AiKinds.Length)];
                // Runs 4–7 minutes; a leak raises success from 55 to 75.
                D.Schemes.Add(new Scheme { Kind = kind, Owner = g.Id, Target = Mine, Start = Now, End = Now + (4 + rnd.Next(4)) * 60f, Success = leaking ? 75 : 55 });
                Dirty();
                // Шеф шпионов может узнать о замысле заранее.
                if (rnd.Next(100) < CouncilSkill("spymaster") * 10)
                    Toast.Show(Loc.T("sch.ai.rumour"), g.Name, Col.Rgb(g.Color), Loc.T("sch." + kind));
                // At most one new AI scheme per call.
                break;
            }
        }

        private void FinishAiScheme(Scheme s)
        {
            var g = S.Find(s.Owner);
            if (g == null || !HasGang || s.Target != Mine) return;
            string what = Loc.T("sch." + s.Kind);
            // The foil chance is 15% plus 12 per spymaster level: skill 3 gives 51%.
            if (rnd.Next(100) < 15 + CouncilSkill("spymaster") * 12)
            {
                AddAuthority(2);
                AddOpinion(Mine, g.Id, "op.scheme", -20, 3);
                Toast.Show(Loc.T("sch.ai.foiled"), g.Name, Col.Rgb(g.Color), what);
                Chronicle(Loc.T("sch.ai.foiled") + ": " + g.Name + " — " + what, g.Color);
                return;
            }
            // Uncaught schemes still need their own success roll.
            if (rnd.Next(100) >= s.Success) return;
            string msg;
            switch (s.Kind)
            {
                case "sabotage":
                    var dd = Map.DistrictsOf(Mine, S);
                    if (dd.Count == 0) return;
                    int dn = dd.OrderByDescending(Map.Resources).First();
                    Map.AdjustResources(dn, -10, true);
                    msg = Map.AreaName(dn) + " -10";
                    break;
                case "rob":
                    int taken = Map.DrainResources(Mine, 12, S);
                    Map.GiveResources(g.Id, taken, S);
                    msg = "-" + taken + " " + Loc.T("eco.res");
                    break;
                case "arson":
                    AddEffect(Mine, "cars", 30); msg = Loc.T("sch.ai.arson"); break;
                // The remaining kind, cops, brings police pressure for 30 minutes.
                default:
                    AddEffect(Mine, "cops", 30); msg = Loc.T("sch.ai.cops"); break;
            }
            Toast.Show(Loc.T("sch.ai.hit"), g.Name, Col.Rgb(g.Color), what + ": " + msg);
            Chronicle(Loc.T("sch.ai.hit") + ": " + g.Name + " — " + what + ": " + msg, g.Color);
        }

        // ------------------------------------------------------------------
        // ЗАДАНИЕ: УБИЙСТВО
        // ------------------------------------------------------------------

        public AssassinationState Assassination { get; private set; }

        /// <summary>
        /// Live state of the assassination mission; Blip is the route marker's handle, 0 once it is
        /// removed.
        /// </summary>
        public class AssassinationState
        {
            public string Gang;
            public int District;
            public bool Exposed;
            public float EndsAt;
            /// <summary>
            /// Starts as the district centre at height 0 and moves to the ground when the leader
            /// spawns.
            /// </summary>
            public Vector3 Spot;
            public int Blip;
            public Ped Leader;             // null до того, как игрок подошёл вплотную
            public readonly List<Ped> Guards = new List<Ped>();
        }

        public string Objective
        {
            get
            {
                var a = Assassination;
                if (a == null) return null;
                // Time left as m:ss in UI time: 125 seconds shows 2:05.
                int left = (int)Math.Max(0, a.EndsAt - Ui.Ui.Time);
                return Loc.T(a.Leader == null ? "sch.hit.go" : "sch.hit.kill") + " — " + LeaderOf(a.Gang)?.Name + "  "
                    + (left / 60) + ":" + (left % 60).ToString("00");
            }
        }

        private void StartAssassination(string gang, bool exposed)
        {
            var districts = Map.DistrictsOf(gang, S);
            if (districts.Count == 0) return;
            // The mission plays out in the target's richest district.
            int d = districts.OrderByDescending(Map.Resources).First();
            Vector2 c = Map.DistrictCenter(d);
            // Any earlier mission is ended first, so only one runs.
            AbortMission();
            var a = new AssassinationState
            {
                Gang = gang, District = d, Exposed = exposed,
                EndsAt = Ui.Ui.Time + S.AssassinMinutes * 60f,
                Spot = new Vector3(c.X, c.Y, 0),
            };
            // A coordinate blip with a route guides the player until the leader spawns.
            a.Blip = Function.Call<int>(Hash.ADD_BLIP_FOR_COORD, c.X, c.Y, 0f);
            Function.Call(Hash.SET_BLIP_SPRITE, a.Blip, 303);
            Function.Call(Hash.SET_BLIP_COLOUR, a.Blip, 1);          // красный
            Function.Call(Hash.SET_BLIP_ROUTE, a.Blip, true);
            new Blip(a.Blip).Name = Loc.T("sch.assassinate");
            Assassination = a;
            var g = S.Find(gang);
            Toast.Show(Loc.T("sch.hit.found"), LeaderOf(gang)?.Name ?? g.Name, Col.Rgb(g.Color), Map.AreaName(d) + " — " + S.AssassinMinutes.ToString("0") + " " + Loc.T("set.min"));
        }

        private void TickMission(Ped player)
        {
            var a = Assassination;
            // Checks run in order: player death, target gone, timeout, then spawning or combat.
            if (a == null || player == null || !player.Exists()) return;
            if (player.IsDead) { EndAssassination(false, Loc.T("act.dead")); return; }
            if (S.Find(a.Gang) == null || Map.DistrictsOf(a.Gang, S).Count == 0) { EndAssassination(false, Loc.T("sch.fizzled")); return; }
            if (Ui.Ui.Time > a.EndsAt) { EndAssassination(false, Loc.T("sch.hit.gone")); return; }
            if (a.Leader == null)
            {
                // Nothing spawns until the player is within 120 m on the map plane.
                if (player.Position.DistanceTo2D(a.Spot) > 120f) return;
                var g = S.Find(a.Gang);
                var l = LeaderOf(a.Gang);
                // The spot is snapped to the ground near the player's height; if that fails, a
                // point 40 m ahead of the player is used.
                a.Spot = GangAi.FindGround(new Vector2(a.Spot.X, a.Spot.Y), player.Position.Z);
                if (a.Spot == Vector3.Zero) a.Spot = player.Position + player.ForwardVector * 40f;
                var model = ModelCatalog.ToModel(l?.Model ?? "g_m_m_chiboss_01");
                // Falls back to a fixed boss model when the leader's model is unknown or won't
                // load within the timeout.
                if (!Spawn.Known(model) || !Spawn.Load(model, 1000)) model = new Model("g_m_m_chiboss_01");
                if (!Spawn.Load(model, 1000)) { EndAssassination(false, Loc.T("sch.fizzled")); return; }
                a.Leader = Spawn.Ped(model, a.Spot);
                model.MarkAsNoLongerNeeded();
                if (a.Leader == null || !a.Leader.Exists()) { EndAssassination(false, Loc.T("sch.fizzled")); return; }
                gw.Ai.SetupGangPed(a.Leader, g, false);
                // The leader gets 400 health and full armour.
                Function.Call(Hash.SET_PED_MAX_HEALTH, a.Leader, 400);
                Function.Call(Hash.SET_ENTITY_HEALTH, a.Leader, 400);
                a.Leader.Armor = 100;
                a.Leader.AddBlip();
                if (a.Leader.AttachedBlip != null)
                { a.Leader.AttachedBlip.Color = BlipColor.Red; a.Leader.AttachedBlip.Name = l?.Name ?? "Leader"; }
                for (int i = 0; i < 4; i++)
                {
                    // Four guards stand at 90° steps on a 2.5 m circle around the leader.
                    float ang = i * (float)Math.PI / 2;
                    var gp = gw.Ai.SpawnGangPed(g, a.Spot + new Vector3((float)Math.Cos(ang) * 2.5f, (float)Math.Sin(ang) * 2.5f, 0));
                    if (gp == null) continue;
                    a.Guards.Add(gp);
                    Function.Call(Hash.TASK_GUARD_CURRENT_POSITION, gp, 6f, 6f, true);     // стоят на посту
                }
                // Guards of an exposed mission attack at once; otherwise they hold their posts.
                if (a.Exposed) foreach (var gp in a.Guards) Function.Call(Hash.TASK_COMBAT_PED, gp, player, 0, 16);
                Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, a.Leader, "WORLD_HUMAN_SMOKING", 0, true);
                // The coordinate blip gives way to the leader's own blip.
                new Blip(a.Blip).Delete();
                a.Blip = 0;
                return;
            }
            // A leader that no longer exists or is dead counts as killed.
            if (!a.Leader.Exists() || a.Leader.IsDead) { EndAssassination(true, null); return; }
            // Surviving guards attack once the leader is within 40 m and has line of sight to the
            // player.
            if (a.Leader.Position.DistanceTo(player.Position) < 40f &&
                Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, a.Leader, player, true))
                foreach (var gp in a.Guards.Where(x => x.Exists() && !x.IsDead)) Function.Call(Hash.TASK_COMBAT_PED, gp, player, 0, 16);
        }

        private void EndAssassination(bool killed, string why)
        {
            var a = Assassination;
            if (a == null) return;
            // State is cleared first; spawned peds are handed back to the game rather than
            // deleted.
            Assassination = null;
            if (a.Blip != 0) new Blip(a.Blip).Delete();
            if (a.Leader != null && a.Leader.Exists()) a.Leader.AttachedBlip?.Delete();
            if (a.Leader != null && a.Leader.Exists()) a.Leader.MarkAsNoLongerNeeded();
            foreach (var gp in a.Guards) if (gp.Exists()) gp.MarkAsNoLongerNeeded();
            var g = S.Find(a.Gang);
            if (g == null) return;
            if (!killed) { Toast.Show(Loc.T("sch.assassinate"), g.Name, Theme.Accent, why); Chronicle(Loc.T("sch.assassinate") + ": " + g.Name + " — " + why, g.Color); return; }
            string dead = LeaderOf(a.Gang)?.Name;
            // A killed leader is recorded and replaced, revenge hitmen are queued, and the player
            // gains 8 authority.
            D.LeaderKills.Add(a.Gang);
            Stats.Add("leaderskilled", 1);
            NewLeader(a.Gang, "pol.leaderkilled");
            gw.Hitmen.QueueRevenge(a.Gang);
            AddAuthority(8);
            string msg = dead + " †";
            // The killing is traced to the player when the mission was exposed, else with 30%
            // chance: the gang's opinion drops by 60, every gang's by 15, and the gang declares
            // war.
            if (a.Exposed || rnd.Next(100) < 30)
            {
                AddOpinion(a.Gang, Mine, "op.killedleader", -60, 1);
                AddOpinionAll(Mine, "op.killer", -15, 1);
                gw.Wars.StartWar(a.Gang, Mine);
                msg += ". " + Loc.T("sch.discovered");
            }
            Toast.Show(Loc.T("sch.hit.done"), g.Name, Col.Rgb(g.Color), msg);
            Chronicle(Loc.T("sch.hit.done") + ": " + g.Name + " — " + msg, g.Color);
        }

        public void AbortMission()
        {
            // Ending as cancelled shows the usual failure toast.
            if (Assassination != null) EndAssassination(false, Loc.T("act.cancelled"));
        }
    }
}

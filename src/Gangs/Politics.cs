/*
 * Core of the gang politics system: it owns PoliticsData, loaded from and saved to a JSON file
 * through Storage, and marks it dirty on any change so Tick saves at most every 30 seconds. Tick
 * runs the assassination mission on each call, housekeeping every two seconds (leaders, pact
 * expiry, coalition, opinion decay, schemes, events, rank) and a ten-minute play-time phase for AI
 * diplomacy, schemes, council and leader fate. A gang's opinion of another is the sum of stored,
 * decaying modifiers and static factors from borders, traits, pacts and common enemies. Territory
 * and war callbacks feed authority, broken promises and ally intervention.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using StreetsOfLS.Core;
using StreetsOfLS.Ui;

namespace StreetsOfLS.Gangs
{
    // Интриги, договоры и совет.
    public partial class Politics
    {
        private const string FileName = "politics.json";
        /// <summary>
        /// The chronicle keeps the newest 80 entries.
        /// </summary>
        private const int ChronicleMax = 80;

        private readonly GangWar gw;
        private readonly Random rnd = new Random();
        /// <summary>
        /// Set by Dirty on any change and cleared by Save.
        /// </summary>
        private bool dirty;
        private float nextSave;
        private float nextHousekeeping;
        /// <summary>
        /// While true, OnOwnerChanged ignores ownership changes; Quietly and the district swap set
        /// it.
        /// </summary>
        private bool quietOwnership;
        /// <summary>
        /// −1 until the first Decay call, which only records the time.
        /// </summary>
        private float lastDecayAt = -1f;

        public const int LossesToDrop = 2;        // подряд потерянных районов — шаг вниз
        /// <summary>
        /// Set while allies answer a war, so a nested OnWarStarted call skips the ally round.
        /// </summary>
        private bool alliesAnswering;
        private float vendettaCarry;              // копится долей, иначе мелочь исчезает

        private bool coalitionChecked;            // первая проверка не разглашает: союз мог уже быть
        /// <summary>
        /// Time of the next coalition check, in UI time.
        /// </summary>
        private float nextCoalitionCheck;

        /// <summary>
        /// Number of candidates CouncilTick keeps on offer.
        /// </summary>
        private const int CandidatePool = 4;
        public const int MaxPending = 3;
        public const int MaxPlayerSchemes = 3;

        /// <summary>
        /// Every ownership change on the map reaches OnOwnerChanged.
        /// </summary>
        public Politics(GangWar gw)
        {
            this.gw = gw;
            gw.Map.OwnerChanged += OnOwnerChanged;
        }

        private Settings S { get { return gw.S; } }
        private Territory Map { get { return gw.Map; } }
        private string Mine { get { return S.MyGangId; } }
        private bool HasGang { get { return !string.IsNullOrEmpty(S.MyGangId) && S.Find(S.MyGangId) != null; } }
        /// <summary>
        /// Play time in seconds, the clock for every saved timestamp; the session-only timers use
        /// UI time instead.
        /// </summary>
        private float Now { get { return S.PlayTime; } }

        public void Load()
        {
            // A null result starts a fresh state.
            D = Storage.Load<PoliticsData>(FileName) ?? new PoliticsData();
            Normalize();
            LoadEvents();
        }

        /// <summary>
        /// Fills collections an older or partial save lacks, so the rest of the class can use them
        /// directly.
        /// </summary>
        private void Normalize()
        {
            if (D.Leaders == null) D.Leaders = new Dictionary<string, Leader>();
            if (D.Opinions == null) D.Opinions = new List<OpinionMod>();
            if (D.Pacts == null) D.Pacts = new List<Pact>();
            if (D.Council == null) D.Council = new List<Councillor>();
            if (D.Candidates == null) D.Candidates = new List<Councillor>();
            if (D.Schemes == null) D.Schemes = new List<Scheme>();
            if (D.Effects == null) D.Effects = new List<Effect>();
            if (D.Prisoners == null) D.Prisoners = new List<Prisoner>();
            if (D.Pending == null) D.Pending = new List<PendingEvent>();
            if (D.Log == null) D.Log = new List<Chronicle>();
            if (D.EventLast == null) D.EventLast = new Dictionary<string, float>();
            if (D.DiploLast == null) D.DiploLast = new Dictionary<string, float>();
            if (D.LeaderKills == null) D.LeaderKills = new List<string>();
            if (D.PowerLast == null) D.PowerLast = new Dictionary<string, float>();
            if (D.PowersAnnounced == null) D.PowersAnnounced = new List<string>();
            foreach (var l in D.Leaders.Values) { if (l.Traits == null) l.Traits = new List<string>(); }
            foreach (var c in D.Council.Concat(D.Candidates)) { if (c.Traits == null) c.Traits = new List<string>(); }
            // Ids and the version start at 1.
            if (D.NextId <= 0) D.NextId = 1;
            if (D.Version <= 0) D.Version = 1;
            D.UnlockLevel = Math.Max(D.UnlockLevel, D.Authority);   // 0 в старых сохранениях — не опускаем ниже текущего
        }

        public void Save()
        {
            Storage.Save(FileName, D);
            dirty = false;
        }

        /// <summary>
        /// Runs an action with ownership-change reactions switched off, restoring them even if it
        /// throws.
        /// </summary>
        public void Quietly(Action a)
        {
            quietOwnership = true;
            try { a(); }
            finally { quietOwnership = false; }
        }

        private void Dirty() { dirty = true; }

        /// <summary>
        /// Ends any mission, deletes the save file and starts from an empty, normalised state.
        /// </summary>
        public void Reset()
        {
            AbortMission();
            Storage.Delete(FileName);
            D = new PoliticsData();
            Normalize();
        }

        public void Shutdown()
        {
            // Pending changes are written on shutdown.
            AbortMission();
            if (dirty) Save();
        }

        public void OnActivated()
        {
            EnsureLeaders();
            // Rival biases are seeded once per save; with decay 0 they don't fade.
            if (!D.Seeded)
            {
                D.Seeded = true;
                foreach (var r in Rivalries)
                {
                    if (S.Find(r.a) == null || S.Find(r.b) == null) continue;
                    AddOpinion(r.a, r.b, "op.rivals", r.bias, 0);
                    AddOpinion(r.b, r.a, "op.rivals", r.bias, 0);
                }
                Dirty();
            }
            // Schedules the first event and the first ten-minute phase when the save has none.
            if (D.NextEvent <= 0) D.NextEvent = Now + S.EventIntervalMinutes * 60f;
            if (D.NextTenMinutes <= 0) D.NextTenMinutes = Now + 600f;
        }

        public void Tick(Ped player)
        {
            if (!Map.Loaded) return;
            // The mission is checked on every call; everything else is throttled.
            TickMission(player);
            if (Ui.Ui.Time >= nextHousekeeping)
            {
                // Housekeeping runs every two seconds of UI time.
                nextHousekeeping = Ui.Ui.Time + 2f;
                EnsureLeaders();
                Expire();
                CheckCoalition();
                Decay();
                TickSchemes();
                TickEvents();
                TickRank();
                // The ten-minute phase follows play time, and its schedule is kept in the save.
                if (Now >= D.NextTenMinutes)
                {
                    D.NextTenMinutes = Now + 600f;
                    CoalitionPressure();
                    AiDiplomacy();
                    AiSchemes();
                    CouncilTick();
                    LeaderFate();
                    Dirty();
                }
            }
            if (Ui.Ui.Time >= nextSave)
            {
                // Saves at most every 30 seconds, and only when something changed.
                nextSave = Ui.Ui.Time + 30f;
                if (dirty) Save();
            }
        }

        // ------------------------------------------------------------------
        // ЛИДЕРЫ
        // ------------------------------------------------------------------

        public Leader LeaderOf(string gang)
        {
            Leader l;
            return gang != null && D.Leaders.TryGetValue(gang, out l) ? l : null;
        }

        public bool HasTrait(string gang, string trait)
        {
            var l = LeaderOf(gang);
            // The player's own leader's traits are ignored: this is always false for the player's
            // gang.
            return l != null && gang != Mine && l.Traits.Contains(trait);
        }

        /// <summary>
        /// Makes D.Leaders match the current gang list: new gangs get a leader without news, and
        /// gangs no longer listed lose theirs.
        /// </summary>
        private void EnsureLeaders()
        {
            foreach (var g in S.Gangs)
                if (!D.Leaders.ContainsKey(g.Id)) NewLeader(g.Id, null);
            foreach (var id in D.Leaders.Keys.ToList())
                if (S.Find(id) == null) D.Leaders.Remove(id);
        }

        public void NewLeader(string gang, string reason)
        {
            var g = S.Find(gang);
            if (g == null) return;
            var old = LeaderOf(gang);
            // The new leader rolls 3 traits with 40% chance, otherwise 2; for the cult gang
            // "pious" is passed to Traits.Roll as well.
            var l = new Leader
            {
                Name = Traits.Name(rnd, gang),
                Model = Traits.LeaderModel(g, rnd),
                Traits = Traits.Roll(rnd, rnd.NextDouble() < 0.40 ? 3 : 2, null, gang == "cult" ? "pious" : null),
                Since = Now,
            };
            D.Leaders[gang] = l;
            // Succession effects need a reason and a predecessor, so the first leader from
            // EnsureLeaders arrives quietly.
            if (reason != null && old != null)
            {
                // Старый лидер уходит вместе с обидами — банда приняла нового.
                foreach (var m in D.Opinions.Where(m => m.From == gang && m.Decay > 0))
                    m.Value /= 2;
                // Only modifiers with decay were halved above, so seeded rivalries stay whole;
                // intel and hook effects on the gang end with the old leader.
                D.Effects.RemoveAll(e => e.Gang == gang && (e.Kind == "intel" || e.Kind == "hook"));
                // The news is personal, and so always toasted, when the player's own gang changes
                // leader.
                News(Loc.T(reason), g.Name, g.Color, Loc.T("pol.newleader") + ": " + l.Name, gang == Mine);
            }
            Dirty();
        }

        private void LeaderFate()
        {
            foreach (var g in S.Gangs.Where(g => g.Id != Mine && !g.Eliminated))
            {
                var l = LeaderOf(g.Id);
                // A leader faces this roll only after three hours of play time in charge: 1% per
                // ten-minute phase, 3% for drunks and addicts.
                if (l == null || Now - l.Since < 3 * 3600f) continue;
                if (rnd.Next(100) < ((HasTrait(g.Id, "drunk") || HasTrait(g.Id, "addict")) ? 3 : 1))
                    NewLeader(g.Id, "pol.leaderdied");
            }
        }

        // ------------------------------------------------------------------
        // ОТНОШЕНИЯ
        // ------------------------------------------------------------------

        public void AddOpinion(string from, string to, string reason, float value, float decayPerHour)
        {
            // Self-opinions and zero changes are ignored.
            if (string.IsNullOrEmpty(from) || string.IsNullOrEmpty(to) || from == to || value == 0) return;
            // One modifier per from/to/reason: repeats add into it, clamped to ±100, so two −30
            // captures make −60.
            var m = D.Opinions.FirstOrDefault(o => o.From == from && o.To == to && o.Reason == reason);
            if (m == null) D.Opinions.Add(m = new OpinionMod { From = from, To = to, Reason = reason, Decay = decayPerHour });
            m.Value = Math.Max(-100, Math.Min(100, m.Value + value));
            // The faster decay rate of the two is kept.
            m.Decay = Math.Max(m.Decay, decayPerHour);
            Dirty();
        }

        public void AddOpinionAll(string to, string reason, float value, float decayPerHour)
        {
            // Every other gang, eliminated ones included, adjusts its opinion of to.
            foreach (var g in S.Gangs) if (g.Id != to) AddOpinion(g.Id, to, reason, value, decayPerHour);
        }

        private void Decay()
        {
            // The first call, or one where play time went backwards, only records the time.
            if (lastDecayAt < 0 || Now < lastDecayAt) { lastDecayAt = Now; return; }
            float dh = (Now - lastDecayAt) / 3600f;
            // Decay waits until at least one minute of play has passed.
            if (dh < 1f / 60f) return;
            lastDecayAt = Now;
            float f = S.OpinionDecay / 100f;
            foreach (var m in D.Opinions)
            {
                if (m.Decay <= 0) continue;
                // Moves each value toward zero without crossing it: decay 5 per hour over half an
                // hour at OpinionDecay 100 takes 2.5 off, and vengeful leaders shed grudges at
                // half that speed.
                float step = m.Decay * dh * f * (m.Value < 0 && HasTrait(m.From, "vengeful") ? 0.5f : 1f);
                m.Value = m.Value > 0 ? Math.Max(0, m.Value - step) : Math.Min(0, m.Value + step);
            }
            // Modifiers that round to nothing are dropped.
            D.Opinions.RemoveAll(m => Math.Abs(m.Value) < 0.5f);
        }

        private float ModSum(string from, string to)
        {
            return D.Opinions.Where(m => m.From == from && m.To == to).Sum(m => m.Value);
        }

        public int Opinion(string from, string to)
        {
            // A gang's view of itself is fixed at 100.
            if (from == to) return 100;
            // Stored modifiers plus static factors, clamped to ±100 and rounded.
            float v = ModSum(from, to) + Static(from, to).Sum(r => r.Item2);
            return (int)Math.Round(Math.Max(-100, Math.Min(100, v)));
        }

        // Почему банда относится именно так — те же факторы, что идут в Opinion и WarWeight:
        // только для чтения, ничего не решает.
        public List<ValueTuple<string, int>> Reasons(string from, string to)
        {
            var all = new List<ValueTuple<string, int>>(Static(from, to).Select(r => ValueTuple.Create(Loc.T(r.Item1), r.Item2)));
            foreach (var grp in D.Opinions.Where(m => m.From == from && m.To == to).GroupBy(m => m.Reason))
            {
                int v = (int)Math.Round(grp.Sum(m => m.Value));
                // Keys that aren't "op." localisation ids, such as event titles from Token, are
                // shown as stored.
                if (v != 0) all.Add(ValueTuple.Create(grp.Key.StartsWith("op.") ? Loc.T(grp.Key) : grp.Key, v));
            }
            return all.OrderByDescending(r => Math.Abs(r.Item2)).ToList();
        }

        /// <summary>
        /// Opinion factors derived from current state rather than stored: borders, leader traits,
        /// every pact between the pair and a shared enemy. Bordering gangs with a bold leader and
        /// an alliance give −5 − 10 + 25 = 10.
        /// </summary>
        private List<ValueTuple<string, int>> Static(string from, string to)
        {
            var all = new List<ValueTuple<string, int>>();
            if (Borders(from, to))
            {
                all.Add(ValueTuple.Create("op.border", -5));
                if (HasTrait(from, "bold")) all.Add(ValueTuple.Create("op.bold", -10));
            }
            if (HasTrait(from, "diplomat")) all.Add(ValueTuple.Create("op.diplomat", 10));
            if (HasTrait(from, "pious") && to == "cult") all.Add(ValueTuple.Create("op.faith", 15));
            foreach (var p in D.Pacts.Where(p => p.Has(from) && p.Has(to)))
            {
                switch (p.Kind)
                {
                    case "alliance":
                        all.Add(ValueTuple.Create("op.ally", 25));
                        if (HasTrait(from, "paranoid")) all.Add(ValueTuple.Create("op.paranoid", -10));
                        break;
                    case "truce": all.Add(ValueTuple.Create("op.truce", 5)); break;
                    case "nap": all.Add(ValueTuple.Create("op.nap", 5)); break;
                    case "business": all.Add(ValueTuple.Create("op.business", 10)); break;
                    case "tribute":
                        // Tribute pleases the receiver (B) and irks the payer.
                        if (p.B == from) all.Add(ValueTuple.Create("op.tribute", 20)); else all.Add(ValueTuple.Create("op.paystribute", -10));
                        break;
                    // A vassal pact pleases the liege (B) slightly more than the vassal.
                    case "vassal": all.Add(p.B == from ? ValueTuple.Create("op.vassal", 10) : ValueTuple.Create("op.lord", 5)); break;
                    case "vendetta": all.Add(ValueTuple.Create("op.vendetta", -50)); break;
                }
            }
            // A common enemy adds 15 once, when both gangs' stored modifiers toward some living
            // third gang are at or below WarOpinion; static factors don't count here.
            foreach (var g in S.Gangs)
            {
                if (g.Id == from || g.Id == to || g.Eliminated) continue;
                if (ModSum(from, g.Id) <= S.WarOpinion && ModSum(to, g.Id) <= S.WarOpinion)
                { all.Add(ValueTuple.Create("op.commonenemy", 15)); break; }
            }
            return all;
        }

        // ------------------------------------------------------------------
        // ВЛАСТЬ
        // ------------------------------------------------------------------

        private int bordersRevision = -1;
        /// <summary>
        /// Cache of ordered owner pairs "a|b" that share a border, rebuilt whenever Map.Revision
        /// changes.
        /// </summary>
        private readonly HashSet<string> borderPairs = new HashSet<string>();

        public bool Borders(string a, string b)
        {
            if (!Map.Loaded || a == b) return false;
            if (bordersRevision != Map.Revision)
            {
                bordersRevision = Map.Revision;
                borderPairs.Clear();
                foreach (var bd in Map.DistrictBorders())
                {
                    // Only borders between active districts with two different, non-neutral owners
                    // count, and both orders are stored.
                    if (!Map.DistrictActive(bd.Item3, S) || !Map.DistrictActive(bd.Item4, S)) continue;
                    string o1 = Map.DistrictOwner(bd.Item3), o2 = Map.DistrictOwner(bd.Item4);
                    if (o1 == "" || o2 == "" || o1 == o2) continue;
                    borderPairs.Add(o1 + "|" + o2);
                    borderPairs.Add(o2 + "|" + o1);
                }
            }
            return borderPairs.Contains(a + "|" + b);
        }

        public float Authority { get { return D.Authority; } }

        public void AddAuthority(float v)
        {
            // Gains, not losses, are scaled by the difficulty's authority factor, then both by the
            // AuthorityGain percent: +4 at factor 1.5 and AuthorityGain 100 gives +6. The result
            // stays within 0–100.
            if (v > 0) v *= Difficulty.Authority;
            D.Authority = Math.Max(0, Math.Min(100, D.Authority + v * S.AuthorityGain / 100f));
            // UnlockLevel keeps the highest authority reached.
            D.UnlockLevel = Math.Max(D.UnlockLevel, D.Authority);
            Stats.Max("authority", (long)D.Authority);
            Dirty();
        }

        // Two lost districts in a row drop the unlock level back to the current authority.
        private void OnLostDistrict()
        {
            // Counts consecutive district losses; any capture resets the streak in OnOwnerChanged.
            if (++D.LossStreak < LossesToDrop) return;
            D.LossStreak = 0;
            // Nothing to drop when the unlock level is already within half a point of authority.
            if (D.UnlockLevel <= D.Authority + 0.5f) return;
            D.UnlockLevel = D.Authority;
            Dirty();
            Toast.Show(Loc.T("pw.respect.lost"), Loc.T("pol.authority") + ": " + D.Authority.ToString("0"), Theme.Accent, Loc.T("pw.respect.lost.note"));
            Chronicle(Loc.T("pw.respect.lost") + ": " + Loc.T("pol.authority") + " " + D.Authority.ToString("0"), 0xff4655);
        }

        /// <summary>
        /// Finds a pact of that kind between the two gangs in either direction.
        /// </summary>
        public Pact PactOf(string a, string b, string kind) =>
            D.Pacts.FirstOrDefault(p => p.Kind == kind && p.Has(a) && p.Has(b) && a != b);
        public IEnumerable<Pact> PactsOf(string g) => D.Pacts.Where(p => p.Has(g));

        /// <summary>
        /// Friendly means a peace pact or an opinion at or above FriendOpinion.
        /// </summary>
        public bool Friendly(string a, string b)
        {
            return !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b) && a != b &&
                (AtPeace(a, b) || Opinion(a, b) >= S.FriendOpinion);
        }

        public bool AtPeace(string a, string b)
        {
            // Truce, non-aggression, alliance and vassal pacts count both ways; tribute only for
            // its receiver, so B is at peace with the payer A while A is not at peace with B.
            foreach (var p in D.Pacts)
                if (p.Has(a) && p.Has(b) && a != b &&
                    (p.Kind == "truce" || p.Kind == "nap" || p.Kind == "alliance" ||
                     p.Kind == "vassal" || (p.Kind == "tribute" && p.B == a))) return true;
            return false;
        }

        public Pact AddPact(string kind, string a, string b, float minutes, int amount = 0)
        {
            // minutes 0 leaves Until at 0, which Expire treats as permanent.
            var p = new Pact
            {
                Kind = kind, A = a, B = b,
                Until = minutes > 0 ? Now + minutes * 60f : 0,
                Amount = amount, Since = Now,
            };
            // Business and vendetta pacts are excluded from the war cancellation below.
            D.Pacts.Add(p);
            // Договор между воюющими снимает их войну — только для этой пары.
            if (kind != "business" && kind != "vendetta")
                foreach (var w in Map.Wars.Where(w => (w.Attacker == a && w.Defender == b) || (w.Attacker == b && w.Defender == a)).ToList())
                    gw.Wars.Cancel(w.District);
            Dirty();
            return p;
        }

        public void RemovePact(Pact p) { D.Pacts.Remove(p); Dirty(); }

        // ------------------------------------------------------------------
        // ЭФФЕКТЫ
        // ------------------------------------------------------------------

        public bool HasEffect(string gang, string kind)
        {
            // Effects count only until their end time; expired ones linger until Expire removes
            // them.
            return D.Effects.Any(e => e.Gang == gang && e.Kind == kind && e.Until > Now);
        }

        public Effect EffectOf(string gang, string kind)
        {
            return D.Effects.FirstOrDefault(e => e.Gang == gang && e.Kind == kind && e.Until > Now);
        }

        public void AddEffect(string gang, string kind, float minutes, int value = 0)
        {
            // One effect per gang and kind: adding extends from the later of its end and now, so
            // 10 minutes left plus 60 gives 70; the value keeps the larger of the two.
            var e = D.Effects.FirstOrDefault(x => x.Gang == gang && x.Kind == kind);
            if (e == null) D.Effects.Add(e = new Effect { Gang = gang, Kind = kind });
            e.Until = Math.Max(e.Until, Now) + minutes * 60f;
            e.Value = Math.Max(e.Value, value);
            Dirty();
        }

        /// <summary>
        /// The player sees into its own gang and into gangs under an intel or informant effect.
        /// </summary>
        public bool Intel(string gang) { return gang == Mine || HasEffect(gang, "intel") || HasEffect(gang, "informant"); }

        // ------------------------------------------------------------------
        // ИСТЕКШИЕ ДОГОВОРЫ
        // ------------------------------------------------------------------

        private void Expire()
        {
            // Timed pacts end when their time passes; permanent ones (Until 0) are left.
            foreach (var p in D.Pacts.Where(p => p.Until > 0 && p.Until <= Now).ToList())
            {
                D.Pacts.Remove(p);
                Dirty();
                if (HasGang && p.Has(Mine))
                {
                    var g = S.Find(p.Other(Mine));
                    if (g == null) continue;
                    // A truce or non-aggression pact the player kept to the end earns +10 opinion
                    // from the other gang and 2 authority.
                    if (p.Kind == "truce" || p.Kind == "nap")
                    {
                        AddOpinion(g.Id, Mine, "op.keptword", 10, 2);
                        AddAuthority(2);
                        Toast.Show(Loc.T(p.Kind == "truce" ? "pol.truce.over" : "pol.nap.over"), g.Name, Col.Rgb(g.Color), Loc.T("pol.keptword"));
                        Chronicle(Loc.T(p.Kind == "truce" ? "pol.truce.over" : "pol.nap.over") + ": " + g.Name, g.Color);
                    }
                }
            }
            // Business pacts close once either district changes hands or the partners are at war.
            foreach (var p in D.Pacts.Where(p => p.Kind == "business").ToList())
                if (Map.DistrictOwner(p.DistrictA) != p.A || Map.DistrictOwner(p.DistrictB) != p.B
                    || Map.Wars.Any(w => p.Has(w.Attacker) && p.Has(w.Defender)))
                {
                    D.Pacts.Remove(p);
                    if (p.Has(Mine)) Toast.Show(Loc.T("pol.business.closed"), S.Find(p.Other(Mine))?.Name ?? "", Theme.Accent);
                    Dirty();
                }
            // Pacts with gangs that vanished or were eliminated are removed without notice.
            D.Pacts.RemoveAll(p => S.Find(p.A) == null || S.Find(p.B) == null || S.Find(p.A).Eliminated || S.Find(p.B).Eliminated);
            if (D.Effects.RemoveAll(e => e.Until <= Now) > 0) Dirty();
        }

        public void BreakWord(string breaker, string victim)
        {
            // Every pact between the pair except a vendetta ends; nothing happens when there is
            // none.
            var broken = D.Pacts.Where(p => p.Has(breaker) && p.Has(victim) && p.Kind != "vendetta").ToList();
            if (broken.Count == 0) return;
            foreach (var p in broken) D.Pacts.Remove(p);
            // Every other gang thinks less of the breaker (−40), and the victim adds −20 on top.
            AddOpinionAll(breaker, "op.brokeword", -40, 2);
            AddOpinion(victim, breaker, "op.betrayed", -20, 1);
            var b = S.Find(breaker);
            var v = S.Find(victim);
            // The player pays 15 authority for breaking its word.
            if (breaker == Mine) { AddAuthority(-15); Stats.Add("betrayals", 1); }
            if (b != null && v != null) News(Loc.T("pol.brokeword"), b.Name, b.Color, Loc.T("pol.against") + " " + v.Name, breaker == Mine || victim == Mine);
            Dirty();
        }

        // ------------------------------------------------------------------
        // ХРОНИКА
        // ------------------------------------------------------------------

        public void Chronicle(string text, int color)
        {
            // Newest entries first.
            D.Log.Insert(0, new Chronicle { At = Now, Text = text, Color = color });
            if (D.Log.Count > ChronicleMax) D.Log.RemoveRange(ChronicleMax, D.Log.Count - ChronicleMax);
            Dirty();
        }

        private void News(string caption, string title, int color, string note, bool personal)
        {
            // Always chronicled; toasts for other gangs' news are throttled to one per
            // NewsGapMinutes, while personal news always shows.
            Chronicle(caption + ": " + title + (note != null ? " — " + note : ""), color);
            if (!personal && Now < D.NextNews) return;
            if (!personal) D.NextNews = Now + S.NewsGapMinutes * 60f;
            Toast.Show(caption, title, Col.Rgb(color), note);
        }

        // ------------------------------------------------------------------
        // СОБЫТИЯ ВОЙНЫ
        // ------------------------------------------------------------------

        private void OnOwnerChanged(int district, string from, string to)
        {
            // Ignored while quiet and when nothing changed hands; an empty owner is neutral
            // ground.
            if (quietOwnership || from == to) return;
            if (!string.IsNullOrEmpty(from) && !string.IsNullOrEmpty(to))
            {
                // The loser resents the taker (−30, or −40 if proud), fading at 5 per hour.
                AddOpinion(from, to, "op.tookdistrict", HasTrait(from, "proud") ? -40 : -30, 5);
                if (HasTrait(to, "sadist")) AddOpinionAll(to, "op.cruel", -5, 2);
            }
            if (!HasGang) return;
            if (to == Mine)
            {
                Stats.Add("captured", 1);
                if (from == "") Stats.Add("neutral", 1);
                D.LossStreak = 0;
                // Base authority: 1 for neutral ground, 6 from a gang under a "cb" effect, 3 from
                // any other gang.
                AddAuthority(from == "" ? 1 : HasEffect(from, "cb") ? 6 : 3);
                // Взяли район у того, кто держал слово, — как и с войной, это измена.
                if (from != "" && AtPeace(Mine, from)) BreakWord(Mine, from);
            }
            else if (from == Mine && to != "")
            {
                // Losing to a gang rather than to neutral costs 3 authority and counts toward the
                // loss streak.
                Stats.Add("districtslost", 1);
                AddAuthority(-3);
                OnLostDistrict();
            }
        }

        public void OnWarStarted(WarState w)
        {
            // Being attacked costs the attacker 20 opinion with the defender.
            AddOpinion(w.Defender, w.Attacker, "op.attacked", -20, 4);
            if (w.Attacker == Mine && AtPeace(Mine, w.Defender)) BreakWord(Mine, w.Defender);
            if (w.Defender == Mine && HasEffect(w.Attacker, "informant"))
            {
                // An informant in the attacking gang delays the attack by half the war length:
                // WarMinutes·30 seconds.
                w.EndsAt += S.WarMinutes * 30f;
                Toast.Show(Loc.T("pol.informant"), S.Find(w.Attacker)?.Name ?? "", Theme.Accent, Loc.T("pol.informant.note"));
            }
            // Вышка даёт то же предупреждение, но только в районе, где она стоит.
            if (w.Defender == Mine && gw.Holdings.Has(w.District, "lookout") && !HasEffect(w.Attacker, "informant"))
            {
                // The lookout applies only when no informant already gave the delay, so the two
                // don't stack.
                w.EndsAt += S.WarMinutes * 30f;
                Toast.Show(Loc.T("bld.lookout.warn"), Map.AreaName(w.District), Theme.Accent, Loc.T("pol.informant.note"));
            }
            if (alliesAnswering) return;                 // второго круга нет
            alliesAnswering = true;
            try
            {
                // Allies are the defender's alliance partners and, for a defending vassal, its
                // liege; the player and gangs at peace with the attacker stay out.
                foreach (var p in D.Pacts.ToList())
                {
                    string ally = null;
                    if (p.Kind == "alliance" && p.Has(w.Defender)) ally = p.Other(w.Defender);
                    else if (p.Kind == "vassal" && p.A == w.Defender) ally = p.B;
                    if (ally == null || ally == Mine || ally == w.Attacker || AtPeace(ally, w.Attacker)) continue;
                    // Lieges join at 50% and allies at 35%, ±20 for traits.
                    int odds = p.Kind == "vassal" ? 50 : 35;
                    if (HasTrait(ally, "hothead") || HasTrait(ally, "honest")) odds += 20;
                    if (HasTrait(ally, "coward") || HasTrait(ally, "lazy")) odds -= 20;
                    if (rnd.Next(100) >= odds) continue;
                    // Only allies whose war actually starts make the news.
                    if (!gw.Wars.StartWar(ally, w.Attacker)) continue;
                    News(Loc.T("pol.allyjoins"), S.Find(ally)?.Name ?? ally, S.Find(ally)?.Color ?? 0xffffff,
                        Loc.T("pol.helps") + " " + S.Find(w.Defender)?.Name, w.Defender == Mine);
                }
            }
            finally { alliesAnswering = false; }
        }

        public void OnWarFinished(WarState w, string winner)
        {
            if (!HasGang || winner == null) return;
            // Wins count for the player on either side of the war.
            if (w.Attacker == Mine || w.Defender == Mine) { if (winner == Mine) Stats.Add("warswon", 1); }
            if (w.Defender == Mine && winner == Mine) AddAuthority(3);
            if (w.Attacker == Mine && winner != Mine) AddAuthority(-2);
            string loser = winner == w.Attacker ? w.Defender : w.Attacker;
            // A cowardly AI loser makes a 30-minute truce with an AI winner.
            if (loser != Mine && winner != Mine && HasTrait(loser, "coward") && PactOf(loser, winner, "truce") == null)
                AddPact("truce", loser, winner, 30, 0);
        }

        // ------------------------------------------------------------------
        // AI
        // ------------------------------------------------------------------

        public float WarWeight(string a, string d)
        {
            // Weight with which gang a picks d as a war target; 0 rules d out.
            if (a == d || AtPeace(a, d)) return 0;
            int op = Opinion(a, d);
            if (op >= S.FriendOpinion) return 0;                    // дружеских не трогает никто
            // The base is the dislike plus 10: opinion −30 gives 40, tripled at or below
            // WarOpinion.
            float w = Math.Max(0, -op) + 10;
            if (op <= S.WarOpinion) w *= 3;
            if (PactOf(a, d, "vendetta") != null) w *= 2;
            if (HasTrait(a, "hothead")) w *= 1.8f;
            if (HasTrait(a, "bold")) w *= 1.4f;
            if (HasTrait(a, "ambitious")) w *= 1.3f;
            // Mad leaders scale it randomly by 0.5–2.5.
            if (HasTrait(a, "mad")) w *= 0.5f + (float)rnd.NextDouble() * 2;
            if (HasTrait(a, "coward")) w *= 0.5f;
            if (HasTrait(a, "lazy")) w *= 0.6f;
            if (HasTrait(a, "merciful")) w *= 0.8f;
            if (HasTrait(a, "honest") && PactOf(a, d, "business") != null) return 0;
            var mine = Map.DistrictsOf(a, S); var theirs = Map.DistrictsOf(d, S);
            if (mine.Count == 0 || theirs.Count == 0) return 0;
            // Compares average resources per district, each plus 1: 40 against 19 gives 41/20 ≈ 2.
            float ratio = (float)(mine.Average(x => Map.Resources(x)) + 1) / (float)(theirs.Average(x => Map.Resources(x)) + 1);
            // Calculating leaders attack only with a 1.5× advantage.
            if (HasTrait(a, "calculating") && ratio < 1.5f) return 0;
            // The coalition target draws more attacks: CoalitionStrength 100 multiplies the weight
            // by 2.5.
            if (d == CoalitionTarget && a != d) w *= 1f + 1.5f * S.CoalitionStrength / 100f;
            // The ratio is clamped to 0.3–2 before scaling.
            return w * Math.Max(0.3f, Math.Min(2, ratio));
        }

        public float ExpansionWeight(string g)
        {
            // The first matching trait decides.
            if (HasTrait(g, "ambitious")) return 2.0f;
            if (HasTrait(g, "lazy")) return 0.4f;
            if (HasTrait(g, "diligent")) return 1.4f;
            return 1;
        }

        public float OddsShift(WarState w)
        {
            // Sums fixed shifts from leader traits, effects and a lookout: a drunk, poisoned
            // defender gives +0.20.
            float s = 0;
            if (HasTrait(w.Defender, "drunk")) s += 0.10f;
            if (HasTrait(w.Attacker, "charismatic")) s += 0.05f;
            if (HasTrait(w.Defender, "charismatic")) s -= 0.05f;
            if (w.Defender == Mine && HasEffect(w.Attacker, "bribed")) s -= 0.15f;
            if (w.Attacker == Mine && HasEffect(w.Defender, "bribed")) s += 0.15f;
            if (HasEffect(w.Defender, "poison")) s += 0.10f;
            if (w.Defender == Mine && gw.Holdings.Has(w.District, "lookout")) s -= S.LookoutBonus / 100f;
            if (HasEffect(w.Attacker, "poison")) s -= 0.10f;
            return s;
        }

        public int AdjustDrift(int district, string owner, int delta)
        {
            // For the player's own districts, council members and effects adjust the resource
            // change.
            if (owner == Mine)
            {
                float t = CouncilSkill("treasurer");
                // The treasurer boosts gains: +10 at skill 2 adds 2 plus a random fraction before
                // rounding.
                if (t > 0 && delta > 0) delta += (int)Math.Round(delta * t * 0.10f + rnd.NextDouble() * 0.5);
                float c = CouncilSkill("recruiter");
                // The recruiter tops up weak districts (under 50) by at least 1.
                if (c > 0 && Map.Resources(district) < 50) delta += Math.Max(1, (int)Math.Round(c / 2f));
                if (HasEffect(Mine, "fame")) delta += 1;
                if (HasEffect(Mine, "medic") && Map.Resources(district) < 50) delta += 1;
                if (HasEffect(Mine, "cops")) delta -= 2;
                return delta;
            }
            if (HasTrait(owner, "diligent")) delta += 2;
            if (HasTrait(owner, "lazy")) delta -= 2;
            if (HasTrait(owner, "addict")) delta -= 1;
            if (HasTrait(owner, "charismatic") && Map.Resources(district) < 30) delta += 2;
            // Police pressure on an AI gang removes any gain and subtracts 2.
            if (HasEffect(owner, "cops")) delta = Math.Min(delta, 0) - 2;
            return delta;
        }

        // ------------------------------------------------------------------
        // ДОГОВОРЫ: ДОХОД
        // ------------------------------------------------------------------

        public void OnResourceTick()
        {
            // Копия списка: Transfer может удалить договор.
            foreach (var p in D.Pacts.ToList())
            {
                switch (p.Kind)
                {
                    case "tribute":
                        // Tribute uses the pact's own amount, or the default when that is 0.
                        Transfer(p, p.A, p.B, p.Amount > 0 ? p.Amount : S.TributeAmount);
                        break;
                    case "vassal":
                        int n = Map.DistrictsOf(p.A, S).Count;
                        // Vassals pay VassalShare percent of 3 per district, at least 1: 8
                        // districts at 25% pay 6.
                        Transfer(p, p.A, p.B, Math.Max(1, (int)Math.Round(n * 3 * S.VassalShare / 100f)));
                        break;
                    case "business":
                        // Business pacts add resources to both districts instead of moving them.
                        Map.AdjustResources(p.DistrictA, S.BusinessIncome, false);
                        Map.AdjustResources(p.DistrictB, S.BusinessIncome, false);
                        break;
                }
            }
            // A debt effect drains its value, at least 1, on each tick, and passes it to madrazo
            // if that gang exists.
            var d = EffectOf(Mine, "debt");
            if (HasGang && d != null)
            {
                int lost = Map.DrainResources(Mine, Math.Max(1, d.Value), S);
                if (S.Find("madrazo") != null) Map.GiveResources("madrazo", lost, S);
            }
            // Map is saved after every resource tick.
            Map.Save();
            Dirty();
        }

        private void Transfer(Pact p, string from, string to, int amount)
        {
            // A payer short of the full amount ends the pact instead, and the receiver resents it.
            if (Map.TotalResources(from, S) < amount)
            {
                D.Pacts.Remove(p);
                AddOpinion(to, from, "op.stoppedpaying", -25, 3);
                if (from == Mine) Toast.Show(Loc.T("pol.cantpay"), S.Find(to)?.Name ?? "", Theme.Accent, Loc.T("pol.cantpay.note"));
                return;
            }
            int got = Map.DrainResources(from, amount, S);
            Map.GiveResources(to, got, S);
        }

        // ------------------------------------------------------------------
        // СОВЕТ
        // ------------------------------------------------------------------

        public float FighterHealthMul(string gang)
        {
            float m = 1;
            if (HasTrait(gang, "charismatic")) m += 0.15f;
            if (gang == Mine) m += CouncilSkill("enforcer") * 0.05f;
            if (HasEffect(gang, "poison")) m -= 0.3f;
            // The health multiplier never drops below 0.4.
            return Math.Max(0.4f, m);
        }

        public float VehicleHealthMul(string gang) { return gang == Mine ? 1 + CouncilSkill("mechanic") * 0.15f : 1; }
        public bool CarsBurned(string gang) { return HasEffect(gang, "cars"); }

        public float WantedDelay(float baseDelay)
        {
            // Each lawyer level cuts the delay by 12% and police pressure adds half: skill 3 gives
            // 0.64×, floored at 5.
            float m = 1 - CouncilSkill("lawyer") * 0.12f;
            if (HasEffect(Mine, "cops")) m += 0.5f;
            return Math.Max(5, baseDelay * m);
        }

        /// <summary>
        /// Authority 50 and envoy skill 2 give 5 + 4 = 9.
        /// </summary>
        public int NegotiationBonus { get { return (int)(D.Authority / 10 + CouncilSkill("envoy") * 2); } }

        public void OnPlayerKilledFighter(string gang)
        {
            if (gang != Mine) Stats.Add("kills", 1);
            if (!HasGang || gang == Mine || PactOf(Mine, gang, "vendetta") == null) return;
            // Fractions carry between kills: VendettaKillX100 at 50 pays one resource every second
            // kill.
            vendettaCarry += S.VendettaKillX100 / 100f;
            int whole = (int)vendettaCarry;
            if (whole <= 0) return;
            vendettaCarry -= whole;
            Map.GiveResources(Mine, whole, S);
        }

        // ------------------------------------------------------------------
        // АГРЕССИЯ И КОАЛИЦИЯ
        // ------------------------------------------------------------------

        public void OnPlayerAggression(string gang)
        {
            // Any aggression against a gang at peace breaks the player's word.
            if (HasGang && gang != Mine && AtPeace(Mine, gang)) BreakWord(Mine, gang);
        }

        /// <summary>
        /// Counts alliances other than those with the player, for the AI alliance cap.
        /// </summary>
        private int AllianceCount(string g) { return D.Pacts.Count(p => p.Kind == "alliance" && p.Has(g) && p.Other(g) != Mine); }

        public string CoalitionTarget { get; private set; }
        public int CoalitionShare { get; private set; }    // какую долю держит сильнейшая банда

        // Первая проверка только записывает положение дел, без объявления.
        private void CheckCoalition()
        {
            if (Ui.Ui.Time < nextCoalitionCheck) return;
            // Checked every 10 seconds of UI time.
            nextCoalitionCheck = Ui.Ui.Time + 10;
            string target = null; int share = 0;
            if (S.CoalitionPct > 0)
            {
                var active = Map.DistrictIds.Where(d => Map.DistrictActive(d, S)).ToList();
                if (active.Count > 0)
                {
                    // The largest non-neutral owner; share is an integer percent, so 30 of 80
                    // districts gives 37.
                    var top = active.GroupBy(d => Map.DistrictOwner(d)).Where(g => g.Key != "")
                        .Select(g => ValueTuple.Create(g.Key, g.Count())).OrderByDescending(g => g.Item2).FirstOrDefault();
                    share = top.Item1 == null ? 0 : top.Item2 * 100 / active.Count;
                    // Уже действующая коалиция держится на 5 п.п. ниже порога: не флипает на округлениях.
                    int need = CoalitionTarget != null && top.Item1 == CoalitionTarget ? S.CoalitionPct - 5 : S.CoalitionPct;
                    // A coalition also needs at least two other living gangs with districts.
                    if (top.Item1 != null && share >= need && S.Gangs.Count(g => !g.Eliminated && g.Id != top.Item1 && Map.DistrictsOf(g.Id, S).Count > 0) >= 2) target = top.Item1;
                }
            }
            CoalitionShare = share;
            // Unchanged result, so there is nothing to announce.
            if (target == CoalitionTarget) { coalitionChecked = true; return; }
            var prev = CoalitionTarget;
            CoalitionTarget = target;
            // The first change after start only records the target.
            if (!coalitionChecked) { coalitionChecked = true; return; }
            if (target != null)
            {
                // Союзы цели с другими бандами распадаются.
                foreach (var p in D.Pacts.Where(p => p.Kind == "alliance" && p.Has(target) && p.Other(target) != Mine).ToList()) D.Pacts.Remove(p);
                var g = S.Find(target);
                News(Loc.T("pol.coalition"), g != null ? g.Name : target, g != null ? g.Color : 0xffffff,
                    target == Mine ? Loc.T("pol.coalition.you") : Loc.T("pol.coalition.holds") + " " + share + "% " + Loc.T("pol.coalition.ofmap"), target == Mine);
                Log.Write("Coalition against " + target + " (" + share + "% of districts).");
            }
            else if (prev != null)
            {
                var g = S.Find(prev);
                News(Loc.T("pol.coalition.over"), g != null ? g.Name : prev, g != null ? g.Color : 0xffffff, null, prev == Mine);
                Log.Write("Coalition against " + prev + " is over.");
            }
            Dirty();
        }

        private void CoalitionPressure()
        {
            if (CoalitionTarget == null) return;
            // One coalition modifier per gang against the target, −10·k per phase, floored at
            // −40·k and fading at 6 per hour.
            float k = S.CoalitionStrength / 100f;
            if (k <= 0) return;
            foreach (var g in S.Gangs.Where(g => g.Id != CoalitionTarget && g.Id != Mine && !g.Eliminated))
            {
                var m = D.Opinions.FirstOrDefault(o => o.From == g.Id && o.To == CoalitionTarget && o.Reason == "op.coalition");
                if (m == null) D.Opinions.Add(m = new OpinionMod { From = g.Id, To = CoalitionTarget, Reason = "op.coalition", Decay = 6f });
                m.Value = Math.Max(-40 * k, m.Value - 10 * k);
            }
        }

        private void AiDiplomacy()
        {
            // Runs with AiDiplomacyChance percent per phase, on one random pair of AI gangs.
            if (rnd.Next(100) >= S.AiDiplomacyChance) return;
            var gs = S.Gangs.Where(g => g.Id != Mine && !g.Eliminated && Map.DistrictsOf(g.Id, S).Count > 0).ToList();
            if (gs.Count < 2) return;
            var a = gs[rnd.Next(gs.Count)]; var b = gs.Where(g => g != a).OrderBy(_ => rnd.Next()).First();
            var pact = PactOf(a.Id, b.Id, "alliance");
            // Opinions each way; a negative one breaks an existing alliance, broken by the side
            // that likes the other less.
            int oa = Opinion(a.Id, b.Id), ob = Opinion(b.Id, a.Id);
            bool excludeCoalition = CoalitionTarget != null && a.Id != CoalitionTarget && b.Id != CoalitionTarget;
            bool dragNew = CoalitionTarget != null && (a.Id == CoalitionTarget || b.Id == CoalitionTarget);
            // Pairs outside a coalition ally at mutual opinion 40, others at 60; pairs that
            // include the coalition target don't ally at all.
            int need = excludeCoalition ? 40 : 60;
            // The per-gang alliance cap is AiAllianceMax, at least 1.
            if (pact == null && !dragNew && oa >= need && ob >= need
                && PactOf(a.Id, b.Id, "vendetta") == null
                && AllianceCount(a.Id) < Math.Max(1, S.AiAllianceMax) && AllianceCount(b.Id) < Math.Max(1, S.AiAllianceMax))
            {
                AddPact("alliance", a.Id, b.Id, 0, 0);
                News(Loc.T("pol.news.alliance"), a.Name + "  +  " + b.Name, a.Color, null, false);
            }
            else if (pact != null && Math.Min(oa, ob) < 0)
            { string breaker = oa < ob ? a.Id : b.Id; BreakWord(breaker, breaker == a.Id ? b.Id : a.Id); }
            else if (pact == null && PactOf(a.Id, b.Id, "truce") == null
                && Map.Wars.Any(w => (w.Attacker == a.Id && w.Defender == b.Id) || (w.Attacker == b.Id && w.Defender == a.Id)))
            {
                // Warring AI gangs make a 45-minute truce if a's leader is a diplomat or b's is a
                // coward.
                if (HasTrait(a.Id, "diplomat") || HasTrait(b.Id, "coward"))
                {
                    AddPact("truce", a.Id, b.Id, 45, 0);
                    News(Loc.T("pol.news.truce"), a.Name + "  /  " + b.Name, a.Color, null, false);
                }
            }
            if (!HasGang) return;
            foreach (var p in D.Pacts.Where(p => (p.Kind == "truce" || p.Kind == "nap") && p.Has(Mine)).ToList())
            {
                var g = p.Other(Mine);
                // A lying, not honest leader breaks a truce or non-aggression pact with the player
                // with 15% chance and attacks; at most one per phase.
                if (!HasTrait(g, "liar") || HasTrait(g, "honest") || rnd.Next(100) >= 15) continue;
                BreakWord(g, Mine);
                gw.Wars.StartWar(g, Mine);
                return;
            }
        }

        // ------------------------------------------------------------------
        // СОВЕТ
        // ------------------------------------------------------------------

        public Councillor Seat(string role) => D.Council.FirstOrDefault(c => c.Role == role);
        public Councillor CouncillorById(string id) => D.Council.FirstOrDefault(c => c.Id == id);

        public float CouncilSkill(string role)
        {
            if (!HasGang) return 0;
            var c = Seat(role);
            if (c == null) return 0;
            // Loyalty under 25 halves effectiveness: skill 3 at loyalty 20 with diligent gives
            // 3·0.7 = 2.1, then scaled by the CouncilEffect percent.
            float f = c.Loyalty < 25 ? 0.5f : 1;
            if (c.Traits.Contains("diligent")) f += 0.2f;
            if (c.Traits.Contains("lazy") || c.Traits.Contains("drunk")) f -= 0.2f;
            if (role == "envoy" && c.Traits.Contains("diplomat")) f += 0.3f;
            return Math.Max(0, c.Skill * f * S.CouncilEffect / 100f);
        }

        private Councillor NewCandidate()
        {
            var g = S.Find(Mine);
            var skins = g != null && g.Skins.Count > 0 ? g.Skins : new List<string> { "g_m_y_famca_01" };
            // Skill odds are 35% for 1, 30% for 2, 20% for 3, 11% for 4 and 4% for 5; loyalty is
            // 45–80.
            int roll = rnd.Next(100);
            return new Councillor
            {
                Id = "c" + D.NextId++,
                Name = Traits.Name(rnd, Mine ?? ""),
                Model = skins[rnd.Next(skins.Count)],
                Traits = Traits.Roll(rnd, rnd.NextDouble() < 0.5 ? 1 : 2, Traits.CouncilTraits, null),
                Skill = roll < 35 ? 1 : roll < 65 ? 2 : roll < 85 ? 3 : roll < 96 ? 4 : 5,
                Loyalty = rnd.Next(45, 81),
            };
        }

        private Councillor FromFriend(Friend f)
        {
            // Crew friends get "f:" ids; a model name starting with 0x falls back to a fixed skin,
            // and skill is 1 + level/3 capped at 5, so level 7 gives 3.
            return new Councillor
            {
                Id = "f:" + f.Id, Name = f.Name,
                Model = f.Model.StartsWith("0x") ? "g_m_y_famca_01" : f.Model,
                Traits = Traits.Roll(rnd, 1, Traits.CouncilTraits, null),
                Skill = Math.Min(5, 1 + f.Level / 3),
                Loyalty = 75,
            };
        }

        private void Seated(Councillor c, bool on)
        {
            // Tells the crew whether a friend-based councillor sits on the council.
            if (c != null && c.Id != null && c.Id.StartsWith("f:")) gw.Crew.SetCouncillor(c.Id.Substring(2), on);
        }

        public void AddCandidate()
        {
            // Keeps at most six candidates, dropping the oldest.
            D.Candidates.Add(NewCandidate());
            while (D.Candidates.Count > 6) D.Candidates.RemoveAt(0);
            Dirty();
        }

        public string Appoint(string role, string candidateId)
        {
            var c = D.Candidates.FirstOrDefault(x => x.Id == candidateId);
            if (c == null || !Roles.Contains(role)) return null;
            if (!HasGang) return Loc.T("gw.pickgang");
            if (TotalOf(Mine) < S.CouncilCost) return Loc.T("dip.nores");
            Map.SpendResources(Mine, S.CouncilCost, S);
            var old = Seat(role);
            // A replaced councillor goes back among the candidates.
            if (old != null) { D.Council.Remove(old); old.Role = null; D.Candidates.Add(old); Seated(old, false); }
            D.Candidates.Remove(c);
            c.Role = role;
            D.Council.Add(c);
            Seated(c, true);
            Stats.Max("councillors", D.Council.Count);
            Dirty();
            Toast.Show(Loc.T("cr." + role), c.Name, Theme.Accent, Loc.T("cr.appointed"));
            Chronicle(Loc.T("cr." + role) + ": " + c.Name, 0xff4655);
            return null;
        }

        public string Reward(string role)
        {
            var c = Seat(role);
            if (c == null) return null;
            if (TotalOf(Mine) < S.RewardCost) return Loc.T("dip.nores");
            Map.SpendResources(Mine, S.RewardCost, S);
            // Greedy councillors gain 25 loyalty, others 15, up to 100.
            c.Loyalty = Math.Min(100, c.Loyalty + (c.Traits.Contains("greedy") ? 25 : 15));
            Dirty();
            return null;
        }

        /// <summary>
        /// The price grows with skill: skill 3 costs three times the base.
        /// </summary>
        public int TrainPrice(Councillor c) { return S.CouncilTrainPrice * Math.Max(1, c.Skill); }

        public string Train(string role)
        {
            var c = Seat(role);
            if (c == null) return null;
            if (c.Skill >= 5) return Loc.T("cr.maxskill");
            int p = TrainPrice(c);
            if (Wallet.Money < p) return Loc.T("trade.nomoney");
            Wallet.Money -= p;
            c.Skill++;
            c.Loyalty = Math.Min(100, c.Loyalty + 5);
            Stats.Add("trainings", 1);
            Gfx.Sound("PURCHASE", "HUD_LIQUOR_STORE_SOUNDSET");
            Dirty();
            return null;
        }

        public void Dismiss(string role)
        {
            var c = Seat(role);
            if (c == null) return;
            D.Council.Remove(c);
            Seated(c, false);
            // Dismissing a disloyal councillor (under 50) shows a leak to the most hostile gang
            // 40% of the time.
            if (c.Loyalty < 50 && rnd.Next(100) < 40)
            {
                var g = S.Gangs.Where(x => x.Id != Mine && !x.Eliminated).OrderBy(x => Opinion(x.Id, Mine)).FirstOrDefault();
                if (g != null) Toast.Show(Loc.T("cr.leaked"), c.Name, Theme.Accent, g.Name);
            }
            Dirty();
        }

        private void CouncilTick()
        {
            if (!HasGang) return;
            // Candidates refresh every 30 minutes of play or when none are left: up to two friends
            // of highest level, then random ones up to four.
            if (Now >= D.NextCandidates || D.Candidates.Count == 0)
            {
                D.NextCandidates = Now + 1800;
                D.Candidates.Clear();
                foreach (var f in gw.Crew.CouncilCandidates.OrderByDescending(f => f.Level).Take(2)) D.Candidates.Add(FromFriend(f));
                while (D.Candidates.Count < CandidatePool) D.Candidates.Add(NewCandidate());
            }
            // Per-phase drift scale; honesty and authority 50+ each add 0.3, and authority under
            // 15 subtracts 0.3.
            float drift = S.LoyaltyDrift / 6f;
            foreach (var c in D.Council.ToList())
            {
                float d = 0;
                if (c.Traits.Contains("greedy")) d -= drift;
                if (c.Traits.Contains("liar") || c.Traits.Contains("ambitious")) d -= drift / 2;
                if (c.Traits.Contains("honest")) d += 0.3f;
                if (D.Authority >= 50) d += 0.3f;
                if (D.Authority < 15) d -= 0.3f;
                c.Loyalty = Math.Max(0, Math.Min(100, c.Loyalty + d));
                // Councillors under 25 loyalty misbehave 20% of the time.
                if (c.Loyalty >= 25 || rnd.Next(100) >= 20) continue;
                // Disloyal: defection, theft or a leak
                var gang = S.Gangs.Where(g => g.Id != Mine && !g.Eliminated && Map.DistrictsOf(g.Id, S).Count > 0)
                    .OrderBy(g => Opinion(g.Id, Mine)).FirstOrDefault();
                int kind = rnd.Next(3);
                // Defection needs loyalty under 10 and a roll of 0; a roll of 1 steals 5
                // resources, and the other cases leak secrets to the most hostile gang.
                if (c.Loyalty < 10 && kind == 0 && gang != null)
                {
                    D.Council.Remove(c); Seated(c, false);
                    // A defecting crew friend is removed from the crew too.
                    if (c.Id.StartsWith("f:")) { var fr = gw.Crew.Get(c.Id.Substring(2)); if (fr != null) gw.Crew.Forget(fr); }
                    Toast.Show(Loc.T("cr.defected"), c.Name, Theme.Accent, Loc.T("cr." + c.Role) + " > " + gang.Name);
                    Chronicle(Loc.T("cr.defected") + ": " + c.Name + " > " + gang.Name, gang.Color);
                }
                else if (kind == 1)
                {
                    int lost = Map.DrainResources(Mine, 5, S);
                    Toast.Show(Loc.T("cr.stole"), c.Name, Theme.Accent, "-" + lost + " " + Loc.T("eco.res"));
                    Chronicle(Loc.T("cr.stole") + ": " + c.Name + " -" + lost, 0xff4655);
                }
                else if (gang != null)
                {
                    // A leak lets that gang scheme against the player, with 75% success.
                    AddEffect(gang.Id, "leak", 30);
                    Toast.Show(Loc.T("cr.leaked"), c.Name, Theme.Accent, gang.Name);
                    Chronicle(Loc.T("cr.leaked") + ": " + c.Name + " > " + gang.Name, gang.Color);
                }
            }
        }
    }
}

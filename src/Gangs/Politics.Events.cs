/*
 * Random political events. LoadEvents parses the embedded "events.txt" resource once into the
 * static Events list; TickEvents resolves expired pending events and, on a randomised timer, asks
 * FireEvent for a new one. FireEvent draws definitions by weight, and Build binds each to a gang,
 * plus a second gang, district and councillor, that meets its conditions via Cond. An option's
 * effect string is interpreted by Walk, Group and Token, which either apply the effects (Resolve)
 * or only render them as text (Describe), so preview and outcome come from the same code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using StreetsOfLS.Core;
using StreetsOfLS.Ui;

namespace StreetsOfLS.Gangs
{
    public partial class Politics
    {
        /// <summary>
        /// Number of loaded definitions; zero when loading failed or found nothing usable.
        /// </summary>
        public static int EventCount { get { return Events.Count; } }

        public EventDef EventById(string id)
        {
            return Events.FirstOrDefault(e => e.Id == id);
        }

        // ------------------------------------------------------------------
        // ФАЙЛ СОБЫТИЙ
        // ------------------------------------------------------------------

        private static void LoadEvents()
        {
            // Events is static, so definitions load once per process and later Load calls reuse
            // them.
            if (Events.Count > 0) return;
            try
            {
                // A missing resource yields a null stream and the StreamReader constructor throws;
                // the catch below logs it.
                using (var stream = typeof(Politics).Assembly.GetManifestResourceStream("events.txt"))
                using (var r = new StreamReader(stream, Encoding.UTF8))
                {
                    EventDef cur = null;
                    string line;
                    while ((line = r.ReadLine()) != null)
                    {
                        line = line.Trim();
                        if (line.Length == 0 || line.StartsWith("#")) continue;
                        // Fields are split on '|' and trimmed. "@ | id | weight | conds" opens an
                        // event (weight defaults to 10, conditions are space separated); "T" sets
                        // the title, "X" the text and "O" adds an option, each as English then
                        // Russian, with an effects field on options.
                        var f = line.Split('|').Select(x => x.Trim()).ToArray();
                        switch (f[0])
                        {
                            case "@":
                                // For example "@ | raid | 20 | neighbor strong" gives Id raid,
                                // Weight 20 and the conditions neighbor and strong.
                                cur = new EventDef { Id = f[1], Weight = f.Length > 2 && int.TryParse(f[2], out var w) ? w : 10 };
                                if (f.Length > 3) cur.Conds = f[3].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                                Events.Add(cur);
                                break;
                            // T, X and O lines before any "@" line are ignored.
                            case "T": if (cur != null) { cur.TitleEn = f[1]; cur.TitleRu = f[2]; } break;
                            case "X": if (cur != null) { cur.TextEn = f[1]; cur.TextRu = f[2]; } break;
                            case "O":
                                if (cur != null) cur.Options.Add(new EventOption { En = f[1], Ru = f[2], Effects = f.Length > 3 ? f[3] : "" });
                                break;
                        }
                    }
                }
                // Events lacking an option, an English title or an English text are dropped.
                Events.RemoveAll(e => e.Options.Count == 0 || e.TitleEn == null || e.TextEn == null);
                Log.Write("Politics events: " + Events.Count + ".");
            }
            catch (Exception ex) { Log.Write("Politics events failed to load: " + ex.Message); }
        }

        // ------------------------------------------------------------------
        // ТАЙМЕР СОБЫТИЙ
        // ------------------------------------------------------------------

        private void TickEvents()
        {
            if (!HasGang) return;
            // Pending events older than EventExpireMinutes resolve with their last option as a
            // timeout; those whose definition is gone are discarded.
            foreach (var p in D.Pending.Where(p => Now - p.At > S.EventExpireMinutes * 60f).ToList())
            {
                var ev = EventById(p.Id);
                if (ev != null) Resolve(p, ev.Options.Count - 1, true);
                else D.Pending.Remove(p);
            }
            // A save without a schedule waits one full interval first.
            if (D.NextEvent <= 0) D.NextEvent = Now + S.EventIntervalMinutes * 60f;
            if (Now < D.NextEvent) return;
            // The next check is jittered to 0.8–1.2 of the interval: with 10 minutes, between 480
            // and 720 seconds.
            D.NextEvent = Now + S.EventIntervalMinutes * 60f * (0.8f + 0.4f * (float)rnd.NextDouble());
            // Nothing fires while MaxPending events wait, or when the EventChance roll fails.
            if (D.Pending.Count >= Politics.MaxPending || rnd.Next(100) >= S.EventChance) return;
            FireEvent(null);
        }

        // id — конкретное событие; "*" — любое с совпавшими условиями; null — по весу, как фоном.
        public bool FireEvent(string id)
        {
            // Candidate gangs are living rivals that still hold districts.
            if (!HasGang || D.Pending.Count >= Politics.MaxPending) return false;
            var gangs = S.Gangs.Where(g => g.Id != Mine && !g.Eliminated && Map.DistrictsOf(g.Id, S).Count > 0)
                .Select(g => g.Id).ToList();
            if (gangs.Count == 0) return false;
            // Background draws (id null) skip events fired within the last hour of play; an event
            // that is already pending is never drawn again.
            var pool = Events.Where(e => (id == null ? (!D.EventLast.TryGetValue(e.Id, out var last) || Now - last > 3600f)
                : id == "*" || e.Id == id))
                .Where(e => D.Pending.All(p => p.Id != e.Id)).ToList();
            while (pool.Count > 0)
            {
                int sum = pool.Sum(e => e.Weight);
                // Weighted draw: with weights 10 and 30, pick runs 0–39 and values 10–39 select
                // the second. Max(1, sum) keeps Next valid when all weights are zero, which leaves
                // the first event.
                int pick = rnd.Next(Math.Max(1, sum)), acc = 0;
                EventDef ev = pool.First();
                foreach (var e in pool) { acc += e.Weight; if (pick < acc) { ev = e; break; } }
                // The drawn event leaves the pool, so if no gang suits it the next draw tries
                // another.
                pool.Remove(ev);
                var pe = Build(ev, gangs);
                if (pe == null) continue;
                D.Pending.Add(pe);
                D.EventLast[ev.Id] = Now;
                Dirty();
                var g = S.Find(pe.Gang);
                // The toast colour falls back to a fixed value when the gang is no longer found.
                Toast.Show(Loc.T("ev.new"), Format(ev.Title, pe), Col.Rgb(g != null ? g.Color : 0xff4655),
                    Loc.T("ev.new.note"), "event");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Tries the gangs in random order and returns the first binding that satisfies every
        /// condition, or null.
        /// </summary>
        private PendingEvent Build(EventDef def, List<string> gangs)
        {
            var mine = Map.DistrictsOf(Mine, S);
            foreach (var g in gangs.OrderBy(_ => rnd.Next()))
            {
                var pe = new PendingEvent { Id = def.Id, Gang = g, At = Now };
                // District and councillor are picked at random from the player's own and stay 0 or
                // null when the player has none.
                if (mine.Count > 0) pe.District = mine[rnd.Next(mine.Count)];
                if (D.Council.Count > 0) pe.Councillor = D.Council[rnd.Next(D.Council.Count)].Id;
                // A second gang is needed when the conditions ask for one or the English title or
                // text uses {g2}; with g2neighbor it must border the first gang.
                bool needs2 = def.Conds.Contains("g2") || def.Conds.Contains("g2neighbor") ||
                    (def.TextEn + def.TitleEn).Contains("{g2}");
                if (needs2)
                {
                    var others = gangs.Where(x => x != g && (!def.Conds.Contains("g2neighbor") || Borders(x, g))).ToList();
                    // With no fitting second gang this first gang is skipped.
                    if (others.Count == 0) continue;
                    pe.Gang2 = others[rnd.Next(others.Count)];
                }
                if (def.Conds.All(c => Cond(c, pe))) return pe;
            }
            return null;
        }

        private bool Cond(string c, PendingEvent pe)
        {
            string g = pe.Gang;
            var a = c.Split(':');
            // A numeric argument is the last colon-separated part, so "auth:30" gives 30; without
            // one n is 0.
            int n = a.Length > 1 && int.TryParse(a[a.Length - 1], out var v) ? v : 0;
            switch (a[0])
            {
                case "neighbor": return Borders(Mine, g);
                case "notneighbor": return !Borders(Mine, g);
                // Strength comparisons use total resources, not district counts.
                case "strong": return TotalOf(g) > TotalOf(Mine);
                case "weak": return TotalOf(g) < TotalOf(Mine);
                // The gang and trait conditions take their name from the part after the colon, as
                // in "trait:coward".
                case "gang": return g == a[1];
                case "ally": return PactOf(Mine, g, "alliance") != null;
                case "peace": return AtPeace(Mine, g);
                case "nopeace": return !AtPeace(Mine, g);
                case "truce": return PactOf(Mine, g, "truce") != null;
                case "tributepay": return D.Pacts.Any(p => p.Kind == "tribute" && p.A == Mine && p.B == g);
                case "council": return pe.Councillor != null;
                case "world": return S.WorldTerritories;
                case "prisoner": return D.Prisoners.Any(p => p.Gang == g);
                case "g2neighbor": return pe.Gang2 != null;   // выбирается вместе с условием — просто синоним для читаемости
                case "g2": return pe.Gang2 != null;
                case "mydistricts": return Map.DistrictsOf(Mine, S).Count >= n;
                case "auth": return D.Authority >= n;
                case "noauth": return D.Authority < n;
                case "trait": return HasTrait(g, a[1]);
                case "money": return Wallet.Money >= n;
                case "res": return TotalOf(Mine) >= n;
                case "ophi": return Opinion(g, Mine) >= n;
                // oplo:20 holds when the opinion is −20 or lower.
                case "oplo": return Opinion(g, Mine) <= -n;
                case "war": return Map.Wars.Any(w => w.Attacker == g || w.Defender == g);
                case "myallyexists": return D.Pacts.Any(p => p.Kind == "alliance" && p.Has(Mine));
            }
            // Unrecognised conditions pass.
            return true;
        }

        /// <summary>
        /// Fills {g}, {g2}, {l}, {l2}, {d}, {c}, {cr} and {p} for one pending event, using "?" for
        /// anything that can't be found; {p} is the first prisoner held from the event's gang.
        /// </summary>
        public string Format(string text, PendingEvent pe)
        {
            if (text == null) return "";
            var g = S.Find(pe.Gang);
            var g2 = pe.Gang2 != null ? S.Find(pe.Gang2) : null;
            var c = pe.Councillor != null ? CouncillorById(pe.Councillor) : null;
            var pris = D.Prisoners.FirstOrDefault(p => p.Gang == pe.Gang);
            return text.Replace("{g}", g?.Name ?? "?").Replace("{g2}", g2?.Name ?? "?")
                .Replace("{l}", LeaderOf(pe.Gang)?.Name ?? "?").Replace("{l2}", LeaderOf(pe.Gang2)?.Name ?? "?")
                .Replace("{d}", pe.District != 0 ? Map.AreaName(pe.District) : "?")
                .Replace("{c}", c?.Name ?? "?").Replace("{cr}", c != null ? Loc.T("cr." + c.Role) : "?")
                .Replace("{p}", pris?.Name ?? "?");
        }

        /// <summary>
        /// Returns a message for the first unmet "need:" requirement of an option: "need:res:20"
        /// blocks when the player's resources total under 20, "need:money:500" when cash is short;
        /// null when all are met.
        /// </summary>
        public string OptionBlocked(EventOption o)
        {
            foreach (var fx in o.Effects.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                if (fx.StartsWith("need:"))
                {
                    var a = fx.Split(':');
                    int n = a.Length > 2 && int.TryParse(a[2], out var v) ? v : 0;
                    if (a[1] == "res" && TotalOf(Mine) < n) return Loc.T("dip.nores");
                    if (a[1] == "money" && Wallet.Money < n) return Loc.T("trade.nomoney");
                }
            return null;
        }

        /// <summary>
        /// The same walk as Resolve with apply off, so the preview text matches what the option
        /// will do.
        /// </summary>
        public string Describe(string fx, PendingEvent pe)
        {
            var parts = new List<string>();
            Walk(fx, pe, false, parts);
            return string.Join(",  ", parts.Where(p => p.Length > 0));
        }

        // ------------------------------------------------------------------
        // СОБЫТИЕ
        // ------------------------------------------------------------------

        public void Resolve(PendingEvent pe, int option, bool timedOut = false)
        {
            var ev = EventById(pe.Id);
            // The event is removed before any checks, so a bad option index simply drops it.
            D.Pending.Remove(pe);
            Dirty();
            if (ev == null || option < 0 || option >= ev.Options.Count) return;
            var o = ev.Options[option];
            // An option blocked by a need is not applied and the event goes back to wait; timeouts
            // skip the need check.
            if (!timedOut && OptionBlocked(o) != null) { D.Pending.Add(pe); return; }   // не смог — пусть остаётся
            var parts = new List<string>();
            // Effects are applied and their descriptions collected in one pass; empty parts, such
            // as need tokens, are left out of the message.
            Walk(o.Effects, pe, true, parts);
            // Only choices the player made count toward the events statistic.
            if (!timedOut) Stats.Add("events", 1);
            string msg = string.Join(",  ", parts.Where(p => p.Length > 0));
            var g = S.Find(pe.Gang);
            Chronicle(Format(ev.Title, pe) + ": " + Format(o.Text, pe) + (timedOut ? " (" + Loc.T("ev.timeout") + ")" : ""),
                g != null ? g.Color : 0xff4655);
            Toast.Show(Format(ev.Title, pe), Format(o.Text, pe), Col.Rgb(g != null ? g.Color : 0xff4655), msg.Length > 0 ? msg : null);
        }

        /// <summary>
        /// Interprets an effect string: space-separated tokens go to Token, and "?N(yes)(no)"
        /// applies yes with N% chance and no otherwise. In apply mode one branch is rolled; in
        /// describe mode both are rendered.
        /// </summary>
        private void Walk(string fx, PendingEvent pe, bool apply, List<string> parts)
        {
            int i = 0;
            while (i < fx.Length)
            {
                if (fx[i] == ' ') { i++; continue; }
                if (fx[i] == '?')
                {
                    int j = i + 1;
                    while (j < fx.Length && char.IsDigit(fx[j])) j++;
                    // Missing digits mean 50%, so "?(a)" applies a half the time.
                    int p = int.TryParse(fx.Substring(i + 1, j - i - 1), out var v) ? v : 50;
                    // The else group is optional; Group skips spaces, so "?30(op-10) (auth+2)"
                    // reads both groups.
                    string yes = Group(fx, ref j), no = j < fx.Length && fx[j] == '(' ? Group(fx, ref j) : "";
                    // For example "res+5 ?30(op-10) (auth+2)" always gives 5 resources, then costs
                    // 10 opinion 30% of the time and adds 2 authority otherwise.
                    if (apply) Walk(rnd.Next(100) < p ? yes : no, pe, true, parts);
                    else
                    {
                        var a = new List<string>(); Walk(yes, pe, false, a);
                        var b = new List<string>(); Walk(no, pe, false, b);
                        // The preview reads "30%: …  /  else: …" with localised labels.
                        parts.Add(p + "%: " + string.Join(", ", a) + (b.Count > 0 ? "  /  " + Loc.T("fx.else") + ": " + string.Join(", ", b) : ""));
                    }
                    i = j;
                    continue;
                }
                // A plain token runs up to the next space.
                int k = fx.IndexOf(' ', i); if (k < 0) k = fx.Length;
                parts.Add(Token(fx.Substring(i, k - i), pe, apply));
                i = k;
            }
        }

        /// <summary>
        /// Reads one parenthesised group starting at j, after any spaces, and returns its inside
        /// with nesting kept, leaving j past the closing bracket; returns "" when the next
        /// character isn't '(' and the rest of the string when brackets don't balance.
        /// </summary>
        private static string Group(string s, ref int j)
        {
            while (j < s.Length && s[j] == ' ') j++;
            if (j >= s.Length || s[j] != '(') return "";
            int depth = 0, start = j + 1;
            while (j < s.Length)
            {
                if (s[j] == '(') depth++;
                else if (s[j] == ')' && --depth == 0) { j++; return s.Substring(start, j - start - 1); }
                j++;
            }
            return s.Substring(start);
        }

        /// <summary>
        /// Formats a change with its sign: 5 gives "+5", −3 gives "-3".
        /// </summary>
        private string Signed(int v) { return v > 0 ? "+" + v : v.ToString(); }

        /// <summary>
        /// Applies, when apply is set, and describes one effect token, returning its display text
        /// or "" for tokens that show nothing.
        /// </summary>
        private string Token(string t, PendingEvent pe, bool apply)
        {
            string g = pe.Gang, g2 = pe.Gang2;
            // gName holds the first gang's name and g2Name the second's.
            string gName = S.Find(g)?.Name ?? "?", g2Name = g2 == null ? "?" : (S.Find(g2)?.Name ?? "?");
            // Opinion changes from events are filed under the formatted event title, which Reasons
            // then shows as stored.
            string ev = Format(EventById(pe.Id)?.Title ?? "event", pe);
            int op = t.IndexOfAny(new[] { '+', '-' });
            // Numeric form "key+N" or "key-N": the sign must follow a non-empty key and the token
            // must contain no colon, so "gres-8" gives key gres and n = −8.
            if (op > 0 && !t.Contains(":") && int.TryParse(t.Substring(op), out var n))
            {
                string key = t.Substring(0, op);
                switch (key)
                {
                    case "res":
                        // Positive amounts are given to the player, negative ones drained.
                        if (apply) { if (n > 0) Map.GiveResources(Mine, n, S); else Map.DrainResources(Mine, -n, S); }
                        return Loc.T("fx.res") + " " + Signed(n);
                    case "gres":
                        if (apply) { if (n > 0) Map.GiveResources(g, n, S); else Map.DrainResources(g, -n, S); }
                        return Loc.T("fx.res") + " " + gName + " " + Signed(n);
                    case "dist":
                        // Adjusts only the district chosen for this event; without one nothing
                        // changes.
                        if (apply && pe.District != 0) Map.AdjustResources(pe.District, n, true);
                        return (pe.District != 0 ? Map.AreaName(pe.District) : "?") + " " + Signed(n);
                    case "op":
                        if (apply) AddOpinion(g, Mine, ev, n, 3);
                        return Loc.T("fx.op") + " " + gName + " " + Signed(n);
                    case "op2":
                        if (apply && g2 != null) AddOpinion(g2, Mine, ev, n, 3);
                        return Loc.T("fx.op") + " " + g2Name + " " + Signed(n);
                    case "opall":
                        if (apply) AddOpinionAll(Mine, ev, n, 3);
                        return Loc.T("fx.opall") + " " + Signed(n);
                    case "opgg2":
                        // Changes the two gangs' opinions of each other, in both directions.
                        if (apply && g2 != null) { AddOpinion(g, g2, ev, n, 3); AddOpinion(g2, g, ev, n, 3); }
                        return gName + " / " + g2Name + " " + Signed(n);
                    case "auth":
                        if (apply) AddAuthority(n);
                        return Loc.T("fx.auth") + " " + Signed(n);
                    case "loy":
                    {
                        var c = pe.Councillor != null ? CouncillorById(pe.Councillor) : null;
                        // Loyalty is kept within 0–100 and skill within 1–5.
                        if (apply && c != null) c.Loyalty = Math.Max(0, Math.Min(100, c.Loyalty + n));
                        return Loc.T("fx.loy") + " " + c?.Name + " " + Signed(n);
                    }
                    case "loyall":
                        if (apply) foreach (var c in D.Council) c.Loyalty = Math.Max(0, Math.Min(100, c.Loyalty + n));
                        return Loc.T("fx.loyall") + " " + Signed(n);
                    case "skill":
                    {
                        var c = pe.Councillor != null ? CouncillorById(pe.Councillor) : null;
                        if (apply && c != null) c.Skill = Math.Max(1, Math.Min(5, c.Skill + n));
                        return Loc.T("fx.skill") + " " + c?.Name + " " + Signed(n);
                    }
                    case "money":
                        // Cash never goes below zero.
                        if (apply) Wallet.Money = Math.Max(0, Wallet.Money + n);
                        return "$" + Signed(n);
                }
            }
            var a = t.Split(':');
            // Colon form "key:arg": p is the integer argument, 0 if absent or not a number.
            int p = a.Length > 1 && int.TryParse(a[1], out var n2) ? n2 : 0;
            switch (a[0])
            {
                case "need": return "";
                case "war": if (apply) gw.Wars.StartWar(g, Mine); return Loc.T("fx.war") + " " + gName;
                case "war2": if (apply && g2 != null) gw.Wars.StartWar(g2, g); return g2Name + " > " + gName;
                case "attack": if (apply) gw.Wars.StartWar(Mine, g); return Loc.T("fx.attack") + " " + gName;
                // Adds a pact of p minutes only when none exists; p = 0 makes it permanent,
                // because AddPact then sets no end time.
                case "truce": if (apply && PactOf(Mine, g, "truce") == null) AddPact("truce", Mine, g, p); return Loc.T("dip.truce") + " " + p.ToString("0") + " " + Loc.T("set.min");
                case "nap": if (apply && PactOf(Mine, g, "nap") == null) AddPact("nap", Mine, g, p); return Loc.T("dip.nap") + " " + p.ToString("0") + " " + Loc.T("set.min");
                case "tribpay": if (apply) AddPact("tribute", Mine, g, 0, p); return Loc.T("fx.tribpay") + " " + p;
                case "tribget": if (apply) AddPact("tribute", g, Mine, 0, p); return Loc.T("fx.tribget") + " " + p;
                case "trait":
                    var l = LeaderOf(g);
                    // The new trait replaces any the leader holds that clash with it.
                    if (apply && l != null && a.Length > 1) { l.Traits.RemoveAll(tr => Traits.Clashes(tr, a[1])); l.Traits.Add(a[1]); }
                    return gName + ": " + Loc.T("tr." + (a.Length > 1 ? a[1] : ""));
                case "newleader": if (apply) NewLeader(g, "pol.newleader.event"); return Loc.T("fx.newleader") + " " + gName;
                case "newleader2": if (apply && g2 != null) NewLeader(g2, "pol.newleader.event"); return Loc.T("fx.newleader") + " " + g2Name;
                case "peff":
                    // peff:kind:minutes:value, defaulting to 30 minutes and value 0; geff takes
                    // only kind and minutes.
                    int pd = a.Length > 2 && int.TryParse(a[2], out var pd2) ? pd2 : 30;
                    int pv = a.Length > 3 && int.TryParse(a[3], out var pv2) ? pv2 : 0;
                    if (apply) AddEffect(Mine, a[1], pd, pv);
                    return Loc.T("eff." + a[1]) + " " + pd + " " + Loc.T("set.min");
                case "geff":
                    int ed = a.Length > 2 && int.TryParse(a[2], out var ed2) ? ed2 : 30;
                    if (apply) AddEffect(g, a[1], ed);
                    return gName + ": " + Loc.T("eff." + a[1]);
                case "prisoner":
                    // The prisoner gets a generated name from g's gang.
                    if (apply) D.Prisoners.Add(new Prisoner { Gang = g, Name = Traits.Name(rnd, g) });
                    return Loc.T("fx.prisoner") + " (" + gName + ")";
                case "freeprisoner":
                    var fp = D.Prisoners.FirstOrDefault(pr => pr.Gang == g);
                    if (apply && fp != null) D.Prisoners.Remove(fp);
                    return Loc.T("fx.freeprisoner");
                case "cand": if (apply) AddCandidate(); return Loc.T("fx.cand");
                case "fire":
                    var cf = pe.Councillor != null ? CouncillorById(pe.Councillor) : null;
                    // Seated(false) also releases a councillor who came from the player's crew.
                    if (apply && cf != null) { D.Council.Remove(cf); Seated(cf, false); }
                    return Loc.T("fx.fire") + " " + cf?.Name;
                case "hitmen":
                    // Hitmen start only when they are not already active.
                    if (apply && !gw.Hitmen.Active) gw.Hitmen.Start();
                    return Loc.T("fx.hitmen");
            }
            return "";
        }
    }
}

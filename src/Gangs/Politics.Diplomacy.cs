/*
 * Player-driven diplomacy with other gangs. Options builds the full list of offers for one gang,
 * each with a resource cost, an acceptance chance from Accept and a blocking reason. Act rebuilds
 * Options and refuses with that reason if one is set; otherwise it records the cooldown, pays the
 * cost, rolls the chance and applies the action's effect. Accept scores rolled actions from the
 * gang's opinion of the player, the resource edge, authority, the envoy's skill and the leader's
 * traits, clamped to 5–95. A gang under a "hook" effect accepts any rolled action outright, and
 * the hook is spent on use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using StreetsOfLS.Core;
using StreetsOfLS.Ui;

namespace StreetsOfLS.Gangs
{
    public partial class Politics
    {
        /// <summary>
        /// Total resources over every district the gang holds, as Map counts them; the strength
        /// comparisons below and the cost checks in Options all go through it.
        /// </summary>
        private int TotalOf(string g) { return Map.TotalResources(g, S); }

        // Перевес игрока по ресурсам: от -40 до 40.
        private int StrengthEdge(string g)
        {
            // Scales the resource gap by the combined total, so the edge is relative: mine 60 and
            // theirs 20 give 40·50/80 = 25, while mine 100 against 0 gives 50 and is capped at 40.
            int mine = TotalOf(Mine), theirs = TotalOf(g);
            // Both totals at zero would divide by zero, so an empty match-up counts as even.
            if (mine + theirs <= 0) return 0;
            return Math.Max(-40, Math.Min(40, (int)((mine - theirs) * 50f / (mine + theirs))));
        }

        /// <summary>
        /// Authority lowers costs linearly, by at most half since authority stays within 0–100: a
        /// cost of 20 at authority 50 becomes round(20·0.75) = 15, and the result is never
        /// negative.
        /// </summary>
        private int Discount(int cost) { return Math.Max(0, (int)Math.Round(cost * (1f - D.Authority / 200f))); }

        /// <summary>The tribute and vassal pacts in which the player pays g: what "cancel" ends.</summary>
        private IEnumerable<Pact> PaidTo(string g) => D.Pacts.Where(p => p.A == Mine && p.B == g && (p.Kind == "tribute" || p.Kind == "vassal"));

        /// <summary>
        /// Seconds still to wait before the same action may be used on this gang again, read from
        /// DiploLast under the key "gang|action" that Act writes.
        /// </summary>
        private float DiploCooldownLeft(string g, string action)
        {
            float last;
            if (!D.DiploLast.TryGetValue(g + "|" + action, out last)) return 0;
            // With a 5-minute cooldown, a last use at 1000 and Now at 1100, 1000 + 300 − 1100 =
            // 200 seconds remain.
            return Math.Max(0, last + S.DiploCooldownMinutes * 60f - Now);
        }

        // Свой район у границы с бандой и её район у нашей границы.
        private ValueTuple<int, int> SwapPair(string g)
        {
            // Picks the districts for a swap: their district touching the most of ours, and our
            // district touching the most of theirs, with ties going to our poorest.
            var mine = Map.DistrictsOf(Mine, S);
            var theirs = Map.DistrictsOf(g, S).Where(d => Map.Neighbours(d).Any(n => Map.DistrictOwner(n) == Mine))
                .OrderByDescending(d => Map.Neighbours(d).Count(n => Map.DistrictOwner(n) == Mine)).ToList();
            var ours = mine.Where(d => Map.Neighbours(d).Any(n => Map.DistrictOwner(n) == g))
                .OrderByDescending(d => Map.Neighbours(d).Count(n => Map.DistrictOwner(n) == g)).ThenBy(Map.Resources).ToList();
            // (0, 0) stands for "no pair", and callers test Item1 == 0; a pair needs a shared
            // border and at least two districts on the player's side.
            if (theirs.Count == 0 || ours.Count == 0 || mine.Count < 2) return ValueTuple.Create(0, 0);
            return ValueTuple.Create(ours[0], theirs[0]);
        }

        /// <summary>
        /// Target for a joint attack: a living gang with districts, other than the ally and the
        /// player, that the ally is not at peace with. It picks the one the ally and the player
        /// together like least, or null when none qualifies.
        /// </summary>
        private string JointTarget(string ally)
        {
            return S.Gangs.Where(x => x.Id != ally && x.Id != Mine && !x.Eliminated && Map.DistrictsOf(x.Id, S).Count > 0 && !AtPeace(ally, x.Id))
                .OrderBy(x => Opinion(ally, x.Id) + Opinion(Mine, x.Id)).Select(x => x.Id).FirstOrDefault();
        }

        /// <summary>
        /// A third gang the player holds a live intel effect on, which can be sold to g; the first
        /// match in gang order, or null.
        /// </summary>
        private string InfoToSell(string g)
        {
            return S.Gangs.Where(x => x.Id != g && x.Id != Mine && !x.Eliminated && HasEffect(x.Id, "intel"))
                .Select(x => x.Id).FirstOrDefault();
        }

        // Как AI оценивает предложение.
        private int Accept(string g, string action)
        {
            // The values returned are acceptance percentages; op is g's opinion of the player and
            // edge is the player's resource edge over g.
            int op = Opinion(g, Mine), edge = StrengthEdge(g);
            // Authority 100 adds up to 25 points; the envoy's council skill adds three points per
            // level.
            float authorityBonus = Authority / 4f;
            float skill = CouncilSkill("envoy") * 3;
            switch (action)
            {
                case "truce":
                    // With opinion 20, edge 10, authority 40 and no envoy: 25 + 10 + 6 + 10 = 51
                    // before traits, and a coward leader lifts it to 76.
                    float tr = 25 + op / 2f + edge * 0.6f + authorityBonus + skill;
                    if (HasTrait(g, "coward")) tr += 25;
                    if (HasTrait(g, "hothead")) tr -= 30;
                    if (HasTrait(g, "merciful")) tr += 15;
                    if (HasTrait(g, "diplomat")) tr += 15;
                    if (HasTrait(g, "proud") || HasTrait(g, "bold")) tr -= 10;
                    return Math.Max(5, Math.Min(95, (int)Math.Round(tr)));
                case "nap":
                    float nap = 35 + op / 2f + edge * 0.3f + authorityBonus + skill;
                    if (HasTrait(g, "coward") || HasTrait(g, "diplomat")) nap += 12;
                    if (HasTrait(g, "hothead") || HasTrait(g, "ambitious")) nap -= 15;
                    if (HasTrait(g, "oldschool")) nap += 10;
                    return Math.Max(5, Math.Min(95, (int)Math.Round(nap)));
                case "alliance":
                    // Only the opinion above the alliance threshold counts; at exactly the
                    // threshold the base is 20 plus authority and envoy.
                    float al = 20 + (op - S.AllianceOpinion) + authorityBonus + skill;
                    if (HasTrait(g, "diplomat")) al += 15;
                    if (HasTrait(g, "honest")) al += 10;
                    if (HasTrait(g, "paranoid")) al -= 25;
                    return Math.Max(5, Math.Min(95, (int)Math.Round(al)));
                case "joint":
                    float jo = 30 + op / 2f + skill;
                    if (HasTrait(g, "hothead")) jo += 20;
                    if (HasTrait(g, "bold")) jo += 15;
                    if (HasTrait(g, "coward")) jo -= 25;
                    if (HasTrait(g, "lazy")) jo -= 15;
                    return Math.Max(5, Math.Min(95, (int)Math.Round(jo)));
                case "borrow":
                    float bo = 45 + op / 2f + skill;
                    if (HasTrait(g, "generous")) bo += 20;
                    if (HasTrait(g, "greedy")) bo -= 10;
                    if (HasTrait(g, "coward")) bo -= 15;
                    return Math.Max(5, Math.Min(95, (int)Math.Round(bo)));
                case "demand":
                    // Tribute demands rest almost wholly on strength: edge 20 with authority 40
                    // gives 30 + 5 = 35, while an even match at the same authority scores 5 unless
                    // traits lift it.
                    float de = edge * 1.5f + authorityBonus / 2f;
                    if (HasTrait(g, "coward")) de += 25;
                    if (HasTrait(g, "calculating") && edge > 0) de += 10;
                    if (HasTrait(g, "proud")) de -= 35;
                    if (HasTrait(g, "hothead")) de -= 20;
                    return Math.Max(5, Math.Min(95, (int)Math.Round(de)));
                case "vassal":
                    // The player offers to serve g, so a weaker player scores higher: edge −30 and
                    // opinion 30 give 40 + 30 + 10 = 80.
                    float va = 40 - edge + op / 3f;
                    if (HasTrait(g, "greedy")) va += 10;
                    if (HasTrait(g, "ambitious")) va += 10;
                    return Math.Max(5, Math.Min(95, (int)Math.Round(va)));
                case "liege":
                    // The player asks g to become its vassal: edge 30, opinion 0 and authority 40
                    // give −15 + 45 + 5 = 35.
                    float li = -15 + edge * 1.5f + op / 3f + authorityBonus / 2f;
                    if (HasTrait(g, "coward")) li += 25;
                    if (HasTrait(g, "proud")) li -= 40;
                    if (HasTrait(g, "ambitious")) li -= 20;
                    return Math.Max(5, Math.Min(95, (int)Math.Round(li)));
                case "swap":
                    // Derives the same pair Options shows, so the chance matches the districts on
                    // the label.
                    var pair = SwapPair(g);
                    int give = pair.Item1, take = pair.Item2;
                    // Only a richer district on their side costs points: if theirs holds 20 more
                    // resources than ours, the chance drops by 10.
                    float sw = 15 + op / 2f + skill - Math.Max(0, Map.Resources(take) - Map.Resources(give)) / 2f;
                    if (HasTrait(g, "diplomat")) sw += 10;
                    if (HasTrait(g, "proud")) sw -= 10;
                    return Math.Max(5, Math.Min(95, (int)Math.Round(sw)));
                case "business":
                    float bu = 15 + op / 2f + skill;
                    if (HasTrait(g, "greedy")) bu += 20;
                    if (HasTrait(g, "generous")) bu += 10;
                    if (HasTrait(g, "paranoid")) bu -= 15;
                    return Math.Max(5, Math.Min(95, (int)Math.Round(bu)));
                case "sellinfo":
                    float si = 40 + op / 3f;
                    if (HasTrait(g, "paranoid") || HasTrait(g, "schemer")) si += 15;
                    if (HasTrait(g, "oldschool")) si -= 20;
                    return Math.Max(5, Math.Min(95, (int)Math.Round(si)));
            }
            // −1 marks the actions that are not rolled (pay, bribe, ransom, vendetta, betray,
            // cancel); Options keeps the −1 and Act treats it as automatic success.
            return -1;
        }

        /// <summary>
        /// Lists every diplomatic action for gang g in a fixed order, blocked ones included with
        /// Why set; an empty list means g is unknown or is the player's own gang.
        /// </summary>
        public List<DiploOption> Options(string g)
        {
            var list = new List<DiploOption>();
            var t = S.Find(g);
            if (t == null || g == Mine) return list;
            // A reason shared by all options (no gang chosen yet, or g wiped out or without
            // districts) that overrides each action's own reason.
            string common = !HasGang ? Loc.T("gw.pickgang") : t.Eliminated || Map.DistrictsOf(g, S).Count == 0 ? Loc.T("dip.gone") : null;
            // Without a gang the player's resources count as zero.
            int myRes = HasGang ? TotalOf(Mine) : 0;
            bool ven = PactOf(Mine, g, "vendetta") != null;
            bool allied = PactOf(Mine, g, "alliance") != null;
            // Peace in either direction counts, since tribute brings peace only for its receiver.
            bool peaceful = AtPeace(Mine, g) || AtPeace(g, Mine);
            // Builds one option, appends it to the list and returns it; reasons are checked in
            // order: shared reason, the action's own reason, lack of resources, then cooldown.
            DiploOption o(string id, int cost, string why, bool hostile = false, string extra = null)
            {
                // A gang under a hook accepts every rolled action at 100%, while unrolled actions
                // keep their −1.
                int chance = Accept(g, id);
                // Who is on a hook has no choice in any action that is rolled.
                var d = new DiploOption { Id = id, Cost = cost, Hostile = hostile, Chance = chance >= 0 && HasEffect(g, "hook") ? 100 : chance };
                d.Why = common ?? why;
                if (d.Why == null && cost > 0 && myRes < cost) d.Why = Loc.T("dip.nores");
                if (d.Why == null)
                {
                    float cd = DiploCooldownLeft(g, id);
                    // The remaining cooldown is shown rounded up to whole minutes: 200 seconds
                    // become 4.
                    if (cd > 0) d.Why = Loc.T("act.cooldown") + " " + Math.Ceiling(cd / 60f) + " " + Loc.T("set.min");
                }
                d.Label = Loc.T("dip." + id) + (extra != null ? " " + extra : "");
                list.Add(d);
                return d;
            }
            // In each reason chain the first matching condition wins, so a vendetta hides the
            // "already" message.
            o("truce", Discount(S.TruceCost), ven ? Loc.T("dip.vendetta") : PactOf(Mine, g, "truce") != null || allied ? Loc.T("dip.already") : null);
            o("nap", Discount(S.PactCost), ven ? Loc.T("dip.vendetta") : !Borders(Mine, g) ? Loc.T("dip.noborder") : PactOf(Mine, g, "nap") != null || allied ? Loc.T("dip.already") : null);
            // Alliances cost nothing but need both g's opinion and the player's authority to reach
            // their thresholds.
            o("alliance", 0, allied ? Loc.T("dip.already") : ven ? Loc.T("dip.vendetta")
                : Opinion(g, Mine) < S.AllianceOpinion ? Loc.T("dip.needop") + " " + S.AllianceOpinion
                : Authority < S.AllianceAuthority ? Loc.T("dip.needauth") + " " + S.AllianceAuthority : null);
            // A joint attack needs an ally and a target, and the target's name is appended to the
            // label.
            string joint = allied ? JointTarget(g) : null;
            o("joint", Discount(10), !allied ? Loc.T("dip.allyonly") : joint == null ? Loc.T("dip.notarget") : null,
                false, joint != null ? "— " + S.Find(joint)?.Name : null);
            // Borrowing fighters needs an ally and a current engaged war in which the player is
            // attacker or defender.
            var engaged = gw.Wars.Engaged; bool inWar = engaged != null && (engaged.Attacker == Mine || engaged.Defender == Mine);
            o("borrow", Discount(5), !allied ? Loc.T("dip.allyonly") : !inWar ? Loc.T("dip.inwaronly") : null);
            bool tribToMe = D.Pacts.Any(p => p.Kind == "tribute" && p.A == g && p.B == Mine);
            bool payingMe = D.Pacts.Any(p => p.Kind == "tribute" && p.A == Mine && p.B == g);
            bool im = PactOf(Mine, g, "vassal") != null;
            // Demanding tribute needs a positive edge; a vassal offer needs a negative edge and a
            // liege demand an edge above 10.
            o("demand", 0, tribToMe ? Loc.T("dip.already") : StrengthEdge(g) <= 0 ? Loc.T("dip.weaker") : null, true);
            o("pay", 0, payingMe ? Loc.T("dip.already") : ven ? Loc.T("dip.vendetta") : null);
            o("vassal", 0, im ? Loc.T("dip.already") : StrengthEdge(g) >= 0 ? Loc.T("dip.notstronger") : ven ? Loc.T("dip.vendetta") : null);
            o("liege", 0, im ? Loc.T("dip.already") : StrengthEdge(g) <= 10 ? Loc.T("dip.weaker") : ven ? Loc.T("dip.vendetta") : null);
            // Bribes are not discounted and have no reason of their own, so only resources and
            // cooldown can block them.
            o("bribe", S.BribeCost, null);
            var pair = HasGang ? SwapPair(g) : ValueTuple.Create(0, 0);
            o("swap", 0, pair.Item1 == 0 ? Loc.T("dip.noswap") : null, false, pair.Item1 != 0 ? "(" + Map.AreaName(pair.Item1) + " > " + Map.AreaName(pair.Item2) + ")" : null);
            o("business", Discount(5), PactOf(Mine, g, "business") != null ? Loc.T("dip.already") : ven ? Loc.T("dip.vendetta") : null);
            string about = InfoToSell(g);
            o("sellinfo", 0, about == null ? Loc.T("dip.noinfo") : null, false, about != null ? "— " + S.Find(about)?.Name : null);
            // Ransom needs a prisoner taken from g; Act relies on this check.
            o("ransom", 0, !D.Prisoners.Any(p => p.Gang == g) ? Loc.T("dip.noprisoner") : null);
            // A vendetta can't be declared while any peace holds between the two.
            o("vendetta", 0, ven ? Loc.T("dip.already") : peaceful ? Loc.T("dip.peacefirst") : null, true);
            o("betray", 0, !allied ? Loc.T("dip.allyonly") : null, true);
            o("cancel", 0, !PaidTo(g).Any() ? Loc.T("dip.nothingtocancel") : null, true);
            return list;
        }

        /// <summary>
        /// Carries out one action picked from Options. Returns the blocking reason if the action is
        /// unavailable, null for an unknown action or gang, otherwise the result message that is
        /// also toasted and chronicled.
        /// </summary>
        public string Act(string g, string action)
        {
            // Options is rebuilt here, so state that changed since the menu was drawn is honoured.
            var opt = Options(g).FirstOrDefault(o => o.Id == action);
            var t = S.Find(g);
            if (opt == null || t == null || opt.Why != null) return opt == null ? null : opt.Why;
            // Cooldown and cost are both taken before the roll, so a refusal still uses them up.
            D.DiploLast[g + "|" + action] = Now;
            if (opt.Cost > 0) Map.SpendResources(Mine, opt.Cost, S);
            // A negative chance means the action is not rolled and always goes through.
            bool ok = opt.Chance < 0 || rnd.Next(100) < opt.Chance;
            // The hook is spent only on rolled actions; unrolled ones leave it in place.
            bool used = HasEffect(g, "hook") && opt.Chance >= 0;
            if (used) D.Effects.RemoveAll(e => e.Gang == g && e.Kind == "hook");
            string msg;
            switch (action)
            {
                case "truce":
                    if (ok) { AddPact("truce", Mine, g, S.TruceMinutes); Stats.Add("pacts", 1); msg = Loc.T("dip.truce.ok") + " " + S.TruceMinutes.ToString("0") + " " + Loc.T("set.min"); }
                    else msg = Loc.T("dip.refused");
                    break;
                case "nap":
                    if (ok) { AddPact("nap", Mine, g, S.PactMinutes); Stats.Add("pacts", 1); msg = Loc.T("dip.nap.ok") + " " + S.PactMinutes.ToString("0") + " " + Loc.T("set.min"); }
                    else msg = Loc.T("dip.refused");
                    break;
                case "alliance":
                    // A refused alliance leaves a −5 grudge that fades at 5 per hour.
                    if (ok) { AddPact("alliance", Mine, g, 0); AddAuthority(3); Stats.Add("pacts", 1); Stats.Add("alliances", 1); msg = Loc.T("dip.alliance.ok"); }
                    else { msg = Loc.T("dip.refused"); AddOpinion(g, Mine, "op.refusedally", -5, 5); }
                    break;
                case "joint":
                {
                    string target = JointTarget(g);
                    if (!ok || target == null) { msg = Loc.T("dip.refused"); break; }
                    // g starts the war against the target, and the message reports whether
                    // StartWar agreed.
                    msg = gw.Wars.StartWar(g, target) ? Loc.T("dip.joint.ok") + " " + S.Find(target)?.Name : Loc.T("dip.joint.fail");
                    break;
                }
                case "borrow":
                {
                    var engaged = gw.Wars.Engaged;
                    // The engaged war may have ended between Options and this call, so it is
                    // checked again.
                    if (!ok || engaged == null) { msg = Loc.T("dip.refused"); break; }
                    string enemy = engaged.Attacker == Mine ? engaged.Defender : engaged.Attacker;
                    // Sends six of g's fighters to the contested district's zones, set against the
                    // player's enemy in that war.
                    gw.Ai.StartSquad(g, Map.DistrictZones(engaged.District), 6, false, enemy);
                    msg = Loc.T("dip.borrow.ok");
                    break;
                }
                case "demand":
                    // On refusal g gets a 60-minute "cb" effect, which raises the base authority
                    // the player earns for taking one of g's districts from 3 to 6.
                    if (ok) { AddPact("tribute", g, Mine, 0, S.TributeAmount); AddAuthority(4); msg = Loc.T("dip.demand.ok") + " " + S.TributeAmount; }
                    else { AddOpinion(g, Mine, "op.demanded", -15, 3); AddEffect(g, "cb", 60); msg = Loc.T("dip.demand.no"); }
                    break;
                case "pay":
                    // Not rolled: the player always starts paying tribute to g.
                    AddPact("tribute", Mine, g, 0, S.TributeAmount);
                    msg = Loc.T("dip.pay.ok") + " " + S.TributeAmount;
                    break;
                case "vassal":
                    // The player becomes g's vassal and loses authority; OnResourceTick then moves
                    // a share of income to g.
                    if (ok) { AddPact("vassal", Mine, g, 0); AddAuthority(-5); msg = Loc.T("dip.vassal.ok") + " " + S.VassalShare + "%"; }
                    else msg = Loc.T("dip.refused");
                    break;
                case "liege":
                    if (ok) { AddPact("vassal", g, Mine, 0); AddAuthority(6); msg = Loc.T("dip.liege.ok"); }
                    else { msg = Loc.T("dip.refused"); AddOpinion(g, Mine, "op.demanded", -10, 3); }
                    break;
                case "bribe":
                {
                    // Greedy leaders take bribes at 1.5×, honest or old-school ones at 0.5×: a
                    // base of 20 gives 30 or 10.
                    float v = S.BribeOpinion * (HasTrait(g, "greedy") ? 1.5f : HasTrait(g, "honest") || HasTrait(g, "oldschool") ? 0.5f : 1);
                    AddOpinion(g, Mine, "op.gifts", v, 3);
                    msg = Loc.T("dip.bribe.ok") + " +" + v.ToString("0");
                    break;
                }
                case "swap":
                {
                    var pair = SwapPair(g);
                    if (!ok || pair.Item1 == 0) { msg = Loc.T("dip.refused"); break; }
                    // quietOwnership makes OnOwnerChanged ignore both transfers, so the swap is
                    // not scored as a capture, a loss or a broken word; OnTerritoryChanged then
                    // runs once for both.
                    quietOwnership = true;
                    try { gw.Ai.ReleaseDistrict(pair.Item1); gw.Ai.ReleaseDistrict(pair.Item2); Map.SetDistrictOwner(pair.Item1, g); Map.SetDistrictOwner(pair.Item2, Mine); }
                    finally { quietOwnership = false; }
                    gw.OnTerritoryChanged();
                    msg = Loc.T("dip.swap.ok") + " " + Map.AreaName(pair.Item2);
                    break;
                }
                case "business":
                {
                    if (!ok) { msg = Loc.T("dip.refused"); break; }
                    var pair = SwapPair(g);
                    int a = pair.Item1, b = pair.Item2;
                    // Without a border pair the first district of each side is used; the pact
                    // stores both, and Expire closes it once either changes owner.
                    if (a == 0) { a = Map.DistrictsOf(Mine, S).FirstOrDefault(); b = Map.DistrictsOf(g, S).FirstOrDefault(); }
                    var p = AddPact("business", Mine, g, 0);
                    p.DistrictA = a; p.DistrictB = b;
                    msg = Loc.T("dip.business.ok") + " +" + S.BusinessIncome;
                    break;
                }
                case "sellinfo":
                {
                    string about = InfoToSell(g);
                    if (!ok || about == null) { msg = Loc.T("dip.refused"); break; }
                    // The player receives whatever GiveResources reports granting, up to 10.
                    int got = Map.GiveResources(Mine, 10, S);
                    AddOpinion(g, Mine, "op.usefulinfo", 5, 3);
                    // Puts a 30-minute intel effect on g and removes the intel effects filed under
                    // the sold gang, so the same information can't be sold twice.
                    AddEffect(g, "intel", 30);
                    D.Effects.RemoveAll(e => e.Gang == about && e.Kind == "intel");
                    // 30% of the time the sold-out gang finds out and resents it.
                    if (rnd.Next(100) < 30) AddOpinion(about, Mine, "op.soldout", -20, 3);
                    msg = "+" + got + " " + Loc.T("eco.res");
                    break;
                }
                case "ransom":
                {
                    // Options has already confirmed that a prisoner of g exists; the first one
                    // held is released.
                    var pr = D.Prisoners.First(x => x.Gang == g); D.Prisoners.Remove(pr);
                    // Only what could actually be drained from g, at most 12, reaches the player.
                    int got = Map.DrainResources(g, 12, S);
                    Map.GiveResources(Mine, got, S);
                    AddOpinion(g, Mine, "op.ransom", 10, 3);
                    msg = pr.Name + ": +" + got + " " + Loc.T("eco.res");
                    break;
                }
                case "vendetta":
                    AddPact("vendetta", Mine, g, 0); Stats.Add("vendettas", 1);
                    AddAuthority(2); AddOpinion(g, Mine, "op.vendetta", -20, 1);
                    msg = Loc.T("dip.vendetta.ok");
                    break;
                case "betray":
                    // BreakWord drops every non-vendetta pact with g and costs authority before
                    // the war starts.
                    BreakWord(Mine, g);
                    msg = gw.Wars.StartWar(Mine, g) ? Loc.T("dip.betray.ok") : Loc.T("dip.betray.nowar");
                    break;
                case "cancel":
                    // Copied with ToList because pacts are removed while iterating.
                    foreach (var p in PaidTo(g).ToList()) D.Pacts.Remove(p);
                    AddOpinion(g, Mine, "op.stoppedpaying", -25, 3);
                    msg = Loc.T("dip.cancel.ok");
                    break;
                default:
                    return null;
            }
            // The note about the spent hook follows the action's own message.
            if (used) msg += "  (" + Loc.T("dip.hookused") + ")";
            Chronicle(Loc.T("dip." + action) + ": " + t.Name + " — " + msg, t.Color);
            Dirty();
            Toast.Show(Loc.T("dip." + action), t.Name, Col.Rgb(t.Color), msg);
            return msg;
        }
    }
}

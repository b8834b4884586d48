/*
 * Builds the balance-settings list as BalanceRow entries, each either a section header from Sec or
 * an editable integer row from Num with a localization key, an inclusive range, a unit label and a
 * getter/setter pair bound to the game's Settings object. The fixed rows are written out section
 * by section. Then more rows are generated from the building and gang power definition tables, and
 * their getters fall back to the definition's default until an override is stored in a Settings
 * dictionary. Setters keep related values consistent and convert between the shown integer and the
 * stored unit. Each call returns a new list.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using StreetsOfLS.Core;
using StreetsOfLS.Gangs;

namespace StreetsOfLS.Ui
{
    /// <summary>The focused menu.</summary>
    public partial class Menu
    {
        /// <summary>All balance values, grouped by section; <c>Get</c>/<c>Set</c> bind the live setting.</summary>
        private List<BalanceRow> BalanceRows()
        {
            // Every getter and setter closure captures this local, not gw. Rows therefore read and
            // write the Settings object that was current when BalanceRows ran. If gw.S is later
            // replaced, the list must be rebuilt to bind to the new object.
            Settings s = gw.S;
            // min here is the localized "minutes" unit label and sec the "seconds" label, reused
            // by many rows. Neither is a minimum value. Row bounds are the two numbers passed to
            // Num.
            string sec = Loc.T("hud.sec"), min = Loc.T("set.min");
            // Num takes key, lowest value, highest value, unit, getter and setter. Paired min/max
            // settings are kept ordered by their setters: raising a minimum lifts its maximum, and
            // lowering a maximum drops its minimum. For example, with RaidMin 3 and RaidMax 5,
            // setting RaidMin to 8 also makes RaidMax 8. Zone sizes keep ZoneMax at least twice
            // ZoneMin: with ZoneMin 20 and ZoneMax 60, setting ZoneMin to 50 gives ZoneMax max(60,
            // 100) = 100. Fraction settings are shown as rounded percents, so WarChance 0.35 shows
            // 35 and storing 35 writes 0.35f. The OwnTurfWantedDelay setter stores at least 1, so
            // choosing 0 saves 1. Scaled rows divide on read with integer division, so
            // CrewLifePrice 15500 shows 15 and setting 15 stores 15000.
            var sections = new List<BalanceRow>
            {
                Sec("set.sec.layout"),
                Num("set.zonemin", 20, 200, "m", () => (int)s.ZoneMin,
                    v => Layout(() => { s.ZoneMin = v; s.ZoneMax = Math.Max(s.ZoneMax, v * 2f); })),
                Num("set.zonemax", 60, 600, "m", () => (int)s.ZoneMax,
                    v => Layout(() => { s.ZoneMax = Math.Max(v, s.ZoneMin * 2f); })),
                Num("set.districtsize", 150, 1000, "m", () => s.DistrictSize,
                    v => Layout(() => s.DistrictSize = v)),
                Num("set.spawnfar", 40, 250, "m", () => s.SpawnFarthest, v => s.SpawnFarthest = v),
                Num("set.patrols", 0, 4, "", () => s.PatrolCars, v => s.PatrolCars = v),

                Sec("set.sec.streets"),
                Num("set.notice", 3, 60, sec, () => (int)s.NoticeSeconds, v => s.NoticeSeconds = v),
                Num("set.fire", 5, 120, sec, () => (int)s.FireSeconds, v => s.FireSeconds = v),
                Num("set.return", 10, 120, sec, () => (int)s.ReturnSeconds, v => s.ReturnSeconds = v),
                Num("set.cops", 0, 180, sec, () => (int)s.OwnTurfWantedDelay, v => s.OwnTurfWantedDelay = Math.Max(1, v)),
                Num("set.crew", 1, 20, "", () => s.MaxCompanions, v => s.MaxCompanions = v),
                Num("set.hangouts", 0, 4, "", () => s.HangoutsMax, v => s.HangoutsMax = v),
                Num("set.streetcrime", 0, 100, "%", () => s.StreetCrimeChance, v => s.StreetCrimeChance = v),
                Num("set.raidchance", 0, 100, "%", () => s.PoliceRaidChance, v => s.PoliceRaidChance = v),
                Num("set.raidresist", 0, 100, "%", () => s.RaidResistChance, v => s.RaidResistChance = v),
                Num("set.mkprice", 50, 300, "%", () => s.MarketPricePct, v => s.MarketPricePct = v),
                Num("set.mksell", 10, 100, "%", () => s.MarketSellPct, v => s.MarketSellPct = v),
                Num("set.combatdrop", 0, 100, "%", () => s.CombatDropPct, v => s.CombatDropPct = v),
                Num("set.shipint", 5, 120, min, () => s.ShipIntervalMinutes, v => s.ShipIntervalMinutes = v),
                Num("set.shipchance", 0, 100, "%", () => s.ShipChance, v => s.ShipChance = v),

                Sec("set.sec.wars"),
                Num("set.warint", 1, 60, min, () => (int)s.WarIntervalMinutes, v => s.WarIntervalMinutes = v),
                Num("set.warchance", 0, 100, "%", () => (int)Math.Round(s.WarChance * 100), v => s.WarChance = v / 100f),
                Num("set.warlen", 1, 30, min, () => (int)s.WarMinutes, v => s.WarMinutes = v),
                Num("set.fighterseasy", 5, 100, "", () => s.FightersEasy, v => s.FightersEasy = v),
                Num("set.fightersnormal", 5, 100, "", () => s.FightersNormal, v => s.FightersNormal = v),
                Num("set.fightershard", 5, 100, "", () => s.FightersHard, v => s.FightersHard = v),
                Num("set.raidmin", 1, 40, "", () => s.RaidMin, v => { s.RaidMin = v; s.RaidMax = Math.Max(s.RaidMax, v); }),
                Num("set.raidmax", 1, 40, "", () => s.RaidMax, v => { s.RaidMax = v; s.RaidMin = Math.Min(s.RaidMin, v); }),
                Num("set.respawn", 1, 120, min, () => (int)s.RespawnMinutes, v => s.RespawnMinutes = v),
                Num("set.possesshp", 200, 1000, "", () => s.PossessHealth, v => s.PossessHealth = v),

                Sec("set.sec.neutral"),
                Num("set.capture", 10, 300, sec, () => (int)s.NeutralCaptureSeconds, v => s.NeutralCaptureSeconds = v),
                Num("set.invasion", 0, 100, "%", () => (int)Math.Round(s.InvasionChance * 100), v => s.InvasionChance = v / 100f),

                Sec("set.sec.resources"),
                Num("set.restick", 5, 180, min, () => (int)s.ResourceTickMinutes, v => s.ResourceTickMinutes = v),
                Num("set.resgrowmin", 0, 30, "", () => s.ResourceGrowMin, v => { s.ResourceGrowMin = v; s.ResourceGrowMax = Math.Max(s.ResourceGrowMax, v); }),
                Num("set.resgrowmax", 0, 30, "", () => s.ResourceGrowMax, v => { s.ResourceGrowMax = v; s.ResourceGrowMin = Math.Min(s.ResourceGrowMin, v); }),
                Num("set.resloss", 0, 30, "", () => s.ResourceLossMax, v => s.ResourceLossMax = v),
                Num("set.resgrowchance", 0, 100, "%", () => (int)Math.Round(s.ResourceGrowChance * 100), v => s.ResourceGrowChance = v / 100f),
                Num("set.ownincmin", 0, 20, "", () => s.OwnIncomeMin, v => { s.OwnIncomeMin = v; s.OwnIncomeMax = Math.Max(s.OwnIncomeMax, v); }),
                Num("set.ownincmax", 0, 20, "", () => s.OwnIncomeMax, v => { s.OwnIncomeMax = v; s.OwnIncomeMin = Math.Min(s.OwnIncomeMin, v); }),
                Num("set.slowabove", 0, 100, "", () => s.SlowGrowAbove, v => s.SlowGrowAbove = v),
                Num("set.slowmin", 0, 20, "", () => s.SlowGrowMin, v => { s.SlowGrowMin = v; s.SlowGrowMax = Math.Max(s.SlowGrowMax, v); }),
                Num("set.slowmax", 0, 20, "", () => s.SlowGrowMax, v => { s.SlowGrowMax = v; s.SlowGrowMin = Math.Min(s.SlowGrowMin, v); }),
                Num("set.killdrain", 0, 500, "/100", () => s.KillDrainX100, v => s.KillDrainX100 = v),
                Num("set.vans", 0, 2, "", () => s.VansPerDistrict, v => s.VansPerDistrict = v),
                Num("set.vanrespawn", 1, 120, min, () => (int)s.VanRespawnMinutes, v => s.VanRespawnMinutes = v),

                Sec("set.sec.expansion"),
                Num("set.neutralcost", 0, 100, "", () => s.NeutralCost, v => s.NeutralCost = v),
                Num("set.attackcost", 0, 100, "", () => s.AttackCost, v => s.AttackCost = v),
                Num("set.expint", 1, 120, min, () => (int)s.ExpansionIntervalMinutes, v => s.ExpansionIntervalMinutes = v),
                Num("set.expchance", 0, 100, "%", () => (int)Math.Round(s.ExpansionChance * 100), v => s.ExpansionChance = v / 100f),

                Sec("set.sec.actions"),
                Num("set.actcd", 1, 120, min, () => (int)s.ActionCooldownMinutes, v => s.ActionCooldownMinutes = v),
                Num("set.brawlside", 5, 30, "", () => s.BrawlSide, v => s.BrawlSide = v),
                Num("set.brawlhp", 0, 200, "%", () => s.BrawlHpBonus, v => s.BrawlHpBonus = v),
                Num("set.brawlreward", 0, 100, "", () => s.BrawlReward, v => s.BrawlReward = v),
                Num("set.brawlmin", 1, 30, min, () => s.BrawlMinutes, v => s.BrawlMinutes = v),
                Num("set.negchance", 0, 100, "%", () => s.NegotiationChance, v => s.NegotiationChance = v),
                Num("set.negreward", 0, 50, "", () => s.NegotiationReward, v => s.NegotiationReward = v),
                Num("set.raidenemies", 5, 60, "", () => s.RaidEnemies, v => s.RaidEnemies = v),
                Num("set.raidreward", 0, 100, "", () => s.RaidReward, v => s.RaidReward = v),
                Num("set.carmin", 1, 10, min, () => (int)s.CarMinutes, v => s.CarMinutes = v),
                Num("set.carreward", 0, 50, "", () => s.CarReward, v => s.CarReward = v),
                Num("set.carpenalty", 0, 50, "", () => s.CarPenalty, v => s.CarPenalty = v),
                Num("set.dealtarget", 1, 20, "", () => s.DealTarget, v => s.DealTarget = v),
                Num("set.dealrisk", 0, 100, "%", () => s.DealRisk, v => s.DealRisk = v),
                Num("set.dealmin", 1, 30, min, () => (int)s.DealMinutes, v => s.DealMinutes = v),
                Num("set.dealdrain", 0, 100, "", () => s.DealDrain, v => s.DealDrain = v),
                Num("set.dealreward", 0, 100, "", () => s.DealReward, v => s.DealReward = v),

                Sec("set.sec.hit"),
                Num("set.hitint", 1, 120, min, () => (int)s.HitIntervalMinutes, v => s.HitIntervalMinutes = v),
                Num("set.hitchance", 0, 100, "%", () => s.HitChance, v => s.HitChance = v),
                Num("set.hitcars", 1, 5, "", () => s.HitCarsMax, v => s.HitCarsMax = v),
                Num("set.hitmin", 0, 100, "", () => s.HitRewardMin, v => { s.HitRewardMin = v; s.HitRewardMax = Math.Max(s.HitRewardMax, v); }),
                Num("set.hitmax", 0, 100, "", () => s.HitRewardMax, v => { s.HitRewardMax = v; s.HitRewardMin = Math.Min(s.HitRewardMin, v); }),

                Sec("set.sec.politics"),
                Num("set.evint", 1, 60, min, () => (int)s.EventIntervalMinutes, v => s.EventIntervalMinutes = v),
                Num("set.evchance", 0, 100, "%", () => s.EventChance, v => s.EventChance = v),
                Num("set.evexpire", 1, 60, min, () => (int)s.EventExpireMinutes, v => s.EventExpireMinutes = v),
                Num("set.newsgap", 0, 30, min, () => (int)s.NewsGapMinutes, v => s.NewsGapMinutes = v),
                Num("set.opdecay", 0, 300, "%", () => s.OpinionDecay, v => s.OpinionDecay = v),
                Num("set.waropinion", -100, 0, "", () => s.WarOpinion, v => s.WarOpinion = v),
                Num("set.trucecost", 0, 100, "", () => s.TruceCost, v => s.TruceCost = v),
                Num("set.trucemin", 5, 240, min, () => (int)s.TruceMinutes, v => s.TruceMinutes = v),
                Num("set.pactcost", 0, 100, "", () => s.PactCost, v => s.PactCost = v),
                Num("set.pactmin", 5, 480, min, () => (int)s.PactMinutes, v => s.PactMinutes = v),
                Num("set.allyop", 0, 100, "", () => s.AllianceOpinion, v => s.AllianceOpinion = v),
                Num("set.allyauth", 0, 100, "", () => s.AllianceAuthority, v => s.AllianceAuthority = v),
                Num("set.bribecost", 0, 50, "", () => s.BribeCost, v => s.BribeCost = v),
                Num("set.bribeop", 0, 50, "", () => s.BribeOpinion, v => s.BribeOpinion = v),
                Num("set.tribute", 0, 20, "", () => s.TributeAmount, v => s.TributeAmount = v),
                Num("set.vassalshare", 0, 100, "%", () => s.VassalShare, v => s.VassalShare = v),
                Num("set.business", 0, 10, "", () => s.BusinessIncome, v => s.BusinessIncome = v),
                Num("set.vendetta", 0, 500, "/100", () => s.VendettaKillX100, v => s.VendettaKillX100 = v),
                Num("set.diplocd", 0, 60, min, () => (int)s.DiploCooldownMinutes, v => s.DiploCooldownMinutes = v),
                Num("set.schemetime", 20, 300, "%", () => s.SchemeTime, v => s.SchemeTime = v),
                Num("set.schemesucc", -50, 50, "%", () => s.SchemeSuccessBonus, v => s.SchemeSuccessBonus = v),
                Num("set.schemedisc", -50, 50, "%", () => s.SchemeDiscoveryBonus, v => s.SchemeDiscoveryBonus = v),
                Num("set.aischeme", 0, 100, "%", () => s.AiSchemeChance, v => s.AiSchemeChance = v),
                Num("set.aidiplo", 0, 100, "%", () => s.AiDiplomacyChance, v => s.AiDiplomacyChance = v),
                Num("set.friendop", 0, 100, "", () => s.FriendOpinion, v => s.FriendOpinion = v),
                Num("set.aiallies", 1, 4, "", () => s.AiAllianceMax, v => s.AiAllianceMax = v),
                Num("set.coalition", 0, 90, "%", () => s.CoalitionPct, v => s.CoalitionPct = v),
                Num("set.coalstr", 0, 300, "%", () => s.CoalitionStrength, v => s.CoalitionStrength = v),
                Num("set.councilcost", 0, 50, "", () => s.CouncilCost, v => s.CouncilCost = v),
                Num("set.rewardcost", 0, 50, "", () => s.RewardCost, v => s.RewardCost = v),
                Num("set.loydrift", 0, 20, "", () => s.LoyaltyDrift, v => s.LoyaltyDrift = v),
                Num("set.councileff", 0, 300, "%", () => s.CouncilEffect, v => s.CouncilEffect = v),
                Num("set.authgain", 0, 300, "%", () => s.AuthorityGain, v => s.AuthorityGain = v),
                Num("set.assassin", 2, 30, min, () => (int)s.AssassinMinutes, v => s.AssassinMinutes = v),

                Sec("set.sec.powers"),
                Num("set.stashcash", 5, 100, "", () => s.StashCash / 100, v => s.StashCash = v * 100),
                Num("set.drugsmax", 5, 100, "", () => s.DrugsMax, v => s.DrugsMax = v),
                Num("set.squadsize", 1, 6, "", () => s.SquadSize, v => s.SquadSize = v),
                Num("set.squaddelay", 0, 60, sec, () => s.SquadDelay, v => s.SquadDelay = v),
                Num("set.bodyguard", 1, 30, min, () => s.BodyguardMinutes, v => s.BodyguardMinutes = v),
                Num("set.strikedmg", 0, 100, "", () => s.StrikeDamage, v => s.StrikeDamage = v),
                Num("set.strikesalvos", 1, 12, "", () => s.StrikeSalvos, v => s.StrikeSalvos = v),
                Num("set.strikeper", 1, 25, "", () => s.StrikePerSalvo, v => s.StrikePerSalvo = v),
                Num("set.armymin", 1, 5, "", () => s.ArmyMinutes, v => s.ArmyMinutes = v),
                Num("set.armymen", 1, 8, "", () => s.ArmySoldiers, v => s.ArmySoldiers = v),

                Sec("set.sec.crew"),
                Num("set.crewstep", 0, 100, "", () => s.CrewAuthorityStep, v => s.CrewAuthorityStep = v),
                Num("set.crewextra", 0, 10, "", () => s.CrewExtraMax, v => s.CrewExtraMax = v),
                Num("set.crewhosp", 1, 120, min, () => s.CrewHospitalMinutes, v => s.CrewHospitalMinutes = v),
                Num("set.crewlife", 0, 100, "$k", () => s.CrewLifePrice / 1000, v => s.CrewLifePrice = v * 1000),
                Num("set.candrop", 0, 100, "%", () => s.CanDropChance, v => s.CanDropChance = v),
                Num("set.grauth", 0, 50, "/10", () => s.GraffitiAuthorityX10, v => s.GraffitiAuthorityX10 = v),
                Num("set.grcap", 0, 100, "/10", () => s.GraffitiAuthCapX10, v => s.GraffitiAuthCapX10 = v),
                Num("set.canprice", 10, 2000, "$", () => s.SprayCanPrice, v => s.SprayCanPrice = v),

                Sec("set.sec.money"),
                Num("set.income", 0, 100, "$", () => s.IncomePerResource, v => s.IncomePerResource = v),
                Num("set.resprice", 0, 50, "$k", () => s.ResourceBuyPrice / 1000, v => s.ResourceBuyPrice = v * 1000),
                Num("set.crewtrain", 0, 200, "$k", () => s.CrewTrainPrice / 1000, v => s.CrewTrainPrice = v * 1000),
                Num("set.counciltrain", 0, 300, "$k", () => s.CouncilTrainPrice / 1000, v => s.CouncilTrainPrice = v * 1000),

                Sec("set.sec.feds"),
                Num("set.fedinterval", 5, 120, min, () => s.FedIntervalMinutes, v => s.FedIntervalMinutes = v),
                Num("set.fedchance", 0, 100, "%", () => s.FedChance, v => s.FedChance = v),
                Num("set.feddefend", 1, 30, min, () => s.FedDefendMinutes, v => s.FedDefendMinutes = v),
                Num("set.fedretake", 1, 30, min, () => s.FedRetakeMinutes, v => s.FedRetakeMinutes = v),

                Sec("set.sec.buildings"),
                Num("set.maxbld", 1, 8, "", () => s.MaxBuildings, v => s.MaxBuildings = v),
                Num("set.overflow", 0, 100, "%", () => s.OverflowPercent, v => s.OverflowPercent = v),
                Num("set.safehouse", 0, 30, "", () => s.SafehouseFighters, v => s.SafehouseFighters = v),
                Num("set.garage", 0, 100, "%", () => s.GarageBonus, v => s.GarageBonus = v),
                Num("set.lab", 0, 10, "", () => s.LabIncome, v => s.LabIncome = v),
                Num("set.corner", 0, 10000, "$", () => s.CornerMoney, v => s.CornerMoney = v),
                Num("set.launderprice", 100, 20000, "$", () => s.LaunderPrice, v => s.LaunderPrice = v),
                Num("set.laundercap", 0, 50, "", () => s.LaunderCap, v => s.LaunderCap = v),
                Num("set.laundergang", 0, 200, "", () => s.LaunderGangCap, v => s.LaunderGangCap = v),
                Num("set.lookout", 0, 50, "%", () => s.LookoutBonus, v => s.LookoutBonus = v),
                Num("set.medic", 0, 100, "%", () => s.MedicShare, v => s.MedicShare = v),
                Num("set.sellprice", 0, 10000, "$", () => s.SellPrice, v => s.SellPrice = v),
            };
            // Each building definition gets a cost row after the last fixed row. The row has no
            // Sec header of its own, so in list order it follows the buildings section.
            foreach (BuildingDef def in Holdings.Defs)
            {
                // The id is copied into a per-iteration local so the Get and Set closures of this
                // row look up their own building's entry.
                string id = def.Id;
                // Get returns the stored override from BuildingCost when one exists and otherwise
                // the definition's Cost. Set always writes an override. Once a value is set, the
                // definition default is no longer read for that building. The label joins the
                // localized building name with a shared "cost" suffix.
                sections.Add(new BalanceRow { Key = "bldcost." + id,
                    Label = Loc.T("bld." + id) + ": " + Loc.T("set.bldcost"),
                    Min = 0, Max = 200, Unit = "",
                    Get = () => s.BuildingCost.TryGetValue(id, out int v) ? v : def.Cost,
                    Set = v => s.BuildingCost[id] = v });
            }
            // Each gang power adds two rows, authority and cooldown, read from the PowerAuthority
            // and PowerCooldown dictionaries with the definition's values as defaults.
            foreach (PowerDef p in GangPowers.Defs)
            {
                // The id is copied into a local that the closures of both rows for this power
                // capture.
                string id = p.Id;
                // The authority row ranges from 0 to 100. When PowerAuthority has no entry for
                // this id, it shows p.Authority. Setting it stores an override keyed by id.
                sections.Add(new BalanceRow { Key = "pw." + id,
                    Label = Loc.T("pw." + id) + ": " + Loc.T("set.pwauth"),
                    Min = 0, Max = 100, Unit = "",
                    Get = () => s.PowerAuthority.TryGetValue(id, out int v) ? v : p.Authority,
                    Set = v => s.PowerAuthority[id] = v });
                // The cooldown row uses the minutes unit and ranges from 1 to 720. It falls back
                // to p.Cooldown until PowerCooldown holds an entry for this id.
                sections.Add(new BalanceRow { Key = "pwcd." + id,
                    Label = Loc.T("pw." + id) + ": " + Loc.T("set.pwcd"),
                    Min = 1, Max = 720, Unit = min,
                    Get = () => s.PowerCooldown.TryGetValue(id, out int v) ? v : p.Cooldown,
                    Set = v => s.PowerCooldown[id] = v });
                // The power with id "live" gets four extra plain settings added directly after its
                // own two rows, so they sit next to it in the list. If no definition has that id,
                // these rows are never added.
                if (id == "live")
                {
                    // LiveMinutes is stored as whole minutes, from 1 to 120, with no conversion.
                    sections.Add(Num("set.liveminutes", 1, 120, min, () => s.LiveMinutes, v => s.LiveMinutes = v));
                    // LiveDonoChance is kept as an integer percent from 0 to 100, unlike the
                    // fraction-stored chances in the fixed rows.
                    sections.Add(Num("set.livedono", 0, 100, "%", () => s.LiveDonoChance, v => s.LiveDonoChance = v));
                    // LiveDonoPct is an integer percent that can go from 10 up to 500, so it is
                    // not limited to 100.
                    sections.Add(Num("set.livedonopct", 10, 500, "%", () => s.LiveDonoPct, v => s.LiveDonoPct = v));
                    // LiveCrowdPct uses the same 10 to 500 integer percent range as LiveDonoPct.
                    sections.Add(Num("set.livecrowd", 10, 500, "%", () => s.LiveCrowdPct, v => s.LiveCrowdPct = v));
                }
            }
            // The list order is the order entries were added: the fixed sections first, then the
            // building cost rows, then the power rows in definition order.
            return sections;
        }
    }
}

/*
 * Holds the settings object and every gang-war subsystem, each built with a back-reference to this
 * coordinator, and drives them all from one per-frame Tick. Init loads the settings, repairs and
 * migrates them in Normalize, saves them back, loads politics, crew and graffiti, and brings the
 * world up only when the master switch is on. While enabled, Tick fans out to the subsystems,
 * flushes debounced saves, saves the territory map every 30 seconds and, twice a second, announces
 * the owner of a newly entered zone. Territory edits go through GiveAway and then
 * OnTerritoryChanged. StopAll quiets the world, and ResetAll also wipes saved progress.
 */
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
    // Gang war state, persistence, the master switch and the world tick.
    public class GangWar
    {
        /// <summary>
        /// Settings load, save and delete all go through this one storage key, and ResetAll deletes
        /// it to start fresh.
        /// </summary>
        const string SettingsFile = "settings.json";

        /// <summary>
        /// S is null until Init runs, and nearly every member dereferences it, so Init must come
        /// before Tick, SetEnabled and the menu calls. ResetAll swaps in a whole new instance.
        /// </summary>
        public Settings S { get; private set; }
        public Territory Map { get; } = new Territory();
        public GangAi Ai { get; }
        public WarManager Wars { get; }
        public Economy Economy { get; }
        public Possession Possession { get; }
        public Missions Missions { get; }
        public HitSquad Hitmen { get; }
        public Politics Politics { get; }
        public Holdings Holdings { get; }
        public Crew Crew { get; }
        public Graffiti Graffiti { get; }
        public StreetMission Street { get; }
        public Federals Feds { get; }
        public KillStreaks Streaks { get; }

        /// <summary>
        /// Once the politics finale flag is set, Tick stops ticking the hit squads and politics,
        /// while everything else keeps running.
        /// </summary>
        public bool Endgame { get { return Politics.D.FinaleShown; } }

        // income minus upkeep over the last hour, for the menu
        readonly List<(float t, int amount)> ledger = new List<(float t, int amount)>();
        /// <summary>
        /// Sums the positive ledger entries within 3600 seconds of play time. For entries (100,
        /// +20), (3800, +15) and (3900, -5) at PlayTime 4000, the first is 3900 old and drops out,
        /// so income is 15 and expense is 5.
        /// </summary>
        public int IncomeLastHour { get { return ledger.Where(e => e.amount > 0 && S.PlayTime - e.t <= 3600).Sum(e => e.amount); } }
        /// <summary>
        /// The sum of the negative entries is negated, so upkeep is reported as a positive number.
        /// </summary>
        public int ExpenseLastHour { get { return -ledger.Where(e => e.amount < 0 && S.PlayTime - e.t <= 3600).Sum(e => e.amount); } }

        /// <summary>
        /// A value of -1 means no save is pending. MarkDirty sets a deadline here, and Tick or
        /// Shutdown clears it.
        /// </summary>
        float saveAt = -1f;
        /// <summary>
        /// This starts at 0, so the first enabled Tick saves a dirty map at once and then again
        /// every 30 seconds.
        /// </summary>
        float nextMapSave;

        public GangWar()
        {
            // Every subsystem receives this coordinator. S is still null here and is only filled
            // in by Init.
            Ai = new GangAi(this);
            Wars = new WarManager(this);
            Economy = new Economy(this);
            Possession = new Possession(this);
            Missions = new Missions(this);
            Hitmen = new HitSquad(this);
            Politics = new Politics(this);
            Holdings = new Holdings(this);
            Crew = new Crew(this);
            Graffiti = new Graffiti(this);
            Street = new StreetMission(this);
            Feds = new Federals(this);
            Streaks = new KillStreaks(this);
            // The ledger only records resource changes of the player's own gang. Each add prunes
            // entries older than an hour, so the list never holds more than an hour of changes.
            Map.ResourcesChanged += (gang, delta) =>
            {
                // The handler ignores changes while settings are unloaded. The empty-id check
                // stops neutral changes from counting while no gang is chosen and MyGangId is "".
                if (S == null || gang != S.MyGangId || string.IsNullOrEmpty(gang)) return;
                ledger.Add((S.PlayTime, delta));
                ledger.RemoveAll(e => S.PlayTime - e.t > 3600);
            };
        }

        /// <summary>
        /// This reads S directly, so it is only valid after Init.
        /// </summary>
        public bool Enabled { get { return S.GangWarEnabled; } }

        /// <summary>
        /// Tick refreshes this at most twice a second and hands it to the subsystems.
        /// SetEnabled(false) and ResetAll clear it to null.
        /// </summary>
        public Zone CurrentZone { get { return currentZone; } }
        Zone currentZone;
        /// <summary>
        /// This is the gang id of the zone owner at the last check, null for neutral or no zone. A
        /// toast fires only when it changes.
        /// </summary>
        string lastOwner;
        float nextZoneCheck;

        // everything that runs in the world goes quiet; words, buildings and HP stay where they are
        void StopAll()
        {
            // Map blips are not hidden here. SetEnabled and Shutdown hide them themselves, and
            // ResetAll resets the map instead.
            Possession.Shutdown();
            Feds.Shutdown();
            Politics.AbortMission();
            Crew.Shutdown();
            Graffiti.Shutdown();
            Street.Shutdown();
            Missions.Cancel();
            Hitmen.Cancel();
            Economy.Shutdown();
            Wars.HideSkulls();
            Ai.ReleaseAll();
        }

        // ---------------- persistence ----------------

        public void SaveSettings() { Storage.Save(SettingsFile, S); }

        /// <summary>
        /// The order matters: settings must be loaded and normalized before the other loaders and
        /// Activate, which read S. The immediate save writes the repaired and migrated values back,
        /// so the file on disk carries the new Version.
        /// </summary>
        public void Init()
        {
            Log.Write("Startup:   settings");
            S = Storage.Load<Settings>(SettingsFile) ?? new Settings();
            Normalize();
            Storage.Save(SettingsFile, S);
            Log.Write("Startup:   politics");
            Politics.Load();
            Log.Write("Startup:   crew");
            Crew.Load();
            Log.Write("Startup:   graffiti");
            Graffiti.Load();
            Log.Write("Startup:   gang war switch is " + (S.GangWarEnabled ? "on" : "off"));
            if (S.GangWarEnabled) Activate();
            // This native call runs once at the end of startup, whether or not the switch is on.
            Function.Call((Hash)0x8183455E16C42E3AUL);
        }

        // migrations for settings files saved by earlier versions
        void Normalize()
        {
            // Difficulty is pointed at this settings object first. ResetAll calls Normalize again,
            // which rebinds it to the new instance.
            Difficulty.S = S;
            // An unknown difficulty name falls back to "normal".
            if (Array.IndexOf(Difficulty.All, S.Difficulty) < 0) S.Difficulty = "normal";
            // A zero or negative value in one key field is taken to mean the whole group is
            // absent, so every field of the group is copied from a fresh Settings. If the key
            // field is set, the other fields of the group keep whatever they hold.
            if (S.IncomePerResource <= 0)
            {
                var d = new Settings();
                S.IncomePerResource = d.IncomePerResource;
                S.ResourceBuyPrice = d.ResourceBuyPrice;
                S.CrewTrainPrice = d.CrewTrainPrice;
                S.CouncilTrainPrice = d.CouncilTrainPrice;
                S.FedIntervalMinutes = d.FedIntervalMinutes;
                S.FedChance = d.FedChance;
                S.FedDefendMinutes = d.FedDefendMinutes;
                S.FedRetakeMinutes = d.FedRetakeMinutes;
            }
            if (S.Gangs == null) S.Gangs = new List<Gang>();
            if (string.IsNullOrEmpty(S.MenuKey)) S.MenuKey = "F3";
            if (S.MyGangId == null) S.MyGangId = "";
            // These clamps run before the ZoneMax and MapBlipMax checks below, which depend on the
            // corrected ZoneMin.
            if (S.ZoneMin < 20) S.ZoneMin = 60;
            if (S.DistrictSize < 150) S.DistrictSize = 400;
            if (S.SpawnFarthest < 40) S.SpawnFarthest = 100;
            if (S.BrawlMinutes < 1) S.BrawlMinutes = 6;
            // ZoneMax must be at least twice ZoneMin. With ZoneMin 60 and ZoneMax 100 it becomes
            // max(250, 120) = 250. With ZoneMin 200 and ZoneMax 300 it becomes 400.
            if (S.ZoneMax < S.ZoneMin * 2) S.ZoneMax = Math.Max(250f, S.ZoneMin * 2);
            // This uses the corrected ZoneMax. With ZoneMax 400 and MapBlipMax 500 it becomes
            // max(600, 400) = 600.
            if (S.MapBlipMax < S.ZoneMax) S.MapBlipMax = Math.Max(600f, S.ZoneMax);
            // The alpha is clamped to 20..255, so 0 becomes 20 and 300 becomes 255.
            S.MapAlpha = Math.Max(20, Math.Min(255, S.MapAlpha));
            if (S.SpawnMax <= 0)
            {
                S.SpawnMin = 10;
                S.SpawnMax = 40;
            }
            // keep the floor inside the cap so the spawn random range stays valid
            S.SpawnMin = Math.Max(0, Math.Min(S.SpawnMin, S.SpawnMax));
            if (S.RadarBlipMax < 50) S.RadarBlipMax = 200;
            // Any value other than 1 becomes -1, including 0, so the sign is always plus or minus
            // one.
            if (S.RadarRotationSign != 1) S.RadarRotationSign = -1;
            if (S.NoticeSeconds <= 0) S.NoticeSeconds = 15;
            if (S.ReturnSeconds <= 0) S.ReturnSeconds = 30;
            if (S.OwnTurfWantedDelay <= 0) S.OwnTurfWantedDelay = 45;
            if (S.WarIntervalMinutes <= 0) S.WarIntervalMinutes = 10;
            if (S.WarChance <= 0) S.WarChance = 0.25f;
            if (S.WarMinutes <= 0) S.WarMinutes = 3;
            // The min and max pairs are reset together only when the max is unset.
            if (S.RaidMax <= 0)
            {
                S.RaidMin = 5;
                S.RaidMax = 12;
            }
            if (S.RespawnMinutes <= 0) S.RespawnMinutes = 20;
            if (S.NeutralCaptureSeconds <= 0) S.NeutralCaptureSeconds = 90;
            if (S.NeutralMinCompanions <= 0) S.NeutralMinCompanions = 2;
            if (S.InvasionChance <= 0) S.InvasionChance = 0.25f;
            if (S.InvasionMax <= 0)
            {
                S.InvasionMin = 3;
                S.InvasionMax = 10;
            }
            if (S.MaxCompanions <= 0) S.MaxCompanions = 3;
            if (S.ResourceTickMinutes <= 0) S.ResourceTickMinutes = 60;
            if (S.ResourceGrowMax <= 0)
            {
                S.ResourceGrowMin = 5;
                S.ResourceGrowMax = 10;
                S.ResourceLossMax = 5;
                S.ResourceGrowChance = 0.7f;
            }
            if (S.VanRespawnMinutes <= 0)
            {
                S.VanRespawnMinutes = 30;
                S.VansPerDistrict = 2;
            }
            if (S.PossessHealth <= 0) S.PossessHealth = 400;
            if (string.IsNullOrEmpty(S.UnloadKey)) S.UnloadKey = "G";
            if (S.ActionLastRun == null) S.ActionLastRun = new Dictionary<string, float>();
            if (S.ActionCooldownMinutes <= 0)
            {
                S.ActionCooldownMinutes = 30;
                S.BrawlSide = 30;
                S.BrawlHpBonus = 20;
                S.BrawlReward = 25;
                S.NegotiationChance = 35;
                S.NegotiationReward = 10;
                S.RaidEnemies = 40;
                S.RaidReward = 25;
                S.CarMinutes = 3;
                S.CarReward = 8;
                S.CarPenalty = 10;
                S.DealTarget = 8;
                S.DealRisk = 15;
                S.DealMinutes = 8;
                S.DealDrain = 35;
                S.DealReward = 15;
            }
            if (S.TraderRep == null) S.TraderRep = new Dictionary<string, float>();
            if (S.TraderVolume == null) S.TraderVolume = new Dictionary<string, int>();
            if (S.TraderHospitalUntil == null) S.TraderHospitalUntil = new Dictionary<string, float>();
            if (S.TraderRepRate <= 0)
            {
                S.TraderRepRate = 100;
                S.TraderRepPerDealCap = 4;
                S.TraderHaggleMax = 30;
                S.TraderHospitalMinutes = 60;
                S.TraderWeaponRep = 50;
                S.TraderVehicleRep = 90;
            }
            if (S.HitIntervalMinutes <= 0)
            {
                S.HitIntervalMinutes = 20;
                S.HitChance = 25;
                S.HitCarsMax = 3;
                S.HitRewardMin = 10;
                S.HitRewardMax = 30;
            }
            if (S.ExpansionIntervalMinutes <= 0)
            {
                S.ExpansionIntervalMinutes = 20;
                S.ExpansionChance = 0.35f;
                S.NeutralCost = 30;
                S.AttackCost = 10;
            }
            if (string.IsNullOrEmpty(S.PossessKey)) S.PossessKey = "J";
            if (string.IsNullOrEmpty(S.GraffitiKey)) S.GraffitiKey = "K";
            if (S.LiveMinutes <= 0) S.LiveMinutes = 20;
            if (S.SprayCanPrice <= 0) S.SprayCanPrice = 150;
            if (string.IsNullOrEmpty(S.InventoryKey)) S.InventoryKey = "I";
            if (S.FireSeconds <= 0) S.FireSeconds = 30;
            // powers and their two tweakable numbers: fill in anything missing
            if (S.PowerAuthority == null) S.PowerAuthority = new Dictionary<string, int>();
            // Only missing power ids are added, so numbers the player edited survive. Powers added
            // to GangPowers.Defs get their defaults here.
            if (S.PowerCooldown == null) S.PowerCooldown = new Dictionary<string, int>();
            foreach (var d in GangPowers.Defs)
            {
                if (!S.PowerAuthority.ContainsKey(d.Id)) S.PowerAuthority[d.Id] = d.Authority;
                if (!S.PowerCooldown.ContainsKey(d.Id)) S.PowerCooldown[d.Id] = d.Cooldown;
            }
            if (S.BuildingCost == null) S.BuildingCost = new Dictionary<string, int>();
            // Building costs follow the same rule: defaults only for ids not yet present.
            foreach (var d in Holdings.Defs)
                if (!S.BuildingCost.ContainsKey(d.Id)) S.BuildingCost[d.Id] = d.Cost;
            if (S.CrewAuthorityStep <= 0)
            {
                var d = new Settings();
                S.CrewAuthorityStep = d.CrewAuthorityStep;
                S.CrewExtraMax = d.CrewExtraMax;
                S.CrewHospitalMinutes = d.CrewHospitalMinutes;
                S.CrewLifePrice = d.CrewLifePrice;
                S.CanDropChance = d.CanDropChance;
                S.GraffitiAuthorityX10 = d.GraffitiAuthorityX10;
            }
            if (S.MaxBuildings <= 0)
            {
                var d = new Settings();
                S.MaxBuildings = d.MaxBuildings;
                S.OverflowPercent = d.OverflowPercent;
                S.SafehouseFighters = d.SafehouseFighters;
                S.GarageBonus = d.GarageBonus;
                S.LabIncome = d.LabIncome;
                S.CornerMoney = d.CornerMoney;
                S.LaunderPrice = d.LaunderPrice;
                S.LaunderCap = d.LaunderCap;
                S.LookoutBonus = d.LookoutBonus;
                S.MedicShare = d.MedicShare;
                S.SellPrice = d.SellPrice;
            }
            if (S.StashCash <= 0)
            {
                var d = new Settings();
                S.StashCash = d.StashCash;
                S.DrugsMax = d.DrugsMax;
                S.SquadSize = d.SquadSize;
                S.SquadDelay = d.SquadDelay;
                S.BodyguardMinutes = d.BodyguardMinutes;
                S.StrikeDamage = d.StrikeDamage;
                S.LeaderTribute = d.LeaderTribute;
            }
            if (S.EventIntervalMinutes <= 0)
            {
                var d = new Settings();
                S.EventIntervalMinutes = d.EventIntervalMinutes;
                S.EventChance = d.EventChance;
                S.EventExpireMinutes = d.EventExpireMinutes;
                S.NewsGapMinutes = d.NewsGapMinutes;
                S.OpinionDecay = d.OpinionDecay;
                S.WarOpinion = d.WarOpinion;
                S.TruceCost = d.TruceCost;
                S.TruceMinutes = d.TruceMinutes;
                S.PactCost = d.PactCost;
                S.PactMinutes = d.PactMinutes;
                S.AllianceOpinion = d.AllianceOpinion;
                S.AllianceAuthority = d.AllianceAuthority;
                S.BribeCost = d.BribeCost;
                S.BribeOpinion = d.BribeOpinion;
                S.TributeAmount = d.TributeAmount;
                S.VassalShare = d.VassalShare;
                S.BusinessIncome = d.BusinessIncome;
                S.VendettaKillX100 = d.VendettaKillX100;
                S.DiploCooldownMinutes = d.DiploCooldownMinutes;
                S.SchemeTime = d.SchemeTime;
                S.AiSchemeChance = d.AiSchemeChance;
                S.CouncilCost = d.CouncilCost;
                S.RewardCost = d.RewardCost;
                S.LoyaltyDrift = d.LoyaltyDrift;
                S.CouncilEffect = d.CouncilEffect;
                S.AuthorityGain = d.AuthorityGain;
                S.AssassinMinutes = d.AssassinMinutes;
                S.AiDiplomacyChance = d.AiDiplomacyChance;
            }
            // This list must exist before the lore merge below reads it.
            if (S.DeletedGangs == null) S.DeletedGangs = new List<string>();
            // bring in gangs added by newer versions, never remove
            var lore = Lore.DefaultGangs();
            // Each lore gang that is neither present nor deleted by the player is inserted at its
            // lore index, clamped to the list length. With settings [A, C] and lore [A, B, C], B
            // goes in at min(2, 1) = 1, giving [A, B, C].
            foreach (var g in lore)
                if (S.Find(g.Id) == null && !S.DeletedGangs.Contains(g.Id))
                    S.Gangs.Insert(Math.Min(S.Gangs.Count, lore.FindIndex(d => d.Id == g.Id)), g);
            // fill in any missing name lists
            foreach (var g in S.Gangs)
            {
                // Missing lists come from the gang's lore entry, or are empty for gangs with no
                // lore entry such as custom ones. Skins always start empty here, and lore skins
                // are only merged in the version 2 step.
                var d = lore.FirstOrDefault(x => x.Id == g.Id);
                if (g.Skins == null) g.Skins = new List<string>();
                if (g.HomeZones == null) g.HomeZones = d?.HomeZones ?? new List<string>();
                if (g.WorldZones == null) g.WorldZones = d?.WorldZones ?? new List<string>();
                if (g.Vehicles == null) g.Vehicles = d?.Vehicles ?? new List<string>();
                if (string.IsNullOrWhiteSpace(g.Name)) g.Name = g.Id;
            }
            // A chosen gang that no longer exists clears the player's choice, so later lookups by
            // MyGangId cannot miss.
            if (S.MyGangId != "" && S.Find(S.MyGangId) == null) S.MyGangId = "";

            // one-time top-ups by settings version
            if (S.Version < 2)
            {
                // Each step raises S.Version when it finishes, so a file is migrated once. Steps
                // run in ascending order, so a file at version 3 gets only step 4 onward.
                foreach (var g in S.Gangs)
                {
                    var d = lore.FirstOrDefault(x => x.Id == g.Id);
                    if (d == null) continue;
                    // Lore skins are added only when absent. Skins the player already listed are
                    // kept.
                    foreach (var w in d.Skins)
                        if (!g.Skins.Contains(w))
                            g.Skins.Add(w);
                }
                S.Version = 2;
            }
            if (S.Version < 3)
            {
                // These assignments overwrite the values outright, including any the player had
                // set before this step.
                S.NeutralCost = 15;
                S.AttackCost = 30;
                S.RaidReward = 40;
                S.CarReward = 15;
                S.DealRisk = 5;
                S.OwnIncomeMin = 2;
                S.OwnIncomeMax = 4;
                S.SlowGrowAbove = 70;
                S.SlowGrowMin = 1;
                S.SlowGrowMax = 3;
                S.KillDrainX100 = 167;
                S.Version = 3;
            }
            if (S.Version < 4)
            {
                S.AuthorityGain = 60;
                S.Version = 4;
            }
            if (S.Version < 5)
            {
                S.StashCash = 2000;
                S.TruceCost = 15;
                S.EventIntervalMinutes = 18;
                S.NewsGapMinutes = 8;
                // This indexer write relies on PowerCooldown having been created earlier in
                // Normalize.
                S.PowerCooldown["strike"] = 60;
                S.PowerCooldown["leader"] = 240;
                S.LeaderTribute = 50;
                S.Version = 5;
            }
            if (S.Version < 6)
            {
                S.CanDropChance = 5;
                S.LabIncome = 2;
                // This relies on the BuildingCost dictionary being created and filled above.
                S.BuildingCost["lab"] = 40;
                S.LaunderGangCap = 15;
                S.GraffitiAuthCapX10 = 10;
                S.Version = 6;
            }
            if (S.Version < 8)
            {
                // This step only advances the version.
                S.Version = 8;
            }
            if (S.Version < 9)
            {
                // The key steps chain: a file below version 9 that still has F5 becomes F1 here,
                // and then F3 in the next step.
                if (S.MenuKey == "F5")
                    S.MenuKey = "F1";
                S.Version = 9;
            }
            if (S.Version < 10)
            {
                if (S.MenuKey == "F1")
                    S.MenuKey = "F3";
                S.Version = 10;
            }
            if (S.Version < 11)
            {
                S.HangoutsMax = 4;
                S.StreetCrimeChance = 35;
                S.Version = 11;
            }
            if (S.Version < 12)
            {
                S.PoliceRaidChance = 30;
                S.RaidResistChance = 25;
                S.MarketPricePct = 150;
                S.MarketSellPct = 60;
                S.Version = 12;
            }
            if (S.Version < 13)
            {
                // sales drain more, targets gentler, fewer safehouse fighters
                if (S.KillDrainX100 == 167) S.KillDrainX100 = 286;
                // These lines only change values still at the old default, so a number the player
                // picked is left alone.
                if (S.DealTarget == 8) S.DealTarget = 5;
                if (S.SafehouseFighters == 5) S.SafehouseFighters = 3;
                S.Version = 13;
            }
            if (S.Version < 14)
            {
                S.FightersEasy = 25;
                S.FightersNormal = 35;
                S.FightersHard = 45;
                S.Version = 14;
            }
            if (S.Version < 15)
            {
                S.LiveDonoChance = 20;
                S.LiveDonoPct = 100;
                S.LiveCrowdPct = 100;
                S.Version = 15;
            }
            if (S.Version < 16)
            {
                S.FriendOpinion = 40;
                S.CombatDropPct = 20;
                S.ShipIntervalMinutes = 25;
                S.ShipChance = 50;
                S.CoalitionPct = 40;
                S.CoalitionStrength = 100;
                S.AiAllianceMax = 1;
                S.Version = 16;
            }
            if (S.Version < 17)
            {
                // a stash on the old 10 000 scale goes back to 2000
                if (S.StashCash >= 10000) S.StashCash = 2000;
                S.Version = 17;
            }
            if (S.Version < 18)
            {
                S.PatrolCars = 2; // two patrol cars per district
                S.SpawnFarthest = 100;
                S.BrawlMinutes = 6;
                if (S.DistrictSize < 150) S.DistrictSize = 400;
                S.Version = 18;
            }
            // These refills run after the version steps on every load, not just once.
            if (S.ArmyMinutes <= 0 || S.ArmySoldiers <= 0)
            {
                var d = new Settings();
                S.ArmyMinutes = d.ArmyMinutes;
                S.ArmySoldiers = d.ArmySoldiers;
            }
            if (S.ArmyMinutes > 5) S.ArmyMinutes = 5; // an army that takes an hour is not an army
            if (S.StrikeSalvos <= 0 || S.StrikePerSalvo <= 0)
            {
                var d = new Settings();
                S.StrikeSalvos = d.StrikeSalvos;
                S.StrikePerSalvo = d.StrikePerSalvo;
            }
            // Any voice other than "female" becomes "male".
            if (S.StreakVoice != "male" && S.StreakVoice != "female") S.StreakVoice = "male";
        }

        // the master switch in the Gang War heading
        public void SetEnabled(bool on)
        {
            // The switch is saved right away rather than through MarkDirty.
            S.GangWarEnabled = on;
            if (on) Activate();
            else
            {
                // Clearing currentZone keeps a stale zone from surviving while the world is off.
                // Activate resets lastOwner when the switch is turned back on.
                StopAll();
                Map.HideBlips();
                currentZone = null;
            }
            Storage.Save(SettingsFile, S);
        }

        // world scope: true spreads the gangs over the whole world map
        public void SetWorldTerritories(bool on)
        {
            // The scope is saved first. Blips and skulls are only redrawn while the world is live,
            // and ShowBlips reads the new scope from S.
            S.WorldTerritories = on;
            Storage.Save(SettingsFile, S);
            if (S.GangWarEnabled)
            {
                Map.ShowBlips(S);
                Wars.RefreshSkulls(); // borders follow the skulls
            }
        }

        // "start from zero": keep the best-resourced district, let everyone else spread
        public void CheckFromZero()
        {
            // This runs once per gang: FromZeroDone records the gang it ran for, so switching to
            // another gang runs it again for that gang.
            if (!S.FromZero || !Enabled || !Map.Loaded || string.IsNullOrEmpty(S.MyGangId)
                || S.MyGangId == S.FromZeroDone) return;
            string mine = S.MyGangId;
            S.FromZeroDone = mine;
            // The done flag is marked for saving before the one-district early return, so it
            // persists even when there is nothing to hand out.
            MarkDirty();
            var all = Map.AllDistrictsOf(mine);
            if (all.Count <= 1) return;
            var local = Map.DistrictsOf(mine, S);
            // The kept district is the richest one in the active area, or the richest overall if
            // the gang holds nothing locally. Ties go to the first in the list.
            int keep = (local.Count > 0 ? local : all).OrderByDescending(Map.Resources).First();
            var left = new HashSet<int>(all.Where(d => d != keep));
            // The count is taken before the handout empties the set, for the toast and the log.
            int n = left.Count;
            var borders = Map.DistrictBorders();

            // hand the rest out district by district, always to the neighbour that already owns
            // most of what it touches, so it stays one connected country
            Politics.Quietly(() =>
            {
                // A pass that hands anything over starts another pass, because a district just
                // given away can now supply an owner for its neighbours.
                while (left.Count > 0)
                {
                    bool progress = false;
                    foreach (var d in left.ToList())
                    {
                        // The neighbour owners are counted once per border edge. The player's
                        // gang, neutral, unknown and eliminated gangs are excluded. A district
                        // bordering X, X and Y goes to X, and on a tie the stable sort favours the
                        // owner met first.
                        string give = borders.Where(e => e.DistrictA == d || e.DistrictB == d)
                            .Select(e => Map.DistrictOwner(e.DistrictA == d ? e.DistrictB : e.DistrictA))
                            .Where(g => !string.IsNullOrEmpty(g) && g != mine
                                        && S.Find(g) != null && !S.Find(g).Eliminated)
                            .GroupBy(g => g).OrderByDescending(g => g.Count()).Select(g => g.Key)
                            .FirstOrDefault();
                        if (give == null) continue;
                        GiveAway(d, give);
                        left.Remove(d);
                        progress = true;
                    }
                    // The nearest-owner fallback runs only after a whole pass gave nothing away.
                    if (progress) continue;
                    // no neighbour holds anything: reach out and grab the nearest one
                    foreach (var d in left.ToList())
                    {
                        var c = Map.DistrictCenter(d);
                        // The nearest district by centre distance that is outside the set and held
                        // by a live rival supplies the owner. If none exists, the district goes
                        // neutral. This pass empties the set, so the outer loop ends.
                        var near = Map.DistrictIds.Where(o => !left.Contains(o)
                                && ((Map.DistrictOwner(o) is string s) && s != "" && s != mine
                                    && S.Find(s) != null && !S.Find(s).Eliminated))
                            .OrderBy(o => Map.DistrictCenter(o).DistanceTo(c)).Cast<int?>().FirstOrDefault();
                        GiveAway(d, near.HasValue ? Map.DistrictOwner(near.Value) : "");
                        left.Remove(d);
                    }
                }
            });
            // Eliminations, the neutral check and blips are refreshed once for the whole handout,
            // not once per district.
            OnTerritoryChanged();
            var gng = S.Find(mine);
            // If the gang is missing, the toast uses white and an empty name.
            Ui.Toast.Show(Loc.T("set.fromzero"), gng?.Name ?? "",
                gng != null ? Col.Rgb(gng.Color, 255) : Col.Rgb(0xFFFFFF, 255),
                Loc.T("set.fromzero.done") + ": " + n, null);
            Log.Write("Gang starts from zero: " + mine + " keeps district " + keep + ", " + n + " handed over.");
        }

        // manual territory editor: null or empty is neutral, otherwise a gang id
        public void AssignDistrict(int district, string gang)
        {
            // Null becomes "", which GiveAway passes on as neutral.
            GiveAway(district, gang ?? "");
            OnTerritoryChanged();
            Log.Write("Territory editor: district " + district + " -> " + (string.IsNullOrEmpty(gang) ? "neutral" : gang) + ".");
        }

        // release its patrols, end its war, then hand the district over
        void GiveAway(int district, string gang)
        {
            // Patrols and any war are ended before the owner changes. Callers must call
            // OnTerritoryChanged afterwards, since this method does not.
            Ai.ReleaseDistrict(district);
            Wars.Cancel(district);
            Map.SetDistrictOwner(district, gang);
        }

        public void OnTerritoryChanged()
        {
            // The district-count stat only counts after the from-zero handout has run for the
            // current gang.
            if (S.FromZero && !string.IsNullOrEmpty(S.MyGangId) && S.FromZeroDone == S.MyGangId)
                Stats.Max("fromzero", Map.DistrictsOf(S.MyGangId, S).Count);
            Wars.CheckEliminations();
            CheckNeutralGone();
            if (S.GangWarEnabled) Map.ShowBlips(S);
            var p = Game.Player.Character;
            // This refreshes lastOwner from the player's position, so the next zone check compares
            // against the owner after the change.
            if (p != null && p.Exists()) lastOwner = Map.OwnerAt(p.Position, S);
        }

        // announce once when the last neutral district in the active part is gone
        void CheckNeutralGone()
        {
            // The shown flag lives in settings, so the notice appears once per save.
            if (S.NeutralGoneShown || !Map.Loaded) return;
            var ids = Map.DistrictIds.Where(d => Map.DistrictActive(d, S)).ToList();
            // An empty active area does not count as fully taken. One neutral active district is
            // enough to keep waiting.
            if (ids.Count == 0 || ids.Any(d => Map.DistrictOwner(d) == "")) return;
            S.NeutralGoneShown = true;
            MarkDirty();
            Toast.Show(Loc.T("neutral.gone.title"), Loc.T("neutral.gone"), new Col(0xF2, 0xC5, 0x11),
                Loc.T("neutral.gone.note"), null);
            Gfx.Sound("Mission_Pass_Notify", "DLC_HEISTS_GENERAL_FRONTEND_SOUNDS");
            Stats.Add("neutralgone");
            Log.Write("No neutral districts left.");
        }

        // settings say the world map is live: build the lazy parts
        void Activate()
        {
            Log.Write("Gang war on: territories");
            // The map is loaded or generated only on the first activation, and the war manager is
            // told only after that fresh load.
            if (!Map.Loaded)
            {
                Map.LoadOrGenerate(S);
                Wars.OnLoaded();
            }
            Log.Write("Gang war on: politics");
            Politics.OnActivated();
            Log.Write("Gang war on: map blips");
            Map.ShowBlips(S);
            Wars.RefreshSkulls();
            Log.Write("Gang war on: done");
            // These resets make the next Tick check the zone at once and announce the owner the
            // player stands in.
            lastOwner = null;
            nextZoneCheck = 0;
        }

        // coalesce territory edits into one save; the blips redraw on save
        public void MarkDirty() { saveAt = Ui.Ui.Time + 0.35f; }

        // ---------------- +gangs ----------------

        // a new custom gang in the first unused palette colour
        public Gang AddCustomGang()
        {
            // The number in the new name is one more than the current count of custom gangs.
            int n = S.Gangs.Count(g => g.Custom) + 1;
            var used = S.Gangs.Select(g => g.Color).ToList();
            // This picks the first palette colour no gang uses. When every colour is taken,
            // FirstOrDefault returns 0 and the fixed fallback colour below applies.
            int color = Lore.Palette.FirstOrDefault(c => !used.Contains(c));

            // The id is built from the current tick count in hex.
            var g = new Gang
            {
                Id = "custom_" + DateTime.Now.Ticks.ToString("x"),
                Name = Loc.T("gw.newgang") + " " + n,
                Color = color == 0 ? 0xF07A1A : color,
                Custom = true,
            };
            S.Gangs.Add(g);
            // Start districts are granted only when the map is loaded. Otherwise the gang starts
            // with no territory.
            if (Map.Loaded) Map.GrantStart(g, Territory.StartDistricts, new Random());
            OnTerritoryChanged();
            MarkDirty();
            return g;
        }

        public void DeleteGang(Gang g)
        {
            // Patrols are released before removal. Only lore gangs are recorded as deleted, which
            // stops Normalize from re-adding them on the next load.
            Ai.ReleaseGang(g.Id);
            S.Gangs.Remove(g);
            if (!g.Custom && !S.DeletedGangs.Contains(g.Id)) S.DeletedGangs.Add(g.Id);
            if (S.MyGangId == g.Id) S.MyGangId = "";
            Map.Prune(S);
            Wars.RefreshSkulls();
            OnTerritoryChanged();
            MarkDirty();
        }

        public void RestoreLoreGangs()
        {
            var lore = Lore.DefaultGangs();
            // Each deleted lore gang still absent is reinserted at its lore position and given
            // start districts. The whole deleted list is then cleared.
            foreach (var g in lore.Where(d => S.DeletedGangs.Contains(d.Id) && S.Find(d.Id) == null))
            {
                S.Gangs.Insert(Math.Min(S.Gangs.Count, lore.FindIndex(d => d.Id == g.Id)), g);
                if (Map.Loaded) Map.GrantStart(g, Territory.StartDistricts, new Random());
            }
            S.DeletedGangs.Clear();
            OnTerritoryChanged();
            MarkDirty();
        }

        public void Tick(float dt)
        {
            // Debounced saves flush even while the switch is off, before the early return.
            if (saveAt > 0 && Ui.Ui.Time >= saveAt)
            {
                saveAt = -1;
                Storage.Save(SettingsFile, S);
                if (S.GangWarEnabled) Map.ShowBlips(S);
            }
            if (!S.GangWarEnabled) return;
            Possession.Tick();
            var me = Game.Player.Character;
            Ai.Tick(dt, me, currentZone);
            Wars.Tick(dt, me, currentZone);
            Economy.Tick(me, currentZone);
            Missions.Tick(me, currentZone);
            Feds.Tick(me, currentZone);
            Streaks.Tick(me);
            // Hit squads and politics pause once the endgame is reached.
            if (!Endgame)
            {
                Hitmen.Tick(me);
                Politics.Tick(me);
            }
            Crew.Tick();
            Street.Tick();
            Graffiti.Tick(me, currentZone);

            // The map is saved on its own 30-second timer, separate from the settings save.
            if (Ui.Ui.Time >= nextMapSave)
            {
                nextMapSave = Ui.Ui.Time + 30;
                if (Map.Loaded) Map.SaveIfDirty();
            }

            // The zone check runs at most every half second. The next time is set before the
            // player check, so a missing player waits another half second.
            if (Ui.Ui.Time < nextZoneCheck) return;
            nextZoneCheck = Ui.Ui.Time + 0.5f;
            if (me == null || !me.Exists()) return;

            currentZone = Map.ZoneAt(me.Position, S);
            // Neutral ground is stored as null, so walking from one neutral zone into another
            // never fires a toast.
            string owner = currentZone == null || currentZone.Gang == "" ? null : currentZone.Gang;
            if (owner == lastOwner) return;
            lastOwner = owner;
            var g = owner == null ? null : S.Find(owner);
            // An owner id with no matching gang still updates lastOwner but shows nothing.
            if (g == null) return;
            bool mine = g.Id == S.MyGangId;
            Toast.Show(Loc.T(mine ? "gw.enter.own" : "gw.enter"), g.Name, Col.Rgb(g.Color, 255),
                mine ? Loc.T("gw.enter.own.note") : null, "zone");
        }

        // "Reset all": remove the mod's save files and start a fresh settings.json at a new difficulty
        public void ResetAll(string difficulty = null)
        {
            // With no difficulty given, the current one is kept.
            difficulty = difficulty ?? S.Difficulty;
            StopAll();
            Map.Reset();
            Politics.Reset();
            Crew.Reset();
            Graffiti.Reset();
            Toast.Clear();
            Storage.Delete(SettingsFile);
            Storage.Delete("lastpos.json");
            // Only FromZero, language, zone sizes and district size carry over. Everything else
            // comes from a fresh Settings, which Normalize then repairs and migrates.
            bool fz = S.FromZero;
            string lang = S.Language;
            float zMin = S.ZoneMin, zMax = S.ZoneMax;
            int dSize = S.DistrictSize;
            S = new Settings { Difficulty = difficulty, FromZero = fz, Language = lang, ZoneMin = zMin, ZoneMax = zMax, DistrictSize = dSize };
            Normalize();
            Storage.Save(SettingsFile, S);
            // The pending debounced save is dropped because the new settings were just written.
            saveAt = -1;
            currentZone = null;
            lastOwner = null;
            Log.Write("All mod progress was reset by the player (difficulty " + S.Difficulty + ").");
        }

        // script unloading: stop every world ticker; words are already stored
        public void Shutdown()
        {
            // The pending debounce is cancelled and the settings are written directly below. S is
            // checked for null in case Init never ran.
            saveAt = -1;
            StopAll();
            if (Map.Loaded) Map.SaveIfDirty();
            Politics.Shutdown();
            if (S != null) Storage.Save(SettingsFile, S);
            Map.HideBlips();
        }
    }
}

/*
 * Holds the game's tunable numbers, key bindings and saved progress as plain fields marked for
 * DataContract serialization. The System.Runtime.Serialization.Json import points to
 * DataContractJsonSerializer as the save format. Settings owns the list of Gang records and looks
 * one up by Id through Find, and a Gang packs its colour into one int that R, G and B unpack.
 * Output order follows each member's DataMember Order, not where the field sits in this file.
 * DataContract deserialization runs no constructors or field initializers, so a member missing
 * from a save comes back as 0, false or null rather than the default written here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace StreetsOfLS.Gangs
{
    /// <summary>
    /// One gang record as stored in Settings.Gangs. The four lists start empty only on a fresh
    /// object; a gang read from a save without one of them leaves that list null, because
    /// initializers are skipped.
    /// </summary>
    [DataContract]
    public class Gang
    {
        /// <summary>
        /// Settings.Find matches on this with string ==, which is ordinal and case-sensitive. If
        /// two gangs share an Id, Find returns the earlier one and the later one cannot be reached
        /// through it.
        /// </summary>
        [DataMember(Order = 0)]
        public string Id;
        [DataMember(Order = 1)]
        public string Name;
        // Color is a packed RGB int (0xRRGGBB), saved as one number instead of three.
        [DataMember(Order = 2)]
        public int Color;
        [DataMember(Order = 3)]
        public bool Custom;
        [DataMember(Order = 4)]
        public List<string> Skins = new List<string>();
        [DataMember(Order = 5)]
        public List<string> HomeZones = new List<string>();
        [DataMember(Order = 6)]
        public List<string> WorldZones = new List<string>();
        [DataMember(Order = 7)]
        public List<string> Vehicles = new List<string>();
        [DataMember(Order = 8)]
        public bool Eliminated;
        [DataMember(Order = 9)]
        public float EliminatedAt;
        /// <summary>
        /// A const, so it is neither a DataMember nor saved. Nothing in this class trims Vehicles
        /// to this length.
        /// </summary>
        public const int MaxVehicles = 10;
        /// <summary>
        /// Shifts the packed colour and masks the low byte. For Color = 0x1E90FF this gives R =
        /// 0x1E = 30, G = 0x90 = 144 and B = 0xFF = 255. The &amp; 255 also drops any bits above
        /// the 24 in use, so a negative or oversized Color still yields 0-255 per channel.
        /// </summary>
        public int R { get { return (Color >> 16) & 255; } }
        public int G { get { return (Color >> 8) & 255; } }
        public int B { get { return Color & 255; } }
    }

    /// <summary>
    /// Root saved object, mixing tuning values (prices, chances, minutes, caps) with running state
    /// such as PlayTime, CashBox, the Next* roll times and the per-trader dictionaries in one
    /// contract. A new member needs an Order that no other member uses, since the numbers here are
    /// neither contiguous nor in file order.
    /// </summary>
    [DataContract]
    public class Settings
    {
        /// <summary>
        /// 18 applies only to a newly constructed object. A loaded save keeps the number it was
        /// written with, and a save lacking this member reads back 0.
        /// </summary>
        [DataMember(Order = 0)]
        public int Version = 18;

        // Whether the first-time tutorial runs. Off saves "don't show this again".
        [DataMember(Order = 158)]
        public bool TutorialOff = false;

        // How far the tutorial got — resume there instead of from zero.
        [DataMember(Order = 159)]
        public int TutorialStep = 0;

        /// <summary>
        /// Not a DataMember, so it is never written; it only inverts TutorialOff. Storing the
        /// negative means a save without the flag reads back false, which this reports as enabled,
        /// so the tutorial defaults to showing.
        /// </summary>
        public bool TutorialEnabled { get { return !TutorialOff; } set { TutorialOff = !value; } }

        /// <summary>
        /// Linear scan of Gangs that returns the first gang whose Id equals id, or null when none
        /// does. A null id matches a gang whose Id is null. Gangs must be non-null when this is
        /// called. Example: with MyGangId at its default "" and no gang whose Id is "",
        /// Find(MyGangId) returns null.
        /// </summary>
        public Gang Find(string id)
        {
            return Gangs.FirstOrDefault(g => g.Id == id);
        }

        /// <summary>
        /// Keys are kept as text ("F3", "I", "K", "J", "G") rather than as a key type, so the save
        /// holds the readable name.
        /// </summary>
        [DataMember(Order = 1)]
        public string MenuKey = "F3";
        [DataMember(Order = 33)]
        public string InventoryKey = "I";
        [DataMember(Order = 160)]
        public string GraffitiKey = "K";
        [DataMember(Order = 161)]
        public int SprayCanPrice = 150;
        /// <summary>
        /// Separate from LaunderCap further down (default 10). Each has its own Order and default,
        /// and changing one leaves the other alone.
        /// </summary>
        [DataMember(Order = 162)]
        public int LaunderGangCap = 15;
        [DataMember(Order = 163)]
        public int GraffitiAuthCapX10 = 10;    // x0.1, so 10 = +1
        // Which language folder loads. "auto" means follow the game's own language.
        [DataMember(Order = 194)]
        public string Language = "auto";

        [DataMember(Order = 2)]
        public bool GangWarEnabled = false;
        [DataMember(Order = 164)]
        public bool DebugMode = false;
        [DataMember(Order = 165)]
        public List<string> DeletedGangs = new List<string>();
        /// <summary>
        /// No initializer, so this stays null on a fresh object until something assigns it.
        /// </summary>
        [DataMember(Order = 166)]
        public string Difficulty;                // easy / normal / hard

        // ---------- how hard you have to work, per difficulty ----------
        [DataMember(Order = 203)]
        public int FightersEasy = 25;
        /// <summary>
        /// One fighter count per difficulty, 25, 35 and 45 by default, a step of 10 per level. This
        /// class never reads Difficulty to pick among them.
        /// </summary>
        [DataMember(Order = 204)]
        public int FightersNormal = 35;
        [DataMember(Order = 205)]
        public int FightersHard = 45;
        [DataMember(Order = 206)]
        public bool HideHud = false;

        [DataMember(Order = 210)] public int LiveMinutes = 20;
        [DataMember(Order = 211)] public int LiveDonoChance = 20;       // 0-100
        [DataMember(Order = 212)] public int LiveDonoPct = 100;
        [DataMember(Order = 213)] public int LiveCrowdPct = 100;
        [DataMember(Order = 214)] public int FriendOpinion = 40;
        [DataMember(Order = 215)] public int CombatDropPct = 20;

        [DataMember(Order = 216)] public int ShipIntervalMinutes = 25;
        [DataMember(Order = 217)] public int ShipChance = 50;           // 0-100
        [DataMember(Order = 218)] public int CoalitionPct = 40;         // 0-100
        [DataMember(Order = 219)] public int CoalitionStrength = 100;
        [DataMember(Order = 220)] public int AiAllianceMax = 1;         // most alliances an AI holds at once
        /// <summary>
        /// Starts at 0 and is saved, like the other Next* fields, so a scheduled roll survives a
        /// reload instead of resetting.
        /// </summary>
        [DataMember(Order = 221)] public float NextShipRoll = 0f;
        [DataMember(Order = 232)] public int PatrolCars = 2;            // how many gang patrol cars roam a district at a time
        [DataMember(Order = 233)] public int BrawlMinutes = 6;
        /// <summary>
        /// Same off-flag pattern as TutorialOff: false is both the default and what a save lacking
        /// the member gives.
        /// </summary>
        [DataMember(Order = 234)] public bool ResumeOff = false;
        /// <summary>
        /// Its Order (195) is out of sequence with its neighbours (232-234). Only the Order number,
        /// not position in the file, decides where the member is written.
        /// </summary>
        [DataMember(Order = 195)] public bool GangSkinOn = false;
        [DataMember(Order = 184)] public string StreakVoice = "male";   // "male" or "female"
        /// <summary>
        /// No initializer, so it is null until set, unlike Language or StreakVoice, which have
        /// string defaults.
        /// </summary>
        [DataMember(Order = 196)] public string GangSkinModel;
        [DataMember(Order = 9)]
        public bool WorldTerritories = false;
        /// <summary>
        /// Stored as a float. Past 16,777,216 a float can no longer hold every whole number (the
        /// next value up is 16,777,218), so very large totals lose precision in both the running
        /// value and the save.
        /// </summary>
        [DataMember(Order = 20)]
        public float PlayTime = 0f;
        [DataMember(Order = 21)]
        public float NextWarRoll = 0f;          // when the next sudden war check is
        [DataMember(Order = 45)]
        public float NextResourceTick = 0f;
        [DataMember(Order = 61)]
        public float NextExpansionRoll = 0f;
        [DataMember(Order = 90)]
        public float NextHitRoll = 0f;
        [DataMember(Order = 120)]
        public int SchemeSuccessBonus = 0;
        [DataMember(Order = 121)]
        public int SchemeDiscoveryBonus = 0;

        [DataMember(Order = 167)]
        public bool NeutralGoneShown = false;
        [DataMember(Order = 168)]
        public int CashBox = 0;
        /// <summary>
        /// A long, unlike the int CashBox, so this running total can pass int's limit of
        /// 2,147,483,647 without overflowing.
        /// </summary>
        [DataMember(Order = 169)]
        public long CashEarned = 0;
        [DataMember(Order = 170)]
        public float NextCashTick = 0f;
        [DataMember(Order = 171)]
        public int IncomePerResource = 12;
        [DataMember(Order = 172)]
        public int ResourceBuyPrice = 4000;
        [DataMember(Order = 173)]
        public int CrewTrainPrice = 20000;
        [DataMember(Order = 174)]
        public int CouncilTrainPrice = 40000;
        [DataMember(Order = 175)]
        public int FedIntervalMinutes = 30;
        [DataMember(Order = 176)]
        public int FedChance = 50;              // 0-100
        [DataMember(Order = 177)]
        public int FedDefendMinutes = 8;
        [DataMember(Order = 178)]
        public int FedRetakeMinutes = 10;
        [DataMember(Order = 179)]
        public float NextFedRoll = 0f;          // when the next round of raids is
        [DataMember(Order = 180)]
        public List<int> FedDistricts = new List<int>();
        [DataMember(Order = 181)]
        public bool FedIntroShown = false;
        /// <summary>
        /// No initializer, so the voice starts off (false), while StreakVoice already defaults to
        /// "male".
        /// </summary>
        [DataMember(Order = 183)]
        public bool StreakVoiceOn;
        [DataMember(Order = 185)]
        public List<string> RevengeGangs = new List<string>();
        /// <summary>
        /// Kept as a list separate from RevengeGangs. If entries are paired by index, both lists
        /// have to change together, because nothing in this class links them or checks that their
        /// lengths match.
        /// </summary>
        [DataMember(Order = 186)]
        public List<float> RevengeAt = new List<float>();
        [DataMember(Order = 187)]
        public int StrikeSalvos = 6;
        [DataMember(Order = 188)]
        public int StrikePerSalvo = 10;
        [DataMember(Order = 189)]
        public int ArmyMinutes = 5;
        [DataMember(Order = 190)]
        public int ArmySoldiers = 4;
        [DataMember(Order = 191)]
        public bool FromZero = false;
        /// <summary>
        /// Defaults to "" rather than null on a new object, but a save lacking the member gives
        /// null, so a check against "" alone does not cover both.
        /// </summary>
        [DataMember(Order = 192)]
        public string FromZeroDone = "";
        /// <summary>
        /// No initializer, so weapons are kept on death unless this is turned on.
        /// </summary>
        [DataMember(Order = 193)]
        public bool LoseWeaponsOnDeath;
        [DataMember(Order = 197)]
        public int HangoutsMax = 4;
        [DataMember(Order = 198)]
        public int StreetCrimeChance = 35;      // 0-100
        [DataMember(Order = 199)]
        public int PoliceRaidChance = 30;       // 0-100
        [DataMember(Order = 200)]
        public int RaidResistChance = 25;       // 0-100
        [DataMember(Order = 201)]
        public int MarketPricePct = 150;
        [DataMember(Order = 202)]
        public int MarketSellPct = 60;
        // ---------- start ----------
        [DataMember(Order = 230)]
        public int DistrictSize = 400;
        /// <summary>
        /// Paired with DistrictSize above (400 by default), and both sit among the highest Order
        /// values in the class.
        /// </summary>
        [DataMember(Order = 231)]
        public int SpawnFarthest = 100;

        [DataMember(Order = 46)]
        public int VansPerDistrict = 2;
        [DataMember(Order = 47)]
        public float VanRespawnMinutes = 30f;
        [DataMember(Order = 57)]
        public int NeutralCost = 15;
        [DataMember(Order = 58)]
        public int AttackCost = 30;
        [DataMember(Order = 59)]
        public float ExpansionIntervalMinutes = 20f;
        [DataMember(Order = 60)]
        public float ExpansionChance = 0.35f;
        [DataMember(Order = 62)]
        public float ActionCooldownMinutes = 30f;
        /// <summary>
        /// DataContractJsonSerializer writes a Dictionary as an array of Key/Value objects, not as
        /// a JSON object. Hand-edited saves have to follow that shape here and in the other
        /// Dictionary members.
        /// </summary>
        [DataMember(Order = 63)]
        public Dictionary<string, float> ActionLastRun = new Dictionary<string, float>();

        /// <summary>
        /// Larger than RadarBlipMax (600 against 200), so the full map draws blips further out than
        /// the minimap does.
        /// </summary>
        [DataMember(Order = 8)]
        public float MapBlipMax = 600f;
        [DataMember(Order = 14)]
        public float RadarBlipMax = 200f;       // how far away enemy gangs' turf blips show up on the minimap, in metres
        [DataMember(Order = 17)]
        public int MaxCompanions = 3;           // the most gang members you're followed by at once

        [DataMember(Order = 152)]
        public int CrewAuthorityStep = 30;
        [DataMember(Order = 153)]
        public int CrewExtraMax = 3;
        [DataMember(Order = 154)]
        public int CrewHospitalMinutes = 20;
        [DataMember(Order = 155)]
        public int CrewLifePrice = 10000;
        [DataMember(Order = 156)]
        public int CanDropChance = 5;           // 0-100
        [DataMember(Order = 157)]
        public int GraffitiAuthorityX10 = 2;    // x0.1, so 2 = +0.2
        [DataMember(Order = 95)]
        public int TraderRepPerDealCap = 4;
        [DataMember(Order = 96)]
        public int TraderHaggleMax = 30;
        [DataMember(Order = 97)]
        public float TraderHospitalMinutes = 60f;
        [DataMember(Order = 99)]
        public int TraderVehicleRep = 90;
        [DataMember(Order = 100)]
        public float EventIntervalMinutes = 18f;
        [DataMember(Order = 101)]
        public int EventChance = 70;
        [DataMember(Order = 102)]
        public float EventExpireMinutes = 10f;
        [DataMember(Order = 103)]
        public float NewsGapMinutes = 8f;
        [DataMember(Order = 104)]
        public int OpinionDecay = 100;
        [DataMember(Order = 105)]
        public int WarOpinion = -40;
        [DataMember(Order = 106)]
        public int TruceCost = 15;
        [DataMember(Order = 107)]
        public float TruceMinutes = 60f;
        [DataMember(Order = 108)]
        public int PactCost = 10;
        [DataMember(Order = 109)]
        public float PactMinutes = 120f;
        [DataMember(Order = 110)]
        public int AllianceOpinion = 50;
        [DataMember(Order = 111)]
        public int AllianceAuthority = 25;
        [DataMember(Order = 112)]
        public int BribeCost = 10;
        [DataMember(Order = 113)]
        public int BribeOpinion = 15;
        [DataMember(Order = 114)]
        public int TributeAmount = 3;
        [DataMember(Order = 115)]
        public int VassalShare = 25;
        [DataMember(Order = 116)]
        public int BusinessIncome = 2;
        [DataMember(Order = 117)]
        public int VendettaKillX100 = 50;          // +0.5
        [DataMember(Order = 118)]
        public float DiploCooldownMinutes = 10f;
        [DataMember(Order = 119)]
        public int SchemeTime = 100;
        [DataMember(Order = 122)]
        public int AiSchemeChance = 20;            // 0-100
        [DataMember(Order = 123)]
        public int CouncilCost = 10;
        [DataMember(Order = 124)]
        public int RewardCost = 5;
        [DataMember(Order = 125)]
        public int LoyaltyDrift = 3;
        [DataMember(Order = 126)]
        public int CouncilEffect = 100;
        [DataMember(Order = 127)]
        public int AuthorityGain = 60;
        [DataMember(Order = 128)]
        public float AssassinMinutes = 10f;
        [DataMember(Order = 129)]
        public int AiDiplomacyChance = 25;         // 0-100
        /// <summary>
        /// PowerAuthority and PowerCooldown start empty, so readers have to cope with a key that is
        /// absent rather than zero.
        /// </summary>
        [DataMember(Order = 130)]
        public Dictionary<string, int> PowerAuthority = new Dictionary<string, int>();
        [DataMember(Order = 131)]
        public Dictionary<string, int> PowerCooldown = new Dictionary<string, int>();
        [DataMember(Order = 132)]
        public int StashCash = 2000;
        [DataMember(Order = 133)]
        public int DrugsMax = 50;
        [DataMember(Order = 134)]
        public int SquadSize = 3;
        [DataMember(Order = 135)]
        public int SquadDelay = 10;
        [DataMember(Order = 136)]
        public int BodyguardMinutes = 5;
        [DataMember(Order = 137)]
        public int StrikeDamage = 30;
        [DataMember(Order = 138)]
        public int LeaderTribute = 50;
        /// <summary>
        /// Starts empty, so no building has a cost in this class until entries are added.
        /// </summary>
        [DataMember(Order = 140)]
        public Dictionary<string, int> BuildingCost = new Dictionary<string, int>();
        [DataMember(Order = 141)]
        public int MaxBuildings = 3;
        [DataMember(Order = 142)]
        public int OverflowPercent = 20;
        [DataMember(Order = 143)]
        public int SafehouseFighters = 3;
        [DataMember(Order = 144)]
        public int GarageBonus = 20;
        [DataMember(Order = 145)]
        public int LabIncome = 2;
        [DataMember(Order = 146)]
        public int CornerMoney = 1000;
        [DataMember(Order = 147)]
        public int LaunderPrice = 2500;
        [DataMember(Order = 148)]
        public int LaunderCap = 10;
        [DataMember(Order = 149)]
        public int LookoutBonus = 10;
        [DataMember(Order = 150)]
        public int MedicShare = 50;
        [DataMember(Order = 151)]
        public int SellPrice = 1000;
        [DataMember(Order = 54)]
        public string PossessKey = "J";
        [DataMember(Order = 55)]
        public int PossessHealth = 400;
        /// <summary>
        /// Defaults to "" on a new object, and Find then returns null unless some gang has an empty
        /// Id.
        /// </summary>
        [DataMember(Order = 3)]
        public string MyGangId = "";
        /// <summary>
        /// Order 7 puts the gang list early in the written output even though it is declared near
        /// the end of the class.
        /// </summary>
        [DataMember(Order = 7)]
        public List<Gang> Gangs = new List<Gang>();
        /// <summary>
        /// Nothing in this class keeps ZoneMin at or below ZoneMax, nor any other Min/Max pair
        /// (SpawnMin/SpawnMax, RaidMin/RaidMax, InvasionMin/InvasionMax, ResourceGrow, OwnIncome,
        /// SlowGrow, HitReward). Only the defaults do, for example 60 and 250, or 10 and 40.
        /// </summary>
        [DataMember(Order = 4)]
        public float ZoneMin = 60f;
        [DataMember(Order = 5)]
        public float ZoneMax = 250f;
        [DataMember(Order = 10)]
        public int SpawnMin = 10;
        [DataMember(Order = 11)]
        public int SpawnMax = 40;
        [DataMember(Order = 16)]
        public bool RadarZones = false;
        [DataMember(Order = 12)]
        public float NoticeSeconds = 15f;
        [DataMember(Order = 6)]
        public int MapAlpha = 120;
        [DataMember(Order = 15)]
        public int RadarRotationSign = -1;      // 1 or -1
        [DataMember(Order = 13)]
        public float FireSeconds = 30f;
        [DataMember(Order = 18)]
        public float ReturnSeconds = 30f;
        [DataMember(Order = 19)]
        public float OwnTurfWantedDelay = 45f;
        [DataMember(Order = 22)]
        public float WarIntervalMinutes = 10f;
        /// <summary>
        /// Chances stored as floats, such as this 0.25, ExpansionChance 0.35, InvasionChance and
        /// ResourceGrowChance, are on a different scale from the int chances marked 0-100, such as
        /// HitChance 25. Putting 25 here or 0.25 there changes the odds completely.
        /// </summary>
        [DataMember(Order = 23)]
        public float WarChance = 0.25f;
        [DataMember(Order = 24)]
        public float WarMinutes = 3f;            // how long a sudden war lasts
        [DataMember(Order = 25)]
        public int RaidMin = 5;
        [DataMember(Order = 26)]
        public int RaidMax = 12;
        [DataMember(Order = 27)]
        public float RespawnMinutes = 20f;
        [DataMember(Order = 28)]
        public float NeutralCaptureSeconds = 90f;
        [DataMember(Order = 29)]
        public int NeutralMinCompanions = 2;
        [DataMember(Order = 30)]
        public float InvasionChance = 0.25f;
        [DataMember(Order = 31)]
        public int InvasionMin = 3;
        [DataMember(Order = 32)]
        public int InvasionMax = 10;

        // ---------- resources ----------
        [DataMember(Order = 40)]
        public float ResourceTickMinutes = 60f;
        /// <summary>
        /// ResourceGrowMin/ResourceGrowMax (5 and 10) and ResourceLossMax (5) sit alongside
        /// ResourceTickMinutes (60) and ResourceGrowChance (0.7).
        /// </summary>
        [DataMember(Order = 41)]
        public int ResourceGrowMin = 5;
        [DataMember(Order = 42)]
        public int ResourceGrowMax = 10;
        [DataMember(Order = 43)]
        public int ResourceLossMax = 5;
        [DataMember(Order = 44)]
        public float ResourceGrowChance = 0.7f;

        [DataMember(Order = 56)]
        public string UnloadKey = "G";

        [DataMember(Order = 64)]
        public int BrawlSide = 30;
        [DataMember(Order = 65)]
        public int BrawlHpBonus = 20;
        [DataMember(Order = 66)]
        public int BrawlReward = 25;
        [DataMember(Order = 67)]
        public int NegotiationChance = 35;
        [DataMember(Order = 68)]
        public int NegotiationReward = 10;
        [DataMember(Order = 69)]
        public int RaidEnemies = 40;
        [DataMember(Order = 70)]
        public int RaidReward = 40;
        [DataMember(Order = 71)]
        public float CarMinutes = 3f;
        [DataMember(Order = 72)]
        public int CarReward = 15;
        [DataMember(Order = 73)]
        public int CarPenalty = 10;
        [DataMember(Order = 74)]
        public int DealTarget = 5;
        [DataMember(Order = 75)]
        public int DealRisk = 5;
        [DataMember(Order = 76)]
        public float DealMinutes = 8f;
        [DataMember(Order = 77)]
        public int DealDrain = 35;
        [DataMember(Order = 78)]
        public int DealReward = 15;
        // ---------- ownership ----------
        [DataMember(Order = 79)]
        public int OwnIncomeMin = 2;
        [DataMember(Order = 80)]
        public int OwnIncomeMax = 4;
        /// <summary>
        /// Threshold of 70 that pairs with SlowGrowMin/SlowGrowMax (1 and 3), which are lower than
        /// OwnIncomeMin/OwnIncomeMax (2 and 4).
        /// </summary>
        [DataMember(Order = 81)]
        public int SlowGrowAbove = 70;
        [DataMember(Order = 82)]
        public int SlowGrowMin = 1;
        [DataMember(Order = 83)]
        public int SlowGrowMax = 3;
        /// <summary>
        /// Follows the hundredths scale noted on VendettaKillX100 (50 = +0.5), so 286 reads as
        /// 2.86. Integer storage keeps the two decimals exact in the save.
        /// </summary>
        [DataMember(Order = 84)]
        public int KillDrainX100 = 286;
        [DataMember(Order = 85)]
        public float HitIntervalMinutes = 20f;
        [DataMember(Order = 86)]
        public int HitChance = 25;                 // 0-100
        [DataMember(Order = 87)]
        public int HitCarsMax = 3;
        [DataMember(Order = 88)]
        public int HitRewardMin = 10;
        [DataMember(Order = 89)]
        public int HitRewardMax = 30;
        [DataMember(Order = 91)]
        public Dictionary<string, float> TraderRep = new Dictionary<string, float>();  // keyed by trader id
        /// <summary>
        /// An int count per key, where TraderRep and TraderHospitalUntil hold floats. The three
        /// dictionaries are independent, so a trader can have an entry in one and not the others.
        /// </summary>
        [DataMember(Order = 92)]
        public Dictionary<string, int> TraderVolume = new Dictionary<string, int>();
        [DataMember(Order = 93)]
        public Dictionary<string, float> TraderHospitalUntil = new Dictionary<string, float>();
        /// <summary>
        /// TraderRepRate (100) sits with TraderRepPerDealCap (4), TraderWeaponRep (50) and
        /// TraderVehicleRep (90), which are scattered across Orders 94-99 rather than grouped in
        /// the file.
        /// </summary>
        [DataMember(Order = 94)]
        public int TraderRepRate = 100;
        [DataMember(Order = 98)]
        public int TraderWeaponRep = 50;
    }
}

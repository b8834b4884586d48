/*
 * Keeps lifetime counters and the achievements they unlock, stored as one JSON document through
 * Storage. Load replaces the empty in-memory StatsFile with the saved one. Add and Max change a
 * counter, mark the data dirty and call Check, which scans the All table for entries reading that
 * counter and records each newly reached goal with the local date, a toast and an immediate save.
 * Tick, fed elapsed seconds, turns full minutes into the "minutes" counter, derives "hours" from
 * it and writes pending changes at most every 30 seconds.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace StreetsOfLS.Core
{
	/// <summary>
	/// The whole persisted state; both dictionaries are serialized in member order, counters first.
	/// </summary>
	[DataContract]
	public class StatsFile
	{
		/// <summary>
		/// Counter name to running total; a name absent here reads as 0 through Stats.Get.
		/// </summary>
		[DataMember(Order = 0)]
		public Dictionary<string, long> Counters = new Dictionary<string, long>();

		/// <summary>Achievement id -> date earned (yyyy-MM-dd).</summary>
		[DataMember(Order = 1)]
		public Dictionary<string, string> Earned = new Dictionary<string, string>();
	}

	/// <summary>
	/// One row of the achievement table: earned when the counter named by Stat reaches Goal.
	/// </summary>
	public class AchievementDef
	{
		/// <summary>
		/// Key for the earned date and for the "ach." locale strings.
		/// </summary>
		public string Id;

		/// <summary>The counter this one reads.</summary>
		public string Stat;

		/// <summary>Category it's listed under (Stats.Categories).</summary>
		public string Category;

		/// <summary>
		/// Compared with &gt;=, so a goal of 1 is met by the first Add of that counter.
		/// </summary>
		public long Goal;
	}

	/// <summary>
	/// Lifetime progress, kept in scripts/StreetsOfLS/stats.json.
	/// An achievement is earned as soon as the counter it reads reaches its goal.
	/// </summary>
	public static class Stats
	{
		private const string FileName = "stats.json";

		/// <summary>
		/// Starts as an empty file so Get and Add work even before Load has run.
		/// </summary>
		private static StatsFile data = new StatsFile();

		/// <summary>
		/// Set by Add and Max, cleared only by Save; Tick writes only while it is true.
		/// </summary>
		private static bool dirty;

		/// <summary>
		/// A Ui.Ui.Time timestamp; it starts at 0, so the first Tick already passes the check.
		/// </summary>
		private static float nextSave;

		/// <summary>
		/// Short builder that keeps each row of the All table on one line.
		/// </summary>
		private static AchievementDef A(string id, string stat, long goal, string cat)
		{
			return new AchievementDef { Id = id, Stat = stat, Goal = goal, Category = cat };
		}

		// ----- counters -----

		public static void Load()
		{
			// Storage.Load returns null for a missing or unreadable file, and both cases fall back
			// to empty progress.
			data = Storage.Load<StatsFile>(FileName) ?? new StatsFile();

			// a file missing a key would throw on first read, and the tick calls Get() forever after
			if(data.Counters == null)
			{
				data.Counters = new Dictionary<string, long>();
			}

			if(data.Earned == null)
			{
				// Earned, EarnedOn, EarnedCount and Check all read this dictionary without a null
				// check.
				data.Earned = new Dictionary<string, string>();
			}
		}

		/// <summary>
		/// Storage.Save catches and logs its own errors, so this call does not throw.
		/// </summary>
		public static void Save()
		{
			Storage.Save(FileName, data);

			dirty = false;
		}

		/// <summary>Start the achievements over.</summary>
		public static void Reset()
		{
			// The fresh in-memory data is written again by the next save.
			data = new StatsFile();

			Storage.Delete(FileName);
		}

		public static long Get(string key)
		{
			long n;

			// A missing counter reads as 0, so the first Add("kills") stores 1.
			return data.Counters.TryGetValue(key, out n) ? n : 0;
		}

		public static void Add(string key, long n = 1)
		{
			// A zero change skips the dirty flag and the achievement scan. A negative n lowers the
			// counter, but nothing is ever removed from Earned.
			if(n == 0)
			{
				return;
			}

			// The dirty flag must be set here, or Tick would never persist this change.
			data.Counters[key] = Get(key) + n;
			dirty = true;

			Check(key);
		}

		/// <summary>Keep <paramref name="value"/> only if it beats what's stored - for records like hours played.</summary>
		public static void Max(string key, long value)
		{
			// Equal values also return: with 3 stored, Max(key, 3) writes nothing and triggers no
			// check.
			if(value <= Get(key))
			{
				return;
			}

			data.Counters[key] = value;
			dirty = true;

			Check(key);
		}

		public static bool Earned(string id)
		{
			return data.Earned.ContainsKey(id);
		}

		/// <summary>The stored "yyyy-MM-dd", or null if it isn't earned.</summary>
		public static string EarnedOn(string id)
		{
			string d;

			return data.Earned.TryGetValue(id, out d) ? d : null;
		}

		public static int EarnedCount
		{
			get { return data.Earned.Count; }
		}

		/// <summary>
		/// Every entry that reads this counter is tested, so one jump can earn several. Example:
		/// Add("kills", 50) from 0 earns firstblood and cleaner in table order, saving once for
		/// each.
		/// </summary>
		private static void Check(string key)
		{
			foreach(AchievementDef a in All)
			{
				// Skips rows for other counters, rows already earned, and rows whose goal is not
				// yet reached.
				if(a.Stat != key || Earned(a.Id) || Get(key) < a.Goal)
				{
					continue;
				}

				// Stored in local time as "yyyy-MM-dd"; EarnedOn returns this string unchanged.
				data.Earned[a.Id] = DateTime.Now.ToString("yyyy-MM-dd");

				// The title and description come from locale keys "ach.<id>" and "ach.<id>.d".
				Ui.Toast.Show(Loc.T("ach.earned"), Loc.T("ach." + a.Id), new Ui.Col(242, 197, 17), Loc.T("ach." + a.Id + ".d"));
				Log.Write("Achievement: " + a.Id);

				Save();		// so a crash right after doesn't lose it
			}
		}

		// ----- tick -----

		private static float secondCarry;

		/// <summary>
		/// dt is in seconds; leftovers carry over between calls.
		/// </summary>
		public static void Tick(float dt)
		{
			secondCarry += dt;

			// At most one minute is credited per call, because this is an if and not a loop; an
			// excess above 60 stays in the carry for later calls.
			if(secondCarry >= 60)
			{
				secondCarry -= 60;

				Add("minutes");
				// Integer division: 119 minutes give 1 hour and 120 give 2. Max keeps a higher
				// stored value, and crossing an hour goal earns local or oldtimer.
				Max("hours", Get("minutes") / 60);
			}

			// saved at most every 30 seconds, and only when something changed
			if(Ui.Ui.Time >= nextSave)
			{
				// The timer moves forward even when nothing changed, so a change waits up to 30
				// seconds before it is written.
				nextSave = Ui.Ui.Time + 30;

				if(dirty)
				{
					Save();
				}
			}
		}

		// ----- the list -----
		//
		// ids stay stable - the stored date and the locale strings are keyed on them.

		/// <summary>In the order the screen shows them.</summary>
		public static readonly string[] Categories = { "gangs", "items", "trade", "jobs", "property", "general" };

		/// <summary>
		/// The same strings as Categories, for use in the table rows.
		/// </summary>
		public const string Gangs = "gangs", Items = "items", Trade = "trade", Jobs = "jobs", Property = "property", General = "general";

		/// <summary>
		/// Several rows may share a counter ("deals" feeds pusher, bigdeal and kingpin); each is
		/// checked on its own, in this order.
		/// </summary>
		public static readonly AchievementDef[] All = {
			// Combat & gangs
			A("firstblood",		"kills",			1,			Gangs),
			A("cleaner",		"kills",			50,			Gangs),
			A("butcher",		"kills",			250,			Gangs),
			A("deathangel",		"kills",			1000,		Gangs),
			A("corner",			"captured",			1,			Gangs),
			A("expansion",		"captured",			10,			Gangs),
			A("conqueror",		"captured",			50,			Gangs),
			A("colonist",		"neutral",			5,			Gangs),
			A("firstwar",		"warswon",			1,			Gangs),
			A("commander",		"warswon",			10,			Gangs),
			A("warlord",		"warswon",			30,			Gangs),
			A("beaten",			"districtslost",	5,			Gangs),
			A("syndicate",		"rank",				6,			Gangs),
			A("kings",			"rank",				10,			Gangs),
			A("wholecity",		"finale",			1,			Gangs),
			A("respected",		"authority",		50,			Gangs),
			A("legend",			"authority",		100,		Gangs),
			A("beheading",		"leaderskilled",	1,			Gangs),
			A("headhunter",		"leaderskilled",	5,			Gangs),
			A("army",			"armycalls",		1,			Gangs),
			A("general",		"armycalls",		10,			Gangs),
			A("skyfire",		"strikes",			5,			Gangs),
			A("fromzero10",		"fromzero",			10,			Gangs),
			A("fromzero50",		"fromzero",			50,			Gangs),
			A("fixer",			"events",			10,			Gangs),
			A("sage",			"events",			50,			Gangs),
			A("puppeteer",		"schemesok",		5,			Gangs),
			A("clumsy",			"schemesfound",		5,			Gangs),
			A("diplomat",		"pacts",			5,			Gangs),
			A("shoulder",		"alliances",		1,			Gangs),
			A("judas",			"betrayals",		1,			Gangs),
			A("bloodfeud",		"vendettas",		1,			Gangs),
			A("council",		"councillors",		7,			Gangs),
			A("builder",		"buildings",		1,			Gangs),
			A("developer",		"buildings",		10,			Gangs),
			A("cleanmoney",		"laundered",		100,		Gangs),
			A("fullstash",		"stashmoney",		1000000,		Gangs),
			A("businessman",	"actions",			10,			Gangs),
			A("fistfighter",	"brawls",			5,			Gangs),
			A("raider",			"raids",			5,			Gangs),
			A("carthief",		"bosscars",			5,			Gangs),
			A("pusher",			"deals",			5,			Gangs),
			A("negotiator",		"negotiations",		5,			Gangs),
			A("bulletproof",	"hitmen",			5,			Gangs),
			A("bodysnatcher",	"possessions",		10,			Gangs),
			A("callafriend",	"powers",			25,			Gangs),
			A("motorcade",		"motorcades",		1,			Gangs),
			A("airborne",		"aircraft",			5,			Gangs),
			A("crew",			"companions",		10,			Gangs),
			A("veteran",		"companionlevel",	10,			Gangs),
			A("rip",			"companionsdead",	1,			Gangs),
			A("streetfriends",	"uniquefriends",	3,			Gangs),
			A("streetall",		"sm.kinds",			7,			Gangs),
			A("rapfan",			"hang.battle",		3,			Gangs),
			A("blockparty",		"hang.any",			25,			Gangs),
			A("raided",			"raid.seen",		1,			Gangs),
			A("bailout",		"raid.rescue",		3,			Gangs),
			A("fence",			"market.buy",		5,			Gangs),
			A("offtruck",		"market.sell",		10,			Gangs),
			A("artist",			"graffiti",			10,			Gangs),
			A("painter",		"graffitiover",		25,			Gangs),
			A("hardking",		"finale.hard",		1,			Gangs),
			A("neutralgone",	"neutralgone",		1,			Gangs),
			A("rentier",		"cashearned",		100000,		Gangs),
			A("tycoon",			"cashearned",		1000000,		Gangs),
			A("investor",		"resbought",		100,		Gangs),
			A("coach",			"trainings",		10,			Gangs),
			A("doublekill",		"ks.double",		1,			Gangs),
			A("monsterkill",	"ks.monster",		1,			Gangs),
			A("killingspree",	"ks.spree",			1,			Gangs),
			A("godlike",		"ks.godlike",		1,			Gangs),
			A("wickedsick",		"ks.wickedsick",	1,			Gangs),
			A("announcer",		"streaks",			50,			Gangs),
			A("fedwall",		"fedsrepelled",		1,			Gangs),
			A("fedfortress",	"fedsrepelled",		10,			Gangs),
			A("fedretake",		"fedretaken",		1,			Gangs),
			// Items & loot
			A("picker",			"picked",			50,			Items),
			A("hoarder",		"picked",			500,		Items),
			A("legendary",		"legendary",		1,			Items),
			A("roleplayer",		"used",				25,			Items),
			A("lostall",		"inventorylost",	1,			Items),
			A("musician",		"chords",			100,		Items),
			A("foodie",			"eaten",			50,			Items),
			// Trading
			A("trader",			"trademoney",		100000,		Trade),
			A("millionaire",	"trademoney",		1000000,		Trade),
			A("insider",		"traderrep",		100,		Trade),
			A("nodiscount",		"tradersbeaten",	1,			Trade),
			A("fleet",			"vehiclesbought",	5,			Trade),
			A("arsenal",		"weaponsbought",	10,			Trade),
			A("smuggler",		"smuggled",			10,			Trade),
			A("haggler",		"haggled",			25,			Trade),
			// Jobs
			A("vigilante12",	"job.vigilante",	12,			Jobs),
			A("paramedic12",	"job.paramedic",	12,			Jobs),
			A("firefighter12",	"job.firefighter",	12,			Jobs),
			A("taxi50",			"job.taxi",			50,			Jobs),
			A("pimp10",			"job.pimp",			10,			Jobs),
			A("trucker25",		"job.trucker",		25,			Jobs),
			A("jobmoney",		"jobmoney",			250000,		Jobs),
			A("online1",		"onlinecars",		1,			Jobs),
			A("online25",		"onlinecars",		25,			Jobs),
			A("online100",		"onlinecars",		100,		Jobs),
			// Property (apartments & garages)
			A("newhome",		"props.owned",		1,			Property),
			A("landlord",		"props.owned",		5,			Property),
			A("mogul",			"props.owned",		20,			Property),
			A("parked",			"props.stored",		1,			Property),
			A("carpark",		"props.stored",		50,			Property),
			A("fullgarage",		"props.fullgarage",	1,			Property),
			A("bigspender",		"props.spent",		5000000,		Property),
			A("sleeper",		"props.rests",		10,			Property),
			// General
			A("local",			"hours",			10,			General),
			A("oldtimer",		"hours",			50,			General),
			// Later additions
			A("golive",			"stream.started",	1,			Gangs),
			A("streamer",		"stream.viewers",	500,		Gangs),
			A("bigdeal",		"deals",			1,			Gangs),
			A("kingpin",		"deals",			10,			Gangs),
			A("hijacker",		"hijacks",			1,			Gangs),
			A("highwayman",		"hijacks",			10,			Gangs),
			A("armored",		"use.plate",		25,			Items),
			A("safekeeping",	"stash.in",			100,		Items)
		};
	}
}

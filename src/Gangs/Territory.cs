using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using StreetsOfLS.Core;

namespace StreetsOfLS.Gangs
{
    /// <summary>
    /// The whole map split into rectangles, grouped into districts that a gang owns or that are free.
    /// Rectangles over water are dropped.
    /// </summary>
    public class Territory
    {
        private const float MinX = -4000f, MaxX = 4400f, MinY = -4000f, MaxY = 8400f;

        // The Los Santos built-up area (approx.). Rectangles overlapping it count as city; the rest
        // belong to the 3D world.
        private const float CityX1 = -3200f, CityX2 = 1900f, CityY1 = -3700f, CityY2 = 1600f;

        // Rectangle cuts happen on this grid so shared edges line up.
        private const float Snap = 5f;

        public const int StartDistricts = 5;
        public const int BigGangDistricts = 12;
        public const int BigGangs = 2;

        private const string File = "territories.json";

        /// <summary>Resources a newly owned district starts with when none are given.</summary>
        public const int FreshResources = 25;
        private bool dirty;
        public int Revision { get; private set; }
        public List<WarState> Wars { get; private set; } = new List<WarState>();
        private int seed;

        // Water test: a 3x3 grid of probes per block; a block is water when 5 of them are OCEANA
        // or below sea level.
        private const int WaterTestVersion = 3;

        // Terrain height below this means open water.
        private const float SeaLevelLand = 1.2f;

        // Whether the heightmap decides water; Generate falls back to zone names when it answers too few blocks.
        private static bool useHeightmap = true;
        private List<(Vector2 A, Vector2 B, int DistrictA, int DistrictB)> borders;

        /// <summary>Region smaller than this, lonely on the terrain, is noise: dropped from the list.</summary>
        private const float SpeckArea = 40000f;

        private const int DisplayMapOnly = 3;

        /// <summary>
        /// Replaced in Generate; a loaded map keeps its saved districts and does not use it.
        /// </summary>
        private float DistrictArea = 160000f;

        private readonly List<Zone> zones = new List<Zone>();
        private readonly Dictionary<int, List<Zone>> districts = new Dictionary<int, List<Zone>>();
        private readonly Dictionary<int, HashSet<int>> districtNeighbours = new Dictionary<int, HashSet<int>>();
        private readonly List<int> blips = new List<int>();

        /// <summary>Current resources of each district; absent counts as 0.</summary>
        private readonly Dictionary<int, int> resources = new Dictionary<int, int>();

        /// <summary>Buildings per district (building ids); cleared when the district changes owner.</summary>
        private readonly Dictionary<int, List<string>> buildings = new Dictionary<int, List<string>>();
        /// <summary>Per-district stash, fed by the share of resources the cap turns away.</summary>
        private readonly Dictionary<int, int> stashRes = new Dictionary<int, int>();
        private readonly Dictionary<int, int> stashMoney = new Dictionary<int, int>();
        private readonly Dictionary<int, float> stashCarry = new Dictionary<int, float>();

        /// <summary>Organization wiring (set in Holdings.cs): what a stash slice reaches, what it furthers,
        /// and how a district grows its fighter pool.</summary>
        public Func<string> OverflowGang = () => "";
        public Func<int> OverflowPercent = () => 20;
        public Func<int, int> FighterBonus = _ => 0;

        private readonly Random resRnd = new Random();

        public IReadOnlyList<string> Buildings(int d) => buildings.TryGetValue(d, out var l) ? (IReadOnlyList<string>)l : Array.Empty<string>();
        public bool HasBuilding(int d, string id) => buildings.TryGetValue(d, out var l) && l.Contains(id);
        public void AddBuilding(int d, string id)
        {
            if (!buildings.TryGetValue(d, out var l)) buildings[d] = l = new List<string>();
            if (!l.Contains(id)) l.Add(id);
            Save();
        }
        public int StashRes(int d) => stashRes.TryGetValue(d, out var v) ? v : 0;
        public int StashMoney(int d) => stashMoney.TryGetValue(d, out var v) ? v : 0;
        public void AdjustStash(int d, int res, int money, bool save = true)
        {
            stashRes[d] = Math.Max(0, StashRes(d) + res);
            stashMoney[d] = Math.Max(0, StashMoney(d) + money);
            Revision++;
            if (save) Save(); else dirty = true;
        }
        public static int MaxFighters => Difficulty.MaxFighters;
        public IReadOnlyList<Zone> AllZones => zones;
        public int Resources(int d) => resources.TryGetValue(d, out var r) ? r : 0;
        /// <summary>
        /// Clamped to 0..100, the same range AdjustResources keeps.
        /// </summary>
        public void SetResources(int d, int value) { resources[d] = Math.Max(0, Math.Min(100, value)); Revision++; Save(); }

        /// <summary>Total a gang's territory can throw in one day (gang level).</summary>
        public int TotalResources(string gangId, Settings s) => DistrictsOf(gangId, s).Sum(Resources);

        public event Action<string, int> ResourcesChanged;

        /// <summary>Spends from the gang's districts, richest first. True if paid.</summary>
        public bool SpendResources(string gangId, int amount, Settings s)
        {
            // Returns true without saving or raising ResourcesChanged.
            if (amount <= 0) return true;
            var owned = DistrictsOf(gangId, s).Where(d => Resources(d) > 0).ToList();
            if (owned.Sum(Resources) < amount) return false;
            int left = amount;
            while (left > 0)
            {
                owned = owned.Where(d => Resources(d) > 0).OrderByDescending(Resources).ToList();
                // Each pass re-sorts richest first and offers every district an equal share of
                // what is left, at least 1. Example: districts at 50, 10 and 5 paying 30 give 10,
                // 10 and 5 on the first pass, then the 40 pays the last 5.
                int share = Math.Max(1, left / owned.Count);
                foreach (int d in owned)
                {
                    if (left == 0) break;
                    int take = Math.Min(Math.Min(share, Resources(d)), left);
                    resources[d] = Resources(d) - take;
                    left -= take;
                    if (take > 0) ResourcesChanged?.Invoke(gangId, -take);
                }
            }
            Revision++; Save();
            return true;
        }

        /// <summary>Shares an amount across the gang's districts below the cap, in up to ten passes. Returns the total actually raised. Saves immediately.</summary>
        public int GiveResources(string gangId, int amount, Settings s)
        {
            var owned = DistrictsOf(gangId, s);
            if (owned.Count == 0 || amount <= 0) return 0;
            int gained = 0;
            int left = amount;
            // Round robin of share size, always over the districts still below the cap, so surplus from
            // capped districts flows to the others and nothing is lost.
            for (int pass = 0; pass < 10 && left > 0; pass++)
            {
                // Recomputed every pass, so districts that hit 100 drop out and later shares grow.
                var open = owned.Where(d => Resources(d) < 100).ToList();
                if (open.Count == 0) break;
                // Example: 7 over 3 open districts gives 2 each on pass one, leaving 1; pass two
                // shares max(1, 0) = 1.
                int share = Math.Max(1, left / open.Count);
                foreach (int d in open)
                {
                    if (left == 0) break;
                    // Left goes down only by what was really added, so a district at 98 offered 5
                    // uses up 2 and the other 3 stays for the next pass. Saving is deferred to the
                    // single Save below.
                    int g = AdjustResources(d, Math.Min(share, left), save: false);
                    gained += g; left -= g;
                }
            }
            Save();
            return gained;
        }

        /// <summary>Spends up to amount, as much as the gang has. Returns what was spent.</summary>
        public int DrainResources(string gangId, int amount, Settings s)
        {
            // Asking only for what the gang holds means SpendResources never refuses for lack of
            // funds.
            int before = Math.Min(amount, TotalResources(gangId, s));
            if (!SpendResources(gangId, before, s)) return 0;
            return before;
        }

        /// <summary>Change one district's resources by delta and save. Returns the signed change applied.</summary>
        public int AdjustResources(int d, int delta, bool save = true)
        {
            int old = Resources(d);
            resources[d] = Math.Max(0, Math.Min(100, old + delta));
            Revision++;
            // Diff is the change actually applied after clamping to 0..100; delta minus diff is
            // what the cap turned away.
            int diff = resources[d] - old;
            // Part of what the cap turned away goes to the owner's stash when the owner is the overflow gang.
            if (delta > diff && delta > 0 && DistrictOwner(d) != "" && DistrictOwner(d) == OverflowGang())
            {
                // Fractions of the stash share carry over per district. Example: at 20%, 3 turned
                // away twice adds 0.6 and then 1.2, so one unit reaches the stash and 0.2 is kept.
                // The owner check stops a free district from matching an overflow gang of "".
                stashCarry.TryGetValue(d, out var carry);
                carry += (delta - diff) * OverflowPercent() / 100f;
                int whole = (int)carry;
                stashCarry[d] = carry - whole;
                if (whole > 0) stashRes[d] = StashRes(d) + whole;
            }
            if (diff != 0) ResourcesChanged?.Invoke(DistrictOwner(d), diff);
            if (save) Save(); else dirty = true;
            return diff;
        }

        /// <summary>Flush deferred edits (fight damage) once per day instead of one file write each.</summary>
        public void SaveIfDirty() { if (dirty) Save(); }

        /// <summary>Defenders in a district: its resource share of the full pool; none when free.</summary>
        public int Fighters(int d) => DistrictOwner(d) == "" ? 0 : (int)Math.Round(Resources(d) * MaxFightersOf(d) / 100f);
        /// <summary>Fighters a full district can field.</summary>
        public int MaxFightersOf(int d) => MaxFighters + FighterBonus(d);

        /// <summary>Local name of the district's biggest neighbourhood (its landmark covers the most area).</summary>
        public string AreaName(int d)
        {
            // Neighbourhoods are weighed by summed zone area, not by zone count.
            var code = DistrictZones(d).GroupBy(z => z.Code).OrderByDescending(g => g.Sum(z => z.Area)).FirstOrDefault()?.Key;
            if (string.IsNullOrEmpty(code)) return "";
            var name = Game.GetLocalizedString(code);
            // A missing or "NULL" translation falls back to the raw code.
            return string.IsNullOrEmpty(name) || name == "NULL" ? code : name;
        }

        public bool Loaded { get; private set; }

        /// <summary>Wipes the map so a fresh generate can run.</summary>
        public void Reset()
        {
            HideBlips();
            zones.Clear();
            districts.Clear();
            districtNeighbours.Clear();
            borders = null;
            Wars = new List<WarState>();
            buildings.Clear();
            stashRes.Clear(); stashMoney.Clear(); stashCarry.Clear();
            Loaded = false;
            // Deleting the file makes the next LoadOrGenerate generate anew; Generate also clears
            // the resources.
            Storage.Delete(File);
        }

        /// <summary>World zones count only while world territories are enabled.</summary>
        public static bool Active(Zone z, Settings s) => !z.World || s.WorldTerritories;

        /// <summary>
        /// Counts zones, not districts.
        /// </summary>
        public int CountFor(string gangId, Settings s) => zones.Count(z => z.Gang == gangId && Active(z, s));

        public Zone ZoneAt(Vector3 p, Settings s)
        {
            foreach (var z in zones)
                if (z.Contains(p.X, p.Y)) return Active(z, s) ? z : null;
            return null;
        }

        public string OwnerAt(Vector3 p, Settings s)
        {
            var z = ZoneAt(p, s);
            // Null both off the map and over free or inactive land.
            return z != null && z.Gang != "" ? z.Gang : null;
        }

        // --- Districts (map blocks) ---

        /// <summary>Zones of a block (areas on the map), or an empty list.</summary>
        public List<Zone> DistrictZones(int district) => districts.TryGetValue(district, out var l) ? l : new List<Zone>();
        public IEnumerable<int> DistrictIds => districts.Keys;
        /// <summary>
        /// Every zone of a district carries the same gang, since SetOwnerNoSave writes all of them,
        /// so the first zone speaks for the district. District lists are never empty because they
        /// are built from existing zones.
        /// </summary>
        public string DistrictOwner(int d) => districts.TryGetValue(d, out var l) && l.Count > 0 ? l[0].Gang : "";
        public bool DistrictActive(int d, Settings s) => districts.TryGetValue(d, out var l) && l.Count > 0 && Active(l[0], s);

        /// <summary>Area-weighted centre of the district, for the map labels.</summary>
        public Vector2 DistrictCenter(int d)
        {
            var zs = DistrictZones(d);
            if (zs.Count == 0) return Vector2.Zero;
            float area = 0f, sx = 0f, sy = 0f;
            // Example: area 100 at (0,0) and area 300 at (4,0) weigh in at (3,0).
            foreach (var z in zs) { area += z.Area; sx += z.Center.X * z.Area; sy += z.Center.Y * z.Area; }
            return new Vector2(sx / area, sy / area);
        }

        public IEnumerable<int> Neighbours(int d) => districtNeighbours.TryGetValue(d, out var s) ? s : Array.Empty<int>();

        public List<int> DistrictsOf(string gangId, Settings s)
            => districts.Where(kv => kv.Value[0].Gang == gangId && Active(kv.Value[0], s)).Select(kv => kv.Key).ToList();

        public List<int> AllDistrictsOf(string gangId)
            => districts.Where(kv => kv.Value[0].Gang == gangId).Select(kv => kv.Key).ToList();

        /// <summary>Changes which gang holds a district, saves and raises OwnerChanged.</summary>
        public void SetDistrictOwner(int district, string gangId)
        {
            string old = DistrictOwner(district);
            // The fractional stash carry stays with the district.
            if (old != (gangId ?? "")) { buildings.Remove(district); stashRes.Remove(district); stashMoney.Remove(district); }  // a new owner starts fresh
            SetOwnerNoSave(district, gangId ?? "");
            Save();
            // Raised after the save, with the previous owner and "" for free.
            OwnerChanged?.Invoke(district, old, gangId ?? "");
        }

        public event Action<int, string, string> OwnerChanged;

        /// <summary>Loads the saved split, or builds it the first time.</summary>
        public void LoadOrGenerate(Settings settings)
        {
            zones.Clear();
            var file = Storage.Load<TerritoryFile>(File);
            // Only version 4 files load; anything else rebuilds the whole map.
            if (file != null && file.Version == TerritoryFile.CurrentVersion && file.Zones != null && file.Zones.Count > 0)
            {
                foreach (var z in file.Zones)
                {
                    if (z.Gang == null) z.Gang = "";
                    if (z.Code == null) z.Code = "";
                    zones.Add(z);
                }
                Wars = file.Wars ?? new List<WarState>();
                resources.Clear();
                buildings.Clear(); stashRes.Clear(); stashMoney.Clear();
                if (file.Districts != null)
                    foreach (var d in file.Districts)
                    {
                        resources[d.Id] = d.Resources;
                        if (d.Buildings != null && d.Buildings.Count > 0) buildings[d.Id] = d.Buildings;
                        if (d.StashRes > 0) stashRes[d.Id] = d.StashRes;
                        if (d.StashMoney > 0) stashMoney[d.Id] = d.StashMoney;
                    }
                seed = file.Seed;
                var prunedNow = false;

                Log.Write($"Loaded {zones.Count} territories, {Wars.Count} wars.");
                LogHeights();
                // Save always writes WaterPass 3, so this pruning runs at most once per older
                // file.
                if (file.WaterPass < WaterTestVersion)
                {
                    // Saved before the current water test: drop zones over water, unless the test flags too many.
                    var lost = zones.Where(z => Sample(z.X1, z.Y1, z.X2, z.Y2).Water).ToList();
                    // Example: 100 zones allow up to 30 removals; 31 flagged means the test is not
                    // trusted and nothing goes.
                    if (lost.Count <= zones.Count * 0.3f)
                    {
                        foreach (var z in lost) zones.Remove(z);
                        Log.Write($"Removed {lost.Count} territories over water.");
                    }
                    else Log.Write($"Water test flagged {lost.Count}/{zones.Count} territories: too many, nothing removed.");
                    Log.Write($"Removed {RemoveSpecks()} lonely specks of territory.");
                    prunedNow = true;
                }
                // Rebuilds the index from each zone's saved District, so district ids stay as
                // saved. It must run before the cleanup below, which checks the district keys.
                IndexDistricts();
                if (prunedNow)
                {
                    Wars.RemoveAll(w => !districts.ContainsKey(w.District));
                    foreach (int d in resources.Keys.Where(d => !districts.ContainsKey(d)).ToList()) resources.Remove(d);
                    Save();
                }
                // Districts seized before the resource rule get one now.
                bool seeded = false;
                foreach (var d in districts.Keys)
                    if (DistrictOwner(d) != "" && !resources.ContainsKey(d))
                    {
                        // Random.Next's upper bound is exclusive, so this gives 30 to 80.
                        resources[d] = resRnd.Next(30, 81);
                        seeded = true;
                    }
                if (seeded) Save();
            }
            else Generate(settings, Environment.TickCount);
            Loaded = true;
        }

        private void Generate(Settings settings, int newSeed)
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();

            LogHeights();
            var rnd = new Random(newSeed);
            // Each side is at least 150, so a district aims for at least 22500 square units; a
            // size of 400 gives 160000.
            DistrictArea = Math.Max(150, settings.DistrictSize) * (float)Math.Max(150, settings.DistrictSize);

            var rects = new List<(float X1, float Y1, float X2, float Y2)>();
            Split(MinX, MinY, MaxX, MaxY, rnd, settings.ZoneMin, settings.ZoneMax, rects);

            // Terrain first; zone names decide when the heightmap answers too few blocks.
            useHeightmap = true;
            var samples = rects.Select(r => Sample(r.X1, r.Y1, r.X2, r.Y2)).ToList();
            int answered = samples.Count(s => !s.Water), guessed = samples.Count(s => !s.Visual);
            // Answered counts blocks the heightmap calls dry, guessed counts blocks not named
            // OCEANA. Example: 1000 guessed and 600 answered is below 700, so zone names decide.
            if (answered < guessed * 0.7f) { useHeightmap = false; Log.Write($"Heightmap water test kept only {answered} of {guessed} blocks: using zone names only."); }

            int id = 0;
            for (int i = 0; i < rects.Count; i++)
            {
                var r = rects[i];
                var (name, water, visual) = samples[i];
                bool sea = useHeightmap ? water : visual;
                if (sea) continue;  // nothing ownable to talk about
                // City only where Los Santos is built up; the rest belongs to the world.
                bool city = r.X2 > CityX1 && r.X1 < CityX2 && r.Y2 > CityY1 && r.Y1 < CityY2;
                // Ids start at 1.
                zones.Add(new Zone { Id = ++id, X1 = r.X1, Y1 = r.Y1, X2 = r.X2, Y2 = r.Y2, World = !city, Code = name });
            }

            // Specks go before districts are built, so none becomes a district of its own.
            int removed = RemoveSpecks();
            if (removed > 0) Log.Write($"Removed {removed} lonely specks of territory.");

            // BuildDistricts fills the zone District fields that IndexDistricts groups;
            // AssignStart needs that index to find free districts.
            BuildDistricts();
            IndexDistricts();
            resources.Clear();
            AssignStart(settings, rnd);
            Wars = new List<WarState>();
            seed = newSeed;
            Log.Write($"Generated {zones.Count} territories in {districts.Count} districts from {rects.Count} rectangles " +
                      $"in {stopwatch.ElapsedMilliseconds} ms, seed {newSeed}.");
            Save();
        }

        /// <summary>Recursively cuts a rectangle in two until both sides would meet the size bounds.</summary>
        private static void Split(float x1, float y1, float x2, float y2, Random rnd, float min, float max,
            List<(float X1, float Y1, float X2, float Y2)> output)
        {
            float w = x2 - x1, h = y2 - y1;
            // A side is cut only when both halves can be at least min long.
            bool canCutV = w >= 2 * min, canCutH = h >= 2 * min;
            bool mustCut = w > max || h > max;
            // Cutting rarely keeps most rectangles whole while the oversized cuts above still happen.
            bool shouldCut = (canCutV || canCutH) && rnd.NextDouble() < 0.45;
            // When neither side can be cut, the rectangle is kept even if a side is over max.
            if ((!mustCut && !shouldCut) || (!canCutV && !canCutH)) { output.Add((x1, y1, x2, y2)); return; }

            bool cutV;
            // When only the width is over max, cut vertically if possible, else horizontally. When
            // only the height is over max, cut horizontally if possible, else vertically.
            if (w > max && h <= max) cutV = canCutV;
            else if (h > max && w <= max) cutV = !canCutH;
            // Otherwise lean towards cutting across the longer side.
            else cutV = canCutV && (!canCutH || (w > h ? rnd.NextDouble() < 0.75 : rnd.NextDouble() < 0.25));

            float size = cutV ? w : h;
            // The cut falls between 30% and 70% of the side.
            float portion = 0.3f + (float)rnd.NextDouble() * 0.4f;
            // Example: a 1000 side at 0.437 gives 437, rounded to 435 on the 5 grid.
            float cut = (float)Math.Round(size * portion / Snap) * Snap;
            // Keeps both halves at least min even after snapping.
            cut = Math.Max(min, Math.Min(size - min, cut));

            if (cutV) { Split(x1, y1, x1 + cut, y2, rnd, min, max, output); Split(x1 + cut, y1, x2, y2, rnd, min, max, output); }
            else { Split(x1, y1, x2, y1 + cut, rnd, min, max, output); Split(x1, y1 + cut, x2, y2, rnd, min, max, output); }
        }

        /// <summary>
        /// Probes a 3x3 grid inside the rectangle. Name: the zone code seen most often. Water: at least 5
        /// probes are OCEANA or open water by the heightmap. Visual: at least 5 probes are OCEANA.
        /// </summary>
        private static (string Name, bool Water, bool Visual) Sample(float x1, float y1, float x2, float y2)
        {
            var counts = new Dictionary<string, int>();
            int water = 0, named = 0;
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                {
                    // Probes sit at 20%, 50% and 80% of each side; a block from 0 to 100 probes at
                    // 20, 50 and 80.
                    float x = x1 + (x2 - x1) * (0.2f + 0.3f * i);
                    float y = y1 + (y2 - y1) * (0.2f + 0.3f * j);
                    // A lore override beats the game's own zone name.
                    string code = OverrideAt(x, y) ?? Function.Call<string>(Hash.GET_NAME_OF_ZONE, x, y, 40f);
                    if (code == "OCEANA") { water++; named++; }
                    else if (IsOpenWater(x, y)) water++;
                    if (!string.IsNullOrEmpty(code))
                    {
                        counts.TryGetValue(code, out var n);
                        counts[code] = n + 1;
                    }
                }
            // A block where no probe has a name counts as water both ways and gets no name.
            if (counts.Count == 0) return ("", true, true);
            var top = counts.OrderByDescending(kv => kv.Value).First();
            // A majority of the 9 probes decides.
            return (top.Key, water >= 5, named >= 5);
        }

        /// <summary>Terrain height at the point is below sea level.</summary>
        private static bool IsOpenWater(float x, float y)
            => Function.Call<float>(Hash.GET_APPROX_HEIGHT_FOR_POINT, x, y) < SeaLevelLand;

        /// <summary>Logs the heightmap at a few known places, to check the water test.</summary>
        private static void LogHeights()
        {
            var probes = new (string Name, float X, float Y)[]
            {
                ("north sea", 0f, 8200f), ("south sea", 500f, -3900f), ("city", -200f, -900f),
                ("Vespucci beach", -1500f, -1100f), ("Paleto", -150f, 6400f)
            };
            Log.Write("Heightmap: " + string.Join(", ", probes.Select(p =>
            {
                float height = Function.Call<float>(Hash.GET_APPROX_HEIGHT_FOR_POINT, p.X, p.Y);
                return $"{p.Name} {height:0.0}";
            })));
        }

        /// <summary>Zone code forced for a point by the lore overrides, or null.</summary>
        private static string OverrideAt(float x, float y)
        {
            foreach (var o in Lore.Overrides)
                if (x >= o.Item2 && x <= o.Item4 && y >= o.Item3 && y <= o.Item5) return o.Item1;
            return null;
        }

        /// <summary>Groups neighbouring zones of the same kind into districts of about DistrictArea each.</summary>
        private void BuildDistricts()
        {
            var adj = ZoneNeighbours();
            // 0 means unassigned; district ids start at 1.
            foreach (var z in zones) z.District = 0;
            int next = 0;
            foreach (var start in zones)
            {
                if (start.District != 0) continue;
                int district = ++next;
                float area = 0f;
                var q = new Queue<Zone>();
                // City and world zones never share a district, because growth only follows zones
                // with the start zone's World flag.
                start.District = district;
                q.Enqueue(start);
                // Zones get their district when queued, so neighbours still queued when the area
                // limit is reached stay in it, and a district can end up larger than DistrictArea.
                while (q.Count > 0 && area < DistrictArea)
                {
                    var cur = q.Dequeue();
                    area += cur.Area;
                    foreach (var n in adj[cur])
                        if (n.District == 0 && n.World == start.World) { n.District = district; q.Enqueue(n); }
                }
            }
        }

        /// <summary>Zones sharing an edge, found through a 300 m bucket grid.</summary>
        private Dictionary<Zone, List<Zone>> ZoneNeighbours()
        {
            var buckets = new Dictionary<(int, int), List<Zone>>();
            // A zone joins every 300 unit bucket its bounds reach, edges included, so zones
            // sharing an edge always share a bucket.
            foreach (var z in zones)
                for (int cx = (int)Math.Floor(z.X1 / 300f); cx <= (int)Math.Floor(z.X2 / 300f); cx++)
                    for (int cy = (int)Math.Floor(z.Y1 / 300f); cy <= (int)Math.Floor(z.Y2 / 300f); cy++)
                    {
                        if (!buckets.TryGetValue((cx, cy), out var list)) buckets[(cx, cy)] = list = new List<Zone>();
                        list.Add(z);
                    }
            var adj = new Dictionary<Zone, List<Zone>>();
            foreach (var z in zones) adj[z] = new List<Zone>();
            foreach (var list in buckets.Values)
                for (int i = 0; i < list.Count; i++)
                    for (int j = i + 1; j < list.Count; j++)
                    {
                        Zone a = list[i], b = list[j];
                        // The same pair can meet in several buckets; the Contains check keeps each
                        // neighbour listed once.
                        if (Touch(a, b) && !adj[a].Contains(b)) { adj[a].Add(b); adj[b].Add(a); }
                    }
            return adj;
        }

        /// <summary>Edge segments between different districts, for drawing; cached until the districts change.</summary>
        public List<(Vector2 A, Vector2 B, int DistrictA, int DistrictB)> DistrictBorders()
        {
            // The same list instance is handed out until IndexDistricts or Reset clears it.
            if (borders != null) return borders;
            borders = new List<(Vector2 A, Vector2 B, int DistrictA, int DistrictB)>();
            foreach (var kv in ZoneNeighbours())
            {
                var z = kv.Key;
                foreach (var o in kv.Value)
                {
                    // Each neighbour pair shows up from both sides; keeping only lower-to-higher
                    // emits each border once and skips zones of the same district.
                    if (z.District >= o.District) continue;
                    // The segment covers only the overlapping part of the two shared edges.
                    if (Math.Abs(z.X2 - o.X1) < 0.01f || Math.Abs(o.X2 - z.X1) < 0.01f)
                    {
                        float x = Math.Abs(z.X2 - o.X1) < 0.01f ? z.X2 : z.X1;
                        borders.Add((new Vector2(x, Math.Max(z.Y1, o.Y1)), new Vector2(x, Math.Min(z.Y2, o.Y2)), z.District, o.District));
                    }
                    else
                    {
                        float y = Math.Abs(z.Y2 - o.Y1) < 0.01f ? z.Y2 : z.Y1;
                        borders.Add((new Vector2(Math.Max(z.X1, o.X1), y), new Vector2(Math.Min(z.X2, o.X2), y), z.District, o.District));
                    }
                }
            }
            return borders;
        }

        /// <summary>Removes connected regions smaller than SpeckArea. Returns how many zones went.</summary>
        private int RemoveSpecks()
        {
            var adj = ZoneNeighbours();
            var found = new HashSet<Zone>();
            var removed = new List<Zone>();
            foreach (var z in zones)
            {
                // Flood fill over all zones, city and world alike; each zone is visited once.
                if (!found.Add(z)) continue;
                var region = new List<Zone> { z };
                var q = new Queue<Zone>();
                q.Enqueue(z);
                while (q.Count > 0)
                {
                    var cur = q.Dequeue();
                    if (adj.TryGetValue(cur, out var nbrs)) foreach (var n in nbrs) if (found.Add(n)) { region.Add(n); q.Enqueue(n); }
                }
                // Example: a lone 150 by 200 block (30000) goes, a 200 by 250 one (50000) stays.
                // The count returned is zones, not regions.
                if (region.Sum(g => g.Area) < SpeckArea) removed.AddRange(region);
            }
            foreach (var z in removed) zones.Remove(z);
            return removed.Count;
        }

        /// <summary>
        /// Contact at a single corner has no overlap past 0.01, so it does not count as touching.
        /// </summary>
        private static bool Touch(Zone a, Zone b)
            // Vertical boundary: horizontal overlap and a shared X. Horizontal boundary: vertical overlap and a shared Y.
            => (Math.Min(a.Y2, b.Y2) - Math.Max(a.Y1, b.Y1) > 0.01f && (Math.Abs(a.X2 - b.X1) < 0.01f || Math.Abs(b.X2 - a.X1) < 0.01f)) ||
               (Math.Min(a.X2, b.X2) - Math.Max(a.X1, b.X1) > 0.01f && (Math.Abs(a.Y2 - b.Y1) < 0.01f || Math.Abs(b.Y2 - a.Y1) < 0.01f));

        private void IndexDistricts()
        {
            districts.Clear();
            districtNeighbours.Clear();
            borders = null;
            foreach (var z in zones)
            {
                if (!districts.TryGetValue(z.District, out var list)) districts[z.District] = list = new List<Zone>();
                list.Add(z);
            }
            foreach (var kv in ZoneNeighbours())
                foreach (var o in kv.Value)
                {
                    // A district with no foreign neighbour gets no entry; Neighbours then yields
                    // an empty sequence.
                    if (o.District == kv.Key.District) continue;
                    if (!districtNeighbours.TryGetValue(kv.Key.District, out var set)) districtNeighbours[kv.Key.District] = set = new HashSet<int>();
                    set.Add(o.District);
                }
        }

        /// <summary>Two random gangs with home zones (not the player's) start with 12 districts, the rest
        /// with 5. Each gang starts from the free district covering most of its home zones.</summary>
        private void AssignStart(Settings settings, Random rnd)
        {
            foreach (var z in zones) z.Gang = "";

            // Ordering by random keys picks the big gangs from the seeded generator, so one seed
            // gives the same picks.
            var candidates = settings.Gangs.Where(g => g.Id != settings.MyGangId && g.HomeZones.Count > 0)
                .OrderBy(_ => rnd.Next()).Take(BigGangs).Select(g => g.Id).ToList();
            var target = settings.Gangs.ToDictionary(g => g.Id, g => candidates.Contains(g.Id) ? BigGangDistricts : StartDistricts);
            var owned = new Dictionary<string, List<int>>();

            foreach (var gang in settings.Gangs)
            {
                // Seeds go out in settings order, so earlier gangs pick first; a gang left with no
                // free district gets nothing.
                int seed = SeedFor(gang, rnd);
                if (seed == 0) continue;
                SetOwnerNoSave(seed, gang.Id, rnd.Next(30, 81));
                owned[gang.Id] = new List<int> { seed };
            }

            // Round robin: gangs below target keep taking a free neighbour until nobody can expand.
            bool grew = true;
            // One district per gang per round keeps growth fair; a gang stops at its target or
            // when its frontier is empty.
            while (grew)
            {
                grew = false;
                foreach (var kv in owned)
                {
                    if (kv.Value.Count >= target[kv.Key]) continue;
                    int n = Frontier(kv.Value, rnd);
                    if (n == 0) continue;
                    SetOwnerNoSave(n, kv.Key, rnd.Next(30, 81));
                    kv.Value.Add(n);
                    grew = true;
                }
            }
            Log.Write("Start territories: " + string.Join(", ", owned.Select(kv => $"{kv.Key}={kv.Value.Count}")) +
                      "; big gangs: " + string.Join(", ", candidates) + ".");
        }

        private int SeedFor(Gang g, Random rnd)
        {
            // Free district with the most area in the gang's home zones, else a random free one.
            var home = new HashSet<string>(g.HomeZones.Concat(g.WorldZones), StringComparer.OrdinalIgnoreCase);
            int best = 0;
            float bestArea = 0f;
            foreach (var kv in districts)
            {
                if (kv.Value[0].Gang != "") continue;
                float area = kv.Value.Where(z => home.Contains(z.Code)).Sum(z => z.Area);
                // Strictly greater than 0, so a district with no home area is never picked here.
                if (area > bestArea) { bestArea = area; best = kv.Key; }
            }
            // The fallback is city only.
            return best != 0 ? best : RandomNeutral(rnd, false);
        }

        /// <summary>A random free district, optionally at least minDistance away from a point.</summary>
        public int RandomNeutral(Random rnd, bool world, Vector2? awayFrom = null, float minDistance = 0f)
        {
            var free = districts.Where(kv => kv.Value[0].Gang == "" && (world || !kv.Value[0].World) &&
                (awayFrom == null || DistrictCenter(kv.Key).DistanceTo(awayFrom.Value) >= minDistance)).Select(kv => kv.Key).ToList();
            // 0 means none, which is never a district id.
            return free.Count > 0 ? free[rnd.Next(free.Count)] : 0;
        }

        /// <summary>Free district bordering what the gang owns, same world/normal level.</summary>
        private int Frontier(List<int> ownedDistricts, Random rnd)
        {
            // Growth stays at the level of the gang's first district.
            bool world = districts[ownedDistricts[0]][0].World;
            var free = ownedDistricts.SelectMany(Neighbours).Distinct()
                .Where(d => districts[d][0].Gang == "" && districts[d][0].World == world).ToList();
            return free.Count > 0 ? free[rnd.Next(free.Count)] : 0;
        }

        private void SetOwnerNoSave(int district, string gang, int? res = null)
        {
            foreach (var z in DistrictZones(district)) z.Gang = gang;
            // A free district always holds 0 resources.
            if (gang == "") resources[district] = 0;
            else
            {
                // A district changing hands keeps its resources; an empty one starts at
                // FreshResources. An explicit res wins over both.
                int fresh = Resources(district) > 0 ? Resources(district) : FreshResources;
                resources[district] = res ?? fresh;
            }
            Revision++;
        }

        /// <summary>Gives a gang its home district plus bordering free districts, up to count.</summary>
        public int GrantStart(Gang g, int count, Random rnd)
        {
            int seed = SeedFor(g, rnd);
            if (seed == 0) return 0;
            var owned = new List<int> { seed };
            SetOwnerNoSave(seed, g.Id, rnd.Next(30, 81));
            while (owned.Count < count)
            {
                int n = Frontier(owned, rnd);
                if (n == 0) break;
                SetOwnerNoSave(n, g.Id, rnd.Next(30, 81));
                owned.Add(n);
            }
            Save();
            return owned.Count;
        }

        public void Save()
        {
            dirty = false;
            Revision++;
            // Every save bumps Revision, so it signals change rather than counting edits.
            Storage.Save(File, new TerritoryFile { Version = TerritoryFile.CurrentVersion, Seed = seed, Zones = zones, Wars = Wars,
                WaterPruned = true, WaterPass = WaterTestVersion,
                Districts = districts.Keys.Select(d => new DistrictData { Id = d, Resources = Resources(d),
                    StashRes = StashRes(d), StashMoney = StashMoney(d),
                    Buildings = buildings.TryGetValue(d, out var l) && l.Count > 0 ? l : null }).ToList() });
        }

        /// <summary>Frees a gang's zones if that gang no longer exists.</summary>
        public void Prune(Settings settings)
        {
            bool changed = false;
            foreach (var z in zones)
                if (z.Gang != "" && settings.Find(z.Gang) == null) { z.Gang = ""; changed = true; }
            changed |= Wars.RemoveAll(w => settings.Find(w.Attacker) == null || settings.Find(w.Defender) == null) > 0;
            if (changed) Save();
        }

        // --- Map overlay: each gang's territory rings its colour (HUD radar + GTA map) ---
        public void ShowBlips(Settings settings)
        {
            // Clears old blips first so redraws don't stack.
            HideBlips();
            var contested = new HashSet<int>(Wars.Select(w => w.District));
            foreach (var gang in settings.Gangs)
            {
                // Contested districts are left out here and drawn in the loop below.
                var mine = zones.FindAll(z => z.Gang == gang.Id && Active(z, settings) && !contested.Contains(z.District));
                foreach (var rect in MergedRects(mine, settings.MapBlipMax))
                    blips.Add(AddAreaBlip(rect, gang, settings, false));
            }
            foreach (int d in contested)
            {
                var gang = settings.Find(DistrictOwner(d));
                if (gang == null || !DistrictActive(d, settings)) continue;
                foreach (var rect in MergedRects(DistrictZones(d), settings.MapBlipMax))
                    blips.Add(AddAreaBlip(rect, gang, settings, true));
            }
            Log.Write($"Map overlay: {blips.Count} blips.");
        }

        internal static List<(float X1, float Y1, float X2, float Y2)> MergedRects(List<Zone> mine, float maxSide)
        {
            var rects = new List<(float X1, float Y1, float X2, float Y2)>();
            // Also avoids a -1 sized grid below.
            if (mine.Count == 0) return rects;
            var xs = new SortedSet<float>(); var ys = new SortedSet<float>();
            foreach (var z in mine) { xs.Add(z.X1); xs.Add(z.X2); ys.Add(z.Y1); ys.Add(z.Y2); }
            var X = new List<float>(xs); var Y = new List<float>(ys);
            // The grid is the gang's zone edges compressed into cells; each coordinate is one of
            // those edges, so BinarySearch finds it exactly.
            int nx = X.Count - 1, ny = Y.Count - 1;
            var grid = new bool[nx, ny];
            foreach (var z in mine)
            {
                int i0 = X.BinarySearch(z.X1), i1 = X.BinarySearch(z.X2);
                int j0 = Y.BinarySearch(z.Y1), j1 = Y.BinarySearch(z.Y2);
                for (int i = i0; i < i1; i++) for (int j = j0; j < j1; j++) grid[i, j] = true;
            }
            var done = new bool[nx, ny];
            for (int j = 0; j < ny; j++) for (int i = 0; i < nx; i++)
            {
                if (!grid[i, j] || done[i, j]) continue;
                // Greedy: widen along the row, then grow down while the whole width stays free.
                // X[ri + 2] - X[i] is the width after adding one more cell, and it never passes
                // maxSide.
                int ri = i;
                while (ri + 1 < nx && grid[ri + 1, j] && !done[ri + 1, j] && X[ri + 2] - X[i] <= maxSide) ri++;
                int tj = j;
                while (tj + 1 < ny && Y[tj + 2] - Y[j] <= maxSide)
                {
                    bool all = true;
                    for (int a = i; a <= ri; a++) all &= grid[a, tj + 1] && !done[a, tj + 1];
                    if (!all) break;
                    tj++;
                }
                for (int a = i; a <= ri; a++) for (int b = j; b <= tj; b++) done[a, b] = true;
                // Example: zones (0,0,100,50) and (100,0,200,50) with maxSide 300 merge into one
                // rectangle (0,0,200,50).
                rects.Add((X[i], Y[j], X[ri + 1], Y[tj + 1]));
            }
            return rects;
        }

        private static int AddAreaBlip((float X1, float Y1, float X2, float Y2) r, Gang gang, Settings settings, bool flash)
        {
            float w = r.X2 - r.X1, h = r.Y2 - r.Y1;
            int blip = Function.Call<int>(Hash.ADD_BLIP_FOR_AREA, r.X1 + w / 2, r.Y1 + h / 2, 0f, w, h);
            Function.Call(Hash.SET_BLIP_COLOUR, blip, gang.Color << 8 | 255);
            // Contested districts draw 60 more opaque, capped at 255, and flash every 500 ms.
            Function.Call(Hash.SET_BLIP_ALPHA, blip, flash ? Math.Min(255, settings.MapAlpha + 60) : settings.MapAlpha);
            Function.Call(Hash.SET_BLIP_ROTATION, blip, 0);
            Function.Call(Hash.SET_BLIP_DISPLAY, blip, DisplayMapOnly);
            Function.Call(Hash.SET_BLIP_AS_SHORT_RANGE, blip, true);
            Function.Call(Hash.SET_BLIP_HIDDEN_ON_LEGEND, blip, true);
            Function.Call(Hash.SET_BLIP_PRIORITY, blip, 0);
            if (flash) { Function.Call(Hash.SET_BLIP_FLASHES, blip, true); Function.Call(Hash.SET_BLIP_FLASH_INTERVAL, blip, 500); }
            return blip;
        }

        /// <summary>
        /// Deletes every blip ShowBlips made; blips made elsewhere are not tracked.
        /// </summary>
        public void HideBlips()
        { foreach (int b in blips) new Blip(b).Delete(); blips.Clear(); }
    }
}

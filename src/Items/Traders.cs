/*
 * Runs the traders you call by phone. Call picks a road spot some way off and marks it. Once you
 * come within 180 m, the trader is spawned there with two guards, and Tick moves him through the
 * Away, Coming, Here and Hostile states, raising TradeRequested when you stand next to him on
 * foot. Sell, SellAll and the Buy methods move money and items, and each deal goes through
 * DealDone, which keeps per-trader reputation and volume in Settings and saves them. Reputation
 * unlocks guns and then cars, whose stock is dealt out once from the game's lists and priced by
 * cached static helpers. A refused haggle calls Provoke; StartRemote lets a courier ped act as a
 * trader with no spawning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using StreetsOfLS.Core;
using StreetsOfLS.Gangs;
using StreetsOfLS.Ui;

namespace StreetsOfLS.Items
{
    // Contacts you reach by phone. Every deal with a trader builds your
    // reputation with him, which unlocks his guns and then his cars. Lean on
    // him too hard over a price and he and his men turn on you: beat them all
    // down and he's in hospital for a while, with half his reputation gone.
    public class Traders
    {
        public const string CourierId = "courier";

        /// <summary>
        /// Optional veto on candidate meeting spots; while it is null, the first road node found is
        /// taken.
        /// </summary>
        public System.Func<Vector3, bool> SpotAllowed;

        /// <summary>
        /// The order matters: BuildAssortment deals stock out by index (i % All.Length), so adding,
        /// removing or reordering traders changes who sells what.
        /// </summary>
        public static readonly TraderDef[] All =
        {
            new TraderDef { Id = "vlad",      NameEn = "Vlad Lupescu",    NameRu = "Влад Лупеску",    CreditLine = "Belgrado Arms, Vespucci Blvd",  Model = "a_m_m_polynesian_01" },
            new TraderDef { Id = "docgreaser",NameEn = "Doc Greaser",     NameRu = "Док Гривер",      CreditLine = "13 for twenty. Pier 400.",      Model = "s_m_y_garbage", Coat = "BE_Mp_Dufflecoat_0.ytd,BE_Mp_Dufflecoat_1.ytd" },
            new TraderDef { Id = "korovin",   NameEn = "Ivan Korovin",    NameRu = "Иван Коровин",    CreditLine = "Any of this fall off a truck? Ask.", Model = "u_m_y_fibsec_01" },
            new TraderDef { Id = "ramos",     NameEn = "La Mano Ramos",   NameRu = "Ла Мано Рамос",   CreditLine = "Burn the plates, I pay the scrap.", Model = "ig_javi" },
            new TraderDef { Id = "solomon",   NameEn = "Mrs. Solomon",    NameRu = "Миссис Соломон",  CreditLine = "Meleku & Sons, Mirror Park.",       Model = "a_f_m_korean_01", Tier = 1 },
        };

        /// <summary>
        /// SpawnTrader uses exactly these two, the first on his left and the second on his right.
        /// </summary>
        private static readonly string[] GuardModels = { "a_m_m_korean_01", "a_m_y_latino_01" };

        /// <summary>
        /// Doubles weapon prices, vehicle prices and the Rp buy price.
        /// </summary>
        private const int PriceFactor = 2;

        /// <summary>
        /// Used for haggle rolls, meeting spots and spawn headings; the shuffle in BuildAssortment
        /// uses its own fixed-seed generator instead.
        /// </summary>
        private readonly System.Random rnd = new System.Random();
        /// <summary>
        /// Read through S on every use, so a Settings object replaced elsewhere is picked up;
        /// reputation, volume and hospital times all live there.
        /// </summary>
        private readonly Func<Settings> settings;
        private readonly Inventory inv;
        /// <summary>
        /// Made on first use by Group(); groupMade tells Dismiss whether there is a group to reset.
        /// </summary>
        private RelationshipGroup group;
        private bool groupMade;
        private readonly List<Ped> guards = new List<Ped>();
        /// <summary>
        /// Set by Call; Tick measures the 180 m spawn distance against it.
        /// </summary>
        private Vector3 meetAt;
        private Ped trader;
        /// <summary>
        /// Native blip handle, 0 when none. It holds the coordinate blip on the meeting spot, then
        /// the blip on the trader once he is spawned.
        /// </summary>
        private int blip;
        /// <summary>
        /// Deadline on the Ui clock after which Tick sends him off; spawning and each sale push it
        /// further out.
        /// </summary>
        private float leaveAt;

        public Traders(Inventory inv, Func<Settings> settings) { this.inv = inv; this.settings = settings; }
        private Settings S { get { return settings(); } }

        public TraderDef Current { get; private set; }
        public TraderState State { get; private set; }

        public event Action TradeRequested;
        public bool PromptVisible { get; private set; }

        public bool Remote { get; private set; }
        public int RemoteDeals { get; private set; }

        /// <summary>
        /// Works only from Away and with a live courier. It builds a throwaway TraderDef whose
        /// model is the hash printed as digits, and goes straight to Here with no guards and no
        /// spawning. The Here branch of Tick still applies, so walking 350 m away or running out
        /// the clock ends the run through Dismiss.
        /// </summary>
        public bool StartRemote(Ped courier, string nameEn, string nameRu)
        {
            if (State != TraderState.Away || courier == null || !courier.Exists()) return false;
            Current = new TraderDef { Id = CourierId, NameEn = nameEn, NameRu = nameRu, Model = courier.Model.Hash.ToString() };
            trader = courier; Remote = true; RemoteDeals = 0;
            State = TraderState.Here;
            leaveAt = Ui.Ui.Time + 300f;
            return true;
        }
        /// <summary>
        /// Only drops the reference to the courier ped; the ped itself is left as it is.
        /// </summary>
        public void EndRemote()
        {
            if (!Remote) return;
            Remote = false; trader = null;
            State = TraderState.Away; Current = null;
        }

        /// <summary>
        /// Missing entries read as 0; HospitalLeft counts down in PlayTime seconds and bottoms out
        /// at 0 once the stored time has passed.
        /// </summary>
        public float Rep(string id) { float v; return S.TraderRep.TryGetValue(id, out v) ? v : 0f; }
        public int Volume(string id) { int v; return S.TraderVolume.TryGetValue(id, out v) ? v : 0; }
        public float HospitalLeft(string id) { float u; return S.TraderHospitalUntil.TryGetValue(id, out u) ? Math.Max(0f, u - S.PlayTime) : 0f; }

        private void AddRep(string id, float delta)
        {
            // Kept within 0..100; Stats.Max then records the highest reputation reached with
            // anyone.
            S.TraderRep[id] = Math.Max(0f, Math.Min(100f, Rep(id) + delta));
            Stats.Max("traderrep", (long)S.TraderRep[id]);
        }

        // Reputation from one deal: grows with the square root of what was
        // moved, capped per deal; a discount you gave him adds to it.
        // A courier deal counts for every trader in the city, at half the rate.
        private float DealDone(string id, int amount, float discountShare, bool sale)
        {
            // Base gain is sqrt(amount)/15, capped per deal. For example, 900 moved gives 30/15 =
            // 2, or the cap if that is lower. A negative amount counts as 0.
            float gain = Math.Min(S.TraderRepPerDealCap, (float)Math.Sqrt(Math.Max(0, amount)) / 15f);
            if (!sale) gain *= 0.5f;                      // buying off him is worth half a selling volume
            // Sell passes -haggle/cap*0.3, so a full discount gives a share of 0.3 and multiplies
            // the gain by 1.45. Haggling up makes the share negative, which is clamped to 0 here,
            // so this step adds no penalty.
            gain *= 1f + Math.Max(0f, discountShare) * 1.5f;
            // TraderRepRate is a percentage; 100 leaves the gain as is before the difficulty
            // multiplier.
            gain *= S.TraderRepRate / 100f * Difficulty.TraderRep;
            // Courier deal: each trader gets amount / All.Length of volume by integer division (12
            // over five traders gives 2 each) and half the gain. The full gain is still returned.
            if (id == CourierId)
            {
                RemoteDeals++;
                foreach (TraderDef d in All)
                {
                    S.TraderVolume[d.Id] = Volume(d.Id) + amount / All.Length;
                    AddRep(d.Id, gain * 0.5f);
                }
                return gain;
            }
            S.TraderVolume[id] = Volume(id) + amount;
            AddRep(id, gain);
            return gain;
        }

        // A lot taken at once: reputation is computed per line of the lot,
        // and a bonus share of the total is added on top.
        public void BulkDeal(string traderId, IEnumerable<ValueTuple<ItemDef, int>> lot, float repBonus)
        {
            // Each line of the lot goes through DealDone as a sale, so each line is capped on its
            // own and adds its own volume. Wallet and inventory are not touched here.
            float gain = 0f;
            int money = 0;
            foreach (var v in lot) { ItemDef d = v.Item1; int c = v.Item2; gain += DealDone(traderId, d.Price * c, 0f, true); money += d.Price * c; }
            // Extra on top: lines worth 2 each, over two lines, total 4, and a repBonus of 0.5
            // adds 2 more.
            AddRep(traderId, gain * repBonus);
            Stats.Add("trademoney", money);
            Save();
        }

        public bool CanBuyWeapons(string id) { return Rep(id) >= S.TraderWeaponRep; }
        public bool CanBuyVehicles(string id) { return Rep(id) >= S.TraderVehicleRep; }

        /// <summary>
        /// Built once per process into the static tables. The fixed seed gives the same split on
        /// every run as long as the game's weapon and model lists are the same.
        /// </summary>
        private static void BuildAssortment()
        {
            if (weaponsOf != null) return;
            weaponsOf = All.ToDictionary(t => t.Id, t => new List<WeaponHash>());
            vehiclesOf = All.ToDictionary(t => t.Id, t => new List<VehicleHash>());
            Random rnd = new Random(1337);
            // Duplicates are dropped because aliased enum names yield the same value twice.
            // Sorting by hash before shuffling makes the result independent of the enum's
            // declaration order.
            var weapons = Enum.GetValues(typeof(WeaponHash)).Cast<WeaponHash>()
                .Where(w => w != WeaponHash.Unarmed && Function.Call<bool>(Hash.IS_WEAPON_VALID, w))
                .Distinct().OrderBy(w => (uint)w).OrderBy(_ => rnd.Next()).ToList();
            // Round robin: weapon i goes to trader i % All.Length, so the traders' counts differ
            // by at most one.
            for (int i = 0; i < weapons.Count; i++) weaponsOf[All[i % All.Length].Id].Add(weapons[i]);
            // Trains, boats, planes, cycles and helicopters are left out; vehicles get the same
            // sort-then-shuffle as the weapons.
            var vehicles = Vehicle.GetAllModels().Where(h => !NotSold.Contains(ClassOf(h))).Distinct().OrderBy(h => (uint)h).OrderBy(_ => rnd.Next()).ToList();
            for (int i = 0; i < vehicles.Count; i++) vehiclesOf[All[i % All.Length].Id].Add(vehicles[i]);
            Log.Write("Trader assortment: " + weapons.Count + " weapons, " + vehicles.Count + " vehicles.");
        }

        // His guns, the parachute left out.
        public List<WeaponHash> WeaponsOf(string id) { BuildAssortment(); return weaponsOf[id].Where(w => w != WeaponHash.Parachute).ToList(); }
        // What he has in the yard.
        public List<VehicleHash> VehiclesOf(string id) { BuildAssortment(); return vehiclesOf[id]; }
        /// <summary>
        /// Asks the game only once per model and caches the class.
        /// </summary>
        public static VehicleClass ClassOf(VehicleHash h)
        {
            VehicleClass c;
            if (!vehicleClasses.TryGetValue(h, out c)) vehicleClasses[h] = c = Vehicle.GetModelClass(new Model(h));
            return c;
        }
        // A name straight from the game's text where it has one, and the enum
        // name glossed up otherwise.
        public static string WeaponName(WeaponHash w)
        {
            string n;
            // Names are resolved once per hash and cached for good.
            if (weaponNames.TryGetValue(w, out n)) return n;
            return weaponNames[w] = WeaponNameRaw(w);
        }

        private static string WeaponNameRaw(WeaponHash w)
        {
            string label = Weapon.GetDisplayNameFromHash(w);
            // Labels that are empty or "WT_INVALID" skip the text lookup.
            string t = string.IsNullOrEmpty(label) || label == "WT_INVALID" ? null : Game.GetLocalizedString(label);
            // The lookup can hand back "NULL" or "Invalid" instead of a name, and both fall
            // through to the enum name.
            if (!string.IsNullOrEmpty(t) && t != "NULL" && t != "Invalid") return t;
            return Pretty(w.ToString());
        }

        // Spaces between words and before numbers; a bare number becomes "#n".
        static string Pretty(string id)
        {
            // An enum value with no name prints as digits, which come out as "#" plus those
            // digits.
            if (uint.TryParse(id, out uint u)) return "#" + id;
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < id.Length; i++)
            {
                char c = id[i];
                // A space goes before an upper-case letter that follows a lower-case one, or that
                // starts a word after an upper-case run, and before the first digit of a number.
                // "CarbineRifleMk2" becomes "Carbine Rifle Mk 2", and "APPistol" becomes "AP
                // Pistol".
                if (i > 0 && ((char.IsUpper(c) && (char.IsLower(id[i - 1]) || i + 1 < id.Length && char.IsLower(id[i + 1]) && char.IsUpper(id[i - 1])))
                              || (char.IsDigit(c) && !char.IsDigit(id[i - 1]))))
                    sb.Append(' ');
                sb.Append(c);
            }
            // Both spellings end up as "Mk II", so the example above reads "Carbine Rifle Mk II".
            return sb.ToString().Replace("Mk2", "Mk II").Replace("Mk 2", "Mk II");
        }

        public static string VehicleName(VehicleHash h)
        {
            string n;
            // Cached like weapon names.
            if (vehicleNames.TryGetValue(h, out n)) return n;
            return vehicleNames[h] = VehicleNameRaw(h);
        }

        private static string VehicleNameRaw(VehicleHash h)
        {
            string label = Vehicle.GetModelDisplayName(new Model(h));
            string t = Game.GetLocalizedString(label);
            // Falls back to the raw label, or to the hash's enum name when there is no label.
            return !string.IsNullOrEmpty(t) && t != "NULL" ? t : (label ?? h.ToString());
        }

        // An arms dealer's price for a gun - set by its weapon group with a
        // little spread so guns of one group don't all cost the same.
        // Double the base list.
        public static int WeaponPrice(WeaponHash w)
        {
            // The group comes from the game; groups missing from GroupPrice cost 3000 before the
            // spread.
            uint group = (uint)Function.Call<int>(Hash.GET_WEAPONTYPE_GROUP, w);
            int basePrice = GroupPrice.TryGetValue(group, out int b) ? b : 3000;
            // A hash modulo 91 gives 0..90, so the multiplier runs from 0.70 to 1.60 and stays the
            // same for a given gun on every call.
            double jitter = 0.7 + (((uint)w) % 91) / 100.0;
            // Doubled, then rounded to the nearest 50. A 2500 base with a hash modulo 91 of 13
            // gives 2500*0.83*2 = 4150.
            return (int)(Math.Round(basePrice * jitter * PriceFactor / 50.0) * 50);
        }

        // Double the base price - the game catalogue price when there is one,
        // a price by vehicle class otherwise. Cached.
        public static int VehiclePrice(VehicleHash h)
        {
            int p;
            // Stored already doubled, so the cached value is the final price.
            return vehiclePrices.TryGetValue(h, out p) ? p : vehiclePrices[h] = VehiclePriceRaw(h) * PriceFactor;
        }

        private static int VehiclePriceRaw(VehicleHash h)
        {
            int catalogue = Function.Call<int>(Hash.GET_VEHICLE_MODEL_VALUE, h);
            // The game's catalogue value, with a floor of 2000 before doubling.
            if (catalogue > 0) return Math.Max(2000, catalogue);
            switch (Vehicle.GetModelClass(new Model(h)))
            {
                case VehicleClass.Super: return 900000;
                case VehicleClass.Sports: return 150000;
                case VehicleClass.SportsClassics: return 200000;
                case VehicleClass.Military: return 1500000;
                case VehicleClass.OpenWheel: return 1200000;
                case VehicleClass.Motorcycles: return 25000;
                case VehicleClass.Compacts: return 15000;
                default: return 45000;
            }
        }

        public static int RpBuyPrice(ItemDef d)
        {
            // Three times the item price, at least 5: a price of 10 buys at 30, and a price of 1
            // buys at 5.
            return Math.Max(5, (int)(d.Price * 1.5f * PriceFactor));
        }
        public static bool IsFood(ItemDef d) { return d.Category == ItemCategory.Rp && FoodIds.Contains(d.Id); }

        // The most of a stack you'd sell in one go - all of it, except that one
        // is kept back of an Rp item that isn't food.
        public int MassSellCount(ItemDef d)
        {
            // Four of a non-food Rp item give 3, one gives 0; food and other categories give the
            // whole stack.
            int have = inv.Count(d.Id);
            return d.Category != ItemCategory.Rp || IsFood(d) ? have : Math.Max(0, have - 1);
        }

        // Hand stuff over. Haggling up may be refused - the harder you push,
        // the likelier, up to 85% at the cap - and a refusal provokes him
        // (a courier just says no).
        public string Sell(ItemDef d, int count, float haggle, out bool provoked)
        {
            // Fails with no trader present, a non-positive count, or fewer items than asked for.
            provoked = false;
            if (Current == null || State != TraderState.Here || count <= 0 || inv.Count(d.Id) < count) return Loc.T("trade.fail");

            float cap = S.TraderHaggleMax / 100f;
            // A negative haggle is a discount, down to -cap; a positive one asks for more, up to
            // +cap.
            haggle = Math.Max(-cap, Math.Min(cap, haggle));
            if (haggle > 0f)
            {
                // This is the chance he accepts. At the cap it is 1 - 0.85 = 0.15, and at half the
                // cap 0.575. The 0.01 floor keeps the division finite.
                double chance = 1.0 - (haggle / Math.Max(0.01f, cap)) * 0.85;
                if (rnd.NextDouble() > chance)
                {
                    // A courier refusal costs nothing: no items leave, nothing is provoked and no
                    // reputation is lost.
                    if (Remote) return Loc.T("trade.refused");
                    provoked = true;
                    Provoke();
                    return Loc.T("trade.refused");
                }
            }
            // Paid only after the roll succeeds: a price of 100, a count of 3 and a haggle of 0.2
            // give 360.
            int money = (int)Math.Round(d.Price * count * (1f + haggle));
            inv.Remove(d.Id, count);
            Stats.Add("trademoney", money);
            if (haggle > 0f) Stats.Add("haggled", 1);
            if (Remote) Stats.Add("smuggled", 1);
            Wallet.Money += money;

            // Reputation scales with how much was moved, up to the per-deal cap.
            DealDone(Current.Id, money, -haggle / Math.Max(0.01f, cap) * 0.3f, true);
            // Every completed sale keeps him around 600 more on the Ui clock.
            leaveAt = Ui.Ui.Time + 600f;
            Save();
            return null;
        }

        // Every sellable stack at its mass-sell count, with the nothing-to-sell
        // ones dropped. The list the sell-all confirmation shows and SellAll sells
        // from - one source, so what you confirm is what you get.
        public List<ValueTuple<ItemDef, int>> BulkLot()
        {
            // Stacks whose mass-sell count is 0, such as a lone non-food Rp item, are left out.
            return inv.Stacks().Select(s => new ValueTuple<ItemDef, int>(s.Item1, MassSellCount(s.Item1))).Where(s => s.Item2 > 0).ToList();
        }

        // Sell the whole lot at once - the same haggle cap and odds as Sell.
        public string SellAll(float haggle, out bool provoked, out int earned)
        {
            provoked = false;
            earned = 0;
            List<ValueTuple<ItemDef, int>> lot = BulkLot();
            // The lot is built before the checks, so an empty inventory fails the same way as no
            // trader.
            if (Current == null || State != TraderState.Here || lot.Count == 0) return Loc.T("trade.fail");
            float cap = S.TraderHaggleMax / 100f;
            haggle = Math.Max(-cap, Math.Min(cap, haggle));
            // One roll covers the whole lot, with the same odds as Sell; a refusal keeps every
            // item.
            if (haggle > 0f && rnd.NextDouble() > 1.0 - (haggle / Math.Max(0.01f, cap)) * 0.85)
            {
                if (Remote) return Loc.T("trade.refused");
                provoked = true;
                Provoke();
                return Loc.T("trade.refused");
            }
            foreach (var lv in lot)
            {
                ItemDef d = lv.Item1;
                int cnt = lv.Item2;
                // Each line is rounded on its own, and earned is the sum of the rounded lines.
                earned += (int)Math.Round(d.Price * cnt * (1f + haggle));
                inv.Remove(d.Id, cnt);
            }
            Wallet.Money += earned;
            Stats.Add("trademoney", earned);
            if (haggle > 0f) Stats.Add("haggled", 1);
            if (Remote) Stats.Add("smuggled", 1);
            // A single DealDone for the total means the per-deal cap applies once: selling 900 in
            // one lot gains sqrt(900)/15 = 2, where nine separate sales of 100 would each gain
            // 0.67.
            DealDone(Current.Id, earned, -haggle / Math.Max(0.01f, cap) * 0.3f, true);
            leaveAt = Ui.Ui.Time + 600f;
            Save();
            return null;
        }

        // Full reputation with every trader.
        public void MaxRelations()
        {
            // Writes 100 directly, so Stats.Max in AddRep is not updated here.
            foreach (TraderDef t in All) S.TraderRep[t.Id] = 100f;
            Save();
        }

        /// <summary>
        /// Ids that IsFood treats as food, so MassSellCount sells all of them.
        /// </summary>
        static readonly HashSet<string> FoodIds = new HashSet<string>
            { "noodles_angel", "noodles_instant", "soup1", "soup2", "soup3", "soup4", "soup5", "pills", "bogmeals", "fog" };

        // Buy one Rp item off him.
        public string BuyRp(ItemDef d)
        {
            // One unit at RpBuyPrice; as a purchase, it earns reputation at half the selling rate.
            int price = RpBuyPrice(d);
            if (Wallet.Money < price) return Loc.T("trade.nomoney");
            Wallet.Money -= price;
            inv.Add(d.Id, 1);
            DealDone(Current.Id, price, 0f, false);
            Save();
            return null;
        }

        public string BuyWeapon(WeaponHash w)
        {
            if (!CanBuyWeapons(Current.Id)) return Loc.T("trade.locked");
            Ped p = Game.Player.Character;
            // A gun already carried is sold as a top-up: a fifth of the price (at least 50) and
            // 120 rounds instead of 250. A 5000 gun tops up for 1000.
            bool owns = Function.Call<bool>(Hash.HAS_PED_GOT_WEAPON, p, w, false);
            int price = owns ? Math.Max(50, WeaponPrice(w) / 5) : WeaponPrice(w);    // top up where they have it, cheaper
            if (Wallet.Money < price) return Loc.T("trade.nomoney");
            Wallet.Money -= price;
            p.Weapons.Give(w, owns ? 120 : 250, true, true);
            // Only new guns count as bought, but both cases earn reputation from the price paid.
            if (!owns) Stats.Add("weaponsbought", 1);
            DealDone(Current.Id, price, 0f, false);
            Save();
            return null;
        }

        // He has it waiting on the nearest road by him, marked on the map.
        public string BuyVehicle(VehicleHash h)
        {
            // Money is checked up front but taken only once the vehicle exists, so a failed load
            // or spawn costs nothing.
            if (!CanBuyVehicles(Current.Id)) return Loc.T("trade.locked");
            int price = VehiclePrice(h);
            if (Wallet.Money < price) return Loc.T("trade.nomoney");
            Model m = new Model(h);
            if (!Spawn.Known(m) || !Spawn.Load(m, 3000)) return Loc.T("trade.fail");
            // The trader's position, or the player's if the trader ped is gone.
            Vector3 near = trader != null && trader.Exists() ? trader.Position : Game.Player.Character.Position;
            OutputArgument n = new OutputArgument(), hd = new OutputArgument();
            // Fallback spot 6 m off on a diagonal with heading 0, used if no road node is found. A
            // node hit is raised 0.5 m before spawning.
            Vector3 at = near + new Vector3(6f, 6f, 0f);
            float head = 0f;
            if (Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING, near.X, near.Y, near.Z, n, hd, 1, 3.0f, 0f))
            {
                at = n.GetResult<Vector3>() + new Vector3(0f, 0f, 0.5f);
                head = hd.GetResult<float>();
            }
            GTA.Vehicle v = Spawn.Vehicle(m, at, head);
            // The model is released once spawned. The car itself is also marked as no longer
            // needed after its green blip is added, so the game may remove it later like any
            // ambient vehicle.
            m.MarkAsNoLongerNeeded();
            if (v == null || !v.Exists()) return Loc.T("trade.fail");
            Wallet.Money -= price;
            Function.Call(Hash.SET_VEHICLE_ON_GROUND_PROPERLY, v, 5.0f);
            Blip b = v.AddBlip();
            b.Sprite = BlipSprite.PersonalVehicleCar;
            b.Color = BlipColor.Green;
            b.Name = Loc.T("trade.yourcar");
            v.MarkAsNoLongerNeeded();
            Stats.Add("vehiclesbought", 1);
            DealDone(Current.Id, price, 0f, false);
            Save();
            return null;
        }

        /// <summary>
        /// Writes the whole Settings object, reputation and hospital times included.
        /// </summary>
        private void Save() { Storage.Save("settings.json", S); }

        // Why a trader can't be called now, or null: he's in hospital, you've
        // turned one hostile, or you're in no state to deal.
        public string CantCall(TraderDef t)
        {
            // Hospital time is checked first and rounded up to whole minutes: 61 s left shows as
            // 2.
            float rest = HospitalLeft(t.Id);
            if (rest > 0f) return Loc.T("trade.hospital") + " " + Math.Ceiling(rest / 60f) + " " + Loc.T("set.min");
            // Any trader turned hostile blocks calling every trader until that fight ends.
            if (State == TraderState.Hostile) return Loc.T("trade.angry");
            Ped p = Game.Player.Character;
            return p == null || !p.Exists() || p.IsDead ? Loc.T("use.busy") : null;
        }

        private Vector3 FindMeetingSpot(Ped p)
        {
            // A road node a fair way off, tried in rings further and further
            // out; failing that, straight ahead.
            (float min, float max)[] tries = { (250f, 200f), (450f, 400f), (850f, 700f) };
            // Three rings of 16 tries each. The distance is min plus a random part of the second
            // value, so the rings cover 250–450 m, 450–850 m and 850–1550 m.
            foreach ((float min, float max) ring in tries)
            {
                for (int i = 0; i < 16; i++)
                {
                    double a = rnd.NextDouble() * Math.PI * 2;
                    float d = ring.min + (float)rnd.NextDouble() * ring.max;
                    Vector3 guess = p.Position + new Vector3((float)Math.Cos(a) * d, (float)Math.Sin(a) * d, 0);
                    OutputArgument o = new OutputArgument();
                    if (Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE, guess.X, guess.Y, guess.Z, o, 0, 3.0f, 0f))
                    {
                        Vector3 spot = o.GetResult<Vector3>();
                        // SpotAllowed can reject nodes; a rejected node just costs that try.
                        if (SpotAllowed == null || SpotAllowed(spot)) return spot;
                    }
                }
            }
            // This fallback is 60 m ahead of the player and is not snapped to a road.
            return p.Position + p.ForwardVector * 60f;
        }

        /// <summary>
        /// Returns silently when CantCall gives a reason, so callers show that reason themselves.
        /// </summary>
        public void Call(TraderDef t)
        {
            if (CantCall(t) != null) return;
            // Clears any trader already out, or ends a courier run, before the new one is set up.
            Dismiss(false);
            Current = t;
            Ped p = Game.Player.Character;
            meetAt = FindMeetingSpot(p);
            // A coordinate blip with a GPS route; it is replaced by an entity blip once he spawns.
            blip = Function.Call<int>(Hash.ADD_BLIP_FOR_COORD, meetAt.X, meetAt.Y, meetAt.Z);
            Function.Call(Hash.SET_BLIP_SPRITE, blip, BlipSprite.Store);
            Function.Call(Hash.SET_BLIP_COLOUR, blip, BlipColor.Green);
            Function.Call(Hash.SET_BLIP_ROUTE, blip, true);
            new Blip(blip) { Name = t.Name };
            State = TraderState.Coming;
            // How long he waits for you to come within 180 m before giving up.
            leaveAt = Ui.Ui.Time + 900f;
            Toast.Show(Loc.T("trade.coming"), t.Name, new Col(80, 200, 100, 255), Loc.T("trade.coming.note"));
        }

        public void Tick()
        {
            // Reset on every call, so the prompt shows only on ticks where you are close enough.
            PromptVisible = false;
            if (State == TraderState.Away || Current == null) return;
            Ped p = Game.Player.Character;
            if (p == null || !p.Exists()) return;
            // Dying sends him off quietly, with no toast.
            if (p.IsDead) { Dismiss(false); return; }

            switch (State)
            {
                case TraderState.Coming:
                    // He is spawned only when you get close; otherwise he gives up at leaveAt with
                    // an announcement.
                    if (p.Position.DistanceTo(meetAt) < 180f)
                        SpawnTrader(p);
                    else if (Ui.Ui.Time > leaveAt)
                        Dismiss(true);
                    break;
                case TraderState.Here:
                    // If his ped vanished, he is dismissed without a toast.
                    if (trader == null || !trader.Exists()) { Dismiss(false); break; }
                    float far = p.Position.DistanceTo(trader.Position);
                    if (far > 350f)
                        Dismiss(true);
                    else if (Ui.Ui.Time > leaveAt)
                        Dismiss(true);
                    else if (far < 2.6f && !p.IsInVehicle())
                    {
                        PromptVisible = true;
                        // Pressing the context control next to him raises TradeRequested; the
                        // trade screen hangs off that event.
                        if (Function.Call<bool>(Hash.IS_CONTROL_JUST_PRESSED, 0, GTA.Control.Context))
                        { TradeRequested?.Invoke(); }
                    }
                    break;
                case TraderState.Hostile:
                    // Won once the trader and every guard are dead or gone. The hospital time is
                    // PlayTime plus the set minutes in seconds, and 50 points come off the 0..100
                    // reputation.
                    if ((trader == null || !trader.Exists() || trader.IsDead) && guards.All(g => !g.Exists() || g.IsDead))
                    {
                        S.TraderHospitalUntil[Current.Id] = S.PlayTime + S.TraderHospitalMinutes * 60f;
                        Stats.Add("tradersbeaten", 1);
                        AddRep(Current.Id, -50f);
                        Save();
                        Toast.Show(Current.Name, Loc.T("trade.beaten"), Theme.Accent, "-50% / " + S.TraderHospitalMinutes + " " + Loc.T("set.min"));
                        Dismiss(false);
                    }
                    else if (new Ped[] { trader }.Concat(guards).Where(x => x != null && x.Exists() && !x.IsDead).All(x => x.Position.DistanceTo(p.Position) > 250f))
                    {
                        // Getting over 250 m from every living member ends the fight with no loss
                        // beyond the 5 points taken in Provoke.
                        Toast.Show(Current.Name, Loc.T("trade.escaped"), new Col(80, 200, 100, 255));
                        Dismiss(false);
                    }
                    break;
            }
        }

        private RelationshipGroup Group()
        {
            // The relationship group is created once and reused for every spawn.
            if (!groupMade) { group = World.AddRelationshipGroup("SOL_TRADER"); groupMade = true; }
            return group;
        }

        private void SpawnTrader(Ped player)
        {
            // Ground is searched 4 m off the node; Vector3.Zero means none was found, and the node
            // itself is used.
            Vector3 gs = GangAi.FindGround(new Vector2(meetAt.X + 4f, meetAt.Y + 4f), meetAt.Z);
            Vector3 at = gs == Vector3.Zero ? meetAt : gs;
            trader = SpawnPed(Current.Model, at, false);
            if (trader == null) return;
            Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, trader, "WORLD_HUMAN_STAND_IMPATIENT", 0, true);

            // A guard that fails to spawn is skipped, so fewer than two may stand with him.
            for (int i = 0; i < 2; i++)
            {
                Ped g = SpawnPed(GuardModels[i], at + new Vector3(i == 0 ? -1.8f : 1.8f, -1.4f, 0), true);
                if (g == null) continue;
                Function.Call(Hash.TASK_GUARD_CURRENT_POSITION, g, 4.0f, 4.0f, true);
                guards.Add(g);
            }

            // Swaps the coordinate blip for one that follows the trader.
            if (blip != 0) new Blip(blip).Delete();
            blip = Function.Call<int>(Hash.ADD_BLIP_FOR_ENTITY, trader);
            Function.Call(Hash.SET_BLIP_SPRITE, blip, BlipSprite.Store);
            Function.Call(Hash.SET_BLIP_COLOUR, blip, BlipColor.Green);
            new Blip(blip).Name = Current.Name;
            State = TraderState.Here;
            leaveAt = Ui.Ui.Time + 600f;
        }

        /// <summary>
        /// Returns null if the model is unknown or does not load within 1500 ms.
        /// </summary>
        private Ped SpawnPed(string modelName, Vector3 pos, bool guard)
        {
            Model m = new Model(modelName);
            if (!Spawn.Known(m) || !Spawn.Load(m, 1500)) return null;
            Ped p = Spawn.Ped(m, pos, rnd.Next(360));
            m.MarkAsNoLongerNeeded();
            if (p == null || !p.Exists()) return null;
            // Persistent, so the game will not despawn him while you are away.
            p.IsPersistent = true;
            p.RelationshipGroup = Group();
            // Set to respect both ways on every spawn, undoing a Hate left by an earlier Provoke.
            Group().SetRelationshipBetweenGroups(Game.Player.Character.RelationshipGroup, Relationship.Respect, true);
            // Guards carry a carbine rifle; the trader carries a pistol.
            if (guard) p.Weapons.Give(WeaponHash.CarbineRifle, 400, true, true);
            else p.Weapons.Give(WeaponHash.Pistol50, 200, false, true);
            Protect(p, true);
            // Together with Protect, this keeps the crew standing still and unharmed until Provoke
            // lifts both.
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, p, true);
            return p;
        }

        private static void Protect(Ped ped, bool on)
        {
            // On makes the ped invincible, proof against every damage type, untargetable and
            // unable to ragdoll; off reverses all four.
            Function.Call(Hash.SET_ENTITY_INVINCIBLE, ped, on);
            Function.Call(Hash.SET_ENTITY_PROOFS, ped, on, on, on, on, on, on, on, on);
            Function.Call(Hash.SET_PED_CAN_BE_TARGETTED, ped, (!on));
            Function.Call(Hash.SET_PED_CAN_RAGDOLL, ped, (!on));
        }

        private void Provoke()
        {
            // Reputation drops 5 points and is saved straight away.
            AddRep(Current.Id, -5f);
            Save();
            State = TraderState.Hostile;
            Group().SetRelationshipBetweenGroups(Game.Player.Character.RelationshipGroup, Relationship.Hate, true);
            Ped player = Game.Player.Character;
            // Every living member loses protection, reacts to events again, attacks you and gets a
            // small red blip.
            foreach (Ped x in new Ped[] { trader }.Concat(guards))
            {
                if (x == null || !x.Exists()) continue;
                Protect(x, false);
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, x, false);
                Function.Call(Hash.TASK_COMBAT_PED, x, player, 0, 16);
                Blip b = x.AddBlip();
                b.Color = BlipColor.Red;
                b.Scale = 0.7f;
            }
            // The green store blip goes, since the red blips now mark the crew.
            if (blip != 0) { new Blip(blip).Delete(); blip = 0; }
            Toast.Show(Current.Name, Loc.T("trade.attack"), Theme.Accent, Loc.T("trade.attack.note"));
        }

        // Send him off: a courier just ends his run; otherwise the blips go,
        // his crew is deleted where it's out of sight and let go elsewhere.
        public void Dismiss(bool announce)
        {
            // A courier run ends here; no peds are touched or deleted.
            if (Remote) { EndRemote(); return; }
            if (announce && Current != null) Toast.Show(Current.Name, Loc.T("trade.left"), new Col(160, 166, 178, 255));
            if (blip != 0) { new Blip(blip).Delete(); blip = 0; }
            foreach (Ped x in new Ped[] { trader }.Concat(guards))
            {
                if (x == null || !x.Exists()) continue;
                x.AttachedBlip?.Delete();
                // Living crew off screen are deleted outright. Dead or visible ones lose
                // protection and are left for the game to clean up.
                if (!x.IsDead && !x.IsOnScreen) x.Delete();
                else
                {
                    Protect(x, false);
                    x.MarkAsNoLongerNeeded();
                }
            }
            trader = null;
            guards.Clear();
            // Puts the group back to respect so the next spawn is friendly.
            if (groupMade) Group().SetRelationshipBetweenGroups(Game.Player.Character.RelationshipGroup, Relationship.Respect, true);
            State = TraderState.Away;
            Current = null;
        }

        /// <summary>
        /// During a courier run, this is the courier ped.
        /// </summary>
        public Ped TraderPed { get { return trader; } }

        // Every gun / car a dealer can stock - built once from the game.
        private static Dictionary<string, List<WeaponHash>> weaponsOf;
        /// <summary>
        /// Null until BuildAssortment runs; it checks only weaponsOf, which is set in the same
        /// step.
        /// </summary>
        private static Dictionary<string, List<VehicleHash>> vehiclesOf;
        /// <summary>
        /// Classes BuildAssortment leaves out of every yard.
        /// </summary>
        private static readonly VehicleClass[] NotSold = { VehicleClass.Trains, VehicleClass.Boats,
            VehicleClass.Planes, VehicleClass.Cycles, VehicleClass.Helicopters };

        // Prices never change and the name lookup is a native + a localisation
        // call - cache both.
        private static readonly Dictionary<WeaponHash, string> weaponNames = new Dictionary<WeaponHash, string>();
        /// <summary>
        /// These static caches are shared by every Traders instance and live for the whole process.
        /// </summary>
        private static readonly Dictionary<VehicleHash, string> vehicleNames = new Dictionary<VehicleHash, string>();
        private static readonly Dictionary<VehicleHash, int> vehiclePrices = new Dictionary<VehicleHash, int>();
        /// <summary>
        /// Filled by ClassOf, which BuildAssortment calls for every model.
        /// </summary>
        private static readonly Dictionary<VehicleHash, VehicleClass> vehicleClasses = new Dictionary<VehicleHash, VehicleClass>();
        // What a dealer charges for a gun, by weapon group.
        private static readonly Dictionary<uint, int> GroupPrice = new Dictionary<uint, int>
        {
            { 416676503u, 2500 }, { 860033945u, 3500 }, { 970310034u, 5000 }, { 1159398588u, 9000 },
            { 3337201093u, 14000 }, { 1548507267u, 40000 }, { 3082541095u, 25000 }, { 2725924767u, 50000 }, { 3566412244u, 500 },
        };
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using StreetsOfLS.Core;
using StreetsOfLS.Ui;
using V = StreetsOfLS.Core.Spawn;

namespace StreetsOfLS.Gangs {
    /// A supply van carrying resources out of a rival district. Take the
    /// driver's seat and it's yours — drive it to a district you hold to
    /// unload it there.
    public class ResourceVan {
        public GTA.Vehicle Vehicle;
        public int Amount;
        public int Blip;
        public int SourceDistrict;
        public string Gang;
        public bool Stolen;
    }

    /// Resources per district drift on the play clock, supply vans carry them
    /// and can be stolen, and the districts the player holds pay income into
    /// a cash box.
    public class Economy {
        /// van sprite on the hud
        private const int VanSprite = 477;
        private const float VanKeepDistance = 700f;

        private readonly GangWar gw;
        private readonly List<ResourceVan> vans = new List<ResourceVan>();
        private readonly Random rnd = new Random();
        private readonly Dictionary<int, float> lastVanSpawn = new Dictionary<int, float>();
        private float nextVanTry;
        /// <summary>
        /// Kept only in memory, so it starts at zero with each new Economy.
        /// </summary>
        private float cashCarry; // fraction of a dollar not yet paid out

        /// Van models and the resources each one carries.
        private static readonly (string Model, int Amount)[] VanModels = {
            ("minivan", 5), ("paradise", 6), ("youga", 7), ("rumpo", 8),
            ("burrito3", 9), ("speedo", 9), ("pony", 10), ("boxville2", 12),
            ("benson", 14), ("mule", 15),
        };

        public Economy(GangWar gw) { this.gw = gw; }

        private Settings S { get { return gw.S; } }
        private Territory Map { get { return gw.Map; } }

        /// The van you're driving right now, if any.
        public ResourceVan Carried { get; private set; }
        /// Your gang's zone you're standing in, or 0 — where unloading goes
        public int UnloadDistrict { get; private set; }

        // ---------------- called every frame ----------------

        public void Tick(Ped player, Zone zone) {
            // These run before the player check, so resources and income keep moving while the
            // player is dead or absent.
            Drift();
            Income();
            if (player == null || !player.Exists() || player.IsDead) {
                Carried = null; UnloadDistrict = 0;
                return;
            }
            SpawnVans(player, zone);
            UpdateVans(player);
            // Nonzero only while a van is carried in a zone the player's gang holds.
            UnloadDistrict = Carried != null && zone != null && zone.Gang != "" && zone.Gang == S.MyGangId
                ? zone.District : 0;
        }

        // ---------------- the clock ----------------

        /// Every ResourceTickMinutes of play: your districts grow, rivals tick.
        private void Drift() {
            // A fresh save schedules its first drift one interval ahead instead of drifting at
            // once.
            if (S.NextResourceTick <= 0) S.NextResourceTick = S.PlayTime + S.ResourceTickMinutes * 60;
            if (S.PlayTime < S.NextResourceTick) return;
            // Scheduled from now rather than from the missed tick, so a long gap still gives only
            // one drift.
            S.NextResourceTick = S.PlayTime + S.ResourceTickMinutes * 60;

            int moved = 0;
            foreach (int d in Map.DistrictIds.ToList()) {
                string owner = Map.DistrictOwner(d);
                if (owner == "") continue;
                int delta;
                if (owner == S.MyGangId) {
                    // own turf always grows
                    delta = rnd.Next(S.OwnIncomeMin, Math.Max(S.OwnIncomeMin, S.OwnIncomeMax) + 1);
                } else if (rnd.NextDouble() < S.ResourceGrowChance) {
                    // Districts at or above SlowGrowAbove grow from the slower range.
                    bool high = Map.Resources(d) >= S.SlowGrowAbove;
                    int lo = high ? S.SlowGrowMin : S.ResourceGrowMin;
                    int hi = high ? S.SlowGrowMax : S.ResourceGrowMax;
                    delta = rnd.Next(lo, Math.Max(lo, hi) + 1);
                } else {
                    delta = -rnd.Next(0, S.ResourceLossMax + 1);
                }
                // Politics adds a faction's drift; Holdings adds a held lab's income
                delta = gw.Politics.AdjustDrift(d, owner, delta) + gw.Holdings.LabIncome(d);
                Map.AdjustResources(d, delta, false);
                moved++;
            }
            gw.Politics.OnResourceTick();
            gw.Holdings.OnResourceTick();
            Map.Save();
            gw.SaveSettings();
            Log.Write("Resources drifted in " + moved + " enemy districts.");
        }

        /// Cash per real hour from every district you hold, scaled by the
        /// difficulty's income factor.
        public int IncomePerHour {
            get {
                // Districts at 40, 30 and 50 hold 120. With IncomePerResource 5 on Easy that is
                // 120 × 5 × 1.25 = 750 an hour. The cast truncates any fraction.
                return string.IsNullOrEmpty(S.MyGangId) || !Map.Loaded ? 0
                    : (int)(Map.DistrictsOf(S.MyGangId, S).Sum(d => Map.Resources(d))
                        * S.IncomePerResource * Difficulty.Income);
            }
        }

        /// Pays the hourly income into the cash box once a minute of play.
        /// The carry keeps the fraction owed across ticks.
        private void Income() {
            if (S.PlayTime < S.NextCashTick) return;
            S.NextCashTick = S.PlayTime + 60f;   // a minute of play, not a fixed timeout
            // At $750 an hour this adds 12.5 a minute, so 12 is paid and 0.5 carries over to make
            // the next payment 13. Below $60 an hour some minutes pay nothing while the carry
            // builds.
            cashCarry += IncomePerHour / 60f;
            int earned = (int)cashCarry;
            if (earned <= 0) return;
            cashCarry -= earned;
            S.CashBox += earned;
            S.CashEarned += earned;
            Stats.Max("cashearned", S.CashEarned);
        }

        /// Move the cash box into the wallet.
        public int CollectCash() {
            int amount = S.CashBox;
            if (amount <= 0) return 0;
            Wallet.Money += amount;
            S.CashBox = 0;
            gw.SaveSettings();
            Gfx.Sound("PURCHASE", "HUD_LIQUOR_STORE_SOUNDSET");
            Log.Write("Cash box collected: $" + amount + ".");
            return amount;
        }

        // ---------------- buying resources ----------------

        /// Buys n resources into a district the player's gang holds.
        /// Returns null on success, a reason string otherwise.
        public string BuyResources(int district, int n) {
            // With no gang chosen, every district is reported as not yours.
            if (Map.DistrictOwner(district) != S.MyGangId || string.IsNullOrEmpty(S.MyGangId))
                return Loc.T("cost.notyours");
            // Capped at 100 per district, so a district at 93 asked for 10 buys 7. A zero or
            // negative request is reported as full.
            n = Math.Min(n, 100 - Map.Resources(district));
            if (n <= 0) return Loc.T("cost.full");
            int cost = n * S.ResourceBuyPrice;
            // Money is checked before anything changes, so a refusal spends nothing.
            if (Wallet.Money < cost) return Loc.T("trade.nomoney") + " ($" + cost.ToString("N0") + ")";
            Wallet.Money -= cost;
            Map.AdjustResources(district, n, false);
            Map.Save();
            Stats.Add("resbought", n);
            Gfx.Sound("PURCHASE", "HUD_LIQUOR_STORE_SOUNDSET");
            Log.Write("Bought " + n + " resources into district " + district + " for $" + cost + ".");
            return null;
        }

        // ---------------- the supply vans ----------------

        private void SpawnVans(Ped player, Zone zone) {
            // vans only roll in a rival's turf, checked once a second
            if (zone == null || zone.Gang == "" || zone.Gang == S.MyGangId || Ui.Ui.Time < nextVanTry) return;
            // Throttled on the UI clock, not on play time.
            nextVanTry = Ui.Ui.Time + 1f;
            int d = zone.District;
            // No vans roll while the district is at war or holds fewer than 5 resources.
            if (gw.Wars.WarIn(d) != null || Map.Resources(d) < 5) return;
            float last;
            // The cooldown only blocks while the district has no van out. Once vans are out, only
            // VansPerDistrict limits more.
            if (lastVanSpawn.TryGetValue(d, out last)
                && S.PlayTime - last < S.VanRespawnMinutes * 60f
                && vans.Count(v => v.SourceDistrict == d) == 0) return;
            if (vans.Count(v => v.SourceDistrict == d) >= S.VansPerDistrict) return;
            Gang owner = S.Find(zone.Gang);
            if (owner == null || gw.Politics.CarsBurned(owner.Id)) return;

            List<Zone> zones = Map.DistrictZones(d);
            Vector2 me = new Vector2(player.Position.X, player.Position.Y);
            // Up to six tries. A point must lie 60 to 220 m from the player, measured on the
            // ground plane.
            for (int tries = 0; tries < 6; tries++) {
                Vector2 p = RandomPoint(zones);
                float dist = p.DistanceTo(me);
                if (dist < 60f || dist > 220f) continue;
                OutputArgument on = new OutputArgument(), hd = new OutputArgument();
                bool ok = Function.Call<bool>(GTA.Native.Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING,
                    p.X, p.Y, player.Position.Z, on, hd, 1, 3.0f, 0f);
                if (!ok) continue;
                Vector3 node = on.GetResult<Vector3>();
                float heading = hd.GetResult<float>();
                // step 5 m sideways off the node, across its heading
                float sHeading = (heading - 90f) * (float)Math.PI / 180f;
                Vector3 vPos = new Vector3(
                    node.X - (float)Math.Sin(sHeading) * 5f,
                    node.Y + (float)Math.Cos(sHeading) * 5f,
                    node.Z + 0.5f);
                if (!GangAi.InZones(zones, vPos)) continue;   // never off the district
                if (Spawn(owner, d, vPos, heading)) {
                    // The cooldown is stamped only when a van actually spawned.
                    lastVanSpawn[d] = S.PlayTime;
                    return;
                }
            }
        }

        private Vector2 RandomPoint(List<Zone> zones) {
            // A zone is picked first, so small zones get as many spawn points as large ones.
            Zone z = zones[rnd.Next(zones.Count)];
            return new Vector2(z.X1 + (float)rnd.NextDouble() * (z.X2 - z.X1),
                               z.Y1 + (float)rnd.NextDouble() * (z.Y2 - z.Y1));
        }

        private bool Spawn(Gang gang, int district, Vector3 pos, float heading) {
            var vs = VanModels[rnd.Next(VanModels.Length)];
            Model model = new Model(vs.Model);
            if (!V.Known(model) || !model.IsVehicle || !V.Load(model, 1000)) return false;
            GTA.Vehicle v = V.Vehicle(model, pos, heading);
            model.MarkAsNoLongerNeeded();
            if (v == null || !v.Exists()) return false;

            v.IsPersistent = true;    // we delete it ourselves
            Function.Call((GTA.Native.Hash)0x49733E92263139D1, v, 5f);
            // paint it in the gang's colours
            Function.Call(GTA.Native.Hash.SET_VEHICLE_CUSTOM_PRIMARY_COLOUR, v, gang.R, gang.G, gang.B);
            // The secondary colour is a third of the primary, so (210, 90, 30) gives (70, 30, 10).
            Function.Call(GTA.Native.Hash.SET_VEHICLE_CUSTOM_SECONDARY_COLOUR, v, gang.R / 3, gang.G / 3, gang.B / 3);
            var rv = new ResourceVan { Vehicle = v, Amount = vs.Amount, SourceDistrict = district, Gang = gang.Id };
            rv.Blip = Function.Call<int>(GTA.Native.Hash.ADD_BLIP_FOR_ENTITY, v);
            Function.Call(GTA.Native.Hash.SET_BLIP_SPRITE, rv.Blip, VanSprite);
            // The gang colour moves up one byte, with full alpha in the low byte: a Color of
            // 0x00FF00 becomes 0x00FF00FF.
            Function.Call(GTA.Native.Hash.SET_BLIP_COLOUR, rv.Blip, (gang.Color << 8) | 0xFF);
            Function.Call(GTA.Native.Hash.SET_BLIP_SCALE, rv.Blip, 0.85f);
            new Blip(rv.Blip).Name = Loc.T("eco.vanblip") + " (" + rv.Amount + ")";
            vans.Add(rv);
            Log.Write("Cargo van " + vs.Model + " (" + rv.Amount + ") for " + gang.Id + " in district " + district + ".");
            return true;
        }

        /// Handles the drivers-seat carjack and cleans up wrecked or abandoned vans.
        private void UpdateVans(Ped player) {
            // Reset every frame. The loop sets it again only while the player sits in a van's
            // driver's seat.
            Carried = null;
            // Iterates a copy because Remove changes the list.
            foreach (ResourceVan rv in vans.ToList()) {
                if (rv.Vehicle == null || !rv.Vehicle.Exists() || rv.Vehicle.IsDead) {
                    Remove(rv, true);
                    continue;
                }
                bool drv = player.IsInVehicle()
                    && player.CurrentVehicle.Handle == rv.Vehicle.Handle
                    && rv.Vehicle.Driver != null && rv.Vehicle.Driver.Handle == player.Handle;
                if (drv) {
                    Carried = rv;
                    // Stolen is set only once, so the hostility check and the toast fire once per
                    // van.
                    if (!rv.Stolen) {
                        rv.Stolen = true;
                        // a crew's cargo, taken out from under it — if that crew is
                        // the active session in the van's district, it turns hostile.
                        var session = gw.Ai.Active;
                        // Only the van's own gang turns hostile, and only when it runs the active
                        // session in the source district. The player's own gang never does.
                        if (session != null && session.District == rv.SourceDistrict
                            && session.GangId == rv.Gang && rv.Gang != S.MyGangId)
                            gw.Ai.MakeHostile(rv.SourceDistrict);
                        Function.Call(GTA.Native.Hash.SET_VEHICLE_HAS_BEEN_OWNED_BY_PLAYER, rv.Vehicle, true);
                        Gang g = S.Find(rv.Gang);
                        Toast.Show(Loc.T("eco.stolen"), rv.Amount + " " + Loc.T("eco.res"),
                            Col.Rgb(g != null ? g.Color : 0xffffff), Loc.T("eco.stolen.note"));
                    }
                } else if (!rv.Stolen && rv.Vehicle.Position.DistanceTo(player.Position) > VanKeepDistance) {
                    Remove(rv, true); // left it far behind
                }
            }
        }

        /// Unload the carried resources into the current own district.
        public bool TryUnload() {
            if (Carried == null || UnloadDistrict == 0) return false;
            ResourceVan rv = Carried;
            // The toast shows what AdjustResources reports. That can differ from the cargo amount
            // the log records.
            int gained = Map.AdjustResources(UnloadDistrict, rv.Amount, false);
            // The source district loses the cargo only if the van's gang still holds it.
            if (Map.DistrictOwner(rv.SourceDistrict) == rv.Gang)
                Map.AdjustResources(rv.SourceDistrict, -rv.Amount, false);
            Map.Save();
            Gang me = S.Find(S.MyGangId);
            Toast.Show(Loc.T("eco.unloaded"), "+" + gained + " " + Loc.T("eco.res"),
                Col.Rgb(me != null ? me.Color : 0xffffff),
                Map.AreaName(UnloadDistrict) + ": " + Map.Resources(UnloadDistrict) + "/100");
            Gfx.Sound("PICK_UP", "HUD_FRONTEND_DEFAULT_SOUNDSET");
            Log.Write("Unloaded " + rv.Amount + " resources from district " + rv.SourceDistrict
                + " to " + UnloadDistrict + ".");
            // Passing false keeps the vehicle in the world. The player keeps the van and it simply
            // stops being tracked.
            Remove(rv, false);
            Carried = null;
            return true;
        }

        private void Remove(ResourceVan van, bool deleteVehicle) {
            new Blip(van.Blip).Delete();
            if (van.Vehicle != null && van.Vehicle.Exists()) {
                // despawn it if nobody can plausibly have taken it; else only let go
                if (deleteVehicle && !van.Stolen && !van.Vehicle.IsOnScreen) van.Vehicle.Delete();
                else van.Vehicle.MarkAsNoLongerNeeded();
            }
            vans.Remove(van);
        }

        public void Shutdown() {
            foreach (ResourceVan rv in vans.ToList()) Remove(rv, true);
        }
    }
}

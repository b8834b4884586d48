using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using StreetsOfLS.Core;
using StreetsOfLS.Ui;

namespace StreetsOfLS.Items
{
    /// <summary>
    /// Loot. When a human ped near the player dies, they sometimes drop an item
    /// on the ground: a glowing marker and a map blip, picked up when you walk
    /// over it. Gang members drop more often than civilians, so loot concentrates
    /// in the crossfire (which is sometimes you).
    ///
    /// Deaths that happen when you weren't looking are still caught: a slow scan
    /// picks up every dead ped nearby that is new to us, so nothing is dropped twice.
    /// </summary>
    public class Drops
    {
        const float ScanRadius = 120f, ScanEvery = 0.5f;
        /// <summary>
        /// This chance applies per roll. A gang member gets RollsPerPed rolls, so it averages 0.5
        /// drops, against 0.15 for a civilian with a single roll.
        /// </summary>
        const float DropChance = 0.25f;     // gang member
        const float CivilianDropChance = 0.15f;
        static readonly string[] Props = {"prop_ld_wallet_01", "prop_cs_package_01", "prop_paper_bag_small"};
        const float Lifetime = 180f;
        const float PickupRange = 1.6f;
        const float MarkerRange = 60f;
        // what gunfights actually give out, weighted
        static readonly (string Id, int W)[] CombatLoot =
        {
            ("armor_plate", 45), ("ammo_box", 25), ("painkillers", 15),
            ("energy_drink", 10), ("bandage", 5),
        };
        /// <summary>gunfight loot, for the notification color</summary>
        public static readonly HashSet<string> CombatIds = new HashSet<string>
        {
            "armor_plate", "ammo_box", "painkillers", "energy_drink",
        };
        const int RollsPerPed = 2;          // gang members drop more than one roll
        const int MaxDrops = 40;            // don't litter the whole map off one massacre

        readonly Inventory inv;
        readonly Random rnd = new Random();
        readonly List<Drop> drops = new List<Drop>();
        readonly Dictionary<int, float> seen = new Dictionary<int, float>();    // handle -> when first seen
        readonly Dictionary<int, float> bodies = new Dictionary<int, float>();  // handles that have ever been dead

        const float BodyLifetime = 480f;        // how long bodies stick around for the look

        /// <summary>Decides who counts as a fighter for combat loot, without this file
        /// having to know about gang memberships directly.</summary>
        public Func<Ped, bool> IsEnemyFighter;
        float nextScan;
        HashSet<int> gangModels = new HashSet<int>();
        /// <summary>
        /// -1 never equals a skin count, so the first scan always builds the set.
        /// </summary>
        int gangModelsFor = -1;

        class Drop
        {
            public ItemDef Item;
            public Vector3 Pos;
            public float Expires;
            public Prop Prop;
            public int Blip;
        }

        /// <summary>Gang skins, so their loot follows them instead of a flat percentage.</summary>
        readonly System.Func<StreetsOfLS.Gangs.Settings> settings;
        public Drops(Inventory inv, System.Func<StreetsOfLS.Gangs.Settings> settings) { this.inv = inv; this.settings = settings; }

        public int DropCount { get { return drops.Count; } }
        public int BodyCount { get { return bodies.Count; } }

        public void Tick(Ped player)
        {
            if (player == null || !player.Exists()) return;

            // Deaths are polled only every 0.5 s, within 120 m of the player, rather than on every
            // tick.
            if (Ui.Ui.Time >= nextScan)
            {
                nextScan = Ui.Ui.Time + ScanEvery;
                ScanDeaths(player);
            }
            // This runs on every tick because a DRAW_MARKER call only lasts one frame, and pickups
            // should register at once.
            UpdateDrops(player);
        }

        void ScanDeaths(Ped player)
        {
            RefreshGangModels();
            foreach (var ped in World.GetNearbyPeds(player.Position, ScanRadius))
            {
                if (ped == null || !ped.Exists() || !ped.IsDead) continue;
                if (ped.Handle == player.Handle) continue;

                // Every dead ped is recorded as a body, animals included, before the seen check,
                // so all corpses are later cleared.
                if (!bodies.ContainsKey(ped.Handle)) bodies[ped.Handle] = Ui.Ui.Time;

                // Non-humans never get a seen entry. They are skipped again on each scan and never
                // drop anything.
                if (seen.ContainsKey(ped.Handle) || !ped.IsHuman) continue;
                seen[ped.Handle] = Ui.Ui.Time;

                // Gang membership is decided by model hash alone, from the skins in the settings.
                bool gangMember = gangModels.Contains(ped.Model.Hash);
                int rolls = gangMember ? RollsPerPed : 1;
                double chance = gangMember ? DropChance : CivilianDropChance;
                // Each roll is independent, so a gang member can drop two items.
                for (int i = 0; i < rolls; i++)
                    if (rnd.NextDouble() < chance) SpawnDrop(RollItem(gangMember), ped.Position);

                // and fighters drop too, weighted toward what a gunfight actually
                // gives out: ammo, armor, pills.
                if ((IsEnemyFighter != null ? IsEnemyFighter(ped) : gangMember)
                    && rnd.Next(100) < settings().CombatDropPct)
                    SpawnDrop(ItemCatalog.Get(RollCombat()), ped.Position);
            }

            // handles seen more than five minutes ago are forgotten, unless the body is still around
            foreach (var h in seen.Where(kv => Ui.Ui.Time - kv.Value > 300f && !bodies.ContainsKey(kv.Key)).Select(kv => kv.Key).ToList())
                seen.Remove(h);

            // bodies stay a while and then go, so the map doesn't fill up with corpses.
            SweepBodies();
        }

        // what a gunfight had to hand: weighted, falling back to the first entry
        string RollCombat()
        {
            // The weights sum to 100 here. Example: t = 50 passes armor_plate (45), leaving 5,
            // which is under ammo_box's 25. The final return is reached only if every weight is
            // zero.
            int t = rnd.Next(CombatLoot.Sum(c => c.W));
            foreach (var c in CombatLoot)
            {
                if (t < c.W) return c.Id;
                t -= c.W;
            }
            return CombatLoot[0].Id;
        }

        void SweepBodies()
        {
            foreach (var kv in bodies.ToList())
            {
                Ped ped = Entity.FromHandle(kv.Key) as Ped;
                // A ped that no longer exists or is no longer dead just leaves the list, and is
                // left untouched.
                if (ped == null || !ped.Exists() || !ped.IsDead)
                {
                    bodies.Remove(kv.Key);                  // gone on its own
                    continue;
                }
                // Bodies are kept 480 s from the moment they were first seen dead.
                if (Ui.Ui.Time - kv.Value < BodyLifetime) continue;
                // a mission entity that belongs to another script is not ours to
                // delete; forget it. anything else is taken over and deleted.
                if (GTA.Native.Function.Call<bool>(GTA.Native.Hash.IS_ENTITY_A_MISSION_ENTITY, ped) &&
                    !GTA.Native.Function.Call<bool>(GTA.Native.Hash.DOES_ENTITY_BELONG_TO_THIS_SCRIPT, ped, false))
                { bodies.Remove(kv.Key); continue; }
                // The ped is claimed as this script's mission entity before Delete, so the delete
                // acts on an entity this script owns.
                GTA.Native.Function.Call(GTA.Native.Hash.SET_ENTITY_AS_MISSION_ENTITY, ped, false, true);
                ped.Delete();
                bodies.Remove(kv.Key);
            }
        }

        // --- gang skins, collected from the settings whenever the skin count changes ---
        void RefreshGangModels()
        {
            var g = settings();
            int count = g.Gangs.Sum(x => x.Skins.Count);
            // The set is rebuilt only when the total skin count differs from the last build.
            if (count == gangModelsFor) return;
            gangModelsFor = count;
            gangModels = new HashSet<int>(g.Gangs.SelectMany(x => x.Skins)
                .Select(m => (int)StreetsOfLS.Gangs.ModelCatalog.HashOf(m)));
        }

        ItemDef RollItem(bool gangMember)
        {
            // gang members lean toward weapons; civilians toward supplies
            int roll = rnd.Next(100);
            ItemCategory cat;
            // Gang members: 55% weapon, 30% supplies, 15% junk. Civilians: 70% supplies, 25% junk,
            // 5% weapon.
            if (gangMember)
                cat = roll < 55 ? ItemCategory.Gang : roll < 85 ? ItemCategory.Rp : ItemCategory.Everyday;
            else
                cat = roll < 70 ? ItemCategory.Rp : roll < 95 ? ItemCategory.Everyday : ItemCategory.Gang;
            return ItemCatalog.Roll(cat, rnd);
        }

        /// <summary>Loot as a reward, optionally at an exact place. Player rewards use this
        /// because "a random stash of money two block away" is not a reward, it is
        /// a scavenger hunt the street never sees.</summary>
        public void SpawnDrop(ItemDef item, Vector3 near, bool exact = false)
        {
            if (item == null) return;
            // When the list is full, the oldest drop goes first, because drops are appended in
            // spawn order.
            if (drops.Count >= MaxDrops) Remove(drops[0]);

            // a little scatter, so a gang member with two rolls doesn't double up
            float a = (float)(rnd.NextDouble() * Math.PI * 2);
            // Scatter radius is 0.6 to 1.4 m; exact places the drop on the given point.
            float d = exact ? 0f : 0.6f + (float)rnd.NextDouble() * 0.8f;
            Vector3 pos = near + new Vector3((float)Math.Cos(a) * d, (float)Math.Sin(a) * d, 0f);

            var groundZ = new OutputArgument();
            // The probe starts 1.5 m above, so a point slightly under the surface still finds
            // ground. If the probe fails, the original Z is kept.
            if (Function.Call<bool>(Hash.GET_GROUND_Z_FOR_3D_COORD, pos.X, pos.Y, pos.Z + 1.5f,
                groundZ, false, false))
                pos.Z = groundZ.GetResult<float>();

            var drop = new Drop { Item = item, Pos = pos, Expires = Ui.Ui.Time + Lifetime };
            // The model is requested early so MakeProp may find it loaded. If it isn't,
            // UpdateDrops retries on every tick until the prop exists.
            Function.Call(Hash.REQUEST_MODEL, PropModel(item));
            MakeProp(drop);

            var col = ItemCatalog.Color(item.Rarity);
            drop.Blip = Function.Call<int>(Hash.ADD_BLIP_FOR_COORD, pos.X, pos.Y, pos.Z);
            Function.Call(Hash.SET_BLIP_SCALE, drop.Blip, item.Rarity >= Rarity.Rare ? 0.65f : 0.5f);
            // The colour is packed as 0xRRGGBBAA, fully opaque. Example: (255, 128, 0) gives
            // 0xFF8000FF.
            Function.Call(Hash.SET_BLIP_COLOUR, drop.Blip, col.R << 24 | col.G << 16 | col.B << 8 | 255);
            Function.Call(Hash.SET_BLIP_HIDDEN_ON_LEGEND, drop.Blip, true);
            new Blip(drop.Blip).Name = Loc.T("drop.blip");

            drops.Add(drop);
        }

        static int PropModel(ItemDef item)
        {
            // Categories past the last prop index all reuse the last prop.
            return Game.GenerateHash(Props[Math.Min((int)item.Category, Props.Length - 1)]);
        }

        static void MakeProp(Drop d)
        {
            if (d.Prop != null && d.Prop.Exists()) return;
            int model = PropModel(d.Item);
            // If the model isn't loaded yet, it is requested and the spawn is skipped. The next
            // tick tries again.
            if (!Function.Call<bool>(Hash.HAS_MODEL_LOADED, model)) { Function.Call(Hash.REQUEST_MODEL, model); return; }
            d.Prop = Core.Spawn.Prop(new Model(model), d.Pos, false, false);
            if (d.Prop == null || !d.Prop.Exists()) { d.Prop = null; return; }
            // No collision, so the player can walk over it. It is frozen so it stays at Pos, where
            // pickup distance is measured.
            Function.Call(Hash.SET_ENTITY_COLLISION, d.Prop, false, false);
            Function.Call(Hash.FREEZE_ENTITY_POSITION, d.Prop, true);
        }

        void UpdateDrops(Ped player)
        {
            // pulse swings between 0 and 1, with a period of about 1.57 s (2π / 4).
            float pulse = 0.5f + 0.5f * (float)Math.Sin(Ui.Ui.Time * 4f);
            // The list is copied first because Remove changes it during the loop.
            foreach (var d in drops.ToList())
            {
                if (Ui.Ui.Time >= d.Expires) { Remove(d); continue; }
                if (d.Prop == null || !d.Prop.Exists()) MakeProp(d);

                float dist = player.Position.DistanceTo(d.Pos);
                // Pickups happen only on foot and alive; otherwise the drop stays until it
                // expires.
                if (dist <= PickupRange && !player.IsInVehicle() && !player.IsDead)
                {
                    inv.Add(d.Item.Id);
                    PickupLog.Add(d.Item);
                    Stats.Add("picked");
                    if (d.Item.Rarity == Rarity.Legendary) Stats.Add("legendary");
                    Gfx.Sound("PICK_UP", "HUD_FRONTEND_DEFAULT_SOUNDSET");
                    Remove(d);
                    continue;
                }
                // Past 60 m nothing is drawn, but pickup and expiry were already checked above.
                if (dist > MarkerRange) continue;

                // a floating marker so it reads as "something lying there", plus a ground ring for the better ones
                var col = ItemCatalog.Color(d.Item.Rarity);
                var legendary = d.Item.Rarity == Rarity.Legendary;
                Function.Call(Hash.DRAW_MARKER, 0,
                    d.Pos.X, d.Pos.Y, d.Pos.Z + 0.75f,
                    0f, 0f, 0f, 180f, 0f, 0f,
                    0.22f, 0.22f, 0.22f,
                    col.R, col.G, col.B, 210,
                    true, true, 2, false, null, null, false);
                // Legendary rings pulse between 1.2 and 1.5 m wide, with alpha from 120 to 220.
                if (d.Item.Rarity >= Rarity.Uncommon)
                    Function.Call(Hash.DRAW_MARKER, 25,
                        d.Pos.X, d.Pos.Y, d.Pos.Z + 0.03f,
                        0f, 0f, 0f, 0f, 0f, 0f,
                        legendary ? 1.2f + 0.3f * pulse : 0.8f, legendary ? 1.2f + 0.3f * pulse : 0.8f, 1f,
                        col.R, col.G, col.B, legendary ? (int)(120 + 100 * pulse) : 110,
                        false, false, 2, false, null, null, false);
            }
        }

        void Remove(Drop d)
        {
            if (d.Prop != null && d.Prop.Exists()) d.Prop.Delete();
            // The blip is deleted whether or not the prop still exists.
            new Blip(d.Blip).Delete();
            drops.Remove(d);
        }

        public void Clear()
        {
            foreach (var d in drops.ToList()) Remove(d);
        }
    }
}

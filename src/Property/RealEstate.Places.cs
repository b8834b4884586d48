/*
 * Tracks whether the player is outside, in an owned apartment or in an owned garage, and moves
 * them between the street and these interiors behind a deferred screen fade. KeyDown and the
 * per-frame Tick choose each change. Every move goes through Fade: the screen fades out, the
 * stored action runs, and TickFade waits until Arrived reports the interior and collision loaded
 * before it unfreezes the player and fades back in. Owned places, the price percentage and stored
 * cars are kept per character in one file-backed RealEstateFile. Garage cars exist in the world
 * only while the player is inside. A car driven out is remembered by its handle in outCars, so it
 * can go back to its own bay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using StreetsOfLS.Core;
using StreetsOfLS.Ui;

namespace StreetsOfLS.Property
{
    /// <summary>Apartments and garages bought from Dynasty 8: entering and leaving them, resting, and storing cars in the
    /// garage bays and driving them out again.</summary>
    public partial class RealEstate
    {
        private const string FileName = "realestate.json";
        /// <summary>
        /// Used by PricePercent when the file holds no value, so prices are unscaled by default.
        /// </summary>
        public const int DefaultPricePercent = 100;

        /// <summary>
        /// The player's current place. It drives the switch in KeyDown and in Tick, and here is
        /// null whenever this is Outside.
        /// </summary>
        private enum Where { Outside, Apartment, Garage }
        private enum DoorKind { Apartment, GarageWalk, Drive }

        /// <summary>
        /// Persisted state: owned places per character name, plus the nullable PricePercent and
        /// Enabled settings.
        /// </summary>
        private RealEstateFile data = new RealEstateFile();
        private Where where;
        private PropertyDef here;
        /// <summary>
        /// Set when an apartment is entered. TickApartment uses the spawn point to judge whether
        /// the player has wandered off, and the exit point for the door prompt.
        /// </summary>
        private Vector3 aptSpawn;
        private Vector3 aptExit;
        private float aptHeading;
        /// <summary>
        /// The character whose blips are on the map. Setting it to null makes the next Tick rebuild
        /// them.
        /// </summary>
        private string blipsFor;
        /// <summary>
        /// Until this UI time the rest hint stays on screen, even away from the spawn point.
        /// </summary>
        private float nextRestHint;
        /// <summary>
        /// 0 is idle, 1 waits for the fade-out before running fadeAction, and 2 waits for the new
        /// place to load before fading in.
        /// </summary>
        private int fadeStage;
        private float fadeT;
        private Action fadeAction;
        private float nextRecover;
        /// <summary>
        /// Where Teleport put the player. Arrived checks the interior here, and Unfreeze places the
        /// player here again.
        /// </summary>
        private Vector3 target;
        private float targetHeading;
        private bool frozen;
        /// <summary>
        /// fadeAfterLoad runs once loading is done and before the fade-in starts. fadeAfter runs
        /// after the fade-in has been requested.
        /// </summary>
        private Action fadeAfter;
        private Action fadeAfterLoad;
        /// <summary>
        /// Cars spawned in the garage bays for the current visit, each paired with the record it
        /// came from.
        /// </summary>
        private readonly List<(Vehicle, StoredCar)> parked = new List<(Vehicle, StoredCar)>();
        /// <summary>
        /// Cars driven out of a garage, keyed by vehicle handle, holding the property id and the
        /// stored record.
        /// </summary>
        private readonly Dictionary<int, (int, StoredCar)> outCars = new Dictionary<int, (int, StoredCar)>();
        private readonly List<Blip> blips = new List<Blip>();

        public string Prompt { get; private set; }
        public string Hint { get; private set; }
        public string PromptKey { get; private set; } = "E";
        public bool Inside { get { return where != Where.Outside; } }

        /// <summary>Handles E and H at a door or an exit. True when the key was used to enter, leave, rest or change between
        /// apartment and garage.</summary>
        public bool KeyDown(Keys key)
        {
            // While a move is fading, every key is ignored.
            if (fadeStage != 0 || !Enabled) return false;
            Ped player = Game.Player.Character;
            if (player == null || !player.Exists() || player.IsDead) return false;
            switch (where)
            {
                case Where.Outside:
                    if (key != Keys.E && key != Keys.H) return false;
                    PropertyDef door = DoorNear(player, out DoorKind kind);
                    if (door == null) return false;
                    // H at an apartment door goes straight to that building's garage, but only
                    // when it has bays.
                    bool toGarage = key == Keys.H && kind == DoorKind.Apartment && door.GarageSize > 0;
                    if (key == Keys.H && !toGarage) return false;
                    // Being wanted blocks entry, yet the key still counts as used.
                    if (Game.Player.WantedLevel > 0)
                    {
                        Toast.Show(door.Name, Loc.T("prop.wanted"), Theme.Accent);
                        return true;
                    }
                    if (kind == DoorKind.Drive) ParkAndEnter(player, door);
                    else if (kind == DoorKind.GarageWalk || toGarage) EnterGarage(door, null);
                    else EnterApartment(door);
                    return true;
                case Where.Apartment:
                    // Within 1.6 m horizontally and 2.5 m vertically of the apartment door, as
                    // tested by Near.
                    bool atExit = Near(player.Position, aptExit, 1.6f);
                    if (key == Keys.E && atExit)
                    {
                        LeaveToStreet(here.Door);
                        return true;
                    }
                    if (key == Keys.H && atExit && here.GarageSize > 0)
                    {
                        EnterGarage(here, null);
                        return true;
                    }
                    // H anywhere else in the apartment rests.
                    if (key == Keys.H && !atExit)
                    {
                        Rest(player);
                        return true;
                    }
                    return false;
                case Where.Garage:
                    GarageDef g = Catalog.Garage(here.GarageSize);
                    // Keys are ignored while sitting in a car. Driving a parked car out is handled
                    // by TickGarage instead.
                    if (player.IsInVehicle()) return false;
                    if (!Near(player.Position, g.WalkExit, 1.6f)) return false;
                    if (key == Keys.E)
                    {
                        // The bay cars are removed before the player leaves, since they only exist
                        // during a visit.
                        LeaveGarageCars();
                        LeaveToStreet(here.Door);
                        return true;
                    }
                    if (key == Keys.H && !here.GarageOnly)
                    {
                        LeaveGarageCars();
                        EnterApartment(here);
                        return true;
                    }
                    return false;
            }
            return false;
        }

        public void Load()
        {
            // A missing or unreadable file yields a fresh RealEstateFile, and the owned dictionary
            // is ensured non-null.
            data = Storage.Load<RealEstateFile>(FileName) ?? new RealEstateFile();
            if (data.Owned == null) data.Owned = new Dictionary<string, List<OwnedProperty>>();
        }
        public void Save() { Storage.Save(FileName, data); }

        public int PricePercent
        {
            get { return data.PricePercent ?? DefaultPricePercent; }
            set { data.PricePercent = value; Save(); }
        }
        public bool Enabled
        {
            get { return data.Enabled ?? true; }
            set
            {
                data.Enabled = value;
                Save();
                // Disabling removes garage cars and blips. Enabling clears blipsFor so the next
                // Tick rebuilds the blips.
                if (!value) { LeaveGarageCars(); ClearBlips(); }
                else blipsFor = null;
            }
        }
        /// <summary>
        /// Scales the price by PricePercent and rounds to the nearest thousand, with midpoints
        /// going to even. 245000 at 110% gives 269500, then 269.5, then 270000. At 50% it gives
        /// 122500, then 122.5, then 122000.
        /// </summary>
        public int PriceOf(PropertyDef p) { return (int)Math.Round(p.Price * PricePercent / 100.0 / 1000.0) * 1000; }

        public static string Character()
        {
            // A proxy character from the skin changer takes precedence over the player's model.
            string proxy = Jobs.SkinChanger.ProxyCharacter;
            if (proxy != null) return proxy;
            Ped p = Game.Player.Character;
            if (p == null || !p.Exists()) return "other";
            // Three model hashes map to the three character names. Any other model, or a missing
            // ped, gives "other".
            switch ((uint)p.Model.Hash)
            {
                case 0xD7114C9: return "michael";
                case 0x9B22DBAF: return "franklin";
                case 0x9B810FA2: return "trevor";
            }
            return "other";
        }

        public List<OwnedProperty> Mine()
        {
            string c = Character();
            // On first use an empty list is created and stored, so callers can add to it directly.
            if (!data.Owned.TryGetValue(c, out List<OwnedProperty> l)) data.Owned[c] = l = new List<OwnedProperty>();
            return l;
        }
        public bool Owns(int id) { return Mine().Any(o => o.Id == id); }
        public int OwnedCount { get { return Mine().Count; } }
        /// <summary>
        /// Counts places owned by every character, not just the current one.
        /// </summary>
        public int TotalOwned { get { return data.Owned.Values.Sum(l => l.Count); } }

        public bool Buy(PropertyDef p, out string reason)
        {
            reason = null;
            // Ownership is checked before money, and money is only deducted after both checks
            // pass.
            if (Owns(p.Id)) { reason = Loc.T("prop.already"); return false; }
            int price = PriceOf(p);
            if (Wallet.Money < price) { reason = Loc.T("prop.nomoney"); return false; }
            Wallet.Money -= price;
            Mine().Add(new OwnedProperty { Id = p.Id });
            Save();
            // Forces the blips to be rebuilt so the new place shows on the map.
            blipsFor = null;
            Stats.Max("props.owned", TotalOwned);
            Stats.Add("props.spent", price);
            Toast.Show("Dynasty 8", p.Name, new Col(30, 140, 70), Loc.T("prop.bought"));
            return true;
        }

        public void Reset()
        {
            LeaveGarageCars();
            ClearBlips();
            data = new RealEstateFile();
            Storage.Delete(FileName);
            where = Where.Outside; here = null; outCars.Clear();
        }
        public void Shutdown()
        {
            LeaveGarageCars();
            ClearBlips();
            // Shutting down in the middle of a fade brings the screen back at once, so it is not
            // left black.
            if (fadeStage != 0) Function.Call(Hash.DO_SCREEN_FADE_IN, 0);
            Save();
        }

        // ---------------------------------------------------------------------------------- per frame

        public void Tick()
        {
            // Cleared every frame. Only the tick method for the current place sets them again.
            Prompt = null; Hint = null; PromptKey = "E";
            Ped player = Game.Player.Character;
            if (player == null || !player.Exists()) return;
            // While a fade runs, none of the place logic below runs.
            if (TickFade()) return;
            if (!Enabled)
            {
                if (blips.Count > 0) ClearBlips();
                return;
            }
            // A character switch rebuilds the blips for that character's places.
            if (blipsFor != Character()) MakeBlips();
            // Death drops the player back to Outside without any fade.
            if (player.IsDead) { where = Where.Outside; here = null; return; }
            switch (where)
            {
                case Where.Outside: TickOutside(player); break;
                case Where.Apartment: TickApartment(player); break;
                case Where.Garage: TickGarage(player); break;
            }
        }

        // ---------------------------------------------------------------------------------- rendering

        /// <summary>A flat ring on the ground at <paramref name="at"/>, with an optional caption above it.</summary>
        private static void Marker(Vector3 at, float size, int r, int g, int b, string label = null)
        {
            if (Gfx.HudHidden) return;
            // the ground height is only used when it lies within 3 m of the requested height
            float ground = at.Z;
            OutputArgument z = new OutputArgument();
            // The ground probe starts 1.5 m above the point, so a ring placed slightly below the
            // floor still finds it.
            if (Function.Call<bool>(Hash.GET_GROUND_Z_FOR_3D_COORD, at.X, at.Y,
                    (at.Z + 1.5f), z, false, false))
            {
                float gz = z.GetResult<float>();
                if (Math.Abs(gz - at.Z) < 3f) ground = gz;
            }
            // Marker type 1 at alpha 140, drawn just above the chosen ground height.
            Function.Call(Hash.DRAW_MARKER, 1,
                at.X, at.Y, (ground + 0.02f),
                0f, 0f, 0f, 0f, 0f, 0f,
                size, size, 0.8f,
                r, g, b, 140,
                false, false, 2, false, 0, 0, false);
            if (label != null) Label3D(new Vector3(at.X, at.Y, ground + 1.6f), label);
        }

        /// <summary>A caption at a point in the world. It gets smaller with the distance and is left out past 30 m or while
        /// the pause menu is open.</summary>
        private static void Label3D(Vector3 at, string text)
        {
            float dist = GameplayCamera.Position.DistanceTo(at);
            if (dist > 30f || Function.Call<bool>(Hash.IS_PAUSE_MENU_ACTIVE)) return;
            OutputArgument sx = new OutputArgument(), sy = new OutputArgument();
            if (!Function.Call<bool>(Hash.GET_SCREEN_COORD_FROM_WORLD_COORD, at.X, at.Y, at.Z,
                    sx, sy)) return;
            // Scale is 0.5 at 0 m and drops by 0.008 per metre, reaching the 0.28 floor at 27.5 m.
            // At 10 m it is 0.42.
            float scale = Math.Max(0.28f, 0.5f - dist * 0.008f);
            // The native returns normalised screen coordinates. They are scaled by Gfx.VW for
            // width and 1080 for height.
            Gfx.Text(text, sx.GetResult<float>() * Gfx.VW, sy.GetResult<float>() * 1080f, scale, Theme.Text, Align.Center, 0, true);
        }

        // ---------------------------------------------------------------------------------- inside

        private void EnterApartment(PropertyDef p)
        {
            // Without known interior points, no fade starts and the player stays outside.
            if (!Catalog.ApartmentPoints(p, out Vector3 spawn, out float heading, out Vector3 exit))
            {
                Toast.Show(p.Name, Loc.T("prop.nointerior"), Theme.Accent);
                return;
            }
            // The first action runs on a black screen. The second runs after the fade-in, once the
            // interior has had its chance to load.
            Fade(() =>
            {
                RequestIpls(p);
                Teleport(spawn, heading);
                here = p;
                where = Where.Apartment;
                aptSpawn = spawn; aptHeading = heading; aptExit = exit;
                Ped pl = Game.Player.Character;
                // Entering an apartment restores full health.
                pl.Health = pl.MaxHealth;
                Log.Write($"Property: entered {p.Label} (type {p.Type}) at {spawn}, door {exit}, interior {InteriorAt(spawn)}");
            }, () =>
            {
                // If no interior exists at the spawn point after loading, the player is sent
                // straight back to the door.
                if (where == Where.Apartment && InteriorAt(aptSpawn) == 0)
                {
                    Log.Write($"Property: no interior at {aptSpawn} for {here.Label}, back outside.");
                    Toast.Show(here.Name, Loc.T("prop.nointerior"), Theme.Accent);
                    LeaveToStreet(here.Door);
                }
            });
        }
        /// <summary>Property types 83 to 85 need these apartment IPLs; the ones that are not active are requested.</summary>
        private static void RequestIpls(PropertyDef p)
        {
            // Only types 83 to 85 inclusive need these IPLs.
            if (p.Type < 83 || p.Type > 85) return;
            foreach (string ipl in new[] { "apa_v_mp_h_01_a", "apa_v_mp_h_01_b", "apa_v_mp_h_01_c" })
                if (!Function.Call<bool>(Hash.IS_IPL_ACTIVE, ipl))
                    Function.Call(Hash.REQUEST_IPL, ipl);
        }

        private void TickApartment(Ped player)
        {
            Marker(aptExit, 1.0f, 30, 140, 70, Loc.T("prop.m.exit"));
            // Near the door, the street prompt shows, plus a garage hint when the building has
            // bays. Elsewhere the rest hint shows within 6 m of the spawn point or for 5 s after
            // resting.
            if (Near(player.Position, aptExit, 1.6f))
            {
                Prompt = Loc.T("prop.tostreet");
                if (here.GarageSize > 0) Hint = "H - " + Loc.T("prop.togarage");
            }
            else if (Ui.Ui.Time < nextRestHint || player.Position.DistanceTo(aptSpawn) < 6f) Hint = "H - " + Loc.T("prop.rest");
            // More than 60 m from the spawn point means the player has left by some other route,
            // so the state resets to Outside.
            if (player.Position.DistanceTo(aptSpawn) > 60f) { where = Where.Outside; here = null; }
        }

        private void Rest(Ped player)
        {
            Fade(() =>
            {
                int from = Function.Call<int>(Hash.GET_CLOCK_HOURS);
                // Advances the clock six hours and wraps at midnight, so 22:15 becomes 04:15.
                // Seconds are set to 0.
                Function.Call(Hash.SET_CLOCK_TIME, (from + 6) % 24, Function.Call<int>(Hash.GET_CLOCK_MINUTES), 0);
                player.Health = player.MaxHealth;
                Stats.Add("props.rests", 1);
            }, () => Toast.Show(here.Name, Loc.T("prop.rested"), new Col(30, 140, 70)));
            // Set as soon as resting is requested, before the fade completes.
            nextRestHint = Ui.Ui.Time + 5f;
        }

        // ---------------------------------------------------------------------------------- garages

        /// <summary>Driving up to the garage: the car is stored in a bay (its own one when it was driven out of this garage,
        /// otherwise a free one) and the player enters the garage.</summary>
        private void ParkAndEnter(Ped player, PropertyDef p)
        {
            Vehicle veh = player.CurrentVehicle;
            var own = Mine().First(x => x.Id == p.Id);
            // A car driven out of this same garage goes back to its own bay and keeps its record,
            // while that record is still among the place's cars (its bay may have gone to another car).
            StoredCar rec = OutCarOf(veh, p.Id);
            // A record that was dropped because its bay was reused for another car does not count,
            // so the car gets a fresh bay.
            if (!own.Cars.Contains(rec)) rec = null;
            if (rec == null)
            {
                // a slot whose car is not out in the world stays taken; a free slot is preferred over one whose car is out
                HashSet<int> held = new HashSet<int>(own.Cars.Where(c => !IsOut(c, veh)).Select(c => c.Slot));
                int slot = -1;
                // First pass looks for a slot with no record at all. Second pass takes a slot
                // whose car is out. With 2 bays, slot 0 stored and slot 1 out, the first pass
                // finds nothing and the second picks slot 1.
                for (int s = 0; s < p.GarageSize && slot < 0; s++)
                    if (!held.Contains(s) && own.Cars.All(c => c.Slot != s)) slot = s;
                for (int s = 0; s < p.GarageSize && slot < 0; s++)
                    if (!held.Contains(s)) slot = s;
                if (slot < 0)
                {
                    Toast.Show(p.Name, Loc.T("prop.full"), Theme.Accent);
                    return;
                }
                // The reused slot's old record is discarded, so the car still out can no longer
                // return to it.
                own.Cars.RemoveAll(c => c.Slot == slot);
                rec = new StoredCar { Slot = slot };
                own.Cars.Add(rec);
            }
            // Snapshots the car as it is now and marks it home, before the fade deletes the
            // vehicle.
            rec.Car = VehicleData.From(veh);
            rec.Out = false;
            outCars.Remove(veh.Handle);
            Save();
            Stats.Add("props.stored", 1);
            // Ten or more stored records count toward this stat.
            if (own.Cars.Count >= 10) Stats.Max("props.fullgarage", 1);
            Fade(() =>
            {
                // Runs on the black screen: the player warps out, the car is deleted, and the
                // player moves into the garage without a second fade.
                player.Task.WarpOutOfVehicle(veh);
                veh.Delete();
                EnterGarageNow(p, rec.Slot);
            });
        }

        /// <summary>The record of <paramref name="v"/> if it was driven out of property <paramref name="propId"/>.</summary>
        private StoredCar OutCarOf(Vehicle v, int propId)
        {
            if (v != null && outCars.TryGetValue(v.Handle, out var e) && e.Item1 == propId) return e.Item2;
            return null;
        }
        /// <summary>True when record <paramref name="c"/> is both flagged out and its car is actually alive somewhere, i.e. the
        /// slot it came from is still taken. <paramref name="except"/> is the car being stored right now.</summary>
        private bool IsOut(StoredCar c, Vehicle except)
        {
            if (!c.Out) return false;
            foreach (var e in outCars)
                if (e.Value.Item2 == c && (except == null || e.Key != except.Handle) && Function.Call<bool>(Hash.DOES_ENTITY_EXIST, e.Key)) return true;
            return false;
        }

        private void EnterGarage(PropertyDef p, int? standAt)
        {
            Fade(() => EnterGarageNow(p, standAt));
        }
        private void EnterGarageNow(PropertyDef p, int? nextToSlot)
        {
            var g = Catalog.Garage(p.GarageSize);
            here = p; where = Where.Garage;
            Teleport(g.Spawn, g.SpawnHeading);
            // Bay cars are spawned by TickFade only after the garage has loaded and the player is
            // unfrozen.
            fadeAfterLoad = () =>
            {
                SpawnParked(p, g);
                Log.Write($"Property: garage of {p.Label} ({p.GarageSize} bays), {parked.Count} cars, interior {InteriorAt(g.Spawn)}.");
            };
        }

        /// <summary>Spawns every stored car of <paramref name="p"/> in its bay. They are only there while the player is inside
        /// this garage.</summary>
        private void SpawnParked(PropertyDef p, GarageDef g)
        {
            // Cars from any earlier visit are deleted first, so each bay holds at most one spawned
            // car.
            LeaveGarageCars();
            var own = Mine().FirstOrDefault(x => x.Id == p.Id);
            if (own == null) return;
            foreach (var c in own.Cars)
            {
                // Skips records without car data, slots outside this garage's layout, and cars
                // that are currently out and alive.
                if (c.Car == null || c.Slot < 0 || c.Slot >= g.Slots.Length || IsOut(c, null)) continue;
                var s = g.Slots[c.Slot];
                Vehicle v = c.Car.Spawn(s.Pos, s.Heading);
                if (v == null) continue;
                Function.Call(Hash.SET_VEHICLE_ON_GROUND_PROPERLY, v, 5.0f);
                v.IsPersistent = true;
                // A record flagged out whose car no longer exists is treated as home again once
                // its car is respawned here.
                c.Out = false;
                parked.Add((v, c));
            }
        }

        private void TickGarage(Ped player)
        {
            var g = Catalog.Garage(here.GarageSize);
            Vehicle veh = player.CurrentVehicle;
            if (veh == null || !veh.Exists())
            {
                Marker(g.WalkExit, 1.0f, 30, 140, 70, Loc.T("prop.m.exit"));
                if (Near(player.Position, g.WalkExit, 1.6f))
                {
                    Prompt = Loc.T("prop.tostreet");
                    if (!here.GarageOnly) Hint = "H - " + Loc.T("prop.toapartment");
                }
                else Hint = Loc.T("prop.drivehint");
            }
            else if (player.SeatIndex == VehicleSeat.Driver && parked.Any(x => x.Item1 == veh))
                DriveOut(player, veh);
            // More than 80 m from the garage spawn means the player has left some other way, so
            // cleanup runs.
            if (player.Position.DistanceTo(g.Spawn) > 80f) { LeaveGarageCars(); where = Where.Outside; here = null; }
        }

        /// <summary>Driving out of the garage: the other parked cars are deleted and the driven one is put by the door outside,
        /// on the nearest road when there is one close by.</summary>
        private void DriveOut(Ped player, Vehicle veh)
        {
            PropertyDef p = here;
            // Called only for a car found in parked, so the record comes from that car's pair.
            StoredCar rec = parked.FirstOrDefault(x => x.Item1 == veh).Item2;
            Fade(() =>
            {
                foreach (var x in parked)
                {
                    Vehicle v = x.Item1;
                    if (v != veh && v.Exists()) v.Delete();
                }
                parked.Clear();
                // snap to the closest road node when it lies within 25 m of the door
                Vector3 spot = p.CarDoor; float heading = veh.Heading;
                OutputArgument sp = new OutputArgument(), sh = new OutputArgument();
                // Searches for the closest road node with its heading near the car door position.
                if (Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING, spot.X, spot.Y, spot.Z,
                        sp, sh, 1, 3.0f, 0.0f))
                {
                    Vector3 node = sp.GetResult<Vector3>();
                    if (node.DistanceTo(spot) < 25f) { spot = node; heading = sh.GetResult<float>(); }
                }
                // Lifted 0.5 m before being settled onto the ground.
                veh.Position = spot + new Vector3(0f, 0f, 0.5f);
                veh.Heading = heading;
                Function.Call(Hash.SET_VEHICLE_ON_GROUND_PROPERLY, veh, 5.0f);
                // No longer held persistent once it is on the street.
                veh.IsPersistent = false;
                if (rec != null)
                {
                    rec.Out = true;
                    // Keyed by the vehicle handle, so parking this same car here later returns it
                    // to its own bay.
                    outCars[veh.Handle] = (p.Id, rec);
                    Save();
                }
                LoadAround(spot);
                where = Where.Outside; here = null;
            });
        }
        private void LeaveGarageCars()
        {
            Ped player = Game.Player.Character;
            foreach (var x in parked)
            {
                Vehicle v = x.Item1;
                // The car the player is sitting in is kept. Every other bay car is deleted.
                if (v.Exists() && (player == null || player.CurrentVehicle != v)) v.Delete();
            }
            parked.Clear();
        }

        private void LeaveToStreet(Vector3 door)
        {
            Fade(() =>
            {
                // The player is turned half around from their current heading.
                Teleport(door, Game.Player.Character.Heading + 180);
                where = Where.Outside; here = null;
            });
        }

        // ---------------------------------------------------------------------------------- position

        /// <summary>Moves the player (or the car the player sits in) to <paramref name="pos"/> and freezes it there until the
        /// place has loaded.</summary>
        private void Teleport(Vector3 pos, float heading)
        {
            Ped player = Game.Player.Character;
            target = pos; targetHeading = heading;
            // When seated in a car, the car is moved and frozen together with the player.
            Entity e = player.IsInVehicle() ? (Entity)player.CurrentVehicle : player;
            Function.Call(Hash.SET_ENTITY_COORDS, e, pos.X, pos.Y, pos.Z, false, false, false, true);
            e.Heading = heading;
            // Stays frozen until Unfreeze, which TickFade calls once Arrived is true or after 8 s.
            Function.Call(Hash.FREEZE_ENTITY_POSITION, e, true);
            frozen = true;
            EnableInterior(pos);
            LoadAround(pos);
        }
        /// <summary>Switches on the interior at <paramref name="pos"/> when it is disabled and has it loaded and refreshed;
        /// <see cref="Arrived"/> waits until it is ready.</summary>
        private static void EnableInterior(Vector3 pos)
        {
            int id = InteriorAt(pos);
            if (id == 0) return;
            if (Function.Call<bool>(Hash.IS_INTERIOR_DISABLED, id))
            {
                Function.Call(Hash.DISABLE_INTERIOR, id, false);
                Log.Write($"Property: interior {id} at {pos} was disabled, switched on.");
            }
            Function.Call(Hash.CAP_INTERIOR, id, false);
            Function.Call(Hash.PIN_INTERIOR_IN_MEMORY, id);
            Function.Call(Hash.REFRESH_INTERIOR, id);
        }
        private bool Arrived()
        {
            Ped player = Game.Player.Character;
            int id = InteriorAt(target);
            // The interior check applies only when there is an interior at the target. On the open
            // street it is skipped.
            if (id != 0 && !Function.Call<bool>(Hash.IS_INTERIOR_READY, id)) return false;
            if (!Function.Call<bool>(Hash.HAS_COLLISION_LOADED_AROUND_ENTITY, player)) return false;
            // Counts as ready when no load scene is active, or when the active one has finished.
            return !Function.Call<bool>(Hash.IS_NEW_LOAD_SCENE_ACTIVE) || Function.Call<bool>(Hash.IS_NEW_LOAD_SCENE_LOADED);
        }
        private void Unfreeze()
        {
            if (!frozen) return;
            frozen = false;
            Ped player = Game.Player.Character;
            Entity e = player.IsInVehicle() ? (Entity)player.CurrentVehicle : player;
            // The entity is placed at the target again before release, in case it moved while
            // frozen.
            Function.Call(Hash.SET_ENTITY_COORDS, e, target.X, target.Y, target.Z, false, false, false, true);
            e.Heading = targetHeading;
            Function.Call(Hash.FREEZE_ENTITY_POSITION, e, false);
            if (e is Vehicle v) Function.Call(Hash.SET_VEHICLE_ON_GROUND_PROPERLY, v, 5.0f);
            int id = InteriorAt(target);
            // Releases the interior that EnableInterior pinned in memory.
            if (id != 0) Function.Call(Hash.UNPIN_INTERIOR, id);
        }
        private static void LoadAround(Vector3 pos)
        {
            Function.Call(Hash.REQUEST_COLLISION_AT_COORD, pos.X, pos.Y, pos.Z);
            Function.Call(Hash.NEW_LOAD_SCENE_START_SPHERE, pos.X, pos.Y, pos.Z, 40f, 0);
        }

        private static bool Near(Vector3 a, Vector3 b, float r)
        {
            // Uses horizontal distance against r and a fixed 2.5 m vertical tolerance.
            return new Vector2(a.X - b.X, a.Y - b.Y).Length() < r && Math.Abs(a.Z - b.Z) < 2.5f;
        }
        private static int InteriorAt(Vector3 pos)
        {
            return Function.Call<int>(Hash.GET_INTERIOR_AT_COORDS, pos.X, pos.Y, pos.Z);
        }

        /// <summary>Screen fade around the place change. Deferred: the screen fades first, THEN the player teleports.</summary>
        private void Fade(Action move, Action after = null)
        {
            // A request made during a running fade is dropped.
            if (fadeStage != 0) return;
            fadeAction = move; fadeAfter = after;
            fadeStage = 1; fadeT = Ui.Ui.Time;
            Function.Call(Hash.DO_SCREEN_FADE_OUT, 350);
        }
        private bool TickFade()
        {
            if (fadeStage == 0) return false;
            float now = Ui.Ui.Time;
            Function.Call(Hash.DISABLE_ALL_CONTROL_ACTIONS, 0);
            // The move runs once the screen is black, or after 1.5 s in any case.
            if (fadeStage == 1 && (Function.Call<bool>(Hash.IS_SCREEN_FADED_OUT) || now - fadeT > 1.5f))
            {
                // A failing move is logged so the fade still finishes and input comes back.
                try { fadeAction?.Invoke(); } catch (Exception e) { Log.Write("Property move failed: " + e); }
                fadeStage = 2; fadeT = now;
            }
            else if (fadeStage == 2)
            {
                bool ready = Arrived();
                // Waits at least 0.4 s after loading completes, and gives up after 8 s.
                if ((ready && now - fadeT > 0.4f) || now - fadeT > 8f)
                {
                    // If an interior did not load in time, the player is moved back out to the
                    // door and the stage 2 wait restarts for the street. Any pending after-load
                    // action is dropped and a notice replaces the after action.
                    if (!ready && InteriorAt(target) != 0 && where != Where.Outside)
                    {
                        Log.Write($"Property: interior {InteriorAt(target)} at {target} didn't load in 8 s (disabled {Function.Call<bool>(Hash.IS_INTERIOR_DISABLED, InteriorAt(target))}), back outside.");
                        Vector3 door = here != null ? here.Door : target;
                        fadeAfterLoad = null;
                        fadeAfter = () => Toast.Show(Loc.T("prop.title"), Loc.T("prop.notloaded"), Theme.Accent);
                        LeaveGarageCars();
                        where = Where.Outside; here = null;
                        Teleport(door, Game.Player.Character.Heading);
                        fadeT = now;
                        return true;
                    }
                    if (!ready) Log.Write($"Property: {target} not loaded after 8 s, interior {InteriorAt(target)}.");
                    Unfreeze();
                    // Order matters: unfreeze first, then the after-load action such as spawning
                    // bay cars, then stop the load scene and fade in, then run the after action.
                    var done = fadeAfterLoad; fadeAfterLoad = null;
                    try { done?.Invoke(); } catch (Exception e) { Log.Write("Property after-load failed: " + e); }
                    Function.Call(Hash.NEW_LOAD_SCENE_STOP);
                    Function.Call(Hash.DO_SCREEN_FADE_IN, 500);
                    fadeStage = 0;
                    var after = fadeAfter; fadeAfter = null;
                    try { after?.Invoke(); } catch (Exception e) { Log.Write("Property after-move failed: " + e); }
                }
            }
            return fadeStage != 0;
        }

        // ---------------------------------------------------------------------------------- blips

        private void MakeBlips()
        {
            ClearBlips();
            // Recorded before the loop, so the next Tick does not rebuild the blips again.
            blipsFor = Character();
            foreach (var o in Mine())
            {
                PropertyDef p = Catalog.Get(o.Id);
                if (p == null) continue;
                Blip b = World.CreateBlip(p.Door);
                // Places with only a garage get a garage sprite. All others get a safehouse
                // sprite.
                b.Sprite = p.GarageOnly ? BlipSprite.Garage2 : BlipSprite.Safehouse;
                b.Color = BlipColor.Green;
                b.IsShortRange = true;
                b.Name = p.Name;
                blips.Add(b);
            }
        }
        private void ClearBlips()
        {
            foreach (Blip b in blips) if (b.Exists()) b.Delete();
            blips.Clear();
            blipsFor = null;
        }
        /// <summary>
        /// Sets a map waypoint at the door's X and Y only.
        /// </summary>
        public void Route(PropertyDef p) { Function.Call(Hash.SET_NEW_WAYPOINT, p.Door.X, p.Door.Y); }

        /// <summary>
        /// Records without car data are not counted.
        /// </summary>
        public int CarsIn(OwnedProperty o) { return o.Cars.Count(c => c.Car != null); }
    }
}

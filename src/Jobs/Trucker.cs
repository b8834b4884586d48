/*
 * Runs a chain of trailer hauls, each with a cargo picked at random from Cargos. NewJob spawns
 * that cargo's trailer 200–700 from the player, falling back to the "trailers" model. OnTick reads
 * the player's current or last vehicle and checks it is hitched to this exact trailer. Stage 0
 * waits for the hitch, then sets a destination 1500–4000 away and a deadline that depends on the
 * cargo kind. Stage 1 fails fragile loads below 300 body health and, once the hitched rig stops
 * within 25 of the drop, pays by kind, detaches and calls NewJob.
 */
using System;
using System.Linq;
using GTA; using GTA.Math; using GTA.Native;
using StreetsOfLS.Core; using StreetsOfLS.Ui;

namespace StreetsOfLS.Jobs
{
    /// <summary>
    /// Haul a random trailer to a distant drop-off. Fragile cargo rewards a careful drive
    /// (damage shows live), perishables race the clock, illegal loads risk the law.
    /// </summary>
    public class Trucker : SideJob
    {
        /// <summary>
        /// The first three models are also listed in OwnVehicles; all five count as eligible.
        /// </summary>
        static readonly string[] Trucks = { "phantom", "hauler", "packer", "phantom3", "hauler2" };
        /// <summary>
        /// Several cargos share a trailer model; only Key and Kind tell them apart for naming,
        /// deadline and pay.
        /// </summary>
        static readonly Cargo[] Cargos = {
            new Cargo{ Key="furniture",   Trailer="trailers",     Kind=Kind.Fragile },
            new Cargo{ Key="appliances",  Trailer="trailers3",    Kind=Kind.Fragile },
            new Cargo{ Key="electronics", Trailer="trailers2",    Kind=Kind.Fragile },
            new Cargo{ Key="clothes",     Trailer="trailers",     Kind=Kind.Standard },
            new Cargo{ Key="meat",        Trailer="trailers2",    Kind=Kind.Perishable },
            new Cargo{ Key="dairy",       Trailer="trailers2",    Kind=Kind.Perishable },
            new Cargo{ Key="fruit",       Trailer="trailers3",    Kind=Kind.Perishable },
            new Cargo{ Key="flowers",     Trailer="trailers",     Kind=Kind.Perishable },
            new Cargo{ Key="seafood",     Trailer="trailers2",    Kind=Kind.Perishable },
            new Cargo{ Key="fuel",        Trailer="tanker",       Kind=Kind.Fragile },
            new Cargo{ Key="chemicals",   Trailer="tanker2",      Kind=Kind.Fragile },
            new Cargo{ Key="logs",        Trailer="trailerlogs",  Kind=Kind.Standard },
            new Cargo{ Key="cars",        Trailer="tr4",          Kind=Kind.Fragile },
            new Cargo{ Key="film",        Trailer="tvtrailer",    Kind=Kind.Fragile },
            new Cargo{ Key="contraband",  Trailer="docktrailer",  Kind=Kind.Illegal },
            new Cargo{ Key="weapons",     Trailer="trailers4",    Kind=Kind.Illegal },
            new Cargo{ Key="cigarettes",  Trailer="trailers",     Kind=Kind.Illegal },
            new Cargo{ Key="bricks",      Trailer="trflat",       Kind=Kind.Standard } };

        /// <summary>
        /// Kind selects the deadline formula, the pay multiplier, the fragile failure check and the
        /// chance of a wanted level.
        /// </summary>
        enum Kind { Standard, Fragile, Perishable, Illegal }
        class Cargo { public string Key; public string Trailer; public Kind Kind; }

        int stage, blip;
        Cargo cargo;
        Vehicle trailer;
        Vector3 dest;
        /// <summary>
        /// Straight-line trailer-to-destination distance taken at hitching; it fixes both the
        /// deadline and the base pay.
        /// </summary>
        float dist;

        public Trucker(SideJobs m) : base(m) { }
        public override string Id { get { return "trucker"; } }
        public override bool Eligible(Vehicle v) { return ModelIs(v, Trucks); }
        public override int BonusGoal { get { return int.MaxValue; } }
        protected override string LevelWord { get { return "job.deliveries"; } }
        /// <summary>
        /// Take(3) yields phantom, hauler and packer.
        /// </summary>
        public override string[] OwnVehicles { get { return Trucks.Take(3).ToArray(); } }
        protected override void OnStart() { NewJob(); }
        protected override bool AllowOnFoot { get { return true; } }

        void NewJob()
        {
            var p = Game.Player.Character;
            cargo = Cargos[Rnd.Next(Cargos.Length)];
            Vector3 spot; float h;
            if (!TruckSpot(p.Position, 200f, 700f, out spot, out h, true)) { Stop(Loc.T("pw.noroad"), true); return; }
            // If the cargo's own trailer model fails to spawn, a plain "trailers" model is tried
            // before giving up.
            trailer = SpawnVehicle(cargo.Trailer, spot, h) ?? SpawnVehicle("trailers", spot, h);
            if (trailer == null) { Stop(Loc.T("pw.fail"), true); return; }
            blip = Blip(trailer, 5, Loc.T("job.trucker.trailer"), true);
            stage = 0;
            // No deadline applies before hitching; stage 0 sets one once the trailer is attached.
            EndsAt = 0;
            // The ?? "" keeps the toast text non-null if no translation is returned for the kind.
            Toast.Show(Title, CargoName, new Col(80, 160, 255, 255), Loc.T("job.trucker.kind." + cargo.Kind.ToString().ToLowerInvariant()) ?? "");
        }

        string CargoName { get { return Loc.T("job.cargo." + cargo.Key); } }

        protected override void OnTick(Ped p)
        {
            // LastVehicle lets the hitch still count while the player is out of the cab, since
            // on-foot play is allowed.
            var truck = p.CurrentVehicle ?? p.LastVehicle;
            if (trailer == null || !trailer.Exists() || trailer.IsDead) { Stop(Loc.T("job.trucker.lost"), true); return; }
            bool hitched = false;
            if (truck != null && truck.Exists() && Function.Call<bool>(Hash.IS_VEHICLE_ATTACHED_TO_TRAILER, truck))
            {
                var attached = new OutputArgument();
                // The attached trailer's handle must equal this trailer's, so hitching any other
                // trailer leaves hitched false.
                hitched = Function.Call<bool>(Hash.GET_VEHICLE_TRAILER_VEHICLE, truck, attached) && attached.GetResult<int>() == trailer.Handle;
            }
            // BodyHealth is shown on a 1000 scale as a percentage: 850 shows 85%, and negatives
            // clamp to 0%.
            Detail = CargoName + " (" + Loc.T("job.trucker.kind." + cargo.Kind.ToString().ToLowerInvariant()) + ")"
                   + (cargo.Kind == Kind.Fragile ? string.Format("   {0}: {1:0}%", Loc.T("job.trucker.condition"), Math.Max(0, trailer.BodyHealth / 10f)) : "");
            switch (stage)
            {
                case 0:
                    Objective = Loc.T("job.trucker.hitch");
                    if (!hitched) break;
                    Vector3 spot; float h;
                    // The search centres on the trailer, not the player, so the route length
                    // matches the haul.
                    if (!TruckSpot(trailer.Position, 1500f, 4000f, out spot, out h, false)) { Stop(Loc.T("pw.noroad"), true); return; }
                    dest = spot;
                    Unblip(blip);
                    blip = Blip(dest, 5, Loc.T("job.trucker.dest"), true);
                    dist = dest.DistanceTo(trailer.Position);
                    // For dist 3000 a perishable load gets 30 + 200 = 230 and any other kind 60 +
                    // 333 ≈ 393.
                    EndsAt = Ui.Ui.Time + (cargo.Kind == Kind.Perishable ? 30f + dist / 15f : 60f + dist / 9f);
                    // Illegal cargo has a 35% chance of a wanted level of 2 at the moment of
                    // hitching.
                    if (cargo.Kind == Kind.Illegal && Rnd.Next(100) < 35) Game.Player.WantedLevel = 2;   // the stop that goes wrong
                    stage = 1;
                    break;

                case 1:
                    Objective = hitched ? string.Format("{0}: {1:0.0} km", Loc.T("job.trucker.drive"), dest.DistanceTo(trailer.Position) / 1000f)
                                        : Loc.T("job.trucker.rehitch");
                    // Runs before the arrival check and even while unhitched, so breaking the load
                    // anywhere ends the job.
                    if (cargo.Kind == Kind.Fragile && trailer.BodyHealth < 300f) { Stop(Loc.T("job.trucker.broken"), true); return; }
                    StopMarker(dest);
                    // DistanceTo2D ignores height, and delivery needs the trailer still hitched
                    // and the truck stopped.
                    if (!hitched || trailer.Position.DistanceTo2D(dest) > 25f || !Stopped(truck)) break;
                    float pay = 300f + dist * 1.3f;
                    // Loads under 300 have already failed above, so this factor is at least 0.36:
                    // BodyHealth 800 gives 0.8 × 1.2 = 0.96.
                    if (cargo.Kind == Kind.Fragile) pay *= Math.Max(0.3f, trailer.BodyHealth / 1000f) * 1.2f;
                    // Example: dist 3000 gives 300 + 3900 = 4200 base; a perishable with 60 left
                    // earns 1.15 + 0.2 = 1.35 times that, 5670.
                    if (cargo.Kind == Kind.Perishable) pay *= 1.15f + Math.Max(0f, EndsAt - Ui.Ui.Time) / 300f;
                    if (cargo.Kind == Kind.Illegal) pay *= 2f;
                    // Detached before the trailer is released below, so the truck leaves free for
                    // the next haul.
                    Function.Call(Hash.DETACH_VEHICLE_FROM_TRAILER, truck);
                    Pay((int)pay);
                    Toast.Show(Title, string.Format("{0}: +${1:N0}", CargoName, (int)pay), new Col(80, 200, 100, 255), Loc.T("job.trucker.delivered"));
                    Unblip(blip);
                    Untrack(trailer);
                    trailer.MarkAsNoLongerNeeded();
                    trailer = null;
                    Level++;
                    Mgr.AddCount(this);
                    NewJob();
                    break;
            }
        }
    }
}

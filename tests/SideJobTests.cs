/*
 * Drives the side jobs, online traffic, density and skins through the Play host's text commands,
 * then checks the screen text, the money and the saved JSON. The Play tests read the world back
 * through small parsers. Map turns the map listing into blips, and Near builds a goto beside one.
 * Money and ModelOf pick values out of the me and look output, and Flat strips whitespace so JSON
 * fragments match. The rule tests start from Play.Fresh, mostly set Ui.Ui.Time themselves and
 * advance a job only through At, so each time in them is exact.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using GTA;
using GTA.Math;
using GTA.Native;
using StreetsOfLS.Core;
using StreetsOfLS.Jobs;
using Xunit;

namespace StreetsOfLS.Tests
{
    public class SideJobTests
    {
        /// <summary>
        /// Matches members of any visibility, static or instance, so one GetField call reaches the
        /// static Cargos array as well as the job's private instance fields.
        /// </summary>
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        // ---------------------------------------------------------------- the player's view

        class Mark { public int Handle, On; public string Name; public float X, Y; }

        // The blips of the host's map command.
        static List<Mark> Map(Play play, string name) => play.Do("map").Split('\n')
            .Select(l => Regex.Match(l, @"^blip (\d+) (.+?) at (\S+) (\S+) \S+( on #(\d+))?"))
            .Where(m => m.Success && m.Groups[2].Value == name)
            .Select(m => new Mark
            {
                Handle = int.Parse(m.Groups[1].Value), Name = m.Groups[2].Value,
                X = float.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture), Y = float.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture),
                On = m.Groups[6].Success ? int.Parse(m.Groups[6].Value) : 0,
            }).ToList();

        /// <summary>
        /// Builds a goto beside a blip rather than onto it. For a blip at 100, 200 with the default
        /// dx it gives "goto 108 200", and dx 0 lands on the blip itself. Invariant culture keeps
        /// the decimal point a dot whatever the machine's locale.
        /// </summary>
        static string Near(Mark m, float dx = 8f) => string.Format(CultureInfo.InvariantCulture, "goto {0} {1}", m.X + dx, m.Y);

        /// <summary>
        /// If "money" is missing, Groups[1].Value is empty and int.Parse throws, so a changed me
        /// output fails the test instead of reading zero.
        /// </summary>
        static int Money(Play play) => int.Parse(Regex.Match(play.Do("me"), @"money (\d+)").Groups[1].Value);

        // The model of an entity that the look command lists.
        static string ModelOf(Play play, int handle) => Regex.Match(play.Do("look"), "#" + handle + @" \w+ (\S+)").Groups[1].Value;

        /// <summary>
        /// Removes all whitespace so a JSON fragment matches whatever indentation the file was
        /// written with; the expected strings in this class are written without spaces for that
        /// reason.
        /// </summary>
        static string Flat(string file) => Regex.Replace(Play.File(file), @"\s", "");

        // Extras, Side jobs, the job's row, its switch; the menu closes again.
        static void SwitchOn(Play play, int rowY)
            => play.Do("key F3", "click 1240 435", "click 500 540", "wait 1", "click 500 " + rowY, "click 1450 914", "key F3", "wait 1");

        // ---------------------------------------------------------------- each job from the start

        [Fact]
        public void VigilanteShootsTheCrooksForPayAndEndsWhenThePlayerDies()
        {
            // The expected 50050 is 50000 plus the level-1 pay of 50 × 1² that the Vigilante rule
            // test below proves, so the player starts here with 50000.
            using (var play = new Play())
            {
                SwitchOn(play, 250);
                play.Do("drive police", "key Tab");
                // Single fails the test unless exactly one crook blip is listed. Its On field is
                // the entity the blip hangs on, which the next step shoots.
                Mark crook = Map(play, Loc.T("job.vigilante.crook")).Single();
                play.Do(Near(crook), "shoot " + crook.On, "frames 2");
                Assert.Contains(Loc.T("job.leveldone") + " 1", play.Screen);
                Assert.Equal(50050, Money(play));
                // After the death the job must end with the dead message and store its best run,
                // one level, under Best in jobs.json.
                play.Do("wait 5", "die", "frames 2");
                Assert.Contains(Loc.T("act.dead"), play.Screen);
                Assert.Contains("\"Best\":[{\"Key\":\"vigilante\",\"Value\":1}]", Flat("jobs.json"));
            }
        }

        [Fact]
        public void ParamedicTakesThePatientToHospitalAndFailsWhenOneDies()
        {
            using (var play = new Play())
            {
                // Like every job test, it switches the job on by its own row through SwitchOn
                // before driving the job's vehicle.
                SwitchOn(play, 380);
                play.Do("drive ambulance", "key Tab");
                // The first goto stops 10 units beside the patient. The second, with dx 0, lands
                // exactly on the hospital blip, and the delivery pays 150 over the 50000 start.
                play.Do(Near(Map(play, Loc.T("job.paramedic.patient")).Single(), 10f), "frames 2");
                play.Do(Near(Map(play, Loc.T("job.paramedic.hospital")).Single(), 0f), "frames 3");
                Assert.Contains(Loc.T("job.leveldone") + " 1", play.Screen);
                Assert.Equal(50150, Money(play));
                play.Do("wait 5");
                // Shooting the patient of the next level must fail the job with the died message
                // while the best stays at 1.
                play.Do("shoot " + Map(play, Loc.T("job.paramedic.patient"))[0].On, "frames 2");
                Assert.Contains(Loc.T("job.paramedic.died"), play.Screen);
                Assert.Contains("{\"Key\":\"paramedic\",\"Value\":1}", Flat("jobs.json"));
            }
        }

        [Fact]
        public void FirefighterHosesTheBurningCarAndRunsOutOfTime()
        {
            using (var play = new Play())
            {
                SwitchOn(play, 500);
                play.Do("drive firetruk", "key Tab");
                play.Do(Near(Map(play, Loc.T("job.firefighter.fire")).Single()), "frames 2");
                // Arriving at the fire only shows the counter at 0 of 1; the hose command is what
                // puts it out and finishes level 1.
                Assert.Contains(Loc.T("job.firefighter.put") + ": 0/1", play.Screen);
                play.Do("hose", "frames 2");
                Assert.Contains(Loc.T("job.leveldone") + " 1", play.Screen);
                Assert.Equal(50050, Money(play));
                play.Do("wait 5");
                // Reads the job clock as minutes and seconds from a screen line ending in m:ss.
                // For "1:30" the next wait is 60 + 30 + 1 = 91 s, one second past the limit.
                Match clock = Regex.Match(play.Screen, @"\s(\d+):(\d\d)\n");
                play.Do("wait " + (int.Parse(clock.Groups[1].Value) * 60 + int.Parse(clock.Groups[2].Value) + 1));
                Assert.Contains(Loc.T("act.timeout"), play.Screen);
            }
        }

        [Fact]
        public void TaxiDrivesTheFareForPayAndEndsWhenTheNextFareIsGone()
        {
            using (var play = new Play())
            {
                SwitchOn(play, 625);
                play.Do("drive taxi", "key Tab");
                play.Do(Near(Map(play, Loc.T("job.taxi.fare")).Single(), 10f), "frames 2");
                play.Do(Near(Map(play, Loc.T("job.taxi.dest")).Single(), 0f), "frames 2");
                Assert.Contains(Loc.T("job.taxi.paid"), play.Screen);
                // The fare is only checked to be above 50025, not to an exact sum.
                Assert.True(Money(play) > 50025);
                // Shooting the next fare's entity must end the job with the lost-fare message, and
                // the taxi's best of one fare is saved.
                play.Do("shoot " + Map(play, Loc.T("job.taxi.fare")).Single().On, "frames 2");
                Assert.Contains(Loc.T("job.taxi.lostfare"), play.Screen);
                Assert.Contains("{\"Key\":\"taxi\",\"Value\":1}", Flat("jobs.json"));
            }
        }

        [Fact]
        public void PimpInTheJobsOwnCarIsPaidWhenTheGirlIsBackAndFailsWhenSheDies()
        {
            using (var play = new Play())
            {
                SwitchOn(play, 750);
                Mark car = Map(play, Loc.T("job.pimp")).Single();
                // The pimp job has its own car: the test goes onto its blip and drives whatever
                // model the look listing shows for the entity under it.
                play.Do(Near(car, 0f), "drive " + ModelOf(play, car.On), "key Tab");
                Mark girl = Map(play, Loc.T("job.pimp.girl")).Single();
                play.Do(Near(girl, 10f), "frames 2");
                Mark client = Map(play, Loc.T("job.pimp.client")).Single();
                // The 11 s wait here and the 15 s wait below add up to 26 s, which passes the 25 s
                // noted below.
                play.Do(Near(client, 10f), "frames 2", "wait 11");
                // a violent client gets a blip of his own: he is shot; else she is back after 25 s
                play.Do(Map(play, Loc.T("job.pimp.bad")).Any() ? "shoot " + client.On : "wait 15", "frames 2");
                Assert.Contains(Loc.T("job.leveldone") + " 1", play.Screen);
                // The pay is variable, so only a floor of 160 over the 50000 start is asserted.
                Assert.True(Money(play) >= 50160);
                play.Do("shoot " + girl.On, "frames 2");
                Assert.Contains(Loc.T("job.pimp.lostgirl"), play.Screen);
            }
        }

        [Fact]
        public void TruckerHaulsTheHitchedTrailerAndEndsWhenThePlayerStaysOut()
        {
            using (var play = new Play())
            {
                SwitchOn(play, 875);
                Mark truck = Map(play, Loc.T("job.trucker")).Single();
                // As with the pimp, the trucker drives the model found under the job's own truck
                // blip.
                play.Do(Near(truck, 0f), "drive " + ModelOf(play, truck.On), "key Tab");
                // The trailer must be hitched before driving to the destination; delivery is
                // checked by its message and a pay of over 1000.
                play.Do(Near(Map(play, Loc.T("job.trucker.trailer")).Single()), "hitch", "frames 2");
                play.Do(Near(Map(play, Loc.T("job.trucker.dest")).Single(), 0f), "frames 2");
                Assert.Contains(Loc.T("job.trucker.delivered"), play.Screen);
                Assert.True(Money(play) > 51000);
                // Leaving and waiting 31 s crosses the 30 s out-of-vehicle rule that the rule test
                // below times exactly.
                play.Do("leave", "wait 31");
                Assert.Contains(Loc.T("job.leftcar"), play.Screen);
                Assert.Contains("{\"Key\":\"trucker\",\"Value\":1}", Flat("jobs.json"));
            }
        }

        [Fact]
        public void TheJobCarIsCalledAndTheUnlockedPimpBonusRecruitsAGirl()
        {
            // Seeds jobs.json before start with the pimp enabled, its bonus unlocked and a best of
            // 10, so the bonus is active from the first frame.
            using (var play = new Play(dir => System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "jobs.json"),
                "{\"Enabled\":[{\"Key\":\"pimp\",\"Value\":true}],\"Bonus\":[{\"Key\":\"pimp\",\"Value\":true}],\"Best\":[{\"Key\":\"pimp\",\"Value\":10}],\"TrafficShare\":30}")))
            {
                // The same menu path as SwitchOn, but the fifth click differs and the menu is not
                // closed by F3 afterwards; the job's car blip must be on the map after it.
                play.Do("key F3", "click 1240 435", "click 500 540", "wait 1", "click 500 750", "click 1010 914", "wait 1");
                Mark car = Map(play, Loc.T("job.pimp")).Single();
                play.Do(Near(car, 0f), "drive " + ModelOf(play, car.On), "key Tab");
                Mark girl = Map(play, Loc.T("job.pimp.girl")).Single();
                // With the girl reached, the test presses Tab, aims at her entity, presses control
                // 51 and then releases the aim. The joined message must appear and the money must
                // be exactly 51000.
                play.Do(Near(girl, 10f), "frames 2", "key Tab", "aim " + girl.On, "control 51", "aim");
                Assert.Contains(Loc.T("job.pimp.joined"), play.Screen);
                Assert.Equal(51000, Money(play));
            }
        }

        // ---------------------------------------------------------------- traffic, density, skins

        [Fact]
        public void OnlineTrafficSwapsAmbientCarsForOnlineModelsAndTheEditorBlocksOne()
        {
            // Collects the model names of every DLC vehicle the natives report, so that a car seen
            // in traffic can be recognised as an online model.
            var dlc = new HashSet<string>(Enumerable.Range(0, Function.Call<int>(Hash.GET_NUM_DLC_VEHICLES))
                .Select(i => Natives.ModelName(Function.Call<int>(Hash.GET_DLC_VEHICLE_MODEL, i))));
            using (var play = new Play())
            {
                // Opens the online traffic editor, turns the feature on and sets its share, which
                // the screen must then show as 100%.
                play.Do("key F3", "click 1240 435", "click 830 540", "wait 1", "click 500 400", "click 1450 914", "click 1599 454", "wait 1");
                Assert.Contains(Loc.T("ot.share") + ": 100%", play.Screen);
                play.Do("key F3", "traffic 6", "wait 1");
                // First throws when no listed vehicle is a DLC model, so the test fails if the
                // traffic swap produced none within the 6 traffic steps.
                Match online = Regex.Matches(play.Do("look"), @"#\d+ vehicle (\S+) at (\S+) (\S+)").Cast<Match>()
                    .First(m => dlc.Contains(m.Groups[1].Value));
                play.Do("goto " + online.Groups[2].Value + " " + online.Groups[3].Value, "drive " + online.Groups[1].Value, "frames 2");
                // Driving that car records it under OnlineDriven as a single integer; the pattern
                // allows a minus sign because the recorded value may be negative.
                Assert.Matches("\"OnlineDriven\":\\[-?\\d+\\]", Flat("jobs.json"));

                play.Do("key F3", "click 1240 435", "click 830 540", "wait 1", "click 500 400", "click 1010 914", "wait 1", "click 900 383", "click 1450 914", "wait 1");
                Assert.Contains(Loc.T("ot.list") + " (49)", play.Screen);
                // Split on commas gives one element even for an empty list, so a count of 49 needs
                // 48 commas between entries.
                Assert.Equal(49, Regex.Match(Flat("jobs.json"), "\"TrafficBlocked\":\\[([^\\]]*)\\]").Groups[1].Value.Split(',').Length);
            }
        }

        [Fact]
        public void DensityAt500AddsPeopleAndCarsAndGoesDownTo0()
        {
            using (var play = new Play())
            {
                // Raises the ped and traffic density in the Extras density page, closes the menu
                // and lets traffic spawn for 2 s before reopening the page.
                play.Do("key F3", "click 1240 435", "click 1160 540", "wait 1", "click 1599 451", "click 1599 529", "key F3", "traffic 6", "wait 2");
                play.Do("key F3", "click 1240 435", "click 1160 540", "wait 1");
                // The two extra counters must be separated by exactly three spaces for the pattern
                // to match the screen.
                Match extras = Regex.Match(play.Screen, Loc.T("den.extrapeds") + @": (\d+)   " + Loc.T("den.extracars") + @": (\d+)");
                Assert.True(int.Parse(extras.Groups[1].Value) > 0 && int.Parse(extras.Groups[2].Value) > 0);
                Assert.Contains("\"PedDensity\":500,\"TrafficDensity\":500", Flat("jobs.json"));
                // One click must bring the ped density back to 0%, and after 3 s the extra peds
                // counter must read 0.
                play.Do("click 861 451", "wait 3");
                Assert.Contains(Loc.T("den.peds") + ": 0%", play.Screen);
                Assert.Contains(Loc.T("den.extrapeds") + ": 0   ", play.Screen);
            }
        }

        [Fact]
        public void ASkinIsWornItsLookEditedAndTakenOffForTheStoryCharacter()
        {
            using (var play = new Play())
            {
                // The player gets into a car and is hurt by 50 before choosing the skin. The
                // health check below shows the value of 150 and the seat in a vehicle carried
                // over.
                play.Do("drive sultan", "hurt 50", "key F3", "click 1240 435", "click 1160 540", "wait 1", "click 500 400", "click 900 538", "wait 1");
                Assert.Equal("g_m_y_famca_01", Natives.ModelName(Game.Player.Character.Model.Hash));
                Assert.Matches(@"health 150 .* in #", play.Do("me"));
                play.Do("click 1418 431", "click 1349 486", "wait 1");
                // Editing the look stores a value array under the skin's model in Looks; the later
                // click pair must empty Looks again.
                Assert.Contains("\"Looks\":[{\"Key\":\"g_m_y_famca_01\",\"Value\":[1,", Flat("skins.json"));
                play.Do("click 970 914", "click 1200 914", "wait 1");
                Assert.Contains("\"Looks\":[]", Flat("skins.json"));
                // Taking the skin off returns the player to player_zero. skins.json keeps the
                // chosen model with Enabled false and michael as its base.
                play.Do("click 1043 431", "click 1450 914", "wait 1");
                Assert.Equal("player_zero", Natives.ModelName(Game.Player.Character.Model.Hash));
                Assert.Contains("\"Enabled\":false,\"Model\":\"g_m_y_famca_01\",\"Base\":\"michael\"", Flat("skins.json"));
            }
        }

        // ---------------------------------------------------------------- the rules

        // A job that takes any vehicle, with a clock of so many seconds (0: none).
        class Clocked : SideJob
        {
            /// <summary>
            /// Seconds from the start until EndsAt; a value of 0 or less leaves EndsAt unset.
            /// </summary>
            readonly float limit;
            public Clocked(SideJobs mgr, float limit) : base(mgr) { this.limit = limit; }
            public override string Id => "clocked";
            public override bool Eligible(Vehicle v) => v != null;
            /// <summary>
            /// With a zero limit no EndsAt is set, so only the out-of-vehicle rule can end the
            /// clocked job.
            /// </summary>
            protected override void OnStart() { if (limit > 0f) EndsAt = Ui.Ui.Time + limit; }
            protected override void OnTick(Ped p) { }
        }

        /// <summary>
        /// Each call resets the world with Play.Fresh and sets the clock to 100. It seats the
        /// player in a new sultan at seat -1, the driver's seat, and starts a fresh clocked job, so
        /// any limit ends at 100 + limit.
        /// </summary>
        static Clocked StartClocked(float limit, out EntityData car)
        {
            Play.Fresh();
            Ui.Ui.Time = 100f;
            car = StandIn.Create(EntityKind.Vehicle, (int)Game.GenerateHash("sultan"), Vector3.Zero);
            StandIn.PutIntoVehicle(StandIn.Player, car, -1);
            var job = new Clocked(new SideJobs(), limit);
            job.Start();
            return job;
        }

        /// <summary>
        /// Moves the shared clock to the given time and then ticks once. Every rule below is judged
        /// only at these ticks.
        /// </summary>
        static void At(SideJob job, float time) { Ui.Ui.Time = time; job.Tick(Game.Player.Character); }

        [Fact]
        public void ThirtySecondsOutOfTheVehicleEndTheJobAndGettingBackInStartsTheCountOver()
        {
            Clocked job = StartClocked(0f, out EntityData car);
            // The count of time outside starts at the first tick seen outside, at 100, not at the
            // moment of leaving.
            StandIn.LeaveVehicle(StandIn.Player);
            At(job, 100f);
            // 29.9 s outside is still under 30, so the job goes on.
            At(job, 129.9f);
            Assert.True(job.Active);
            StandIn.PutIntoVehicle(StandIn.Player, car, -1);
            At(job, 130f); // back in: the count starts over on the next exit
            StandIn.LeaveVehicle(StandIn.Player);
            // The new count starts at this tick, so 160.9 is 29.9 s out and 161.1 is 30.1 s, and
            // only the last ends the job.
            At(job, 131f);
            At(job, 160.9f);
            Assert.True(job.Active);
            At(job, 161.1f);
            Assert.False(job.Active);
        }

        [Fact]
        public void TheTimeLimitEndsTheJobAndAClockPassedOutsideFailsOnTheFirstFrameBackIn()
        {
            Clocked job = StartClocked(10f, out EntityData car);
            // A 10 s limit from 100 gives EndsAt 110: 109.9 is still running and 110.1 ends the
            // job.
            At(job, 109.9f);
            Assert.True(job.Active);
            At(job, 110.1f);
            Assert.False(job.Active);

            job = StartClocked(10f, out car);
            StandIn.LeaveVehicle(StandIn.Player);
            At(job, 100f);
            // At 115 the limit has passed but the player is outside, and the job must still be
            // active.
            At(job, 115f);
            Assert.True(job.Active);
            StandIn.PutIntoVehicle(StandIn.Player, car, -1);
            // The first tick back in the vehicle, after the limit has passed, is the one that ends
            // the job.
            At(job, 115.1f);
            Assert.False(job.Active);
        }

        [Fact]
        public void VigilantePaysFiftyTimesTheLevelSquared()
        {
            Play.Fresh();
            Ui.Ui.Time = 100f;
            EntityData police = StandIn.Create(EntityKind.Vehicle, (int)Game.GenerateHash("police"), Vector3.Zero);
            StandIn.PutIntoVehicle(StandIn.Player, police, -1);
            // Takes the single Vigilante instance from the manager's All list instead of
            // constructing one.
            SideJob job = new SideJobs().All.OfType<Vigilante>().Single();
            job.Start();
            var earned = new List<int>();
            for (int level = 1; level <= 3; level++)
            {
                // Kills every live ped sitting in a vehicle other than the police car, which here
                // are the level's crooks. ToList copies them first because Kill changes the entity
                // data being enumerated.
                foreach (EntityData crook in StandIn.Entities.Values.Where(e => e.Kind == EntityKind.Ped && e.Vehicle != 0 && e.Vehicle != police.Handle && !e.Dead).ToList())
                    StandIn.Kill(crook, StandIn.PlayerPed);
                // One tick 0.1 s later counts the cleared level. The tick 4.1 s after that starts
                // the next level's crooks.
                At(job, Ui.Ui.Time + 0.1f);
                earned.Add(job.Earned);
                At(job, Ui.Ui.Time + 4.1f);
            }
            // Earned is a running total of 50 × level² per level: 50, then 50 + 200 = 250, then
            // 250 + 450 = 700.
            Assert.Equal(new[] { 50, 250, 700 }, earned);
        }

        [Fact]
        public void TheBestRunOnlyRisesUnlocksTheBonusAtItsGoalOnceAndTruckingNever()
        {
            Play.Fresh();
            var mgr = new SideJobs();
            mgr.Load();
            SideJob vigilante = mgr.All.OfType<Vigilante>().Single(), trucker = mgr.All.OfType<Trucker>().Single();
            mgr.Progress(vigilante, 11);
            // A lower run leaves the best at 11, and 11 is short of the vigilante goal, so no
            // bonus yet.
            mgr.Progress(vigilante, 4);
            Assert.Equal(11, mgr.Best("vigilante"));
            Assert.False(mgr.HasBonus("vigilante"));
            // The run of 12 is the first that unlocks the bonus.
            mgr.Progress(vigilante, 12);
            Assert.True(mgr.HasBonus("vigilante"));
            // Twenty deliveries raise the trucker's best to 20, but trucking must never unlock a
            // bonus.
            for (int i = 0; i < 20; i++) mgr.AddCount(trucker);
            Assert.Equal(20, mgr.Best("trucker"));
            Assert.False(mgr.HasBonus("trucker"));

            // A second manager loading from disk sees the same best and bonus, so Progress must
            // have saved them.
            var again = new SideJobs();
            again.Load();
            Assert.Equal(12, again.Best("vigilante"));
            Assert.True(again.HasBonus("vigilante"));
        }

        [Fact]
        public void CargoPaysByItsKindFragileByTheTrailersStatePerishableByTimeLeftIllegalDouble()
        {
            Play.Fresh();
            Ui.Ui.Time = 100f;
            EntityData truck = StandIn.Create(EntityKind.Vehicle, (int)Game.GenerateHash("phantom"), Vector3.Zero);
            StandIn.PutIntoVehicle(StandIn.Player, truck, -1);
            var job = new SideJobs().All.OfType<Trucker>().Single();
            Type t = typeof(Trucker);
            // Reads the static Cargos array by reflection. Kind picks the first cargo whose public
            // Kind field, as text, equals the given name.
            var cargos = (Array)t.GetField("Cargos", Any).GetValue(null);
            object Kind(string kind) => cargos.Cast<object>().First(c => c.GetType().GetField("Kind").GetValue(c).ToString() == kind);
            job.Start();
            foreach (string kind in new[] { "Fragile", "Perishable", "Illegal", "Standard" })
            {
                // Forces this round's cargo kind onto the running job, sets the trailer's body
                // health to 500 and hitches it to the truck for the next tick.
                t.GetField("cargo", Any).SetValue(job, Kind(kind));
                var trailer = (Vehicle)t.GetField("trailer", Any).GetValue(job);
                trailer.BodyHealth = 500f;
                truck.Trailer = trailer.Handle;
                At(job, Ui.Ui.Time + 0.1f);
                // dist and the time left are read after one tick. left is measured to the delivery
                // tick that follows, so it matches the time the pay is computed at.
                float dist = (float)t.GetField("dist", Any).GetValue(job), left = job.EndsAt - (Ui.Ui.Time + 0.1f);
                StandIn.Move(truck, (Vector3)t.GetField("dest", Any).GetValue(job));
                int before = StandIn.Money;
                At(job, Ui.Ui.Time + 0.1f);
                float basePay = 300f + dist * 1.3f;
                // Worked example with dist 1000: base 300 + 1300 = 1600. Fragile at 500 body
                // health pays 1600 × 0.5 × 1.2 = 960, Perishable with 150 s left pays 1600 × (1.15
                // + 0.5) = 2640, Illegal pays 3200 and Standard 1600.
                float expected = kind == "Fragile" ? basePay * 0.5f * 1.2f : kind == "Perishable" ? basePay * (1.15f + left / 300f)
                    : kind == "Illegal" ? basePay * 2f : basePay;
                // A band of ±1 around the truncated value absorbs float rounding in the job's own
                // sum.
                Assert.InRange(StandIn.Money - before, (int)expected - 1, (int)expected + 1);
                // Clears the wanted level so each round starts with none.
                StandIn.Wanted = 0;
            }
        }

        [Fact]
        public void ASkinCarriesWeaponsHealthArmourAndSeatOverAndDeathTakesItOffForTheStoryOutfit()
        {
            Play.Fresh();
            Ui.Ui.Time = 100f;
            EntityData me = StandIn.Player, car = StandIn.Create(EntityKind.Vehicle, (int)Game.GenerateHash("sultan"), Vector3.Zero);
            StandIn.PutIntoVehicle(me, car, -1);
            me.Health = 150; me.Armor = 30;
            // unchecked lets a weapon hash above int.MaxValue wrap to a negative int where a
            // checked context would throw; the same cast is used wherever the weapon is looked up.
            me.Weapons[unchecked((int)(uint)WeaponHash.Pistol)] = 40;
            me.CurrentWeapon = unchecked((int)(uint)WeaponHash.Pistol);
            // Sets drawable variation 3 of the story character to 2, so the test can check that
            // death restores the story outfit.
            Natives.PedVariations[(me.Handle, 3)] = 2;
            var skins = new SkinChanger();
            skins.Load();
            skins.Choose("g_m_y_famca_01");

            EntityData skin = StandIn.Player;
            // Choosing a skin puts the player in a new entity of the skin's model. Health, armour,
            // vehicle, seat, ammo and current weapon are copied onto it.
            Assert.NotEqual(me.Handle, skin.Handle);
            Assert.Equal("g_m_y_famca_01", Natives.ModelName(skin.Model));
            Assert.Equal((150, 30, car.Handle, -1), (skin.Health, skin.Armor, skin.Vehicle, skin.Seat));
            Assert.Equal(40, skin.Weapons[unchecked((int)(uint)WeaponHash.Pistol)]);
            Assert.Equal(unchecked((int)(uint)WeaponHash.Pistol), skin.CurrentWeapon);

            StandIn.Kill(skin, 0);
            // After the skin dies, one Tick must switch back to the story character. That
            // character is player_zero, dead, with its variation 3 back at 2.
            skins.Tick();
            EntityData story = StandIn.Player;
            Assert.Equal("player_zero", Natives.ModelName(story.Model));
            Assert.True(story.Dead);
            Assert.Equal(2, Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, story.Handle, 3));
        }
    }
}

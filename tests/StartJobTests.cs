/*
 * Plays jobs 1 to 12 of the mod's start, menu and settings through the Play host, then tests the
 * rules they depend on directly. The host runs text commands whose output and Screen text are
 * matched, and Click and Lines from Harness find on-screen labels by their text. The files in the
 * mod's folder are read with Play.File and Play.Has, and some tests seed them before start through
 * the Play constructor's callback. Tests that depend on once-a-session state call
 * NewAppDomainState first, because the host runs in the same process across tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GTA;
using StreetsOfLS.Core;
using StreetsOfLS.Ui;
using Xunit;
using static StreetsOfLS.Tests.Harness;

namespace StreetsOfLS.Tests
{
    /// <summary>Jobs 1-12 (start, menu and settings) from the program's start, and the rules they rest on.</summary>
    public class StartJobTests
    {
        // A row's switch sits 466 px right of its label.
        static void Switch(Play play, string label) => Click(play, label, dx: 466, dy: 2);

        /// <summary>
        /// Clears Resume's and Stats' private static state by reflection so a Play behaves like the
        /// first session. Job09 and Job12 rely on it, because the resume delay and unsaved stats
        /// would otherwise carry over from earlier tests.
        /// </summary>
        static void NewAppDomainState()
        {
            // The game loads the scripts into a new AppDomain each session: Resume's once-a-session state starts over.
            Type r = typeof(Resume);
            const BindingFlags S = BindingFlags.NonPublic | BindingFlags.Static;
            // decided false and readyAt -1 mean no resume has been chosen or timed yet in this
            // session.
            r.GetField("decided", S).SetValue(null, false);
            r.GetField("readyAt", S).SetValue(null, -1f);
            r.GetField("lastSaved", S).SetValue(null, GTA.Math.Vector3.Zero);
            // Stats have nothing unsaved and no part of a minute counted yet.
            typeof(Stats).GetField("dirty", S).SetValue(null, false);
            typeof(Stats).GetField("secondCarry", S).SetValue(null, 0f);
        }

        [Fact]
        public void Job01_StartWritesSettingsAndLogsAndASecondCopyStaysOffWithOneNotice()
        {
            // The second copy goes into an "old" folder next to the mod's storage folder.
            string copy = Path.Combine(Path.GetDirectoryName(Storage.Dir), "old", "StreetsOfLS.dll");
            using (var play = new Play())
            {
                Assert.True(Play.Has("settings.json"));
                Assert.Contains("started. Menu key F3, Russian UI: False, Gang War: False.", Play.File("StreetsOfLS.log"));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(typeof(Main).Assembly.Location, copy, true);
                // Loads the copied assembly into the same host so two copies run at once.
                play.Host.Load(Assembly.LoadFile(copy));
                string seen = play.Do("frames 3") + play.Do("key F3", "frames 30");
                // Over 33 frames and an F3 press, the warning about two copies must appear on
                // exactly one line, naming the copy's path.
                Assert.Single(seen.Split('\n').Where(l => l.Contains("two copies of the mod are installed")));
                Assert.Contains("old/StreetsOfLS.dll", seen);
                Assert.Contains("A second copy of EMPIRE was found and stays off", Play.File("StreetsOfLS.log"));
                // Only one copy may write its start line; the second one only logs that it stays
                // off.
                Assert.Single(Play.File("StreetsOfLS.log").Split('\n').Where(l => l.Contains("started. Menu key")));
            }
            // Removes the copy so later tests in the same folder don't find two copies.
            File.Delete(copy);
        }

        [Fact]
        public void Job02_TheMenuOpensNavigatesByKeysAndClicksAndBlocksFiringAndPause()
        {
            using (var play = new Play())
            {
                play.Do("key F3", "frames 10");
                Assert.Contains("MAIN MENU", play.Screen);
                // Right twice then Return reaches the Achievements tile, which shows 0 earned.
                play.Do("key Right Right Return", "frames 1");
                Assert.Contains("EARNED: 0 / 119", play.Screen);
                play.Do("key Escape", "frames 1");
                Assert.Contains("MAIN MENU", play.Screen);
                Click(play, "Inventory");
                play.Do("frames 1");
                Assert.Contains("ITEMS: 0    WORTH: $0    SPRAY CANS: 0", play.Screen);
                play.Do("key Back", "frames 1");
                Assert.Contains("MAIN MENU", play.Screen);
                // While the menu is open, the shoot command must be refused.
                Assert.Contains("firing is disabled", play.Do("shoot 1"));
                // Escape closes the menu and the same press doesn't pause the game.
                Assert.DoesNotContain("pause menu opens", play.Do("key Escape"));
                play.Do("frames 30");
                Assert.DoesNotContain("MAIN MENU", play.Screen);
                Assert.DoesNotContain("firing is disabled", play.Do("shoot 1"));
                // Once closed for 30 frames, Escape reaches the game again and opens its pause
                // menu.
                Assert.Contains("pause menu opens", play.Do("key Escape"));
                play.Do("key F3", "frames 10");
                // With the pause menu open, F3 must not open the mod menu; after Escape closes the
                // pause menu, it does.
                Assert.DoesNotContain("MAIN MENU", play.Screen);
                play.Do("key Escape", "key F3", "frames 10");
                Assert.Contains("MAIN MENU", play.Screen);
            }
        }

        [Fact]
        public void Job03_TheInventoryKeyOpensAndClosesTheInventory()
        {
            using (var play = new Play())
            {
                play.Do("key I", "frames 1");
                Assert.Contains("Empty for now.", play.Screen);
                play.Do("key I", "frames 30");
                Assert.DoesNotContain("ITEMS:", play.Screen);
            }
        }

        [Fact]
        public void Job04_HomeShowsTheTilesAndTheResetDialogErasesTheFilesAfterTwoConfirmations()
        {
            using (var play = new Play())
            {
                play.Do("key F3", "frames 10");
                var texts = Lines(play).Select(l => l.Text).ToArray();
                foreach (string tile in new[] { "Gang War", "Inventory", "Achievements", "Other", "Settings" }) Assert.Contains(tile, texts);
                // Clicking 39 px right of the OFF label switches Gang War on, which creates
                // territories.json.
                Click(play, "OFF", dx: 39);
                Assert.True(Play.Has("territories.json"));
                play.Do("click 1418 835", "frames 1");
                Assert.Contains("Reset mod progress?", play.Screen);
                Click(play, "Continue");
                play.Do("frames 1");
                Assert.Contains("Are you absolutely sure?", play.Screen);
                // The first confirmation alone must not erase anything.
                Assert.True(Play.Has("territories.json"));
                Click(play, "Erase everything");
                Assert.False(Play.Has("territories.json"));
                Assert.False(Play.Has("politics.json"));
                // Erasing also turns Gang War off in settings, and the notice appears once the
                // menu is reopened.
                Assert.Contains("\"GangWarEnabled\": false", Play.File("settings.json"));
                play.Do("key F3", "frames 30");
                Assert.Contains("MOD PROGRESS RESET", play.Screen);
            }
        }

        [Fact]
        public void Job05_ModSettingsChangeTheLanguageKeysAndSwitchesAndLandInTheFile()
        {
            using (var play = new Play())
            {
                play.Do("key F3", "frames 10");
                Click(play, "Settings");
                play.Do("frames 1");
                // Each ">" steps the language on: auto to ru, ru to en, en back to auto, which the
                // screen shows as "As the game". The russian label is used as the row while the UI
                // is in Russian.
                Click(play, ">", row: "Mod language");
                play.Do("frames 1");
                Assert.Contains("Язык мода", play.Screen);
                Assert.Contains("\"Language\": \"ru\"", Play.File("settings.json"));
                Click(play, ">", row: "Язык мода");
                play.Do("frames 1");
                Assert.Contains("English", play.Screen);
                Click(play, ">", row: "Mod language");
                play.Do("frames 1");
                Assert.Contains("As the game", play.Screen);
                // One step moves the menu key from F3 to F4, and the five switches turn their
                // settings from false to true.
                Click(play, ">", row: "Menu key");
                foreach (string row in new[] { "Lose weapons on death", "Continue where you left off", "Tutorial", "Hide HUD", "Debug" }) Switch(play, row);
                play.Do("frames 1");
                Assert.Contains("Test: loot of every rarity", play.Screen);
                string s = Play.File("settings.json");
                foreach (string v in new[] { "\"MenuKey\": \"F4\"", "\"LoseWeaponsOnDeath\": true", "\"ResumeOff\": true", "\"TutorialOff\": true", "\"HideHud\": true", "\"DebugMode\": true", "\"Language\": \"auto\"" })
                    Assert.Contains(v, s);
                // After the menu closes, F3 no longer opens it and F4 does.
                play.Do("key Escape", "key Escape", "frames 30", "key F3", "frames 10");
                Assert.DoesNotContain("MAIN MENU", play.Screen);
                play.Do("key F4", "frames 10");
                Assert.Contains("MAIN MENU", play.Screen);
            }
        }

        [Fact]
        public void Job06_TheTutorialAdvancesAsThePlayerDoesWhatItAsks()
        {
            using (var play = new Play())
            {
                Assert.Contains("Press F3 to open the mod menu.", play.Screen);
                play.Do("key F3", "frames 10");
                Click(play, "OFF", dx: 39);
                play.Do("key F3", "frames 30");
                Assert.Contains("Pick your gang: Gang War > Settings > My gang.", play.Screen);
                // Switching Gang War on moves the tutorial to step 3 of 9 and to the gang choice.
                Assert.Contains("3 / 9", play.Screen);
            }
            // A later session that stopped at the traders' step.
            using (var play = new Play(dir => File.WriteAllText(Path.Combine(dir, "settings.json"), "{\"TutorialStep\": 7}")))
            {
                // A stored TutorialStep of 7 shows as 8 of 9, so the screen counts from one.
                Assert.Contains("8 / 9", play.Screen);
                play.Do("key I", "frames 1");
                Click(play, "$  Traders");
                play.Do("frames 1", "key I", "frames 30");
                Assert.Contains("Look into Politics: bosses, sit-downs, hustles and events.", play.Screen);
                play.Do("key F3", "frames 10");
                Click(play, "Gang War");
                play.Do("frames 1");
                Click(play, "Politics");
                play.Do("frames 2", "key F3", "frames 30");
                Assert.Contains("Tutorial complete", play.Screen);
                // Reaching Politics finishes the tutorial and switches it off in settings.
                Assert.Contains("\"TutorialOff\": true", Play.File("settings.json"));
            }
        }

        [Fact]
        public void Job07_TextFieldsTypeEraseSwitchTheLayoutAndCommitOnEnter()
        {
            // The layout is forced to Latin first so the typed letters are known.
            if (TextInput.TypesRussian) TextInput.Toggle();
            using (var play = new Play())
            {
                play.Do("key F3", "frames 10");
                Click(play, "Gang War");
                play.Do("frames 1");
                Click(play, "Gang manager");
                play.Do("frames 1");
                Click(play, "The Families", 0);
                // Twelve Backs erase "The Families", its twelve characters, before "Grove " is
                // typed with a shifted G. The ShiftKey,Alt chord switches to the Russian layout,
                // where the D and A keys type "вф".
                play.Do("key " + string.Join(" ", Enumerable.Repeat("Back", 12)), "key G,Shift R O V E Space", "key ShiftKey,Alt", "key D A", "frames 1");
                Assert.Contains("Grove вф", play.Screen);
                Assert.Contains("RU", Lines(play).Select(l => l.Text));
                // Return commits the name, which then shows in the list on the left of the screen,
                // below x 600.
                play.Do("key Return", "frames 1");
                Assert.Contains(Lines(play), l => l.Text == "Grove вф" && l.X < 600);
                // The model search of the Skins tab.
                Click(play, "Skins  4");
                play.Do("frames 1");
                Click(play, "Search: model or name (EN/RU)");
                // After the ShiftKey,Control chord, C O P X and one Back leave a query that must
                // find three models, among them s_m_y_hwaycop_01.
                play.Do("key ShiftKey,Control", "key C O P X Back", "frames 1");
                Assert.Contains("Found: 3", play.Screen);
                Assert.Contains("s_m_y_hwaycop_01", play.Screen);
            }
            // The committed name is in settings.json after the session has ended.
            Assert.Contains("\"Name\": \"Grove вф\"", Play.File("settings.json"));
        }

        [Fact]
        public void Job08_AnAchievementShowsAToastLandsInStatsAndIsListedInItsCategory()
        {
            using (var play = new Play())
            {
                play.Do("key F3", "frames 10");
                Click(play, "Settings");
                play.Do("frames 1");
                Switch(play, "Debug");
                play.Do("frames 1");
                Click(play, "Test: loot of every rarity");
                // The five gotos 1.4 units apart at y 3 walk over the test loot, and the legendary
                // find earns an achievement.
                play.Do("key Escape", "key Escape", "frames 30", "goto -2.8 3", "goto -1.4 3", "goto 0 3", "goto 1.4 3", "goto 2.8 3", "frames 1");
                Assert.Contains("ACHIEVEMENT UNLOCKED", play.Screen);
                Assert.Contains("\"Key\": \"legendary\"", Play.File("stats.json"));
                play.Do("key F3", "frames 10");
                Click(play, "Achievements");
                play.Do("frames 1");
                Assert.Contains("EARNED: 1 / 119", play.Screen);
                Click(play, "Items");
                play.Do("frames 1");
                var texts = Lines(play).Select(l => l.Text).ToList();
                Assert.Contains("Legendary find", texts);
                // The Items list shows the achievement with today's local date.
                Assert.Contains(DateTime.Now.ToString("yyyy-MM-dd"), texts);
                // Only the earned achievement is listed; an unearned one such as First blood must
                // not appear.
                Assert.DoesNotContain("First blood", texts);
            }
        }

        [Fact]
        public void Job09_TheSpotIsSavedEvery30sAndANewSessionStartsThere()
        {
            string spot;
            NewAppDomainState();
            using (var play = new Play())
            {
                // 23 s into the session nothing is saved yet, and 12 s later, 35 s in,
                // lastpos.json holds the new spot.
                play.Do("wait 3", "goto 1000 1000", "wait 20");
                Assert.False(Play.Has("lastpos.json"));
                play.Do("wait 12");
                spot = Play.File("lastpos.json");
                Assert.Contains("\"X\": 1000", spot);
            }
            NewAppDomainState();
            using (var play = new Play(dir => File.WriteAllText(Path.Combine(dir, "lastpos.json"), spot)))
            {
                // A new session starts at the origin and moves to the saved spot only after about
                // 3 s.
                Assert.Contains("at 0 0 0", play.Do("me"));
                Assert.Contains("at 1000 1000", play.Do("wait 3", "me"));
            }
        }

        [Fact]
        public void Job10_ToastsTutorialPickupsAndPromptsDrawUntilHideHudHidesThem()
        {
            using (var play = new Play())
            {
                play.Do("key F3", "frames 10");
                Click(play, "Settings");
                play.Do("frames 1");
                Switch(play, "Debug");
                play.Do("frames 1");
                Click(play, "Test: loot of every rarity");
                play.Do("key Escape", "key Escape", "frames 30", "goto 0 3", "frames 1");
                var texts = Lines(play).Select(l => l.Text).ToList();
                Assert.Contains("FIRST STEPS", texts);
                Assert.Contains("TEST: LOOT OF EVERY RARITY", texts);
                // The loot's pickup prompt draws as "+", alongside the tutorial and the debug
                // toast.
                Assert.Contains("+", texts);
                play.Do("key F3", "frames 10");
                // The menu takes the frame: no HUD piece draws under it.
                Assert.DoesNotContain("FIRST STEPS", play.Screen);
                Click(play, "Settings");
                play.Do("frames 1");
                Switch(play, "Hide HUD");
                play.Do("key Escape", "key Escape", "frames 30");
                // With Hide HUD on and the menu closed, nothing at all is drawn.
                Assert.Empty(Lines(play));
                Assert.Contains("\"HideHud\": true", Play.File("settings.json"));
            }
        }

        [Fact]
        public void Job11_APadsChordsAndDPadDriveTheMenu()
        {
            using (var play = new Play())
            {
                play.Do("pad on");
                // With a pad connected, the tutorial names the pad chord instead of F3.
                Assert.Contains("Press RB + Down to open the mod menu.", play.Screen);
                play.Do("key F3", "frames 10");
                Assert.Contains("MAIN MENU", play.Screen);
                play.Do("key F3", "frames 30");
                // Holding 206 while pressing 187 and then releasing 206 is the chord that opens
                // the menu.
                play.Do("hold 206", "control 187", "release 206", "frames 10");
                Assert.Contains("MAIN MENU", play.Screen);
                // D-pad right twice and A: the Achievements tile; B back home.
                play.Do("control 190", "control 190", "control 201", "frames 1");
                Assert.Contains("EARNED: 0 / 119", play.Screen);
                play.Do("control 202", "frames 1");
                Assert.Contains("MAIN MENU", play.Screen);
                play.Do("hold 206", "control 187", "release 206", "frames 30");
                Assert.DoesNotContain("MAIN MENU", play.Screen);
                play.Do("hold 206", "control 188", "release 206", "frames 1");
                Assert.Contains("Empty for now.", play.Screen);
                play.Do("hold 206", "control 188", "release 206", "frames 30");
                Assert.DoesNotContain("Empty for now.", play.Screen);
                play.Do("hold 206", "control 187", "release 206", "frames 10");
                // Closing the menu under the pad removes the keyboard hint line, which returns
                // when the pad goes off.
                Assert.DoesNotContain("F3  —  EMPIRE", play.Screen);
                play.Do("pad off", "frames 1");
                Assert.Contains("F3  —  EMPIRE", play.Screen);
            }
        }

        [Fact]
        public void Job12_QuitShutsTheFeaturesDownAndSavesTheStats()
        {
            NewAppDomainState();
            // Not disposed: the quit command itself has to shut the features down.
            var play = new Play();
            play.Do("key F3", "frames 10");
            Click(play, "OFF", dx: 39);
            play.Do("key F3", "wait 5");
            Assert.NotEmpty(StandIn.Blips.Values.Where(b => b.Exists));
            string[] saved = { "stats.json", "jobs.json", "skins.json", "realestate.json" };
            // None of the four files is written during play, so the quit alone must write them.
            Assert.DoesNotContain(saved, Play.Has);
            play.Do("quit");
            Assert.All(saved, f => Assert.True(Play.Has(f)));
            // Quitting must also remove every blip that was placed.
            Assert.Empty(StandIn.Blips.Values.Where(b => b.Exists));
        }

        // ----- the rules these jobs rest on

        [Fact]
        public void AnOldSettingsFileIsUpgradedOnLoadAndWrittenBack()
        {
            // Seeds a version 8 file with an old menu key, a high StashCash, a deleted gang and
            // Russian.
            using (new Play(dir => File.WriteAllText(Path.Combine(dir, "settings.json"),
                "{\"Version\": 8, \"MenuKey\": \"F5\", \"StashCash\": 15000, \"DeletedGangs\": [\"lost\"], \"Language\": \"ru\"}")))
            {
                string s = Play.File("settings.json");
                // Loading upgrades the file to version 18 and writes it back. The menu key returns
                // to F3, StashCash drops to 2000 and Difficulty gains its default. The families
                // gang is restored, the lost gang is not, and the Russian UI is kept.
                Assert.Contains("\"Version\": 18", s);
                Assert.Contains("\"MenuKey\": \"F3\"", s);
                Assert.Contains("\"StashCash\": 2000", s);
                Assert.Contains("\"Difficulty\": \"normal\"", s);
                Assert.Contains("\"Id\": \"families\"", s);
                Assert.DoesNotContain("\"Id\": \"lost\"", s);
                Assert.Contains("Menu key F3, Russian UI: True", Play.File("StreetsOfLS.log"));
            }
        }

        [Fact]
        public void AnUnreadableFileIsKeptAsBrokenAndDefaultsTakeOver()
        {
            using (new Play(dir =>
            {
                File.WriteAllText(Path.Combine(dir, "settings.json"), "{\"MenuKey\": \"F6\", \"Gangs\": [");
                File.WriteAllText(Path.Combine(dir, "stats.json"), "{\"Counters\": [{\"Key\": \"kills\", \"Value\": 5}]}");
            }))
            {
                // The unreadable text is kept verbatim beside the file, while settings.json is
                // rewritten with defaults.
                Assert.Equal("{\"MenuKey\": \"F6\", \"Gangs\": [", Play.File("settings.json.broken"));
                Assert.Contains("\"MenuKey\": \"F3\"", Play.File("settings.json"));
                Assert.Contains("Failed to read settings.json", Play.File("StreetsOfLS.log"));
                // A file without Earned still loads and counts on.
                Assert.Equal(5, Stats.Get("kills"));
                Assert.False(Play.Has("stats.json.broken"));
            }
        }

        [Fact]
        public void ACounterEarnsEveryGoalItPassesOnceAndMaxOnlyRaises()
        {
            Play.Fresh();
            Stats.Load();
            // Adding zero writes no file.
            Stats.Add("kills", 0);
            Assert.False(Play.Has("stats.json"));
            // 300 kills passes three goals in one step, and each is earned; deathangel's goal is
            // not reached.
            Stats.Add("kills", 300);
            Assert.True(Stats.Earned("firstblood") && Stats.Earned("cleaner") && Stats.Earned("butcher"));
            Assert.False(Stats.Earned("deathangel"));
            Assert.Equal(3, Stats.EarnedCount);
            Assert.Contains("\"Key\": \"butcher\"", Play.File("stats.json"));
            // One more kill earns nothing new: goals already passed count once.
            Stats.Add("kills");
            Assert.Equal(3, Stats.EarnedCount);
            Stats.Max("hours", 12);
            Stats.Max("hours", 4);
            // Max keeps the higher of the stored and given values, so 4 after 12 leaves 12, and 12
            // hours earns local.
            Assert.Equal(12, Stats.Get("hours"));
            Assert.True(Stats.Earned("local"));
            Stats.Reset();
            Assert.Equal(0, Stats.EarnedCount);
            // Reset clears every earned achievement and deletes stats.json.
            Assert.False(Play.Has("stats.json"));
        }

        [Fact]
        public void TheLanguageChoiceWinsOverTheGamesAndAutoFollowsIt()
        {
            Language game = Game.Language;
            try
            {
                Game.Language = Language.Russian;
                // With auto the game's language decides, with "en" or "ru" the choice wins. An
                // unknown key comes back as itself.
                Loc.Choice = "auto"; Loc.Refresh();
                Assert.Equal("Язык мода", Loc.T("set.lang"));
                Loc.Choice = "en"; Loc.Refresh();
                Assert.Equal("Mod language", Loc.T("set.lang"));
                Game.Language = Language.English;
                Loc.Choice = "ru"; Loc.Refresh();
                Assert.True(Loc.IsRussian);
                Loc.Choice = "auto"; Loc.Refresh();
                Assert.False(Loc.IsRussian);
                Assert.Equal("no.such.key", Loc.T("no.such.key"));
            }
            finally { Game.Language = game; Loc.Choice = "auto"; Loc.Refresh(); }
        }

        [Fact]
        public void EachChordWithRightBumperGivesItsKeyAndNoneWithoutIt()
        {
            StandIn.Reset();
            (int button, Keys key)[] chords = { (187, Keys.F5), (188, Keys.I), (189, Keys.G), (190, Keys.K), (203, Keys.J), (202, Keys.Tab), (204, Keys.H) };
            foreach (var c in chords)
            {
                StandIn.ControlsJustPressed.Clear();
                StandIn.ControlsDisabled.Clear();
                StandIn.ControlsJustPressed.Add(c.button);
                StandIn.ControlsHeld.Remove(Pad.RB);
                // Without the bumper held, no button gives a key.
                Assert.Equal(Keys.None, Pad.Combo(Keys.F5, Keys.I, Keys.G, Keys.K, Keys.J));
                StandIn.ControlsHeld.Add(Pad.RB);
                Assert.Equal(c.key, Pad.Combo(Keys.F5, Keys.I, Keys.G, Keys.K, Keys.J));
                // While the bumper is down the game's own actions on those buttons are off.
                Assert.Contains(51, StandIn.ControlsDisabled);
            }
            // With F5 as the menu key, Spec and Words describe it as the pad chord, while a key
            // that is not the menu key stays as it is.
            Pad.MenuKey = "F5";
            Assert.Equal("RB+DOWN", Pad.Spec("F5"));
            Assert.Equal("RB + Down", Pad.Words("F5"));
            Assert.Equal("F3", Pad.Spec("F3"));
            Pad.MenuKey = "F3";
            // Resets the controls and the menu key so later tests start from F3.
            StandIn.Reset();
        }

        [Fact]
        public void BackGoesUpOneLevelAndClosesFromHomeOrADirectInventory()
        {
            using (var play = new Play())
            {
                play.Do("key F3", "frames 10");
                Click(play, "Gang War");
                play.Do("frames 1");
                Click(play, "Settings");
                play.Do("frames 1");
                Assert.Contains("GANG WAR MODE AND BALANCE", play.Screen);
                play.Do("key Back", "frames 1");
                // Back from Gang War settings goes up one level, to the section list.
                Assert.Contains("CHOOSE A SECTION", play.Screen);
                play.Do("key Escape", "frames 1");
                Click(play, "Other");
                play.Do("frames 1");
                Click(play, "GTA Online");
                play.Do("frames 1", "key Escape", "frames 1");
                // Escape from GTA Online goes back to the Other page, not to Home.
                Assert.Contains("EXTRA MODES AND WORLD SETTINGS", play.Screen);
                // A pending reset dialog takes the first Back and the menu stays on Home.
                play.Do("key Escape", "frames 1", "click 1418 835", "frames 1", "key Escape", "frames 1");
                Assert.DoesNotContain("Reset mod progress?", play.Screen);
                Assert.Contains("MAIN MENU", play.Screen);
                // Down from the top row reaches the Settings tile; Up goes back to the first row.
                play.Do("key Down Return", "frames 1");
                // Down from the top row selects Settings; Down, Up, Right then returns to the row
                // above and selects Inventory.
                Assert.Contains("LANGUAGE, KEYS, DEBUG AND MOD-WIDE BALANCE", play.Screen);
                play.Do("key Escape", "key Down Up Right Return", "frames 1");
                Assert.Contains("ITEMS: 0", play.Screen);
                play.Do("key Escape", "frames 30");
                Assert.Contains("MAIN MENU", play.Screen);
                play.Do("key Escape", "frames 30", "key I", "frames 1", "key Escape", "frames 30");
                Assert.DoesNotContain("ITEMS:", play.Screen);
                Assert.DoesNotContain("MAIN MENU", play.Screen);
            }
        }
    }
}

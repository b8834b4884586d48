/*
 * Exercises toasts, tutorial progress and text entry through static UI state. StandIn.Drawn
 * collects what the draw calls produce, and Ui.Ui.Time sets the clock. Each test resets the state
 * it reads before acting, because that state carries over between tests.
 */
using System.Linq;
using System.Windows.Forms;
using GTA;
using StreetsOfLS.Core;
using StreetsOfLS.Gangs;
using StreetsOfLS.Ui;
using Xunit;

namespace StreetsOfLS.Tests
{
    public class UiTests
    {
        // The texts the toasts draw at this time, top to bottom.
        static string[] Toasts(float time)
        {
            Ui.Ui.Time = time;
            StandIn.Drawn.Clear();
            Toast.Draw();
            // Item3 of each recorded draw is its text.
            return StandIn.Drawn.Select(d => d.Item3).ToArray();
        }

        [Fact]
        public void ToastsStackAKeyTakesTheOldOnesPlaceAndEachGoesInItsTime()
        {
            StandIn.Reset();
            Toast.Clear();
            Ui.Ui.Time = 100f;
            Toast.Show("Zone", "Grove Street", Theme.Accent, null, "zone");
            Toast.Show("Cash", "+$500", Theme.Accent);
            Ui.Ui.Time = 104f;
            Toast.Show("Zone", "Davis", Theme.Accent, "your turf", "zone");
            // Showing the zone key again at 104 replaces the old zone toast and restarts its
            // clock. Titles come out upper-cased, with the optional subtitle drawn after the body.
            Assert.Equal(new[] { "ZONE", "Davis", "your turf", "CASH", "+$500" }, Toasts(104f));
            // The cash toast is older, so it goes first.
            Assert.Equal(new[] { "ZONE", "Davis", "your turf" }, Toasts(107f));
            // The zone toast is 3 seconds old at 107 and 7 at 111. The cash toast is 4 at 104 and
            // 7 at 107. So a toast lasts more than 4 and under 7 seconds.
            Assert.Empty(Toasts(111f));
        }

        [Fact]
        public void ATutorialStepStaysUntilThePlayerDoesWhatItAsks()
        {
            Play.Fresh();
            var gw = new GangWar();
            gw.Init();
            Settings s = gw.S;
            StandIn.Drawn.Clear();
            Tutorial.Draw(gw);
            Assert.Contains(StandIn.Drawn, d => d.Item3 == Loc.T("tut.0").Replace("{menu}", "F3"));

            // Step 0 moves only on a true argument. Step 1 waits for the war to be enabled.
            Tutorial.Tick(gw, false);
            Assert.Equal(0, s.TutorialStep);
            Tutorial.Tick(gw, true);
            Assert.Equal(1, s.TutorialStep);
            Tutorial.Tick(gw, true);
            Assert.Equal(1, s.TutorialStep);
            gw.SetEnabled(true);
            Tutorial.Tick(gw, false);
            Assert.Equal(2, s.TutorialStep);

            // A neutral district taken before the step came up doesn't count.
            s.TutorialStep = 5;
            // At step 5, only the second neutral capture moves it to 6.
            Stats.Add("neutral");
            Tutorial.Tick(gw, false);
            Assert.Equal(5, s.TutorialStep);
            Stats.Add("neutral");
            Tutorial.Tick(gw, false);
            Assert.Equal(6, s.TutorialStep);

            s.TutorialStep = 7;
            Tutorial.Saw("politics");
            Tutorial.Tick(gw, true);
            // Step 7 needs traders seen. Step 8 needs politics seen after that, so the earlier
            // sighting doesn't count. Passing 8 ends the tutorial.
            Assert.Equal(7, s.TutorialStep);
            Tutorial.Saw("traders");
            Tutorial.Tick(gw, true);
            Tutorial.Saw("politics");
            Tutorial.Tick(gw, true);
            Assert.Equal(9, s.TutorialStep);
            Assert.True(s.TutorialOff);
        }

        [Fact]
        public void KeysTypeInTheLayoutThatTheSwitchChordPicks()
        {
            // Starts in the Latin layout.
            if (TextInput.TypesRussian) TextInput.Toggle();
            Ui.Ui.EditingId = "name";
            Ui.Ui.EditBuffer.Clear();
            Keys[] typed = {
                Keys.H, Keys.I | Keys.Shift, Keys.D3 | Keys.Shift, Keys.Menu | Keys.Alt, Keys.ShiftKey | Keys.Shift,
                Keys.Menu | Keys.Alt | Keys.Shift, Keys.H, Keys.I | Keys.Shift, Keys.D3 | Keys.Shift, Keys.Oemcomma,
                Keys.ShiftKey | Keys.Shift | Keys.Control, Keys.Oemcomma, Keys.F5,
            };
            foreach (Keys k in typed) Ui.Ui.FeedEdit(new KeyEventArgs(k));
            Ui.Ui.EditingId = null;
            // Alt then Shift switches to Russian, so H, Shift+I, Shift+3 and comma give р, Ш, №
            // and б. Ctrl+Shift switches back, and F5 types nothing.
            Assert.Equal("hI#рШ№б,", Ui.Ui.EditBuffer.ToString());
            Assert.False(TextInput.TypesRussian);
        }
    }
}

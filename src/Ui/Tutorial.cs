using System;
using GTA.Native;
using StreetsOfLS.Core;
using StreetsOfLS.Gangs;

namespace StreetsOfLS.Ui
{
    /// <summary>
    /// The first-time walk-through: one step at a time (tut.0 to tut.8), each shown at the top of
    /// the screen until the player does what it asks. Settings.TutorialStep keeps the place and
    /// TutorialOff switches it off; finishing the last step switches it off too.
    /// </summary>
    public static class Tutorial
    {
        const int Steps = 9;
        const float W = 640;

        // The page the menu drew last frame, for the steps that ask to look at one.
        static string seen;
        // Steps that wait for something to happen count from where their counter stood when the
        // step came up, so what was done before it doesn't pass it.
        static int markStep = -1;
        static long mark;

        /// <summary>The menu drew the page of this topic.</summary>
        public static void Saw(string topic) { seen = topic; }

        public static void Tick(GangWar gw, bool menuOpen)
        {
            Settings s = gw.S;
            string saw = seen;
            seen = null;
            if (s.TutorialOff || s.TutorialStep >= Steps) return;
            if (markStep != s.TutorialStep) { markStep = s.TutorialStep; mark = Counter(s.TutorialStep); }

            bool done;
            switch (s.TutorialStep)
            {
                case 0: done = menuOpen; break;
                case 1: done = gw.Enabled; break;
                case 2: done = !string.IsNullOrEmpty(s.MyGangId); break;
                case 3: done = !string.IsNullOrEmpty(s.MyGangId) && gw.CurrentZone?.Gang == s.MyGangId; break;
                case 4: done = gw.Ai.CompanionCount > 0; break;
                case 5: done = Counter(5) > mark; break;
                case 6: done = gw.Missions.Active != null || Counter(6) > mark; break;
                case 7: done = saw == "traders"; break;
                default: done = saw == "politics"; break;
            }
            if (!done) return;

            s.TutorialStep++;
            if (s.TutorialStep >= Steps)
            {
                s.TutorialOff = true;
                Toast.Show(Loc.T("tut.title"), Loc.T("tut.done"), Theme.Accent, Loc.T("tut.done.note"), "tutorial");
            }
            gw.SaveSettings();
        }

        // Step 5 waits for a neutral district taken, step 6 for a gang capability used.
        static long Counter(int step)
            => step == 5 ? Stats.Get("neutral") : step == 6 ? Stats.Get("powers") : 0;

        public static void Draw(GangWar gw)
        {
            Settings s = gw.S;
            if (s.TutorialOff || s.TutorialStep >= Steps) return;
            // Nothing over the pause menu.
            if (Function.Call<bool>(Hash.IS_PAUSE_MENU_ACTIVE)) return;

            string text = Loc.T("tut." + s.TutorialStep)
                .Replace("{menu}", Pad.Show(s.MenuKey)).Replace("{inv}", Pad.Show(s.InventoryKey));
            float x = (Gfx.VW - W) / 2, y = 40;
            float body = Gfx.Wrap(text, W - 36, 0.34f).Count * Gfx.LineAdvance(0.34f);
            float h = 40 + body + 34;
            Gfx.Rect(x, y, W, h, Theme.Panel.WithAlpha(215));
            Gfx.Rect(x, y, 4, h, Theme.Accent);
            Gfx.Text(Loc.T("tut.title").ToUpperInvariant(), x + 18, y + 10, 0.26f, Theme.Muted);
            Gfx.Text($"{s.TutorialStep + 1} / {Steps}", x + W - 18, y + 10, 0.26f, Theme.Muted, Align.Right);
            Gfx.Paragraph(text, x + 18, y + 36, W - 36, 0.34f, Theme.Text);
            Gfx.Text(Loc.T("tut.off"), x + 18, y + h - 28, 0.24f, Theme.Dim);
        }
    }
}

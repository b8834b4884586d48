using System;
using System.Collections.Generic;
using GTA.Native;

namespace StreetsOfLS.Ui
{
    /// <summary>
    /// Short notices stacked down the left edge, oldest at the top: a title, the text in the
    /// toast's colour and an optional further line. Each shows for a few seconds.
    /// </summary>
    public static class Toast
    {
        const float Life = 6f;
        const int Max = 5;
        const float W = 420;

        class Entry { public string Title, Text, Line, Key; public Col Color; public float At; }
        static readonly List<Entry> entries = new List<Entry>();

        /// <param name="color">Theme.Accent when left out.</param>
        /// <param name="line">A further line under the text, in the text colour.</param>
        /// <param name="key">
        /// A key for what the toast is about: a new toast with the key of one still shown takes
        /// its place in the stack instead of stacking under it. Null always stacks.
        /// </param>
        public static void Show(string title, string text, Col? color = null, string line = null, string key = null)
        {
            entries.RemoveAll(e => Ui.Time - e.At > Life);
            var toast = new Entry { Title = title, Text = text, Line = line, Key = key, Color = color ?? Theme.Accent, At = Ui.Time };
            int i = key == null ? -1 : entries.FindIndex(e => e.Key == key);
            if (i >= 0) { entries[i] = toast; return; }
            entries.Add(toast);
            // Past Max the oldest goes.
            if (entries.Count > Max) entries.RemoveAt(0);
        }

        public static void Clear() => entries.Clear();

        public static void Draw()
        {
            entries.RemoveAll(e => Ui.Time - e.At > Life);
            // Nothing over the pause menu.
            if (Function.Call<bool>(Hash.IS_PAUSE_MENU_ACTIVE)) return;
            float x = 40, y = 200;
            foreach (Entry e in entries)
            {
                // Fades in over the first 0.2 s and out over the last 0.6 s.
                float age = Ui.Time - e.At;
                float a = Math.Min(1f, Math.Min(age / 0.2f, (Life - age) / 0.6f));
                bool line = !string.IsNullOrEmpty(e.Line);
                float h = line ? 96 : 70;
                Gfx.Rect(x, y, W, h, Theme.Panel.Fade(a));
                Gfx.Rect(x, y, 4, h, e.Color.Fade(a));
                Gfx.Text(e.Title?.ToUpperInvariant(), x + 18, y + 10, 0.26f, Theme.Muted.Fade(a));
                Gfx.Text(Gfx.Fit(e.Text, W - 36, 0.4f), x + 18, y + 30, 0.4f, e.Color.Fade(a));
                if (line) Gfx.Text(Gfx.Fit(e.Line, W - 36, 0.26f), x + 18, y + h - 28, 0.26f, Theme.Text.Fade(a));
                y += h + 8;
            }
        }
    }
}

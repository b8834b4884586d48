using System;
using System.IO;
using GTA;
using GTA.Math;
using GTA.Native;
using StreetsOfLS.Core;
using StreetsOfLS.Ui;

namespace StreetsOfLS.Items
{
    /// <summary>
    /// Hold a guitar and play it. The player does not hear a backing track: the
    /// audio here is the strumming a player controls, one sound per chord and
    /// strum direction.
    ///
    /// The wheel: move the right stick to point at a chord, then attack/aim to
    /// strum down/up. Strums are their own sounds, so they chain over each other
    /// instead of cutting off.
    /// </summary>
    public class GuitarPlayer
    {
        static readonly string[] Chords = {"C", "G", "Am", "Em", "F", "D", "Dm", "E"};
        static readonly string Dir = Storage.PathOf(Path.Combine("sounds", "guitar"));

        readonly Random rnd = new Random();
        int selected;
        Vector2 stick;
        bool loaded;
        /// <summary>
        /// This starts far enough in the past that no flash shows before the first strum.
        /// </summary>
        float strumAt = -10f;
        bool strumUp;

        public bool Active { get; private set; }

        // while playing we stop the game reacting to controls: no aiming, no
        // firing, no driving off with the guitar. attack/aim/look/steer/throttle.
        static readonly int[] Blocked =
        {
            1, 2, 24, 25, 37, 44, 140, 141, 142, 143, 257, 263, 264,
            14, 15, 16, 17, 157, 158, 159, 160, 161, 162, 163, 164, 165,
        };

        public void Tick(bool playing)
        {
            if (!playing)
            {
                if (Active) { Active = false; Unload(); }
                return;
            }

            if (!Active)
            {
                Active = true;
                stick = Vector2.Zero;
                Load();
            }

            // Disabling lasts one frame, so it is repeated on every tick while playing.
            foreach (int c in Blocked)
                Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, c, true);

            // The disabled-control getters are used because the normal ones read nothing for the
            // controls just disabled.
            float sx = Function.Call<float>(Hash.GET_DISABLED_CONTROL_NORMAL, 0, 1);
            float sy = Function.Call<float>(Hash.GET_DISABLED_CONTROL_NORMAL, 0, 2);
            // Look deltas accumulate into a virtual stick, clamped to the unit circle, so mouse
            // and pad both steer it.
            stick += new Vector2(sx, sy) * 0.6f;
            if (stick.Length() > 1f) stick = stick.Normalized;

            // Below 0.55 from the centre the selection holds, so small drift doesn't change the
            // chord.
            if (stick.Length() > 0.55f)
            {
                // 8 chords around the wheel, starting at the top
                double ang = Math.Atan2(stick.Y, stick.X) * 180.0 / Math.PI + 90.0;
                // Up (y = -1) gives 0°, which maps to index 0. Example: an angle of -67° rounds to
                // -1, which wraps to 7. The range is (-90°, 270°], so the result is always 0 to 7.
                int chord = ((int)Math.Round(ang / 45.0) % 8 + 8) % 8;
                if (chord != selected)
                {
                    selected = chord;
                    Gfx.Sound("NAV_LEFT_RIGHT", "HUD_FRONTEND_DEFAULT_SOUNDSET");
                }
            }

            // strum: attack strums down, aim strums up
            if (Function.Call<bool>(Hash.IS_DISABLED_CONTROL_JUST_PRESSED, 0, 24)) Strum(false);
            // Each strum uses just-pressed, so holding a button strums once.
            if (Function.Call<bool>(Hash.IS_DISABLED_CONTROL_JUST_PRESSED, 0, 25)) Strum(true);
        }

        /// <summary>Pick a chord by index, without the stick.</summary>
        public void SelectChord(int index)
        {
            if (index < 0 || index >= Chords.Length) return;
            // The stick is reset so the accumulated direction doesn't override the chord picked
            // here.
            selected = index; stick = Vector2.Zero;
        }

        void Strum(bool up)
        {
            Stats.Add("chords");
            string alias = Alias(selected, up);
            // Next's upper bound is exclusive, so the volume lands between 780 and 999.
            int vol = rnd.Next(780, 1000);   // random jitter so two hits never sound identical
            Audio.Send(string.Format("setaudio {0} volume to {1}", alias, vol));
            // A repeat of the same chord and direction restarts its alias from the start.
            // Different aliases overlap.
            Audio.Send("play " + alias + " from 0");
            strumAt = Ui.Ui.Time; strumUp = up;
        }

        static string Alias(int chord, bool up) { return "sol_gtr_" + chord + "_" + (up ? "u" : "d"); }

        void Load()
        {
            if (loaded) return;
            int found = 0;
            for (int c = 0; c < Chords.Length; c++)
                foreach (bool up in new[] { false, true })
                {
                    string file = Path.Combine(Dir, Chords[c] + "_" + (up ? "up" : "down") + ".wav");
                    if (!File.Exists(file)) continue;
                    // close first: re-declaring an open alias can fail in mciSendString
                    Audio.Send("close " + Alias(c, up));
                    Audio.Send("open \"" + file + "\" type mpegvideo alias " + Alias(c, up));
                    found++;
                }
            // This is set even when no files were found. Unload clears it, so files are looked for
            // again the next time playing starts.
            loaded = true;
            if (found == 0) Log.Write("Guitar: no strum sounds in " + Dir + " (run tools/make_guitar.py).");
        }

        void Unload()
        {
            if (!loaded) return;
            // All 16 aliases are closed, including any that were never opened.
            for (int c = 0; c < Chords.Length; c++)
                foreach (bool up in new[] { false, true })
                    Audio.Send("close " + Alias(c, up));
            loaded = false;
        }

        public void Shutdown() { Active = false; Unload(); }

        public void DrawHud()
        {
            if (!Active) return;
            float cx = Gfx.VW / 2f, cy = 830f;
            float r = 118f;

            // The flash fades from 1 at the strum to 0 after 0.35 s. Example: 0.1 s later it is
            // about 0.71.
            float flash = Math.Max(0f, 1f - (Ui.Ui.Time - strumAt) / 0.35f);

            // chord wheel
            for (int i = 0; i < Chords.Length; i++)
            {
                // index 0 at the top, going clockwise, matching the stick mapping
                double ang = (i * 45.0 - 90.0) * Math.PI / 180.0;
                // The horizontal radius is 1.35 times the vertical one (159 against 118), which
                // draws a wide ellipse.
                float x = cx + (float)Math.Cos(ang) * r * 1.35f;
                float y = cy + (float)Math.Sin(ang) * r;
                bool on = i == selected;
                float w = on ? 78f : 66f, h = on ? 46f : 40f;
                Gfx.Rect(x - w / 2, y - h / 2, w, h, on ? Theme.Accent.WithAlpha(230) : Theme.Panel.WithAlpha(200));
                Gfx.Frame(x - w / 2, y - h / 2, w, h, 1f, on ? Theme.Text : Theme.Border);
                Gfx.TextMid(Chords[i], x, y - 2f, on ? 0.46f : 0.38f, Theme.Text, Align.Center);
                Gfx.Text((i + 1).ToString(), x - w / 2 + 5f, y - h / 2 + 2f, 0.20f, on ? Theme.Text : Theme.Dim);
            }

            // the big current chord in the middle, flashing on a strum
            Gfx.Rect(cx - 62f, cy - 46f, 124f, 92f, Theme.Panel.WithAlpha(220));
            Gfx.Frame(cx - 62f, cy - 46f, 124f, 92f, 2f, Col.Lerp(Theme.Border, Theme.Accent, flash));
            Gfx.TextMid(Chords[selected], cx, cy - 6f, 0.9f, Theme.Text, Align.Center, 4);
            if (flash > 0f)
                Gfx.TextMid(strumUp ? Loc.T("gtr.up") : Loc.T("gtr.down"), cx, cy + 30f, 0.26f,
                    Theme.Accent.WithAlpha((int)(255 * flash)), Align.Center);
            Gfx.Text(Loc.T("gtr.hint"), cx, cy + r + 44f, 0.28f, Theme.Text.WithAlpha(210), Align.Center, 0, true);
        }
    }
}

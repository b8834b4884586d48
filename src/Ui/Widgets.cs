using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using GTA;
using GTA.Native;
using GTA.UI;
using StreetsOfLS.Core;

namespace StreetsOfLS.Ui
{
    /// <summary>One colour for the whole mod.</summary>
    public struct Col
    {
        public byte R, G, B, A;
        public Col(int r, int g, int b, int a = 255)
        {
            // Casting to byte keeps the low 8 bits, so 256 becomes 0. Lerp and Fade clamp their
            // factor so their results stay in range.
            R = (byte)r; G = (byte)g; B = (byte)b; A = (byte)a;
        }
        /// <summary>
        /// 0xRRGGBB, for example 0xFF8000 gives 255, 128, 0.
        /// </summary>
        public static Col Rgb(int rgb, int a = 255) => new Col((rgb >> 16) & 255, (rgb >> 8) & 255, rgb & 255, a);
        public Col WithAlpha(int a) => new Col(R, G, B, a);
        public Col Fade(float k) => new Col(R, G, B, (int)(A * Math.Max(0f, Math.Min(1f, k))));

        public static Col Lerp(Col a, Col b, float t)
        {
            t = Math.Max(0f, Math.Min(1f, t));
            return new Col((int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t),
                           (int)(a.B + (b.B - a.B) * t), (int)(a.A + (b.A - a.A) * t));
        }
    }

    /// <summary>
    /// Immediate-mode drawing. Sizes are authored in a fixed pixel space with the
    /// height locked at VH, so the menu holds its proportions at any resolution.
    /// </summary>
    public static class Gfx
    {
        public const float VH = 1080f;
        public static float VW { get; private set; } = 1920f;
        /// <summary>
        /// This multiplies every alpha drawn through Gfx and Icons.
        /// </summary>
        public static float Opacity = 1f;

        public const int FontBody = 0;
        public const int FontTitle = 4;

        public static bool HudHidden;

        /// <summary>
        /// Updates the virtual width from the current aspect ratio and sets the script
        /// draw order for this frame.
        /// </summary>
        public static void BeginFrame()
        {
            // The width follows from the aspect ratio; the height stays at 1080.
            float ar = Function.Call<float>(Hash.GET_ASPECT_RATIO, false);
            // Implausible readings fall back to 16:9, giving VW = 1920.
            if (ar < 1f || ar > 5f)
                ar = 16f / 9f;
            // At 21:9 (about 2.333), VW is about 2520.
            VW = VH * ar;
            Function.Call((Hash)0x61BB1D9B3A95D802, 7);
        }

        public static void Rect(float x, float y, float w, float h, Col c)
        {
            // This also drops the side strips of a Frame whose height is at most 2t.
            if (w <= 0 || h <= 0) return;
            // The native takes a centre and a size as screen fractions. At VW 1920, x=0 and w=1920
            // give centre 0.5 and width 1.
            Function.Call(Hash.DRAW_RECT,
                (x + w / 2) / VW, (y + h / 2) / VH, w / VW, h / VH,
                c.R, c.G, c.B, (int)(c.A * Opacity), false);
        }

        /// <summary>1px-style frame drawn as four strips.</summary>
        public static void Frame(float x, float y, float w, float h, float t, Col c)
        {
            Rect(x, y, w, t, c);
            Rect(x, y + h - t, w, t, c);
            // The side strips are shortened by 2t so the corners are not drawn twice, which would
            // darken them when c is translucent.
            Rect(x, y + t, t, h - 2 * t, c);
            Rect(x + w - t, y + t, t, h - 2 * t, c);
        }

        public static float LineHeight(float scale, int font = FontBody)
            => Function.Call<float>(Hash.GET_RENDERED_CHARACTER_HEIGHT, scale, font) * VH;

        /// <summary>
        /// While set, text that overlaps this rect is skipped. Only Text goes through this;
        /// rects, sprites and borders are decided by the caller.
        /// </summary>
        static bool maskOn;
        static float maskX, maskY, maskW, maskH;

        /// <summary>While set, Text ignores the mask.</summary>
        public static bool MaskBypass;

        /// <summary>
        /// There is one mask; a new call replaces the previous one.
        /// </summary>
        public static void SetMask(float x, float y, float w, float h) { maskOn = true; maskX = x; maskY = y; maskW = w; maskH = h; }
        public static void ClearMask() => maskOn = false;

        static bool Masked(string s, float x, float y, float scale, Align align, int font)
        {
            if (!maskOn || MaskBypass) return false;

            // The line height is inflated so glyphs that overshoot it still count.
            float band = LineHeight(scale, font) * 1.4f;
            if (y > maskY + maskH || y + band < maskY) return false;

            float w = TextWidth(s, scale, font);
            float left = align == Align.Center ? x - w / 2
                : align == Align.Right ? x - w : x;
            // Any horizontal overlap skips the whole string; text is never partly clipped.
            return left < maskX + maskW && left + w > maskX;
        }

        /// <param name="wrapRight">Right edge for wrapping, in screen pixels. 0 sets none.</param>
        public static void Text(string s, float x, float y, float scale, Col c,
            Align align = Align.Left, int font = FontBody, bool shadow = false, float wrapRight = 0f)
        {
            if (string.IsNullOrEmpty(s)) return;
            if (Masked(s, x, y, scale, align, font)) return;

            Function.Call(Hash.SET_TEXT_FONT, font);
            Function.Call(Hash.SET_TEXT_SCALE, scale, scale);
            Function.Call(Hash.SET_TEXT_COLOUR, c.R, c.G, c.B, (int)(c.A * Opacity));
            if (shadow) Function.Call(Hash.SET_TEXT_DROP_SHADOW);

            switch (align)
            {
                case Align.Center: Function.Call(Hash.SET_TEXT_JUSTIFICATION, 0); break;
                case Align.Right:
                    Function.Call(Hash.SET_TEXT_JUSTIFICATION, 2);
                    // With right alignment, x is the right edge the text ends at.
                    Function.Call(Hash.SET_TEXT_WRAP, 0f, x / VW);
                    break;
                default:
                    Function.Call(Hash.SET_TEXT_JUSTIFICATION, 1);
                    if (wrapRight > 0f) Function.Call(Hash.SET_TEXT_WRAP, x / VW, wrapRight / VW);
                    break;
            }

            Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, LabelFor(s));
            AddLongString(s);
            // Right-justification needs a wrap start of 0 to work.
            Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT,
                align == Align.Right ? 0f : x / VW, y / VH, 0);
        }

        public static void TextMid(string s, float x, float cy, float scale, Col c,
            Align align = Align.Left, int font = FontBody, bool shadow = false)
        {
            float lh = LineHeight(scale, font);
            // cy is the visual centre; the text top is placed 0.62 line heights above it.
            Text(s, x, cy - lh * 0.62f, scale, c, align, font, shadow);
        }

        public static float TextWidth(string s, float scale, int font = FontBody)
        {
            if (string.IsNullOrEmpty(s)) return 0f;
            Function.Call((Hash)0x54CE8AC98E120CAB, LabelFor(s));
            AddLongString(s);
            Function.Call(Hash.SET_TEXT_FONT, font);
            Function.Call(Hash.SET_TEXT_SCALE, scale, scale);
            // The result is a fraction of screen width, so it is scaled to the authored width.
            return Function.Call<float>((Hash)0x85F061DA64ED2F67, true) * VW;
        }

        /// <summary>Vertical advance to the next line of wrapped text.</summary>
        public static float LineAdvance(float scale, int font = FontBody)
            => scale * (font == FontTitle ? 66f : 71f);

        /// <summary>
        /// Word-wraps at real glyph widths, since the fonts are not monospaced.
        /// </summary>
        public static List<string> Wrap(string s, float maxWidth, float scale, int font = FontBody)
        {
            var lines = new List<string>();
            if (string.IsNullOrEmpty(s)) return lines;

            string line = "";
            foreach (string word in s.Split(' '))
            {
                string trial = line.Length == 0 ? word : line + " " + word;
                // The first word of a line is always taken, so a single word wider than maxWidth
                // still gets its own overflowing line.
                if (line.Length > 0 && TextWidth(trial, scale, font) > maxWidth)
                { lines.Add(line); line = word; }
                else
                    line = trial;
            }
            if (line.Length > 0) lines.Add(line);
            return lines;
        }

        /// <summary>One wrapped, left-aligned block. Returns the height it used.</summary>
        public static float Paragraph(string s, float x, float y, float maxWidth, float scale,
            Col c, int font = FontBody)
        {
            var lines = Wrap(s, maxWidth, scale, font);
            float adv = LineAdvance(scale, font);
            for (int i = 0; i < lines.Count; i++)
                Text(lines[i], x, y + i * adv, scale, c, Align.Left, font);
            // An empty string wraps to no lines, so this returns 0.
            return lines.Count * adv;
        }

        /// <summary>Ellipsises to a pixel width.</summary>
        public static string Fit(string s, float maxWidth, float scale, int font = FontBody)
        {
            if (string.IsNullOrEmpty(s) || TextWidth(s, scale, font) <= maxWidth)
                return s;
            // Each step costs one measurement. If nothing fits, "..." is returned even if it is
            // itself wider. A null or empty input comes back unchanged.
            for (int len = s.Length - 1; len > 0; len--)
            {
                string cut = s.Substring(0, len) + "...";
                if (TextWidth(cut, scale, font) <= maxWidth) return cut;
            }
            return "...";
        }

        // Strings longer than one component use the label that takes several.
        static string LabelFor(string s)
            => System.Text.Encoding.UTF8.GetByteCount(s) > 96 ? "CELL_EMAIL_BCON" : "STRING";

        // The measure and the draw must walk the string in identical chunks, or the pair
        // disagree about a short line.
        static void AddLongString(string s)
        {
            // '~' starts a formatting token in game text.
            s = s.Replace('~', '-');

            int i = 0;
            while (i < s.Length)
            {
                int n = 0, bytes = 0;
                while (i + n < s.Length)
                {
                    int b = System.Text.Encoding.UTF8.GetByteCount(s.Substring(i + n, 1));
                    // Chunks are capped at 96 UTF-8 bytes, the same limit LabelFor uses to choose
                    // between one component and several. A character is at most 4 bytes, so each
                    // chunk takes at least one character and the outer loop always advances.
                    if (bytes + b > 96) break;
                    bytes += b;
                    n++;
                }
                Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, s.Substring(i, n));
                i += n;
            }
        }

        /// <summary>
        /// Sprite from a texture dictionary.
        /// </summary>
        public static void Sprite(string dict, string name, float x, float y, float w, float h, float alpha = 1f)
        {
            Function.Call(Hash.DRAW_SPRITE, dict, name,
                (x + w / 2) / VW, (y + h / 2) / VH, w / VW, h / VH, 0f,
                255, 255, 255, (int)(255 * alpha * Opacity), false);
        }

        public static void Sound(string name, string set = "HUD_FRONTEND_DEFAULT_SOUNDSET")
        {
            Function.Call(Hash.PLAY_SOUND_FRONTEND, -1, name, set, true);
        }
    }

    /// <summary>
    /// Item and perk art, drawn as a custom sprite loaded from a file so the files can be
    /// replaced without rebuilding anything.
    /// </summary>
    public static class Icons
    {
        static readonly Dictionary<string, CustomSprite> sprites = new Dictionary<string, CustomSprite>();
        static readonly HashSet<string> missing = new HashSet<string>();
        static readonly string Dir = Storage.PathOf("icons");

        public static bool Draw(string id, float x, float y, float size, float alpha = 1f)
            => Draw(id, x, y, size, size, alpha);

        public static bool Draw(string id, float x, float y, float w, float h, float alpha = 1f)
        {
            // A missing file is remembered, so File.Exists runs once per id. The set is never
            // cleared, so an icon added later is not picked up until the scripts reload.
            if (missing.Contains(id)) return false;

            CustomSprite sp;
            if (!sprites.TryGetValue(id, out sp))
            {
                string path = Path.Combine(Dir, id + ".png");
                if (!File.Exists(path)) { missing.Add(id); return false; }
                sp = new CustomSprite(path, new SizeF(1f, 1f), new PointF(0f, 0f));
                sprites[id] = sp;
            }

            // x,y is the top-left corner in the authored space; the sprite's reference
            // coordinate is 1280x720.
            float K = 1280f / 1920f;
            sp.Position = new PointF(x * K, y * K);
            sp.Size = new SizeF(w * K, h * K);
            // Color.FromArgb throws outside 0-255, and alpha times Opacity is not bounded by
            // callers.
            sp.Color = Color.FromArgb(Math.Max(0, Math.Min(255, (int)(255f * alpha * Gfx.Opacity))), 255, 255, 255);
            sp.ScaledDraw();
            return true;
        }
    }

    /// <summary>
    /// Stack of recent pickups: "Name xN", newest at the bottom, fading after a few
    /// seconds. Drawn bottom-centre.
    /// </summary>
    public static class PickupLog
    {
        const float Life = 4f;

        class Entry { public StreetsOfLS.Items.ItemDef Item; public int Count; public float At; }
        static readonly List<Entry> entries = new List<Entry>();

        public static void Add(StreetsOfLS.Items.ItemDef item)
        {
            Entry last = entries.Count > 0 ? entries[entries.Count - 1] : null;
            // Only the newest row merges, and only within 2 s. Merging restarts its timer. Picking
            // up A, B, A gives three rows.
            if (last != null && last.Item == item && Ui.Time - last.At < 2f)
            { last.Count++; last.At = Ui.Time; return; }

            entries.Add(new Entry { Item = item, Count = 1, At = Ui.Time });
            // At most 6 rows are kept; the oldest is dropped.
            if (entries.Count > 6) entries.RemoveAt(0);
        }

        public static void Draw()
        {
            entries.RemoveAll(e => Ui.Time - e.At > Life);
            float y = 648f;
            // Rows are drawn newest first from y = 648 and step up 50 px each. With the cap of 6,
            // the top row sits at 398.
            for (int i = entries.Count - 1; i >= 0; i--)
            {
                Entry e = entries[i];
                float age = Ui.Time - e.At;
                // Fades in over the first 0.2 s and out over the last 0.8 s. For example, age 3.6
                // gives (4 - 3.6) / 0.8 = 0.5. Expired entries were removed above, so alpha never
                // goes negative.
                float alpha = age < 0.2f ? age / 0.2f : age > Life - 0.8f ? (Life - age) / 0.8f : 1f;
                Col rc = Items.ItemCatalog.Color(e.Item.Rarity);

                string label = e.Item.Name + (e.Count > 1 ? $"  x{e.Count}" : "");
                // The 30 and 56 pad the text and leave room for the icon and the "+".
                float w = Gfx.TextWidth(label, 0.4f) + 30f + 56f;
                float h = 44f;
                float x = (Gfx.VW - w) / 2;

                Gfx.Rect(x, y, w, h, Theme.Panel.WithAlpha((int)(190 * alpha)));
                Gfx.Rect(x, y + h - 3, w, 3, rc.WithAlpha((int)(255 * alpha)));
                Gfx.TextMid("+", x + 52, y + h / 2 - 1, 0.42f, Theme.Text.WithAlpha((int)(255 * alpha)));
                Gfx.TextMid(label, x + 72, y + h / 2 - 1, 0.4f, rc.WithAlpha((int)(255 * alpha)));
                Icons.Draw(e.Item.Id, x + 8, y + 4, 36f, alpha);
                y -= h + 6;
            }
        }
    }
}

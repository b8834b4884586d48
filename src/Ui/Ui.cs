/*
 * Immediate-mode menu toolkit that redraws and re-registers every widget every frame. BeginFrame
 * reads the cursor, mouse buttons and wheel, and drains queued navigation; widgets then call Reg
 * to enter their id and box into this frame's order and rects, and call Activated to test clicks
 * or Enter. EndFrame turns any left/right press no widget consumed into a spatial focus move and
 * repairs a focus id that no longer exists. Focus, edit target, drag grab and eased animation
 * values live in static fields that persist across frames; only order and rects are rebuilt each
 * frame.
 */
using GTA;
using GTA.Native;
using StreetsOfLS.Core;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace StreetsOfLS.Ui
{
    public static class Ui
    {
        /// <summary>
        /// Text being typed into the field named by EditingId: TextField fills it from the field's
        /// value when editing starts, FeedEdit changes it, and TextField reads it back on commit.
        /// </summary>
        public static readonly StringBuilder EditBuffer = new StringBuilder();

        /// <summary>
        /// Cursor position in layout units: X is scaled by Gfx.VW and Y by 1080, matching the
        /// coordinates widgets are given.
        /// </summary>
        public static float MX, MY;
        public static bool MouseClicked, MouseHeld;
        public static int Wheel;
        public static float Time;
        /// <summary>
        /// Id that receives Enter and left/right; Reg sets it on real mouse movement, MoveDir and
        /// MoveFocus set it from navigation, EndFrame repairs it.
        /// </summary>
        public static string FocusId;
        public static bool KeyboardMoved;
        public static string EditingId;
        /// <summary>
        /// While set, Reg registers nothing, Activated and Selector report nothing and Ghost adds
        /// nothing, but widgets still draw.
        /// </summary>
        public static bool Blocked;
        public static string Tooltip;
        /// <summary>
        /// While set, queued navigation is kept rather than drained and all mouse and nav input is
        /// zeroed for the frame.
        /// </summary>
        public static bool Passive;
        /// <summary>
        /// Starting at -1 makes the first frame count as mouse movement, because any cursor reading
        /// is at least one unit away.
        /// </summary>
        private static float lastMX = -1f, lastMY = -1f;
        /// <summary>
        /// Raised by FeedEdit on Return, or by a click outside the field; TextField for the edited
        /// field consumes it and commits the buffer.
        /// </summary>
        private static bool editCommit;

        /// <summary>
        /// Id of the slider, or scrollbar key, that owns the current mouse grab; BeginFrame drops
        /// it when the button is up or a new click starts.
        /// </summary>
        private static string dragId;
        /// <summary>
        /// Set on a just-pressed event and cleared on just-released, so MouseHeld stays true
        /// between those two events.
        /// </summary>
        private static bool mouseLatch;

        /// <summary>
        /// Ids in registration order for the current frame, possibly with duplicates; Ghost ids
        /// appear here but never in rects.
        /// </summary>
        private static readonly List<string> order = new List<string>();
        /// <summary>
        /// Box of each registered id as {x, y, w, h}; a repeated id keeps its last box.
        /// </summary>
        private static readonly Dictionary<string, float[]> rects = new Dictionary<string, float[]>();
        private static readonly Queue<Nav> navQueue = new Queue<Nav>();
        /// <summary>
        /// Eased values keyed by widget id or id plus suffix; they survive across frames and are
        /// never cleared here.
        /// </summary>
        private static readonly Dictionary<string, float> anims = new Dictionary<string, float>();

        private static bool mouseMoved;
        /// <summary>
        /// Per-frame nav flags; a widget that uses left/right sets horizontalUsed so EndFrame does
        /// not also move focus, and Activated or Selector clear enter once used.
        /// </summary>
        private static bool enter, left, right;
        private static bool horizontalUsed;

        private static readonly Col PadA = new Col(96, 176, 64);
        private static readonly Col PadB = new Col(220, 70, 60);
        private static readonly Col PadX = new Col(60, 130, 230);
        private static readonly Col PadY = new Col(235, 190, 40);

        /// <summary>
        /// The high bit (0x8000) of the returned state means the key is down right now; BeginFrame
        /// uses it as one more source for MouseHeld.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vk);

        /// <summary>
        /// Events queued here take effect at the next BeginFrame, not immediately.
        /// </summary>
        public static void PushNav(Nav n) { navQueue.Enqueue(n); }

        /// <summary>
        /// Time drives the text caret blink; LastDt sets the easing step in Anim.
        /// </summary>
        public static void Tick(float dt)
        {
            Time += dt;
            LastDt = dt;
        }

        /// <summary>
        /// Used by Anim until the first Tick provides a real frame time.
        /// </summary>
        public static float LastDt = 0.016f;

        public static void BeginFrame()
        {
            Tooltip = null;
            Function.Call(Hash.SET_MOUSE_CURSOR_ACTIVE_THIS_FRAME);
            Function.Call(Hash.SET_MOUSE_CURSOR_STYLE, 1);
            MX = Function.Call<float>(Hash.GET_DISABLED_CONTROL_NORMAL, 0, 239) * Gfx.VW;
            MY = Function.Call<float>(Hash.GET_DISABLED_CONTROL_NORMAL, 0, 240) * 1080f;
            // Only movement above half a unit counts, and Reg hands focus to the hovered widget
            // only on such frames, so a resting cursor does not take focus away from keyboard
            // navigation.
            mouseMoved = Math.Abs(MX - lastMX) > 0.5f || Math.Abs(MY - lastMY) > 0.5f;
            lastMX = MX; lastMY = MY;

            MouseClicked = Function.Call<bool>(Hash.IS_DISABLED_CONTROL_JUST_PRESSED, 0, 237);
            bool held237 = Function.Call<bool>(Hash.IS_DISABLED_CONTROL_PRESSED, 0, 237);
            bool released237 = Function.Call<bool>(Hash.IS_DISABLED_CONTROL_JUST_RELEASED, 0, 237);
            bool lmb = (GetAsyncKeyState(1) & 0x8000) != 0;
            if (MouseClicked) mouseLatch = true;
            if (released237) mouseLatch = false;
            // Any one of the latch, the control's pressed state or the OS key state is enough to
            // count as held.
            MouseHeld = mouseLatch || held237 || lmb;
            // One control adds 1 and the other subtracts 1, so both in the same frame cancel to 0.
            Wheel = 0;
            if (Function.Call<bool>(Hash.IS_DISABLED_CONTROL_JUST_PRESSED, 0, 241)) Wheel++;
            if (Function.Call<bool>(Hash.IS_DISABLED_CONTROL_JUST_PRESSED, 0, 242)) Wheel--;

            // A new press or a released button ends any drag, so a slider or scrollbar must be
            // grabbed again with a fresh click.
            if (!MouseHeld || MouseClicked) dragId = null;

            // Quiet frames must still clear the axes, or a stale left/right would fire the same nav again.
            KeyboardMoved = horizontalUsed = right = left = enter = false;
            // Up/Down move focus right away, using rects still left from the previous frame
            // because they are cleared only below; Left/Right only set flags, resolved by widgets
            // or in EndFrame.
            while (!Passive && navQueue.Count > 0)
            {
                switch (navQueue.Dequeue())
                {
                    case Nav.Up: MoveDir(0, -1); break;
                    case Nav.Down: MoveDir(0, 1); break;
                    case Nav.Left: left = true; break;
                    case Nav.Right: right = true; break;
                    case Nav.Enter: enter = true; break;
                }
            }

            // Cleared after the nav loop so that loop could still see last frame's layout; this
            // frame's widgets refill them.
            order.Clear();
            rects.Clear();

            // Applied after the mouse reads, so dragId was already updated from the real button
            // state.
            if (Passive) { right = left = enter = MouseHeld = MouseClicked = false; Wheel = 0; }
        }

        public static void EndFrame()
        {
            // Runs after every widget, so a slider or selector that already took the press blocks
            // the focus move.
            if (left && !horizontalUsed) MoveDir(-1, 0);
            if (right && !horizontalUsed) MoveDir(1, 0);

            // If the focused id was not registered this frame, focus goes to the first id other
            // than "page.back", e.g. order ["page.back", "a", "b"] gives "a"; if every id is
            // "page.back", order[0] is kept.
            if (order.Count > 0 && (FocusId == null || !order.Contains(FocusId)))
            {
                FocusId = order[0];
                foreach (string id in order)
                {
                    if (id != "page.back") { FocusId = id; break; }
                }
            }
        }

        /// <summary>
        /// Leaves EditBuffer contents and animation values as they are.
        /// </summary>
        public static void ResetFocus()
        {
            FocusId = null;
            EditingId = null;
            dragId = null;
            mouseLatch = false;
            navQueue.Clear();
            right = left = enter = MouseHeld = MouseClicked = false;
        }

        /// <summary>
        /// Picks the nearest registered box in the given direction. E.g. focus (0,0,100,40) moving
        /// right: a box at (120,0,100,40) has edge gap 20 and no drift, scoring 20, while
        /// (110,60,100,40) has gap 10 and drift 60, scoring 10 + 120 = 130, so the first wins.
        /// </summary>
        private static void MoveDir(int dx, int dy)
        {
            if (order.Count == 0) return;
            float[] f;
            // With no usable focused box, vertical moves step through list order and horizontal
            // moves do nothing.
            if (FocusId == null || !rects.TryGetValue(FocusId, out f))
            {
                if (dy != 0) MoveFocus(dy);
                return;
            }
            float cx = f[0] + f[2] / 2, cy = f[1] + f[3] / 2;
            string best = null;
            float bestScore = float.MaxValue;
            foreach (string id in order)
            {
                float[] c;
                if (id == FocusId || !rects.TryGetValue(id, out c)) continue;
                float dcx = (c[0] + c[2] / 2) - cx, dcy = (c[1] + c[3] / 2) - cy;
                float along = dcx * dx + dcy * dy;
                // signed gap to the cone's edge: overlapping rects score 0
                float edge = dx > 0 ? c[0] - (f[0] + f[2]) : dx < 0 ? f[0] - (c[0] + c[2]) :
                             dy > 0 ? c[1] - (f[1] + f[3]) : f[1] - (c[1] + c[3]);
                // Skips boxes whose centres are at most 4 units ahead, or that overlap the focused
                // box by more than half its shorter side (20 for a 100x40 box).
                if (along <= 4f || edge < -Math.Min(f[2], f[3]) * 0.5f) continue;
                float across = dx != 0 ? Math.Abs(dcy) : Math.Abs(dcx);
                float score = Math.Max(0f, edge) + across * 2f; // gap first, then off-axis drift
                if (score < bestScore) { bestScore = score; best = id; }
            }
            if (best != null)
            {
                FocusId = best;
                KeyboardMoved = true;
                Gfx.Sound("NAV_UP_DOWN");
            }
            else if (dy != 0)
            {
                // Only vertical moves fall back to list order, and only when some item has no rect.
                foreach (string id in order)
                {
                    // Ghost ids are the only entries in order without a box.
                    if (!rects.ContainsKey(id)) { MoveFocus(dy); return; }
                }
            }
        }
        /// <summary>
        /// Steps through order with wrap-around, e.g. 5 items, index 0, d = -1: ((-1 % 5) + 5) % 5
        /// = 4; an unknown focus lands on index 0.
        /// </summary>
        private static void MoveFocus(int d)
        {
            if (order.Count == 0) return;
            int i = FocusId == null ? -1 : order.IndexOf(FocusId);
            i = i < 0 ? 0 : ((i + d) % order.Count + order.Count) % order.Count;
            FocusId = order[i];
            KeyboardMoved = true;
            Gfx.Sound("NAV_UP_DOWN");
        }

        public static bool Hover(float x, float y, float w, float h)
        {
            // Edges are inclusive, so a cursor exactly on the border counts as hovering.
            return MX >= x && MX <= x + w && MY >= y && MY <= y + h;
        }

        /// <summary>
        /// Width of a '+'-joined icon spec: shoulder and trigger labels are 1.5h, all others h,
        /// plus 0.75h per separator, e.g. "LB+A" at h = 24 gives 36 + 18 + 24 = 78.
        /// </summary>
        public static float PadIconsWidth(string spec, float h = 24f)
        {
            float w = 0;
            string[] parts = (spec ?? "").Split('+');
            for (int i = 0; i < parts.Length; i++) w += PadIconWidth(parts[i], h) + (i > 0 ? h * 0.75f : 0f);
            return w;
        }
        private static float PadIconWidth(string p, float h)
        {
            switch (p) { case "LB": case "RB": case "LT": case "RT": return h * 1.5f; default: return h; }
        }

        /// <summary>
        /// Draws the icons left to right with a muted "+" between them and returns the total width
        /// drawn; a null spec is treated as one empty label.
        /// </summary>
        public static float PadIcons(string spec, float x, float cy, float h = 24f)
        {
            string[] parts = (spec ?? "").Split('+');
            float start = x;
            for (int i = 0; i < parts.Length; i++)
            {
                if (i > 0) { Gfx.TextMid("+", x + h * 0.37f, cy, h / 80f, Theme.Muted); x += h * 0.75f; }
                x += PadIcon(parts[i], x, cy, h);
            }
            return x - start;
        }

        private static float PadIcon(string p, float x, float cy, float h)
        {
            // Icons are centred vertically on cy, so y is their top edge.
            float y = cy - h / 2f;
            switch (p)
            {
                case "A": case "B": case "X": case "Y":
                {
                    Col c = p == "A" ? PadA : p == "B" ? PadB : p == "X" ? PadX : PadY;
                    // Two overlapping rects, one inset horizontally and one vertically by rim,
                    // draw a square with notched corners; at h = 24 the rim is 4.32.
                    float rim = h * 0.18f;
                    Gfx.Rect(x + rim, y, h - 2 * rim, h, c);
                    Gfx.Rect(x, y + rim, h, h - 2 * rim, c);
                    Gfx.TextMid(p, x + h / 2, cy, h / 75f, new Col(255, 255, 255), Align.Center, 4);
                    return h;
                }
                case "LB": case "RB": case "LT": case "RT":
                {
                    // Pill with the label inside. Width is fixed
                    // so a list of glyphs doesn't jitter as focus moves.
                    float pw = h * 1.5f;
                    Gfx.Rect(x, y + h * 0.1f, pw, h * 0.8f, new Col(70, 74, 84));
                    Gfx.Frame(x, y + h * 0.1f, pw, h * 0.8f, 1f, new Col(150, 155, 165));
                    Gfx.TextMid(p, x + pw / 2, cy, h / 85f, Theme.Text, Align.Center);
                    return pw;
                }
                case "UP": case "DOWN": case "LEFT": case "RIGHT":
                {
                    // The d-pad is a 3x3 grid of cells h/3 wide: the dark cross fills the middle
                    // row and column, and the one cell for the pressed direction is lit.
                    float t = h / 3f;
                    Col dark = new Col(70, 74, 84);
                    Gfx.Rect(x + t, y, t, h, dark);
                    Gfx.Rect(x, y + t, h, t, dark);
                    Col glyph = Theme.Text;
                    if (p == "UP") Gfx.Rect(x + t, y, t, t, glyph);
                    else if (p == "DOWN") Gfx.Rect(x + t, y + 2 * t, t, t, glyph);
                    else if (p == "LEFT") Gfx.Rect(x, y + t, t, t, glyph);
                    else Gfx.Rect(x + 2 * t, y + t, t, t, glyph);
                    return h;
                }
                default:
                    Gfx.Rect(x, y, h, h, Theme.Text);
                    Gfx.TextMid(p, x + h / 2, cy, h / 85f, new Col(15, 15, 18), Align.Center);
                    // The square stays h wide, but the reported width grows with the label text
                    // plus 10.
                    return Math.Max(h, Gfx.TextWidth(p, h / 85f, 0) + 10f);
            }
        }

        /// <summary>
        /// Records the box for navigation and returns hover; hovering takes focus only after real
        /// mouse movement and while no field is being edited.
        /// </summary>
        public static bool Reg(string id, float x, float y, float w, float h)
        {
            if (Blocked || Passive) return false;
            order.Add(id);
            rects[id] = new[] { x, y, w, h };
            bool hov = Hover(x, y, w, h);
            if (hov && mouseMoved && EditingId == null) FocusId = id;
            return hov;
        }

        /// <summary>Counts in layout order without giving the mouse or keyboard anything to stand on.</summary>
        public static void Ghost(string id) { if (!Blocked) order.Add(id); }

        /// <summary>An item that keeps a live state needs focus painted without inventing another one.</summary>
        public static bool Focused(string id) { return FocusId == id; }

        public static bool Activated(string id, bool hov)
        {
            if (Blocked || Passive) return false;
            // Fires on a click while hovering, or on Enter while focused; clearing enter stops a
            // later widget in the same frame from reacting to the same press.
            bool hit = (hov && MouseClicked) || (FocusId == id && enter);
            if (hit) enter = false;
            return hit;
        }

        /// <summary>
        /// Moves the stored value a fraction of the way to target each call; a missing key starts
        /// at 0. At speed 14 and dt 0.016 the fraction is 0.224, so from 0 toward 1 it reads 0.224,
        /// then about 0.398; a fraction of 1 or more jumps straight to target.
        /// </summary>
        public static float Anim(string key, float target, float speed = 14f)
        {
            float a;
            anims.TryGetValue(key, out a);
            a += (target - a) * Math.Min(1f, speed * LastDt);
            anims[key] = a;
            return a;
        }

        public static bool Button(string id, float x, float y, float w, float h, string label,
                                  BtnStyle style = BtnStyle.Normal, bool enabled = true, float textScale = 0.36f)
        {
            // A disabled button skips Reg, so it never joins order or rects and cannot take focus
            // or be activated.
            bool hov = enabled && Reg(id, x, y, w, h);
            float glow = Anim(id, enabled && (Focused(id) || hov) ? 1f : 0f);

            Col bg, fg = enabled ? Theme.Text : Theme.Dim;
            switch (style)
            {
                case BtnStyle.Primary: bg = Col.Lerp(Theme.AccentDim, Theme.Accent, 0.55f + 0.45f * glow); break;
                case BtnStyle.Danger: bg = Col.Lerp(new Col(70, 28, 32), new Col(190, 45, 55), glow); break;
                case BtnStyle.Ghost: bg = Col.Lerp(Theme.Surface.WithAlpha(0), Theme.SurfaceHi, glow); break;
                // The chosen one of a row of options: lit, but quieter than Primary.
                case BtnStyle.Select: bg = Col.Lerp(Theme.SurfaceHi, Theme.AccentDim, 0.5f + 0.3f * glow); break;
                // Switched off: the track colour of an off switch, and muted text.
                case BtnStyle.Off: bg = Col.Lerp(Theme.Off, Theme.SurfaceHi, glow); if (enabled) fg = Theme.Muted; break;
                default: bg = Col.Lerp(Theme.Surface, Theme.SurfaceHi, glow); break;
            }
            Gfx.Rect(x, y, w, h, bg);
            if (style == BtnStyle.Normal || style == BtnStyle.Ghost)
                Gfx.Frame(x, y, w, h, 1f, Col.Lerp(Theme.Border, Theme.Accent, glow));
            // A tab that isn't open is underlined; Select keeps an accent rim.
            else if (style == BtnStyle.Tab) Gfx.Rect(x, y + h - 2f, w, 2f, Col.Lerp(Theme.Border, Theme.Accent, glow));
            else if (style == BtnStyle.Select) Gfx.Frame(x, y, w, h, 2f, Theme.Accent);
            string clipped = label;
            // Text wider than the button minus a 14-unit margin is shortened with Gfx.Fit, and the
            // full label becomes the tooltip while the button is hovered or focused.
            if (Gfx.TextWidth(label, textScale, 0) > w - 14f)
            {
                clipped = Gfx.Fit(label, w - 14f, textScale);
                if (Hover(x, y, w, h) || Focused(id)) Tooltip = label;
            }
            Gfx.TextMid(clipped, x + w / 2f, y + h / 2f, textScale, fg, Align.Center);

            bool act = enabled && Activated(id, hov);
            if (act) Gfx.Sound("SELECT");
            return act;
        }

        /// <summary>
        /// Flips value on activation; the sound depends on the new value. The switch is drawn after
        /// the flip, so it starts easing toward the new state in the same frame.
        /// </summary>
        public static bool Toggle(string id, float x, float y, float w, float h, ref bool value)
        {
            bool hov = Reg(id, x, y, w, h);
            bool act = Activated(id, hov);
            if (act)
            {
                value = !value;
                Gfx.Sound(value ? "SELECT" : "BACK");
            }
            DrawSwitch(id, x, y, w, h, value, Focused(id) || hov);
            return act;
        }

        public static void DrawSwitch(string id, float x, float y, float w, float h, bool value, bool focus)
        {
            // Uses its own key (id + "#sw") so the knob position does not share a value with the
            // id's glow animation.
            float knob = Anim(id + "#sw", value ? 1f : 0f, 16f);
            Gfx.Rect(x, y, w, h, Col.Lerp(Theme.Off, Theme.Accent, knob));
            if (focus) Gfx.Frame(x - 3, y - 3, w + 6, h + 6, 2f, Theme.Text.WithAlpha(180));
            float kw = h - 8f;
            // The knob slides from x + 4 to x + w - 4 - kw, e.g. w = 60, h = 30 gives kw = 22 and
            // 30 units of travel.
            Gfx.Rect(x + 4f + (w - 8f - kw) * knob, y + 4f, kw, kw, Theme.Text);
        }

        /// <summary>
        /// Returns true when value changed this frame; the change can come from dragging the cursor
        /// or from left/right while focused, and the result is clamped to [min, max].
        /// </summary>
        public static bool Slider(string id, float x, float y, float w, float h, ref int value, int min, int max, Col fill)
        {
            bool hov = Reg(id, x, y, w, h);
            int before = value;
            if (hov && MouseClicked && !Blocked) dragId = id;
            // the press may leave the track: the grab stands
            if (dragId == id && MouseHeld)
                value = min + (int)Math.Round((max - min) * Math.Max(0f, Math.Min(1f, (MX - x) / w)));

            if (Focused(id))
            {
                // One keyboard step is 1/32 of the range, at least 1, e.g. a range of 100 steps by
                // 3.
                int step = Math.Max(1, (max - min) / 32);
                if (left) { value -= step; horizontalUsed = true; }
                if (right) { value += step; horizontalUsed = true; }
            }
            value = Math.Max(min, Math.Min(max, value));

            float frac = (float)(value - min) / (max - min);
            float bh = 8f, by = y + (h - bh) / 2f;
            Gfx.Rect(x, by, w, bh, Theme.Off);
            Gfx.Rect(x, by, w * frac, bh, fill);
            float knob = (Focused(id) || hov || dragId == id) ? 14f : 10f;
            Gfx.Rect(x + w * frac - knob / 2f, y + (h - knob * 1.6f) / 2f, knob, knob * 1.6f, Theme.Text);
            return value != before;
        }

        /// <summary>
        /// Returns -1, 0 or +1: a click on the left chevron gives -1, a click on the right chevron
        /// or the body gives +1, and Enter while focused also gives +1. While Blocked it still
        /// draws but returns 0.
        /// </summary>
        public static int Selector(string id, float x, float y, float w, float h, string value)
        {
            bool hov = Reg(id, x, y, w, h);
            float glow = Anim(id, Focused(id) || hov ? 1f : 0f);
            Gfx.Rect(x, y, w, h, Col.Lerp(Theme.Surface, Theme.SurfaceHi, glow));
            Gfx.Frame(x, y, w, h, 1f, Col.Lerp(Theme.Border, Theme.Accent, glow));
            float chev = h;
            bool onL = Hover(x, y, chev, h), onR = Hover(x + w - chev, y, chev, h);
            Gfx.TextMid("<", x + chev / 2f, y + h / 2f, 0.40f, onL ? Theme.Accent : Theme.Muted, Align.Center);
            Gfx.TextMid(">", x + w - chev / 2f, y + h / 2f, 0.40f, onR ? Theme.Accent : Theme.Muted, Align.Center);
            Gfx.TextMid(Gfx.Fit(value, w - 2f * chev - 8f, 0.36f), x + w / 2f, y + h / 2f, 0.36f,
                        Theme.Text, Align.Center);

            int dir = 0;
            if (Blocked) return 0;
            if (MouseClicked && onL) dir = -1;
            else if (MouseClicked && (onR || (hov && !onL))) dir = 1;
            if (Focused(id))
            {
                if (left) { dir = -1; horizontalUsed = true; }
                if (right) { dir = 1; horizontalUsed = true; }
                if (enter) { dir = 1; enter = false; }
            }
            if (dir != 0) Gfx.Sound("NAV_LEFT_RIGHT");
            return dir;
        }

        /// <summary>Click to edit in place; on a pad the game's on-screen keyboard is opened instead.</summary>
        public static bool TextField(string id, float x, float y, float w, float h, ref string value, string placeholder = "")
        {
            bool editing = EditingId == id;
            bool hov = Reg(id, x, y, w, h);

            // Language toggle box, 40 wide with a 6-unit margin, at the field's right end; it is
            // drawn and clickable only while editing.
            float tx = x + w - 40f - 6f;
            if (editing && MouseClicked && Hover(tx, y + 6f, 40f, h - 12f))
            {
                TextInput.Toggle();
                // Consuming the click keeps it from counting below as a click outside the field,
                // which would end the edit.
                MouseClicked = false;
            }

            bool committed = false;
            if (Pad.Typing(id))
            {
                string typed;
                // Only the text returned for this id is used: it is trimmed and replaces value
                // when it differs, including when it is empty.
                if (Pad.KeyboardDone(id, out typed))
                {
                    typed = (typed ?? "").Trim();
                    if (typed != (value ?? ""))
                    {
                        value = typed;
                        committed = true;
                    }
                }
            }
            else if (!editing && Activated(id, hov))
            {
                if (Pad.Active) Pad.OpenKeyboard(id, value, 40);
                else
                {
                    EditingId = id;
                    EditBuffer.Clear().Append(value ?? "");
                    editing = true;
                }
                Gfx.Sound("SELECT");
            }
            else if (editing && MouseClicked && !hov) editCommit = true;

            if (editing && editCommit)
            {
                editCommit = false;
                EditingId = null;
                editing = false;
                string t = EditBuffer.ToString().Trim();
                // A buffer that is empty after trimming leaves the old value unchanged instead of
                // clearing it.
                if (t.Length > 0 && t != value) { value = t; committed = true; }
            }

            float rim = Anim(id, editing || Focused(id) || hov ? 1f : 0f);
            Gfx.Rect(x, y, w, h, editing ? Theme.SurfaceHi : Col.Lerp(Theme.Surface, Theme.SurfaceHi, rim));
            Gfx.Frame(x, y, w, h, editing ? 2f : 1f, editing ? Theme.Accent : Col.Lerp(Theme.Border, Theme.Accent, rim));

            string show = editing ? EditBuffer.ToString() : value;
            bool ph = string.IsNullOrEmpty(show);
            string text = ph ? placeholder : show;
            text = Gfx.Fit(text, w - 28f - (editing ? 46f : 0f), 0.36f);

            if (editing)
            {
                bool th = Hover(tx, y + 6f, 40f, h - 12f);
                Gfx.Rect(tx, y + 6f, 40f, h - 12f, th ? Theme.Accent : Theme.Surface);
                Gfx.TextMid(TextInput.TypesRussian ? "RU" : "EN", tx + 20f, y + h / 2f, 0.28f,
                            Theme.Text, Align.Center);
                if (th) Tooltip = "Alt+Shift / Ctrl+Shift";
            }

            Gfx.TextMid(text, x + 12f, y + h / 2f, 0.36f, ph ? Theme.Dim : Theme.Text, Align.Left);
            // The caret shows while the integer part of Time * 2 is even, e.g. shown at Time 0.3
            // and hidden at 0.7, which gives a half-second blink.
            if (editing && (int)(Time * 2f) % 2 == 0)
            {
                float tw = Gfx.TextWidth(text, 0.36f, 0);
                Gfx.Rect(x + 12f + (ph ? 0f : tw) + 2f, y + h * 0.25f, 2f, h * 0.5f, Theme.Accent);
            }
            return committed;
        }

        /// <summary>Card editing without an on-screen keyboard. Enter saves, Escape cancels, Backspace
        /// deletes.</summary>
        public static bool FeedEdit(KeyEventArgs e, int maxLen = 32)
        {
            if (EditingId == null) return false;
            if (TextInput.IsSwitch(e)) { TextInput.Toggle(); return true; }
            switch (e.KeyCode)
            {
                case Keys.Return: editCommit = true; return true;
                case Keys.Escape: EditingId = null; Gfx.Sound("BACK"); return true;
                case Keys.Back:
                    if (EditBuffer.Length > 0) EditBuffer.Length--;
                    return true;
                default:
                    string ch = TextInput.ToText(e);
                    if (ch != null && EditBuffer.Length + ch.Length <= maxLen) EditBuffer.Append(ch);
                    return true;
            }
        }

        /// <summary>
        /// Wheel input over the area shifts the first visible row, and after a keyboard focus move
        /// the focused row is pulled into view, e.g. 20 rows, 5 visible, first 0, focused row 7
        /// gives first = 3; a bar is drawn only when rows exceed visible.
        /// </summary>
        public static void Scroll(ref int first, int count, int visible, Func<int, string> idOf,
                                  float x, float y, float w, float h)
        {
            if (Hover(x, y, w, h) && Wheel != 0) first -= Wheel;
            if (KeyboardMoved)
            {
                for (int i = 0; i < count; i++)
                {
                    if (idOf(i) != FocusId) continue;
                    if (i < first) first = i;
                    if (i >= first + visible) first = i - visible + 1;
                }
            }
            first = Math.Max(0, Math.Min(Math.Max(0, count - visible), first));
            if (count <= visible) return;

            // The grab key is derived from the first row's id, so two lists whose first rows share
            // an id would share one grab.
            string key = "scroll#" + idOf(0);
            // Thumb height is proportional to the visible share but at least 24, e.g. h = 200, 5
            // of 20 visible gives 50.
            float th = Math.Max(24f, h * visible / count);
            float tx = x + w + 2f, tw = 14f; // generous click radius hugging the panel
            bool barHover = Hover(tx, y, tw, h) && !Blocked;
            if (barHover && MouseClicked) dragId = key;
            if (dragId == key && MouseHeld) // outside tw is fine: the grab is committed
            {
                // Maps the cursor, measured from the thumb centre, onto the track, e.g. y = 100, h
                // = 200, th = 50, MY = 175 gives f = 50/150 ≈ 0.333 and first = round(0.333 * 15)
                // = 5.
                float f = Math.Max(0f, Math.Min(1f, (MY - y - th / 2f) / Math.Max(1f, h - th)));
                first = (int)Math.Round(f * (count - visible));
            }
            first = Math.Max(0, Math.Min(count - visible, first));
            // The thumb top sits in proportion to first over the last valid start row, so first =
            // count - visible puts it at the bottom.
            float ty = y + (h - th) * first / (count - visible);
            bool hot = barHover || dragId == key;
            Gfx.Rect(x + w + 6f, y, hot ? 5f : 3f, h, Theme.Surface);
            Gfx.Rect(x + w + 6f, ty, hot ? 5f : 3f, th, hot ? Theme.Text : Theme.Muted);
        }
    }
}

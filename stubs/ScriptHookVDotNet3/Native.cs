// Stand-in of the script hook's GTA.Native calls (not the real library or game): Function.Call
// dispatches on the native's hash. A native that sets state stores it in StandIn and the
// natives that read it back answer from there; output arguments are filled by the natives that
// fill them; drawing natives record their text for the host's screen; everything else answers
// the plainest value that lets the caller go on.
using System;
using System.Collections.Generic;
using System.Linq;
using GTA.Math;

namespace GTA.Native
{
    public class InputArgument
    {
        internal readonly object Value;
        public InputArgument(object value) { Value = value; }

        public static implicit operator InputArgument(bool v) => new InputArgument(v);
        public static implicit operator InputArgument(byte v) => new InputArgument((int)v);
        public static implicit operator InputArgument(int v) => new InputArgument(v);
        public static implicit operator InputArgument(uint v) => new InputArgument(unchecked((int)v));
        public static implicit operator InputArgument(float v) => new InputArgument(v);
        public static implicit operator InputArgument(string v) => new InputArgument(v);
        public static implicit operator InputArgument(Enum v) => new InputArgument(unchecked((int)Convert.ToInt64(v)));
        public static implicit operator InputArgument(IntPtr v) => new InputArgument(v);

        internal int Int => Value is int i ? i : Value is IntPtr ptr ? System.Runtime.InteropServices.Marshal.ReadInt32(ptr) : Value is long l ? unchecked((int)l) : Value is float f ? (int)f
            : Value is bool b ? (b ? 1 : 0) : Value is OutputArgument ? 0 : 0;
        internal float Float => Value is float f ? f : Value is int i ? i : Value is long l ? l : 0f;
        internal bool Bool => Value is bool b ? b : Int != 0;
        internal string Str => Value as string;
    }

    public class OutputArgument : InputArgument
    {
        internal object Result;
        public OutputArgument() : base(null) { }

        public T GetResult<T>() => Natives.Convert<T>(Result);
    }

    public static class Function
    {
        public static void Call(Hash hash, params InputArgument[] arguments) => Natives.Invoke(hash, arguments ?? new InputArgument[0]);

        public static T Call<T>(Hash hash, params InputArgument[] arguments)
            => Natives.Convert<T>(Natives.Invoke(hash, arguments ?? new InputArgument[0]));
    }

    public static class Natives
    {
        // The scaleform movies and their pending return values
        private static readonly Dictionary<int, string> movies = new Dictionary<int, string>();
        private static readonly Dictionary<int, (int Value, int Frame)> returns = new Dictionary<int, (int, int)>();
        private static readonly Dictionary<int, Browser> browsers = new Dictionary<int, Browser>();
        private static int currentMovie;
        private static string currentMethod;
        private static readonly List<object> methodArgs = new List<object>();
        private static string pendingText = "";
        private static float textScale = 0.35f;
        // Right-justified text ends at the wrap's right edge; both last for one text draw.
        private static int textJustify = 1;
        private static float textWrapEnd = 1f;
        /// <summary>A scaleform method call: movie name, method, its parameters. Answers the method's int return value.</summary>
        public static Func<string, string, object[], int> ScaleformMethod;
        public static readonly List<(Vector3 Pos, int Handle)> Fires = new List<(Vector3, int)>();
        private static int fadedOut;
        public static readonly Dictionary<(int, int), int> PedVariations = new Dictionary<(int, int), int>();

        public static string ModelName(int model) => Models.NameOf(model) ?? ("0x" + ((uint)model).ToString("X8"));
        public static bool IsTrailer(int model) => ModelName(model).Contains("trailer") || ModelName(model).StartsWith("tanker")
            || ModelName(model).StartsWith("tr") && Models.ClassOf(model) == VehicleClass.Utility;

        public static void Reset()
        {
            movies.Clear(); returns.Clear(); browsers.Clear(); Fires.Clear(); PedVariations.Clear();
            fadedOut = 0; World.ResetRelationships(); PedGroup.Groups.Clear(); PedGroup.Leaders.Clear();
        }

        internal static T Convert<T>(object v)
        {
            Type t = typeof(T);
            if (v == null)
            {
                if (t == typeof(string)) return default;
                if (t == typeof(Ped) || t == typeof(Vehicle) || t == typeof(Prop) || t == typeof(Entity)) return default;
                return default;
            }
            if (v is T direct) return direct;
            if (t == typeof(bool)) return (T)(object)(v is int i ? i != 0 : v is float f ? f != 0f : false);
            if (t == typeof(int)) return (T)(object)(v is bool b ? (b ? 1 : 0) : v is float f2 ? (int)f2 : v is long l ? unchecked((int)l) : v is uint u ? unchecked((int)u) : 0);
            if (t == typeof(uint)) return (T)(object)(v is int i2 ? unchecked((uint)i2) : 0u);
            if (t == typeof(long)) return (T)(object)(v is int i3 ? (long)i3 : 0L);
            if (t == typeof(float)) return (T)(object)(v is int i4 ? (float)i4 : 0f);
            if (t == typeof(Ped)) return (T)(object)(v is int h && StandIn.Get(h) != null ? new Ped(h) : null);
            if (t == typeof(Vehicle)) return (T)(object)(v is int h2 && StandIn.Get(h2) != null ? new Vehicle(h2) : null);
            if (t == typeof(Prop)) return (T)(object)(v is int h3 && StandIn.Get(h3) != null ? new Prop(h3) : null);
            if (t == typeof(Entity)) return (T)(object)(v is int h4 ? Entity.FromHandle(h4) : null);
            return default;
        }

        private static EntityData E(InputArgument a) => a == null ? null : StandIn.Get(a.Int);
        private static void Out(InputArgument[] a, int i, object v) { if (i < a.Length && a[i] is OutputArgument o) o.Result = v; }
        private static Vector3 V(InputArgument[] a, int i) => new Vector3(a[i].Float, a[i + 1].Float, a[i + 2].Float);

        /// <summary>The zone codes of the stand-in map: rectangles (x1, y1, x2, y2), first match wins.</summary>
        public static readonly (string Code, float X1, float Y1, float X2, float Y2)[] Zones =
        {
            ("GROVE", -250f, -1950f, 100f, -1700f), ("CHAMH", -250f, -1700f, 100f, -1450f), ("STRAW", -450f, -1700f, -250f, -1300f),
            ("DAVIS", 100f, -1950f, 450f, -1550f), ("RANCHO", 300f, -2300f, 700f, -1950f), ("CYPRE", 700f, -2300f, 1100f, -1900f),
            ("MURRI", 1100f, -2300f, 1500f, -1900f), ("HARMO", 450f, 2500f, 900f, 2900f), ("RTRAK", 900f, 2500f, 1400f, 2900f),
            ("EBURO", 1100f, -1900f, 1500f, -1400f), ("EAST_V", 700f, -900f, 1200f, -300f), ("SLAB", 1400f, 3300f, 1800f, 3700f),
            ("SANDY", 1800f, 3500f, 2200f, 3900f), ("ALAMO", 1300f, 3700f, 1800f, 4200f), ("DESRT", 700f, 2900f, 1300f, 3500f),
            ("GREATC", 1800f, 2300f, 2400f, 2900f), ("KOREAT", -800f, -1000f, -400f, -600f), ("GRAPES", 1700f, 4400f, 2400f, 5000f),
            ("PALETO", -400f, 6000f, 200f, 6600f), ("PALFOR", -800f, 5200f, -200f, 6000f), ("PROCOB", -600f, 6600f, 100f, 7200f),
            ("CMSW", -1500f, 4500f, -800f, 5200f), ("TONGVAV", -2000f, 800f, -1500f, 1400f), ("TONGVAH", -2500f, 800f, -2000f, 1400f),
            ("CHU", -3000f, 1400f, -2400f, 2000f), ("BANHAMC", -3000f, 500f, -2500f, 800f), ("BHAMCA", -3200f, 800f, -3000f, 1400f),
            ("MTCHIL", -800f, 4000f, 400f, 5200f), ("MTGORDO", 2500f, 5000f, 3300f, 5800f), ("MTJOSE", -1200f, 3000f, -600f, 4000f),
            ("CCREAK", 2400f, 4000f, 3300f, 5000f),
            ("DOWNT", -400f, -1000f, 400f, -500f), ("VINE", -400f, -500f, 700f, 400f), ("ROCKF", -1500f, -500f, -400f, 400f),
            ("VESP", -1500f, -1500f, -450f, -1000f), ("LMESA", 450f, -1900f, 1100f, -900f), ("AIRP", -1500f, -3500f, -300f, -2300f),
            ("ELYSIAN", -300f, -3500f, 700f, -2300f), ("PBOX", -450f, -1300f, 100f, -1000f), ("MIRR", 1000f, -900f, 1500f, -300f),
        };

        /// <summary>
        /// The interiors of the stand-in map: rooms (id, centre, horizontal radius, one floor of
        /// 6 m up and down), first match wins, at the apartments and garages that src/ names.
        /// </summary>
        public static readonly (int Id, float X, float Y, float Z, float R)[] Interiors =
        {
            (1, -794.9f, 339.6f, 200.4f, 10f), (2, -761.1f, 317.6f, 169.6f, 10f), (3, -761.2f, 317.6f, 216.1f, 10f), (4, -795.4f, 340.0f, 152.8f, 10f),
            (5, -258.2f, -950.7f, 70.0f, 10f), (6, -285.0f, -957.7f, 85.3f, 10f), (7, -1471.9f, -530.7f, 62.3f, 10f), (8, 342.8f, -997.4f, -100.0f, 10f),
            (9, 260.3f, -997.4f, -100.0f, 10f), (10, -1471.9f, -530.7f, 49.7f, 10f), (11, -885.4f, -451.5f, 119.3f, 10f), (12, -913.0f, -438.4f, 114.4f, 10f),
            (13, -892.5f, -430.5f, 88.3f, 10f), (14, -35.0f, -576.3f, 82.9f, 10f), (15, -10.4f, -590.7f, 93.0f, 10f), (16, -900.6f, -376.7f, 78.3f, 10f),
            (17, -929.5f, -374.5f, 102.2f, 10f), (18, -617.2f, 64.6f, 100.8f, 10f), (19, -584.2f, 42.7f, 86.4f, 10f), (20, -778.5f, 332.4f, 212.2f, 10f),
            (21, -1463.2f, -540.2f, 74.2f, 10f), (22, -914.4f, -375.8f, 114.5f, 10f), (23, -609.6f, 50.2f, 98.4f, 10f), (24, -22.2f, -589.1f, 80.2f, 10f),
            (25, -171.4f, 494.3f, 134.5f, 10f), (26, 339.5f, 434.1f, 146.2f, 10f), (27, -761.4f, 615.7f, 141.0f, 10f), (28, -678.2f, 591.0f, 142.2f, 10f),
            (29, 120.1f, 553.8f, 181.1f, 10f), (30, -571.4f, 655.2f, 142.6f, 10f), (31, -742.3f, 587.7f, 143.1f, 10f), (32, -857.2f, 685.1f, 149.7f, 10f),
            (33, -1287.7f, 443.3f, 94.7f, 10f), (34, 374.2f, 417.0f, 142.7f, 10f), (35, -787.8f, 334.9f, 186.1f, 10f), (36, -787.8f, 334.9f, 215.8f, 10f),
            (37, -773.2f, 322.8f, 194.9f, 10f), (38, 173.0f, -1005.5f, -100.0f, 8f), (39, 200.0f, -1002.0f, -100.0f, 10f), (40, 231.0f, -992.0f, -100.0f, 16f),
        };

        /// <summary>
        /// The points that an interior metadata type names (type, point index: 6 the entry, 1 and 2
        /// the door's two markers), where its first room places them: position and heading.
        /// </summary>
        public static readonly (int Meta, int Point, float X, float Y, float Z, float Heading)[] InteriorPoints =
        {
            (0, 6, -791.9f, 337.6f, 200.4f, 90f), (0, 1, -789.4f, 340.6f, 203.0f, 0f), (0, 2, -789.4f, 340.6f, 200.4f, 0f),
            (1, 6, -775.5f, 330.4f, 212.2f, 90f), (1, 1, -773.0f, 333.4f, 214.8f, 0f), (1, 2, -773.0f, 333.4f, 212.2f, 0f),
            (2, 6, -168.4f, 492.3f, 134.5f, 90f), (2, 1, -165.9f, 495.3f, 137.1f, 0f), (2, 2, -165.9f, 495.3f, 134.5f, 0f),
            (3, 6, 123.1f, 551.8f, 181.1f, 90f), (3, 1, 125.6f, 554.8f, 183.7f, 0f), (3, 2, 125.6f, 554.8f, 181.1f, 0f),
            (4, 6, -784.8f, 332.9f, 186.1f, 90f), (4, 1, -782.3f, 335.9f, 188.7f, 0f), (4, 2, -782.3f, 335.9f, 186.1f, 0f),
        };

        public static int InteriorAt(Vector3 p)
            => Interiors.FirstOrDefault(i => new Vector2(p.X - i.X, p.Y - i.Y).Length() < i.R && System.Math.Abs(p.Z - i.Z) < 6f).Id;

        public static string ZoneAt(float x, float y)
        {
            if (!StandIn.IsLand(x, y)) return "OCEANA";
            foreach (var z in Zones)
                if (x >= z.X1 && x < z.X2 && y >= z.Y1 && y < z.Y2) return z.Code;
            // The rest of the land: a coarse grid of rural zones.
            string[] rural = { "SANCHIA", "TATAMO", "PALHIGH", "ZANCUDO", "LAGO", "CHIL", "WINDF", "BRADP", "NCHU", "GALFISH" };
            int gx = (int)System.Math.Floor((x + 4000f) / 2100f), gy = (int)System.Math.Floor((y + 4000f) / 2100f);
            // For example, at (3000, 0): gx = floor(7000 / 2100) = 3 and gy = floor(4000 / 2100) =
            // 1, so (3·7 + 1·3) % 10 = 4 gives LAGO. The game's zones follow its map, not a grid.
            return rural[System.Math.Abs(gx * 7 + gy * 3) % rural.Length];
        }

        /// <summary>
        /// The stand-in's walls: on land, a probe that passes within 1.2 m of a point 1.2 m in
        /// front of the player hits a wall there that faces back along the probe; and the walls of
        /// the city blocks stand on the lines x = 40·k and y = 40·k. A probe hits the first wall it
        /// reaches.
        /// </summary>
        public static RaycastResult Raycast(Vector3 from, Vector3 to)
        {
            EntityData p = StandIn.Player;
            Vector3 dir = to - from;
            float len = dir.Length();
            if (len < 0.01f || !StandIn.IsLand(from.X, from.Y)) return new RaycastResult(false, Vector3.Zero, Vector3.Zero);
            dir = dir / len;
            Vector3 fwd = new Ped(p.Handle).ForwardVector;
            float best = len + 1f;
            Vector3 normal = Vector3.Zero;
            // The wall is the vertical plane 1.2 m in front of the player, across the player's facing.
            float plane = Vector3.Dot(p.Position + fwd * 1.2f, fwd);
            float along = Vector3.Dot(dir, fwd);
            float t = along < 0.2f ? -1f : (plane - Vector3.Dot(from, fwd)) / along;
            if (t >= 0f && t <= len) { best = t; normal = -fwd; }
            // The block walls: the first grid line the probe crosses on each axis.
            BlockWall(from.X, dir.X, new Vector3(1f, 0f, 0f), len, ref best, ref normal);
            BlockWall(from.Y, dir.Y, new Vector3(0f, 1f, 0f), len, ref best, ref normal);
            if (best > len) return new RaycastResult(false, Vector3.Zero, Vector3.Zero);
            return new RaycastResult(true, from + dir * best, normal);
        }

        private const float Block = 40f;

        private static void BlockWall(float at, float step, Vector3 axis, float len, ref float best, ref Vector3 normal)
        {
            if (System.Math.Abs(step) < 0.01f) return;
            float line = step > 0f ? (float)System.Math.Floor(at / Block + 1f) * Block : (float)System.Math.Ceiling(at / Block - 1f) * Block;
            float t = (line - at) / step;
            if (t < 0f || t > len || t >= best) return;
            best = t;
            normal = step > 0f ? -axis : axis;
        }

        private static Vector3 Ground(Vector3 p) => new Vector3(p.X, p.Y, 0f);

        public static object Invoke(Hash hash, InputArgument[] a)
        {
            EntityData e;
            switch (hash)
            {
                // --- The clock, the screen and input
                case Hash.GET_FRAME_COUNT: return StandIn.FrameCount;
                case Hash.GET_CLOCK_HOURS: return StandIn.TimeOfDay.Hours;
                case Hash.GET_CLOCK_MINUTES: return StandIn.TimeOfDay.Minutes;
                // The date is fixed here and never advances, unlike the game's clock date.
                case Hash.GET_CLOCK_DAY_OF_MONTH: return 1;
                case Hash.GET_CLOCK_MONTH: return 0;
                case Hash.GET_CLOCK_YEAR: return 2026;
                case Hash.SET_CLOCK_TIME: StandIn.TimeOfDay = new TimeSpan(a[0].Int, a[1].Int, a[2].Int); return null;
                case Hash.IS_PAUSE_MENU_ACTIVE: return StandIn.PauseMenu;
                case Hash.DISABLE_CONTROL_ACTION: StandIn.ControlsDisabled.Add(a[1].Int); return null;
                case Hash.DISABLE_PLAYER_FIRING: StandIn.FiringDisabled = true; return null;
                // Never reports a loading screen here, while the game answers true during loads.
                case Hash.GET_IS_LOADING_SCREEN_ACTIVE: return false;
                case Hash.IS_USING_KEYBOARD_AND_MOUSE: return StandIn.KeyboardInUse;
                case Hash.GET_IS_WIDESCREEN: return true;
                // The ratio is fixed here; the game reports the ratio of its current resolution.
                case Hash.GET_ASPECT_RATIO: return 16f / 9f;
                case Hash.IS_CONTROL_PRESSED:
                case Hash.IS_DISABLED_CONTROL_PRESSED: return StandIn.ControlsHeld.Contains(a[1].Int);
                case Hash.IS_CONTROL_JUST_PRESSED:
                case Hash.IS_DISABLED_CONTROL_JUST_PRESSED: return StandIn.ControlsJustPressed.Contains(a[1].Int);
                case Hash.IS_DISABLED_CONTROL_JUST_RELEASED: return StandIn.ControlsJustReleased.Contains(a[1].Int);
                case Hash.GET_CONTROL_NORMAL:
                case Hash.GET_DISABLED_CONTROL_NORMAL: return StandIn.ControlNormals.TryGetValue(a[1].Int, out float n) ? n : 0f;
                case Hash.IS_SCREEN_FADED_OUT: return fadedOut > 0;
                case Hash.IS_SCREEN_FADING_IN: return false;
                // The fade finishes at once here and the duration is ignored, so
                // IS_SCREEN_FADED_OUT is true on the same frame; in the game it turns true only
                // after the fade has run.
                case Hash.DO_SCREEN_FADE_OUT: fadedOut = 1; return null;
                case Hash.DO_SCREEN_FADE_IN: fadedOut = 0; return null;
                case Hash.GET_MISSION_FLAG: return false;
                case Hash.IS_PLAYER_SWITCH_IN_PROGRESS: return false;
                case Hash.IS_PLAYER_BEING_ARRESTED: return false;
                case Hash.IS_PLAYER_CONTROL_ON: return true;
                case Hash.IS_PLAYER_FREE_AIMING: return StandIn.Player.Aiming;
                case Hash.GET_NUMBER_OF_THREADS_RUNNING_THE_SCRIPT_WITH_THIS_HASH: return 0;
                case Hash.GET_FOLLOW_PED_CAM_VIEW_MODE:
                // On-foot and in-vehicle view modes share one stored value here, starting at 1,
                // whereas the game keeps a separate mode for each.
                case Hash.GET_FOLLOW_VEHICLE_CAM_VIEW_MODE: return StandIn.Globals.TryGetValue("cam", out object cam) ? cam : 1;
                case Hash.SET_FOLLOW_PED_CAM_VIEW_MODE:
                case Hash.SET_FOLLOW_VEHICLE_CAM_VIEW_MODE: StandIn.Globals["cam"] = a[0].Int; return null;
                case Hash.IS_GAMEPLAY_CAM_SHAKING: return false;
                case Hash.GET_TIMECYCLE_MODIFIER_INDEX: return -1;
                // Never projects onto the screen here: both outputs are zero and the call answers
                // false, where the game gives the screen position of a visible point.
                case Hash.GET_SCREEN_COORD_FROM_WORLD_COORD: Out(a, 3, 0f); Out(a, 4, 0f); return false;
                case Hash.IS_SPHERE_VISIBLE: return false;

                // --- Text: the drawing natives record what a frame draws
                case Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT:
                case Hash.BEGIN_TEXT_COMMAND_GET_SCREEN_WIDTH_OF_DISPLAY_TEXT:
                case Hash.BEGIN_TEXT_COMMAND_SCALEFORM_STRING: pendingText = ""; return null;
                case Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME:
                case Hash.ADD_TEXT_COMPONENT_SUBSTRING_WEBSITE: pendingText += a[0].Str; return null;
                case Hash.SET_TEXT_SCALE: textScale = a.Length > 1 ? a[1].Float : a[0].Float; return null;
                case Hash.SET_TEXT_JUSTIFICATION: textJustify = a[0].Int; return null;
                case Hash.SET_TEXT_WRAP: textWrapEnd = a[1].Float; return null;
                case Hash.END_TEXT_COMMAND_DISPLAY_TEXT:
                    StandIn.Drawn.Add(Tuple.Create((textJustify == 2 ? textWrapEnd : a[0].Float) * 1920f, a[1].Float * 1080f, pendingText));
                    pendingText = "";
                    textJustify = 1; textWrapEnd = 1f;
                    return null;
                // Text width always measures zero here; the game returns the width the text would
                // take on screen.
                case Hash.END_TEXT_COMMAND_GET_SCREEN_WIDTH_OF_DISPLAY_TEXT: return 0f;
                case Hash.END_TEXT_COMMAND_SCALEFORM_STRING:
                    methodArgs.Add(pendingText); pendingText = ""; return null;
                case Hash.GET_RENDERED_CHARACTER_HEIGHT: return 0f;
                case Hash.DOES_TEXT_LABEL_EXIST: return a[0].Str != null && StandIn.Globals.ContainsKey("label:" + a[0].Str);
                case Hash._GET_LABEL_TEXT: return Game.GetLocalizedString(a[0].Str);
                case Hash.DISPLAY_ONSCREEN_KEYBOARD: StandIn.Globals["osk"] = 1; return null;
                // The status is fixed and the result is null, so no typed text ever comes back
                // here, unlike the game.
                case Hash.UPDATE_ONSCREEN_KEYBOARD: return 2;
                case Hash.GET_ONSCREEN_KEYBOARD_RESULT: return null;

                // --- Scaleform movies
                case Hash.REQUEST_SCALEFORM_MOVIE:
                case Hash.REQUEST_SCALEFORM_MOVIE_INSTANCE:
                {
                    int h = StandIn.NewHandle();
                    movies[h] = a[0].Str;
                    if (a[0].Str == "web_browser") browsers[h] = new Browser();
                    return h;
                }
                // A requested movie counts as loaded at once here; the game loads it over later
                // frames.
                case Hash.HAS_SCALEFORM_MOVIE_LOADED: return movies.ContainsKey(a[0].Int);
                case Hash.HAS_SCALEFORM_CONTAINER_MOVIE_LOADED_INTO_PARENT: return true;
                case Hash.SET_SCALEFORM_MOVIE_AS_NO_LONGER_NEEDED: browsers.Remove(a[0].Int); return null;
                case Hash.DRAW_SCALEFORM_MOVIE_FULLSCREEN: if (browsers.TryGetValue(a[0].Int, out Browser shown)) shown.Draw(); return null;
                case Hash.BEGIN_SCALEFORM_MOVIE_METHOD:
                    currentMovie = a[0].Int; currentMethod = a[1].Str; methodArgs.Clear(); return true;
                case Hash.SCALEFORM_MOVIE_METHOD_ADD_PARAM_INT: methodArgs.Add(a[0].Int); return null;
                case Hash.SCALEFORM_MOVIE_METHOD_ADD_PARAM_FLOAT: methodArgs.Add(a[0].Float); return null;
                case Hash.SCALEFORM_MOVIE_METHOD_ADD_PARAM_BOOL: methodArgs.Add(a[0].Bool); return null;
                case Hash.SCALEFORM_MOVIE_METHOD_ADD_PARAM_LITERAL_STRING:
                case Hash.SCALEFORM_MOVIE_METHOD_ADD_PARAM_PLAYER_NAME_STRING: methodArgs.Add(a[0].Str); return null;
                case Hash.END_SCALEFORM_MOVIE_METHOD: CallMovie(); return null;
                case Hash.END_SCALEFORM_MOVIE_METHOD_RETURN_VALUE:
                {
                    int id = StandIn.NewHandle();
                    // The value is the movie's at the call; it becomes ready on the next frame.
                    returns[id] = (CallMovie(), StandIn.FrameCount);
                    return id;
                }
                case Hash.IS_SCALEFORM_MOVIE_METHOD_RETURN_VALUE_READY: return returns.TryGetValue(a[0].Int, out var rr) && StandIn.FrameCount > rr.Frame;
                case Hash.GET_SCALEFORM_MOVIE_METHOD_RETURN_VALUE_INT: return returns.TryGetValue(a[0].Int, out var rv) ? rv.Value : 0;
                case Hash.GET_CURRENT_WEBSITE_ID: return browsers.Values.LastOrDefault()?.Site ?? 0;

                // --- Models
                case Hash.GET_HASH_KEY: return unchecked((int)Models.Hash(a[0].Str));
                case Hash.IS_MODEL_IN_CDIMAGE:
                case Hash.IS_MODEL_VALID:
                // Any nonzero hash counts as present, valid and already loaded here, with no
                // request needed; the game answers false for hashes that name no model.
                case Hash.HAS_MODEL_LOADED: return a[0].Int != 0;
                case Hash.IS_MODEL_A_PED: return Models.KindOf(a[0].Int) == EntityKind.Ped;
                case Hash.IS_MODEL_A_VEHICLE: return Models.KindOf(a[0].Int) == EntityKind.Vehicle;
                case Hash.IS_THIS_MODEL_A_BIKE: return new Model(a[0].Int).IsBike;
                case Hash.IS_THIS_MODEL_A_CAR: return new Model(a[0].Int).IsCar;
                case Hash.GET_VEHICLE_CLASS_FROM_NAME: return (int)Models.ClassOf(a[0].Int);
                // Every vehicle is worth the same fixed amount here; the game returns a value for
                // each model.
                case Hash.GET_VEHICLE_MODEL_VALUE: return 20000;
                case Hash.GET_NUM_DLC_VEHICLES: return Models.DlcVehicleNames.Length;
                case Hash.GET_DLC_VEHICLE_MODEL: return unchecked((int)Models.Hash(Models.DlcVehicleNames[System.Math.Abs(a[0].Int) % Models.DlcVehicleNames.Length]));
                case Hash.HAS_ANIM_DICT_LOADED:
                case Hash.HAS_WEAPON_ASSET_LOADED:
                case Hash.IS_IPL_ACTIVE: return true;
                case Hash.IS_WEAPON_VALID: return WeaponData.IsValid(unchecked((uint)a[0].Int));
                case Hash.GET_WEAPONTYPE_GROUP: return unchecked((int)(uint)WeaponData.GroupOf((WeaponHash)unchecked((uint)a[0].Int)));

                // --- Creating entities: what a script creates is its mission entity until marked no longer needed
                case Hash.CREATE_PED:
                    return Mission(StandIn.Create(EntityKind.Ped, a[1].Int, V(a, 2), a[5].Float)).Handle;
                case Hash.CREATE_VEHICLE:
                    return Mission(StandIn.Create(EntityKind.Vehicle, a[0].Int, V(a, 1), a[4].Float)).Handle;
                case Hash.CREATE_OBJECT:
                    return Mission(StandIn.Create(EntityKind.Prop, a[0].Int, V(a, 1))).Handle;
                case Hash.CREATE_RANDOM_PED:
                    // Always the same ped model here, where the game picks a random model.
                    return Mission(StandIn.Create(EntityKind.Ped, unchecked((int)(uint)PedHash.Hipster01AMY), V(a, 0))).Handle;
                case Hash.CREATE_PED_INSIDE_VEHICLE:
                case Hash.CREATE_RANDOM_PED_AS_DRIVER:
                {
                    EntityData veh = E(a[0]);
                    if (veh == null) return 0;
                    bool random = hash == Hash.CREATE_RANDOM_PED_AS_DRIVER;
                    EntityData p = Mission(StandIn.Create(EntityKind.Ped, random ? unchecked((int)(uint)PedHash.Hipster01AMY) : a[2].Int, veh.Position));
                    StandIn.PutIntoVehicle(p, veh, random ? -1 : a[3].Int);
                    return p.Handle;
                }
                case Hash.DOES_ENTITY_EXIST: return E(a[0]) != null;
                case Hash.DOES_ENTITY_BELONG_TO_THIS_SCRIPT: return E(a[0]) != null;
                case Hash.IS_ENTITY_A_MISSION_ENTITY: return E(a[0])?.Persistent ?? false;
                case Hash.SET_ENTITY_AS_MISSION_ENTITY: if ((e = E(a[0])) != null) e.Persistent = true; return null;
                case Hash.SET_ENTITY_COORDS:
                case Hash.SET_ENTITY_COORDS_NO_OFFSET: if ((e = E(a[0])) != null) StandIn.Move(e, V(a, 1)); return null;
                case Hash.SET_ENTITY_HEALTH: if ((e = E(a[0])) != null) { e.Health = a[1].Int; if (e.Health <= 0) StandIn.Kill(e, 0); } return null;
                case Hash.SET_ENTITY_MAX_HEALTH:
                case Hash.SET_PED_MAX_HEALTH: if ((e = E(a[0])) != null) e.MaxHealth = a[1].Int; return null;
                case Hash.SET_ENTITY_INVINCIBLE: if ((e = E(a[0])) != null) e.Invincible = a[1].Bool; return null;
                case Hash.SET_ENTITY_VISIBLE: if ((e = E(a[0])) != null) e.Visible = a[1].Bool; return null;
                case Hash.SET_ENTITY_COLLISION: if ((e = E(a[0])) != null) e.Collision = a[1].Bool; return null;
                case Hash.FREEZE_ENTITY_POSITION: if ((e = E(a[0])) != null) e.Frozen = a[1].Bool; return null;
                // The ground lies at Z 0 everywhere in this stub, so height above ground is simply
                // the entity's Z.
                case Hash.GET_ENTITY_HEIGHT_ABOVE_GROUND: return (E(a[0])?.Position.Z ?? 0f);
                case Hash.IS_ENTITY_ATTACHED_TO_ENTITY: return (E(a[0])?.AttachedTo ?? -1) == a[1].Int;
                case Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY:
                // Only checks that both entities exist; the game tests the sight line against the
                // world.
                case Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY_IN_FRONT: return E(a[0]) != null && E(a[1]) != null;
                case Hash.IS_ENTITY_PLAYING_ANIM: return false;
                case Hash.PLACE_OBJECT_ON_GROUND_PROPERLY: if ((e = E(a[0])) != null) e.Position = Ground(e.Position); return true;
                case Hash.SET_VEHICLE_ON_GROUND_PROPERLY: return true;
                case Hash.GET_CLOSEST_OBJECT_OF_TYPE:
                {
                    Vector3 at = V(a, 0);
                    EntityData best = StandIn.Entities.Values.Where(x => x.Exists && x.Kind == EntityKind.Prop && x.Model == a[4].Int
                        && x.Position.DistanceTo(at) <= a[3].Float).OrderBy(x => x.Position.DistanceTo(at)).FirstOrDefault();
                    return best?.Handle ?? 0;
                }

                // --- The player
                case Hash.CHANGE_PLAYER_PED:
                    if ((e = E(a[1])) != null) StandIn.PlayerPed = e.Handle;
                    return null;
                case Hash.SET_PLAYER_MODEL:
                {
                    EntityData old = StandIn.Player;
                    EntityData p = StandIn.Create(EntityKind.Ped, a[1].Int, old.Position, old.Heading);
                    p.Persistent = true;
                    StandIn.PlayerPed = p.Handle;
                    StandIn.Delete(old.Handle);
                    return null;
                }
                case Hash.GET_PLAYER_WANTED_LEVEL: return StandIn.Wanted;
                case Hash.SET_PLAYER_WANTED_LEVEL:
                case Hash.SET_PLAYER_WANTED_LEVEL_NOW:
                    // SET_PLAYER_WANTED_LEVEL applies at once here, capped by MaxWanted, and the
                    // _NOW call does nothing; in the game the first only queues the level and the
                    // second applies it.
                    if (hash == Hash.SET_PLAYER_WANTED_LEVEL) StandIn.Wanted = System.Math.Min(StandIn.MaxWanted, a[1].Int);
                    return null;
                case Hash.CLEAR_PLAYER_WANTED_LEVEL: StandIn.Wanted = 0; return null;
                case Hash.IS_PED_A_PLAYER: return a[0].Int == StandIn.PlayerPed;
                case Hash.STAT_GET_INT:
                    Out(a, 1, a[0].Int == StandIn.CashStat ? StandIn.Money : StandIn.Stats.TryGetValue(a[0].Int, out int sv) ? sv : 0);
                    return true;
                case Hash.STAT_SET_INT:
                    if (a[0].Int == StandIn.CashStat) StandIn.Money = a[1].Int; else StandIn.Stats[a[0].Int] = a[1].Int;
                    return true;

                // --- Peds
                case Hash.SET_PED_INTO_VEHICLE: StandIn.PutIntoVehicle(E(a[0]), E(a[1]), a[2].Int); return null;
                // Seats the ped instantly and ignores the timeout and speed; the game's task walks
                // the ped to the vehicle first.
                case Hash.TASK_ENTER_VEHICLE: StandIn.PutIntoVehicle(E(a[0]), E(a[1]), a[3].Int); return null;
                case Hash.TASK_LEAVE_VEHICLE:
                case Hash.TASK_LEAVE_ANY_VEHICLE: if ((e = E(a[0])) != null) StandIn.LeaveVehicle(e); return null;
                case Hash.CLEAR_PED_TASKS_IMMEDIATELY: if ((e = E(a[0])) != null && e.Vehicle != 0) StandIn.LeaveVehicle(e); return null;
                case Hash.TASK_GO_STRAIGHT_TO_COORD:
                // The ped is placed at the target at once instead of travelling there as the
                // game's task does.
                case Hash.TASK_GO_TO_COORD_ANY_MEANS: if ((e = E(a[0])) != null) StandIn.Move(e, V(a, 1)); return null;
                case Hash.TASK_GO_TO_ENTITY:
                case Hash.TASK_GOTO_ENTITY_AIMING:
                case Hash.TASK_FOLLOW_TO_OFFSET_OF_ENTITY:
                    // Places the ped 1 m east of the target entity at once and ignores any offset
                    // or speed arguments.
                    if ((e = E(a[0])) != null && E(a[1]) is EntityData to) StandIn.Move(e, to.Position + new Vector3(1f, 0f, 0f));
                    return null;
                case Hash.TASK_VEHICLE_DRIVE_TO_COORD_LONGRANGE:
                    if ((e = E(a[1])) != null) StandIn.Drives[e.Handle] = (V(a, 2), StandIn.DriveFrames);
                    return null;
                case Hash.TASK_VEHICLE_ESCORT:
                    // Places the escort 8 m south of the lead at once and ignores the mode and
                    // distance; the game drives it there over time.
                    if ((e = E(a[1])) != null && E(a[2]) is EntityData lead) StandIn.Move(e, lead.Position + new Vector3(0f, -8f, 0f));
                    return null;
                case Hash.GET_PED_SOURCE_OF_DEATH: return E(a[0])?.Killer ?? 0;
                case Hash.IS_PED_SHOOTING: return E(a[0])?.Shooting ?? false;
                case Hash.IS_PED_IN_COMBAT:
                case Hash.IS_PED_IN_MELEE_COMBAT:
                case Hash.IS_PED_FLEEING:
                case Hash.IS_PED_USING_ANY_SCENARIO:
                case Hash.PED_HAS_USE_SCENARIO_TASK:
                case Hash.GET_IS_TASK_ACTIVE: return false;
                case Hash.GET_PED_TARGET_FROM_COMBAT_PED: return 0;
                case Hash.IS_PED_MALE: return E(a[0]) == null || new Ped(a[0].Int).Gender == Gender.Male;
                case Hash.GET_RELATIONSHIP_BETWEEN_PEDS:
                    return World.GetRelationshipBetweenGroups(E(a[0])?.RelationshipGroup ?? 0, E(a[1])?.RelationshipGroup ?? 0);
                case Hash.SET_RELATIONSHIP_BETWEEN_GROUPS: World.SetRelationship(a[1].Int, a[2].Int, a[0].Int); return null;
                case Hash.SET_PED_ACCURACY: if ((e = E(a[0])) != null) e.Bag["accuracy"] = a[1].Int; return null;
                case Hash.GIVE_WEAPON_TO_PED:
                    if ((e = E(a[0])) != null)
                    {
                        e.Weapons.TryGetValue(a[1].Int, out int ammo);
                        e.Weapons[a[1].Int] = ammo + a[2].Int;
                        if (a.Length > 4 && a[4].Bool) e.CurrentWeapon = a[1].Int;
                    }
                    return null;
                case Hash.HAS_PED_GOT_WEAPON: return (e = E(a[0])) != null && (e.Weapons.ContainsKey(a[1].Int) || a[1].Int == unchecked((int)(uint)WeaponHash.Unarmed));
                case Hash.SET_CURRENT_PED_WEAPON: if ((e = E(a[0])) != null) e.CurrentWeapon = a[1].Int; return null;
                case Hash.GET_SELECTED_PED_WEAPON: return E(a[0])?.CurrentWeapon ?? 0;
                case Hash.GET_AMMO_IN_PED_WEAPON: return (e = E(a[0])) != null && e.Weapons.TryGetValue(a[1].Int, out int am) ? am : 0;
                case Hash.GET_NUMBER_OF_PED_DRAWABLE_VARIATIONS:
                // Every component offers the same fixed count here, whatever the model; the game
                // counts them per model and component.
                case Hash.GET_NUMBER_OF_PED_TEXTURE_VARIATIONS: return 3;
                case Hash.IS_PED_COMPONENT_VARIATION_VALID: return true;
                case Hash.SET_PED_COMPONENT_VARIATION:
                    // Textures are keyed by component id plus 100, props by id plus 200 and prop
                    // textures by id plus 300, all per ped handle. The palette argument is
                    // dropped, so GET_PED_PALETTE_VARIATION always answers 0.
                    PedVariations[(a[0].Int, a[1].Int)] = a[2].Int;
                    PedVariations[(a[0].Int, a[1].Int + 100)] = a[3].Int;
                    return null;
                case Hash.SET_PED_DEFAULT_COMPONENT_VARIATION:
                    foreach (var k in PedVariations.Keys.Where(k => k.Item1 == a[0].Int && k.Item2 < 200).ToList()) PedVariations.Remove(k);
                    return null;
                case Hash.SET_PED_RANDOM_COMPONENT_VARIATION:
                    for (int c = 0; c < 12; c++) { PedVariations[(a[0].Int, c)] = World.Rng.Next(3); PedVariations[(a[0].Int, c + 100)] = World.Rng.Next(3); }
                    return null;
                case Hash.GET_PED_DRAWABLE_VARIATION: return PedVariations.TryGetValue((a[0].Int, a[1].Int), out int dv) ? dv : 0;
                case Hash.GET_PED_TEXTURE_VARIATION: return PedVariations.TryGetValue((a[0].Int, a[1].Int + 100), out int tv) ? tv : 0;
                case Hash.GET_PED_PALETTE_VARIATION: return 0;
                case Hash.SET_PED_PROP_INDEX:
                    PedVariations[(a[0].Int, a[1].Int + 200)] = a[2].Int;
                    PedVariations[(a[0].Int, a[1].Int + 300)] = a[3].Int;
                    return null;
                case Hash.CLEAR_PED_PROP: PedVariations.Remove((a[0].Int, a[1].Int + 200)); return null;
                case Hash.GET_PED_PROP_INDEX: return PedVariations.TryGetValue((a[0].Int, a[1].Int + 200), out int pv) ? pv : -1;
                case Hash.GET_PED_PROP_TEXTURE_INDEX: return PedVariations.TryGetValue((a[0].Int, a[1].Int + 300), out int ptv) ? ptv : -1;
                case Hash.REGISTER_PEDHEADSHOT:
                case Hash.REGISTER_PEDHEADSHOT_HIRES:
                case Hash.REGISTER_PEDHEADSHOT_TRANSPARENT: return StandIn.NewHandle();
                case Hash.IS_PEDHEADSHOT_READY:
                case Hash.IS_PEDHEADSHOT_VALID: return true;
                // Headshots are ready at once here under a name built from the handle; the game
                // needs frames to render them.
                case Hash.GET_PEDHEADSHOT_TXD_STRING: return "HEADSHOT_" + a[0].Int;

                // --- Vehicles
                case Hash.IS_VEHICLE_SEAT_FREE: return (e = E(a[0])) != null && !(e.Seats.TryGetValue(a[1].Int, out int sp) && StandIn.Get(sp) != null);
                case Hash.GET_VEHICLE_MAX_NUMBER_OF_PASSENGERS: return System.Math.Max(0, (E(a[0])?.SeatCount ?? 1) - 1);
                case Hash.IS_VEHICLE_ATTACHED_TO_TRAILER: return (e = E(a[0])) != null && StandIn.Get(e.Trailer) != null;
                case Hash.GET_VEHICLE_TRAILER_VEHICLE:
                    e = E(a[0]);
                    Out(a, 1, e != null && StandIn.Get(e.Trailer) != null ? e.Trailer : 0);
                    return e != null && StandIn.Get(e.Trailer) != null;
                case Hash.ATTACH_VEHICLE_TO_TRAILER: if ((e = E(a[0])) != null) e.Trailer = a[1].Int; return null;
                case Hash.DETACH_VEHICLE_FROM_TRAILER: if ((e = E(a[0])) != null) e.Trailer = 0; return null;
                case Hash.SET_VEHICLE_FORWARD_SPEED: if ((e = E(a[0])) != null) e.Speed = a[1].Float; return null;
                case Hash.GET_VEHICLE_NUMBER_PLATE_TEXT: return "STANDIN";
                case Hash.GET_VEHICLE_COLOURS:
                case Hash.GET_VEHICLE_EXTRA_COLOURS:
                case Hash.GET_VEHICLE_CUSTOM_PRIMARY_COLOUR:
                case Hash.GET_VEHICLE_CUSTOM_SECONDARY_COLOUR:
                case Hash.GET_VEHICLE_NEON_COLOUR:
                case Hash.GET_VEHICLE_TYRE_SMOKE_COLOR:
                    // Every colour output reads back as zero here, whatever the vehicle carries in
                    // the game.
                    for (int i = 1; i < a.Length; i++) Out(a, i, 0);
                    return null;
                case Hash.GET_VEHICLE_DASHBOARD_COLOUR:
                case Hash.GET_VEHICLE_INTERIOR_COLOUR:
                case Hash.GET_VEHICLE_XENON_LIGHTS_COLOUR: Out(a, 1, 0); return 0;
                case Hash.GET_VEHICLE_LIVERY:
                case Hash.GET_VEHICLE_MOD:
                case Hash.GET_VEHICLE_WHEEL_TYPE:
                case Hash.GET_VEHICLE_WINDOW_TINT:
                // Mods, livery, wheel type, tint and plate style always read back as -1 here, and
                // the toggles and extras below always read false.
                case Hash.GET_VEHICLE_NUMBER_PLATE_TEXT_INDEX: return -1;
                case Hash.GET_VEHICLE_MOD_VARIATION:
                case Hash.GET_VEHICLE_NEON_ENABLED:
                case Hash.IS_TOGGLE_MOD_ON:
                case Hash.GET_IS_VEHICLE_PRIMARY_COLOUR_CUSTOM:
                case Hash.GET_IS_VEHICLE_SECONDARY_COLOUR_CUSTOM:
                case Hash.DOES_EXTRA_EXIST:
                case Hash.IS_VEHICLE_EXTRA_TURNED_ON:
                case Hash.DOES_VEHICLE_HAVE_WEAPONS: return false;

                // --- Blips and the waypoint
                case Hash.ADD_BLIP_FOR_COORD: return StandIn.AddBlip(V(a, 0), 0);
                case Hash.ADD_BLIP_FOR_AREA:
                {
                    int b = StandIn.AddBlip(V(a, 0), 0);
                    StandIn.Blips[b].Width = a[3].Float; StandIn.Blips[b].Height = a[4].Float;
                    return b;
                }
                case Hash.ADD_BLIP_FOR_ENTITY: return (e = E(a[0])) != null ? StandIn.AddBlip(e.Position, e.Handle) : 0;
                case Hash.DOES_BLIP_EXIST: return StandIn.GetBlip(a[0].Int) != null;
                case Hash.SET_BLIP_SPRITE: Blip(a, b => b.Sprite = a[1].Int); return null;
                case Hash.SET_BLIP_COLOUR: Blip(a, b => b.Color = a[1].Int); return null;
                case Hash.SET_BLIP_SCALE: Blip(a, b => b.Scale = a[1].Float); return null;
                case Hash.SET_BLIP_ALPHA: Blip(a, b => b.Alpha = a[1].Int); return null;
                case Hash.SET_BLIP_AS_SHORT_RANGE: Blip(a, b => b.ShortRange = a[1].Bool); return null;
                case Hash.SET_BLIP_COORDS: Blip(a, b => b.Position = V(a, 1)); return null;
                case Hash.SET_BLIP_DISPLAY: Blip(a, b => b.Display = a[1].Int); return null;
                case Hash.SET_BLIP_FLASHES: Blip(a, b => b.Flashing = a[1].Bool); return null;
                case Hash.SET_BLIP_PRIORITY: Blip(a, b => b.Priority = a[1].Int); return null;
                case Hash.SET_BLIP_ROTATION: Blip(a, b => b.Rotation = a[1].Float); return null;
                case Hash.SET_BLIP_ROUTE: Blip(a, b => b.Route = a[1].Bool); return null;
                case Hash.IS_WAYPOINT_ACTIVE: return StandIn.GetBlip(StandIn.WaypointBlip) != null;
                case Hash.SET_NEW_WAYPOINT:
                {
                    // Each call adds a fresh blip and points WaypointBlip at it, so an earlier
                    // waypoint blip stays; the game keeps a single waypoint and moves it.
                    int b = StandIn.AddBlip(new Vector3(a[0].Float, a[1].Float, 0f), 0);
                    StandIn.Blips[b].Sprite = 8;
                    StandIn.WaypointBlip = b;
                    return null;
                }
                case Hash.GET_FIRST_BLIP_INFO_ID:
                {
                    BlipData b = StandIn.Blips.Values.FirstOrDefault(x => x.Exists && x.Sprite == a[0].Int);
                    return b?.Handle ?? 0;
                }
                case Hash.GET_BLIP_INFO_ID_COORD: return StandIn.GetBlip(a[0].Int)?.Position ?? Vector3.Zero;

                // --- The map: land, sea, roads and zones
                case Hash.GET_NAME_OF_ZONE: return ZoneAt(a[0].Float, a[1].Float);
                case Hash.GET_HASH_OF_MAP_AREA_AT_COORDS:
                    // The map is split at y = 1000: points farther north answer the hash of
                    // "countryside", and all others answer "city".
                    return a[1].Float > 1000f ? unchecked((int)Models.Hash("countryside")) : unchecked((int)Models.Hash("city"));
                // The height is fixed here: 20 on land and -50 at sea, not the terrain's height.
                case Hash.GET_APPROX_HEIGHT_FOR_POINT: return StandIn.IsLand(a[0].Float, a[1].Float) ? 20f : -50f;
                case Hash.GET_GROUND_Z_FOR_3D_COORD:
                    // The ground is always at Z 0 on land, and the call fails at sea.
                    Out(a, 3, 0f);
                    return StandIn.IsLand(a[0].Float, a[1].Float);
                case Hash.GET_GROUND_Z_AND_NORMAL_FOR_3D_COORD:
                    Out(a, 3, 0f); Out(a, 4, Vector3.WorldUp);
                    return StandIn.IsLand(a[0].Float, a[1].Float);
                case Hash.GET_CLOSEST_VEHICLE_NODE:
                case Hash.GET_SAFE_COORD_FOR_PED:
                {
                    Vector3 p = V(a, 0);
                    if (!StandIn.IsLand(p.X, p.Y)) return false;
                    Out(a, hash == Hash.GET_SAFE_COORD_FOR_PED ? 4 : 3, Ground(p));
                    return true;
                }
                case Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING:
                {
                    Vector3 p = V(a, 0);
                    if (!StandIn.IsLand(p.X, p.Y)) return false;
                    Out(a, 3, Ground(p)); Out(a, 4, 0f);
                    return true;
                }
                case Hash.GET_NTH_CLOSEST_VEHICLE_NODE:
                case Hash.GET_NTH_CLOSEST_VEHICLE_NODE_WITH_HEADING:
                {
                    // The nth node lies n * 10 m east of the probe.
                    Vector3 p = V(a, 0) + new Vector3(10f * a[3].Int, 0f, 0f);
                    if (!StandIn.IsLand(p.X, p.Y)) return false;
                    Out(a, 4, Ground(p));
                    Out(a, 5, 0f);
                    Out(a, 6, 1);
                    return true;
                }
                case Hash.GET_VEHICLE_NODE_PROPERTIES: Out(a, 3, 10); Out(a, 4, 0); return true;
                // The road edge is always 4 m east of the point here, whatever the heading.
                case Hash.GET_ROAD_BOUNDARY_USING_HEADING: Out(a, 4, Ground(V(a, 0)) + new Vector3(4f, 0f, 0f)); return true;
                case Hash.ARE_NODES_LOADED_FOR_AREA:
                case Hash.IS_NEW_LOAD_SCENE_LOADED:
                case Hash.HAS_COLLISION_LOADED_AROUND_ENTITY:
                case Hash.IS_INTERIOR_READY: return true;
                case Hash.IS_NEW_LOAD_SCENE_ACTIVE:
                case Hash.IS_INTERIOR_DISABLED: return false;
                case Hash.GET_INTERIOR_AT_COORDS:
                case Hash.GET_INTERIOR_FROM_ENTITY:
                {
                    Vector3 p = hash == Hash.GET_INTERIOR_FROM_ENTITY ? (E(a[0])?.Position ?? Vector3.Zero) : V(a, 0);
                    return InteriorAt(p);
                }
                case Hash.GET_INTERIOR_FROM_METADATA_TYPE_NAME:
                {
                    var mp = InteriorPoints.FirstOrDefault(i => i.Meta == a[3].Int && i.Point == a[2].Int);
                    if (mp.Point == 0) return false;
                    Out(a, 0, new Vector3(mp.X, mp.Y, mp.Z));
                    Out(a, 1, new Vector3(0f, 0f, mp.Heading));
                    return true;
                }

                // --- Fires
                case Hash.START_SCRIPT_FIRE:
                {
                    int h = StandIn.NewHandle();
                    Fires.Add((V(a, 0), h));
                    return h;
                }
                case Hash.START_ENTITY_FIRE:
                    if ((e = E(a[0])) != null) { e.OnFire = true; return StandIn.NewHandle(); }
                    return 0;
                case Hash.REMOVE_SCRIPT_FIRE: Fires.RemoveAll(f => f.Handle == a[0].Int); return null;
                case Hash.STOP_ENTITY_FIRE: if ((e = E(a[0])) != null) e.OnFire = false; return null;
                case Hash.IS_ENTITY_ON_FIRE: return E(a[0])?.OnFire ?? false;
                case Hash.GET_NUMBER_OF_FIRES_IN_RANGE:
                {
                    Vector3 p = V(a, 0);
                    // Script fires here never spread, burn out or cause damage. Each counts until
                    // REMOVE_SCRIPT_FIRE removes it, and entities marked on fire are counted with
                    // them.
                    return Fires.Count(f => f.Pos.DistanceTo(p) <= a[3].Float)
                        + StandIn.Entities.Values.Count(x => x.Exists && x.OnFire && x.Position.DistanceTo(p) <= a[3].Float);
                }
                // Explosions are neither created nor reported in this stub.
                case Hash.IS_EXPLOSION_IN_SPHERE: return false;
                case Hash.ADD_EXPLOSION: return null;
            }
            // A native without a case here does nothing and answers null, which Convert turns into
            // false, 0 or null for the caller.
            return null;
        }

        private static EntityData Mission(EntityData d) { d.Persistent = true; return d; }

        private static void Blip(InputArgument[] a, Action<BlipData> set)
        {
            BlipData b = StandIn.GetBlip(a[0].Int);
            if (b != null) set(b);
        }

        private static int CallMovie()
        {
            movies.TryGetValue(currentMovie, out string movie);
            if (browsers.TryGetValue(currentMovie, out Browser browser)) return browser.Call(currentMethod, methodArgs.ToArray());
            return ScaleformMethod?.Invoke(movie, currentMethod, methodArgs.ToArray()) ?? 0;
        }
    }
}

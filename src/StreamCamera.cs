using System;
using GTA;
using GTA.Native;
using StreetsOfLS.Gangs;
using StreetsOfLS.Ui;

namespace StreetsOfLS
{
    /// <summary>
    /// The camera mod's broadcast mode. While on: first-person view, handheld shake, the security-camera
    /// grade, and no crosshair unless a scoped weapon is held. Stopping restores the saved view modes.
    /// </summary>
    public static class StreamCamera
    {
        private static bool on;
        private static bool rec;
        /// <summary>
        /// -1 means nothing has been saved yet. Stop only restores a view mode whose saved value is
        /// 0 or more.
        /// </summary>
        private static int savedFoot = -1, savedCar = -1;
        private static float nextLook;

        /// <summary>
        /// Picked once, when the class initialises. Both bounds have seven hex digits, so the
        /// serial is always seven characters.
        /// </summary>
        private static readonly string Tag =
            "BWC-3  X" + new Random().Next(0x1000000, 0xFFFFFFF).ToString("X7");

        private static readonly int SniperGroup = -1212426201;

        /// <summary>True while the stream overlay is on screen.</summary>
        public static bool Active => on;

        public static void Tick(Gangs.Settings s)
        {
            // Follow the camera mod's own feed switch (N).
            bool live = LiveStream.Live;
            // Start and Stop run only on a change of state. That way the view modes are saved
            // once, before the forcing below replaces them with first person.
            if (live != on)
            {
                if (live) Start();
                else Stop();
            }

            // Draw shows the REC block only while this is set.
            rec = on;
            if (!on) return;

            var c = Game.Player.Character;
            if (c == null || !c.Exists()) return;

            // The broadcast is always first person, on foot and in a car.
            Function.Call(Hash.SET_FOLLOW_PED_CAM_VIEW_MODE, 4);
            Function.Call(Hash.SET_FOLLOW_VEHICLE_CAM_VIEW_MODE, 4);
            Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 0, true);  // next camera
            Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 80, true); // vehicle cinematic cam

            // No crosshair unless the held weapon has a scope.
            int weapon = Function.Call<int>(Hash.GET_SELECTED_PED_WEAPON, c.Handle);
            if (Function.Call<int>(Hash.GET_WEAPONTYPE_GROUP, weapon) != SniperGroup)
                Function.Call(Hash.HIDE_HUD_COMPONENT_THIS_FRAME, 14);

            if (!Function.Call<bool>(Hash.IS_GAMEPLAY_CAM_SHAKING))
                Function.Call(Hash.SHAKE_GAMEPLAY_CAM, "HAND_SHAKE", 0.5f);

            // Shake follows movement: a car smooths it, aiming steadies it, walking and running add sway.
            float amplitude;
            // In a car the amplitude runs from 0.35 at rest to 0.95 at speed 40 or more (20 gives
            // 0.65). Aiming gives 0.25. On foot it runs from 0.45 standing to 1.35 at speed 3,
            // then running adds 0.6 (1.95) and sprinting adds 1.4 (2.75).
            if (c.IsInVehicle())
                amplitude = 0.35f + Math.Min(1f, c.CurrentVehicle.Speed / 40f) * 0.6f;
            else if (Function.Call<bool>(Hash.IS_PLAYER_FREE_AIMING, Game.Player.Handle))
            {
                amplitude = 0.25f;
            }
            else
            {
                amplitude = 0.45f + Math.Min(c.Speed, 3f) / 3f * 0.9f;
                if (c.IsSprinting) amplitude += 1.4f; else if (c.IsRunning) amplitude += 0.6f;
            }
            Function.Call(Hash.SET_GAMEPLAY_CAM_SHAKE_AMPLITUDE, amplitude);

            // Every couple of seconds, re-apply the grade if something else cleared it.
            if (Ui.Ui.Time >= nextLook)
            {
                // The modifier index is checked at most once every two seconds.
                nextLook = Ui.Ui.Time + 2f;
                // -1 means no modifier is active, so a grade set by something else is left in
                // place.
                if (Function.Call<int>(Hash.GET_TIMECYCLE_MODIFIER_INDEX) == -1) ApplyLook();
            }
        }

        /// <summary>Saves the view modes, applies the grade and starts the handheld shake.</summary>
        private static void Start()
        {
            on = true;
            savedFoot = Function.Call<int>(Hash.GET_FOLLOW_PED_CAM_VIEW_MODE);
            savedCar = Function.Call<int>(Hash.GET_FOLLOW_VEHICLE_CAM_VIEW_MODE);
            // The grade is applied here as well, so it does not wait for the next two-second
            // check.
            ApplyLook();
            Function.Call(Hash.SHAKE_GAMEPLAY_CAM, "HAND_SHAKE", 0.5f);
        }

        private static void ApplyLook()
        {
            // Security-camera grade ("CAMERA_secuirity" is the timecycle's own spelling).
            Function.Call(Hash.SET_TIMECYCLE_MODIFIER, "CAMERA_secuirity");
            Function.Call(Hash.SET_TIMECYCLE_MODIFIER_STRENGTH, 0.3f);
        }

        public static void Stop()
        {
            // Calling this while the mode is off does nothing, so it clears no shake or timecycle
            // modifier.
            if (!on) return;
            on = false;
            Function.Call(Hash.STOP_GAMEPLAY_CAM_SHAKING, true);
            Function.Call(Hash.CLEAR_TIMECYCLE_MODIFIER);
            rec = false;
            Function.Call(Hash.CLEAR_EXTRA_TIMECYCLE_MODIFIER);
            if (savedFoot >= 0) Function.Call(Hash.SET_FOLLOW_PED_CAM_VIEW_MODE, savedFoot);
            if (savedCar >= 0) Function.Call(Hash.SET_FOLLOW_VEHICLE_CAM_VIEW_MODE, savedCar);
        }

        /// <summary>CCTV chrome drawn over everything (REC pill + timestamp + battery). Pure drawing.</summary>
        public static void Draw()
        {
            if (!on) return;
            float W = Gfx.VW, H = 1080f;

            // Vignette: ten translucent black rings along the edges.
            for (int i = 0; i < 10; i++)
            {
                // Alpha falls from 34 to 7 while the band widens from 14 to 140 px, with the side
                // bands 1.4 times wider. The bands overlap, so the outer 14 px carry all ten.
                var ring = new Col(0, 0, 0, 34 - i * 3);
                float w = 14 + i * 14;
                Gfx.Rect(0, 0, W, w, ring);
                Gfx.Rect(0, H - w, W, w, ring);
                Gfx.Rect(0, 0, w * 1.4f, H, ring);
                Gfx.Rect(W - w * 1.4f, 0, w * 1.4f, H, ring);
            }

            if (!rec) return;
            var fg = new Col(235, 235, 230, 235);
            var back = new Col(0, 0, 0, 130);

            // The whole OSD block shares one dark backing so it reads against lit skies and asphalt alike.
            Gfx.Rect(46, 40, Math.Max(120, Gfx.TextWidth(Tag, 0.32f) + 20), 78, back);

            // Recording pill: blinking dot + REC, over a serial
            if (DateTime.Now.Millisecond < 600) Gfx.Rect(56, 52, 18, 18, new Col(230, 30, 30, 240));
            Gfx.Text("REC", 84, 46, 0.42f, fg, Align.Left, 0, true);
            Gfx.Text(Tag, 56, 84, 0.32f, fg, Align.Left, 0, true);

            // Timestamps, top centre
            int yy = Function.Call<int>(Hash.GET_CLOCK_YEAR),
                mo = Function.Call<int>(Hash.GET_CLOCK_MONTH) + 1,
                dd = Function.Call<int>(Hash.GET_CLOCK_DAY_OF_MONTH),
                hh = Function.Call<int>(Hash.GET_CLOCK_HOURS),
                mi = Function.Call<int>(Hash.GET_CLOCK_MINUTES);
            // Year, month, day, hour and minute come from the game clock, whose month is
            // zero-based (hence the +1). The seconds come from the wall clock.
            string stamp = $"{yy:0000}-{mo:00}-{dd:00}  T{hh:00}:{mi:00}:{DateTime.Now.Second:00}Z";
            float sw = Gfx.TextWidth(stamp, 0.38f);
            // This centres the stamp together with 70 px kept for the battery on its right. The
            // backing runs from 12 px left of the stamp to 18 px past the battery nub.
            float stx = (W - sw - 70) / 2f;
            Gfx.Rect(stx - 12, 40, sw + 94, 40, back);
            Gfx.Text(stamp, stx, 46, 0.38f, fg, Align.Left, 0, true);

            // Battery, right of the stamp
            float bx = stx + sw + 20;
            Gfx.Frame(bx, 50, 40, 20, 2, fg);
            Gfx.Rect(bx + 40, 55, 4, 10, fg);
            // The fill is fixed and shows no charge level.
            Gfx.Rect(bx + 4, 54, 26, 12, fg);
        }

    }
}

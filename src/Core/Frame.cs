using System;
using GTA;
using GTA.Native;

namespace StreetsOfLS.Core
{
    /// <summary>
    /// Waits that keep the game running, pumping the mod's own work once per game frame while they
    /// last.
    /// </summary>
    public static class Frame
    {
        /// <summary>
        /// Starts at -1 so the first Busy call always pumps.
        /// </summary>
        static int lastFrame = -1;
        /// <summary>
        /// What keeps the rest of the mod breathing while something is waiting.
        /// </summary>
        public static Action DuringWait;
        /// <summary>
        /// Set while DuringWait runs, so a wait inside the callback doesn't run it again.
        /// </summary>
        static bool inside;

        /// <summary>One pass of the game, then back.
        ///
        /// Only pumps the callback when there is a frame it hasn't pumped for.</summary>
        public static void Yield() { Busy(); GTA.Script.Yield(); Busy(); }

        public static void Wait(int ms)
        {
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            // A do-while, so even a zero or negative wait yields once.
            do { Yield(); } while (DateTime.UtcNow < end);
        }

        static void Busy()
        {
            int frame = Function.Call<int>(Hash.GET_FRAME_COUNT);
            if (frame == lastFrame || inside) return;
            lastFrame = frame;
            if (DuringWait == null) return;
            inside = true;
            // A failure is logged and swallowed so it doesn't end the wait.
            try { DuringWait(); }
            catch (Exception e) { Log.Write("Frame wait: " + e.Message); }
            finally { inside = false; }
        }
    }
}

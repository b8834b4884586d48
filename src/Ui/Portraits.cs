using System.Collections.Generic;
using System.Linq;
using StreetsOfLS.Core;
using StreetsOfLS.Gangs;
using GTA;
using GTA.Math;
using GTA.Native;

namespace StreetsOfLS.Ui
{
    public static class Portraits
    {
        private const int MaxKept = 14;
        private const int MaxPending = 2;
        private const float Timeout = 5f;
        private const int MaxTries = 6;
        private static bool taking;

        /// <summary>Headshots by key, held across frames until they are ready.</summary>
        private static readonly Dictionary<string, Shot> shots = new Dictionary<string, Shot>();

        private class Shot
        {
            public string Model; public Ped Ped; public int Handle; public string Txd;
            public float Since, Used; public int Tries; public bool GaveUp;
            /// <summary>Outfit drawables packed [c0..c11, t0..t11].</summary>
            public int[] Look; public string LookSig = "";
        }

        /// <summary>The game's high-resolution headshot capture, tried first.</summary>
        private static readonly Hash HiresHeadshot = Hash.REGISTER_PEDHEADSHOT_HIRES;

        /// <summary>The headshot texture for a key, or null while it is still being
        /// taken or after it was given up.</summary>
        public static string Get(string key, string model, int[] look = null)
        {
            float now = Ui.Time;
            // Since starts at -10 so the half-second spacing never delays the first attempt.
            if (!shots.TryGetValue(key, out Shot s)) shots[key] = s = new Shot { Model = model, Since = -10f };
            s.Used = now;
            string sig = look == null ? "" : string.Join(",", look);
            if (s.Model != model || s.LookSig != sig)
            {
                // A different model or outfit: the shot is taken again
                if (s.Handle != 0) Function.Call(Hash.UNREGISTER_PEDHEADSHOT, s.Handle);
                // The donor ped is kept when only the outfit changed, and Dress puts the new
                // outfit on it.
                if (s.Model != model) DeletePed(s);
                s.Handle = 0; s.Txd = null; s.Tries = 0; s.GaveUp = false; s.Since = -10f;
                s.Model = model; s.Look = look; s.LookSig = sig;
                Dress(s);
            }
            // Null here can also mean given up; Failed tells the two apart.
            if (s.Txd != null || s.GaveUp) return s.Txd;

            if (s.Handle != 0)
            {
                if (Function.Call<bool>(Hash.IS_PEDHEADSHOT_READY, s.Handle))
                {
                    if (Function.Call<bool>(Hash.IS_PEDHEADSHOT_VALID, s.Handle))
                    {
                        s.Txd = Function.Call<string>(Hash.GET_PEDHEADSHOT_TXD_STRING, s.Handle);
                        if (!string.IsNullOrEmpty(s.Txd)) return s.Txd;
                        // An empty texture name counts as a failed try.
                        s.Txd = null;
                    }
                    Fail(s, now);
                }
                else if (now - s.Since > Timeout) Fail(s, now);
                return null;
            }
            // Pending shots past their deadline give their handle back
            foreach (Shot o in shots.Values)
                if (o != s && o.Handle != 0 && o.Txd == null && now - o.Since > Timeout)
                    Fail(o, now);
            // Half a second between asks, and only a few pending at once
            if (taking || now - s.Since < 0.5f || shots.Values.Count(x => x.Handle != 0 && x.Txd == null) >= MaxPending) return null;
            taking = true; try { Take(s, now); } finally { taking = false; }
            return null;
        }

        /// <summary>Spawns a hidden donor ped 25 metres below the player and
        /// registers a headshot of it.</summary>
        private static void Take(Shot s, float now)
        {
            s.Since = now;
            Ped player = Game.Player.Character;
            Model m = ModelCatalog.ToModel(s.Model);
            // An unknown model or a missing player ends it at once, with no retries.
            if (player == null || !Spawn.Known(m)) { s.GaveUp = true; return; }
            if (!Spawn.Load(m)) { s.Tries++; s.GaveUp = s.Tries >= MaxTries; return; }
            MakeRoom();
            if (s.Ped == null || !s.Ped.Exists())
            {
                // Spawned out of sight below the player and hidden, so the capture stays off
                // screen.
                s.Ped = Spawn.Ped(m, player.Position + new Vector3(0f, 0f, -25f), 0f);
                if (s.Ped == null || !s.Ped.Exists()) { m.MarkAsNoLongerNeeded(); s.Ped = null; s.Tries++; s.GaveUp = s.Tries >= MaxTries; return; }
                s.Ped.IsVisible = false; s.Ped.IsCollisionEnabled = false;
                // Frozen in place and invincible while the capture runs
                Function.Call(Hash.FREEZE_ENTITY_POSITION, s.Ped, true);
                Function.Call(Hash.SET_ENTITY_INVINCIBLE, s.Ped, true);
            }
            Dress(s);
            // The ped already holds the model, so the request is released here.
            m.MarkAsNoLongerNeeded();
            // After failed tries, fall back to the other capture natives
            Hash capture = s.Tries < 2 ? HiresHeadshot : s.Tries < 4 ? Hash.REGISTER_PEDHEADSHOT_TRANSPARENT
                : Hash.REGISTER_PEDHEADSHOT;
            s.Handle = Function.Call<int>(capture, s.Ped);
            if (s.Handle == 0) { s.Tries++; s.GaveUp = s.Tries >= MaxTries; }
        }

        /// <summary>The default outfit, then the packed components where they are valid.</summary>
        private static void Dress(Shot s)
        {
            Ped p = s.Ped;
            if (p == null || !p.Exists()) return;
            Function.Call(Hash.SET_PED_DEFAULT_COMPONENT_VARIATION, p);
            int[] l = s.Look;
            if (l == null || l.Length < 24) return;
            for (int c = 0; c < 12; c++)
                if (Function.Call<bool>(Hash.IS_PED_COMPONENT_VARIATION_VALID, p, c, l[c], l[12 + c]))
                    Function.Call(Hash.SET_PED_COMPONENT_VARIATION, p, c, l[c], l[12 + c], 0);
        }

        private static void Fail(Shot s, float now)
        {
            if (s.Handle != 0) Function.Call(Hash.UNREGISTER_PEDHEADSHOT, s.Handle);
            // Since is reset so the next try waits at least half a second.
            s.Handle = 0; s.Since = now; s.Tries++;
            if (s.Tries >= MaxTries)
            {
                s.GaveUp = true;
                DeletePed(s);
                Log.Write(string.Format("Portrait of {0} failed {1} times, given up.", s.Model, MaxTries));
            }
        }

        /// <summary>Whether the shot for a key was given up.</summary>
        public static bool Failed(string key)
        { Shot s; return shots.TryGetValue(key, out s) && s.GaveUp; }

        /// <summary>While too many handles are held, the least recently used
        /// finished shots give theirs back.</summary>
        private static void MakeRoom()
        {
            float now = Ui.Time;
            while (shots.Values.Count(x => x.Handle != 0) >= MaxKept)
            {
                // Only finished shots unused for over half a second are evicted; when none
                // qualify, the capture goes ahead over MaxKept.
                Shot o = shots.Values.Where(x => x.Handle != 0 && x.Txd != null && now - x.Used > 0.5f)
                    .OrderBy(x => x.Used).FirstOrDefault();
                if (o == null) return;
                Function.Call(Hash.UNREGISTER_PEDHEADSHOT, o.Handle);
                DeletePed(o);
                // Clearing Txd and Tries lets the next Get retake the shot from scratch.
                o.Handle = 0; o.Txd = null; o.Tries = 0; o.Since = now;
            }
        }

        private static void DeletePed(Shot s)
        {
            if (s.Ped != null && s.Ped.Exists()) s.Ped.Delete();
            s.Ped = null;
        }

        /// <summary>Hand every engine handle back and delete the donor peds.</summary>
        public static void ReleaseAll()
        {
            foreach (Shot s in shots.Values)
            {
                if (s.Handle != 0) Function.Call(Hash.UNREGISTER_PEDHEADSHOT, s.Handle);
                DeletePed(s);
            }
            shots.Clear();
        }
    }
}

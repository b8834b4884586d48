// Stand-in of the game's script hook host (not the real one): the short example that does the
// host's part. It loads each DLL in the game folder's scripts/, creates each public non-abstract
// GTA.Script subclass once, runs frames (each advances the clock and raises Tick) and turns the
// player's inputs, read one per line, into keys, controls, clicks and world actions. After each
// command it prints what the player would have seen.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using GTA;
using GTA.Math;

namespace StandInHost
{
    public class Host
    {
        public readonly List<Script> Scripts = new List<Script>();
        public readonly string GameDir;
        private readonly List<int> releaseNext = new List<int>();
        private readonly List<int> pressNext = new List<int>();

        public Host(string gameDir) { GameDir = gameDir; }

        /// <summary>Loads every DLL under scripts/ and creates its scripts.</summary>
        public void LoadScripts()
        {
            string dir = Path.Combine(GameDir, "scripts");
            if (!Directory.Exists(dir)) return;
            // Only compiled DLLs are loaded here, ordered by path length and then by path; the
            // script hook also compiles .cs and .vb source scripts found in its scripts folder,
            // which this stub never does.
            foreach (string dll in Directory.GetFiles(dir, "*.dll", SearchOption.AllDirectories).OrderBy(f => f.Length).ThenBy(f => f))
            {
                try { Load(Assembly.LoadFile(dll)); }
                catch (Exception ex) { Console.WriteLine("[host] " + Path.GetFileName(dll) + " not loaded: " + ex.Message); }
            }
        }

        /// <summary>Creates each public non-abstract Script subclass of the assembly once.</summary>
        public void Load(Assembly assembly)
        {
            foreach (Type t in assembly.GetTypes().Where(t => t.IsPublic && !t.IsAbstract && typeof(Script).IsAssignableFrom(t)))
            {
                var s = (Script)Activator.CreateInstance(t);
                Scripts.Add(s);
            }
        }

        /// <summary>One frame: the clock moves on, the scripts tick.</summary>
        public void Frame()
        {
            StandIn.NextFrame();
            foreach (int c in pressNext) { StandIn.ControlsHeld.Add(c); StandIn.ControlsJustPressed.Add(c); }
            pressNext.Clear();
            foreach (int c in releaseNext) { StandIn.ControlsHeld.Remove(c); StandIn.ControlsJustReleased.Add(c); }
            releaseNext.Clear();
            foreach (Script s in Scripts) s.RaiseTick();
        }

        public void Frames(int n) { for (int i = 0; i < n; i++) Frame(); }

        /// <summary>A key pressed and held for one frame.</summary>
        public void Key(Keys key)
        {
            StandIn.KeysHeld.Add(key);
            foreach (Script s in Scripts) s.RaiseKeyDown(key);
            Frame();
            // The key is let go without raising KeyUp, so scripts see the release only as the key
            // missing from KeysHeld; the script hook raises KeyUp on each script when a held key
            // is released.
            StandIn.KeysHeld.Remove(key);
            // Escape (control 200) and P (199) open the game's pause menu unless the frame disabled them; Escape closes it.
            if (StandIn.PauseMenu && key == Keys.Escape) { StandIn.PauseMenu = false; StandIn.Note("[host] the pause menu closes"); }
            else if (!StandIn.PauseMenu && (key == Keys.Escape && !StandIn.ControlsDisabled.Contains(200) || key == Keys.P && !StandIn.ControlsDisabled.Contains(199)))
            { StandIn.PauseMenu = true; StandIn.Note("[host] the pause menu opens"); }
        }

        /// <summary>Game controls pressed together for one frame, then released.</summary>
        public void Control(params int[] controls)
        {
            pressNext.AddRange(controls);
            Frame();
            releaseNext.AddRange(controls);
            Frame();
        }

        /// <summary>A mouse click at a point of the 1920x1080 screen.</summary>
        public void Click(float x, float y)
        {
            StandIn.ControlNormals[239] = x / 1920f;
            StandIn.ControlNormals[240] = y / 1080f;
            Frame();
            Control(237);
        }

        public void Quit()
        {
            foreach (Script s in Scripts) s.RaiseAborted();
        }

        private static EntityData Me => StandIn.Player;

        /// <summary>Runs one command line; returns what the player saw.</summary>
        public string Command(string line)
        {
            string[] w = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return "";
            var sb = new StringBuilder();
            float F(int i) => float.Parse(w[i], CultureInfo.InvariantCulture);
            switch (w[0].ToLowerInvariant())
            {
                case "key":
                    foreach (string k in w.Skip(1)) Key((Keys)Enum.Parse(typeof(Keys), k, true));
                    break;
                case "frames": Frames(int.Parse(w[1])); break;
                case "wait": Frames((int)Math.Ceiling(F(1) / StandIn.FrameStep)); break;
                case "control": Control(w.Skip(1).Select(int.Parse).ToArray()); break;
                case "hold": // controls held until released (a pad chord or a held button)
                    pressNext.AddRange(w.Skip(1).Select(int.Parse));
                    Frame();
                    break;
                case "release": releaseNext.AddRange(w.Skip(1).Select(int.Parse)); Frame(); break;
                case "pad": StandIn.KeyboardInUse = w.Length > 1 && w[1] == "off"; Frame(); break;
                case "click": Click(F(1), F(2)); break;
                case "move": // the cursor alone
                    StandIn.ControlNormals[239] = F(1) / 1920f;
                    StandIn.ControlNormals[240] = F(2) / 1080f;
                    Frame();
                    break;
                case "goto":
                    StandIn.Move(Me, new Vector3(F(1), F(2), w.Length > 3 ? F(3) : 0f));
                    if (w.Length > 4) Me.Heading = F(4);
                    StandIn.FollowLeader(Me); // the player's group walks along
                    StandIn.ControlNormals[31] = -1f; // the move stick pushed forward for the frame of the walk
                    Frame();
                    StandIn.ControlNormals.Remove(31);
                    break;
                case "face": Me.Heading = F(1); Frame(); break;
                case "waypoint": // the player's marker on the pause map, or none
                {
                    if (StandIn.GetBlip(StandIn.WaypointBlip) is BlipData old) old.Exists = false;
                    StandIn.WaypointBlip = 0;
                    if (w.Length > 2)
                    {
                        int b = StandIn.AddBlip(new Vector3(F(1), F(2), 0f), 0);
                        StandIn.Blips[b].Sprite = 8;
                        StandIn.WaypointBlip = b;
                    }
                    Frame();
                    break;
                }
                case "drive":
                {
                    int model = (int)Game.GenerateHash(w[1]);
                    EntityData car = StandIn.Entities.Values.Where(e => e.Exists && e.Kind == EntityKind.Vehicle && e.Model == model
                        && e.Position.DistanceTo(Me.Position) < 15f).OrderBy(e => e.Position.DistanceTo(Me.Position)).FirstOrDefault()
                        ?? StandIn.Create(EntityKind.Vehicle, model, Me.Position + new Vector3(2f, 0f, 0f), Me.Heading);
                    StandIn.PutIntoVehicle(Me, car, -1);
                    Frame();
                    sb.AppendLine("[host] driving " + w[1] + " #" + car.Handle);
                    break;
                }
                case "leave": StandIn.LeaveVehicle(Me); Frame(); break;
                case "speed": if (StandIn.Get(Me.Vehicle) is EntityData v) v.Speed = F(1); Frame(); break;
                case "aim":
                    Me.Aiming = w.Length > 1;
                    Me.Target = w.Length > 1 ? int.Parse(w[1]) : 0;
                    StandIn.AimedAt = Me.Target;
                    Frame();
                    break;
                case "shoot": // one or more entities, shot within the one frame
                {
                    // The last frame disabled the player's firing: no shot.
                    if (StandIn.FiringDisabled) { sb.AppendLine("[host] firing is disabled"); Frame(); break; }
                    Me.Shooting = true;
                    foreach (EntityData t in w.Skip(1).Select(h => StandIn.Get(int.Parse(h))).Where(t => t != null))
                    {
                        t.LastDamager = Me.Vehicle != 0 ? Me.Vehicle : Me.Handle;
                        StandIn.Kill(t, Me.Handle);
                    }
                    Frame();
                    Me.Shooting = false;
                    break;
                }
                case "wanted": StandIn.Wanted = Math.Min(StandIn.MaxWanted, int.Parse(w[1])); Frame(); break; // the police want the player, up to the cap
                case "hurt": Me.Health = Math.Max(1, Me.Health - int.Parse(w[1])); Frame(); break;
                case "die": StandIn.Kill(Me, 0); Frame(); break;
                case "respawn": Me.Dead = false; Me.Health = Me.MaxHealth; Frame(); break;
                case "hitch":
                {
                    EntityData car = StandIn.Get(Me.Vehicle);
                    EntityData trailer = StandIn.Entities.Values.Where(e => e.Exists && e.Kind == EntityKind.Vehicle && car != null && e.Handle != car.Handle
                        && GTA.Native.Natives.IsTrailer(e.Model) && e.Position.DistanceTo(Me.Position) < 25f)
                        .OrderBy(e => e.Position.DistanceTo(Me.Position)).FirstOrDefault();
                    if (car != null && trailer != null) car.Trailer = trailer.Handle;
                    Frame();
                    break;
                }
                case "hose":
                {
                    GTA.Native.Natives.Fires.RemoveAll(f => f.Pos.DistanceTo(Me.Position) < 30f);
                    foreach (EntityData e in StandIn.Entities.Values.Where(e => e.OnFire && e.Position.DistanceTo(Me.Position) < 30f)) e.OnFire = false;
                    Frame();
                    break;
                }
                case "traffic": StandIn.AddTraffic(int.Parse(w[1])); Frame(); break;
                case "look": sb.Append(Look()); break;
                case "map": sb.Append(Map()); break;
                case "screen": sb.Append(Screen()); break;
                case "me":
                    sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "[host] player #{0} at {1:0.#} {2:0.#} {3:0.#} health {4} armour {5} money {6} wanted {7}{8}",
                        Me.Handle, Me.Position.X, Me.Position.Y, Me.Position.Z, Me.Health, Me.Armor, StandIn.Money, StandIn.Wanted,
                        Me.Vehicle != 0 ? " in #" + Me.Vehicle : ""));
                    if (Me.Weapons.Count > 0)
                        sb.AppendLine("[host] weapons " + string.Join(", ", Me.Weapons.Select(kv => (WeaponHash)kv.Key + " (" + kv.Value + ")"))
                            + ", in hand " + (WeaponHash)Me.CurrentWeapon);
                    break;
                case "quit": Quit(); break;
                default: sb.AppendLine("[host] unknown command: " + w[0]); break;
            }
            lock (StandIn.Messages)
            {
                foreach (string m in StandIn.Messages) sb.AppendLine(m);
                StandIn.Messages.Clear();
            }
            return sb.ToString();
        }

        /// <summary>Every text drawn in the last frame with its position, top to bottom.</summary>
        public static string Screen()
        {
            var sb = new StringBuilder();
            foreach (var t in StandIn.Drawn.OrderBy(t => Math.Round(t.Item2)).ThenBy(t => t.Item1))
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0,5:0} {1,5:0}  {2}", t.Item1, t.Item2, t.Item3));
            return sb.ToString();
        }

        /// <summary>The entities within 100 m of the player.</summary>
        public static string Look()
        {
            var sb = new StringBuilder();
            foreach (EntityData e in StandIn.Entities.Values.Where(e => e.Exists && e.Handle != Me.Handle && e.Position.DistanceTo(Me.Position) < 100f)
                .OrderBy(e => e.Position.DistanceTo(Me.Position)))
            {
                BlipData b = StandIn.GetBlip(e.Blip);
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "#{0} {1} {2} at {3:0.#} {4:0.#} {5:0.#}{6}{7}{8}", e.Handle,
                    e.Kind.ToString().ToLowerInvariant(), GTA.Native.Natives.ModelName(e.Model), e.Position.X, e.Position.Y, e.Position.Z,
                    e.Dead ? " dead" : "", e.Vehicle != 0 ? " in #" + e.Vehicle : "", b != null ? " blip " + (b.Name ?? b.Sprite.ToString()) : ""));
            }
            return sb.ToString();
        }

        /// <summary>The blips on the map, nearest first: handle, name, position, the entity it marks, distance, route.</summary>
        public static string Map()
        {
            var sb = new StringBuilder();
            foreach (BlipData b in StandIn.Blips.Values.Where(b => b.Exists).OrderBy(b => Pos(b).DistanceTo(Me.Position)))
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "blip {0} {1} at {2:0.#} {3:0.#} {4:0.#}{5}, {6:0} m{7}", b.Handle,
                    b.Name ?? "sprite " + b.Sprite, Pos(b).X, Pos(b).Y, Pos(b).Z, b.Entity != 0 ? " on #" + b.Entity : "",
                    Pos(b).DistanceTo(Me.Position), b.Route ? " route" : ""));
            return sb.ToString();
        }

        private static Vector3 Pos(BlipData b) => StandIn.Get(b.Entity)?.Position ?? b.Position;

        public static int Main(string[] args)
        {
            string dir = Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
            if (!Directory.Exists(Path.Combine(dir, "scripts")))
            {
                Console.WriteLine("[host] run me with the game's executable in the game folder (see README): no scripts/ beside " + dir);
                return 1;
            }
            var host = new Host(dir);
            host.LoadScripts();
            Console.WriteLine("[host] game folder " + dir + ", scripts: " + string.Join(", ", host.Scripts.Select(s => s.Name)));
            host.Frames(3);
            Console.Write(host.Command("frames 1"));
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().StartsWith("#")) continue;
                Console.WriteLine("> " + line);
                try { Console.Write(host.Command(line)); }
                catch (Exception ex) { Console.WriteLine("[host] " + ex.GetType().Name + ": " + ex.Message); }
                if (line.Trim() == "quit") return 0;
            }
            host.Quit();
            return 0;
        }
    }
}

/*
 * Keeps a persistent set of gang graffiti tags on world walls and lets the player spray their own
 * gang's tag, sometimes over a rival's. Graffiti.Tick runs each frame: it draws the nearest tags
 * as scaleform movies, rescans twice a second (seeding rival tags in unseen districts and freeing
 * movies for tags that moved out of range), and probes for a paintable wall, storing the target on
 * the instance. TryPaint then starts a four-second spray whose end is detected by a later Tick,
 * which calls FinishPaint to spend a can, replace any rival tag, award capped authority and save.
 * All tags, cans and seeding state live in one GraffitiFile written to graffiti.json.
 */
namespace StreetsOfLS.Gangs
{
    using Core;
    using GTA;
    using GTA.Math;
    using GTA.Native;
    using StreetsOfLS.Ui;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Runtime.Serialization;
    using System.Security;

    /// <summary>
    /// One painted tag: wall hit point, wall surface normal, owning gang id, district and a seed
    /// that fixes its random tilt and size so it looks the same every frame and after reload.
    /// </summary>
    [DataContract]
    public class Tag
    {
        [DataMember(Order = 0)]
        public float X;

        [DataMember(Order = 0)]
        public float Y;

        [DataMember(Order = 0)]
        public float Z;

        [DataMember(Order = 1)]
        public float NX;

        [DataMember(Order = 1)]
        public float NY;

        [DataMember(Order = 1)]
        public float NZ;

        [DataMember(Order = 2)]
        public string Gang;

        [DataMember(Order = 3)]
        public int District;

        [DataMember(Order = 4)]
        public int Seed;

        /// <summary>
        /// Pos and Normal have no DataMember, so only the six float components are stored.
        /// </summary>
        public Vector3 Pos => new Vector3(X, Y, Z);

        public Vector3 Normal => new Vector3(NX, NY, NZ);
    }

    /// <summary>
    /// Everything written to disk: can count, all tags, districts already given rival tags, and the
    /// hourly authority budget.
    /// </summary>
    [DataContract]
    public class GraffitiFile
    {
        [DataMember(Order = 0)]
        public int Cans;

        [DataMember(Order = 1)]
        public List<Tag> Tags = new List<Tag>();

        /// <summary>
        /// District ids whose rival tags have been generated; a district is added before its tries,
        /// so it is seeded once even if no wall is found.
        /// </summary>
        [DataMember(Order = 2)]
        public List<int> Seeded = new List<int>();

        /// <summary>
        /// AuthHour is the play-time hour that AuthGiven belongs to; -1 matches no hour, so the
        /// first over-paint starts a fresh budget.
        /// </summary>
        [DataMember(Order = 3)]
        public int AuthHour = -1;

        [DataMember(Order = 4)]
        public float AuthGiven;
    }

    public class Graffiti
    {
        private const string FileName = "graffiti.json";

        private const float TagRange = 45f;
        private const float MinOwnGap = 12f;
        private const float OverpaintRange = 3f;
        private const float TagScale = 1.6f;
        private const float TextWidthPerScale = 0.7f;
        private const float WallHalfWidth = 0.8f;
        /// <summary>
        /// MaxDrawn limits how many tags get scaleform movies at once; MaxPerDistrict caps the
        /// player's own tags in one district.
        /// </summary>
        private const int MaxDrawn = 6;
        private const int MaxPerDistrict = 6;
        private const int RivalTagsPerDistrict = 3;
        private const string Dict = "switch@franklin@lamar_tagging_wall";
        private const string Anim = "lamar_tagging_wall_loop_lamar";

        // Font ids for tag text. -1 means the app's own font, which a name
        // with non-latin characters gets.
        private static readonly Dictionary<string, int> gangFonts = new Dictionary<string, int> {
            ["families"] = 5, ["ballas"] = 7, ["vagos"] = 11, ["aztecas"] = 11,
            ["marabunta"] = 11, ["lost"] = 4, ["kkangpae"] = 1, ["oneil"] = 0,
            ["madrazo"] = 11, ["cult"] = 10,
        };
        private static readonly int[] spareFonts = { 1, 5, 7, 0, 4, 10, 11 };

        private readonly GangWar gw;
        private readonly Random rnd = new Random();
        private GraffitiFile data = new GraffitiFile();
        private List<Tag> near = new List<Tag>();
        /// <summary>
        /// Per-tag scaleform movie handle and whether the gang name has already been sent to it.
        /// Tag has no Equals override, so keys match by object reference.
        /// </summary>
        private readonly Dictionary<Tag, (int, bool)> movies = new Dictionary<Tag, (int, bool)>();
        /// <summary>
        /// nextScan and paintUntil are Ui.Time deadlines; a paintUntil of 0 means no spray is in
        /// progress.
        /// </summary>
        private float nextScan;
        private float paintUntil;
        private Vector3 wallHit;
        private Vector3 wallNormal;
        /// <summary>
        /// Wall target found by the last Tick; TryPaint and FinishPaint rely on these still
        /// describing that wall.
        /// </summary>
        private Tag overTag;
        private bool canPaint;

        public Graffiti(GangWar gw) => this.gw = gw;

        private Settings S => this.gw.S;

        public int Cans => this.data.Cans;

        /// <summary>HUD status line for the current target, if any.</summary>
        public string Prompt { get; private set; }

        // ─── persistence ───

        public void Load()
        {
            // The null checks cover a stored file whose lists come back null, so later code can
            // use Tags and Seeded without checks.
            this.data = Storage.Load<GraffitiFile>(FileName) ?? new GraffitiFile();
            this.data.Tags ??= new List<Tag>();
            this.data.Seeded ??= new List<int>();
        }

        public void Save() => Storage.Save(FileName, this.data);

        public void Reset()
        {
            // Movies are released before data is replaced, since afterwards their tags can no
            // longer be reached through near.
            this.ClearDecals();
            this.data = new GraffitiFile();
            Storage.Delete(FileName);
        }

        public void AddCans(int n)
        {
            // Clamped at zero, so a removal larger than the stock empties it; only gains show a
            // toast.
            this.data.Cans = Math.Max(0, this.data.Cans + n);
            this.Save();
            if (n > 0)
            {
                Toast.Show(Loc.T("gr.cans"), $"+{n}", new Col(0xF2, 0xC5, 0x11, 255),
                    $"{Loc.T("gr.have")}: {this.data.Cans}", "cans");
            }
        }

        /// <summary>A dead enemy drops an aerosol sometimes.</summary>
        public void OnEnemyDown(Ped victim)
        {
            // Next(100) gives 0 to 99, so a CanDropChance of 25 drops a can on 25 of 100 kills.
            if (this.rnd.Next(100) < this.S.CanDropChance)
            {
                this.AddCans(1);
            }
        }

        /// <summary>
        /// Names containing any non-ASCII character get font -1, all others font 5.
        /// </summary>
        private static int FontFor(Gang g) =>
            g.Name.Any(ch => ch > 127) ? -1 : 5;

        /// <summary>
        /// Returns a ready movie handle for the tag, or 0 while it is unloaded or the tag's gang is
        /// unknown, so callers skip drawing that frame.
        /// </summary>
        private int MovieFor(Tag t)
        {
            Gang g = this.S.Find(t.Gang);
            if (g == null)
            {
                return 0;
            }
            if (!this.movies.TryGetValue(t, out var m))
            {
                // Requested once per tag and cached even before it loads, so later frames only
                // poll HAS_SCALEFORM_MOVIE_LOADED.
                m = (Function.Call<int>(Hash.REQUEST_SCALEFORM_MOVIE_INSTANCE, "CLUBHOUSE_NAME"), false);
                this.movies[t] = m;
            }
            if (m.Item1 == 0 || !Function.Call<bool>(Hash.HAS_SCALEFORM_MOVIE_LOADED, m.Item1))
            {
                return 0;
            }
            // The name is pushed once, on the first frame the movie is loaded, and the flag stops
            // it being resent.
            if (!m.Item2)
            {
                // The name goes inside font markup, so characters like < and & are escaped first.
                string name = SecurityElement.Escape(g.Name);
                Function.Call(Hash.BEGIN_SCALEFORM_MOVIE_METHOD, m.Item1, "SET_CLUBHOUSE_NAME");
                Function.Call(Hash.SCALEFORM_MOVIE_METHOD_ADD_PARAM_LITERAL_STRING,
                    $"<font color='#{g.Color & 0xFFFFFF:X6}'>{name}</font>");
                Function.Call(Hash.SCALEFORM_MOVIE_METHOD_ADD_PARAM_INT, 2);
                Function.Call(Hash.SCALEFORM_MOVIE_METHOD_ADD_PARAM_INT, FontFor(g));
                Function.Call(Hash.END_SCALEFORM_MOVIE_METHOD);
                this.movies[t] = (m.Item1, true);
            }
            return m.Item1;
        }

        private void Draw(Tag t)
        {
            int mv = this.MovieFor(t);
            if (mv == 0)
            {
                return;
            }
            Vector3 n = t.Normal;
            // Seeded by the tag, so the same roll (within ±6 degrees) and scale (0.85 to 1.15)
            // come out every frame.
            Random r = new Random(t.Seed);
            float roll = ((float)r.NextDouble() - 0.5f) * 12f;
            float scale = 0.85f + ((float)r.NextDouble() * 0.3f);
            // Turns the wall normal into a yaw facing out of the wall: normal (0,1,0) gives 180,
            // normal (1,0,0) gives 90.
            float heading = (float)(Math.Atan2(-n.X, n.Y) * 180 / Math.PI) + 180f;

            // Centre the drawing on the wall, not the scan point, then push it off
            // the surface so it renders in front instead of z-fighting with the wall.
            Vector3 right = new Vector3(-n.Y, n.X, 0f);
            if (right.Length() > 0.01f)
            {
                right.Normalize();
            }
            // With scale 1 the start point moves 1.6 × 0.7 / 2 = 0.56 along -right, and 0.04 out
            // from the wall.
            Vector3 at = t.Pos + (n * 0.04f) - (right * (TagScale * scale * TextWidthPerScale / 2f));

            Function.Call(Hash.DRAW_SCALEFORM_MOVIE_3D_SOLID,
                mv, at.X, at.Y, at.Z, 0f, roll, heading, 1f, 1f, 1f,
                TagScale * scale, TagScale * scale, 1f, 2);
        }

        /// <summary>
        /// Drops the tag from the drawn list and frees its movie; removing it from the saved tags
        /// is the caller's job.
        /// </summary>
        private void Erase(Tag t)
        {
            this.near.Remove(t);
            if (this.movies.TryGetValue(t, out var m))
            {
                ReleaseMovie(m.Item1);
                this.movies.Remove(t);
            }
        }

        private static void ReleaseMovie(int movie)
        {
            if (movie == 0)
            {
                return;
            }
            // The native takes a pointer to the handle, so the handle is written into a temporary
            // 8-byte buffer that is always freed.
            IntPtr p = Marshal.AllocHGlobal(8);
            try
            {
                Marshal.WriteInt64(p, movie);
                Function.Call(Hash.SET_SCALEFORM_MOVIE_AS_NO_LONGER_NEEDED, p);
            }
            finally
            {
                Marshal.FreeHGlobal(p);
            }
        }

        private void ReleaseFar()
        {
            // Copied to a list first because entries are removed from movies while iterating.
            foreach (Tag t in this.movies.Keys.Where(t => !this.near.Contains(t)).ToList())
            {
                ReleaseMovie(this.movies[t].Item1);
                this.movies.Remove(t);
            }
        }

        private void ClearDecals()
        {
            this.near.Clear();
            foreach (var m in this.movies.Values)
            {
                ReleaseMovie(m.Item1);
            }
            this.movies.Clear();
        }

        private void SeedRivalTags(Zone zone, Ped p)
        {
            // Skips unowned zones, the player's own gang's zones and districts already seeded.
            if (zone == null || zone.Gang == "" || zone.Gang == this.S.MyGangId || this.data.Seeded.Contains(zone.District))
            {
                return;
            }
            this.data.Seeded.Add(zone.District);
            int made = 0;
            for (int tries = 0; tries < 25 && made < RivalTagsPerDistrict; tries++)
            {
                double a = this.rnd.NextDouble() * Math.PI * 2;
                // Candidates lie in a ring 40 to 120 m from the player and must land on ground
                // inside the same zone.
                float d = 40f + ((float)this.rnd.NextDouble() * 80f);
                Vector3 c = p.Position + new Vector3((float)Math.Cos(a) * d, (float)Math.Sin(a) * d, 0);
                Vector3 g = GangAi.FindGround(new Vector2(c.X, c.Y), p.Position.Z);
                if (g == Vector3.Zero || !zone.Contains(g.X, g.Y))
                {
                    continue;
                }
                double h = this.rnd.NextDouble() * Math.PI * 2;
                Vector3 dir = new Vector3((float)Math.Cos(h), (float)Math.Sin(h), 0);
                // A 12 m horizontal ray from 1.4 m above the ground looks for a wall; hits whose
                // normal has |Z| above 0.3 are floors or slopes and are rejected.
                RaycastResult w = World.Raycast(g + new Vector3(0, 0, 1.4f), dir, 12f,
                    IntersectFlags.Map);
                if (!w.DidHit || Math.Abs(w.SurfaceNormal.Z) > 0.3f)
                {
                    continue;
                }
                this.data.Tags.Add(new Tag
                {
                    X = w.HitPosition.X,
                    Y = w.HitPosition.Y,
                    Z = w.HitPosition.Z,
                    NX = w.SurfaceNormal.X,
                    NY = w.SurfaceNormal.Y,
                    NZ = w.SurfaceNormal.Z,
                    Gang = zone.Gang,
                    District = zone.District,
                    Seed = this.rnd.Next(),
                });
                made++;
            }
            // Saved even when no tag was made, so the district stays marked as seeded.
            this.Save();
        }

        // ─── per-frame ───

        /// <summary>Draws nearby tags and looks for a wall to paint. Target and
        /// timing live on the instance for <see cref="TryPaint"/>.</summary>
        public void Tick(Ped p, Zone zone)
        {
            this.Prompt = null;
            if (p == null || !p.Exists())
            {
                return;
            }

            // Tags are drawn before any early return, so they stay visible while the player is
            // painting.
            foreach (Tag t in this.near)
            {
                this.Draw(t);
            }

            // Mid-paint: wait until the can empties.
            if (this.paintUntil > 0f)
            {
                this.Prompt = Loc.T("gr.painting");
                if (Ui.Time < this.paintUntil)
                {
                    return;
                }
                this.paintUntil = 0f;
                Function.Call(Hash.CLEAR_PED_TASKS, p);
                this.FinishPaint(zone);
                return;
            }

            if (Ui.Time >= this.nextScan)
            {
                this.nextScan = Ui.Time + 0.5f;
                this.SeedRivalTags(zone, p);
                Vector3 pos = p.Position;
                // Up to MaxDrawn tags within TagRange, nearest first; the rest lose their movies
                // in ReleaseFar.
                this.near = this.data.Tags.Where(t => t.Pos.DistanceTo(pos) < TagRange)
                    .OrderBy(t => t.Pos.DistanceTo(pos)).Take(MaxDrawn).ToList();
                this.ReleaseFar();
            }

            // Reset every frame, so TryPaint only acts on a target confirmed by the most recent
            // Tick.
            this.canPaint = false;
            if (p.IsInVehicle() || p.IsDead || p.IsInCombat || zone == null
                || string.IsNullOrEmpty(this.S.MyGangId) || this.S.Find(this.S.MyGangId) == null)
            {
                return;
            }

            // Reach is 1.6, from 0.6 above the player's position. The player is excluded
            // from the hit.
            RaycastResult hit = World.Raycast(p.Position + new Vector3(0, 0, 0.6f),
                p.ForwardVector, 1.6f, IntersectFlags.Map, p);
            if (!hit.DidHit || Math.Abs(hit.SurfaceNormal.Z) > 0.3f)
            {
                return;
            }
            Vector3 right = new Vector3(-hit.SurfaceNormal.Y, hit.SurfaceNormal.X, 0);
            if (right.Length() > 0.01f)
            {
                right.Normalize();
            }

            // A drawing needs real flat wall behind it, not a pole in the middle
            // of a view that just happens to end there.
            foreach (var probe in new[] { -1f, 1f })
            {
                RaycastResult side = World.Raycast(
                    hit.HitPosition + (hit.SurfaceNormal * 0.5f) + (right * (probe * WallHalfWidth)),
                    -hit.SurfaceNormal, 1f, IntersectFlags.Map, p);
                if (!side.DidHit || Math.Abs(side.SurfaceNormal.Z) > 0.3f
                    || Vector3.Dot(side.SurfaceNormal, hit.SurfaceNormal) < 0.9f)
                {
                    return;
                }
            }

            this.wallHit = hit.HitPosition;
            this.wallNormal = hit.SurfaceNormal;
            // Nearest rival tag within 3 m of the hit; when one exists, the spacing and district
            // caps below do not apply.
            this.overTag = this.data.Tags
                .Where(t => t.Gang != this.S.MyGangId && t.Pos.DistanceTo(this.wallHit) < OverpaintRange)
                .OrderBy(t => t.Pos.DistanceTo(this.wallHit)).FirstOrDefault();

            bool occupied = this.data.Tags.Any(t =>
                t.Gang == this.S.MyGangId && t.Pos.DistanceTo(this.wallHit) < MinOwnGap);
            bool saturated = this.data.Tags.Count(t =>
                t.District == zone.District && t.Gang == this.S.MyGangId) >= MaxPerDistrict;
            // Own tags are capped per district, not across the whole map.
            if (this.overTag == null && (occupied || saturated))
            {
                return;
            }

            this.canPaint = true;
            string what = this.overTag != null ? Loc.T("gr.over") : Loc.T("gr.paint");
            // The prompt appears even with no cans; TryPaint then explains the shortage instead of
            // painting.
            this.Prompt = this.data.Cans > 0
                ? $"{what}  ({Loc.T("gr.cans")}: {this.data.Cans})"
                : $"{what}  ({Loc.T("gr.nocans")})";
        }

        // ─── painting ───

        public void TryPaint()
        {
            Ped p = Game.Player.Character;
            if (!this.canPaint || this.paintUntil > 0f || p == null)
            {
                return;
            }
            if (this.data.Cans <= 0)
            {
                Toast.Show(Loc.T("gr.cans"), Loc.T("gr.nocans"), Theme.Accent, Loc.T("gr.where"), null);
                return;
            }

            // The dictionary is requested on every attempt; until it has loaded, a scenario plays
            // instead.
            Function.Call(Hash.REQUEST_ANIM_DICT, Dict);
            if (Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, Dict))
            {
                Function.Call(Hash.TASK_PLAY_ANIM, p, Dict, Anim, 4f, -4f, -1, 1, 0f, false, false, false);
            }
            else
            {
                // Scenario fallback while the dict is not loaded.
                Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, p, "WORLD_HUMAN_MAID_CLEAN", 0, true);
            }
            // Tick compares Ui.Time against this deadline, clears the ped's tasks after four
            // seconds and calls FinishPaint.
            this.paintUntil = Ui.Time + 4f;
        }

        private void FinishPaint(Zone zone)
        {
            if (zone == null)
            {
                return;
            }
            // TryPaint already refused to start with zero cans, so this does not go below zero in
            // that path.
            this.data.Cans--;
            string me = this.S.MyGangId;

            if (this.overTag != null)
            {
                this.Erase(this.overTag);
                // The rival gang's opinion of the player's gang changes through
                // Politics.AddOpinion with -1 and 2.
                this.data.Tags.Remove(this.overTag);
                this.gw.Politics.AddOpinion(this.overTag.Gang, me, "op.graffiti", -1f, 2f);
                Stats.Add("graffitiover", 1L);
            }

            Tag t = new Tag
            {
                X = this.wallHit.X,
                Y = this.wallHit.Y,
                Z = this.wallHit.Z,
                NX = this.wallNormal.X,
                NY = this.wallNormal.Y,
                NZ = this.wallNormal.Z,
                Gang = me,
                District = zone.District,
                Seed = this.rnd.Next(),
            };
            this.data.Tags.Add(t);
            // Added to near at once so the new tag draws before the next scan; near can briefly
            // hold more than MaxDrawn.
            this.near.Add(t);
            Stats.Add("graffiti", 1L);

            // Authority only grows from painting over somebody else's walls. Taking
            // a fresh wall is tagging, not defiance. The gain is capped per hour of play.
            if (this.overTag != null)
            {
                // The budget resets whenever the play-time hour changes, e.g. PlayTime 7300 s is
                // hour 2.
                int hour = (int)(this.S.PlayTime / 3600f);
                if (this.data.AuthHour != hour)
                {
                    this.data.AuthHour = hour;
                    this.data.AuthGiven = 0f;
                }
                float before = this.gw.Politics.Authority;
                float cap = this.S.GraffitiAuthCapX10 / 10f - this.data.AuthGiven;
                float per = this.S.GraffitiAuthorityX10 / 10f;
                float mul = this.S.AuthorityGain / 100f * Difficulty.Authority;
                if (cap > 0f && mul > 0f)
                {
                    // With a cap of 3.0, 2.5 already given, per 1.0 and mul 1, this passes
                    // min(1.0, 0.5) = 0.5.
                    this.gw.Politics.AddAuthority(Math.Min(per, cap / mul));
                }
                // The budget records the actual change in Authority, not the amount requested.
                this.data.AuthGiven += this.gw.Politics.Authority - before;
            }

            this.overTag = null;
            this.Save();
            Toast.Show(Loc.T("gr.done"), this.S.Find(me)?.Name ?? "",
                Col.Rgb(this.S.Find(me)?.Color ?? 0xFFFFFF, 255), $"{Loc.T("gr.cans")}: {this.data.Cans}",
                "graffiti");
        }

        /// <summary>
        /// Frees every scaleform movie and writes the current state to disk.
        /// </summary>
        public void Shutdown()
        {
            this.ClearDecals();
            this.Save();
        }
    }
}

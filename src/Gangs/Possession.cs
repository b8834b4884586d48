/*
 * Lets the player temporarily control a spawned, toughened gang fighter inside a district at war,
 * while their own ped is parked invincible, persistent and, when on foot, frozen. Toggle checks
 * Available and calls Start, which fades out, streams the district, searches its zones for ground,
 * spawns the fighter and swaps the player ped onto it. Tick drives the session while Active: a
 * body below the fatal health share triggers Rebody during a Feds defense, and Return otherwise.
 * Return swaps back and undoes the parking using the original, body, playerGroup and
 * originalFrozen fields set in Start.
 */
using System;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using StreetsOfLS.Core;
using StreetsOfLS.Ui;

namespace StreetsOfLS.Gangs
{
    public class Possession
    {
        /// <summary>
        /// Used as a share of MaxHealth, so with a PossessHealth of 500 the body counts as dead
        /// once its health drops below 150.
        /// </summary>
        private const float FatalShare = 0.3f;     // below this HP the body counts as dead
        private readonly GangWar gw;
        private readonly Random rnd = new Random();

        private Ped original;                      // the player's own body, kept parked
        private Ped body;                          // the fighter avatar
        private RelationshipGroup playerGroup;
        /// <summary>
        /// Set only when Start froze the original ped, so Return unfreezes only a ped it froze
        /// itself.
        /// </summary>
        private bool originalFrozen;

        public Possession(GangWar gw) { this.gw = gw; }
        private Settings S { get { return gw.S; } }

        public bool Active { get; private set; }
        public int District { get; private set; }

        /// District ready for a fight right NOW (0 = the player can't just jump in).
        public int Available(Zone zone)
        {
            // Returns 0 while possessing, with no gang chosen, with no live player ped, or while
            // the mission flag is set.
            if (Active || string.IsNullOrEmpty(S.MyGangId)) return 0;
            var p = Game.Player.Character;
            if (p == null || !p.Exists() || p.IsDead || Function.Call<bool>(Hash.GET_MISSION_FLAG)) return 0;
            int defending = gw.Feds.DefendingDistrict;
            // A Feds defense comes before any war; if the player already stands in the defended
            // district, the war search below runs instead.
            if (defending != 0 && (zone == null || zone.District != defending)) return defending;
            // Takes the first war in list order that involves the player's gang in an active
            // district, skipping the district the player is standing in.
            var w = gw.Map.Wars.FirstOrDefault(x =>
                (x.Defender == S.MyGangId || x.Attacker == S.MyGangId) &&
                gw.Map.DistrictActive(x.District, S) &&
                (zone == null || zone.District != x.District));
            return w == null ? 0 : w.District;
        }

        public void Toggle(Zone zone)
        {
            // While possessing, the toggle steps back without forfeiting anything.
            if (Active) { Return(false); return; }
            int d = Available(zone);
            if (d == 0) { Toast.Show(Loc.T("pos.title"), Loc.T("pos.none"), Theme.Accent); return; }
            Start(d);
        }

        public void Start(int district)
        {
            var gang = S.Find(S.MyGangId);
            original = Game.Player.Character;
            if (gang == null || original == null || !original.Exists()) return;
            Stats.Add("possessions", 1);

            var zones = gw.Map.DistrictZones(district);
            Vector2 c = gw.Map.DistrictCenter(district);

            // Fading out first hides the streaming wait and the ped swap; Fade blocks up to about
            // 600 ms until the screen is black.
            Fade(true);
            Function.Call(Hash.SET_FOCUS_POS_AND_VEL, c.X, c.Y, 50f, 0f, 0f, 0f);
            Function.Call(Hash.NEW_LOAD_SCENE_START_SPHERE, c.X, c.Y, 50f, 250f, 0);
            Vector3 ground = Vector3.Zero;
            // Up to 150 passes of 40 ms, about 6 s; load completion is checked only after 21
            // passes, so the wait is at least about 0.84 s.
            for (int i = 0; i < 150; i++)
            {
                Function.Call(Hash.REQUEST_COLLISION_AT_COORD, c.X, c.Y, 50f);
                Function.Call(Hash.REQUEST_PATH_NODES_IN_AREA_THIS_FRAME, c.X - 300f, c.Y - 300f, c.X + 300f, c.Y + 300f);
                if (i > 20 && Function.Call<bool>(Hash.IS_NEW_LOAD_SCENE_LOADED) &&
                    Function.Call<bool>(Hash.ARE_NODES_LOADED_FOR_AREA, c.X - 300f, c.Y - 300f, c.X + 300f, c.Y + 300f)) break;
                Frame.Wait(40);
            }
            // Up to 12 random points in random zones of the district; a point is kept only if
            // ground is found and still lies inside the zones, with Vector3.Zero meaning not
            // found.
            for (int tries = 0; tries < 12 && ground == Vector3.Zero; tries++)
            {
                var z = zones[rnd.Next(zones.Count)];
                var cand = GangAi.FindGround(new Vector2(z.X1 + (float)rnd.NextDouble() * (z.X2 - z.X1),
                    z.Y1 + (float)rnd.NextDouble() * (z.Y2 - z.Y1)), 50f);
                if (cand != Vector3.Zero && GangAi.InZones(zones, cand)) ground = cand;
            }
            Function.Call(Hash.NEW_LOAD_SCENE_STOP);
            // On failure the focus is cleared and the screen faded back in, and Active stays
            // false.
            if (ground == Vector3.Zero || (body = gw.Ai.SpawnGangPed(gang, ground)) == null)
            {
                Function.Call(Hash.CLEAR_FOCUS);
                Fade(false);
                Toast.Show(Loc.T("pos.title"), Loc.T("pos.fail"), Theme.Accent);
                return;
            }
            Toughen(body);

            // The group is read before CHANGE_PLAYER_PED so the avatar can be moved into it
            // afterwards.
            playerGroup = original.RelationshipGroup;
            gw.Ai.SuspendCompanions(original); // your squad stays behind
            Function.Call(Hash.SET_ENTITY_INVINCIBLE, original, true);
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, original, true);
            original.IsPersistent = true;
            // Only a ped on foot is frozen; a ped in a vehicle is left unfrozen.
            originalFrozen = !original.IsInVehicle();
            if (originalFrozen) Function.Call(Hash.FREEZE_ENTITY_POSITION, original, true);   // a frozen decoy

            Function.Call(Hash.CHANGE_PLAYER_PED, Game.Player, body, true, true);
            body.RelationshipGroup = playerGroup;
            Function.Call(Hash.CLEAR_FOCUS);

            // Active and District are set only after a successful swap; Tick and Return depend on
            // them.
            Active = true;
            District = district;
            Fade(false);
            Toast.Show(Loc.T("pos.title"), gw.Map.AreaName(district), Col.Rgb(gang.Color, 255), Loc.T("pos.start.note"));
            Log.Write(string.Format("Possession: fighter in district {0}.", district));
        }

        private void Toughen(Ped ped)
        {
            // Max health is raised before current health so the full value fits under the new
            // maximum.
            Function.Call(Hash.SET_PED_MAX_HEALTH, ped, S.PossessHealth);
            Function.Call(Hash.SET_ENTITY_HEALTH, ped, S.PossessHealth);
            Function.Call(Hash.SET_PED_SUFFERS_CRITICAL_HITS, ped, false);
            ped.Armor = 100;
            ped.Weapons.Give(WeaponHash.MicroSMG, 600, true, true);
            ped.Weapons.Give(WeaponHash.Pistol, 200, false, true);
        }

        public void Tick()
        {
            if (!Active) return;
            // True when the Feds defense is in this same district.
            bool defending = gw.Feds.DefendingDistrict == District;
            // Counts a missing, despawned or dead body as dead, as well as one under the health
            // share.
            bool dead = body == null || !body.Exists() || body.IsDead || body.Health < body.MaxHealth * FatalShare;
            if (dead)
            {
                // Outside a defense a dead body ends the possession with a loss, which forfeits
                // the district.
                if (defending)
                {
                    // A true result allows another avatar; Rebody itself ends the possession
                    // without a loss if no spawn point or ped is found.
                    if (gw.Feds.OnBodyLost()) { Rebody(); return; }
                    if (Active) Return(false); // no new avatar available – graceful fallback
                }
                else { Return(true); return; }
            }
            // The fight ended (turf won/captured) – step back automatically.
            if (gw.Wars.WarIn(District) == null && !defending) Return(false);
        }

        /// <summary>Sends another agent into the district to take that same body over.</summary>
        private void Rebody()
        {
            var gang = S.Find(S.MyGangId);
            var dead = body;
            // The fallen body's position anchors the search; Vector3.Zero when it no longer
            // exists.
            Vector3 at = dead != null && dead.Exists() ? dead.Position : Vector3.Zero;
            var zones = gw.Map.DistrictZones(District);
            Vector3 ground = Vector3.Zero;
            // The first 6 tries pick within 40 units of the fallen body at its height, e.g. from x
            // = 100 a point in [60, 140); later tries use random points across the zones.
            for (int tries = 0; tries < 12 && ground == Vector3.Zero; tries++)
            {
                var z = zones[rnd.Next(zones.Count)];
                var cand = GangAi.FindGround(tries < 6 && at != Vector3.Zero
                    ? new Vector2(at.X + (float)(rnd.NextDouble() - 0.5) * 80f, at.Y + (float)(rnd.NextDouble() - 0.5) * 80f)
                    : new Vector2(z.X1 + (float)rnd.NextDouble() * (z.X2 - z.X1), z.Y1 + (float)rnd.NextDouble() * (z.Y2 - z.Y1)), at != Vector3.Zero ? at.Z : 50f);
                if (cand != Vector3.Zero && GangAi.InZones(zones, cand)) ground = cand;
            }
            var avatar = gang == null || ground == Vector3.Zero ? null : gw.Ai.SpawnGangPed(gang, ground);
            if (avatar == null) { Return(false); return; }

            Toughen(avatar);
            Fade(true);
            Function.Call(Hash.CHANGE_PLAYER_PED, Game.Player, avatar, true, true);
            avatar.RelationshipGroup = playerGroup;
            body = avatar;
            // The old body is killed and released only after control has moved to the new avatar.
            if (dead != null && dead.Exists()) { Function.Call(Hash.SET_ENTITY_HEALTH, dead, 0); dead.MarkAsNoLongerNeeded(); }
            Fade(false);
            Stats.Add("possessions", 1);
            Toast.Show(Loc.T("pos.title"), Loc.T("fed.nextbody"), new Col(60, 110, 240, 255));
        }

        public void Return(bool lost)
        {
            // Active is cleared first, so any further call returns at once.
            if (!Active) return;
            Active = false;
            Fade(true);
            if (original != null && original.Exists())
            {
                Function.Call(Hash.CHANGE_PLAYER_PED, Game.Player, original, true, true);
                // The ped is unfrozen only if Start froze it.
                if (originalFrozen) Function.Call(Hash.FREEZE_ENTITY_POSITION, original, false);
                Function.Call(Hash.SET_ENTITY_INVINCIBLE, original, false);
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, original, false);
                gw.Ai.ResumeCompanions(original);
            }
            if (body != null && body.Exists())
            {
                // On a loss the fighter is left dead; either way it is released to the game.
                if (lost) Function.Call(Hash.SET_ENTITY_HEALTH, body, 0); // the fighter stays fallen
                body.MarkAsNoLongerNeeded();
            }
            body = null;
            Fade(false);
            // Only a loss forfeits the district to the war logic.
            if (lost) { gw.Wars.Forfeit(District); Toast.Show(Loc.T("pos.title"), Loc.T("pos.lost"), Theme.Accent, Loc.T("pos.lost.note")); }
            Log.Write(string.Format("Possession over (lost: {0}).", lost));
        }

        private static void Fade(bool @out)
        {
            // Only a fade-out waits, polling up to 30 times 20 ms; a fade-in returns at once and
            // completes on its own.
            Function.Call(@out ? Hash.DO_SCREEN_FADE_OUT : Hash.DO_SCREEN_FADE_IN, 400);
            if (!@out) return;
            for (int i = 0; i < 30 && !Function.Call<bool>(Hash.IS_SCREEN_FADED_OUT); i++) Frame.Wait(20);
        }

        public void Shutdown() { if (Active) Return(false); }
    }
}

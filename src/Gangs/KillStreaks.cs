/*
 * Tracks kill chains and sprees in the player's fights and turns each milestone into a timed
 * banner, stats, an authority gain and a sound. OnKill feeds both counters, and Tick, EndFight and
 * a change of district reset them. Announce shows the callout, and Play looks for a matching voice
 * file.
 */
using System;
using System.IO;
using System.Linq;
using GTA;
using StreetsOfLS.Ui;
using StreetsOfLS.Core;

namespace StreetsOfLS.Gangs
{
    /// <summary>Callouts for kill chains: DOUBLE / MULTI / MEGA / ULTRA / MONSTER KILL
    /// inside a few seconds, SPREE / RAMPAGE / DOMINATING / UNSTOPPABLE / GODLIKE /
    /// WICKED SICK across a whole fight without dying.</summary>
    public class KillStreaks
    {
        private readonly GangWar gw;
        private int chain;          // current multi-kill chain
        private int spree;          // kills this life, this fight
        private bool wasDead;
        /// <summary>
        /// District of the fight being counted; -1 means none.
        /// </summary>
        private int fight = -1;
        /// <summary>
        /// Starts far in the past so the first kill always begins a new chain.
        /// </summary>
        private float lastKill = -100f;

        private const float MultiWindow = 4f;
        private static readonly (int n, string id, float auth)[] Multi = new[]
        {
            (2, "double", 0.1f), (3, "multi", 0.2f), (4, "mega", 0.3f),
            (5, "ultra", 0.4f), (6, "monster", 0.5f),
        };
        private static readonly (int n, string id, float auth)[] Sprees = new[]
        {
            (5, "spree", 0.1f), (10, "rampage", 0.2f), (15, "dominating", 0.3f),
            (20, "unstoppable", 0.4f), (25, "godlike", 0.5f), (30, "wickedsick", 0.5f),
        };

        public KillStreaks(GangWar gw) { this.gw = gw; }

        public string Banner { get; private set; }
        public float BannerUntil { get; private set; }
        public int Spree { get { return spree; } }

        /// <summary>Called for every kill; gang is null for civilians.</summary>
        public void OnKill(string gang, int district)
        {
            if (string.IsNullOrEmpty(gang) || gang == gw.S.MyGangId) return;
            // A kill in another district starts a fresh fight, so chains and sprees never carry
            // over between districts.
            if (district != fight) { Reset(); fight = district; }

            float now = Ui.Ui.Time;
            // A kill within four seconds of the last one extends the chain, and any later kill
            // restarts it at 1.
            chain = now - lastKill <= MultiWindow ? chain + 1 : 1;
            lastKill = now;
            spree++;
            Stats.Max("bestchain", chain);
            Stats.Max("bestspree", spree);

            // Spree milestones win over multi-kills, so there is at most one callout per kill.
            // Past 30, every fifth kill repeats the top callout.
            foreach (var s in Sprees)
                if (s.n == spree) { Announce(s.id, s.auth); return; }
            if (spree > 30 && spree % 5 == 0) { Announce("wickedsick", 0.5f); return; }

            if (chain >= 2)
            {
                // Chain 2 maps to index 0 and chain 6 to index 4. After a monster the chain is
                // zeroed, so a further quick kill counts as 1 again.
                var m = Multi[Math.Min(chain, 6) - 2];
                if (chain >= 6) chain = 0;     // a monster resets the string
                Announce(m.id, m.auth);
            }
        }

        public void Tick(Ped player)
        {
            bool dead = player != null && player.Exists() && player.IsDead;
            // Resets only on the tick the player becomes dead, not on every tick while the player
            // stays dead.
            if (dead && !wasDead) Reset();     // dying ends the spree
            wasDead = dead;
        }

        public void EndFight(int district) { if (district == fight) Reset(); }

        private void Reset() { spree = 0; chain = 0; fight = -1; }

        private void Announce(string id, float authority)
        {
            Banner = Loc.T("ks." + id);
            BannerUntil = Ui.Ui.Time + 2.5f;
            Stats.Add("ks." + id);
            Stats.Add("streaks");
            // Authority is scaled by the difficulty multiplier. The fallback sound plays when the
            // voice is off or no file is found.
            gw.Politics.AddAuthority(authority * Difficulty.StreakAuthority);
            if (!gw.S.StreakVoiceOn || !Play(gw.S.StreakVoice, id))
                Gfx.Sound("CHECKPOINT_PERFECT", "HUD_MINI_GAME_SOUNDSET");
            Log.Write("Streak: " + id + " (chain " + chain + ", spree " + spree + ").");
        }

        /// <summary>Plays sounds/streaks/&lt;voice&gt;/streak_&lt;id&gt;.mp3 when it exists.</summary>
        private static bool Play(string voice, string id)
        {
            string file = "streak_" + id;
            // Candidates are tried in order, the voice-specific mp3 and wav first and then the
            // generic ones, each mapped through Storage.PathOf before the existence check.
            string path = new[]
            {
                Path.Combine("sounds", "streaks", voice, file + ".mp3"),
                Path.Combine("sounds", "streaks", voice, file + ".wav"),
                Path.Combine("sounds", file + ".mp3"),
                Path.Combine("sounds", file + ".wav"),
            }.Select(Storage.PathOf).FirstOrDefault(File.Exists);
            if (path == null) return false;
            // The streak alias is closed before it is opened again for the new file, and the file
            // is then played from the start.
            Audio.Send("close streak");
            Audio.Send("open \"" + path + "\" type mpegvideo alias streak");
            Audio.Send("setaudio streak volume to 1000");
            Audio.Send("play streak from 0");
            return true;
        }
    }
}

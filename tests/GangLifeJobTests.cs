using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using GTA;
using GTA.Math;
using StreetsOfLS.Core;
using StreetsOfLS.Gangs;
using Xunit;

namespace StreetsOfLS.Tests
{
    /// <summary>
    /// Gang life: wars, supply vans, possession, graffiti, hangouts and the keeper, police raids,
    /// hitmen and streaks, the crew and the gang settings page.
    /// </summary>
    public class GangLifeJobTests
    {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        const string Mine = "families";

        // ---- the program, started over a save of an earlier session --------------------------

        /// <summary>The program as the host starts it, over a save with Gang War on, The Families
        /// as the player's gang, debug mode on and the largest zones (a quick map); <paramref
        /// name="tune"/> edits that save.</summary>
        static Play Started(Action<Settings> tune = null, Action before = null)
        {
            return new Play(dir =>
            {
                var s = new Settings { GangWarEnabled = true, MyGangId = Mine, DebugMode = true, TutorialEnabled = false,
                    ZoneMin = 200, ZoneMax = 600, DistrictSize = 1000 };
                tune?.Invoke(s);
                Storage.Save("settings.json", s);
                before?.Invoke();
            });
        }

        static GangWar Gw(Play play) => (GangWar)typeof(Main).GetField("gangWar", Any).GetValue(play.Host.Scripts.OfType<Main>().Single());

        static EntityData Me => StandIn.Player;

        /// <summary>Clicks the text drawn on the screen (the first line that starts with it).</summary>
        static void Click(Play play, string text)
        {
            foreach (string line in play.Screen.Split('\n'))
            {
                Match m = Regex.Match(line, @"^\s*(\d+)\s+(\d+)\s\s(.*)$");
                if (!m.Success || m.Groups[1].Value == "0" || !m.Groups[3].Value.Trim().StartsWith(text)) continue;
                play.Do("click " + (int.Parse(m.Groups[1].Value) + 5) + " " + m.Groups[2].Value, "frames 12");
                return;
            }
            throw new Exception("Not on the screen: " + text + "\n" + play.Screen);
        }

        /// <summary>F3, the Gang War tile, then a card of its page.</summary>
        static void OpenGangPage(Play play, string card)
        {
            play.Do("key F3", "frames 12");
            Click(play, "Gang War");
            Click(play, card);
        }

        static void Go(Play play, Vector2 at) => play.Do(string.Format(CultureInfo.InvariantCulture, "goto {0} {1}", at.X, at.Y));

        static void Go(Play play, Vector3 at, float heading = 0f)
            => play.Do(string.Format(CultureInfo.InvariantCulture, "goto {0} {1} 0 {2}", at.X, at.Y, heading));

        static EntityData[] LivingPeds(Func<EntityData, bool> which) => StandIn.Entities.Values
            .Where(e => e.Exists && e.Kind == EntityKind.Ped && !e.Dead && e.Handle != StandIn.PlayerPed && which(e)).ToArray();

        static string BlipName(EntityData e) => StandIn.GetBlip(e.Blip)?.Name;

        static BlipData MapBlip(string name) => StandIn.Blips.Values.FirstOrDefault(b => b.Exists && b.Name != null && b.Name.StartsWith(name));

        /// <summary>Shoots every living ped marked with the gang's name until <paramref name="done"/>.</summary>
        static void ShootDown(Play play, string gangName, Func<bool> done, int rounds = 80)
        {
            for (int i = 0; i < rounds && !done(); i++)
            {
                foreach (EntityData e in LivingPeds(e => BlipName(e) == gangName)) play.Do("shoot " + e.Handle);
                play.Do("frames 10");
            }
        }

        // ---- one test a job ------------------------------------------------------------------

        [Fact]
        public void AWarOnYourGangIsWonOnTheSpotByShootingTheAttackers()
        {
            using (var play = Started())
            {
                GangWar gw = Gw(play);
                OpenGangPage(play, "Settings");
                Click(play, "Test: a gang attacks your gang");
                play.Do("frames 5");
                Assert.Contains("YOUR DISTRICT IS UNDER ATTACK", play.Screen);
                WarState war = gw.Map.Wars.Single();
                Assert.Equal(Mine, war.Defender);
                Assert.NotNull(MapBlip("Gang war"));

                Go(play, gw.Map.DistrictZones(war.District)[0].Center);
                play.Do("frames 20");
                Assert.Contains("GANG WAR", play.Screen);
                ShootDown(play, gw.S.Find(war.Attacker).Name, () => gw.Map.Wars.Count == 0);

                Assert.Empty(gw.Map.Wars);
                Assert.Equal(Mine, gw.Map.DistrictOwner(war.District));
                Assert.Contains("Victory for your gang", play.Screen);
                Assert.Null(MapBlip("Gang war"));
            }
        }

        [Fact]
        public void JTakesOverAFighterInTheWarAndTheFallenFighterLosesIt()
        {
            using (var play = Started())
            {
                GangWar gw = Gw(play);
                OpenGangPage(play, "Settings");
                Click(play, "Test: a gang attacks your gang");
                WarState war = gw.Map.Wars.Single();
                int me = StandIn.PlayerPed;

                play.Do("key J", "frames 3");
                Assert.NotEqual(me, StandIn.PlayerPed);
                Assert.Equal(war.District, gw.Map.ZoneAt(Me.Position, gw.S).District);
                Assert.Equal(gw.S.PossessHealth, Me.Health);
                Assert.Contains("FIGHTER CONTROL", play.Screen);

                play.Do("hurt " + gw.S.PossessHealth, "frames 3");
                Assert.Equal(me, StandIn.PlayerPed);
                Assert.Contains("Your fighter fell", play.Screen);
                Assert.Empty(gw.Map.Wars);
                Assert.Equal(war.Attacker, gw.Map.DistrictOwner(war.District));
            }
        }
    }
}

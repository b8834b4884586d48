using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using GTA;
using StandInHost;
using StreetsOfLS.Core;
using StreetsOfLS.Gangs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StreetsOfLS.Tests
{
    /// <summary>
    /// The program as the host starts it, in the tests' own game folder: a fresh world and data
    /// folder, Main created by the host and ticked until its first frame with a player ran Startup.
    /// </summary>
    public sealed class Play : IDisposable
    {
        public readonly Host Host = new Host(Path.GetDirectoryName(Storage.Dir));

        public Play(Action<string> before = null)
        {
            Fresh();
            before?.Invoke(Storage.Dir);
            Host.Load(typeof(Main).Assembly);
            Host.Frames(2);
        }

        /// <summary>An empty world and no files of the mod's.</summary>
        public static void Fresh()
        {
            StandIn.Reset();
            if (Directory.Exists(Storage.Dir)) Directory.Delete(Storage.Dir, true);
            Directory.CreateDirectory(Storage.Dir);
        }

        public string Do(params string[] commands)
        {
            string seen = "";
            foreach (string c in commands) seen += Host.Command(c);
            return seen;
        }

        public string Screen => Host.Screen();
        public static string File(string name) => System.IO.File.ReadAllText(Storage.PathOf(name));
        public static bool Has(string name) => System.IO.File.Exists(Storage.PathOf(name));

        public void Dispose() => Host.Quit();
    }

    /// <summary>The helpers that the tests share.</summary>
    public static class Harness
    {
        public const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        public static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, Any).GetValue(o);

        /// <summary>The program's Main, as the host created it.</summary>
        public static Main MainOf(Play play) => play.Host.Scripts.OfType<Main>().Single();

        public static GangWar Gw(Play play) => Field<GangWar>(MainOf(play), "gangWar");

        /// <summary>The gang war alone over a fresh world and data folder (<paramref name="settings"/> saved first), the map
        /// generated, the war on, The Families the player's gang.</summary>
        public static GangWar GangWorld(Settings settings = null)
        {
            Play.Fresh();
            Ui.Ui.Time = 1000f;
            if (settings != null) Storage.Save("settings.json", settings);
            var gw = new GangWar();
            gw.Init();
            gw.SetEnabled(true);
            gw.S.MyGangId = gw.S.Gangs[0].Id;
            return gw;
        }

        /// <summary>The screen's lines as (x, y, text), top to bottom.</summary>
        public static (float X, float Y, string Text)[] Lines(Play play)
            => play.Screen.Split('\n').Where(l => l.Length > 13).Select(l => (
                float.Parse(l.Substring(0, 5), CultureInfo.InvariantCulture),
                float.Parse(l.Substring(6, 5), CultureInfo.InvariantCulture), l.Substring(13).TrimEnd('\r'))).ToArray();

        /// <summary>Clicks a text that the last frame drew, moved by (dx, dy), then runs <paramref name="then"/>: the nth
        /// line that is the text (the last one when nth is 0, the one on the row of another text with <paramref name="row"/>),
        /// else the nth line that starts with it, top to bottom.</summary>
        public static string Click(Play play, string text, int nth = 1, float dx = 0, float dy = 0, string row = null, string then = "frames 12")
        {
            var lines = Lines(play);
            var found = lines.Where(l => l.Text == text).ToArray();
            if (found.Length == 0) found = lines.Where(l => l.X > 0 && l.Text.Trim().StartsWith(text)).ToArray();
            Assert.True(found.Length >= Math.Max(nth, 1), "not on screen: " + text + "\n" + play.Screen);
            var t = row != null ? found.OrderBy(l => Math.Abs(l.Y - lines.First(r => r.Text == row).Y)).First()
                : nth == 0 ? found.Last() : found[nth - 1];
            return play.Do(string.Format(CultureInfo.InvariantCulture, "click {0} {1}", t.X + dx, t.Y + dy), then);
        }
    }
}

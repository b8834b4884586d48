using System;
using System.IO;
using GTA;
using StandInHost;
using StreetsOfLS.Core;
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
}

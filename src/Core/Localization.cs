/*
 * Picks English or Russian text: Refresh sets the language flags, and T looks a key up in several
 * string tables and returns one side of its pair, using the flag Refresh last set.
 */
using GTA;

namespace StreetsOfLS.Core
{
    public static partial class Loc
    {
        public static bool IsRussian { get; private set; }
        public static bool GameIsRussian { get; private set; }

        public static void Refresh()
        {
            GameIsRussian = Game.Language == Language.Russian;
            // A choice of "ru" forces Russian and "en" forces English; any other value follows the
            // game's language.
            IsRussian = Choice == "ru" || (Choice != "en" && GameIsRussian);
        }

        public static string T(string key)
        {
            // The first table holding the key wins, so a key repeated in a later table is never
            // reached.
            if (Strings.TryGetValue(key, out var val) || 
                PoliticsStrings.TryGetValue(key, out val) ||
                ProgressStrings.TryGetValue(key, out val) ||
                JobStrings.TryGetValue(key, out val) ||
                EndgameStrings.TryGetValue(key, out val) ||
                PropertyStrings.TryGetValue(key, out val))
            {
                return IsRussian ? val.Item2 : val.Item1;
            }
            return key; // Fallback
        }
    }
}

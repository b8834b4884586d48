/*
 * Declares the gang alert levels, the mission kinds and the set of pact names as string constants.
 */
namespace StreetsOfLS.Gangs
{
    /// <summary>
    /// Values run from 0 to 2 in declaration order.
    /// </summary>
    public enum Alert { Calm, Provoked, Hostile }
    public enum MissionKind { Brawl, Negotiate, Raid, BossCar, Deal }

    // One source for the pact strings.
    public static class PactKind
    {
        public const string Truce = "truce", Nap = "nap", Alliance = "alliance",
                            Tribute = "tribute", Vassal = "vassal", Business = "business",
                            Vendetta = "vendetta";
    }
}

/*
 * Shared state of the gang politics class: the saved PoliticsData object that every other part
 * reads and writes, plus fixed tables for seeded rivalries, council roles, diplomatic action ids
 * and the event list filled from the events resource.
 */
using System.Collections.Generic;

namespace StreetsOfLS.Gangs
{
    public partial class Politics
    {
        public PoliticsData D { get; private set; } = new PoliticsData();

        /// <summary>
        /// Opinion biases applied once per save, in both directions, by OnActivated; a pair is
        /// skipped when either gang is missing.
        /// </summary>
        private static readonly (string a, string b, int bias)[] Rivalries =
        {
            ("families", "ballas", -45),
            ("vagos", "aztecas", -45),
            ("ballas", "vagos", -20),
            ("families", "vagos", -15),
            ("lost", "oneil", -25),
            ("lost", "madrazo", -20),
            ("marabunta", "vagos", -15),
            ("kkangpae", "marabunta", -10),
            ("cult", "lost", -15),
            ("madrazo", "aztecas", -10),
        };

        public static readonly string[] Roles = { "enforcer", "treasurer", "envoy", "spymaster", "recruiter", "mechanic", "lawyer" };
        public static readonly string[] DiploActions = { "truce", "nap", "alliance", "joint", "borrow", "demand", "pay", "vassal", "liege", "bribe", "swap", "business", "sellinfo", "ransom", "vendetta", "betray", "cancel" };

        private static readonly List<EventDef> Events = new List<EventDef>();
    }
}

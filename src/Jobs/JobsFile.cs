using System.Collections.Generic;
using System.Runtime.Serialization;

namespace StreetsOfLS.Jobs
{
    /// <summary>Side jobs on/off, bonuses, personal bests, and the traffic
    /// settings.</summary>
    [DataContract]
    public class JobsFile
    {
        /// <summary>
        /// Initializers only apply to a new object. On load, DataContractSerializer skips
        /// constructors, so a member missing from the file stays null or 0.
        /// </summary>
        [DataMember(Order = 0)] public Dictionary<string, bool> Enabled = new Dictionary<string, bool>();
        [DataMember(Order = 1)] public Dictionary<string, bool> Bonus = new Dictionary<string, bool>();
        [DataMember(Order = 2)] public Dictionary<string, int> Best = new Dictionary<string, int>();
        /// <summary>Percent of nearby traffic swapped to online cars, 0-100.</summary>
        [DataMember(Order = 3)] public int TrafficShare = 30;
        /// <summary>Model hashes of peds that are driven online.</summary>
        [DataMember(Order = 4)] public List<int> OnlineDriven = new List<int>();
        /// <summary>Saved ped density, if any.</summary>
        [DataMember(Order = 5)] public int? PedDensity;
        /// <summary>Saved traffic density, if any.</summary>
        [DataMember(Order = 6)] public int? TrafficDensity;
        /// <summary>Model hashes of the vehicles kept out of online traffic.</summary>
        [DataMember(Order = 7)] public List<int> TrafficBlocked;
    }
}

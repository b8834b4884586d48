/*
 * Holds serializable records for crew members and the list that stores them, with each DataMember
 * Order fixing where a field sits in the serialized form. Friend adds a display name and a level
 * computed from experience, capped by Crew limits.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace StreetsOfLS.Gangs
{
    [DataContract] public class Friend
    {
        [DataMember(Order = 0)] public string Id;
        [DataMember(Order = 1)] public string First;
        [DataMember(Order = 2)] public string Nick;
        [DataMember(Order = 3)] public string Last;
        [DataMember(Order = 4)] public string Model;
        [DataMember(Order = 5)] public bool Female;
        [DataMember(Order = 6)] public string Perk;
        [DataMember(Order = 7)] public int Xp;
        [DataMember(Order = 8)] public int Lives = 3;
        [DataMember(Order = 9)] public float HospitalUntil;
        [DataMember(Order = 10)] public bool Dead;
        [DataMember(Order = 11)] public bool Unique;
        [DataMember(Order = 12)] public bool Councillor;
        [DataMember(Order = 13)] public int Kills;
        [DataMember(Order = 14)] public string Gang;
        [DataMember(Order = 15)] public int[] Look;

        public string Name
        {
            get
            {
                // For example, First "Ana", Nick "Ace" and Last "Ruiz" give Ana "Ace" Ruiz, while
                // a null or empty Nick gives Ana Ruiz.
                if (!string.IsNullOrEmpty(Nick)) return First + " \"" + Nick + "\" " + Last;
                return First + " " + Last;
            }
        }

        public int Level
        {
            get
            {
                // Integer division keeps the level at 1 until Xp reaches one XpPerLevel, then adds
                // one per full step; with a step of 100, Xp 250 gives level 3, never above
                // Crew.MaxLevel.
                return Math.Min(Crew.MaxLevel, 1 + (Xp / Crew.XpPerLevel));
            }
        }
    }

    [DataContract] public class CrewFile
    {
        [DataMember(Order = 0)] public List<Friend> Friends = new List<Friend>();
        [DataMember(Order = 1)] public int NextId = 1;
    }
}

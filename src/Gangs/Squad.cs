using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Native;
using GTA.Math;
using StreetsOfLS.Core;
using StreetsOfLS.Ui;

namespace StreetsOfLS.Gangs
{
    /// <summary>A gang's attacking squad: who is out, who is still to come, and their cars.</summary>
    public class Squad
    {
        public string GangId;
        public string TargetGang;
        public List<Zone> Zones;
        public int Total;
        public int ToSpawn;
        public bool HostileToPlayer;
        public int KilledByPlayer;
        public float NextSpawn;
        public readonly List<Member> Members = new List<Member>();
        public readonly List<Ride> Rides = new List<Ride>();
        /// <summary>
        /// Counts members not marked dead, whether or not their ped still exists.
        /// </summary>
        public int Alive => Members.Count(m => !m.Dead);
        /// <summary>
        /// A squad with members still to come is not wiped, even when everyone already out is dead.
        /// </summary>
        public bool Wiped => ToSpawn == 0 && Alive == 0;
    }

    /// <summary>One vehicle of a squad; up to four to a car, all loaded before it leaves.</summary>
    public class Ride
    {
        /// <summary>
        /// Crew[0] is the driver; null for a ride with no crew.
        /// </summary>
        public Member Driver => Crew.Count > 0 ? Crew[0] : null;
        public readonly List<Member> Crew = new List<Member>();
        public Vehicle Vehicle;
        public bool Patrol;
        public bool Unloaded;
        public float Since;
        public float NextOrder;
        /// <summary>
        /// MaxValue means no fight order is pending.
        /// </summary>
        public float FightAt = float.MaxValue;
    }
}

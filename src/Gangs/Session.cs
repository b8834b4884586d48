using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using StreetsOfLS.Core;
using StreetsOfLS.Ui;

namespace StreetsOfLS.Gangs
{
    /// <summary>
    /// A gang's live presence in a district: its members, pending spawns and vehicles.
    /// </summary>
    public class Session
    {
        public int District;
        public string GangId;
        public List<Zone> Zones;
        public int Total;
        public int VehiclesToPark;
        public int PatrolsToSpawn;
        public bool WarMode;

        /// <summary>
        /// These lists are readonly, so they are emptied in place and never replaced.
        /// </summary>
        public readonly List<Member> Members = new List<Member>();
        public readonly List<PendingSpawn> Pending = new List<PendingSpawn>();
        public readonly List<Vehicle> Vehicles = new List<Vehicle>();   // the gang's own wheels
        public readonly List<Ride> Rides = new List<Ride>();
        public Alert Alert;

        /// <summary>
        /// Dead members stay in Members with the Dead flag set. Alive plus Dead always equals
        /// Members.Count, and both are recounted on every read.
        /// </summary>
        public int Alive { get { return Members.Count(m => !m.Dead); } }
        public int Dead { get { return Members.Count(m => m.Dead); } }

        public float LeftAt = -1f;          // when the player left; -1 while inside
        public float EmptySince = -1f;      // -1 = not empty
        public float Idle;
        public float FireAt;
        public int KilledByPlayer;
        public bool NoGangHintShown;
        public bool NoFundsHintShown;
        public float DeathDrain;
    }

    /// <summary>
    /// One ped of a session, with its map blip and its own timers.
    /// </summary>
    public class Member
    {
        public Ped Ped;
        public Blip Blip;
        public bool Flashing;
        public bool ShownRed;
        public string FriendId;      // worker id, or null
        public bool Provoker;
        public float NextTargetCheck;
        public bool Dead;
        public int Rgb = -1;
        public float NextAct;
        public float RouseAt;
        public float StuckSince = -1f;   // when they got stuck (-1 = not)
        public bool Escort;
        public float EscortOrderAt;
        public Ride Ride;
    }

    /// <summary>A spawn point still waiting for its ped.</summary>
    public class PendingSpawn
    {
        public Vector2 Point;
        public int Attempts;
    }
}

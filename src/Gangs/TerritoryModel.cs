/*
 * Holds the state the territory layer saves and reloads: rectangular owned zones, ongoing wars,
 * per-district stocks, and a versioned root object with a list of each. The DataMember Order
 * values fix the member order in the serialized form.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using GTA.Math;

namespace StreetsOfLS.Gangs
{
    // A rectangular patch of city land.
    [DataContract]
    public class Zone
    {
        [DataMember(Order = 0)] public int Id;
        [DataMember(Order = 1)] public float X1;
        [DataMember(Order = 2)] public float Y1;
        [DataMember(Order = 3)] public float X2;
        [DataMember(Order = 4)] public float Y2;
        [DataMember(Order = 5)] public string Gang = "";
        [DataMember(Order = 6)] public bool World;
        [DataMember(Order = 7)] public int District;
        [DataMember(Order = 8)] public string Code = "";

        /// <summary>
        /// Bounds are half-open: the minimum edges are inside and the maximum edges outside, so two
        /// zones sharing an edge never both claim a point. For example, a zone from x 0 to 10
        /// contains 0 but not 10.
        /// </summary>
        public bool Contains(float x, float y)
        {
            return x >= X1 && x < X2 && y >= Y1 && y < Y2;
        }

        public float Area
        {
            // For corners (0,0) and (10,5) this gives 50.
            get { return (X2 - X1) * (Y2 - Y1); }
        }

        public Vector2 Center
        {
            // The midpoint of the two corners: (0,0) and (10,5) give (5, 2.5).
            get { return new Vector2((X1 + X2) / 2f, (Y1 + Y2) / 2f); }
        }
    }

    [DataContract]
    public class WarState
    {
        [DataMember(Order = 0)] public string Attacker;
        [DataMember(Order = 1)] public string Defender;
        [DataMember(Order = 2)] public int District;
        [DataMember(Order = 3)] public float EndsAt;
        [DataMember(Order = 4)] public bool Abandoned;
    }

    [DataContract]
    public class DistrictData
    {
        [DataMember(Order = 0)] public int Id;
        [DataMember(Order = 1)] public int Resources;
        [DataMember(Order = 2)] public List<string> Buildings;
        [DataMember(Order = 3)] public int StashRes;
        [DataMember(Order = 4)] public int StashMoney;
    }

    // Everything the territory layer persists.
    [DataContract]
    public class TerritoryFile
    {
        /// <summary>
        /// As a const, this is never serialized, so a saved file carries only its own Version to
        /// compare against it.
        /// </summary>
        public const int CurrentVersion = 4;

        [DataMember(Order = 0)] public int Version;
        [DataMember(Order = 1)] public int Seed;
        [DataMember(Order = 2)] public List<Zone> Zones = new List<Zone>();
        [DataMember(Order = 3)] public List<WarState> Wars = new List<WarState>();
        [DataMember(Order = 4)] public List<DistrictData> Districts = new List<DistrictData>();
        [DataMember(Order = 5)] public bool WaterPruned;
        [DataMember(Order = 6)] public int WaterPass;
    }
}

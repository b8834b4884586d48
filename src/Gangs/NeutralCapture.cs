/*
 * Holds the state of capturing one unowned district: its progress, an invasion squad, companions
 * near, affordability and two markers that start at -1.
 */
using System;
using GTA;
using GTA.Native;
using GTA.Math;
using StreetsOfLS.Core;

namespace StreetsOfLS.Gangs
{
    /// <summary>The capture of an unowned district.</summary>
    public class NeutralCapture
    {
        public int District;
        public float Progress;
        public Squad Invasion;
        public int CompanionsNear;
        public float InvasionAt = -1f;
        public float LeftAt = -1f;
        public bool CanAfford = true;
    }
}

/*
 * Serializable record of the player's chosen skin: whether it is applied, model and base, per-slot
 * clothing and prop indices, recent choices and named looks.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using GTA;
using GTA.Math;
using GTA.Native;
using StreetsOfLS.Core;
using StreetsOfLS.Ui;

namespace StreetsOfLS.Jobs
{
    /// <summary>Skin, který si hráč vybral.</summary>
    [DataContract]
    public class SkinFile
    {
        [DataMember(Order = 0)] public bool Enabled;
        [DataMember(Order = 1)] public string Model;
        [DataMember(Order = 2)] public string Base;
        /// <summary>
        /// Twelve component slots, with drawable, texture and palette arrays indexed by the same
        /// slot.
        /// </summary>
        [DataMember(Order = 3)] public int[] Drawable = new int[12];
        [DataMember(Order = 3)] public int[] Texture = new int[12];
        [DataMember(Order = 3)] public int[] Palette = new int[12];
        /// <summary>
        /// Eight prop slots, with each prop index paired with its texture at the same position.
        /// </summary>
        [DataMember(Order = 4)] public int[] Prop = new int[8];
        [DataMember(Order = 4)] public int[] PropTexture = new int[8];
        [DataMember(Order = 5)] public bool HasOutfit;
        /// <summary>
        /// Recently chosen entries, starting empty.
        /// </summary>
        [DataMember(Order = 6)] public List<string> Recent = new List<string>();

        /// <summary>Pojmenované výbavy.</summary>
        [DataMember(Order = 7)] public Dictionary<string, int[]> Looks = new Dictionary<string, int[]>();
    }
}

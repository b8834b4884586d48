using System.Collections.Generic;
using System.Runtime.Serialization;

namespace StreetsOfLS.Property
{
    [DataContract]
    public class StoredCar
    {
        /// <summary>
        /// DataMember Order fixes the order members are written in. Keep existing values when
        /// adding members.
        /// </summary>
        [DataMember(Order = 0)] public int Slot;
        [DataMember(Order = 1)] public VehicleData Car;
        [DataMember(Order = 2)] public bool Out;
    }

    // One place you own and the cars kept at it.
    [DataContract]
    public class OwnedProperty
    {
        [DataMember(Order = 0)] public int Id;
        [DataMember(Order = 1)] public List<StoredCar> Cars = new List<StoredCar>();
    }

    // The saved real estate data: what you own and the settings kept with it.
    [DataContract]
    public class RealEstateFile
    {
        [DataMember(Order = 0)] public Dictionary<string, List<OwnedProperty>> Owned = new Dictionary<string, List<OwnedProperty>>();
        /// <summary>
        /// Nullable, so a file without these values reads back as null instead of 0 or false.
        /// </summary>
        [DataMember(Order = 1)] public int? PricePercent;
        [DataMember(Order = 2)] public bool? Enabled;
    }
}

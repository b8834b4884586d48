// Stand-in of the script hook's small enums (not the real library): the members that the mod
// names, with the game's values where the mod passes them on to natives.
using System;

namespace GTA
{
    public enum VehicleClass
    {
        Compacts, Sedans, SUVs, Coupes, Muscle, SportsClassics, Sports, Super, Motorcycles, OffRoad, Industrial,
        Utility, Vans, Cycles, Boats, Helicopters, Planes, Service, Emergency, Military, Commercial, Trains, OpenWheel,
    }

    public enum VehicleSeat
    {
        None = -3, Driver = -1, Passenger = 0, LeftRear = 1, RightRear = 2,
    }

    public enum Relationship { Hate = 5, Dislike = 4, Neutral = 3, Like = 2, Respect = 1, Companion = 0, Pedestrians = 255 }

    public enum Bone { SkelSpine3 = 24818, SkelRightHand = 57005 }

    [Flags]
    public enum IntersectFlags { Map = 1 }

    public enum WeaponGroup : uint
    {
        Unarmed = 2685387236, Melee = 3566412244, Pistol = 416676503, SMG = 3337201093, AssaultRifle = 970310034,
        MG = 1159398588, Shotgun = 860033945, Sniper = 3082541095, Heavy = 2725924767, Thrown = 1548507267,
        PetrolCan = 1595662460,
    }

    public enum Gender { Male, Female }
    public enum SpeechModifier { Standard, AllowRepeat, Beat, Force, ForceFrontend, ForceNoRepeatFrontend, ForceNormal, ForceNormalClear, ForceNormalCritical, ForceShouted }
    [Flags] public enum TaskThreatResponseFlags { CanFightArmedPedsWhenNotArmed = 16 }

    /// <summary>
    /// Only the member the mod uses; the library's Control enum has many more, with the same value
    /// for this one.
    /// </summary>
    public enum Control
    {
        Context = 51,
    }

    public enum BlipSprite
    {
        Safehouse = 40, Store = 52, Garage2 = 357, GunCar = 426,
        PersonalVehicleCar = 225,
    }

    public enum BlipColor
    {
        Red = 1, Green = 2, Blue = 3, Yellow = 5,
    }
}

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
        None = -3, Any = -2, Driver = -1, Passenger = 0, LeftFront = -1, RightFront = 0, LeftRear = 1, RightRear = 2,
        ExtraSeat1 = 3, ExtraSeat2 = 4,
    }

    public enum Relationship { Hate = 5, Dislike = 4, Neutral = 3, Like = 2, Respect = 1, Companion = 0, Pedestrians = 255 }

    public enum Bone { SkelRoot = 0, SkelHead = 31086, SkelSpine3 = 24818, SkelRightHand = 57005, SkelLeftHand = 18905, SkelPelvis = 11816 }

    [Flags]
    public enum IntersectFlags { Everything = -1, Map = 1, MissionEntities = 2, Peds = 12, Objects = 16, Vegetation = 256 }

    public enum WeaponGroup : uint
    {
        Unarmed = 2685387236, Melee = 3566412244, Pistol = 416676503, SMG = 3337201093, AssaultRifle = 970310034,
        MG = 1159398588, Shotgun = 860033945, Sniper = 3082541095, Heavy = 2725924767, Thrown = 1548507267,
        PetrolCan = 1595662460,
    }

    public enum DrivingStyle { Normal = 786603, IgnoreLights = 2883621, SometimesOvertakeTraffic = 5, Rushed = 1074528293, AvoidTraffic = 786468, AvoidTrafficExtremely = 6 }
    public enum FiringPattern : uint { Default = 0, FullAuto = 3337513804, BurstFire = 3607063905 }
    public enum Gender { Male, Female }
    public enum FormationType { Default, Circle1, Circle2, Line }
    public enum SpeechModifier { Standard, AllowRepeat, Beat, Force, ForceFrontend, ForceNoRepeatFrontend, ForceNormal, ForceNormalClear, ForceNormalCritical, ForceShouted, ForceShoutedClear, ForceShoutedCritical, ForcePreloadOnly, Megaphone, Helicopter, ForceMegaphone, ForceHelicopter, Interrupt, InterruptShouted, InterruptShoutedClear, InterruptShoutedCritical, InterruptNoForce, InterruptFrontend, InterruptNoForceFrontend, AddBlip, AddBlipAllowRepeat, AddBlipForce, AddBlipShouted, AddBlipShoutedForce, AddBlipInterrupt, AddBlipInterruptForce, ForcePreloadOnlyShouted, ForcePreloadOnlyShoutedClear, ForcePreloadOnlyShoutedCritical, Shouted, ShoutedClear, ShoutedCritical }
    public enum HelmetType { RegularMotorcycleHelmet = 4096, FiremanHelmet = 16384, PilotHeadset = 32768 }
    [Flags] public enum AnimationFlags { None = 0, Loop = 1, StayInEndFrame = 2, UpperBodyOnly = 16, AllowRotation = 32, CancelableWithMovement = 128 }
    [Flags] public enum EnterVehicleFlags { None = 0, WarpToDoor = 2, JackAnyone = 8, WarpIn = 16 }
    [Flags] public enum LeaveVehicleFlags { None = 0, WarpOut = 16, LeaveDoorOpen = 256, BailOut = 4096 }
    [Flags] public enum TaskThreatResponseFlags { None = 0, CanFightArmedPedsWhenNotArmed = 16 }
    public enum VehicleLockStatus { None, Unlocked, Locked, LockedForPlayer, StickPlayerInside }
    public enum VehicleColor { MetallicBlack = 0 }
    public enum BlipDisplayType { NoDisplay = 0, Default = 2, MainMapOnly = 3, MiniMapOnly = 5, BothMapSelectable = 6 }
    public enum ExplosionType { Grenade = 0, Molotov = 3, Car = 7, Plane = 8, PetrolPump = 9, Bike = 10, Rocket = 4, Flare = 22 }
    public enum MarkerType { UpsideDownCone = 0, VerticalCylinder = 1, ThickChevronUp = 2, ChevronUpx1 = 20, CheckeredFlagRect = 4 }
    public enum CameraShake { Hand, SmallExplosion, MediumExplosion, LargeExplosion, Jolt, Vibrate, RoadVibration, Drunk }
    public enum Weather { ExtraSunny, Clear, Clouds, Smog, Foggy, Overcast, Raining, ThunderStorm, Clearing, Neutral, Snowing, Blizzard, Snowlight, Christmas, Halloween }
    public enum MaterialHash : uint { None = 0 }

    public enum Control
    {
        NextCamera = 0, LookLeftRight = 1, LookUpDown = 2, Sprint = 21, Jump = 22, Enter = 23, Attack = 24, Aim = 25,
        LookBehind = 26, Phone = 27, MoveLeftRight = 30, MoveUpDown = 31, Duck = 36, SelectWeapon = 37, Pickup = 38,
        Cover = 44, Reload = 45, Talk = 46, Detonate = 47, Context = 51, ContextSecondary = 52, VehicleExit = 75,
        VehicleHorn = 86, VehicleAttack = 69, VehicleAim = 68, MeleeAttackLight = 140, FrontendDown = 187,
        FrontendUp = 188, FrontendLeft = 189, FrontendRight = 190, FrontendAccept = 201, FrontendCancel = 202,
        FrontendPause = 199, FrontendPauseAlternate = 200, CursorAccept = 237, CursorCancel = 238, CursorX = 239,
        CursorY = 240, CursorScrollUp = 241, CursorScrollDown = 242, Attack2 = 257,
    }

    public enum BlipSprite
    {
        Standard = 1, BigBlip = 2, PoliceOfficer = 3, Safehouse = 40, Store = 52, Garage2 = 357, GunCar = 426,
        PersonalVehicleCar = 225, Enemy = 270, Friend = 280, Waypoint = 8, Crosshair = 119, GangAttackPackage = 478,
    }

    public enum BlipColor
    {
        White = 0, Red = 1, Green = 2, Blue = 3, Yellow = 5, Purple = 27, Orange = 17, Pink = 8, Grey = 20,
    }
}

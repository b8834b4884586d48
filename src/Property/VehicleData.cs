/*
 * Captures a vehicle's look and modifications into a serializable snapshot and rebuilds them on
 * another vehicle. From reads each property through native getters into public fields. Spawn loads
 * the stored model, creates a vehicle through Core.Spawn and then calls Apply, which writes the
 * fields back through the matching setters. The DataMember orders fix the serialized field
 * sequence.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using StreetsOfLS.Core;
using System.Runtime.Serialization;

namespace StreetsOfLS.Property
{
    /// <summary>
    /// Only DataMember fields are serialized. Apply checks each array for null before using it, so
    /// a snapshot whose arrays are missing still applies its other fields.
    /// </summary>
    [DataContract]
    public class VehicleData
    {
        [DataMember(Order = 0)] public int Model;
        /// <summary>
        /// Primary and Secondary are palette indices from GET_VEHICLE_COLOURS; Pearl and WheelColor
        /// come from the extra colours.
        /// </summary>
        [DataMember(Order = 1)] public int Primary, Secondary, Pearl, WheelColor, Interior, Dashboard;
        [DataMember(Order = 2)] public bool CustomPrimary, CustomSecondary;
        /// <summary>
        /// Filled only when the matching Custom flag is set; otherwise they stay at their zero
        /// defaults and Apply ignores them.
        /// </summary>
        [DataMember(Order = 3)] public int[] PrimaryRgb = new int[3];
        [DataMember(Order = 3)] public int[] SecondaryRgb = new int[3];
        /// <summary>
        /// Livery defaults to -1, and Apply skips any negative livery.
        /// </summary>
        [DataMember(Order = 4)] public int WheelType, Livery = -1, WindowTint, PlateIndex;
        [DataMember(Order = 5)] public string Plate;
        /// <summary>
        /// Indexed by mod type 0 to 49. Apply removes a mod whose stored value is negative and
        /// never applies slots 17 to 22.
        /// </summary>
        [DataMember(Order = 6)] public int[] Mods = new int[50];
        /// <summary>
        /// Toggles[i] holds toggle mod type 17 + i, so Toggles[3] is type 20.
        /// </summary>
        [DataMember(Order = 7)] public bool[] Toggles = new bool[6];
        /// <summary>
        /// Variation flags for mod types 23 and 24, passed as the variant argument when those mods
        /// are set.
        /// </summary>
        [DataMember(Order = 8)] public bool CustomTyres, CustomTyresRear;
        [DataMember(Order = 9)] public bool[] Neon = new bool[4];
        [DataMember(Order = 10)] public int[] NeonRgb = new int[3];
        [DataMember(Order = 10)] public int[] SmokeRgb = new int[3];
        /// <summary>
        /// Slot 0 is never read or written; only extras 1 to 14 are used.
        /// </summary>
        [DataMember(Order = 11)] public bool[] Extras = new bool[15];
        /// <summary>
        /// Apply treats 255 as no xenon colour and skips the setter.
        /// </summary>
        [DataMember(Order = 12)] public int XenonColor = 255;
        [DataMember(Order = 13)] public string Name;   // display name

        public static VehicleData From(Vehicle v)
        {
            var d = new VehicleData { Model = v.Model.Hash, Name = v.DisplayName };
            var a = new OutputArgument(); var b = new OutputArgument();
            // Each native writes its results into OutputArgument slots, which are then read back
            // as ints; fresh arguments are made for every call.
            Function.Call(Hash.GET_VEHICLE_COLOURS, v, a, b); d.Primary = a.GetResult<int>(); d.Secondary = b.GetResult<int>();
            a = new OutputArgument(); b = new OutputArgument();
            Function.Call(Hash.GET_VEHICLE_EXTRA_COLOURS, v, a, b); d.Pearl = a.GetResult<int>(); d.WheelColor = b.GetResult<int>();
            a = new OutputArgument(); Function.Call(Hash.GET_VEHICLE_INTERIOR_COLOUR, v, a); d.Interior = a.GetResult<int>();
            a = new OutputArgument(); Function.Call(Hash.GET_VEHICLE_DASHBOARD_COLOUR, v, a); d.Dashboard = a.GetResult<int>();
            d.CustomPrimary = Function.Call<bool>(Hash.GET_IS_VEHICLE_PRIMARY_COLOUR_CUSTOM, v);
            d.CustomSecondary = Function.Call<bool>(Hash.GET_IS_VEHICLE_SECONDARY_COLOUR_CUSTOM, v);
            if (d.CustomPrimary) d.PrimaryRgb = Rgb(Hash.GET_VEHICLE_CUSTOM_PRIMARY_COLOUR, v);
            if (d.CustomSecondary) d.SecondaryRgb = Rgb(Hash.GET_VEHICLE_CUSTOM_SECONDARY_COLOUR, v);
            d.WheelType = Function.Call<int>(Hash.GET_VEHICLE_WHEEL_TYPE, v);
            d.Livery = Function.Call<int>(Hash.GET_VEHICLE_LIVERY, v);
            d.WindowTint = Function.Call<int>(Hash.GET_VEHICLE_WINDOW_TINT, v);
            d.PlateIndex = Function.Call<int>(Hash.GET_VEHICLE_NUMBER_PLATE_TEXT_INDEX, v);
            d.Plate = Function.Call<string>(Hash.GET_VEHICLE_NUMBER_PLATE_TEXT, v);
            Function.Call(Hash.SET_VEHICLE_MOD_KIT, v, 0);   // allow mods
            // All 50 slots are read, including 17 to 22, although Apply takes those types from
            // Toggles instead.
            for (int i = 0; i < 50; i++) d.Mods[i] = Function.Call<int>(Hash.GET_VEHICLE_MOD, v, i);
            for (int i = 0; i < 6; i++) d.Toggles[i] = Function.Call<bool>(Hash.IS_TOGGLE_MOD_ON, v, 17 + i);
            d.CustomTyres = Function.Call<bool>(Hash.GET_VEHICLE_MOD_VARIATION, v, 23);
            d.CustomTyresRear = Function.Call<bool>(Hash.GET_VEHICLE_MOD_VARIATION, v, 24);
            for (int i = 0; i < 4; i++) d.Neon[i] = Function.Call<bool>(Hash.GET_VEHICLE_NEON_ENABLED, v, i);
            d.NeonRgb = Rgb(Hash.GET_VEHICLE_NEON_COLOUR, v);
            d.SmokeRgb = Rgb(Hash.GET_VEHICLE_TYRE_SMOKE_COLOR, v);
            // An extra that does not exist is stored as false, so it reads the same as one that is
            // switched off.
            for (int i = 1; i < 15; i++) d.Extras[i] = Function.Call<bool>(Hash.DOES_EXTRA_EXIST, v, i) && Function.Call<bool>(Hash.IS_VEHICLE_EXTRA_TURNED_ON, v, i);
            d.XenonColor = Function.Call<int>(Hash.GET_VEHICLE_XENON_LIGHTS_COLOUR, v);
            return d;
        }

        /// <summary>
        /// Calls a colour getter that has three output arguments and returns the results as an
        /// array in red, green, blue order.
        /// </summary>
        static int[] Rgb(Hash h, Vehicle v)
        {
            var r = new OutputArgument(); var g = new OutputArgument(); var b = new OutputArgument();
            Function.Call(h, v, r, g, b);
            return new[] { r.GetResult<int>(), g.GetResult<int>(), b.GetResult<int>() };
        }

        public Vehicle Spawn(Vector3 pos, float heading)
        {
            var m = new Model(Model);
            // Returns null without spawning if the model is unknown, is not a vehicle, or fails to
            // load.
            if (!Core.Spawn.Known(m) || !m.IsVehicle || !Core.Spawn.Load(m)) return null;
            var v = Core.Spawn.Vehicle(m, pos, heading);
            // The model is released right after creation, whether or not the spawn succeeded.
            m.MarkAsNoLongerNeeded();
            if (v == null || !v.Exists()) return null;
            Apply(v);
            return v;
        }

        public void Apply(Vehicle v)
        {
            // Mods
            Function.Call(Hash.SET_VEHICLE_MOD_KIT, v, 0);
            Function.Call(Hash.SET_VEHICLE_WHEEL_TYPE, v, WheelType);
            for (int i = 0; i < 50 && Mods != null && i < Mods.Length; i++)
            {
                // Types 17 to 22 are toggles and are set from Toggles in the next loop.
                if (i >= 17 && i <= 22) continue;
                // True only for type 23 with CustomTyres or type 24 with CustomTyresRear; for
                // example i = 5 always gives false.
                bool variant = i == 23 ? CustomTyres : (i == 24 && CustomTyresRear);
                if (Mods[i] >= 0) Function.Call(Hash.SET_VEHICLE_MOD, v, i, Mods[i], variant);
                else Function.Call(Hash.REMOVE_VEHICLE_MOD, v, i);
            }
            for (int i = 0; i < 6 && Toggles != null && i < Toggles.Length; i++)
                Function.Call(Hash.TOGGLE_VEHICLE_MOD, v, 17 + i, Toggles[i]);

            // Colors & misc
            Function.Call(Hash.SET_VEHICLE_COLOURS, v, Primary, Secondary);
            Function.Call(Hash.SET_VEHICLE_EXTRA_COLOURS, v, Pearl, WheelColor);
            Function.Call(Hash.SET_VEHICLE_INTERIOR_COLOUR, v, Interior);
            Function.Call(Hash.SET_VEHICLE_DASHBOARD_COLOUR, v, Dashboard);
            // The custom RGB values are written after the palette colours are set.
            if (CustomPrimary && PrimaryRgb != null) Function.Call(Hash.SET_VEHICLE_CUSTOM_PRIMARY_COLOUR, v, PrimaryRgb[0], PrimaryRgb[1], PrimaryRgb[2]);
            if (CustomSecondary && SecondaryRgb != null) Function.Call(Hash.SET_VEHICLE_CUSTOM_SECONDARY_COLOUR, v, SecondaryRgb[0], SecondaryRgb[1], SecondaryRgb[2]);
            if (Livery >= 0) Function.Call(Hash.SET_VEHICLE_LIVERY, v, Livery);
            Function.Call(Hash.SET_VEHICLE_WINDOW_TINT, v, WindowTint);
            Function.Call(Hash.SET_VEHICLE_NUMBER_PLATE_TEXT_INDEX, v, PlateIndex);
            // An empty or null plate leaves the spawned vehicle's plate text as it is.
            if (!string.IsNullOrEmpty(Plate)) Function.Call(Hash.SET_VEHICLE_NUMBER_PLATE_TEXT, v, Plate);
            for (int i = 0; i < 4 && Neon != null && i < Neon.Length; i++) Function.Call(Hash.SET_VEHICLE_NEON, v, i, Neon[i]);
            if (NeonRgb != null) Function.Call(Hash.SET_VEHICLE_NEON_COLOUR, v, NeonRgb[0], NeonRgb[1], NeonRgb[2]);
            if (SmokeRgb != null) Function.Call(Hash.SET_VEHICLE_TYRE_SMOKE_COLOR, v, SmokeRgb[0], SmokeRgb[1], SmokeRgb[2]);
            for (int i = 1; i < 15 && Extras != null && i < Extras.Length; i++)
                if (Function.Call<bool>(Hash.DOES_EXTRA_EXIST, v, i)) Function.Call(Hash.SET_VEHICLE_EXTRA, v, i, !Extras[i]);
            if (XenonColor != 255) Function.Call(Hash.SET_VEHICLE_XENON_LIGHTS_COLOR, v, XenonColor);
            // Dirt is not part of the snapshot, so every applied vehicle is left clean.
            Function.Call(Hash.SET_VEHICLE_DIRT_LEVEL, v, 0f);
        }
    }
}

/*
 * Plain data records for the property catalog: property listings, interiors, garage parking slots
 * and garage layouts. Each class keeps its values in readonly fields that are set once in its
 * constructor and never reassigned, so a definition cannot change after it is built. The classes
 * do not reference each other. The only logic is two derived properties and the midpoint of a
 * garage's two car exits.
 */
using GTA.Math;
using System;

namespace StreetsOfLS.Property
{
    public sealed class PropertyDef
    {
        public readonly int Id, Building, Type, GarageSize, Category, Price, SiteSize;
        public readonly string Label, DescLabel, Badge, Picture;
        public readonly Vector3 Door, CarDoor;

        public PropertyDef(int id, string label, string desc, int building, int type, int garageSize,
                           int category, int price, int siteSize, string badge, Vector3 door, Vector3 carDoor,
                           string picture)
        {
            Id = id; Label = label; DescLabel = desc; Building = building; Type = type; GarageSize = garageSize;
            Category = category; Price = price; SiteSize = siteSize; Badge = badge; Door = door; CarDoor = carDoor;
            Picture = picture;
        }
        /// <summary>
        /// Category 1 is the only value treated as garage-only; any other category counts as a
        /// regular property.
        /// </summary>
        public bool GarageOnly { get { return Category == 1; } }
        /// <summary>
        /// Computed on each read by passing Label to Catalog.Text rather than stored, so the name
        /// follows whatever that lookup returns.
        /// </summary>
        public string Name { get { return Catalog.Text(Label); } }
    }

    public sealed class InteriorDef
    {
        public readonly int Type, Base, Meta;
        public readonly Vector3 Origin, BaseOrigin;
        public readonly float Heading, BaseHeading;
        public InteriorDef(int type, Vector3 origin, float heading, int baseType, Vector3 baseOrigin,
                           float baseHeading, int meta)
        { Type = type; Origin = origin; Heading = heading; Base = baseType; BaseOrigin = baseOrigin; BaseHeading = baseHeading; Meta = meta; }
    }

    public sealed class SlotDef
    {
        public readonly Vector3 Pos;
        public readonly float Heading;
        public SlotDef(Vector3 pos, float heading) { Pos = pos; Heading = heading; }
    }

    public sealed class GarageDef
    {
        public readonly int Size;
        public readonly Vector3 Spawn, WalkExit, CarExitA, CarExitB;
        public readonly float SpawnHeading;
        public readonly SlotDef[] Slots;
        public GarageDef(int size, Vector3 spawn, float spawnHeading, Vector3 walkExit, Vector3 carExitA, Vector3 carExitB, SlotDef[] slots)
        { Size = size; Spawn = spawn; SpawnHeading = spawnHeading; WalkExit = walkExit;
          CarExitA = carExitA; CarExitB = carExitB; Slots = slots; }
        /// <summary>
        /// Midpoint of the two car exit points, e.g. CarExitA (0,0,0) and CarExitB (4,2,0) give
        /// (2,1,0).
        /// </summary>
        public Vector3 CarExit { get { return (CarExitA + CarExitB) / 2f; } }
    }

}

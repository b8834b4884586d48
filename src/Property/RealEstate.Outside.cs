using System.Linq;
using GTA;
using GTA.Native;
using StreetsOfLS.Core;

namespace StreetsOfLS.Property
{
    public partial class RealEstate
    {
        // ---------------------------------------------------------------------------------- outside

        /// <summary>Markers at the current character's places and the prompt at the door the player stands at.</summary>
        private void TickOutside(Ped player)
        {
            // Every 5 s, cars driven out that no longer exist go back to their bays.
            if (Ui.Ui.Time >= nextRecover)
            {
                nextRecover = Ui.Ui.Time + 5f;
                var gone = outCars.Where(e => !Function.Call<bool>(Hash.DOES_ENTITY_EXIST, e.Key)).ToList();
                foreach (var e in gone) { e.Value.Item2.Out = false; outCars.Remove(e.Key); }
                if (gone.Count > 0) Save();
            }
            foreach (var o in Mine())
            {
                PropertyDef p = Catalog.Get(o.Id);
                if (p == null) continue;
                Marker(p.Door, 1.0f, 30, 140, 70, Loc.T(p.GarageOnly ? "prop.m.garage" : "prop.m.apartment"));
                // A garage-only place is driven into at its door, which carries the garage marker already.
                if (!p.GarageOnly && p.GarageSize > 0) Marker(p.CarDoor, 3.0f, 30, 140, 70, Loc.T("prop.m.cargarage"));
            }
            PropertyDef door = DoorNear(player, out DoorKind kind);
            if (door == null) return;
            PromptKey = "E";
            if (kind == DoorKind.Drive) Prompt = Loc.T("prop.park");
            else if (kind == DoorKind.GarageWalk) Prompt = Loc.T("prop.entergarage");
            else
            {
                Prompt = Loc.T("prop.enter");
                if (door.GarageSize > 0) Hint = "H - " + Loc.T("prop.entergarage");
            }
        }

        /// <summary>The owned place whose door is at hand: on foot its front door (the garage door of a garage-only place),
        /// at the wheel its car door. Null when there is none or the player is a passenger.</summary>
        private PropertyDef DoorNear(Ped player, out DoorKind kind)
        {
            Vehicle veh = player.CurrentVehicle;
            bool driving = veh != null && veh.Exists();
            kind = DoorKind.Apartment;
            if (driving && player.SeatIndex != VehicleSeat.Driver) return null;
            foreach (var o in Mine())
            {
                PropertyDef p = Catalog.Get(o.Id);
                if (p == null) continue;
                if (driving)
                {
                    if (!Near(veh.Position, p.CarDoor, 4f)) continue;
                    kind = DoorKind.Drive;
                }
                else
                {
                    if (!Near(player.Position, p.Door, 1.6f)) continue;
                    kind = p.GarageOnly ? DoorKind.GarageWalk : DoorKind.Apartment;
                }
                return p;
            }
            return null;
        }
    }
}

/*
 * A map component that, in god mode only, has every spawned VTOL on the map draw its debug label
 * during the GUI pass.
 */
using System.Collections.Generic;
using Verse;

namespace VTOLVehicle
{
    public class MapComponent_VtolDebugOverlay : MapComponent
    {
        public MapComponent_VtolDebugOverlay(Map map) : base(map)
        {
        }

        public override void MapComponentOnGUI()
        {
            base.MapComponentOnGUI();

            if (!DebugSettings.godMode || map?.mapPawns == null)
            {
                return;
            }

            // AllPawnsSpawned holds every spawned pawn, so the type test keeps only the VTOLs.
            IReadOnlyList<Pawn> pawns = map.mapPawns.AllPawnsSpawned;
            for (int i = 0; i < pawns.Count; i++)
            {
                if (pawns[i] is VtolVehiclePawn vehicle && vehicle.Spawned && !vehicle.Destroyed)
                {
                    vehicle.DrawDebugLabelOnGUI();
                }
            }
        }
    }
}

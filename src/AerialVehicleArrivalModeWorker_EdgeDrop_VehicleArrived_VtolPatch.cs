/*
 * Takes over edge-drop arrival for VTOLs with the same airborne edge spawn as landing-to-cell, but
 * without a landing target. The entry direction is read before the world aerial vehicle is
 * destroyed. The pawn is then spawned at the edge cell and given its exact entry angle. It is left
 * with inFlight cleared and the landing event fired, without a flight order.
 */
using HarmonyLib;
using Verse;
using UnityEngine;
using Vehicles;

namespace VTOLVehicle
{
    /// <summary>
    /// Same airborne spawn as LandToCell; player still confirms LandAt.
    /// </summary>
    [HarmonyPatch(typeof(AerialVehicleArrivalModeWorker_EdgeDrop), nameof(AerialVehicleArrivalModeWorker_EdgeDrop.VehicleArrived))]
    public static class AerialVehicleArrivalModeWorker_EdgeDrop_VehicleArrived_VtolPatch
    {
        public static bool Prefix(VehiclePawn vehicle, Map map)
        {
            if (vehicle is not VtolVehiclePawn vtol)
            {
                return true;
            }

            var aerialVehicle = vtol.GetAerialVehicle();
            Vector2 travelDirection = VtolWorldFlightUtility.ArrivalDirectionFor(vtol, aerialVehicle, map);
            aerialVehicle?.ClearAndDestroy();

            IntVec3 entryCell = VtolWorldFlightUtility.EntryCellForTravelDirection(vtol, map, travelDirection);
            // 0 is passed as the second argument because no landing rotation has been chosen.
            float entryAngle = VtolWorldFlightUtility.AngleFromDirection(travelDirection, 0f);
            Rot4 entryRot = (Rot4)VtolVehiclePawn.Rot8FromAngle(entryAngle);

            VtolWorldFlightUtility.PrepareForAirborneMapSpawn(vtol, entryCell);
            GenSpawn.Spawn(vtol, entryCell, map, entryRot);
            vtol.FacingAngle = entryAngle;
            VtolMapArrivalNotifier.NotifyVehicleSpawnedOnMap();
            vtol.ApplyVtolGroundDrawRotation();
            vtol.CompVehicleLauncher.inFlight = false;
            vtol.EventRegistry[VehicleEventDefOf.AerialVehicleLanding].ExecuteEvents();
            return false;
        }
    }
}

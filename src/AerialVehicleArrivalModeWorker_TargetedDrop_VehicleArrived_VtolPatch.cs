/*
 * Takes over targeted-drop arrival for VTOLs by panning to the map center and opening the landing
 * targeter. The confirm delegate runs the airborne edge spawn and flies toward the chosen cell.
 * The validator accepts only in-bounds cells where local flight works and no rotation of the
 * footprint is roofed. The method returns right after opening the targeter, so the world aerial
 * vehicle remains until the player confirms.
 */
using HarmonyLib;
using UnityEngine;
using Verse;
using Vehicles;

namespace VTOLVehicle
{
    /// <summary>
    /// Same airborne spawn as LandToCell, started from the landing targeter once the player
    /// picks a landing cell.
    /// </summary>
    [HarmonyPatch(typeof(AerialVehicleArrivalModeWorker_TargetedDrop), nameof(AerialVehicleArrivalModeWorker_TargetedDrop.VehicleArrived))]
    public static class AerialVehicleArrivalModeWorker_TargetedDrop_VehicleArrived_VtolPatch
    {
        public static bool Prefix(VehiclePawn vehicle, Map map)
        {
            if (vehicle is not VtolVehiclePawn vtol)
            {
                return true;
            }

            CameraJumper.TryJump(map.Center, map, CameraJumper.MovementMode.Pan);
            LandingTargeter.Instance.BeginTargetingAndFocusMap(vtol, map, delegate(LocalTargetInfo target, Rot4 rot)
            {
                // Uses the free angle when the orientation picker drives the targeter; otherwise
                // uses the Rot4 the targeter passed in.
                float landingFacingAngle = VtolLandingOrientationController.Active
                    ? VtolLandingOrientationController.LandingAngle
                    : rot.AsAngle;

                var aerialVehicle = vtol.GetAerialVehicle();
                Vector2 travelDirection = VtolWorldFlightUtility.ArrivalDirectionFor(vtol, aerialVehicle, map);
                aerialVehicle?.ClearAndDestroy();

                IntVec3 entryCell = VtolWorldFlightUtility.EntryCellForTravelDirection(vtol, map, travelDirection);
                float entryAngle = VtolWorldFlightUtility.AngleFromDirection(travelDirection, rot.AsAngle);
                Rot4 entryRot = (Rot4)VtolVehiclePawn.Rot8FromAngle(entryAngle);

                VtolWorldFlightUtility.PrepareForAirborneMapSpawn(vtol, entryCell);
                GenSpawn.Spawn(vtol, entryCell, map, entryRot);
                vtol.FacingAngle = entryAngle;
                VtolMapArrivalNotifier.NotifyVehicleSpawnedOnMap();
                vtol.EnterMapFlying(entryCell, target.Cell, landingFacingAngle);
                vtol.EventRegistry[VehicleEventDefOf.AerialVehicleLanding].ExecuteEvents();
            }, delegate(LocalTargetInfo target)
            {
                return target.Cell.InBounds(map)
                    && VtolWorldFlightUtility.CanUseLocalFlight(vtol, map, out _)
                    && !VtolWorldFlightUtility.VehicleAnyRotationFootprintRoofed(vtol.VehicleDef, map, target.Cell);
            }, null, null, vtol.VehicleDef.rotatable, true);

            // Runs after the targeter opens and before the vehicle is spawned.
            Find.GameEnder.CheckOrUpdateGameOver();
            return false;
        }
    }
}

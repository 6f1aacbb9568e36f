/*
 * Moves a VTOL between the ground grid and free flight. Detaching stops pathing, clears
 * reservations and claimed cells, and refreshes path costs; then it clears the attached flag and
 * syncs the airborne hitbox. Attaching sets position, flag and rotation, reclaims the position and
 * refreshes costs. Both skip vehicles that are unspawned, have no map or are already in the target
 * state.
 */
using Verse;
using SmashTools;
using Vehicles;

namespace VTOLVehicle;

public static class VtolGroundGridUtility
{
    public static bool IsDetachedFromGroundGrid(VtolVehiclePawn vehicle)
    {
        return vehicle != null && !vehicle.GroundGridAttached;
    }

    public static void DetachFromGroundGrid(VtolVehiclePawn vehicle)
    {
        if (vehicle == null || !vehicle.Spawned || vehicle.Map == null || !vehicle.GroundGridAttached)
        {
            return;
        }

        var map = vehicle.Map;
        vehicle.vehiclePather?.StopDead();
        map.GetCachedMapComponent<VehicleReservationManager>().ClearReservedFor(vehicle);
        map.GetCachedMapComponent<VehicleReservationManager>().RemoveAllListerFor(vehicle);
        ReleaseGroundClaims(vehicle);
        // The refreshed area is chosen by IsAirborne, not by GroundGridAttached.
        RecalculatePathCosts(vehicle, map);

        vehicle.GroundGridAttached = false;
        VtolHitboxUtility.SyncAirborneVehicleHitbox(vehicle);
    }

    public static void AttachToGroundGrid(VtolVehiclePawn vehicle, IntVec3 cell, Rot8 rot)
    {
        if (vehicle == null || !vehicle.Spawned || vehicle.Map == null || vehicle.GroundGridAttached)
        {
            return;
        }

        var map = vehicle.Map;
        // Position, flag and rotation are all set before ReclaimPosition runs.
        vehicle.Position = cell;
        vehicle.GroundGridAttached = true;
        vehicle.FullRotation = rot;
        vehicle.ReclaimPosition();
        RecalculatePathCosts(vehicle, map);
    }

    public static void ReleaseGroundClaims(VtolVehiclePawn vehicle)
    {
        if (vehicle?.Spawned == true && vehicle.Map != null)
        {
            vehicle.Map.GetDetachedMapComponent<VehiclePositionManager>().ReleaseClaimed(vehicle);
        }
    }

    private static void RecalculatePathCosts(VtolVehiclePawn vehicle, Map map)
    {
        var occupied = vehicle.IsAirborne
            ? VtolHitboxUtility.AirborneOccupiedRect(vehicle)
            : vehicle.OccupiedRect();
        foreach (var cell in occupied)
        {
            // Cells of the occupied area that lie off the map are skipped.
            if (cell.InBounds(map))
            {
                map.pathing.RecalculatePerceivedPathCostAt(cell);
            }
        }
    }
}

using System;
using RimWorld.Planet;
using UnityEngine;
using Vehicles;
using Vehicles.World;
using Verse;

namespace VTOLVehicle
{
    /// <summary>
    /// Rules for flying a VTOL on a map and between world tiles: whether local flight is allowed,
    /// which cells its footprint covers, and the direction it travels in and arrives from.
    /// </summary>
    public static class VtolWorldFlightUtility
    {
        public static bool CanUseLocalFlight(VtolVehiclePawn vtol, out TaggedString reason) => throw new NotImplementedException();

        public static bool CanUseLocalFlight(VtolVehiclePawn vtol, Map map, out TaggedString reason) => throw new NotImplementedException();

        public static bool CanStartLocalFlight(VtolVehiclePawn vtol, out TaggedString reason) => throw new NotImplementedException();

        public static bool CanUseSpaceTransition(VtolVehiclePawn vtol, GlobalTargetInfo target, out TaggedString failure) => throw new NotImplementedException();

        public static bool VehicleFootprintRoofed(VtolVehiclePawn vtol, Map map, IntVec3 cell) => throw new NotImplementedException();

        public static bool VehicleAnyRotationFootprintRoofed(VehicleDef vehicleDef, Map map, IntVec3 cell) => throw new NotImplementedException();

        public static bool VehicleFootprintBlockedForLanding(VehicleDef vehicleDef, Map map, IntVec3 cell, Rot4 rot) => throw new NotImplementedException();

        public static bool AirborneSpawnFootprintAvailable(VehicleDef vehicleDef, Map map, IntVec3 cell, Rot4 rot) => throw new NotImplementedException();

        public static bool TryWorldDirection(PlanetTile fromTile, PlanetTile toTile, out Vector2 direction) => throw new NotImplementedException();

        public static Vector2 LocalDepartureDirection(VtolVehiclePawn vtol) => throw new NotImplementedException();

        public static Vector2 TravelDirectionToMap(AerialVehicleInFlight aerialVehicle, Map map) => throw new NotImplementedException();

        public static Vector2 ArrivalDirectionFor(VtolVehiclePawn vtol, AerialVehicleInFlight aerialVehicle, Map map) => throw new NotImplementedException();

        public static void RememberArrivalDirection(VtolVehiclePawn vtol, PlanetTile tile) => throw new NotImplementedException();

        public static void RememberArrivalDirection(VtolVehiclePawn vtol, Vector2 direction) => throw new NotImplementedException();

        public static IntVec3 EntryCellForTravelDirection(VtolVehiclePawn vtol, Map map, Vector2 direction) => throw new NotImplementedException();

        public static float AngleFromDirection(Vector2 direction, float fallbackAngle) => throw new NotImplementedException();

        public static void PrepareForAirborneMapSpawn(VtolVehiclePawn vtol, IntVec3 cell) => throw new NotImplementedException();
    }
}

using System.Collections.Generic;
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
        private static readonly Dictionary<VtolVehiclePawn, Vector2> arrivalDirections = new Dictionary<VtolVehiclePawn, Vector2>();

        public static bool CanUseLocalFlight(VtolVehiclePawn vtol, out TaggedString reason) => CanUseLocalFlight(vtol, vtol?.Map, out reason);

        /// <summary>
        /// A craft flies only on a map that has air to lift it: none on a vacuum map, and none
        /// without a map at all.
        /// </summary>
        public static bool CanUseLocalFlight(VtolVehiclePawn vtol, Map map, out TaggedString reason)
        {
            reason = default;
            if (vtol == null || map == null)
            {
                reason = "VTOL_NoMapForFlight".Translate();
                return false;
            }

            if (map.Biome != null && map.Biome.inVacuum)
            {
                reason = "VTOL_NoAirForFlight".Translate(vtol.LabelShort);
                return false;
            }

            return true;
        }

        /// <summary>
        /// A grounded craft may start in the order the take-off gizmo checks: fuel, local flight,
        /// roof over the footprint, then enough operators.
        /// </summary>
        public static bool CanStartLocalFlight(VtolVehiclePawn vtol, out TaggedString reason)
        {
            if (vtol != null && !vtol.HasFuelForFlight)
            {
                reason = "VF_OutOfFuel".Translate(vtol.LabelShort);
                return false;
            }

            if (!CanUseLocalFlight(vtol, out reason))
            {
                return false;
            }

            if (VehicleFootprintRoofed(vtol, vtol.Map, vtol.Position))
            {
                reason = "CommandLaunchGroupFailUnderRoof".Translate();
                return false;
            }

            if (!vtol.HasEnoughOperators)
            {
                reason = "VF_NotEnoughToOperate".Translate();
                return false;
            }

            return true;
        }

        /// <summary>
        /// A world target is reachable when it is a valid tile and its map, if it has one, has air:
        /// the craft cannot climb out of or down into a vacuum.
        /// </summary>
        public static bool CanUseSpaceTransition(VtolVehiclePawn vtol, GlobalTargetInfo target, out TaggedString failure)
        {
            failure = default;
            if (!target.IsValid)
            {
                failure = "VTOL_InvalidWorldTarget".Translate();
                return false;
            }

            Map targetMap = target.Map ?? (target.WorldObject as MapParent)?.Map;
            if (vtol?.Map?.Biome?.inVacuum == true || targetMap?.Biome?.inVacuum == true)
            {
                failure = "VTOL_CannotCrossSpace".Translate(vtol?.LabelShort ?? string.Empty);
                return false;
            }

            return true;
        }

        /// <summary>
        /// True when a roof stands over any in-bounds cell of the footprint at the craft's current
        /// rotation.
        /// </summary>
        public static bool VehicleFootprintRoofed(VtolVehiclePawn vtol, Map map, IntVec3 cell)
        {
            return vtol != null && FootprintRoofed(map, GenAdj.OccupiedRect(cell, vtol.Rotation, vtol.def.Size));
        }

        public static bool VehicleAnyRotationFootprintRoofed(VehicleDef vehicleDef, Map map, IntVec3 cell)
        {
            for (int rot = 0; rot < 4; rot++)
            {
                if (FootprintRoofed(map, GenAdj.OccupiedRect(cell, new Rot4(rot), vehicleDef.Size)))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Off-map or fogged cells, impassable terrain, roofs and impassable things all block a
        /// landing, as the flight controller's own landing checks do.
        /// </summary>
        public static bool VehicleFootprintBlockedForLanding(VehicleDef vehicleDef, Map map, IntVec3 cell, Rot4 rot)
        {
            if (map == null)
            {
                return true;
            }

            foreach (IntVec3 footprintCell in GenAdj.OccupiedRect(cell, rot, vehicleDef.Size))
            {
                if (!footprintCell.InBounds(map) || footprintCell.Fogged(map) ||
                    footprintCell.GetTerrain(map).passability == Traversability.Impassable ||
                    footprintCell.GetRoof(map) != null)
                {
                    return true;
                }

                foreach (Thing thing in footprintCell.GetThingList(map))
                {
                    if (thing.def.passability == Traversability.Impassable)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// In the air only the map bounds matter: roofs and things below do not stop the spawn.
        /// </summary>
        public static bool AirborneSpawnFootprintAvailable(VehicleDef vehicleDef, Map map, IntVec3 cell, Rot4 rot)
        {
            CellRect footprint = GenAdj.OccupiedRect(cell, rot, vehicleDef.Size);
            return map != null && footprint.InBounds(map);
        }

        /// <summary>
        /// The direction from one tile to another on the world sphere, seen from the first tile
        /// with north up (x east, y north) and of unit length. False for invalid or equal tiles.
        /// </summary>
        public static bool TryWorldDirection(PlanetTile fromTile, PlanetTile toTile, out Vector2 direction)
        {
            direction = Vector2.zero;
            if (!fromTile.Valid || !toTile.Valid || fromTile == toTile || Find.WorldGrid == null)
            {
                return false;
            }

            Vector3 from = Find.WorldGrid.GetTileCenter(fromTile);
            Vector3 normal = from.normalized;
            Vector3 north = Vector3.up - normal * Vector3.Dot(Vector3.up, normal);
            // At a pole every way is south, so forward stands in for north there.
            north = north.sqrMagnitude > 1E-06f ? north.normalized : Vector3.forward;
            Vector3 east = Vector3.Cross(north, normal);
            Vector3 delta = Find.WorldGrid.GetTileCenter(toTile) - from;
            direction = new Vector2(Vector3.Dot(delta, east), Vector3.Dot(delta, north));
            if (direction.sqrMagnitude <= 1E-06f)
            {
                direction = Vector2.zero;
                return false;
            }

            direction.Normalize();
            return true;
        }

        /// <summary>
        /// Straight ahead of the craft: its facing angle as a map direction.
        /// </summary>
        public static Vector2 LocalDepartureDirection(VtolVehiclePawn vtol)
        {
            float angle = vtol.FacingAngle * Mathf.Deg2Rad;
            return new Vector2(Mathf.Sin(angle), Mathf.Cos(angle));
        }

        /// <summary>
        /// The direction from the aerial vehicle's tile to the map's tile, else the one remembered
        /// for its craft, else north.
        /// </summary>
        public static Vector2 TravelDirectionToMap(AerialVehicleInFlight aerialVehicle, Map map)
        {
            if (aerialVehicle != null && map != null && TryWorldDirection(aerialVehicle.Tile, map.Tile, out Vector2 direction))
            {
                return direction;
            }

            if (aerialVehicle?.Vehicle is VtolVehiclePawn vtol && arrivalDirections.TryGetValue(vtol, out Vector2 remembered))
            {
                return remembered;
            }

            return Vector2.up;
        }

        /// <summary>
        /// The remembered direction is read once and forgotten; without one the direction comes
        /// from the aerial vehicle's tile.
        /// </summary>
        public static Vector2 ArrivalDirectionFor(VtolVehiclePawn vtol, AerialVehicleInFlight aerialVehicle, Map map)
        {
            if (vtol != null && arrivalDirections.Remove(vtol, out Vector2 remembered))
            {
                return remembered;
            }

            return TravelDirectionToMap(aerialVehicle, map);
        }

        /// <summary>
        /// Remembers the way from the craft's aerial vehicle to the tile; when none can be worked
        /// out, the earlier remembered direction stays.
        /// </summary>
        public static void RememberArrivalDirection(VtolVehiclePawn vtol, PlanetTile tile)
        {
            AerialVehicleInFlight aerialVehicle = vtol?.GetAerialVehicle();
            if (aerialVehicle != null && TryWorldDirection(aerialVehicle.Tile, tile, out Vector2 direction))
            {
                RememberArrivalDirection(vtol, direction);
            }
        }

        public static void RememberArrivalDirection(VtolVehiclePawn vtol, Vector2 direction)
        {
            if (vtol != null && direction.sqrMagnitude > 0.001f)
            {
                arrivalDirections[vtol] = direction.normalized;
            }
        }

        /// <summary>
        /// A craft travelling in the direction comes in from the opposite side: the cell is where a
        /// line from the map centre against the direction meets the edge, kept far enough in that
        /// the footprint stays on the map.
        /// </summary>
        public static IntVec3 EntryCellForTravelDirection(VtolVehiclePawn vtol, Map map, Vector2 direction)
        {
            direction = direction.sqrMagnitude > 0.001f ? direction.normalized : Vector2.up;
            IntVec2 size = vtol.def.Size;
            int margin = Mathf.Min(Mathf.CeilToInt(Mathf.Max(size.x, size.z) / 2f), Mathf.Min(map.Size.x, map.Size.z) / 2);
            Vector3 center = map.Center.ToVector3Shifted();
            float halfX = center.x - margin - 0.5f;
            float halfZ = center.z - margin - 0.5f;
            float distance = Mathf.Min(
                Mathf.Abs(direction.x) > 1E-04f ? halfX / Mathf.Abs(direction.x) : float.MaxValue,
                Mathf.Abs(direction.y) > 1E-04f ? halfZ / Mathf.Abs(direction.y) : float.MaxValue);
            IntVec3 cell = new Vector3(center.x - direction.x * distance, 0f, center.z - direction.y * distance).ToIntVec3();
            cell.x = Mathf.Clamp(cell.x, margin, map.Size.x - 1 - margin);
            cell.z = Mathf.Clamp(cell.z, margin, map.Size.z - 1 - margin);
            return cell;
        }

        /// <summary>
        /// Degrees clockwise from north, in [0, 360); a direction of no length gives the fallback.
        /// </summary>
        public static float AngleFromDirection(Vector2 direction, float fallbackAngle)
        {
            if (direction.sqrMagnitude <= 0.001f)
            {
                return Mathf.Repeat(fallbackAngle, 360f);
            }

            return Mathf.Repeat(Mathf.Atan2(direction.x, direction.y) * Mathf.Rad2Deg, 360f);
        }

        /// <summary>
        /// Sets the craft up to be spawned in the air at the cell: Flying keeps the spawn from
        /// resetting it to the ground, and the still-attached flag lets the spawn detach it from
        /// the ground grid.
        /// </summary>
        public static void PrepareForAirborneMapSpawn(VtolVehiclePawn vtol, IntVec3 cell)
        {
            vtol.FlightState = VtolFlightState.Flying;
            vtol.RealPosition = cell.ToVector3Shifted();
            vtol.TargetPosition = vtol.RealPosition;
            vtol.FlightVelocity = Vector3.zero;
            vtol.GroundGridAttached = true;
        }

        private static bool FootprintRoofed(Map map, CellRect footprint)
        {
            if (map == null)
            {
                return false;
            }

            foreach (IntVec3 cell in footprint)
            {
                if (cell.InBounds(map) && map.roofGrid.Roofed(cell))
                {
                    return true;
                }
            }

            return false;
        }
    }
}

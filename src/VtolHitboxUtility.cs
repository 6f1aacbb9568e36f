/*
 * Derives an airborne VTOL's map footprint, draw box and mouse hitbox from its real position and
 * facing angle, not from its pawn rotation. AirborneCenterCell and AirborneLogicalRotation feed
 * AirborneOccupiedRect, and the fog test walks that rect. The draw center, size and angle feed the
 * mouse test. SyncAirborneVehicleHitbox writes the center cell back into the map position, applies
 * the logical rotation and releases ground claims. It does nothing unless the vehicle is spawned,
 * on a map and airborne.
 */
using HarmonyLib;
using SmashTools;
using UnityEngine;
using Verse;
using Vehicles;

namespace VTOLVehicle
{
    /// <summary>
    /// Logical VTOL rotation (RealPosition / FacingAngle) drives hitbox and flight.
    /// </summary>
    public static class VtolHitboxUtility
    {
        /// <summary>
        /// Wraps the angle into [0, 360) before converting, so -90 and 270 give the same rotation.
        /// </summary>
        public static Rot8 LogicalRotationForAngle(float angle)
            => Rot8.FromAngle(Mathf.Repeat(angle, 360f));

        /// <summary>
        /// Map-occupancy center cell: <c>RealPosition</c> when set, otherwise the shifted
        /// map position.
        /// </summary>
        public static IntVec3 AirborneCenterCell(VtolVehiclePawn vehicle)
        {
            if (vehicle == null)
            {
                return IntVec3.Invalid;
            }

            // A RealPosition equal to the zero vector counts as unset. In that case the shifted
            // center of the current map cell is used and converted back to a cell.
            return (vehicle.RealPosition == default
                ? vehicle.Position.ToVector3Shifted()
                : vehicle.RealPosition).ToIntVec3();
        }

        /// <summary>
        /// Precise flight heading as an 8-way cardinal.
        /// </summary>
        public static Rot8 AirborneLogicalRotation(VtolVehiclePawn vehicle)
            => vehicle != null ? LogicalRotationForAngle(vehicle.FacingAngle) : Rot8.North;

        public static float AirborneLogicalAngle(VtolVehiclePawn vehicle)
            => AirborneLogicalRotation(vehicle).AsAngle;

        /// <summary>
        /// Occupied rect from real position and logical heading only (never pawn.Rotation / 2x4 swap).
        /// </summary>
        public static CellRect AirborneOccupiedRect(VtolVehiclePawn vehicle)
        {
            if (vehicle == null)
            {
                return CellRect.Empty;
            }

            // VehicleRect takes a Rot4, so the 8-way heading is cast down before the rect is
            // built.
            return vehicle.VehicleRect(AirborneCenterCell(vehicle), (Rot4)AirborneLogicalRotation(vehicle), false);
        }

        /// <summary>
        /// Keeps the map position on the airborne center cell, applies the logical rotation
        /// and releases ground claims. Does NOT touch drawPos.
        /// </summary>
        public static void SyncAirborneVehicleHitbox(VtolVehiclePawn vehicle)
        {
            if (vehicle == null || !vehicle.Spawned || vehicle.Map == null || !vehicle.IsAirborne)
            {
                return;
            }

            IntVec3 center = AirborneCenterCell(vehicle);
            // Skips the write when the center lies off the map or is invalid, so the last
            // in-bounds position stays in place.
            if (center.IsValid && center.InBounds(vehicle.Map) && vehicle.Position != center)
            {
                vehicle.Position = center;
            }

            vehicle.ApplyVtolLogicalRotation();
            VtolGroundGridUtility.ReleaseGroundClaims(vehicle);
        }

        public static Vector2 AirborneDrawSize(VtolVehiclePawn vehicle)
        {
            if (vehicle == null)
            {
                return Vector2.zero;
            }

            // Scale is clamped to at least 1, so the box never shrinks below the def size; e.g. a
            // 3x5 def at scale 1.4 gives 4.2x7.
            return vehicle.def.Size.ToVector2() * Mathf.Max(1f, vehicle.CurrentDrawScale);
        }

        public static Vector3 AirborneDrawCenter(VtolVehiclePawn vehicle)
        {
            if (vehicle == null)
            {
                return Vector3.zero;
            }

            return vehicle.RealPosition == default ? vehicle.DrawPos : vehicle.RealPosition;
        }

        public static float AirborneDrawAngle(VtolVehiclePawn vehicle)
            => vehicle?.DrawFacingAngle ?? 0f;

        public static bool AnyAirborneCellFogged(VtolVehiclePawn vehicle)
        {
            Map map = vehicle?.Map;
            if (map == null)
            {
                return false;
            }

            // Returns true on the first fogged in-bounds cell and skips cells off the map.
            foreach (IntVec3 cell in AirborneOccupiedRect(vehicle))
            {
                if (cell.InBounds(map) && cell.Fogged(map))
                {
                    return true;
                }
            }

            return false;
        }

        public static bool MouseOverAirborneHitbox(VtolVehiclePawn vehicle, Vector3 mousePosition)
        {
            if (vehicle == null)
            {
                return false;
            }

            Vector3 center = AirborneDrawCenter(vehicle);
            // Rotates the mouse offset by the negated draw angle into the sprite's local frame, so
            // the clickable box turns with the sprite; e.g. in a 4x6 box the local point (1.5,
            // -2.9) is inside.
            Vector2 local = Ext_Math.RotatePointClockwise(
                new Vector2(mousePosition.x - center.x, mousePosition.z - center.z),
                -AirborneDrawAngle(vehicle));
            Vector2 half = AirborneDrawSize(vehicle) * 0.5f;
            return Mathf.Abs(local.x) <= half.x && Mathf.Abs(local.y) <= half.y;
        }
    }
}

/*
 * Runs the VTOL hitbox sync before damage is processed on a vehicle that is a VTOL.
 */
using HarmonyLib;
using Vehicles;
using Verse;

namespace VTOLVehicle
{
    /// <summary>
    /// Syncs the hitbox of a VTOL vehicle before it takes damage.
    /// </summary>
    [HarmonyPatch(typeof(VehiclePawn), nameof(VehiclePawn.TryTakeDamage))]
    public static class VehiclePawn_TryTakeDamage_VtolHitboxPatch
    {
        public static void Prefix(VehiclePawn __instance)
        {
            // Other vehicles pass through; the prefix returns void, so it never blocks the
            // original damage call.
            if (__instance is VtolVehiclePawn vehicle)
            {
                VtolHitboxUtility.SyncAirborneVehicleHitbox(vehicle);
            }
        }
    }
}

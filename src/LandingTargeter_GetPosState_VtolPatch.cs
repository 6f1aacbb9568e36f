/*
 * Adds VTOL rules on top of the targeter's position state. A cell that is already Restricted, or a
 * non-VTOL vehicle, is left alone. Otherwise the state becomes Restricted when local flight is
 * unavailable on the current map or the footprint at the targeter's landingRotation is blocked.
 */
using HarmonyLib;
using Verse;
using Vehicles;

namespace VTOLVehicle
{
    /// <summary>
    /// Postfix restriction: VTOL landing cells are restricted when local flight is unavailable
    /// or the footprint is blocked for landing.
    /// </summary>
    [HarmonyPatch(typeof(LandingTargeter), nameof(LandingTargeter.GetPosState))]
    public static class LandingTargeter_GetPosState_VtolPatch
    {
        public static void Postfix(LandingTargeter __instance, LocalTargetInfo localTargetInfo, ref LandingTargeter.PositionState __result)
        {
            if (__result == LandingTargeter.PositionState.Restricted)
            {
                return;
            }

            if (Traverse.Create(__instance).Field("vehicle").GetValue<VehiclePawn>() is not VtolVehiclePawn vtol)
            {
                return;
            }

            var map = Verse.Current.Game.CurrentMap;
            // The orientation picker writes this field while dragging and on confirm, so the check
            // follows the chosen heading as a Rot4.
            var rot = Traverse.Create(__instance).Field("landingRotation").GetValue<Verse.Rot4>();
            if (!VtolWorldFlightUtility.CanUseLocalFlight(vtol, map, out _)
                || VtolWorldFlightUtility.VehicleFootprintBlockedForLanding(vtol.VehicleDef, map, localTargetInfo.Cell, rot))
            {
                __result = LandingTargeter.PositionState.Restricted;
            }
        }
    }
}

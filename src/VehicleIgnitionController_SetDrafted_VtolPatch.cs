/*
 * Patches the ignition controller's Drafted setter so undrafting an airborne VTOL does not power
 * it down. The prefix redirects a false value to RequestIgnitionOff and skips the setter, except
 * when the vehicle is destroyed or its crew is being force-ejected. The postfix copies the value
 * into FlightState as Idle or Off for grounded VTOLs.
 */
using HarmonyLib;
using Vehicles;

namespace VTOLVehicle
{
    /// <summary>
    /// While airborne, callers pushing non-drafted state through this setter request ignition
    /// off instead of powering down directly.
    /// Grounded ignition keeps following drafted so ENGINE OFF still cleans up on the ground.
    /// </summary>
    [HarmonyPatch(typeof(VehicleIgnitionController), nameof(VehicleIgnitionController.Drafted), MethodType.Setter)]
    public static class VehicleIgnitionController_SetDrafted_VtolPatch
    {
        /// <summary>
        /// Reflection accessor for the controller's private vehicle field, built once and shared by
        /// both hooks.
        /// </summary>
        private static readonly AccessTools.FieldRef<VehicleIgnitionController, VehiclePawn> VehicleField =
            AccessTools.FieldRefAccess<VehicleIgnitionController, VehiclePawn>("vehicle");

        public static bool Prefix(VehicleIgnitionController __instance, bool value)
        {
            // Drafting is never intercepted; only undrafting is.
            if (value)
            {
                return true;
            }

            VtolVehiclePawn vehicle =
                VehicleField(__instance) as VtolVehiclePawn;
            if (vehicle == null || !vehicle.IsAirborne || vehicle.Destroyed || vehicle.ForceCrewEjectionInProgress)
            {
                return true;
            }

            vehicle.RequestIgnitionOff();
            return false;
        }

        /// <summary>Grounded ignition must keep following drafted.</summary>
        public static void Postfix(VehicleIgnitionController __instance, bool value)
        {
            VtolVehiclePawn vehicle =
                VehicleField(__instance) as VtolVehiclePawn;
            // Harmony runs this even when the prefix skipped the setter, so the grounded check
            // stops an airborne redirect from also changing FlightState.
            if (vehicle == null || vehicle.Destroyed || !vehicle.IsGrounded)
            {
                return;
            }

            vehicle.FlightState = value ? VtolFlightState.Idle : VtolFlightState.Off;
        }
    }
}

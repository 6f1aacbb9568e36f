/*
 * Computes launch eligibility for VTOLs in place of the stock check and leaves other vehicles to
 * it. Reasons are assigned in sequence, so a later failing check overwrites an earlier message.
 * The spawned-state checks come first, then mobility or cargo, then operators, fuel, speed and
 * launch protocol. The result is true only when no reason remains.
 */
using HarmonyLib;
using RimWorld;
using Verse;
using Vehicles;

namespace VTOLVehicle
{
    /// <summary>
    /// VTOL fitness/fueled/operators reasons; leave stock vessels untouched.
    /// </summary>
    [HarmonyPatch(typeof(CompVehicleLauncher), nameof(CompVehicleLauncher.CanLaunchWithCargoCapacity))]
    public static class CompVehicleLauncher_CanLaunchWithCargoCapacity_VtolPatch
    {
        public static bool Prefix(CompVehicleLauncher __instance, ref bool __result, ref string disableReason)
        {
            if (__instance.Vehicle is not VtolVehiclePawn vtol)
            {
                return true;
            }

            // Cleared first so a reason passed in by the caller cannot fail the result.
            disableReason = null;

            if (vtol.Spawned)
            {
                if (vtol.vehiclePather.Moving)
                {
                    disableReason = "VF_CannotLaunchWhileMoving".Translate(vtol.LabelShort);
                }
                else if (vtol.IsGrounded && VtolWorldFlightUtility.VehicleFootprintRoofed(vtol, vtol.Map, vtol.Position))
                {
                    disableReason = "CommandLaunchGroupFailUnderRoof".Translate();
                }
                else if (!VtolWorldFlightUtility.CanUseLocalFlight(vtol, out TaggedString localFlightReason))
                {
                    disableReason = localFlightReason;
                }
            }

            // Inline CanLaunchWithCargoCapacity.
            if ((vtol.MovementPermissions & MovementPermissions.Flight) != 0)
            {
                if (!vtol.CanMoveFinal)
                {
                    disableReason = "VF_CannotLaunchImmobile".Translate(vtol.LabelShort);
                }
            }
            else if (MassUtility.InventoryMass(vtol) > vtol.GetStatValue(VehicleStatDefOf.CargoCapacity))
            {
                disableReason = "VF_CannotLaunchOverEncumbered".Translate(vtol.LabelShort);
            }

            // This chain runs whatever the earlier checks set, so a moving VTOL with an empty tank
            // reports the fuel reason.
            if (!vtol.HasEnoughOperators)
            {
                disableReason = "VF_NotEnoughToOperate".Translate();
            }
            else if (vtol.CompFueledTravel is { EmptyTank: true })
            {
                disableReason = "VF_LaunchOutOfFuel".Translate();
            }
            else if (__instance.FlightSpeed <= 0f)
            {
                disableReason = "VF_NoFlightSpeed".Translate();
            }
            else if (!__instance.launchProtocol.CanLaunchNow)
            {
                disableReason = __instance.launchProtocol.FailLaunchMessage;
            }

            __result = disableReason.NullOrEmpty();
            return false;
        }
    }
}

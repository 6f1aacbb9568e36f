/*
 * Two Harmony patches. One stops the vehicle work giver from producing a job on a VTOL that cannot
 * take ground work. The other reapplies a grounded VTOL's ground draw rotation after repair work
 * completes.
 */
using HarmonyLib;
using RimWorld;
using Verse;
using Verse.AI;
using Vehicles;

namespace VTOLVehicle
{
    [HarmonyPatch(typeof(VehicleWorkGiver), nameof(VehicleWorkGiver.JobOnThing))]
    public static class VehicleWorkGiver_JobOnThing_VtolPatch
    {
        public static bool Prefix(Thing t, ref Job __result)
        {
            if (t is VehiclePawn vehicle && !GroundWorkPatchUtility.CanWorkOnVehicle(vehicle))
            {
                // A null job with false skips JobOnThing, so no work is offered on this vehicle.
                __result = null;
                return false;
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(JobDriver_RepairVehicle), "WorkComplete")]
    public static class JobDriverRepairVehicle_WorkComplete_VtolPatch
    {
        public static void Postfix(JobDriver_RepairVehicle __instance)
        {
            if (__instance.job?.GetTarget(TargetIndex.A).Thing is VtolVehiclePawn vehicle && vehicle.IsGrounded)
            {
                vehicle.ApplyVtolGroundDrawRotation();
            }
        }
    }
}

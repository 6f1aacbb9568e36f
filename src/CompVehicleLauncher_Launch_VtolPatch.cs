/*
 * Takes over the launcher's Launch for VTOLs and runs the stock launch for other vehicles. Each
 * target is checked for space transition, and the first refusal shows its reason and cancels.
 * Otherwise the patch creates a launch job, stores the targets and arrival action under that job,
 * and orders the pawn to take it.
 */
using HarmonyLib;
using Verse;
using Verse.AI;
using RimWorld;
using RimWorld.Planet;
using SmashTools.Targeting;
using Vehicles;
using Vehicles.World;

namespace VTOLVehicle
{
    /// <summary>
    /// VTOL launches are queued as a launch job; the targets and arrival action are stored
    /// until the job takes them.
    /// </summary>
    [HarmonyPatch(typeof(CompVehicleLauncher), nameof(CompVehicleLauncher.Launch))]
    public static class CompVehicleLauncher_Launch_VtolPatch
    {
        public static bool Prefix(CompVehicleLauncher __instance, TargetData<GlobalTargetInfo> targetData, IArrivalAction arrivalAction)
        {
            if (__instance.Vehicle is not VtolVehiclePawn vtol)
            {
                return true;
            }

            foreach (GlobalTargetInfo globalTargetInfo in targetData.targets)
            {
                if (!VtolWorldFlightUtility.CanUseSpaceTransition(vtol, globalTargetInfo, out TaggedString reason))
                {
                    Messages.Message(reason, vtol, MessageTypeDefOf.RejectInput, false);
                    return false;
                }
            }

            Job job = new Job(VtolJobDefOf.VTOLVehicle_Launch);
            VtolLaunchOrderRegistry.Register(job, targetData, arrivalAction);

            if (!vtol.jobs.TryTakeOrderedJob(job, JobTag.Misc, false))
            {
                // If the pawn refuses the job, the stored order is removed so it does not linger
                // in the registry.
                VtolLaunchOrderRegistry.TryTake(job, out _);
            }

            return false;
        }
    }
}

/*
 * Four Harmony prefixes make the refuel, repair, deconstruct and fix-broken-down work givers
 * report no job on a VTOL that cannot take ground work; all four share
 * GroundWorkPatchUtility.AllowGroundWork.
 */
using HarmonyLib;
using RimWorld;
using Verse;

namespace VTOLVehicle
{
    [HarmonyPatch(typeof(WorkGiver_Refuel), nameof(WorkGiver_Refuel.HasJobOnThing))]
    public static class WorkGiverRefuel_AircraftPatch
    {
        /// <summary>
        /// AllowGroundWork sets __result to false and returns false to skip HasJobOnThing for a
        /// VTOL refused ground work; for any other thing it returns true and the original runs.
        /// </summary>
        public static bool Prefix(Thing t, ref bool __result)
        {
            return GroundWorkPatchUtility.AllowGroundWork(t, ref __result);
        }
    }

    [HarmonyPatch(typeof(WorkGiver_Repair), nameof(WorkGiver_Repair.HasJobOnThing))]
    public static class WorkGiverRepair_AircraftPatch
    {
        public static bool Prefix(Thing t, ref bool __result)
        {
            return GroundWorkPatchUtility.AllowGroundWork(t, ref __result);
        }
    }

    [HarmonyPatch(typeof(WorkGiver_Deconstruct), nameof(WorkGiver_Deconstruct.HasJobOnThing))]
    public static class WorkGiverDeconstruct_AircraftPatch
    {
        public static bool Prefix(Thing t, ref bool __result)
        {
            return GroundWorkPatchUtility.AllowGroundWork(t, ref __result);
        }
    }

    /// <summary>
    /// With this fourth patch, a VTOL that refuses ground work gets none of the four kinds of work.
    /// </summary>
    [HarmonyPatch(typeof(WorkGiver_FixBrokenDownBuilding), nameof(WorkGiver_FixBrokenDownBuilding.HasJobOnThing))]
    public static class WorkGiverFixBrokenDownBuilding_AircraftPatch
    {
        public static bool Prefix(Thing t, ref bool __result)
        {
            return GroundWorkPatchUtility.AllowGroundWork(t, ref __result);
        }
    }
}

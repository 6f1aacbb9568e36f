/*
 * Shared checks for the Harmony patches that stop pawns from working on a VTOL that cannot take
 * ground work.
 */
using HarmonyLib;
using RimWorld;
using Verse;

namespace VTOLVehicle
{
    public static class GroundWorkPatchUtility
    {
        /// <summary>
        /// Written for Harmony prefixes: it sets result to false and returns false to skip the
        /// original method; returning true lets the original run unchanged.
        /// </summary>
        public static bool AllowGroundWork(Thing thing, ref bool result)
        {
            if (thing is VtolVehiclePawn vtol && !vtol.CanReceiveGroundWork)
            {
                result = false;
                return false;
            }

            return true;
        }

        public static bool CanWorkOnVehicle(Vehicles.VehiclePawn vehicle)
        {
            return !(vehicle is VtolVehiclePawn vtol) || vtol.CanReceiveGroundWork;
        }
    }
}

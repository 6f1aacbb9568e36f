/*
 * Passes a VTOL and its target tile to RememberArrivalDirection at very high Harmony priority,
 * ahead of lower-priority prefixes. The stock arrival always runs afterwards.
 */
using HarmonyLib;
using RimWorld.Planet;
using Vehicles;
using Vehicles.World;

namespace VTOLVehicle
{
    [HarmonyPatch(typeof(ArrivalAction_LoadMap), nameof(ArrivalAction_LoadMap.Arrived))]
    [HarmonyPriority(Priority.VeryHigh)]
    public static class ArrivalAction_LoadMap_Arrived_VtolDirectionPatch
    {
        public static void Prefix(ArrivalAction_LoadMap __instance, GlobalTargetInfo target)
        {
            if (Traverse.Create(__instance).Field("vehicle").GetValue<VehiclePawn>() is not VtolVehiclePawn vtol)
            {
                return;
            }

            VtolWorldFlightUtility.RememberArrivalDirection(vtol, target.Tile);
        }
    }
}

/*
 * An airborne VTOL never blocks pawns; every other thing keeps the original result.
 */
using HarmonyLib;
using Verse;

namespace VTOLVehicle;

[HarmonyPatch(typeof(Thing), "BlocksPawn")]
public static class Thing_BlocksPawn_VtolAirbornePatch
{
    public static void Postfix(Thing __instance, ref bool __result)
    {
        if (__result && VtolCombatUtility.IsAirborneVtol(__instance))
        {
            __result = false;
        }
    }
}

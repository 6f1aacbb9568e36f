/*
 * Lets a cell count as standable when airborne VTOLs were all that made it fail; a true result is
 * never turned false.
 */
using HarmonyLib;
using Verse;

namespace VTOLVehicle;

[HarmonyPatch(typeof(GenGrid), "Standable", new System.Type[] { typeof(IntVec3), typeof(Map) })]
public static class GenGrid_Standable_VtolAirbornePatch
{
    public static void Postfix(IntVec3 c, Map map, ref bool __result)
    {
        if (!__result && VtolGroundCollisionUtility.StandableIgnoringAirborneVtols(c, map))
        {
            __result = true;
        }
    }
}

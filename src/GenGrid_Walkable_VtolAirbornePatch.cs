/*
 * Lets a cell count as walkable when airborne VTOLs were all that made it fail; a true result is
 * never turned false.
 */
using HarmonyLib;
using Verse;

namespace VTOLVehicle;

[HarmonyPatch(typeof(GenGrid), "Walkable", new System.Type[] { typeof(IntVec3), typeof(Map) })]
public static class GenGrid_Walkable_VtolAirbornePatch
{
    public static void Postfix(IntVec3 c, Map map, ref bool __result)
    {
        if (!__result && VtolGroundCollisionUtility.WalkableIgnoringAirborneVtols(c, map))
        {
            __result = true;
        }
    }
}

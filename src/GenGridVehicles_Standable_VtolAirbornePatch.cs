/*
 * Applies the same standable override to each method named Standable declared on the vehicle
 * framework's grid helper, for every overload.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Verse;
using Vehicles;

namespace VTOLVehicle;

[HarmonyPatch]
public static class GenGridVehicles_Standable_VtolAirbornePatch
{
    public static IEnumerable<MethodBase> TargetMethods()
    {
        foreach (var method in AccessTools.GetDeclaredMethods(typeof(GenGridVehicles)))
        {
            if (method.Name == "Standable")
            {
                yield return method;
            }
        }
    }

    public static void Postfix(object[] __args, ref bool __result)
    {
        // Arguments are read by position, the cell first and the map third; calls whose arguments
        // lack that shape keep their original result.
        if (__result || __args is null || __args.Length < 3 || __args[0] is not IntVec3 cell || __args[2] is not Map map)
        {
            return;
        }

        if (VtolGroundCollisionUtility.StandableIgnoringAirborneVtols(cell, map))
        {
            __result = true;
        }
    }
}

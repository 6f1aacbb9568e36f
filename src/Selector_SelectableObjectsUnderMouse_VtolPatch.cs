/*
 * Replaces the selector's list of selectable objects under the mouse with the list the VTOL draw
 * registry returns after receiving the original one.
 */
using HarmonyLib;
using System.Collections.Generic;
using RimWorld;
using Verse;

namespace VTOLVehicle
{
    [HarmonyPatch(typeof(Selector), "SelectableObjectsUnderMouse")]
    public static class Selector_SelectableObjectsUnderMouse_VtolPatch
    {
        public static void Postfix(ref IEnumerable<object> __result)
        {
            __result = VtolAirborneDrawRegistry.AddSelectableFoggedVehiclesUnderMouse(__result);
        }
    }
}

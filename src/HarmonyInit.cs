/*
 * At game startup, creates a Harmony instance and applies every HarmonyPatch class in this
 * assembly.
 */
using HarmonyLib;
using Verse;

namespace VTOLVehicle
{
    [StaticConstructorOnStartup]
    public static class HarmonyInit
    {
        static HarmonyInit()
        {
            Harmony harmony = new Harmony("gardenia.VTOLVehicle");
            harmony.PatchAll();
        }
    }
}

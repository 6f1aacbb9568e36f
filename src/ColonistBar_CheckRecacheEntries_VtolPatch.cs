/*
 * Extends the colonist bar's entry recache so that colonists aboard player VTOLs on a map are
 * listed alongside that map's free colonists. The transpiler finds each read of
 * MapPawns.FreeColonists and passes the following instruction through unchanged. It then emits a
 * call to AddVtolCrewEntries with the current map and the bar's static temporary pawn list. The
 * patch is ordered after the Vehicle Framework's patches, so it receives their rewritten
 * instructions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using RimWorld;
using Verse;

namespace VTOLVehicle
{
    [HarmonyPatch(typeof(ColonistBar), "CheckRecacheEntries")]
    [HarmonyAfter("SmashPhil.VehicleFramework")]
    public static class ColonistBar_CheckRecacheEntries_VtolPatch
    {
        public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> instructionList = instructions.ToList();
            MethodInfo freeColonistsGetter = AccessTools.PropertyGetter(typeof(MapPawns), nameof(MapPawns.FreeColonists));
            MethodInfo addVtolCrewEntries = AccessTools.Method(typeof(ColonistBar_CheckRecacheEntries_VtolPatch), nameof(AddVtolCrewEntries));
            FieldInfo tmpMapsField = AccessTools.Field(typeof(ColonistBar), "tmpMaps");
            FieldInfo tmpPawnsField = AccessTools.Field(typeof(ColonistBar), "tmpPawns");
            MethodInfo listMapItemGetter = AccessTools.PropertyGetter(typeof(List<Map>), "Item");

            for (int i = 0; i < instructionList.Count; i++)
            {
                CodeInstruction instruction = instructionList[i];
                yield return instruction;

                // The guard against the last instruction keeps ++i below from running past the
                // list.
                if (!instruction.Calls(freeColonistsGetter) || i + 1 >= instructionList.Count)
                {
                    continue;
                }

                // The instruction right after the getter is emitted before the injected call, so
                // the call lands after it rather than between the getter and its consumer.
                yield return instructionList[++i];
                yield return new CodeInstruction(OpCodes.Ldsfld, tmpMapsField);
                // Local slot 1 is read as the index into tmpMaps, so the injection depends on that
                // local holding the current map loop index.
                yield return new CodeInstruction(OpCodes.Ldloc_1);
                yield return new CodeInstruction(OpCodes.Callvirt, listMapItemGetter);
                yield return new CodeInstruction(OpCodes.Ldsfld, tmpPawnsField);
                yield return new CodeInstruction(OpCodes.Call, addVtolCrewEntries);
            }
        }

        private static void AddVtolCrewEntries(Map map, List<Pawn> tmpPawns)
        {
            if (map?.mapPawns == null)
            {
                return;
            }

            IReadOnlyList<Pawn> pawns = map.mapPawns.AllPawnsSpawned;
            for (int i = 0; i < pawns.Count; i++)
            {
                // Only player-faction VTOLs whose GroundGridAttached is false and that have
                // someone aboard contribute entries.
                if (pawns[i] is not VtolVehiclePawn vehicle || vehicle.Faction != Faction.OfPlayer || vehicle.GroundGridAttached || vehicle.AllPawnsAboard.NullOrEmpty())
                {
                    continue;
                }

                for (int j = 0; j < vehicle.AllPawnsAboard.Count; j++)
                {
                    Pawn pawn = vehicle.AllPawnsAboard[j];
                    // Only colonists are added, and the Contains check keeps a pawn that is
                    // already listed from appearing twice.
                    if (pawn != null && pawn.IsColonist && !tmpPawns.Contains(pawn))
                    {
                        tmpPawns.Add(pawn);
                    }
                }
            }
        }
    }
}

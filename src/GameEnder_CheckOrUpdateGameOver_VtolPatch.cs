/*
 * Cancels a pending game over while a free colonist rides in an airborne VTOL vehicle. The postfix
 * runs after the vehicle framework's patch. It first checks every map for a spawned airborne VTOL
 * that is detached from the ground grid, then each aerial vehicle held by the world component. If
 * any of them carries a free colonist, it clears gameEnding and the countdown.
 */
using HarmonyLib;
using RimWorld;
using Verse;
using Vehicles;
using Vehicles.World;

namespace VTOLVehicle;

[HarmonyPatch(typeof(GameEnder), "CheckOrUpdateGameOver")]
[HarmonyAfter("SmashPhil.VehicleFramework")]
public static class GameEnder_CheckOrUpdateGameOver_VtolPatch
{
    public static void Postfix(GameEnder __instance, ref int ___ticksToGameOver)
    {
        // Acts only when the game is already ending.
        if (!__instance.gameEnding || !AnyFreeColonistInVtolFlight())
        {
            return;
        }

        __instance.gameEnding = false;
        // -1 resets the private countdown that Harmony passes in through the triple-underscore
        // parameter.
        ___ticksToGameOver = -1;
    }

    private static bool AnyFreeColonistInVtolFlight()
    {
        if (Find.Maps is not null)
        {
            for (var i = 0; i < Find.Maps.Count; i++)
            {
                if (MapHasAirborneVtolWithFreeColonist(Find.Maps[i]))
                {
                    return true;
                }
            }
        }

        var holder = Find.World?.GetComponent<VehicleWorldObjectsHolder>();
        if (holder?.AerialVehicles is null)
        {
            return false;
        }

        // Aerial vehicles held at world level count as in flight without an airborne check.
        foreach (var inFlight in holder.AerialVehicles)
        {
            if (inFlight?.Vehicle is VtolVehiclePawn vehicle && VehicleHasFreeColonist(vehicle))
            {
                return true;
            }
        }

        return false;
    }

    private static bool MapHasAirborneVtolWithFreeColonist(Map map)
    {
        if (map?.mapPawns is null)
        {
            return false;
        }

        for (var i = 0; i < map.mapPawns.AllPawnsSpawned.Count; i++)
        {
            var pawn = map.mapPawns.AllPawnsSpawned[i];
            // A VTOL that is still attached to the ground grid does not count, even if it reports
            // airborne.
            if (pawn is VtolVehiclePawn vehicle
                && pawn.Spawned
                && !pawn.Destroyed
                && vehicle.IsAirborne
                && !vehicle.GroundGridAttached
                && VehicleHasFreeColonist(vehicle))
            {
                return true;
            }
        }

        return false;
    }

    private static bool VehicleHasFreeColonist(VtolVehiclePawn vehicle)
    {
        if (vehicle?.AllPawnsAboard is null)
        {
            return false;
        }

        for (var i = 0; i < vehicle.AllPawnsAboard.Count; i++)
        {
            // One free colonist aboard is enough.
            if (vehicle.AllPawnsAboard[i].IsFreeColonist)
            {
                return true;
            }
        }

        return false;
    }
}

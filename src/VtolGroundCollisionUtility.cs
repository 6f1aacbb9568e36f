/*
 * Recomputes walkability as if airborne VTOLs were absent: a cell passes when it is on the map,
 * its terrain is not impassable, and every other non-destroyed thing on it is fully standable.
 */
using Verse;
using Vehicles;

namespace VTOLVehicle;

public static class VtolGroundCollisionUtility
{
    /// <summary>
    /// Standable uses the same test as walkable.
    /// </summary>
    public static bool StandableIgnoringAirborneVtols(IntVec3 cell, Map map)
    {
        return WalkableIgnoringAirborneVtols(cell, map);
    }

    public static bool WalkableIgnoringAirborneVtols(IntVec3 cell, Map map)
    {
        if (map is null || !cell.InBounds(map))
        {
            return false;
        }

        var terrain = map.terrainGrid.TerrainAt(cell);
        if (terrain is null || terrain.passability == Traversability.Impassable)
        {
            return false;
        }

        var things = map.thingGrid.ThingsListAt(cell);
        for (var i = 0; i < things.Count; i++)
        {
            var thing = things[i];
            if (thing is null || thing.Destroyed || VtolCombatUtility.IsAirborneVtol(thing))
            {
                continue;
            }

            // Things that are only pass-through fail this test too.
            if (thing.def.passability != Traversability.Standable)
            {
                return false;
            }
        }

        return true;
    }
}

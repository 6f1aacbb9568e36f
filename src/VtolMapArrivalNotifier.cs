/*
 * Called by the arrival patches right after GenSpawn.Spawn, so the new VTOL appears in the UI
 * lists and the game-over check counts it.
 */
using RimWorld;
using Verse;

namespace VTOLVehicle
{
    public static class VtolMapArrivalNotifier
    {
        /// <summary>
        /// Refreshes the colonist bar, pawn tables and game-over state after a VTOL
        /// spawns onto a map.
        /// </summary>
        public static void NotifyVehicleSpawnedOnMap()
        {
            Find.ColonistBar.MarkColonistsDirty();
            MainTabWindowUtility.NotifyAllPawnTables_PawnsChanged();
            Find.GameEnder.CheckOrUpdateGameOver();
        }
    }
}

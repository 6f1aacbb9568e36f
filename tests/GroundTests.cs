/*
 * Tests how the craft behaves on its home map when grounded versus airborne: whether its start
 * cell can be walked, whether it blocks pawns, boarding and disembarking, ground work, map
 * removal, game over and the colonist bar. Each test starts a fresh game through TestHost, either
 * with a grounded craft and its pilot or with one already in the air. Colonists come from the
 * local helper. Take-off is done by pressing the take-off gizmo and then ticking until IsFlying,
 * with at most 1000 ticks allowed.
 */
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using Vehicles;
using Verse;
using VTOLVehicle.Start;
using Xunit;

namespace VTOLVehicle.Tests
{
    public class GroundTests
    {
        /// <summary>
        /// Makes a Human thing and writes the player faction straight into its field before
        /// spawning it at the cell, so the pawn counts as the player's when the craft's rules check
        /// it.
        /// </summary>
        private static Pawn Colonist(Map map, IntVec3 cell)
        {
            var pawn = (Pawn)ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Human"));
            pawn.factionInt = Faction.OfPlayer;
            return (Pawn)GenSpawn.Spawn(pawn, cell, map);
        }

        [Fact]
        public void CellsUnderTheCraftAreWalkableAndUnblockedOnlyWhileItIsAirborne()
        {
            VtolVehiclePawn vtol = TestHost.NewCraft();
            Pawn walker = Colonist(vtol.Map, new IntVec3(20, 0, 20));
            // The grounded craft stands on its start cell, so that cell starts out unwalkable and
            // the craft blocks the walker.
            Assert.False(FlightDemo.StartCell.Walkable(vtol.Map));
            Assert.True(vtol.BlocksPawn(walker));
            FlightDemo.PressGizmo(vtol, "VTOL_TakeOffLabel");
            FlightDemo.TickUntil(() => vtol.IsFlying, 1000);
            // Once the craft is airborne, its start cell must be both walkable and standable, not
            // just one of the two.
            Assert.True(FlightDemo.StartCell.Walkable(vtol.Map));
            Assert.True(FlightDemo.StartCell.Standable(vtol.Map));
            Assert.False(vtol.BlocksPawn(walker));
        }

        [Fact]
        public void CrewAndCargoAreLockedWhileAirborne()
        {
            VtolVehiclePawn vtol = TestHost.Airborne();
            Pawn walker = Colonist(vtol.Map, new IntVec3(20, 0, 20));
            // Single() also checks that the airborne example craft carries exactly one pawn, its
            // pilot.
            Pawn pilot = vtol.AllPawnsAboard.Single();

            Assert.False(vtol.TryAddPawn(walker));
            // Both the single-pawn and the all-pawns disembark paths are tried, and the pilot must
            // still be the only one aboard after both.
            vtol.DisembarkPawn(pilot);
            vtol.DisembarkAll();
            Assert.Same(pilot, vtol.AllPawnsAboard.Single());
            // The float menu for an outside colonist must hold exactly one option, and its label
            // is the airborne refusal text rather than a boarding order.
            Assert.Equal("VTOL_CannotBoardAirborne".Translate(vtol.LabelShort), vtol.GetFloatMenuOptions(walker).Single().Label);
            Assert.False(vtol.CanBoardOrLoadNow(out _));
        }

        [Fact]
        public void BoardNearbyBoardsColonistsInRangeOnly()
        {
            VtolVehiclePawn vtol = TestHost.NewCraft();
            // The near colonist is at offset (3,3), about 4.2 cells away, and the far one is at
            // (20,20), about 28 cells away; the range limit must lie between the two.
            Pawn near = Colonist(vtol.Map, FlightDemo.StartCell + new IntVec3(3, 0, 3));
            Pawn far = Colonist(vtol.Map, FlightDemo.StartCell + new IntVec3(20, 0, 20));

            FlightDemo.PressGizmo(vtol, "VTOL_BoardNearbyLabel");

            Assert.Contains(near, vtol.AllPawnsAboard);
            Assert.DoesNotContain(far, vtol.AllPawnsAboard);
            // A boarded pawn is taken off the map, so it is no longer spawned.
            Assert.False(near.Spawned);
        }

        [Fact]
        public void GroundWorkIsRefusedWhileAirborne()
        {
            VtolVehiclePawn vtol = TestHost.NewCraft();
            Pawn worker = Colonist(vtol.Map, new IntVec3(20, 0, 20));
            WorkGiver_Scanner[] givers = { new WorkGiver_Refuel(), new WorkGiver_Repair(), new WorkGiver_Deconstruct(), new WorkGiver_FixBrokenDownBuilding() };
            // All four work givers find a job on the craft while it is grounded, so the later
            // refusals come from being airborne.
            Assert.All(givers, g => Assert.True(g.HasJobOnThing(worker, vtol)));

            FlightDemo.PressGizmo(vtol, "VTOL_TakeOffLabel");
            FlightDemo.TickUntil(() => vtol.IsFlying, 1000);
            Assert.All(givers, g => Assert.False(g.HasJobOnThing(worker, vtol)));
        }

        [Fact]
        public void GameOverAndMapRemovalWaitWhileCrewIsAirborne()
        {
            VtolVehiclePawn vtol = TestHost.Airborne();
            var parent = new MapParent { Map = vtol.Map, Tile = vtol.Map.Tile };

            // While the crew is in the air, the hand-built map parent must keep its map and must
            // not ask to remove anything else with it.
            Assert.False(parent.ShouldRemoveMapNow(out bool alsoRemove));
            Assert.False(alsoRemove);
            // Resets the ending flag so that only this check can set it.
            Find.GameEnder.gameEnding = false;
            Find.GameEnder.CheckOrUpdateGameOver();
            Assert.False(Find.GameEnder.gameEnding);

            // Empties every handler's container so no crew is left aboard; only then may the map
            // go and the game end.
            vtol.handlers.ForEach(h => h.thingOwner.Clear());
            Assert.True(parent.ShouldRemoveMapNow(out _));
            Find.GameEnder.CheckOrUpdateGameOver();
            Assert.True(Find.GameEnder.gameEnding);
        }

        [Fact]
        public void ColonistBarListsCrewAboardAnAirborneCraft()
        {
            VtolVehiclePawn vtol = TestHost.NewCraft();
            Pawn pilot = vtol.AllPawnsAboard.Single();
            // Marks the bar dirty so Entries is rebuilt from the current state before each check.
            Find.ColonistBar.MarkColonistsDirty();
            Assert.DoesNotContain(pilot, Find.ColonistBar.Entries);

            FlightDemo.PressGizmo(vtol, "VTOL_TakeOffLabel");
            FlightDemo.TickUntil(() => vtol.IsFlying, 1000);
            Find.ColonistBar.MarkColonistsDirty();
            Assert.Contains(pilot, Find.ColonistBar.Entries);
        }
    }
}

/*
 * Tests world flight for the craft: picking a landing cell and angle with the landing targeter,
 * launching off the map through an edge, arriving from the world at an edge and landing, and the
 * rules for which targets can be reached. Helpers find a craft's in-flight world object, put a
 * craft into world flight, and fake mouse input through UI, Input, Event and the targeter manager.
 * Private launcher and protocol methods are called through Harmony's Traverse. Most tests end by
 * ticking up to 5000 ticks until the craft is grounded, then checking where it landed and which
 * way it faces.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RimWorld.Planet;
using SmashTools.Targeting;
using UnityEngine;
using Vehicles;
using Vehicles.World;
using Verse;
using VTOLVehicle.Start;
using Xunit;

namespace VTOLVehicle.Tests
{
    public class WorldFlightTests
    {
        /// <summary>
        /// Returns null when no in-flight object holds this craft, which the arrival tests rely on.
        /// SingleOrDefault throws if more than one holds it.
        /// </summary>
        private static AerialVehicleInFlight FlightOf(VtolVehiclePawn vtol)
            => Find.World.GetComponent<VehicleWorldObjectsHolder>().AerialVehicles.SingleOrDefault(a => a.Vehicle == vtol);

        /// <summary>The example craft, spawned on the map and then taken off it into world flight.</summary>
        private static VtolVehiclePawn CraftInWorldFlight(Map map)
        {
            // Spawns the craft so it is fully set up, then despawns it and creates its flight
            // object toward tile 5, so it exists only in world flight.
            VtolVehiclePawn vtol = FlightDemo.SpawnExampleCraft(map);
            vtol.DeSpawn();
            AerialVehicleInFlight.Create(vtol, new PlanetTile(5));
            return vtol;
        }

        private static void AssertLandsOn(VtolVehiclePawn vtol, IntVec3 cell, float facing)
        {
            // Waits up to 5000 ticks for landing, then checks the cell exactly and the facing with
            // a tolerance of 1.
            FlightDemo.TickUntil(() => vtol.IsGrounded, 5000);
            Assert.Equal(cell, vtol.Position);
            Assert.Equal(facing, vtol.FacingAngle, 1f);
        }

        /// <summary>Presses the left button on the cell, drags it to dragTo if given, and releases it.</summary>
        private static void PickLandingCell(IntVec3 cell, IntVec3? dragTo = null)
        {
            // ToVector3Shifted points the mouse at the centre of the cell.
            UI.mouseMapPosition = cell.ToVector3Shifted();
            Input.mouseButtonsHeld[0] = true;
            Event.current = new Event { type = EventType.MouseDown, button = 0 };
            // The update runs before the events are processed, so the targeter reads the new mouse
            // position before it sees the press.
            SmashTools.TargeterManager.TargeterUpdate();
            SmashTools.TargeterManager.ProcessInputEvents();
            if (dragTo.HasValue)
            {
                UI.mouseMapPosition = dragTo.Value.ToVector3Shifted();
                // A blank event with the button still held lets the update read the moved mouse as
                // a drag without a second press.
                Event.current = new Event();
                SmashTools.TargeterManager.TargeterUpdate();
                SmashTools.TargeterManager.ProcessInputEvents();
            }
            // The release is only processed with no update, so the targeter still holds the drag
            // position when the button comes up.
            Input.mouseButtonsHeld[0] = false;
            Event.current = new Event { type = EventType.MouseUp, button = 0 };
            SmashTools.TargeterManager.ProcessInputEvents();
        }

        /// <summary>A press on a roofed cell is refused and targeting stays open; then a drag from the landing cell to about 67.5 degrees picks it.</summary>
        private static void RefuseRoofedCellThenPick(Map map, IntVec3 landingCell)
        {
            IntVec3 roofed = new IntVec3(15, 0, 35);
            // A constructed roof on this cell is what makes the first press a refused one.
            map.roofGrid.SetRoof(roofed, new RoofDef { defName = "RoofConstructed" });
            PickLandingCell(roofed);
            Assert.True(LandingTargeter.Instance.IsTargeting);
            // The drag offset (5,0,2) points about 68 degrees from the z axis toward x (atan of
            // 5/2). The landing checks expect 67.5 within a tolerance of 1.
            PickLandingCell(landingCell, landingCell + new IntVec3(5, 0, 2));
            Assert.False(LandingTargeter.Instance.IsTargeting);
        }

        [Fact]
        public void LandingPickForALaunchFliesOutAndLandsOnThePickedCellAtTheDraggedAngle()
        {
            VtolVehiclePawn vtol = TestHost.NewCraft();
            // A second map on tile 5 becomes current and is the destination; it is different from
            // the craft's home map.
            Map map = MapGenerator.GenerateMap(new IntVec3(50, 1, 50), new PlanetTile(5));
            Current.Game.CurrentMap = map;
            var mapParent = new MapParent { Map = map, Tile = map.Tile };
            var targets = new TargetData<GlobalTargetInfo>(new List<GlobalTargetInfo> { new GlobalTargetInfo(mapParent) });
            // The callback receives the picked cell and rotation and passes them to the protocol's
            // private StartTargetingLocalMap.
            LandingTargeter.Instance.BeginTargeting(vtol, (cell, rot) => Traverse.Create(vtol.CompVehicleLauncher.launchProtocol)
                .Method("StartTargetingLocalMap", vtol, targets, mapParent, cell, rot).GetValue());
            IntVec3 landingCell = new IntVec3(30, 0, 20);

            RefuseRoofedCellThenPick(map, landingCell);

            // Picking the cell starts the launch job straight away, before any ticks.
            Assert.Equal(VtolJobDefOf.VTOLVehicle_Launch, vtol.CurJobDef);
            // Ticks until the craft leaves its home map, then lands it by calling Arrived on the
            // load-map action with the last target of the flight path.
            FlightDemo.TickUntil(() => !vtol.Spawned, 5000);
            AerialVehicleInFlight flight = FlightOf(vtol);
            ((ArrivalAction_LoadMap)flight.arrivalAction).Arrived(flight.flightPath.Last().target);
            AssertLandsOn(vtol, landingCell, 67.5f);
            Assert.Same(map, vtol.Map);
        }

        [Fact]
        public void TargetedDropOpensTheLandingPickAndLandsOnThePickedCellAtTheDraggedAngle()
        {
            Map map = TestHost.NewMap();
            VtolVehiclePawn vtol = CraftInWorldFlight(map);
            IntVec3 landingCell = new IntVec3(25, 0, 25);

            // The targeted-drop arrival opens the landing orientation control instead of landing
            // at once.
            new AerialVehicleArrivalModeWorker_TargetedDrop().VehicleArrived(vtol, map);
            Assert.True(VtolLandingOrientationController.Active);
            RefuseRoofedCellThenPick(map, landingCell);

            // After the pick, the craft is on the map and still flying, and its world flight
            // object is gone.
            Assert.True(vtol.Spawned && vtol.IsFlying);
            Assert.Null(FlightOf(vtol));
            AssertLandsOn(vtol, landingCell, 67.5f);
        }

        [Fact]
        public void LaunchFliesOutThroughTheEdgeFacingTheDestination()
        {
            VtolVehiclePawn vtol = TestHost.Airborne();
            var targets = new TargetData<GlobalTargetInfo>(new List<GlobalTargetInfo> { new GlobalTargetInfo(new PlanetTile(5)) });
            vtol.CompVehicleLauncher.Launch(targets, null);
            Assert.Equal(VtolJobDefOf.VTOLVehicle_Launch, vtol.CurJobDef);

            // Records the position on every tick while the craft is spawned, so lastCell is where
            // it left the map.
            IntVec3 lastCell = vtol.Position;
            FlightDemo.TickUntil(() => { if (vtol.Spawned) lastCell = vtol.Position; return !vtol.Spawned; }, 5000);

            // On the 50-wide map, x of 45 or more means the craft left within five cells of the
            // east edge.
            Assert.True(lastCell.x >= 45, $"left the map at {lastCell}, not through the east edge");
            AerialVehicleInFlight flight = FlightOf(vtol);
            Assert.Equal(new PlanetTile(5), flight.flightPath.Last().Tile);
            Assert.True(vtol.CompVehicleLauncher.inFlight);

            // Ordered out mid-climb, the craft leaves the ground grid before it heads for the edge.
            VtolVehiclePawn climbing = TestHost.NewCraft();
            // One tick after take-off starts, the craft is still climbing when the launch order
            // comes in.
            FlightDemo.PressGizmo(climbing, "VTOL_TakeOffLabel");
            Find.TickManager.DoSingleTick();
            climbing.CompVehicleLauncher.Launch(targets, null);
            FlightDemo.TickUntil(() => climbing.FlightState == VtolFlightState.DepartingMap, 1000);
            // The craft must be off the ground grid by the time it starts departing, before it
            // reaches the edge.
            Assert.False(climbing.GroundGridAttached);
            FlightDemo.TickUntil(() => !climbing.Spawned, 5000);
        }

        [Fact]
        public void ArrivalFromTheWorldEntersAtTheEdgeAndLandsWithTheChosenAngle()
        {
            Map map = TestHost.NewMap();
            VtolVehiclePawn vtol = CraftInWorldFlight(map);
            IntVec3 landingCell = new IntVec3(25, 0, 25);
            // The action carries both Rot4.North and an angle of 135; the landing check expects
            // 135.
            var action = new VtolArrivalAction_LandToCell(vtol, new MapParent { Map = map, Tile = map.Tile }, landingCell, Rot4.North, 135f);

            // Arrived spawns the craft right away, at the map edge and still in the air.
            action.Arrived(new GlobalTargetInfo(map.Tile));

            Assert.True(vtol.Spawned && vtol.IsFlying);
            Assert.True(vtol.Position.x >= 45, $"entered at {vtol.Position}, not from the east edge");
            Assert.Null(FlightOf(vtol));
            AssertLandsOn(vtol, landingCell, 135f);
        }

        [Fact]
        public void WorldFlightRulesRefuseVacuumAndInvalidTargetsAndPickTheOppositeEdge()
        {
            VtolVehiclePawn vtol = TestHost.NewCraft();
            // A valid planet tile is allowed; PlanetTile.Invalid is refused.
            Assert.True(VtolWorldFlightUtility.CanUseSpaceTransition(vtol, new GlobalTargetInfo(new PlanetTile(5)), out _));
            Assert.False(VtolWorldFlightUtility.CanUseSpaceTransition(vtol, new GlobalTargetInfo(PlanetTile.Invalid), out _));
            Map orbit = MapGenerator.GenerateMap(new IntVec3(20, 1, 20), new PlanetTile(7));
            // Marking the biome as in vacuum is what makes a target on this map refused, both for
            // crossing space and for local flight.
            orbit.Biome.inVacuum = true;
            Assert.False(VtolWorldFlightUtility.CanUseSpaceTransition(vtol, new GlobalTargetInfo(IntVec3.Zero, orbit), out TaggedString failure));
            Assert.Equal("VTOL_CannotCrossSpace".Translate(vtol.LabelShort), failure.ToString());
            Assert.False(VtolWorldFlightUtility.CanUseLocalFlight(vtol, orbit, out _));
            // Calls the launcher's private CanTarget so the test can check that targeting reports
            // the same refusal text.
            TargetValidation CanTarget(GlobalTargetInfo target) => Traverse.Create(vtol.CompVehicleLauncher).Method("CanTarget", target).GetValue<TargetValidation>();
            Assert.True(CanTarget(new GlobalTargetInfo(new PlanetTile(5))).valid);
            Assert.Equal(failure.ToString(), CanTarget(new GlobalTargetInfo(IntVec3.Zero, orbit)).tooltip);

            // From tile 0 to tile 60 on this world, the unit direction has y above 0.99, which is
            // almost straight up on the y axis.
            Assert.True(VtolWorldFlightUtility.TryWorldDirection(new PlanetTile(0), new PlanetTile(60), out Vector2 north));
            Assert.True(north.y > 0.99f);
            // The same start and end tile gives no direction.
            Assert.False(VtolWorldFlightUtility.TryWorldDirection(new PlanetTile(3), new PlanetTile(3), out _));
            // Travelling north, the craft comes in over the south edge, clear of it by its half size.
            Assert.Equal(new IntVec3(25, 0, 2), VtolWorldFlightUtility.EntryCellForTravelDirection(vtol, vtol.Map, Vector2.up));
        }
    }
}

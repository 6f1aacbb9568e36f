/*
 * Tests for the VTOL craft's flight cycle: taking off and burning fuel, the reasons take-off and
 * launch are refused, cargo limits on a craft without flight, right-click drag moves, landing, the
 * saved landing spot, a forced landing when fuel runs out, and saving and loading in mid-flight.
 * Gizmos are found by their translated label and used the way a player would, by a press, a
 * right-click float menu or a right-button drag through the targeter. After each order the test
 * ticks the game until the job ends or the flight state changes, with a tick limit for each wait.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld.Planet;
using UnityEngine;
using SmashTools.Targeting;
using Vehicles;
using Verse;
using VTOLVehicle.Start;
using Xunit;

namespace VTOLVehicle.Tests
{
    public class FlightTests
    {
        /// <summary>
        /// The label key is translated before comparing, so this gives null when the gizmo is not
        /// offered at all.
        /// </summary>
        private static Command Gizmo(VtolVehiclePawn vtol, string labelKey)
            => vtol.GetGizmos().OfType<Command>().FirstOrDefault(c => c.defaultLabel == labelKey.Translate());

        /// <summary>Right-clicks the gizmo and picks the float menu option with the label.</summary>
        private static void RightClickOption(VtolVehiclePawn vtol, string gizmoKey, string optionLabel)
        {
            // Button 1 is the right mouse button; the float menu it opens is taken to be the
            // newest window on the stack.
            Gizmo(vtol, gizmoKey).ProcessInput(new Event { button = 1 });
            var menu = (FloatMenu)Find.WindowStack.Windows.Last();
            menu.options.Single(o => o.Label == optionLabel).action();
        }

        [Fact]
        public void TakeOffLiftsTheCraftAndBurnsFuel()
        {
            VtolVehiclePawn vtol = TestHost.Airborne();
            Assert.Equal(VtolFlightState.Flying, vtol.FlightState);
            Assert.True(vtol.CompFueledTravel.Fuel < vtol.CompFueledTravel.FuelCapacity);
        }

        [Fact]
        public void TakeOffIsRefusedWithoutFuelUnderRoofOrWithoutPilot()
        {
            VtolVehiclePawn vtol = TestHost.NewCraft();
            // Each refusal is set up alone: empty fuel first, then a roof on the cell east of the
            // craft, then no crew, and each cause is removed before the next one is tried, so each
            // disabled reason has only one cause.
            vtol.CompFueledTravel.Fuel = 0f;
            Assert.Equal("VF_OutOfFuel", Gizmo(vtol, "VTOL_TakeOffLabel").disabledReason);

            vtol.CompFueledTravel.Refuel(50f);
            vtol.Map.roofGrid.SetRoof(vtol.Position + IntVec3.East, new RoofDef { defName = "RoofConstructed" });
            Assert.Equal("CommandLaunchGroupFailUnderRoof", Gizmo(vtol, "VTOL_TakeOffLabel").disabledReason);

            vtol.Map.roofGrid.SetRoof(vtol.Position + IntVec3.East, null);
            vtol.handlers.ForEach(h => h.thingOwner.Clear());
            Assert.Equal("VF_NotEnoughToOperate", Gizmo(vtol, "VTOL_TakeOffLabel").disabledReason);

            // Calling BeginTakeoff directly, without the gizmo, must still leave a craft with no
            // crew on the ground.
            vtol.BeginTakeoff();
            Assert.True(vtol.IsGrounded);
            // A launch is refused the same way and leaves nothing of the departure behind.
            vtol.CompVehicleLauncher.Launch(new TargetData<GlobalTargetInfo>(new List<GlobalTargetInfo> { new GlobalTargetInfo(new PlanetTile(5)) }), null);
            FlightDemo.TickUntil(() => vtol.CurJob == null, 10);
            Assert.True(vtol.IsGrounded);
            Assert.False(vtol.CompVehicleLauncher.inFlight);
        }

        [Fact]
        public void ACraftWithoutFlightIsRefusedLaunchOnlyPastItsCargoCapacity()
        {
            VtolVehiclePawn vtol = TestHost.NewCraft();
            vtol.MovementPermissions = MovementPermissions.Land;
            // With capacity set to 100 and crates of 60, one crate (60) is within the limit and
            // two (120) go past it. The def value is static, so every later test sees 100 too.
            VehicleStatDefOf.CargoCapacity.defaultBaseValue = 100f;
            var crateDef = new ThingDef { defName = "Crate", BaseMass = 60f };
            string reason = null;

            vtol.AddOrTransfer(ThingMaker.MakeThing(crateDef), 1);
            Assert.True(vtol.CompVehicleLauncher.CanLaunchWithCargoCapacity(ref reason));
            vtol.AddOrTransfer(ThingMaker.MakeThing(crateDef), 1);
            Assert.False(vtol.CompVehicleLauncher.CanLaunchWithCargoCapacity(ref reason));
            Assert.Equal("VF_CannotLaunchOverEncumbered".Translate(vtol.LabelShort), reason);
        }

        [Fact]
        public void RightClickWithDragFliesToTheCellAndTurnsToTheDraggedFacing()
        {
            VtolVehiclePawn vtol = TestHost.Airborne();
            IntVec3 target = new IntVec3(30, 0, 25);
            FlightDemo.PressRightButton(vtol, target);

            // Held and dragged five cells east of the target, then released.
            Input.mouseButtonsHeld[1] = true;
            UI.mouseMapPosition = (target + new IntVec3(5, 0, 0)).ToVector3Shifted();
            SmashTools.TargeterManager.TargeterUpdate();
            SmashTools.TargeterManager.ProcessInputEvents();
            Input.mouseButtonsHeld[1] = false;
            SmashTools.TargeterManager.ProcessInputEvents();

            Assert.Equal(VtolJobDefOf.VTOLVehicle_FlyToCell, vtol.CurJobDef);
            FlightDemo.TickUntil(() => vtol.CurJob == null, 5000);
            Assert.Equal(target, vtol.Position);
            // A drag due east gives a facing of 90 degrees, checked to within one degree.
            Assert.Equal(90f, vtol.FacingAngle, 1f);
        }

        [Fact]
        public void LandSetsTheCraftDownWhereItHovers()
        {
            VtolVehiclePawn vtol = TestHost.Airborne();
            FlightDemo.PressGizmo(vtol, "VTOL_LandLabel");
            FlightDemo.TickUntil(() => vtol.IsGrounded, 1000);
            // Landing with no move order sets the craft down on its take-off cell and puts it back
            // on the ground grid.
            Assert.Equal(FlightDemo.StartCell, vtol.Position);
            Assert.True(vtol.GroundGridAttached);
        }

        [Fact]
        public void SavedLandingSpotIsFlownBackToAndCanBeCleared()
        {
            VtolVehiclePawn vtol = TestHost.NewCraft();
            // The landing spot is saved from the take-off gizmo's right-click menu while the craft
            // stands on StartCell, so it is StartCell that is saved.
            RightClickOption(vtol, "VTOL_TakeOffLabel", "VTOL_SaveLandingSpotLabel".Translate());
            FlightDemo.PressGizmo(vtol, "VTOL_TakeOffLabel");
            FlightDemo.TickUntil(() => vtol.IsFlying, 1000);
            FlightDemo.RightClick(vtol, new IntVec3(30, 0, 30));
            FlightDemo.TickUntil(() => vtol.CurJob == null, 5000);

            FlightDemo.PressGizmo(vtol, "VTOL_AutoLandLabel");
            Assert.Equal(VtolJobDefOf.VTOLVehicle_AutoLand, vtol.CurJobDef);
            FlightDemo.TickUntil(() => vtol.IsGrounded, 5000);
            Assert.Equal(FlightDemo.StartCell, vtol.Position);

            // The clear option's label names the saved cell; once the spot is cleared, the
            // auto-land gizmo is no longer offered.
            RightClickOption(vtol, "VTOL_AutoLandLabel", "VTOL_ClearLandingSpotLabel".Translate(FlightDemo.StartCell));
            Assert.Null(Gizmo(vtol, "VTOL_AutoLandLabel"));
        }

        [Fact]
        public void RunningOutOfFuelInFlightForcesALanding()
        {
            VtolVehiclePawn vtol = TestHost.Airborne();
            // With 0.1 fuel the craft cannot reach (40, 40); it must end up either destroyed or
            // landed, with the tank at exactly 0.
            vtol.CompFueledTravel.Fuel = 0.1f;
            FlightDemo.RightClick(vtol, new IntVec3(40, 0, 40));
            FlightDemo.TickUntil(() => !vtol.IsAirborne || vtol.Destroyed, 2000);
            Assert.Equal(0f, vtol.CompFueledTravel.Fuel);
            Assert.True(vtol.Destroyed || vtol.IsGrounded);
        }

        [Fact]
        public void FlyingCraftIsSavedAndLoadedMidFlightAndFliesOn()
        {
            VtolVehiclePawn vtol = TestHost.Airborne();
            FlightDemo.RightClick(vtol, new IntVec3(40, 0, 40));
            // Waiting until x passes 20 makes sure the save happens in mid-flight; the loaded
            // craft must keep the exact position, stay off the ground grid and keep its one pawn
            // aboard.
            FlightDemo.TickUntil(() => vtol.RealPosition.x > 20f, 2000);
            string file = System.IO.Path.GetTempFileName();
            GameDataSaveLoader.SaveGame(file);

            Game game = GameDataSaveLoader.LoadGame(file);
            var loaded = game.Maps[0].listerThings.AllThings.OfType<VtolVehiclePawn>().Single();
            Assert.Equal(VtolFlightState.Flying, loaded.FlightState);
            Assert.Equal(vtol.RealPosition, loaded.RealPosition);
            Assert.False(loaded.GroundGridAttached);
            Assert.Single(loaded.AllPawnsAboard);
        }
    }
}

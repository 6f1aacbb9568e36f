/*
 * The start's flight: a new game with one open map, the example VTOL spawned with a pilot aboard
 * and fuel, its take-off gizmo pressed, a right-click order to a cell, the land gizmo pressed, then
 * the game saved to a file and loaded back into a fresh game.
 */
using System;
using System.IO;
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Vehicles;
using Verse;

namespace VTOLVehicle.Start
{
    public static class FlightDemo
    {
        /// <summary>
        /// Both cells sit inside the 50 by 50 map that Run makes. The craft spawns at StartCell,
        /// and Run returns 0 only if the reloaded craft stands on TargetCell, so the flight must
        /// end on that exact cell.
        /// </summary>
        public static readonly IntVec3 StartCell = new IntVec3(10, 0, 10);
        public static readonly IntVec3 TargetCell = new IntVec3(35, 0, 30);

        /// <summary>
        /// Each phase must finish within its tick budget, or TickUntil throws, and so does
        /// PressGizmo for a missing or disabled gizmo. A failure therefore surfaces as an exception
        /// rather than a return of 1, which covers only a mismatch after loading.
        /// </summary>
        public static int Run(string saveFile)
        {
            GameMaker.MakeNewGame();
            // The size's y of 1 gives a single-level map, and tile 0 is its world tile.
            Map map = MapGenerator.GenerateMap(new IntVec3(50, 1, 50), new PlanetTile(0));
            VtolVehiclePawn vtol = SpawnExampleCraft(map);
            Print("Spawned", vtol);

            // The take-off gizmo is found by its translated label, so the key must resolve to the
            // same text the gizmo shows.
            PressGizmo(vtol, "VTOL_TakeOffLabel");
            TickUntil(() => vtol.IsFlying, 1000);
            Print("Took off", vtol);

            RightClick(vtol, TargetCell);
            // Arriving alone is not enough: the job must also have ended, so the craft is no
            // longer being driven when the land gizmo is pressed.
            TickUntil(() => vtol.CurJob == null && vtol.HasArrivedAtMoveTarget(), 5000);
            Print("Arrived", vtol);

            PressGizmo(vtol, "VTOL_LandLabel");
            TickUntil(() => vtol.IsGrounded, 1000);
            Print("Landed", vtol);

            GameDataSaveLoader.SaveGame(saveFile);
            // The description is taken from the live craft after saving but before loading, so it
            // is the reference that the loaded craft must reproduce exactly as text. That text
            // includes fuel to two decimals and facing to one.
            string saved = Describe(vtol);
            Game loaded = GameDataSaveLoader.LoadGame(saveFile);
            // Single throws if the loaded game holds no VTOL or more than one across all its maps.
            VtolVehiclePawn loadedVtol = loaded.Maps.SelectMany(m => m.listerThings.AllThings).OfType<VtolVehiclePawn>().Single();
            string readBack = Describe(loadedVtol);
            Console.WriteLine($"Saved to {saveFile} and loaded back: {readBack}");
            Console.WriteLine(saved == readBack ? "Loaded state matches the saved state." : $"Loaded state differs from the saved state: {saved}");
            return saved == readBack && loadedVtol.Position == TargetCell ? 0 : 1;
        }

        public static VtolVehiclePawn SpawnExampleCraft(Map map)
        {
            // The def name must exist in the loaded Defs, and the made thing must be a
            // VtolVehiclePawn, or the cast throws.
            var vtol = (VtolVehiclePawn)ThingMaker.MakeThing(DefDatabase<VehicleDef>.GetNamed("VTOL_ExampleCraft"));
            vtol.factionInt = Faction.OfPlayer;
            ThingDef humanDef = DefDatabase<ThingDef>.GetNamed("Human", false);
            // If no Human def was loaded, a bare one is made and registered so that a pilot can
            // still be created.
            if (humanDef == null)
            {
                humanDef = new ThingDef { defName = "Human", label = "pilot", thingClass = typeof(Pawn) };
                DirectXmlLoader.Register(humanDef);
            }
            var pilot = (Pawn)ThingMaker.MakeThing(humanDef);
            pilot.factionInt = Faction.OfPlayer;
            // The pilot boards before spawning, so the operator check in the take-off gizmo sees
            // the crew.
            vtol.TryAddPawn(pilot);
            // Filling the tank to capacity lets the fuel check before take-off pass.
            vtol.CompFueledTravel.Refuel(vtol.CompFueledTravel.FuelCapacity);
            GenSpawn.Spawn(vtol, StartCell, map, Rot4.North);
            return vtol;
        }

        public static void PressGizmo(VtolVehiclePawn vtol, string labelKey)
        {
            string label = labelKey.Translate();
            // If several gizmos share the label, the first one is used.
            Command command = vtol.GetGizmos().OfType<Command>().FirstOrDefault(c => c.defaultLabel == label)
                ?? throw new InvalidOperationException($"{vtol.LabelShort} shows no '{label}' gizmo");
            if (command.disabled)
                throw new InvalidOperationException($"'{label}' is disabled: {command.disabledReason}");
            // A blank Event stands in for the click that triggers the command.
            command.ProcessInput(new Event());
        }

        /// <summary>A right click on the cell with the craft selected, released without a drag.</summary>
        public static void RightClick(VtolVehiclePawn vtol, IntVec3 cell)
        {
            // The button is pressed first, then marked as no longer held before the targeter reads
            // input, so the order is seen as a click and not a drag.
            PressRightButton(vtol, cell);
            Input.mouseButtonsHeld[1] = false;
            SmashTools.TargeterManager.ProcessInputEvents();
        }

        /// <summary>Selects the craft alone and presses the right button on the cell.</summary>
        public static void PressRightButton(VtolVehiclePawn vtol, IntVec3 cell)
        {
            Find.Selector.ClearSelection();
            Find.Selector.Select(vtol);
            UI.mouseMapPosition = cell.ToVector3Shifted();
            // Button 1 is the right mouse button.
            Event.current = new Event { type = EventType.MouseDown, button = 1 };
            Find.Selector.SelectorOnGUI();
        }

        public static void TickUntil(Func<bool> done, int maxTicks)
        {
            // The condition is tested before each tick, so a condition that already holds costs no
            // ticks. With maxTicks 1000, at most 1000 ticks run.
            for (int i = 0; i < maxTicks && !done(); i++)
                Find.TickManager.DoSingleTick();
            // The final check catches a condition that only became true on the last allowed tick.
            if (!done())
                throw new TimeoutException($"Not done after {maxTicks} ticks");
        }

        private static void Print(string phase, VtolVehiclePawn vtol)
            => Console.WriteLine($"{phase,-9} tick {Find.TickManager.TicksGame,5}: {Describe(vtol)}");

        private static string Describe(VtolVehiclePawn vtol)
            => $"state {vtol.FlightState}, cell {vtol.Position}, position {vtol.RealPosition}, facing {vtol.FacingAngle:0.0}, fuel {vtol.CompFueledTravel.Fuel:0.00}, crew {string.Join(", ", vtol.AllPawnsAboard.Select(p => p.LabelShort))}";
    }
}

using System.IO;
using RimWorld.Planet;
using Verse;
using VTOLVehicle.Start;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VTOLVehicle.Tests
{
    /// <summary>Loads the mod once as the start does, and gives each test a new game with one map.</summary>
    public static class TestHost
    {
        static TestHost()
        {
            string root = Directory.GetCurrentDirectory();
            while (!File.Exists(Path.Combine(root, "About", "About.xml"))) root = Path.GetDirectoryName(root);
            PlayDataLoader.LoadAllPlayData(root, typeof(VtolVehiclePawn).Assembly);
        }

        public static Map NewMap()
        {
            GameMaker.MakeNewGame();
            return MapGenerator.GenerateMap(new IntVec3(50, 1, 50), new PlanetTile(0));
        }

        /// <summary>The example craft with a pilot and a full tank, grounded at the start cell.</summary>
        public static VtolVehiclePawn NewCraft() => FlightDemo.SpawnExampleCraft(NewMap());

        public static VtolVehiclePawn Airborne()
        {
            VtolVehiclePawn vtol = NewCraft();
            FlightDemo.PressGizmo(vtol, "VTOL_TakeOffLabel");
            FlightDemo.TickUntil(() => vtol.IsFlying, 1000);
            return vtol;
        }
    }
}

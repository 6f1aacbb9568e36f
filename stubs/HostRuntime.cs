// Stand-in for the game's making of a new game and map: not the game. A game gets one of each game
// and world component, and a map one of each map component, as the game does by reflection.
using System;
using System.Linq;
using RimWorld.Planet;
using Vehicles;

namespace Verse
{
    public static class GameMaker
    {
        /// <summary>A new game, or with game given the fresh start of a game being loaded.</summary>
        public static Game MakeNewGame(Game game = null)
        {
            bool started = game == null;
            game ??= new Game();
            Current.Game = game;
            Find.TickManager = new TickManager();
            Find.World = new World();
            foreach (Type type in GenTypes.AllTypes.Where(t => !t.IsAbstract && typeof(WorldComponent).IsAssignableFrom(t)))
                Find.World.components.Add((WorldComponent)Activator.CreateInstance(type, Find.World));
            foreach (Type type in GenTypes.AllTypes.Where(t => !t.IsAbstract && typeof(GameComponent).IsAssignableFrom(t)))
                game.components.Add((GameComponent)(type.GetConstructor(new[] { typeof(Game) }) != null ? Activator.CreateInstance(type, game) : Activator.CreateInstance(type)));
            if (started) game.components.ForEach(c => c.StartedNewGame());
            return game;
        }
    }

    public static class MapGenerator
    {
        /// <summary>An open map of soil under the sky, added to the current game.</summary>
        public static Map GenerateMap(IntVec3 size, PlanetTile tile)
        {
            var map = new Map { Size = size, Tile = tile, Biome = new BiomeDef { defName = "TemperateForest" } };
            map.uniqueID = Current.Game.Maps.Count == 0 ? 0 : Current.Game.Maps.Max(m => m.uniqueID) + 1;
            AddComponents(map);
            Current.Game.Maps.Add(map);
            Current.Game.CurrentMap ??= map;
            return map;
        }

        public static void AddComponents(Map map)
        {
            foreach (Type type in GenTypes.AllTypes.Where(t => !t.IsAbstract && typeof(MapComponent).IsAssignableFrom(t)))
                map.components.Add((MapComponent)Activator.CreateInstance(type, map));
        }
    }
}

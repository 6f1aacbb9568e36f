// Stand-in for the game's static helpers (Verse, Verse.Sound, RimWorld): not the game.
// Only the types and members the mod calls.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;
using Verse.Sound;

namespace Verse
{
    public static class Log
    {
        public static void Message(string text) => Console.WriteLine(text);
        public static void Warning(string text) => Console.WriteLine("Warning: " + text);
        public static void Error(string text) => Console.Error.WriteLine("Error: " + text);
    }

    public static class Messages
    {
        /// <summary>
        /// Both overloads only write the text to the console and ignore the message type and look
        /// targets, unlike the game, which shows the message on screen.
        /// </summary>
        public static void Message(string text, MessageTypeDef def, bool historical = true) => Log.Message(text);
        public static void Message(string text, LookTargets lookTargets, MessageTypeDef def, bool historical = true) => Log.Message(text);
    }

    public class LookTargets
    {
        public List<Thing> things = new List<Thing>();
        public LookTargets(Thing thing) { things.Add(thing); }
        public static implicit operator LookTargets(Thing t) => new LookTargets(t);
    }

    public static class Translator
    {
        /// <summary>The Keyed text with its arguments filled in; an unknown key comes back as itself.</summary>
        public static TaggedString Translate(this string key, params NamedArgument[] args)
            => new TaggedString(LanguageDatabase.Keyed.TryGetValue(key, out string text) ? LanguageDatabase.Format(text, args) : key);
    }

    public static class GenText
    {
        public static bool NullOrEmpty(this string s) => string.IsNullOrEmpty(s);
    }

    public static class GenCollection
    {
        public static bool NullOrEmpty<T>(this IList<T> list) => list == null || list.Count == 0;
    }

    public static class Rand
    {
        /// <summary>
        /// The seed is fixed, so every run draws the same sequence of values, unlike the game,
        /// which seeds Rand from the clock at startup.
        /// </summary>
        private static readonly System.Random random = new System.Random(42);
        public static float Value => (float)random.NextDouble();
        public static float Range(float min, float max) => min + (max - min) * Value;
        public static int Range(int min, int max) => max <= min ? min : random.Next(min, max);
        public static bool Chance(float chance) => Value < chance;
    }

    public static class Gen
    {
        public static int HashCombineInt(int seed, int value) => unchecked(seed ^ (value + -1640531527 + (seed << 6) + (seed >> 2)));
    }

    public static class GenThing
    {
        public static Vector3 TrueCenter(IntVec3 loc, Rot4 rotation, IntVec2 thingSize, float altitude)
        {
            Vector3 result = loc.ToVector3ShiftedWithAltitude(altitude);
            IntVec2 size = rotation.IsHorizontal ? new IntVec2(thingSize.z, thingSize.x) : thingSize;
            if (size.x % 2 == 0) result.x += rotation == Rot4.West || rotation == Rot4.South ? -0.5f : 0.5f;
            if (size.z % 2 == 0) result.z += rotation == Rot4.West || rotation == Rot4.South ? -0.5f : 0.5f;
            return result;
        }
    }

    public static class GenAdj
    {
        public static CellRect OccupiedRect(this Thing t) => OccupiedRect(t.Position, t.Rotation, t.def.Size);
        public static CellRect OccupiedRect(IntVec3 center, Rot4 rot, IntVec2 size)
        {
            IntVec2 s = rot.IsHorizontal ? new IntVec2(size.z, size.x) : size;
            return new CellRect(center.x - (s.x - 1) / 2, center.z - (s.z - 1) / 2, s.x, s.z);
        }
    }

    public static class GenRadial
    {
        public static readonly IntVec3[] RadialPattern = BuildPattern(50);

        private static IntVec3[] BuildPattern(int radius)
        {
            var cells = new List<IntVec3>();
            for (int x = -radius; x <= radius; x++)
                for (int z = -radius; z <= radius; z++)
                    cells.Add(new IntVec3(x, 0, z));
            return cells.OrderBy(c => c.LengthHorizontalSquared).ToArray();
        }

        public static int NumCellsInRadius(float radius) => RadialPattern.Count(c => c.LengthHorizontal <= radius);
    }

    public static class GenSight
    {
        /// <summary>Both ends on the map, and no thing that fills its cell (a wall) on a cell between them.</summary>
        public static bool LineOfSight(IntVec3 start, IntVec3 end, Map map)
        {
            if (!start.InBounds(map) || !end.InBounds(map)) return false;
            IntVec3 delta = end - start;
            int steps = Math.Max(Math.Abs(delta.x), Math.Abs(delta.z));
            for (int i = 1; i < steps; i++)
            {
                IntVec3 cell = new IntVec3(start.x + Mathf.RoundToInt(delta.x * i / (float)steps), 0, start.z + Mathf.RoundToInt(delta.z * i / (float)steps));
                if (map.thingGrid.ThingsListAt(cell).Any(t => t.def.Fillage == FillCategory.Full)) return false;
            }
            return true;
        }
    }

    public static class GenSpawn
    {
        public static Thing Spawn(ThingDef def, IntVec3 loc, Map map) => Spawn(ThingMaker.MakeThing(def), loc, map);
        public static Thing Spawn(Thing newThing, IntVec3 loc, Map map, Rot4 rot = default, bool respawningAfterLoad = false)
        {
            newThing.Position = loc;
            newThing.Rotation = rot;
            newThing.SpawnSetup(map, respawningAfterLoad);
            return newThing;
        }
    }

    public static class ThingMaker
    {
        public static int lastThingID;
        public static Thing MakeThing(ThingDef def, ThingDef stuff = null)
        {
            var thing = (Thing)Activator.CreateInstance(def.thingClass ?? typeof(Thing));
            thing.def = def;
            thing.thingIDNumber = ++lastThingID;
            thing.PostMake();
            return thing;
        }
    }

    public struct TargetInfo
    {
        private Thing thingInt;
        private IntVec3 cellInt;
        private Map mapInt;
        public TargetInfo(Thing thing) { thingInt = thing; cellInt = IntVec3.Invalid; mapInt = null; }
        public TargetInfo(IntVec3 cell, Map map, bool allowNullMap = false) { thingInt = null; cellInt = cell; mapInt = map; }
        public static TargetInfo Invalid => new TargetInfo(IntVec3.Invalid, null, true);
        public Thing Thing => thingInt;
        public IntVec3 Cell => thingInt != null ? thingInt.Position : cellInt;
        public Map Map => thingInt != null ? thingInt.Map : mapInt;
        public bool IsValid => thingInt != null || cellInt.IsValid;
        public static implicit operator TargetInfo(Thing t) => new TargetInfo(t);
    }

    /// <summary>Each tick: every spawned thing on every map, then the map components, then the game components.</summary>
    public class TickManager
    {
        public int TicksGame;
        public void DoSingleTick()
        {
            TicksGame++;
            foreach (Map map in Find.Maps.ToList())
            {
                // Every spawned thing is ticked on every tick here, whatever its def's TickerType,
                // unlike the game, which ticks things on the normal, rare or long schedule their
                // TickerType gives and never ticks the others.
                foreach (Thing thing in map.listerThings.AllThings.ToList())
                {
                    if (thing.Spawned) thing.DoTick();
                }
                foreach (MapComponent component in map.components) component.MapComponentTick();
            }
            foreach (GameComponent component in Current.Game?.components ?? new List<GameComponent>()) component.GameComponentTick();
        }
    }
    public class WindowStack
    {
        public List<object> Windows = new List<object>();
        public void Add(object window) => Windows.Add(window);
    }
    public class LetterStack
    {
        public readonly List<string> letters = new List<string>();
        public void ReceiveLetter(TaggedString label, TaggedString text, LetterDef textLetterDef) { letters.Add(label); Log.Message(label + ": " + text); }
    }
    public class LetterDef : Def { }
    public class MessageTypeDef : Def { }
    public class KeyBindingDef : Def { public bool KeyDownEvent; }
    public class ShaderTypeDef : Def { public Shader Shader; }
    public class FloatMenu
    {
        public List<FloatMenuOption> options;
        public FloatMenu(List<FloatMenuOption> options) { this.options = options; }
    }
    public class CameraDriver
    {
        private readonly Camera camera = new Camera();
        public T GetComponent<T>() where T : class => camera as T;
    }

    public static class Current
    {
        public static Game Game;
    }

    public static class Find
    {
        public static TickManager TickManager = new TickManager();
        public static WindowStack WindowStack = new WindowStack();
        public static LetterStack LetterStack = new LetterStack();
        public static ColonistBar ColonistBar = new ColonistBar();
        public static GameEnder GameEnder = new GameEnder();
        public static CameraDriver CameraDriver = new CameraDriver();
        public static Selector Selector = new Selector();
        public static World World;
        public static WorldGrid WorldGrid = new WorldGrid();
        public static List<Map> Maps => Current.Game?.Maps ?? new List<Map>();
        public static Map CurrentMap => Current.Game?.CurrentMap;
    }

    /// <summary>
    /// Every method here does nothing, so the camera never moves or switches view, unlike the game,
    /// which pans or cuts the camera to the cell and hides or shows the world.
    /// </summary>
    public static class CameraJumper
    {
        public enum MovementMode { Pan, Cut }
        public static void TryHideWorld() { }
        public static void TryShowWorld() { }
        public static void TryJump(IntVec3 cell, Map map, MovementMode mode = MovementMode.Pan) { }
    }

    public static class UI
    {
        public static IntVec3 MouseCell() => IntVec3.FromVector3(MouseMapPosition());
        /// <summary>Where the mouse points on the map, set by whoever drives the stand-in's input.</summary>
        public static Vector3 mouseMapPosition;
        public static Vector3 MouseMapPosition() => mouseMapPosition;
    }

    public static class DebugSettings { public static bool godMode; }
    public static class DebugViewSettings { public static bool drawShadows = true; }
    public static class UnityData { public static bool IsInMainThread => true; }

    public static class LongEventHandler
    {
        public static void ExecuteWhenFinished(Action action) => action();
    }

    public static class DefOfHelper
    {
        public static void EnsureInitializedInCtor(Type defOf) { }

        /// <summary>
        /// Sets each def field of every [DefOf] class to the loaded def of that name. The host's own
        /// classes get a plain def in place of the game's data; a mod's missing def is an error.
        /// </summary>
        public static void RebindAllDefOfs()
        {
            foreach (Type defOf in GenTypes.AllTypes.Where(t => t.IsDefined(typeof(DefOf), false)))
            {
                foreach (System.Reflection.FieldInfo field in defOf.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
                {
                    if (!typeof(Def).IsAssignableFrom(field.FieldType)) continue;
                    Def def = DirectXmlLoader.FindDef(field.FieldType, field.Name);
                    if (def == null && defOf.Assembly == typeof(Def).Assembly)
                    {
                        def = (Def)Activator.CreateInstance(field.FieldType);
                        def.defName = field.Name;
                        def.label = field.Name.ToLowerInvariant();
                        DirectXmlLoader.Register(def);
                    }
                    if (def == null) Log.Error($"Failed to find {field.FieldType.Name} named {field.Name} for {defOf.Name}");
                    else field.SetValue(null, def);
                }
            }
        }
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly List<T> defs = new List<T>();
        public static List<T> AllDefsListForReading => defs;
        public static void Add(T def) => defs.Add(def);
        /// <summary>
        /// The errorOnFail argument is ignored, so a missing name gives null with no log line,
        /// unlike the game, which logs an error in that case when errorOnFail is true.
        /// </summary>
        public static T GetNamed(string defName, bool errorOnFail = true) => defs.FirstOrDefault(d => d.defName == defName);
    }

    public static class ContentFinder<T> where T : class
    {
        private static readonly Dictionary<string, T> cache = new Dictionary<string, T>();

        /// <summary>Reads a texture from the mod's Textures folder: itemPath plus .png, its size from the PNG header.</summary>
        public static T Get(string itemPath, bool reportFailure = true)
        {
            if (cache.TryGetValue(itemPath, out T found)) return found;
            string file = PlayDataLoader.ModRootDir == null ? null : System.IO.Path.Combine(PlayDataLoader.ModRootDir, "Textures", itemPath + ".png");
            if (typeof(T) != typeof(Texture2D) || file == null || !System.IO.File.Exists(file))
            {
                if (reportFailure) Log.Error($"Could not load {typeof(T).Name} at '{itemPath}'");
                return null;
            }
            // Only the width and height are read from the PNG header and no pixels are loaded, and
            // any type other than Texture2D fails, unlike the game's ContentFinder, which loads
            // the whole asset.
            byte[] header = new byte[24];
            using (var stream = System.IO.File.OpenRead(file)) stream.ReadExactly(header);
            int width = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(16));
            int height = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(20));
            return cache[itemPath] = new Texture2D(width, height) { name = itemPath } as T;
        }
    }

    public static class ShaderDatabase { public static readonly Shader Transparent = new Shader(); public static readonly Shader Cutout = new Shader(); }
    public static class ShaderPropertyIDs { public static readonly int Color = 1; }
    /// <summary>SunShadowFade carries the colour of shade in daylight, as the sky leaves it at midday.</summary>
    public static class MatBases { public static readonly Material SunShadowFade = new Material(ShaderDatabase.Transparent) { color = new Color(0.25f, 0.25f, 0.25f, 1f) }; }

    public static class BaseContent
    {
        public static readonly Texture2D BadTex = new Texture2D(1, 1);
        public static readonly Texture2D WhiteTex = new Texture2D(1, 1);
        public static readonly Material BadMat = new Material(ShaderDatabase.Cutout);
    }

    public static class MaterialPool
    {
        /// <summary>
        /// The texture path is ignored and a new material is made on every call, unlike the game,
        /// which loads the texture and hands back a cached material for the same request.
        /// </summary>
        public static Material MatFrom(string texPath, Shader shader, Color color) => new Material(shader) { color = color };
    }

    public static class SolidColorMaterials
    {
        public static Material SimpleSolidColorMaterial(Color col, bool careAboutRenderQueue = false) => new Material(ShaderDatabase.Transparent) { color = col };
    }

    /// <summary>
    /// Every method here has an empty body and draws nothing, unlike the game.
    /// </summary>
    public static class GenDraw
    {
        public static void DrawTargetHighlight(LocalTargetInfo target) { }
        public static void DrawRadiusRing(IntVec3 center, float radius) { }
        public static void DrawLineBetween(Vector3 a, Vector3 b, Material mat, float lineWidth = 0.2f) { }
        public static void DrawFieldEdges(List<IntVec3> cells) { }
        public static void DrawCircleOutline(Vector3 center, float radius) { }
    }

    public static class GenUI
    {
        public static void DrawMouseAttachment(Texture2D icon) { }
        public static Rect ContractedBy(this Rect rect, float margin) => new Rect(rect.x + margin, rect.y + margin, rect.width - 2f * margin, rect.height - 2f * margin);
    }

    public static class Widgets
    {
        public static void DrawLine(Vector2 start, Vector2 end, Color color, float width) { }
    }

    public static class FleckMaker
    {
        public static void Static(IntVec3 cell, Map map, FleckDef fleckDef, float scale = 1f) => Static(cell.ToVector3Shifted(), map, fleckDef, scale);
        public static void Static(Vector3 loc, Map map, FleckDef fleckDef, float scale = 1f) { }
    }

    public static class GhostUtility
    {
        public static Graphic GhostGraphicFor(Graphic baseGraphic, ThingDef thingDef, Color ghostCol, ThingDef stuff = null)
            => new Graphic { data = baseGraphic?.data, drawSize = baseGraphic?.drawSize ?? Vector2.one, path = baseGraphic?.path, color = ghostCol };
    }

    [DefOf] public static class KeyBindingDefOf { public static KeyBindingDef Cancel, Designator_RotateRight, Designator_RotateLeft; }
    [DefOf] public static class ShaderTypeDefOf { public static ShaderTypeDef Cutout; }
    [DefOf] public static class MapMeshFlagDefOf { public static MapMeshFlagDef Things; }
}

namespace Verse.Sound
{
    public enum MaintenanceType { None, PerTick, PerFrame }

    public struct SoundInfo
    {
        public TargetInfo Maker;
        public MaintenanceType Maintenance;
        public static SoundInfo InMap(TargetInfo maker, MaintenanceType maint = MaintenanceType.None) => new SoundInfo { Maker = maker, Maintenance = maint };
        public static implicit operator SoundInfo(TargetInfo source) => InMap(source);
    }

    /// <summary>
    /// The one-shot methods play nothing, unlike the game, which plays the sound on the camera or
    /// at the maker.
    /// </summary>
    public static class SoundStarter
    {
        public static void PlayOneShotOnCamera(this SoundDef soundDef, Map onlyThisMap = null) { }
        public static void PlayOneShot(this SoundDef soundDef, SoundInfo info) { }
        public static Sustainer TrySpawnSustainer(this SoundDef soundDef, SoundInfo info) => new Sustainer(soundDef, info);
    }
}

namespace RimWorld
{
    public static class GenCelestial
    {
        public enum LightType { Shadow, LightingSun, LightingMoon }
        public struct LightInfo { public Vector2 vector; public float intensity; }
        /// <summary>
        /// The map and light type are ignored and the same vector and intensity come back every
        /// time, unlike the game, where both change with the time of day.
        /// </summary>
        public static LightInfo GetLightSourceInfo(Map map, LightType type) => new LightInfo { vector = new Vector2(0.5f, -0.5f), intensity = 1f };
    }

    public static class MoteMaker
    {
        public static void MakeStaticMote(Vector3 loc, Map map, ThingDef moteDef, float scale = 1f) { }
    }

    /// <summary>
    /// Mass here is each stack's def BaseMass times its count, unlike the game, which reads each
    /// thing's Mass stat.
    /// </summary>
    public static class MassUtility
    {
        /// <summary>The mass of every stack the pawn carries in its inventory.</summary>
        public static float InventoryMass(Pawn p) => p.inventory.innerContainer.Sum(t => t.def.BaseMass * t.stackCount);
    }

    public static class MainTabWindowUtility
    {
        public static void NotifyAllPawnTables_PawnsChanged() { }
    }

    [StaticConstructorOnStartup]
    public static class TexCommand { public static readonly Texture2D GatherSpotActive = new Texture2D(1, 1); }

    [DefOf] public static class MessageTypeDefOf { public static MessageTypeDef RejectInput, TaskCompletion, NegativeEvent, PositiveEvent, NeutralEvent; }
    [DefOf] public static class SoundDefOf { public static SoundDef ClickReject, Tick_High, DragSlider, DragGoto, ColonistOrdered; }
    [DefOf] public static class FleckDefOf { public static FleckDef FeedbackGoto; }
    [DefOf] public static class DamageDefOf { public static DamageDef Blunt; }
    [DefOf] public static class LetterDefOf { public static LetterDef NeutralEvent; }
}

namespace RimWorld.Planet
{
    public class World
    {
        public List<WorldComponent> components = new List<WorldComponent>();
        public T GetComponent<T>() where T : WorldComponent => components.OfType<T>().FirstOrDefault();
    }

    /// <summary>Tiles on a sphere in rows of latitude from the south pole, y toward the north pole.</summary>
    public class WorldGrid
    {
        public int rows = 30, columns = 60;
        public float radius = 100f;
        public int TilesCount => rows * columns;
        public Vector3 GetTileCenter(PlanetTile tile)
        {
            float lat = (-90f + (tile.tileId / columns + 0.5f) * 180f / rows) * Mathf.Deg2Rad;
            float lon = ((tile.tileId % columns + 0.5f) * 360f / columns) * Mathf.Deg2Rad;
            return new Vector3(Mathf.Cos(lat) * Mathf.Sin(lon), Mathf.Sin(lat), Mathf.Cos(lat) * Mathf.Cos(lon)) * radius;
        }
    }

    public class WorldComponent
    {
        public World world;
        public WorldComponent(World world) { this.world = world; }
    }
}

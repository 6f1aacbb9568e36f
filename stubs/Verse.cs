// Stand-in for the game's Verse namespaces (Verse, Verse.AI, Verse.AI.Group, Verse.Sound): not the game.
// Only the types and members the mod calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Verse
{
    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartup : Attribute { }

    public interface IExposable { void ExposeData(); }

    public enum DestroyMode { Vanish, WillReplace, KillFinalize, Deconstruct, FailConstruction, Cancel, Refund, QuestLogic }
    public enum DrawPhase { EnsureInitialized, ParallelPreDraw, Draw }

    public class Def { public string defName; public string label; public List<DefModExtension> modExtensions; }
    public class DefModExtension { }
    public class BuildableDef : Def { }
    public class ThingDef : BuildableDef { }
    public class JobDef : Def { }
    public class SoundDef : Def { }
    public class FleckDef : Def { }
    public class EffecterDef : Def { }

    public struct IntVec3 { public int x, y, z; public IntVec3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; } }
    public struct IntVec2 { public int x, z; public IntVec2(int x, int z) { this.x = x; this.z = z; } }
    public struct Rot4 { }
    public struct CellRect { }
    public struct LocalTargetInfo { }
    public struct TaggedString { }
    public struct DamageInfo { }
    public class AcceptanceReport { }

    public class Thing : IExposable { public ThingDef def; public virtual void ExposeData() { } }
    public class ThingWithComps : Thing { }
    public class Pawn : ThingWithComps { }
    public class Map { }
    public class Game { }
    public class MapComponent { public Map map; public MapComponent(Map map) { this.map = map; } }
    public class GameComponent { }
    public class Gizmo { }
    public class Command : Gizmo { }
    public class Command_Action : Command { }
    public class FloatMenuOption { }
    public class Effecter { }
    public class DamageWorker { }
    public class Verb { }
    public class DynamicDrawManager { }
    public static class GenGrid { }
}

namespace Verse.AI
{
    public class Job { }
    public class JobDriver { }
    public class Toil { }
    public interface IAttackTargetSearcher { }
}

namespace Verse.AI.Group
{
    public class Lord { }
}

namespace Verse.Sound
{
    public class Sustainer { }
}

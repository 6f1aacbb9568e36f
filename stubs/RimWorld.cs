// Stand-in for the game's RimWorld and RimWorld.Planet namespaces: not the game.
// Only the types and members the mod calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Verse;
using Verse.AI;

namespace RimWorld
{
    [AttributeUsage(AttributeTargets.Class)]
    public class DefOf : Attribute { }

    public class ColonistBar { }
    public class Selector { }
    public class SelectionDrawer { }
    public class GameEnder { }
    public class FloatMenuContext { }
    public class WorkGiver { }
    public class WorkGiver_Scanner : WorkGiver { }
    public class WorkGiver_Refuel : WorkGiver_Scanner { }
    public class WorkGiver_Repair : WorkGiver_Scanner { }
    public class WorkGiver_Deconstruct : WorkGiver_Scanner { }
    public class WorkGiver_FixBrokenDownBuilding : WorkGiver_Scanner { }
    public class JobGiver_AIFightEnemy { }
}

namespace RimWorld.Planet
{
    public struct GlobalTargetInfo { }
    public struct PlanetTile { }
    public class WorldObject { }
    public class MapParent : WorldObject { }
}

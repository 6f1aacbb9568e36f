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

    public class ColonistBar
    {
        private static readonly List<Map> tmpMaps = new List<Map>();
        private static readonly List<Pawn> tmpPawns = new List<Pawn>();

        private bool entriesDirty = true;
        public void MarkColonistsDirty() => entriesDirty = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CheckRecacheEntries() { }
    }

    public class Selector
    {
        public List<object> SelectedObjects = new List<object>();
        public Thing SingleSelectedThing => SelectedObjects.Count == 1 ? SelectedObjects[0] as Thing : null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleMapClicks() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private IEnumerable<object> SelectableObjectsUnderMouse() { yield break; }
    }

    public static class SelectionDrawer
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DrawSelectionBracketFor(object obj, Material overrideMat = null) { }
    }

    public class GameEnder
    {
        public bool gameEnding;
        private int ticksToGameOver = -1;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CheckOrUpdateGameOver() { }
    }

    public class FloatMenuContext { }
    public class WorkGiver { }
    public class WorkGiver_Scanner : WorkGiver
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool HasJobOnThing(Pawn pawn, Thing t, bool forced = false) => JobOnThing(pawn, t, forced) != null;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual Job JobOnThing(Pawn pawn, Thing t, bool forced = false) => null;
    }
    public class WorkGiver_Refuel : WorkGiver_Scanner
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool HasJobOnThing(Pawn pawn, Thing t, bool forced = false) => false;
    }
    public class WorkGiver_Repair : WorkGiver_Scanner
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool HasJobOnThing(Pawn pawn, Thing t, bool forced = false) => false;
    }
    public class WorkGiver_Deconstruct : WorkGiver_Scanner
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool HasJobOnThing(Pawn pawn, Thing t, bool forced = false) => false;
    }
    public class WorkGiver_FixBrokenDownBuilding : WorkGiver_Scanner
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool HasJobOnThing(Pawn pawn, Thing t, bool forced = false) => false;
    }
    public class JobGiver_AIFightEnemy
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual Job MeleeAttackJob(Pawn pawn, Thing enemyTarget) => null;
    }
}

namespace RimWorld.Planet
{
    public struct GlobalTargetInfo { }
    public struct PlanetTile { }
    public class WorldObject { }
    public class MapParent : WorldObject
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool ShouldRemoveMapNow(out bool alsoRemoveWorldObject)
        {
            alsoRemoveWorldObject = false;
            return false;
        }
    }
}

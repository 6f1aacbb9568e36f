// Stand-in for the game's RimWorld and RimWorld.Planet namespaces: not the game.
// Only the types and members the mod calls.
using System;
using System.Collections.Generic;
using System.Linq;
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

        private readonly List<Pawn> entries = new List<Pawn>();
        private bool entriesDirty = true;
        public void MarkColonistsDirty() => entriesDirty = true;
        public List<Pawn> Entries { get { CheckRecacheEntries(); return entries; } }

        /// <summary>The free colonists of each map in turn; the map index is the second local.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CheckRecacheEntries()
        {
            if (!entriesDirty) return;
            entriesDirty = false;
            entries.Clear();
            tmpMaps.Clear();
            tmpMaps.AddRange(Find.Maps);
            for (int i = 0; i < tmpMaps.Count; i++)
            {
                tmpPawns.Clear();
                tmpPawns.AddRange(tmpMaps[i].mapPawns.FreeColonists);
                entries.AddRange(tmpPawns);
            }
        }
    }

    public class Selector
    {
        public List<object> SelectedObjects = new List<object>();
        public Thing SingleSelectedThing => SelectedObjects.Count == 1 ? SelectedObjects[0] as Thing : null;

        public void Select(object obj) { if (!SelectedObjects.Contains(obj)) SelectedObjects.Add(obj); }
        public void ClearSelection() => SelectedObjects.Clear();
        public void SelectorOnGUI() => HandleMapClicks();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleMapClicks() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private IEnumerable<object> SelectableObjectsUnderMouse() { yield break; }
    }

    public static class SelectionDrawer
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DrawSelectionBracketFor(object obj, Material overrideMat = null) { }
        public static Dictionary<object, float> SelectTimes = new Dictionary<object, float>();
    }

    public class GameEnder
    {
        public bool gameEnding;
        private int ticksToGameOver = -1;

        /// <summary>The game ends when no free colonist is spawned on any map.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CheckOrUpdateGameOver()
        {
            // Sets gameEnding at once and leaves ticksToGameOver at -1, where the game starts a
            // countdown in ticksToGameOver before ending.
            if (!Find.Maps.Any(m => m.mapPawns.FreeColonists.Count > 0)) gameEnding = true;
        }
    }

    public class CompLaunchable : ThingComp
    {
        public static readonly Texture2D TargeterMouseAttachment = BaseContent.WhiteTex;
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
        /// <summary>
        /// In this and the three overrides below, any non-null thing counts as having a job, while
        /// the game's work givers check the thing and the pawn.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool HasJobOnThing(Pawn pawn, Thing t, bool forced = false) => t != null;
    }
    public class WorkGiver_Repair : WorkGiver_Scanner
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool HasJobOnThing(Pawn pawn, Thing t, bool forced = false) => t != null;
    }
    public class WorkGiver_Deconstruct : WorkGiver_Scanner
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool HasJobOnThing(Pawn pawn, Thing t, bool forced = false) => t != null;
    }
    public class WorkGiver_FixBrokenDownBuilding : WorkGiver_Scanner
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool HasJobOnThing(Pawn pawn, Thing t, bool forced = false) => t != null;
    }
    public class JobGiver_AIFightEnemy
    {
        /// <summary>
        /// Returns null here, where the game builds a melee attack job on the target.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual Job MeleeAttackJob(Pawn pawn, Thing enemyTarget) => null;
    }
}

namespace RimWorld.Planet
{
    public struct PlanetTile : IEquatable<PlanetTile>
    {
        public int tileId;
        public PlanetTile(int tileId) { this.tileId = tileId; }
        public static PlanetTile Invalid => new PlanetTile(-1);
        public bool Valid => tileId >= 0;
        public static implicit operator int(PlanetTile tile) => tile.tileId;
        public static implicit operator PlanetTile(int tileId) => new PlanetTile(tileId);
        public static bool operator ==(PlanetTile a, PlanetTile b) => a.tileId == b.tileId;
        public static bool operator !=(PlanetTile a, PlanetTile b) => a.tileId != b.tileId;
        public bool Equals(PlanetTile o) => this == o;
        public override bool Equals(object o) => o is PlanetTile t && t == this;
        public override int GetHashCode() => tileId;
        public override string ToString() => tileId.ToString();
    }

    public struct GlobalTargetInfo
    {
        private readonly PlanetTile tileInt;
        private readonly IntVec3 cellInt;
        private readonly Map mapInt;
        private readonly WorldObject worldObjectInt;
        public GlobalTargetInfo(PlanetTile tile) { tileInt = tile; cellInt = IntVec3.Invalid; mapInt = null; worldObjectInt = null; }
        public GlobalTargetInfo(IntVec3 cell, Map map) { tileInt = map?.Tile ?? PlanetTile.Invalid; cellInt = cell; mapInt = map; worldObjectInt = null; }
        public GlobalTargetInfo(WorldObject worldObject) { tileInt = worldObject?.Tile ?? PlanetTile.Invalid; cellInt = IntVec3.Invalid; mapInt = null; worldObjectInt = worldObject; }
        public PlanetTile Tile => worldObjectInt?.Tile ?? mapInt?.Tile ?? tileInt;
        public IntVec3 Cell => cellInt;
        public Map Map => mapInt;
        public WorldObject WorldObject => worldObjectInt;
        public bool IsValid => Tile.Valid;
    }

    public class WorldObject { public PlanetTile Tile = PlanetTile.Invalid; }
    public class MapParent : WorldObject
    {
        public Map Map;
        public bool HasMap => Map != null;
        [MethodImpl(MethodImplOptions.NoInlining)]
        /// <summary>A map is removed once no free colonist is spawned on it.</summary>
        public virtual bool ShouldRemoveMapNow(out bool alsoRemoveWorldObject)
        {
            alsoRemoveWorldObject = true;
            return Map != null && Map.mapPawns.FreeColonists.Count == 0;
        }
    }
}

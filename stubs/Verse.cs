// Stand-in for the game's Verse namespaces (Verse, Verse.AI, Verse.AI.Group, Verse.Sound): not the game.
// Only the types and members the mod calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse.AI;

namespace Verse
{
    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartup : Attribute { }

    public interface IExposable { void ExposeData(); }
    public interface ILoadReferenceable { string GetUniqueLoadID(); }

    public enum DestroyMode { Vanish, WillReplace, KillFinalize, Deconstruct, FailConstruction, Cancel, Refund, QuestLogic }
    public enum DrawPhase { EnsureInitialized, ParallelPreDraw, Draw }
    public enum LookMode { Undefined, Value, Deep, Reference, Def, LocalTargetInfo, TargetInfo, GlobalTargetInfo, BodyPart }
    public enum LoadSaveMode { Inactive, Saving, LoadingVars, ResolvingCrossRefs, PostLoadInit }
    public enum AltitudeLayer { Terrain, Floor, FloorEmplacement, Shadows, Building, BuildingOnTop, Item, Pawn, PawnState, Projectile, Skyfaller, MetaOverlays, LightingOverlay, Weather, FogOfWar, Silhouettes }
    public enum RoofDef_Kind { None }

    public class Def
    {
        public string defName;
        public string label;
        public string description;
        public List<DefModExtension> modExtensions;
        public T GetModExtension<T>() where T : DefModExtension => modExtensions?.OfType<T>().FirstOrDefault();
        public bool HasModExtension<T>() where T : DefModExtension => GetModExtension<T>() != null;
        /// <summary>
        /// This stub gives back the label unchanged, while the game's LabelCap capitalizes its
        /// first letter.
        /// </summary>
        public string LabelCap => label;
        public override string ToString() => defName;
    }

    public class DefModExtension { }
    public class BuildableDef : Def { public GraphicData graphicData; public Graphic graphic; }
    public class CompProperties { public Type compClass; }

    public class ThingDef : BuildableDef
    {
        public Type thingClass;
        public IntVec2 size = new IntVec2(1, 1);
        public List<CompProperties> comps = new List<CompProperties>();
        public bool rotatable = true;
        public bool useHitPoints = true;
        public int maxHitPoints = 100;
        public Traversability passability;
        public FillCategory Fillage;
        public bool CanBenefitFromCover;
        public AltitudeLayer altitudeLayer = AltitudeLayer.Item;
        public ProjectileProperties projectile;
        public float BaseMass;
        public IntVec2 Size => size;
        public T GetCompProperties<T>() where T : CompProperties => comps?.OfType<T>().FirstOrDefault();
    }

    public class ProjectileProperties { public float speed = 1f; public bool flyOverhead; }

    public struct FloatRange
    {
        public float min, max;
        public FloatRange(float min, float max) { this.min = min; this.max = max; }
        public float RandomInRange => Rand.Range(min, max);
    }

    public static class Vector3Utility
    {
        public static float AngleFlat(this Vector3 v) => v.x == 0f && v.z == 0f ? 0f : Mathf.Repeat(Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg, 360f);
        public static float MagnitudeHorizontal(this Vector3 v) => Mathf.Sqrt(v.x * v.x + v.z * v.z);
        public static float MagnitudeHorizontalSquared(this Vector3 v) => v.x * v.x + v.z * v.z;
        public static IntVec3 ToIntVec3(this Vector3 v) => IntVec3.FromVector3(v);
        public static Vector2 ToVector2(this IntVec2 v) => new Vector2(v.x, v.z);

        /// <summary>Rotates the vector clockwise (seen from above) about the y axis by angle degrees.</summary>
        public static Vector3 RotatedBy(this Vector3 v, float angle)
        {
            float rad = angle * Mathf.Deg2Rad;
            float cos = Mathf.Cos(rad), sin = Mathf.Sin(rad);
            return new Vector3(v.x * cos + v.z * sin, v.y, v.z * cos - v.x * sin);
        }
    }

    public class JobDef : Def { public Type driverClass; public string reportString; public bool casualInterruptible = true; }
    public class SoundDef : Def { }
    public class FleckDef : Def { }
    public class EffecterDef : Def
    {
        public Effecter Spawn() => new Effecter(this);
        public Effecter Spawn(IntVec3 target, Map map, Vector3 offset, float scale = 1f) => new Effecter(this) { offset = offset, scale = scale };
    }
    public class DamageDef : Def { }
    public class RoofDef : Def { public bool isThickRoof; public bool isNatural; }

    public class GraphicData
    {
        public string texPath;
        public Vector2 drawSize = Vector2.one;
        public Vector3 drawOffset;
        public Type graphicClass;
        public Color color = Color.white;
    }

    public class Graphic
    {
        public GraphicData data;
        public Vector2 drawSize = Vector2.one;
        public string path;
        public Color color = Color.white;
        public virtual Material MatSingle => new Material((Shader)null);
        public virtual Material MatAt(Rot4 rot, Thing thing = null) => MatSingle;
        public virtual Mesh MeshAt(Rot4 rot) => MeshPool.GridPlane(drawSize);
        public Vector3 DrawOffset(Rot4 rot) => data?.drawOffset ?? Vector3.zero;
    }


    public struct IntVec3 : IEquatable<IntVec3>
    {
        public int x, y, z;
        public IntVec3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
        public static IntVec3 Zero => new IntVec3(0, 0, 0);
        public static IntVec3 Invalid => new IntVec3(-1000, -1000, -1000);
        public static IntVec3 North => new IntVec3(0, 0, 1);
        public static IntVec3 South => new IntVec3(0, 0, -1);
        public static IntVec3 East => new IntVec3(1, 0, 0);
        public static IntVec3 West => new IntVec3(-1, 0, 0);
        public bool IsValid => y >= 0;
        public Vector3 ToVector3() => new Vector3(x, y, z);
        public Vector3 ToVector3Shifted() => new Vector3(x + 0.5f, y, z + 0.5f);
        public Vector3 ToVector3ShiftedWithAltitude(float altitude) => new Vector3(x + 0.5f, altitude, z + 0.5f);
        public Vector3 ToVector3ShiftedWithAltitude(AltitudeLayer layer) => ToVector3ShiftedWithAltitude(layer.AltitudeFor());
        public float LengthHorizontal => Mathf.Sqrt(x * x + z * z);
        public int LengthHorizontalSquared => x * x + z * z;
        public float DistanceTo(IntVec3 o) => (this - o).LengthHorizontal;
        public int DistanceToSquared(IntVec3 o) => (this - o).LengthHorizontalSquared;
        public bool InBounds(Map map) => map != null && x >= 0 && z >= 0 && x < map.Size.x && z < map.Size.z;
        public static IntVec3 FromVector3(Vector3 v) => new IntVec3((int)Math.Floor(v.x), 0, (int)Math.Floor(v.z));
        public static IntVec3 operator +(IntVec3 a, IntVec3 b) => new IntVec3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static IntVec3 operator -(IntVec3 a, IntVec3 b) => new IntVec3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static IntVec3 operator *(IntVec3 a, int i) => new IntVec3(a.x * i, a.y * i, a.z * i);
        public static bool operator ==(IntVec3 a, IntVec3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(IntVec3 a, IntVec3 b) => !(a == b);
        public bool Equals(IntVec3 o) => this == o;
        public override bool Equals(object o) => o is IntVec3 v && v == this;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"({x}, {y}, {z})";
    }

    public struct IntVec2
    {
        public int x, z;
        public IntVec2(int x, int z) { this.x = x; this.z = z; }
        public static IntVec2 Zero => new IntVec2(0, 0);
        public static IntVec2 One => new IntVec2(1, 1);
        public static bool operator ==(IntVec2 a, IntVec2 b) => a.x == b.x && a.z == b.z;
        public static bool operator !=(IntVec2 a, IntVec2 b) => !(a == b);
        public override bool Equals(object o) => o is IntVec2 v && v == this;
        public override int GetHashCode() => HashCode.Combine(x, z);
        public override string ToString() => $"({x}, {z})";
    }

    public struct Rot4 : IEquatable<Rot4>
    {
        private byte rotInt;
        public Rot4(int rotInt) { this.rotInt = (byte)(((rotInt % 4) + 4) % 4); }
        public static Rot4 North => new Rot4(0);
        public static Rot4 East => new Rot4(1);
        public static Rot4 South => new Rot4(2);
        public static Rot4 West => new Rot4(3);
        public static Rot4 Invalid => new Rot4 { rotInt = 200 };
        public int AsInt { get => rotInt; set => rotInt = (byte)(((value % 4) + 4) % 4); }
        public bool IsValid => rotInt < 100;
        public float AsAngle => rotInt * 90f;
        public bool IsHorizontal => rotInt == 1 || rotInt == 3;
        public Rot4 Opposite => new Rot4(rotInt + 2);
        public IntVec3 FacingCell => rotInt switch { 0 => IntVec3.North, 1 => IntVec3.East, 2 => IntVec3.South, _ => IntVec3.West };
        public Quaternion AsQuat => Quaternion.Euler(0f, AsAngle, 0f);
        public static Rot4 FromAngleFlat(float angle)
        {
            angle = Mathf.Repeat(angle, 360f);
            if (angle < 45f || angle >= 315f) return North;
            if (angle < 135f) return East;
            if (angle < 225f) return South;
            return West;
        }
        public static bool operator ==(Rot4 a, Rot4 b) => a.rotInt == b.rotInt;
        public static bool operator !=(Rot4 a, Rot4 b) => a.rotInt != b.rotInt;
        public bool Equals(Rot4 o) => this == o;
        public override bool Equals(object o) => o is Rot4 r && r == this;
        public override int GetHashCode() => rotInt;
        public override string ToString() => rotInt switch { 0 => "North", 1 => "East", 2 => "South", 3 => "West", _ => "Invalid" };
    }

    public struct CellRect
    {
        public int minX, maxX, minZ, maxZ;
        public CellRect(int minX, int minZ, int width, int height) { this.minX = minX; this.minZ = minZ; maxX = minX + width - 1; maxZ = minZ + height - 1; }
        public int Width => maxX - minX + 1;
        public int Height => maxZ - minZ + 1;
        public int Area => Width * Height;
        public IntVec3 CenterCell => new IntVec3(minX + Width / 2, 0, minZ + Height / 2);
        public bool Contains(IntVec3 c) => c.x >= minX && c.x <= maxX && c.z >= minZ && c.z <= maxZ;
        public CellRect ExpandedBy(int d) => new CellRect(minX - d, minZ - d, Width + 2 * d, Height + 2 * d);
        public bool InBounds(Map map) => new IntVec3(minX, 0, minZ).InBounds(map) && new IntVec3(maxX, 0, maxZ).InBounds(map);
        public CellRect ClipInsideMap(Map map)
        {
            CellRect r = this;
            r.minX = Math.Max(r.minX, 0); r.minZ = Math.Max(r.minZ, 0);
            r.maxX = Math.Min(r.maxX, map.Size.x - 1); r.maxZ = Math.Min(r.maxZ, map.Size.z - 1);
            return r;
        }
        public static CellRect CenteredOn(IntVec3 center, int radius) => new CellRect(center.x - radius, center.z - radius, radius * 2 + 1, radius * 2 + 1);
        public static CellRect CenteredOn(IntVec3 center, int width, int height) => new CellRect(center.x - width / 2, center.z - height / 2, width, height);
        public static CellRect Empty => new CellRect(0, 0, 0, 0);
        public IEnumerator<IntVec3> GetEnumerator() => Cells.GetEnumerator();
        public IEnumerable<IntVec3> Cells
        {
            get
            {
                for (int z = minZ; z <= maxZ; z++)
                    for (int x = minX; x <= maxX; x++)
                        yield return new IntVec3(x, 0, z);
            }
        }
    }

    public struct LocalTargetInfo
    {
        private Thing thingInt;
        private IntVec3 cellInt;
        public LocalTargetInfo(Thing thing) { thingInt = thing; cellInt = IntVec3.Invalid; }
        public LocalTargetInfo(IntVec3 cell) { thingInt = null; cellInt = cell; }
        public static LocalTargetInfo Invalid => new LocalTargetInfo(IntVec3.Invalid);
        public Thing Thing => thingInt;
        public Pawn Pawn => thingInt as Pawn;
        public bool HasThing => thingInt != null;
        public bool IsValid => thingInt != null || cellInt.IsValid;
        public IntVec3 Cell => thingInt != null ? thingInt.Position : cellInt;
        public Vector3 CenterVector3 => thingInt != null ? thingInt.DrawPos : cellInt.ToVector3Shifted();
        public static implicit operator LocalTargetInfo(Thing t) => new LocalTargetInfo(t);
        public static implicit operator LocalTargetInfo(IntVec3 c) => new LocalTargetInfo(c);
        public static bool operator ==(LocalTargetInfo a, LocalTargetInfo b) => a.thingInt == b.thingInt && (a.thingInt != null || a.cellInt == b.cellInt);
        public static bool operator !=(LocalTargetInfo a, LocalTargetInfo b) => !(a == b);
        public override bool Equals(object o) => o is LocalTargetInfo t && t == this;
        public override int GetHashCode() => thingInt?.GetHashCode() ?? cellInt.GetHashCode();
        public override string ToString() => thingInt != null ? thingInt.ToString() : cellInt.ToString();
    }

    public struct TaggedString
    {
        private string rawText;
        public TaggedString(string text) { rawText = text; }
        public string RawText => rawText;
        /// <summary>
        /// This stub gives back the raw text as it stands; the game's Resolve also processes the
        /// tags in the text.
        /// </summary>
        public string Resolve() => rawText ?? string.Empty;
        public bool NullOrEmpty() => string.IsNullOrEmpty(rawText);
        public TaggedString CapitalizeFirst() => new TaggedString(string.IsNullOrEmpty(rawText) ? rawText : char.ToUpper(rawText[0]) + rawText.Substring(1));
        public static implicit operator string(TaggedString t) => t.Resolve();
        public static implicit operator TaggedString(string s) => new TaggedString(s);
        public static TaggedString operator +(TaggedString a, string b) => new TaggedString(a.rawText + b);
        public static TaggedString operator +(TaggedString a, TaggedString b) => new TaggedString(a.rawText + b.rawText);
        public override string ToString() => Resolve();
    }

    public struct NamedArgument
    {
        public object arg;
        public string label;
        public NamedArgument(object arg, string label) { this.arg = arg; this.label = label; }
        public static implicit operator NamedArgument(string s) => new NamedArgument(s, null);
        public static implicit operator NamedArgument(TaggedString s) => new NamedArgument(s.Resolve(), null);
        public static implicit operator NamedArgument(int i) => new NamedArgument(i, null);
        public static implicit operator NamedArgument(float f) => new NamedArgument(f, null);
        public static implicit operator NamedArgument(IntVec3 c) => new NamedArgument(c, null);
        public static implicit operator NamedArgument(Thing t) => new NamedArgument(t, null);
        public override string ToString() => arg is Thing t ? t.LabelShort : arg?.ToString() ?? "";
    }


    public struct DamageInfo
    {
        public DamageDef Def;
        public float Amount;
        public DamageInfo(DamageDef def, float amount) { Def = def; Amount = amount; }
    }

    public class Thing : IExposable, ILoadReferenceable
    {
        public ThingDef def;
        public int thingIDNumber;
        public IntVec3 Position;
        public Rot4 Rotation;
        public ThingOwner holdingOwner;
        private Map mapInt;
        private bool destroyed;
        public Map Map => mapInt;
        public bool Spawned => mapInt != null;
        public bool Destroyed => destroyed;
        public virtual Vector3 DrawPos => Position.ToVector3Shifted();
        public virtual string LabelShort => def?.label;
        public string Label => LabelShort;
        public string LabelShortCap => LabelShort;
        public int HitPoints = 100;
        public int stackCount = 1;
        public virtual Graphic Graphic => def?.graphic;
        /// <summary>
        /// This stub subtracts the amount straight from HitPoints and destroys the thing at zero or
        /// below. The game's TakeDamage calls PreApplyDamage first, so armor or shields can absorb
        /// the hit, and it then lets the damage def's worker apply the damage.
        /// </summary>
        public virtual DamageWorker.DamageResult TakeDamage(DamageInfo dinfo)
        {
            HitPoints -= (int)dinfo.Amount;
            if (HitPoints <= 0 && !destroyed) Destroy(DestroyMode.KillFinalize);
            return new DamageWorker.DamageResult { totalDamageDealt = dinfo.Amount };
        }
        public virtual void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            mapInt = map;
            map.listerThings.Add(this);
            if (this is Pawn pawn) map.mapPawns.AllPawnsSpawned.Add(pawn);
        }
        public virtual void DeSpawn(DestroyMode mode = DestroyMode.Vanish)
        {
            mapInt.listerThings.Remove(this);
            if (this is Pawn pawn) mapInt.mapPawns.AllPawnsSpawned.Remove(pawn);
            mapInt = null;
        }
        public virtual void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            if (Spawned) DeSpawn(mode);
            destroyed = true;
        }
        protected virtual void Tick() { }
        public void DoTick() => Tick();
        public virtual void PostMake() { }
        public virtual void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref thingIDNumber, "id");
            Scribe_Values.Look(ref Position, "pos", IntVec3.Invalid);
            Scribe_Values.Look(ref Rotation, "rot");
            Scribe_Values.Look(ref HitPoints, "health", 100);
        }
        public virtual IEnumerable<Gizmo> GetGizmos() { yield break; }
        public virtual string GetInspectString() => string.Empty;
        public virtual IEnumerable<FloatMenuOption> GetFloatMenuOptions(Pawn selPawn) { yield break; }
        public virtual void PreApplyDamage(ref DamageInfo dinfo, out bool absorbed) { absorbed = false; }
        public virtual void DynamicDrawPhaseAt(DrawPhase phase, Vector3 drawLoc, bool flip = false) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool BlocksPawn(Pawn p) => def?.passability == Traversability.Impassable;
        public string GetUniqueLoadID() => "Thing_" + thingIDNumber;
        public override string ToString() => LabelShort ?? GetType().Name;
    }

    public class ThingOwner : List<Thing> { public object owner; }
    public class ThingComp
    {
        public ThingWithComps parent;
        public CompProperties props;
        public virtual void Initialize(CompProperties props) => this.props = props;
        public virtual void CompTick() { }
        public virtual void PostSpawnSetup(bool respawningAfterLoad) { }
        public virtual void PostExposeData() { }
    }
    public class ThingWithComps : Thing
    {
        public List<ThingComp> AllComps = new List<ThingComp>();
        public T GetComp<T>() where T : ThingComp => AllComps.OfType<T>().FirstOrDefault();
        /// <summary>One comp of each def's compClass, as the def lists them.</summary>
        public virtual void InitializeComps()
        {
            AllComps.Clear();
            foreach (CompProperties props in def?.comps ?? new List<CompProperties>())
            {
                if (props.compClass == null) continue;
                var comp = (ThingComp)Activator.CreateInstance(props.compClass);
                comp.parent = this;
                AllComps.Add(comp);
                comp.Initialize(props);
            }
        }
        public override void PostMake() { base.PostMake(); InitializeComps(); }
        public override void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            base.SpawnSetup(map, respawningAfterLoad);
            foreach (ThingComp comp in AllComps.ToList()) comp.PostSpawnSetup(respawningAfterLoad);
        }
        protected override void Tick()
        {
            foreach (ThingComp comp in AllComps.ToList()) comp.CompTick();
        }
        public override void ExposeData()
        {
            base.ExposeData();
            if (Scribe.mode == LoadSaveMode.LoadingVars) InitializeComps();
            foreach (ThingComp comp in AllComps) comp.PostExposeData();
        }
        public bool TryAddComp(ThingComp comp)
        {
            comp.parent = this;
            AllComps.Add(comp);
            return true;
        }
    }

    public class RaceProperties { public bool Animal; public bool Humanlike = true; }
    public class Pawn_MindState { public Thing enemyTarget; }
    public class Pawn_InventoryTracker { public ThingOwner innerContainer = new ThingOwner(); }

    public class Pawn_JobTracker
    {
        public Pawn pawn;
        public Job curJob;
        public JobDriver curDriver;
        public Pawn_JobTracker(Pawn pawn) { this.pawn = pawn; }
        /// <summary>
        /// The requestQueueing and tag arguments have no effect in this stub: the job always
        /// replaces the current one. In the game, requestQueueing can add the job to the pawn's
        /// queue instead.
        /// </summary>
        public bool TryTakeOrderedJob(Job job, JobTag tag = JobTag.Misc, bool requestQueueing = false)
        {
            StartJob(job, JobCondition.InterruptForced, tag: tag);
            return curJob == job;
        }
        /// <summary>Ends the current job, then makes the job's driver; it starts only if its reservations succeed.</summary>
        public void StartJob(Job newJob, JobCondition lastJobEndCondition = JobCondition.None, object jobGiver = null, bool resumeCurJobAfterwards = false, bool cancelBusyStances = true, JobTag? tag = null)
        {
            if (curJob != null) EndCurrentJob(lastJobEndCondition, false);
            JobDriver driver = newJob.MakeDriver(pawn);
            if (!driver.TryMakePreToilReservations(true)) return;
            curJob = newJob;
            curDriver = driver;
            driver.SetupToils();
            driver.StartNextToil();
        }
        /// <summary>
        /// This stub ignores startNewJob, so the pawn is left with no job. The game's tracker can
        /// pick and start a new job once the old one ends.
        /// </summary>
        public void EndCurrentJob(JobCondition condition, bool startNewJob = true, bool canReturnToPool = true)
        {
            JobDriver driver = curDriver;
            curJob = null;
            curDriver = null;
            driver?.Cleanup(condition);
        }
        public void JobTrackerTick() => curDriver?.DriverTick();
    }

    public class Pawn : ThingWithComps, IAttackTargetSearcher, IAttackTarget
    {
        public Faction factionInt;
        public Pawn_JobTracker jobs;
        public Pawn_MindState mindState = new Pawn_MindState();
        public Pawn_InventoryTracker inventory = new Pawn_InventoryTracker();
        public RaceProperties RaceProps = new RaceProperties();
        public bool Dead;
        public bool Downed;
        public bool InMentalState;
        public bool IsColonyMech;
        public Pawn() { jobs = new Pawn_JobTracker(this); }
        protected override void Tick()
        {
            base.Tick();
            jobs?.JobTrackerTick();
        }
        public override void ExposeData()
        {
            base.ExposeData();
            bool ofPlayer = factionInt == Faction.OfPlayer;
            Scribe_Values.Look(ref ofPlayer, "ofPlayer");
            if (Scribe.mode == LoadSaveMode.LoadingVars) factionInt = ofPlayer ? Faction.OfPlayer : null;
        }
        Thing IAttackTargetSearcher.Thing => this;
        Thing IAttackTarget.Thing => this;
        public float TargetPriorityFactor => 1f;
        public bool ThreatDisabled(IAttackTargetSearcher disabledFor) => Dead || Downed;
        public virtual Verb CurrentEffectiveVerb => null;
        public Faction Faction => factionInt;
        public bool IsColonist => factionInt == Faction.OfPlayer && RaceProps.Humanlike;
        public bool IsFreeColonist => IsColonist;
        public Job CurJob => jobs?.curJob;
        public JobDef CurJobDef => CurJob?.def;
        /// <summary>
        /// This stub treats any two pawns whose factions are set and differ as hostile, and never
        /// treats a non-pawn as hostile. The game decides hostility from faction relations, so
        /// pawns of different but allied factions are not hostile there.
        /// </summary>
        public bool HostileTo(Thing other) => other is Pawn p && p.Faction != null && Faction != null && p.Faction != Faction;
    }

    public class Faction
    {
        public static readonly Faction OfPlayer = new Faction();
    }

    public class RoofGrid
    {
        private readonly Dictionary<IntVec3, RoofDef> roofs = new Dictionary<IntVec3, RoofDef>();
        public RoofDef RoofAt(IntVec3 c) => roofs.TryGetValue(c, out RoofDef roof) ? roof : null;
        public bool Roofed(IntVec3 c) => RoofAt(c) != null;
        public void SetRoof(IntVec3 c, RoofDef def) { if (def == null) roofs.Remove(c); else roofs[c] = def; }
    }

    public class TerrainGrid
    {
        private readonly Dictionary<IntVec3, TerrainDef> terrain = new Dictionary<IntVec3, TerrainDef>();
        public TerrainDef defaultTerrain = new TerrainDef { defName = "Soil" };
        public TerrainDef TerrainAt(IntVec3 c) => terrain.TryGetValue(c, out TerrainDef t) ? t : defaultTerrain;
        public void SetTerrain(IntVec3 c, TerrainDef def) => terrain[c] = def;
    }

    /// <summary>The spawned things whose footprint covers a cell.</summary>
    public class ThingGrid
    {
        private readonly Map map;
        public ThingGrid(Map map) { this.map = map; }
        /// <summary>
        /// This stub builds a new list on each call by checking the footprint of every spawned
        /// thing. The game keeps one list per cell and updates it as things spawn and despawn.
        /// </summary>
        public List<Thing> ThingsListAt(IntVec3 c) => map.listerThings.AllThings.Where(t => t.OccupiedRect().Contains(c)).ToList();
    }

    public class ListerThings
    {
        public List<Thing> AllThings = new List<Thing>();
        public void Add(Thing t) { if (!AllThings.Contains(t)) AllThings.Add(t); }
        public void Remove(Thing t) => AllThings.Remove(t);
    }

    public class MapPawns
    {
        public List<Pawn> AllPawnsSpawned = new List<Pawn>();
        public List<Pawn> FreeColonists => AllPawnsSpawned.FindAll(p => p.IsFreeColonist);
    }

    public class SkyManager { public float CurSkyGlow = 1f; }
    /// <summary>
    /// Empty in this stub, so path costs are never updated. In the game this call recalculates the
    /// perceived path cost of the cell.
    /// </summary>
    public class PathGrid { public void RecalculatePerceivedPathCostAt(IntVec3 c) { } }
    /// <summary>
    /// Empty in this stub. In the game this marks the map section's meshes for regeneration.
    /// </summary>
    public class MapDrawer { public void MapMeshDirty(IntVec3 loc, MapMeshFlagDef flags, bool regenAdjacentCells) { } }
    public class BiomeDef : Def { public bool disableShadows; public bool inVacuum; }
    public class TerrainDef : BuildableDef
    {
        public Traversability passability;
        public bool exposesToVacuum;
        public List<string> tags;
        public bool HasTag(string tag) => tags != null && tags.Contains(tag);
    }
    public class MapMeshFlagDef : Def { }
    public enum Traversability { Standable, PassThroughOnly, Impassable }
    public enum FillCategory { None, Partial, Full }

    public class Map : IExposable
    {
        private List<Thing> loadedThings;

        /// <summary>The spawned things are saved whole; after loading they are spawned again, as respawned after load.</summary>
        public void ExposeData()
        {
            Scribe_Values.Look(ref uniqueID, "uniqueID");
            Scribe_Values.Look(ref Size, "size");
            Scribe_Values.Look(ref Tile, "tile");
            if (Scribe.mode == LoadSaveMode.Saving) loadedThings = listerThings.AllThings.ToList();
            Scribe_Collections.Look(ref loadedThings, "things", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                // On load, this stub always sets the same fixed biome instead of reading the saved
                // one, as the game does.
                Biome = new BiomeDef { defName = "TemperateForest" };
                MapGenerator.AddComponents(this);
            }
            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                foreach (Thing thing in loadedThings) GenSpawn.Spawn(thing, thing.Position, this, thing.Rotation, respawningAfterLoad: true);
            }
            if (Scribe.mode == LoadSaveMode.Saving || Scribe.mode == LoadSaveMode.PostLoadInit) loadedThings = null;
        }

        public int uniqueID;
        public IntVec3 Size;
        public PlanetTile Tile;
        public BiomeDef Biome;
        public RoofGrid roofGrid = new RoofGrid();
        public FogGrid fogGrid = new FogGrid();
        public TerrainGrid terrainGrid = new TerrainGrid();
        public ThingGrid thingGrid;
        public ListerThings listerThings = new ListerThings();
        public Map() { thingGrid = new ThingGrid(this); }
        public MapPawns mapPawns = new MapPawns();
        public SkyManager skyManager = new SkyManager();
        public PathGrid pathing = new PathGrid();
        public MapDrawer mapDrawer = new MapDrawer();
        public AttackTargetsCache attackTargetsCache = new AttackTargetsCache();
        public List<MapComponent> components = new List<MapComponent>();
        public IntVec3 Center => new IntVec3(Size.x / 2, 0, Size.z / 2);
        public T GetCachedMapComponent<T>() where T : MapComponent => components.OfType<T>().FirstOrDefault();
        public T GetDetachedMapComponent<T>() where T : MapComponent => GetCachedMapComponent<T>();
    }

    public class Game : IExposable
    {
        public List<Map> Maps = new List<Map>();
        public Map CurrentMap;
        public List<GameComponent> components = new List<GameComponent>();
        public T GetComponent<T>() where T : GameComponent => components.OfType<T>().FirstOrDefault();

        /// <summary>A loaded game starts as a new one, then reads its ticks, thing ids and maps.</summary>
        public void ExposeData()
        {
            if (Scribe.mode == LoadSaveMode.LoadingVars) GameMaker.MakeNewGame(this);
            int ticks = Find.TickManager.TicksGame;
            Scribe_Values.Look(ref ticks, "ticksGame");
            Scribe_Values.Look(ref ThingMaker.lastThingID, "lastThingID");
            Scribe_Collections.Look(ref Maps, "maps", LookMode.Deep);
            int currentMapIndex = Maps?.IndexOf(CurrentMap) ?? -1;
            Scribe_Values.Look(ref currentMapIndex, "currentMapIndex", -1);
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                Find.TickManager.TicksGame = ticks;
                CurrentMap = currentMapIndex >= 0 ? Maps[currentMapIndex] : null;
            }
        }
    }
    public class MapComponent
    {
        public Map map;
        public MapComponent(Map map) { this.map = map; }
        public virtual void MapComponentOnGUI() { }
        public virtual void MapComponentTick() { }
    }
    public class GameComponent
    {
        public virtual void GameComponentTick() { }
        public virtual void LoadedGame() { }
        public virtual void StartedNewGame() { }
    }
    public class Gizmo
    {
        public bool disabled;
        public string disabledReason;
        public float Order;
        public void Disable(string reason = null) { disabled = true; disabledReason = reason; }
    }
    public class Command : Gizmo
    {
        public Texture2D icon;
        public string defaultLabel;
        public string defaultDesc;
        public virtual void ProcessInput(Event ev) { }
        public virtual void GizmoUpdateOnMouseover() { }
    }
    public class Command_Action : Command
    {
        public Action action;
        public override void ProcessInput(Event ev) { base.ProcessInput(ev); action?.Invoke(); }
    }
    public class FloatMenuOption
    {
        public string Label;
        public Action action;
        public FloatMenuOption(string label, Action action) { Label = label; this.action = action; }
    }
    public class Effecter
    {
        public EffecterDef def;
        public Vector3 offset;
        public float scale = 1f;
        public int ticksActive;
        public bool cleanedUp;
        public TargetInfo lastA;
        public Effecter(EffecterDef def) { this.def = def; }
        /// <summary>
        /// This stub only records the target and counts ticks. The game's EffectTick also triggers
        /// the effecter's sub-effects, which spawn flecks and sounds.
        /// </summary>
        public void EffectTick(TargetInfo A, TargetInfo B) { lastA = A; ticksActive++; }
        public void Cleanup() => cleanedUp = true;
    }
    public class DamageWorker
    {
        public class DamageResult { public float totalDamageDealt; }
    }
    public class VerbProperties { public bool IsMeleeAttack; }
    public class Verb
    {
        public Thing caster;
        public VerbProperties verbProps;
        public Thing Caster => caster;
        public virtual bool IsMeleeAttack => verbProps?.IsMeleeAttack == true;
        /// <summary>
        /// This stub always returns true. The game's version checks range and line of sight from
        /// the root cell.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool CanHitTargetFrom(IntVec3 root, LocalTargetInfo targ) => true;
    }
    public class DynamicDrawManager
    {
        /// <summary>
        /// Empty in this stub, so nothing is drawn. The game draws every dynamically drawn thing on
        /// the map here.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DrawDynamicThings() { }
    }
    public static class GenGrid
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Standable(this IntVec3 c, Map map)
            => c.Walkable(map) && map.thingGrid.ThingsListAt(c).All(t => t.def.passability == Traversability.Standable);
        /// <summary>On the map, on passable terrain and under no impassable thing.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Walkable(this IntVec3 c, Map map)
            => c.InBounds(map) && map.terrainGrid.TerrainAt(c).passability != Traversability.Impassable
               && map.thingGrid.ThingsListAt(c).All(t => t.def.passability != Traversability.Impassable);
        public static bool InBounds(IntVec3 c, Map map) => c.InBounds(map);
    }

    public static class GridsUtility
    {
        public static bool Fogged(this IntVec3 c, Map map) => map.fogGrid.IsFogged(c);
        public static TerrainDef GetTerrain(this IntVec3 c, Map map) => map.terrainGrid.TerrainAt(c);
        public static RoofDef GetRoof(this IntVec3 c, Map map) => map.roofGrid.RoofAt(c);
        public static List<Thing> GetThingList(this IntVec3 c, Map map) => map.thingGrid.ThingsListAt(c);
    }

    public class FogGrid
    {
        public HashSet<IntVec3> foggedCells = new HashSet<IntVec3>();
        public bool IsFogged(IntVec3 c) => foggedCells.Contains(c);
    }

    [Flags] public enum ProjectileHitFlags { None = 0, IntendedTarget = 1, NonTargetPawns = 2, NonTargetWorld = 4, All = 7 }

    public class Projectile : ThingWithComps
    {
        public Thing launcher;
        public Vector3 origin;
        public LocalTargetInfo usedTarget;
        public LocalTargetInfo intendedTarget;
        public ProjectileHitFlags HitFlags = ProjectileHitFlags.All;
        public void Launch(Thing launcher, Vector3 origin, LocalTargetInfo usedTarget, LocalTargetInfo intendedTarget, ProjectileHitFlags hitFlags, bool preventFriendlyFire = false, Thing equipment = null, ThingDef targetCoverDef = null)
        {
            this.launcher = launcher;
            this.origin = origin;
            this.usedTarget = usedTarget;
            this.intendedTarget = intendedTarget;
            HitFlags = hitFlags;
        }
    }

    /// <summary>The projectile class that the mod's projectile defs name.</summary>
    public class Bullet : Projectile { }

    public struct ShootLine
    {
        private IntVec3 source;
        private IntVec3 dest;
        public ShootLine(IntVec3 source, IntVec3 dest) { this.source = source; this.dest = dest; }
        public IntVec3 Source => source;
        public IntVec3 Dest => dest;
        /// <summary>
        /// The aimOnChance, flyOverhead and map arguments are ignored in this stub, which adds a
        /// random radial offset to the destination. The game's version uses these arguments when it
        /// picks the wild-miss cell.
        /// </summary>
        public void ChangeDestToMissWild(float aimOnChance, bool flyOverhead, Map map)
        {
            IntVec3 offset = GenRadial.RadialPattern[Rand.Range(1, GenRadial.NumCellsInRadius(2.9f))];
            dest += offset;
        }
    }

    public class Mote : Thing
    {
        public Vector3 exactPosition;
        public float exactRotation;
        public Color instanceColor = Color.white;
        public float rotationRate;
        public float Scale = 1f;
    }
    public class MoteThrown : Mote
    {
        public Vector3 velocity;
        public void SetVelocity(float angle, float speed) => velocity = new Vector3(0f, 0f, speed).RotatedBy(angle);
    }
    public class MoteThrownExpand : MoteThrown { public float growthRate; }
    public class MoteThrownSlowToSpeed : MoteThrownExpand
    {
        public float deceleration, fixedAcceleration, decelerationAngle;
        public void SetDecelerationRate(float deceleration, float fixedAcceleration, float angle)
        {
            this.deceleration = deceleration;
            this.fixedAcceleration = fixedAcceleration;
            decelerationAngle = angle;
        }
    }

    public static class MoteUtility
    {
        /// <summary>
        /// This stub ignores drawOffscreen and checks only that the cell is in bounds. In the game,
        /// motes can be skipped when the position is off screen.
        /// </summary>
        public static bool ShouldSpawnMotesAt(this Vector3 loc, Map map, bool drawOffscreen = true) => loc.ToIntVec3().InBounds(map);
    }

    public static class MeshPool
    {
        public static readonly Mesh plane10 = new Mesh();
        public static Mesh GridPlane(Vector2 size) => new Mesh();
    }

    public static class Altitudes
    {
        public static float AltitudeFor(AltitudeLayer layer) => (int)layer * 0.3857143f;
        public static float AltitudeFor(this AltitudeLayer layer, float offset = 0f) => AltitudeFor(layer) + offset;
    }

    public class AcceptanceReport
    {
        private readonly string reason;
        private readonly bool accepted;
        public AcceptanceReport(string reason) { this.reason = reason; accepted = false; }
        private AcceptanceReport(bool accepted) { this.accepted = accepted; reason = null; }
        public bool Accepted => accepted;
        public string Reason => reason;
        public static AcceptanceReport WasAccepted => new AcceptanceReport(true);
        public static AcceptanceReport WasRejected => new AcceptanceReport(false);
        public static implicit operator AcceptanceReport(bool b) => new AcceptanceReport(b);
        public static implicit operator AcceptanceReport(string s) => new AcceptanceReport(s);
        public static implicit operator AcceptanceReport(TaggedString s) => new AcceptanceReport(s.Resolve());
        public static implicit operator bool(AcceptanceReport r) => r.accepted;
    }
}

namespace Verse.AI
{
    public enum JobTag { NoTag, Misc }
    public enum JobCondition { None, Ongoing, Succeeded, Incompletable, InterruptForced, InterruptOptional, Errored }
    public enum TargetIndex { None, A, B, C }
    public enum ToilCompleteMode { Undefined, Instant, Delay, FinishedBusy, Never }
    public enum RandomSocialMode { Off, Quiet, Normal, SuperActive }

    public class Job
    {
        private static int nextLoadID;
        public JobDef def;
        public LocalTargetInfo targetA = LocalTargetInfo.Invalid;
        public int count = -1;
        public int loadID;
        public Job() { loadID = nextLoadID++; }
        public Job(JobDef def) : this() { this.def = def; }
        public Job(JobDef def, LocalTargetInfo targetA) : this(def) { this.targetA = targetA; }
        /// <summary>
        /// This stub always returns Invalid for targets B and C. The game's Job also stores and
        /// returns those targets.
        /// </summary>
        public LocalTargetInfo GetTarget(TargetIndex ind) => ind == TargetIndex.A ? targetA : LocalTargetInfo.Invalid;
        public JobDriver MakeDriver(Pawn driverPawn)
        {
            var driver = (JobDriver)Activator.CreateInstance(def.driverClass);
            driver.pawn = driverPawn;
            driver.job = this;
            return driver;
        }
    }

    public class Toil
    {
        public string debugName;
        public Action initAction;
        public Action tickAction;
        public ToilCompleteMode defaultCompleteMode = ToilCompleteMode.Instant;
        public int defaultDuration;
        public RandomSocialMode socialMode = RandomSocialMode.Normal;
    }

    public static class ToilMaker
    {
        public static Toil MakeToil(string debugName = "Unnamed") => new Toil { debugName = debugName };
    }

    public abstract class JobDriver
    {
        public Pawn pawn;
        public Job job;
        public List<Func<bool>> failConditions = new List<Func<bool>>();
        public List<Action<JobCondition>> finishActions = new List<Action<JobCondition>>();
        public abstract bool TryMakePreToilReservations(bool errorOnFailed);
        protected abstract IEnumerable<Toil> MakeNewToils();
        private List<Toil> toils;
        private int curToilIndex = -1;
        private int ticksLeftThisToil;
        public bool ended;
        public Toil CurToil => toils != null && curToilIndex >= 0 && curToilIndex < toils.Count ? toils[curToilIndex] : null;
        public void AddFinishAction(Action<JobCondition> action) => finishActions.Add(action);
        public void EndJobWith(JobCondition condition) { if (!ended && pawn?.jobs?.curDriver == this) pawn.jobs.EndCurrentJob(condition); }
        public void ReadyForNextToil() => StartNextToil();
        public void SetupToils() => toils = MakeNewToils().ToList();

        /// <summary>Runs the next toil's init action; an Instant toil then ends at once, and past the last toil the job succeeds.</summary>
        public void StartNextToil()
        {
            if (ended) return;
            curToilIndex++;
            Toil toil = CurToil;
            if (toil == null) { EndJobWith(JobCondition.Succeeded); return; }
            ticksLeftThisToil = toil.defaultDuration;
            toil.initAction?.Invoke();
            if (!ended && CurToil == toil && toil.defaultCompleteMode == ToilCompleteMode.Instant) StartNextToil();
        }

        public void DriverTick()
        {
            Toil toil = CurToil;
            if (ended || toil == null) return;
            if (failConditions.Any(fail => fail())) { EndJobWith(JobCondition.Incompletable); return; }
            toil.tickAction?.Invoke();
            if (!ended && CurToil == toil && toil.defaultCompleteMode == ToilCompleteMode.Delay && --ticksLeftThisToil <= 0) StartNextToil();
        }

        public void Cleanup(JobCondition condition)
        {
            ended = true;
            foreach (Action<JobCondition> action in finishActions) action(condition);
        }
    }

    public static class ToilFailConditions
    {
        public static T FailOn<T>(this T driver, Func<bool> condition) where T : JobDriver
        {
            driver.failConditions.Add(condition);
            return driver;
        }
    }

    public static class ReservationUtility
    {
        /// <summary>
        /// This stub always returns true and records nothing. The game reserves the target through
        /// the map's reservation manager, and the reservation can fail when another pawn already
        /// holds it.
        /// </summary>
        public static bool Reserve(this Pawn p, LocalTargetInfo target, Job job, int maxPawns = 1, int stackCount = -1, ReservationLayerDef layer = null, bool errorOnFailed = true) => true;
    }

    public class ReservationLayerDef : Def { }

    public interface IAttackTargetSearcher
    {
        Thing Thing { get; }
        Verb CurrentEffectiveVerb { get; }
    }

    public interface IAttackTarget
    {
        Thing Thing { get; }
        float TargetPriorityFactor { get; }
        bool ThreatDisabled(IAttackTargetSearcher disabledFor);
    }

    public class AttackTargetsCache
    {
        public List<IAttackTarget> targets = new List<IAttackTarget>();
        /// <summary>
        /// This stub yields every registered target except the searcher itself, whatever its
        /// faction. The game's cache gives only the targets hostile to the searcher.
        /// </summary>
        public IEnumerable<IAttackTarget> GetPotentialTargetsFor(IAttackTargetSearcher th) => targets.Where(t => t.Thing != th.Thing);
    }

    public static class AttackTargetFinder
    {
        /// <summary>The nearest spawned thing on the searcher's map, hostile to it, within range, that the validator accepts.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IAttackTarget BestAttackTarget(IAttackTargetSearcher searcher, TargetScanFlags flags, Predicate<Thing> validator = null, float minDist = 0f, float maxDist = 9999f)
        {
            // The flags argument is ignored in this stub, so it makes no threat or line-of-sight
            // checks. The game's search honors the scan flags.
            Thing thing = searcher.Thing;
            if (thing?.Map == null || thing is not Pawn pawn) return null;
            return thing.Map.listerThings.AllThings.OfType<IAttackTarget>()
                .Where(target => pawn.HostileTo(target.Thing) && (validator == null || validator(target.Thing)))
                .Select(target => (target, distance: (target.Thing.Position - thing.Position).LengthHorizontal))
                .Where(pair => pair.distance >= minDist && pair.distance <= maxDist)
                .OrderBy(pair => pair.distance)
                .Select(pair => pair.target)
                .FirstOrDefault();
        }
        public static bool IsAutoTargetable(IAttackTarget target) => target != null && !target.Thing.Destroyed;
    }

    public enum TargetScanFlags { None = 0, NeedLOSToAll = 1, NeedThreat = 2 }

    public class Reachability
    {
        /// <summary>
        /// This stub always returns true. The game runs a real reachability check over the map's
        /// regions.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanReach(IntVec3 start, LocalTargetInfo dest, PathEndMode peMode, TraverseParms traverseParams) => true;
    }

    public enum PathEndMode { None, OnCell, Touch, ClosestTouch, InteractionCell }
    public struct TraverseParms { }
}

namespace Verse.AI.Group
{
    public class Lord { }
}

namespace Verse.Sound
{
    public class Sustainer
    {
        public SoundDef def;
        public SoundInfo info;
        public int lastMaintainTick;
        private bool ended;
        public Sustainer(SoundDef def, SoundInfo info) { this.def = def; this.info = info; }
        public bool Ended => ended;
        public void Maintain() => lastMaintainTick = Find.TickManager.TicksGame;
        public void End() => ended = true;
    }
}

// Stand-in for the vehicle framework's Vehicles namespaces (Vehicles, Vehicles.World, Vehicles.Rendering):
// not the framework. Only the types and members the mod calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using RimWorld.Planet;
using SmashTools;
using UnityEngine;
using Verse;
using Verse.AI;
using Vehicles.World;
using Vehicles.Rendering;
using SmashTools.Targeting;
using SmashTools.Rendering;

namespace Vehicles
{
    public class VehiclePawn : Pawn
    {
        public VehicleIgnitionController ignition;
        public CompVehicleLauncher CompVehicleLauncher;
        public CompFueledTravel CompFueledTravel;
        public CompVehicleTurrets CompVehicleTurrets;
        public List<VehicleRoleHandler> handlers = new List<VehicleRoleHandler>();
        public VehiclePather vehiclePather = new VehiclePather();
        public VehicleDrawTracker DrawTracker = new VehicleDrawTracker();
        public PatternData patternData = new PatternData();
        public EventManager<VehicleEventDef> EventRegistry = new EventManager<VehicleEventDef>();
        public SmashTools.Rendering.Transform Transform = new SmashTools.Rendering.Transform();
        public Rot8 FullRotation;
        public MovementPermissions MovementPermissions = MovementPermissions.Flight;
        public AerialVehicleInFlight aerialVehicle;

        public VehicleDef VehicleDef => def as VehicleDef;

        public VehiclePawn() { ignition = new VehicleIgnitionController(this); RaceProps.Humanlike = false; }

        /// <summary>One handler for each role the def lists, and the framework's comps found among the def's comps.</summary>
        public override void PostMake()
        {
            base.PostMake();
            handlers = (VehicleDef?.properties.roles ?? new List<VehicleRole>()).Select(role => new VehicleRoleHandler(role)).ToList();
        }

        public override void InitializeComps()
        {
            base.InitializeComps();
            CompVehicleLauncher = GetComp<CompVehicleLauncher>();
            CompFueledTravel = GetComp<CompFueledTravel>();
            CompVehicleTurrets = GetComp<CompVehicleTurrets>();
        }

        public override void ExposeData()
        {
            base.ExposeData();
            ignition.ExposeData();
            Scribe_Collections.Look(ref handlers, "handlers", LookMode.Deep);
            Scribe_Values.Look(ref FullRotation, "fullRotation");
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                handlers ??= new List<VehicleRoleHandler>();
                foreach (VehicleRoleHandler handler in handlers)
                    handler.role = VehicleDef?.properties.roles.FirstOrDefault(r => r.key == handler.role.key) ?? handler.role;
            }
        }
        public Graphic_Vehicle VehicleGraphic => VehicleDef?.graphic as Graphic_Vehicle ?? new Graphic_Vehicle();
        public List<Pawn> AllPawnsAboard => handlers.SelectMany(h => h.thingOwner.OfType<Pawn>()).ToList();
        public bool HasEnoughOperators => handlers.All(h => h.RoleFulfilled);
        public bool CanMoveFinal => HasEnoughOperators && CompFueledTravel is not { EmptyTank: true };
        public AerialVehicleInFlight GetAerialVehicle() => aerialVehicle;
        public float GetStatValue(VehicleStatDef stat) => stat?.defaultBaseValue ?? 0f;
        public CellRect VehicleRect(IntVec3 center, Rot4 rot, bool maxSizePossible = false) => GenAdj.OccupiedRect(center, rot, def.Size);
        public void ReclaimPosition() { }
        public void StopSustainerOnVehicle(VehicleSustainerEventEntry<VehicleEventDef> entry) { }
        public void Comps_PostDraw() { }

        /// <summary>The vehicle's own draw, then each turret not attached to another, at the vehicle's place and rotation.</summary>
        public override void DynamicDrawPhaseAt(DrawPhase phase, Vector3 drawLoc, bool flip = false)
        {
            base.DynamicDrawPhaseAt(phase, drawLoc, flip);
            var transformData = new TransformData(drawLoc, FullRotation, Transform.rotation);
            foreach (VehicleTurret turret in CompVehicleTurrets?.Turrets ?? new List<VehicleTurret>())
                if (turret.attachedTo == null) turret.DynamicDrawPhaseAt(phase, transformData);
        }

        public override DamageWorker.DamageResult TakeDamage(DamageInfo dinfo) => TakeDamage(dinfo, IntVec2.Zero);
        public virtual DamageWorker.DamageResult TakeDamage(DamageInfo dinfo, IntVec2 cell) => base.TakeDamage(dinfo);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TryTakeDamage(DamageInfo dinfo, IntVec3 cell) => TakeDamage(dinfo, new IntVec2(cell.x - Position.x, cell.z - Position.z));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PromptToBoardVehicle(Pawn pawn, VehicleRoleHandler handler = null) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool BoardPawn(Pawn pawn) => TryAddPawn(pawn);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryAddPawn(Pawn pawn) => TryAddPawn(pawn, null);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryAddPawn(Pawn pawn, VehicleRoleHandler handler)
        {
            handler ??= handlers.FirstOrDefault(h => h.AreSlotsAvailable);
            if (handler == null || !handler.AreSlotsAvailable) return false;
            if (pawn.Spawned) pawn.DeSpawn();
            handler.thingOwner.Add(pawn);
            pawn.holdingOwner = handler.thingOwner;
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int AddOrTransfer(Thing thing, int count)
        {
            if (thing.Spawned) thing.DeSpawn();
            inventory.innerContainer.Add(thing);
            thing.holdingOwner = inventory.innerContainer;
            return count;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DisembarkPawn(Pawn pawn)
        {
            if (!(pawn.holdingOwner?.owner is VehicleRoleHandler handler) || !handlers.Contains(handler)) return;
            handler.thingOwner.Remove(pawn);
            pawn.holdingOwner = null;
            if (Spawned) GenSpawn.Spawn(pawn, this.OccupiedRect().ExpandedBy(1).Cells.FirstOrDefault(c => c.InBounds(Map) && !this.OccupiedRect().Contains(c)), Map);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DisembarkAll() { foreach (Pawn pawn in AllPawnsAboard) DisembarkPawn(pawn); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DisembarkAllFromInventory() { }
    }

    public class VehicleComp : ThingComp
    {
        public VehiclePawn Vehicle => parent as VehiclePawn;
        public virtual AcceptanceReport CanMove(FloatMenuContext context) => true;
    }

    public class VehicleCompProperties : CompProperties { }
    public class CompProperties_FueledTravel : VehicleCompProperties
    {
        public float fuelCapacity = 100f;
        public CompProperties_FueledTravel() { compClass = typeof(CompFueledTravel); }
    }
    public class CompProperties_VehicleLauncher : VehicleCompProperties
    {
        public float flightSpeed = 1f;
        public CompProperties_VehicleLauncher() { compClass = typeof(CompVehicleLauncher); }
    }

    public class CompVehicleLauncher : VehicleComp
    {
        public bool inFlight;
        public LaunchProtocol launchProtocol = new LaunchProtocol();
        public float FlightSpeed => (props as CompProperties_VehicleLauncher)?.flightSpeed ?? 1f;
        public override void PostExposeData() => Scribe_Values.Look(ref inFlight, "inFlight");

        /// <summary>
        /// Always true and leaves disableReason as it is in this stub, unlike the framework, which
        /// weighs the cargo aboard against the vehicle's cargo capacity and fills disableReason
        /// when the vehicle is too heavy to launch.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanLaunchWithCargoCapacity(ref string disableReason) => true;

        /// <summary>
        /// Only sets inFlight in this stub, unlike the framework, which runs the launch protocol
        /// and sends the vehicle off toward the target.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Launch(TargetData<GlobalTargetInfo> targetData, IArrivalAction arrivalAction) { inFlight = true; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private TargetValidation CanTarget(GlobalTargetInfo target) => target.IsValid ? TargetValidation.Success : TargetValidation.Failed;
    }

    public class VehicleIgnitionController
    {
        private readonly VehiclePawn vehicle;
        private bool drafted;
        public VehicleIgnitionController(VehiclePawn vehicle) { this.vehicle = vehicle; }
        public bool Drafted
        {
            get => drafted;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => drafted = value;
        }
        public void ExposeData() => Scribe_Values.Look(ref drafted, "drafted");
    }

    [Flags] public enum HandlingTypeFlags { None = 0, Movement = 1, Turret = 2 }
    public static class HandlingType { public const HandlingTypeFlags None = HandlingTypeFlags.None, Movement = HandlingTypeFlags.Movement, Turret = HandlingTypeFlags.Turret; }
    [Flags] public enum MovementPermissions { None = 0, Land = 1, Water = 2, Flight = 4 }

    public class VehicleRole
    {
        public string key;
        public HandlingTypeFlags HandlingTypes;
        public int Slots = 1;
        public int SlotsToOperate;
        public List<string> TurretIds = new List<string>();
    }

    public class VehicleRoleHandler : IExposable
    {
        public VehicleRole role = new VehicleRole();
        public ThingOwner thingOwner;
        public VehicleRoleHandler() { thingOwner = new ThingOwner { owner = this }; }
        public VehicleRoleHandler(VehicleRole role) : this() { this.role = role; }

        /// <summary>Saves the role's key and the pawns in it; the owner finds the role again by key.</summary>
        public void ExposeData()
        {
            string key = role?.key;
            Scribe_Values.Look(ref key, "role");
            List<Thing> pawns = thingOwner.ToList();
            Scribe_Collections.Look(ref pawns, "pawns", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                role = new VehicleRole { key = key };
                foreach (Thing pawn in pawns ?? new List<Thing>()) { thingOwner.Add(pawn); pawn.holdingOwner = thingOwner; }
            }
        }
        public bool AreSlotsAvailable => thingOwner.Count < role.Slots;
        public bool RoleFulfilled => thingOwner.Count >= role.SlotsToOperate;
        public bool CanOperateRole(Pawn pawn) => pawn != null && !pawn.Dead && !pawn.Downed;
    }

    public class VehicleStatDef : Def { public float defaultBaseValue; }
    [DefOf] public static class VehicleStatDefOf { public static VehicleStatDef CargoCapacity; }

    public class VehicleEventDef : Def { }
    [DefOf] public static class VehicleEventDefOf { public static VehicleEventDef IgnitionOn, AerialVehicleLaunch, AerialVehicleLanding, AerialVehicleLeftMap; }
    public class VehicleSustainerEventEntry<T> where T : Def { public T start; public T stop; public SoundDef value; }

    public class EventTrigger
    {
        public List<Action> actions = new List<Action>();
        public void ExecuteEvents() { foreach (Action action in actions) action(); }
    }
    public class EventManager<T> where T : Def
    {
        private readonly Dictionary<T, EventTrigger> events = new Dictionary<T, EventTrigger>();
        public EventTrigger this[T key] => key == null ? new EventTrigger() : events.TryGetValue(key, out EventTrigger t) ? t : events[key] = new EventTrigger();
    }

    public class VehiclePather
    {
        public bool Moving;
        public void StopDead() => Moving = false;
    }

    public class CompFueledTravel : VehicleComp
    {
        public float Fuel;
        public float FuelCapacity => (props as CompProperties_FueledTravel)?.fuelCapacity ?? 100f;
        public bool EmptyTank => Fuel <= 0f;
        public void ConsumeFuel(float amount) => Fuel = Math.Max(0f, Fuel - amount);
        public void Refuel(float amount) => Fuel = Math.Min(FuelCapacity, Fuel + amount);
        public override void PostExposeData() => Scribe_Values.Look(ref Fuel, "fuel");
    }

    public class CompProperties_VehicleTurrets : VehicleCompProperties
    {
        public List<VehicleTurret> turrets = new List<VehicleTurret>();
        public CompProperties_VehicleTurrets() { compClass = typeof(CompVehicleTurrets); }
    }

    /// <summary>
    /// Makes the vehicle's turrets from the def's entries, each of its entry's own type; ticks them
    /// with the vehicle and fires the bursts they queue, one shot each ticksBetweenShots.
    /// </summary>
    public class CompVehicleTurrets : VehicleComp
    {
        private class Burst { public VehicleTurret turret; public int shotsLeft; public int ticksUntilShot; }

        public List<VehicleTurret> Turrets = new List<VehicleTurret>();
        public bool Deploying;
        private readonly List<Burst> queue = new List<Burst>();

        private CompProperties_VehicleTurrets Props => (CompProperties_VehicleTurrets)props;

        public override void Initialize(CompProperties props)
        {
            base.Initialize(props);
            Turrets = Props.turrets.Select(reference => (VehicleTurret)Activator.CreateInstance(reference.GetType(), Vehicle, reference)).ToList();
        }

        public override void PostSpawnSetup(bool respawningAfterLoad)
        {
            foreach (VehicleTurret turret in Turrets) turret.PostSpawnSetup(respawningAfterLoad);
        }

        public bool IsQueued(VehicleTurret turret) => queue.Any(burst => burst.turret == turret);
        public void QueueBurst(VehicleTurret turret) => queue.Add(new Burst { turret = turret, shotsLeft = turret.CurrentFireMode.shotsPerBurst });

        public override void CompTick()
        {
            foreach (VehicleTurret turret in Turrets) turret.Tick();
            foreach (Burst burst in queue.ToList())
            {
                if (burst.ticksUntilShot-- > 0) continue;
                burst.turret.FireTurret();
                burst.ticksUntilShot = burst.turret.CurrentFireMode.ticksBetweenShots;
                if (--burst.shotsLeft <= 0 || !burst.turret.targetInfo.IsValid) queue.Remove(burst);
            }
        }

        /// <summary>The turrets are saved whole; after loading each finds its def entry again by key.</summary>
        public override void PostExposeData()
        {
            Scribe_Collections.Look(ref Turrets, "turrets", LookMode.Deep);
            if (Scribe.mode != LoadSaveMode.PostLoadInit) return;
            foreach (VehicleTurret turret in Turrets)
            {
                turret.vehicle = Vehicle;
                turret.reference = Props.turrets.FirstOrDefault(reference => reference.key == turret.key);
                turret.PostPostLoadInit();
            }
        }
    }

    public class VehicleDrawTracker { public Turret_RecoilTracker recoilTracker = new Turret_RecoilTracker(); }

    public class Graphic_Rgb : Graphic
    {
        public Material MatAtFull(Rot8 rot) => MatSingle;
    }
    public class Graphic_Vehicle : Graphic_Rgb
    {
        public bool EastRotated, SouthRotated, WestFlipped, EastDiagonalRotated, WestDiagonalRotated;
    }

    public class VehicleReservationManager : MapComponent
    {
        public VehicleReservationManager(Map map) : base(map) { }
        public void ClearReservedFor(VehiclePawn vehicle) { }
        public void RemoveAllListerFor(VehiclePawn vehicle) { }
    }
    public class VehiclePositionManager : MapComponent
    {
        public VehiclePositionManager(Map map) : base(map) { }
        public void ReleaseClaimed(VehiclePawn vehicle) { }
    }

    public class Command_ActionPawnDrawer : Command_Action { }

    public enum TurretType { Static, Rotatable }

    public class TurretCooldownProperties { public float heatPerShot; }
    public class FireMode
    {
        public float forcedMissRadius;
        public bool canMiss = true;
        public int shotsPerBurst = 1;
        public int ticksBetweenShots = 10;
        public int ticksBetweenBursts = 60;
    }

    public class AnimationProperties
    {
        public ThingDef moteDef;
        public Vector3 offset;
        public Color color = Color.white;
        public float rotationRate;
        public float scale = 1f;
        public FloatRange exactRotation, angleThrown, speedThrown, growthRate, deceleration;
        public float fixedAcceleration;
        public int cycles = 1;
        public int animationType;
    }

    public class VehicleTurretDef : Def
    {
        public TurretType turretType = TurretType.Rotatable;
        public float maxRange = -1f;
        public float minRange;
        public float projectileOffset;
        public float projectileSpeed = -1f;
        public Def attachProjectileFlag;
        public float rotationSpeed = 1f;
        public SoundDef shotSound;
        public ThingDef projectile;
        public List<ThingDef> ammunition;
        public TurretCooldownProperties cooldown = new TurretCooldownProperties();
        public List<AnimationProperties> motes;
        public List<FireMode> fireModes = new List<FireMode> { new FireMode() };
        public GraphicDataRGB graphicData;
    }

    public class VehicleTurretRender
    {
        public Vector2 north, east, south, west;
        public Vector2 OffsetFor(Rot8 rot) => ((Rot4)rot).AsInt switch { 0 => north, 1 => east, 2 => south, _ => west };
    }

    public class VehicleTurretEventDef : Def { }
    [DefOf] public static class VehicleTurretEventDefOf { public static VehicleTurretEventDef ShotFired; }

    public class CompTurretProjectileProperties : ThingComp
    {
        public float speed;
        public Def hitflags;
        public CompTurretProjectileProperties(Thing parent) { this.parent = parent as ThingWithComps; }
    }

    /// <summary>Plain hit chances for a turret shot: aim falls off with distance over the turret's range.</summary>
    public struct TurretShotReport
    {
        public float AimOnTargetChance;
        public float AimOnTargetChanceWithSize;
        public float PassCoverChance;
        private Thing cover;
        public static TurretShotReport HitReportFor(Thing caster, VehicleTurret turret, LocalTargetInfo target)
        {
            float range = turret.MaxRange > 0f && turret.MaxRange < 9999f ? turret.MaxRange : 100f;
            float distance = (target.Cell - caster.Position).LengthHorizontal;
            float aim = Mathf.Clamp01(1f - distance / (range * 2f));
            return new TurretShotReport { AimOnTargetChance = aim, AimOnTargetChanceWithSize = aim, PassCoverChance = 1f };
        }
        public Thing GetRandomCoverToMissInto() => cover;
    }

    public static class TurretTargeter
    {
        public static VehicleTurret Turret;
    }

    public static class TargetingHelper
    {
        /// <summary>The nearest hostile within the turret's range, searched for from its vehicle.</summary>
        public static bool TryGetTarget(VehicleTurret turret, ref LocalTargetInfo target)
        {
            IAttackTarget found = AttackTargetFinder.BestAttackTarget(turret.vehicle, TargetScanFlags.NeedThreat, null, turret.MinRange, turret.MaxRange);
            target = found != null ? new LocalTargetInfo(found.Thing) : LocalTargetInfo.Invalid;
            return target.IsValid;
        }
    }

    public class VehicleModSettings { public DebugSettingsVehicles debug = new DebugSettingsVehicles(); }
    public class DebugSettingsVehicles { public bool debugShootAnyTurret; }
    public static class VehicleMod { public static VehicleModSettings settings = new VehicleModSettings(); }

    public static class VehicleGhostUtility
    {
        public static readonly Color whiteGhostColor = new Color(1f, 1f, 1f, 0.5f);
    }

    public class VehicleTurret : IExposable
    {
        public VehiclePawn vehicle;
        public LocalTargetInfo targetInfo = LocalTargetInfo.Invalid;
        public int shellCount;
        private SmashTools.Rendering.Transform transform = new SmashTools.Rendering.Transform();
        public VehicleTurretDef def;
        public VehicleTurret reference;
        public VehicleTurret attachedTo;
        public string key;
        public string groupKey;
        public Vector2 angleRestricted;
        public float restrictedTheta;
        public float defaultAngleRotated;
        public float DrawLayerOffset;
        public bool AutoTarget = true;
        public bool IsManned;
        public ThingDef loadedAmmo;
        public Turret_RecoilTracker recoilTracker;
        public VehicleTurretRender renderProperties = new VehicleTurretRender();
        public List<TurretDrawData> TurretGraphics;
        public int ticksSinceLastShot;
        public float currentHeatRate;
        public int currentFireMode;
        public EventManager<VehicleTurretEventDef> EventRegistry = new EventManager<VehicleTurretEventDef>();
        public static Func<VehicleTurret, Projectile> LaunchProjectileCE;
        protected float rotationTargeted;
        protected bool ticking;
        private int ticksUntilNextBurst;

        public float TurretRotation { get => transform.rotation; set => transform.rotation = value.ClampAngle(); }
        public float TurretRotationTargeted { get => rotationTargeted; set => rotationTargeted = value.ClampAngle(); }
        public FireMode CurrentFireMode => def.fireModes[currentFireMode];
        public float MinRange => def?.minRange ?? 0f;
        public float MaxRange => def == null || def.maxRange < 0f ? 9999f : def.maxRange;
        public ThingDef ProjectileDef => loadedAmmo?.projectile != null ? loadedAmmo : def?.projectile;
        public GraphicDataRGB GraphicData => def?.graphicData;
        public Graphic_Turret Graphic => GraphicData?.Graphic as Graphic_Turret;
        public Material Material => Graphic?.MatAt(Rot4.North);
        public bool NoGraphic => GraphicData == null;
        public bool ShouldDraw => true;
        public bool IsTargetable => def?.turretType == TurretType.Rotatable;
        public bool GizmoHighlighted => false;
        public bool ComponentDisabled => false;
        public bool CanOverheat => def?.cooldown != null && def.cooldown.heatPerShot > 0f;
        public bool RotationAligned => Mathf.Abs(Mathf.DeltaAngle(TurretRotation, TurretRotationTargeted)) < 0.1f;
        public Vector3 TurretLocation => vehicle.DrawPos + DrawPosition(vehicle.FullRotation);
        public Vector3 DrawPosition(Rot8 rot)
        {
            Vector2 offset = renderProperties.OffsetFor(rot);
            return new Vector3(offset.x, 0f, offset.y);
        }
        public bool InRange(LocalTargetInfo target)
        {
            float distance = (target.CenterVector3 - TurretLocation).MagnitudeHorizontal();
            return distance >= MinRange && distance <= MaxRange;
        }
        public void StartTicking() => ticking = true;
        public void ConsumeChamberedShot() { if (shellCount > 0) shellCount--; }
        public bool TryFindShootLineFromTo(IntVec3 root, LocalTargetInfo target, out ShootLine resultingLine)
        {
            resultingLine = new ShootLine(root, target.Cell);
            return GenSight.LineOfSight(root, target.Cell, vehicle.Map);
        }
        /// <summary>
        /// Draws nothing in this stub, unlike the framework, which draws the turret's firing arc
        /// and its minimum and maximum range lines.
        /// </summary>
        public static void DrawAngleLines(Vector3 location, Vector2 angleRange, float minRange, float maxRange, float theta, float additionalAngle = 0f) { }

        public VehicleTurret() { }
        public VehicleTurret(VehiclePawn vehicle) { this.vehicle = vehicle; }
        public VehicleTurret(VehiclePawn vehicle, VehicleTurret reference)
        {
            this.vehicle = vehicle;
            this.reference = reference;
            CopySettingsFromReference();
        }

        private void CopySettingsFromReference()
        {
            if (reference == null) return;
            def = reference.def;
            key = reference.key;
            groupKey = reference.groupKey;
            angleRestricted = reference.angleRestricted;
            restrictedTheta = reference.restrictedTheta;
            defaultAngleRotated = reference.defaultAngleRotated;
            DrawLayerOffset = reference.DrawLayerOffset;
            AutoTarget = reference.AutoTarget;
            renderProperties = reference.renderProperties;
        }

        protected virtual bool TurretTargetValid => targetInfo.IsValid;

        /// <summary>
        /// Finds a target when it has none and auto-targets, turns toward the target, and once
        /// aimed, in range, loaded and past the last burst's cooldown, queues a burst.
        /// </summary>
        public virtual bool Tick()
        {
            if (ticksUntilNextBurst > 0) ticksUntilNextBurst--;
            LocalTargetInfo found = LocalTargetInfo.Invalid;
            if (AutoTarget && !targetInfo.IsValid && TargetingHelper.TryGetTarget(this, ref found)) SetTarget(found);
            if (targetInfo.IsValid) TurretRotationTargeted = (targetInfo.CenterVector3 - TurretLocation).AngleFlat();
            bool rotating = TurretRotationTick();
            if (TurretTargetValid && RotationAligned && InRange(targetInfo) && ticksUntilNextBurst <= 0
                && (def.ammunition == null || shellCount > 0) && !vehicle.CompVehicleTurrets.IsQueued(this))
                PushTurretToQueue();
            return rotating || targetInfo.IsValid;
        }

        /// <summary>Turns by at most the def's rotation speed toward TurretRotationTargeted.</summary>
        protected virtual bool TurretRotationTick()
        {
            if (RotationAligned) return false;
            float delta = Mathf.DeltaAngle(TurretRotation, TurretRotationTargeted);
            TurretRotation = Mathf.Abs(delta) <= def.rotationSpeed ? TurretRotationTargeted : TurretRotation + def.rotationSpeed * Mathf.Sign(delta);
            return true;
        }
        public virtual void SetTarget(LocalTargetInfo target) { targetInfo = target; }
        public virtual void PostSpawnSetup(bool respawningAfterLoad) { }
        public virtual void ResolveGraphics(PatternData patternData, bool forceRegen = false) { }
        public virtual void Reload(ThingDef ammoDef, bool ignoreTimer) { }
        public virtual bool AutoReload() => false;
        public virtual void PushTurretToQueue()
        {
            vehicle.CompVehicleTurrets.QueueBurst(this);
            ticksUntilNextBurst = CurrentFireMode.ticksBetweenBursts;
        }

        /// <summary>One projectile from the turret's location at the target.</summary>
        public virtual void FireTurret()
        {
            if (!vehicle.Spawned || !TurretTargetValid) return;
            var projectile = (Projectile)GenSpawn.Spawn(ProjectileDef, vehicle.Position, vehicle.Map);
            projectile.Launch(vehicle, TurretLocation, targetInfo, targetInfo, ProjectileHitFlags.IntendedTarget, false, vehicle);
            if (def.ammunition != null) ConsumeChamberedShot();
            PostTurretFire();
        }

        public virtual void PostTurretFire() { }

        /// <summary>In the Draw phase, draws the turret's own quad and its sub-graphics as its pre-render results give them.</summary>
        public virtual void DynamicDrawPhaseAt(DrawPhase phase, in TransformData transformData, bool forceDraw = false)
        {
            if (phase != DrawPhase.Draw) return;
            float parentRotation = attachedTo?.TurretRotation ?? transformData.rotation;
            var results = new List<PreRenderResults> { ParallelPreRenderResults(transformData, TurretRotation, parentRotation, forceDraw) };
            AddSubGraphicParallelPreRenderResults(transformData, results, TurretRotation, parentRotation);
            foreach (PreRenderResults result in results)
                if (result.valid && result.draw) Graphics.DrawMesh(result.mesh, result.position, result.quaternion, result.material, 0);
        }
        public virtual void RecacheMannedStatus() { }
        protected virtual PreRenderResults ParallelPreRenderResults(in TransformData transformData, float rotation, float parentRotation, bool forceDraw = false) => default;
        protected virtual void AddSubGraphicParallelPreRenderResults(in TransformData transformData, List<PreRenderResults> outList, float rotation, float parentRotation) { }
        public virtual void ExposeData()
        {
            Scribe_Values.Look(ref key, "key");
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref transform.rotation, "rotation");
            Scribe_Values.Look(ref rotationTargeted, "rotationTargeted");
            Scribe_Values.Look(ref shellCount, "shellCount");
        }

        public virtual void PostPostLoadInit() => CopySettingsFromReference();
        protected virtual void DrawTargeter() { }
    }

    public class RecoilProperties
    {
        public float distanceTotal;
        public float distancePerTick;
        public float speedMultiplierPostRecoil = 1f;
    }

    /// <summary>Pushes a turret back along an angle by distanceTotal, then returns it over the following ticks.</summary>
    public class Turret_RecoilTracker
    {
        private readonly RecoilProperties recoil;
        private bool recovering;
        public float Recoil { get; private set; }
        public float Angle { get; private set; }
        public Turret_RecoilTracker() : this(new RecoilProperties()) { }
        public Turret_RecoilTracker(RecoilProperties recoil) { this.recoil = recoil; }
        public void Notify_TurretRecoil(float angle) { Angle = angle; recovering = false; Recoil = recoil.distanceTotal; }
        public void Notify_TurretRecoil(VehicleTurret turret, float angle) => Notify_TurretRecoil(angle);
        public bool RecoilTick()
        {
            if (Recoil <= 0f) return false;
            Recoil = Math.Max(0f, Recoil - recoil.distancePerTick * (recovering ? recoil.speedMultiplierPostRecoil : 1f));
            recovering = true;
            return true;
        }
    }

    public class Graphic_Turret : Graphic_Rgb
    {
        /// <summary>
        /// Every rotation gives the plain white texture and no mask in this stub, unlike the
        /// framework, which gives the turret's loaded texture and mask for that rotation.
        /// </summary>
        public Texture2D TexAt(Rot8 rot) => BaseContent.WhiteTex;
        public Texture2D MaskAt(Rot8 rot) => null;
    }

    public class GraphicDataRGB : GraphicData
    {
        public ShaderTypeDef shaderType;
        private Graphic_Turret graphic;
        public Graphic Graphic => graphic ??= new Graphic_Turret { data = this, drawSize = drawSize, path = texPath, color = color };
        public void CopyFrom(GraphicDataRGB other)
        {
            texPath = other.texPath; drawSize = other.drawSize; drawOffset = other.drawOffset; graphicClass = other.graphicClass; color = other.color; shaderType = other.shaderType;
            graphic = null;
        }
        public void CopyDrawData(GraphicDataRGB other) { drawSize = other.drawSize; drawOffset = other.drawOffset; }
        public void Init(IMaterialCacheTarget target) => graphic = null;
    }

    public class PatternData { public PatternDef patternDef; }
    public class PatternDef : Def { }
    [DefOf] public static class PatternDefOf { public static PatternDef Default; }

    public static class RGBMaterialPool
    {
        /// <summary>
        /// Both methods do nothing in this stub, unlike the framework, which builds and caches the
        /// pattern-tinted materials for the target.
        /// </summary>
        public static void CacheMaterialsFor(IMaterialCacheTarget target, PatternDef patternDef) { }
        public static void SetProperties(IMaterialCacheTarget target, GraphicDataRGB data, Func<Rot8, Texture2D> tex, Func<Rot8, Texture2D> mask) { }
    }

    /// <summary>
    /// Picks a landing cell on a map for a vehicle: keeps the vehicle, the action to call with the
    /// cell and rotation, the map and a validator until the targeting stops.
    /// </summary>
    public class LandingTargeter : SmashTools.BaseTargeter
    {
        public enum PositionState { Valid, Invalid, Occupied, Restricted }

        public static LandingTargeter Instance = new LandingTargeter();

        private Action<LocalTargetInfo, Rot4> action;
        private Func<LocalTargetInfo, bool> targetValidator;
        private Map map;
        private Rot4 landingRotation;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BeginTargeting(VehiclePawn vehicle, Action<LocalTargetInfo, Rot4> action)
        {
            this.vehicle = vehicle;
            this.action = action;
            map = Find.CurrentMap;
            targetValidator = null;
            landingRotation = Rot4.North;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BeginTargetingAndFocusMap(VehiclePawn vehicle, Map map, Action<LocalTargetInfo, Rot4> action, Func<LocalTargetInfo, bool> targetValidator = null,
            Action actionWhenFinished = null, Texture2D mouseAttachment = null, bool allowRotating = false, bool forcedTargeting = false)
        {
            Current.Game.CurrentMap = map;
            BeginTargeting(vehicle, action);
            this.targetValidator = targetValidator;
        }

        public static Color GhostDrawerColor(PositionState state) => state switch
        {
            PositionState.Valid => Color.white,
            PositionState.Occupied => new Color(1f, 0.5f, 0f),
            _ => new Color(1f, 0f, 0f),
        };

        /// <summary>The stand-in keeps no restriction cache; the host calls this to clear it.</summary>
        private static void ResetRestrictionCache() { }

        private void TryCancelTargeter() => StopTargeting();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void StopTargeting()
        {
            vehicle = null;
            action = null;
            targetValidator = null;
            map = null;
        }

        /// <summary>
        /// Ignores all input in this stub, unlike the framework, which reads clicks to confirm or
        /// cancel the landing cell and, where allowed, to rotate the vehicle.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ProcessInputEvents() { }

        /// <summary>
        /// Does nothing each frame in this stub, unlike the framework, which draws the vehicle's
        /// landing ghost at the mouse cell.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void TargeterUpdate() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void TargeterOnGUI() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public PositionState GetPosState(LocalTargetInfo localTargetInfo, bool disregardRestriction = false)
        {
            if (map == null || !localTargetInfo.Cell.InBounds(map)) return PositionState.Invalid;
            if (!disregardRestriction && targetValidator != null && !targetValidator(localTargetInfo)) return PositionState.Restricted;
            return PositionState.Valid;
        }
    }

    public class LaunchProtocol
    {
        public enum LaunchType { Ceremonial, Instant }
        public Map map;
        public IntVec3 position;
        public Rot4 rotation;
        public LaunchType? ordered;
        public bool CanLaunchNow = true;
        public string FailLaunchMessage;
        public void Prepare(Map map, IntVec3 position, Rot4 rotation) { this.map = map; this.position = position; this.rotation = rotation; }
        public void OrderProtocol(LaunchType launchType) => ordered = launchType;

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void StartTargetingLocalMap(VehiclePawn vehicle, TargetData<GlobalTargetInfo> targetData, MapParent mapParent, LocalTargetInfo landingCell, Rot4 rot) { }
    }

    public class VehicleWorkGiver : WorkGiver_Scanner
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override Job JobOnThing(Pawn pawn, Thing t, bool forced = false) => null;
    }

    public class JobDriver_RepairVehicle : JobDriver
    {
        public override bool TryMakePreToilReservations(bool errorOnFailed) => true;
        /// <summary>
        /// Yields no toils in this stub, so the job ends at once, unlike the framework, which has
        /// the pawn go to the vehicle and repair it over time.
        /// </summary>
        protected override IEnumerable<Toil> MakeNewToils() { yield break; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void WorkComplete(Pawn actor) { }
    }

    public class FloatMenuOptionProvider_OrderVehicle
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual bool SelectedVehicleValid(VehiclePawn vehicle) => true;
    }

    public class AerialVehicleArrivalModeWorker_EdgeDrop
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void VehicleArrived(VehiclePawn vehicle, Map map) { }
    }

    public class AerialVehicleArrivalModeWorker_TargetedDrop
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void VehicleArrived(VehiclePawn vehicle, Map map) { }
    }

    /// <summary>The framework's placement rule for a vehicle being set down on a map.</summary>
    public static class Patch_Construction
    {
        /// <summary>
        /// Only checks that the vehicle's rectangle lies inside the map in this stub, unlike the
        /// framework, which also needs every cell under the vehicle to be standable for it and free
        /// of other vehicles.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CanPlaceVehicle(VehiclePawn vehicle, Map map, ref Rot4 rot, ref IntVec3 loc)
            => vehicle.VehicleRect(loc, rot).InBounds(map);
    }

    public static class GenGridVehicles
    {
        /// <summary>
        /// Only a bounds check in this stub, unlike the framework, which also asks the vehicle's
        /// own pathing grid whether it can stand on the cell.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Standable(this IntVec3 cell, VehicleDef vehicleDef, Map map) => cell.InBounds(map);
    }

    public class VehicleProperties { public List<VehicleRole> roles = new List<VehicleRole>(); }

    public class VehicleDef : ThingDef
    {
        public VehicleProperties properties = new VehicleProperties();
        public List<VehicleSustainerEventEntry<VehicleEventDef>> soundSustainersOnEvent;
    }

    public class MoteCannonPlume : MoteThrown
    {
        public int cyclesLeft;
        public int animationType;
    }

    public static class Ext_Pawn
    {
        public static bool InVehicle(this Pawn pawn) => pawn?.holdingOwner?.owner is VehicleRoleHandler;
    }

    public static class Ext_Thing
    {
        /// <summary>
        /// Always false and moves nothing in this stub, unlike the framework, which puts the thing
        /// into the vehicle's inventory.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TransferToVehicle(this Thing thing, VehiclePawn vehicle) => false;
    }
}

namespace Vehicles.World
{
    public interface IArrivalAction { }
    public class ArrivalAction_LoadMap : IArrivalAction, IExposable
    {
        public VehiclePawn vehicle;
        public MapParent mapParent;
        public ArrivalAction_LoadMap() { }
        public ArrivalAction_LoadMap(VehiclePawn vehicle, MapParent mapParent) { this.vehicle = vehicle; this.mapParent = mapParent; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool Arrived(GlobalTargetInfo target) => true;

        public virtual void ExposeData() { }
    }

    public class ArrivalAction_LandToCell : ArrivalAction_LoadMap
    {
        public IntVec3 landingCell;
        public Rot4 landingRot;
        public ArrivalAction_LandToCell() { }
        public ArrivalAction_LandToCell(VehiclePawn vehicle, MapParent mapParent, IntVec3 landingCell, Rot4 landingRot) : base(vehicle, mapParent)
        {
            this.landingCell = landingCell;
            this.landingRot = landingRot;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool Arrived(GlobalTargetInfo target) => true;
    }
    public class AerialVehicleInFlight : WorldObject
    {
        public VehiclePawn vehicle;
        public List<FlightNode> flightPath = new List<FlightNode>();
        public IArrivalAction arrivalAction;
        public VehiclePawn Vehicle => vehicle;

        public static AerialVehicleInFlight Create(VehiclePawn vehicle, PlanetTile tile)
        {
            var aerialVehicle = new AerialVehicleInFlight { vehicle = vehicle, Tile = tile };
            vehicle.aerialVehicle = aerialVehicle;
            Find.World?.GetComponent<VehicleWorldObjectsHolder>()?.AerialVehicles.Add(aerialVehicle);
            return aerialVehicle;
        }

        public void OrderFlyToTiles(List<FlightNode> flightPath, IArrivalAction arrivalAction)
        {
            this.flightPath = flightPath;
            this.arrivalAction = arrivalAction;
        }

        public void ClearAndDestroy()
        {
            Find.World?.GetComponent<VehicleWorldObjectsHolder>()?.AerialVehicles.Remove(this);
            if (vehicle?.aerialVehicle == this) vehicle.aerialVehicle = null;
        }

        /// <summary>Caravans are not modelled by the stand-in: the flight just ends.</summary>
        public void SwitchToCaravan() => ClearAndDestroy();
    }

    public struct FlightNode
    {
        public GlobalTargetInfo target;
        public FlightNode(GlobalTargetInfo target) { this.target = target; }
        public PlanetTile Tile => target.Tile;
    }

    public class VehicleWorldObjectsHolder : WorldComponent
    {
        public List<AerialVehicleInFlight> AerialVehicles = new List<AerialVehicleInFlight>();
        public VehicleWorldObjectsHolder(RimWorld.Planet.World world) : base(world) { }
    }

    public static class AerialVehicleLaunchHelper
    {
        public static AerialVehicleInFlight GetOrMakeAerialVehicle(VehiclePawn vehicle)
            => vehicle.GetAerialVehicle() ?? AerialVehicleInFlight.Create(vehicle, vehicle.Map?.Tile ?? PlanetTile.Invalid);
    }
}

namespace Vehicles.Rendering
{
    public class TurretDrawData
    {
        public GraphicDataRGB graphicData;
        public Graphic_Turret graphic;
    }

    public struct PreRenderResults
    {
        public bool valid;
        public bool draw;
        public Vector3 position;
        public Quaternion quaternion;
        public Mesh mesh;
        public Material material;
    }
}

// Stand-in for the vehicle framework's Vehicles namespaces (Vehicles, Vehicles.World, Vehicles.Rendering):
// not the framework. Only the types and members the mod calls.
using System;
using System.Collections.Generic;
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

        public virtual DamageWorker.DamageResult TakeDamage(DamageInfo dinfo, IntVec2 cell) => new DamageWorker.DamageResult();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TryTakeDamage(DamageInfo dinfo, IntVec3 cell) => TakeDamage(dinfo, new IntVec2(cell.x - Position.x, cell.z - Position.z));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PromptToBoardVehicle(Pawn pawn, VehicleRoleHandler handler = null) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool BoardPawn(Pawn pawn) => TryAddPawn(pawn);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryAddPawn(Pawn pawn) => TryAddPawn(pawn, null);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryAddPawn(Pawn pawn, VehicleRoleHandler handler) => false;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int AddOrTransfer(Thing thing, int count) => 0;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DisembarkPawn(Pawn pawn) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DisembarkAll() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DisembarkAllFromInventory() { }
    }

    public class VehicleComp
    {
        public VehiclePawn Vehicle;
        public virtual AcceptanceReport CanMove(FloatMenuContext context) => true;
    }

    public class VehicleCompProperties : CompProperties { }

    public class CompVehicleLauncher : VehicleComp
    {
        public bool inFlight;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanLaunchWithCargoCapacity(ref string disableReason) => true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Launch(TargetData<GlobalTargetInfo> targetData, IArrivalAction arrivalAction) { inFlight = true; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private TargetValidation CanTarget(GlobalTargetInfo target) => default;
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
    }

    public class VehicleRoleHandler { }

    public class VehicleTurret : IExposable
    {
        public VehiclePawn vehicle;
        public LocalTargetInfo targetInfo = LocalTargetInfo.Invalid;
        public int shellCount;
        private SmashTools.Rendering.Transform transform;

        public VehicleTurret() { }
        public VehicleTurret(VehiclePawn vehicle) { this.vehicle = vehicle; }
        public VehicleTurret(VehiclePawn vehicle, VehicleTurret reference) { this.vehicle = vehicle; }

        protected virtual bool TurretTargetValid => targetInfo.IsValid;
        public virtual bool Tick() => TurretRotationTick();
        protected virtual bool TurretRotationTick() => false;
        public virtual void SetTarget(LocalTargetInfo target) { targetInfo = target; }
        public virtual void PostSpawnSetup(bool respawningAfterLoad) { }
        public virtual void ResolveGraphics(PatternData patternData, bool forceRegen = false) { }
        public virtual void Reload(ThingDef ammoDef, bool ignoreTimer) { }
        public virtual bool AutoReload() => false;
        public virtual void PushTurretToQueue() { }
        public virtual void FireTurret() { }
        public virtual void PostTurretFire() { }
        public virtual void DynamicDrawPhaseAt(DrawPhase phase, in TransformData transformData, bool forceDraw = false) { }
        public virtual void RecacheMannedStatus() { }
        protected virtual PreRenderResults ParallelPreRenderResults(in TransformData transformData, float rotation, float parentRotation, bool forceDraw = false) => default;
        protected virtual void AddSubGraphicParallelPreRenderResults(in TransformData transformData, List<PreRenderResults> outList, float rotation, float parentRotation) { }
        public virtual void ExposeData() { }
        public virtual void PostPostLoadInit() { }
        protected virtual void DrawTargeter() { }
    }

    public class Turret_RecoilTracker { }
    public class RecoilProperties { }
    public class Graphic_Turret { }
    public class GraphicDataRGB { }
    public class PatternData { }
    public class PatternDef : Def { }

    public class LandingTargeter : SmashTools.BaseTargeter
    {
        public enum PositionState { Valid, Invalid, Occupied, Restricted }

        public static LandingTargeter Instance = new LandingTargeter();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BeginTargeting(VehiclePawn vehicle, Action<LocalTargetInfo, Rot4> action) { this.vehicle = vehicle; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void StopTargeting() { vehicle = null; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ProcessInputEvents() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void TargeterUpdate() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void TargeterOnGUI() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public PositionState GetPosState(LocalTargetInfo localTargetInfo, bool disregardRestriction = false) => PositionState.Valid;
    }

    public class LaunchProtocol
    {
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

    public static class GenGridVehicles
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Standable(this IntVec3 cell, VehicleDef vehicleDef, Map map) => cell.InBounds(map);
    }

    public class VehicleDef : ThingDef { }

    public static class Ext_Thing
    {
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
    public class AerialVehicleInFlight : WorldObject { }
    public struct FlightNode { }
}

namespace Vehicles.Rendering
{
    public struct TurretDrawData { }
    public struct PreRenderResults { }
}

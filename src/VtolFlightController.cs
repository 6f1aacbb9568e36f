/*
 * Flies a VTOL vehicle pawn on the local map, advancing it one game tick at a time through
 * grounded, taking-off, flying, landing and map-departing states. Tick runs a fixed sequence each
 * tick. It first advances the takeoff and landing timers, then checks any auto-land job and
 * updates the draw transform and engine sound. Only while Flying or DepartingMap does it draw fuel
 * and integrate movement, and it finishes with the cosmetic wobble. Movement reads the target,
 * velocity and facing stored on the vehicle and writes them back, and the hover-facing logic
 * chooses each tick whether the nose follows the travel direction or a fixed angle taken from
 * turret targets, combat targets, a requested arrival facing or a short micro-move.
 * BeginDepartingMap stores a world flight path that takeoff and movement carry to the map edge,
 * where TryCompleteMapDeparture despawns the pawn and hands the path to world flight.
 * EnterMapFlying does the reverse and finishes with an auto-land job.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using RimWorld;
using RimWorld.Planet;
using SmashTools;
using SmashTools.Targeting;
using Vehicles;
using Vehicles.World;
using Verse;
using Verse.AI;
using Verse.Sound;

namespace VTOLVehicle
{
    /// <summary>
    /// Holds only controller-side state for one vehicle. Position, target, velocity, facing and
    /// flight state live on the vehicle itself and are read and written here each tick.
    /// </summary>
    public class VtolFlightController
    {
        /// <summary>
        /// Degrees by which the heading may differ from the auto-land job's landing facing before
        /// the touchdown sequence is allowed to start.
        /// </summary>
        private const float AutoLandFacingTolerance = 1.5f;
        /// <summary>
        /// The auto-land job stores its landing facing in Job.count as tenths of a degree. For
        /// example, a count of 1805 reads back as 180.5 degrees, and 3650 wraps to 5 degrees.
        /// </summary>
        private const float JobAnglePrecision = 10;
        private const int AutoLandDebugLogIntervalTicks = 60;

        private readonly VtolVehiclePawn vehicle;
        /// <summary>
        /// Counts ticks spent in the current TakingOff or Landing phase. It is reset to zero at
        /// every phase start and end, and DrawProgress reads it.
        /// </summary>
        private int stateTicks;
        /// <summary>
        /// Positional wobble: the offset currently drawn, the random point it drifts toward, the
        /// SmoothDamp velocity state, and the game tick at which a new random point is picked.
        /// </summary>
        private Vector3 visualJitterOffset;
        private Vector3 visualJitterTarget;
        private Vector3 visualJitterVelocity;
        private int nextVisualJitterTargetTick;
        /// <summary>
        /// Rotational wobble in degrees, with the same layout as the positional wobble fields
        /// above.
        /// </summary>
        private float visualAngleJitterOffset;
        private float visualAngleJitterTarget;
        private float visualAngleJitterVelocity;
        private int nextVisualAngleJitterTargetTick;
        /// <summary>
        /// Speed cap that ramps toward the per-tick maximum instead of jumping to it. A value of
        /// zero or less is treated as unset and is replaced by the configured moveSpeed on first
        /// read.
        /// </summary>
        private float currentMoveSpeedLimit;
        /// <summary>
        /// Not saved; TickEngineSound spawns it again whenever it is missing or has ended.
        /// </summary>
        private Sustainer engineSustainer;
        /// <summary>
        /// Set together by BeginDepartingMap. A non-empty path makes takeoff end in DepartingMap
        /// instead of Flying, and TryCompleteMapDeparture hands the path and action over to world
        /// flight. Vector2.up is the reset value for the direction; its y component maps to the
        /// map's z axis.
        /// </summary>
        private List<FlightNode> pendingFlightPath;
        private IArrivalAction pendingArrivalAction;
        private Vector2 pendingDepartureDirection = Vector2.up;
        /// <summary>
        /// Travel points the nose along the movement direction. DirectionalHover holds
        /// hoverFacingAngle regardless of which way the vehicle drifts.
        /// </summary>
        private AircraftFacingMode facingMode;
        /// <summary>
        /// Records which rule put the vehicle into directional hover. It also selects the hover
        /// speed cap and the micro-move acceleration rates.
        /// </summary>
        private HoverFacingSource hoverFacingSource;
        private float hoverFacingAngle;
        private Thing hoverFacingTarget;
        /// <summary>
        /// Set by SetMoveTarget when a caller passes a non-NaN arrival facing. Near the target it
        /// makes the vehicle hover facing that angle, and landing or a reset clears it.
        /// </summary>
        private bool hasRequestedArrivalFacing;
        private float requestedArrivalFacingAngle;
        /// <summary>
        /// Diagnostics filled in by the combat hover search and cleared at the start of every
        /// search, so they describe only the latest tick.
        /// </summary>
        private string debugCombatHoverTurretKey;
        private string debugCombatHoverTargetLabel;
        private bool debugCombatHoverTargetCanShoot;
        /// <summary>
        /// Set when ignition off has been requested while airborne, or when a landing was ordered
        /// with shutdown. It is consumed when a landing completes.
        /// </summary>
        private bool pendingIgnitionOffAfterLanding;
        /// <summary>
        /// One-tick turret facing request. It is not saved and is cleared as soon as TickMovement
        /// reads it, so a turret has to request it again every tick to keep the vehicle turned.
        /// </summary>
        private bool hasTurretTargetingFacing;
        private float turretTargetingFacing;

        public VtolFlightController(VtolVehiclePawn vehicle)
        {
            this.vehicle = vehicle;
        }

        private AircraftProperties Props => vehicle.FlightProps;

        public Vector3 VisualJitterOffset => visualJitterOffset;

        public float VisualAngleJitterOffset => visualAngleJitterOffset;

        public int StateTicks => stateTicks;

        /// <summary>
        /// Returns 0 on the ground and 1 in the air, and ramps linearly during the transitions.
        /// With takeoffTicks 60 and stateTicks 15 it returns 0.25; with landingTicks 60 and
        /// stateTicks 15 it returns 0.75. A phase length of zero or less yields that phase's end
        /// value at once.
        /// </summary>
        public float DrawProgress
        {
            get
            {
                if (vehicle.FlightState == VtolFlightState.TakingOff)
                {
                    return Props.takeoffTicks > 0 ? Mathf.Clamp01(stateTicks / (float)Props.takeoffTicks) : 1f;
                }

                if (vehicle.FlightState == VtolFlightState.Landing)
                {
                    return Props.landingTicks > 0 ? 1f - Mathf.Clamp01(stateTicks / (float)Props.landingTicks) : 0f;
                }

                return vehicle.IsAirborne ? 1f : 0f;
            }
        }

        /// <summary>
        /// This getter writes to the field as well as reading it, so reading it once replaces an
        /// unset limit with the configured moveSpeed.
        /// </summary>
        public float CurrentMoveSpeedLimit
        {
            get
            {
                if (currentMoveSpeedLimit <= 0f)
                {
                    currentMoveSpeedLimit = Props.moveSpeed;
                }
                return currentMoveSpeedLimit;
            }
        }

        public AircraftFacingMode DebugFacingMode => facingMode;

        public HoverFacingSource DebugHoverFacingSource => hoverFacingSource;

        public float DebugHoverFacingAngle => hoverFacingAngle;

        public bool DebugHasRequestedArrivalFacing => hasRequestedArrivalFacing;

        public float DebugRequestedArrivalFacingAngle => requestedArrivalFacingAngle;

        public string DebugCombatHoverTurretKey => debugCombatHoverTurretKey;

        public string DebugCombatHoverTargetLabel => debugCombatHoverTargetLabel;

        public bool DebugCombatHoverTargetCanShoot => debugCombatHoverTargetCanShoot;

        /// <summary>
        /// Saves the timers, wobble state, speed ramp, pending departure, hover and arrival-facing
        /// state, and the ignition-off flag. The turret facing request, the debug fields and the
        /// sound sustainer are rebuilt at runtime and are not saved. The direction, facing mode and
        /// hover source load with explicit defaults when absent.
        /// </summary>
        public void ExposeData()
        {
            Scribe_Values.Look(ref stateTicks, "vtolStateTicks");
            Scribe_Values.Look(ref visualJitterOffset, "vtolVisualJitterOffset");
            Scribe_Values.Look(ref visualJitterTarget, "vtolVisualJitterTarget");
            Scribe_Values.Look(ref visualJitterVelocity, "vtolVisualJitterVelocity");
            Scribe_Values.Look(ref nextVisualJitterTargetTick, "vtolNextVisualJitterTargetTick");
            Scribe_Values.Look(ref visualAngleJitterOffset, "vtolVisualAngleJitterOffset");
            Scribe_Values.Look(ref visualAngleJitterTarget, "vtolVisualAngleJitterTarget");
            Scribe_Values.Look(ref visualAngleJitterVelocity, "vtolVisualAngleJitterVelocity");
            Scribe_Values.Look(ref nextVisualAngleJitterTargetTick, "vtolNextVisualAngleJitterTargetTick");
            Scribe_Values.Look(ref currentMoveSpeedLimit, "vtolCurrentMoveSpeedLimit");
            Scribe_Collections.Look(ref pendingFlightPath, "vtolPendingFlightPath", LookMode.Deep);
            Scribe_Deep.Look(ref pendingArrivalAction, "vtolPendingArrivalAction");
            Scribe_Values.Look(ref pendingDepartureDirection, "vtolPendingDepartureDirection", Vector2.up);
            Scribe_Values.Look(ref facingMode, "vtolFacingMode", AircraftFacingMode.Travel);
            Scribe_Values.Look(ref hoverFacingSource, "vtolHoverFacingSource", HoverFacingSource.None);
            Scribe_Values.Look(ref hoverFacingAngle, "vtolHoverFacingAngle");
            Scribe_References.Look(ref hoverFacingTarget, "vtolHoverFacingTarget");
            Scribe_Values.Look(ref hasRequestedArrivalFacing, "vtolHasRequestedArrivalFacing");
            Scribe_Values.Look(ref requestedArrivalFacingAngle, "vtolRequestedArrivalFacingAngle");
            Scribe_Values.Look(ref pendingIgnitionOffAfterLanding, "vtolPendingIgnitionOffAfterLanding");
        }

        /// <summary>
        /// Checks, in order, that the vehicle is grounded, that local flight is allowed, that there
        /// is no roof over the footprint, that there is fuel and that there are enough operators.
        /// The first failing check posts a rejection message and stops. On success the vehicle
        /// begins TakingOff from the centre of its current cell, with zero velocity and the full
        /// speed limit.
        /// </summary>
        public void BeginTakeoff()
        {
            if (!vehicle.IsGrounded)
            {
                return;
            }

            if (!VtolWorldFlightUtility.CanUseLocalFlight(vehicle, out TaggedString localFlightFailure))
            {
                Messages.Message(localFlightFailure, vehicle, MessageTypeDefOf.RejectInput, false);
                return;
            }

            if (VtolWorldFlightUtility.VehicleFootprintRoofed(vehicle, vehicle.Map, vehicle.Position))
            {
                Messages.Message("CommandLaunchGroupFailUnderRoof".Translate(), vehicle, MessageTypeDefOf.RejectInput, false);
                return;
            }

            if (!HasFuelForFlight())
            {
                Messages.Message("VF_OutOfFuel".Translate(vehicle.LabelShort), vehicle, MessageTypeDefOf.RejectInput, false);
                return;
            }

            if (!vehicle.HasEnoughOperators)
            {
                Messages.Message("VF_NotEnoughToOperate".Translate(), vehicle, MessageTypeDefOf.RejectInput, false);
                return;
            }

            // Drafting can be refused by the ignition handling, so the value is read back. Takeoff
            // is abandoned if ignition did not actually engage.
            if (!vehicle.ignition.Drafted)
            {
                vehicle.ignition.Drafted = true;
                if (!vehicle.ignition.Drafted)
                {
                    return;
                }
            }

            // Flight integration starts from the centre of the logical grid cell, so any stale
            // fractional position from an earlier flight is discarded here.
            vehicle.RealPosition = vehicle.Position.ToVector3Shifted();
            vehicle.TargetPosition = vehicle.RealPosition;
            vehicle.FlightVelocity = Vector3.zero;
            vehicle.FacingAngularVelocity = 0f;
            currentMoveSpeedLimit = Props.moveSpeed;
            stateTicks = 0;
            vehicle.FlightState = VtolFlightState.TakingOff;
        }

        /// <summary>
        /// On the ground this simply drops ignition, and an Idle vehicle becomes Grounded. In the
        /// air it sets the shutdown flag and then brings the vehicle down. During takeoff, the
        /// landing starts when TickFlightState finishes the climb. While departing, the departure
        /// is cancelled and a landing starts in place. While Flying, the landing starts at once.
        /// While already Landing, only the flag is set, and landing completion then turns ignition
        /// off.
        /// </summary>
        public void RequestIgnitionOff()
        {
            if (!vehicle.IsAirborne)
            {
                vehicle.ignition.Drafted = false;
                if (vehicle.IsGrounded)
                {
                    vehicle.FlightState = VtolFlightState.Grounded;
                }

                return;
            }

            pendingIgnitionOffAfterLanding = true;
            if (vehicle.FlightState == VtolFlightState.TakingOff)
            {
                // The takeoff timer keeps running. With the path cleared, takeoff ends in Flying
                // and the pending flag makes TickFlightState start the landing.
                CancelDepartureForIgnitionOff();
                return;
            }

            if (vehicle.FlightState == VtolFlightState.DepartingMap)
            {
                CancelDepartureForIgnitionOff();
                vehicle.FlightState = VtolFlightState.Flying;
                vehicle.TargetPosition = vehicle.RealPosition;
                BeginLanding(shutdownIgnitionAfterLanding: true);
                return;
            }

            if (vehicle.FlightState == VtolFlightState.Flying)
            {
                BeginLanding(shutdownIgnitionAfterLanding: true);
            }
        }

        private void CancelDepartureForIgnitionOff()
        {
            CancelMapDeparture();
        }

        /// <summary>
        /// Drops the pending world flight and clears the launcher's in-flight flag. A vehicle
        /// already flying toward the edge is switched back to Flying and holds its current position
        /// as the new target.
        /// </summary>
        public void CancelMapDeparture()
        {
            pendingFlightPath = null;
            pendingArrivalAction = null;
            pendingDepartureDirection = Vector2.up;
            if (vehicle.CompVehicleLauncher != null)
            {
                vehicle.CompVehicleLauncher.inFlight = false;
            }

            if (vehicle.FlightState == VtolFlightState.DepartingMap)
            {
                vehicle.FlightState = VtolFlightState.Flying;
                vehicle.TargetPosition = vehicle.RealPosition;
            }
        }

        /// <summary>
        /// Shortcut that always shuts ignition down after touchdown.
        /// </summary>
        public void BeginLanding()
        {
            BeginLanding(shutdownIgnitionAfterLanding: true);
        }

        /// <summary>
        /// Works only from Flying. The vehicle lands on the cell under its current real position,
        /// and a blocked footprint posts a message and leaves it flying. Movement is not integrated
        /// while Landing, so TargetPosition here only names the cell that TickFlightState attaches
        /// the vehicle to when the timer runs out.
        /// </summary>
        public void BeginLanding(bool shutdownIgnitionAfterLanding)
        {
            if (vehicle.FlightState != VtolFlightState.Flying)
            {
                return;
            }

            IntVec3 center = vehicle.RealPosition.ToIntVec3();
            if (!CanLandAt(center))
            {
                Messages.Message("VTOL_CannotLandBlocked".Translate(vehicle.LabelShort), vehicle, MessageTypeDefOf.RejectInput, false);
                return;
            }

            stateTicks = 0;
            pendingIgnitionOffAfterLanding = shutdownIgnitionAfterLanding;
            vehicle.TargetPosition = center.ToVector3Shifted();
            vehicle.FlightState = VtolFlightState.Landing;
        }

        /// <summary>
        /// Returns false without any message when the vehicle is not Flying or the cell is invalid,
        /// and returns false with a message when the footprint is blocked. The facing snaps to the
        /// requested angle immediately, with its angular velocity zeroed, so touchdown happens with
        /// exactly that orientation.
        /// </summary>
        public bool TryBeginLandingAtTarget(IntVec3 landingCell, float facingAngle, bool shutdownIgnitionAfterLanding)
        {
            if (vehicle.FlightState != VtolFlightState.Flying || !landingCell.IsValid)
            {
                return false;
            }

            if (!CanLandAt(landingCell))
            {
                Messages.Message("VTOL_CannotLandBlocked".Translate(vehicle.LabelShort), vehicle, MessageTypeDefOf.RejectInput, false);
                return false;
            }

            stateTicks = 0;
            pendingIgnitionOffAfterLanding = shutdownIgnitionAfterLanding;
            vehicle.FacingAngle = NormalizeAngle(facingAngle);
            vehicle.FacingAngularVelocity = 0f;
            vehicle.TargetPosition = landingCell.ToVector3Shifted();
            vehicle.FlightState = VtolFlightState.Landing;
            return true;
        }

        /// <summary>
        /// NaN is the marker for "no requested arrival facing".
        /// </summary>
        public void SetMoveTarget(IntVec3 cell)
        {
            SetMoveTarget(cell, float.NaN);
        }

        /// <summary>
        /// Ignored while Landing, unspawned or off-map. A grounded vehicle first runs BeginTakeoff,
        /// and the target is stored even while the climb is still under way. The target is clamped
        /// to half a cell inside the map. A short hop with no requested facing keeps the current
        /// heading as a micro-move hover, and any other order returns to travel facing. The speed
        /// ramp restarts from the facing-based limit only when the vehicle is nearly stopped, so a
        /// retarget mid-flight keeps its current ramp.
        /// </summary>
        public void SetMoveTarget(IntVec3 cell, float arrivalFacingAngle)
        {
            if (!vehicle.Spawned || vehicle.Map == null || vehicle.FlightState == VtolFlightState.Landing)
            {
                return;
            }

            if (!VtolWorldFlightUtility.CanUseLocalFlight(vehicle, out TaggedString localFlightFailure))
            {
                Messages.Message(localFlightFailure, vehicle, MessageTypeDefOf.RejectInput, false);
                return;
            }

            if (vehicle.IsGrounded)
            {
                if (!HasFuelForFlight())
                {
                    Messages.Message("VF_OutOfFuel".Translate(vehicle.LabelShort), vehicle, MessageTypeDefOf.RejectInput, false);
                    return;
                }

                BeginTakeoff();
            }

            vehicle.TargetPosition = ClampToMap(cell.ToVector3Shifted());
            Vector3 displacementToTarget = vehicle.TargetPosition - vehicle.RealPosition;
            displacementToTarget.y = 0f;
            float distanceToTarget = displacementToTarget.magnitude;
            // A non-NaN facing is normalized into 0..360 and kept until landing or a reset clears
            // it.
            hasRequestedArrivalFacing = !float.IsNaN(arrivalFacingAngle);
            requestedArrivalFacingAngle = hasRequestedArrivalFacing ? NormalizeAngle(arrivalFacingAngle) : 0f;
            if (!hasRequestedArrivalFacing && distanceToTarget <= Props.microMoveDistance)
            {
                SetDirectionalHover(HoverFacingSource.MicroMovePreserveFacing, NormalizeAngle(vehicle.FacingAngle));
            }
            else
            {
                ClearDirectionalHover();
            }

            if (vehicle.FlightVelocity.magnitude <= Props.arrivalStopSpeed)
            {
                vehicle.FacingAngularVelocity = 0f;
                currentMoveSpeedLimit = InitialMoveSpeedLimitForTarget();
            }
        }

        /// <summary>
        /// Both conditions are required: being inside arrivalRadius while still moving faster than
        /// arrivalStopSpeed does not count as arrival. Height is ignored.
        /// </summary>
        public bool HasArrivedAtMoveTarget()
        {
            Vector3 displacementToTarget = vehicle.TargetPosition - vehicle.RealPosition;
            displacementToTarget.y = 0f;
            return displacementToTarget.magnitude <= Props.arrivalRadius &&
                vehicle.FlightVelocity.magnitude <= Props.arrivalStopSpeed;
        }

        /// <summary>
        /// Advances the heading by one tick of turn physics toward the angle and reports whether it
        /// has settled. Callers repeat it each tick. It also drops any directional hover, so the
        /// next TickMovement re-evaluates the facing rules.
        /// </summary>
        public bool TurnToward(float angle)
        {
            ClearDirectionalHover();
            TickFacing(NormalizeAngle(angle));
            return IsFacingAngle(angle);
        }

        /// <summary>
        /// Settled means within angularStopTolerance (at least 1 degree) of the angle and turning
        /// no faster than one tick of angular deceleration (at least 0.001).
        /// </summary>
        public bool IsFacingAngle(float angle)
        {
            return Mathf.Abs(Mathf.DeltaAngle(vehicle.FacingAngle, angle)) <= Mathf.Max(1f, Props.angularStopTolerance) &&
                Mathf.Abs(vehicle.FacingAngularVelocity) <= Mathf.Max(0.001f, Props.angularDecelerationPerTick);
        }

        /// <summary>
        /// Accepted only when the vehicle is in a state where a turret may steer the facing.
        /// Otherwise the request is dropped silently.
        /// </summary>
        public void RequestTurretTargetingFacing(float angle)
        {
            if (!CanApplyTurretTargetingFacing())
            {
                return;
            }

            hasTurretTargetingFacing = true;
            turretTargetingFacing = NormalizeAngle(angle);
        }

        /// <summary>
        /// Fuel is drawn only while Flying or DepartingMap, so takeoff and landing cost nothing.
        /// When fuel runs out, the emergency landing replaces movement and the tick ends early, so
        /// the wobble is not advanced on that tick.
        /// </summary>
        public void Tick()
        {
            TickFlightState();
            TickAutoLand();
            TickDrawTransform();
            TickEngineSound();

            if (vehicle.FlightState == VtolFlightState.Flying ||
                vehicle.FlightState == VtolFlightState.DepartingMap)
            {
                if (!ConsumeFuel())
                {
                    ResolveEmergencyLanding();
                    return;
                }

                TickMovement();
            }

            TickVisualJitter();
            TickVisualAngleJitter();
        }

        /// <summary>
        /// Runs only while the current job is the auto-land job. A grounded vehicle ends the job as
        /// succeeded. Otherwise touchdown starts only once the vehicle is Flying, has arrived at
        /// its move target and faces within AutoLandFacingTolerance of the job's angle. The landing
        /// cell is the job's target A.
        /// </summary>
        private void TickAutoLand()
        {
            if (vehicle.CurJobDef != VtolJobDefOf.VTOLVehicle_AutoLand)
            {
                return;
            }

            // Mathf.Repeat keeps the decoded angle in 0..360 even for counts beyond one turn or
            // below zero.
            float landingFacing = Mathf.Repeat(vehicle.CurJob.count / JobAnglePrecision, 360f);
            bool arrived = HasArrivedAtMoveTarget();
            bool facingReached = Mathf.Abs(Mathf.DeltaAngle(vehicle.FacingAngle, landingFacing)) <= AutoLandFacingTolerance;
            if (vehicle.IsGrounded)
            {
                vehicle.jobs.EndCurrentJob(JobCondition.Succeeded, startNewJob: false, canReturnToPool: true);
                return;
            }

            if (vehicle.FlightState != VtolFlightState.Flying || !arrived || !facingReached)
            {
                return;
            }

            IntVec3 landingCell = vehicle.CurJob.targetA.Cell;
            TryBeginLandingAtTarget(landingCell, landingFacing, shutdownIgnitionAfterLanding: true);
        }

        private void LogAutoLandControllerState(string phase, float landingFacing, bool arrived, bool facingReached)
        {
            Vector3 displacementToTarget = vehicle.TargetPosition - vehicle.RealPosition;
            displacementToTarget.y = 0f;
            float distanceToTarget = displacementToTarget.magnitude;
            float horizontalSpeed = vehicle.FlightVelocity.magnitude;
            float facingDelta = Mathf.DeltaAngle(vehicle.FacingAngle, landingFacing);
        }

        public void Cleanup()
        {
            EndEngineSound();
        }

        /// <summary>
        /// Puts the controller into a clean grounded state: no pending departure, no hover, no
        /// wobble, ignition off, zero velocity and a position equal to the pawn's cell centre. It
        /// also clears the launcher's in-flight flag.
        /// </summary>
        public void ResetForGroundMapSpawn()
        {
            pendingFlightPath = null;
            pendingArrivalAction = null;
            pendingDepartureDirection = Vector2.up;
            pendingIgnitionOffAfterLanding = false;
            ClearDirectionalHover();
            ClearRequestedArrivalFacing();
            ResetVisualJitter();
            currentMoveSpeedLimit = Props.moveSpeed;
            stateTicks = 0;
            vehicle.FlightState = VtolFlightState.Grounded;
            vehicle.ignition.Drafted = false;
            vehicle.RealPosition = vehicle.Position.ToVector3Shifted();
            vehicle.TargetPosition = vehicle.RealPosition;
            vehicle.FlightVelocity = Vector3.zero;
            vehicle.FacingAngularVelocity = 0f;
            if (vehicle.CompVehicleLauncher != null)
            {
                vehicle.CompVehicleLauncher.inFlight = false;
            }
        }

        /// <summary>
        /// Validates the order in this sequence: the vehicle is spawned and alive, has at least one
        /// target and has fuel. A grounded vehicle must not be under a roof, and every target must
        /// pass the space-transition check. The first failure posts a message and aborts with
        /// nothing changed. On success the world path and arrival action are stored and the launch
        /// protocol and launch events fire. The vehicle then heads for the map edge facing the last
        /// tile of the path.
        /// </summary>
        public void BeginDepartingMap(TargetData<GlobalTargetInfo> targetData, IArrivalAction arrivalAction)
        {
            if (!vehicle.Spawned || vehicle.Map == null || vehicle.Destroyed || targetData.targets.NullOrEmpty())
            {
                return;
            }

            if (!HasFuelForFlight())
            {
                Messages.Message("VF_OutOfFuel".Translate(vehicle.LabelShort), vehicle, MessageTypeDefOf.RejectInput, false);
                return;
            }

            if (vehicle.IsGrounded && VtolWorldFlightUtility.VehicleFootprintRoofed(vehicle, vehicle.Map, vehicle.Position))
            {
                Messages.Message("CommandLaunchGroupFailUnderRoof".Translate(), vehicle, MessageTypeDefOf.RejectInput, false);
                return;
            }

            foreach (GlobalTargetInfo target in targetData.targets)
            {
                if (!VtolWorldFlightUtility.CanUseSpaceTransition(vehicle, target, out TaggedString failure))
                {
                    Messages.Message(failure, vehicle, MessageTypeDefOf.RejectInput, false);
                    return;
                }
            }

            pendingFlightPath = targetData.targets.Select(target => new FlightNode(target)).ToList();
            pendingArrivalAction = arrivalAction;
            // The edge the vehicle flies out through follows the world direction of the final
            // destination. The same direction is remembered for the arrival, and a land-to-cell
            // action receives it as its entry side.
            pendingDepartureDirection = WorldDirectionTo(pendingFlightPath.Last().Tile);
            VtolWorldFlightUtility.RememberArrivalDirection(vehicle, pendingDepartureDirection);
            if (arrivalAction is VtolArrivalAction_LandToCell landingAction)
            {
                landingAction.SetEntryDirection(pendingDepartureDirection);
            }
            ClearDirectionalHover();
            ClearRequestedArrivalFacing();

            vehicle.CompVehicleLauncher.inFlight = true;
            vehicle.CompVehicleLauncher.launchProtocol.Prepare(vehicle.Map, vehicle.Position, vehicle.Rotation);
            vehicle.CompVehicleLauncher.launchProtocol.OrderProtocol(LaunchProtocol.LaunchType.Ceremonial);
            vehicle.EventRegistry[VehicleEventDefOf.AerialVehicleLaunch].ExecuteEvents();

            CameraJumper.TryHideWorld();
            // A grounded vehicle runs the normal takeoff, which ends in DepartingMap because the
            // path is now set; a takeoff it refuses drops the departure again. A landing in
            // progress is reversed into a fresh takeoff with its timer reset to zero, and a
            // takeoff already under way carries on. Any other state switches straight to
            // DepartingMap.
            if (vehicle.IsGrounded)
            {
                BeginTakeoff();
                if (vehicle.IsGrounded)
                {
                    CancelMapDeparture();
                    return;
                }
            }
            else if (vehicle.FlightState == VtolFlightState.Landing)
            {
                stateTicks = 0;
                vehicle.FlightState = VtolFlightState.TakingOff;
            }
            else if (vehicle.FlightState != VtolFlightState.TakingOff)
            {
                vehicle.FlightState = VtolFlightState.DepartingMap;
            }
            // The edge target is set after the state change so that it replaces any target set
            // earlier in this method.
            vehicle.TargetPosition = DepartureEdgeTarget(pendingDepartureDirection);
            if (vehicle.FlightVelocity.magnitude <= Props.arrivalStopSpeed)
            {
                currentMoveSpeedLimit = InitialMoveSpeedLimitForTarget();
            }
        }

        public void EnterMapFlying(IntVec3 edgeCell, IntVec3 targetCell, Rot4 landingRot)
        {
            EnterMapFlying(edgeCell, targetCell, landingRot.AsAngle);
        }

        /// <summary>
        /// Places the vehicle on the edge cell already Flying, moving toward the target. Its entry
        /// speed is min(moveSpeed, max(fixedWingMinSpeed, half of moveSpeed)). With moveSpeed 0.2
        /// and fixedWingMinSpeed 0.05 that gives 0.1, and with fixedWingMinSpeed 0.3 it gives 0.2.
        /// If the edge and the target coincide, it starts stopped and faces the landing angle.
        /// </summary>
        public void EnterMapFlying(IntVec3 edgeCell, IntVec3 targetCell, float landingFacingAngle)
        {
            if (!VtolWorldFlightUtility.CanUseLocalFlight(vehicle, out TaggedString localFlightFailure))
            {
                Messages.Message(localFlightFailure, vehicle, MessageTypeDefOf.RejectInput, false);
                return;
            }

            vehicle.FlightState = VtolFlightState.Flying;
            vehicle.RealPosition = edgeCell.ToVector3Shifted();
            Vector3 direction = ClampToMap(targetCell.ToVector3Shifted()) - vehicle.RealPosition;
            direction.y = 0f;
            vehicle.FlightVelocity = direction.sqrMagnitude > 0.001f
                ? direction.normalized * Mathf.Min(Props.moveSpeed, Mathf.Max(Props.fixedWingMinSpeed, Props.moveSpeed * 0.5f))
                : Vector3.zero;
            vehicle.FacingAngle = direction.sqrMagnitude > 0.001f
                ? direction.AngleFlat()
                : landingFacingAngle;
            vehicle.FacingAngularVelocity = 0f;
            currentMoveSpeedLimit = Props.moveSpeed;
            stateTicks = 0;
            // The landing facing becomes the requested arrival facing and is also encoded into the
            // auto-land job. In this way the vehicle settles into that heading before touchdown.
            float landingFacing = NormalizeAngle(landingFacingAngle);
            pendingFlightPath = null;
            pendingArrivalAction = null;
            pendingDepartureDirection = Vector2.up;
            ResetVisualJitter();
            VtolGroundGridUtility.DetachFromGroundGrid(vehicle);
            EnsureIgnitionOnEventsForMapEntry();

            // The vehicle is airborne at this point, so SetMoveTarget does not trigger a takeoff.
            SetMoveTarget(targetCell, landingFacing);

            // If the job system refuses it as an ordered job, the auto-land job is started by
            // force.
            Job autoLand = JobDriver_VtolAutoLand.MakeJob(new AircraftLandingSpot(targetCell, landingFacing));
            if (!vehicle.jobs.TryTakeOrderedJob(autoLand, JobTag.NoTag))
            {
                vehicle.jobs.StartJob(autoLand, JobCondition.InterruptForced, tag: JobTag.NoTag);
            }
        }

        /// <summary>
        /// A vehicle that is not yet drafted gets ignition by setting Drafted. A vehicle that is
        /// already drafted has its IgnitionOn sustainers stopped and the IgnitionOn events run
        /// again, so arriving on the map still plays the ignition effects.
        /// </summary>
        private void EnsureIgnitionOnEventsForMapEntry()
        {
            if (vehicle.ignition == null)
            {
                return;
            }

            if (!vehicle.ignition.Drafted)
            {
                vehicle.ignition.Drafted = true;
                return;
            }

            RestartIgnitionSustainers();
            vehicle.EventRegistry[VehicleEventDefOf.IgnitionOn].ExecuteEvents();
        }

        /// <summary>
        /// Stops only those sound sustainers whose start event is IgnitionOn, leaving any others
        /// running.
        /// </summary>
        private void RestartIgnitionSustainers()
        {
            if (vehicle.VehicleDef.soundSustainersOnEvent.NullOrEmpty())
            {
                return;
            }

            foreach (VehicleSustainerEventEntry<VehicleEventDef> entry in vehicle.VehicleDef.soundSustainersOnEvent)
            {
                if (entry.start == VehicleEventDefOf.IgnitionOn)
                {
                    vehicle.StopSustainerOnVehicle(entry);
                }
            }
        }

        /// <summary>
        /// Advances the timed phases only; Flying, Idle, Grounded and DepartingMap need no timer.
        /// </summary>
        private void TickFlightState()
        {
            switch (vehicle.FlightState)
            {
                case VtolFlightState.TakingOff:
                    stateTicks++;
                    if (stateTicks >= Props.takeoffTicks)
                    {
                        stateTicks = 0;
                        // A stored world path sends the finished climb straight into the edge run;
                        // otherwise the vehicle hovers in place.
                        vehicle.FlightState = pendingFlightPath.NullOrEmpty()
                            ? VtolFlightState.Flying
                            : VtolFlightState.DepartingMap;
                        VtolGroundGridUtility.DetachFromGroundGrid(vehicle);
                        // An ignition-off request made during the climb turns into an immediate
                        // landing. This applies only when the vehicle is not departing, because a
                        // request clears the path first.
                        if (pendingIgnitionOffAfterLanding && vehicle.FlightState == VtolFlightState.Flying)
                        {
                            BeginLanding(shutdownIgnitionAfterLanding: true);
                            return;
                        }
                    }
                    break;

                case VtolFlightState.Landing:
                    stateTicks++;
                    if (stateTicks >= Props.landingTicks)
                    {
                        // Touchdown attaches the vehicle to the ground grid at the target cell,
                        // with the 8-way rotation nearest its heading. The real position is then
                        // re-derived from the pawn's Position, and all motion and wobble is
                        // zeroed.
                        IntVec3 landingCell = vehicle.TargetPosition.ToIntVec3();
                        Rot8 landingRot = VtolVehiclePawn.Rot8FromAngle(vehicle.FacingAngle);
                        VtolGroundGridUtility.AttachToGroundGrid(vehicle, landingCell, landingRot);
                        vehicle.RealPosition = vehicle.Position.ToVector3Shifted();
                        vehicle.TargetPosition = vehicle.RealPosition;
                        vehicle.FlightVelocity = Vector3.zero;
                        vehicle.FacingAngularVelocity = 0f;
                        visualJitterOffset = Vector3.zero;
                        visualJitterTarget = Vector3.zero;
                        visualJitterVelocity = Vector3.zero;
                        stateTicks = 0;
                        // Without a pending shutdown and with ignition still on, the vehicle rests
                        // as Idle, ready to take off again. Otherwise it becomes Grounded.
                        vehicle.FlightState = pendingIgnitionOffAfterLanding || !vehicle.ignition.Drafted
                            ? VtolFlightState.Grounded
                            : VtolFlightState.Idle;
                        ClearDirectionalHover();
                        ClearRequestedArrivalFacing();
                        vehicle.ApplyVtolGroundDrawRotation();

                        // The shutdown flag is consumed here, so only one landing acts on a single
                        // request.
                        if (pendingIgnitionOffAfterLanding)
                        {
                            pendingIgnitionOffAfterLanding = false;
                            vehicle.ignition.Drafted = false;
                            vehicle.FlightState = VtolFlightState.Grounded;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Integrates one tick of flight. It picks a facing target (the hover angle or the travel
        /// direction) and turns toward it. It then bends the move direction toward the nose by the
        /// fixed-wing blend and ramps a speed cap from the facing offset. The speed is capped
        /// further so the vehicle can still brake before the target, and again when the heading and
        /// the flight path disagree. Finally the velocity is stepped, the position advanced, the
        /// pawn cell synced and departure checked.
        /// </summary>
        private void TickMovement()
        {
            Vector3 displacementToTarget = vehicle.TargetPosition - vehicle.RealPosition;
            displacementToTarget.y = 0f;
            float distanceToTarget = displacementToTarget.magnitude;
            float currentSpeed = vehicle.FlightVelocity.magnitude;
            float travelTargetAngle = distanceToTarget > 0.001f
                ? displacementToTarget.AngleFlat()
                : vehicle.FacingAngle;
            // Reading the turret request also clears it, so it has to be read exactly once per
            // tick, before the hover rules are resolved.
            bool turretTargetingFacingActive =
                TryConsumeTurretTargetingFacing(out float turretTargetingAngle);
            ResolveDirectionalHover(distanceToTarget, currentSpeed, turretTargetingFacingActive, turretTargetingAngle);
            bool directionalHover = facingMode == AircraftFacingMode.DirectionalHover;
            float targetAngle = directionalHover
                ? hoverFacingAngle
                : travelTargetAngle;

            // A vehicle that has settled at its target stops dead but can still rotate in place
            // while in directional hover.
            if (distanceToTarget <= Props.arrivalRadius && currentSpeed <= Props.arrivalStopSpeed)
            {
                vehicle.FlightVelocity = Vector3.zero;
                if (directionalHover)
                {
                    TickFacing(targetAngle);
                }
                return;
            }

            TickFacing(targetAngle);

            // A hovering vehicle moves like a helicopter in any direction, so the fixed-wing
            // behaviour is turned off there.
            float fixedWingBlend = directionalHover
                ? 0f
                : FixedWingBlend(distanceToTarget, currentSpeed);
            Vector3 desiredDirection = FixedWingAdjustedMoveDirection(
                displacementToTarget.normalized,
                fixedWingBlend);
            float moveAngle = desiredDirection.sqrMagnitude > 0.0001f
                ? desiredDirection.AngleFlat()
                : targetAngle;

            float moveSpeed = Mathf.Max(0.001f, Props.moveSpeed);
            // In travel mode the cap falls as the move direction diverges from the nose, and the
            // fixed-wing blend pulls it back toward full speed.
            float maxSpeedForMove = directionalHover
                ? DirectionalHoverMaxSpeed()
                : Mathf.Lerp(MaxSpeedForMoveAngle(moveAngle), moveSpeed, fixedWingBlend);
            // The cap changes by at most facingSpeedLimitChangePerTick per tick, which prevents
            // sudden speed jumps when the heading swings.
            currentMoveSpeedLimit = Mathf.MoveTowards(
                CurrentMoveSpeedLimit,
                maxSpeedForMove,
                Mathf.Max(0.001f, Props.facingSpeedLimitChangePerTick));
            float desiredSpeed = Mathf.Clamp(currentMoveSpeedLimit, 0.001f, directionalHover
                ? DirectionalHoverMaxSpeed()
                : moveSpeed);

            float acceleration = AccelerationPerTick();
            float deceleration = Mathf.Max(0.001f, DecelerationPerTick());
            float speedForDistance = desiredSpeed;
            // While departing, the edge target is only a waypoint on the way out, so the braking
            // cap is skipped and the vehicle keeps its speed through the edge.
            if (vehicle.FlightState != VtolFlightState.DepartingMap)
            {
                // Cap speed so the vehicle never overshoots the arrival target at high speed.
                float maxSpeedAtDistance = Mathf.Sqrt(2f * deceleration * Mathf.Max(0f, distanceToTarget - Props.arrivalRadius));
                // Example: with deceleration 0.01, distance 5.5 and arrivalRadius 0.5, the cap is
                // sqrt(2 x 0.01 x 5) = about 0.316 per tick.
                speedForDistance = Mathf.Min(desiredSpeed, maxSpeedAtDistance);
            }
            float desiredSpeedForFlightAngle = speedForDistance;
            // Example: with turnSlowdownAngle 90, a 45 degree gap between the velocity and the
            // target heading gives turn 0.5. With minTurnSpeedFactor 0.4 the speed is scaled by
            // lerp(1, 0.4, 0.5) = 0.7, and at full fixed-wing blend no slowdown applies.
            if (!directionalHover && Props.turnSlowdownAngle > 0f && currentSpeed > 0.001f)
            {
                float actualFlightAngle = vehicle.FlightVelocity.AngleFlat();
                float turn = Mathf.Clamp01(
                    Mathf.Abs(Mathf.DeltaAngle(actualFlightAngle, targetAngle)) / Props.turnSlowdownAngle);
                float turnSlowdown = Mathf.Lerp(1f, Props.minTurnSpeedFactor, turn);
                desiredSpeedForFlightAngle *= Mathf.Lerp(Mathf.Clamp01(turnSlowdown), 1f, fixedWingBlend);
            }
            // The step size comes from acceleration when speeding up and from deceleration when
            // slowing down or turning.
            float accelerationForDecision = desiredSpeedForFlightAngle > currentSpeed ? acceleration : deceleration;
            float velocityChange = Mathf.Max(0.001f, accelerationForDecision);

            vehicle.FlightVelocity = BlendedFlightVelocity(
                vehicle.FlightVelocity,
                desiredDirection,
                desiredSpeedForFlightAngle,
                velocityChange,
                fixedWingBlend);

            // The vector blending can produce more than moveSpeed, so the result is clamped back
            // to the hard maximum.
            if (vehicle.FlightVelocity.magnitude > moveSpeed)
            {
                vehicle.FlightVelocity = vehicle.FlightVelocity.normalized * moveSpeed;
            }

            Vector3 resultingDelta = vehicle.FlightVelocity;
            // If this tick's step would pass the target while still heading roughly toward it
            // (within 45 degrees), the vehicle snaps onto the target and stops instead of
            // overshooting. A sideways velocity larger than the remaining distance is not snapped.
            if (resultingDelta.sqrMagnitude > displacementToTarget.sqrMagnitude &&
                Mathf.Abs(Mathf.DeltaAngle(resultingDelta.AngleFlat(), travelTargetAngle)) <= 45f)
            {
                vehicle.RealPosition = vehicle.TargetPosition;
                vehicle.FlightVelocity = Vector3.zero;
            }
            else
            {
                vehicle.RealPosition += vehicle.FlightVelocity;
            }

            // The position is clamped before the grid cell is synced, so the pawn's Position never
            // leaves the playable interior.
            ClampFlightPositionAndVelocity();
            SyncThingPosition();

            if (vehicle.FlightState == VtolFlightState.DepartingMap)
            {
                TryCompleteMapDeparture();
            }
            // Called every moving tick, including ticks where the grid cell did not change.
            VtolHitboxUtility.SyncAirborneVehicleHitbox(vehicle);
        }

        /// <summary>
        /// Turns the heading with angular momentum. It aims for the speed that can still stop in
        /// the remaining angle, sqrt(2 x braking x |delta|), capped at turnSpeed. For example,
        /// delta 50 and braking 0.5 give about 7.07, so turnSpeed 5 wins. The angular velocity then
        /// moves toward that speed by the acceleration or deceleration step, and the final step is
        /// clipped so it never swings past the target.
        /// </summary>
        private void TickFacing(float targetAngle)
        {
            float desiredDelta = Mathf.DeltaAngle(vehicle.FacingAngle, targetAngle);
            float maxTurnSpeed = Mathf.Max(0.01f, Props.turnSpeed);
            float braking = Mathf.Max(0.001f, Props.angularDecelerationPerTick);

            // A small leftover spin in the wrong direction is dropped at once instead of being
            // braked over several ticks.
            if (Mathf.Sign(desiredDelta) != Mathf.Sign(vehicle.FacingAngularVelocity)
                && Mathf.Abs(vehicle.FacingAngularVelocity) <= braking)
            {
                vehicle.FacingAngularVelocity = 0f;
            }

            float brakingSpeed = Mathf.Sqrt(2f * braking * Mathf.Abs(desiredDelta));
            float desiredVelocity = Mathf.Min(maxTurnSpeed, brakingSpeed) * Mathf.Sign(desiredDelta);
            float velocityChange = Mathf.Abs(desiredVelocity) > Mathf.Abs(vehicle.FacingAngularVelocity)
                ? Props.angularAccelerationPerTick
                : Props.angularDecelerationPerTick;

            vehicle.FacingAngularVelocity = Mathf.MoveTowards(
                vehicle.FacingAngularVelocity,
                desiredVelocity,
                Mathf.Max(0.001f, velocityChange));
            vehicle.FacingAngularVelocity = Mathf.Clamp(vehicle.FacingAngularVelocity, -maxTurnSpeed, maxTurnSpeed);

            // Within tolerance and nearly stopped, the heading snaps exactly onto the target, so
            // later comparisons see a clean zero delta.
            if (Mathf.Abs(desiredDelta) <= Props.angularStopTolerance && Mathf.Abs(vehicle.FacingAngularVelocity) <= braking)
            {
                vehicle.FacingAngle = targetAngle;
                vehicle.FacingAngularVelocity = 0f;
            }
            else
            {
                float stepAngle = vehicle.FacingAngularVelocity;
                if (Mathf.Abs(stepAngle) > Mathf.Abs(desiredDelta))
                {
                    stepAngle = desiredDelta;
                    vehicle.FacingAngularVelocity = 0f;
                }
                vehicle.FacingAngle = NormalizeAngle(vehicle.FacingAngle + stepAngle);
            }

            // A vehicle on the ground grid uses the grounded draw rotation. An airborne one
            // updates its logical rotation and uses the free-angle hitbox rotation instead.
            if (vehicle.GroundGridAttached)
            {
                vehicle.ApplyVtolGroundDrawRotation();
            }
            else
            {
                vehicle.ApplyVtolLogicalRotation();

                // Only airborne aircraft use the rotated visual hitbox. Grounded VTOLs
                // already use core's ground-grid/Thing.Rotation path for picking and rect.
                vehicle.Transform.rotation = VtolHitboxUtility.AirborneDrawAngle(vehicle);
            }
        }

        /// <summary>
        /// Turret steering is allowed only while Flying. Once in directional hover, it stays
        /// allowed while speed is at or below the exit speed. Otherwise the stricter entry
        /// conditions for combat hover must hold, which makes the rule sticky once engaged.
        /// </summary>
        private bool CanApplyTurretTargetingFacing()
        {
            if (vehicle.FlightState != VtolFlightState.Flying)
            {
                return false;
            }

            if (facingMode == AircraftFacingMode.DirectionalHover)
            {
                return vehicle.FlightVelocity.magnitude <= Props.exitCombatDirectionalHoverSpeed;
            }

            return ShouldEnterCombatDirectionalHover(
                CurrentMoveTargetDistance(),
                vehicle.FlightVelocity.magnitude);
        }

        /// <summary>
        /// The flag is cleared whether or not it is used, so a request never survives past the tick
        /// it was checked on.
        /// </summary>
        private bool TryConsumeTurretTargetingFacing(out float targetAngle)
        {
            targetAngle = vehicle.FacingAngle;
            if (!hasTurretTargetingFacing || !CanApplyTurretTargetingFacing())
            {
                hasTurretTargetingFacing = false;
                return false;
            }

            targetAngle = turretTargetingFacing;
            hasTurretTargetingFacing = false;
            return true;
        }

        /// <summary>
        /// Linear falloff from full speed, when moving along the nose, to offFacingMaxSpeed at
        /// facingSpeedLimitAngle or beyond. Example: nominal 0.2, off-facing 0.1, limit angle 90,
        /// offset 45 gives 0.15. A limit angle of zero or less turns the falloff off.
        /// </summary>
        private float MaxSpeedForMoveAngle(float moveAngle)
        {
            float nominalSpeed = Mathf.Max(0.001f, Props.moveSpeed);
            if (Props.facingSpeedLimitAngle <= 0f)
            {
                return nominalSpeed;
            }

            float offFacingSpeed = Mathf.Clamp(Props.offFacingMaxSpeed, 0.001f, nominalSpeed);
            float facingOffset = Mathf.Abs(Mathf.DeltaAngle(vehicle.FacingAngle, moveAngle));
            float blend = Mathf.Clamp01(facingOffset / Props.facingSpeedLimitAngle);
            return Mathf.Lerp(nominalSpeed, offFacingSpeed, blend);
        }

        /// <summary>
        /// Used to start the speed ramp from a stop. A target at the current position gets the full
        /// nominal speed.
        /// </summary>
        private float InitialMoveSpeedLimitForTarget()
        {
            Vector3 displacementToTarget = vehicle.TargetPosition - vehicle.RealPosition;
            displacementToTarget.y = 0f;
            if (displacementToTarget.sqrMagnitude <= 0.0001f)
            {
                return Mathf.Max(0.001f, Props.moveSpeed);
            }

            return MaxSpeedForMoveAngle(displacementToTarget.AngleFlat());
        }

        /// <summary>
        /// Resolves the facing rule for this tick in priority order: an explicit turret request,
        /// then a combat target, then a requested arrival facing near its target. After those, an
        /// existing micro-move hover is kept, and anything else returns to travel facing. A higher
        /// source replaces a micro-move hover, and once replaced it is not restored.
        /// </summary>
        private void ResolveDirectionalHover(
            float distanceToMoveTarget,
            float currentSpeed,
            bool turretTargetingFacingActive,
            float turretTargetingAngle)
        {
            if (turretTargetingFacingActive)
            {
                SetDirectionalHover(HoverFacingSource.TurretTarget, turretTargetingAngle);
                return;
            }

            if (TryCombatDirectionalHoverAngle(
                distanceToMoveTarget,
                currentSpeed,
                out float combatAngle,
                out Thing combatTarget))
            {
                SetDirectionalHover(HoverFacingSource.CombatTarget, combatAngle, combatTarget);
                return;
            }

            if (ShouldEnterRequestedDirectionalHover(distanceToMoveTarget, currentSpeed))
            {
                SetDirectionalHover(
                    HoverFacingSource.RequestedArrivalFacing,
                    requestedArrivalFacingAngle);
                return;
            }

            if (hoverFacingSource == HoverFacingSource.MicroMovePreserveFacing)
            {
                // Keep the current temporary fixed-facing micro-move mode as other hover sources expire.
                return;
            }

            ClearDirectionalHover();
        }

        /// <summary>
        /// Example: with arrivalRadius 0.5, directionalHoverEnterRadius 3 and
        /// directionalHoverEnterSpeed 0.05, hover starts anywhere within 3 cells. It also starts
        /// within 6 cells if the vehicle is already moving at 0.05 or slower.
        /// </summary>
        private bool ShouldEnterRequestedDirectionalHover(
            float distanceToMoveTarget,
            float currentSpeed)
        {
            if (!hasRequestedArrivalFacing)
            {
                return false;
            }

            // A requested facing is an exact landing/arrival command, so the hover
            // helicopter priority gate must win once the vehicle is near that target.
            float enterDistance = Mathf.Max(
                Props.arrivalRadius,
                Props.directionalHoverEnterRadius);
            if (distanceToMoveTarget <= enterDistance)
            {
                return true;
            }

            float slowApproachDistance = Mathf.Max(
                enterDistance,
                Props.directionalHoverEnterRadius * 2f);
            return distanceToMoveTarget <= slowApproachDistance &&
                currentSpeed <= Props.directionalHoverEnterSpeed;
        }

        private float CurrentMoveTargetDistance()
        {
            Vector3 displacementToTarget = vehicle.TargetPosition - vehicle.RealPosition;
            displacementToTarget.y = 0f;
            return displacementToTarget.magnitude;
        }

        /// <summary>
        /// Combat hover never starts while the move target is at least
        /// combatDirectionalHoverBreakMoveDistance away. Close to it, the vehicle must be fully
        /// stopped when the stop requirement is set, or else below the entry speed.
        /// </summary>
        private bool ShouldEnterCombatDirectionalHover(
            float distanceToMoveTarget,
            float currentSpeed)
        {
            if (distanceToMoveTarget >= Props.combatDirectionalHoverBreakMoveDistance)
            {
                return false;
            }

            if (Props.enterCombatDirectionalHoverRequireStopped)
            {
                return currentSpeed <= Props.arrivalStopSpeed;
            }

            return currentSpeed <= Props.enterCombatDirectionalHoverSpeed;
        }

        /// <summary>
        /// Switches to hover facing and records the source, the normalized angle and an optional
        /// target in one step, so these fields always change together.
        /// </summary>
        private void SetDirectionalHover(
            HoverFacingSource source,
            float facingAngle,
            Thing target = null)
        {
            facingMode = AircraftFacingMode.DirectionalHover;
            hoverFacingSource = source;
            hoverFacingAngle = NormalizeAngle(facingAngle);
            hoverFacingTarget = target;
        }

        /// <summary>
        /// Returns to travel facing and clears every hover field back to its neutral value.
        /// </summary>
        private void ClearDirectionalHover()
        {
            facingMode = AircraftFacingMode.Travel;
            hoverFacingSource = HoverFacingSource.None;
            hoverFacingAngle = 0f;
            hoverFacingTarget = null;
        }

        private void ClearRequestedArrivalFacing()
        {
            hasRequestedArrivalFacing = false;
            requestedArrivalFacingAngle = 0f;
        }

        /// <summary>
        /// Finds the angle for combat hover, with the selected turret's target preferred and the
        /// best hostile in range as the fallback. An active combat hover skips the entry check, but
        /// it still drops out once speed rises above the exit speed. The debug fields are reset
        /// first so that they reflect only this evaluation.
        /// </summary>
        private bool TryCombatDirectionalHoverAngle(
            float distanceToMoveTarget,
            float currentSpeed,
            out float targetAngle,
            out Thing target)
        {
            targetAngle = vehicle.FacingAngle;
            target = null;
            debugCombatHoverTurretKey = null;
            debugCombatHoverTargetLabel = null;
            debugCombatHoverTargetCanShoot = false;
            if (!Props.combatDirectionalHoverEnabled || vehicle.FlightState != VtolFlightState.Flying)
            {
                return false;
            }

            bool activeCombatHover = hoverFacingSource == HoverFacingSource.CombatTarget;
            if (!activeCombatHover && !ShouldEnterCombatDirectionalHover(
                distanceToMoveTarget,
                currentSpeed))
            {
                return false;
            }

            // Combat hover is intended to let armed VTOLs stand and shoot, not to
            // abort a fast arrival. Keep the speed gate uniform so ground-attack
            // code can trust that hover has settled before it applies damage.
            if (currentSpeed > Props.exitCombatDirectionalHoverSpeed)
            {
                return false;
            }

            // Selected turret target has priority, matching the behavior of auto-turrets
            // that are actively engaging their current target.
            if (TryGetTurretCombatFacing(out targetAngle, out target))
            {
                return true;
            }

            // When a specific turret key is configured and fallback is not allowed, the general
            // target search is skipped, so only that turret can cause combat hover.
            if (!Props.combatDirectionalHoverUseAnyTurretIfKeyMissing &&
                !Props.combatDirectionalHoverTurretKey.NullOrEmpty())
            {
                return false;
            }

            target = BestCombatDirectionalHoverTarget();
            if (target == null || !IsValidCombatDirectionalHoverTarget(target, requireCanShoot: true))
            {
                return false;
            }

            // The nose is pointed straight at the fallback target; a target on the vehicle's own
            // position gives no direction and no hover.
            Vector3 direction = target.DrawPos - vehicle.RealPosition;
            direction.y = 0f;
            if (direction.sqrMagnitude <= 0.0001f)
            {
                return false;
            }

            targetAngle = direction.AngleFlat();
            debugCombatHoverTargetLabel = target.LabelShortCap;
            debugCombatHoverTargetCanShoot = true;
            return true;
        }

        /// <summary>
        /// Takes the selected turret's target from its current target, then from its last VTOL
        /// target request, then from a fresh auto-target search if auto-targeting is on. Only Thing
        /// targets count. The facing comes from the turret's own facing solution when it provides
        /// one, and otherwise points the nose at the target.
        /// </summary>
        private bool TryGetTurretCombatFacing(out float facingAngle, out Thing target)
        {
            facingAngle = vehicle.FacingAngle;
            target = null;
            VtolVehicleTurret selectedTurret = SelectedCombatDirectionalHoverTurret();
            if (selectedTurret == null)
            {
                return false;
            }

            debugCombatHoverTurretKey = selectedTurret.key;

            LocalTargetInfo targetInfo = selectedTurret.targetInfo;
            if (!targetInfo.IsValid)
            {
                targetInfo = selectedTurret.LastVtolTargetRequest;
            }

            if (!targetInfo.IsValid && selectedTurret.AutoTarget)
            {
                TargetingHelper.TryGetTarget(selectedTurret, ref targetInfo);
            }

            if (!targetInfo.IsValid || !targetInfo.HasThing)
            {
                return false;
            }

            target = targetInfo.Thing;
            debugCombatHoverTargetLabel = target.LabelShortCap;
            bool canShootSelectedTurretTarget =
                IsValidCombatDirectionalHoverTarget(target, requireCanShoot: true) &&
                selectedTurret.InRange(targetInfo);
            debugCombatHoverTargetCanShoot = canShootSelectedTurretTarget;
            // With the out-of-range option on, the vehicle turns toward a selected target it
            // cannot shoot yet, so it is already aligned when the target comes within reach.
            if (!Props.combatDirectionalHoverTurnEvenOutOfRange && !canShootSelectedTurretTarget)
            {
                return false;
            }

            if (Props.combatDirectionalHoverRequireLineOfSight &&
                !GenSight.LineOfSight(vehicle.RealPosition.ToIntVec3(), target.Position, vehicle.Map))
            {
                return false;
            }

            if (selectedTurret.TryGetVehicleFacingForTarget(
                target.DrawPos,
                out facingAngle))
            {
                return true;
            }

            Vector3 direction = target.DrawPos - vehicle.RealPosition;
            direction.y = 0f;
            if (direction.sqrMagnitude <= 0.0001f)
            {
                return false;
            }

            facingAngle = direction.AngleFlat();
            return true;
        }

        /// <summary>
        /// A configured key picks that turret if it exists. If it is missing, the search falls
        /// through to the first VTOL turret only when fallback is allowed. That search tests each
        /// turret against a point one unit ahead of the nose and takes the first one that yields a
        /// facing solution and has a target.
        /// </summary>
        private VtolVehicleTurret SelectedCombatDirectionalHoverTurret()
        {
            if (vehicle.CompVehicleTurrets?.Turrets == null)
            {
                return null;
            }

            IReadOnlyList<VehicleTurret> turrets = vehicle.CompVehicleTurrets.Turrets;
            if (!Props.combatDirectionalHoverTurretKey.NullOrEmpty())
            {
                for (int i = 0; i < turrets.Count; i++)
                {
                    if (turrets[i] is VtolVehicleTurret turret && turret.key == Props.combatDirectionalHoverTurretKey)
                    {
                        return turret;
                    }
                }

                if (!Props.combatDirectionalHoverUseAnyTurretIfKeyMissing)
                {
                    return null;
                }
            }

            for (int i = 0; i < turrets.Count; i++)
            {
                if (turrets[i] is VtolVehicleTurret turret &&
                    turret.TryGetVehicleFacingForTarget(
                        vehicle.RealPosition + Quaternion.Euler(0f, vehicle.FacingAngle, 0f) * Vector3.forward,
                        out _) &&
                    HasCombatDirectionalHoverTarget(turret))
                {
                    return turret;
                }
            }

            return null;
        }

        /// <summary>
        /// Uses the same three target sources, in the same order, as the selected-turret facing
        /// search.
        /// </summary>
        private static bool HasCombatDirectionalHoverTarget(VtolVehicleTurret turret)
        {
            if (turret.targetInfo.IsValid && turret.targetInfo.HasThing)
            {
                return true;
            }

            if (turret.LastVtolTargetRequest.IsValid &&
                turret.LastVtolTargetRequest.HasThing)
            {
                return true;
            }

            LocalTargetInfo target = default;
            return turret.AutoTarget &&
                TargetingHelper.TryGetTarget(turret, ref target) &&
                target.HasThing;
        }

        /// <summary>
        /// Micro-moves and combat hovers have their own speed caps; the requested arrival facing
        /// uses the general hover cap. Each cap is at least 0.001.
        /// </summary>
        private float DirectionalHoverMaxSpeed()
        {
            switch (hoverFacingSource)
            {
                case HoverFacingSource.MicroMovePreserveFacing:
                    return Mathf.Max(0.001f, Props.microMoveMaxSpeed);
                case HoverFacingSource.CombatTarget:
                case HoverFacingSource.TurretTarget:
                    return Mathf.Max(0.001f, Props.combatDirectionalHoverMaxSpeed);
            }

            return Mathf.Max(0.001f, Props.directionalHoverMaxSpeed);
        }

        /// <summary>
        /// Micro-moves use their own acceleration and deceleration, giving short repositioning hops
        /// a different feel from travel.
        /// </summary>
        private float AccelerationPerTick()
        {
            return hoverFacingSource == HoverFacingSource.MicroMovePreserveFacing
                ? Mathf.Max(0.001f, Props.microMoveAccelerationPerTick)
                : Mathf.Max(0.001f, Props.accelerationPerTick);
        }

        private float DecelerationPerTick()
        {
            return hoverFacingSource == HoverFacingSource.MicroMovePreserveFacing
                ? Mathf.Max(0.001f, Props.microMoveDecelerationPerTick)
                : Mathf.Max(0.001f, Props.decelerationPerTick);
        }

        /// <summary>
        /// Turret auto-targets come first; the map's attack-target cache is searched only when no
        /// turret offers a valid target.
        /// </summary>
        private Thing BestCombatDirectionalHoverTarget()
        {
            return BestVehicleTurretAutoTarget() ?? BestAttackTargetCacheTarget();
        }

        /// <summary>
        /// Scores each auto-targeting turret's candidate as priority x 1000 minus distance, so
        /// priority normally dominates. For example, priority 1 at 20 cells scores 980, which beats
        /// priority 0.5 at 5 cells (495). Non-attack-target things score only by nearness.
        /// </summary>
        private Thing BestVehicleTurretAutoTarget()
        {
            if (vehicle.CompVehicleTurrets?.Turrets == null)
            {
                return null;
            }

            Thing bestTarget = null;
            float bestScore = float.MinValue;
            // The same target variable is reused across turrets and passed by reference into each
            // search.
            LocalTargetInfo target = default;
            foreach (VehicleTurret turret in vehicle.CompVehicleTurrets.Turrets)
            {
                if (!turret.AutoTarget)
                {
                    continue;
                }

                if (!TargetingHelper.TryGetTarget(turret, ref target) ||
                    !target.HasThing)
                {
                    continue;
                }

                Thing thing = target.Thing;
                if (!IsValidCombatDirectionalHoverTarget(thing, requireCanShoot: true))
                {
                    continue;
                }

                float distance = Vector3.Distance(vehicle.RealPosition, thing.DrawPos);
                float score = thing is IAttackTarget attackTarget
                    ? attackTarget.TargetPriorityFactor * 1000f - distance
                    : -distance;
                if (score > bestScore)
                {
                    bestScore = score;
                    bestTarget = thing;
                }
            }

            return bestTarget;
        }

        /// <summary>
        /// Searches every potential target the map's cache holds for this vehicle. Targets whose
        /// threat is disabled and those that are not auto-targetable are skipped, and the remaining
        /// ones are scored like turret targets.
        /// </summary>
        private Thing BestAttackTargetCacheTarget()
        {
            if (vehicle.Map?.attackTargetsCache == null || vehicle.Faction == null)
            {
                return null;
            }

            Thing bestTarget = null;
            float bestScore = float.MinValue;
            foreach (IAttackTarget attackTarget in
                vehicle.Map.attackTargetsCache.GetPotentialTargetsFor(vehicle))
            {
                Thing thing = attackTarget?.Thing;
                if (!IsValidCombatDirectionalHoverTarget(thing, requireCanShoot: true) ||
                    attackTarget.ThreatDisabled(vehicle) ||
                    !AttackTargetFinder.IsAutoTargetable(attackTarget))
                {
                    continue;
                }

                float distance = Vector3.Distance(vehicle.RealPosition, thing.DrawPos);
                float score = attackTarget.TargetPriorityFactor * 1000f - distance;
                if (score > bestScore)
                {
                    bestScore = score;
                    bestTarget = thing;
                }
            }

            return bestTarget;
        }

        /// <summary>
        /// A valid target is a live, hostile, non-downed thing other than the vehicle, on the same
        /// map and within combatDirectionalHoverEngageRange of the real position. When asked, it
        /// must also be shootable from the air and in line of sight if line of sight is required.
        /// </summary>
        private bool IsValidCombatDirectionalHoverTarget(Thing target, bool requireCanShoot)
        {
            if (target == null ||
                target.Destroyed ||
                target == vehicle ||
                target.Map != vehicle.Map ||
                !vehicle.HostileTo(target))
            {
                return false;
            }

            if (target is Pawn targetPawn && (targetPawn.Dead || targetPawn.Downed))
            {
                return false;
            }

            if (Vector3.Distance(vehicle.RealPosition, target.DrawPos) > Props.combatDirectionalHoverEngageRange)
            {
                return false;
            }

            if (requireCanShoot && !VtolCombatUtility.CanAirborneVehicleShootTarget(vehicle, target))
            {
                return false;
            }

            return !Props.combatDirectionalHoverRequireLineOfSight ||
                GenSight.LineOfSight(vehicle.RealPosition.ToIntVec3(), target.Position, vehicle.Map);
        }

        /// <summary>
        /// Scales only the horizontal axes; y stays 1 so the draw layer height is unaffected.
        /// </summary>
        private void TickDrawTransform()
        {
            float scale = vehicle.CurrentDrawScale;
            vehicle.Transform.scale = new Vector3(scale, 1f, scale);

            if (vehicle.GroundGridAttached)
            {
                vehicle.ApplyVtolGroundDrawRotation();
                return;
            }

            if (vehicle.IsAirborne)
            {
                vehicle.ApplyVtolLogicalRotation();
                vehicle.Transform.rotation = VtolHitboxUtility.AirborneDrawAngle(vehicle);
            }
        }

        /// <summary>
        /// Pulls the movement direction toward the nose by the blend. Example: at blend 0.5, a
        /// target due east with the nose north gives a northeast heading. If the two directions
        /// cancel out, the unbent target direction is used.
        /// </summary>
        private Vector3 FixedWingAdjustedMoveDirection(
            Vector3 targetDirection,
            float fixedWingBlend)
        {
            if (targetDirection == Vector3.zero || fixedWingBlend <= 0f)
            {
                return targetDirection;
            }

            Vector3 forward = Quaternion.Euler(0f, vehicle.FacingAngle, 0f) * Vector3.forward;
            Vector3 biased = Vector3.Lerp(targetDirection, forward, fixedWingBlend);
            biased.y = 0f;
            return biased.sqrMagnitude > 0.0001f
                ? biased.normalized
                : targetDirection;
        }

        /// <summary>
        /// With no fixed-wing blend, the velocity vector simply moves toward the desired one, like
        /// a helicopter. With blend, a second velocity is built whose heading turns at a limited
        /// rate and whose speed changes separately. The two are mixed by the blend, angle and speed
        /// each by its own amount. Near zero speed, the plain vector step is used, because its
        /// heading is undefined.
        /// </summary>
        private Vector3 BlendedFlightVelocity(
            Vector3 currentVelocity,
            Vector3 desiredDirection,
            float desiredSpeed,
            float velocityChange,
            float fixedWingBlend)
        {
            Vector3 desiredVelocity = desiredDirection * desiredSpeed;
            if (fixedWingBlend <= 0f)
            {
                return Vector3.MoveTowards(
                    currentVelocity,
                    desiredVelocity,
                    velocityChange);
            }

            float currentHorizontalSpeed = currentVelocity.magnitude;
            if (currentHorizontalSpeed <= 0.001f ||
                desiredSpeed <= 0.001f ||
                desiredDirection.sqrMagnitude <= 0.0001f)
            {
                return Vector3.MoveTowards(
                    currentVelocity,
                    desiredVelocity,
                    velocityChange);
            }

            Vector3 normalVelocity = Vector3.MoveTowards(
                currentVelocity,
                desiredVelocity,
                velocityChange);
            // Example: with turnSpeed 3 and fixedWingVelocityTurnRateFactor 0.5, the flight path
            // can swing at most 1.5 degrees per tick.
            float maxTurnAngle = Mathf.Max(
                0.01f,
                Props.turnSpeed *
                    Mathf.Max(0.01f, Props.fixedWingVelocityTurnRateFactor));
            float constrainedAngle = Mathf.MoveTowardsAngle(
                currentVelocity.AngleFlat(),
                desiredDirection.AngleFlat(),
                maxTurnAngle);
            float constrainedSpeed = Mathf.MoveTowards(
                currentHorizontalSpeed,
                desiredSpeed,
                velocityChange);

            if (fixedWingBlend >= 1f)
            {
                return Quaternion.Euler(0f, constrainedAngle, 0f) *
                    Vector3.forward * constrainedSpeed;
            }

            float normalSpeed = normalVelocity.magnitude;
            if (normalSpeed <= 0.001f)
            {
                return Quaternion.Euler(0f, constrainedAngle, 0f) *
                    Vector3.forward * constrainedSpeed;
            }

            float blendedAngle = Mathf.LerpAngle(
                normalVelocity.AngleFlat(),
                constrainedAngle,
                fixedWingBlend);
            float blendedSpeed = Mathf.Lerp(
                normalSpeed,
                constrainedSpeed,
                fixedWingBlend);
            return Quaternion.Euler(0f, blendedAngle, 0f) *
                Vector3.forward * blendedSpeed;
        }

        /// <summary>
        /// The product of the speed ramp, the distance ramp and the configured bias, clamped to
        /// 0..1. Example: min speed 0.05, full speed 0.15 and current speed 0.1 give 0.5. Disable
        /// radius 3, full radius 8 and distance 5.5 give 0.5. A bias of 0.8 then makes the blend
        /// 0.2, and the blend falls to zero near the target or at low speed.
        /// </summary>
        private float FixedWingBlend(float distanceToTarget, float currentSpeed)
        {
            return Mathf.Clamp01(
                FixedWingSpeedBlend(currentSpeed) *
                FixedWingArrivalBlend(distanceToTarget) *
                Props.fixedWingForwardBias);
        }

        private float FixedWingSpeedBlend(float currentSpeed)
        {
            return Mathf.InverseLerp(
                Props.fixedWingMinSpeed,
                Props.fixedWingFullSpeed,
                currentSpeed);
        }

        private float FixedWingArrivalBlend(float distanceToTarget)
        {
            return Mathf.InverseLerp(
                Props.fixedWingArrivalDisableRadius,
                Props.fixedWingArrivalFullRadius,
                distanceToTarget);
        }

        /// <summary>
        /// Keeps the real position between 1 and size minus 2 on each axis, for example 1..248 on a
        /// 250 cell map. The velocity component on a clamped axis is zeroed so the vehicle does not
        /// keep pushing into the border.
        /// </summary>
        private void ClampFlightPositionAndVelocity()
        {
            if (vehicle.Map == null)
            {
                return;
            }

            float minAxis = 1f;
            float maxX = vehicle.Map.Size.x - 2f;
            float maxZ = vehicle.Map.Size.z - 2f;
            float clampedX = Mathf.Clamp(vehicle.RealPosition.x, minAxis, maxX);
            float clampedZ = Mathf.Clamp(vehicle.RealPosition.z, minAxis, maxZ);

            if (!Mathf.Approximately(clampedX, vehicle.RealPosition.x))
            {
                vehicle.RealPosition.x = clampedX;
                vehicle.FlightVelocity.x = 0f;
            }
            if (!Mathf.Approximately(clampedZ, vehicle.RealPosition.z))
            {
                vehicle.RealPosition.z = clampedZ;
                vehicle.FlightVelocity.z = 0f;
            }
        }

        /// <summary>
        /// Picks the map side from the dominant axis of the world direction, with ties going to x.
        /// It then holds the vehicle's other coordinate, clamped into the inner band. The margin is
        /// half the larger footprint side, rounded up and at least 1. Example: a 3x5 vehicle on a
        /// 250 map heading east gets x = 250 - 1 - 3 = 246, with z clamped to 3..246.
        /// </summary>
        private Vector3 DepartureEdgeTarget(Vector2 direction)
        {
            if (vehicle.Map == null)
            {
                return vehicle.TargetPosition;
            }

            // A zero real position is treated as unset and replaced by the pawn's cell centre.
            Vector3 origin = vehicle.RealPosition == default ? vehicle.Position.ToVector3Shifted() : vehicle.RealPosition;
            int edgeMargin = Mathf.Max(1, Mathf.CeilToInt(Mathf.Max(vehicle.def.Size.x, vehicle.def.Size.z) / 2f));
            if (Mathf.Abs(direction.x) >= Mathf.Abs(direction.y))
            {
                float x = direction.x >= 0f ? vehicle.Map.Size.x - 1 - edgeMargin : edgeMargin;
                return new Vector3(x, 0f, Mathf.Clamp(origin.z, edgeMargin, vehicle.Map.Size.z - 1 - edgeMargin));
            }

            float z = direction.y >= 0f ? vehicle.Map.Size.z - 1 - edgeMargin : edgeMargin;
            return new Vector3(Mathf.Clamp(origin.x, edgeMargin, vehicle.Map.Size.x - 1 - edgeMargin), 0f, z);
        }

        /// <summary>
        /// Completes the departure once the pawn's cell is within a cell of the border, or once the
        /// real position has reached the edge target along the departure direction, minus
        /// arrivalRadius. Example: for direction (1, 0), target x 246 and arrivalRadius 0.5, any x
        /// of 245.5 or more counts.
        /// </summary>
        private void TryCompleteMapDeparture()
        {
            if (pendingFlightPath.NullOrEmpty() || vehicle.Map == null)
            {
                return;
            }

            bool crossedOutgoingEdge = vehicle.Position.x <= 1 || vehicle.Position.z <= 1 ||
                vehicle.Position.x >= vehicle.Map.Size.x - 2 || vehicle.Position.z >= vehicle.Map.Size.z - 2;
            bool pastDepartureTarget = Vector2.Dot(
                new Vector2(vehicle.RealPosition.x - vehicle.TargetPosition.x, vehicle.RealPosition.z - vehicle.TargetPosition.z),
                pendingDepartureDirection) >= -Props.arrivalRadius;

            if (!crossedOutgoingEdge && !pastDepartureTarget)
            {
                return;
            }

            // The origin tile and the pending data are copied before anything else. Despawning
            // removes the map, and the fields are cleared so that this handover runs only once.
            PlanetTile originTile = vehicle.Map.Tile;
            List<FlightNode> pendingPath = pendingFlightPath;
            IArrivalAction arrivalAction = pendingArrivalAction;
            pendingFlightPath = null;
            pendingArrivalAction = null;
            pendingDepartureDirection = Vector2.up;

            // The vehicle is attached to the ground grid before it despawns, so it leaves the map
            // as an ordinary grounded vehicle at its current cell.
            if (!vehicle.GroundGridAttached)
            {
                VtolGroundGridUtility.AttachToGroundGrid(
                    vehicle,
                    vehicle.Position,
                    VtolVehiclePawn.Rot8FromAngle(vehicle.FacingAngle));
            }

            if (vehicle.Spawned)
            {
                if (vehicle.CurJobDef == VtolJobDefOf.VTOLVehicle_Launch)
                {
                    vehicle.jobs.EndCurrentJob(JobCondition.Succeeded, startNewJob: false);
                }
                vehicle.DeSpawn(DestroyMode.Vanish);
            }

            if (vehicle.Faction == Faction.OfPlayer)
            {
                Messages.Message("VF_AerialVehicleLeft".Translate(vehicle.LabelShort), MessageTypeDefOf.PositiveEvent);
            }

            // World flight starts from the map's tile and follows the same path and arrival action
            // that BeginDepartingMap stored.
            AerialVehicleInFlight aerialVehicleInFlight = AerialVehicleInFlight.Create(vehicle, originTile);
            aerialVehicleInFlight.OrderFlyToTiles(pendingPath, arrivalAction);
            vehicle.EventRegistry[VehicleEventDefOf.AerialVehicleLeftMap].ExecuteEvents();
            Find.ColonistBar.MarkColonistsDirty();
            MainTabWindowUtility.NotifyAllPawnTables_PawnsChanged();
        }

        /// <summary>
        /// Keeps the pawn's logical cell in step with the fractional flight position. The hitbox
        /// and map mesh are refreshed only when the cell actually changes and stays on the map.
        /// </summary>
        private void SyncThingPosition()
        {
            if (!vehicle.Spawned || vehicle.Map == null)
            {
                return;
            }

            IntVec3 newPosition = vehicle.RealPosition.ToIntVec3();
            if (!newPosition.InBounds(vehicle.Map) || newPosition == vehicle.Position)
            {
                return;
            }

            vehicle.Position = newPosition;
            VtolHitboxUtility.SyncAirborneVehicleHitbox(vehicle);
            vehicle.Map.mapDrawer.MapMeshDirty(newPosition, MapMeshFlagDefOf.Things, true);
        }

        /// <summary>
        /// While on the ground, or with zero amplitude, the offset eases back to zero and is
        /// cleared once it is negligible. In flight, a new random offset within plus or minus the
        /// amplitude on x and z is picked every flightJitterTargetIntervalTicks, with at least 1.
        /// </summary>
        private void TickVisualJitter()
        {
            if (DrawProgress <= 0f || Props.flightJitterAmplitude == Vector2.zero)
            {
                visualJitterTarget = Vector3.zero;
                SmoothVisualJitterToTarget();
                if (visualJitterOffset.sqrMagnitude <= 0.000001f)
                {
                    ResetVisualJitter();
                }

                return;
            }

            if (Find.TickManager.TicksGame >= nextVisualJitterTargetTick)
            {
                visualJitterTarget = new Vector3(
                    Rand.Range(-Props.flightJitterAmplitude.x, Props.flightJitterAmplitude.x),
                    0f,
                    Rand.Range(-Props.flightJitterAmplitude.y, Props.flightJitterAmplitude.y));
                nextVisualJitterTargetTick = Find.TickManager.TicksGame + Mathf.Max(1, Props.flightJitterTargetIntervalTicks);
            }

            SmoothVisualJitterToTarget();
        }

        /// <summary>
        /// SmoothDamp is run with a time step of 1, so the smooth time and maximum speed are
        /// measured in ticks. The y axis is flattened every time so the wobble stays horizontal.
        /// </summary>
        private void SmoothVisualJitterToTarget()
        {
            float smoothTime = Mathf.Max(0.001f, Props.flightJitterSmoothTimeTicks);
            float maxSpeed = Mathf.Max(0.001f, Props.flightJitterMaxSpeed);
            visualJitterOffset = Vector3.SmoothDamp(visualJitterOffset, visualJitterTarget, ref visualJitterVelocity, smoothTime, maxSpeed, 1f);
            visualJitterOffset.y = 0f;
            visualJitterVelocity.y = 0f;
        }

        /// <summary>
        /// Also resets the rotational wobble, so one call clears both.
        /// </summary>
        private void ResetVisualJitter()
        {
            visualJitterOffset = Vector3.zero;
            visualJitterTarget = Vector3.zero;
            visualJitterVelocity = Vector3.zero;
            nextVisualJitterTargetTick = 0;
            ResetVisualAngleJitter();
        }

        /// <summary>
        /// Uses the same scheme as the positional wobble, but for a single angle in degrees, and
        /// eases back to zero on the ground.
        /// </summary>
        private void TickVisualAngleJitter()
        {
            float drawProgress = DrawProgress;
            float amplitudeDegrees = Mathf.Max(0f, Props.flightAngleJitterAmplitude);
            if (drawProgress <= 0f || amplitudeDegrees <= 0f)
            {
                SmoothVisualAngleJitterToTarget(0f);
                if (Mathf.Abs(visualAngleJitterOffset) <= 0.001f)
                {
                    ResetVisualAngleJitter();
                }

                return;
            }

            if (Find.TickManager.TicksGame >= nextVisualAngleJitterTargetTick)
            {
                visualAngleJitterTarget = Rand.Range(-amplitudeDegrees, amplitudeDegrees);
                nextVisualAngleJitterTargetTick = Find.TickManager.TicksGame + Mathf.Max(1, Props.flightAngleJitterTargetIntervalTicks);
            }

            SmoothVisualAngleJitterToTarget(visualAngleJitterTarget);
        }

        private void SmoothVisualAngleJitterToTarget(float target)
        {
            float smoothTime = Mathf.Max(0.001f, Props.flightAngleJitterSmoothTimeTicks);
            float maxSpeed = Mathf.Max(0.001f, Props.flightAngleJitterMaxSpeed);
            // SmoothDampAngle takes the shortest way around the circle toward the target.
            visualAngleJitterOffset = Mathf.SmoothDampAngle(visualAngleJitterOffset, target, ref visualAngleJitterVelocity, smoothTime, maxSpeed, 1f);
        }

        private void ResetVisualAngleJitter()
        {
            visualAngleJitterOffset = 0f;
            visualAngleJitterTarget = 0f;
            visualAngleJitterVelocity = 0f;
            nextVisualAngleJitterTargetTick = 0;
        }

        /// <summary>
        /// A footprint is landable when it has no roof, no impassable, fogged or off-map cell, and
        /// no impassable thing other than the vehicle itself.
        /// </summary>
        private bool CanLandAt(IntVec3 cell)
        {
            return !LandingFootprintHasRoof(cell) &&
                !LandingFootprintHasImpassableTerrain(cell) &&
                !LandingFootprintImpassableThings(cell).Any();
        }

        /// <summary>
        /// Returns true without drawing fuel when there is no fuel component or consumption is
        /// zero. It returns false when the tank is already empty, or when this tick's draw empties
        /// it, so the tick that burns the last fuel already triggers the emergency.
        /// </summary>
        private bool ConsumeFuel()
        {
            if (vehicle.CompFueledTravel == null || Props.fuelConsumptionPerTick <= 0f)
            {
                return true;
            }

            if (vehicle.CompFueledTravel.EmptyTank)
            {
                return false;
            }

            vehicle.CompFueledTravel.ConsumeFuel(Props.fuelConsumptionPerTick);
            return !vehicle.CompFueledTravel.EmptyTank;
        }

        /// <summary>
        /// Same conditions as ConsumeFuel, but it only checks and draws nothing.
        /// </summary>
        private bool HasFuelForFlight()
        {
            return vehicle.CompFueledTravel == null ||
                Props.fuelConsumptionPerTick <= 0f ||
                !vehicle.CompFueledTravel.EmptyTank;
        }

        /// <summary>
        /// Called when fuel runs out in flight. It drops any pending departure and tries to come
        /// down on the current cell. A clear footprint lands normally, and obstacles that can be
        /// destroyed are broken through at the cost of hull damage. Anything else destroys the
        /// vehicle.
        /// </summary>
        private void ResolveEmergencyLanding()
        {
            if (!vehicle.Spawned || vehicle.Map == null || vehicle.Destroyed)
            {
                return;
            }

            pendingFlightPath = null;
            pendingArrivalAction = null;
            pendingDepartureDirection = Vector2.up;
            if (vehicle.CompVehicleLauncher != null)
            {
                vehicle.CompVehicleLauncher.inFlight = false;
            }

            IntVec3 emergencyCell = vehicle.Position;
            if (CanLandAt(emergencyCell))
            {
                Messages.Message(
                    "VTOL_EmergencyLanding".Translate(vehicle.LabelShort),
                    vehicle,
                    MessageTypeDefOf.NeutralEvent,
                    false);
                // There is no landing animation here: the vehicle attaches to the ground at once
                // and its ignition is cut.
                ForceLandNow(emergencyCell);
                return;
            }

            if (TryClearLandingObstacles(emergencyCell, out int aircraftDamage))
            {
                if (aircraftDamage >= vehicle.HitPoints)
                {
                    CrashDestroy("VTOL_CrashDestroyed".Translate(vehicle.LabelShort));
                    return;
                }

                vehicle.TakeDamage(new DamageInfo(DamageDefOf.Blunt, aircraftDamage));
                if (vehicle.Destroyed)
                {
                    return;
                }

                Messages.Message(
                    "VTOL_CrashLanding".Translate(vehicle.LabelShort, aircraftDamage),
                    vehicle,
                    MessageTypeDefOf.NegativeEvent,
                    false);
                ForceLandNow(emergencyCell);
                return;
            }

            CrashDestroy("VTOL_CrashDestroyed".Translate(vehicle.LabelShort));
        }

        /// <summary>
        /// Skips the Landing phase entirely. It attaches to the ground grid if needed, zeroes all
        /// motion and hover state, and leaves the vehicle Grounded with ignition off.
        /// </summary>
        private void ForceLandNow(IntVec3 landingCell)
        {
            if (!vehicle.GroundGridAttached)
            {
                VtolGroundGridUtility.AttachToGroundGrid(vehicle, landingCell, VtolVehiclePawn.Rot8FromAngle(vehicle.FacingAngle));
            }

            stateTicks = 0;
            vehicle.RealPosition = vehicle.Position.ToVector3Shifted();
            vehicle.TargetPosition = vehicle.RealPosition;
            vehicle.FlightVelocity = Vector3.zero;
            vehicle.FacingAngularVelocity = 0f;
            currentMoveSpeedLimit = Props.moveSpeed;
            ResetVisualJitter();
            ClearDirectionalHover();
            ClearRequestedArrivalFacing();
            vehicle.FlightState = VtolFlightState.Grounded;
            vehicle.ignition.Drafted = false;
            vehicle.ApplyVtolGroundDrawRotation();
        }

        /// <summary>
        /// Fails on bad terrain, a roof, or any blocker that does not use hit points or is already
        /// destroyed. Otherwise the damage is the sum of ceil(hit points x
        /// landingCollisionDamageFactor) over the blockers. Example: blockers with 300 and 100 hit
        /// points at factor 0.1 cost 30 + 10 = 40. The blockers are destroyed only if that damage
        /// is below the vehicle's hit points.
        /// </summary>
        private bool TryClearLandingObstacles(IntVec3 landingCell, out int aircraftDamage)
        {
            aircraftDamage = 0;
            if (LandingFootprintHasImpassableTerrain(landingCell))
            {
                return false;
            }

            if (LandingFootprintHasRoof(landingCell))
            {
                return false;
            }

            // A multi-cell thing appears in the thing list of every cell it covers, so duplicates
            // are removed before damage is summed.
            List<Thing> targets = LandingFootprintImpassableThings(landingCell).Distinct().ToList();
            foreach (Thing target in targets)
            {
                if (target.Destroyed || !target.def.useHitPoints || target.HitPoints <= 0)
                {
                    return false;
                }

                aircraftDamage += Mathf.CeilToInt(target.HitPoints * Props.landingCollisionDamageFactor);
            }

            if (aircraftDamage >= vehicle.HitPoints)
            {
                return false;
            }

            foreach (Thing target in targets)
            {
                if (!target.Destroyed)
                {
                    target.Destroy(DestroyMode.KillFinalize);
                }
            }

            return true;
        }

        /// <summary>
        /// Fogged or off-map cells count the same as impassable terrain, so the vehicle never lands
        /// partly off the map or into unexplored ground.
        /// </summary>
        private bool LandingFootprintHasImpassableTerrain(IntVec3 center)
        {
            foreach (IntVec3 cell in LandingFootprint(center))
            {
                if (!cell.InBounds(vehicle.Map) || cell.Fogged(vehicle.Map) || cell.GetTerrain(vehicle.Map).passability == Traversability.Impassable)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Off-map cells are skipped here, since the terrain check already rejects them.
        /// </summary>
        private bool LandingFootprintHasRoof(IntVec3 center)
        {
            if (vehicle.Map == null)
            {
                return false;
            }

            foreach (IntVec3 cell in LandingFootprint(center))
            {
                if (cell.InBounds(vehicle.Map) && cell.GetRoof(vehicle.Map) != null)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Lazily yields every impassable thing on in-bounds footprint cells except the vehicle.
        /// Callers can stop after the first result, or dedupe and collect all of them.
        /// </summary>
        private IEnumerable<Thing> LandingFootprintImpassableThings(IntVec3 center)
        {
            foreach (IntVec3 cell in LandingFootprint(center))
            {
                if (!cell.InBounds(vehicle.Map))
                {
                    continue;
                }

                List<Thing> things = cell.GetThingList(vehicle.Map);
                for (int i = 0; i < things.Count; i++)
                {
                    Thing thing = things[i];
                    if (thing != vehicle &&
                        thing.def.passability == Traversability.Impassable)
                    {
                        yield return thing;
                    }
                }
            }
        }

        /// <summary>
        /// The footprint is the def size centred on the cell and uses the pawn's current Rotation.
        /// </summary>
        private CellRect LandingFootprint(IntVec3 center)
        {
            return GenAdj.OccupiedRect(center, vehicle.Rotation, vehicle.def.Size);
        }

        /// <summary>
        /// Destroys the vehicle as a kill, after posting the crash message on it.
        /// </summary>
        private void CrashDestroy(string message)
        {
            Messages.Message(message, vehicle, MessageTypeDefOf.NegativeEvent, false);
            vehicle.Destroy(DestroyMode.KillFinalize);
        }

        /// <summary>
        /// Keeps a per-tick sustainer alive only while the vehicle is airborne on a map with an
        /// engine sound set, and ends it in every other case. A missing or ended sustainer is
        /// spawned again on the next airborne tick.
        /// </summary>
        private void TickEngineSound()
        {
            if (!vehicle.IsAirborne || Props.engineSoundDef == null || vehicle.Map == null)
            {
                EndEngineSound();
                return;
            }

            if (engineSustainer == null || engineSustainer.Ended)
            {
                engineSustainer = Props.engineSoundDef.TrySpawnSustainer(SoundInfo.InMap(vehicle, MaintenanceType.PerTick));
            }

            engineSustainer?.Maintain();
        }

        private void EndEngineSound()
        {
            engineSustainer?.End();
            engineSustainer = null;
        }

        /// <summary>
        /// Keeps a point at least half a cell inside the map on x and z; height is untouched.
        /// </summary>
        private Vector3 ClampToMap(Vector3 position)
        {
            if (vehicle.Map == null)
            {
                return position;
            }

            position.x = Mathf.Clamp(position.x, 0.5f, vehicle.Map.Size.x - 0.5f);
            position.z = Mathf.Clamp(position.z, 0.5f, vehicle.Map.Size.z - 0.5f);
            return position;
        }

        /// <summary>
        /// Falls back from the world-direction calculation to a direction derived locally from the
        /// vehicle, and to Vector2.up when there is no map or tile.
        /// </summary>
        private Vector2 WorldDirectionTo(PlanetTile destinationTile)
        {
            if (vehicle.Map == null || !destinationTile.Valid)
            {
                return Vector2.up;
            }

            if (VtolWorldFlightUtility.TryWorldDirection(vehicle.Map.Tile, destinationTile, out Vector2 direction))
            {
                return direction;
            }

            return VtolWorldFlightUtility.LocalDepartureDirection(vehicle);
        }

        /// <summary>
        /// Wraps any angle into 0..360; for example -30 becomes 330 and 725 becomes 5.
        /// </summary>
        private static float NormalizeAngle(float angle)
        {
            angle %= 360f;
            if (angle < 0f)
            {
                angle += 360f;
            }

            return angle;
        }
    }
}

/*
 * Extends the vehicle pawn with vertical flight. It keeps a flight state plus a free-floating
 * position, target, velocity and facing angle, and hands movement, take-off, landing and map
 * departure to a flight controller built on first use, while a renderer built the same way draws
 * the aircraft. Each tick runs the base pawn, then the controller, then the renderer, then
 * refreshes the airborne draw registry. Airborne drawing places the body at RealPosition, lifted
 * to a fixed body altitude, rather than at the grid cell. Ground drawing turns the graphic to the
 * free facing angle. Gizmos, float menus and the boarding and disembark checks allow crew and
 * cargo changes only in the plain Grounded state, and one landing spot per map is kept and saved
 * with the other flight fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using SmashTools;
using SmashTools.Rendering;
using SmashTools.Targeting;
using UnityEngine;
using Verse;
using Verse.AI;
using Vehicles;
using Vehicles.World;

namespace VTOLVehicle
{
    public class VtolVehiclePawn : VehiclePawn
    {
        /// <summary>
        /// Created on first use through the FlightController property, so it can still be null when
        /// Destroy runs; that is why Destroy calls Cleanup with the null-conditional operator.
        /// </summary>
        private VtolFlightController flightController;
        private VtolFlightRenderer flightRenderer;
        private AircraftProperties flightProps;
        /// <summary>
        /// At most one auto-landing spot per map, keyed by Map.uniqueID; saving again on the same
        /// map replaces the earlier entry. The values are scribed deep, and the dictionary is
        /// recreated if loading leaves it null.
        /// </summary>
        private Dictionary<int, AircraftLandingSpot> savedLandingSpotsByMap = new Dictionary<int, AircraftLandingSpot>();
        /// <summary>
        /// Raised only for the duration of Destroy, so that CanDisembarkNow and CanDisembarkAllNow
        /// let every pawn out even while airborne.
        /// </summary>
        private bool forceCrewEjectionInProgress;

        /// <summary>
        /// Cached on first read; when the def has no such extension a default AircraftProperties is
        /// used, so callers never get null.
        /// </summary>
        public AircraftProperties FlightProps => flightProps ??= def.GetModExtension<AircraftProperties>() ?? new AircraftProperties();
        public VtolFlightState FlightState;
        /// <summary>
        /// Continuous world position used while airborne. A zero vector is treated as unset:
        /// DrawPos then falls back to the base position and SpawnSetup seeds it from the cell
        /// centre.
        /// </summary>
        public Vector3 RealPosition;
        public Vector3 TargetPosition;
        public Vector3 FlightVelocity;
        /// <summary>
        /// Degrees about the y axis. Code here wraps it with Mathf.Repeat before storing or drawing
        /// rather than assuming it is already in [0, 360).
        /// </summary>
        public float FacingAngle;
        public float FacingAngularVelocity;
        /// <summary>
        /// False once the vehicle has been taken off the ground grid. SpawnSetup detaches an
        /// airborne vehicle whose flag is still true, and ApplyVtolLogicalRotation releases ground
        /// claims while it is false.
        /// </summary>
        public bool GroundGridAttached = true;
        /// <summary>
        /// DepartingMap and Crashing also count as airborne, so those states are drawn and
        /// positioned through the airborne path.
        /// </summary>
        public bool IsAirborne =>
            FlightState == VtolFlightState.TakingOff ||
            FlightState == VtolFlightState.Flying ||
            FlightState == VtolFlightState.Landing ||
            FlightState == VtolFlightState.DepartingMap ||
            FlightState == VtolFlightState.Crashing;
        public bool IsGrounded => FlightState == VtolFlightState.Grounded || FlightState == VtolFlightState.GroundedIdle;
        public bool IsGroundedIdle => FlightState == VtolFlightState.GroundedIdle;
        public bool IsFlying => FlightState == VtolFlightState.Flying || FlightState == VtolFlightState.DepartingMap;
        public bool IsTakingOff => FlightState == VtolFlightState.TakingOff;
        public bool IsLanding => FlightState == VtolFlightState.Landing;
        /// <summary>
        /// Only the plain Grounded state qualifies; GroundedIdle, which SpawnSetup picks when
        /// ignition is drafted, blocks ground work and crew or cargo changes.
        /// </summary>
        public bool CanReceiveGroundWork => FlightState == VtolFlightState.Grounded;
        public bool CanChangeCrewOrCargo => FlightState == VtolFlightState.Grounded;
        public bool ForceCrewEjectionInProgress => forceCrewEjectionInProgress;
        /// <summary>
        /// Passes when there is no fuel comp or the def burns nothing per tick; otherwise the tank
        /// must not be empty.
        /// </summary>
        public bool HasFuelForFlight => CompFueledTravel == null || FlightProps.fuelConsumptionPerTick <= 0f || !CompFueledTravel.EmptyTank;
        public float CurrentDrawProgress => FlightController.DrawProgress;
        /// <summary>
        /// Mathf.Lerp clamps progress to 0..1. Example: flightDrawScale 1.3 at progress 0.5 gives
        /// 1.15, and at progress 0 the aircraft draws at normal size.
        /// </summary>
        public float CurrentDrawScale => Mathf.Lerp(1f, FlightProps.flightDrawScale, CurrentDrawProgress);
        /// <summary>
        /// Adds the controller's visual jitter and wraps into [0, 360); e.g. a facing of 355 plus a
        /// jitter of 10 gives 5.
        /// </summary>
        public float DrawFacingAngle => Mathf.Repeat(FacingAngle + FlightController.VisualAngleJitterOffset, 360f);
        private VtolFlightController FlightController => flightController ?? (flightController = new VtolFlightController(this));
        private VtolFlightRenderer FlightRenderer => flightRenderer ?? (flightRenderer = new VtolFlightRenderer(this));

        public override Vector3 DrawPos
        {
            get
            {
                // While airborne, y is forced to the body altitude plus the def offset, and the
                // jitter offset is scaled by DrawProgress, so it is zero at progress 0.
                if (IsAirborne)
                {
                    Vector3 drawPos = RealPosition == default ? base.DrawPos : RealPosition;
                    drawPos.y = VtolDrawUtility.BodyAltitude + FlightProps.bodyAltitudeOffset;
                    return drawPos + FlightController.VisualJitterOffset * FlightController.DrawProgress;
                }

                return base.DrawPos;
            }
        }

        /// <summary>
        /// These movement and flight-phase methods only forward to the controller and keep no state
        /// of their own.
        /// </summary>
        public void SetMoveTarget(IntVec3 cell)
        {
            FlightController.SetMoveTarget(cell);
        }

        public void SetMoveTarget(IntVec3 cell, float arrivalFacingAngle)
        {
            FlightController.SetMoveTarget(cell, arrivalFacingAngle);
        }

        public bool HasArrivedAtMoveTarget()
        {
            return FlightController.HasArrivedAtMoveTarget();
        }

        public bool TurnToward(float angle)
        {
            return FlightController.TurnToward(angle);
        }

        public bool IsFacingAngle(float angle)
        {
            return FlightController.IsFacingAngle(angle);
        }

        public void RequestTurretTargetingFacing(float angle)
        {
            FlightController.RequestTurretTargetingFacing(angle);
        }

        public void BeginTakeoff()
        {
            FlightController.BeginTakeoff();
        }

        public void BeginLanding()
        {
            FlightController.BeginLanding();
        }

        public void BeginLanding(bool shutdownIgnitionAfterLanding)
        {
            FlightController.BeginLanding(shutdownIgnitionAfterLanding);
        }

        public bool TryBeginLandingAtTarget(IntVec3 landingCell, float facingAngle, bool shutdownIgnitionAfterLanding)
        {
            return FlightController.TryBeginLandingAtTarget(landingCell, facingAngle, shutdownIgnitionAfterLanding);
        }

        /// <summary>
        /// A null spot is ignored. Otherwise the auto-land job is issued as an ordered job, so the
        /// landing runs through the job driver rather than calling the controller directly.
        /// </summary>
        public void BeginAutoLanding(AircraftLandingSpot landingSpot)
        {
            if (landingSpot == null)
            {
                return;
            }

            Job job = JobDriver_VtolAutoLand.MakeJob(landingSpot);
            jobs.TryTakeOrderedJob(job, JobTag.NoTag);
        }

        public void RequestIgnitionOff()
        {
            FlightController.RequestIgnitionOff();
        }

        public void BeginDepartingMap(TargetData<GlobalTargetInfo> targetData, IArrivalAction arrivalAction)
        {
            FlightController.BeginDepartingMap(targetData, arrivalAction);
        }

        public void CancelMapDeparture()
        {
            FlightController.CancelMapDeparture();
        }

        public void EnterMapFlying(IntVec3 edgeCell, IntVec3 targetCell, Rot4 landingRot)
        {
            FlightController.EnterMapFlying(edgeCell, targetCell, landingRot);
        }

        public void EnterMapFlying(IntVec3 edgeCell, IntVec3 targetCell, float landingFacingAngle)
        {
            FlightController.EnterMapFlying(edgeCell, targetCell, landingFacingAngle);
        }

        public override void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            base.SpawnSetup(map, respawningAfterLoad);

            // Only fresh spawns reset the controller, and only when
            // ShouldResetFlightStateForMapSpawn agrees; a load keeps the saved flight state.
            if (!respawningAfterLoad && ShouldResetFlightStateForMapSpawn())
            {
                FlightController.ResetForGroundMapSpawn();
            }

            // Zero vectors mean unset. The position is seeded from the cell centre, and then the
            // target from that position, so a new vehicle starts with its target equal to its
            // position.
            if (RealPosition == default)
            {
                RealPosition = Position.ToVector3Shifted();
            }

            if (TargetPosition == default)
            {
                TargetPosition = RealPosition;
            }

            // An airborne vehicle still flagged as attached is taken off the ground grid after
            // spawning.
            if (IsAirborne && GroundGridAttached)
            {
                VtolGroundGridUtility.DetachFromGroundGrid(this);
            }

            if (IsGrounded)
            {
                // The two grounded states are re-derived from ignition: drafted gives
                // GroundedIdle, anything else gives Grounded.
                FlightState = ignition.Drafted ? VtolFlightState.GroundedIdle : VtolFlightState.Grounded;
            }
        }

        /// <summary>
        /// Vehicles inside an aerial vehicle keep their state. Others reset when grounded or in
        /// take-off, landing or departure, so Flying and Crashing survive a fresh spawn unchanged.
        /// </summary>
        private bool ShouldResetFlightStateForMapSpawn()
        {
            if (this.GetAerialVehicle() != null)
            {
                return false;
            }

            return IsGrounded ||
                   FlightState == VtolFlightState.TakingOff ||
                   FlightState == VtolFlightState.Landing ||
                   FlightState == VtolFlightState.DepartingMap;
        }

        protected override void Tick()
        {
            // Order per tick: base pawn logic, then controller movement, then renderer, then the
            // draw registry sees the state left by both.
            base.Tick();
            FlightController.Tick();
            FlightRenderer.Tick();
            VtolAirborneDrawRegistry.UpdateRegistration(this);
        }

        public override void ExposeData()
        {
            base.ExposeData();

            // Keys carry a vtol prefix. Missing values load as Grounded for the state and true for
            // GroundGridAttached.
            Scribe_Values.Look(ref FlightState, "vtolFlightState", VtolFlightState.Grounded);
            Scribe_Values.Look(ref RealPosition, "vtolRealPosition");
            Scribe_Values.Look(ref TargetPosition, "vtolTargetPosition");
            Scribe_Values.Look(ref FlightVelocity, "vtolFlightVelocity");
            Scribe_Values.Look(ref FacingAngle, "vtolFacingAngle");
            Scribe_Values.Look(ref FacingAngularVelocity, "vtolFacingAngularVelocity");
            Scribe_Values.Look(ref GroundGridAttached, "vtolGroundGridAttached", true);
            Scribe_Collections.Look(ref savedLandingSpotsByMap, "vtolSavedLandingSpotsByMap", LookMode.Value, LookMode.Deep);
            // A save without the dictionary leaves it null after loading; it is replaced with an
            // empty one so later lookups and saves start from an empty set.
            if (Scribe.mode == LoadSaveMode.PostLoadInit && savedLandingSpotsByMap == null)
            {
                savedLandingSpotsByMap = new Dictionary<int, AircraftLandingSpot>();
            }
            // Reading the properties here creates the controller and renderer if needed, so their
            // own scribed state is read into fresh objects on load.
            FlightController.ExposeData();
            FlightRenderer.ExposeData();
        }

        public override void PreApplyDamage(ref DamageInfo dinfo, out bool absorbed)
        {
            // Both damage entry points sync the airborne hitbox before the base damage code runs.
            VtolHitboxUtility.SyncAirborneVehicleHitbox(this);
            base.PreApplyDamage(ref dinfo, out absorbed);
        }

        public override DamageWorker.DamageResult TakeDamage(DamageInfo dinfo, IntVec2 cell)
        {
            VtolHitboxUtility.SyncAirborneVehicleHitbox(this);
            return base.TakeDamage(dinfo, cell);
        }

        public override void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            // The previous flag value is restored in finally, so it is reset even if base.Destroy
            // throws. Teardown order: controller and renderer cleanup, unload everyone only if
            // still spawned, leave the draw registry, then base destroy.
            bool previousForceCrewEjectionInProgress = forceCrewEjectionInProgress;
            forceCrewEjectionInProgress = true;
            try
            {
                flightController?.Cleanup();
                flightRenderer?.Cleanup();
                if (Spawned)
                {
                    DisembarkAllFromInventory();
                }
                VtolAirborneDrawRegistry.Deregister(this);
                base.Destroy(mode);
            }
            finally
            {
                forceCrewEjectionInProgress = previousForceCrewEjectionInProgress;
            }
        }

        public override void DeSpawn(DestroyMode mode = DestroyMode.Vanish)
        {
            // Leaves the airborne draw registry before the base despawn, so a despawned vehicle is
            // not kept registered.
            VtolAirborneDrawRegistry.Deregister(this);
            base.DeSpawn(mode);
        }

        public override void DynamicDrawPhaseAt(DrawPhase phase, Vector3 drawLoc, bool flip = false)
        {
            // Airborne in the Draw phase: the whole airborne sequence runs here and the base draw
            // is skipped. Other phases still fall through to the base.
            if (IsAirborne && phase == DrawPhase.Draw)
            {
                VtolAirborneDrawRegistry.MarkDrawn(this);
                DrawAirborneNow(drawLoc);
                return;
            }

            if (!IsAirborne && phase == DrawPhase.Draw)
            {
                // Grounded vehicles have their transform turned to the free facing angle before
                // the base draws them. The renderer's pre-vehicle layer is drawn at the transform
                // position plus drawLoc.
                if (IsGrounded)
                {
                    ApplyVtolGroundDrawRotation();
                }
                FlightRenderer.DrawBeforeVehicle(Transform.position + drawLoc);
            }

            base.DynamicDrawPhaseAt(phase, drawLoc, flip);
        }

        public void DrawAirborneNow()
        {
            // Draws at DrawPos; nothing happens unless the vehicle is airborne.
            DrawAirborneNow(DrawPos);
        }

        public void DrawAirborneOverFogNow()
        {
            // Sets the fog-overlay flag only for this draw and restores the earlier value in
            // finally. Unlike DrawAirborneNow, it skips the pre-vehicle layer and has no airborne
            // check.
            bool previousDrawingFogOverlay = VtolDrawUtility.DrawingFogOverlay;
            VtolDrawUtility.DrawingFogOverlay = true;
            try
            {
                FlightRenderer.DrawAircraftBody(DrawPos);
                Comps_PostDraw();
                FlightRenderer.DrawAfterVehicle();
            }
            finally
            {
                VtolDrawUtility.DrawingFogOverlay = previousDrawingFogOverlay;
            }
        }

        private void DrawAirborneNow(Vector3 drawLoc)
        {
            if (!IsAirborne)
            {
                return;
            }

            // Layer order: pre-vehicle effects, body, comp post-draws, then after-vehicle effects.
            FlightRenderer.DrawBeforeVehicle(drawLoc);
            FlightRenderer.DrawAircraftBody(drawLoc);
            Comps_PostDraw();
            FlightRenderer.DrawAfterVehicle();
        }

        public override IEnumerable<Gizmo> GetGizmos()
        {
            foreach (Gizmo gizmo in base.GetGizmos())
            {
                // While crew and cargo are locked, matching base commands stay visible but are
                // disabled.
                if (!CanChangeCrewOrCargo && gizmo is Command command)
                {
                    DisableAirborneGroundInteractionCommand(command);
                }

                yield return gizmo;
            }

            // Take-off is offered in either grounded state. Only the first failing check sets the
            // reason: fuel, then local flight permission, then a roof over the footprint, then
            // operator count. Right-click offers saving the current cell as the landing spot.
            if (IsGrounded)
            {
                var takeOff = new Command_ActionWithRightClick
                {
                    defaultLabel = "VTOL_TakeOffLabel".Translate(),
                    defaultDesc = "VTOL_TakeOffDesc".Translate(),
                    icon = VtolContent.TakeOffIcon,
                    Order = FlightProps.takeoffGizmoOrder,
                    action = BeginTakeoff,
                    rightClickAction = ShowSaveLandingSpotFloatMenu
                };

                if (!HasFuelForFlight)
                {
                    takeOff.Disable("VF_OutOfFuel".Translate(LabelShort));
                }
                else if (!VtolWorldFlightUtility.CanUseLocalFlight(this, out TaggedString reason))
                {
                    takeOff.Disable(reason);
                }
                else if (VtolWorldFlightUtility.VehicleFootprintRoofed(this, Map, Position))
                {
                    takeOff.Disable("CommandLaunchGroupFailUnderRoof".Translate());
                }
                else if (!HasEnoughOperators)
                {
                    takeOff.Disable("VF_NotEnoughToOperate".Translate());
                }

                yield return takeOff;
            }
            else if (FlightState == VtolFlightState.Flying)
            {
                var land = new Command_Action
                {
                    defaultLabel = "VTOL_LandLabel".Translate(),
                    defaultDesc = "VTOL_LandDesc".Translate(),
                    icon = VtolContent.LandIcon,
                    Order = FlightProps.landGizmoOrder,
                    action = () => BeginLanding(false)
                };

                if (VtolWorldFlightUtility.VehicleFootprintRoofed(this, Map, RealPosition.ToIntVec3()))
                {
                    land.Disable("CommandLaunchGroupFailUnderRoof".Translate());
                }

                yield return land;
            }

            // Auto-land appears in any flight state once this map has a spot. Left-click lands,
            // right-click offers clearing the spot, and hovering draws the preview.
            AircraftLandingSpot landingSpot = CurrentMapLandingSpot();
            if (landingSpot != null)
            {
                yield return new Command_ActionWithRightClick
                {
                    defaultLabel = "VTOL_AutoLandLabel".Translate(),
                    defaultDesc = "VTOL_AutoLandDesc".Translate(landingSpot.cell),
                    icon = VtolContent.AutoLandIcon,
                    Order = FlightProps.autoLandGizmoOrder,
                    action = BeginSavedAutoLanding,
                    rightClickAction = ShowClearLandingSpotFloatMenu,
                    mouseoverAction = DrawAutoLandingPreview
                };
            }

            // Gizmos from every VtolVehicleGizmoExtension on the def, added only while grounded.
            if (IsGrounded && def.modExtensions != null)
            {
                foreach (VtolVehicleGizmoExtension extension in def.modExtensions.OfType<VtolVehicleGizmoExtension>())
                {
                    foreach (Gizmo gizmo in extension.GetGizmos(this))
                    {
                        yield return gizmo;
                    }
                }
            }
        }

        private void BeginSavedAutoLanding()
        {
            // Ignored while already landing. With no spot saved, the click saves the current cell
            // instead; a spot outside the map bounds is cleared and a rejection message is shown.
            if (FlightState == VtolFlightState.Landing)
            {
                return;
            }

            AircraftLandingSpot landingSpot = CurrentMapLandingSpot();
            if (landingSpot == null)
            {
                SaveCurrentLandingSpot();
                return;
            }

            if (Map == null || !landingSpot.cell.InBounds(Map))
            {
                ClearCurrentMapLandingSpot();
                Messages.Message("VTOL_LandingSpotInvalid".Translate(LabelShort), this, MessageTypeDefOf.RejectInput, false);
                return;
            }

            BeginAutoLanding(landingSpot);
        }

        private void DrawAutoLandingPreview()
        {
            AircraftLandingSpot landingSpot = CurrentMapLandingSpot();
            if (landingSpot == null || Map == null || !landingSpot.cell.InBounds(Map))
            {
                return;
            }

            // Both line ends share the meta-overlay altitude, so the 0.35-wide line runs flat from
            // the aircraft to the centre of the saved cell.
            float altitude = AltitudeLayer.MetaOverlays.AltitudeFor();
            Vector3 from = DrawPos;
            from.y = altitude;
            Vector3 to = landingSpot.cell.ToVector3ShiftedWithAltitude(altitude);
            GenDraw.DrawLineBetween(from, to, VtolContent.AutoLandLineMaterial, 0.35f);
            DrawLandingGhost(landingSpot);
        }

        private void DrawLandingGhost(AircraftLandingSpot landingSpot)
        {
            // The ghost uses the north-facing graphic placed on the footprint centre for the saved
            // cell. It is then turned about the y axis by the saved facing angle rather than by a
            // Rot4.
            Graphic ghostGraphic = GhostUtility.GhostGraphicFor(
                VehicleDef.graphic,
                VehicleDef,
                Vehicles.VehicleGhostUtility.whiteGhostColor);
            Mesh mesh = MeshPool.GridPlane(VehicleDef.graphicData.drawSize);
            Vector3 drawPos = GenThing.TrueCenter(
                landingSpot.cell,
                Rot4.North,
                VehicleDef.Size,
                AltitudeLayer.MetaOverlays.AltitudeFor());
            Graphics.DrawMesh(
                mesh,
                drawPos,
                Quaternion.Euler(0f, landingSpot.facingAngle, 0f),
                ghostGraphic.MatAt(Rot4.North),
                0);
        }

        private void ShowSaveLandingSpotFloatMenu()
        {
            var options = new List<FloatMenuOption>
            {
                new FloatMenuOption("VTOL_SaveLandingSpotLabel".Translate(), SaveCurrentLandingSpot)
            };

            Find.WindowStack.Add(new FloatMenu(options));
        }

        private void SaveCurrentLandingSpot()
        {
            // Requires a spawned vehicle on a map and an unroofed footprint.
            if (!Spawned || Map == null)
            {
                return;
            }

            if (VtolWorldFlightUtility.VehicleFootprintRoofed(this, Map, Position))
            {
                Messages.Message("CommandLaunchGroupFailUnderRoof".Translate(), this, MessageTypeDefOf.RejectInput, false);
                return;
            }

            if (savedLandingSpotsByMap == null)
            {
                savedLandingSpotsByMap = new Dictionary<int, AircraftLandingSpot>();
            }

            // The facing is wrapped into [0, 360) before storing, e.g. -90 is stored as 270.
            savedLandingSpotsByMap[Map.uniqueID] = new AircraftLandingSpot(Position, Mathf.Repeat(FacingAngle, 360f));
            Messages.Message("VTOL_LandingSpotSaved".Translate(LabelShort, Position), this, MessageTypeDefOf.TaskCompletion, false);
        }

        private void ShowClearLandingSpotFloatMenu()
        {
            // A menu always opens. With no spot, its single option has a null action.
            var options = new List<FloatMenuOption>();
            AircraftLandingSpot landingSpot = CurrentMapLandingSpot();
            if (landingSpot == null)
            {
                options.Add(new FloatMenuOption("VTOL_ClearLandingSpotNone".Translate(), null));
            }
            else
            {
                options.Add(new FloatMenuOption("VTOL_ClearLandingSpotLabel".Translate(landingSpot.cell), ClearCurrentMapLandingSpot));
            }

            Find.WindowStack.Add(new FloatMenu(options));
        }

        private void ClearCurrentMapLandingSpot()
        {
            if (Map == null || savedLandingSpotsByMap == null)
            {
                return;
            }

            // Removing a missing key does nothing, but the cleared message is shown either way.
            savedLandingSpotsByMap.Remove(Map.uniqueID);
            Messages.Message("VTOL_LandingSpotCleared".Translate(LabelShort), this, MessageTypeDefOf.TaskCompletion, false);
        }

        /// <summary>
        /// Returns null when there is no map or no entry for this map's unique ID.
        /// </summary>
        private AircraftLandingSpot CurrentMapLandingSpot()
        {
            if (Map == null || savedLandingSpotsByMap == null)
            {
                return null;
            }

            savedLandingSpotsByMap.TryGetValue(Map.uniqueID, out AircraftLandingSpot landingSpot);
            return landingSpot;
        }

        public override IEnumerable<FloatMenuOption> GetFloatMenuOptions(Pawn selPawn)
        {
            // While locked, the base options are replaced by one entry with a null action that
            // explains why boarding is refused.
            if (!CanChangeCrewOrCargo)
            {
                yield return new FloatMenuOption("VTOL_CannotBoardAirborne".Translate(LabelShort), null);
                yield break;
            }

            foreach (FloatMenuOption option in base.GetFloatMenuOptions(selPawn))
            {
                yield return option;
            }
        }

        /// <summary>
        /// Succeeds with an empty reason only in plain Grounded; otherwise it returns the airborne
        /// refusal text.
        /// </summary>
        public bool CanBoardOrLoadNow(out TaggedString reason)
        {
            if (CanChangeCrewOrCargo)
            {
                reason = new TaggedString();
                return true;
            }

            reason = "VTOL_CannotBoardOrLoadAirborne".Translate(LabelShort);
            return false;
        }

        public bool CanDisembarkNow(Pawn pawn, out TaggedString reason)
        {
            // Grounded or forced ejection allows anyone out. Otherwise a pawn in any movement role
            // is refused first, before the per-pawn air-drop check.
            if (CanChangeCrewOrCargo || ForceCrewEjectionInProgress)
            {
                reason = new TaggedString();
                return true;
            }

            if (IsMovementCrew(pawn))
            {
                reason = "VTOL_CannotDisembarkPilotAirborne".Translate(LabelShort);
                return false;
            }

            if (CanAirDropNonPilotCrew(pawn))
            {
                reason = new TaggedString();
                return true;
            }

            reason = "VTOL_CannotDisembarkCrewAirborne".Translate(LabelShort);
            return false;
        }

        public bool CanDisembarkAllNow(out TaggedString reason)
        {
            // Unlike CanDisembarkNow, there is no per-pawn exception while airborne.
            if (CanChangeCrewOrCargo || ForceCrewEjectionInProgress)
            {
                reason = new TaggedString();
                return true;
            }

            reason = "VTOL_CannotDisembarkCrewAirborne".Translate(LabelShort);
            return false;
        }

        private bool IsMovementCrew(Pawn pawn)
        {
            // True when the pawn sits in any handler whose role has the Movement bit set in its
            // handling types.
            foreach (VehicleRoleHandler handler in handlers)
            {
                if ((handler.role.HandlingTypes & HandlingType.Movement) != 0 && handler.thingOwner.Contains(pawn))
                {
                    return true;
                }
            }

            return false;
        }

        private bool CanAirDropNonPilotCrew(Pawn pawn)
        {
            return false;
        }

        private void DisableAirborneGroundInteractionCommand(Command command)
        {
            // Base commands are matched by comparing their label with translated strings, and any
            // Command_ActionPawnDrawer is matched by type; all other commands stay enabled.
            string label = command.defaultLabel;
            if (label == "VF_LoadCargo".Translate())
            {
                command.Disable("VTOL_CannotBoardOrLoadAirborne".Translate(LabelShort));
            }
            else if (label == "VF_DisembarkAllPawns".Translate() || command is Command_ActionPawnDrawer)
            {
                command.Disable("VTOL_CannotDisembarkCrewAirborne".Translate(LabelShort));
            }
        }

        public override string GetInspectString()
        {
            return base.GetInspectString();
        }

        public void DrawDebugLabelOnGUI()
        {
            // Drawn only in god mode on a map with a camera. A projected z below zero means the
            // point is behind the camera, so nothing is drawn.
            if (!DebugSettings.godMode || Map == null)
            {
                return;
            }

            Camera camera = Find.CameraDriver?.GetComponent<Camera>();
            if (camera == null)
            {
                return;
            }

            Vector3 worldPos = DrawPos;
            worldPos.y = VtolDrawUtility.BodyAltitude + FlightProps.bodyAltitudeOffset;
            Vector3 screenPos = camera.WorldToScreenPoint(worldPos);
            if (screenPos.z < 0f)
            {
                return;
            }

            // Screen y counts up from the bottom while GUI y counts down from the top, hence the
            // flip.
            Vector2 anchor = new Vector2(screenPos.x, Screen.height - screenPos.y);
            // Screen pixels per cell, taken from a one-unit x step at the body position. The
            // offsets scale with zoom but never drop below 90 px right and 55 px up; e.g. 64 px
            // per cell on a 3-wide def gives a 320 px offset.
            float screenPixelsPerCell = Vector2.Distance(camera.WorldToScreenPoint(worldPos), camera.WorldToScreenPoint(worldPos + Vector3.right));
            float worldLabelWidth = Mathf.Max(90f, screenPixelsPerCell * (def.Size.x + 2f));
            float worldLabelAboveMargin = Mathf.Max(55f, screenPixelsPerCell * 2f);
            Vector2 labelPos = new Vector2(anchor.x + worldLabelWidth, anchor.y - worldLabelAboveMargin);

            string label = DebugOverlayText();

            // Example: 64 px per cell gives 10, which is raised to 14; 160 px gives 25, which is
            // capped at 22.
            int fontSize = Mathf.Clamp(Mathf.RoundToInt(10f * screenPixelsPerCell / 64f), 14, 22);
            GUIStyle style = new GUIStyle(GUI.skin.label)
            {
                fontSize = fontSize,
                alignment = TextAnchor.UpperLeft,
                richText = false,
                wordWrap = false
            };
            style.normal.textColor = Color.white;
            Vector2 size = style.CalcSize(new GUIContent(label));
            Rect rect = new Rect(labelPos.x, labelPos.y, size.x + 8f, size.y + 6f);
            // A half-transparent black box is drawn behind the text, GUI.color is reset to white
            // for the label, and a leader line runs from the anchor to the box's lower-left
            // corner.
            GUI.color = new Color(0f, 0f, 0f, 0.55f);
            GUI.DrawTexture(rect, BaseContent.WhiteTex);
            GUI.color = Color.white;
            GUI.Label(rect.ContractedBy(3f), label, style);
            Widgets.DrawLine(anchor, new Vector2(rect.xMin, rect.yMax), new Color(0.6f, 0.9f, 1f, 0.9f), 1f);
        }

        private string DebugOverlayText()
        {
            // Directions are measured in the horizontal plane. When the target is within 0.001 or
            // the squared speed is below 1e-6, the facing angle stands in for the missing
            // direction.
            Vector3 toTarget = TargetPosition - RealPosition;
            toTarget.y = 0f;
            float targetDistance = toTarget.MagnitudeHorizontal();
            float travelAngle = targetDistance > 0.001f ? toTarget.AngleFlat() : FacingAngle;
            float velocityAngle = FlightVelocity.MagnitudeHorizontalSquared() > 0.000001f ? FlightVelocity.AngleFlat() : FacingAngle;
            float speed = FlightVelocity.MagnitudeHorizontal();
            float facingDeltaToTravel = Mathf.DeltaAngle(FacingAngle, travelAngle);
            float velocityDeltaToTravel = Mathf.DeltaAngle(velocityAngle, travelAngle);

            AircraftProperties props = FlightProps;
            VtolFlightController controller = FlightController;
            // Computed here for display from the props: speed ramp times distance ramp times
            // forward bias, clamped to 0..1. Example: speed halfway through its ramp (0.5),
            // distance past the full radius (1) and bias 0.8 give 0.4.
            float fixedBlend = Mathf.Clamp01(
                Mathf.InverseLerp(props.fixedWingMinSpeed, props.fixedWingFullSpeed, speed) *
                Mathf.InverseLerp(props.fixedWingArrivalDisableRadius, props.fixedWingArrivalFullRadius, targetDistance) *
                props.fixedWingForwardBias);

            return "VTOL " + def.defName + "\n" +
                   $"state {FlightState} t:{controller.StateTicks} draw:{controller.DrawProgress:0.00}\n" +
                   $"grid {GroundGridAttached} mode {controller.DebugFacingMode}/{controller.DebugHoverFacingSource}\n" +
                   $"pos {RealPosition.x:0.00},{RealPosition.z:0.00} cell {Position.x},{Position.z}\n" +
                   $"target {TargetPosition.x:0.00},{TargetPosition.z:0.00} dist {targetDistance:0.00}\n" +
                   $"speed {speed:0.000} limit {controller.CurrentMoveSpeedLimit:0.000} max {props.moveSpeed:0.000}\n" +
                   $"velAng {velocityAngle:0.0} dVel {velocityDeltaToTravel:0.0}\n" +
                   $"face {FacingAngle:0.0} angVel {FacingAngularVelocity:0.000} dFace {facingDeltaToTravel:0.0}\n" +
                   $"travel {travelAngle:0.0} fixedBlend {fixedBlend:0.00}\n" +
                   $"hoverAngle {controller.DebugHoverFacingAngle:0.0} req {controller.DebugHasRequestedArrivalFacing}:{controller.DebugRequestedArrivalFacingAngle:0.0}\n" +
                   $"combatTurret {controller.DebugCombatHoverTurretKey ?? "-"} target {controller.DebugCombatHoverTargetLabel ?? "-"} shoot {controller.DebugCombatHoverTargetCanShoot}\n" +
                   $"job {CurJobDef?.defName ?? "-"}";
        }

        public static Rot8 Rot8FromAngle(float angle)
        {
            return VtolHitboxUtility.LogicalRotationForAngle(angle);
        }

        public void ApplyVtolGroundDrawRotation()
        {
            // Snaps FullRotation to the logical eight-way rotation, then sets Transform.rotation
            // to the offset from that rotation to FacingAngle.
            Rot8 logicalRotation = ApplyVtolLogicalRotation();
            Transform.rotation = GroundDrawRotationOffset(logicalRotation, FacingAngle);
        }

        public Rot8 ApplyVtolLogicalRotation()
        {
            // FullRotation is assigned only when it differs. While detached from the ground grid,
            // ground claims are released on every call.
            Rot8 logicalRotation = VtolHitboxUtility.AirborneLogicalRotation(this);
            if (FullRotation != logicalRotation)
            {
                FullRotation = logicalRotation;
            }

            if (!GroundGridAttached)
            {
                VtolGroundGridUtility.ReleaseGroundClaims(this);
            }

            return logicalRotation;
        }

        private float GroundDrawRotationOffset(Rot8 rot, float targetAngle)
        {
            // The offset formula depends on which graphic variants are rotated or flipped.
            // DeltaAngle returns a value in [-180, 180]; e.g. the default case with a rotation
            // angle of 45 and a target of 60 gives 15. Diagonals with rotated variants, and a
            // flipped west without a rotated east, use the negated target.
            switch (rot.AsInt)
            {
                case 1:
                    if (VehicleGraphic.EastRotated)
                    {
                        return Mathf.DeltaAngle(rot.AsAngle, targetAngle);
                    }
                    break;
                case 2:
                    if (VehicleGraphic.SouthRotated)
                    {
                        return Mathf.DeltaAngle(rot.AsAngle, targetAngle);
                    }
                    break;
                case 3:
                    if (VehicleGraphic.WestFlipped)
                    {
                        return VehicleGraphic.EastRotated
                            ? Mathf.DeltaAngle(rot.AsAngle, targetAngle)
                            : Mathf.DeltaAngle(0f, -targetAngle);
                    }
                    break;
                case 4:
                case 5:
                    if (VehicleGraphic.EastDiagonalRotated)
                    {
                        return Mathf.DeltaAngle(rot.AsRotationAngle, -targetAngle);
                    }
                    break;
                case 6:
                case 7:
                    if (VehicleGraphic.WestDiagonalRotated)
                    {
                        return Mathf.DeltaAngle(rot.AsRotationAngle, -targetAngle);
                    }
                    break;
            }

            return Mathf.DeltaAngle(rot.AsRotationAngle, targetAngle);
        }

        public Vector3 LocalToWorld(Vector2 localOffset, bool applyAircraftScale = true)
        {
            // Local x maps to world x and local y to world z. The offset is scaled by the draw
            // scale, turned by FacingAngle about y and added to DrawPos. Example: (0, 1) at facing
            // 90 lands at DrawPos plus (1, 0, 0).
            float scale = applyAircraftScale ? CurrentDrawScale : 1f;
            Vector2 scaledOffset = localOffset * scale;
            Vector3 worldOffset = new Vector3(scaledOffset.x, 0f, scaledOffset.y);
            return DrawPos + Quaternion.Euler(0f, FacingAngle, 0f) * worldOffset;
        }

        public Vector3 LocalToWorldDraw(Vector2 localOffset, bool applyAircraftScale = true)
        {
            // Same as LocalToWorld, but turned by the jittered DrawFacingAngle, so attached parts
            // follow the drawn body.
            float scale = applyAircraftScale ? CurrentDrawScale : 1f;
            Vector2 scaledOffset = localOffset * scale;
            Vector3 worldOffset = new Vector3(scaledOffset.x, 0f, scaledOffset.y);
            return DrawPos + Quaternion.Euler(0f, DrawFacingAngle, 0f) * worldOffset;
        }

        public float LocalAngleToWorld(float localAngle)
        {
            float worldAngle = FacingAngle + localAngle;
            // The C# % operator keeps the sign, so negatives need the extra step; e.g. facing 10
            // and local -40 give -30, which becomes 330.
            worldAngle %= 360f;
            if (worldAngle < 0f)
            {
                worldAngle += 360f;
            }

            return worldAngle;
        }

        public float LocalAngleToWorldDraw(float localAngle)
        {
            // Same wrap as LocalAngleToWorld, but based on the jittered drawing angle.
            float worldAngle = DrawFacingAngle + localAngle;
            worldAngle %= 360f;
            if (worldAngle < 0f)
            {
                worldAngle += 360f;
            }

            return worldAngle;
        }

        public AircraftLocalTransform LocalTransform(Vector2 localOffset, float localAngle = 0f, bool applyAircraftScale = true)
        {
            // Bundles world position, world angle and the scale that was applied. Position and
            // angle both come from the unjittered FacingAngle; LocalDrawTransform is the jittered
            // counterpart.
            float scale = applyAircraftScale ? CurrentDrawScale : 1f;
            return new AircraftLocalTransform(
                LocalToWorld(localOffset, applyAircraftScale),
                LocalAngleToWorld(localAngle),
                scale);
        }

        public AircraftLocalTransform LocalDrawTransform(Vector2 localOffset, float localAngle = 0f, bool applyAircraftScale = true)
        {
            float scale = applyAircraftScale ? CurrentDrawScale : 1f;
            return new AircraftLocalTransform(
                LocalToWorldDraw(localOffset, applyAircraftScale),
                LocalAngleToWorldDraw(localAngle),
                scale);
        }
    }
}

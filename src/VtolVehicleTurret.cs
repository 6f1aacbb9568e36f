/*
 * Extends a vehicle turret so that, on a VtolVehiclePawn, targets pass through VtolCombatUtility
 * both when set and again at fire time. While idle the turret follows the body's facing, and a
 * tick-counted timer later swings it back to a default angle. With fire points configured, each
 * shot picks a point: the preferred one first, then the others in ring order if arcs rule it out.
 * The shot launches from that point's world position, the cycle advances, and recoil and motes
 * follow that point. Rendering recomputes position, altitude and quantized mesh size from the
 * craft's current draw scale and facing. Definition settings and fire points are copied from the
 * reference turret at construction, spawn and load, with runtime state carried over by key or
 * index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RimWorld;
using SmashTools;
using SmashTools.Rendering;
using UnityEngine;
using Vehicles;
using Vehicles.Rendering;
using Verse;
using Verse.Sound;

namespace VTOLVehicle
{
    public class VtolVehicleTurret : VehicleTurret
    {
        /// <summary>
        /// Added on top of DrawLayerOffset in every turret draw altitude below, so turret quads sit
        /// just above the computed base height.
        /// </summary>
        private const float DrawAltitudeOffset = 0.02f;
        /// <summary>
        /// Sizes are rounded to 1/1000 before asking MeshPool for a plane, so draw scales that
        /// differ only slightly map to one cached mesh (see QuantizedDrawSize).
        /// </summary>
        private const float MeshScalePrecision = 1000f;
        /// <summary>
        /// Gives by-ref access to the base class's private "transform" field, so
        /// UpdateVtolRotationLock and TurretRotationTick can read and write the raw rotation
        /// directly instead of going through TurretRotation.
        /// </summary>
        private static readonly AccessTools.FieldRef<VehicleTurret, SmashTools.Rendering.Transform> TransformRef =
            AccessTools.FieldRefAccess<VehicleTurret, SmashTools.Rendering.Transform>("transform");

        /// <summary>
        /// Holds the last target passed to SetTarget before the airborne shootability filter, so
        /// callers can still see what was asked for even when the turret refused it.
        /// </summary>
        public LocalTargetInfo LastVtolTargetRequest => lastVtolTargetRequest;
        public bool rotateVehicleToTargetWhileTargeting;
        /// <summary>
        /// Number of idle ticks before the turret swings back to its default angle; zero or less
        /// turns the return off (see ShouldUseDefaultReturn).
        /// </summary>
        public int returnToDefaultAfterTicks;
        public bool drawBaseTurret = true;
        public VtolFirePointSelection firePointSelection;
        public VtolFirePointOutOfArcMode firePointOutOfArcMode;
        /// <summary>
        /// Shots per point in LoopPerShotCount mode; values below 1 are treated as 1 when
        /// advancing.
        /// </summary>
        public int shotsPerFirePoint = 1;
        public List<VtolTurretFirePoint> firePoints;

        private LocalTargetInfo lastVtolTargetRequest = LocalTargetInfo.Invalid;
        /// <summary>
        /// False until the first UpdateVtolRotationLock call, so that first call records the facing
        /// without applying a jump from zero.
        /// </summary>
        private bool hasLastBodyFacingAngle;
        private float lastBodyFacingAngle;
        /// <summary>
        /// Counts idle ticks toward returnToDefaultAfterTicks; reset by any valid target or
        /// whenever returning is not allowed.
        /// </summary>
        private int ticksWithoutTarget;
        private bool returningToDefault;
        /// <summary>
        /// Index of the next point to use in the per-shot modes; burstFirePointIndex holds the
        /// index captured when a burst is queued and is the one read in LoopPerBurst mode.
        /// </summary>
        private int currentFirePointIndex;
        private int shotsFiredFromCurrentFirePoint;
        private int burstFirePointIndex;
        /// <summary>
        /// Set only while FireTurret runs, so PostTurretFire, called from inside it, knows which
        /// point fired and at what angle; it is null at all other times, which sends PostTurretFire
        /// down the base path.
        /// </summary>
        private VtolTurretFirePoint firingFirePoint;
        private float firingRotation;
        /// <summary>
        /// Guards against queueing more than one deferred graphics resolve at a time.
        /// </summary>
        private bool firePointGraphicsResolveQueued;

        public VtolVehicleTurret() : base()
        {
        }

        public VtolVehicleTurret(VehiclePawn vehicle) : base(vehicle)
        {
        }

        public VtolVehicleTurret(VehiclePawn vehicle, VehicleTurret reference) : base(vehicle, reference)
        {
            // A turret built from a reference copies its settings and gets fresh fire point
            // copies, with no runtime state to keep.
            SyncVtolDefinitionDataFromReference(rebuildFirePoints: true, preserveFirePointRuntimeState: false);
        }

        /// <summary>
        /// Non-VTOL vehicles skip the extra check; on a VTOL the base validity must hold and the
        /// utility must also accept the current target.
        /// </summary>
        protected override bool TurretTargetValid => base.TurretTargetValid &&
            (vehicle is not VtolVehiclePawn airborneVehicle ||
            VtolCombatUtility.CanAirborneVehicleShootTarget(airborneVehicle, targetInfo));

        /// <summary>
        /// Runs the base tick and FirePointTick first into locals so both always execute.
        /// DefaultReturnTick is then reached only through short-circuiting, when neither reported
        /// activity, so the idle countdown only advances on quiet ticks. The combined result tells
        /// the caller whether this turret still needs ticking.
        /// </summary>
        public override bool Tick()
        {
            bool turretMoving = base.Tick();
            bool firePointsMoving = FirePointTick();
            return turretMoving || firePointsMoving || DefaultReturnTick();
        }

        public override void SetTarget(LocalTargetInfo target)
        {
            // The request is recorded before filtering, so LastVtolTargetRequest keeps a target
            // even when the airborne check below turns it into Invalid.
            if (target.IsValid)
            {
                lastVtolTargetRequest = target;
            }
            else
            {
                lastVtolTargetRequest = LocalTargetInfo.Invalid;
            }

            if (vehicle is VtolVehiclePawn airborneVehicle &&
                !VtolCombatUtility.CanAirborneVehicleShootTarget(airborneVehicle, target))
            {
                target = LocalTargetInfo.Invalid;
            }

            // A valid target cancels any pending or running return; an invalid one starts ticking
            // so DefaultReturnTick can count idle ticks, because otherwise the countdown would
            // never run.
            base.SetTarget(target);
            if (target.IsValid)
            {
                ResetDefaultReturn();
            }
            else if (ShouldUseDefaultReturn)
            {
                StartTicking();
            }
        }

        public override void PostSpawnSetup(bool respawningAfterLoad)
        {
            base.PostSpawnSetup(respawningAfterLoad);
            // Fire points are rebuilt only if none exist yet, so points already present, for
            // example from a save, are kept. Graphics are resolved later through the long-event
            // queue.
            SyncVtolDefinitionDataFromReference(rebuildFirePoints: !HasFirePoints, preserveFirePointRuntimeState: false);
            QueueResolveFirePointGraphics();
        }

        public override void ResolveGraphics(PatternData patternData, bool forceRegen = false)
        {
            base.ResolveGraphics(patternData, forceRegen);
            ResolveFirePointGraphics(patternData, forceRegen);
        }

        /// <summary>
        /// Snapshots the shell count and ammo type so the fire point cycle restarts only on a real
        /// reload. For example, shells going from 2 to 10 reset the cycle, while switching ammo
        /// type with 0 shells loaded does not.
        /// </summary>
        public override void Reload(ThingDef ammoDef, bool ignoreTimer)
        {
            int shellCountBeforeReload = shellCount;
            ThingDef loadedAmmoBeforeReload = loadedAmmo;
            base.Reload(ammoDef, ignoreTimer);

            if (shellCount > shellCountBeforeReload || (loadedAmmo != loadedAmmoBeforeReload && shellCount > 0))
            {
                ResetFirePointLoop();
            }
        }

        /// <summary>
        /// Same rule as Reload, applied only when the base reports that an automatic reload
        /// happened.
        /// </summary>
        public override bool AutoReload()
        {
            int shellCountBeforeReload = shellCount;
            ThingDef loadedAmmoBeforeReload = loadedAmmo;
            bool reloaded = base.AutoReload();
            if (reloaded && (shellCount > shellCountBeforeReload || (loadedAmmo != loadedAmmoBeforeReload && shellCount > 0)))
            {
                ResetFirePointLoop();
            }
            return reloaded;
        }

        /// <summary>
        /// With fire points, a burst is not queued when TrySelectFirePoint finds no usable point.
        /// Otherwise the current index is captured as the burst's index before queueing.
        /// </summary>
        public override void PushTurretToQueue()
        {
            if (HasFirePoints && !TrySelectFirePoint(out _, out int selectedIndex, out _))
            {
                return;
            }

            burstFirePointIndex = currentFirePointIndex;
            base.PushTurretToQueue();
        }

        /// <summary>
        /// The target is checked again here because the craft may have moved since the shot was
        /// queued; if the target is no longer shootable it is dropped and nothing fires.
        /// </summary>
        public override void FireTurret()
        {
            if (vehicle is VtolVehiclePawn airborneVehicle &&
                !VtolCombatUtility.CanAirborneVehicleShootTarget(airborneVehicle, targetInfo))
            {
                SetTarget(LocalTargetInfo.Invalid);
                return;
            }
            SyncVtolDefinitionDataFromReference(rebuildFirePoints: !HasFirePoints, preserveFirePointRuntimeState: false);

            // Without fire points, or when LaunchProjectileCE is set, the base firing path handles
            // the shot unchanged.
            if (!HasFirePoints || LaunchProjectileCE != null)
            {
                base.FireTurret();
                return;
            }

            if (!vehicle.Spawned)
            {
                return;
            }

            // No usable point means no point can hit the target under the out-of-arc rule, so the
            // target is cleared rather than retried every tick.
            if (!TrySelectFirePoint(out VtolTurretFirePoint firePoint, out int selectedIndex, out firingRotation))
            {
                SetTarget(LocalTargetInfo.Invalid);
                return;
            }

            firingFirePoint = firePoint;
            // The projectile starts at the point's world position, raised 1 on y and pushed
            // def.projectileOffset forward along the firing angle. Range and line of sight below
            // are still measured from TurretLocation.
            Vector3 shotPosition = firePoint.WorldPosition(this);
            float targetDistance = Vector3.Distance(TurretLocation, targetInfo.CenterVector3);
            LocalTargetInfo currentTargetInfo = targetInfo;
            Vector3 projectileLoc = shotPosition + new Vector3(0f, 1f, def.projectileOffset).RotatedBy(firingRotation);
            ThingDef projectileDef = ProjectileDef;
            // The projectile is spawned at the vehicle's cell and only positioned at projectileLoc
            // by Launch below.
            Projectile projectile = (Projectile)GenSpawn.Spawn(projectileDef, vehicle.Position, vehicle.Map);
            ProjectileHitFlags hitFlags = projectile.HitFlags;
            ShootLine shootLine = default;
            Thing coveringObject = null;

            if (CurrentFireMode.forcedMissRadius > 0f)
            {
                // The miss radius grows with distance as a share of max range. For example,
                // forcedMissRadius 3 at distance 20 with maxRange 40 uses radius 1.5, and a random
                // cell from GenRadial's pattern within that radius becomes the target. Without a
                // max range the full radius is used.
                int cellsInRadius = def.maxRange > 0f
                    ? GenRadial.NumCellsInRadius(CurrentFireMode.forcedMissRadius * (targetDistance / def.maxRange))
                    : GenRadial.NumCellsInRadius(CurrentFireMode.forcedMissRadius);
                currentTargetInfo = currentTargetInfo.Cell + GenRadial.RadialPattern[Rand.Range(0, cellsInRadius)];
            }
            else
            {
                // If no shoot line exists the shot is abandoned: the projectile is destroyed, and
                // firingFirePoint is cleared so a later PostTurretFire does not reuse it.
                if (!TryFindShootLineFromTo(TurretLocation.ToIntVec3(), targetInfo, out shootLine))
                {
                    projectile.Destroy();
                    firingFirePoint = null;
                    return;
                }

                TurretShotReport report = TurretShotReport.HitReportFor(vehicle, this, targetInfo);
                coveringObject = report.GetRandomCoverToMissInto();
                // A failed aim roll sends the shot wild. It can hit world objects, and on a 50%
                // roll also bystander pawns, and it flies to the line's new destination.
                if (CurrentFireMode.canMiss &&
                    !Verse.Rand.Chance(report.AimOnTargetChanceWithSize))
                {
                    shootLine.ChangeDestToMissWild(report.AimOnTargetChance, projectileDef.projectile.flyOverhead, vehicle.Map);
                    hitFlags = ProjectileHitFlags.NonTargetWorld;
                    if (Rand.Chance(0.5f))
                    {
                        hitFlags |= ProjectileHitFlags.NonTargetPawns;
                    }
                    currentTargetInfo = shootLine.Dest;
                }
                else
                {
                    // A target that can use cover and fails the pass-cover roll has the shot
                    // redirected into the covering object, which can then be hit as a non-target.
                    if (targetInfo.Thing?.def is { CanBenefitFromCover: true } && !Rand.Chance(report.PassCoverChance))
                    {
                        hitFlags = ProjectileHitFlags.NonTargetWorld | ProjectileHitFlags.NonTargetPawns;
                        currentTargetInfo = coveringObject;
                    }
                    else
                    {
                        // On a clean hit the intended target and bystander pawns can be struck;
                        // world objects join only when there is no thing or the thing fills its
                        // cell completely.
                        hitFlags = ProjectileHitFlags.IntendedTarget | ProjectileHitFlags.NonTargetPawns;
                        if (!targetInfo.HasThing || targetInfo.Thing.def.Fillage == FillCategory.Full)
                        {
                            hitFlags |= ProjectileHitFlags.NonTargetWorld;
                        }
                        currentTargetInfo = targetInfo.HasThing ? targetInfo.Thing : shootLine.Dest;
                    }
                }
            }

            // A speed override or an attached flag on the turret def is carried by an extra comp
            // added to this projectile; a failed attach is logged and the shot still launches.
            if (def.projectileSpeed > 0f || def.attachProjectileFlag != null)
            {
                CompTurretProjectileProperties props = new CompTurretProjectileProperties(projectile)
                {
                    speed = def.projectileSpeed > 0f ? def.projectileSpeed : projectile.def.projectile.speed,
                    hitflags = def.attachProjectileFlag
                };
                if (!projectile.TryAddComp(props))
                {
                    Log.Error($"Failed to attach modified properties to {projectileDef}");
                }
            }

            projectile.Launch(
                vehicle,
                projectileLoc,
                currentTargetInfo,
                targetInfo,
                hitFlags,
                false,
                vehicle,
                coveringObject?.def);

            // The order matters: ammo and events first, then sound, recoil and heat in
            // PostTurretFire, then motes at the muzzle, then the cycle advances. firingFirePoint
            // is cleared last.
            ExecuteShotFiredEventsWithAmmoFallback();
            PostTurretFire();
            InitFirePointMotes(projectileLoc, firingRotation);
            AdvanceFirePoint(selectedIndex);
            firingFirePoint = null;
        }

        /// <summary>
        /// Outside a fire point shot this defers to the base. Inside one, the sound plays, the
        /// vehicle body recoils opposite the firing angle (rotated 180°), the point itself recoils,
        /// and heat builds if overheating is enabled.
        /// </summary>
        public override void PostTurretFire()
        {
            if (!HasFirePoints || firingFirePoint == null)
            {
                base.PostTurretFire();
                return;
            }

            def.shotSound?.PlayOneShot(new TargetInfo(vehicle.Position, vehicle.Map));
            vehicle.DrawTracker.recoilTracker.Notify_TurretRecoil(this, firingRotation.RotateAngle(180f));
            firingFirePoint.NotifyRecoil(firingRotation);
            ticksSinceLastShot = 0;
            if (CanOverheat)
            {
                currentHeatRate += def.cooldown.heatPerShot;
            }
        }

        public override void DynamicDrawPhaseAt(DrawPhase phase, in TransformData transformData, bool forceDraw = false)
        {
            // Requesting meshes during EnsureInitialized means the lookups made later in
            // ParallelPreRenderResults find the quantized planes already pooled.
            if (phase == DrawPhase.EnsureInitialized)
            {
                CacheMeshesForCurrentScale();
            }
            base.DynamicDrawPhaseAt(phase, transformData, forceDraw);
        }

        public override void RecacheMannedStatus()
        {
            // Starts unmanned. A debug setting forces manned; otherwise any turret-handling role
            // that lists this turret's key, or its non-empty groupKey, and is fulfilled marks it
            // manned.
            IsManned = false;
            if (VehicleMod.settings.debug.debugShootAnyTurret)
            {
                IsManned = true;
                return;
            }
            if (vehicle?.handlers == null)
            {
                return;
            }
            foreach (VehicleRoleHandler handler in vehicle.handlers)
            {
                if ((handler.role.HandlingTypes & HandlingTypeFlags.Turret) == HandlingTypeFlags.Turret)
                {
                    List<string> turretIds = handler.role.TurretIds;
                    if (turretIds == null)
                    {
                        continue;
                    }
                    if ((turretIds.Contains(key) || !groupKey.NullOrEmpty() && turretIds.Contains(groupKey)) && handler.RoleFulfilled)
                    {
                        IsManned = true;
                        break;
                    }
                }
            }
        }

        protected override PreRenderResults ParallelPreRenderResults(in TransformData transformData, float rotation,
            float parentRotation, bool forceDraw = false)
        {
            PreRenderResults results = new PreRenderResults();
            // No graphic, or hidden without forceDraw, yields a valid result that draws nothing.
            if (NoGraphic || (!ShouldDraw && !forceDraw))
            {
                results.valid = true;
                results.draw = false;
                return results;
            }

            float drawScale = VtolDrawScale;
            float visualRotation = VisualTurretRotation(rotation);
            Vector3 position = transformData.position + VtolDrawPosition(parentRotation, drawScale);
            // Height comes from VtolTurretAltitude, which gives the airborne body altitude in the
            // air and the passed-in y on the ground, plus layer and lift offsets, so the turret
            // does not sink under the lifted body.
            position.y = VtolTurretAltitude(transformData.position) + DrawLayerOffset + DrawAltitudeOffset;
            // When the base turret is hidden behind fire points, its own graphic is placed at
            // floor altitude with no recoil; the fire points draw through
            // AddSubGraphicParallelPreRenderResults.
            if (!drawBaseTurret && HasFirePoints)
            {
                Vector3 firePointRenderPosition = position;
                firePointRenderPosition.y = Altitudes.AltitudeFor(AltitudeLayer.Floor);
                results.valid = true;
                results.draw = true;
                results.position = firePointRenderPosition;
                results.quaternion = visualRotation.ToQuat();
                results.mesh = MeshPool.GridPlane(QuantizedDrawSize(GraphicData.drawSize, drawScale));
                results.material = Material;
                return results;
            }
            // Recoil shifts the quad along the recoil angle by a distance scaled with draw scale,
            // so a shrunken craft recoils proportionally less.
            if (vehicle is { Spawned: true } && recoilTracker is { Recoil: > 0f })
            {
                position += SmashTools.Ext_Math.PointFromAngle(Vector3.zero, recoilTracker.Recoil * drawScale, recoilTracker.Angle);
            }

            results.valid = true;
            results.draw = true;
            results.position = position;
            results.quaternion = visualRotation.ToQuat();
            results.mesh = MeshPool.GridPlane(QuantizedDrawSize(GraphicData.drawSize, drawScale));
            results.material = VtolMaterial(Material, position);
            return results;
        }

        protected override void AddSubGraphicParallelPreRenderResults(in TransformData transformData,
            List<PreRenderResults> outList, float rotation, float parentRotation)
        {
            // Without sub-graphics only the fire points are added; with them, the sub-graphics are
            // drawn only when drawBaseTurret is set, and the fire points always follow.
            if (TurretGraphics.NullOrEmpty())
            {
                if (HasFirePoints)
                {
                    AddFirePointPreRenderResults(transformData, outList);
                }
                return;
            }

            if (drawBaseTurret)
            {
                float drawScale = VtolDrawScale;
                float visualRotation = VisualTurretRotation(rotation);
                float visualParentRotation = VisualPivotRotation(parentRotation);
                for (int i = 0; i < TurretGraphics.Count; i++)
                {
                    TurretDrawData turretGraphic = TurretGraphics[i];
                    // Each sub-graphic's offset is turned by the turret's visual rotation and then
                    // the pivot's, and uses the same altitude rule as the main quad.
                    Vector3 position = transformData.position + VtolSubGraphicOffset(turretGraphic, visualRotation,
                        visualParentRotation, drawScale);
                    position.y = VtolTurretAltitude(transformData.position) + DrawLayerOffset + DrawAltitudeOffset;
                    outList.Add(new PreRenderResults()
                    {
                        valid = true,
                        draw = true,
                        position = position,
                        quaternion = visualRotation.ToQuat(),
                        mesh = MeshPool.GridPlane(QuantizedDrawSize(turretGraphic.graphicData.drawSize, drawScale)),
                        material = VtolMaterial(turretGraphic.graphic.MatAt(Rot4.North), position)
                    });
                }
            }

            AddFirePointPreRenderResults(transformData, outList);
        }

        /// <summary>
        /// Warms MeshPool with every plane this turret may ask for at the current draw scale: main
        /// graphic, sub-graphics and fire points. Because sizes are quantized, the same keys are
        /// hit at render time.
        /// </summary>
        public void CacheMeshesForCurrentScale()
        {
            if (NoGraphic)
            {
                CacheFirePointMeshes();
                return;
            }

            float drawScale = VtolDrawScale;
            _ = MeshPool.GridPlane(QuantizedDrawSize(GraphicData.drawSize, drawScale));
            if (TurretGraphics.NullOrEmpty())
            {
                CacheFirePointMeshes();
                return;
            }
            for (int i = 0; i < TurretGraphics.Count; i++)
            {
                TurretDrawData drawData = TurretGraphics[i];
                if (drawData?.graphicData != null)
                {
                    _ = MeshPool.GridPlane(QuantizedDrawSize(drawData.graphicData.drawSize, drawScale));
                }
            }
            CacheFirePointMeshes();
        }

        /// <summary>
        /// For a VTOL, parentRotation 0 still yields the body facing, because VisualPivotRotation
        /// ignores it unless the parent is a VTOL turret. The altitude matches the drawn turret.
        /// </summary>
        public Vector3 VtolTurretLocation
        {
            get
            {
                if (vehicle is not VtolVehiclePawn)
                {
                    return vehicle.DrawPos + DrawPosition(vehicle.FullRotation);
                }
                Vector3 location = vehicle.DrawPos + VtolDrawPosition(0f, VtolDrawScale);
                location.y = VtolTurretAltitude(vehicle.DrawPos) + DrawLayerOffset + DrawAltitudeOffset;
                return location;
            }
        }

        /// <summary>
        /// The arc, offset by the parent turret's rotation or the body facing, is tested on angles
        /// measured from the start edge. For example, arc (300, 60) with offset 0 spans 120°; a
        /// target at 10° sits 70° in and passes, while one at 90° sits 150° in and fails. A zero
        /// arc allows all angles.
        /// </summary>
        public bool VtolAngleBetween(Vector3 position)
        {
            if (angleRestricted == Vector2.zero)
            {
                return true;
            }

            float offset = VtolRestrictionRotationOffset;
            float start = (angleRestricted.x + offset).ClampAngle();
            float end = (angleRestricted.y + offset).ClampAngle();
            float angle = (position - VtolTurretLocation).AngleFlat();
            end = end - start < 0f ? end - start + 360f : end - start;
            angle = angle - start < 0f ? angle - start + 360f : angle - start;
            return angle < end;
        }

        /// <summary>
        /// Gives the body facing that points the centre of the turret's arc at the target. For
        /// example, a target at 90° with the arc centred at 90° yields facing 0. It returns false
        /// when the option is off, the vehicle is not a VTOL, or the target sits on the turret.
        /// </summary>
        public bool TryGetVehicleFacingForTarget(Vector3 targetPosition, out float facingAngle)
        {
            facingAngle = 0f;
            if (!rotateVehicleToTargetWhileTargeting || vehicle is not VtolVehiclePawn)
            {
                return false;
            }

            Vector3 toTarget = targetPosition - VtolTurretLocation;
            toTarget.y = 0f;
            if (toTarget.MagnitudeHorizontalSquared() <= 0.0001f)
            {
                return false;
            }

            float targetWorldAngle = toTarget.AngleFlat();
            facingAngle = (targetWorldAngle - RestrictedCenterAngle).ClampAngle();
            return true;
        }

        /// <summary>
        /// Targets within 0.01 squared distance are ignored, since their direction is undefined.
        /// The world angle is kept inside the arc, then made relative to the parent turret if there
        /// is one, because TurretRotationTargeted is parent-relative.
        /// </summary>
        public void AlignToVtolTargetPosition(Vector3 targetPosition)
        {
            Vector3 toTarget = targetPosition - VtolTurretLocation;
            toTarget.y = 0f;
            if (toTarget.MagnitudeHorizontalSquared() <= 0.0001f)
            {
                return;
            }

            float targetWorldAngle = toTarget.AngleFlat();
            if (angleRestricted != Vector2.zero)
            {
                targetWorldAngle = ClampAngleToRestriction(targetWorldAngle);
            }

            TurretRotationTargeted = attachedTo != null
                ? (targetWorldAngle - attachedTo.TurretRotation).ClampAngle()
                : targetWorldAngle;
        }

        /// <summary>
        /// Keeps an idle turret fixed relative to the body. For example, facing moving from 10° to
        /// 15° turns a root turret from 100° to 105°. This applies when there is no target, no
        /// deploy is in progress, and the turret is not being aimed by the player (unless
        /// rotateVehicleToTargetWhileTargeting is on). The recorded facing is updated every call,
        /// so deltas never add up twice.
        /// </summary>
        public void UpdateVtolRotationLock()
        {
            if (vehicle == null)
            {
                return;
            }

            float currentBodyFacingAngle = BodyFacingAngle;
            if (!hasLastBodyFacingAngle)
            {
                hasLastBodyFacingAngle = true;
                lastBodyFacingAngle = currentBodyFacingAngle;
            }

            if (!targetInfo.IsValid && !vehicle.CompVehicleTurrets.Deploying &&
                (TurretTargeter.Turret != this || rotateVehicleToTargetWhileTargeting))
            {
                if (attachedTo == null)
                {
                    float frameDelta = Mathf.DeltaAngle(lastBodyFacingAngle, currentBodyFacingAngle);
                    ref SmashTools.Rendering.Transform transform = ref TransformRef(this);
                    transform.rotation = (transform.rotation + frameDelta).ClampAngle();
                }

                // Syncing the aim target to the turned rotation stops the base rotation tick from
                // swinging the turret back to its old aim.
                if (TurretTargeter.Turret != this)
                {
                    TurretRotationTargeted = TransformRef(this).rotation;
                }
            }

            lastBodyFacingAngle = currentBodyFacingAngle;
        }

        /// <summary>
        /// Only changes behaviour during a default return. If returning stops being allowed, it
        /// hands control back to the base; once aligned, it ends the return.
        /// </summary>
        protected override bool TurretRotationTick()
        {
            if (!returningToDefault)
            {
                return base.TurretRotationTick();
            }

            if (!CanReturnToDefaultNow || ComponentDisabled)
            {
                returningToDefault = false;
                return base.TurretRotationTick();
            }
            if (RotationAligned)
            {
                returningToDefault = false;
                return false;
            }

            float currentRotation = TransformRef(this).rotation;
            float destinationRotation = TurretRotationTargeted.ClampAngle();
            // Turns by at most rotationSpeed per tick and snaps when within rotationSpeed + 0.1.
            // For example, at speed 4 going from 350° to 10° the turret passes 354, 358 and 2,
            // then snaps from 6 to 10.
            float distanceTraveled = Mathf.DeltaAngle(currentRotation, destinationRotation);
            if (Mathf.Abs(distanceTraveled) < def.rotationSpeed + 0.1f)
            {
                TurretRotation = destinationRotation;
            }
            else
            {
                TurretRotation = currentRotation + def.rotationSpeed * Mathf.Sign(distanceTraveled);
            }

            return true;
        }

        public override void ExposeData()
        {
            // Definition fields are saved along with runtime counters, with defaults matching the
            // field initializers. Fire points are saved deeply so their own state is stored with
            // them.
            base.ExposeData();

            Scribe_Values.Look(ref rotateVehicleToTargetWhileTargeting, nameof(rotateVehicleToTargetWhileTargeting));
            Scribe_Values.Look(ref returnToDefaultAfterTicks, nameof(returnToDefaultAfterTicks));
            Scribe_Values.Look(ref drawBaseTurret, nameof(drawBaseTurret), true);
            Scribe_Values.Look(ref firePointSelection, nameof(firePointSelection), VtolFirePointSelection.LoopPerShot);
            Scribe_Values.Look(ref firePointOutOfArcMode, nameof(firePointOutOfArcMode), VtolFirePointOutOfArcMode.Skip);
            Scribe_Values.Look(ref shotsPerFirePoint, nameof(shotsPerFirePoint), 1);
            Scribe_Collections.Look(ref firePoints, nameof(firePoints), LookMode.Deep);
            Scribe_Values.Look(ref ticksWithoutTarget, nameof(ticksWithoutTarget));
            Scribe_Values.Look(ref returningToDefault, nameof(returningToDefault));
            Scribe_Values.Look(ref currentFirePointIndex, nameof(currentFirePointIndex));
            Scribe_Values.Look(ref shotsFiredFromCurrentFirePoint, nameof(shotsFiredFromCurrentFirePoint));
            Scribe_Values.Look(ref burstFirePointIndex, nameof(burstFirePointIndex));

            // Runtime init runs on the saved points here; PostPostLoadInit then rebuilds them from
            // the reference, keeping that state.
            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                InitFirePoints();
            }
        }

        public override void PostPostLoadInit()
        {
            base.PostPostLoadInit();
            // Rebuilding from the reference lets current definition data win over saved data,
            // while CopyRuntimeStateFrom carries each point's saved state across.
            SyncVtolDefinitionDataFromReference(rebuildFirePoints: true, preserveFirePointRuntimeState: true);
            QueueResolveFirePointGraphics();
        }

        private bool HasFirePoints => !firePoints.NullOrEmpty();
        /// <summary>
        /// These public wrappers expose private scale, facing and altitude values to
        /// VtolTurretFirePoint, which receives this turret in WorldPosition and AddPreRenderResult.
        /// </summary>
        public float VtolDrawScaleForFirePoints => VtolDrawScale;
        public float BodyFacingAngleForFirePoints => BodyFacingAngle;

        public float VtolTurretAltitudeForFirePoints(Vector3 basePosition)
        {
            return VtolTurretAltitude(basePosition);
        }

        /// <summary>
        /// Non-VTOL vehicles draw at scale 1 and face by their full rotation; a missing vehicle
        /// gives a facing of 0.
        /// </summary>
        private float VtolDrawScale => vehicle is VtolVehiclePawn vtolVehicle ? vtolVehicle.CurrentDrawScale : 1f;
        private float BodyFacingAngle => vehicle is VtolVehiclePawn vtolVehicle ? vtolVehicle.FacingAngle : vehicle?.FullRotation.AsAngle ?? 0f;
        /// <summary>
        /// Arcs turn with the parent turret when attached, otherwise with the body.
        /// </summary>
        private float VtolRestrictionRotationOffset => attachedTo?.TurretRotation ?? BodyFacingAngle;

        private bool ShouldUseDefaultReturn => returnToDefaultAfterTicks > 0 && IsTargetable;
        /// <summary>
        /// A return requires the option to be on, the turret to be targetable with no target, not
        /// being aimed by the player, no deploy in progress, and a present operator whenever a role
        /// is tied to this turret.
        /// </summary>
        private bool CanReturnToDefaultNow => ShouldUseDefaultReturn && !targetInfo.IsValid && TurretTargeter.Turret != this &&
            !vehicle.CompVehicleTurrets.Deploying && (!RequiresOperator || IsManned);
        /// <summary>
        /// Middle of the body-relative arc. For example, (300, 60) gives start 300 and span 120, so
        /// the centre is 360, wrapped to 0. With no arc, the default angle is used instead.
        /// </summary>
        private float RestrictedCenterAngle
        {
            get
            {
                if (angleRestricted == Vector2.zero)
                {
                    return defaultAngleRotated;
                }

                float start = angleRestricted.x.ClampAngle();
                float span = (angleRestricted.y.ClampAngle() - start).ClampAngle();
                return (start + span / 2f).ClampAngle();
            }
        }

        /// <summary>
        /// A root turret's rotation is in world terms, so body facing is added to the default
        /// angle; an attached turret's rotation is relative to its parent.
        /// </summary>
        private float DefaultRotationTarget
        {
            get
            {
                if (attachedTo == null)
                {
                    return (BodyFacingAngle + defaultAngleRotated).ClampAngle();
                }
                return defaultAngleRotated.ClampAngle();
            }
        }

        /// <summary>
        /// Same role test as RecacheMannedStatus but without RoleFulfilled: true means some role is
        /// tied to this turret, whether or not it is filled.
        /// </summary>
        private bool RequiresOperator
        {
            get
            {
                if (vehicle?.handlers == null)
                {
                    return false;
                }

                foreach (VehicleRoleHandler handler in vehicle.handlers)
                {
                    if ((handler.role.HandlingTypes & HandlingTypeFlags.Turret) == HandlingTypeFlags.Turret)
                    {
                        List<string> turretIds = handler.role.TurretIds;
                        if (turretIds != null && (turretIds.Contains(key) || !groupKey.NullOrEmpty() && turretIds.Contains(groupKey)))
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
        }

        protected override void DrawTargeter()
        {
            if (!GizmoHighlighted && TurretTargeter.Turret != this)
            {
                return;
            }
            if (def.turretType != TurretType.Rotatable)
            {
                base.DrawTargeter();
                return;
            }

            Vector3 location = VtolTurretLocation;
            // With no restricted arc only range rings are drawn; a max range of 9999 or more
            // counts as unlimited and is skipped.
            if (Mathf.Approximately(restrictedTheta, 0f))
            {
                if (MaxRange < 9999f)
                {
                    GenDraw.DrawCircleOutline(location, MaxRange);
                }
                if (MinRange > 0f)
                {
                    GenDraw.DrawCircleOutline(location, MinRange);
                }
                return;
            }

            // Arc lines are drawn from the VTOL location and turned by the same offset
            // VtolAngleBetween uses, so the drawn wedge matches the accepted angles.
            DrawAngleLines(location, angleRestricted, MinRange, MaxRange, restrictedTheta, VtolRestrictionRotationOffset);
        }

        private float VtolTurretAltitude(Vector3 basePosition)
        {
            if (vehicle is not VtolVehiclePawn airborneVehicle || !airborneVehicle.IsAirborne)
            {
                return basePosition.y;
            }

            return VtolDrawUtility.BodyAltitude;
        }

        /// <summary>
        /// Moves each point toward its aim at the turret's rotation speed and ticks its recoil. It
        /// keeps reporting activity while anything moved or recoiled, a target is held, or the
        /// player is aiming.
        /// </summary>
        private bool FirePointTick()
        {
            if (!HasFirePoints)
            {
                return false;
            }

            bool animating = false;
            UpdateFirePointTargets();
            foreach (VtolTurretFirePoint firePoint in firePoints)
            {
                float rotationBefore = firePoint.Rotation;
                firePoint.RotateTowardTarget(def.rotationSpeed);
                animating |= !Mathf.Approximately(rotationBefore, firePoint.Rotation);
                animating |= firePoint.RecoilTick();
            }
            return animating || targetInfo.IsValid || TurretTargeter.Turret == this;
        }

        private void UpdateFirePointTargets()
        {
            Vector3 targetPosition;
            if (targetInfo.IsValid)
            {
                // A thing is aimed at its draw position and a cell at its centre. Without a
                // target, the mouse is used while the player aims; otherwise each point returns to
                // its default angle relative to the body.
                targetPosition = targetInfo.HasThing ? targetInfo.Thing.DrawPos : targetInfo.Cell.ToVector3Shifted();
            }
            else if (TurretTargeter.Turret == this)
            {
                targetPosition = UI.MouseMapPosition();
            }
            else
            {
                foreach (VtolTurretFirePoint firePoint in firePoints)
                {
                    firePoint.RotationTargeted = (BodyFacingAngle + firePoint.defaultAngleRotated).ClampAngle();
                }
                return;
            }

            foreach (VtolTurretFirePoint firePoint in firePoints)
            {
                // Each point aims from its own world position, clamped into its arc by
                // FirePointVisualAngle.
                float targetAngle = AngleFromFirePointToTarget(firePoint, targetPosition);
                firePoint.RotationTargeted = FirePointVisualAngle(firePoint, targetAngle);
            }
        }

        private bool TrySelectFirePoint(out VtolTurretFirePoint firePoint, out int selectedIndex, out float fireRotation)
        {
            firePoint = null;
            selectedIndex = -1;
            fireRotation = TurretRotation;
            if (!HasFirePoints || !targetInfo.IsValid)
            {
                return false;
            }

            // In ClampGraphic mode the preferred point is always taken, and its graphic may be
            // clamped while the projectile flies true. Otherwise points are tried in ring order.
            // For example, with 4 points and preferred index 2 the order is 3, 0, 1, and the first
            // whose arc covers the target is used.
            int preferredIndex = PreferredFirePointIndex();
            if (CanUseFirePoint(preferredIndex, out fireRotation) ||
                firePointOutOfArcMode == VtolFirePointOutOfArcMode.ClampGraphic)
            {
                selectedIndex = preferredIndex;
                firePoint = firePoints[selectedIndex];
                fireRotation = FirePointProjectileAngle(firePoint);
                return true;
            }

            for (int offset = 1; offset < firePoints.Count; offset++)
            {
                int index = (preferredIndex + offset) % firePoints.Count;
                if (!CanUseFirePoint(index, out fireRotation))
                {
                    continue;
                }
                selectedIndex = index;
                firePoint = firePoints[selectedIndex];
                return true;
            }

            return false;
        }

        private int PreferredFirePointIndex()
        {
            if (!HasFirePoints)
            {
                return 0;
            }

            int rawIndex = firePointSelection == VtolFirePointSelection.LoopPerBurst
                ? burstFirePointIndex
                : currentFirePointIndex;
            // Abs and modulo keep a saved index valid after the list shrinks. For example, index 5
            // with 3 points becomes 2.
            return Mathf.Abs(rawIndex) % firePoints.Count;
        }

        private bool CanUseFirePoint(int index, out float fireRotation)
        {
            fireRotation = TurretRotation;
            if (!HasFirePoints || index < 0 || index >= firePoints.Count || !targetInfo.IsValid)
            {
                return false;
            }

            VtolTurretFirePoint firePoint = firePoints[index];
            fireRotation = FirePointProjectileAngle(firePoint);
            // Arc checks are skipped in ClampGraphic mode and for points with no arc, so those
            // points are always usable.
            if (firePointOutOfArcMode == VtolFirePointOutOfArcMode.ClampGraphic ||
                firePoint.angleRestricted == Vector2.zero)
            {
                return true;
            }

            float targetAngle = AngleFromFirePointToTarget(firePoint, targetInfo.CenterVector3);
            return FirePointAngleBetween(firePoint, targetAngle);
        }

        /// <summary>
        /// In ClampGraphic mode projectiles ignore the arc and fly at the target. In other modes
        /// the arc-clamped angle is used, which equals the target angle whenever the point was
        /// selected inside its arc.
        /// </summary>
        private float FirePointProjectileAngle(VtolTurretFirePoint firePoint)
        {
            float targetAngle = AngleFromFirePointToTarget(firePoint, targetInfo.CenterVector3);
            if (firePointOutOfArcMode == VtolFirePointOutOfArcMode.ClampGraphic)
            {
                return targetAngle;
            }
            return FirePointVisualAngle(firePoint, targetAngle);
        }

        private float FirePointVisualAngle(VtolTurretFirePoint firePoint, float targetAngle)
        {
            if (firePoint.angleRestricted == Vector2.zero || FirePointAngleBetween(firePoint, targetAngle))
            {
                return targetAngle.ClampAngle();
            }

            return ClampFirePointAngleToRestriction(firePoint, targetAngle);
        }

        private bool FirePointAngleBetween(VtolTurretFirePoint firePoint, float targetAngle)
        {
            // Arc edges are body-relative. For example, arc (-45, 45) at facing 0 gives start 315
            // and span 90; a target at 10° is 55° past the start and is inside. Unlike
            // VtolAngleBetween, the far edge itself counts as inside.
            float start = (firePoint.angleRestricted.x + BodyFacingAngle).ClampAngle();
            float span = (firePoint.angleRestricted.y + BodyFacingAngle).ClampAngle() - start;
            span = span.ClampAngle();
            float delta = (targetAngle - start).ClampAngle();
            return delta <= span;
        }

        private float ClampFirePointAngleToRestriction(VtolTurretFirePoint firePoint, float targetAngle)
        {
            float start = (firePoint.angleRestricted.x + BodyFacingAngle).ClampAngle();
            float end = (firePoint.angleRestricted.y + BodyFacingAngle).ClampAngle();
            // Snaps to the nearer edge, with ties going to the start. For example, with edges 315
            // and 45, a target at 170° is 145° from 315 and 125° from 45, so 45 is returned.
            return Mathf.Abs(Mathf.DeltaAngle(targetAngle, start)) <= Mathf.Abs(Mathf.DeltaAngle(targetAngle, end))
                ? start
                : end;
        }

        private float AngleFromFirePointToTarget(VtolTurretFirePoint firePoint, Vector3 targetPosition)
        {
            Vector3 toTarget = targetPosition - firePoint.WorldPosition(this);
            toTarget.y = 0f;
            // When the target is on the point, its current rotation is kept, avoiding an undefined
            // direction.
            return toTarget.MagnitudeHorizontalSquared() <= 0.0001f
                ? firePoint.Rotation
                : toTarget.AngleFlat();
        }

        private void AdvanceFirePoint(int selectedIndex)
        {
            // A fallback point used because the preferred one was out of arc does not advance the
            // cycle, so the preferred point is tried again next shot.
            if (selectedIndex != PreferredFirePointIndex())
            {
                return;
            }

            switch (firePointSelection)
            {
                case VtolFirePointSelection.LoopPerShot:
                    currentFirePointIndex = (currentFirePointIndex + 1) % firePoints.Count;
                    shotsFiredFromCurrentFirePoint = 0;
                    break;
                case VtolFirePointSelection.LoopPerShotCount:
                    shotsFiredFromCurrentFirePoint++;
                    // For example, with 3 points and shotsPerFirePoint 2, point 0 fires twice,
                    // then point 1 twice, and so on, wrapping back to 0.
                    if (shotsFiredFromCurrentFirePoint >= Mathf.Max(1, shotsPerFirePoint))
                    {
                        currentFirePointIndex = (currentFirePointIndex + 1) % firePoints.Count;
                        shotsFiredFromCurrentFirePoint = 0;
                    }
                    break;
                case VtolFirePointSelection.LoopPerBurst:
                    // Every shot of a burst uses the point captured when it was queued; the next
                    // burst captures the following point.
                    currentFirePointIndex = (burstFirePointIndex + 1) % firePoints.Count;
                    shotsFiredFromCurrentFirePoint = 0;
                    break;
            }
        }

        private void ResetFirePointLoop()
        {
            currentFirePointIndex = 0;
            burstFirePointIndex = 0;
            shotsFiredFromCurrentFirePoint = 0;
        }

        /// <summary>
        /// Only a reference that is itself a VtolVehicleTurret supplies VTOL settings; otherwise
        /// current values stay as they are.
        /// </summary>
        private void SyncVtolDefinitionDataFromReference(bool rebuildFirePoints, bool preserveFirePointRuntimeState)
        {
            if (reference is not VtolVehicleTurret vtolReference)
            {
                return;
            }

            rotateVehicleToTargetWhileTargeting = vtolReference.rotateVehicleToTargetWhileTargeting;
            returnToDefaultAfterTicks = vtolReference.returnToDefaultAfterTicks;
            drawBaseTurret = vtolReference.drawBaseTurret;
            firePointSelection = vtolReference.firePointSelection;
            firePointOutOfArcMode = vtolReference.firePointOutOfArcMode;
            shotsPerFirePoint = vtolReference.shotsPerFirePoint;

            if (rebuildFirePoints)
            {
                RebuildFirePointsFromReference(vtolReference, preserveFirePointRuntimeState);
            }
        }

        private void RebuildFirePointsFromReference(VtolVehicleTurret vtolReference, bool preserveRuntimeState)
        {
            if (vtolReference.firePoints.NullOrEmpty())
            {
                firePoints = null;
                return;
            }

            // Old points are kept only to copy state from. Each new point is a fresh copy of the
            // reference's, matched to a saved point by key, or by position when no key matches.
            List<VtolTurretFirePoint> savedFirePoints = preserveRuntimeState ? firePoints : null;
            firePoints = new List<VtolTurretFirePoint>();
            for (int i = 0; i < vtolReference.firePoints.Count; i++)
            {
                VtolTurretFirePoint firePoint = VtolTurretFirePoint.CopyFrom(vtolReference.firePoints[i]);
                if (preserveRuntimeState)
                {
                    VtolTurretFirePoint saved = MatchingSavedFirePoint(savedFirePoints, firePoint.key, i);
                    firePoint.CopyRuntimeStateFrom(saved);
                }
                firePoints.Add(firePoint);
            }
        }

        private static VtolTurretFirePoint MatchingSavedFirePoint(List<VtolTurretFirePoint> savedFirePoints, string key, int index)
        {
            if (savedFirePoints.NullOrEmpty())
            {
                return null;
            }

            // Keyed points match by key first, so reordering the definition keeps state on the
            // right point; the index is the fallback and yields null when out of range.
            if (!key.NullOrEmpty())
            {
                foreach (VtolTurretFirePoint firePoint in savedFirePoints)
                {
                    if (firePoint.key == key)
                    {
                        return firePoint;
                    }
                }
            }

            return index >= 0 && index < savedFirePoints.Count ? savedFirePoints[index] : null;
        }

        private void InitFirePoints()
        {
            if (firePoints.NullOrEmpty())
            {
                return;
            }

            foreach (VtolTurretFirePoint firePoint in firePoints)
            {
                firePoint.InitRuntime();
            }
        }

        private void AddFirePointPreRenderResults(in TransformData transformData, List<PreRenderResults> outList)
        {
            if (!HasFirePoints)
            {
                return;
            }

            foreach (VtolTurretFirePoint firePoint in firePoints)
            {
                firePoint.AddPreRenderResult(this, transformData, outList);
            }
        }

        /// <summary>
        /// Only points with a graphic are resolved, and already-resolved ones are skipped unless
        /// forceRegen is set. Without pattern data from the caller or the vehicle, nothing is
        /// resolved.
        /// </summary>
        private void ResolveFirePointGraphics(PatternData patternData = null, bool forceRegen = false)
        {
            if (!HasFirePoints)
            {
                return;
            }

            patternData ??= vehicle?.patternData;
            if (patternData == null)
            {
                return;
            }

            foreach (VtolTurretFirePoint firePoint in firePoints)
            {
                if (firePoint.HasGraphic && (forceRegen || !firePoint.GraphicResolved))
                {
                    firePoint.ResolveGraphic(patternData);
                }
            }
        }

        private void QueueResolveFirePointGraphics()
        {
            if (firePointGraphicsResolveQueued)
            {
                return;
            }

            firePointGraphicsResolveQueued = true;
            // Resolution is deferred until the current long event finishes; the flag is cleared
            // before resolving, so later requests can queue again.
            LongEventHandler.ExecuteWhenFinished(() =>
            {
                firePointGraphicsResolveQueued = false;
                ResolveFirePointGraphics();
            });
        }

        private void CacheFirePointMeshes()
        {
            if (!HasFirePoints)
            {
                return;
            }

            foreach (VtolTurretFirePoint firePoint in firePoints)
            {
                if (firePoint.graphicData != null)
                {
                    _ = MeshPool.GridPlane(QuantizedDrawSize(firePoint.graphicData.drawSize, VtolDrawScale));
                }
            }
        }

        private void InitFirePointMotes(Vector3 loc, float rotation)
        {
            if (def.motes.NullOrEmpty())
            {
                return;
            }
            // Each mote's offset is turned by the firing angle and lifted to its def's altitude
            // layer. Thrown motes fly at the firing angle plus a random spread. A failure on one
            // mote is logged and the rest still spawn.
            foreach (AnimationProperties moteProperties in def.motes)
            {
                Vector3 pos = loc;
                if (!pos.ShouldSpawnMotesAt(vehicle.Map))
                {
                    continue;
                }
                try
                {
                    float altitude = Altitudes.AltitudeFor(moteProperties.moteDef.altitudeLayer);
                    Vector3 moteOffset = moteProperties.offset.RotatedBy(rotation);
                    pos += new Vector3(moteOffset.x, altitude + moteOffset.y, moteOffset.z);
                    Mote mote = (Mote)ThingMaker.MakeThing(moteProperties.moteDef);
                    mote.instanceColor = moteProperties.color;
                    mote.rotationRate = moteProperties.rotationRate;
                    mote.Scale = moteProperties.scale;
                    mote.def = moteProperties.moteDef;
                    GenSpawn.Spawn(mote, pos.ToIntVec3(), vehicle.Map);
                    mote.exactPosition = pos;
                    mote.exactRotation = moteProperties.exactRotation.RandomInRange;
                    if (mote is MoteThrown moteThrown)
                    {
                        float flyAngle = rotation + moteProperties.angleThrown.RandomInRange;
                        if (moteThrown is MoteThrownExpand moteExpand)
                        {
                            if (moteExpand is MoteThrownSlowToSpeed slowToSpeedMote)
                            {
                                slowToSpeedMote.SetDecelerationRate(moteProperties.deceleration.RandomInRange,
                                    moteProperties.fixedAcceleration, flyAngle);
                            }
                            moteExpand.growthRate = moteProperties.growthRate.RandomInRange;
                        }
                        moteThrown.SetVelocity(flyAngle, moteProperties.speedThrown.RandomInRange);
                    }
                    else if (mote is MoteCannonPlume moteCannon)
                    {
                        moteCannon.cyclesLeft = moteProperties.cycles;
                        moteCannon.animationType = moteProperties.animationType;
                        moteCannon.exactRotation = rotation;
                    }
                }
                catch (Exception ex)
                {
                    SmashLog.Error($"Failed to spawn mote at {loc}. " +
                        $"MoteDef = <field>{moteProperties.moteDef?.defName ?? "Null"}</field> " +
                        $"Exception = {ex}");
                }
            }
        }

        /// <summary>
        /// If the ShotFired events leave the shell count unchanged while ammunition is defined and
        /// shells remain, one chambered shot is consumed here, so a fire point shot still uses
        /// ammo.
        /// </summary>
        private void ExecuteShotFiredEventsWithAmmoFallback()
        {
            int shellCountBeforeEvents = shellCount;
            EventRegistry[VehicleTurretEventDefOf.ShotFired].ExecuteEvents();
            if (def.ammunition != null && shellCount == shellCountBeforeEvents && shellCount > 0)
            {
                ConsumeChamberedShot();
            }
        }

        /// <summary>
        /// Cancels and resets when returning is not allowed. Otherwise it counts idle ticks; for
        /// example, with returnToDefaultAfterTicks 120 the aim is set to the default on the 120th
        /// quiet tick, and TurretRotationTick then turns toward it until aligned.
        /// </summary>
        private bool DefaultReturnTick()
        {
            if (!CanReturnToDefaultNow)
            {
                ResetDefaultReturn();
                return false;
            }
            if (returningToDefault)
            {
                return !RotationAligned;
            }

            if (++ticksWithoutTarget < returnToDefaultAfterTicks)
            {
                return true;
            }

            TurretRotationTargeted = DefaultRotationTarget;
            returningToDefault = true;
            return true;
        }

        private void ResetDefaultReturn()
        {
            ticksWithoutTarget = 0;
            returningToDefault = false;
        }

        /// <summary>
        /// Angles inside the offset arc pass through wrapped; outside ones snap to the nearer edge,
        /// with ties going to the start, as in ClampFirePointAngleToRestriction.
        /// </summary>
        private float ClampAngleToRestriction(float targetAngle)
        {
            float offset = VtolRestrictionRotationOffset;
            float start = (angleRestricted.x + offset).ClampAngle();
            float end = (angleRestricted.y + offset).ClampAngle();
            float span = (end - start).ClampAngle();
            if ((targetAngle - start).ClampAngle() <= span)
            {
                return targetAngle.ClampAngle();
            }

            return Mathf.Abs(Mathf.DeltaAngle(targetAngle, start)) <= Mathf.Abs(Mathf.DeltaAngle(targetAngle, end)) ? start : end;
        }

        private Material VtolMaterial(Material material, Vector3 drawPosition)
        {
            return material;
        }

        private Vector3 VtolDrawPosition(float parentRotation, float drawScale)
        {
            Rot8 rot = attachedTo != null ? Rot8.North : Rot8.North;
            // The 2D offset is render offset plus graphic offset, scaled and turned by the pivot
            // rotation. A parent's position is then added, recursively for a VTOL parent, while
            // other parents use their base draw position scaled. 2D y maps to world z.
            Vector3 graphicOffset = Graphic?.DrawOffset((Rot4)rot) ?? Vector3.zero;
            Vector2 offset = renderProperties.OffsetFor(rot) + new Vector2(graphicOffset.x, graphicOffset.z);
            offset *= drawScale;
            offset = offset.RotatePointClockwise(VisualPivotRotation(parentRotation));

            if (attachedTo is VtolVehicleTurret parentTurret)
            {
                Vector3 parentPosition = parentTurret.VtolDrawPosition(0f, drawScale);
                offset.x += parentPosition.x;
                offset.y += parentPosition.z;
            }
            else if (attachedTo != null)
            {
                Vector3 parentPosition = attachedTo.DrawPosition(vehicle.FullRotation) * drawScale;
                offset.x += parentPosition.x;
                offset.y += parentPosition.z;
            }

            return new Vector3(offset.x, graphicOffset.y * drawScale + DrawLayerOffset, offset.y);
        }

        private Vector3 VtolSubGraphicOffset(TurretDrawData drawData, float drawRotation, float parentRotation, float drawScale)
        {
            Rot8 rot = attachedTo != null ? Rot8.North : Rot8.North;
            Vector3 graphicOffset = drawData.graphic?.DrawOffset((Rot4)rot) ?? Vector3.zero;
            // The graphic's own offset turns with the turret first; the sum with the render offset
            // is then scaled and turned by the parent's rotation.
            Vector2 rotatedOffset = new Vector2(graphicOffset.x, graphicOffset.z).RotatePointClockwise(drawRotation);
            Vector2 offset = renderProperties.OffsetFor(rot);
            offset = (rotatedOffset + offset) * drawScale;
            offset = offset.RotatePointClockwise(parentRotation);

            if (attachedTo is VtolVehicleTurret parentTurret)
            {
                Vector3 parentPosition = parentTurret.VtolDrawPosition(0f, drawScale);
                offset.x += parentPosition.x;
                offset.y += parentPosition.z;
            }
            else if (attachedTo != null)
            {
                Vector3 parentPosition = attachedTo.DrawPosition(vehicle.FullRotation) * drawScale;
                offset.x += parentPosition.x;
                offset.y += parentPosition.z;
            }

            return new Vector3(offset.x, graphicOffset.y * drawScale + DrawLayerOffset, offset.y);
        }

        /// <summary>
        /// Attached turrets pivot with the parent VTOL turret's visual rotation, and root turrets
        /// pivot with the body.
        /// </summary>
        private float VisualPivotRotation(float parentRotation)
        {
            if (attachedTo is VtolVehicleTurret turret)
            {
                return turret.VisualTurretRotation(parentRotation);
            }
            return BodyFacingAngle;
        }

        private float VisualTurretRotation(float rotation)
        {
            // A non-targetable root turret is drawn fixed at the body facing plus its default
            // angle, whatever rotation is passed in.
            if (!IsTargetable && attachedTo == null)
            {
                return BodyFacingAngle + defaultAngleRotated;
            }
            return rotation;
        }

        private static Vector2 QuantizedDrawSize(Vector2 drawSize, float scale)
        {
            // For example, drawSize 2 at scale 0.83347 gives 1.66694, stored as 1.667. Sizes never
            // fall below 0.01, so MeshPool is never asked for a zero plane.
            Vector2 size = drawSize * scale;
            size.x = Mathf.Max(0.01f, Mathf.Round(size.x * MeshScalePrecision) / MeshScalePrecision);
            size.y = Mathf.Max(0.01f, Mathf.Round(size.y * MeshScalePrecision) / MeshScalePrecision);
            return size;
        }
    }
}

/*
 * Harmony patches and a turret mount type for airborne VTOL craft. Airborne craft get selection
 * brackets sized and turned to their airborne draw, are kept out of the order-vehicle float menu,
 * and pass the framework's PlaceVehicle checks when an airborne footprint is free.
 * VtolTurretFirePoint holds one mount's definition (key, offset, default angle, angle limits,
 * graphic and recoil). It also holds runtime state: the current and targeted rotation and a recoil
 * tracker. CopyFrom clones a mount and calls InitRuntime, and ResolveGraphic must run before
 * AddPreRenderResult draws anything. RotateTowardTarget eases the rotation each call, and
 * WorldPosition places the mount using the owning turret's vehicle position, body facing and draw
 * scale.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using RimWorld;
using SmashTools;
using UnityEngine;
using Vehicles;
using Vector3 = UnityEngine.Vector3;
using Verse;

namespace VTOLVehicle
{
    /// <summary>
    /// Highest priority, so this prefix runs before other prefixes on bracket drawing.
    /// </summary>
    [HarmonyPatch(typeof(SelectionDrawer))]
    [HarmonyPatch(nameof(SelectionDrawer.DrawSelectionBracketFor))]
    [HarmonyPriority(Priority.First)]
    public static class SelectionDrawer_DrawSelectionBracketFor_VtolPatch
    {
        public static bool Prefix(object obj, Material overrideMat)
        {
            // Grounded VTOLs and all other objects keep the normal brackets.
            if (!(obj is VtolVehiclePawn vtol) || !vtol.IsAirborne)
            {
                return true;
            }

            Vector3[] positions = new Vector3[4];
            float drawAngle = VtolHitboxUtility.AirborneDrawAngle(vtol);
            // The four corner positions use the airborne hitbox size and draw angle instead of the
            // footprint.
            positions.CalculateSelectionBracketPositionsWorldForMultiCellPawns(vtol, vtol.DrawPos,
                VtolHitboxUtility.AirborneDrawSize(vtol),
                SelectionDrawer.SelectTimes, Vector2.one, drawAngle);

            // The angle is rounded up to a whole degree, and each corner turns 90 less than the
            // previous one: 30 gives 30, -60, -150 and -240.
            int angle = Mathf.CeilToInt(drawAngle);
            for (int i = 0; i < 4; i++)
            {
                var mat = overrideMat ? overrideMat : MaterialPresets.SelectionBracketMat;
                Graphics.DrawMesh(MeshPool.plane10, positions[i], Quaternion.AngleAxis(angle, Vector3.up), mat, 0);
                angle -= 90;
            }

            return false;
        }
    }

    [HarmonyPatch(typeof(FloatMenuOptionProvider_OrderVehicle), "SelectedVehicleValid")]
    public static class FloatMenuOptionProviderOrderVehicle_SelectedVehicleValid_VtolPatch
    {
        public static bool Prefix(VehiclePawn vehicle, ref bool __result)
        {
            // An airborne VTOL is reported invalid for ground order options, and the original
            // check is skipped.
            if (vehicle is VtolVehiclePawn vtol && vtol.IsAirborne)
            {
                __result = false;
                return false;
            }

            return true;
        }
    }

    [HarmonyPatch]
    public static class VehicleFramework_PlaceVehicle_AirborneVtolPatch
    {
        public static IEnumerable<MethodBase> TargetMethods()
        {
            // The framework's construction patch class is found by name; if it is absent, nothing
            // is patched. Otherwise every declared method whose name contains PlaceVehicle is
            // patched.
            Type constructionPatches = AccessTools.TypeByName("Vehicles.Patch_Construction");
            if (constructionPatches == null)
            {
                yield break;
            }

            foreach (MethodInfo method in AccessTools.GetDeclaredMethods(constructionPatches))
            {
                if (method.Name.Contains("PlaceVehicle"))
                {
                    yield return method;
                }
            }
        }

        public static bool Prefix(VehiclePawn vehicle, Map map, ref Rot4 rot, ref IntVec3 loc, ref bool __result)
        {
            // An airborne VTOL with a map and a free airborne footprint is reported placeable and
            // the framework's check is skipped; every other case runs that check.
            if (!(vehicle is VtolVehiclePawn vtol)
                || !vtol.IsAirborne
                || map == null
                || !VtolWorldFlightUtility.AirborneSpawnFootprintAvailable(vtol.VehicleDef, map, loc, rot))
            {
                return true;
            }

            __result = true;
            return false;
        }
    }

    /// <summary>
    /// One turret mount on a VTOL, with its definition, rotation, recoil and graphic.
    /// </summary>
    public class VtolTurretFirePoint : IExposable, IMaterialCacheTarget
    {
        public string key;
        public MaterialPropertyBlock PropertyBlock { get; } = new MaterialPropertyBlock();
        public Vector3 offset;
        public float defaultAngleRotated;
        public Vector2 angleRestricted = Vector2.zero;
        /// <summary>
        /// A per-instance copy of graphicData made by ResolveGraphic; the turret graphic is built
        /// from it.
        /// </summary>
        private GraphicDataRGB cachedGraphicData;
        private Graphic_Turret graphic;
        public GraphicDataRGB graphicData;
        public RecoilProperties recoil;
        private Turret_RecoilTracker recoilTracker;
        /// <summary>
        /// rotation is the current angle and rotationTargeted the desired one; both go through
        /// ClampAngle when read.
        /// </summary>
        private float rotation;
        private float rotationTargeted;

        public int MaterialCount => 1;
        public PatternDef PatternDef => PatternDefOf.Default;
        public string Name => "VtolTurretFirePoint_" + key;
        public bool HasGraphic => graphicData != null;
        public bool GraphicResolved => graphic != null;
        public float Rotation => rotation.ClampAngle();
        public float RotationTargeted
        {
            get => rotationTargeted.ClampAngle();
            set => rotationTargeted = value.ClampAngle();
        }

        public bool RecoilTick()
        {
            // Returns false when no recoil is configured.
            return recoilTracker?.RecoilTick() ?? false;
        }

        public static VtolTurretFirePoint CopyFrom(VtolTurretFirePoint source)
        {
            // Both rotations of a new clone start at the default angle.
            var clone = new VtolTurretFirePoint
            {
                key = source.key,
                offset = source.offset,
                defaultAngleRotated = source.defaultAngleRotated,
                angleRestricted = source.angleRestricted,
                graphicData = source.graphicData,
                recoil = source.recoil,
                rotation = source.defaultAngleRotated,
                rotationTargeted = source.defaultAngleRotated
            };
            // InitRuntime builds the recoil tracker for the clone.
            clone.InitRuntime();
            return clone;
        }

        public void CopyRuntimeStateFrom(VtolTurretFirePoint source)
        {
            if (source == null)
            {
                return;
            }

            // Only the two rotations are carried over; recoil and graphics stay as they are.
            rotation = source.rotation;
            rotationTargeted = source.rotationTargeted;
        }

        public void InitRuntime()
        {
            if (recoil != null)
            {
                recoilTracker = new Turret_RecoilTracker(recoil);
            }

            if (graphicData is not null)
            {
                // A missing shader type defaults to Cutout.
                if (graphicData.shaderType == null)
                {
                    graphicData.shaderType = ShaderTypeDefOf.Cutout;
                }
            }
        }

        public void ResolveGraphic(PatternData patternData)
        {
            // Without graphic data, graphic stays null and AddPreRenderResult draws nothing.
            if (graphicData == null)
            {
                return;
            }

            cachedGraphicData = new GraphicDataRGB();
            cachedGraphicData.CopyFrom(graphicData);
            if (cachedGraphicData.shaderType == null)
            {
                cachedGraphicData.shaderType = ShaderTypeDefOf.Cutout;
            }

            // Shaders that support a mask or an RGB mask take the draw data as well.
            if (cachedGraphicData.shaderType.Shader.SupportsMaskTex() || cachedGraphicData.shaderType.Shader.SupportsRGBMaskTex())
            {
                cachedGraphicData.CopyDrawData(graphicData);
            }

            if (cachedGraphicData.shaderType.Shader.SupportsRGBMaskTex())
            {
                // RGB-mask shaders cache pattern materials for this mount and set its property
                // block from the turret textures and masks.
                RGBMaterialPool.CacheMaterialsFor(this, patternData.patternDef);
                cachedGraphicData.Init(this);
                graphic = (Graphic_Turret)cachedGraphicData.Graphic;
                RGBMaterialPool.SetProperties(this, cachedGraphicData, graphic.TexAt, graphic.MaskAt);
            }
            else
            {
                graphic = (Graphic_Turret)cachedGraphicData.Graphic;
            }
        }

        public void RotateTowardTarget(float rotationSpeed)
        {
            // For example, rotation 350, target 10 and speed 5 give a delta of 20, so rotation
            // moves to 355. At 5 the delta is 5, which is under 5.1, so it snaps to 10 instead of
            // overshooting.
            float deltaAngle = Mathf.DeltaAngle(rotation, RotationTargeted);
            if (Mathf.Abs(deltaAngle) < rotationSpeed + 0.1f)
            {
                rotation = RotationTargeted;
            }
            else
            {
                rotation = (rotation + rotationSpeed * Mathf.Sign(deltaAngle)).ClampAngle();
            }
        }

        public Vector3 WorldPosition(VtolVehicleTurret turret)
        {
            float scale = turret.VtolDrawScaleForFirePoints;
            // The offset is scaled, turned by the body facing around the Y axis and added to the
            // vehicle's draw position.
            Vector3 scaledOffset = new Vector3(offset.x * scale, offset.y * scale, offset.z * scale);
            Vector3 pos = turret.vehicle.DrawPos + Quaternion.Euler(0, turret.BodyFacingAngleForFirePoints, 0) * scaledOffset;
            // The height is replaced so the mount draws 0.02 above the turret layer plus its
            // scaled Y offset.
            pos.y = turret.VtolTurretAltitudeForFirePoints(turret.vehicle.DrawPos) + turret.DrawLayerOffset + 0.02f + offset.y * scale;
            if (recoilTracker is { Recoil: > 0 })
            {
                // Active recoil pushes the mount along the recoil angle by the scaled recoil
                // distance.
                pos += Ext_Math.PointFromAngle(Vector3.zero, recoilTracker.Recoil * scale, recoilTracker.Angle);
            }

            return pos;
        }

        public void AddPreRenderResult(VtolVehicleTurret turret, in SmashTools.Rendering.TransformData transformData,
            List<Vehicles.Rendering.PreRenderResults> outList)
        {
            if (graphic == null)
            {
                return;
            }

            float scale = turret.VtolDrawScaleForFirePoints;
            Vector3 position = WorldPosition(turret);
            outList.Add(new Vehicles.Rendering.PreRenderResults
            {
                valid = true,
                draw = true,
                position = position,
                quaternion = Rotation.ToQuat(),
                mesh = MeshPool.GridPlane(QuantizedDrawSize(graphicData.drawSize, scale)),
                material = graphic.MatAt(Rot4.North)
            });
        }

        public void NotifyRecoil(float angle)
        {
            // The recoil kick points opposite the firing angle.
            recoilTracker?.Notify_TurretRecoil(angle.RotateAngle(180));
        }

        public void ExposeData()
        {
            Scribe_Values.Look(ref key, nameof(key));
            Scribe_Values.Look(ref offset, nameof(offset));
            Scribe_Values.Look(ref defaultAngleRotated, nameof(defaultAngleRotated));
            Scribe_Values.Look(ref angleRestricted, nameof(angleRestricted));

            // A recoil object is created if missing so its fields can be scribed; after a load,
            // each mount therefore has one and gets a tracker.
            recoil ??= new RecoilProperties();
            Scribe_Values.Look(ref recoil.distanceTotal, "recoilDistanceTotal");
            Scribe_Values.Look(ref recoil.distancePerTick, "recoilDistancePerTick");
            Scribe_Values.Look(ref recoil.speedMultiplierPostRecoil, "recoilSpeedMultiplierPostRecoil");

            // defaultAngleRotated is scribed above, so it is already loaded when used as the
            // default for missing rotations.
            Scribe_Values.Look(ref rotation, nameof(rotation), defaultAngleRotated);
            Scribe_Values.Look(ref rotationTargeted, nameof(rotationTargeted), defaultAngleRotated);

            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                // After loading, the recoil tracker and shader defaults are rebuilt.
                InitRuntime();
            }
        }

        private static Vector2 QuantizedDrawSize(Vector2 drawSize, float scale)
        {
            Vector2 size = drawSize * scale;
            // Each axis is rounded to 0.001 with a floor of 0.01: 2.34567 gives 2.346 and 0.004
            // gives 0.01.
            size.x = Mathf.Max(0.01f, Mathf.Round(size.x * 1000f) / 1000f);
            size.y = Mathf.Max(0.01f, Mathf.Round(size.y * 1000f) / 1000f);
            return size;
        }
    }
}

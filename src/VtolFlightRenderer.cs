/*
 * Draws a flying vehicle's body, its unattached turrets, its rotors and their shadows, and each
 * tick drives rotor spin and flight effects. Tick runs in a fixed order: it recaches turret meshes
 * when the draw scale changes, eases the rotor spin factor toward full or stopped, then spawns or
 * ticks effects. The draw methods read the shared rotor angle and spin factor, and the factor
 * crossfades the stopped and spinning rotor textures. Shadows are moved and stretched by the sun
 * vector and faded by the sun shadow colour. The instance caches materials and effecters, and
 * Cleanup releases them.
 */
using System.Collections.Generic;
using RimWorld;
using SmashTools;
using SmashTools.Rendering;
using UnityEngine;
using Verse;
using Vehicles;

namespace VTOLVehicle;

public class VtolFlightRenderer
{
    private readonly VtolVehiclePawn vehicle;
    /// <summary>
    /// Runs in step with Props.effects: slot i holds the live Effecter for effect i, or null when
    /// none is running.
    /// </summary>
    private readonly List<Effecter> activeEffecters = new List<Effecter>();
    /// <summary>
    /// Keyed by texture path, alpha rounded to three decimals and the shadow flag, so each distinct
    /// faded alpha adds an entry until Cleanup clears it.
    /// </summary>
    private readonly Dictionary<string, Material> cachedRotorMaterials = new Dictionary<string, Material>();
    private Material cachedShadowMaterial;
    private string cachedShadowTexturePath;
    /// <summary>
    /// Starts at -1, which no real alpha matches, so the first ShadowMaterial call that has a
    /// texture builds a material.
    /// </summary>
    private float cachedShadowAlpha = -1f;
    /// <summary>
    /// Starts at -1 so the first real draw scale differs from it and the meshes get cached.
    /// </summary>
    private float lastCachedTurretMeshScale = -1f;
    /// <summary>
    /// Accumulated rotor angle in degrees, kept below 360, which grows by the spin factor each
    /// tick.
    /// </summary>
    private float rotorAngle;
    /// <summary>
    /// 0 when stopped and 1 at full spin; it blends the stopped and spinning rotor textures and
    /// scales rotor shadow alpha.
    /// </summary>
    private float rotorSpinFactor;
    /// <summary>
    /// Slowest rotor acceleration, computed on first use; nothing in this class resets it.
    /// </summary>
    private int cachedRotorAccelerationTicks = -1;

    public VtolFlightRenderer(VtolVehiclePawn vehicle)
    {
        this.vehicle = vehicle;
    }

    private AircraftProperties Props => vehicle.FlightProps;

    public void ExposeData()
    {
        // Saving the angle and spin factor lets rotors resume at the same phase and speed after a
        // load instead of starting again from 0.
        Scribe_Values.Look(ref rotorAngle, "vtolRotorAngle");
        Scribe_Values.Look(ref rotorSpinFactor, "vtolRotorSpinFactor");
    }

    public void Tick()
    {
        CacheTurretMeshes();
        TickRotors();
        TickEffects();
    }

    public void Cleanup()
    {
        // Stops each running effecter and drops the rotor and shadow materials, so they are
        // rebuilt on next use.
        CleanupEffecters();
        cachedRotorMaterials.Clear();
        cachedShadowMaterial = null;
    }

    public void DrawBeforeVehicle(Vector3 drawLoc)
    {
        var drawProgress = vehicle.CurrentDrawProgress;
        var drawScale = vehicle.CurrentDrawScale;
        // Rotor shadows are drawn even when the body shadow is off, because each rotor has its own
        // drawShadow flag.
        if (Props.drawShadow)
        {
            DrawAircraftShadow(drawLoc, drawScale, drawProgress);
        }

        DrawRotorShadows(drawProgress);
    }

    public void DrawAirborneAt(Vector3 drawLoc, bool drawShadow = true)
    {
        if (!vehicle.IsAirborne)
        {
            return;
        }

        // DrawBeforeVehicle has no flight check of its own, so the airborne guard above also
        // covers it here.
        if (drawShadow)
        {
            DrawBeforeVehicle(drawLoc);
        }

        DrawAircraftBody(drawLoc);
        DrawAfterVehicle();
    }

    public void DrawAfterVehicle()
    {
        if (!vehicle.IsAirborne)
        {
            return;
        }

        DrawVehicleTurrets();
        DrawAircraftRotors();
    }

    public void DrawAircraftBody(Vector3 drawLoc)
    {
        if (!vehicle.IsAirborne)
        {
            return;
        }

        // Mesh size follows the live draw scale, e.g. a drawSize of 4x4 at scale 0.8 gives a
        // 3.2x3.2 plane.
        var mesh = MeshPool.GridPlane(vehicle.VehicleDef.graphicData.drawSize * vehicle.CurrentDrawScale);
        // The north-facing material is used for every facing; DrawFacingAngle turns the mesh
        // instead of choosing a rotated texture.
        var material = ((Graphic_Rgb)vehicle.VehicleGraphic).MatAtFull(Rot8.North);
        var bodyLoc = drawLoc;
        // Height is a fixed body altitude plus the per-def offset, and the incoming y is ignored.
        bodyLoc.y = VtolDrawUtility.BodyAltitude + Props.bodyAltitudeOffset;
        Graphics.DrawMesh(mesh, bodyLoc, Quaternion.Euler(0f, vehicle.DrawFacingAngle, 0f), material, 0);
    }

    private void DrawVehicleTurrets()
    {
        var turretComp = vehicle.CompVehicleTurrets;
        if (turretComp is null || turretComp.Turrets.Count == 0)
        {
            return;
        }

        var drawSource = vehicle.DrawPos;
        // One transform at the vehicle's draw position, facing north, is passed by ref to each
        // unattached turret in turn.
        var drawData = new TransformData(drawSource, Rot8.North);
        for (var i = 0; i < turretComp.Turrets.Count; i++)
        {
            var turret = turretComp.Turrets[i];
            // Turrets attached to another turret are skipped here.
            if (turret.attachedTo is null)
            {
                turret.DynamicDrawPhaseAt(DrawPhase.Draw, ref drawData);
            }
        }
    }

    private void CacheTurretMeshes()
    {
        var turretComp = vehicle.CompVehicleTurrets;
        if (turretComp is null || turretComp.Turrets.Count == 0)
        {
            return;
        }

        var vehicleScale = vehicle.CurrentDrawScale;
        // Meshes are rebuilt only when the draw scale changes, not every tick.
        if (Mathf.Approximately(lastCachedTurretMeshScale, vehicleScale))
        {
            return;
        }

        lastCachedTurretMeshScale = vehicleScale;
        for (var i = 0; i < turretComp.Turrets.Count; i++)
        {
            if (turretComp.Turrets[i] is VtolVehicleTurret meshTurret)
            {
                meshTurret.CacheMeshesForCurrentScale();
            }
        }
    }

    private void TickRotors()
    {
        var rotors = Props.rotors;
        if (rotors is null || rotors.Count == 0)
        {
            // With no rotors the factor is held at 0, and the angle stops growing.
            rotorSpinFactor = 0f;
            return;
        }

        var accelerationTicks = RotorAccelerationTicks(rotors);
        var target = vehicle.IsAirborne ? 1f : 0f;
        // Moves by 1/accelerationTicks per tick: with 120 ticks, the rotors reach full spin 120
        // ticks after the craft becomes airborne and wind down over the same span after it lands.
        rotorSpinFactor = Mathf.MoveTowards(rotorSpinFactor, target, 1f / accelerationTicks);
        // At full spin the angle gains one degree per tick; DrawAircraftRotors multiplies it by
        // each rotor's speed and direction.
        rotorAngle += rotorSpinFactor;
        // Subtracting rather than resetting keeps the overshoot, e.g. 360.6 becomes 0.6.
        if (rotorAngle > 360f)
        {
            rotorAngle -= 360f;
        }
    }

    private int RotorAccelerationTicks(List<AircraftRotorProperties> rotors)
    {
        // After the first computation the cached value is returned, so later changes to rotor defs
        // are not seen by this instance.
        if (cachedRotorAccelerationTicks > 0)
        {
            return cachedRotorAccelerationTicks;
        }

        // Starting at 1 keeps the MoveTowards step from dividing by zero or a negative count; the
        // slowest rotor sets the pace for all of them.
        var result = 1;
        for (var i = 0; i < rotors.Count; i++)
        {
            if (rotors[i] is not null)
            {
                result = Mathf.Max(result, rotors[i].accelerationTicks);
            }
        }

        cachedRotorAccelerationTicks = result;
        return cachedRotorAccelerationTicks;
    }

    private void TickEffects()
    {
        // An unspawned, mapless or destroyed vehicle drops every effecter instead of leaving them
        // running.
        if (!vehicle.Spawned || vehicle.Map is null || vehicle.Destroyed)
        {
            CleanupEffecters();
            return;
        }

        var effects = Props.effects;
        if (effects is null || effects.Count == 0)
        {
            CleanupEffecters();
            return;
        }

        // Grows the slot list to the effect count; slots beyond that count are cleaned after the
        // loop.
        EnsureEffecterCapacity(effects.Count);
        for (var i = 0; i < effects.Count; i++)
        {
            var effect = effects[i];
            // An effect that is inactive in the current flight state frees its slot, so it starts
            // fresh when it becomes active again.
            if (effect is null || !effect.ActiveFor(vehicle.FlightState))
            {
                CleanupEffecter(i);
                continue;
            }

            // Motes and flecks spawn only on interval ticks, and between them the slot is only
            // cleared.
            if ((effect.kind == AircraftEffectKind.Mote || effect.kind == AircraftEffectKind.Fleck)
                && !ShouldSpawnIntervalEffect(effect))
            {
                CleanupEffecter(i);
                continue;
            }

            // Turns the effect's offset, angle and optional aircraft scale into a world position
            // and scale.
            var transform = vehicle.LocalTransform(effect.localOffset, effect.localAngle, effect.applyAircraftScale);
            switch (effect.kind)
            {
                case AircraftEffectKind.Mote:
                    // Motes and flecks need no ongoing object, so any effecter left in this slot
                    // is released.
                    CleanupEffecter(i);
                    if (effect.moteDef is not null)
                    {
                        // Spawn size is the effect's scale times the transform scale, e.g. 1.5 at
                        // aircraft scale 0.8 gives 1.2.
                        MoteMaker.MakeStaticMote(transform.position, vehicle.Map, effect.moteDef, effect.scale * transform.scale);
                    }
                    break;
                case AircraftEffectKind.Fleck:
                    CleanupEffecter(i);
                    if (effect.fleckDef is not null)
                    {
                        FleckMaker.Static(transform.position, vehicle.Map, effect.fleckDef, effect.scale * transform.scale);
                    }
                    break;
                case AircraftEffectKind.Effecter:
                    TickEffecter(i, effect, transform);
                    break;
            }
        }

        // Slots left over from a longer effect list are released.
        for (var i = effects.Count; i < activeEffecters.Count; i++)
        {
            CleanupEffecter(i);
        }
    }

    private bool ShouldSpawnIntervalEffect(AircraftEffectProperties effect)
    {
        // An intervalTicks of 0 or 1 spawns every tick; 30 spawns only when the game tick is a
        // multiple of 30, such as tick 900.
        return effect.intervalTicks <= 1 || Find.TickManager.TicksGame % effect.intervalTicks == 0;
    }

    private void TickEffecter(int index, AircraftEffectProperties effect, AircraftLocalTransform transform)
    {
        if (effect.effecterDef is null)
        {
            CleanupEffecter(index);
            return;
        }

        // Effecters are placed by cell, so an effect whose position falls off the map is dropped.
        var cell = transform.position.ToIntVec3();
        if (!cell.InBounds(vehicle.Map))
        {
            CleanupEffecter(index);
            return;
        }

        if (activeEffecters[index] is null)
        {
            // The offset from the cell centre keeps the effecter at the exact transformed position
            // and not at the middle of the cell.
            var offset = transform.position - cell.ToVector3Shifted();
            // Spawned once and reused on later ticks while the effect stays active.
            activeEffecters[index] = effect.effecterDef.Spawn(cell, vehicle.Map, offset, 1f);
        }

        activeEffecters[index].EffectTick(new TargetInfo(cell, vehicle.Map, false), TargetInfo.Invalid);
    }

    private void DrawAircraftShadow(Vector3 drawLoc, float drawScale, float drawProgress)
    {
        // Per-def alpha times the sun factor; shadows at 0.001 or fainter are skipped.
        var alpha = Props.shadowAlpha * CurrentShadowAlphaFactor;
        if (alpha <= 0.001f)
        {
            return;
        }

        var shadowLoc = drawLoc;
        ApplyAircraftShadowOffset(ref shadowLoc, drawProgress);
        if (!ShouldDrawShadowAt(shadowLoc))
        {
            return;
        }

        // The shadow sits at the meta-overlay altitude whatever the aircraft's height.
        shadowLoc.y = AltitudeLayer.MetaOverlays.AltitudeFor();
        var drawSize = vehicle.VehicleDef.graphicData.drawSize * Props.shadowScale * drawScale;
        // The sun vector is zero when sun sync is off or there is no map.
        var sunVector = Props.syncShadowWithSun && vehicle.Map is not null
            ? GenCelestial.GetLightSourceInfo(vehicle.Map, GenCelestial.LightType.Shadow).vector
            : Vector2.zero;
        // Stretch grows with sun strength and height progress and is capped by shadowMaxStretch,
        // e.g. sun magnitude 0.5, factor 0.4 and progress 1 give 1.2.
        var sunStretch = Props.syncShadowWithSun
            ? Mathf.Min(Props.shadowMaxStretch, 1f + sunVector.magnitude * Props.shadowSunStretchFactor * drawProgress)
            : 1f;
        // Only the mesh's length is stretched; its width stays the same.
        drawSize.y *= sunStretch;
        var mesh = MeshPool.GridPlane(drawSize);
        Graphics.DrawMesh(mesh, shadowLoc, Quaternion.Euler(0f, vehicle.DrawFacingAngle, 0f), ShadowMaterial(alpha), 0);
    }

    private void DrawAircraftRotors()
    {
        var rotors = Props.rotors;
        if (rotors is null)
        {
            return;
        }

        for (var i = 0; i < rotors.Count; i++)
        {
            var rotor = rotors[i];
            if (rotor is null)
            {
                continue;
            }

            var localTransform = vehicle.LocalDrawTransform(rotor.localOffset, rotor.localAngle, rotor.applyAircraftScale);
            var rotorLoc = localTransform.position;
            // Each rotor is raised above the body by its own altitudeOffset.
            rotorLoc.y = VtolDrawUtility.BodyAltitude + Props.bodyAltitudeOffset + rotor.altitudeOffset;
            var mesh = MeshPool.GridPlane(rotor.drawSize * rotor.scale * localTransform.scale);
            // The spin angle scales the shared rotor angle, e.g. angle 10, speed 3 and direction
            // -1 give -30 degrees.
            var spinAngle = rotorAngle * rotor.rotationSpeed * rotor.rotationDirection;
            var rotorRotation = Quaternion.Euler(0f, vehicle.LocalAngleToWorldDraw(rotor.localAngle + spinAngle), 0f);
            // The stopped and spinning textures crossfade: at spin factor 0.25 the stopped layer
            // draws at alpha 0.75 and the spinning layer at 0.25.
            DrawRotorLayer(mesh, rotorLoc, rotorRotation, rotor.stoppedTexturePath, 1f - rotorSpinFactor);
            DrawRotorLayer(mesh, rotorLoc, rotorRotation, rotor.spinningTexturePath, rotorSpinFactor);
        }
    }

    private void DrawRotorShadows(float drawProgress)
    {
        var rotors = Props.rotors;
        if (rotors is null)
        {
            return;
        }

        for (var i = 0; i < rotors.Count; i++)
        {
            var rotor = rotors[i];
            if (rotor is null || !rotor.drawShadow)
            {
                continue;
            }

            var localTransform = vehicle.LocalDrawTransform(rotor.localOffset, rotor.localAngle, rotor.applyAircraftScale);
            var drawLoc = localTransform.position;
            var alpha = rotor.shadowAlpha * CurrentShadowAlphaFactor;
            if (alpha <= 0.001f)
            {
                continue;
            }

            ApplyAircraftShadowOffset(ref drawLoc, drawProgress);
            if (!ShouldDrawShadowAt(drawLoc))
            {
                continue;
            }

            // Raised slightly above the body shadow's altitude so rotor shadows draw on top of it.
            drawLoc.y = AltitudeLayer.MetaOverlays.AltitudeFor() + 0.005f;
            var mesh = MeshPool.GridPlane(rotor.drawSize * rotor.scale * rotor.shadowScale * localTransform.scale);
            var spinAngle = rotorAngle * rotor.rotationSpeed * rotor.rotationDirection;
            var rotorRotation = Quaternion.Euler(0f, vehicle.LocalAngleToWorldDraw(rotor.localAngle + spinAngle), 0f);
            // A dedicated shadow texture takes the full shadow alpha; without one, the stopped and
            // spinning textures share it by spin factor.
            if (!rotor.shadowTexturePath.NullOrEmpty())
            {
                DrawRotorShadowLayer(mesh, drawLoc, rotorRotation, rotor.shadowTexturePath, alpha);
            }
            else
            {
                DrawRotorShadowLayer(mesh, drawLoc, rotorRotation, rotor.stoppedTexturePath, alpha * (1f - rotorSpinFactor));
                DrawRotorShadowLayer(mesh, drawLoc, rotorRotation, rotor.spinningTexturePath, alpha * rotorSpinFactor);
            }
        }
    }

    private void DrawRotorLayer(Mesh mesh, Vector3 drawLoc, Quaternion rotation, string texturePath, float alpha)
    {
        // Missing textures and alphas at or below 0.001 are skipped, which also drops a layer that
        // has fully faded out.
        if (texturePath.NullOrEmpty() || alpha <= 0.001f)
        {
            return;
        }

        var material = RotorMaterial(texturePath, alpha, shadow: false);
        Graphics.DrawMesh(mesh, drawLoc, rotation, material, 0);
    }

    private void DrawRotorShadowLayer(Mesh mesh, Vector3 drawLoc, Quaternion rotation, string texturePath, float alpha)
    {
        if (texturePath.NullOrEmpty() || alpha <= 0.001f)
        {
            return;
        }

        Graphics.DrawMesh(mesh, drawLoc, rotation, RotorMaterial(texturePath, alpha, shadow: true), 0);
    }

    private void ApplyAircraftShadowOffset(ref Vector3 drawLoc, float heightProgress)
    {
        // The fixed per-def offset comes first, then a sun offset that grows with height progress.
        drawLoc.x += Props.shadowOffsetX;
        drawLoc.z += Props.shadowOffsetZ;
        var sunVector = Props.syncShadowWithSun && vehicle.Map is not null
            ? GenCelestial.GetLightSourceInfo(vehicle.Map, GenCelestial.LightType.Shadow).vector
            : Vector2.zero;
        if (Props.syncShadowWithSun && sunVector.magnitude > 0f)
        {
            // Sun y maps to world z because the map lies in the x-z plane, e.g. sun (1, -0.5),
            // factor 2 and progress 0.5 move the shadow +1 on x and -0.5 on z.
            var sunOffset = sunVector * Props.shadowSunOffsetFactor * heightProgress;
            drawLoc.x += sunOffset.x;
            drawLoc.z += sunOffset.y;
        }
    }

    private bool ShouldDrawShadowAt(Vector3 drawLoc)
    {
        // The debug shadow toggle overrides every other check.
        if (!DebugViewSettings.drawShadows)
        {
            return false;
        }

        var map = vehicle.Map;
        // With no map, or when the position is off the map, the shadow is drawn rather than
        // hidden.
        if (map is null)
        {
            return true;
        }

        if (map.Biome != null && map.Biome.disableShadows)
        {
            return false;
        }

        var cell = drawLoc.ToIntVec3();
        if (!cell.InBounds(map))
        {
            return true;
        }

        // Roofed cells and terrain that is exposed to vacuum or tagged Space get no shadow.
        if (map.roofGrid.Roofed(cell))
        {
            return false;
        }

        var terrain = cell.GetTerrain(map);
        return terrain is null || (!terrain.exposesToVacuum && !terrain.HasTag("Space"));
    }

    /// <summary>
    /// Shadow strength comes from the sun shadow fade colour: the darker its average, the stronger
    /// the shadow, e.g. a grey of 0.25 gives a factor of 0.75.
    /// </summary>
    private float CurrentShadowAlphaFactor
    {
        get
        {
            if (vehicle.Map is null)
            {
                return 1f;
            }

            var col = MatBases.SunShadowFade.color;
            var average = (col.r + col.g + col.b) / 3f;
            return Mathf.Clamp01(1f - average);
        }
    }

    private Material ShadowMaterial(float alpha)
    {
        // Without a texture, a plain black colour material with the given alpha is returned, and
        // this method does not cache it.
        if (Props.shadowTexturePath.NullOrEmpty())
        {
            return SolidColorMaterials.SimpleSolidColorMaterial(new Color(0f, 0f, 0f, alpha), false);
        }

        // Only one shadow material is kept, and a change of path or alpha rebuilds it.
        if (cachedShadowMaterial is null || cachedShadowTexturePath != Props.shadowTexturePath || !Mathf.Approximately(cachedShadowAlpha, alpha))
        {
            cachedShadowTexturePath = Props.shadowTexturePath;
            cachedShadowAlpha = alpha;
            cachedShadowMaterial = MaterialPool.MatFrom(Props.shadowTexturePath, ShaderDatabase.Transparent, new Color(0f, 0f, 0f, alpha));
        }

        return cachedShadowMaterial;
    }

    private Material RotorMaterial(string texturePath, float alpha, bool shadow)
    {
        // e.g. path Rotor, alpha 0.4567 and no shadow give the key Rotor|0.457|False.
        var key = texturePath + "|" + alpha.ToString("0.###") + "|" + shadow;
        if (!cachedRotorMaterials.TryGetValue(key, out var material) || material is null)
        {
            // Shadow layers are tinted black; normal layers are white so the texture shows
            // unchanged. Alpha carries the fade in both.
            var color = shadow ? new Color(0f, 0f, 0f, alpha) : new Color(1f, 1f, 1f, alpha);
            material = MaterialPool.MatFrom(texturePath, ShaderDatabase.Transparent, color);
            cachedRotorMaterials[key] = material;
        }

        return material;
    }

    private void EnsureEffecterCapacity(int count)
    {
        while (activeEffecters.Count < count)
        {
            activeEffecters.Add(null);
        }
    }

    private void CleanupEffecters()
    {
        for (var i = 0; i < activeEffecters.Count; i++)
        {
            CleanupEffecter(i);
        }
    }

    private void CleanupEffecter(int index)
    {
        // Out-of-range indexes and empty slots are ignored, so callers can clean any slot without
        // checking it first.
        if (index < 0 || index >= activeEffecters.Count || activeEffecters[index] is null)
        {
            return;
        }

        activeEffecters[index].Cleanup();
        // Nulling the slot lets the next active tick spawn a fresh effecter.
        activeEffecters[index] = null;
    }
}

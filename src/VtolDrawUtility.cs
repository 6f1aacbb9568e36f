/*
 * Picks draw altitudes for VTOL bodies and turrets and tints their materials for lighting.
 * LightingTint blends from white toward a sky-glow grey as draw progress rises. TintedMaterial
 * rounds that tint to sixteenths per channel and caches one copy per source material and rounded
 * colour. The fog flag moves BodyAltitude, which turret altitude builds on.
 */
using System.Collections.Generic;
using UnityEngine;
using Verse;

namespace VTOLVehicle;

/// <summary>
/// Altitude helpers and cached colour-tinted materials for drawing VTOL vehicles.
/// </summary>
public static class VtolDrawUtility
{
    private static readonly Dictionary<int, Material> tintedMaterials = new Dictionary<int, Material>();
    private const int LightSteps = 16;
    public static bool DrawingFogOverlay { get; set; }

    /// <summary>
    /// While the fog flag is set, bodies sit just above the fog-of-war layer instead of the
    /// skyfaller layer.
    /// </summary>
    public static float BodyAltitude =>
        DrawingFogOverlay
            ? Altitudes.AltitudeFor(AltitudeLayer.FogOfWar) + 0.04f
            : Altitudes.AltitudeFor(AltitudeLayer.Skyfaller);

    public static float TurretAltitude(Vector3 baseDrawPos, float drawLayerOffset)
    {
        // Turrets sit 0.02 above the body plus their layer offset, so they stay over it in either
        // altitude mode.
        return BodyAltitude + drawLayerOffset + 0.02f;
    }

    public static Color LightingTint(VtolVehiclePawn vehicle, Vector3 drawLoc)
    {
        if (vehicle?.Map == null)
        {
            return Color.white;
        }

        Color skyTint = SkyLightingTint(vehicle);
        float progress = Mathf.Clamp01(vehicle.CurrentDrawProgress);
        // At full progress the result is exactly the sky tint; e.g. progress 0.5 gives blend 0.5,
        // and sky glow 0.5 gives grey 0.89, so the result is 0.945.
        if (progress >= 0.999f)
        {
            return skyTint;
        }

        float blend = SmoothStep(progress);
        return Color.Lerp(Color.white, skyTint, blend);
    }

    /// <summary>
    /// Mild sky lighting (range 0.78–1.0) while airborne.
    /// </summary>
    private static Color SkyLightingTint(VtolVehiclePawn vehicle)
    {
        float skyGlow = Mathf.Clamp01(vehicle.Map.skyManager.CurSkyGlow);
        float tint = Mathf.Lerp(0.78f, 1f, skyGlow);
        return new Color(tint, tint, tint, 1f);
    }

    private static float SmoothStep(float value)
    {
        return value * value * (3f - 2f * value);
    }

    public static Material TintedMaterial(Material material, Color tint)
    {
        if (material == null)
        {
            return null;
        }

        // Rounding to sixteenths, e.g. 0.9 × 16 = 14.4 becomes step 14, used as 0.875.
        int redStep = Mathf.Clamp(Mathf.RoundToInt(tint.r * LightSteps), 0, LightSteps);
        int greenStep = Mathf.Clamp(Mathf.RoundToInt(tint.g * LightSteps), 0, LightSteps);
        int blueStep = Mathf.Clamp(Mathf.RoundToInt(tint.b * LightSteps), 0, LightSteps);
        // A tint rounding to white leaves the colour unchanged, so the source material is returned
        // uncached.
        if (redStep >= LightSteps && greenStep >= LightSteps && blueStep >= LightSteps)
        {
            return material;
        }

        int key = Gen.HashCombineInt(
            Gen.HashCombineInt(
                Gen.HashCombineInt(material.GetInstanceID(), redStep),
                greenStep),
            blueStep);
        // A cached copy Unity has destroyed compares equal to null and is rebuilt.
        if (tintedMaterials.TryGetValue(key, out Material cached) && cached != null)
        {
            return cached;
        }

        Material copy = new Material(material);
        if (copy.HasProperty(ShaderPropertyIDs.Color))
        {
            Color baseColor = material.HasProperty(ShaderPropertyIDs.Color)
                ? material.GetColor(ShaderPropertyIDs.Color)
                : Color.white;
            // The rounded tint is used, so every cache hit matches the first build.
            copy.SetColor(ShaderPropertyIDs.Color, MultiplyRgb(baseColor, QuantizedTint(redStep, greenStep, blueStep)));
        }

        tintedMaterials[key] = copy;
        return copy;
    }

    private static Color QuantizedTint(int redStep, int greenStep, int blueStep)
    {
        return new Color(redStep / (float)LightSteps, greenStep / (float)LightSteps, blueStep / (float)LightSteps, 1f);
    }

    private static Color MultiplyRgb(Color color, Color tint)
    {
        return new Color(color.r * tint.r, color.g * tint.g, color.b * tint.b, color.a);
    }
}

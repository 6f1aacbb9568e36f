// Stand-in for the vehicle framework's SmashTools library (SmashTools, .Targeting, .Rendering):
// not the library. Only the types and members the mod calls.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Vehicles;
using Verse;

namespace SmashTools
{
    /// <summary>Eight-way rotation: 0-3 are the cardinals as in Rot4, 4 NorthEast, 5 SouthEast, 6 SouthWest, 7 NorthWest.</summary>
    public struct Rot8 : IEquatable<Rot8>
    {
        private static readonly float[] Angles = { 0f, 90f, 180f, 270f, 45f, 135f, 225f, 315f };
        private byte rotInt;
        public Rot8(int rotInt) { this.rotInt = (byte)(((rotInt % 8) + 8) % 8); }
        public static Rot8 North => new Rot8(0);
        public static Rot8 East => new Rot8(1);
        public static Rot8 South => new Rot8(2);
        public static Rot8 West => new Rot8(3);
        public static Rot8 NorthEast => new Rot8(4);
        public static Rot8 SouthEast => new Rot8(5);
        public static Rot8 SouthWest => new Rot8(6);
        public static Rot8 NorthWest => new Rot8(7);
        public int AsInt => rotInt;
        public float AsAngle => Angles[rotInt];
        public float AsRotationAngle => AsAngle;
        public bool IsDiagonal => rotInt >= 4;
        public bool IsHorizontal => rotInt != 0 && rotInt != 2;
        public static Rot8 FromAngle(float angle)
        {
            int step = Mathf.RoundToInt(Mathf.Repeat(angle, 360f) / 45f) % 8;
            return step switch { 0 => North, 1 => NorthEast, 2 => East, 3 => SouthEast, 4 => South, 5 => SouthWest, 6 => West, _ => NorthWest };
        }
        public static explicit operator Rot4(Rot8 rot) => rot.rotInt switch { 4 or 5 => Rot4.East, 6 or 7 => Rot4.West, _ => new Rot4(rot.rotInt) };
        public static implicit operator Rot8(Rot4 rot) => new Rot8(rot.AsInt);
        public static bool operator ==(Rot8 a, Rot8 b) => a.rotInt == b.rotInt;
        public static bool operator !=(Rot8 a, Rot8 b) => a.rotInt != b.rotInt;
        public bool Equals(Rot8 o) => this == o;
        public override bool Equals(object o) => o is Rot8 r && r == this;
        public override int GetHashCode() => rotInt;
    }

    public static class Ext_Math
    {
        public static float ClampAngle(this float angle) => Mathf.Repeat(angle, 360f);
        public static float RotateAngle(this float angle, float by) => (angle + by).ClampAngle();
        public static Quaternion ToQuat(this float angle) => Quaternion.Euler(0f, angle, 0f);
        public static float AngleToCell(this IntVec3 from, IntVec3 to) => (to - from).ToVector3().AngleFlat();
        /// <summary>Rotates the point clockwise by angle degrees about the origin (x right, y up).</summary>
        public static Vector2 RotatePointClockwise(this Vector2 point, float angle)
        {
            float rad = -angle * Mathf.Deg2Rad;
            float cos = Mathf.Cos(rad), sin = Mathf.Sin(rad);
            return new Vector2(point.x * cos - point.y * sin, point.x * sin + point.y * cos);
        }
        public static Vector3 PointFromAngle(Vector3 center, float radius, float angle)
            => center + new Vector3(Mathf.Sin(angle * Mathf.Deg2Rad), 0f, Mathf.Cos(angle * Mathf.Deg2Rad)) * radius;
    }
    public static class Ext_Selection
    {
        /// <summary>Fills the four bracket corners of a size rect about center, turned clockwise by angle, pushed out for a short time after selection.</summary>
        public static void CalculateSelectionBracketPositionsWorldForMultiCellPawns(this Vector3[] brackets, Thing thing, Vector3 center, Vector2 size,
            Dictionary<object, float> selectTimes, Vector2 textureSize, float angle = 0f, float jumpDistanceFactor = 1f)
        {
            float jump = 0f;
            if (selectTimes != null && selectTimes.TryGetValue(thing, out float selectTime))
                jump = Mathf.Max(0f, 0.07f - (Time.realtimeSinceStartup - selectTime) * 0.5f) * jumpDistanceFactor;
            float halfX = (size.x + textureSize.x * 0.5f) / 2f + jump, halfZ = (size.y + textureSize.y * 0.5f) / 2f + jump;
            Vector3[] corners = { new Vector3(-halfX, 0f, halfZ), new Vector3(halfX, 0f, halfZ), new Vector3(halfX, 0f, -halfZ), new Vector3(-halfX, 0f, -halfZ) };
            for (int i = 0; i < brackets.Length && i < 4; i++)
                brackets[i] = center + corners[i].RotatedBy(angle);
        }
    }
    public enum RotationDirection { None, Clockwise, Counterclockwise }
    public abstract class BaseTargeter
    {
        protected VehiclePawn vehicle;
        public virtual bool IsTargeting => vehicle != null;
        public virtual void PostInit() { }
        protected virtual void OnStart() { }
        public virtual void ProcessInputEvents() { }
        public virtual void StopTargeting() { vehicle = null; }
        public virtual void TargeterOnGUI() { }
        public virtual void TargeterUpdate() { }
    }
    /// <summary>
    /// Makes one of each targeter at startup and calls its PostInit; each frame the host hands input,
    /// updates and GUI to the targeters that are targeting.
    /// </summary>
    [StaticConstructorOnStartup]
    public static class TargeterManager
    {
        public static readonly List<BaseTargeter> Targeters = new List<BaseTargeter>();

        static TargeterManager()
        {
            foreach (Type type in GenTypes.AllTypes.Where(t => !t.IsAbstract && typeof(BaseTargeter).IsAssignableFrom(t)))
            {
                var targeter = type == typeof(LandingTargeter) ? LandingTargeter.Instance : (BaseTargeter)Activator.CreateInstance(type, nonPublic: true);
                targeter.PostInit();
                Targeters.Add(targeter);
            }
        }

        public static void ProcessInputEvents() { foreach (BaseTargeter t in Targeters.Where(t => t.IsTargeting).ToList()) t.ProcessInputEvents(); }
        public static void TargeterUpdate() { foreach (BaseTargeter t in Targeters.Where(t => t.IsTargeting).ToList()) t.TargeterUpdate(); }
        public static void TargeterOnGUI() { foreach (BaseTargeter t in Targeters.Where(t => t.IsTargeting).ToList()) t.TargeterOnGUI(); }
    }
    public interface IMaterialCacheTarget { }

    public static class SmashLog
    {
        public static void Error(string text) => Log.Error(text);
    }

    public static class MaterialPresets
    {
        public static readonly Material SelectionBracketMat = new Material(ShaderDatabase.Transparent);
    }

    public static class ShaderExtensions
    {
        /// <summary>
        /// Both answer false for every shader in this stub, so no shader is treated as taking a
        /// mask texture, while the library answers by which shader it is.
        /// </summary>
        public static bool SupportsMaskTex(this Shader shader) => false;
        public static bool SupportsRGBMaskTex(this Shader shader) => false;
    }
}

namespace SmashTools.Targeting
{
    public struct TargetData<T>
    {
        public List<T> targets;
        public TargetData(List<T> targets) { this.targets = targets; }
    }

    public struct TargetValidation
    {
        public bool valid;
        public string tooltip;
        public static TargetValidation Success => new TargetValidation { valid = true };
        public static TargetValidation Failed => new TargetValidation { valid = false };
        public TargetValidation WithTooltip(string tooltip) { this.tooltip = tooltip; return this; }
    }
}

namespace SmashTools.Rendering
{
    public struct TransformData
    {
        public Vector3 position;
        public Rot8 orientation;
        public float rotation;
        public TransformData(Vector3 position, Rot8 orientation, float rotation = 0f) { this.position = position; this.orientation = orientation; this.rotation = rotation; }
    }

    public class Transform
    {
        public Vector3 position;
        public float rotation;
        public Vector3 scale = Vector3.one;
    }
}

// Stand-in for the vehicle framework's SmashTools library (SmashTools, .Targeting, .Rendering):
// not the library. Only the types and members the mod calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using Vehicles;
using Verse;

namespace SmashTools
{
    public struct Rot8 { }
    public enum RotationDirection { None, Clockwise, Counterclockwise }
    public abstract class BaseTargeter
    {
        protected VehiclePawn vehicle;
        public virtual bool IsTargeting => vehicle != null;
        public virtual void PostInit() { }
        public virtual void ProcessInputEvents() { }
        public virtual void StopTargeting() { vehicle = null; }
        public virtual void TargeterOnGUI() { }
        public virtual void TargeterUpdate() { }
    }
    public interface IMaterialCacheTarget { }
}

namespace SmashTools.Targeting
{
    public struct TargetData<T> { }
    public struct TargetValidation { }
}

namespace SmashTools.Rendering
{
    public struct TransformData { }
    public struct Transform { }
}

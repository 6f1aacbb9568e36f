// Stand-in for the vehicle framework's SmashTools library (SmashTools, .Targeting, .Rendering):
// not the library. Only the types and members the mod calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using Verse;

namespace SmashTools
{
    public struct Rot8 { }
    public enum RotationDirection { None, Clockwise, Counterclockwise }
    public abstract class BaseTargeter { }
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

/*
 * An immutable value holding a position, an angle and a scale; its fields are read-only, so a copy
 * cannot be changed after construction.
 */
using UnityEngine;

namespace VTOLVehicle
{
    public readonly struct AircraftLocalTransform
    {
        public readonly Vector3 position;
        public readonly float angle;
        public readonly float scale;

        public AircraftLocalTransform(Vector3 position, float angle, float scale)
        {
            this.position = position;
            this.angle = angle;
            this.scale = scale;
        }
    }
}

/*
 * Settings for one weapon mounted on an aircraft: projectile, mount offset and angle, turret
 * drawing, range and firing arc, aim speed and tolerance, cooldown and burst timing, and which
 * kinds of things it picks as targets automatically.
 */
using UnityEngine;
using Verse;

namespace VTOLVehicle
{
    public class AircraftWeaponProperties
    {
        public ThingDef projectileDef;
        public Vector2 localOffset = Vector2.zero;
        public float localAngle;
        public string turretTexturePath = string.Empty;
        public Vector2 turretDrawSize = Vector2.one;
        public float turretScale = 1f;
        public float turretAltitudeOffset = 0.08f;
        public bool applyAircraftScale = true;
        public float maxRange = 30f;
        /// <summary>
        /// minRange defaults to 0 and maxRange to 30; fireArc defaults to 360 degrees, a full
        /// circle around fireArcCenter.
        /// </summary>
        public float minRange;
        public float fireArc = 360f;
        public float fireArcCenter;
        public float yawSpeed = 12f;
        public float aimTolerance = 5f;
        public int cooldownTicks = 60;
        /// <summary>
        /// With the defaults, a burst is one shot, followed by a 60-tick cooldown.
        /// </summary>
        public int burstShotCount = 1;
        public int ticksBetweenBurstShots = 6;
        public bool requireLineOfSight = true;
        public bool onlyFireWhenFlying = true;
        public bool autoAcquireTargets = true;
        public int autoTargetScanIntervalTicks = 30;
        public bool autoTargetPawns = true;
        public bool autoTargetBuildings = true;
        public bool autoTargetDownedPawns;
    }
}

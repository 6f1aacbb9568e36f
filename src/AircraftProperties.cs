/*
 * Tuning data for one aircraft type, read from a vehicle def's XML. It covers linear and angular
 * motion, fixed-wing behaviour, directional and combat hover, takeoff and landing timing, fuel
 * use, draw scale, jitter, shadows and sounds. It also lists the rotors, effects and weapons drawn
 * on the aircraft, each described by its own properties class. Every field has a default, so a def
 * only needs to set the values it changes.
 */
using System.Collections.Generic;
using UnityEngine;
using Verse;

namespace VTOLVehicle
{
    /// <summary>
    /// Attached to a def through modExtensions; RimWorld's XML loader sets each field by name, and
    /// any field the XML leaves out keeps the initializer shown here.
    /// </summary>
    public class AircraftProperties : DefModExtension
    {
        /// <summary>
        /// Linear and angular motion limits. The deceleration defaults (0.006 and 0.12) are larger
        /// than the matching acceleration defaults (0.004 and 0.08).
        /// </summary>
        public float moveSpeed = 0.18f;
        public float turnSpeed = 3f;
        public float accelerationPerTick = 0.004f;
        public float decelerationPerTick = 0.006f;
        public float arrivalStopSpeed = 0.01f;
        public float angularAccelerationPerTick = 0.08f;
        public float angularDecelerationPerTick = 0.12f;
        public float angularStopTolerance = 0.5f;
        public float turnSlowdownAngle = 90f;
        public float minTurnSpeedFactor = 0.35f;
        public float facingSpeedLimitAngle = 90f;
        public float offFacingMaxSpeed = 0.06f;
        public float facingSpeedLimitChangePerTick = 0.003f;
        /// <summary>
        /// Both pairs default to the smaller value first: fixedWingMinSpeed 0.12 below
        /// fixedWingFullSpeed 0.24, and fixedWingArrivalDisableRadius 12 below
        /// fixedWingArrivalFullRadius 24.
        /// </summary>
        public float fixedWingMinSpeed = 0.12f;
        public float fixedWingFullSpeed = 0.24f;
        public float fixedWingArrivalDisableRadius = 12f;
        public float fixedWingArrivalFullRadius = 24f;
        public float fixedWingForwardBias = 0.85f;
        public float fixedWingVelocityTurnRateFactor = 1f;
        public float directionalHoverMaxSpeed = 0.075f;
        public float directionalHoverEnterRadius = 8f;
        public float directionalHoverEnterSpeed = 0.08f;
        /// <summary>
        /// microMoveMaxSpeed defaults to 0.08, well under moveSpeed at 0.18, and its acceleration
        /// and deceleration defaults are half those of normal movement.
        /// </summary>
        public float microMoveDistance = 6f;
        public float microMoveMaxSpeed = 0.08f;
        public float microMoveAccelerationPerTick = 0.002f;
        public float microMoveDecelerationPerTick = 0.003f;
        public bool combatDirectionalHoverEnabled = true;
        public float combatDirectionalHoverMaxSpeed = 0.075f;
        public bool enterCombatDirectionalHoverRequireStopped;
        /// <summary>
        /// The enter speed (0.05) defaults lower than the exit speed (0.12), so the two thresholds
        /// do not coincide.
        /// </summary>
        public float enterCombatDirectionalHoverSpeed = 0.05f;
        public float exitCombatDirectionalHoverSpeed = 0.12f;
        public float combatDirectionalHoverEngageRange = 28f;
        public float combatDirectionalHoverBreakMoveDistance = 18f;
        public bool combatDirectionalHoverRequireLineOfSight = true;
        public bool combatDirectionalHoverUseAnyTurretIfKeyMissing = true;
        /// <summary>
        /// Null unless the XML sets it.
        /// </summary>
        public string combatDirectionalHoverTurretKey;
        public bool combatDirectionalHoverTurnEvenOutOfRange = true;
        public bool canBeAttackTargetWhenAirborne = true;
        public float attackTargetPriorityFactor = 1f;
        /// <summary>
        /// Counted in game ticks. At 60 ticks per second on normal speed, the 120-tick defaults
        /// last two seconds.
        /// </summary>
        public int takeoffTicks = 120;
        public int landingTicks = 120;
        public float arrivalRadius = 0.15f;
        public float takeoffGizmoOrder;
        public float landGizmoOrder;
        public float autoLandGizmoOrder;
        public float fuelConsumptionPerTick = 0.01f;
        public float landingCollisionDamageFactor = 1f;
        public float flightDrawScale = 1.15f;
        /// <summary>
        /// Jitter is given as X and Z amplitudes. flightAngleJitterAmplitude defaults to 0, while
        /// its interval, smoothing and speed fields still carry defaults.
        /// </summary>
        public Vector2 flightJitterAmplitude = new Vector2(0.04f, 0.04f);
        public int flightJitterTargetIntervalTicks = 90;
        public float flightJitterSmoothTimeTicks = 45f;
        public float flightJitterMaxSpeed = 0.004f;
        public float flightAngleJitterAmplitude;
        public int flightAngleJitterTargetIntervalTicks = 90;
        public float flightAngleJitterSmoothTimeTicks = 45f;
        public float flightAngleJitterMaxSpeed = 0.08f;
        public bool drawShadow = true;
        /// <summary>
        /// Null unless the XML sets it; the rotor class has its own shadow path and alpha.
        /// </summary>
        public string shadowTexturePath;
        public float shadowScale = 1f;
        public float shadowAlpha = 0.35f;
        public float shadowOffsetX = 0.45f;
        public float shadowOffsetZ = -0.45f;
        public bool syncShadowWithSun = true;
        public float shadowSunOffsetFactor = 0.08f;
        public float shadowSunStretchFactor = 0.04f;
        public float shadowMaxStretch = 1.8f;
        public float bodyAltitudeOffset;
        public SoundDef takeoffSoundDef;
        public SoundDef landingSoundDef;
        public SoundDef engineSoundDef;
        /// <summary>
        /// The lists start empty rather than null, so a def without rotors, effects or weapons
        /// yields empty lists.
        /// </summary>
        public List<AircraftRotorProperties> rotors = new List<AircraftRotorProperties>();
        public List<AircraftEffectProperties> effects = new List<AircraftEffectProperties>();
        public List<AircraftWeaponProperties> weapons = new List<AircraftWeaponProperties>();
    }

    /// <summary>
    /// One rotor entry from the rotors list. It has separate stopped and spinning textures, a draw
    /// offset, size and angle, and spin settings; rotationDirection defaults to 1.
    /// </summary>
    public class AircraftRotorProperties
    {
        public string stoppedTexturePath;
        public string spinningTexturePath;
        public Vector2 localOffset = Vector2.zero;
        public Vector2 drawSize = Vector2.one;
        public float scale = 1f;
        public float localAngle;
        public float altitudeOffset = 0.05f;
        public float rotationSpeed = 30f;
        public int accelerationTicks = 120;
        public int rotationDirection = 1;
        public bool applyAircraftScale = true;
        public bool drawShadow = true;
        public string shadowTexturePath;
        public float shadowScale = 1f;
        public float shadowAlpha = 0.25f;
    }
}

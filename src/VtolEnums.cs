/*
 * The enums the mod's flight, effect, gizmo and turret settings read.
 */
namespace VTOLVehicle
{
    public enum VtolFlightState
    {
        Grounded,
        GroundedIdle,
        TakingOff,
        Flying,
        Landing,
        DepartingMap,
        Crashing,
        // Other names read by the ignition patch and the landing code.
        Off = Grounded,
        Idle = GroundedIdle
    }

    public enum AircraftEffectKind
    {
        Mote,
        Fleck,
        Effecter
    }

    public enum AircraftFacingMode
    {
        Travel,
        DirectionalHover
    }

    public enum VtolBoardNearbyRangeType
    {
        Radius,
        VehicleRect
    }

    public enum VtolFirePointSelection
    {
        LoopPerShot,
        LoopPerShotCount,
        LoopPerBurst
    }

    public enum VtolFirePointOutOfArcMode
    {
        Skip,
        ClampGraphic
    }

    public enum HoverFacingSource
    {
        None,
        MicroMovePreserveFacing,
        CombatTarget,
        TurretTarget,
        RequestedArrivalFacing
    }
}

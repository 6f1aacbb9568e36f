/*
 * Carries a VTOL landing order that stores, in addition to the base land-to-cell target, a facing
 * angle and an entry direction. The angle is wrapped into 0–360 degrees and the direction is kept
 * at unit length when constructed, when set and after loading a save. A zero entry direction
 * stands for "none", and in that case the direction is computed from the flight toward the map.
 */
using System;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Vehicles;
using Vehicles.World;
using Verse;

namespace VTOLVehicle
{
    /// <summary>
    /// Land-to-cell arrival action that also keeps the landing facing angle and the entry direction.
    /// </summary>
    public class VtolArrivalAction_LandToCell : ArrivalAction_LandToCell
    {
        public float LandingFacingAngle;
        public Vector2 EntryDirection;

        public VtolArrivalAction_LandToCell()
        {
        }

        public VtolArrivalAction_LandToCell(VehiclePawn vehicle, MapParent mapParent, IntVec3 landingCell, Rot4 landingRot, float landingFacingAngle)
            : base(vehicle, mapParent, landingCell, landingRot)
        {
            // Mathf.Repeat wraps any angle into [0, 360): -90 becomes 270, and 450 becomes 90.
            LandingFacingAngle = Mathf.Repeat(landingFacingAngle, 360f);
        }

        public void SetEntryDirection(Vector2 entryDirection)
        {
            // A vector whose squared length is at most 0.001 counts as no direction and becomes
            // zero, so a direction set here is unit length or none.
            EntryDirection = entryDirection.sqrMagnitude > 0.001f ? entryDirection.normalized : Vector2.zero;
        }

        public Vector2 EffectiveEntryDirection(AerialVehicleInFlight aerialVehicle, Map map)
        {
            // EntryDirection stays zero when it was never set, so that case asks the flight
            // utility for the travel direction instead.
            return EntryDirection.sqrMagnitude > 0.001f
                ? EntryDirection.normalized
                : VtolWorldFlightUtility.TravelDirectionToMap(aerialVehicle, map);
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref LandingFacingAngle, "landingFacingAngle", Rot4.North.AsAngle);
            Scribe_Values.Look(ref EntryDirection, "entryDirection", Vector2.zero);
            // Loaded values are wrapped and normalized again so they behave like freshly set ones;
            // a zero direction stays zero so EffectiveEntryDirection still falls back.
            LandingFacingAngle = Mathf.Repeat(LandingFacingAngle, 360f);
            if (EntryDirection.sqrMagnitude > 0.001f)
            {
                EntryDirection.Normalize();
            }
        }
    }
}

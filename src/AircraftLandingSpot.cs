/*
 * Pairs a landing cell with the heading, in degrees, to face on touchdown, and saves and loads
 * both through Scribe.
 */
using Verse;

namespace VTOLVehicle
{
    public class AircraftLandingSpot : IExposable
    {
        public IntVec3 cell;
        public float facingAngle;

        /// <summary>
        /// Left empty so Scribe can create the object before filling its fields on load.
        /// </summary>
        public AircraftLandingSpot()
        {
        }

        public AircraftLandingSpot(IntVec3 cell, float facingAngle)
        {
            this.cell = cell;
            this.facingAngle = facingAngle;
        }

        public void ExposeData()
        {
            Scribe_Values.Look(ref cell, "cell");
            Scribe_Values.Look(ref facingAngle, "facingAngle");
        }
    }
}

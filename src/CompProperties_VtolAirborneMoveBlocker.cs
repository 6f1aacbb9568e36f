/*
 * A vehicle comp, tied to its properties class through compClass, that refuses move orders while a
 * VTOL is airborne.
 */
using RimWorld;
using Verse;
using Vehicles;

namespace VTOLVehicle
{
    public class CompProperties_VtolAirborneMoveBlocker : VehicleCompProperties
    {
        public CompProperties_VtolAirborneMoveBlocker()
        {
            compClass = typeof(CompVtolAirborneMoveBlocker);
        }
    }

    public class CompVtolAirborneMoveBlocker : VehicleComp
    {
        public override AcceptanceReport CanMove(FloatMenuContext context)
        {
            if (Vehicle is VtolVehiclePawn vtol && vtol.IsAirborne)
            {
                // The string converts to a rejected AcceptanceReport carrying this text as the
                // reason.
                return "VTOL vehicle is airborne.";
            }

            return true;
        }
    }
}

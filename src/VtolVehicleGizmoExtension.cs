/*
 * Base for def extensions that give a VTOL pawn extra gizmos, with an order value.
 */
using System.Collections.Generic;
using Verse;

namespace VTOLVehicle
{
    public abstract class VtolVehicleGizmoExtension : DefModExtension
    {
        public float order;

        public abstract IEnumerable<Gizmo> GetGizmos(VtolVehiclePawn vehicle);
    }
}

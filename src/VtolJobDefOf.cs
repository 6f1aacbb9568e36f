/*
 * Holds the three VTOL job defs, filled by RimWorld's DefOf binding through matching field names.
 */
using RimWorld;
using Verse;

namespace VTOLVehicle
{
    [DefOf]
    public static class VtolJobDefOf
    {
        public static JobDef VTOLVehicle_FlyToCell;
        public static JobDef VTOLVehicle_AutoLand;
        public static JobDef VTOLVehicle_Launch;

        static VtolJobDefOf()
        {
            DefOfHelper.EnsureInitializedInCtor(typeof(VtolJobDefOf));
        }
    }
}

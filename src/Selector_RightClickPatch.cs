/*
 * Takes over right-click map handling while a single VTOL is selected. If flight is allowed, the
 * click starts VtolOrientationController orienting toward the clicked cell; otherwise the refusal
 * reason is shown. Other clicks and other selections go through to the original HandleMapClicks.
 */
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;

namespace VTOLVehicle
{
    [HarmonyPatch(typeof(Selector), "HandleMapClicks")]
    public static class Selector_RightClickPatch
    {
        public static bool Prefix(Selector __instance)
        {
            Event ev = Event.current;
            if (ev.type != EventType.MouseDown || ev.button != 1)
            {
                return true;
            }

            if (!(__instance.SingleSelectedThing is VtolVehiclePawn vtol))
            {
                return true;
            }

            IntVec3 targetCell = UI.MouseCell();
            if (!targetCell.InBounds(vtol.Map))
            {
                // An out-of-bounds click skips the original handler, but the event is left unused.
                return false;
            }

            // A grounded vehicle must be able to start flight, and an airborne one must be able to
            // keep using local flight; both checks fill the same reason variable.
            bool canUseFlight = vtol.IsGrounded
                ? VtolWorldFlightUtility.CanStartLocalFlight(vtol, out TaggedString noFlightReason)
                : VtolWorldFlightUtility.CanUseLocalFlight(vtol, out noFlightReason);
            if (!canUseFlight)
            {
                Messages.Message(noFlightReason, vtol, MessageTypeDefOf.RejectInput, false);
                // Marking the event used keeps later GUI code from also acting on this click.
                ev.Use();
                return false;
            }

            VtolOrientationController.StartOrienting(vtol, targetCell);

            ev.Use();
            return false;
        }
    }
}

/*
 * Routes every way of putting a pawn or thing into a VehiclePawn, and every way of taking crew
 * out, through checks on spawned VTOLs. Each boarding or loading prefix asks
 * VtolCrewInteractionUtility.AllowBoardOrLoad. That method lets non-VTOL and unspawned vehicles
 * through and otherwise defers to CanBoardOrLoadNow. The disembark prefixes defer to the VTOL's
 * own disembark checks. A refused call shows the reason as a reject message and skips the original
 * method. Where the method returns a value, the refusal is also reported through __result.
 */
using HarmonyLib;
using Vehicles;
using RimWorld;
using RimWorld.Planet;
using Verse;

namespace VTOLVehicle
{
    /// <summary>
    /// Blocks boarding, loading and disembarking of spawned VTOLs whenever the vehicle's state does not allow it.
    /// </summary>
    [HarmonyPatch(typeof(VehiclePawn), nameof(VehiclePawn.PromptToBoardVehicle))]
    public static class VehiclePawn_PromptToBoardVehicle_VtolPatch
    {
        /// <summary>
        /// Returning false skips the original board prompt.
        /// </summary>
        public static bool Prefix(VehiclePawn __instance, Pawn pawn)
        {
            return VtolCrewInteractionUtility.AllowBoardOrLoad(__instance, pawn);
        }
    }

    [HarmonyPatch(typeof(VehiclePawn), nameof(VehiclePawn.BoardPawn))]
    public static class VehiclePawn_BoardPawn_VtolPatch
    {
        /// <summary>
        /// When boarding is refused, callers see false, as if boarding had failed normally.
        /// </summary>
        public static bool Prefix(VehiclePawn __instance, Pawn pawn, ref bool __result)
        {
            if (VtolCrewInteractionUtility.AllowBoardOrLoad(__instance, pawn))
            {
                return true;
            }

            __result = false;
            return false;
        }
    }

    /// <summary>
    /// Both TryAddPawn overloads are patched separately, so boarding with or without a chosen role
    /// handler is checked the same way; the board-nearby command uses the handler overload.
    /// </summary>
    [HarmonyPatch(typeof(VehiclePawn), nameof(VehiclePawn.TryAddPawn), new[] { typeof(Pawn) })]
    public static class VehiclePawn_TryAddPawn_VtolPatch
    {
        public static bool Prefix(VehiclePawn __instance, Pawn pawn, ref bool __result)
        {
            if (VtolCrewInteractionUtility.AllowBoardOrLoad(__instance, pawn))
            {
                return true;
            }

            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(VehiclePawn), nameof(VehiclePawn.TryAddPawn), new[] { typeof(Pawn), typeof(VehicleRoleHandler) })]
    public static class VehiclePawn_TryAddPawnWithHandler_VtolPatch
    {
        public static bool Prefix(VehiclePawn __instance, Pawn pawn, ref bool __result)
        {
            if (VtolCrewInteractionUtility.AllowBoardOrLoad(__instance, pawn))
            {
                return true;
            }

            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(VehiclePawn), nameof(VehiclePawn.AddOrTransfer), new[] { typeof(Thing), typeof(int) })]
    public static class VehiclePawn_AddOrTransfer_VtolPatch
    {
        // Only things coming from outside (any pawn, a spawned thing, or one held by some owner)
        // are checked; other things pass through, and a refusal reports 0.
        public static bool Prefix(VehiclePawn __instance, Thing thing, ref int __result)
        {
            if (!VtolCrewInteractionUtility.IsExternalBoardOrLoadThing(thing) || VtolCrewInteractionUtility.AllowBoardOrLoad(__instance, thing))
            {
                return true;
            }

            __result = 0;
            return false;
        }
    }

    [HarmonyPatch(typeof(VehiclePawn), nameof(VehiclePawn.DisembarkPawn))]
    public static class VehiclePawn_DisembarkPawn_VtolPatch
    {
        public static bool Prefix(VehiclePawn __instance, Pawn pawn)
        {
            // Non-VTOL or unspawned vehicles keep the original behaviour.
            if (__instance is not VtolVehiclePawn vehicle || !vehicle.Spawned)
            {
                return true;
            }

            if (vehicle.CanDisembarkNow(pawn, out TaggedString reason))
            {
                return true;
            }

            Messages.Message(reason, vehicle, MessageTypeDefOf.RejectInput, historical: false);
            return false;
        }
    }

    [HarmonyPatch(typeof(VehiclePawn), nameof(VehiclePawn.DisembarkAll))]
    public static class VehiclePawn_DisembarkAll_VtolPatch
    {
        public static bool Prefix(VehiclePawn __instance)
        {
            if (__instance is not VtolVehiclePawn vehicle || !vehicle.Spawned)
            {
                return true;
            }

            if (vehicle.CanDisembarkAllNow(out TaggedString reason))
            {
                return true;
            }

            Messages.Message(reason, vehicle, MessageTypeDefOf.RejectInput, historical: false);
            return false;
        }
    }

    [HarmonyPatch(typeof(VehiclePawn), nameof(VehiclePawn.DisembarkAllFromInventory))]
    public static class VehiclePawn_DisembarkAllFromInventory_VtolPatch
    {
        public static bool Prefix(VehiclePawn __instance)
        {
            if (__instance is not VtolVehiclePawn vehicle || !vehicle.Spawned)
            {
                return true;
            }

            // A forced crew ejection already in progress is let through even when crew changes are
            // otherwise not allowed.
            if (vehicle.CanChangeCrewOrCargo || vehicle.ForceCrewEjectionInProgress)
            {
                return true;
            }

            Messages.Message("VTOL_CannotDisembarkCrewAirborne".Translate(vehicle.LabelShort), vehicle, MessageTypeDefOf.RejectInput, historical: false);
            return false;
        }
    }

    [HarmonyPatch(typeof(Ext_Thing), nameof(Ext_Thing.TransferToVehicle), new[] { typeof(Thing), typeof(VehiclePawn) })]
    public static class ExtThing_TransferToVehicle_VtolPatch
    {
        public static bool Prefix(Thing thing, VehiclePawn vehicle)
        {
            // Returning false skips the transfer; AllowBoardOrLoad has already posted the reason.
            return VtolCrewInteractionUtility.AllowBoardOrLoad(vehicle, thing);
        }
    }

    public static class VtolCrewInteractionUtility
    {
        /// <summary>
        /// Each refusal posts a message, so a bulk caller such as the board-nearby loop can post
        /// several, one for each refused attempt.
        /// </summary>
        public static bool AllowBoardOrLoad(VehiclePawn vehicle, Thing thing)
        {
            if (vehicle is not VtolVehiclePawn vtol)
            {
                return true;
            }

            if (!vtol.Spawned)
            {
                return true;
            }

            if (vtol.CanBoardOrLoadNow(out TaggedString reason))
            {
                return true;
            }

            // The message points at the thing being boarded or loaded, or at the vehicle when that
            // thing is null.
            Messages.Message(reason, thing ?? vtol, MessageTypeDefOf.RejectInput, historical: false);
            return false;
        }

        public static bool IsExternalBoardOrLoadThing(Thing thing)
        {
            // Pawns always count; other things count when spawned on a map or held by an owner.
            return thing is Pawn || thing.Spawned || thing.holdingOwner != null;
        }
    }
}

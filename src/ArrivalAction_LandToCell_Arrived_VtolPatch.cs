/*
 * Takes over landing-to-cell arrival for VTOLs so the craft appears flying at the map edge instead
 * of on the landing cell. With no loaded map, it switches the aerial vehicle to a caravan and
 * stops. Otherwise it reads the landing cell and rotation by reflection, works out an entry
 * direction, removes the world aerial vehicle and spawns the pawn at the edge cell at the entry
 * angle. It then either flies the pawn to the landing cell or, if that footprint is blocked,
 * leaves it on the map with a message and inFlight cleared.
 */
using HarmonyLib;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;
using Vehicles;
using Vehicles.World;

namespace VTOLVehicle
{
    /// <summary>
    /// Spawns airborne at entry edge and flies in toward the landing cell.
    /// Space arrivals pass null map — fall back to caravan for the player launching vehicle.
    /// </summary>
    [HarmonyPatch(typeof(ArrivalAction_LandToCell), nameof(ArrivalAction_LandToCell.Arrived))]
    public static class ArrivalAction_LandToCell_Arrived_VtolPatch
    {
        public static bool Prefix(ArrivalAction_LandToCell __instance, GlobalTargetInfo target)
        {
            if (Traverse.Create(__instance).Field("vehicle").GetValue<VehiclePawn>() is not VtolVehiclePawn vtol)
            {
                return true;
            }

            MapParent mapParent = Traverse.Create(__instance).Field("mapParent").GetValue<MapParent>();
            if (mapParent?.Map == null)
            {
                vtol.GetAerialVehicle()?.SwitchToCaravan();
                return false;
            }

            IntVec3 landingCell = Traverse.Create(__instance).Field("landingCell").GetValue<IntVec3>();
            Rot4 landingRot = Traverse.Create(__instance).Field("landingRot").GetValue<Rot4>();
            // A VTOL-specific arrival carries a free landing angle; the stock action only has the
            // Rot4, e.g. East gives 90.
            float landingFacingAngle = __instance is VtolArrivalAction_LandToCell smooth
                ? smooth.LandingFacingAngle
                : landingRot.AsAngle;

            AerialVehicleInFlight aerialVehicle = vtol.GetAerialVehicle();
            Vector2 travelDirection = __instance is VtolArrivalAction_LandToCell scannableArrival
                ? scannableArrival.EffectiveEntryDirection(aerialVehicle, mapParent.Map)
                : VtolWorldFlightUtility.ArrivalDirectionFor(vtol, aerialVehicle, mapParent.Map);
            // The direction is computed before the aerial vehicle is destroyed, because the aerial
            // vehicle is one of its inputs.
            aerialVehicle?.ClearAndDestroy();

            IntVec3 entryCell = VtolWorldFlightUtility.EntryCellForTravelDirection(vtol, mapParent.Map, travelDirection);
            float entryAngle = VtolWorldFlightUtility.AngleFromDirection(travelDirection, landingRot.AsAngle);
            Rot4 entryRot = (Rot4)VtolVehiclePawn.Rot8FromAngle(entryAngle);

            VtolWorldFlightUtility.PrepareForAirborneMapSpawn(vtol, entryCell);
            GenSpawn.Spawn(vtol, entryCell, mapParent.Map, entryRot);
            // Set after spawning, so the pawn keeps the exact entry angle that the Rot4 spawn
            // rotation cannot hold.
            vtol.FacingAngle = entryAngle;
            VtolMapArrivalNotifier.NotifyVehicleSpawnedOnMap();

            if (VtolWorldFlightUtility.VehicleFootprintBlockedForLanding(vtol.VehicleDef, mapParent.Map, landingCell, landingRot))
            {
                Messages.Message("VTOL_CannotLandBlocked".Translate(vtol.LabelShort), vtol, MessageTypeDefOf.RejectInput, false);
                vtol.ApplyVtolGroundDrawRotation();
                vtol.CompVehicleLauncher.inFlight = false;
            }
            else
            {
                vtol.EnterMapFlying(entryCell, landingCell, landingFacingAngle);
            }

            // The landing event and the world-view hiding run on both branches.
            vtol.EventRegistry[VehicleEventDefOf.AerialVehicleLanding].ExecuteEvents();
            CameraJumper.TryHideWorld();
            return false;
        }
    }
}

/*
 * Harmony patches that route vertical take-off craft through their own launch, landing-target,
 * target-check and map-removal paths, while every other vehicle keeps the framework's original
 * behaviour. When a landing cell is picked, the launch prefix builds a land-to-cell arrival
 * action. It gives that action a facing and an approach direction, then either launches from the
 * map or orders an existing world flight. The landing-targeter patches pass begin, stop, input,
 * update and GUI calls to VtolLandingOrientationController. That controller's Active flag and
 * LandingAngle are the state these patches share, and Begin must run before targeting and End
 * after it stops. The map-removal postfix keeps a map alive while an airborne craft above it
 * carries a free colonist.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using RimWorld;
using RimWorld.Planet;
using SmashTools.Targeting;
using UnityEngine;
using Vehicles;
using Vehicles.World;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;
using Verse;
using Verse.AI;

namespace VTOLVehicle
{
    [HarmonyPatch(typeof(LaunchProtocol), "StartTargetingLocalMap")]
    public static class LaunchProtocol_StartTargetingLocalMap_VtolPatch
    {
        public static bool Prefix(VehiclePawn vehicle, TargetData<GlobalTargetInfo> targetData, MapParent mapParent, LocalTargetInfo landingCell, Rot4 rot)
        {
            // Returning true lets the framework's own local-map targeting run for non-VTOL
            // vehicles.
            if (!(vehicle is VtolVehiclePawn vtol))
            {
                return true;
            }

            // The angle set by dragging during targeting wins; otherwise the fixed angle of the
            // chosen rotation is used.
            float landingAngle = VtolLandingOrientationController.Active ? VtolLandingOrientationController.LandingAngle : rot.AsAngle;
            VtolArrivalAction_LandToCell arrivalAction = new VtolArrivalAction_LandToCell(vtol, mapParent, landingCell.Cell, rot, landingAngle);
            AerialVehicleInFlight localFlight = vtol.GetAerialVehicle();
            // The entry direction is only set when the craft already has an aerial world object
            // and a direction between its tile and the map's tile can be worked out; otherwise the
            // action keeps its default.
            if (localFlight != null && VtolWorldFlightUtility.TryWorldDirection(localFlight.Tile, mapParent.Tile, out Vector2 approachDirection))
            {
                arrivalAction.SetEntryDirection(approachDirection);
            }

            // A craft spawned on a map takes off through the launcher, which carries the arrival
            // action; returning false skips the original method.
            if (vtol.Spawned)
            {
                vtol.CompVehicleLauncher.Launch(targetData, arrivalAction);
                return false;
            }

            // An unspawned craft is on the world map, so its aerial vehicle is fetched or made and
            // routed directly.
            AerialVehicleInFlight worldFlight = AerialVehicleLaunchHelper.GetOrMakeAerialVehicle(vtol);
            List<FlightNode> worldDestination = new List<FlightNode>();
            // Each target becomes a flight node in order, and the last node is the final
            // destination.
            foreach (GlobalTargetInfo target in targetData.targets)
            {
                worldDestination.Add(new FlightNode(target));
            }
            // Here the direction is taken toward the last node and also stored on the vehicle.
            if (worldDestination.Count > 0
                && VtolWorldFlightUtility.TryWorldDirection(worldFlight.Tile, worldDestination[worldDestination.Count - 1].Tile, out Vector2 worldApproachDirection))
            {
                arrivalAction.SetEntryDirection(worldApproachDirection);
                VtolWorldFlightUtility.RememberArrivalDirection(vtol, worldApproachDirection);
            }
            worldFlight.OrderFlyToTiles(worldDestination, arrivalAction);
            // Launch is not called on this path, so the in-flight flag is set here.
            vtol.CompVehicleLauncher.inFlight = true;
            CameraJumper.TryShowWorld();
            return false;
        }
    }

    [HarmonyPatch(typeof(LandingTargeter), "BeginTargeting")]
    public static class LandingTargeter_BeginTargeting_VtolPatch
    {
        public static void Prefix(VehiclePawn vehicle)
        {
            // The controller records the vehicle before targeting starts, so later Active checks
            // see it.
            VtolLandingOrientationController.Begin(vehicle);
        }
    }

    [HarmonyPatch(typeof(LandingTargeter), "StopTargeting")]
    public static class LandingTargeter_StopTargeting_VtolPatch
    {
        public static void Postfix()
        {
            // As a postfix, End runs after the targeter has finished its own stop logic.
            VtolLandingOrientationController.End();
        }
    }

    [HarmonyPatch(typeof(LandingTargeter), "ProcessInputEvents")]
    public static class LandingTargeter_ProcessInputEvents_VtolPatch
    {
        public static bool Prefix(LandingTargeter __instance)
        {
            // The controller's return value decides whether the original input handling still
            // runs.
            return VtolLandingOrientationController.ProcessInput(__instance);
        }
    }

    [HarmonyPatch(typeof(LandingTargeter), "TargeterUpdate")]
    public static class LandingTargeter_TargeterUpdate_VtolPatch
    {
        public static bool Prefix(LandingTargeter __instance)
        {
            // When this returns false, the controller has taken over drawing for this frame.
            return VtolLandingOrientationController.DrawTargeter(__instance);
        }
    }

    [HarmonyPatch(typeof(LandingTargeter), "TargeterOnGUI")]
    public static class LandingTargeter_TargeterOnGUI_VtolPatch
    {
        public static bool Prefix()
        {
            // While orientation is active, the default GUI is replaced by the mouse attachment
            // icon alone.
            if (!VtolLandingOrientationController.Active)
            {
                return true;
            }

            GenUI.DrawMouseAttachment(CompLaunchable.TargeterMouseAttachment);
            return false;
        }
    }

    [HarmonyPatch(typeof(CompVehicleLauncher), "CanTarget")]
    public static class CompVehicleLauncher_CanTarget_VtolPatch
    {
        public static bool Prefix(CompVehicleLauncher __instance, GlobalTargetInfo target, ref TargetValidation __result)
        {
            if (!(__instance.Vehicle is VtolVehiclePawn vtol))
            {
                return true;
            }

            // A passing check falls through to the framework's normal target checks; a failing one
            // returns a failed validation with the reason as its tooltip.
            if (VtolWorldFlightUtility.CanUseSpaceTransition(vtol, target, out TaggedString reason))
            {
                return true;
            }

            __result = TargetValidation.Failed.WithTooltip(reason.ToString());
            return false;
        }
    }

    [HarmonyPatch]
    [HarmonyAfter("SmashPhil.VehicleFramework")]
    public static class MapParent_ShouldRemoveMapNow_AirborneVtolPatch
    {
        public static IEnumerable<MethodBase> TargetMethods()
        {
            // Every MapParent subtype in the game assembly that declares its own
            // ShouldRemoveMapNow is patched separately, so overrides are covered as well as the
            // base method.
            Type mapParentType = typeof(MapParent);
            Assembly assembly = mapParentType.Assembly;
            foreach (Type type in assembly.GetTypes())
            {
                if (!mapParentType.IsAssignableFrom(type))
                {
                    continue;
                }

                MethodInfo method = AccessTools.DeclaredMethod(type, "ShouldRemoveMapNow");
                if (method != null)
                {
                    yield return method;
                }
            }
        }

        public static void Postfix(MapParent __instance, ref bool alsoRemoveWorldObject, ref bool __result)
        {
            // Only a true result is overturned; removal of both the map and its world object is
            // then cancelled.
            if (!__result || __instance?.HasMap != true || !MapHasAirborneVtolWithFreeColonist(__instance.Map))
            {
                return;
            }

            __result = false;
            alsoRemoveWorldObject = false;
        }

        /// <summary>
        /// True when any spawned, undestroyed, airborne VTOL that is not attached to the ground
        /// grid has at least one free colonist aboard. For example, a hovering craft carrying only
        /// a prisoner gives false.
        /// </summary>
        private static bool MapHasAirborneVtolWithFreeColonist(Map map)
        {
            if (map?.mapPawns == null)
            {
                return false;
            }

            var pawns = map.mapPawns.AllPawnsSpawned;
            for (int i = 0; i < pawns.Count; i++)
            {
                Pawn pawn = pawns[i];
                if (!(pawn is VtolVehiclePawn vtol)
                    || !pawn.Spawned
                    || pawn.Destroyed
                    || !vtol.IsAirborne
                    || vtol.GroundGridAttached
                    || vtol.AllPawnsAboard.NullOrEmpty())
                {
                    continue;
                }

                for (int passengerIndex = 0; passengerIndex < vtol.AllPawnsAboard.Count; passengerIndex++)
                {
                    if (vtol.AllPawnsAboard[passengerIndex].IsFreeColonist)
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}

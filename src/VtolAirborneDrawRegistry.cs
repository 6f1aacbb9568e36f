/*
 * Keeps a static list of spawned airborne VTOLs so they can be drawn and selected over fog.
 * UpdateRegistration adds or drops a vehicle according to its state. Each frame, a postfix on
 * DrawDynamicThings draws every listed vehicle on the current map that has a fogged airborne cell.
 * AddSelectableFoggedVehiclesUnderMouse adds such vehicles under the cursor to a sequence of
 * selectable objects. Both passes prune entries that are no longer spawned, intact and airborne,
 * and the frame of each vehicle's latest draw is kept by thing ID.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Verse;

namespace VTOLVehicle
{
    public static class VtolAirborneDrawRegistry
    {
        /// <summary>
        /// Static, so it spans every map; the passes recheck each entry's map and state.
        /// </summary>
        private static readonly List<VtolVehiclePawn> vehicles = new List<VtolVehiclePawn>();
        /// <summary>
        /// Maps thingIDNumber to the Time.frameCount of the latest draw; MarkDrawn and the fog pass
        /// write it, and the entry is removed along with the vehicle.
        /// </summary>
        private static readonly Dictionary<int, int> lastDrawFrameByThingId = new Dictionary<int, int>();

        public static void UpdateRegistration(VtolVehiclePawn vehicle)
        {
            if (vehicle == null)
            {
                return;
            }

            if (vehicle.Spawned && vehicle.IsAirborne && !vehicle.Destroyed)
            {
                // The Contains check means repeated calls add the vehicle only once.
                if (!vehicles.Contains(vehicle))
                {
                    vehicles.Add(vehicle);
                }
                return;
            }

            // Any vehicle that is not spawned, airborne and intact is removed, so a single call
            // covers both adding and dropping.
            Deregister(vehicle);
        }

        public static void Deregister(VtolVehiclePawn vehicle)
        {
            if (vehicle == null)
            {
                return;
            }

            vehicles.Remove(vehicle);
            lastDrawFrameByThingId.Remove(vehicle.thingIDNumber);
        }

        public static void MarkDrawn(VtolVehiclePawn vehicle)
        {
            if (vehicle != null)
            {
                lastDrawFrameByThingId[vehicle.thingIDNumber] = Time.frameCount;
            }
        }

        public static void DrawFogOverlaysForAirborneVehicles()
        {
            if (vehicles.Count == 0)
            {
                return;
            }

            Map currentMap = Find.CurrentMap;
            if (currentMap == null)
            {
                return;
            }

            int frame = Time.frameCount;
            // Walking backward lets RemoveAt drop a stale entry without skipping the one after it.
            for (int i = vehicles.Count - 1; i >= 0; i--)
            {
                VtolVehiclePawn vehicle = vehicles[i];
                if (vehicle == null || vehicle.Destroyed || !vehicle.Spawned || !vehicle.IsAirborne)
                {
                    if (vehicle != null)
                    {
                        lastDrawFrameByThingId.Remove(vehicle.thingIDNumber);
                    }
                    vehicles.RemoveAt(i);
                    continue;
                }

                // Vehicles on other maps, and those with no fogged airborne cell, are skipped here
                // but stay in the list.
                if (vehicle.Map != currentMap || !VtolHitboxUtility.AnyAirborneCellFogged(vehicle))
                {
                    continue;
                }

                vehicle.DrawAirborneOverFogNow();
                lastDrawFrameByThingId[vehicle.thingIDNumber] = frame;
            }
        }

        /// <summary>
        /// Yields lazily: the given objects come first, unchanged, followed by fogged airborne
        /// VTOLs under the mouse. Pruning happens only when the caller enumerates past the original
        /// objects.
        /// </summary>
        public static IEnumerable<object> AddSelectableFoggedVehiclesUnderMouse(IEnumerable<object> objects)
        {
            if (objects != null)
            {
                foreach (object existingObject in objects)
                {
                    yield return existingObject;
                }
            }

            if (vehicles.Count == 0)
            {
                yield break;
            }

            Map currentMap = Find.CurrentMap;
            if (currentMap == null)
            {
                yield break;
            }

            // Read once before the loop, so every vehicle is tested against the same point.
            Vector3 mousePosition = UI.MouseMapPosition();
            for (int i = vehicles.Count - 1; i >= 0; i--)
            {
                VtolVehiclePawn vehicle = vehicles[i];
                if (vehicle == null || vehicle.Destroyed || !vehicle.Spawned || !vehicle.IsAirborne)
                {
                    if (vehicle != null)
                    {
                        lastDrawFrameByThingId.Remove(vehicle.thingIDNumber);
                    }
                    vehicles.RemoveAt(i);
                    continue;
                }

                if (vehicle.Map != currentMap ||
                    !VtolHitboxUtility.AnyAirborneCellFogged(vehicle) ||
                    !VtolHitboxUtility.MouseOverAirborneHitbox(vehicle, mousePosition))
                {
                    continue;
                }

                yield return vehicle;
            }
        }
    }

    [HarmonyPatch(typeof(DynamicDrawManager), nameof(DynamicDrawManager.DrawDynamicThings))]
    public static class DynamicDrawManager_DrawDynamicThings_VtolPatch
    {
        /// <summary>
        /// Runs after the game draws its dynamic things, so the fog overlay pass follows them each
        /// frame.
        /// </summary>
        public static void Postfix()
        {
            VtolAirborneDrawRegistry.DrawFogOverlaysForAirborneVehicles();
        }
    }
}

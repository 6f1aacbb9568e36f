/*
 * Adds a ground-only command that boards nearby pawns of the vehicle's faction into a VTOL's free
 * seats, and outlines the search area while the command is hovered. The action scans spawned pawns
 * inside either a radius or an expanded footprint rectangle and filters them. For each pawn it
 * tries an operating seat before a passenger seat. Every seat attempt goes through the vehicle's
 * TryAddPawn, whose patched prefix can refuse while the VTOL cannot take crew. A closing message
 * reports how many pawns boarded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Vehicles;
using Verse;

namespace VTOLVehicle
{
    /// <summary>
    /// Ground-only helper for boarding nearby pawns of the vehicle's faction into free seats.
    /// It skips dead, downed and mental-state pawns.
    /// </summary>
    public class VtolBoardNearbyGizmoExtension : VtolVehicleGizmoExtension
    {
        /// <summary>
        /// Label and description are translation keys, translated when the gizmo is built.
        /// </summary>
        public string label = "VTOL_BoardNearbyLabel";
        public string description = "VTOL_BoardNearbyDesc";
        public string iconPath = "UI/Gizmos/Gizmo_VTOL_BoardNearby";
        public VtolBoardNearbyRangeType rangeType;
        /// <summary>
        /// Radius in cells, used only in Radius mode.
        /// </summary>
        public float radius = 8f;
        /// <summary>
        /// Cells added to the footprint's width and depth in rectangle mode; negative values are
        /// treated as 0.
        /// </summary>
        public int expandVehicleRectBy = 2;
        public bool allowHumanlikes = true;
        /// <summary>
        /// These two flags also let animals and colony mechs take passenger seats without passing
        /// CanOperateRole.
        /// </summary>
        public bool allowAnimalsInPassengerRoles;
        public bool allowMechanoidsInPassengerRoles;

        /// <summary>
        /// A missing or empty icon path falls back to the game's gather-spot icon.
        /// </summary>
        private Texture2D Icon => !iconPath.NullOrEmpty()
            ? ContentFinder<Texture2D>.Get(iconPath, false) ?? TexCommand.GatherSpotActive
            : TexCommand.GatherSpotActive;

        private void BoardNearbyPawns(VtolVehiclePawn vehicle)
        {
            // A vehicle that is not spawned on a map or not grounded ends the action silently,
            // with no message.
            if (vehicle == null || !vehicle.Spawned || vehicle.Map == null || !vehicle.IsGrounded)
            {
                return;
            }

            int boarded = 0;
            // Candidates are collected first, so the lazy filter over AllPawnsSpawned finishes
            // before any pawn is added to the vehicle.
            foreach (Pawn pawn in CandidatePawns(vehicle).ToList())
            {
                if (TryBoardPawn(vehicle, pawn))
                {
                    boarded++;
                }
            }

            // The message is shown even when nobody boarded, with a count of 0.
            Messages.Message("VTOL_BoardNearbyComplete".Translate(vehicle.LabelShort, boarded), vehicle, MessageTypeDefOf.TaskCompletion, historical: false);
        }

        private IEnumerable<Pawn> CandidatePawns(VtolVehiclePawn vehicle)
        {
            Map map = vehicle.Map;
            if (rangeType == VtolBoardNearbyRangeType.Radius)
            {
                foreach (Pawn pawn in map.mapPawns.AllPawnsSpawned)
                {
                    // Squared distances avoid a square root: with radius 8, an offset of (5,6)
                    // gives 61 ≤ 64 and matches, while (6,6) gives 72 and does not.
                    if (PawnMatches(vehicle, pawn) && (pawn.Position - vehicle.Position).LengthHorizontalSquared <= radius * radius)
                    {
                        yield return pawn;
                    }
                }
                yield break;
            }

            // Any range type other than Radius uses the rotated footprint grown by
            // expandVehicleRectBy.
            CellRect rect = ExpandedVehicleRect(vehicle);
            foreach (Pawn pawn in map.mapPawns.AllPawnsSpawned)
            {
                if (PawnMatches(vehicle, pawn) && rect.Contains(pawn.Position))
                {
                    yield return pawn;
                }
            }
        }

        private void DrawRange(VtolVehiclePawn vehicle)
        {
            if (vehicle == null || !vehicle.Spawned || vehicle.Map == null)
            {
                return;
            }

            if (rangeType == VtolBoardNearbyRangeType.Radius)
            {
                GenDraw.DrawRadiusRing(vehicle.Position, radius);
                return;
            }

            // Hovering draws the same area the action searches.
            GenDraw.DrawFieldEdges(ExpandedVehicleRect(vehicle).Cells.ToList());
        }

        private CellRect ExpandedVehicleRect(VtolVehiclePawn vehicle)
        {
            IntVec2 size = vehicle.VehicleDef.Size;
            // A horizontal facing swaps the footprint, so a 3x5 def facing east covers 5 cells
            // across and 3 deep.
            if (vehicle.FullRotation.IsHorizontal)
            {
                size = new IntVec2(size.z, size.x);
            }

            int expand = Mathf.Max(0, expandVehicleRectBy);
            // The expansion is added to the full width and depth: the default 2 turns a 3x5
            // footprint into 5x7, which is then clipped to the map edges.
            return CellRect.CenteredOn(vehicle.Position, Mathf.Max(1, size.x + expand), Mathf.Max(1, size.z + expand)).ClipInsideMap(vehicle.Map);
        }

        private bool PawnMatches(VtolVehiclePawn vehicle, Pawn pawn)
        {
            // Excludes the vehicle itself, any other vehicle, and pawns already in a vehicle.
            if (pawn == null || pawn.Destroyed || !pawn.Spawned || pawn == vehicle || pawn is VehiclePawn || pawn.InVehicle())
            {
                return false;
            }
            if (pawn.Faction != vehicle.Faction)
            {
                return false;
            }
            if (pawn.Dead || pawn.Downed || pawn.InMentalState)
            {
                return false;
            }
            // Animals are checked before mechs, and every other pawn falls under allowHumanlikes.
            if (pawn.RaceProps.Animal)
            {
                return allowAnimalsInPassengerRoles;
            }
            if (pawn.IsColonyMech)
            {
                return allowMechanoidsInPassengerRoles;
            }
            return allowHumanlikes;
        }

        private bool TryBoardPawn(VtolVehiclePawn vehicle, Pawn pawn)
        {
            // Operating roles are tried first, so a capable pawn fills crew seats before passenger
            // seats; if that add fails, the pawn falls through to a passenger seat.
            VehicleRoleHandler operation = FirstAvailableOperatingHandler(vehicle, pawn);
            if (operation != null && vehicle.TryAddPawn(pawn, operation))
            {
                return true;
            }

            VehicleRoleHandler passenger = FirstAvailablePassengerHandler(vehicle);
            if (passenger == null)
            {
                return false;
            }

            // Allowed animals and mechs skip CanOperateRole for passenger seats; every other pawn
            // must pass it.
            if ((pawn.RaceProps.Animal && allowAnimalsInPassengerRoles) || (pawn.IsColonyMech && allowMechanoidsInPassengerRoles))
            {
                return vehicle.TryAddPawn(pawn, passenger);
            }

            return passenger.CanOperateRole(pawn) && vehicle.TryAddPawn(pawn, passenger);
        }

        private static VehicleRoleHandler FirstAvailableOperatingHandler(VtolVehiclePawn vehicle, Pawn pawn)
        {
            foreach (VehicleRoleHandler handler in vehicle.handlers)
            {
                // Returns the first match in handler order, so handler order decides which role a
                // pawn gets.
                if (handler.role.HandlingTypes != HandlingType.None && handler.AreSlotsAvailable && handler.CanOperateRole(pawn))
                {
                    return handler;
                }
            }
            return null;
        }

        private static VehicleRoleHandler FirstAvailablePassengerHandler(VtolVehiclePawn vehicle)
        {
            foreach (VehicleRoleHandler handler in vehicle.handlers)
            {
                // Passenger roles are the ones whose HandlingTypes is None.
                if (handler.role.HandlingTypes == HandlingType.None && handler.AreSlotsAvailable)
                {
                    return handler;
                }
            }
            return null;
        }

        public override IEnumerable<Gizmo> GetGizmos(VtolVehiclePawn vehicle)
        {
            // The command keeps the extension and the vehicle so mouseover can draw the range.
            yield return new Command_BoardNearby
            {
                extension = this,
                vehicle = vehicle,
                defaultLabel = label.Translate(),
                defaultDesc = description.Translate(),
                icon = Icon,
                Order = order,
                action = delegate
                {
                    BoardNearbyPawns(vehicle);
                }
            };
        }

        private class Command_BoardNearby : Command_Action
        {
            public VtolBoardNearbyGizmoExtension extension;
            public VtolVehiclePawn vehicle;

            public override void GizmoUpdateOnMouseover()
            {
                extension?.DrawRange(vehicle);
            }
        }
    }
}

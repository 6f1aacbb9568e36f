/*
 * Holds the rules for fire between the ground and an airborne VTOL. Air-to-ground shots are
 * refused only when the target cell lies under a natural roof. Ground-to-air shots are refused for
 * any melee verb and for any source cell under a roof of either kind. Both checks impose nothing
 * when the shooter or target is not an airborne VTOL, or when the map or source cell is
 * unavailable. The one exception is an airborne VTOL aiming at an out-of-bounds target, which is
 * refused.
 */
using System.Linq;
using RimWorld;
using Verse;
using Verse.AI;
using Verse.AI.Group;

namespace VTOLVehicle
{
    /// <summary>
    /// Airborne and ground combat rules for VTOL vehicles.
    /// </summary>
    public static class VtolCombatUtility
    {
        public static bool IsAirborneVtol(Thing thing)
        {
            return thing is VtolVehiclePawn vehicle && vehicle.IsAirborne;
        }

        public static bool IsAirborneVtolTarget(LocalTargetInfo target)
        {
            return target.HasThing && IsAirborneVtol(target.Thing);
        }

        public static bool IsMeleeVerb(Verb verb)
        {
            // A verb counts as melee if either the verb or its properties say so; a null verbProps
            // makes the second check false.
            return verb != null && (verb.IsMeleeAttack || verb.verbProps?.IsMeleeAttack == true);
        }

        public static bool IsMeleeSearcher(IAttackTargetSearcher searcher)
        {
            return IsMeleeVerb(searcher?.CurrentEffectiveVerb);
        }

        /// <summary>An airborne VTOL may not fire at a target under a natural roof.</summary>
        public static bool CanAirborneVehicleShootTarget(VtolVehiclePawn vehicle, LocalTargetInfo target)
        {
            if (vehicle == null || !vehicle.IsAirborne || !target.IsValid)
            {
                return true;
            }

            Map map = vehicle.Map;
            if (map == null)
            {
                return true;
            }

            IntVec3 targetCell = TargetCell(target);
            if (!targetCell.IsValid || !GenGrid.InBounds(targetCell, map))
            {
                return false;
            }

            // A natural roof over the target blocks the shot, while a constructed roof does not.
            return !IsRoofBlockingAirToGroundFire(map, targetCell);
        }

        /// <summary>Airborne VTOLs cannot be hit by melee verbs or from a roofed source cell.</summary>
        public static bool CanGroundVerbHitAirborneVehicle(Verb verb, IntVec3 sourceCell, LocalTargetInfo target)
        {
            if (!IsAirborneVtolTarget(target))
            {
                return true;
            }

            if (IsMeleeVerb(verb))
            {
                return false;
            }

            Map map = verb?.Caster?.Map;
            if (map == null || !sourceCell.IsValid || !GenGrid.InBounds(sourceCell, map))
            {
                return true;
            }

            return !IsRoofBlockingGroundToAirFire(map, sourceCell);
        }

        public static bool IsRoofBlockingAirToGroundFire(Map map, IntVec3 cell)
        {
            RoofDef roof = map != null && cell.IsValid && GenGrid.InBounds(cell, map)
                ? map.roofGrid.RoofAt(cell)
                : null;
            return roof != null && roof.isNatural;
        }

        public static bool IsRoofBlockingGroundToAirFire(Map map, IntVec3 cell)
        {
            RoofDef roof = map != null && cell.IsValid && GenGrid.InBounds(cell, map)
                ? map.roofGrid.RoofAt(cell)
                : null;
            // Any roof, natural or constructed, blocks ground-to-air fire, which is stricter than
            // the air-to-ground rule.
            return roof != null;
        }

        public static IntVec3 TargetCell(LocalTargetInfo target)
        {
            // A spawned thing's current Position is used; otherwise the target's stored cell.
            return target.HasThing && target.Thing.Spawned ? target.Thing.Position : target.Cell;
        }

        public static void ClearEnemyTargetIfAirborneVtol(Pawn pawn, Thing target)
        {
            // The target is cleared only when it is this exact thing and it is airborne, leaving
            // other targets untouched.
            if (pawn?.mindState?.enemyTarget == target && IsAirborneVtol(target))
            {
                pawn.mindState.enemyTarget = null;
            }
        }
    }
}

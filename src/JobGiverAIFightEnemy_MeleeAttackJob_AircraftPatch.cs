/*
 * Four Harmony patches keep ground attackers off an airborne VTOL. The AI fight giver makes no
 * melee job for one and clears it as the enemy target. Verb hit checks are vetoed when
 * VtolCombatUtility says a ground verb cannot reach it. Melee target searches filter it out, and
 * every CanReach overload reports it unreachable. Other targets pass through each patch unchanged.
 */
using System.Collections.Generic;
using HarmonyLib;
using RimWorld;
using Verse;
using Verse.AI;

namespace VTOLVehicle
{
    [HarmonyPatch(typeof(JobGiver_AIFightEnemy), "MeleeAttackJob")]
    public static class JobGiverAIFightEnemy_MeleeAttackJob_AircraftPatch
    {
        public static bool Prefix(Pawn pawn, Thing enemyTarget, ref Job __result)
        {
            if (!VtolCombatUtility.IsAirborneVtol(enemyTarget))
            {
                return true;
            }

            VtolCombatUtility.ClearEnemyTargetIfAirborneVtol(pawn, enemyTarget);
            // A null __result with false skips the original, so no melee job is made for this
            // target.
            __result = null;
            return false;
        }
    }

    [HarmonyPatch(typeof(Verb), nameof(Verb.CanHitTargetFrom), new[] { typeof(IntVec3), typeof(LocalTargetInfo) })]
    public static class Verb_CanHitTargetFrom_VtolMeleePatch
    {
        public static void Postfix(Verb __instance, IntVec3 root, LocalTargetInfo targ, ref bool __result)
        {
            // Only narrows a true result; a false from the original method is never turned into
            // true.
            if (__result && !VtolCombatUtility.CanGroundVerbHitAirborneVehicle(__instance, root, targ))
            {
                __result = false;
            }
        }
    }

    [HarmonyPatch]
    public static class AttackTargetFinder_BestAttackTarget_VtolMeleePatch
    {
        public static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            // Patches every declared overload named BestAttackTarget rather than one signature.
            foreach (System.Reflection.MethodInfo method in AccessTools.GetDeclaredMethods(typeof(AttackTargetFinder)))
            {
                if (method.Name == nameof(AttackTargetFinder.BestAttackTarget))
                {
                    yield return method;
                }
            }
        }

        public static void Prefix(IAttackTargetSearcher searcher, ref System.Predicate<Thing> validator)
        {
            if (!VtolCombatUtility.IsMeleeSearcher(searcher))
            {
                return;
            }

            // Kept in a local so the new lambda wraps the caller's validator, not itself; a null
            // original accepts everything except airborne VTOLs.
            System.Predicate<Thing> originalValidator = validator;
            validator = thing =>
                !VtolCombatUtility.IsAirborneVtol(thing) &&
                (originalValidator == null || originalValidator(thing));
        }
    }

    [HarmonyPatch]
    public static class Reachability_CanReach_VtolMeleePatch
    {
        public static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            // Yields every CanReach overload; their parameter lists differ, so the postfix reads
            // arguments through __args.
            foreach (System.Reflection.MethodInfo method in AccessTools.GetDeclaredMethods(typeof(Reachability)))
            {
                if (method.Name == nameof(Reachability.CanReach))
                {
                    yield return method;
                }
            }
        }

        public static void Postfix(object[] __args, ref bool __result)
        {
            if (!__result || __args == null)
            {
                return;
            }

            // Every argument is scanned because the target's position differs between overloads;
            // the first airborne VTOL found, whether as a LocalTargetInfo or as a Thing, makes the
            // result false.
            for (int i = 0; i < __args.Length; i++)
            {
                if (__args[i] is LocalTargetInfo targetInfo && VtolCombatUtility.IsAirborneVtolTarget(targetInfo))
                {
                    __result = false;
                    return;
                }

                if (__args[i] is Thing thing && VtolCombatUtility.IsAirborneVtol(thing))
                {
                    __result = false;
                    return;
                }
            }
        }
    }
}

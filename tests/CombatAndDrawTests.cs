using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Vehicles;
using Verse;
using Verse.AI;
using VTOLVehicle.Start;
using Xunit;

namespace VTOLVehicle.Tests
{
    public class CombatAndDrawTests
    {
        private static Verb VerbOf(Map map, bool melee)
        {
            var caster = (Pawn)GenSpawn.Spawn(ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Human")), new IntVec3(5, 0, 5), map);
            return new Verb { caster = caster, verbProps = new VerbProperties { IsMeleeAttack = melee } };
        }

        [Fact]
        public void AirborneCraftIsOutOfMeleeAndReachAndOfRangedFireFromUnderARoof()
        {
            VtolVehiclePawn vtol = TestHost.NewCraft();
            Verb melee = VerbOf(vtol.Map, true), ranged = VerbOf(vtol.Map, false);
            IntVec3 source = new IntVec3(5, 0, 5);
            Assert.True(melee.CanHitTargetFrom(source, vtol));

            FlightDemo.PressGizmo(vtol, "VTOL_TakeOffLabel");
            FlightDemo.TickUntil(() => vtol.IsFlying, 1000);
            Assert.False(melee.CanHitTargetFrom(source, vtol));
            Assert.False(new Reachability().CanReach(source, vtol, PathEndMode.Touch, default));
            Assert.True(ranged.CanHitTargetFrom(source, vtol));
            vtol.Map.roofGrid.SetRoof(source, new RoofDef { defName = "RoofConstructed" });
            Assert.False(ranged.CanHitTargetFrom(source, vtol));

            // From the air, only a natural roof over the target stops the shot.
            IntVec3 target = new IntVec3(30, 0, 30);
            vtol.Map.roofGrid.SetRoof(target, new RoofDef { defName = "RoofConstructed" });
            Assert.True(VtolCombatUtility.CanAirborneVehicleShootTarget(vtol, target));
            vtol.Map.roofGrid.SetRoof(target, new RoofDef { defName = "RoofRockThick", isNatural = true });
            Assert.False(VtolCombatUtility.CanAirborneVehicleShootTarget(vtol, target));
        }

        [Fact]
        public void TurretArcTurnsWithTheBodyAndGivesTheFacingThatAimsItsCentre()
        {
            VtolVehiclePawn vtol = TestHost.Airborne();
            var turret = new VtolVehicleTurret(vtol) { angleRestricted = new Vector2(300f, 60f), rotateVehicleToTargetWhileTargeting = true };
            Vector3 at = turret.VtolTurretLocation;
            Assert.True(turret.VtolAngleBetween(at + new Vector3(1f, 0f, 10f)));
            Assert.False(turret.VtolAngleBetween(at + new Vector3(10f, 0f, 0f)));

            vtol.FacingAngle = 90f;
            at = turret.VtolTurretLocation;
            Assert.True(turret.VtolAngleBetween(at + new Vector3(10f, 0f, 0f)));
            Assert.True(turret.TryGetVehicleFacingForTarget(at + new Vector3(0f, 0f, -10f), out float facing));
            Assert.Equal(180f, facing, 1f);
        }

        [Fact]
        public void DamageWhileAirborneHitsTheCraftWhereItFliesNow()
        {
            VtolVehiclePawn vtol = TestHost.Airborne();
            vtol.RealPosition = new Vector3(30.5f, 0f, 20.5f);
            vtol.TryTakeDamage(new DamageInfo(DamageDefOf.Blunt, 10f), new IntVec3(30, 0, 20));
            Assert.Equal(new IntVec3(30, 0, 20), vtol.Position);
            Assert.Equal(90, vtol.HitPoints);
        }

        [Fact]
        public void AirborneCraftIsDrawnRaisedAndSelectableOverFog()
        {
            VtolVehiclePawn vtol = TestHost.NewCraft();
            float groundY = vtol.DrawPos.y;
            FlightDemo.PressGizmo(vtol, "VTOL_TakeOffLabel");
            FlightDemo.TickUntil(() => vtol.IsFlying, 1000);
            Assert.Equal(VtolDrawUtility.BodyAltitude + vtol.FlightProps.bodyAltitudeOffset, vtol.DrawPos.y, 3);
            Assert.NotEqual(groundY, vtol.DrawPos.y);

            // The shadow is a dark mesh on the overlay layer, and none is drawn onto a roof.
            bool Shadow((Vector3 position, Material material) m) => m.material?.color.a > 0f && m.material.color.r == 0f
                && Mathf.Abs(m.position.y - AltitudeLayer.MetaOverlays.AltitudeFor()) < 0.001f;
            Graphics.meshesDrawn.Clear();
            vtol.DynamicDrawPhaseAt(DrawPhase.Draw, vtol.DrawPos);
            Assert.Contains(Graphics.meshesDrawn, Shadow);
            foreach (IntVec3 cell in vtol.OccupiedRect().ExpandedBy(2)) vtol.Map.roofGrid.SetRoof(cell, new RoofDef { defName = "RoofConstructed" });
            Graphics.meshesDrawn.Clear();
            vtol.DynamicDrawPhaseAt(DrawPhase.Draw, vtol.DrawPos);
            Assert.DoesNotContain(Graphics.meshesDrawn, Shadow);
            foreach (IntVec3 cell in vtol.OccupiedRect().ExpandedBy(2)) vtol.Map.roofGrid.SetRoof(cell, null);

            UI.mouseMapPosition = vtol.RealPosition;
            var underMouse = AccessTools.Method(typeof(Selector), "SelectableObjectsUnderMouse");
            Assert.DoesNotContain(vtol, (IEnumerable<object>)underMouse.Invoke(Find.Selector, null));
            vtol.Map.fogGrid.foggedCells.Add(vtol.Position);
            Assert.Contains(vtol, (IEnumerable<object>)underMouse.Invoke(Find.Selector, null));
        }

        [Fact]
        public void GodModeOverlayLabelsEachCraft()
        {
            VtolVehiclePawn vtol = TestHost.Airborne();
            var overlay = vtol.Map.GetCachedMapComponent<MapComponent_VtolDebugOverlay>();
            GUI.labelsDrawn.Clear();
            DebugSettings.godMode = false;
            overlay.MapComponentOnGUI();
            Assert.Empty(GUI.labelsDrawn);

            DebugSettings.godMode = true;
            overlay.MapComponentOnGUI();
            DebugSettings.godMode = false;
            Assert.Contains(GUI.labelsDrawn, label => label.Contains(nameof(VtolFlightState.Flying)));
        }

        [Fact]
        public void ReminderLetterComesOnlyWhenNoVtolDefIsLoaded()
        {
            TestHost.NewMap();
            int letters = Find.LetterStack.letters.Count;
            FlightDemo.TickUntil(() => Find.TickManager.TicksGame > 61, 100);
            Assert.Equal(letters, Find.LetterStack.letters.Count);

            List<ThingDef> defs = DefDatabase<ThingDef>.AllDefsListForReading;
            ThingDef vtolDef = defs.Single(d => d.thingClass == typeof(VtolVehiclePawn));
            defs.Remove(vtolDef);
            try
            {
                TestHost.NewMap();
                FlightDemo.TickUntil(() => Find.TickManager.TicksGame > 61, 100);
            }
            finally { defs.Add(vtolDef); }
            Assert.Equal("VTOL_NoVehicleDefsLetterLabel".Translate().ToString(), Find.LetterStack.letters.Last());
        }
    }
}

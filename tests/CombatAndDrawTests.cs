/*
 * Tests for how an airborne VTOL craft takes part in combat and drawing: which attacks and target
 * finders can reach it, how its turret aims and picks a fire point, where damage lands, how it is
 * drawn and selected, the god-mode overlay, and the letter sent when no VTOL def is loaded. Each
 * test gets a craft from TestHost, grounded or already flying, and usually lifts it by pressing
 * the take-off gizmo and then ticking through FlightDemo until it is flying. Roofs, fog, the mouse
 * position, god mode and the def list are shared game state, so a test that changes one either
 * undoes the change or sets it again before use.
 */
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
        /// <summary>
        /// Spawning a Human at (5, 5) gives the verb a caster that is on the map; the flag decides
        /// whether the verb counts as melee or ranged.
        /// </summary>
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
            // While the craft is still on the ground, a melee verb can hit it from (5, 5).
            Assert.True(melee.CanHitTargetFrom(source, vtol));

            FlightDemo.PressGizmo(vtol, "VTOL_TakeOffLabel");
            FlightDemo.TickUntil(() => vtol.IsFlying, 1000);
            Assert.False(melee.CanHitTargetFrom(source, vtol));
            // Once the craft is flying, touching it from the ground is reported unreachable, as
            // well as out of melee.
            Assert.False(new Reachability().CanReach(source, vtol, PathEndMode.Touch, default));
            Assert.True(ranged.CanHitTargetFrom(source, vtol));
            // A constructed roof over the shooter's own cell is enough to block ranged fire up at
            // the flying craft.
            vtol.Map.roofGrid.SetRoof(source, new RoofDef { defName = "RoofConstructed" });
            Assert.False(ranged.CanHitTargetFrom(source, vtol));

            // From the air, only a natural roof over the target stops the shot.
            IntVec3 target = new IntVec3(30, 0, 30);
            vtol.Map.roofGrid.SetRoof(target, new RoofDef { defName = "RoofConstructed" });
            Assert.True(VtolCombatUtility.CanAirborneVehicleShootTarget(vtol, target));
            vtol.Map.roofGrid.SetRoof(target, new RoofDef { defName = "RoofRockThick", isNatural = true });
            Assert.False(VtolCombatUtility.CanAirborneVehicleShootTarget(vtol, target));
        }

        /// <summary>
        /// Overriding CurrentEffectiveVerb lets a test give the pawn a melee or ranged weapon
        /// without any equipment.
        /// </summary>
        private class Fighter : Pawn
        {
            public Verb weapon;
            public override Verb CurrentEffectiveVerb => weapon;
        }

        private static Fighter Enemy(Map map, IntVec3 cell, bool melee)
        {
            var fighter = new Fighter { def = DefDatabase<ThingDef>.GetNamed("Human"), factionInt = Enemies };
            fighter.weapon = new Verb { caster = fighter, verbProps = new VerbProperties { IsMeleeAttack = melee } };
            return (Fighter)GenSpawn.Spawn(fighter, cell, map);
        }

        private static readonly Faction Enemies = new Faction();

        [Fact]
        public void ExampleTurretTurnsTheBodyToItsTargetAndFiresEachBurstFromOneFirePoint()
        {
            VtolVehiclePawn vtol = TestHost.Airborne();
            var turret = (VtolVehicleTurret)vtol.CompVehicleTurrets.Turrets.Single();
            // Traverse reads the turret's private firePoints list; the checks below expect exactly
            // two points, indexed 0 and 1.
            List<VtolTurretFirePoint> firePoints = Traverse.Create(turret).Field("firePoints").GetValue<List<VtolTurretFirePoint>>();
            Assert.Equal(2, firePoints.Count);
            Fighter enemy = Enemy(vtol.Map, FlightDemo.StartCell + new IntVec3(-3, 0, -8), melee: false);
            turret.SetTarget(enemy);

            List<Projectile> Shots() => vtol.Map.listerThings.AllThings.OfType<Projectile>().ToList();
            // Waits up to 1000 ticks for one new projectile and checks that it aims at the enemy.
            // It then returns the index of the fire point whose world position is within 0.1 cells
            // of the shot's origin, measured horizontally; if two points are equally near, the
            // first one is returned.
            int NextShotFrom()
            {
                int count = Shots().Count;
                FlightDemo.TickUntil(() => Shots().Count > count, 1000);
                Vector3 origin = Shots()[count].origin;
                Assert.Same(enemy, Shots()[count].intendedTarget.Thing);
                float Miss(VtolTurretFirePoint point) => (point.WorldPosition(turret) - origin).MagnitudeHorizontal();
                float nearest = firePoints.Min(Miss);
                Assert.InRange(nearest, 0f, 0.1f);
                return firePoints.FindIndex(point => Miss(point) == nearest);
            }

            // The enemy is behind the nose, out of both fire points' arcs, until the body turns
            // (the short way, bringing the left point to bear first).
            Assert.Equal(0, NextShotFrom());
            float bearing = (enemy.DrawPos - vtol.DrawPos).AngleFlat();
            // After the first shot the craft's facing must be within 60 degrees of the flat
            // bearing from the craft to the enemy.
            Assert.InRange(Mathf.Abs(Mathf.DeltaAngle(vtol.FacingAngle, bearing)), 0f, 60f);
            // The next five shots are expected from points 0, 0, 1, 1, 1 in that order.
            Assert.Equal(new[] { 0, 0, 1, 1, 1 }, new[] { NextShotFrom(), NextShotFrom(), NextShotFrom(), NextShotFrom(), NextShotFrom() });

            // Walled off from its target, the turret fires nothing and leaves no shot behind.
            IntVec3 between = ((turret.TurretLocation + enemy.DrawPos) / 2f).ToIntVec3();
            var wall = new ThingDef { defName = "Wall", Fillage = FillCategory.Full };
            foreach (IntVec3 offset in GenRadial.RadialPattern.Take(9))
                GenSpawn.Spawn(wall, between + offset, vtol.Map);
            int shotsBefore = Shots().Count;
            // 200 ticks with no new projectile shows the turret holds fire behind the wall rather
            // than firing into it.
            for (int i = 0; i < 200; i++)
                Find.TickManager.DoSingleTick();
            Assert.Equal(shotsBefore, Shots().Count);
        }

        [Fact]
        public void MeleeSearchersPassOverAnAirborneCraftAndRangedOnesPickIt()
        {
            VtolVehiclePawn vtol = TestHost.NewCraft();
            Fighter melee = Enemy(vtol.Map, new IntVec3(20, 0, 20), melee: true);
            Fighter ranged = Enemy(vtol.Map, new IntVec3(25, 0, 25), melee: false);
            // On the ground the craft is the melee fighter's best target.
            Assert.Same(vtol, AttackTargetFinder.BestAttackTarget(melee, TargetScanFlags.NeedThreat)?.Thing);

            FlightDemo.PressGizmo(vtol, "VTOL_TakeOffLabel");
            FlightDemo.TickUntil(() => vtol.IsFlying, 1000);
            // In the air the melee searcher finds no target at all, while the ranged one, five
            // cells further out, still picks the craft.
            Assert.Null(AttackTargetFinder.BestAttackTarget(melee, TargetScanFlags.NeedThreat));
            Assert.Same(vtol, AttackTargetFinder.BestAttackTarget(ranged, TargetScanFlags.NeedThreat)?.Thing);
        }

        [Fact]
        public void DamageWhileAirborneHitsTheCraftWhereItFliesNow()
        {
            VtolVehiclePawn vtol = TestHost.Airborne();
            // Moving RealPosition to (30.5, 20.5) without touching Position checks that damage
            // first updates the cell to (30, 20); the 10 blunt damage must leave 90 hit points.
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
            // The flying draw height is compared to three decimal places, so the body offset from
            // the flight properties must be added on top of BodyAltitude.
            Assert.Equal(VtolDrawUtility.BodyAltitude + vtol.FlightProps.bodyAltitudeOffset, vtol.DrawPos.y, 3);
            Assert.NotEqual(groundY, vtol.DrawPos.y);

            // The shadow is a dark mesh on the overlay layer, and none is drawn onto a roof.
            bool Shadow((Vector3 position, Material material) m) => m.material?.color.a > 0f && m.material.color.r == 0f
                && Mathf.Abs(m.position.y - AltitudeLayer.MetaOverlays.AltitudeFor()) < 0.001f;
            Graphics.meshesDrawn.Clear();
            vtol.DynamicDrawPhaseAt(DrawPhase.Draw, vtol.DrawPos);
            Assert.Contains(Graphics.meshesDrawn, Shadow);
            // Roofing every cell of the occupied rect grown by two must stop the shadow; the roofs
            // are removed afterwards so the selection checks below run without them.
            foreach (IntVec3 cell in vtol.OccupiedRect().ExpandedBy(2)) vtol.Map.roofGrid.SetRoof(cell, new RoofDef { defName = "RoofConstructed" });
            Graphics.meshesDrawn.Clear();
            vtol.DynamicDrawPhaseAt(DrawPhase.Draw, vtol.DrawPos);
            Assert.DoesNotContain(Graphics.meshesDrawn, Shadow);
            foreach (IntVec3 cell in vtol.OccupiedRect().ExpandedBy(2)) vtol.Map.roofGrid.SetRoof(cell, null);

            // With the mouse on the craft, SelectableObjectsUnderMouse must leave the craft out
            // until its cell is fogged, and must list it once the cell is fogged.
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
            // god mode is a static setting, so it is set before each call and turned off again
            // before the assertion, in case the assertion throws.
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
            // Ticking past tick 61, with at most 100 ticks, gives the reminder time to appear;
            // with a VTOL def loaded, no new letter may arrive.
            FlightDemo.TickUntil(() => Find.TickManager.TicksGame > 61, 100);
            Assert.Equal(letters, Find.LetterStack.letters.Count);

            // The VTOL def is taken out of the shared def list only for the second map; the
            // finally block puts it back so later tests still find it.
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

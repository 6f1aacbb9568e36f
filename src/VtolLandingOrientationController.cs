/*
 * Holds the static state of a free-angle landing picker that takes over the stock landing
 * targeter's input and drawing for VTOLs. Begin and End reset the state. While the picker is
 * active, ProcessInput and DrawTargeter return false so the stock code is skipped; otherwise they
 * return true. A left press fixes the landing cell, dragging past a small distance aims the angle
 * in 22.5-degree steps, the rotate keys turn it by 90 degrees, and release confirms. Private
 * targeter members are reached by reflection, and the chosen angle is mirrored into the targeter's
 * landingRotation as a Rot4.
 */
using HarmonyLib;
using RimWorld;
using RimWorld.Planet;
using SmashTools;
using System;
using UnityEngine;
using Verse;
using Verse.Sound;
using Vehicles;

namespace VTOLVehicle
{
    /// <summary>
    /// Sets landing direction via smooth mouse angle.
    /// Patches LandingTargeter entry/input/rendering.
    /// </summary>
    [StaticConstructorOnStartup]
    public static class VtolLandingOrientationController
    {
        /// <summary>
        /// Distance in map units the mouse must travel after the press before dragging starts, so a
        /// plain click keeps the current angle.
        /// </summary>
        private const float DragThreshold = 3f;
        /// <summary>
        /// Drag angles snap to sixteen directions.
        /// </summary>
        private const float RotationStep = 22.5f;
        private static readonly Color GhostOccupiedColor = new Color(1f, 0.5f, 0.2f, 0.35f);

        private static bool active;
        private static bool mouseDown;
        private static bool dragging;
        private static Vector3 clickPos;
        private static IntVec3 selectedCell = IntVec3.Invalid;
        /// <summary>
        /// Stored in degrees; LandingAngle wraps it into [0, 360) on read.
        /// </summary>
        private static float landingAngle = Rot4.North.AsAngle;

        public static bool Active => active;
        public static float LandingAngle => Mathf.Repeat(landingAngle, 360f);
        /// <summary>
        /// Coarse Rot4 form of the angle, written into the targeter for the stock code and the
        /// GetPosState postfix.
        /// </summary>
        public static Rot4 LandingRot => (Rot4)VtolVehiclePawn.Rot8FromAngle(LandingAngle);

        public static void Begin(VehiclePawn vehicle)
        {
            // Only VTOLs enable the picker; for any other vehicle active stays false and the stock
            // targeter runs unchanged.
            active = vehicle is VtolVehiclePawn;
            mouseDown = false;
            dragging = false;
            selectedCell = IntVec3.Invalid;
            landingAngle = Rot4.North.AsAngle;
        }

        public static void End()
        {
            active = false;
            mouseDown = false;
            dragging = false;
            selectedCell = IntVec3.Invalid;
            landingAngle = Rot4.North.AsAngle;
        }

        public static bool ProcessInput(LandingTargeter targeter)
        {
            if (!active)
            {
                return true;
            }

            Event ev = Event.current;
            if (ev == null)
            {
                // With no current event, the stock handler is still skipped.
                return false;
            }

            if (KeyBindingDefOf.Designator_RotateRight.KeyDownEvent)
            {
                Rotate(RotationDirection.Clockwise);
                ev.Use();
                return false;
            }

            if (KeyBindingDefOf.Designator_RotateLeft.KeyDownEvent)
            {
                Rotate(RotationDirection.Counterclockwise);
                ev.Use();
                return false;
            }

            // The press fixes the cell under the cursor, and later mouse moves aim the heading
            // from it rather than moving the target.
            if (ev.type == EventType.MouseDown && ev.button == 0)
            {
                selectedCell = UI.MouseCell();
                clickPos = UI.MouseMapPosition();
                mouseDown = true;
                dragging = false;
                ev.Use();
                return false;
            }

            // While the button is held and dragging has started, the angle is recomputed on each
            // call; e.g. an angle of 60 to the cursor cell snaps to 67.5.
            if (mouseDown && Input.GetMouseButton(0))
            {
                if (!dragging && Vector3.Distance(clickPos, UI.MouseMapPosition()) >= DragThreshold)
                {
                    dragging = true;
                }

                if (dragging)
                {
                    landingAngle = QuantizeAngle(selectedCell.AngleToCell(UI.MouseCell()));
                    SetLandingRotation(targeter, LandingRot);
                }

                return false;
            }

            // Release confirms only if the press was recorded here, so a release without a
            // matching press is ignored.
            if (ev.type == EventType.MouseUp && ev.button == 0 && mouseDown)
            {
                Confirm(targeter);
                ev.Use();
                return false;
            }

            // A right click or the cancel key goes to the targeter's private cancel method.
            if ((ev.type == EventType.MouseDown && ev.button == 1) || KeyBindingDefOf.Cancel.KeyDownEvent)
            {
                Traverse.Create(targeter).Method("TryCancelTargeter").GetValue();
                return false;
            }

            return false;
        }

        public static bool DrawTargeter(LandingTargeter targeter)
        {
            if (!active)
            {
                return true;
            }

            if (Traverse.Create(targeter).Field("vehicle").GetValue<VehiclePawn>() is not VtolVehiclePawn vtol)
            {
                return false;
            }

            Map map = Traverse.Create(targeter).Field("map").GetValue<Map>();
            if (map != null && Current.Game.CurrentMap != map)
            {
                Traverse.Create(targeter).Method("TryCancelTargeter").GetValue();
                return false;
            }

            // While the button is held, the ghost stays on the pressed cell; otherwise it follows
            // the cursor.
            LocalTargetInfo targetInfo = mouseDown && selectedCell.IsValid
                ? selectedCell
                : new LocalTargetInfo(UI.MouseCell());
            if (targetInfo.IsValid)
            {
                LandingTargeter.PositionState state = targeter.GetPosState(targetInfo, true);
                Color color = LandingTargeter.GhostDrawerColor(state);
                color.a = 0.45f;
                // The first query ignores restrictions and picks the base colour. This second
                // query honours them, and an Occupied result switches to the orange tint.
                if (targeter.GetPosState(targetInfo, disregardRestriction: false) == LandingTargeter.PositionState.Occupied)
                {
                    color = GhostOccupiedColor;
                }

                DrawVtolGhost(vtol, targetInfo.Cell, LandingAngle, color);
                GenDraw.DrawTargetHighlight(targetInfo.Cell);
            }

            // Clears the targeter's restriction cache on frames where the game tick is a multiple
            // of 60.
            if (Find.TickManager.TicksGame % 60 == 0)
            {
                Traverse.Create(typeof(LandingTargeter)).Method("ResetRestrictionCache").GetValue();
            }

            return false;
        }

        /// <summary>
        /// Rejects out-of-bounds or restricted cells with a sound and a mouse reset, leaving
        /// targeting open for another try. Otherwise it passes the cell and Rot4 to the targeter's
        /// stored action and stops targeting.
        /// </summary>
        private static void Confirm(LandingTargeter targeter)
        {
            LocalTargetInfo target = selectedCell.IsValid ? selectedCell : new LocalTargetInfo(UI.MouseCell());
            if (!target.Cell.InBounds(Current.Game.CurrentMap))
            {
                SoundDefOf.ClickReject.PlayOneShotOnCamera();
                ResetMouse();
                return;
            }

            if (targeter.GetPosState(target, false) == LandingTargeter.PositionState.Restricted)
            {
                SoundDefOf.ClickReject.PlayOneShotOnCamera();
                ResetMouse();
                return;
            }

            SoundDefOf.Tick_High.PlayOneShotOnCamera();
            // Writes the rotation before invoking the action, so the targeter's field matches the
            // value the action receives.
            SetLandingRotation(targeter, LandingRot);
            Traverse.Create(targeter).Field("action").GetValue<Action<LocalTargetInfo, Rot4>>()?.Invoke(target, LandingRot);
            targeter.StopTargeting();
        }

        private static void Rotate(RotationDirection direction)
        {
            // Key rotation steps 90 degrees from the current angle, so a dragged 67.5 turns
            // clockwise to 157.5.
            landingAngle = Mathf.Repeat(landingAngle + (direction == RotationDirection.Clockwise ? 90f : -90f), 360f);
            SoundDefOf.DragSlider.PlayOneShotOnCamera();
        }

        private static void ResetMouse()
        {
            mouseDown = false;
            dragging = false;
            selectedCell = IntVec3.Invalid;
        }

        private static void SetLandingRotation(LandingTargeter targeter, Rot4 rot)
        {
            Traverse.Create(targeter).Field("landingRotation").SetValue(rot);
        }

        private static void DrawVtolGhost(VtolVehiclePawn vehicle, IntVec3 cell, float angle, Color ghostColor)
        {
            Graphic ghostGfx = GhostUtility.GhostGraphicFor(
                vehicle.VehicleDef.graphic ?? vehicle.Graphic,
                vehicle.VehicleDef,
                ghostColor);

            Mesh mesh = MeshPool.GridPlane(vehicle.VehicleDef.graphicData.drawSize * vehicle.CurrentDrawScale);
            // The footprint is always centred as if facing North, and the free angle is applied
            // only through the mesh rotation.
            Vector3 pos = GenThing.TrueCenter(cell, Rot4.North, vehicle.VehicleDef.Size, AltitudeLayer.MetaOverlays.AltitudeFor());

            Graphics.DrawMesh(
                mesh,
                pos,
                Quaternion.Euler(0f, angle, 0f),
                ghostGfx.MatAt(Rot4.North),
                0);
        }

        private static float QuantizeAngle(float angle)
        {
            // Rounds to the nearest 22.5-degree multiple and wraps, so 350 becomes 360 and then 0.
            return Mathf.Repeat(Mathf.Round(angle / RotationStep) * RotationStep, 360f);
        }
    }
}

/*
 * A targeter for ordering a spawned VTOL to fly to a cell on its current map, with an optional
 * facing set by dragging. StartOrienting resets the single instance registered by PostInit and
 * records the destination, the start cell and the click position. While the right button is held,
 * TargeterUpdate switches to dragging after half a second or three map units of mouse movement.
 * ProcessInputEvents then follows the mouse angle in 22.5-degree steps. Releasing the button
 * confirms the order and Cancel aborts it. Either way, StopTargeting clears all state.
 */
using HarmonyLib;
using RimWorld;
using SmashTools;
using UnityEngine;
using Vehicles;
using Verse;
using Verse.AI;
using Verse.Sound;
using Vector3 = UnityEngine.Vector3;

namespace VTOLVehicle
{
    [StaticConstructorOnStartup]
    public class VtolOrientationController : BaseTargeter
    {
        /// <summary>
        /// Distance in map units from the click point before a drag starts.
        /// </summary>
        private const float DragThreshold = 3;
        /// <summary>
        /// Seconds the button must be held before a drag starts.
        /// </summary>
        private const float HoldTimeThreshold = 0.5f;
        /// <summary>
        /// Sixteen headings per full turn.
        /// </summary>
        private const float RotationStep = 22.5f;

        private Vector3 clickPos;
        private IntVec3 start;
        private IntVec3 destination;
        private float rotationAngle;
        private float timeHeldDown;
        private bool isDragging;

        /// <summary>
        /// Targeting ends on its own once the vehicle is not a VTOL or is no longer spawned.
        /// </summary>
        public override bool IsTargeting => Vtol is VtolVehiclePawn vehicle && vehicle.Spawned;

        private VtolVehiclePawn Vtol => vehicle as VtolVehiclePawn;

        /// <summary>
        /// The angle from the destination cell to the cell under the mouse, snapped to the rotation
        /// step.
        /// </summary>
        private float MouseTargetedAngle
        {
            get
            {
                IntVec3 mouseCell = UI.MouseCell();
                return QuantizeAngle(destination.AngleToCell(mouseCell));
            }
        }

        /// <summary>
        /// PostInit sets this, and StartOrienting relies on it being set first.
        /// </summary>
        private static VtolOrientationController Instance { get; set; }

        public static void StartOrienting(VtolVehiclePawn vehicle, IntVec3 destination)
        {
            // Stopping first clears the timer and drag flag left from a previous order; a NaN
            // angle marks that no facing has been chosen yet.
            Instance.StopTargeting();
            Instance.vehicle = vehicle;
            Instance.destination = destination;
            Instance.start = vehicle.Position;
            Instance.rotationAngle = float.NaN;
            Instance.clickPos = UI.MouseMapPosition();
            Instance.OnStart();
        }

        public override void ProcessInputEvents()
        {
            if (KeyBindingDefOf.Cancel.KeyDownEvent)
            {
                StopTargeting();
                return;
            }

            if (Input.GetMouseButton(1))
            {
                if (isDragging)
                {
                    float targetAngle = MouseTargetedAngle;
                    // The first angle after a drag starts always counts as a change, and the sound
                    // only plays on a real change rather than every frame.
                    if (float.IsNaN(rotationAngle) || Mathf.Abs(Mathf.DeltaAngle(rotationAngle, targetAngle)) > 0.01f)
                    {
                        rotationAngle = targetAngle;
                        SoundDefOf.DragGoto.PlayOneShotOnCamera();
                    }
                }
                return;
            }
            
            // Reached once the right button is released, which confirms the order.
            ConfirmOrder();
        }

        public override void TargeterUpdate()
        {
            if (!IsTargeting)
            {
                return;
            }

            if (!isDragging)
            {
                // The hold timer only runs until the drag starts.
                timeHeldDown += Time.deltaTime;
                float distanceFromClick = Vector3.Distance(clickPos, UI.MouseMapPosition());
                if (timeHeldDown >= HoldTimeThreshold || distanceFromClick >= DragThreshold)
                {
                    isDragging = true;
                    // The drag starts from the current facing, snapped, so the ghost shows the
                    // present heading until the mouse picks a new one.
                    rotationAngle = QuantizeAngle(Vtol.FacingAngle);
                }
            }

            DrawFeedback();
        }

        public override void TargeterOnGUI()
        {
        }

        public override void StopTargeting()
        {
            vehicle = null;
            destination = IntVec3.Invalid;
            start = IntVec3.Invalid;
            rotationAngle = float.NaN;
            clickPos = Vector3.zero;
            timeHeldDown = 0;
            isDragging = false;
        }

        public override void PostInit()
        {
            Instance = this;
        }

        private void ConfirmOrder()
        {
            if (!IsTargeting || !destination.InBounds(Vtol.Map))
            {
                StopTargeting();
                return;
            }

            TaggedString reason;
            // A grounded craft is checked for starting a local flight, and an airborne one for
            // using local flight.
            if ((Vtol.IsGrounded ? VtolWorldFlightUtility.CanStartLocalFlight(Vtol, out reason)
                    : VtolWorldFlightUtility.CanUseLocalFlight(Vtol, out reason)) == false)
            {
                Messages.Message(reason, Vtol, MessageTypeDefOf.RejectInput, historical: false);
                StopTargeting();
                return;
            }

            // Without a drag, NaN is passed as the "no facing chosen" value.
            Job job = JobDriver_VtolFlyToCell.MakeJob(destination, isDragging ? rotationAngle : float.NaN);
            if (Vtol.jobs.TryTakeOrderedJob(job, JobTag.Misc))
            {
                SoundDefOf.ColonistOrdered.PlayOneShotOnCamera();
            }
            // State is cleared whether or not the job was accepted.
            StopTargeting();
        }

        private void DrawFeedback()
        {
            VtolVehiclePawn vehiclePawn = Vtol;
            if (vehiclePawn == null || !destination.IsValid || destination.Fogged(vehiclePawn.Map))
            {
                return;
            }

            GenDraw.DrawTargetHighlight(destination);
            if (isDragging)
            {
                // Off-map destinations get a half-transparent red ghost.
                Color ghostColor = destination.InBounds(vehiclePawn.Map) ? VehicleGhostUtility.whiteGhostColor : new Color(1, 0f, 0f, 0.5f);
                DrawVtolGhost(vehiclePawn, destination, rotationAngle, ghostColor);
            }
        }

        private static void DrawVtolGhost(VtolVehiclePawn vtol, IntVec3 cell, float angle, Color ghostColor)
        {
            if (float.IsNaN(angle))
            {
                angle = QuantizeAngle(vtol.FacingAngle);
            }

            var graphic = GhostUtility.GhostGraphicFor(vtol.VehicleDef.graphic, vtol.VehicleDef, ghostColor);
            var mesh = MeshPool.GridPlane(vtol.VehicleDef.graphicData.drawSize * vtol.CurrentDrawScale);
            // The ghost is centred on the footprint as if facing north, and the facing comes from
            // the Y-axis rotation.
            Vector3 drawPos = GenThing.TrueCenter(cell, Rot4.North, vtol.VehicleDef.Size, AltitudeLayer.MetaOverlays.AltitudeFor());
            Graphics.DrawMesh(mesh, drawPos, Quaternion.Euler(0, angle, 0), graphic.MatAt(Rot4.North), 0);
        }

        /// <summary>
        /// For example, 100 becomes 4.44 steps, rounds to 4 and gives 90; 350 becomes 15.56 steps,
        /// rounds to 16, gives 360 and wraps to 0.
        /// </summary>
        private static float QuantizeAngle(float angle)
        {
            return Mathf.Repeat(Mathf.Round(angle / RotationStep) * RotationStep, 360);
        }
    }
}

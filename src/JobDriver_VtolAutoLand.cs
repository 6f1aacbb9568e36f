/*
 * Job driver that flies an airborne VTOL to a landing cell. It waits until the vehicle is both
 * over the cell and facing the requested heading, starts the landing, and then waits for
 * touchdown. MakeJob packs the heading into the job's integer count in tenths of a degree, and
 * LandingFacing unpacks it. The landing cell is reserved before the toils run. The job fails if
 * the vehicle is gone or leaves both the Flying and Landing states.
 */
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace VTOLVehicle
{
    public class JobDriver_VtolAutoLand : JobDriver
    {
        private const float AnglePrecision = 10f;
        /// <summary>
        /// Largest difference in degrees between the current facing and the landing facing at which
        /// landing may begin.
        /// </summary>
        private const float LandingFacingTolerance = 1.5f;
        private const int DebugLogIntervalTicks = 60;

        private VtolVehiclePawn Vehicle => pawn as VtolVehiclePawn;
        private IntVec3 LandingCell => job.targetA.Cell;
        /// <summary>
        /// Example: a count of 2705 gives 270.5 degrees; Repeat wraps any value at or past 360 back
        /// into the range 0 to 360.
        /// </summary>
        private float LandingFacing => Mathf.Repeat(job.count / AnglePrecision, 360f);

        public override bool TryMakePreToilReservations(bool errorOnFailed)
        {
            return pawn.Reserve(LandingCell, job, 1, -1, null, errorOnFailed);
        }

        protected override IEnumerable<Toil> MakeNewToils()
        {
            this.FailOn(() =>
                Vehicle == null ||
                Vehicle.Destroyed ||
                !Vehicle.Spawned ||
                !LandingCell.IsValid);
            // Landing is included so the job keeps running after TryBeginLandingAtTarget switches
            // the vehicle's state.
            this.FailOn(() =>
                Vehicle.FlightState != VtolFlightState.Flying &&
                Vehicle.FlightState != VtolFlightState.Landing);

            Toil fly = ToilMaker.MakeToil("FlyToAutoLandingCell");
            // Runs once: points the vehicle at the cell with the landing heading, marks the cell
            // and posts a message.
            fly.initAction = () =>
            {
                Vehicle.SetMoveTarget(LandingCell, LandingFacing);
                FleckMaker.Static(LandingCell, Vehicle.Map, FleckDefOf.FeedbackGoto);
                Messages.Message(
                    "VTOL_AutoLandingStarted".Translate(Vehicle.LabelShort, LandingCell),
                    Vehicle,
                    MessageTypeDefOf.TaskCompletion,
                    false);
            };
            fly.tickAction = () =>
            {
                bool arrived = Vehicle.HasArrivedAtMoveTarget();
                bool facingReached = LandingFacingReached();
                // Both must hold on the same tick; until then the toil keeps ticking, because its
                // complete mode is Never.
                if (!arrived || !facingReached)
                {
                    return;
                }

                // If landing cannot begin, the job ends as Incompletable instead of retrying on
                // later ticks.
                if (!Vehicle.TryBeginLandingAtTarget(LandingCell, LandingFacing, true))
                {
                    EndJobWith(JobCondition.Incompletable);
                    return;
                }

                ReadyForNextToil();
            };
            // With Never, only the tick action or a fail condition can end this toil.
            fly.defaultCompleteMode = ToilCompleteMode.Never;
            fly.socialMode = RandomSocialMode.Off;
            yield return fly;

            Toil waitForLanding = ToilMaker.MakeToil("WaitForAutoLanding");
            waitForLanding.tickAction = () =>
            {
                if (Vehicle.IsGrounded)
                {
                    // This is the last toil, so moving past it ends the job as succeeded.
                    ReadyForNextToil();
                }
            };
            waitForLanding.defaultCompleteMode = ToilCompleteMode.Never;
            waitForLanding.socialMode = RandomSocialMode.Off;
            yield return waitForLanding;
        }

        /// <summary>
        /// Example: facingAngle -90 wraps to 270, and times 10 gives 2700 in count; LandingFacing
        /// reads 270 back.
        /// </summary>
        public static Job MakeJob(AircraftLandingSpot landingSpot)
        {
            return new Job(VtolJobDefOf.VTOLVehicle_AutoLand, landingSpot.cell)
            {
                count = Mathf.RoundToInt(Mathf.Repeat(landingSpot.facingAngle, 360f) * AnglePrecision)
            };
        }

        private bool LandingFacingReached()
        {
            // DeltaAngle takes the shortest signed difference, so a facing of 359 against a target
            // of 0.5 differs by 1.5 and still passes.
            return Mathf.Abs(Mathf.DeltaAngle(Vehicle.FacingAngle, LandingFacing)) <= LandingFacingTolerance;
        }

        private void LogAutoLandState(string phase, bool arrived, bool facingReached)
        {
            if (Vehicle == null)
            {
                return;
            }

            Vector3 horizontalOffset = Vehicle.TargetPosition - Vehicle.RealPosition;
            horizontalOffset.y = 0f;
            _ = horizontalOffset.MagnitudeHorizontal();
            _ = Vehicle.FlightVelocity.MagnitudeHorizontal();
            _ = Mathf.DeltaAngle(Vehicle.FacingAngle, LandingFacing);
        }
    }
}

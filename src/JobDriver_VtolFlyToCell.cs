/*
 * Job driver that flies a VTOL to a cell and, when a heading is given, turns it to that heading
 * before finishing. The heading travels in the job's count in tenths of a degree; -1 means no
 * heading, in which case NaN is passed to SetMoveTarget. The driver reserves the destination
 * first. It fails if the vehicle is gone, landing or crashing, or grounded and not allowed to
 * start local flight.
 */
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace VTOLVehicle
{
    public class JobDriver_VtolFlyToCell : JobDriver
    {
        private const int NoArrivalAngle = -1;
        private const float AnglePrecision = 10f;

        private VtolVehiclePawn Vehicle => pawn as VtolVehiclePawn;
        private IntVec3 Destination => job.targetA.Cell;
        /// <summary>
        /// Packed headings are never negative, so only the -1 from MakeJob reads as having no
        /// heading.
        /// </summary>
        private bool HasArrivalAngle => job.count >= 0;
        private float ArrivalAngle => Mathf.Repeat(job.count / AnglePrecision, 360f);

        public override bool TryMakePreToilReservations(bool errorOnFailed)
        {
            return pawn.Reserve(Destination, job, 1, -1, null, errorOnFailed);
        }

        protected override IEnumerable<Toil> MakeNewToils()
        {
            this.FailOn(() =>
                Vehicle == null ||
                Vehicle.Destroyed ||
                !Vehicle.Spawned ||
                !Destination.IsValid);
            this.FailOn(() => Vehicle.FlightState == VtolFlightState.Landing || Vehicle.FlightState == VtolFlightState.Crashing);
            // A grounded vehicle may still run this job when local flight can start; the reason
            // text is discarded.
            this.FailOn(() => Vehicle.IsGrounded && !VtolWorldFlightUtility.CanStartLocalFlight(Vehicle, out _));

            Toil fly = ToilMaker.MakeToil("FlyToCell");
            fly.initAction = () =>
            {
                Vehicle.SetMoveTarget(
                    Destination,
                    HasArrivalAngle ? ArrivalAngle : float.NaN);
                FleckMaker.Static(Destination, Vehicle.Map, FleckDefOf.FeedbackGoto);
            };
            fly.tickAction = () =>
            {
                if (!Vehicle.HasArrivedAtMoveTarget())
                {
                    return;
                }

                // When no heading was given, arrival alone finishes the job.
                if (HasArrivalAngle && !Vehicle.IsFacingAngle(ArrivalAngle))
                {
                    return;
                }

                ReadyForNextToil();
            };
            fly.defaultCompleteMode = ToilCompleteMode.Never;
            fly.socialMode = RandomSocialMode.Off;
            yield return fly;
        }

        /// <summary>
        /// Pass float.NaN for no heading. Example: an arrivalAngle of 45.26 stores 453, which reads
        /// back as 45.3.
        /// </summary>
        public static Job MakeJob(IntVec3 destination, float arrivalAngle)
        {
            return new Job(VtolJobDefOf.VTOLVehicle_FlyToCell, destination)
            {
                count = float.IsNaN(arrivalAngle)
                    ? NoArrivalAngle
                    : Mathf.RoundToInt(Mathf.Repeat(arrivalAngle, 360f) * AnglePrecision)
            };
        }
    }
}

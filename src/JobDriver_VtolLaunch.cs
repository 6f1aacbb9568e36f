/*
 * Job driver that sends a VTOL off the map using the launch order that VtolLaunchOrderRegistry
 * holds for this job. It ends once the launcher is no longer in flight or the vehicle is grounded.
 * If the job ends with anything other than success while the vehicle is still spawned and intact,
 * the departure is cancelled.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;
using Verse.AI;

namespace VTOLVehicle
{
    public class JobDriver_VtolLaunch : JobDriver
    {
        private VtolVehiclePawn Vehicle => pawn as VtolVehiclePawn;

        /// <summary>
        /// Nothing is reserved, because launching needs no cell or thing.
        /// </summary>
        public override bool TryMakePreToilReservations(bool errorOnFailed)
        {
            return true;
        }

        protected override IEnumerable<Toil> MakeNewToils()
        {
            this.FailOn(() =>
                Vehicle == null ||
                Vehicle.Destroyed ||
                !Vehicle.Spawned);

            // Also runs on the Incompletable ends below, so CancelMapDeparture is called after a
            // failed start as well.
            AddFinishAction(condition =>
            {
                if (condition != JobCondition.Succeeded &&
                    Vehicle is VtolVehiclePawn vtol &&
                    vtol.Spawned &&
                    !vtol.Destroyed)
                {
                    Vehicle.CancelMapDeparture();
                }
            });

            Toil launch = ToilMaker.MakeToil("LaunchVtol");
            launch.initAction = () =>
            {
                // With no order stored for this job there is nothing to launch, so the job ends at
                // once.
                if (!VtolLaunchOrderRegistry.TryTake(job, out VtolLaunchOrderRegistry.LaunchOrder order))
                {
                    EndJobWith(JobCondition.Incompletable);
                    return;
                }

                Vehicle.BeginDepartingMap(order.TargetData, order.ArrivalAction);
                // If inFlight is still false after BeginDepartingMap, the departure did not start;
                // the finish action then calls CancelMapDeparture.
                if (!Vehicle.CompVehicleLauncher.inFlight)
                {
                    EndJobWith(JobCondition.Incompletable);
                }
            };
            launch.tickAction = () =>
            {
                if (Vehicle == null || Vehicle.Destroyed || !Vehicle.Spawned)
                {
                    ReadyForNextToil();
                    return;
                }

                if (!Vehicle.CompVehicleLauncher.inFlight || Vehicle.IsGrounded)
                {
                    ReadyForNextToil();
                }
            };
            launch.defaultCompleteMode = ToilCompleteMode.Never;
            launch.socialMode = RandomSocialMode.Off;
            yield return launch;
        }
    }
}

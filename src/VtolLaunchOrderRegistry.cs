/*
 * Holds the launch targets and arrival action from the moment a launch job is created until
 * something takes them, keyed by the job's loadID. Register replaces any earlier entry for the
 * same ID. TryTake removes the entry it returns, so each order is handed out only once.
 */
using RimWorld.Planet;
using SmashTools.Targeting;
using System.Collections.Generic;
using Verse.AI;
using Vehicles;
using Vehicles.World;

namespace VTOLVehicle
{
    public static class VtolLaunchOrderRegistry
    {
        private static readonly Dictionary<int, LaunchOrder> Orders = new Dictionary<int, LaunchOrder>();

        public readonly struct LaunchOrder
        {
            public readonly TargetData<GlobalTargetInfo> TargetData;
            public readonly IArrivalAction ArrivalAction;

            public LaunchOrder(TargetData<GlobalTargetInfo> targetData, IArrivalAction arrivalAction)
            {
                TargetData = targetData;
                ArrivalAction = arrivalAction;
            }
        }

        /// <summary>
        /// Keyed by Job.loadID.
        /// </summary>
        public static void Register(Job job, TargetData<GlobalTargetInfo> targetData, IArrivalAction arrivalAction)
        {
            // Indexer assignment replaces an existing entry instead of throwing.
            Orders[job.loadID] = new LaunchOrder(targetData, arrivalAction);
        }

        public static bool TryTake(Job job, out LaunchOrder order)
        {
            if (job != null && Orders.TryGetValue(job.loadID, out order))
            {
                Orders.Remove(job.loadID);
                return true;
            }

            // On a miss or a null job, order is the default struct with default fields.
            order = default;
            return false;
        }
    }
}

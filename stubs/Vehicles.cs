// Stand-in for the vehicle framework's Vehicles namespaces (Vehicles, Vehicles.World, Vehicles.Rendering):
// not the framework. Only the types and members the mod calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RimWorld;
using RimWorld.Planet;
using SmashTools;
using UnityEngine;
using Verse;
using Verse.AI;

namespace Vehicles
{
    public class VehiclePawn : Pawn { }
    public class VehicleComp { }
    public class VehicleCompProperties { }
    public class CompVehicleLauncher : VehicleComp { }
    public class VehicleIgnitionController { }
    public class VehicleRoleHandler { }
    public class VehicleTurret { }
    public class Turret_RecoilTracker { }
    public class RecoilProperties { }
    public class Graphic_Turret { }
    public class GraphicDataRGB { }
    public class PatternData { }
    public class PatternDef : Def { }
    public class LandingTargeter : SmashTools.BaseTargeter { }
    public class LaunchProtocol { }
    public class VehicleWorkGiver : WorkGiver_Scanner { }
    public class JobDriver_RepairVehicle : JobDriver { }
    public class FloatMenuOptionProvider_OrderVehicle { }
    public class AerialVehicleArrivalModeWorker_EdgeDrop { }
    public class AerialVehicleArrivalModeWorker_TargetedDrop { }
    public static class Ext_Thing { }
}

namespace Vehicles.World
{
    public interface IArrivalAction { }
    public class ArrivalAction_LoadMap : IArrivalAction { }
    public class ArrivalAction_LandToCell : ArrivalAction_LoadMap { }
    public class AerialVehicleInFlight : WorldObject { }
    public struct FlightNode { }
}

namespace Vehicles.Rendering
{
    public struct TurretDrawData { }
    public struct PreRenderResults { }
}

using System.Linq;
using Verse;
using VTOLVehicle.Start;
using Xunit;

namespace VTOLVehicle.Tests
{
    public class FlightTests
    {
        [Fact]
        public void TakeOffLiftsTheCraftAndBurnsFuel()
        {
            VtolVehiclePawn vtol = TestHost.Airborne();
            Assert.Equal(VtolFlightState.Flying, vtol.FlightState);
            Assert.True(vtol.CompFueledTravel.Fuel < vtol.CompFueledTravel.FuelCapacity);
        }
    }
}

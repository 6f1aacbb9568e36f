namespace VTOLVehicle
{
}

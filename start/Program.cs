using System;
using System.Linq;
using HarmonyLib;
using System.Runtime.CompilerServices;

namespace VTOLVehicle.Start
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            RuntimeHelpers.RunClassConstructor(typeof(HarmonyInit).TypeHandle);
            foreach (var m in Harmony.GetAllPatchedMethods()) Console.WriteLine(m.DeclaringType + "." + m.Name);
            return 0;
        }
    }
}

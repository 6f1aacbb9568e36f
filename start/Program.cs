/*
 * The start: does the host's part of loading this mod from the repository's folders (Keyed
 * strings, defs, DefOfs, startup classes with their Harmony patches), then prints what it loaded.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using Verse;

namespace VTOLVehicle.Start
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // A path given as the first argument wins; otherwise the mod root is searched for.
            string modRoot = args.Length > 0 ? args[0] : FindModRoot();
            // Only the assembly holding VtolVehiclePawn is passed as mod code, so only its startup
            // classes and patches run.
            PlayDataLoader.LoadAllPlayData(modRoot, typeof(VtolVehiclePawn).Assembly);

            Console.WriteLine($"Loaded the mod at {modRoot}");
            foreach (Def def in DefDatabase<Def>.AllDefsListForReading)
            {
                // Job defs show their driver class, thing defs their class, size and mod
                // extensions, and every other def kind shows nothing after the colon.
                string detail = def switch
                {
                    JobDef job => $"driver {job.driverClass?.Name}",
                    ThingDef thing => $"class {thing.thingClass?.Name}, size {thing.size}, extensions {string.Join(", ", thing.modExtensions?.Select(e => e.GetType().Name) ?? Array.Empty<string>())}",
                    _ => string.Empty,
                };
                Console.WriteLine($"  def {def.GetType().Name} {def.defName}: {detail}");
            }

            Console.WriteLine("Patched methods:");
            // Sorting by declaring type and method name keeps the listing in the same order from
            // run to run.
            foreach (var method in Harmony.GetAllPatchedMethods().OrderBy(m => m.DeclaringType?.FullName + "." + m.Name))
            {
                Patches info = Harmony.GetPatchInfo(method);
                // All four patch kinds are merged and reduced to the distinct classes that own the
                // patch methods, so a class patching one method several ways appears once.
                var patchers = info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers)
                    .Select(p => p.PatchMethod.DeclaringType?.Name).Distinct();
                Console.WriteLine($"  {method.DeclaringType?.FullName}.{method.Name} <- {string.Join(", ", patchers)}");
            }

            Console.WriteLine("Flight:");
            // The flight's result becomes the process exit code: 0 only if the craft saved and
            // reloaded unchanged on its target cell.
            return FlightDemo.Run(Path.Combine(Path.GetTempPath(), "vtol-start-save.xml"));
        }

        /// <summary>The nearest folder above the working directory or this program that holds About/About.xml.</summary>
        private static string FindModRoot()
        {
            // The working directory is searched first, then the program's own folder. Each is
            // walked up through its parents to the drive root.
            foreach (string start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
            {
                for (DirectoryInfo dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                {
                    if (File.Exists(Path.Combine(dir.FullName, "About", "About.xml")))
                        return dir.FullName;
                }
            }

            // Reached only when neither walk finds an About/About.xml.
            throw new DirectoryNotFoundException("No mod folder (About/About.xml) above " + Directory.GetCurrentDirectory());
        }
    }
}

/*
 * Starts the bridge with UTF-8 console streams that carry no byte order mark. Before that, it
 * hooks assembly resolution so the simulation runtime API assembly can be loaded from its install
 * folder. When that assembly is requested, the API root under the common x86 program files folder
 * is searched. The subfolder named by PLCSIM_API is used if set; otherwise the highest
 * version-named subfolder that contains the API file is chosen.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace PlcsimBridge
{
    static class Program
    {
        const string ApiFile = "Siemens.Simatic.Simulation.Runtime.Api.x64.dll";

        static int Main(string[] args)
        {
            // Registered first, before any code that uses the API types runs.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveApi;

            Console.OutputEncoding = new UTF8Encoding(false);
            Console.InputEncoding = new UTF8Encoding(false);
            return Bridge.Run();
        }

        // Das .NET-Assembly der Siemens-API liegt als eigenstaendige DLL unter
        // PLCSIM API\<Version>\.
        static Assembly ResolveApi(object sender, ResolveEventArgs e)
        {
            var name = new AssemblyName(e.Name).Name;
            // Only the API assembly is handled here; returning null leaves all other assemblies to
            // normal resolution.
            if (!name.StartsWith("Siemens.Simatic.Simulation.Runtime.Api",
                                 StringComparison.OrdinalIgnoreCase))
                return null;

            var dir = FindApiDir();
            if (dir == null) return null;
            string file = Path.Combine(dir, ApiFile);
            if (!File.Exists(file)) return null;
            return Assembly.LoadFrom(file);
        }

        static string FindApiDir()
        {
            string root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86),
                "Siemens\\PLCSIMADV\\API");
            if (!Directory.Exists(root)) return null;

            string forced = Environment.GetEnvironmentVariable("PLCSIM_API");
            if (!string.IsNullOrEmpty(forced))
            {
                string d = Path.Combine(root, forced);
                // A forced folder without the API file gives null rather than falling back to the
                // newest folder.
                return File.Exists(Path.Combine(d, ApiFile)) ? d : null;
            }

            string best = null;
            Version bestVer = null;
            foreach (var dir in Directory.GetDirectories(root))
            {
                Version v;
                // Folder names that do not parse as versions are skipped; Version compares field
                // by field numerically, not as text.
                if (!Version.TryParse(Path.GetFileName(dir), out v)) continue;
                if (!File.Exists(Path.Combine(dir, ApiFile))) continue;
                if (bestVer == null || v > bestVer) { bestVer = v; best = dir; }
            }
            return best;
        }
    }
}

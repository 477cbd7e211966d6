/*
 * Loads the Newtonsoft.Json and zxing libraries from resources embedded in the running assembly by
 * hooking AppDomain.AssemblyResolve, which the runtime raises when it cannot find an assembly
 * itself. Bootstrap.Main registers its handler once and only then calls Program.Main through a
 * separate method, so the resolver is in place before any code using those libraries is compiled.
 * AssemblyLoader provides the same lookup, registered by its static constructor or by Initialize.
 * Each handler maps a simple assembly name to a resource name and loads the raw bytes.
 */
using System;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO.Ports;
using System.Windows.Forms;
using Newtonsoft.Json;
using ZXing;
using ZXing.Common;

namespace LabelDesigner
{
    // Entry point class
    public static class Bootstrap
    {
        /// <summary>
        /// Stops the handler from being added a second time if Main runs again in the same process.
        /// </summary>
        private static bool _resolverRegistered = false;
        
        public static int Main(string[] args)
        {
            // Register assembly resolver before calling Program.Main
            if (!_resolverRegistered)
            {
                AppDomain.CurrentDomain.AssemblyResolve += ResolveEmbeddedAssembly;
                _resolverRegistered = true;
            }

            // Delegate to Program.Main
            return RunProgram(args);
        }

        // Separado y sin inlining: así el runtime no carga los tipos de Program (Newtonsoft.Json)
        // al compilar Main, antes de registrar el resolver.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static int RunProgram(string[] args) => Program.Main(args);

        private static System.Reflection.Assembly ResolveEmbeddedAssembly(object sender, ResolveEventArgs args)
        {
            try
            {
                // The requested display name, such as "zxing, Version=..., Culture=neutral", is
                // reduced to "zxing", so matching ignores version, culture and key.
                var assemblyName = new System.Reflection.AssemblyName(args.Name).Name;
                string resourceName = null;

                switch (assemblyName)
                {
                    case "Newtonsoft.Json":
                        resourceName = "LabelDesigner.libs.Newtonsoft.Json.dll";
                        break;
                    case "zxing":
                        resourceName = "LabelDesigner.libs.zxing.dll";
                        break;
                    case "zxing.presentation":
                        resourceName = "LabelDesigner.libs.zxing.presentation.dll";
                        break;
                    default:
                        // Null tells the runtime that this handler does not supply the assembly,
                        // so other handlers or the normal load failure follow.
                        return null;
                }

                using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    // A null stream means the executing assembly has no resource with that name.
                    if (stream == null) return null;
                    var data = new byte[stream.Length];
                    stream.Read(data, 0, data.Length);
                    // The assembly is loaded from bytes in memory, so no copy of the DLL is needed
                    // beside the executable.
                    return System.Reflection.Assembly.Load(data);
                }
            }
            catch { return null; }
        }
    }

    // Assembly loader for embedded DLLs
    public static class AssemblyLoader
    {
        private static bool _initialized;
        
        /// <summary>
        /// The static constructor runs before the first member access, so a call to Initialize
        /// registers the handler here and then finds _initialized already true.
        /// </summary>
        static AssemblyLoader()
        {
            if (!_initialized)
            {
                AppDomain.CurrentDomain.AssemblyResolve += ResolveEmbeddedAssembly;
                _initialized = true;
            }
        }
        
        public static void Initialize()
        {
            // Ensure the resolver is registered
            if (!_initialized)
            {
                AppDomain.CurrentDomain.AssemblyResolve += ResolveEmbeddedAssembly;
                _initialized = true;
            }
        }
        
        /// <summary>
        /// Uses the same name-to-resource table as Bootstrap's handler, so a library added to one
        /// table must also be added to the other for both paths to load it.
        /// </summary>
        private static System.Reflection.Assembly ResolveEmbeddedAssembly(object sender, ResolveEventArgs args)
        {
            try
            {
                var assemblyName = new System.Reflection.AssemblyName(args.Name).Name;
                string resourceName = null;
                
                switch (assemblyName)
                {
                    case "Newtonsoft.Json":
                        resourceName = "LabelDesigner.libs.Newtonsoft.Json.dll";
                        break;
                    case "zxing":
                        resourceName = "LabelDesigner.libs.zxing.dll";
                        break;
                    case "zxing.presentation":
                        resourceName = "LabelDesigner.libs.zxing.presentation.dll";
                        break;
                    default:
                        return null;
                }
                
                using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    if (stream == null) return null;
                    var assemblyData = new byte[stream.Length];
                    stream.Read(assemblyData, 0, assemblyData.Length);
                    return System.Reflection.Assembly.Load(assemblyData);
                }
            }
            catch
            {
                // Any failure, such as a malformed name or a bad image, becomes null, so no
                // exception escapes the resolve event and the runtime reports the load failure.
                return null;
            }
        }
    }
}

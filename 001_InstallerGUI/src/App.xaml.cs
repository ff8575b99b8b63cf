/*
 * Loads assemblies that the runtime cannot find on disk from resources embedded in this
 * executable. The static constructor hooks the AppDomain resolve event when the App type is first
 * used, and each failed lookup then goes through dllResolve.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace InstallerGUI
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        static App()
        {
            AppDomain.CurrentDomain.AssemblyResolve += dllResolve;
        }

        static string[] manifestResourceNames = null;

        /// <summary>
        /// Maps the requested assembly to an embedded resource name and loads it from bytes. A miss
        /// or an exception yields null.
        /// </summary>
        static Assembly dllResolve(object sender, ResolveEventArgs args)
        {
            string file = string.Format("InstallerGUI.{0}.dll", new System.Reflection.AssemblyName(args.Name).Name);

            try
            {
                // The resource list is read once, on the first resolve, and reused for later
                // requests.
                if (manifestResourceNames == null) manifestResourceNames = Assembly.GetExecutingAssembly().GetManifestResourceNames();
                if (manifestResourceNames.Contains(file))
                {
                    using (var dllFile = Assembly.GetExecutingAssembly().GetManifestResourceStream(file))
                    {
                        byte[] assemblyData = new byte[dllFile.Length];
                        dllFile.Read(assemblyData, 0, assemblyData.Length);
                        return Assembly.Load(assemblyData);
                    }
                }
            }
            catch
            {
                //error loading Dll? => just return null and .NET will throw and correctly show an error...
            }
            // Returning null lets the runtime raise its usual load failure.
            return null;
        }
    }
}

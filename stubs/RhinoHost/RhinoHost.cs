// Stand-in for Rhino's start-up, not Rhino: it loads a plug-in as Rhino does, calls OnLoad, passes on what the
// user types (a Valdedor request to the Valdedor app stand-in, any other line to Rhino's command line), and
// calls OnShutdown at the end of input. The app stand-in's lines are printed as they come.
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.PlugIns;

namespace RhinoHost
{
    public static class Host
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void Output(string line);

        [DllImport("ValdedorSDK.dylib", CallingConvention = CallingConvention.Cdecl)]
        static extern void ValdedorApp_setOutput(Output output);

        [DllImport("ValdedorSDK.dylib", CallingConvention = CallingConvention.Cdecl)]
        static extern bool ValdedorApp_request(string line);

        static Output appOutput;
        static bool app;

        public static PlugIn Load(string path, Output output)
        {
            try
            {
                appOutput = output;
                ValdedorApp_setOutput(appOutput);
                app = true;
            }
            catch (DllNotFoundException)
            {
                Console.Error.WriteLine("No Valdedor app: ValdedorSDK.dylib is not on the library path");
            }
            Type type = Assembly.LoadFrom(path).GetTypes().Single(t => t.IsSubclassOf(typeof(PlugIn)));
            PlugIn plugIn = (PlugIn)Activator.CreateInstance(type);
            RhinoApp.WriteLine("{0} loaded: {1}", type.Name, Call(plugIn, "OnLoad", new object[] { string.Empty }));
            return plugIn;
        }

        public static void Type(string line)
        {
            if (!app || !ValdedorApp_request(line))
            {
                RhinoApp.RunScript(line, true);
            }
        }

        public static void Shutdown(PlugIn plugIn)
        {
            Call(plugIn, "OnShutdown", null);
        }

        static object Call(PlugIn plugIn, string name, object[] args)
        {
            return typeof(PlugIn).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugIn, args);
        }

        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: mono RhinoHost.exe PLUGIN.dll");
                return 2;
            }
            PlugIn plugIn = Load(args[0], Console.WriteLine);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                Type(line);
            }
            Shutdown(plugIn);
            return 0;
        }
    }
}

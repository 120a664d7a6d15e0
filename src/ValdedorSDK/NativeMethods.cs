/*
 * Declares the kernel32 and libdyld functions for loading native libraries and looking up exported
 * symbols, and chooses between them by platform, so a caller can resolve a procedure from a module
 * handle with one call on Windows or macOS.
 */
using System;
using System.Runtime.InteropServices;

namespace IxsaLin.ValdedorSDK
{
    internal static class NativeMethods
    {
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        public
        static extern IntPtr LoadLibrary(string dllToLoad);

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        public
        static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);

        [DllImport("kernel32.dll")]
        public 
        static extern bool FreeLibrary(IntPtr hModule);

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        public
        static extern uint GetLastError();

        // Used on Mac
        [System.Runtime.InteropServices.DllImport("/usr/lib/system/libdyld.dylib")]
        public
        static extern IntPtr dlopen(string dllToLoad, int mode);

        [System.Runtime.InteropServices.DllImport("/usr/lib/system/libdyld.dylib")]
        public 
        static extern IntPtr dlsym(IntPtr handle, string procedureName);

        [System.Runtime.InteropServices.DllImport("/usr/lib/system/libdyld.dylib")]
        public 
        static extern int dlclose(IntPtr handle);

        [System.Runtime.InteropServices.DllImport("/usr/lib/system/libdyld.dylib")]
        public 
        static extern IntPtr dlerror();

        public static bool IsMac()
        {
            PlatformID p = System.Environment.OSVersion.Platform;
            // Unix, MacOSX and the raw platform value 128 all count as Mac, so any Unix-like
            // platform takes the dlsym path.
            if (p == PlatformID.Unix || p == PlatformID.MacOSX || p == (PlatformID)128)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// hModule must come from the loader matching the platform, dlopen on Mac and LoadLibrary
        /// elsewhere, because lookup goes through dlsym or GetProcAddress respectively.
        /// </summary>
        public static IntPtr ResolveProc(IntPtr hModule, string procedureName)
        {
            if (IsMac())
            {
                return dlsym(hModule,procedureName);
            }
            else
            {
                return GetProcAddress(hModule, procedureName);
            }
        }
    }

    /// <summary>
    /// Adds no members to ValdedorSDKPlugin3DExtern; SollaVo derives from it and overrides its
    /// Handle methods.
    /// </summary>
    public class ValdedorSDKPlugin3D : ValdedorSDKPlugin3DExtern
    {
        public ValdedorSDKPlugin3D()
        {
        }
    }
}

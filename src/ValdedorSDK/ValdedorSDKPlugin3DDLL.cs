/*
 * Loads the native SDK library when the object is built and exposes its exported functions as
 * public delegate fields. The library file name depends on pointer size and platform. The install
 * directory comes from a plist under the user's Library folder on macOS, or from the current-user
 * registry elsewhere, and a lookup by bare name is the fallback. Each export is resolved by name,
 * and any export that isn't found leaves its field null, so callers must null-check before
 * invoking. IsDLLLoaded gates use of the object, and Dispose unloads the library, after which none
 * of the resolved delegates may be called.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.IO;
using System.Xml;

namespace IxsaLin.ValdedorSDK
{
  //
  // =========================================================================================
  // ValdedorSDK3DImpl_ : wrappers around the "3D-level" Call-Back functions, which
  // are exportable from the ValdedorSDK DLL
  // =========================================================================================
  // 

  class ValdedorSDKPlugin3DDLL : IDisposable
  {
    /// <summary>
    /// Callback signatures for functions the native side calls back into; each takes the native
    /// handle first and returns a bool to the native caller, all with the Cdecl convention to match
    /// the exports.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool ValdedorSDK3DImpl_handlePan_t(IntPtr handle, float dx, float dy);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool ValdedorSDK3DImpl_handleZoom_t(IntPtr handle, float zoom_scale);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool ValdedorSDK3DImpl_handleOrbit_t(IntPtr handle, float azimuthRadians, float elevationRadians);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool ValdedorSDK3DImpl_handleScreenshot_t(IntPtr handle, IntPtr request, UInt32 width, UInt32 height, UInt32 quality);

    /// <summary>
    /// The callback reports the viewport by writing its top-left corner and size through the four
    /// ref parameters; the native caller reads them back after the call returns.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool ValdedorSDK3DImpl_provideViewportDimentions_t(IntPtr handle, ref UInt32 topLeftX, ref UInt32 topLeftY, ref UInt32 width, ref UInt32 height);

    /// <summary>
    /// Strings in these signatures travel as a pointer plus a UIntPtr length; UIntPtr is
    /// pointer-sized, so the length width tracks the 32-bit or 64-bit process the same way
    /// IntPtr.Size does.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool ValdedorSDK3DImpl_handleMenuOperation_t(IntPtr handle, UInt32 opcode, IntPtr command, UIntPtr command_size, IntPtr label, UIntPtr label_sizes);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool ValdedorSDK3DImpl_handleViewportSwitch_t(IntPtr handle, ValdedorSDKPlugin3DExtern.ViewportViewType viewType, bool zoomExtents);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool ValdedorSDK3DImpl_handleActionItem_t(IntPtr handle, IntPtr domain, UIntPtr domain_size, IntPtr actionItem, UIntPtr actionItem_sizes);

    /// <summary>
    /// Construct takes no arguments and returns the native handle that every other export here
    /// takes as its first argument; IsDLLLoaded requires this field to be resolved.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate IntPtr ValdedorSDK3DImpl_Construct_t();
    /// <summary>
    /// Null when the export is missing or the library failed to load.
    /// </summary>
    public ValdedorSDK3DImpl_Construct_t ValdedorSDK3DImpl_Construct;

    /// <summary>
    /// Release takes a handle obtained from Construct.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ValdedorSDK3DImpl_Release_t(IntPtr handle);
    public ValdedorSDK3DImpl_Release_t ValdedorSDK3DImpl_Release;

    /// <summary>
    /// The thread handle is passed as a 32-bit uint, not as an IntPtr.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool ValdedorSDK3DImpl_setExecutionThread_t(IntPtr handle, uint threadHandle);
    public ValdedorSDK3DImpl_setExecutionThread_t ValdedorSDK3DImpl_setExecutionThread;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool ValdedorSDK3DImpl_setPluginName_t(IntPtr handle, IntPtr name_data, UIntPtr name_size);
    public ValdedorSDK3DImpl_setPluginName_t ValdedorSDK3DImpl_setPluginName;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool ValdedorSDK3DImpl_setWillHandleScreenshots_t(IntPtr handle);
    public ValdedorSDK3DImpl_setWillHandleScreenshots_t ValdedorSDK3DImpl_setWillHandleScreenshots;

    /// <summary>
    /// The menu data is passed as a raw pointer with an explicit byte count rather than as a
    /// marshaled string, so the caller must pin or allocate the buffer and compute the byte length
    /// itself.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool ValdedorSDK3DImpl_registerMenuJSON_t(IntPtr handle, IntPtr utf8_data, UIntPtr utf8_size);
    public ValdedorSDK3DImpl_registerMenuJSON_t ValdedorSDK3DImpl_registerMenuJSON;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool ValdedorSDK3DImpl_startPlugin_t(IntPtr handle);
    public ValdedorSDK3DImpl_startPlugin_t ValdedorSDK3DImpl_startPlugin;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool ValdedorSDK3DImpl_deliverScreenshot_t(IntPtr handle, IntPtr request, IntPtr filename, UIntPtr filename_size, bool compressable);
    public ValdedorSDK3DImpl_deliverScreenshot_t ValdedorSDK3DImpl_deliverScreenshot;

    /// <summary>
    /// Same as deliverScreenshot, plus an x, y, width and height region as four UInt32 values.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool ValdedorSDK3DImpl_deliverScreenshot2_t(IntPtr handle, IntPtr request, IntPtr filename, UIntPtr filename_size, bool compressable,
      UInt32 x, UInt32 y, UInt32 width, UInt32 height);
    public ValdedorSDK3DImpl_deliverScreenshot2_t ValdedorSDK3DImpl_deliverScreenshot2;
   
    /// <summary>
    /// Takes a second pointer alongside the handle; the value is passed through as an opaque
    /// IntPtr.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ValdedorSDK3DImpl_setCBHandle_t(IntPtr handle, IntPtr cb_handle);
    public ValdedorSDK3DImpl_setCBHandle_t ValdedorSDK3DImpl_setCBHandle;

    /// <summary>
    /// The registration functions take a managed delegate, which the marshaler turns into a native
    /// function pointer; the delegate instance must stay reachable from managed code for as long as
    /// native code may call it, or the garbage collector can reclaim it and leave a dangling
    /// pointer.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ValdedorSDK3DImpl_registerCB_handlePan_t(IntPtr handle, ValdedorSDK3DImpl_handlePan_t cb);
    public ValdedorSDK3DImpl_registerCB_handlePan_t ValdedorSDK3DImpl_registerCB_handlePan;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ValdedorSDK3DImpl_registerCB_handleZoom_t(IntPtr handle, ValdedorSDK3DImpl_handleZoom_t cb);
    public ValdedorSDK3DImpl_registerCB_handleZoom_t ValdedorSDK3DImpl_registerCB_handleZoom;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ValdedorSDK3DImpl_registerCB_handleOrbit_t(IntPtr handle, ValdedorSDK3DImpl_handleOrbit_t cb);
    public ValdedorSDK3DImpl_registerCB_handleOrbit_t ValdedorSDK3DImpl_registerCB_handleOrbit;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ValdedorSDK3DImpl_registerCB_handleScreenshot_t(IntPtr handle, ValdedorSDK3DImpl_handleScreenshot_t cb);
    public ValdedorSDK3DImpl_registerCB_handleScreenshot_t ValdedorSDK3DImpl_registerCB_handleScreenshot;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ValdedorSDK3DImpl_registerCB_provideViewportDimentions_t(IntPtr handle, ValdedorSDK3DImpl_provideViewportDimentions_t cb);
    public ValdedorSDK3DImpl_registerCB_provideViewportDimentions_t ValdedorSDK3DImpl_registerCB_provideViewportDimentions;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ValdedorSDK3DImpl_registerCB_handleMenuOperation_t(IntPtr handle, ValdedorSDK3DImpl_handleMenuOperation_t cb);
    public ValdedorSDK3DImpl_registerCB_handleMenuOperation_t ValdedorSDK3DImpl_registerCB_handleMenuOperation;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ValdedorSDK3DImpl_registerCB_handleViewportSwitch_t(IntPtr handle, ValdedorSDK3DImpl_handleViewportSwitch_t cb);
    public ValdedorSDK3DImpl_registerCB_handleViewportSwitch_t ValdedorSDK3DImpl_registerCB_handleViewportSwitch;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ValdedorSDK3DImpl_registerCB_handleActionItem_t(IntPtr handle, ValdedorSDK3DImpl_handleActionItem_t cb);
    public ValdedorSDK3DImpl_registerCB_handleActionItem_t ValdedorSDK3DImpl_registerCB_handleActionItem;

    /// <summary>
    /// Carries four strings, each as a pointer plus UIntPtr length pair, in the order title,
    /// description, action items, domain.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool ValdedorSDK3DImpl_deliverDefaultActionItemSet_t(IntPtr handle,
      IntPtr title, UIntPtr title_size, IntPtr description, UIntPtr description_size,
      IntPtr actionItemsJSON, UIntPtr actionItemsJSON_size, IntPtr domain, UIntPtr domain_size);
    public ValdedorSDK3DImpl_deliverDefaultActionItemSet_t ValdedorSDK3DImpl_deliverDefaultActionItemSet;

    /// <summary>
    /// Like deliverDefaultActionItemSet but with an action code string and a trailing defaultItem
    /// flag.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool ValdedorSDK3DImpl_deliverActionItem_t(IntPtr handle,
      IntPtr title, UIntPtr title_size, IntPtr description, UIntPtr description_size,
      IntPtr actionCode, UIntPtr actionCode_size, IntPtr domain, UIntPtr domain_size, bool defaultItem);
    public ValdedorSDK3DImpl_deliverActionItem_t ValdedorSDK3DImpl_deliverActionItem;

    /// <summary>
    /// Module handle from dlopen or LoadLibrary; IntPtr.Zero means not loaded or already disposed,
    /// and Dispose resets it to zero.
    /// </summary>
    IntPtr pDLL = IntPtr.Zero;

    /// <summary>
    /// Loading failures never throw out of the constructor; they are written to standard error and
    /// leave the object with a zero handle and null delegates.
    /// </summary>
    public ValdedorSDKPlugin3DDLL()
    {
      string SDKLibraryName = "ValdedorSDK.dll";
      // An 8-byte IntPtr means a 64-bit process, which needs the 64-bit library name; a library of
      // the wrong bitness would fail to load.
      if (IntPtr.Size == 8) {
        SDKLibraryName = "ValdedorSDK64.dll";
      }

      // On macOS one library name is used whatever the pointer size, overriding both names chosen
      // above.
      if (NativeMethods.IsMac()) 
      {
        SDKLibraryName = "ValdedorSDK.dylib";

        string ValdedorInstallDir = String.Empty;
        // Nested Combine calls build the plist path under the user's Personal folder, one segment
        // at a time.
        string ValdedorConfigFile = System.IO.Path.Combine( System.IO.Path.Combine( System.IO.Path.Combine( System.IO.Path.Combine(
          Environment.GetFolderPath(Environment.SpecialFolder.Personal),
          "Library"), "Application Support" ), "Valdedor" ), "com.ixsalin.Valdedor.plist" );

        if( System.IO.File.Exists( ValdedorConfigFile ) ) {
          XmlDocument doc = new XmlDocument();
          // With a null resolver, any external DTD referenced by the plist's DOCTYPE is not
          // fetched while loading.
          doc.XmlResolver = null;
          try {
            doc.Load(ValdedorConfigFile);
            // If no plist element exists, the indexer yields null and the next line throws a
            // NullReferenceException, which the catch below turns into a logged message and an
            // empty install directory.
            XmlNode mainnode = doc.GetElementsByTagName("plist")[0];
            if (mainnode.FirstChild.Name == "dict")
            {
              XmlNode inode = mainnode.FirstChild;
              XmlNode srvnode = null;
              // Plist dictionaries hold key elements each followed by a value element; whitespace
              // is not preserved by default, so NextSibling of the matching key is its value node.
              foreach (XmlNode node in inode.ChildNodes)
              {
                if (node.Name == "key" && node.InnerText == "Server")
                {
                  srvnode = node.NextSibling;
                  break;
                }
              }
              if (srvnode != null)
              {
                XmlNode dictnode = null;
                foreach (XmlNode node in srvnode.ChildNodes)
                {
                  // The second level: inside the Server value, find the values key and take its
                  // dictionary.
                  if (node.Name == "key" && node.InnerText == "__ValdedorSettingsRegistryImplMac__values")
                  {
                    dictnode = node.NextSibling;
                    break;
                  }
                }
                if (dictnode != null)
                {
                  XmlNode subnode = null;
                  foreach (XmlNode node in dictnode.ChildNodes)
                  {
                    // The third level: the InstallDirectory key's sibling holds the directory
                    // string.
                    if (node.Name == "key" && node.InnerText == "InstallDirectory")
                    {
                      subnode = node.NextSibling;
                      break;
                    }
                  }
                  if (subnode != null)
                  {
                    // The directory is treated as a bundle root, so the library is looked for
                    // under Contents/MacOS, for example a directory D gives
                    // D/Contents/MacOS/ValdedorSDK.dylib.
                    ValdedorInstallDir = System.IO.Path.Combine(subnode.InnerText, "Contents/MacOS/" + SDKLibraryName);
                  }
                }
              }
            }
          }
          catch (Exception ex) {
            Console.Error.WriteLine("LFailed to read PList XML {0}", ex);
          }
        }

        if (ValdedorInstallDir.Length > 0) {
          pDLL = NativeMethods.dlopen(ValdedorInstallDir,1);
        }
        // Reached when no install directory was found or the full-path dlopen returned zero.
        if (pDLL  == IntPtr.Zero) {
          // fall-back to looking-up in path.. since we don't know where Valdedor installed..
          pDLL = NativeMethods.dlopen(SDKLibraryName, 1);
        }
      }
      else 
      {
        string ValdedorInstallDir = String.Empty;

        // Only the current-user hive is read; if the key or value is absent the directory stays
        // empty.
        RegistryKey OpenedServerKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Valdedor\\Server");
        if (OpenedServerKey != null) {
          object dir = OpenedServerKey.GetValue("InstallDirectory");
          // The value is converted with ToString, so an empty string value also leads to the
          // fallback path.
          if(dir != null) { ValdedorInstallDir = dir.ToString();  }
        }
        if (ValdedorInstallDir.Length > 0) {
          pDLL = NativeMethods.LoadLibrary(ValdedorInstallDir + "\\" + SDKLibraryName );
        }
        // Reached when the registry gave no directory or loading from it failed; the bare name is
        // then searched for using the platform's default library search order.
        if (pDLL == IntPtr.Zero) {
          // fall-back to looking-up in path.. since we don't know where Valdedor installed..
          pDLL = NativeMethods.LoadLibrary(SDKLibraryName);
        }
      }
      // All load attempts failed: the constructor returns before resolving anything, so every
      // delegate field stays null and IsDLLLoaded returns false.
      if (pDLL == IntPtr.Zero)
      {
        Console.Error.WriteLine("ValdedorSDK could not load {0}", SDKLibraryName);
        if(NativeMethods.IsMac() == true) {
          // dlerror describes the last dlopen failure on macOS; the Windows branch logs only the
          // library name.
          IntPtr error = NativeMethods.dlerror();
          if(error != IntPtr.Zero) {
            string errorMsg = Marshal.PtrToStringAnsi(error);
            Console.Error.WriteLine("Load error: {0}", errorMsg);
          }
        }
        return;
      }

      // Reused for every lookup; each if assigns it and tests it in one expression.
      IntPtr pFunction = IntPtr.Zero;

      // Of all the exports, only a missing constructor is logged, with an error code from
      // GetLastError; resolving continues afterwards either way.
      if ((pFunction = NativeMethods.ResolveProc(pDLL, "ValdedorSDK3DImpl_Construct")) != IntPtr.Zero)
      {
        ValdedorSDK3DImpl_Construct = (ValdedorSDK3DImpl_Construct_t)Marshal.GetDelegateForFunctionPointer(pFunction, typeof(ValdedorSDK3DImpl_Construct_t));
      }
      else
      {
        UInt32 ecode = NativeMethods.GetLastError();
        Console.Error.WriteLine("ValdedorSDK could not load the constructor from the DLL. Error: {0}", ecode); 
      }
      // From here on, a missing export is skipped silently and its field stays null.
      if ((pFunction = NativeMethods.ResolveProc(pDLL, "ValdedorSDK3DImpl_Release")) != IntPtr.Zero)
      {
        ValdedorSDK3DImpl_Release = (ValdedorSDK3DImpl_Release_t)Marshal.GetDelegateForFunctionPointer(pFunction, typeof(ValdedorSDK3DImpl_Release_t));
      }

      if ((pFunction = NativeMethods.ResolveProc(pDLL, "ValdedorSDK3DImpl_setExecutionThread")) != IntPtr.Zero)
      {
        ValdedorSDK3DImpl_setExecutionThread = (ValdedorSDK3DImpl_setExecutionThread_t)Marshal.GetDelegateForFunctionPointer(pFunction, typeof(ValdedorSDK3DImpl_setExecutionThread_t));
      }

      if ((pFunction = NativeMethods.ResolveProc(pDLL, "ValdedorSDK3DImpl_setPluginName")) != IntPtr.Zero)
      {
        ValdedorSDK3DImpl_setPluginName = (ValdedorSDK3DImpl_setPluginName_t)Marshal.GetDelegateForFunctionPointer(pFunction, typeof(ValdedorSDK3DImpl_setPluginName_t));
      }

      if ((pFunction = NativeMethods.ResolveProc(pDLL, "ValdedorSDK3DImpl_setWillHandleScreenshots")) != IntPtr.Zero)
      {
        ValdedorSDK3DImpl_setWillHandleScreenshots = (ValdedorSDK3DImpl_setWillHandleScreenshots_t)Marshal.GetDelegateForFunctionPointer(pFunction, typeof(ValdedorSDK3DImpl_setWillHandleScreenshots_t));
      }

      if ((pFunction = NativeMethods.ResolveProc(pDLL, "ValdedorSDK3DImpl_registerMenuJSON")) != IntPtr.Zero)
      {
        ValdedorSDK3DImpl_registerMenuJSON = (ValdedorSDK3DImpl_registerMenuJSON_t)Marshal.GetDelegateForFunctionPointer(pFunction, typeof(ValdedorSDK3DImpl_registerMenuJSON_t));
      }

      if ((pFunction = NativeMethods.ResolveProc(pDLL, "ValdedorSDK3DImpl_deliverScreenshot")) != IntPtr.Zero)
      {
        ValdedorSDK3DImpl_deliverScreenshot = (ValdedorSDK3DImpl_deliverScreenshot_t)Marshal.GetDelegateForFunctionPointer(pFunction, typeof(ValdedorSDK3DImpl_deliverScreenshot_t));
      }

      if ((pFunction = NativeMethods.ResolveProc(pDLL, "ValdedorSDK3DImpl_deliverScreenshot2")) != IntPtr.Zero)
      {
        ValdedorSDK3DImpl_deliverScreenshot2 = (ValdedorSDK3DImpl_deliverScreenshot2_t)Marshal.GetDelegateForFunctionPointer(pFunction, typeof(ValdedorSDK3DImpl_deliverScreenshot2_t));
      }
      
      if ((pFunction = NativeMethods.ResolveProc(pDLL, "ValdedorSDK3DImpl_startPlugin")) != IntPtr.Zero)
      {
        ValdedorSDK3DImpl_startPlugin = (ValdedorSDK3DImpl_startPlugin_t)Marshal.GetDelegateForFunctionPointer(pFunction, typeof(ValdedorSDK3DImpl_startPlugin_t));
      }

      if ((pFunction = NativeMethods.ResolveProc(pDLL, "ValdedorSDK3DImpl_setCBHandle")) != IntPtr.Zero)
      {
        ValdedorSDK3DImpl_setCBHandle = (ValdedorSDK3DImpl_setCBHandle_t)Marshal.GetDelegateForFunctionPointer(pFunction, typeof(ValdedorSDK3DImpl_setCBHandle_t));
      }

      // The callback registration functions, resolved the same way; callers need the handle from
      // Construct before using them.
      if ((pFunction = NativeMethods.ResolveProc(pDLL, "ValdedorSDK3DImpl_registerCB_handlePan")) != IntPtr.Zero)
      {
        ValdedorSDK3DImpl_registerCB_handlePan = (ValdedorSDK3DImpl_registerCB_handlePan_t)Marshal.GetDelegateForFunctionPointer(pFunction, typeof(ValdedorSDK3DImpl_registerCB_handlePan_t));
      }
      if ((pFunction = NativeMethods.ResolveProc(pDLL, "ValdedorSDK3DImpl_registerCB_handleZoom")) != IntPtr.Zero)
      {
        ValdedorSDK3DImpl_registerCB_handleZoom = (ValdedorSDK3DImpl_registerCB_handleZoom_t)Marshal.GetDelegateForFunctionPointer(pFunction, typeof(ValdedorSDK3DImpl_registerCB_handleZoom_t));
      }
      if ((pFunction = NativeMethods.ResolveProc(pDLL, "ValdedorSDK3DImpl_registerCB_handleOrbit")) != IntPtr.Zero)
      {
        ValdedorSDK3DImpl_registerCB_handleOrbit = (ValdedorSDK3DImpl_registerCB_handleOrbit_t)Marshal.GetDelegateForFunctionPointer(pFunction, typeof(ValdedorSDK3DImpl_registerCB_handleOrbit_t));
      }

      if ((pFunction = NativeMethods.ResolveProc(pDLL, "ValdedorSDK3DImpl_registerCB_handleScreenshot")) != IntPtr.Zero)
      {
        ValdedorSDK3DImpl_registerCB_handleScreenshot = (ValdedorSDK3DImpl_registerCB_handleScreenshot_t)Marshal.GetDelegateForFunctionPointer(pFunction, typeof(ValdedorSDK3DImpl_registerCB_handleScreenshot_t));
      }

      if ((pFunction = NativeMethods.ResolveProc(pDLL, "ValdedorSDK3DImpl_registerCB_provideViewportDimentions")) != IntPtr.Zero)
      {
        ValdedorSDK3DImpl_registerCB_provideViewportDimentions = (ValdedorSDK3DImpl_registerCB_provideViewportDimentions_t)Marshal.GetDelegateForFunctionPointer(pFunction, typeof(ValdedorSDK3DImpl_registerCB_provideViewportDimentions_t));
      }

      if ((pFunction = NativeMethods.ResolveProc(pDLL, "ValdedorSDK3DImpl_registerCB_handleMenuOperation")) != IntPtr.Zero)
      {
        ValdedorSDK3DImpl_registerCB_handleMenuOperation = (ValdedorSDK3DImpl_registerCB_handleMenuOperation_t)Marshal.GetDelegateForFunctionPointer(pFunction, typeof(ValdedorSDK3DImpl_registerCB_handleMenuOperation_t));
      }

      if ((pFunction = NativeMethods.ResolveProc(pDLL, "ValdedorSDK3DImpl_registerCB_handleViewportSwitch")) != IntPtr.Zero)
      {
        ValdedorSDK3DImpl_registerCB_handleViewportSwitch = (ValdedorSDK3DImpl_registerCB_handleViewportSwitch_t)Marshal.GetDelegateForFunctionPointer(pFunction, typeof(ValdedorSDK3DImpl_registerCB_handleViewportSwitch_t));
      }
      
      if( (pFunction = NativeMethods.ResolveProc(pDLL, "ValdedorSDK3DImpl_registerCB_handleActionItem")) != IntPtr.Zero ) {
        ValdedorSDK3DImpl_registerCB_handleActionItem = (ValdedorSDK3DImpl_registerCB_handleActionItem_t)Marshal.GetDelegateForFunctionPointer(pFunction, typeof(ValdedorSDK3DImpl_registerCB_handleActionItem_t));
      }

      if( (pFunction = NativeMethods.ResolveProc(pDLL, "ValdedorSDK3DImpl_deliverDefaultActionItemSet")) != IntPtr.Zero ) {
        ValdedorSDK3DImpl_deliverDefaultActionItemSet = (ValdedorSDK3DImpl_deliverDefaultActionItemSet_t)Marshal.GetDelegateForFunctionPointer(pFunction, typeof(ValdedorSDK3DImpl_deliverDefaultActionItemSet_t));
      }

      if ((pFunction = NativeMethods.ResolveProc(pDLL, "ValdedorSDK3DImpl_deliverActionItem")) != IntPtr.Zero)
      {
        ValdedorSDK3DImpl_deliverActionItem = (ValdedorSDK3DImpl_deliverActionItem_t)Marshal.GetDelegateForFunctionPointer(pFunction, typeof(ValdedorSDK3DImpl_deliverActionItem_t));
      }
    }

    /// <summary>
    /// True only when the library is loaded and Construct was resolved; any other export may still
    /// be null, so this does not guarantee that every field is usable.
    /// </summary>
    public bool IsDLLLoaded()
    {
      return (pDLL != IntPtr.Zero) && (ValdedorSDK3DImpl_Construct != null);
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The library is unloaded only when disposing is true; the finalizer path passes false and so
    /// leaves it loaded.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (disposing && pDLL != IntPtr.Zero)
      {
        // The handle is copied and the field zeroed before unloading, so a second Dispose call
        // finds zero and does not unload the same module twice.
        IntPtr localDLLCopy = pDLL;

        pDLL = IntPtr.Zero;

        // The unload call matches the loader used in the constructor: dlclose after dlopen on
        // macOS, FreeLibrary after LoadLibrary elsewhere.
        if(NativeMethods.IsMac() == true) {
          NativeMethods.dlclose(localDLLCopy);
        }
        else {
          // The delegate fields are not cleared, so they must not be invoked after this point
          // because their code may no longer be mapped.
          NativeMethods.FreeLibrary(localDLLCopy);
        }
      }
    }

    /// <summary>
    /// Runs only if Dispose was not called; Dispose(false) skips the unload, so the module remains
    /// loaded for the life of the process.
    /// </summary>
    ~ValdedorSDKPlugin3DDLL()
    {
      Dispose(false);
    }
  }
}

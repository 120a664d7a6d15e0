/*
 * Wraps a native 3D plugin library so a managed host can drive it and receive its requests. The
 * constructor loads the library through the broker object, builds one native core object and
 * registers managed callbacks for pan, zoom, orbit, screenshots, viewport size, menu commands,
 * viewport switches and action items. Each callback lands on a virtual method that a subclass
 * overrides and that returns false by default. Outgoing calls turn strings into UTF-8 buffers that
 * live only during the call. Dispose releases the core object and then the broker, after which the
 * native handle is zero.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;
using System.Text;

namespace IxsaLin.ValdedorSDK
{
    /*
     * Externally visible counterpart class of the native library.
     */
    public class ValdedorSDKPlugin3DExtern : IDisposable
    {
        /*
         * Viewport view states.
         */
        public enum ViewportViewType : uint
        {
            /// <summary>
            /// Values run 0 to 7 in declaration order, so ViewportZoomExtents is 7; the native side
            /// passes the number and the cast into this enum depends on that order.
            /// </summary>
            ViewportViewPerspective = 0,
            ViewportViewTop,
            ViewportViewRight,
            ViewportViewBottom,
            ViewportViewLeft,
            ViewportViewFront,
            ViewportViewBack,
            ViewportZoomExtents
        }
        /* 
         * Dynamic Link Libary. All calls are brokered through here:
         */
        private ValdedorSDKPlugin3DDLL dll;
        /*
         * Construction and destruction.
         */
        public ValdedorSDKPlugin3DExtern()
        {
            // The broker is always created, but the native core object is built only if the
            // library actually loaded; otherwise the native handle stays zero.
            dll = new ValdedorSDKPlugin3DDLL();
            if (dll.IsDLLLoaded()) ValdedorSDKConstruct();
        }
        /// <summary>
        /// Standard dispose pattern: the explicit call releases native resources and suppresses the
        /// finalizer so they are not touched a second time.
        /// </summary>
        public void Dispose() 
        {
                Dispose(true);
                GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing) 
        {
            // Release runs only on the explicit Dispose path; the finalizer passes false and
            // leaves both the core object and the broker as they are.
            if (disposing)
            {
                ValdedorSDKRelease();
            }
        }
        ~ValdedorSDKPlugin3DExtern()
        {
            Dispose(false);
        }
        /*
         * Registered callback methods - see virtual methods for implementation.
         */
        private ValdedorSDKPlugin3DDLL.ValdedorSDK3DImpl_handlePan_t _cb_HandlePan;
        /// <summary>
        /// Each delegate is kept in a field because native code holds only a function pointer to
        /// it; a field keeps the delegate reachable for the life of this object, while a collected
        /// delegate would leave the native side calling freed memory.
        /// </summary>
        private ValdedorSDKPlugin3DDLL.ValdedorSDK3DImpl_handleZoom_t _cb_HandleZoom;
        private ValdedorSDKPlugin3DDLL.ValdedorSDK3DImpl_handleOrbit_t _cb_HandleOrbit;
        private ValdedorSDKPlugin3DDLL.ValdedorSDK3DImpl_handleScreenshot_t _cb_handleScreenshot;
        private ValdedorSDKPlugin3DDLL.ValdedorSDK3DImpl_provideViewportDimentions_t _cb_provideViewportDimentions;
        private ValdedorSDKPlugin3DDLL.ValdedorSDK3DImpl_handleMenuOperation_t _cb_handleMenuOperation;
        private ValdedorSDKPlugin3DDLL.ValdedorSDK3DImpl_handleViewportSwitch_t _cb_HandleViewportSwitch;
        private ValdedorSDKPlugin3DDLL.ValdedorSDK3DImpl_handleActionItem_t _cb_handleActionItem;

        /// <summary>
        /// Native core object handle; zero means not constructed or already released, and
        /// ValdedorSDKRelease uses that to act only once.
        /// </summary>
        private IntPtr _impl = IntPtr.Zero;
        /*
         * Constructs an instance of the ValdedorSDK 3D core object.
         */
        private void ValdedorSDKConstruct()
        {
            /*
             * Abort if the library was not loaded.
             */
            if (!dll.IsDLLLoaded()) return;
            // If the library loaded but lacks a Construct export, construction stops here and no
            // callbacks are registered.
            if (dll.ValdedorSDK3DImpl_Construct == null) return;
            _impl = dll.ValdedorSDK3DImpl_Construct();
            if (_impl != IntPtr.Zero)
            {
                /*
                 * Set our callback handle:
                 */
                IntPtr theHandle = new IntPtr(1);
                // The native object is given this handle value before any callback is registered;
                // it is the value later passed back as the handle argument of every callback.
                dll.ValdedorSDK3DImpl_setCBHandle(_impl, theHandle);
                /*
                 * Register native callbacks for pan, zoom, orbit, screenshot and viewport dimensions:
                 */
                _cb_HandlePan = new ValdedorSDKPlugin3DDLL.ValdedorSDK3DImpl_handlePan_t(HandlePan);
                // Registration pairs each field assignment with its native call, so the stored
                // delegate and the pointer the library holds are the same instance.
                dll.ValdedorSDK3DImpl_registerCB_handlePan(_impl, _cb_HandlePan);
                _cb_HandleZoom = new ValdedorSDKPlugin3DDLL.ValdedorSDK3DImpl_handleZoom_t(HandleZoom);
                dll.ValdedorSDK3DImpl_registerCB_handleZoom(_impl, _cb_HandleZoom);
                _cb_HandleOrbit = new ValdedorSDKPlugin3DDLL.ValdedorSDK3DImpl_handleOrbit_t(HandleOrbit);
                dll.ValdedorSDK3DImpl_registerCB_handleOrbit(_impl, _cb_HandleOrbit);
                _cb_handleScreenshot = new ValdedorSDKPlugin3DDLL.ValdedorSDK3DImpl_handleScreenshot_t(HandleScreenshot);
                dll.ValdedorSDK3DImpl_registerCB_handleScreenshot(_impl, _cb_handleScreenshot);
                _cb_provideViewportDimentions = new ValdedorSDKPlugin3DDLL.ValdedorSDK3DImpl_provideViewportDimentions_t(ProvideViewportDimentions);
                // Viewport dimensions are asked for through ref parameters, which the override
                // fills in and then signals with its return value.
                dll.ValdedorSDK3DImpl_registerCB_provideViewportDimentions(_impl, _cb_provideViewportDimentions);

                /*
                 * Register native callbacks for menu operations, viewport switching, action items
                 */
                _cb_handleMenuOperation = new ValdedorSDKPlugin3DDLL.ValdedorSDK3DImpl_handleMenuOperation_t(HandleMenuOperationCB);
                dll.ValdedorSDK3DImpl_registerCB_handleMenuOperation(_impl, _cb_handleMenuOperation);

                _cb_HandleViewportSwitch = new ValdedorSDKPlugin3DDLL.ValdedorSDK3DImpl_handleViewportSwitch_t(HandleViewportSwitch);
                dll.ValdedorSDK3DImpl_registerCB_handleViewportSwitch(_impl, _cb_HandleViewportSwitch);

                _cb_handleActionItem = new ValdedorSDKPlugin3DDLL.ValdedorSDK3DImpl_handleActionItem_t(HandleActionItemCB);
                dll.ValdedorSDK3DImpl_registerCB_handleActionItem(_impl, _cb_handleActionItem);
            }
        }
        /*
         * Destructs native 3D core object.
         */
        private void ValdedorSDKRelease()
        {
            if (_impl != IntPtr.Zero)
            {
                // The handle is copied and the field cleared before the native release, so a
                // repeated Dispose finds zero and skips both the release and the broker's
                // disposal.
                IntPtr theImpl = _impl;
                _impl = IntPtr.Zero;
                dll.ValdedorSDK3DImpl_Release(theImpl);
                // The broker is disposed only when a core object existed; if construction never
                // produced a handle, the broker is left undisposed here.
                dll.Dispose();
            }
        }
        /*
         * Sets the execution thread responsible for handling ValdedorSDK calls (typically, the host thread).
         */
        public void SetExecutionThread(Thread exectionThread)
        {
            if (!dll.IsDLLLoaded()) return;
            if (dll.ValdedorSDK3DImpl_setExecutionThread == null) return;
            // The value passed to the library is the thread's ManagedThreadId cast to a 32-bit
            // unsigned integer.
            UInt32 threadId = (UInt32)exectionThread.ManagedThreadId;
            dll.ValdedorSDK3DImpl_setExecutionThread(_impl, threadId);
        }
        /*
         * Sets the plugin name as it will appear in Valdedor.
         */
        public void SetPluginName(string name)
        {
            if (!dll.IsDLLLoaded()) return;
            if (dll.ValdedorSDK3DImpl_setPluginName == null) return;
            Encoding utf8 = Encoding.UTF8;
            // Strings cross the boundary as UTF-8 bytes plus an explicit byte count, with no
            // terminating zero; the count is bytes, not characters, so "é" gives 2. A null name
            // makes GetBytes throw before any memory is allocated.
            Byte[] byteData = utf8.GetBytes(name);
            IntPtr ptrData = Marshal.AllocHGlobal(byteData.Length);
            Marshal.Copy(byteData, 0, ptrData, byteData.Length);
            UIntPtr size = new UIntPtr((UInt32)byteData.Length);
            dll.ValdedorSDK3DImpl_setPluginName(_impl, ptrData, size);
            // The unmanaged buffer is freed as soon as the call returns, so it is valid only for
            // the length of that call. If the native call throws, this line is not reached.
            Marshal.FreeHGlobal(ptrData);
        }
        /*
         * Enables screenshot delivery from Valdedor.
         */
        public void SetWillHandleScreenshots()
        {
            if (!dll.IsDLLLoaded()) return;
            if (dll.ValdedorSDK3DImpl_setWillHandleScreenshots == null) return;
            // Calls the native object to turn on screenshot delivery; this wrapper adds no state
            // of its own for it.
            dll.ValdedorSDK3DImpl_setWillHandleScreenshots(_impl);
        }
        /*
         * Registers the host's menus with Valdedor.
         */
        public void RegisterMenuJSON(string jsonData)
        {
            if (!dll.IsDLLLoaded()) return;
            if (dll.ValdedorSDK3DImpl_registerMenuJSON == null) return;
            Encoding utf8 = Encoding.UTF8;
            // Same marshalling as SetPluginName: the JSON text is passed as UTF-8 bytes with its
            // byte length, and the buffer is freed right after the call.
            Byte[] byteData = utf8.GetBytes(jsonData);
            IntPtr ptrData = Marshal.AllocHGlobal(byteData.Length);
            Marshal.Copy(byteData, 0, ptrData, byteData.Length);
            UIntPtr size = new UIntPtr((UInt32)byteData.Length);
            dll.ValdedorSDK3DImpl_registerMenuJSON(_impl, ptrData, size);
            Marshal.FreeHGlobal(ptrData);
        }
        /*
         * Starts the plugin.
         */
        public bool StartPlugin()
        {
            if (!dll.IsDLLLoaded()) return false;
            if (dll.ValdedorSDK3DImpl_startPlugin == null) return false;
            // Returns the native result directly; false is also returned when the library or its
            // startPlugin export is missing.
            return dll.ValdedorSDK3DImpl_startPlugin(_impl);
        }
        /*
         * Delivers the screenshot file to the specified request handle.
         */
        public bool DeliverScreenshot(IntPtr request, string filename, bool compressable)
        {
            // Forwards with x, y, width and height all zero, so both overloads share one
            // marshalling path.
            return DeliverScreenshot2(request, filename, compressable, 0, 0, 0, 0);
        }
        public bool DeliverScreenshot2(IntPtr request, string filename, bool compressable, UInt32 x, UInt32 y, UInt32 width, UInt32 height)
        {
            // Availability is checked against the deliverScreenshot export, while the call below
            // goes to deliverScreenshot2.
            if (!dll.IsDLLLoaded()) return false;
            if (dll.ValdedorSDK3DImpl_deliverScreenshot == null) return false;

            Encoding utf8 = Encoding.UTF8;
            Byte[] byteData = utf8.GetBytes(filename);

            bool retval = false;

            IntPtr ptrData = Marshal.AllocHGlobal(byteData.Length);
            Marshal.Copy(byteData, 0, ptrData, byteData.Length);
            UIntPtr size = new UIntPtr((UInt32)byteData.Length);
            // The request handle is passed back unchanged; it is expected to be the request value
            // that HandleScreenshot received.
            retval = dll.ValdedorSDK3DImpl_deliverScreenshot2(_impl, request, ptrData, size, compressable, x, y, width, height);

            /*
             * Release marshalled data.
             */
            Marshal.FreeHGlobal(ptrData);
            return retval;
        }
        /*
         * VIRTUAL METHODS
         * Override these methods to do actual work.
         *
         *     TRUE: The requested task was performed, FALSE: The task could not be performed.
         */
        public virtual bool HandlePan(IntPtr handle, float dx, float dy)
        {
            // Default overrides return false, which tells the native side the task was not
            // performed.
            return false;
        }
        public virtual bool HandleZoom(IntPtr handle, float zoom_scale)
        {
            return false;
        }
        public virtual bool HandleOrbit(IntPtr handle, float azimuthRadians, float elevationRadians)
        {
            return false;
        }
        /// <summary>
        /// The request handle identifies the pending screenshot, and the override answers it by
        /// calling DeliverScreenshot or DeliverScreenshot2.
        /// </summary>
        public virtual bool HandleScreenshot(IntPtr handle, IntPtr request, UInt32 width, UInt32 height, UInt32 quality)
        {
            return false;
        }
        public virtual bool ProvideViewportDimentions(IntPtr handle, ref UInt32 topLeftX, ref UInt32 topLeftY, ref UInt32 width, ref UInt32 height)
        {
            return false;
        }
        public virtual bool HandleMenuOperation(UInt32 opcode, String command, String label)
        {
            return false;
        }
        /// <summary>
        /// Adapter that turns the native arguments into strings. A null pointer yields an empty
        /// string, and its size is not read.
        /// </summary>
        private bool HandleMenuOperationCB(IntPtr handle, UInt32 opcode, IntPtr command, UIntPtr command_size, IntPtr label, UIntPtr label_size)
        {
            String theCommand = String.Empty;
            String theLabel = String.Empty;
            Encoding utf8 = Encoding.UTF8;
            if (command != IntPtr.Zero)
            {
                // The native size is a byte count narrowed to int. A command_size of 5 copies
                // exactly 5 bytes and decodes them as UTF-8, whether or not a zero byte follows.
                int cmdSize = (int)command_size.ToUInt64();
                byte[] commandBytes = new byte[cmdSize];
                Marshal.Copy(command, commandBytes, 0, cmdSize);
                theCommand = utf8.GetString(commandBytes);
            }
            if(label != IntPtr.Zero)
            {
                int labelSize = (int)label_size.ToUInt64();
                byte[] labelBytes = new byte[labelSize];
                Marshal.Copy(label, labelBytes, 0, labelSize);
                theLabel = utf8.GetString(labelBytes);
            }
            // The native handle is dropped here; the public override sees only the opcode and the
            // decoded strings.
            return HandleMenuOperation(opcode, theCommand, theLabel);
        }
        public virtual bool HandleViewportSwitch(IntPtr handle, ViewportViewType viewType, bool zoomExtents)
        {
            return false;
        }
        /// <summary>
        /// Same decoding as the menu adapter, for the domain and action code; either pointer may be
        /// null and then gives an empty string.
        /// </summary>
        private bool HandleActionItemCB(IntPtr handle, IntPtr domain, UIntPtr domain_size, IntPtr actionItem, UIntPtr actionItem_size)
        {
            String theDomain = String.Empty;
            String theActionItem = String.Empty;
            Encoding utf8 = Encoding.UTF8;
            if (domain != IntPtr.Zero)
            {
                int domainSize = (int)domain_size.ToUInt64();
                byte[] domainBytes = new byte[domainSize];
                Marshal.Copy(domain, domainBytes, 0, domainSize);
                theDomain = utf8.GetString(domainBytes);
            }
            if (actionItem != IntPtr.Zero)
            {
                int actionItemSize = (int)actionItem_size.ToUInt64();
                byte[] actionItemBytes = new byte[actionItemSize];
                Marshal.Copy(actionItem, actionItemBytes, 0, actionItemSize);
                theActionItem = utf8.GetString(actionItemBytes);
            }
            // The result of the override is returned to the native caller as the handled flag.
            return HandleActionItem(theDomain, theActionItem);

        }
        public virtual bool HandleActionItem(String domain, String actionCode)
        {
            return false;
        }
        /// <summary>
        /// Marshals four strings into four separate UTF-8 buffers. The default empty domain gives a
        /// zero-length buffer with size 0.
        /// </summary>
        public bool DeliverDefaultActionItemSet(String title, String description, String actionItemsJSON, String domain = "")
        {
            if (!dll.IsDLLLoaded()) return false;
            if (dll.ValdedorSDK3DImpl_deliverDefaultActionItemSet == null) return false;
            Encoding utf8 = Encoding.UTF8;
            bool retVal = false;

            // Each string gets its own allocation and byte count, passed in pairs to the native
            // call in title, description, JSON, domain order.
            Byte[] titleData = utf8.GetBytes(title);
            IntPtr titlePtr = Marshal.AllocHGlobal(titleData.Length);
            Marshal.Copy(titleData, 0, titlePtr, titleData.Length);
            UIntPtr titleSize = new UIntPtr((UInt32)titleData.Length);
            
            Byte[] descriptionData = utf8.GetBytes(description);
            IntPtr descriptionPtr = Marshal.AllocHGlobal(descriptionData.Length);
            Marshal.Copy(descriptionData, 0, descriptionPtr, descriptionData.Length);
            UIntPtr descriptionSize = new UIntPtr((UInt32)descriptionData.Length);

            Byte[] actionItemsJSONData = utf8.GetBytes(actionItemsJSON);
            IntPtr actionItemsJSONPtr = Marshal.AllocHGlobal(actionItemsJSONData.Length);
            Marshal.Copy(actionItemsJSONData, 0, actionItemsJSONPtr, actionItemsJSONData.Length);
            UIntPtr actionItemsJSONSize = new UIntPtr((UInt32)actionItemsJSONData.Length);

            Byte[] domainData = utf8.GetBytes(domain);
            IntPtr domainPtr= Marshal.AllocHGlobal(domainData.Length);
            Marshal.Copy(domainData, 0, domainPtr, domainData.Length);
            UIntPtr domainSize = new UIntPtr((UInt32)domainData.Length);

            // All four buffers stay allocated until this call returns and are freed together
            // afterwards.
            retVal = dll.ValdedorSDK3DImpl_deliverDefaultActionItemSet(_impl, titlePtr, titleSize, descriptionPtr, descriptionSize, actionItemsJSONPtr, 
                actionItemsJSONSize, domainPtr, domainSize);

            Marshal.FreeHGlobal(titlePtr);
            Marshal.FreeHGlobal(descriptionPtr);
            Marshal.FreeHGlobal(actionItemsJSONPtr);
            Marshal.FreeHGlobal(domainPtr);

            return retVal;

        }
        /// <summary>
        /// Follows the same marshalling as DeliverDefaultActionItemSet, but for a single action
        /// code, plus the defaultItem flag passed as is.
        /// </summary>
        public bool DeliverActionItem(String title, String description, String actionCode, String domain = "", bool defaultItem = false)
        {
            if (!dll.IsDLLLoaded()) return false;
            if (dll.ValdedorSDK3DImpl_deliverActionItem == null) return false;
            
            Encoding utf8 = Encoding.UTF8;
            bool retVal = false;

            Byte[] titleData = utf8.GetBytes(title);
            IntPtr titlePtr = Marshal.AllocHGlobal(titleData.Length);
            Marshal.Copy(titleData, 0, titlePtr, titleData.Length);
            UIntPtr titleSize = new UIntPtr((UInt32)titleData.Length);

            Byte[] descriptionData = utf8.GetBytes(description);
            IntPtr descriptionPtr = Marshal.AllocHGlobal(descriptionData.Length);
            Marshal.Copy(descriptionData, 0, descriptionPtr, descriptionData.Length);
            UIntPtr descriptionSize = new UIntPtr((UInt32)descriptionData.Length);

            Byte[] actionCodeData = utf8.GetBytes(actionCode);
            IntPtr actionCodePtr = Marshal.AllocHGlobal(actionCodeData.Length);
            Marshal.Copy(actionCodeData, 0, actionCodePtr, actionCodeData.Length);
            UIntPtr actionCodeSize = new UIntPtr((UInt32)actionCodeData.Length);

            Byte[] domainData = utf8.GetBytes(domain);
            IntPtr domainPtr = Marshal.AllocHGlobal(domainData.Length);
            Marshal.Copy(domainData, 0, domainPtr, domainData.Length);
            UIntPtr domainSize = new UIntPtr((UInt32)domainData.Length);

            // The argument order must match the native signature: handle, then pointer and size
            // pairs for title, description, action code and domain, then the flag.
            retVal = dll.ValdedorSDK3DImpl_deliverActionItem(_impl,titlePtr, titleSize, descriptionPtr, descriptionSize, actionCodePtr, actionCodeSize, domainPtr, domainSize, defaultItem);

            // Freed only after the native call returns, since each pointer is valid only while its
            // HGlobal block is allocated.
            Marshal.FreeHGlobal(titlePtr);
            Marshal.FreeHGlobal(descriptionPtr);
            Marshal.FreeHGlobal(actionCodePtr);
            Marshal.FreeHGlobal(domainPtr);
            return retVal;
        }
    }
}

/*
 * Connects Rhino to an external controller through the ValdedorSDK base class. At construction it
 * registers a menu decoded from an embedded UTF-8 JSON resource, a default action set and a list
 * of default action items, then listens for Rhino's command-end event so each finished command is
 * reported back as a new action item. Incoming requests arrive through the overridden Handle
 * methods, which turn pan, zoom, orbit and view-switch input into changes on the active viewport
 * of the active document, capture screenshots, report the viewport's screen rectangle, and run
 * menu or action commands as Rhino scripts. lastCommandName is the only state carried from one
 * call to the next.
 */
using System;
using System.IO;
using System.Collections.Generic;
using IxsaLin.ValdedorSDK;

using Rhino.Geometry;
using Rhino.Display;
using Rhino.Commands;
using Rhino.DocObjects;


namespace IxsaLin
{
    /// <summary>
    /// The handlers ignore the incoming handle and act on the active viewport of the active
    /// document; pan, zoom, orbit and view switch return true without any change when that viewport
    /// is null.
    /// </summary>
    internal class SollaVo : ValdedorSDKPlugin3D
    {
        /// <summary>
        /// Display string of the last reported command, stored before alias trimming;
        /// PostCommandExec skips a command whose title equals it, so the same command run twice in
        /// a row is reported once.
        /// </summary>
        private string lastCommandName = String.Empty;
        /// <summary>
        /// Serves both as the plugin name and as the only domain that HandleActionItem executes.
        /// </summary>
        private string pluginDomain = "rhino5";
        private string systemDomain = "system";

        /// <summary>
        /// One entry of an action list: a caption, a description, the code sent back when chosen,
        /// the domain it belongs to and whether it is a default entry.
        /// </summary>
        public struct LocalActionItem
        {
            public string title;
            public string description;
            public string actionCode;
            public string domain;
            public bool isDefault;

            public LocalActionItem(string i_title,
            string i_description,
            string i_actionCode,
            string i_domain,
            bool i_isDefault)
            {
                title = i_title;
                description = i_description;
                actionCode = i_actionCode;
                domain = i_domain;
                isDefault = i_isDefault;
            }
        }

        /// <summary>
        /// Registration runs in this order: name, screenshot support, menu JSON, the default action
        /// set, the individual default items, then the command-end subscription, so PostCommandExec
        /// only starts reporting after the defaults have been sent.
        /// </summary>
        public SollaVo()
        {
            SetPluginName(pluginDomain);
            SetWillHandleScreenshots();
            byte[] menuData = Properties.Resources.rhino_menu;
            String resultString = System.Text.Encoding.UTF8.GetString(menuData);
            RegisterMenuJSON(resultString);
            DeliverDefaultActionItemSet("Rhino 5 Basic", "Default Rhino 5 menu", CreateDefaultMenuString(), pluginDomain);
            SendDefaultItemList();
            Command.EndCommand += new EventHandler<Rhino.Commands.CommandEventArgs>(PostCommandExec);
        }

        /// <summary>
        /// Removes the handler added in the constructor; a new delegate to the same method on the
        /// same instance compares equal to the subscribed one, so the removal matches it.
        /// </summary>
        ~SollaVo()
        {
            Command.EndCommand -= new EventHandler<Rhino.Commands.CommandEventArgs>(PostCommandExec);
        }

        /// <summary>
        /// Builds a JSON array by hand from eight entries in list order; isDefault is not written.
        /// The first object comes out as
        /// {"title":"Redo","description":"","actionCode":"REDO","domain":"rhino5"}. Values are
        /// inserted without escaping, so each must be free of quotes and backslashes.
        /// </summary>
        public String CreateDefaultMenuString()
        {
            List<LocalActionItem> defaultItemList = new List<LocalActionItem>();

            defaultItemList.Add(new LocalActionItem("Redo", string.Empty, "REDO", pluginDomain, false));
            // System-domain entries carry colon-separated codes and are not executed by
            // HandleActionItem, which runs only the plugin domain.
            defaultItemList.Add(new LocalActionItem("Control", string.Empty, "9:0:control", systemDomain, false));
            defaultItemList.Add(new LocalActionItem("Space", string.Empty, "7:32:space", systemDomain, false));
            defaultItemList.Add(new LocalActionItem("Shift", string.Empty, "9:0:shift", systemDomain, false));
            defaultItemList.Add(new LocalActionItem("Undo", string.Empty, "UNDO", pluginDomain, false));
            defaultItemList.Add(new LocalActionItem("Delete", string.Empty, "DELETE", pluginDomain, false));
            defaultItemList.Add(new LocalActionItem("Ctrl+Alt", string.Empty, "9:0:ctrlal", systemDomain, false));
            defaultItemList.Add(new LocalActionItem("Escape", string.Empty, "7:27:escape", systemDomain, false));

            string jsonString = String.Empty;
            for (int i = 0; i < defaultItemList.Count; i++)
            {
                jsonString += "{\"title\":\"" + defaultItemList[i].title + "\",\"description\":\"" + defaultItemList[i].description + "\",\"actionCode\":\"" + defaultItemList[i].actionCode + "\",\"domain\":\"" + defaultItemList[i].domain + "\"}";
                // A comma goes only between objects, never after the last; with no entries the
                // result would be [].
                if (i != (defaultItemList.Count - 1))
                {
                    jsonString += ",";
                }
            }
            jsonString = "[" + jsonString + "]";
            return jsonString;
        }

        /// <summary>
        /// Sends sixteen command entries, all marked default and in the plugin domain, with one
        /// DeliverActionItem call each; their codes are plain command names that HandleActionItem
        /// passes straight to RunScript.
        /// </summary>
        public void SendDefaultItemList()
        {
            List<LocalActionItem> defaultItemList = new List<LocalActionItem>();

            defaultItemList.Add(new LocalActionItem("Circle", string.Empty, "CIRCLE", pluginDomain, true));
            defaultItemList.Add(new LocalActionItem("Polyline", string.Empty, "POLYLINE", pluginDomain, true));
            defaultItemList.Add(new LocalActionItem("Curve", string.Empty, "CURVE", pluginDomain, true));
            defaultItemList.Add(new LocalActionItem("Rectangle", string.Empty, "RECTANGLE", pluginDomain, true));
            defaultItemList.Add(new LocalActionItem("Scale", string.Empty, "SCALE", pluginDomain, true));
            defaultItemList.Add(new LocalActionItem("Copy", string.Empty, "COPY", pluginDomain, true));
            defaultItemList.Add(new LocalActionItem("Move", string.Empty, "MOVE", pluginDomain, true));
            defaultItemList.Add(new LocalActionItem("Rotate", string.Empty, "ROTATE", pluginDomain, true));
            defaultItemList.Add(new LocalActionItem("Explode", string.Empty, "EXPLODE", pluginDomain, true));
            defaultItemList.Add(new LocalActionItem("Redo", string.Empty, "REDO", pluginDomain, true));
            defaultItemList.Add(new LocalActionItem("Delete", string.Empty, "DELETE", pluginDomain, true));
            defaultItemList.Add(new LocalActionItem("Undo", string.Empty, "UNDO", pluginDomain, true));
            defaultItemList.Add(new LocalActionItem("Box", string.Empty, "BOX", pluginDomain, true));
            defaultItemList.Add(new LocalActionItem("PlanarSrf", string.Empty, "PLANARSRF", pluginDomain, true));
            defaultItemList.Add(new LocalActionItem("ExtrudeSrf", string.Empty, "EXTRUDESRF", pluginDomain, true));
            defaultItemList.Add(new LocalActionItem("Plane", string.Empty, "PLANE", pluginDomain, true));

            for (int i = 0; i < defaultItemList.Count; i++)
            {
              DeliverActionItem(defaultItemList[i].title, defaultItemList[i].description, defaultItemList[i].actionCode, defaultItemList[i].domain, defaultItemList[i].isDefault);
            }
        }

        /// <summary>
        /// Runs after each Rhino command ends and reports the newest entry of the recent-command
        /// list rather than anything in args, as a non-default item with an empty description and
        /// domain.
        /// </summary>
        public void PostCommandExec(object sender, CommandEventArgs args)
        {
            // An empty history gives -1 here, which ends the method before any indexing.
            int mostRecentCommandIndex = Command.GetMostRecentCommands().Length - 1;
            if (mostRecentCommandIndex < 0)
            {
                return;// No recent commands, so skip this command
            }

            String title = Command.GetMostRecentCommands()[mostRecentCommandIndex].DisplayString;
            String actionCode = Command.GetMostRecentCommands()[mostRecentCommandIndex].Macro;

            // Cancel if the user has repeated a command using Ctrl+Space
            if (title == lastCommandName)
            {
                return;
            }
            // Stored before the alias is trimmed, so Rectangle:3Point and Rectangle:Center count
            // as different titles for the repeat check.
            lastCommandName = title;

            // Trim alias from title
            int idx = title.IndexOf(':'); //trim Rectangle:3Point to Rectangle
            if (idx > -1)
            {
                // Remove(idx) keeps everything before the first colon: Rectangle:3Point becomes
                // Rectangle.
                title = title.Remove(idx);
            }

            // Convert Action Code from Macro
            if (actionCode.StartsWith("! _"))
            {
                // This check stands apart from the chain below, so after ! _ is removed the rest
                // is still tested. Example: ! _Rectangle becomes Rectangle here, matches none of
                // the later prefixes, and ends as RECTANGLE.
                actionCode = actionCode.Remove(0, 3);//trim "! _"
            }
            // At most one of these three prefixes is removed: '_Zoom becomes Zoom, _Move becomes
            // Move, !Explode becomes Explode.
            if (actionCode.StartsWith("'_"))
            {
                actionCode = actionCode.Remove(0, 2);//trim "'_"
            }
            else if (actionCode.StartsWith("_"))
            {
                actionCode = actionCode.Remove(0, 1);//trim "_"
            }
            else if (actionCode.StartsWith("!")) // "!" doesn't have a leading underscore for some actions
            {
                actionCode = actionCode.Remove(0, 1);//trim "!"
            }
            // Upper case matches the codes in SendDefaultItemList, so a reported Move gives MOVE
            // just like the default item.
            actionCode = actionCode.ToUpper();

            // The domain is passed empty; HandleActionItem runs only items whose domain equals
            // rhino5.
            DeliverActionItem(title, "", actionCode, "", false);
        }

        public override bool HandlePan(IntPtr handle, float dx, float dy)
        {
            RhinoViewport viewportFromHandle = Rhino.RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport;
            if(viewportFromHandle == null)
            {
                return true;
            }

            float panScale = 100.0f;

            // Each delta is divided by 10 and then by panScale, a thousandfold reduction: dx = 50
            // dollies the camera sideways by 0.05. The sign of dy is flipped before the vertical
            // dolly.
            viewportFromHandle.KeyboardDolly(true, dx / 10 / panScale);
            viewportFromHandle.KeyboardDolly(false, -1 * dy / 10 / panScale);

            // Viewport changes show only once the parent view is redrawn.
            viewportFromHandle.ParentView.Redraw();

            return true;
        }

        public override bool HandleZoom(IntPtr handle, float zoom_scale_input)
        {
            // Get the viewport
            RhinoViewport viewportFromHandle = Rhino.RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport;
            if (viewportFromHandle == null)
            {
                return true;
            }

            // Calculate the amount the camera location needs to be altered
            // to scale in response to Handle3D.
            double zoom_scale = zoom_scale_input;
            // The sign of the input is dropped and it is read relative to 10,000,000: 10,500,000
            // gives 0.05, 9,000,000 gives -0.1, and 0 gives -1.
            zoom_scale = (Math.Abs(zoom_scale) / 10000000) - 1;
            // The step is clamped to ±0.1 with its sign kept: 12,000,000 gives 0.2, which becomes
            // 0.1, and -1 becomes -0.1.
            if (Math.Abs(zoom_scale) > 0.1)
            {
                zoom_scale = 0.1 * zoom_scale / Math.Abs(zoom_scale);
            }

            if (viewportFromHandle.IsParallelProjection)
            {
                // in parallel projection, zoom by adjust the camera focal dimensions
                if (zoom_scale < 0)
                {
                    // For a non-zero step the factor is 1 + 5 × step, which after the clamp lies
                    // between 0.5 and 1.5, so the inversion below never divides by zero; 0.05
                    // gives 1.25.
                    zoom_scale = 1 + zoom_scale * 5;
                }
                else if (zoom_scale > 0)
                {
                    zoom_scale = 1 + zoom_scale * 5;
                }
                else
                {
                    zoom_scale = 1;
                }
                // Inverting turns 1.25 into 0.8 and 0.5 into 2.
                zoom_scale = 1 / zoom_scale;
                // Get some magnification data
                ViewportInfo info = new ViewportInfo(viewportFromHandle);
                System.Drawing.Rectangle rect = info.GetScreenPort();
                System.Drawing.Point center = new System.Drawing.Point(rect.Width / 2, rect.Height / 2);
                // The target keeps the centre's x and has its y scaled: with a 600-pixel-high port
                // the centre is at y 300 and the target at y 240 for a factor of 0.8.
                System.Drawing.Point target = new System.Drawing.Point(rect.Width / 2, (int)((rect.Height / 2) * zoom_scale));
                // Zoom!
                viewportFromHandle.MouseMagnify(center, target);
            }
            else
            {
                // zooming in a perspective projection moves the camera
                Point3d cameraLocation = viewportFromHandle.CameraLocation;
                Point3d cameraTarget = viewportFromHandle.CameraTarget;
                double distance = cameraLocation.DistanceTo(cameraTarget);
                // The move is proportional to the current camera-to-target distance: at distance
                // 100 a step of 0.05 moves the camera by -20 along CameraZ, and the clamp limits
                // any step to 40% of the distance.
                zoom_scale = -4.0 * distance * zoom_scale;
                cameraLocation = cameraLocation + viewportFromHandle.CameraZ * zoom_scale;
                // Passing false leaves the camera target where it is, so only the camera's
                // distance to it changes.
                viewportFromHandle.SetCameraLocation(cameraLocation, false);
            }

            // Re-draw
            viewportFromHandle.ParentView.Redraw();

            return true;
        }


        public override bool HandleOrbit(IntPtr handle, float azimuthRadians, float elevationRadians)
        {
            RhinoViewport viewportFromHandle = Rhino.RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport;
            if(viewportFromHandle == null)
            {
                return true;
            }

            // Both angles are divided by 10 and then multiplied by -π/360: an input of 20 becomes
            // 2 and then -π/180, about -0.0175.
            double rotateAzimuth = azimuthRadians / 10;
            double rotateElevation = elevationRadians / 10;

            rotateAzimuth = rotateAzimuth * 0.5 * Math.PI * -1 / 180.0;
            rotateElevation = rotateElevation * 0.5 * Math.PI * -1 / 180.0;

            // Azimuth turns about the world Z axis and elevation about the camera's X axis, both
            // through the camera target; the elevation turn reads CameraX after the azimuth turn
            // has changed it.
            viewportFromHandle.Rotate(rotateAzimuth, Vector3d.ZAxis, viewportFromHandle.CameraTarget);
            viewportFromHandle.Rotate(rotateElevation, viewportFromHandle.CameraX, viewportFromHandle.CameraTarget);
            viewportFromHandle.ParentView.Redraw();
            return true;
        }

        public override bool HandleViewportSwitch(IntPtr handle, ValdedorSDKPlugin3DExtern.ViewportViewType viewType, bool zoomExtents)
        {
            RhinoViewport viewportFromHandle = Rhino.RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport;
            if(viewportFromHandle == null)
            {
                return true;
            }

            // Only Perspective also zooms to the bounding box of all document objects; an unlisted
            // view type leaves the viewport as it is apart from the redraw below.
            switch (viewType)
            {
                case ValdedorSDKPlugin3DExtern.ViewportViewType.ViewportViewTop:
                    viewportFromHandle.SetProjection(DefinedViewportProjection.Top, null, true);
                    break;
                case ValdedorSDKPlugin3DExtern.ViewportViewType.ViewportViewLeft:
                    viewportFromHandle.SetProjection(DefinedViewportProjection.Left, null, true);
                    break;
                case ValdedorSDKPlugin3DExtern.ViewportViewType.ViewportViewRight:
                    viewportFromHandle.SetProjection(DefinedViewportProjection.Right, null, true);
                    break;
                case ValdedorSDKPlugin3DExtern.ViewportViewType.ViewportViewFront:
                    viewportFromHandle.SetProjection(DefinedViewportProjection.Front, null, true);
                    break;
                case ValdedorSDKPlugin3DExtern.ViewportViewType.ViewportViewBack:
                    viewportFromHandle.SetProjection(DefinedViewportProjection.Back, null, true);
                    break;
                case ValdedorSDKPlugin3DExtern.ViewportViewType.ViewportViewPerspective:
                    viewportFromHandle.SetProjection(DefinedViewportProjection.Perspective, null, true);
                    viewportFromHandle.ZoomBoundingBox(viewportFromHandle.ParentView.Document.Objects.BoundingBox);
                    break;
                case ValdedorSDKPlugin3DExtern.ViewportViewType.ViewportZoomExtents:
                    viewportFromHandle.ZoomBoundingBox(viewportFromHandle.ParentView.Document.Objects.BoundingBox);
                    break;
            }

            viewportFromHandle.ParentView.Redraw();
            return true;
        }

        public override bool HandleScreenshot(IntPtr handle, IntPtr request, uint width, uint height, uint quality)
        {
            // Check to see if we're inside a document and view.
            if (Rhino.RhinoDoc.ActiveDoc == null || Rhino.RhinoDoc.ActiveDoc.Views.ActiveView == null)
            {
                return false;
            }

            // Create tmp screenshot file
            String savePath = Path.GetTempPath() + "RhinoRender.bmp";
            Rhino.RhinoApp.WriteLine(savePath);


            // Create a preview image from the current shaded view
            // with the requested width and height.
            System.Drawing.Size capsize = new System.Drawing.Size((int)width, (int)height);
            // Every call writes to the same path in the temp folder; on failure the size is logged
            // and false is returned before any screen coordinates are read.
            if (!Rhino.RhinoDoc.ActiveDoc.Views.ActiveView.CreateShadedPreviewImage(savePath,capsize, true, true, false))
            {
                Rhino.RhinoApp.WriteLine("Failed to CreateShadedPreviewImage with size ({0},{1})", capsize.Width, capsize.Height);
                return false;
            }

            RhinoViewport viewportFromHandle = Rhino.RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport;
            ViewportInfo info = new ViewportInfo(viewportFromHandle);
            System.Drawing.Rectangle clientRect = info.GetScreenPort();
            // The port's origin is mapped to screen coordinates so the rectangle handed over is in
            // screen pixels.
            System.Drawing.Point topLeft = viewportFromHandle.ClientToScreen(new Rhino.Geometry.Point2d(clientRect.X, clientRect.Y));
            uint screenshotTopLeftX = (uint)topLeft.X;
            uint screenshotTopLeftY = (uint)topLeft.Y;
            uint screenshotWidth = (uint)clientRect.Width;
            uint screenshotHeight = (uint)clientRect.Height;

            // Correct aspect ratio and keep centered
            // we have the opposite aspect ratio
            // we're preferably taller, so lets correct width to center
            double ratioOfInterest = width / (double)height;
            // Width is recomputed from the requested aspect ratio while the viewport height is
            // kept, then the left edge shifts so the box stays centred. Example: a 400×300 request
            // on a port at x 100, 1000 wide and 600 high gives width 800, centre 600, left 200;
            // Math.Max keeps the left edge from going below 0.
            uint updatedWidth =  (uint)(ratioOfInterest * screenshotHeight) ;
            uint updatedHeight = screenshotHeight;
            double centerX = screenshotTopLeftX + screenshotWidth / 2.0;
            screenshotTopLeftX = (uint)Math.Max(0, centerX - updatedWidth / 2.0);

            DeliverScreenshot2(request, savePath, true, screenshotTopLeftX, screenshotTopLeftY, updatedWidth, updatedHeight);

            return true;
        }

        public override bool ProvideViewportDimentions(IntPtr handle, ref uint topLeftX, ref uint topLeftY, ref uint width, ref uint height)
        {
            // Reports the active viewport's screen rectangle through the ref parameters and
            // returns true in both branches, including when it reports an all-zero rectangle.
            RhinoViewport viewportFromHandle = Rhino.RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport;            
            if (viewportFromHandle == null)
            {
                // Something is wrong
                topLeftX = 0;
                topLeftY = 0;
                width = 0;
                height = 0;

                // Since we're in view mode, make sure that Rhino doesn't stop us
                Rhino.RhinoApp.RunScript("_Cancel", false);
            }
            else
            {
                ViewportInfo info = new ViewportInfo(viewportFromHandle);
                System.Drawing.Rectangle clientRect = info.GetScreenPort();
                System.Drawing.Point topLeft = viewportFromHandle.ClientToScreen(new Rhino.Geometry.Point2d(clientRect.X, clientRect.Y));
                topLeftX = (uint)topLeft.X;
                topLeftY = (uint)topLeft.Y;
                width = (uint)clientRect.Width;
                height = (uint)clientRect.Height;

                // Store selection
                List<RhinoObject> selectionSaved = new List<RhinoObject>();
                // Selected objects, lights included and grips excluded, are copied first so that
                // each can be selected again after the _Cancel script below.
                foreach (RhinoObject obj in viewportFromHandle.ParentView.Document.Objects.GetSelectedObjects(true, false))
                {
                    selectionSaved.Add(obj);
                }

                // Clear selection, then restore it
                Rhino.RhinoApp.RunScript("_Cancel", false);// Cancels whatever command is active
                selectionSaved.ForEach((obj) => { obj.Select(true, true); });
                viewportFromHandle.ParentView.Redraw();
            }

            return true;
        }

        public override bool HandleMenuOperation(uint opcode, string command, string label)
        {
            // Only opcode 0 runs the command, with the script echoed; other opcodes are ignored
            // but still reported as handled.
            if (opcode == 0)
            {
                Rhino.RhinoApp.RunScript(command, true);
            }
            return true;
        }

        public override bool HandleActionItem(string domain, string actionCode)
        {
            // Only codes in the rhino5 domain are run; system-domain and other codes are
            // acknowledged with true and otherwise ignored.
            if (domain == pluginDomain)
            {
                Rhino.RhinoApp.RunScript(actionCode, true);
            }
            return true;
        }
    }
}

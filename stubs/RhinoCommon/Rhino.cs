// Stand-in for RhinoCommon, Rhino's .NET API: not Rhino. One document with one view, its viewport's camera,
// point objects and their selection, and a command line that runs scripts as commands that end; only the
// members that SollaVo calls, plus what the stand-in host and the tests read.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino
{
    public static class RhinoApp
    {
        public static void WriteLine(string message)
        {
            Console.WriteLine(message);
        }

        public static void WriteLine(string format, params object[] args)
        {
            WriteLine(string.Format(CultureInfo.InvariantCulture, format, args));
        }

        // Runs the script as one command that ends: _Point X,Y,Z adds a selected point, _Cancel clears the selection.
        public static bool RunScript(string script, bool echo)
        {
            // The echo argument is ignored, so the script is always written out. A command other
            // than Point or Cancel does nothing here but is still recorded as ended, where Rhino
            // would run it or report it unknown.
            string[] words = script.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(word => word.TrimStart('!', '_', '\'')).Where(word => word.Length > 0).ToArray();
            if (words.Length == 0)
            {
                return false;
            }
            WriteLine("Command: " + script);
            ObjectTable objects = RhinoDoc.ActiveDoc.Objects;
            string name = words[0].ToLowerInvariant();
            if (name == "point")
            {
                double[] xyz = words.Length == 2 ? words[1].Split(',').Select(ParseNumber).ToArray() : new double[0];
                if (xyz.Length != 3 || xyz.Any(double.IsNaN))
                {
                    WriteLine("Point: X,Y,Z expected");
                    return false;
                }
                objects.AddPoint(new Point3d(xyz[0], xyz[1], xyz[2]));
            }
            else if (name == "cancel")
            {
                foreach (RhinoObject obj in objects.GetSelectedObjects(true, true).ToList())
                {
                    obj.Select(false, true);
                }
            }
            Command.End(new MostRecentCommandDescription { Macro = script, DisplayString = string.Join(":", words) });
            return true;
        }

        static double ParseNumber(string text)
        {
            double value;
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : double.NaN;
        }
    }

    public class RhinoDoc
    {
        public static RhinoDoc ActiveDoc { get; } = new RhinoDoc();

        public ViewTable Views { get; }
        public ObjectTable Objects { get; } = new ObjectTable();

        RhinoDoc()
        {
            Views = new ViewTable { ActiveView = new RhinoView(this) };
        }
    }
}

namespace Rhino.DocObjects.Tables
{
    public class ViewTable
    {
        public RhinoView ActiveView { get; set; }
    }

    public class ObjectTable
    {
        readonly List<RhinoObject> objects = new List<RhinoObject>();

        public BoundingBox BoundingBox
        {
            get
            {
                BoundingBox box = new BoundingBox();
                objects.ForEach(obj => box.Union(obj.Location));
                return box;
            }
        }

        /// <summary>
        /// Both arguments are ignored in this stub, so every selected object is returned; Rhino
        /// leaves out lights and grips unless they are asked for.
        /// </summary>
        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips)
        {
            return objects.Where(obj => obj.Selected);
        }

        internal void AddPoint(Point3d location)
        {
            objects.Add(new RhinoObject { Location = location, Selected = true });
        }
    }
}

namespace Rhino.DocObjects
{
    public class RhinoObject
    {
        internal Point3d Location;
        internal bool Selected;

        /// <summary>
        /// syncHighlight is ignored here, so only the flag changes; Rhino also updates the object's
        /// highlight when it is true.
        /// </summary>
        public int Select(bool on, bool syncHighlight)
        {
            Selected = on;
            return on ? 1 : 0;
        }
    }

    public class ViewportInfo
    {
        readonly Rectangle screenPort;

        public ViewportInfo(RhinoViewport rhinoViewport)
        {
            screenPort = rhinoViewport.ScreenPort;
        }

        public Rectangle GetScreenPort()
        {
            return screenPort;
        }
    }
}

namespace Rhino.Display
{
    public enum DefinedViewportProjection { Perspective, Top, Left, Right, Front, Back }

    public class RhinoView
    {
        internal RhinoView(RhinoDoc document)
        {
            Document = document;
            ActiveViewport = new RhinoViewport(this);
        }

        public RhinoDoc Document { get; }
        public RhinoViewport ActiveViewport { get; }

        /// <summary>
        /// Prints the viewport's state to the console instead of drawing it, as there is no display
        /// here.
        /// </summary>
        public void Redraw()
        {
            RhinoViewport vp = ActiveViewport;
            RhinoApp.WriteLine("Redraw {0}{1}: camera {2} target {3} up {4} magnification {5:0.###}, {6} selected",
                vp.Projection, vp.IsParallelProjection ? " (parallel)" : "", vp.CameraLocation, vp.CameraTarget,
                vp.CameraUp, vp.Magnification, Document.Objects.GetSelectedObjects(false, false).Count());
        }

        // Writes a plain image of the asked size; there is no renderer behind this stand-in.
        public bool CreateShadedPreviewImage(string imagePath, Size size, bool ignoreHighlights, bool drawConstructionPlane, bool useGhostedShading)
        {
            using (Bitmap image = new Bitmap(size.Width, size.Height))
            {
                image.Save(imagePath, ImageFormat.Bmp);
            }
            return true;
        }
    }

    public class RhinoViewport
    {
        // The viewport's port, at a fixed place on the screen.
        internal readonly Rectangle ScreenPort = new Rectangle(0, 0, 900, 600);
        static readonly Size screenOffset = new Size(100, 80);

        internal RhinoViewport(RhinoView parent)
        {
            ParentView = parent;
            CameraLocation = new Point3d(20, -20, 20);
            CameraUp = Vector3d.ZAxis;
            Projection = DefinedViewportProjection.Perspective;
            Magnification = 1;
        }

        public RhinoView ParentView { get; }
        public Point3d CameraLocation { get; private set; }
        public Point3d CameraTarget { get; private set; }
        public Vector3d CameraUp { get; private set; }
        public DefinedViewportProjection Projection { get; private set; }
        public bool IsParallelProjection { get; private set; }
        public double Magnification { get; private set; }

        // The camera frame: Z from the target to the camera, X to the right, Y up on the screen.
        public Vector3d CameraZ { get { return (CameraLocation - CameraTarget).Unit; } }
        public Vector3d CameraX { get { return Vector3d.Cross(CameraUp, CameraZ).Unit; } }
        public Vector3d CameraY { get { return Vector3d.Cross(CameraZ, CameraX); } }

        public bool KeyboardDolly(bool leftRight, double amount)
        {
            Vector3d move = (leftRight ? CameraX : CameraY) * amount;
            CameraLocation += move;
            CameraTarget += move;
            return true;
        }

        public void SetCameraLocation(Point3d cameraLocation, bool updateTargetLocation)
        {
            if (updateTargetLocation)
            {
                CameraTarget += cameraLocation - CameraLocation;
            }
            CameraLocation = cameraLocation;
        }

        public bool Rotate(double angle, Vector3d rotationAxis, Point3d rotationCenter)
        {
            CameraLocation = rotationCenter + Vector3d.Rotate(CameraLocation - rotationCenter, angle, rotationAxis);
            CameraTarget = rotationCenter + Vector3d.Rotate(CameraTarget - rotationCenter, angle, rotationAxis);
            CameraUp = Vector3d.Rotate(CameraUp, angle, rotationAxis);
            return true;
        }

        // Looks at the target from the projection's side, at the same distance; parallel for all but Perspective.
        public bool SetProjection(DefinedViewportProjection projection, string viewName, bool updateConstructionPlane)
        {
            // viewName and updateConstructionPlane are ignored in this stub; Rhino can rename the
            // view and set its construction plane to match.
            Vector3d direction = new Vector3d(1, -1, 1), up = Vector3d.ZAxis;
            switch (projection)
            {
                case DefinedViewportProjection.Top: direction = Vector3d.ZAxis; up = new Vector3d(0, 1, 0); break;
                case DefinedViewportProjection.Left: direction = new Vector3d(-1, 0, 0); break;
                case DefinedViewportProjection.Right: direction = new Vector3d(1, 0, 0); break;
                case DefinedViewportProjection.Front: direction = new Vector3d(0, -1, 0); break;
                case DefinedViewportProjection.Back: direction = new Vector3d(0, 1, 0); break;
            }
            CameraLocation = CameraTarget + direction.Unit * CameraLocation.DistanceTo(CameraTarget);
            CameraUp = up;
            Projection = projection;
            IsParallelProjection = projection != DefinedViewportProjection.Perspective;
            return true;
        }

        /// <summary>
        /// This stub only moves the target to the box's centre and keeps the camera's offset; Rhino
        /// also changes the distance or scale so the box fills the view.
        /// </summary>
        public bool ZoomBoundingBox(BoundingBox box)
        {
            if (!box.IsValid)
            {
                return false;
            }
            Vector3d toCamera = CameraLocation - CameraTarget;
            CameraTarget = box.Center;
            CameraLocation = CameraTarget + toCamera;
            return true;
        }

        // Dragging from one point to the other: down zooms out, up zooms in, by the ratio of their heights.
        public bool MouseMagnify(Point screen0, Point screen1)
        {
            Magnification *= screen0.Y / (double)screen1.Y;
            return true;
        }

        public Point ClientToScreen(Point2d clientPoint)
        {
            return new Point((int)clientPoint.X, (int)clientPoint.Y) + screenOffset;
        }
    }
}

namespace Rhino.Commands
{
    public class CommandEventArgs : EventArgs
    {
        internal CommandEventArgs() { }
    }

    public class MostRecentCommandDescription
    {
        public string DisplayString;
        public string Macro;
    }

    public abstract class Command
    {
        static readonly List<MostRecentCommandDescription> mostRecent = new List<MostRecentCommandDescription>();

        public static event EventHandler<CommandEventArgs> EndCommand;

        public static MostRecentCommandDescription[] GetMostRecentCommands()
        {
            return mostRecent.ToArray();
        }

        internal static void End(MostRecentCommandDescription command)
        {
            mostRecent.Add(command);
            // These event arguments carry no command name or result, unlike Rhino's, and the
            // sender is null.
            EndCommand?.Invoke(null, new CommandEventArgs());
        }
    }
}

namespace Rhino.PlugIns
{
    public enum LoadReturnCode { Success }

    public enum PlugInLoadTime { WhenNeeded, AtStartup }

    // Rhino creates the one PlugIn of a plug-in assembly, calls OnLoad at its load time and OnShutdown as it closes.
    public abstract class PlugIn
    {
        protected virtual LoadReturnCode OnLoad(ref string errorMessage)
        {
            return LoadReturnCode.Success;
        }

        protected virtual void OnShutdown()
        {
        }

        public virtual PlugInLoadTime LoadTime { get { return PlugInLoadTime.WhenNeeded; } }
    }
}

// Only so that SollaVoPlugIn.cs's using directives resolve: SollaVo calls nothing in these namespaces.
namespace Rhino.Input
{
    public static class RhinoGet { }
}

namespace Rhino.Input.Custom
{
    public class GetPoint { }
}

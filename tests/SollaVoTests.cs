using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.PlugIns;
using RhinoHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SollaVo.Tests
{
    // Each test loads SollaVo through the stand-in host, as Rhino would, and talks to it as Valdedor through the
    // app stand-in's request lines; what the app stand-in says comes back in Said.
    public class SollaVoTests : IDisposable
    {
        /// <summary>
        /// Directory holding the built SollaVo.dll, RhinoHost.exe and ValdedorSDK.dylib; StartHost
        /// also runs the host from here.
        /// </summary>
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Filled by the host's output delegate and not cleared by the constructor, so before the
        /// first Type it holds exactly the load-time lines.
        /// </summary>
        readonly List<string> Said = new List<string>();
        readonly PlugIn plugIn;

        static RhinoDoc Doc { get { return RhinoDoc.ActiveDoc; } }
        static RhinoViewport Viewport { get { return Doc.Views.ActiveView.ActiveViewport; } }
        static MostRecentCommandDescription[] Recent { get { return Command.GetMostRecentCommands(); } }
        static int Selected { get { return Doc.Objects.GetSelectedObjects(false, false).Count(); } }

        public SollaVoTests()
        {
            plugIn = Host.Load(Path.Combine(Bin, "SollaVo.dll"), Said.Add);
        }

        public void Dispose()
        {
            Host.Shutdown(plugIn);
        }

        /// <summary>
        /// Clearing first limits the result to replies to these lines, and returning a copy keeps
        /// it from changing when later lines are typed.
        /// </summary>
        List<string> Type(params string[] lines)
        {
            Said.Clear();
            foreach (string line in lines)
            {
                Host.Type(line);
            }
            return Said.ToList();
        }

        /// <summary>
        /// Defaults give the form said for commands run during a test, e.g. Item("Line", "LINE")
        /// ends in domain="" default=0, while load-time items carry domain rhino5 and default=1.
        /// </summary>
        static string Item(string title, string actionCode, string domain = "", int isDefault = 0)
        {
            return string.Format("deliverActionItem title=\"{0}\" description=\"\" actionCode=\"{1}\" domain=\"{2}\" default={3}", title, actionCode, domain, isDefault);
        }

        static void AssertClose(Point3d expected, Point3d actual)
        {
            Assert.Equal(expected.X, actual.X, 6);
            Assert.Equal(expected.Y, actual.Y, 6);
            Assert.Equal(expected.Z, actual.Z, 6);
        }

        /// <summary>
        /// CallerFilePath fills in this file's compile-time path, e.g. .../tests/SollaVoTests.cs,
        /// and the two GetDirectoryName calls step up to the folder above tests, where
        /// src/Resources lives.
        /// </summary>
        static string SourceFolder([CallerFilePath] string file = "")
        {
            return Path.GetDirectoryName(Path.GetDirectoryName(file));
        }

        [Fact]
        public void LoadingRegistersNameMenusActionItemsAndStarts()
        {
            string menu = File.ReadAllText(Path.Combine(SourceFolder(), "src/Resources/rhino_menu.json"));
            // Said at indices 0 to 3 holds fixed lines, 4 the default set with 8 titles, 5 to 20
            // the 16 default items from Circle to Plane, and 21 the final startPlugin.
            Assert.Equal(new[] { "Construct", "setPluginName rhino5", "setWillHandleScreenshots", "registerMenuJSON " + menu }, Said.Take(4));
            Assert.StartsWith("deliverDefaultActionItemSet title=\"Rhino 5 Basic\" description=\"Default Rhino 5 menu\" domain=\"rhino5\" items=[{", Said[4]);
            Assert.Equal(8, Regex.Matches(Said[4], "\"title\":").Count);
            Assert.Contains("{\"title\":\"Control\",\"description\":\"\",\"actionCode\":\"9:0:control\",\"domain\":\"system\"}", Said[4]);
            Assert.Equal(Item("Circle", "CIRCLE", "rhino5", 1), Said[5]);
            Assert.All(Said.Skip(5).Take(16), item => Assert.Matches("^deliverActionItem .* domain=\"rhino5\" default=1$", item));
            Assert.Equal(Item("Plane", "PLANE", "rhino5", 1), Said[20]);
            Assert.Equal(new[] { "startPlugin rhino5" }, Said.Skip(21));
        }

        [Fact]
        public void ShutdownReleasesTheCore()
        {
            // Said still holds the load-time lines here, so clearing it leaves only what this
            // shutdown says.
            Said.Clear();
            Host.Shutdown(plugIn);
            Assert.Equal(new[] { "Release rhino5" }, Said);
        }

        // The host started as Rhino would, without LD_LIBRARY_PATH: first with no library to be found, then with
        // the library in the install directory that Valdedor's settings file names.
        [Fact]
        public void LibraryIsLookedUpInValdedorsInstallDirectoryElseTheLoadDeliversNothing()
        {
            // A Guid in "N" format gives a fresh, hyphen-free folder name for each run, so
            // settings from an earlier run cannot leak in.
            string home = Path.Combine(Path.GetTempPath(), "SollaVoHome" + Guid.NewGuid().ToString("N"));
            string errors;
            Directory.CreateDirectory(home);
            // With an empty HOME no library is found, yet the load still reports Success on stdout
            // while the failure is reported only on stderr.
            Assert.Equal("SollaVoPlugIn loaded: Success" + Environment.NewLine, StartHost(home, out errors));
            Assert.Contains("ValdedorSDK could not load ValdedorSDK.dylib", errors);

            string install = Path.Combine(home, "Valdedor.app");
            string settings = Path.Combine(home, "Library/Application Support/Valdedor");
            Directory.CreateDirectory(Path.Combine(install, "Contents/MacOS"));
            Directory.CreateDirectory(settings);
            // The install directory receives a symbolic link to the built library rather than a
            // copy.
            Process.Start("ln", string.Format("-s \"{0}\" \"{1}\"", Path.Combine(Bin, "ValdedorSDK.dylib"), Path.Combine(install, "Contents/MacOS/ValdedorSDK.dylib"))).WaitForExit();
            // The nested dict keys lead to InstallDirectory, which names the install folder made
            // above.
            File.WriteAllText(Path.Combine(settings, "com.ixsalin.Valdedor.plist"), "<plist><dict><key>Server</key><dict>"
                + "<key>__ValdedorSettingsRegistryImplMac__values</key><dict><key>InstallDirectory</key><string>" + install
                + "</string></dict></dict></dict></plist>");
            string output = StartHost(home, out errors);
            // Standard input is closed at once, so this output is the whole life cycle: Construct
            // first and Release last, with nothing on stderr.
            Assert.StartsWith("Construct" + Environment.NewLine + "setPluginName rhino5", output);
            Assert.EndsWith("Release rhino5" + Environment.NewLine, output);
            Assert.Equal("", errors);
            Directory.Delete(home, true);
        }

        [Fact]
        public void PanMovesCameraAndTargetAlongTheCameraAxes()
        {
            Point3d camera = Viewport.CameraLocation, target = Viewport.CameraTarget;
            // Expected for "pan 50 -20": 50 becomes 0.05 along CameraX and -20 becomes +0.02 along
            // CameraY, the Y sign flipped.
            Vector3d move = Viewport.CameraX * 0.05 + Viewport.CameraY * 0.02;
            Assert.Equal(new[] { "pan 50 -20 -> true" }, Type("pan 50 -20"));
            AssertClose(camera + move, Viewport.CameraLocation);
            AssertClose(target + move, Viewport.CameraTarget);
        }

        [Fact]
        public void ZoomMovesThePerspectiveCameraAndMagnifiesAParallelView()
        {
            Type("view perspective");
            Point3d target = Viewport.CameraTarget;
            double distance = Viewport.CameraLocation.DistanceTo(target);
            Assert.Equal(new[] { "zoom 10500000 -> true" }, Type("zoom 10500000"));
            // The factors compound: after the three zooms below the distance is d × 0.8 × 1.2 ×
            // 0.6 = 0.576 d.
            Assert.Equal(distance * 0.8, Viewport.CameraLocation.DistanceTo(target), 6);
            Type("zoom 9500000");
            Assert.Equal(distance * 0.8 * 1.2, Viewport.CameraLocation.DistanceTo(target), 6);
            Type("zoom 20000000");
            Assert.Equal(distance * 0.8 * 1.2 * 0.6, Viewport.CameraLocation.DistanceTo(target), 6);

            Type("view top");
            Point3d camera = Viewport.CameraLocation;
            double magnification = Viewport.Magnification;
            // In a parallel view the same request raises Magnification by about 1.25 instead of
            // moving the camera, so the camera location is checked unchanged.
            Type("zoom 10500000");
            Assert.InRange(Viewport.Magnification / magnification, 1.24, 1.26); // the target point's height is a whole pixel
            AssertClose(camera, Viewport.CameraLocation);
        }

        [Fact]
        public void OrbitTurnsTheCameraAboutTheTarget()
        {
            Type("view perspective");
            Point3d target = Viewport.CameraTarget;
            Vector3d before = Viewport.CameraLocation - target;
            Assert.Equal(new[] { "orbit 30 10 -> true" }, Type("orbit 30 10"));
            Vector3d after = Viewport.CameraLocation - target;
            AssertClose(target, Viewport.CameraTarget);
            // One unit is π/3600 rad, or 0.05°, so "orbit 30 10" turns the azimuth back by 1.5°
            // and raises the elevation by 0.5° while the target stays put.
            Assert.Equal(Math.Atan2(before.Y, before.X) - 30 * Math.PI / 3600, Math.Atan2(after.Y, after.X), 6);
            Assert.Equal(Elevation(before) + 10 * Math.PI / 3600, Elevation(after), 6);
        }

        /// <summary>
        /// Angle above the XY plane, e.g. (1, 0, 1) gives π/4.
        /// </summary>
        static double Elevation(Vector3d v)
        {
            return Math.Atan2(v.Z, Math.Sqrt(v.X * v.X + v.Y * v.Y));
        }

        [Fact]
        public void ViewSwitchSetsTheProjectionOrZoomsToTheObjects()
        {
            // The two points span (-4,0,2) to (1,2,3), so the box center is (-1.5, 1, 2.5).
            Type("_Point 1,2,3", "_Point -4,0,2");
            Point3d center = Doc.Objects.BoundingBox.Center;
            var parallel = new[] { ("top", DefinedViewportProjection.Top), ("left", DefinedViewportProjection.Left),
                ("right", DefinedViewportProjection.Right), ("front", DefinedViewportProjection.Front), ("back", DefinedViewportProjection.Back) };
            foreach (var (type, projection) in parallel)
            {
                Assert.Equal(new[] { "view " + type + " -> true" }, Type("view " + type));
                Assert.Equal(projection, Viewport.Projection);
                Assert.True(Viewport.IsParallelProjection);
            }

            // Panning first moves the target off the center, so the check below shows that
            // switching to perspective re-centers on the objects.
            Type("pan 500 500", "view perspective");
            Assert.Equal(DefinedViewportProjection.Perspective, Viewport.Projection);
            Assert.False(Viewport.IsParallelProjection);
            AssertClose(center, Viewport.CameraTarget);

            Type("view top", "pan 500 500", "view extents");
            Assert.Equal(DefinedViewportProjection.Top, Viewport.Projection);
            AssertClose(center, Viewport.CameraTarget);

            Point3d camera = Viewport.CameraLocation;
            // "bottom" is still answered true but leaves the projection and camera as they were.
            Assert.Equal(new[] { "view bottom -> true" }, Type("view bottom"));
            Assert.Equal(DefinedViewportProjection.Top, Viewport.Projection);
            AssertClose(camera, Viewport.CameraLocation);
        }

        [Fact]
        public void DimensionsHandBackTheScreenRectangleAndKeepTheSelection()
        {
            Type("_Point 1,2,3");
            // -1 marks a handler that never ran, so the check for 0 below cannot pass by accident.
            int selected = Selected, selectedAtCancel = -1;
            EventHandler<CommandEventArgs> atCancel = (sender, args) => selectedAtCancel = Selected;
            // The handler records the selection count while the _Cancel command ends; it is
            // removed in finally because EndCommand is static and would otherwise keep firing in
            // later tests.
            Command.EndCommand += atCancel;
            try
            {
                // Only the last line is checked, because lines said earlier for the same request
                // are not under test.
                Assert.Equal("dimensions -> true x=100 y=80 width=900 height=600", Type("dimensions").Last());
            }
            finally
            {
                Command.EndCommand -= atCancel;
            }
            Assert.Equal("_Cancel", Recent.Last().Macro);
            Assert.Equal(0, selectedAtCancel);
            Assert.Equal(selected, Selected);
        }

        [Fact]
        public void ScreenshotDeliversThePreviewWithACenteredRectangleOrNothingWithoutAView()
        {
            string file = Path.Combine(Path.GetTempPath(), "RhinoRender.bmp");
            List<string> said = Type("screenshot 640 480 90");
            // The rectangle agrees with the dimensions reply: an 800x600 rectangle centered in the
            // 900x600 view at x=100 starts at 100 + (900 - 800) / 2 = 150.
            Assert.Matches("^deliverScreenshot2 request=\\d+ file=\"" + Regex.Escape(file) + "\" \\(exists, \\d+ bytes\\) compressable=1 rect=150,80 800x600$", said[0]);
            Assert.Equal(new[] { "screenshot 640x480 quality 90 -> true" }, said.Skip(1));
            using (Image image = Image.FromFile(file))
            {
                Assert.Equal(new Size(640, 480), image.Size);
            }

            RhinoView view = Doc.Views.ActiveView;
            // With no active view the screenshot answers false; the view is restored in finally so
            // later tests still have one.
            Doc.Views.ActiveView = null;
            try
            {
                Assert.Equal(new[] { "screenshot 640x480 quality 90 -> false" }, Type("screenshot 640 480 90"));
            }
            finally
            {
                Doc.Views.ActiveView = view;
            }
        }

        [Fact]
        public void MenuOperationZeroRunsTheCommandOthersRunNothing()
        {
            // Operation 0 runs _Circle, whose end is said as an action item before the reply;
            // operation 1 below is answered true but adds no recent command.
            Assert.Equal(new[] { Item("Circle", "CIRCLE"), "menu 0 _Circle -> true" }, Type("menu 0 _Circle Circle"));
            Assert.Equal("_Circle", Recent.Last().Macro);
            int recent = Recent.Length;
            Assert.Equal(new[] { "menu 1 _Circle -> true" }, Type("menu 1 _Circle Circle"));
            Assert.Equal(recent, Recent.Length);
        }

        [Fact]
        public void ActionItemsOfThePluginDomainRunOthersRunNothing()
        {
            Assert.Equal(new[] { Item("CIRCLE", "CIRCLE"), "action rhino5 CIRCLE -> true" }, Type("action rhino5 CIRCLE"));
            Assert.Equal("CIRCLE", Recent.Last().Macro);
            int recent = Recent.Length;
            // An item of the system domain is answered true but runs nothing, so the
            // recent-command count stays the same.
            Assert.Equal(new[] { "action system 7:27:escape -> true" }, Type("action system 7:27:escape"));
            Assert.Equal(recent, Recent.Length);
        }

        [Fact]
        public void CommandsThatEndGoBackAsActionItemsOnce()
        {
            // The second _Line adds no item, so each command comes back only once.
            Assert.Equal(new[] { Item("Rectangle", "RECTANGLE _3POINT"), Item("Line", "LINE") }, Type("! _Rectangle _3Point", "_Line", "_Line"));
        }

        [Theory]
        [InlineData("! _Rectangle _3Point", "Rectangle", "RECTANGLE _3POINT")]
        [InlineData("'_Zoom", "Zoom", "ZOOM")]
        [InlineData("_Line", "Line", "LINE")]
        [InlineData("!Circle", "Circle", "CIRCLE")]
        [InlineData("Box", "Box", "BOX")]
        public void ActionCodeIsTheMacroWithoutItsPrefix(string macro, string title, string actionCode)
        {
            // Per the data, the code drops the leading !, ', _ and spaces and is upper-cased, e.g.
            // "'_Zoom" gives title Zoom and code ZOOM.
            Assert.Equal(new[] { Item(title, actionCode) }, Type(macro));
        }

        static string StartHost(string home, out string errors)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "RhinoHost.exe SollaVo.dll")
            {
                WorkingDirectory = Bin,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // Without LD_LIBRARY_PATH the library can be found only through the settings file
            // under the redirected HOME.
            start.EnvironmentVariables.Remove("LD_LIBRARY_PATH");
            start.EnvironmentVariables["HOME"] = home;
            using (Process host = Process.Start(start))
            {
                // Closing input at once makes the host's ReadLine return null, so it shuts SollaVo
                // down straight after loading.
                host.StandardInput.Close();
                string output = host.StandardOutput.ReadToEnd();
                errors = host.StandardError.ReadToEnd();
                host.WaitForExit();
                return output;
            }
        }
    }
}

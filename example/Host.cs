using System;
using System.Drawing;
using System.IO;
using McpBridge;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.PlugIns;
using Rhino.UI;

namespace MCPSpider.Example
{
    /// <summary>
    /// Plays Rhino's part on the stand-in in stubs/, and no more: one document with one viewport,
    /// the plug-in loaded at startup, the MCP bridge, and Rhino's command line on standard input.
    /// </summary>
    public static class Host
    {
        public static readonly string SettingsFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MCPSpider", "settings.txt");

        private static Bridge _bridge;
        private static Guid _last;

        /// <summary>
        /// The one argument is the bridge's port.
        /// </summary>
        public static void Main(string[] args)
        {
            // Without an argument the port is 1999; a non-numeric argument makes int.Parse throw
            // before anything starts.
            Start(SettingsFile, args.Length > 0 ? int.Parse(args[0]) : 1999);
            RhinoApp.SetCommandLine(Console.In);
            string line;
            // "Exit" is matched after trimming and in any case; it is not passed to RunScript.
            while ((line = RhinoApp.GetLine()) != null && !line.Trim().Equals("Exit", StringComparison.OrdinalIgnoreCase))
            {
                RhinoApp.RunScript(line, false);
            }
            Exit();
        }

        public static Bridge Start(string settingsFile, int bridgePort)
        {
            // A second Start keeps the Eto platform already set up instead of initializing
            // another.
            if (Eto.Platform.Instance == null)
            {
                Eto.Platform.Initialize(new RhinoEtoPlatform());
            }
            RhinoDoc.ActiveDoc = new RhinoDoc(new Size(800, 600));

            var plugIn = new MCPSpiderPlugIn();
            // With any other load time the settings file is not read here.
            if (plugIn.LoadTime == PlugInLoadTime.AtStartup)
            {
                plugIn.Load(settingsFile);
            }
            Command.Register(new MCPSpiderCommand());

            // Rhino's own commands that an agent's work becomes, each on the last point made.
            Register("Point", doc =>
            {
                Result r = RhinoGet.GetPoint("Location of point object", false, out Point3d at);
                if (r == Result.Success) _last = doc.Objects.Add(new Rhino.Geometry.Point(at));
                return r;
            });
            Register("Move", doc =>
            {
                Result r = RhinoGet.GetPoint("Distance to move as dx,dy,dz", false, out Point3d by);
                RhinoObject obj = doc.Objects.FindId(_last);
                // Answers Nothing when the input failed or _last finds no object. The cast holds
                // because only Point sets _last, and only to a point object.
                if (r != Result.Success || obj == null) return Result.Nothing;
                Point3d at = ((Rhino.Geometry.Point)obj.Geometry).Location;
                // The offset is added coordinate by coordinate, so a point at 1,2,3 moved by
                // 4,0,-1 ends at 5,2,2.
                doc.Objects.Replace(_last, new Point3d(at.X + by.X, at.Y + by.Y, at.Z + by.Z));
                return r;
            });
            Register("Hide", doc => doc.Objects.Hide(_last, true) ? Result.Success : Result.Nothing);
            Register("Delete", doc => doc.Objects.Delete(_last, true) ? Result.Success : Result.Nothing);
            Register("Layer", doc =>
            {
                string name = null;
                // Entries are split on spaces, so a layer name is a single word.
                Result r = RhinoGet.GetString("Name of new layer", false, ref name);
                if (r == Result.Success) doc.Layers.Add(name, Color.Black);
                return r;
            });
            Register("ViewCaptureToFile", doc =>
            {
                string path = null;
                Result r = RhinoGet.GetString("File name", false, ref path);
                if (r == Result.Success) File.WriteAllText(path, doc.Views.ActiveView.CaptureToSvg());
                return r;
            });

            // The bridge opens last, so no network command can arrive before every command is
            // registered.
            _bridge = new Bridge(bridgePort);
            return _bridge;
        }

        /// <summary>
        /// The plug-in is shut down and its settings written before the bridge closes.
        /// </summary>
        public static void Exit()
        {
            MCPSpiderPlugIn.Instance.Shutdown();
            _bridge.Stop();
        }

        private static void Register(string name, Func<RhinoDoc, Result> run)
        {
            Command.Register(new HostCommand(name, run));
        }

        /// <summary>
        /// Adapts a name and a delegate to a Command; the run mode is not passed to the delegate.
        /// </summary>
        private class HostCommand : Command
        {
            private readonly string _name;
            private readonly Func<RhinoDoc, Result> _run;

            public HostCommand(string name, Func<RhinoDoc, Result> run) { _name = name; _run = run; }

            public override string EnglishName { get { return _name; } }

            protected override Result RunCommand(RhinoDoc doc, RunMode mode) { return _run(doc); }
        }
    }
}

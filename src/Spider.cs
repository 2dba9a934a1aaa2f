/*
 * Spider is a static front that holds at most one engine: Start creates it, Stop stops and drops
 * it, and every other call forwards only while one exists, so calls made while stopped do nothing.
 * Leg holds plain per-leg state, and the conduit draws in the viewport foreground by calling the
 * engine.
 */
using System;
using Rhino;
using Rhino.Geometry;
using Rhino.Display;

namespace MCPSpider
{
    /// Public spider API
    public static class Spider
    {
        private static SpiderEngine _engine;

        /// <summary>
        /// Running simply means an engine instance is held.
        /// </summary>
        public static bool IsRunning { get { return _engine != null; } }

        public static void Start()
        {
            if (_engine != null) return;
            _engine = new SpiderEngine();
            _engine.Start();
        }

        public static void Stop()
        {
            if (_engine == null) return;
            _engine.Stop();
            // Dropping the engine means a later Start builds a fresh one and does not reuse old
            // state.
            _engine = null;
        }

        public static void Ping(string text = null)
        {
            // Passes no world point, unlike the overload below.
            if (_engine != null) _engine.Ping(text, null);
        }

        public static void Ping(string text, Point3d worldPoint)
        {
            if (_engine != null) _engine.Ping(text, worldPoint);
        }

        internal static void ApplySettings()
        {
            if (_engine != null) _engine.ApplySettings();
        }

        internal static void Disable(string why)
        {
            RhinoApp.WriteLine("MCP Spider: " + why);
            // Stop is a no-op if the engine is already gone, so Disable is harmless when the
            // spider is stopped.
            Stop();
        }
    }

    /// State of one leg
    internal class Leg
    {
        public int Side;
        public int K;
        public int Group;
        public double Ha;           // hip angle
        public double Fa;           // foot angle
        public double Reach;
        public double FootX, FootY;
        public bool Stepping;
        public double SrcX, SrcY, DstX, DstY;
        public double U, Lift, Dur = 0.1;
    }

    /// Draws the spider in the viewport foreground
    internal class SpiderConduit : DisplayConduit
    {
        private readonly SpiderEngine _e;
        public SpiderConduit(SpiderEngine e) { _e = e; }

        protected override void DrawForeground(DrawEventArgs e)
        {
            // A drawing exception is handed to the engine's Error method instead of leaving
            // DrawForeground.
            try { _e.Draw(e); }
            catch (Exception ex) { _e.Error(ex); }
        }
    }
}

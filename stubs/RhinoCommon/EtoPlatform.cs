// Stands in for Rhino's user interface: the Eto platform that Rhino supplies, with a UI timer run
// by the stand-in's UI loop and a mouse that stays still in a console host.
using System;
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;

namespace Rhino.UI
{
    public static class RhinoEtoApp
    {
        /// <summary>
        /// A console host has no main window.
        /// </summary>
        public static Window MainWindow
        {
            get { return null; }
        }
    }

    /// <summary>
    /// Handlers for UITimer and Mouse only; there is no Screen handler, as a console has no screen.
    /// </summary>
    public class RhinoEtoPlatform : Eto.Platform
    {
        public RhinoEtoPlatform()
        {
            Add<UITimer.IHandler>(() => new UITimerHandler());
            Add<Mouse.IHandler>(() => new MouseHandler());
        }

        public override string ID
        {
            get { return "Rhino"; }
        }
    }

    /// <summary>
    /// Fires Elapsed from RhinoApp's UI loop every Interval seconds while started.
    /// </summary>
    internal class UITimerHandler : Eto.WidgetHandler<UITimer>, UITimer.IHandler
    {
        internal static readonly List<UITimerHandler> Started = new List<UITimerHandler>();
        private double _due;

        public double Interval { get; set; }

        private static double Now
        {
            get { return Environment.TickCount64 / 1000.0; }
        }

        public void Start()
        {
            _due = Now + Interval;
            if (!Started.Contains(this)) Started.Add(this);
        }

        public void Stop()
        {
            Started.Remove(this);
        }

        internal bool ElapseIfDue()
        {
            if (Now < _due) return false;
            _due = Now + Interval;
            ((UITimer.ICallback)Callback).OnElapsed(Widget, EventArgs.Empty);
            return true;
        }
    }

    internal class MouseHandler : Mouse.IHandler
    {
        public PointF Position { get; set; }

        public MouseButtons Buttons
        {
            get { return MouseButtons.None; }
        }

        public void SetCursor(Cursor cursor)
        {
        }
    }
}

// Stands in for Rhino's display: a view redraw calls the enabled conduits, and the pipeline writes
// what they draw as an SVG picture of the viewport instead of rendering it.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Security;
using System.Text;
using Rhino.Geometry;

namespace Rhino.Display
{
    public class RhinoView
    {
        internal RhinoView(Size size) { ActiveViewport = new RhinoViewport(size); }

        public RhinoViewport ActiveViewport { get; }

        public void Redraw()
        {
            // The picture is drawn and then discarded, while in Rhino Redraw repaints the view on
            // screen.
            CaptureToSvg();
        }

        /// <summary>
        /// Draws the viewport afresh, each enabled conduit over a plain background.
        /// </summary>
        public string CaptureToSvg()
        {
            var display = new DisplayPipeline(ActiveViewport.Size);
            var e = new DrawEventArgs(ActiveViewport, display);
            foreach (DisplayConduit conduit in DisplayConduit.Active.ToArray())
            {
                conduit.Draw(e);
            }
            return display.ToSvg();
        }
    }

    /// <summary>
    /// A top view: the world origin at the centre, y up, one unit a pixel.
    /// </summary>
    public class RhinoViewport
    {
        internal RhinoViewport(Size size) { Size = size; }

        public Guid Id { get; } = Guid.NewGuid();
        public Size Size { get; }

        public Point2d WorldToClient(Point3d worldPoint)
        {
            return new Point2d(Size.Width / 2.0 + worldPoint.X, Size.Height / 2.0 - worldPoint.Y);
        }
    }

    public class DrawEventArgs : EventArgs
    {
        internal DrawEventArgs(RhinoViewport viewport, DisplayPipeline display) { Viewport = viewport; Display = display; }

        public RhinoViewport Viewport { get; }
        public DisplayPipeline Display { get; }
    }

    public class DisplayConduit
    {
        internal static readonly List<DisplayConduit> Active = new List<DisplayConduit>();

        public bool Enabled
        {
            get { return Active.Contains(this); }
            set
            {
                Active.Remove(this);
                if (value) Active.Add(this);
            }
        }

        protected virtual void DrawForeground(DrawEventArgs e)
        {
        }

        /// <summary>
        /// This stub calls only DrawForeground, while Rhino's conduits also get other channels,
        /// such as PostDrawObjects and CalculateBoundingBox.
        /// </summary>
        internal void Draw(DrawEventArgs e)
        {
            DrawForeground(e);
        }
    }

    public class DisplayPipeline
    {
        private readonly StringBuilder _svg = new StringBuilder();
        private readonly Size _size;

        internal DisplayPipeline(Size size) { _size = size; }

        public void DrawRoundedRectangle(PointF center, float pixelWidth, float pixelHeight, float cornerRadius, Color strokeColor, float strokeWidth, Color fillColor)
        {
            Append("<rect x=\"{0}\" y=\"{1}\" width=\"{2}\" height=\"{3}\" rx=\"{4}\" {5} {6} stroke-width=\"{7}\"/>",
                center.X - pixelWidth / 2, center.Y - pixelHeight / 2, pixelWidth, pixelHeight, cornerRadius,
                Paint("fill", fillColor), Paint("stroke", strokeColor), strokeWidth);
        }

        public void Draw2dLine(PointF from, PointF to, Color color, float thickness)
        {
            Append("<line x1=\"{0}\" y1=\"{1}\" x2=\"{2}\" y2=\"{3}\" {4} stroke-width=\"{5}\"/>",
                from.X, from.Y, to.X, to.Y, Paint("stroke", color), thickness);
        }

        /// <summary>
        /// Without a font renderer a character is taken as 0.6 of the text height wide.
        /// </summary>
        public Rectangle Measure2dText(string text, Point2d definitionPoint, bool middleJustified, double rotationRadians, int height, string fontFace)
        {
            int w = (int)Math.Round(0.6 * height * text.Length);
            return middleJustified
                ? new Rectangle((int)(definitionPoint.X - w / 2.0), (int)(definitionPoint.Y - height / 2.0), w, height)
                : new Rectangle((int)definitionPoint.X, (int)definitionPoint.Y - height, w, height);
        }

        public void Draw2dText(string text, Color color, Point2d screenCoordinate, bool middleJustified, int height, string fontFace)
        {
            Append("<text x=\"{0}\" y=\"{1}\" font-family=\"{2}\" font-size=\"{3}\" {4}{5}>{6}</text>",
                screenCoordinate.X, screenCoordinate.Y, fontFace, height, Paint("fill", color),
                middleJustified ? " text-anchor=\"middle\" dominant-baseline=\"central\"" : "", SecurityElement.Escape(text));
        }

        internal string ToSvg()
        {
            return string.Format(CultureInfo.InvariantCulture,
                "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{0}\" height=\"{1}\">\n<rect width=\"{0}\" height=\"{1}\" fill=\"rgb(160,160,160)\"/>\n{2}</svg>\n",
                _size.Width, _size.Height, _svg);
        }

        private void Append(string format, params object[] args)
        {
            _svg.AppendFormat(CultureInfo.InvariantCulture, format, args).Append('\n');
        }

        private static string Paint(string attribute, Color c)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}=\"rgb({1},{2},{3})\" {0}-opacity=\"{4:0.###}\"", attribute, c.R, c.G, c.B, c.A / 255.0);
        }
    }
}

/*
 * Checks what the spider draws, read from the active view's SVG: which view gets it, how the
 * bubble goes from busy text through waiting dots to asleep, what the display settings hide, and
 * that a failing tick is reported once before the spider turns itself off.
 */
using System;
using System.Drawing;
using System.Text.RegularExpressions;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Xunit;

namespace MCPSpider.Tests
{
    public class DrawingTests : HostTest
    {
        [Fact]
        public void DrawsTheSpiderInTheActiveViewportOnly()
        {
            Start();
            RhinoView first = RhinoDoc.ActiveDoc.Views.ActiveView;
            // asleep: 8 legs of two segments, 3 chevrons of two, 2 chelicerae and 4 closed eyes
            Assert.Equal(28, Regex.Matches(first.CaptureToSvg(), "<line").Count);
            Assert.Contains("fill-opacity=\"0.216\"", first.CaptureToSvg());

            RhinoDoc.ActiveDoc = new RhinoDoc(new Size(400, 300));
            Pump(0.1);
            // Switching ActiveDoc moves the drawing to the new document's view within a tick and
            // leaves the old view bare.
            Assert.DoesNotContain("<line", first.CaptureToSvg());
            Assert.Contains("<line", Capture());
        }

        [Fact]
        public void BubbleAndEyesFollowBusyWaitAndSleep()
        {
            Start("BusyLinger=0.3\nWaitLinger=0.3\n");
            Spider.Ping("hi!");
            Pump(0.1);
            Assert.Equal("hi!", BubbleText());
            Pump(0.4);
            // Past BusyLinger the bubble shows one to three dots while waiting.
            Assert.Matches("^\\.{1,3}$", BubbleText());

            Assert.True(Until(() => BubbleText() == "z z", 10));
            // Asleep, the spider sits 6 R in from the corner at (800, 600), with R = 7 × Scale =
            // 8.75 for the stored Scale of 1.25.
            Assert.True(SpiderNear(800 - 6 * 8.75, 600 - 6 * 8.75));
            Assert.DoesNotContain("fill=\"rgb(20,14,12)\"", Capture());

            SpiderSettings.ShowBubble = false;
            // Settings are read while drawing, so the capture changes with no Pump in between.
            Assert.Null(BubbleText());
            SpiderSettings.HideWhenAsleep = true;
            Assert.DoesNotContain("<line", Capture());
        }

        [Fact]
        public void RepeatedErrorsArePrintedOnceThenTurnTheSpiderOff()
        {
            Start();
            Pump(0.3);
            RhinoDoc.ActiveDoc.Objects.Add(new BrokenGeometry());
            // The error comes back on each tick until the spider turns itself off.
            Assert.True(Until(() => !Spider.IsRunning, 5));
            Assert.Single(Regex.Matches(Output.ToString(), "MCP Spider error: boom"));
            Assert.Contains("MCP Spider: too many errors, turned off", Output.ToString());
        }

        /// <summary>
        /// Geometry whose bounding box fails, so each tick that looks for the new object throws.
        /// </summary>
        private class BrokenGeometry : GeometryBase
        {
            public override BoundingBox GetBoundingBox(bool accurate)
            {
                throw new InvalidOperationException("boom");
            }
        }
    }
}

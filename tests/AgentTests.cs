/*
 * Checks which activity busies the spider in the example host: agent commands sent over the bridge
 * socket, pings and a blocked UI loop do, while commands typed at the command line, the plug-in's
 * own command and agent changes soon after a mouse move do not. Each test starts the host,
 * advances it with Pump and reads the result from the active view's SVG: the bubble text, whether
 * any line is drawn, and the shadow's position.
 */
using System;
using System.Threading;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace MCPSpider.Tests
{
    public class AgentTests : HostTest
    {
        [Fact]
        public void WithoutABridgeClientOnMcpPortTheSleepingSpiderIsHiddenAndChangesIgnored()
        {
            // With RequireMcp on, the stored McpPort=1 is not the bridge's port, so the spider
            // stays hidden and the first Send connects but shows nothing.
            Start("RequireMcp=True\n");
            Pump(0.3);
            Assert.DoesNotContain("<line", Capture());
            Send("Layer Walls");
            Assert.DoesNotContain("<line", Capture());

            // Points the MCP port option at the bridge; the client opened by Send above stays
            // connected, so the next change shows.
            Type("MCPPort " + Bridge.Port + "\n\n");
            RhinoApp.RunScript("MCPSpider", false);
            Pump(0.3);
            Send("Point 100,50,0");
            Assert.Equal("&gt; Point  +1 obj", BubbleText());

            Client.Close();
            // Short lingers let the spider hide again soon after the client leaves.
            SpiderSettings.BusyLinger = SpiderSettings.WaitLinger = 0.2;
            Assert.True(Until(() => !Capture().Contains("<line"), 5));
        }

        [Fact]
        public void AgentChangesBusyTheSpiderWhileTypedOnesAndItsOwnCommandDoNot()
        {
            Start();
            Pump(0.3);
            Type("Point 1,1,0\n");
            // Typed and run from Rhino's command line, so it counts as the user's and busies
            // nothing.
            RhinoApp.RunScript(RhinoApp.GetLine(), false);
            Pump(0.3);
            // The plug-in's own command, even over the bridge, leaves the spider asleep.
            Send("MCPSpider");
            Assert.Equal("z z", BubbleText());

            Send("Point 100,50,0");
            Assert.Equal("&gt; Point  +1 obj", BubbleText());
            // By these expectations a world point (x, y) lands at (400 + x, 300 − y): (100, 50)
            // gives (500, 250).
            Assert.True(Until(() => SpiderNear(500, 250), 3));
            Send("Layer Walls");
            Assert.Equal("&gt; Layer  layers", BubbleText());
            Send("Move 10,0,0");
            Assert.Equal("&gt; Move  ~1 edit", BubbleText());
            // Hide raises only the attributes event, yet counts as an edit like Move's replace.
            Send("Hide");
            Assert.Equal("&gt; Hide  ~1 edit", BubbleText());
            Send("Delete");
            Assert.Equal("&gt; Delete  -1 obj", BubbleText());
        }

        [Fact]
        public void PingBusiesTheSpiderAndWalksItToThePoint()
        {
            Start();
            Spider.Ping();
            Pump(0.1);
            Assert.Equal("working...", BubbleText());

            Spider.Ping("drawing", new Point3d(-200, 100, 0));
            Pump(0.1);
            Assert.Equal("drawing", BubbleText());
            Assert.True(Until(() => SpiderNear(200, 200), 3));
        }

        [Fact]
        public void ABlockedUiLoopCountsAsAgentWork()
        {
            Start();
            Pump(0.5);
            Assert.Equal("z z", BubbleText());
            RhinoApp.InvokeOnUiThread(new Action(() => Thread.Sleep(400)));
            Pump(0.1);
            Assert.Equal("working...", BubbleText());

            // The cursor moving over the window while the agent blocks the loop is not the user's.
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                RhinoApp.RunScript("Point 100,50,0", false);
                Mouse.Position = new PointF(30, 30);
                Thread.Sleep(400);
            }));
            Pump(0.1);
            Assert.Equal("&gt; Point  +1 obj", BubbleText());
            Pump(0.3);
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                Mouse.Position = new PointF(40, 40);
                Thread.Sleep(400);
            }));
            Pump(0.1);
            Assert.Equal("working...", BubbleText());
        }

        [Fact]
        public void AMouseMoveHoldsAgentSignalsOffForUserQuiet()
        {
            Start("UserQuiet=0.6\n");
            Pump(0.7);
            Mouse.Position = new PointF(10, 10);
            Pump(0.1);
            Send("Layer Walls");
            Assert.Equal("z z", BubbleText());

            // Now past the 0.6 s UserQuiet since the mouse move, so agent changes show again.
            Pump(0.6);
            Send("Layer Roof");
            Assert.Equal("&gt; Layer  layers", BubbleText());
        }
    }
}

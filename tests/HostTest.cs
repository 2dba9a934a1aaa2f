using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using MCPSpider.Example;
using McpBridge;
using Rhino;
using Xunit;

// The plug-in and the stand-in keep static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MCPSpider.Tests
{
    /// <summary>
    /// Each test starts the example host as its Rhino, with a settings file of its own and the
    /// bridge on a free port, and exits it afterwards.
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        protected readonly StringWriter Output = new StringWriter();
        private readonly string _settingsFile = Path.GetTempFileName();
        protected Bridge Bridge;
        protected TcpClient Client;

        /// <summary>
        /// Stored settings that each test starts from; a test's own lines come after and win.
        /// </summary>
        protected void Start(string settings = "")
        {
            File.WriteAllText(_settingsFile, "Enabled=True\nScale=1.25\nShowBubble=True\nHideWhenAsleep=False\n" +
                "RequireMcp=False\nMcpPort=1\nBusyLinger=2.5\nWaitLinger=25\nUserQuiet=0.2\n" + settings);
            Console.SetOut(Output);
            Bridge = Host.Start(_settingsFile, 0);
            Pump(0.1);
        }

        public void Dispose()
        {
            Client?.Dispose();
            Host.Exit();
            File.Delete(_settingsFile);
        }

        protected static void Pump(double seconds)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until)
            {
                RhinoApp.Wait();
                Thread.Sleep(1);
            }
        }

        protected static bool Until(Func<bool> done, double seconds)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(seconds);
            while (!done() && DateTime.UtcNow < until)
            {
                Pump(0.03);
            }
            return done();
        }

        /// <summary>
        /// An agent's command, sent over the bridge.
        /// </summary>
        protected void Send(string line)
        {
            Client = Client ?? new TcpClient(IPAddress.Loopback.ToString(), Bridge.Port);
            Client.GetStream().Write(Encoding.ASCII.GetBytes(line + "\n"));
            Pump(0.15);
        }

        /// <summary>
        /// Lines typed at Rhino's command line.
        /// </summary>
        protected static void Type(string lines)
        {
            RhinoApp.SetCommandLine(new StringReader(lines));
        }

        protected static string Capture()
        {
            return RhinoDoc.ActiveDoc.Views.ActiveView.CaptureToSvg();
        }

        protected static string BubbleText()
        {
            Match m = Regex.Match(Capture(), "<text[^>]*>([^<]*)</text>");
            return m.Success ? m.Groups[1].Value : null;
        }

        /// <summary>
        /// The spider's centre, found from its shadow: the first shape drawn, 4 R wide, centred 0.35 R
        /// right of and 0.5 R below the spider.
        /// </summary>
        protected static bool SpiderNear(double x, double y)
        {
            Match m = Regex.Match(Capture(), "<rect x=\"([^\"]+)\" y=\"([^\"]+)\" width=\"([^\"]+)\"");
            if (!m.Success) return false;
            double w = double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
            double r = w / 4;
            double sx = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) + w / 2 - 0.35 * r;
            double sy = double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) + w / 2 - 0.5 * r;
            return Math.Abs(sx - x) < r && Math.Abs(sy - y) < r;
        }
    }
}

/*
 * Checks the stored Enabled setting and the MCPSpider command, driven by lines typed at the
 * command line, against the running state, the stored settings, the console output and the drawn
 * head's size.
 */
using MCPSpider.Example;
using Rhino;
using Xunit;

namespace MCPSpider.Tests
{
    public class PlugInTests : HostTest
    {
        [Fact]
        public void StoredEnabledDecidesWhetherTheFirstIdleStartsTheSpider()
        {
            Start("Enabled=False\n");
            Assert.False(Spider.IsRunning);
            // Exits mid-test so the next Start begins a fresh host; Dispose exits once more at the
            // end.
            Host.Exit();

            Start("Enabled=True\n");
            Assert.True(Spider.IsRunning);
        }

        [Fact]
        public void CommandSavesAndAppliesOptionsAndSwitchesTheSpider()
        {
            Start();
            Type("Size 2\nSize 9\n\n");
            Assert.True(RhinoApp.RunScript("MCPSpider", false));
            // Size 9 leaves Scale at 2, so 9 is not taken; the empty line ends the options.
            Assert.Equal(2, MCPSpiderPlugIn.Instance.Settings.GetDouble("Scale", 0));
            Pump(0.1);
            // the head, a circle of R = 7 x Size
            Assert.Contains("width=\"28\" height=\"28\" rx=\"14\"", Capture());
            Assert.EndsWith("MCP Spider is on.\n", Output.ToString());

            Type("Spider\n\n");
            RhinoApp.RunScript("MCPSpider", false);
            Assert.False(Spider.IsRunning);
            Assert.EndsWith("MCP Spider is off.\n", Output.ToString());

            Type("Poke\n\n");
            RhinoApp.RunScript("MCPSpider", false);
            Assert.True(Spider.IsRunning);
            Assert.True(MCPSpiderPlugIn.Instance.Settings.GetBool("Enabled", false));

            Type("Escape\n");
            Assert.False(RhinoApp.RunScript("MCPSpider", false));
        }
    }
}

/*
 * Registers a Rhino plug-in that loads at startup, copies stored settings into static fields and
 * starts the spider on the first idle event when enabled; shutdown stops it. The settings live in
 * public static fields that Load fills from the plug-in's persistent store and Save writes back,
 * so Save has no effect until Load has run. The command shows the settings as options in a loop.
 * Each pick copies every value back, saves, starts or stops the spider to match Enabled, then
 * passes the settings on to it. Enter ends the loop, and any other non-option result cancels.
 */
using System;
using Rhino;
using Rhino.PlugIns;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Commands;

namespace MCPSpider
{
    /// Plug-In
    public class MCPSpiderPlugIn : Rhino.PlugIns.PlugIn
    {
        /// <summary>
        /// Set in the constructor, so it holds the most recently constructed plug-in object.
        /// </summary>
        public static MCPSpiderPlugIn Instance { get; private set; }

        public MCPSpiderPlugIn() { Instance = this; }

        public override PlugInLoadTime LoadTime
        {
            get { return PlugInLoadTime.AtStartup; }
        }

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            SpiderSettings.Load(Settings);
            // Starting is moved to the first idle event instead of being done inside OnLoad.
            RhinoApp.Idle += OnFirstIdle;
            return LoadReturnCode.Success;
        }

        private void OnFirstIdle(object sender, EventArgs e)
        {
            // The handler unsubscribes itself first, so the start check runs only once per
            // session.
            RhinoApp.Idle -= OnFirstIdle;
            if (SpiderSettings.Enabled) Spider.Start();
        }

        protected override void OnShutdown() { Spider.Stop(); base.OnShutdown(); }
    }

    /// Persisted settings
    public static class SpiderSettings
    {
        /// <summary>
        /// These values act as defaults, because Load passes each field's current value as the
        /// fallback when a key is missing from the store.
        /// </summary>
        public static bool Enabled = true;
        public static double Scale = 1.25;
        public static bool ShowBubble = true;
        public static bool HideWhenAsleep = false;
        public static bool RequireMcp = true;   // hide when no MCP client is connected
        public static int McpPort = 1999;

        // timing, all in seconds
        public static double BusyLinger = 2.5;
        public static double WaitLinger = 25;
        public static double UserQuiet = 1.2;
        public static double StallMin = 0.15;

        /// <summary>
        /// The store handed in by Load; Save writes to it and returns early while it is still null.
        /// </summary>
        private static PersistentSettings _s;

        public static void Load(PersistentSettings s)
        {
            _s = s;
            Enabled = s.GetBool("Enabled", Enabled);
            Scale = s.GetDouble("Scale", Scale);
            ShowBubble = s.GetBool("ShowBubble", ShowBubble);
            HideWhenAsleep = s.GetBool("HideWhenAsleep", HideWhenAsleep);
            RequireMcp = s.GetBool("RequireMcp", RequireMcp);
            McpPort = s.GetInteger("McpPort", McpPort);
            BusyLinger = s.GetDouble("BusyLinger", BusyLinger);
            WaitLinger = s.GetDouble("WaitLinger", WaitLinger);
            UserQuiet = s.GetDouble("UserQuiet", UserQuiet);
        }

        public static void Save()
        {
            if (_s == null) return;
            _s.SetBool("Enabled", Enabled);
            _s.SetDouble("Scale", Scale);
            _s.SetBool("ShowBubble", ShowBubble);
            _s.SetBool("HideWhenAsleep", HideWhenAsleep);
            _s.SetBool("RequireMcp", RequireMcp);
            _s.SetInteger("McpPort", McpPort);
            _s.SetDouble("BusyLinger", BusyLinger);
            _s.SetDouble("WaitLinger", WaitLinger);
            _s.SetDouble("UserQuiet", UserQuiet);
        }
    }

    /// The "MCPSpider" command in Rhino
    [System.Runtime.InteropServices.Guid("3e4469a4-e288-41a3-b199-f61a62c4ebf7")]
    public class MCPSpiderCommand : Rhino.Commands.Command
    {
        public override string EnglishName { get { return "MCPSpider"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var gs = new Rhino.Input.Custom.GetOption();
            gs.SetCommandPrompt("MCP Spider settings. Press Enter when done");
            // With this set, pressing Enter returns Nothing, which is the normal way out of the
            // loop below.
            gs.AcceptNothing(true);

            while (true)
            {
                // The options are cleared and rebuilt on each pass so they show the values saved
                // on the previous pass.
                gs.ClearCommandOptions();
                var optEnabled = new Rhino.Input.Custom.OptionToggle(SpiderSettings.Enabled, "Off", "On");
                // Typed sizes are held between 0.3 and 5.0, and the port below between 1 and
                // 65535.
                var optScale = new Rhino.Input.Custom.OptionDouble(SpiderSettings.Scale, 0.3, 5.0);
                var optBubble = new Rhino.Input.Custom.OptionToggle(SpiderSettings.ShowBubble, "Off", "On");
                var optHide = new Rhino.Input.Custom.OptionToggle(SpiderSettings.HideWhenAsleep, "No", "Yes");
                var optMcp = new Rhino.Input.Custom.OptionToggle(SpiderSettings.RequireMcp, "No", "Yes");
                var optPort = new Rhino.Input.Custom.OptionInteger(SpiderSettings.McpPort, 1, 65535);
                var optWait = new Rhino.Input.Custom.OptionDouble(SpiderSettings.WaitLinger, 1.0, 600.0);

                gs.AddOptionToggle("Spider", ref optEnabled);
                gs.AddOptionDouble("Size", ref optScale);
                gs.AddOptionToggle("Bubble", ref optBubble);
                gs.AddOptionToggle("HideWhenAsleep", ref optHide);
                gs.AddOptionToggle("OnlyWhenMCPConnected", ref optMcp);
                gs.AddOptionInteger("MCPPort", ref optPort);
                gs.AddOptionDouble("SecondsBeforeNap", ref optWait);
                // Poke carries no value; its index is kept so the picked index can be compared
                // with it.
                int iPoke = gs.AddOption("Poke");

                var res = gs.Get();
                if (res == Rhino.Input.GetResult.Nothing) break;
                // Results such as Escape cancel, but values saved on earlier passes stay saved.
                if (res != Rhino.Input.GetResult.Option) return Result.Cancel;

                int picked = gs.OptionIndex();
                // Every option is copied back whichever one was picked, since the changed one is
                // not tracked separately.
                SpiderSettings.Enabled = optEnabled.CurrentValue;
                SpiderSettings.Scale = optScale.CurrentValue;
                SpiderSettings.ShowBubble = optBubble.CurrentValue;
                SpiderSettings.HideWhenAsleep = optHide.CurrentValue;
                SpiderSettings.RequireMcp = optMcp.CurrentValue;
                SpiderSettings.McpPort = optPort.CurrentValue;
                SpiderSettings.WaitLinger = optWait.CurrentValue;
                SpiderSettings.Save();

                // Brings the running state in line with Enabled; ApplySettings then does nothing
                // when the spider is stopped.
                if (SpiderSettings.Enabled && !Spider.IsRunning) Spider.Start();
                if (!SpiderSettings.Enabled && Spider.IsRunning) Spider.Stop();
                Spider.ApplySettings();

                if (picked == iPoke)
                {
                    // Poke turns a stopped spider on. For example, with the spider off, it sets
                    // Enabled to true, saves, starts the spider, then pings "hi!".
                    if (!Spider.IsRunning) { SpiderSettings.Enabled = true; SpiderSettings.Save(); Spider.Start(); }
                    Spider.Ping("hi!");
                }
            }

            RhinoApp.WriteLine("MCP Spider is {0}.", Spider.IsRunning ? "on" : "off");
            return Result.Success;
        }
    }
}

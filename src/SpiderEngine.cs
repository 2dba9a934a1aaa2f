/*
 * Animates an on-screen spider that reacts to agent activity. Start creates the drawing conduit,
 * subscribes to document, command and keyboard events, and starts a UI timer. Each timer tick
 * gathers those events, a stalled-thread check, mouse movement and a periodic MCP TCP check into a
 * single "last signal" time. UpdateState turns the time since that signal into a Busy, Wait or
 * Sleep state and a target point. Move then slides and turns the body toward the target, StepGait
 * places the feet, and Draw paints everything in viewport pixels from the same fields.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net.NetworkInformation;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.UI;

namespace MCPSpider
{
    /// <summary>
    /// The spider itself: state machine, movement, IK gait, drawing.
    /// All sizes are in PIXELS (2D screen space), independent of the
    /// viewport camera, so the spider never shrinks or grows when you
    /// zoom. It also never enters the 3D scene — everything goes through
    /// DisplayPipeline in a conduit.
    /// </summary>
    internal class SpiderEngine
    {
        /// <summary>
        /// Sets the timer interval to one thirtieth of a second, and seeds GapEma as the expected
        /// gap between ticks.
        /// </summary>
        private const double Fps = 30.0;

        // Leg layout, front to back:
        //   Ha: hip angle off the body axis (deg)
        //   Fa: foot direction (deg)  Reach: in R
        private static readonly double[,] LegLayout = new double[,]
        {
            { 38, 40, 4.4 },  // 0 front
            { 66, 74, 4.1 },  // 1 middle-front
            { 106, 118, 2.6 }, // 2 middle-rear
            { 136, 150, 2.9 }, // 3 rear
        };

        // ---- palette ----
        private static readonly Color CBody = Color.FromArgb(255, 217, 119, 87);
        private static readonly Color CBodyDark = Color.FromArgb(255, 160, 80, 56);
        private static readonly Color COutline = Color.FromArgb(255, 48, 32, 26);
        private static readonly Color CLeg = Color.FromArgb(255, 74, 48, 38);
        private static readonly Color CEye = Color.FromArgb(255, 20, 14, 12);
        private static readonly Color CGlint = Color.FromArgb(255, 255, 246, 232);
        private static readonly Color CShadow = Color.FromArgb(55, 0, 0, 0);
        private static readonly Color CBubbleBg = Color.FromArgb(230, 32, 27, 25);
        private static readonly Color CBubbleFg = Color.FromArgb(255, 250, 240, 228);

        /// <summary>
        /// Picks the random wander targets, the pause lengths and the per-frame shake offsets.
        /// </summary>
        private readonly Random _rng = new Random();
        /// <summary>
        /// Now reads seconds from this clock, which starts at construction. Every stored time, such
        /// as LastSignal, PauseUntil, LabelUntil and LastInput, uses the same clock, so they can be
        /// compared directly.
        /// </summary>
        private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
        private double Now => _clock.Elapsed.TotalSeconds;

        // body size in pixels: 7 x Scale x screen scale
        private double R;

        // position (body-center) & heading
        private double X, Y;
        /// <summary>
        /// Heading in radians in screen coordinates, where y grows downward. Local +x is the
        /// spider's forward direction, and LocalToWorld rotates by this angle.
        /// </summary>
        private double Theta;
        /// <summary>
        /// Smoothed velocity in pixels per second. Move eases it toward the demanded velocity and
        /// integrates position from it. StepGait reads it to predict where feet should land.
        /// </summary>
        private double Vx, Vy;

        // spider state machine
        private SpiderState State = SpiderState.Sleep;
        /// <summary>
        /// True once the spider is asleep and has reached the corner with its legs tucked. While it
        /// holds, TickInner skips simulation and Visible may hide the spider.
        /// </summary>
        private bool Settled;

        // scurry target
        private double[] Target;

        // point an agent action asked the spider to visit next
        private double[] GoalPt;

        // Agent signal
        private double PauseUntil;
        /// <summary>
        /// Set when a Busy target is reached. Cleared when PauseUntil passes or the state changes.
        /// While set, Draw shakes the body and jiggles the front legs.
        /// </summary>
        private bool Working;            // inside a brief "operation"
        /// <summary>
        /// Draw shows Label in the bubble only while Now is before this time, which Signal sets 2.5
        /// s ahead.
        /// </summary>
        private double LabelUntil;
        private string Label = "";
        /// <summary>
        /// Starts far in the past, so the first UpdateState sees a huge gap and picks Sleep.
        /// </summary>
        private double LastSignal = -1e9;
        /// <summary>
        /// Starts at 0 on the same clock as Now. AgentOk therefore rejects every agent signal until
        /// UserQuiet seconds after construction.
        /// </summary>
        private double LastInput;

        // stall detector: a tick gap well above the running average means
        // the UI thread was blocked, which counts as agent activity
        private double GapEma = 1.0 / Fps;
        /// <summary>
        /// LastTick is the time of the current tick and PrevTick the one before it. AgentOk is
        /// judged at PrevTick, so any input recorded after the previous tick makes the difference
        /// negative and vetoes the signal.
        /// </summary>
        private double LastTick, PrevTick;
        /// <summary>
        /// Starts true and is refreshed at most every 3 s by CheckMcp. When RequireMcp is on, a
        /// false value blocks agent signals and hides the sleeping spider.
        /// </summary>
        private bool McpOk = true;

        // document activity collected by the event handlers
        private int NAdd, NDel, NMod, NLayer;
        /// <summary>
        /// English name of the most recent non-spider command since the last tick. Null means no
        /// command ran, and TickInner clears it after reporting.
        /// </summary>
        private string CmdName;
        /// <summary>
        /// Id of the most recently added object. The tick uses it to aim the spider at that
        /// object's bounding-box centre.
        /// </summary>
        private Guid LastNewId = Guid.Empty;

        // viewport / redraw bookkeeping
        private Guid VpId = Guid.Empty;
        /// <summary>
        /// Set by any change that needs a repaint. Cleared in TickInner right before the active
        /// view is redrawn, so at most one redraw happens per tick.
        /// </summary>
        private bool NeedRedraw = true;
        /// <summary>
        /// Visibility at the previous tick. A change forces a redraw so that hiding or showing the
        /// spider takes effect even when nothing is moving.
        /// </summary>
        private bool WasVisible;

        /// <summary>
        /// Created and enabled in Start, disabled in Stop.
        /// </summary>
        private SpiderConduit _conduit;
        /// <summary>
        /// Runs OnTick every 1/Fps seconds from Start until Stop.
        /// </summary>
        private UITimer _timer;

        // --- the leg pattern (fixed local frame, cephalothorax at origin) ---
        private readonly List<Leg> Legs = new List<Leg>();
        /// <summary>
        /// Multiplies each leg's rest reach in RestWorld. UpdateState eases it toward 0.55 or 1 on
        /// every tick.
        /// </summary>
        private double Curl = 0.55;      // 0.55 tucked when asleep, 1 spread out while active

        public SpiderEngine()
        {
            // ApplySettings runs before any legs exist, so here it only sets R. The feet are
            // placed below once Legs is filled.
            ApplySettings();
            ViewSize(out double vw, out double vh);
            // Starts at the same lower-right sleep corner that UpdateState targets, for example 42
            // px in from each edge when R is 7.
            double margin = 6 * R;
            X = vw - margin;
            Y = vh - margin;
            // Minus 135 degrees with y pointing down makes the spider face up and to the left.
            Theta = -Math.PI * 0.75;
            LastTick = PrevTick = Now;

            for (int s = -1; s <= 1; s += 2)
            {
                for (int k = 0; k < 4; k++)
                {
                    var leg = new Leg();
                    leg.Side = s;
                    leg.K = k;
                    // Alternates groups so the gait is an alternating tetrapod. On the left side
                    // (s = -1), k = 0..3 gives groups 0,1,0,1; on the right side it gives 1,0,1,0.
                    // Diagonal neighbours therefore step together.
                    leg.Group = (k + (s < 0 ? 0 : 1)) % 2;
                    leg.Ha = LegLayout[k, 0] * Math.PI / 180.0;
                    leg.Fa = LegLayout[k, 1] * Math.PI / 180.0;
                    leg.Reach = LegLayout[k, 2];
                    // Curl is still at its tucked 0.55 here, so every foot starts in the folded
                    // sleeping pose.
                    RestWorld(leg, out leg.FootX, out leg.FootY);
                    Legs.Add(leg);
                }
            }
        }

        public void ApplySettings()
        {
            // Eto.Forms.Screen gives the primary monitor's device-independent
            // scale, so the spider keeps its size on scaled displays.
            double screenScale = 1.0;
            try
            {
                // LogicalPixelSize is the primary screen's scale factor. On a 150 % display it is
                // 1.5, which makes R 10.5 px at Scale 1.
                screenScale = Eto.Forms.Screen.PrimaryScreen.LogicalPixelSize;
            }
            catch
            {
                // no screen — keep 1.0
            }

            // Guards against a zero or negative scale, which would collapse the spider to nothing.
            if (screenScale <= 0.0)
            {
                screenScale = 1.0;
            }

            double r = 7.0 * SpiderSettings.Scale * screenScale;
            // Only a real size change moves the feet. Otherwise the feet keep their current step
            // positions instead of snapping back to rest.
            if (Math.Abs(r - R) > 1e-6)
            {
                R = r;
                foreach (Leg leg in Legs)
                {
                    RestWorld(leg, out leg.FootX, out leg.FootY);
                }
            }
            // Zero makes the next tick re-run the MCP connection check at once, so a changed port
            // or RequireMcp takes effect right away.
            NextMcpCheck = 0.0;
            NeedRedraw = true;
        }

        public void Start()
        {
            _conduit = new SpiderConduit(this) { Enabled = true };

            // Each handler below only bumps a counter or records a time or id. TickInner reads and
            // resets them, so these events do no work beyond recording.
            RhinoDoc.AddRhinoObject += OnAdd;
            RhinoDoc.DeleteRhinoObject += OnDel;
            RhinoDoc.ReplaceRhinoObject += OnReplace;
            RhinoDoc.ModifyObjectAttributes += OnAttr;
            RhinoDoc.LayerTableEvent += OnLayer;
            Rhino.Commands.Command.BeginCommand += OnCmd;
            RhinoApp.KeyboardEvent += OnKey;

            // The timer starts last, after the conduit and the handlers are in place, so the first
            // tick finds everything it reads.
            _timer = new UITimer { Interval = 1.0 / Fps };
            _timer.Elapsed += OnTick;
            _timer.Start();
            // Draws the first frame without waiting for a tick.
            RedrawAll();
        }

        public void Stop()
        {
            // Timer shutdown failures are swallowed, so the event unsubscription and conduit
            // disable below still run.
            try
            {
                _timer?.Stop();
                if (_timer != null)
                {
                    _timer.Elapsed -= OnTick;
                }
            }
            catch
            {
            }

            RhinoDoc.AddRhinoObject -= OnAdd;
            RhinoDoc.DeleteRhinoObject -= OnDel;
            RhinoDoc.ReplaceRhinoObject -= OnReplace;
            RhinoDoc.ModifyObjectAttributes -= OnAttr;
            RhinoDoc.LayerTableEvent -= OnLayer;
            Rhino.Commands.Command.BeginCommand -= OnCmd;
            RhinoApp.KeyboardEvent -= OnKey;
            if (_conduit != null)
            {
                _conduit.Enabled = false;
            }

            // Repaints the views after the conduit is disabled, so the last spider frame is erased
            // from the screen.
            RedrawAll();
        }

        public void Ping(string text, Point3d? world)
        {
            // An empty or null text falls back to "working...". The call always refreshes
            // LastSignal, which keeps or puts the spider in Busy.
            Signal(string.IsNullOrEmpty(text) ? "working..." : text);
            if (world.HasValue)
            {
                // Aiming is skipped silently when the point projects outside the active viewport.
                AimAtWorld(world.Value);
            }
        }

        /// <summary>
        /// Only the latest added id is kept. When a command adds many objects, the spider heads for
        /// the last one.
        /// </summary>
        private void OnAdd(object s, RhinoObjectEventArgs e) { NAdd++; LastNewId = e.ObjectId; }
        private void OnDel(object s, RhinoObjectEventArgs e) { NDel++; }
        private void OnReplace(object s, RhinoReplaceObjectEventArgs e) { NMod++; }
        private void OnAttr(object s, RhinoModifyObjectAttributesEventArgs e) { NMod++; }
        private void OnLayer(object s, LayerTableEventArgs e) { NLayer++; }

        private void OnCmd(object s, CommandEventArgs e)
        {
            string name = e.CommandEnglishName ?? "command";
            // Commands whose English name starts with MCPSpider, in any case, are not reported as
            // activity.
            if (name.StartsWith("MCPSpider", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            CmdName = name;
        }

        private void OnKey(int key)
        {
            // Taking the parameterless time means any key, including modifiers, marks user
            // activity. AgentOk then suppresses agent signals for UserQuiet seconds.
            LastInput = Now;     // any keyboard activity counts as user activity
        }

        private int Errors;

        internal void Error(Exception ex)
        {
            Errors++;
            // Only the first error's message is printed, so a failure repeating on every tick does
            // not flood the command line.
            if (Errors == 1)
            {
                RhinoApp.WriteLine("MCP Spider error: " + ex.Message);
            }

            // Past 60 errors, disabling is posted to the UI thread rather than run inside the
            // failing tick.
            if (Errors > 60)
            {
                RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    Spider.Disable("too many errors, turned off");
                }));
            }
        }

        private static RhinoView ActiveView()
        {
            return RhinoDoc.ActiveDoc?.Views.ActiveView;
        }

        private void ViewSize(out double w, out double h)
        {
            RhinoView view = ActiveView();
            if (view == null)
            {
                // Falls back to 800 x 600 when no view exists, so the constructor and Bubble still
                // get usable bounds.
                w = 800;
                h = 600;
                return;
            }

            Size size = view.ActiveViewport.Size;
            w = size.Width;
            h = size.Height;
        }

        private static void RedrawAll()
        {
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        private bool AgentOk(double tRef)
        {
            // While MCP is required but not connected, no activity counts as agent work.
            if (SpiderSettings.RequireMcp && !McpOk)
            {
                return false;
            }
            // A strict greater-than test. With UserQuiet at 2 s, input 1.9 s before tRef vetoes
            // the signal, and input 2.1 s before allows it.
            return (tRef - LastInput) > SpiderSettings.UserQuiet;
        }

        private void Signal(string label)
        {
            // The time is always refreshed, even with an empty label. Busy therefore lasts
            // BusyLinger seconds from the most recent signal.
            LastSignal = Now;
            if (!string.IsNullOrEmpty(label))
            {
                Label = label;
                // An empty label leaves the previous Label and LabelUntil untouched.
                LabelUntil = LastSignal + 2.5;
            }
        }

        private void AimAtWorld(Point3d pt)
        {
            RhinoView view = ActiveView();
            if (view == null)
            {
                return;
            }

            // Converts to viewport client pixels, the same space X and Y use.
            Point2d c = view.ActiveViewport.WorldToClient(pt);
            ViewSize(out double w, out double h);
            // Points off-screen, or behind the camera and projected outside the view, are ignored,
            // so the spider never chases a target it cannot reach.
            if (c.X >= 0 && c.X <= w && c.Y >= 0 && c.Y <= h)
            {
                GoalPt = new double[] { c.X, c.Y };
            }
        }

        // The MCP bridge counts as present while a TCP connection on its
        // local port is established.
        private double NextMcpCheck;

        private bool CheckMcp()
        {
            try
            {
                int port = SpiderSettings.McpPort;
                // Looks at the local port of every active TCP connection. The bridge counts as
                // present only if one of them on McpPort is in the Established state.
                foreach (TcpConnectionInformation c in IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections())
                {
                    if (c.LocalEndPoint.Port == port && c.State == TcpState.Established)
                    {
                        return true;
                    }
                }
                return false;
            }
            catch
            {
                // When the connection table cannot be read, the bridge is assumed present, so
                // RequireMcp cannot then hide or mute the spider.
                return true;
            }
        }

        // user activity = the mouse cursor moved, or a button is down,
        // while the cursor is over the Rhino main window.
        private int[] LastMouse;

        private void TrackUser(double t)
        {
            try
            {
                // Screen coordinates, which are compared with the main window's screen bounds
                // below.
                Eto.Drawing.PointF p = Eto.Forms.Mouse.Position;
                // Stays true if the window or its bounds cannot be read, so movement is still
                // counted.
                bool inside = true;
                try
                {
                    Window w = RhinoEtoApp.MainWindow;
                    if (w != null)
                    {
                        Eto.Drawing.Rectangle b = w.Bounds;
                        inside = p.X >= b.X && p.X <= b.X + b.Width &&
                                 p.Y >= b.Y && p.Y <= b.Y + b.Height;
                    }
                }
                catch
                {
                }

                int[] cur = new int[] { (int)p.X, (int)p.Y };
                if (inside)
                {
                    // The && binds tighter than ||, so a held button counts even on the first
                    // call, when LastMouse is null. Any movement of at least one whole pixel also
                    // counts.
                    if (LastMouse != null && Math.Abs(cur[0] - LastMouse[0]) + Math.Abs(cur[1] - LastMouse[1]) > 0 ||
                        Eto.Forms.Mouse.Buttons != MouseButtons.None)
                    {
                        LastInput = t;
                    }
                }
                // Updated even when the cursor is outside the window. Re-entering the window is
                // then compared with the last outside position.
                LastMouse = cur;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Rotates the local offset by Theta and translates it by the body centre. For example,
        /// with Theta = pi/2, local (1, 0) maps to (X, Y + 1), which is straight down on screen.
        /// </summary>
        private void LocalToWorld(double lx, double ly, out double wx, out double wy)
        {
            double c = Math.Cos(Theta);
            double s = Math.Sin(Theta);
            wx = X + c * lx - s * ly;
            wy = Y + s * lx + c * ly;
        }

        /// <summary>
        /// The cephalothorax centre lies 0.7 R ahead of the body origin. Hips, eyes and chelicerae
        /// are placed relative to it, and the abdomen extends behind the origin.
        /// </summary>
        private double CephLocal => 0.7 * R;

        private void HipWorld(Leg leg, out double x, out double y)
        {
            // The hips sit on a circle of radius 0.85 R around the cephalothorax. Side mirrors the
            // y offset between the left and right legs.
            double b = 0.85 * R;
            LocalToWorld(CephLocal + b * Math.Cos(leg.Ha), leg.Side * b * Math.Sin(leg.Ha), out x, out y);
        }

        private void RestWorld(Leg leg, out double x, out double y)
        {
            double b = 0.85 * R;
            // The rest foot is the hip plus Reach·R·Curl along the foot direction Fa. For the
            // front leg with R = 7 and Curl = 1, that is 30.8 px out.
            double reach = leg.Reach * R * Curl;
            LocalToWorld(
                CephLocal + b * Math.Cos(leg.Ha) + reach * Math.Cos(leg.Fa),
                leg.Side * (b * Math.Sin(leg.Ha) + reach * Math.Sin(leg.Fa)),
                out x, out y);
        }

        private static double Clamp(double v, double lo, double hi)
        {
            return v < lo ? lo : (v > hi ? hi : v);
        }

        private static double Smooth(double u)
        {
            // Smoothstep gives zero slope at both ends, so steps ease in and out. For example, u =
            // 0.25 gives 0.156 and u = 0.5 gives 0.5.
            return u * u * (3 - 2 * u);
        }

        private static double AngDiff(double a, double b)
        {
            // The C# % keeps the sign of the dividend, so negative results are wrapped below. The
            // final value lies in [-pi, pi). Example: a = 0.1, b = 2pi - 0.1 gives a-b+pi =
            // 0.2-pi, about -2.94; adding 2pi gives 3.34; subtracting pi gives 0.2.
            double d = ((a - b + Math.PI) % (2 * Math.PI));
            if (d < 0)
            {
                d += 2 * Math.PI;
            }

            return d - Math.PI;
        }

        private double Uniform(double a, double b)
        {
            return a + _rng.NextDouble() * (b - a);
        }

        private bool Visible
        {
            get
            {
                // Only the settled sleeper is hidden. A spider still walking to its corner stays
                // visible even with HideWhenAsleep on.
                if (State == SpiderState.Sleep && Settled && SpiderSettings.HideWhenAsleep)
                {
                    return false;
                }

                if (SpiderSettings.RequireMcp && !McpOk && State == SpiderState.Sleep)
                {
                    return false;
                }

                return true;
            }
        }

        private void OnTick(object sender, EventArgs e)
        {
            try
            {
                // Any exception is counted by Error rather than escaping the timer callback, so
                // one bad tick does not stop the timer.
                TickInner();
            }
            catch (Exception ex)
            {
                Error(ex);
            }
        }

        private void TickInner()
        {
            double t = Now;
            // This is the raw gap, used for stall detection. The simulation below uses a capped
            // copy.
            double dt = t - LastTick;
            PrevTick = LastTick;
            LastTick = t;

            if (t >= NextMcpCheck)
            {
                bool prev = McpOk;
                McpOk = CheckMcp();
                // The connection table is scanned at most every 3 s, because listing TCP
                // connections is too costly to do 30 times a second.
                NextMcpCheck = t + 3.0;
                if (prev != McpOk)
                {
                    NeedRedraw = true;
                }
            }

            // A tick gap far above the running average means the UI thread
            // was blocked; treat that as agent work.
            double stallGap = Math.Max(SpiderSettings.StallMin, GapEma * 4.0);
            // With GapEma near 1/30 s, the gap must exceed max(StallMin, about 0.13 s). A stalled
            // gap is kept out of the average, so long blocks do not raise the threshold.
            if (dt > stallGap)
            {
                if (AgentOk(PrevTick))
                {
                    Signal("working...");
                }
            }
            else
            {
                // Exponential average with weight 0.1. For example, 0.0333 and a 0.05 s tick give
                // 0.035.
                GapEma = GapEma * 0.9 + dt * 0.1;
            }

            // document activity since the last tick
            if (NAdd > 0 || NDel > 0 || NMod > 0 || NLayer > 0 || CmdName != null)
            {
                // User-driven changes fail this check and are dropped, not deferred, because the
                // counters are cleared below either way.
                if (AgentOk(PrevTick))
                {
                    var parts = new List<string>();
                    if (CmdName != null) parts.Add("> " + CmdName);
                    if (NAdd > 0) parts.Add("+" + NAdd + " obj");
                    if (NDel > 0) parts.Add("-" + NDel + " obj");
                    if (NMod > 0) parts.Add("~" + NMod + " edit");
                    if (NLayer > 0) parts.Add("layers");
                    // Joins the parts in a fixed order. For example, a Box command that adds one
                    // object gives "> Box  +1 obj".
                    Signal(string.Join("  ", parts));

                    if (LastNewId != Guid.Empty)
                    {
                        // Looks the id up again at tick time. The object may already be deleted,
                        // and then the aim is skipped.
                        RhinoObject obj = RhinoDoc.ActiveDoc?.Objects.FindId(LastNewId);
                        if (obj?.Geometry != null)
                        {
                            BoundingBox bb = obj.Geometry.GetBoundingBox(false);
                            if (bb.IsValid)
                            {
                                AimAtWorld(bb.Center);
                            }
                        }
                    }
                }

                NAdd = NDel = NMod = NLayer = 0;
                CmdName = null;
                LastNewId = Guid.Empty;
            }

            // The mouse is read after the checks above, so a move seen at this tick counts from the
            // next one and cannot cancel the agent work of a blocked UI thread.
            TrackUser(t);

            // ---- viewport ----
            RhinoView view = ActiveView();
            if (view == null)
            {
                return;
            }

            Guid vp = view.ActiveViewport.Id;
            if (vp != VpId)
            {
                // When the active viewport changes, every view is repainted, so the spider left in
                // the old viewport is erased. On the first tick VpId is empty and there is nothing
                // to erase.
                if (VpId != Guid.Empty)
                {
                    RedrawAll();
                }

                VpId = vp;
                NeedRedraw = true;
            }

            ViewSize(out double w, out double h);
            double margin = 3 * R;
            // Keeps the body 3 R inside the view. Math.Max stops the range from inverting in a
            // view narrower than 6 R, where the spider pins at the margin.
            X = Clamp(X, margin, Math.Max(margin, w - margin));
            Y = Clamp(Y, margin, Math.Max(margin, h - margin));

            // Runs before Move, so a state change resets Target, Working and PauseUntil before
            // this tick's motion.
            UpdateState(t, w, h);

            // clamp the step so a heavy frame never makes the spider jump
            double simDt = Math.Min(dt, 0.05);
            // A settled sleeper is neither simulated nor redrawn, which leaves the viewport idle.
            if (State != SpiderState.Sleep || !Settled)
            {
                Move(simDt, t);
                StepGait(simDt);
                NeedRedraw = true;
            }

            bool vis = Visible;
            if (vis != WasVisible)
            {
                WasVisible = vis;
                NeedRedraw = true;
            }

            if (NeedRedraw)
            {
                NeedRedraw = false;
                // Only the active view is redrawn, and Draw paints only in viewport VpId.
                view.Redraw();
            }
        }

        private void UpdateState(double t, double w, double h)
        {
            // Busy right after a signal, then Wait, then Sleep.
            double since = t - LastSignal;
            // For example, with BusyLinger 4 and WaitLinger 6, since = 3 gives Busy, 7 gives Wait
            // and 12 gives Sleep.
            SpiderState newState;
            if (since < SpiderSettings.BusyLinger) {
                newState = SpiderState.Busy;
            } else if (since < SpiderSettings.BusyLinger + SpiderSettings.WaitLinger) {
                newState = SpiderState.Wait;
            } else {
                newState = SpiderState.Sleep;
            }

            // state transitions
            if (newState != State)
            {
                State = newState;
                // Clears the old target and pause, so the new state picks its own motion straight
                // away.
                Target = null;
                Working = false;
                PauseUntil = 0.0;
                Settled = false;
                NeedRedraw = true;
            }

            // Asleep: walk to the lower-right corner and tuck the legs in.
            // Otherwise visit the agent's goal point (while busy) or pick
            // random spots to scurry to.
            double margin = 6 * R;
            if (newState == SpiderState.Sleep)
            {
                // Re-set on every Sleep tick, so the corner follows view resizes and overrides any
                // target left over from Move.
                Target = new double[] { w - margin, h - margin };
                // Eases 8 % of the remaining gap per tick. Starting from 1.0, about 38 ticks,
                // roughly 1.3 s, bring Curl within the 0.02 that Move requires to settle.
                Curl += (0.55 - Curl) * 0.08;
            }
            else
            {
                Curl += (1.0 - Curl) * 0.15; // unrolled: scurrying at the living spread
                // A pending goal replaces any target or pause at once. A goal that arrives while
                // not Busy stays stored until the next Busy tick.
                if (newState == SpiderState.Busy && GoalPt != null)
                {
                    Target = GoalPt;
                    GoalPt = null;
                    PauseUntil = 0.0;
                    Working = false;
                }
                // A new target is chosen only after the pause that Move set on arrival has passed.
                if (Target == null && t >= PauseUntil)
                {
                    if (newState == SpiderState.Busy)
                    {
                        // Busy picks anywhere in the view inside the 6 R margins, which gives long
                        // scurries across the screen.
                        Target = new double[]
                        {
                            Uniform(margin, Math.Max(margin, w - margin)),
                            Uniform(margin, Math.Max(margin, h - margin))
                        };
                    }
                    else
                    {
                        // Wait picks a nearby spot within about ±160 px by ±120 px, clamped inside
                        // the margins.
                        Target = new double[]
                        {
                            Clamp(X + Uniform(-160, 160), margin, Math.Max(margin, w - margin)),
                            Clamp(Y + Uniform(-120, 120), margin, Math.Max(margin, h - margin))
                        };
                    }
                    Working = false;
                }
            }
        }

        private void Move(double dt, double t)
        {
            // With R = 7 these are 280, 56 and 98 px/s for Busy, Wait and Sleep.
            double speed = (State == SpiderState.Busy ? 40.0 :
                            (State == SpiderState.Wait ? 8.0 : 14.0)) * R;

            double vx = 0.0;
            double vy = 0.0;
            if (Target != null)
            {
                double dx = Target[0] - X;
                double dy = Target[1] - Y;
                double d = Math.Sqrt(dx * dx + dy * dy);
                // Arrival radius of 0.6 R. Each state then sets its own pause, and Busy also sets
                // Working for the digging animation.
                if (d < 0.6 * R)
                {
                    Target = null;
                    if (State == SpiderState.Busy)
                    {
                        Working = true;
                        PauseUntil = t + Uniform(0.3, 0.9);
                    }
                    else if (State == SpiderState.Wait)
                    {
                        PauseUntil = t + Uniform(1.0, 2.8);
                    }
                    else
                    {
                        // Arriving at the corner only counts as settled once the legs are tucked.
                        // Otherwise the Sleep check below repeats it on later ticks until Curl has
                        // converged.
                        Settled = Math.Abs(Curl - 0.55) < 0.02;
                    }
                }
                else
                {
                    // Full speed beyond 5 R, then linear slowdown. At 2.5 R the speed is half, so
                    // the body eases into the target.
                    double s = speed * Math.Min(1.0, d / (5 * R));
                    vx = dx / d * s;
                    vy = dy / d * s;

                    double heading = Math.Atan2(dy, dx);
                    double want = heading;

                    // SCURRY IS TRANSLATION, NOT STEERING. A real scurry
                    // slides: the body keeps its angle and goes sideways
                    // when that is closer than turning to face the target.
                    if (State == SpiderState.Busy)
                    {
                        // Chooses among facing the target and the two sideways headings, whichever
                        // is closest to the current Theta. Example: Theta 0 and a target straight
                        // up (heading -pi/2) gives candidates -pi and 0; 0 needs no turn, so the
                        // spider slides sideways.
                        double best = Math.Abs(AngDiff(heading, Theta));
                        var cands = new double[] { heading - Math.PI / 2, heading + Math.PI / 2 };
                        foreach (double c in cands)
                        {
                            double da = Math.Abs(AngDiff(c, Theta));
                            if (da < best)
                            {
                                best = da;
                                want = c;
                            }
                        }
                    }

                    // No turning within 2 R of the target, so the final approach does not spin the
                    // body.
                    if (d > 2 * R)
                    {
                        double diff = AngDiff(want, Theta);
                        // Turn rate is capped at 9 rad/s while Busy and 4 rad/s otherwise, scaled
                        // by the step time.
                        double maxTurn = (State == SpiderState.Busy ? 9.0 : 4.0) * dt;
                        Theta += Clamp(diff, -maxTurn, maxTurn);
                    }
                }
            }
            else if (State == SpiderState.Sleep)
            {
                Settled = Math.Abs(Curl - 0.55) < 0.02;
            }
            else if (State == SpiderState.Wait)
            {
                // With no target while waiting, the heading sways slowly back and forth in place.
                Theta += Math.Sin(t * 1.7) * 0.6 * dt;
            }

            // velocity follows demand quickly (snappy scurry) and decays at rest
            double damp = Math.Min(1.0, dt * (State == SpiderState.Busy ? 14.0 : 6.0));
            Vx += (vx - Vx) * damp;
            Vy += (vy - Vy) * damp;
            X += Vx * dt;
            Y += Vy * dt;

            // The digging pause ends once PauseUntil passes, even while a new target is being
            // approached.
            if (Working && t >= PauseUntil)
            {
                Working = false;
            }
        }

        // ---------------- gait ----------------

        private void StepGait(double dt)
        {
            // Body speed in px/s. It sets the step duration and relaxes the stepping rule when
            // nearly still.
            double spd = Math.Sqrt(Vx * Vx + Vy * Vy);
            // Distance a foot may lag its predicted rest spot before it steps. It is shorter while
            // Busy, so the gait is quicker.
            double walkLocal = (State == SpiderState.Busy ? 0.85 : 1.1) * R;

            foreach (Leg leg in Legs)
            {
                if (!leg.Stepping)
                {
                    continue;
                }

                // U runs from 0 to 1 over Dur seconds. Lift follows sin(pi·U) and peaks at
                // mid-step, and Draw uses it to raise the knee.
                leg.U += dt / leg.Dur;
                if (leg.U >= 1.0)
                {
                    leg.Stepping = false;
                    leg.FootX = leg.DstX;
                    leg.FootY = leg.DstY;
                    leg.Lift = 0.0;
                }
                else
                {
                    double p = Smooth(leg.U);
                    leg.FootX = leg.SrcX + (leg.DstX - leg.SrcX) * p;
                    leg.FootY = leg.SrcY + (leg.DstY - leg.SrcY) * p;
                    leg.Lift = Math.Sin(Math.PI * leg.U);
                }
            }

            // Group of any leg already in the air, or -1. Only one group steps at a time.
            int stepping = -1;
            foreach (Leg leg in Legs)
            {
                if (leg.Stepping)
                {
                    stepping = leg.Group;
                    break;
                }
            }

            var desire = new List<Tuple<double, Leg, double, double>>();
            foreach (Leg leg in Legs)
            {
                if (leg.Stepping)
                {
                    continue;
                }

                RestWorld(leg, out double rx, out double ry);
                // Predicts the rest spot 0.1 s ahead, so feet land where the body is going.
                double px = rx + Vx * 0.1;
                double py = ry + Vy * 0.1;
                double dx = leg.FootX - px;
                double dy = leg.FootY - py;
                double gap = Math.Sqrt(dx * dx + dy * dy);
                // A foot more than 4 × walkLocal away, for example after a jump or a resize, snaps
                // to place without a step.
                if (gap > walkLocal * 4) {
                    leg.FootX = px; leg.FootY = py;
                } else if (gap > walkLocal || (spd < 0.5 * R && gap > 0.3 * R))
                    desire.Add(Tuple.Create(gap, leg, px, py));
            }
            if (desire.Count == 0)
            {
                return;
            }

            int g = stepping;
            // With nothing in the air, the group of the leg that lags most steps first. Wanting
            // legs of the other group wait for a later tick.
            if (g < 0)
            {
                var worst = desire[0];
                foreach (var want in desire)
                    if (want.Item1 > worst.Item1)
                        worst = want;

                g = worst.Item2.Group;
            }

            // Quicker steps at higher speed. With R = 7, 280 px/s gives 0.0225, clamped up to
            // 0.055 s; at rest the result is 6.3 s, clamped down to 0.16 s.
            double dur = Clamp(0.9 * R / Math.Max(spd, 1.0), 0.055, 0.16);
            foreach (Tuple<double, Leg, double, double> want in desire)
            {
                Leg leg = want.Item2;
                if (leg.Group != g)
                    continue;

                leg.Stepping = true;
                leg.U = 0.0;
                leg.Dur = dur;
                leg.SrcX = leg.FootX;
                leg.SrcY = leg.FootY;
                // Leads the landing by 80 % of the body's travel during the step, so the foot is
                // not left behind when it lands.
                leg.DstX = want.Item3 + Vx * dur * 0.8;
                leg.DstY = want.Item4 + Vy * dur * 0.8;
            }
        }

        // ---------------- drawing ----------------

        internal void Draw(DrawEventArgs e)
        {
            // Draws only in the viewport TickInner is tracking, and nothing before the first tick
            // has recorded one.
            if (VpId == Guid.Empty || e.Viewport.Id != VpId)
            {
                return;
            }

            if (!Visible)
            {
                return;
            }

            DisplayPipeline display = e.Display;
            double T = Now;

            double shake = 0.0, shakeY = 0.0;
            if (Working)
            {
                // New random offsets on every draw, up to 0.6 px, give the jitter while digging.
                shake = Uniform(-0.6, 0.6);
                shakeY = Uniform(-0.6, 0.6);
            }

            double c = Math.Cos(Theta);
            double s = Math.Sin(Theta);
            double cx0 = X + shake;
            double cy0 = Y + shakeY;

            // Same transform as LocalToWorld, but around the shaken centre, so every body part
            // jitters together.
            void L(double lx, double ly, out double wx, out double wy)
            {
                wx = cx0 + c * lx - s * ly;
                wy = cy0 + s * lx + c * ly;
            }
            void C(double x, double y, double r, Color fill, Color? stroke = null, double sw = 0.0)
            {
                // A square of side 2r with corner radius r is a circle of radius r centred at (x,
                // y). When no stroke colour is given, the outline uses the fill colour.
                display.DrawRoundedRectangle(P(x, y), (float)(2.0 * r), (float)(2.0 * r), (float)r, stroke ?? fill, (float)sw, fill);
            }

            // shadow (at the unshaken position)
            C(X + 0.35 * R, Y + 0.50 * R, 2.0 * R, CShadow);

            L(0, 0, out double bodyX, out double bodyY);

            // legs: two segments bent at the knee, solved by IK
            foreach (Leg leg in Legs)
            {
                // HipWorld ignores the shake, so the offset is added by hand to keep the hips
                // attached to the jittering body.
                HipWorld(leg, out double hipX, out double hipY);
                hipX += shake;
                hipY += shakeY;
                double footX = leg.FootX;
                double footY = leg.FootY;
                // While digging, the two front pairs (K 0 and 1) push their feet back and forth
                // along the heading by up to 0.45 R. Phase offsets by side and index keep them
                // from moving in unison.
                if (Working && leg.K < 2)
                {
                    // digging scurry
                    double shove = Math.Sin(T * 26.0 + leg.Side * 1.6 + leg.K * 2.1) * 0.45 * R;
                    footX += c * shove;
                    footY += s * shove;
                }

                // Each segment is 0.58 × Reach × R, so the reach limit is 1.16 × Reach × R. A rest
                // foot at Reach·R·Curl is closer than that, so the knee always bends.
                double seg = 0.58 * leg.Reach * R;
                // Passing the body centre makes Ik choose the knee that bends away from the body.
                IkResult ik = Ik(hipX, hipY, footX, footY, seg, seg, bodyX, bodyY);
                double kneeX = ik.Kx;
                double kneeY = ik.Ky;
                // During a step the knee is pushed out from the body centre by up to 0.4 R,
                // suggesting a raised leg.
                if (leg.Lift > 0.0)
                {
                    double nx = kneeX - bodyX;
                    double ny = kneeY - bodyY;
                    double nn = Math.Sqrt(nx * nx + ny * ny);
                    // Prevents division by zero when the knee sits exactly on the body centre.
                    if (nn < 1e-6)
                    {
                        nn = 1.0;
                    }

                    kneeX += nx / nn * leg.Lift * 0.4 * R;
                    kneeY += ny / nn * leg.Lift * 0.4 * R;
                }

                // Front legs are drawn thicker than rear legs, and lower segments are 72 % of the
                // upper width.
                double upperW = (leg.K < 2 ? 0.42 : 0.34) * R;
                double lowerW = upperW * 0.72;
                display.Draw2dLine(P(hipX, hipY), P(kneeX, kneeY), CLeg, (float)upperW);
                // The shin ends at the foot returned by Ik, which may be pulled in from the
                // requested foot when it is out of reach.
                display.Draw2dLine(P(kneeX, kneeY), P(ik.Fx, ik.Fy), CLeg, (float)lowerW);
                C(kneeX, kneeY, upperW * 0.55, CLeg);
                C(ik.Fx, ik.Fy, lowerW * 0.5, COutline);
            }

            // abdomen: three overlapping plates, all outlines first so the
            // fills merge into one shape
            double[,] plates = new double[3, 2];
            L(-1.25 * R, -0.45 * R, out plates[0, 0], out plates[0, 1]);
            L(-1.25 * R, 0.45 * R, out plates[1, 0], out plates[1, 1]);
            L(-1.65 * R, 0, out plates[2, 0], out plates[2, 1]);
            for (int i = 0; i < 3; i++)
            {
                // Outline circles of 1.22 R are drawn first, then fills of 1.08 R. The 0.14 R dark
                // band shows only around the outer edge of the merged shape, not between plates.
                C(plates[i, 0], plates[i, 1], 1.22 * R, COutline);
            }
            for (int i = 0; i < 3; i++)
            {
                C(plates[i, 0], plates[i, 1], 1.08 * R, CBody);
            }
            // chevron stripes across the abdomen
            foreach (double cv in new double[] { -0.9, -1.5, -2.1 })
            {
                // Three V-shaped chevrons with the apex forward and the arms swept 0.45 R back, at
                // x = -0.9, -1.5 and -2.1 R.
                L(cv * R, 0.0, out double apexX, out double apexY);
                L((cv - 0.45) * R, -0.55 * R, out double topX, out double topY);
                L((cv - 0.45) * R, 0.55 * R, out double botX, out double botY);
                display.Draw2dLine(P(topX, topY), P(apexX, apexY), CBodyDark, (float)(0.22 * R));
                display.Draw2dLine(P(apexX, apexY), P(botX, botY), CBodyDark, (float)(0.22 * R));
            }

            // cephalothorax: outlined circle
            L(CephLocal, 0, out double cephX, out double cephY);
            C(cephX, cephY, 1.0 * R, CBody, COutline, 0.16 * R);

            // chelicerae
            double pivot = Working ? 26.0 : (State == SpiderState.Wait ? 5.0 : 0.0);
            for (int side = -1; side <= 1; side += 2)
            {
                L(CephLocal + 0.85 * R, side * 0.35 * R, out double pivotX, out double pivotY);
                // Each fang opens 0.35 rad off the heading, plus or minus 0.25 rad of oscillation.
                // The side sign mirrors the left and right fangs.
                double ang = Theta + side * (0.35 + 0.25 * Math.Sin(T * pivot + side));
                double tipX = pivotX + Math.Cos(ang) * 0.9 * R;
                double tipY = pivotY + Math.Sin(ang) * 0.9 * R;
                display.Draw2dLine(P(pivotX, pivotY), P(tipX, tipY), CLeg, (float)(0.26 * R));
                C(tipX, tipY, 0.16 * R, COutline);
            }

            // eyes (4, over the head): two big primary ones and two small
            // secondary, each with a glint; closed lines while asleep
            bool sleeping = (State == SpiderState.Sleep && Settled);
            double[][] eyes = new double[][]
            {
                new double[] { 1.35, -0.28, 0.20 },
                new double[] { 1.35, 0.28, 0.20 },
                new double[] { 1.15, -0.62, 0.16 },
                new double[] { 1.15, 0.62, 0.16 },
            };
            foreach (double[] eye in eyes)
            {
                L(eye[0] * R, eye[1] * R, out double px, out double py);
                double r = eye[2];

                if (sleeping)
                {
                    display.Draw2dLine(P(px - r * R, py), P(px + r * R, py), CEye, (float)(0.1 * R));
                }
                else
                {
                    C(px, py, r * R, CEye);
                    // The glint offset is in screen axes, not rotated by Theta, so the highlight
                    // stays up-left whatever the heading.
                    C(px - 0.06 * R, py - 0.06 * R, 0.06 * R, CGlint);
                }
            }

            // thought bubble
            if (!SpiderSettings.ShowBubble)
            {
                return;
            }

            string text = null;
            // A recent label wins while Busy, then animated "working" dots, then plain dots while
            // waiting, then "z z" once settled asleep. A sleeper still walking home gets no
            // bubble.
            if (State == SpiderState.Busy && !string.IsNullOrEmpty(Label) && T < LabelUntil)
            {
                text = Label;
            }
            else if (State == SpiderState.Busy)
            {
                // Parsed as 1 + ((int)(T·4) % 3), which cycles 1 to 3 dots four times a second.
                int dots = 1 + (int)(T * 4.0) % 3;
                text = "working" + new string('.', dots);
            }
            else if (State == SpiderState.Wait)
            {
                int dots = 1 + (int)(T * 2.0) % 3;
                text = new string('.', dots);
            }
            else if (sleeping)
            {
                text = "z z";
            }

            if (text == null)
            {
                return;
            }

            // Anchored 3.6 R above the unshaken body, so the bubble does not jitter.
            Bubble(display, text, X, Y - 3.6 * R);
        }

        private void Bubble(DisplayPipeline d, string text, double x, double y)
        {
            double w;
            double h;
            try
            {
                // Measures the text centred at (x, y). Abs guards against a rectangle with
                // negative extents.
                Rectangle b = d.Measure2dText(text, new Point2d(x, y), true, 0.0, 12, "Segoe UI");
                w = Math.Abs(b.Width);
                h = Math.Abs(b.Height);
                // Zero-sized or failed measurements fall back to 7 px per character by 14 px, so
                // the bubble still has a size.
                if (w < 1.0 || h < 1.0)
                {
                    w = 7.0 * text.Length;
                    h = 14.0;
                }
            }
            catch
            {
                w = 7.0 * text.Length;
                h = 14.0;
            }

            // keep it on screen
            ViewSize(out double vw, out double vh);
            // Keeps the bubble at least 10 px from the left and right edges. Math.Max stops the
            // range from inverting when the text is wider than the view.
            x = Clamp(x, w / 2 + 10, Math.Max(w / 2 + 10, vw - w / 2 - 10));
            // Only the top is held 8 px from the edge, so a spider near the top still shows its
            // bubble.
            y = Clamp(y, h / 2 + 8, vh);

            // The pill is 14 px wider and 8 px taller than the text, and its corner radius of half
            // the height rounds the ends fully.
            d.DrawRoundedRectangle(P(x, y), (float)(w + 14), (float)(h + 8), (float)((h + 8) / 2), CBubbleBg, 0f, CBubbleBg);
            d.Draw2dText(text, CBubbleFg, new Point2d(x, y), true, 12, "Segoe UI");
        }

        // ---------------- 2D math ----------------

        private static PointF P(double x, double y) => new PointF((float)x, (float)y);

        /// <summary>
        /// The knee point, and the foot point after any reach clamp in Ik.
        /// </summary>
        private struct IkResult
        {
            public double Kx;
            public double Ky;
            public double Fx;
            public double Fy;
        }

        /// <summary>
        /// Two-segment inverse kinematics: a is the hip-to-knee length, b the knee-to-foot length,
        /// and (cx, cy) the point the knee should bend away from.
        /// </summary>
        private static IkResult Ik(double hx, double hy, double fx, double fy,
                                   double a, double b, double cx, double cy)
        {
            double dx = fx - hx;
            double dy = fy - hy;
            double dist = Math.Sqrt(dx * dx + dy * dy);
            // A foot exactly on the hip would divide by zero below.
            if (dist < 1e-6)
            {
                dist = 1e-6;
            }

            // The foot is pulled along the hip-foot line to just under full reach, so the acos
            // argument stays valid and the leg never locks perfectly straight.
            double maxDist = (a + b) * 0.995;
            if (dist > maxDist)
            {
                fx = hx + dx / dist * maxDist;
                fy = hy + dy / dist * maxDist;
                dx = fx - hx;
                dy = fy - hy;
                dist = maxDist;
            }

            // Law of cosines for the hip angle between the hip-foot line and the upper segment.
            // Example: a = b = dist gives cos = 0.5, so the angle is 60 degrees.
            double ang = Math.Acos(Clamp((a * a + dist * dist - b * b) / (2.0 * a * dist), -1.0, 1.0));
            double ux = dx / dist;
            double uy = dy / dist;
            var result = new IkResult { Fx = fx, Fy = fy };
            double bestD = -1.0;
            // Tries the knee rotated each way off the hip-foot line and keeps the one farther from
            // (cx, cy). Starting bestD at -1 guarantees the first candidate is taken.
            foreach (double sign in new double[] { 1.0, -1.0 })
            {
                double cs = Math.Cos(sign * ang);
                double sn = Math.Sin(sign * ang);
                double nx = hx + a * (ux * cs - uy * sn);
                double ny = hy + a * (ux * sn + uy * cs);
                double dd = (nx - cx) * (nx - cx) + (ny - cy) * (ny - cy);
                if (dd > bestD)
                {
                    bestD = dd;
                    result.Kx = nx;
                    result.Ky = ny;
                }
            }

            return result;
        }
    }
}

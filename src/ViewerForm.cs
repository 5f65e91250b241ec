/*
 * Shows a remote VNC desktop in a resizable window with a toolbar for zoom, smoothing, keyboard
 * mapping, keep-alive and full screen, and keeps it going across dropped links. The constructor
 * builds the controls, sizes the window around the framebuffer, restores the saved zoom and wires
 * events, and OnShown then starts the client. Events from the RfbClient are hopped onto the UI
 * thread through PostToUi. A lost link either closes the form or starts a background
 * ReconnectLoop, which hands a freshly connected client back to FinishReconnect. A one-second
 * timer drives the status label and the keep-awake Shift taps. Toolbar choices are written
 * straight into the shared Settings object.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MacVnc {
    /// <summary>
    /// The viewer window: a VNC desktop of any of many resolutions, shown
    /// 1:1, at a fixed zoom level, or scaled to fit the window.
    /// </summary>
    sealed class ViewerForm : Form {
        // zoom levels in offer-list order; "Fit to window" is item 0.
        private static readonly int[] Zooms =
            { 25, 33, 50, 67, 75, 100, 125, 150, 200 };

        /// <summary>
        /// Swapped by FinishReconnect. Handlers compare against this field to ignore events from
        /// clients that have since been replaced.
        /// </summary>
        private RfbClient client;                  // replaceable on reconnect
        private readonly ConnectionInfo info;      // host/port/password for reconnects
        private readonly Settings settings;
        private readonly DisplayControl display;
        private readonly Panel host;         // scrolls when the x1 desktop is bigger than the window
        private readonly ToolStrip bar;
        private readonly ToolStripComboBox scaleBox;
        private readonly ToolStripButton smoothBtn;
        private readonly ToolStripMenuItem ctrlCmdItem;
        private readonly ToolStripMenuItem superItem;
        private readonly ToolStripMenuItem metaItem;
        private readonly ToolStripMenuItem keepAwakeItem;
        private readonly ToolStripMenuItem autoReconnectItem;
        private readonly ToolStripLabel statusLabel;
        private readonly Panel reconnectBar;
        private readonly Label reconnectLabel;
        private readonly Timer tick;

        /// <summary>
        /// The three flags are volatile because ReconnectLoop reads them on its own thread while
        /// the UI thread sets them.
        /// </summary>
        private volatile bool reconnecting;   // reconnect loop in progress
        private volatile bool cancelReconnect;// set by "Stop trying"
        private volatile bool shuttingDown;   // window is going away for good
        private const int AwakeIdleSeconds = 120;   // inactivity before Keep alive kicks in
        private const int AwakeRepeatSeconds = 60; // seconds between wake taps

        private bool fullScreen;
        private FormWindowState prevState;
        private Rectangle prevBounds;

        // clipboard sync: last text seen in either direction; never echo it back
        private string lastClipSent;
        private string lastClipReceived;

        /// <summary>
        /// Set true when the form closes through Disconnect, an unrecovered lost link, or a
        /// reconnect that was stopped. Closing the window any other way leaves it false.
        /// </summary>
        public bool ReturnToConnect;
        /// <summary>
        /// Starts at construction time, so the first keep-awake tap comes at least
        /// AwakeRepeatSeconds after the window opens.
        /// </summary>
        private int lastNudgeTicks = Environment.TickCount;

        public ViewerForm(RfbClient c, Settings s, ConnectionInfo ci) {
            client = c;
            settings = s;
            info = ci;
            StartPosition = FormStartPosition.CenterScreen;
            KeyPreview = false;
            BackColor = Color.Black;

            // ----- toolbar -------------------------------------------------
            bar = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, Dock = DockStyle.Top };
            bar.Items.Add(new ToolStripLabel("Scale:"));
            scaleBox = new ToolStripComboBox();
            scaleBox.DropDownStyle = ComboBoxStyle.DropDownList;
            scaleBox.AutoSize = false;
            scaleBox.Width = 120;
            scaleBox.Items.Add("Fit to window");
            foreach(int z in Zooms)
                scaleBox.Items.Add(z + "%");
            bar.Items.Add(scaleBox);
            smoothBtn = new ToolStripButton("Smooth");
            smoothBtn.CheckOnClick = true;
            smoothBtn.Checked = s.Smooth;
            smoothBtn.ToolTipText = "Smooth (higher quality) scaling";
            bar.Items.Add(smoothBtn);

            bar.Items.Add(new ToolStripSeparator());

            // --- keyboard: Ctrl+C / Cmd+C copy on a Mac -------------------
            ToolStripDropDownButton kb =
                new ToolStripDropDownButton("Keyboard");
            ctrlCmdItem = new ToolStripMenuItem(
                "Ctrl key acts as Cmd (Ctrl+C = copy on the Mac)");
            ctrlCmdItem.CheckOnClick = true;
            ctrlCmdItem.Checked = s.CtrlIsCmd;
            superItem = new ToolStripMenuItem("Cmd sends Super (default)");
            superItem.Checked = !s.CmdAsMeta;
            metaItem = new ToolStripMenuItem(
                "Cmd sends Meta (try this if Cmd doesn't work)");
            metaItem.Checked = s.CmdAsMeta;
            kb.DropDownItems.Add(ctrlCmdItem);
            kb.DropDownItems.Add(new ToolStripSeparator());
            kb.DropDownItems.Add(superItem);
            kb.DropDownItems.Add(metaItem);
            bar.Items.Add(kb);

            // --- keep the connection up ----------------------------------
            ToolStripDropDownButton keepAlive = new ToolStripDropDownButton("Keep alive");
            keepAwakeItem = new ToolStripMenuItem(
                "Keep the Mac awake (tap Shift when idle)");
            keepAwakeItem.CheckOnClick = true;
            keepAwakeItem.Checked = s.KeepAwake;
            autoReconnectItem = new ToolStripMenuItem("Reconnect automatically");
            autoReconnectItem.CheckOnClick = true;
            autoReconnectItem.Checked = s.AutoReconnect;
            keepAlive.DropDownItems.Add(keepAwakeItem);
            keepAlive.DropDownItems.Add(autoReconnectItem);
            bar.Items.Add(keepAlive);

            ToolStripButton full = new ToolStripButton("Full screen (F11)");
            bar.Items.Add(full);
            ToolStripButton bye = new ToolStripButton("Disconnect");
            bye.Alignment = ToolStripItemAlignment.Right;
            bar.Items.Add(bye);
            statusLabel = new ToolStripLabel("connecting");
            statusLabel.Alignment = ToolStripItemAlignment.Right;
            statusLabel.ToolTipText = "Link status and last round-trip time";
            bar.Items.Add(statusLabel);

            // ----- reconnect banner (hidden until the link drops) ----------
            reconnectLabel = new Label { Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 0, 0),
                ForeColor = Color.FromArgb(120, 60, 0) };
            Button stop = new Button { Text = "Stop trying", Dock = DockStyle.Right,
                Width = 100, FlatStyle = FlatStyle.System };
            reconnectBar = new Panel { Dock = DockStyle.Top, Height = 28,
                BackColor = Color.FromArgb(255, 244, 214), Visible = false };
            reconnectBar.Controls.Add(reconnectLabel);
            reconnectBar.Controls.Add(stop);
            // Only raises the flag. ReconnectLoop polls it between attempts and in 100 ms slices
            // while waiting, so the stop takes effect on the next check.
            stop.Click += delegate { cancelReconnect = true; };

            // ----- viewing area --------------------------------------------
            host = new Panel { Dock = DockStyle.Fill, AutoScroll = true,
                BackColor = Color.Black };
            display = new DisplayControl(client);
            display.Smooth = s.Smooth;
            display.CtrlIsCmd = s.CtrlIsCmd;
            display.CmdAsMeta = s.CmdAsMeta;
            host.Controls.Add(display);

            // size the window around the desktop plus the toolbar's own height.
            Controls.Add(host);
            // WinForms docks controls in reverse order of adding, so the toolbar takes the top
            // edge first and the banner takes the next strip. Host was added first, so its Fill
            // gets whatever is left.
            Controls.Add(reconnectBar);  // Dock.Top, stacks under the toolbar
            Controls.Add(bar);
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            int chrome = bar.PreferredSize.Height;
            // The scale factor is capped at 1.0, so the window never opens larger than 1:1.
            // Example: a 1280x800 framebuffer on a 1920x1080 working area with a 25 px toolbar
            // gives min(1728/1280, 947/800) = 1.18, capped to 1.0, so the client size is 1280x825.
            double fit = Math.Min(1.0,
                Math.Min(area.Width * 0.9 / c.Fb.W,
                    (area.Height * 0.9 - chrome) / c.Fb.H));
            // The 400x300 floor keeps tiny framebuffers from producing an unusable window.
            ClientSize = new Size(Math.Max(400, (int)(c.Fb.W * fit)),
                                  Math.Max(300, (int)(c.Fb.H * fit) + chrome));

            // A saved Scale of "150" matches Zooms[7], so it selects item 8. "Fit", or any value
            // not in Zooms, leaves item 0 (Fit to window).
            int choice = 0;
            for(int z = 0; z < Zooms.Length; z++)
                if(s.Scale == Zooms[z].ToString())
                    choice = z + 1;  // +1 because item 0 is "Fit to window"
            // This is set before SelectedIndexChanged is hooked up below, so ApplyScale has to be
            // called explicitly here, and it runs only once.
            scaleBox.SelectedIndex = choice;
            ApplyScale();

            // ----- toolbar events ------------------------------------------
            scaleBox.SelectedIndexChanged += delegate { ApplyScale(); display.Focus(); };
            smoothBtn.CheckedChanged += delegate {
                display.Smooth = settings.Smooth = smoothBtn.Checked;
                display.Invalidate();
                display.Focus();
            };
            ctrlCmdItem.CheckedChanged += delegate {
                // Any keys held under the old Ctrl mapping are released first, so none stay down
                // on the remote after the mapping changes.
                display.ReleaseAll();
                display.CtrlIsCmd = settings.CtrlIsCmd = ctrlCmdItem.Checked;
            };
            superItem.Click += delegate { SetCmdMeta(false); };
            metaItem.Click += delegate { SetCmdMeta(true); };
            full.Click += delegate { ToggleFullScreen(); };
            bye.Click += delegate  {
                shuttingDown = true;
                ReturnToConnect = true;
                Close();
            };
            // In fixed-zoom mode the canvas is re-centred by hand. In Fit mode the display is
            // docked to Fill and follows the panel by itself.
            host.Resize += delegate  {
                if(!display.FitToWindow)
                    PositionFixed();
                UpdateTitle();
            };
            display.Resize += delegate { UpdateTitle(); };
            // A new framebuffer size changes the fixed-zoom canvas size, so the current scale is
            // applied again.
            display.FramebufferSizeChanged += delegate { ApplyScale(); };
            display.FullScreenToggleRequested += delegate { ToggleFullScreen(); };
            keepAwakeItem.CheckedChanged += delegate  {
                settings.KeepAwake = keepAwakeItem.Checked;
                // Turning the option on resets the timer, so the first tap waits at least
                // AwakeRepeatSeconds.
                lastNudgeTicks = Environment.TickCount;
            };
            autoReconnectItem.CheckedChanged += delegate
                { settings.AutoReconnect = autoReconnectItem.Checked; };

            WireClient(client);
            tick = new Timer();
            tick.Interval = 1000;  // health / latency probe / keep-awake cadence
            tick.Tick += OnTick;
            tick.Start();
            UpdateTitle();
        }

        // ------------------------------------------------ cross-thread glue
        /// <summary>Marshal work onto the UI thread, tolerating a window
        /// that is closing (its handle may be gone).</summary>
        private void PostToUi(MethodInvoker act) {
            // BeginInvoke only queues the delegate, so it runs later on the UI thread. That can be
            // after the form has started closing, which is why callees recheck shuttingDown.
            try {
                if(IsHandleCreated && !IsDisposed)
                    BeginInvoke(act);
            } catch(InvalidOperationException) {
                // handle destroyed between the check and the call; the
                // window is going away anyway
            }
        }

        // ----------------------------------------------- client <-> window
        private void WireClient(RfbClient c) {
            // The client is captured per wiring, so OnClientLost can tell whether the event came
            // from the current client or a replaced one.
            c.Disconnected += delegate(string reason) {
                PostToUi(delegate { OnClientLost(c, reason); });
            };
            c.ClipboardReceived += delegate(string text) {
                PostToUi(delegate {
                    // Mac -> Windows
                    lastClipReceived = lastClipSent = text;
                    try {
                        // Empty text leaves the Windows clipboard untouched. Clipboard failures
                        // are swallowed, so a busy clipboard just drops this update.
                        if(text.Length > 0)
                            Clipboard.SetText(
                                text.Replace("\r\n", "\n").Replace("\n", "\r\n"));
                    } catch { }
                });
            };
        }

        private void OnClientLost(RfbClient who, string reason) {
            // The reconnecting check matters because BeginReconnect closes the old client itself.
            // Any Disconnected that close raises arrives here with reconnecting already true and
            // is ignored.
            if(who != client || shuttingDown || reconnecting)
                return;
            if(!autoReconnectItem.Checked) {
                MessageBox.Show(this, reason,
                    "MacVNC - disconnected",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                ReturnToConnect = true;
                Close();
                return;
            }
            BeginReconnect(reason);
        }

        /// <summary>
        /// Runs once a second on the UI thread. It reads client into a local, so every check below
        /// uses the same client even if the field is replaced.
        /// </summary>
        private void OnTick(object sender, EventArgs e) {
            if(shuttingDown)
                return;
            RfbClient c = client;
            if(reconnecting) {
                statusLabel.Text = "reconnecting";
                statusLabel.ForeColor = Color.FromArgb(160, 80, 0);
                return;
            }
            if(c == null || !c.Alive) {
                statusLabel.Text = "offline";
                statusLabel.ForeColor = Color.FromArgb(150, 40, 40);
                return;
            }
            // A negative LastPingMs shows plain "connected". Otherwise round trips under 250 ms
            // show green, and slower ones show amber.
            int ping = c.LastPingMs;
            if(c.AwaitingProbe) {
                statusLabel.Text = "checking link";
                statusLabel.ForeColor = Color.FromArgb(160, 80, 0);
            } else if(ping < 0) {
                statusLabel.Text = "connected";
                statusLabel.ForeColor = Color.FromArgb(20, 110, 60);
            } else {
                statusLabel.Text = "link " + ping + " ms";
                statusLabel.ForeColor = ping < 250
                    ? Color.FromArgb(20, 110, 60)
                    : Color.FromArgb(160, 80, 0);
            }
            // keep-awake: tap Shift once the user has been idle a while,
            // at most once a minute.
            if(keepAwakeItem.Checked &&
               display.SecondsSinceUserInput >= AwakeIdleSeconds &&
               Environment.TickCount - lastNudgeTicks >= AwakeRepeatSeconds * 1000)  {
                c.SendKeepAwakeTap();
                lastNudgeTicks = Environment.TickCount;
            }
        }

        private void BeginReconnect(string reason) {
            // This flag must be set before client.Close() below, so any disconnect event from that
            // close is ignored by OnClientLost.
            reconnecting = true;
            cancelReconnect = false;
            display.ReleaseAll();  // nothing held down on the remote
            client.Close();
            reconnectLabel.Text = "Connection lost: " + reason + " Reconnecting...";
            reconnectBar.Visible = true;
            // The loop blocks on Connect and Sleep, so it runs on a background thread that will
            // not keep the process alive after the UI exits.
            System.Threading.Thread t = new System.Threading.Thread(ReconnectLoop);
            t.IsBackground = true;
            t.Name = "MacVNC reconnect";
            t.Start();
        }

        /// <summary>Retry with growing pauses until a connect succeeds or
        /// the user presses Stop trying.</summary>
        private void ReconnectLoop() {
            // The pause depends on the attempt count: attempt 0 waits 1 s, attempt 3 waits 8 s,
            // and attempt 6 and every later one waits 30 s, the last entry.
            int[] backoff = { 1, 2, 4, 8, 15, 15, 30 };
            int attempt = 0;
            while(!cancelReconnect && !shuttingDown) {
                // This is copied into a local so each posted lambda shows the number for its own
                // attempt, not a later value of attempt.
                int n = attempt + 1;
                PostToUi(delegate {
                    reconnectLabel.Text = "Reconnecting to " + info.Host +
                        " (attempt " + n + ")...";
                });
                RfbClient nc = new RfbClient();
                try {
                    nc.Connect(info.Host, info.Port, info.Password, 8000);
                } catch(Exception ex) {
                    nc.Close();
                    int wait = backoff[Math.Min(attempt, backoff.Length - 1)];
                    // Only the first line of the exception message is shown, to keep the banner to
                    // one line.
                    string msg = ex.Message.Split('\n')[0];
                    PostToUi(delegate {
                        reconnectLabel.Text = "Attempt " + n + " failed: " + msg +
                            " Retrying in " + wait + "s...";
                    });
                    // The wait is split into 100 ms sleeps, so Stop trying or a closing window
                    // cuts it short. Example: a 15 s wait is 150 slices.
                    for(int w = 0; w < wait * 10; w++) {  // 100 ms slices
                        if(cancelReconnect || shuttingDown)
                            break;
                        System.Threading.Thread.Sleep(100);
                    }
                    attempt++;
                    continue;
                }
                // Success. A window that closed meanwhile has no handle left to post to, so the
                // new client is closed here.
                if(shuttingDown) {
                    nc.Close();
                    return;
                }
                // The hand-off to the UI thread happens here. FinishReconnect checks shuttingDown
                // again, because the window may close after this post and before it runs.
                PostToUi(delegate { FinishReconnect(nc); });
                return;
            }
            // Reached only when the loop is stopped by the user or by shutdown. A stop returns to
            // the connect screen, while shutdown just clears the banner.
            PostToUi(delegate {
                reconnecting = false;
                reconnectBar.Visible = false;
                if(shuttingDown)
                    return;
                ReturnToConnect = true;
                Close();
            });
        }

        private void FinishReconnect(RfbClient nc) {
            if(shuttingDown) {
                nc.Close();
                return;
            }
            // The new client is wired and attached before Start, so its handlers and the display
            // are in place before it begins running.
            client = nc;
            WireClient(nc);
            display.AttachClient(nc);
            nc.Start();
            reconnecting = false;
            reconnectBar.Visible = false;
            ApplyScale();     // framebuffer size may have changed while away
            UpdateTitle();
            display.Focus();
        }

        /// <summary>
        /// Super and Meta act as a radio pair: exactly one item is checked, and they are kept in
        /// step by hand because neither item uses CheckOnClick.
        /// </summary>
        private void SetCmdMeta(bool meta) {
            display.ReleaseAll();
            display.CmdAsMeta = settings.CmdAsMeta = meta;
            superItem.Checked = !meta;
            metaItem.Checked = meta;
        }

        /// <summary>Size the display: Fit, or a fixed percentage
        /// (1:1 at 100%) centred as a scrollable canvas.</summary>
        private void ApplyScale() {
            int choice = scaleBox.SelectedIndex;
            // An index of -1 (nothing selected) is treated as Fit as well. The stored string,
            // "Fit" or a percentage such as "75", is the form the constructor reads back.
            if(choice <= 0)  {
                settings.Scale = "Fit";
                display.FitToWindow = true;
                host.AutoScrollMinSize = new Size(0, 0);
                display.Dock = DockStyle.Fill;
            } else  {
                int pct = Zooms[choice - 1];
                settings.Scale = pct.ToString();
                display.FitToWindow = false;
                display.FixedScale = pct / 100.0;
                // Docking is turned off so the display can take the explicit size and location
                // that PositionFixed sets.
                display.Dock = DockStyle.None;
                PositionFixed();
            }
            display.Invalidate();
            display.RebuildCursor();
            UpdateTitle();
        }

        /// <summary>Place (or re-place) the display at the current fixed
        /// zoom.  When it's smaller than the window it sits centred; when
        /// larger, the scroll offset shifts it.</summary>
        private void PositionFixed() {
            // Example: a 1280x800 framebuffer at 50% gives a 640x400 canvas. In a 1000x700 panel
            // it is placed at (180,150).
            int dw = (int)Math.Round(display.FbWidth * display.FixedScale);
            int dh = (int)Math.Round(display.FbHeight * display.FixedScale);
            display.Size = new Size(dw, dh);
            Size panel = host.ClientSize;
            // When the canvas is larger than the panel, the centring offset clamps to 0.
            // AutoScrollPosition is zero or negative, so adding it keeps the location in step with
            // the current scroll.
            display.Location = new Point(
                Math.Max(0, (panel.Width - dw) / 2) +
                    host.AutoScrollPosition.X,
                Math.Max(0, (panel.Height - dh) / 2) +
                    host.AutoScrollPosition.Y);
        }

        private void UpdateTitle() {
            // The percentage is rounded from the display's effective scale, so Fit shows the real
            // zoom. Example: "Office - MacVNC - Fit (63%)". An empty desktop name falls back to
            // "Mac".
            int pct = (int)Math.Round(display.GetScale() * 100.0);
            string desk = client.DesktopName.Length > 0
                ? client.DesktopName : "Mac";
            Text = desk + " - MacVNC - " +
                (display.FitToWindow ? "Fit (" + pct + "%)" : pct + "%");
        }

        private void ToggleFullScreen() {
            if(!fullScreen)  {
                prevState = WindowState;
                // A maximised or minimised window's own Bounds are not its normal-size bounds, so
                // RestoreBounds is kept in those cases.
                prevBounds = WindowState == FormWindowState.Normal
                    ? Bounds : RestoreBounds;
                bar.Visible = false;
                FormBorderStyle = FormBorderStyle.None;
                // The state is set to Normal before Bounds, since explicit bounds are only kept on
                // a normal window. This lets the borderless form cover the whole screen it is on.
                WindowState = FormWindowState.Normal;
                Bounds = Screen.FromControl(this).Bounds;
                fullScreen = true;
            } else  {
                FormBorderStyle = FormBorderStyle.Sizable;
                // Bounds are restored before the state, so a window that was maximised goes back
                // to maximised and still keeps its earlier normal size underneath.
                Bounds = prevBounds;
                WindowState = prevState;
                bar.Visible = true;
                fullScreen = false;
            }
            display.Focus();
        }

        // ------------------------------------------------------- clipboard
        private void SyncClipboardToMac() {
            try {
                if(!Clipboard.ContainsText())
                    return;
                // The text is compared in LF form, the same form received text arrives in. Text
                // that came from the Mac and was converted to CRLF is then recognised and not
                // echoed back.
                string text = Clipboard.GetText().Replace("\r\n", "\n");
                if(text == lastClipSent || text == lastClipReceived)
                    return;
                lastClipSent = text;
                client.SendClipboard(text);
            } catch {
                // clipboard busy; the next activation retries
            }
        }

        // ------------------------------------------------------- lifecycle
        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            // The client is only started once the window is shown, after every handler in the
            // constructor has been wired.
            client.Start();
            display.Focus();
        }

        protected override void OnActivated(EventArgs e) {
            base.OnActivated(e);
            SyncClipboardToMac();  // you may have copied on Windows to paste on the Mac
            display.Focus();
        }

        protected override void OnFormClosed(FormClosedEventArgs e) {
            // Setting both flags ends ReconnectLoop within one 100 ms slice. Any FinishReconnect
            // or OnClientLost still queued does nothing.
            shuttingDown = true;
            cancelReconnect = true;
            if(tick != null)
                tick.Stop();
            client.Close();
            base.OnFormClosed(e);
        }
    }
}

/*
 * Drives the viewer window as a user would against FakeServer, with window messages pumped on the
 * test's own thread. Session connects a client, lets a test adjust it, builds and shows
 * ViewerForm, waits for the first update request and finds the display control and toolbar. Its
 * helpers hand key and mouse messages straight to the display's window procedure, read key events
 * back as keysym strings, and send a pointer event of their own as a fence that proves nothing
 * else went out before it. The tests cover painting, scaling, resizing, keyboard options, the
 * mouse, the remote cursor, clipboard, link status, reconnecting, keep-awake, full screen and
 * disconnecting.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MacVnc.Tests {
    // The viewer window joined to its client and display as Program joins them, against the
    // scripted server; messages are pumped on the test's own thread.
    sealed class Session : IDisposable {
        public readonly FakeServer Srv = new FakeServer();
        public readonly Settings Settings;
        public readonly RfbClient Client;
        public readonly ViewerForm Form;
        public readonly DisplayControl Display;
        public readonly ToolStrip Bar;

        public Session(Settings s = null, Action<RfbClient> tune = null) {
            Settings = s ?? new Settings();
            Client = FakeServer.Connect(Srv);
            // Runs before ViewerForm exists, so probe timings are in place before the viewer
            // starts the client.
            if(tune != null) tune(Client);
            Form = new ViewerForm(Client, Settings, new ConnectionInfo("127.0.0.1", Srv.Port, ""));
            Form.Show();
            // Showing the form leads to the client's first update request; waiting for it clears
            // the setup messages from the queue.
            Srv.Next(3);
            Display = DisplayOf(Form);
            Bar = Form.Controls.OfType<ToolStrip>().Single();
        }

        public static DisplayControl DisplayOf(ViewerForm f) {
            // Expects exactly one display control inside the form's panels; Single throws
            // otherwise.
            return f.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<DisplayControl>()).Single();
        }

        // The colour the display paints at this share of its width and height.
        public static int Painted(DisplayControl d, double fx, double fy) {
            using(var b = new Bitmap(d.Width, d.Height)) {
                d.DrawToBitmap(b, new Rectangle(0, 0, b.Width, b.Height));
                // Fractions scale to the bitmap, so 0.5 of a width of 64 is column 32; the mask
                // drops alpha, leaving 0xRRGGBB as Msg.Px writes it.
                return b.GetPixel((int)(b.Width * fx), (int)(b.Height * fy)).ToArgb() & 0xFFFFFF;
            }
        }

        public T Item<T>(string text) where T : ToolStripItem {
            // Searches top-level items and one level of drop-down entries by text prefix.
            return Bar.Items.Cast<ToolStripItem>()
                .Concat(Bar.Items.OfType<ToolStripDropDownItem>().SelectMany(d => d.DropDownItems.Cast<ToolStripItem>()))
                .OfType<T>().First(i => i.Text.StartsWith(text));
        }

        /// <summary>
        /// The status text lives in the last toolbar item.
        /// </summary>
        public string Status { get { return Bar.Items[Bar.Items.Count - 1].Text; } }

        public void Send(int msg, int wParam, int lParam) {
            var m = Message.Create(Display.Handle, msg, (IntPtr)wParam, (IntPtr)lParam);
            // Handing the message to WindowTarget runs the display's handler at once, with no
            // focus or message queue involved.
            Display.WindowTarget.OnMessage(ref m);
        }

        /// <summary>
        /// WM_KEYDOWN or WM_KEYUP with repeat count 1; a release also sets bits 30 and 31, previous
        /// state and transition.
        /// </summary>
        public void Key(int vk, bool down) { Send(down ? 0x100 : 0x101, vk, 1 | (down ? 0 : 3 << 30)); }

        // The key events that reach the server, as +sym for a press and -sym for a release.
        public string Keys(int n) {
            return string.Join(" ", Enumerable.Range(0, n).Select(i => {
                var m = Srv.Next(4);
                // Byte 1 is the down flag and bytes 4-7 the keysym, printed in lowercase hex
                // without padding, as in "+ff0d".
                return (m[1] == 1 ? "+" : "-") + (m[4] << 24 | m[5] << 16 | m[6] << 8 | m[7]).ToString("x");
            }));
        }

        // Sends a pointer event of its own and returns the first key or clipboard message that
        // arrived before it, or null when none did.
        public byte[] SentBeforeFence() {
            // The connection keeps order, so anything the viewer sent earlier is queued before
            // this event; only the low bytes of x and y are matched, and update requests and other
            // pointer events are passed over.
            Client.SendPointer(0, 63, 47);
            byte[] m;
            while(Srv.Received.TryTake(out m, 5000)) {
                if(m[0] == 5 && m[3] == 63 && m[5] == 47) return null;
                if(m[0] == 4 || m[0] == 6) return m;
            }
            throw new TimeoutException("the fence never arrived");
        }

        public void Activate() {
            // Calls the protected OnActivated through reflection, as when the window gains focus,
            // without needing real focus.
            typeof(Form).GetMethod("OnActivated", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(Form, new object[] { EventArgs.Empty });
        }

        public void Wait(int ms) {
            var end = DateTime.Now.AddMilliseconds(ms);
            // Pump's own limit is a second past the wait, so it never times out first.
            FakeServer.Pump(() => DateTime.Now > end, ms + 1000);
        }

        public void Dispose() {
            if(!Form.IsDisposed) Form.Close();
            Form.Dispose();
            Srv.Dispose();
            // Runs window messages still queued from closing the form.
            Application.DoEvents();
        }
    }

    public class ViewerTests {
        [Fact]
        public void UpdatesArePaintedInTheWindow() {
            using(var v = new Session()) {
                // One RRE rectangle over 64x48: red background and a green subrect covering the
                // right half, x 32 to 63.
                v.Srv.Send(new Msg().U8(0, 0).U16(1).Rect(0, 0, 64, 48, 2).U32(1).Px(0xFF0000).Px(0x00FF00).U16(32, 0, 32, 48));
                // The follow-up request shows the update has been read.
                v.Srv.Next(3);
                FakeServer.Pump(() => Session.Painted(v.Display, 0.25, 0.5) == 0xFF0000);
                Assert.Equal(0x00FF00, Session.Painted(v.Display, 0.75, 0.5));
            }
        }

        [Fact]
        public void ScaleChoicesSetTheScaleAndTitle() {
            using(var v = new Session(new Settings { Scale = "50" })) {
                // Settings.Scale "50" applies as soon as the form is built.
                Assert.Equal(0.5, v.Display.GetScale());
                Assert.Equal("Test Mac - MacVNC - 50%", v.Form.Text);
                var box = v.Bar.Items.OfType<ToolStripComboBox>().Single();
                // Index 0 is Fit: the smaller of the width and height ratios, so the whole screen
                // fits.
                box.SelectedIndex = 0;
                var cs = v.Display.ClientSize;
                double fit = Math.Min(cs.Width / 64.0, cs.Height / 48.0);
                Assert.Equal(fit, v.Display.GetScale());
                Assert.Equal("Test Mac - MacVNC - Fit (" + Math.Round(fit * 100) + "%)", v.Form.Text);
                Assert.Equal("Fit", v.Settings.Scale);
                int[] zooms = { 25, 33, 50, 67, 75, 100, 125, 150, 200 };
                for(int i = 0; i < zooms.Length; i++) {
                    // Entries 1 to 9 follow zooms in order; each sets scale, title and saved
                    // setting.
                    box.SelectedIndex = i + 1;
                    Assert.Equal(zooms[i] / 100.0, v.Display.GetScale());
                    Assert.Equal("Test Mac - MacVNC - " + zooms[i] + "%", v.Form.Text);
                    Assert.Equal(zooms[i].ToString(), v.Settings.Scale);
                }
                // 200% of 64x48.
                Assert.Equal(new Size(128, 96), v.Display.Size);
                var smooth = v.Item<ToolStripButton>("Smooth");
                // One click turns smoothing off in the display and in the settings.
                smooth.PerformClick();
                Assert.False(v.Display.Smooth);
                Assert.False(v.Settings.Smooth);
            }
        }

        [Fact]
        public void DesktopResizeIsFollowed() {
            using(var v = new Session(new Settings { Scale = "100" })) {
                v.Srv.Send(new Msg().U8(0, 0).U16(1).Rect(0, 0, 200, 20, -223));
                // At 100% the display size equals the new 200x20 framebuffer.
                FakeServer.Pump(() => v.Display.Size == new Size(200, 20));
                Assert.Equal(200, v.Display.FbWidth);
                v.Bar.Items.OfType<ToolStripComboBox>().Single().SelectedIndex = 0;
                // Fit is worked out again from the new framebuffer size.
                Assert.Equal(Math.Min(v.Display.ClientSize.Width / 200.0, v.Display.ClientSize.Height / 20.0), v.Display.GetScale());
            }
        }

        [Fact]
        public void KeysBecomeKeysymsForEachKeyboardOption() {
            using(var v = new Session()) {
                // VK 0x41 without Shift gives lowercase 0x61; Return gives 0xff0d and F1 (0x70)
                // 0xffbe.
                v.Key(0x41, true); v.Key(0x41, false);
                v.Key(0x0D, true); v.Key(0x0D, false);
                v.Key(0x70, true); v.Key(0x70, false);
                Assert.Equal("+61 -61 +ff0d -ff0d +ffbe -ffbe", v.Keys(6));
                // By default Ctrl (0x11) goes out as Super_L, 0xffeb.
                v.Key(0x11, true);
                Assert.Equal("+ffeb", v.Keys(1));
                v.Item<ToolStripMenuItem>("Cmd sends Meta").PerformClick();
                // Changing the option while Ctrl is down first releases the keysym its press sent,
                // so the remote side holds no key.
                Assert.Equal("-ffeb", v.Keys(1));
                v.Key(0x11, true); v.Key(0x11, false);
                // Ctrl now sends Meta_L, 0xffe7.
                Assert.Equal("+ffe7 -ffe7", v.Keys(2));
                v.Item<ToolStripMenuItem>("Ctrl key acts as Cmd").PerformClick();
                v.Key(0x11, true); v.Key(0x11, false);
                v.Key(0x5B, true); v.Key(0x5B, false);
                // With the option cleared Ctrl is plain Control_L (0xffe3), and the Windows key
                // (0x5B) takes Meta_L.
                Assert.Equal("+ffe3 -ffe3 +ffe7 -ffe7", v.Keys(4));
                Assert.True(v.Settings.CmdAsMeta);
                Assert.False(v.Settings.CtrlIsCmd);
                v.Key(0x42, true);
                v.Send(0x0008, 0, 0);   // WM_KILLFOCUS
                // Losing focus releases any key still down, here B (0x62).
                Assert.Equal("+62 -62", v.Keys(2));
            }
        }

        [Fact]
        public void MouseIsMappedThroughTheScale() {
            using(var v = new Session(new Settings { Scale = "200" })) {
                // At 200% the client points (40,20) and (41,21) both land on framebuffer (20,10).
                v.Send(0x200, 0, 40 | 20 << 16);            // move
                v.Send(0x201, 1, 41 | 21 << 16);            // left down
                v.Send(0x202, 0, 41 | 21 << 16);            // left up
                v.Send(0x20A, 120 << 16, 41 | 21 << 16);    // wheel up one notch
                v.Send(0x20E, -120 << 16, 41 | 21 << 16);   // wheel left one notch
                // Seven pointer events: move, press, release, then each wheel notch as a press
                // with mask 8 (up) or 32 (left) followed by a release with mask 0.
                var events = Enumerable.Range(0, 7).Select(i => v.Srv.Next(5)).Select(m => m[1] + "@" + (m[2] << 8 | m[3]) + "," + (m[4] << 8 | m[5]));
                Assert.Equal("0@20,10 1@20,10 0@20,10 8@20,10 0@20,10 32@20,10 0@20,10", string.Join(" ", events));
            }
        }

        [Fact]
        public void RemoteCursorBecomesTheDisplaysCursor() {
            using(var v = new Session(new Settings { Scale = "100" })) {
                // A 4x4 white cursor with hotspot (1,1); each mask row is one byte, and 0xF0 makes
                // all four pixels opaque.
                v.Srv.Send(new Msg().U8(0, 0).U16(1).Rect(1, 1, 4, 4, -239).Px(Enumerable.Repeat(0xFFFFFF, 16).ToArray()).U8(0xF0, 0xF0, 0xF0, 0xF0));
                FakeServer.Pump(() => v.Display.Cursor != Cursors.Default);
                var first = v.Display.Cursor.Handle;
                v.Bar.Items.OfType<ToolStripComboBox>().Single().SelectedIndex = 9;   // 200%
                // The cursor is rebuilt for the new scale, so its handle changes.
                Assert.NotEqual(first, v.Display.Cursor.Handle);
                Assert.NotEqual(Cursors.Default.Handle, v.Display.Cursor.Handle);
            }
        }

        [Fact]
        public void ClipboardGoesBothWaysWithoutEcho() {
            using(var v = new Session()) {
                // ServerCutText of 10 bytes; its LF reaches the local clipboard as CRLF.
                v.Srv.Send(new Msg().U8(3, 0, 0, 0).U32(10).Raw(System.Text.Encoding.ASCII.GetBytes("from\nmac 1")));
                FakeServer.Pump(() => Clipboard.GetText() == "from\r\nmac 1");
                v.Activate();
                // Activating right after text arrived from the server must send nothing back.
                Assert.Null(v.SentBeforeFence());
                Clipboard.SetText("from pc");
                v.Activate();
                // A local change goes out on the next activation as ClientCutText of 7 bytes.
                Assert.Equal(new Msg().U8(6, 0, 0, 0).U32(7).Raw(System.Text.Encoding.ASCII.GetBytes("from pc")).Bytes, v.SentBeforeFence());
                v.Activate();
                // A third activation with no change sends nothing.
                Assert.Null(v.SentBeforeFence());
            }
        }

        [Fact]
        public void StatusFollowsTheLinkAndStopTryingEnds() {
            using(var v = new Session(null, c => c.IdleProbeMs = 1500)) {
                FakeServer.Pump(() => v.Status == "connected");
                var probe = v.Srv.Next(3, 5000);
                // Bytes 6-7 are the request width; the probe asks for a 1-pixel-wide area.
                Assert.Equal(1, probe[6] << 8 | probe[7]);
                FakeServer.Pump(() => v.Status == "checking link");
                // An empty update answers the probe, and the status shows the round trip.
                v.Srv.Send(new Msg().U8(0, 0).U16(0));
                FakeServer.Pump(() => v.Status.StartsWith("link ") && v.Status.EndsWith(" ms"));
                v.Srv.Dispose();   // the server goes away for good
                // With the listener stopped no reconnect can succeed, so the status stays on
                // reconnecting and the banner shows.
                FakeServer.Pump(() => v.Status == "reconnecting", 12000);
                var banner = v.Form.Controls.OfType<Panel>().First(p => p.Controls.OfType<Button>().Any());
                Assert.True(banner.Visible);
                // The banner's only button ends the attempts and sends the user back to the
                // prompt.
                banner.Controls.OfType<Button>().Single().PerformClick();
                FakeServer.Pump(() => v.Form.IsDisposed || !v.Form.Visible);
                Assert.True(v.Form.ReturnToConnect);
            }
        }

        [Fact]
        public void DroppedLinkReconnectsToTheServer() {
            using(var v = new Session()) {
                var banner = v.Form.Controls.OfType<Panel>().First(p => p.Controls.OfType<Button>().Any());
                // Only the connection closes; the listener keeps accepting, and the second
                // finished handshake raises Ready to 2.
                v.Srv.Drop();
                FakeServer.Pump(() => v.Srv.Ready.CurrentCount == 2 && !banner.Visible && v.Status == "connected");
                // Space (VK 0x20) arriving as keysym 0x20 on the new connection shows input
                // follows the reconnect.
                v.Key(0x20, true);
                Assert.Equal("+20", v.Keys(1));
                Assert.False(v.Form.ReturnToConnect);
            }
        }

        [Fact]
        public void WithoutAutoReconnectALostLinkShowsWhyAndReturnsToThePrompt() {
            using(var v = new Session(new Settings { AutoReconnect = false }, c => { c.IdleProbeMs = 300; c.ProbeTimeoutMs = 1000; })) {
                string caption = null, status = null;
                // The message box runs a modal loop, so a second thread finds it, waits 1.5 s,
                // then reads its caption and the status on the box's thread before closing it.
                var closer = new Thread(() => {
                    Form box = null;
                    while(box == null) { Thread.Sleep(50); box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != v.Form); }
                    Thread.Sleep(1500);
                    box.Invoke((MethodInvoker)delegate { caption = box.Text; status = v.Status; box.Close(); });
                });
                closer.Start();   // the server stays silent, so the link is dropped
                FakeServer.Pump(() => v.Form.IsDisposed || !v.Form.Visible, 10000);
                closer.Join();
                Assert.Equal("MacVNC - disconnected", caption);
                // Read while the box was still up.
                Assert.Equal("offline", status);
                Assert.True(v.Form.ReturnToConnect);
            }
        }

        [Fact]
        public void KeepAwakeTapsShiftOnlyWhenIdleAndAtMostOnceAMinute() {
            using(var v = new Session()) {
                v.Item<ToolStripMenuItem>("Keep the Mac awake").PerformClick();
                Assert.True(v.Settings.KeepAwake);
                // Pretends the last nudge was 61 s ago, so only recent input holds the next one
                // back.
                SetTicks(v.Form, "lastNudgeTicks", 61000);
                v.Wait(1200);
                Assert.Null(v.SentBeforeFence());           // input was recent
                // Input now looks 121 s old as well, so a Shift_L tap, 0xffe1 pressed and
                // released, follows.
                SetTicks(v.Display, "lastInputTicks", 121000);
                FakeServer.Pump(() => v.Srv.Received.Any(m => m[0] == 4));
                Assert.Equal("+ffe1 -ffe1", v.Keys(2));
                v.Wait(1200);
                Assert.Null(v.SentBeforeFence());           // tapped less than a minute ago
            }
        }

        static void SetTicks(object o, string field, int ago) {
            // Stores TickCount minus ago in a private field found by name, moving the recorded
            // time into the past.
            o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(o, Environment.TickCount - ago);
        }

        [Fact]
        public void FullScreenTogglesAndBack() {
            using(var v = new Session()) {
                var bounds = v.Form.Bounds;
                v.Send(0x100, 122, 1);   // F11, first press
                Assert.Equal(FormBorderStyle.None, v.Form.FormBorderStyle);
                // Full screen hides the toolbar and covers the whole screen.
                Assert.False(v.Bar.Visible);
                Assert.Equal(Screen.FromControl(v.Form).Bounds, v.Form.Bounds);
                v.Send(0x100, 122, 1 | 1 << 30);   // auto-repeat: no toggle
                Assert.Equal(FormBorderStyle.None, v.Form.FormBorderStyle);
                v.Send(0x100, 122, 1);
                // A second clean press goes back to a sizable window of the old size.
                Assert.Equal(FormBorderStyle.Sizable, v.Form.FormBorderStyle);
                Assert.True(v.Bar.Visible);
                Assert.Equal(bounds.Size, v.Form.Bounds.Size);
                Assert.Null(v.SentBeforeFence());        // F11 never reaches the remote
                // The toolbar button toggles the same state.
                v.Item<ToolStripButton>("Full screen").PerformClick();
                Assert.Equal(FormBorderStyle.None, v.Form.FormBorderStyle);
            }
        }

        [Fact]
        public void DisconnectClosesTheWindowForThePrompt() {
            using(var v = new Session()) {
                v.Item<ToolStripButton>("Disconnect").PerformClick();
                FakeServer.Pump(() => v.Form.IsDisposed || !v.Form.Visible);
                // Disconnect closes the window with ReturnToConnect set and the client stopped.
                Assert.True(v.Form.ReturnToConnect);
                Assert.False(v.Client.Alive);
            }
        }
    }
}

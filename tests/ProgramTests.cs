/*
 * Runs the whole program end to end against a real Xvnc server. Xvnc starts the server on a free
 * port and display with a VncAuth password file, waits until its port answers, and Run executes X
 * clients against it. The test starts the program's entry point on a thread of its own, finds its
 * windows through Application.OpenForms, and drives them on their owning thread with BeginInvoke
 * and Invoke. It walks the prompt through a blank host, a wrong password and the right one, checks
 * colours painted from the live screen, then disconnects, cancels and reads the saved settings.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MacVnc.Tests {
    // A real VNC server: Debian's Xvnc with a password file made by vncpasswd -f.
    sealed class Xvnc : IDisposable {
        public readonly int Port, Display;
        readonly string dir = Path.Combine(Path.GetTempPath(), "macvnc-xvnc-" + Guid.NewGuid().ToString("N"));
        readonly Process server;

        public Xvnc() {
            Directory.CreateDirectory(dir);
            Run("sh", "-c \"echo secret12 | vncpasswd -f > " + dir + "/pw\"");
            // Binds port 0 to learn a free port, then frees it for Xvnc.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            Port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            // Range(20, 80) tries displays 20 to 99 and takes the first with no X lock file.
            Display = Enumerable.Range(20, 80).First(n => !File.Exists("/tmp/.X" + n + "-lock"));
            server = Process.Start(new ProcessStartInfo("Xvnc", ":" + Display + " -rfbport " + Port +
                " -SecurityTypes VncAuth -PasswordFile " + dir + "/pw -localhost -geometry 320x240") { UseShellExecute = false });
            // Polls every 100 ms and rethrows after 102 refused attempts, about ten seconds.
            for(int i = 0; ; i++) {
                try { new TcpClient("127.0.0.1", Port).Close(); break; } catch(SocketException) { if(i > 100) throw; }
                Thread.Sleep(100);
            }
        }

        public void Run(string cmd, string args) {
            var psi = new ProcessStartInfo(cmd, args) { UseShellExecute = false };
            // DISPLAY sends X clients such as xsetroot to this server; while Display is still
            // unset, as for vncpasswd, it is :0.
            psi.EnvironmentVariables["DISPLAY"] = ":" + Display;
            Process.Start(psi).WaitForExit();
        }

        public void Dispose() {
            server.Kill();
            server.WaitForExit();
            Directory.Delete(dir, true);
        }
    }

    public class ProgramTests {
        static Form WaitFor(Func<Form, bool> match) {
            var sw = Stopwatch.StartNew();
            while(sw.ElapsedMilliseconds < 15000) {
                try {
                    // The program's thread may open or close forms while this one reads the list.
                    var f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Visible && match(x));
                    if(f != null) return f;
                } catch(InvalidOperationException) { }   // the list changed while it was read
                Thread.Sleep(50);
            }
            throw new TimeoutException("no such window");
        }

        /// <summary>
        /// BeginInvoke does not wait, so an action that opens a modal message box leaves the test
        /// free to find and close it.
        /// </summary>
        static void Do(Control c, MethodInvoker act) { c.BeginInvoke(act); }

        /// <summary>
        /// Invoke runs read on the control's own thread and waits for its value.
        /// </summary>
        static T Get<T>(Control c, Func<T> read) { return (T)c.Invoke(new Func<T>(read)); }

        static void Fill(Form dlg, string host, string password) {
            // Relies on the dialog's first child holding the host box then the password box, with
            // the Connect button inside its FlowLayoutPanel.
            var boxes = dlg.Controls[0].Controls.OfType<TextBox>().ToArray();
            boxes[0].Text = host;
            boxes[1].Text = password;
            dlg.Controls[0].Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().First(b => b.Text == "Connect").PerformClick();
        }

        static void CloseMessage(string caption) {
            // A visible form that is neither the prompt nor the viewer is taken to be the message
            // box.
            var box = WaitFor(f => f.Text == caption && !(f is ConnectDialog) && !(f is ViewerForm));
            Do(box, box.Close);
        }

        [Fact]
        public void PromptsSignsInShowsTheMacAndComesBackToThePrompt() {
            using(var config = new TempConfig()) {
                using(var x = new Xvnc()) {
                    x.Run("xsetroot", "-solid #0000ff");
                    // The program runs its message loop on this thread; the Join at the end checks
                    // that it returns.
                    var main = new Thread(() => typeof(Settings).Assembly.EntryPoint.Invoke(null, null));
                    main.Start();
                    // The double colon makes the number a port rather than a display.
                    string host = "127.0.0.1::" + x.Port;

                    var dlg = WaitFor(f => f is ConnectDialog);
                    // A blank host gets a message box and leaves the same prompt up.
                    Do(dlg, () => Fill(dlg, " ", ""));
                    CloseMessage("MacVNC - Connect");
                    Assert.True(Get(dlg, () => dlg.Visible));

                    // A wrong password gets an error box and then a new prompt that keeps the
                    // host.
                    Do(dlg, () => Fill(dlg, host, "wrong"));
                    CloseMessage("MacVNC - couldn't connect");

                    var again = WaitFor(f => f is ConnectDialog && f != dlg);
                    Assert.Equal(host, Get(again, () => again.Controls[0].Controls.OfType<TextBox>().First().Text));
                    Do(again, () => Fill(again, host, "secret12"));

                    var viewer = (ViewerForm)WaitFor(f => f is ViewerForm);
                    var display = Get(viewer, () => Session.DisplayOf(viewer));
                    Assert.Equal(320, Get(viewer, () => display.FbWidth));
                    Func<int> centre = () => Get(viewer, () => Session.Painted(display, 0.5, 0.5));
                    var sw = Stopwatch.StartNew();
                    while(centre() != 0x0000FF && sw.ElapsedMilliseconds < 10000) Thread.Sleep(100);
                    Assert.Equal(0x0000FF, centre());
                    x.Run("xsetroot", "-solid #ff0000");   // a live change
                    while(centre() != 0xFF0000 && sw.ElapsedMilliseconds < 20000) Thread.Sleep(100);
                    Assert.Equal(0xFF0000, centre());

                    var bar = Get(viewer, () => viewer.Controls.OfType<ToolStrip>().Single());
                    Do(viewer, () => bar.Items.Cast<ToolStripItem>().First(i => i.Text == "Disconnect").PerformClick());
                    // Disconnecting brings a third prompt, and cancelling it ends the program.
                    var last = WaitFor(f => f is ConnectDialog && f != dlg && f != again);
                    Do(last, () => last.CancelButton.PerformClick());
                    Assert.True(main.Join(10000));
                }
                // Read after Xvnc is gone: the last host went to the temporary settings folder.
                Assert.Contains("host=127.0.0.1::", File.ReadAllText(config.SettingsFile));
            }
        }
    }
}

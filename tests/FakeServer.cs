/*
 * Plays the server side of RFB over loopback for tests. A background thread accepts one connection
 * at a time, runs the handshake delegate on it, releases Ready, then splits the client's stream
 * into whole messages on Received until the peer closes, and goes back to accepting. Tests script
 * the handshake with Send and Read, build server bytes with Msg, and pick client messages
 * afterwards with Next. Send, Read and Drop always act on the newest connection.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MacVnc.Tests {
    // A scripted RFB server on 127.0.0.1. Each connection runs the handshake script, then every
    // client message is queued whole (type byte first) for the test to read.
    sealed class FakeServer : IDisposable {
        /// <summary>
        /// Port 0 lets the system pick a free port; Port reads it back once Start has run.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly Action<FakeServer> handshake;
        public readonly BlockingCollection<byte[]> Received = new BlockingCollection<byte[]>();
        /// <summary>
        /// Released once per connection whose handshake finished, so a count of 2 shows the client
        /// came back after a drop.
        /// </summary>
        public readonly SemaphoreSlim Ready = new SemaphoreSlim(0);
        public int W = 64, H = 48;
        /// <summary>
        /// Overwritten on each accept, so an earlier connection can no longer be reached from here.
        /// </summary>
        TcpClient conn;
        Stream s;

        public FakeServer(Action<FakeServer> handshake = null) {
            // Without a script the server speaks 3.8 and offers only security type 1, None.
            this.handshake = handshake ?? (f => f.Accept38(1));
            listener.Start();
            // A background thread does not keep the test process alive once the tests end.
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        void AcceptLoop() {
            try {
                while(true) {
                    conn = listener.AcceptTcpClient();
                    s = conn.GetStream();
                    // IO and disposal errors end only this connection and the loop accepts the
                    // next; the same errors from AcceptTcpClient mean Dispose stopped the
                    // listener, and the thread ends.
                    try {
                        handshake(this);
                        Ready.Release();
                        ReadLoop();
                    } catch(IOException) { } catch(ObjectDisposedException) { }
                }
            } catch(SocketException) { } catch(ObjectDisposedException) { }
        }

        void ReadLoop() {
            while(true) {
                int t = s.ReadByte();
                // -1 means the client closed; returning lets AcceptLoop wait for a new connection.
                if(t < 0) return;
                // Fixed bytes after the type byte: SetPixelFormat 19, SetEncodings 3,
                // FramebufferUpdateRequest 9, KeyEvent 7, PointerEvent 5, and 7 for any other
                // type, which fits ClientCutText.
                int n = t == 0 ? 19 : t == 2 ? 3 : t == 3 ? 9 : t == 4 ? 7 : t == 5 ? 5 : 7;
                byte[] head = Read(n);
                // SetEncodings carries 4 bytes per encoding with the count in head[1..2], so 8
                // encodings add 32; for type 6 the low two bytes of the text length, head[5..6],
                // give the tail.
                int extra = t == 2 ? 4 * (head[1] << 8 | head[2]) : t == 6 ? head[5] << 8 | head[6] : 0;
                // Rebuilt with the type byte in front so tests can compare it with bytes made by
                // Msg.
                var m = new byte[1 + n + extra];
                m[0] = (byte)t;
                head.CopyTo(m, 1);
                Read(extra).CopyTo(m, 1 + n);
                Received.Add(m);
            }
        }

        /// <summary>
        /// Loops because one stream read may return fewer bytes than asked; a zero read throws
        /// IOException, which AcceptLoop takes as the end of the connection.
        /// </summary>
        public byte[] Read(int n) {
            var b = new byte[n];
            for(int o = 0; o < n; ) {
                int r = s.Read(b, o, n - o);
                if(r <= 0) throw new IOException("closed");
                o += r;
            }
            return b;
        }

        /// <summary>
        /// The lock keeps writes from the accept thread and the test thread from interleaving.
        /// </summary>
        public void Send(byte[] b) { lock(listener) s.Write(b, 0, b.Length); }
        public void Send(Msg m) { Send(m.Bytes); }
        public void Send(string ascii) { Send(Encoding.ASCII.GetBytes(ascii)); }

        // The next queued client message of this type; others are passed over.
        public byte[] Next(int type, int ms = 8000) {
            // The timer makes ms one budget for the whole search; messages of other types taken
            // meanwhile are lost to later calls.
            var sw = Stopwatch.StartNew();
            byte[] m;
            while(Received.TryTake(out m, Math.Max(0, ms - (int)sw.ElapsedMilliseconds)))
                if(m[0] == type) return m;
            throw new TimeoutException("no client message of type " + type);
        }

        public void Drain() { byte[] m; while(Received.TryTake(out m)) { } }

        /// <summary>
        /// Version, the client's 12-byte version, a one-entry security list and the client's
        /// choice; type 2 adds a 16-byte challenge whose response is read unchecked; then
        /// SecurityResult 0, the one-byte ClientInit and ServerInit.
        /// </summary>
        public void Accept38(int security) {
            Send("RFB 003.008\n");
            Read(12);
            Send(new Msg().U8(1, security));
            Read(1);
            if(security == 2) { Send(new byte[16]); Read(16); }
            Send(new Msg().U32(0));
            Read(1);
            ServerInit();
        }

        public void ServerInit() {
            // Width, height, 16 zero bytes in the pixel-format slot, then the name after its
            // length; the 8 must change with the name.
            Send(new Msg().U16(W, H).Raw(new byte[16]).U32(8).Raw(Encoding.ASCII.GetBytes("Test Mac")));
        }

        // Drops the current connection, as a server that goes away would.
        public void Drop() { try { conn.Client.Shutdown(SocketShutdown.Both); conn.Close(); } catch { } }

        /// <summary>
        /// Stopping the listener first makes AcceptLoop leave instead of taking another connection.
        /// </summary>
        public void Dispose() { listener.Stop(); Drop(); }

        public static RfbClient Connect(FakeServer f, string password = "") {
            var c = new RfbClient();
            c.Connect("127.0.0.1", f.Port, password, 3000);
            return c;
        }

        // Pumps the calling thread's messages until done() holds.
        public static void Pump(Func<bool> done, int ms = 8000) {
            var sw = Stopwatch.StartNew();
            // DoEvents runs this thread's queued window messages, timers and BeginInvoke work
            // between checks.
            while(!done()) {
                if(sw.ElapsedMilliseconds > ms) throw new TimeoutException("condition not met in time");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }
    }

    // Big-endian RFB message builder; Px writes a 32bpp little-endian pixel.
    sealed class Msg {
        readonly MemoryStream m = new MemoryStream();
        public Msg U8(params int[] v) { foreach(int x in v) m.WriteByte((byte)x); return this; }
        /// <summary>
        /// Each value is cut to bytes, high first: U16(300) writes 1, 44 and U32(-239) writes FF FF
        /// FF 11.
        /// </summary>
        public Msg U16(params int[] v) { foreach(int x in v) U8(x >> 8, x); return this; }
        public Msg U32(params int[] v) { foreach(int x in v) U8(x >> 24, x >> 16, x >> 8, x); return this; }
        /// <summary>
        /// Low byte first with a zero top byte: Px(0x112233) writes 33 22 11 00, a 0xRRGGBB value
        /// in a little-endian word.
        /// </summary>
        public Msg Px(params int[] v) { foreach(int x in v) U8(x, x >> 8, x >> 16, 0); return this; }
        public Msg Raw(byte[] b) { m.Write(b, 0, b.Length); return this; }
        /// <summary>
        /// Rectangle header: x, y, width and height as U16, then the signed 32-bit encoding number.
        /// </summary>
        public Msg Rect(int x, int y, int w, int h, int enc) { return U16(x, y, w, h).U32(enc); }
        public byte[] Bytes { get { return m.ToArray(); } }
    }

    // Points Settings at a fresh folder for the test's life, so the user's own file stays untouched.
    sealed class TempConfig : IDisposable {
        readonly string dir = Path.Combine(Path.GetTempPath(), "macvnc-config-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Read when the object is made so Dispose can put it back; restoring null removes the
        /// variable.
        /// </summary>
        readonly string old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        public TempConfig() { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir); }
        public string SettingsFile { get { return Path.Combine(dir, "MacVNC", "settings.txt"); } }
        public void Dispose() {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", old);
            if(Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }
}

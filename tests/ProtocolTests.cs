/*
 * Checks the client's protocol layer without a window: host parsing, each handshake path and
 * failure, the connect timeout, the first messages after Start, every encoding and pseudo-encoding
 * the client asks for, clipboard and input, idle probing, framebuffer clipping, the zlib inflater
 * and settings storage. Server behaviour is scripted through FakeServer handshake delegates and
 * raw Msg bytes. Events raised on the client's reader thread reach the test through BlockingQueue,
 * whose Take fails after a timeout instead of hanging.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace MacVnc.Tests {
    public class ProtocolTests {
        [Theory]
        [InlineData("mac", "mac", 5900)]
        [InlineData("mac::5901", "mac", 5901)]
        [InlineData("mac:1", "mac", 5901)]
        [InlineData("mac:5902", "mac", 5902)]
        [InlineData("", null, 0)]
        [InlineData("::5900", null, 0)]
        [InlineData("mac:x", null, 0)]
        [InlineData("mac::70000", null, 0)]
        public void HostTextGivesHostAndPort(string text, string host, int port) {
            // No port means 5900, a double colon takes a port as written, a single colon takes 1
            // as display 5901 but 5902 as a port, and an empty host, a non-number or a port above
            // 65535 fail.
            string h; int p;
            bool ok = ConnectDialog.TryParseHost(text, out h, out p);
            Assert.Equal(host != null, ok);
            // The outputs are checked only on success.
            if(ok) { Assert.Equal(host, h); Assert.Equal(port, p); }
        }

        [Fact]
        public void SignsInWithVncPasswordOnAMacVersion() {
            byte[] reply = null, response = null;
            using(var srv = new FakeServer(f => {
                // An unknown minor version; the client must answer with 3.8, as asserted below.
                f.Send("RFB 003.889\n");
                reply = f.Read(12);
                // Two types, None (1) and VncAuth (2); given a password, the client must pick 2.
                f.Send(new Msg().U8(2, 1, 2));
                Assert.Equal(2, f.Read(1)[0]);
                // A fixed challenge makes the response a fixed value to compare against.
                f.Send(Enumerable.Range(0, 16).Select(i => (byte)i).ToArray());
                response = f.Read(16);
                f.Send(new Msg().U32(0));
                // ClientInit byte 1 asks to share the desktop with other viewers.
                Assert.Equal(1, f.Read(1)[0]);   // shared
                f.ServerInit();
            })) {
                var c = FakeServer.Connect(srv, "secret12");
                Assert.Equal("RFB 003.008\n", Encoding.ASCII.GetString(reply));
                // The 16-byte response is compared as lowercase hex without dashes.
                Assert.Equal("adcd997f8e16fee575e973f93c2b62b4", BitConverter.ToString(response).Replace("-", "").ToLower());
                Assert.Equal("Test Mac", c.DesktopName);
                // 64x48 are the FakeServer defaults sent by ServerInit.
                Assert.Equal(64, c.Fb.W);
                Assert.Equal(48, c.Fb.H);
                c.Close();
            }
        }

        // 3.3 names the security type itself; 3.7 sends no result after None; 3.8 does.
        [Theory]
        [InlineData(3, 2)]
        [InlineData(7, 1)]
        [InlineData(8, 1)]
        public void SignsInOnEachProtocolVersion(int minor, int security) {
            string reply = null;
            using(var srv = new FakeServer(f => {
                f.Send("RFB 003.00" + minor + "\n");
                reply = Encoding.ASCII.GetString(f.Read(12));
                // In 3.3 the server picks the type and sends it as a U32, and the client sends no
                // choice byte.
                if(minor == 3) f.Send(new Msg().U32(security));
                else { f.Send(new Msg().U8(1, security)); Assert.Equal(security, f.Read(1)[0]); }
                if(security == 2) { f.Send(new byte[16]); f.Read(16); }
                // SecurityResult follows VncAuth in every version but follows None only in 3.8.
                if(security == 2 || minor == 8) f.Send(new Msg().U32(0));
                f.Read(1);
                f.ServerInit();
            })) {
                var c = FakeServer.Connect(srv, "pw");
                // The client echoes the server's version for 3.3, 3.7 and 3.8.
                Assert.Equal("RFB 003.00" + minor + "\n", reply);
                Assert.Equal("Test Mac", c.DesktopName);
                c.Close();
            }
        }

        [Theory]
        [InlineData("refused", "The server refused the connection: go away")]
        [InlineData("failed", "Login failed: bad password")]
        [InlineData("unsupported", "(types 5, 16)")]
        [InlineData("notvnc", "That doesn't look like a VNC server (it said \"HTTP/1.1 400\").")]
        [InlineData("silent", "")]
        public void HandshakeFailuresSayWhy(string kind, string message) {
            using(var srv = new FakeServer(f => {
                // A greeting that is not RFB; the client must quote it in its error.
                if(kind == "notvnc") { f.Send("HTTP/1.1 400"); return; }
                // Sleeps past the client's 1000 ms timeout; the empty message matches any text, so
                // only the exception type counts.
                if(kind == "silent") { Thread.Sleep(3000); return; }
                f.Send("RFB 003.008\n");
                f.Read(12);
                // An empty security list (count 0) means refusal, followed by a reason with a U32
                // length.
                if(kind == "refused") f.Send(new Msg().U8(0).U32(7).Raw(Encoding.ASCII.GetBytes("go away")));
                // Offers only types 5 and 16; the error must list them.
                if(kind == "unsupported") f.Send(new Msg().U8(2, 5, 16));
                if(kind != "failed") return;
                f.Send(new Msg().U8(1, 2));
                f.Read(1);
                f.Send(new byte[16]);
                f.Read(16);
                // SecurityResult 1 with a 12-byte reason.
                f.Send(new Msg().U32(1).U32(12).Raw(Encoding.ASCII.GetBytes("bad password")));
            })) {
                var c = new RfbClient();
                // Every failure must surface as an IOException or one of its subclasses.
                var ex = Assert.ThrowsAny<IOException>(() => c.Connect("127.0.0.1", srv.Port, "pw", 1000));
                Assert.Contains(message, ex.Message);
                c.Close();
            }
        }

        [Fact]
        public void ConnectTimesOutWhenNothingAnswers() {
            // A listener whose backlog is full drops further SYNs, so the connect never completes.
            var l = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            l.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            // Backlog 0, so the four connects below fill the queue.
            l.Listen(0);
            int port = ((IPEndPoint)l.LocalEndPoint).Port;
            var fill = new List<Socket>();
            try {
                for(int i = 0; i < 4; i++) {
                    var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    fill.Add(s);
                    s.BeginConnect(IPAddress.Loopback, port, null, null);
                }
                // Gives the pending connects time to occupy the backlog.
                Thread.Sleep(300);
                var ex = Assert.Throws<IOException>(() => new RfbClient().Connect("127.0.0.1", port, "", 500));
                // The message must name the host and port tried.
                Assert.StartsWith("Timed out connecting to 127.0.0.1:" + port, ex.Message);
            } finally {
                foreach(var s in fill) s.Close();
                l.Close();
            }
        }

        /// <summary>
        /// Next(3) passes over SetPixelFormat and SetEncodings, so tests begin with an empty queue.
        /// </summary>
        static RfbClient Started(FakeServer srv) {
            var c = FakeServer.Connect(srv);
            c.Start();
            srv.Next(3);
            return c;
        }

        [Fact]
        public void StartSetsPixelFormatAndEncodingsBeforeAskingForTheScreen() {
            using(var srv = new FakeServer()) {
                var c = FakeServer.Connect(srv);
                c.Start();
                var pf = srv.Next(0);
                // Pixel format from offset 4: 32 bpp, depth 24, little-endian, true colour, each
                // maximum 255, shifts red 16, green 8, blue 0, so a pixel is 0xRRGGBB in a
                // little-endian word, as Msg.Px writes it.
                Assert.Equal(new byte[] { 32, 24, 0, 1, 0, 255, 0, 255, 0, 255, 16, 8, 0 }, pf.Skip(4).Take(13));
                var enc = srv.Next(2);
                // In order: CopyRect 1, ZRLE 16, Hextile 5, RRE 2, Raw 0, then the Cursor,
                // DesktopSize and LastRect pseudo-encodings.
                Assert.Equal(new Msg().U8(2, 0).U16(8).U32(1, 16, 5, 2, 0, -239, -223, -224).Bytes, enc);
                // The first request is non-incremental and covers the whole 64x48 screen.
                Assert.Equal(new Msg().U8(3, 0).U16(0, 0, 64, 48).Bytes, srv.Next(3));
                c.Close();
            }
        }

        static byte[] Stored(byte[] data) {
            // A stored deflate block with BFINAL clear: byte 0, LEN little-endian, then its one's
            // complement; 4 bytes of data give 00 04 00 FB FF. Not being final lets a later
            // rectangle continue the stream.
            return new Msg().U8(0, data.Length, data.Length >> 8, ~data.Length, ~data.Length >> 8).Raw(data).Bytes;
        }

        [Fact]
        public void EachEncodingPaintsTheFramebuffer() {
            using(var srv = new FakeServer()) {
                var c = Started(srv);
                var updates = new BlockingQueue<List<Rectangle>>();
                c.FrameUpdated += updates.Add;
                // ZRLE: one zlib stream across two rectangles, a solid tile, then a palette RLE tile.
                byte[] z1 = new Msg().U8(0x78, 0x01).Raw(Stored(new Msg().U8(1, 0x30, 0x20, 0x10).Bytes)).Bytes;
                // No zlib header, since the stream goes on: 130 is palette RLE with two colours,
                // 0x000001 and 0x000002; 0x80 then 2 is colour 0 for 3 pixels, 1 is colour 1 once,
                // 0x80 then 3 is colour 0 for 4, filling the 4x2.
                byte[] z2 = Stored(new Msg().U8(130, 1, 0, 0, 2, 0, 0, 0x80, 2, 1, 0x80, 3).Bytes);
                // In the first ZRLE rectangle, header 78 01 and tile subencoding 1 fill the 4x2 at
                // (0,32) with CPIXEL 30 20 10, read as 0x102030.
                srv.Send(new Msg().U8(0, 0).U16(7)
                    .Rect(0, 0, 2, 2, 0).Px(0x112233, 0x445566, 0x778899, 0xAABBCC)
                    .Rect(10, 0, 2, 2, 1).U16(0, 0)
                    .Rect(0, 10, 4, 4, 2).U32(1).Px(0xFF).Px(0xFF00).U16(1, 1, 2, 2)
                    // Hextile: a 16-wide tile with bg, fg and one subrect at (1,2) 2x1; the next
                    // tile carries the bg over.
                    .Rect(16, 16, 20, 4, 5).U8(2 | 4 | 8).Px(0xAA).Px(0xBB).U8(1, 0x12, 0x10).U8(0)
                    .Rect(0, 32, 4, 2, 16).U32(z1.Length).Raw(z1)
                    .Rect(8, 32, 4, 2, 16).U32(z2.Length).Raw(z2)
                    .Rect(0, 0, 0, 0, 0));
                var rects = updates.Take();
                var fb = c.Fb;
                Func<int, int, int> px = (x, y) => fb.P[y * fb.W + x];
                Assert.Equal(0xAABBCC, px(1, 1));
                // CopyRect's U16(0, 0) is the source, so (11,0) takes source pixel (1,0).
                Assert.Equal(0x445566, px(11, 0));
                Assert.Equal(0xFF, px(0, 10));
                // RRE: background 0xFF with one 0xFF00 subrect at (1,1) 2x2, so x 1-2, y 11-12
                // change.
                Assert.Equal(0xFF00, px(2, 12));
                Assert.Equal(0xFF, px(3, 13));
                // Hextile flags 2|4|8 bring background, foreground and subrects; 0x12 places the
                // subrect at (1,2) and 0x10 makes it 2x1, so (17,18) and (18,18) are 0xBB.
                Assert.Equal(0xBB, px(18, 18));
                Assert.Equal(0xAA, px(16, 18));
                // The second tile, x 32-35, has flags 0 and keeps background 0xAA.
                Assert.Equal(0xAA, px(35, 19));
                Assert.Equal(0x102030, px(3, 33));
                Assert.Equal(new[] { 1, 1, 1, 2, 1, 1, 1, 1 }, RowMajor(px, 8, 32));
                Assert.Equal(new Rectangle(16, 16, 20, 4), rects[3]);
                // Seven rectangles were sent and six reported, the Hextile one fourth.
                Assert.Equal(6, rects.Count);
                // Once the update is done the client asks again, now incrementally.
                Assert.Equal(new Msg().U8(3, 1).U16(0, 0, 64, 48).Bytes, srv.Next(3));
                c.Close();
            }
        }

        static int[] RowMajor(Func<int, int, int> px, int x0, int y0) {
            var r = new List<int>();
            for(int y = y0; y < y0 + 2; y++) for(int x = x0; x < x0 + 4; x++) r.Add(px(x, y));
            return r.ToArray();
        }

        [Fact]
        public void LastRectEndsTheUpdateEarly() {
            using(var srv = new FakeServer()) {
                var c = Started(srv);
                var updates = new BlockingQueue<List<Rectangle>>();
                c.FrameUpdated += updates.Add;
                // A count of 0xFFFF would read far more rectangles; LastRect (-224) after the
                // first ends the update.
                srv.Send(new Msg().U8(0, 0).U16(0xFFFF).Rect(1, 1, 1, 1, 0).Px(0x123456).Rect(0, 0, 0, 0, -224)
                    .U8(2));   // a Bell right after proves nothing more was read as a rectangle
                Assert.Equal(new[] { new Rectangle(1, 1, 1, 1) }, updates.Take());
                // Index W + 1 is pixel (1,1).
                Assert.Equal(0x123456, c.Fb.P[c.Fb.W + 1]);
                Assert.Equal(1, srv.Next(3)[1]);
                // The Bell was read as a message of its own, so the link stays up.
                Assert.True(c.Alive);
                c.Close();
            }
        }

        [Fact]
        public void DesktopSizeReplacesTheFramebuffer() {
            using(var srv = new FakeServer()) {
                var c = Started(srv);
                var sizes = new BlockingQueue<Size>();
                c.DesktopResized += (w, h) => sizes.Add(new Size(w, h));
                // DesktopSize (-223) carries the new size in the rectangle and has no body.
                srv.Send(new Msg().U8(0, 0).U16(1).Rect(0, 0, 32, 16, -223));
                Assert.Equal(new Size(32, 16), sizes.Take());
                Assert.Equal(32, c.Fb.W);
                Assert.Equal(16, c.Fb.H);
                // The next request covers the new 32x16 screen.
                Assert.Equal(new Msg().U8(3, 1).U16(0, 0, 32, 16).Bytes, srv.Next(3));
                c.Close();
            }
        }

        [Fact]
        public void CursorShapeComesWithItsMask() {
            using(var srv = new FakeServer()) {
                var c = Started(srv);
                var shapes = new BlockingQueue<CursorShape>();
                c.CursorChanged += shapes.Add;
                // Cursor pseudo-encoding: x and y are the hotspot (1,0); nine pixels follow, then
                // a mask of (9 + 7) / 8 = 2 bytes per row, where 0x80, 0x80 marks only pixels 0
                // and 8.
                srv.Send(new Msg().U8(0, 0).U16(1).Rect(1, 0, 9, 1, -239).Px(0x010203, 2, 3, 4, 5, 6, 7, 8, 0x0A0B0C)
                    .U8(0x80, 0x80));
                var s = shapes.Take();
                Assert.Equal(new[] { 1, 0, 9, 1 }, new[] { s.HotX, s.HotY, s.W, s.H });
                // Masked pixels become opaque ARGB, the others zero.
                Assert.Equal(unchecked((int)0xFF010203), s.Argb[0]);
                Assert.Equal(0, s.Argb[1]);
                Assert.Equal(unchecked((int)0xFF0A0B0C), s.Argb[8]);
                c.Close();
            }
        }

        [Fact]
        public void ClipboardAndInputGoOverTheWire() {
            using(var srv = new FakeServer()) {
                var c = Started(srv);
                var clips = new BlockingQueue<string>();
                c.ClipboardReceived += clips.Add;
                // ServerCutText bytes 0x68 0xE9 read as Latin-1 give "hé".
                srv.Send(new Msg().U8(3, 0, 0, 0).U32(2).U8(0x68, 0xE9));
                Assert.Equal("hé", clips.Take());
                c.SendClipboard("é\n");
                // Sent as Latin-1 with the LF kept as is: 0xE9, then 10.
                Assert.Equal(new Msg().U8(6, 0, 0, 0).U32(2).U8(0xE9, 10).Bytes, srv.Next(6));
                c.SendKey(0xff0d, true);
                // KeyEvent: down flag 1, two pad bytes, keysym 0xff0d (Return).
                Assert.Equal(new Msg().U8(4, 1, 0, 0).U32(0xff0d).Bytes, srv.Next(4));
                c.SendPointer(5, 300, 2);
                // PointerEvent: button mask 5, then x 300 and y 2.
                Assert.Equal(new Msg().U8(5, 5).U16(300, 2).Bytes, srv.Next(5));
                c.Close();
            }
        }

        [Fact]
        public void IdleLinkIsProbedAndASilentOneDropped() {
            using(var srv = new FakeServer()) {
                // Not Started, because the timings must be set before Start.
                var c = FakeServer.Connect(srv);
                c.IdleProbeMs = 300;
                c.ProbeTimeoutMs = 1500;
                var lost = new BlockingQueue<string>();
                c.Disconnected += lost.Add;
                c.Start();
                srv.Next(3);
                // After 300 ms of quiet the client sends an extra request as a probe.
                var probe = srv.Next(3, 5000);
                Assert.Equal(new Msg().U8(3, 0).U16(0, 0, 1, 1).Bytes, probe);
                Assert.True(c.AwaitingProbe);
                // An empty update answers the probe, and LastPingMs then turns non-negative.
                srv.Send(new Msg().U8(0, 0).U16(0));
                FakeServer.Pump(() => c.LastPingMs >= 0);
                Assert.False(c.AwaitingProbe);
                // Now nothing answers the next probe.
                Assert.Equal("The Mac stopped responding - the connection timed out.", lost.Take(10000));
                // Once a probe goes unanswered for ProbeTimeoutMs, Disconnected carries the reason
                // and the client stops being Alive.
                Assert.False(c.Alive);
            }
        }

        [Fact]
        public void FramebufferClipsFillsAndOverlappingCopies() {
            var fb = new Framebuffer(4, 4);
            // Arguments are x, y, width, height: the 3x3 at (-1,-1) keeps only its 2x2 inside, and
            // the 5x5 at (3,3) only one pixel.
            fb.Fill(-1, -1, 3, 3, 7);
            fb.Fill(3, 3, 5, 5, 9);
            Assert.Equal(new[] { 7, 7, 0, 0, 7, 7, 0, 0, 0, 0, 0, 0, 0, 0, 0, 9 }, fb.P);
            for(int i = 0; i < 16; i++) fb.P[i] = i;
            fb.Copy(0, 0, 1, 1, 4, 4);   // down and right, overlapping, clipped to 3x3
            // Arguments are source x, y, destination x, y, width, height; row 1 becomes 4, 0, 1, 2
            // because each source pixel is read before it is overwritten.
            Assert.Equal(new[] { 0, 1, 2, 3, 4, 0, 1, 2, 8, 4, 5, 6, 12, 8, 9, 10 }, fb.P);
            fb.Copy(1, 1, 0, 0, 3, 3);   // and back up
            // Row 1 becomes 4, 5, 6, 2, taken from row 2 before row 2 changes; row 3 lies outside
            // the copy.
            Assert.Equal(new[] { 0, 1, 2, 3, 4, 5, 6, 2, 8, 9, 10, 6, 12, 8, 9, 10 }, fb.P);
            fb.Copy(-2, 0, 0, 0, 1, 1);  // wholly outside: nothing moves
            Assert.Equal(0, fb.P[0]);
        }

        static byte[] Deflate(byte[] data) {
            var ms = new MemoryStream();
            // Only the zlib header goes before the raw deflate output.
            ms.WriteByte(0x78); ms.WriteByte(0x9C);
            using(var d = new DeflateStream(ms, CompressionMode.Compress, true)) d.Write(data, 0, data.Length);
            return ms.ToArray();
        }

        [Fact]
        public void InflaterReadsStoredFixedAndDynamicBlocks() {
            var rnd = new Random(1);
            byte[] shortText = Encoding.ASCII.GetBytes("abcabcabcabc hello hello");
            // A fixed seed makes the data, and so the block type the compressor picks, the same on
            // each run.
            byte[] longText = Enumerable.Range(0, 5000).Select(i => (byte)"etaoin shrdlu"[rnd.Next(13)]).ToArray();
            byte[] fixedZ = Deflate(shortText), dynamicZ = Deflate(longText);
            // Bits 1-2 of the first block byte are BTYPE, 1 fixed and 2 dynamic Huffman, proving
            // both decoding paths are exercised.
            Assert.Equal(1, fixedZ[2] >> 1 & 3);
            Assert.Equal(2, dynamicZ[2] >> 1 & 3);
            foreach(var pair in new[] { Tuple.Create(fixedZ, shortText), Tuple.Create(dynamicZ, longText) }) {
                var z = new ZlibInflater();
                int n = z.Inflate(pair.Item1, pair.Item1.Length);
                Assert.Equal(pair.Item2, z.Output.Take(n));
            }
            var s = new ZlibInflater();
            byte[] first = new Msg().U8(0x78, 0x01).Raw(Stored(shortText)).Bytes;
            // The same inflater is reused: the second call continues the stream without a header,
            // and its count and Output cover only the new data.
            Assert.Equal(shortText.Length, s.Inflate(first, first.Length));
            byte[] second = Stored(new byte[] { 1, 2 });
            Assert.Equal(2, s.Inflate(second, second.Length));
            Assert.Equal(new byte[] { 1, 2 }, s.Output.Take(2));
        }

        [Theory]
        [InlineData(new byte[] { 0x78, 0x02, 0 })]             // header not a multiple of 31
        [InlineData(new byte[] { 0x78, 0x01, 0x07 })]          // block type 3
        [InlineData(new byte[] { 0x78, 0x01, 0, 5, 0, 0, 0 })] // stored length without its complement
        [InlineData(new byte[] { 0x78, 0x01, 0, 5, 0, 0xFA, 0xFF, 1 })]  // truncated
        public void InflaterRejectsCorruptInput(byte[] data) {
            // Each case must throw InvalidDataException rather than another error or a short
            // result.
            Assert.Throws<InvalidDataException>(() => new ZlibInflater().Inflate(data, data.Length));
        }

        [Fact]
        public void SettingsAreSavedAndReadBack() {
            using(var config = new TempConfig()) {
                var s = new Settings { LastHost = "mac::5901", Scale = "150", Smooth = false, CtrlIsCmd = false,
                    CmdAsMeta = true, KeepAwake = true, AutoReconnect = false };
                // Save writes into the folder TempConfig set up through XDG_CONFIG_HOME.
                s.Save();
                Assert.True(File.Exists(config.SettingsFile));
                var r = Settings.Load();
                Assert.Equal(new object[] { "mac::5901", "150", false, false, true, true, false },
                    new object[] { r.LastHost, r.Scale, r.Smooth, r.CtrlIsCmd, r.CmdAsMeta, r.KeepAwake, r.AutoReconnect });
            }
        }
    }

    // Hands events from the client's reader thread to the test.
    sealed class BlockingQueue<T> {
        readonly System.Collections.Concurrent.BlockingCollection<T> q = new System.Collections.Concurrent.BlockingCollection<T>();
        public void Add(T v) { q.Add(v); }
        /// <summary>
        /// Waits at most ms, so a missing event fails the test instead of hanging it.
        /// </summary>
        public T Take(int ms = 5000) {
            T v;
            if(!q.TryTake(out v, ms)) throw new TimeoutException("nothing arrived");
            return v;
        }
    }
}

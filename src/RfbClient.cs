using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace MacVnc
{
    // A single RFB 3.8 connection: handshake, pixel format, and message pump.
    // All reading happens on a background thread; writes are mutex-protected
    // because the UI thread sends input and the background thread sends
    // FramebufferUpdateRequests.
    sealed class RfbClient
    {
        TcpClient tcp;
        NetworkStream net;
        volatile bool closing;

        public Framebuffer Fb; // replaced wholesale (never mutated) on desktop resize

        // Reads must be buffered: without it every byte read is a separate
        // recv() syscall, which costs a noticeable CPU% at VNC update rates.
        Stream rd;
        byte[] buf = new byte[65536];
        byte[] zbuf = new byte[65536];
        readonly ZlibInflater zrle = new ZlibInflater();
        readonly int[] palette = new int[128];

        static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        readonly object writeLock = new object();

        public string DesktopName = "";

        // --- health monitoring ---------------------------------------------
        // lastRxTicks: last moment any bytes arrived. probeSentTicks: when the
        // last server-side keepalive went out (0 = none pending).
        volatile int lastRxTicks;
        volatile int probeSentTicks;
        volatile bool awaitingProbe;
        volatile string deadReason;
        public int IdleProbeMs = 30000;   // probe after this much silence
        public int ProbeTimeoutMs = 10000; // fail if no reply to the probe in this long
        int lastPingMs = -1;
        public int LastPingMs { get { return lastPingMs; } }
        public bool AwaitingProbe { get { return awaitingProbe; } }
        public bool Alive { get { return !closing && deadReason == null; } }
        public int SecondsSinceData { get { return Elapsed(lastRxTicks) / 1000; } }

        public event Action<List<Rectangle>> FrameUpdated;
        public event Action<int, int> DesktopResized;
        public event Action<CursorShape> CursorChanged;
        public event Action<string> ClipboardReceived;
        public event Action<string> Disconnected;

        // Encodings we advertise, most-preferred first: CopyRect, ZRLE, Hextile,
        // RRE, Raw, then the Cursor, DesktopSize and LastRect pseudo-encodings.
        public int[] Encodings = { 1, 16, 5, 2, 0, -239, -223, -224 };

        public void Connect(string host, int port, string password, int timeoutMs)
        {
            tcp = new TcpClient();
            var ar = tcp.BeginConnect(host, port, null, null);
            if (!ar.AsyncWaitHandle.WaitOne(timeoutMs))
            {
                tcp.Close();
                throw new IOException("Timed out connecting to " + host + ":" + port + ".\n\nCheck the address, and that Screen Sharing is turned on in the Mac's Sharing settings.");
            }
            tcp.EndConnect(ar);
            tcp.NoDelay = true;
            // SO_KEEPALIVE with aggressive timings, so a dead host is noticed in
            // ~20s even if our own probe logic were somehow wrong. (The .NET
            // SocketOption enum lacks a named member for TCP_KEEPIDLE/KEEPINTVL,
            // so the keepalive timings are set with IOControl instead.)
            try
            {
                tcp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                var ka = new byte[12];
                BitConverter.GetBytes((uint)1).CopyTo(ka, 0);     // enabled
                BitConverter.GetBytes((uint)30000).CopyTo(ka, 4); // 30s idle before first probe
                BitConverter.GetBytes((uint)5000).CopyTo(ka, 8);  // then every 5s
                tcp.Client.IOControl(IOControlCode.KeepAliveValues, ka, null);
            }
            catch { }
            // A longer ReceiveTimeout makes a dead-but-open connection surface as
            // an exception instead of hanging the reader thread forever.
            tcp.ReceiveTimeout = timeoutMs;
            net = tcp.GetStream();
            rd = new BufferedStream(net, 65536);

            Handshake(password);
            // A timeout of 0 means no timeout.
            tcp.ReceiveTimeout = 0; // after setup, reads block indefinitely; use the watchdog instead
        }

        public void Start()
        {
            // Pixel format and encodings go out before the first request so the first update
            // already uses them. That request is non-incremental, to get the whole screen.
            SendSetPixelFormat();
            SendSetEncodings();
            RequestUpdate(false);
            // The idle window starts now rather than at the last handshake byte.
            lastRxTicks = Environment.TickCount;
            new Thread(ReadLoop) { IsBackground = true, Name = "RFB reader" }.Start();
            new Thread(Watchdog) { IsBackground = true, Name = "RFB keep-alive" }.Start();
        }

        // A tiny 1x1 FramebufferUpdateRequest: cheap for the Mac to serve and
        // guaranteed to come back, so it doubles as an application-level ping.
        void SendProbe()
        {
            var m = new byte[10];
            // Message type 3 with x = y = 0 requests only the top-left pixel.
            m[0] = 3;
            m[1] = 0;                 // non-incremental
            PutU16(m, 6, 1);
            PutU16(m, 8, 1);
            Send(m);
        }

        // Keeps the Mac's screen awake and unlocked while we're watching. A
        // FramebufferUpdateRequest is NOT input and does not reset the Mac's
        // idle-sleep timers. Shift is harmless (a lone modifier types nothing)
        // but it does register as user activity. Sent as a press and a release
        // to look like a real tap rather than a held key.
        public void SendKeepAwakeTap()
        {
            SendKey(0xFFE1, true);  // Shift_L
            SendKey(0xFFE1, false);
        }

        // Keep-alive: every second, check two independent conditions.
        //   - awaiting a probe too long => the server/network stopped answering
        //     (this catches the case where TCP sits there open with no data).
        //   - awaiting nothing too long => send a probe now, to prove the link
        //     is live rather than just assume it while nothing is redrawing.
        void Watchdog()
        {
            while (!closing && deadReason == null)
            {
                Thread.Sleep(1000);
                if (closing || deadReason != null) return;
                if (awaitingProbe)
                {
                    if (Elapsed(probeSentTicks) > ProbeTimeoutMs)
                        FailWith("The Mac stopped responding - the connection timed out.");
                }
                else if (Elapsed(lastRxTicks) > IdleProbeMs)
                {
                    // The timestamp is stored before the flag, and both before sending, so a reply
                    // that arrives at once never finds awaitingProbe true with a stale
                    // probeSentTicks.
                    probeSentTicks = Environment.TickCount;
                    awaitingProbe = true;
                    SendProbe();
                }
            }
        }

        void FailWith(string reason)
        {
            // deadReason must be set before the socket closes: the reader's catch reads it to
            // report this reason rather than the socket error that the close causes.
            deadReason = reason;
            // Force the blocked read to throw so the reader thread exits cleanly
            // and fires Disconnected.
            try { if (tcp != null) tcp.Close(); } catch { }
        }

        public void Close()
        {
            // closing is set first so the reader thread, woken by the close, neither reports the
            // error nor raises Disconnected.
            closing = true;
            try { if (tcp != null) tcp.Close(); } catch { }
        }

        // Elapsed milliseconds since a Environment.TickCount timestamp,
        // wrap-safe (Int32 subtraction overflows the same way TickCount does).
        static int Elapsed(int since) { return unchecked(Environment.TickCount - since); }

        // --- handshake ------------------------------------------------------

        void Handshake(string password)
        {
            ReadExact(buf, 0, 12);
            var ver = Encoding.ASCII.GetString(buf, 0, 12);
            // macOS answers "RFB 003.889" and requires 003.008 back.
            int major, minor;
            if (!ver.StartsWith("RFB ") || !int.TryParse(ver.Substring(4, 3), out major) || !int.TryParse(ver.Substring(8, 3), out minor) || major < 3)
                throw new IOException("That doesn't look like a VNC server (it said \"" + ver.Trim() + "\").");
            // Example: "RFB 003.889" has minor 889 and agrees on 3.8; 3.7 agrees on 7; anything
            // below 3.7 falls back to 3.3.
            int agreed = (major > 3 || minor >= 8) ? 8 : (minor >= 7 ? 7 : 3);
            Send(Encoding.ASCII.GetBytes("RFB 003.00" + agreed + "\n"));

            int chosen;
            if (agreed >= 7)
            {
                int n = ReadU8();
                if (n == 0)
                    throw new IOException("The server refused the connection: " + ReadReason());
                ReadExact(buf, 0, n);
                var offered = new List<int>();
                for (int i = 0; i < n; i++) offered.Add(buf[i]);
                // If both are offered, VNC authentication (2) is chosen over None (1).
                if (offered.Contains(2)) chosen = 2;
                else if (offered.Contains(1)) chosen = 1;
                else throw new IOException(NoSupportedAuthMessage(offered));
                // In 3.7 and later the client must echo its chosen type as one byte.
                Send(new byte[] { (byte)chosen });
            }
            else
            {
                // Protocol 3.3: the server dictates the scheme with a 32-bit field.
                chosen = (int)ReadU32();
                if (chosen == 0)
                    throw new IOException("The server refused the connection: " + ReadReason());
                if (chosen != 1 && chosen != 2)
                {
                    var offered = new List<int>(); offered.Add(chosen);
                    throw new IOException(NoSupportedAuthMessage(offered));
                }
            }

            if (chosen == 2)
            {
                ReadExact(buf, 0, 16);
                Send(VncAuthResponse(buf, password));
            }

            // A SecurityResult follows type 2 in every version, but follows type 1 only when 3.8
            // was agreed.
            if (chosen == 2 || agreed >= 8)
            {
                uint result = ReadU32();
                if (result != 0)
                {
                    string reason = "";
                    // Only 3.8 appends a reason string after a failed result.
                    if (agreed >= 8)
                    {
                        try { reason = ReadReason(); }
                        catch { }
                    }
                    throw new IOException("Login failed" + (reason.Length > 0 ? ": " + reason : ".") + "\n\nCheck the VNC password set in the Mac's Screen Sharing settings (only the first 8 characters are used).");
                }
            }

            // ClientInit: shared = 1 so this doesn't kick another viewer off.
            Send(new byte[] { 1 });

            int w = ReadU16(), h = ReadU16();
            ReadExact(buf, 0, 16); // server pixel format; we override it below
            int nameLen = (int)ReadU32();
            // The cast turns lengths above Int32.MaxValue negative, and the cap keeps the name
            // within buf.
            if (nameLen < 0 || nameLen > 4096) throw new IOException("Bad desktop name from server.");
            ReadExact(buf, 0, nameLen);
            DesktopName = Encoding.UTF8.GetString(buf, 0, nameLen);

            Fb = new Framebuffer(w, h);
        }

        static string NoSupportedAuthMessage(List<int> offered)
        {
            return "Your Mac only offered sign-in methods this viewer doesn't support (types " + string.Join(", ", offered.ConvertAll(i => i.ToString()).ToArray()) + ").\n\nOn the Mac, open System Settings > General > Sharing, click (i) next to Screen Sharing, then Computer Settings, and turn on \"VNC viewers may control screen with password\". Set a password (up to 8 characters) and use that here.";
        }

        string ReadReason()
        {
            int n = (int)ReadU32();
            if (n < 0 || n > 65536) return "(unreadable reason)";
            var b = new byte[n];
            ReadExact(b, 0, n);
            return Encoding.UTF8.GetString(b);
        }

        // VNC DES: the password (padded/truncated to 8 bytes) is used as the
        // key, and each of its bytes is BIT-REVERSED first. Getting this wrong
        // gives a silent "Authentication failed" that's hard to diagnose.
        public static byte[] VncAuthResponse(byte[] challenge, string password)
        {
            var key = new byte[8];
            var pw = Latin1.GetBytes(password ?? "");
            // Only the first 8 bytes count and shorter passwords are zero-padded. Example: 'a'
            // (0x61, 01100001) becomes key byte 0x86 (10000110).
            for (int i = 0; i < 8 && i < pw.Length; i++)
                key[i] = ReverseBits(pw[i]);
            try
            {
                using (DES des = DES.Create())
                {
                    des.Mode = CipherMode.ECB;
                    des.Padding = PaddingMode.None;
                    using (var enc = des.CreateEncryptor(key, new byte[8]))
                        return enc.TransformFinalBlock(challenge, 0, 16);
                }
            }
            catch (CryptographicException)
            {
                // The DES provider refuses weak keys, which some passwords
                // produce once bit-reversed.
                throw new IOException("That password can't be used with VNC authentication (it makes a weak DES key). Please set a different Screen Sharing password on the Mac.");
            }
        }

        static byte ReverseBits(byte b)
        {
            int r = 0;
            for (int i = 0; i < 8; i++)
            {
                // Bit i moves to bit 7 - i.
                if ((b & (1 << i)) != 0) r |= 1 << (7 - i);
            }
            return (byte)r;
        }

        // --- message pump ---------------------------------------------------

        void ReadLoop()
        {
            // The decode methods throw for streams the server made up (eg. a
            // rectangle outside the screen), so failures are caught here and
            // relayed as the reason the connection was lost.
            string lostReason = null;
            try
            {
                while (!closing)
                {
                    int msg = ReadU8();
                    switch (msg)
                    {
                        case 0: // FramebufferUpdate
                            ReadFramebufferUpdate();
                            break;
                        case 1: // SetColourMapEntries (shouldn't happen with true colour)
                            // Padding, first colour, then the count; each entry is three U16s,
                            // hence 6 bytes.
                            ReadU8();
                            ReadU16();
                            int nc = ReadU16();
                            Skip(nc * 6);
                            break;
                        case 2: // Bell
                            break;
                        case 3: // ServerCutText
                            // Three padding bytes precede the length.
                            ReadExact(buf, 0, 3);
                            int len = (int)ReadU32();
                            if (len < 0 || len > 64 * 1024 * 1024) throw new InvalidDataException("Bad clipboard length.");
                            var txt = new byte[len];
                            ReadExact(txt, 0, len);
                            if (ClipboardReceived != null) ClipboardReceived(Latin1.GetString(txt));
                            break;
                        default:
                            throw new InvalidDataException("Unexpected message type " + msg + " from server.");
                    }
                }
            }
            catch (Exception ex)
            {
                // When the watchdog closed the socket, its deadReason is reported instead of the
                // resulting socket exception.
                if (!closing) lostReason = deadReason ?? (ex is EndOfStreamException ? "The Mac closed the connection." : ex.Message);
            }
            if (!closing && Disconnected != null) Disconnected(lostReason ?? "Disconnected.");
        }

        void ReadFramebufferUpdate()
        {
            ReadU8(); // padding
            int count = ReadU16();
            var changed = new List<Rectangle>();
            for (int i = 0; i < count; i++)
            {
                int x = ReadU16(), y = ReadU16(), w = ReadU16(), h = ReadU16();
                int enc = ReadS32();
                // LastRect lets the server end the update before the rectangle count it sent.
                if (enc == -224) // LastRect: no more rectangles in this update
                    break;
                if (enc == -223) // DesktopSize
                {
                    Fb = new Framebuffer(w, h);
                    if (DesktopResized != null) DesktopResized(w, h);
                    // Rectangles collected before the resize refer to the old framebuffer, so they
                    // are dropped.
                    changed.Clear();
                }
                else if (enc == -239) // Cursor
                {
                    ReadCursor(x, y, w, h);
                }
                else
                {
                    // Only pixel-writing encodings are bounds-checked; Cursor and DesktopSize
                    // never touch Fb. The U16 fields sum to at most 131070, so these additions
                    // cannot overflow.
                    if (x + w > Fb.W || y + h > Fb.H)
                        throw new InvalidDataException("Server sent a rectangle outside the screen.");
                    switch (enc)
                    {
                        case 0: // Raw
                            ReadRaw(x, y, w, h);
                            break;
                        case 1: // CopyRect
                            ReadCopyRect(x, y, w, h);
                            break;
                        case 2: // RRE
                            ReadRre(x, y, w, h);
                            break;
                        case 5: // Hextile
                            ReadHextile(x, y, w, h);
                            break;
                        case 16: // ZRLE
                            ReadZrle(x, y, w, h);
                            break;
                        default:
                            throw new InvalidDataException("Server used an unsupported encoding (" + enc + ").");
                    }
                    // Empty rectangles are decoded but not reported as changed.
                    if (w > 0 && h > 0)
                        changed.Add(new Rectangle(x, y, w, h));
                }
            }
            // Any FramebufferUpdate that completes while a probe is pending clears it, so
            // LastPingMs is the time from the probe to that update.
            if (awaitingProbe)
            {
                lastPingMs = Elapsed(probeSentTicks);
                awaitingProbe = false;
            }
            if (changed.Count > 0 && FrameUpdated != null) FrameUpdated(changed);
            // Each update asks for the next one, so updates keep arriving for as long as the
            // connection lasts.
            RequestUpdate(true);
        }

        void ReadRaw(int x, int y, int w, int h)
        {
            int rowBytes = w * 4;
            EnsureBuf(rowBytes);
            for (int row = 0; row < h; row++)
            {
                ReadExact(buf, 0, rowBytes);
                // The offset is in ints, times 4 for BlockCopy's bytes. Example: x = 10, y = 2, W
                // = 1920 gives (2*1920 + 10)*4 = 15400.
                Buffer.BlockCopy(buf, 0, Fb.P, ((y + row) * Fb.W + x) * 4, rowBytes);
            }
        }

        void ReadCopyRect(int dx, int dy, int w, int h)
        {
            int sx = ReadU16(), sy = ReadU16();
            if (sx + w > Fb.W || sy + h > Fb.H)
                throw new InvalidDataException("Bad CopyRect source.");
            Fb.Copy(sx, sy, dx, dy, w, h);
        }

        void ReadRre(int x, int y, int w, int h)
        {
            int nSub = (int)ReadU32();
            int bg = ReadPixel();
            // The background covers the whole rectangle first, then each subrectangle is painted
            // over it.
            Fb.Fill(x, y, w, h, bg);
            for (int i = 0; i < nSub; i++)
            {
                int pix = ReadPixel();
                int sx = ReadU16(), sy = ReadU16(), sw = ReadU16(), sh = ReadU16();
                // Subrectangle positions are relative to the rectangle's corner.
                if (sx + sw > w || sy + sh > h)
                    throw new InvalidDataException("Bad RRE subrectangle.");
                Fb.Fill(x + sx, y + sy, sw, sh, pix);
            }
        }

        void ReadHextile(int x, int y, int w, int h)
        {
            const int Raw = 1, BgSpecified = 2, FgSpecified = 4, AnySubrects = 8, ColoredSubrects = 16;
            // bg and fg carry over from tile to tile within one rectangle when a tile does not
            // specify them, and start at 0 for each rectangle.
            int bg = 0, fg = 0;
            for (int ty = y; ty < y + h; ty += 16)
            {
                int th = Math.Min(16, y + h - ty);
                for (int tx = x; tx < x + w; tx += 16)
                {
                    int tw = Math.Min(16, x + w - tx);
                    int flags = ReadU8();
                    if ((flags & Raw) != 0)
                    {
                        // A raw tile carries its own pixels and leaves bg and fg unchanged for
                        // later tiles.
                        ReadRaw(tx, ty, tw, th);
                        continue;
                    }
                    if ((flags & BgSpecified) != 0) bg = ReadPixel();
                    Fb.Fill(tx, ty, tw, th, bg);
                    if ((flags & FgSpecified) != 0) fg = ReadPixel();
                    if ((flags & AnySubrects) != 0)
                    {
                        int n = ReadU8();
                        bool colored = (flags & ColoredSubrects) != 0;
                        for (int i = 0; i < n; i++)
                        {
                            int pix = colored ? ReadPixel() : fg;
                            int b = ReadU8(), wh = ReadU8();
                            // Example: b = 0x23, wh = 0x41 gives a subrect at (2,3) of size 5x2;
                            // widths and heights are stored minus one.
                            int sx = b >> 4, sy = b & 0xF, sw = (wh >> 4) + 1, sh = (wh & 0xF) + 1;
                            if (sx >= tw || sy >= th) continue; // off-tile; ignore rather than write past its edge
                            if (sx + sw > tw) sw = tw - sx;      // clamp subrects that straddle the tile
                            if (sy + sh > th) sh = th - sy;
                            Fb.Fill(tx + sx, ty + sy, sw, sh, pix);
                        }
                    }
                }
            }
        }

        void ReadZrle(int x, int y, int w, int h)
        {
            int zlen = (int)ReadU32();
            // Validate before allocating: a hostile server could otherwise
            // demand a multi-gigabyte buffer with one 4-byte field.
            if (zlen < 0 || zlen > 256 * 1024 * 1024)
                throw new InvalidDataException("Bad ZRLE length.");
            if (zbuf.Length < zlen) zbuf = new byte[zlen];
            ReadExact(zbuf, 0, zlen);

            // One inflater serves every ZRLE rectangle of the connection, matching the single zlib
            // stream that ZRLE uses.
            int p = zrle.Inflate(zbuf, zlen);
            var data = zrle.Output;
            int o = 0;

            int[] px = Fb.P;
            int fbW = Fb.W;
            try
            {
                // Tiles are 64x64 with smaller tiles on the right and bottom edges. Example: w =
                // 100 gives columns of 64 and 36.
                for (int ty = y; ty < y + h; ty += 64)
                {
                    int th = Math.Min(64, y + h - ty);
                    for (int tx = x; tx < x + w; tx += 64)
                    {
                        int tw = Math.Min(64, x + w - tx);
                        int sub = data[o++];
                        if (sub == 0) // raw CPIXEL tile: (tw*th) 3-byte pixels, uncompressed
                        {
                            for (int row = 0; row < th; row++)
                            {
                                int rowBase = (ty + row) * fbW + tx;
                                for (int col = 0; col < tw; col++)
                                {
                                    // With depth 24 in 32bpp, a CPIXEL is 3 bytes, little-endian
                                    // B, G, R.
                                    px[rowBase + col] = data[o] | (data[o + 1] << 8) | (data[o + 2] << 16);
                                    o += 3;
                                }
                            }
                        }
                        else if (sub == 1) // solid tile of one colour
                        {
                            Fb.Fill(tx, ty, tw, th, data[o] | (data[o + 1] << 8) | (data[o + 2] << 16));
                            o += 3;
                        }
                        else if (sub <= 16) // packed palette: N colours, varying runs (covers 2..16)
                        {
                            for (int i = 0; i < sub; i++)
                            {
                                palette[i] = data[o] | (data[o + 1] << 8) | (data[o + 2] << 16);
                                o += 3;
                            }
                            // Index width: 2 colours take 1 bit, 3-4 take 2, 5-16 take 4. Each row
                            // starts on a fresh byte. Example: 4 colours, tw = 5 gives 10 bits, so
                            // 2 bytes per row.
                            int bits = sub <= 2 ? 1 : sub <= 4 ? 2 : 4;
                            int mask = (1 << bits) - 1;
                            for (int row = 0; row < th; row++)
                            {
                                int rowBase = (ty + row) * fbW + tx;
                                int cur = 0, avail = 0;
                                for (int col = 0; col < tw; col++)
                                {
                                    // Indices are taken from the most significant bits first.
                                    if (avail == 0) { cur = data[o++]; avail = 8; }
                                    avail -= bits;
                                    px[rowBase + col] = palette[(cur >> avail) & mask];
                                }
                            }
                        }
                        else if (sub == 128 || sub >= 130) // plain (128) or palette (130..255) RLE, with per-run lengths
                        {
                            bool paletteRle = sub >= 130;
                            if (paletteRle)
                            {
                                for (int i = 0; i < sub - 128; i++)
                                {
                                    palette[i] = data[o] | (data[o + 1] << 8) | (data[o + 2] << 16);
                                    o += 3;
                                }
                            }
                            int want = tw * th;
                            int n = 0, cx = 0, cy = 0; // n = pixels consumed; cx/cy = destination column/row within this tile
                            while (n < want)
                            {
                                int pix; int runLen;
                                if (paletteRle)
                                {
                                    int b = data[o++];
                                    // The low 7 bits index the palette; the top bit says a run
                                    // length follows.
                                    pix = palette[b & 127];
                                    if ((b & 128) != 0)
                                    {
                                        runLen = 1;
                                        int add;
                                        // Run length is 1 plus each byte, continuing while a byte
                                        // is 255. Example: 255, 10 gives 266.
                                        do { add = data[o++]; runLen += add; } while (add == 255);
                                    }
                                    else runLen = 1;
                                }
                                else
                                {
                                    pix = data[o] | (data[o + 1] << 8) | (data[o + 2] << 16);
                                    o += 3;
                                    runLen = 1;
                                    int add;
                                    do { add = data[o++]; runLen += add; } while (add == 255);
                                }
                                // An overlong run is rejected before any pixel of it is written.
                                if (n + runLen > want) throw new InvalidDataException("ZRLE run too long.");
                                n += runLen;
                                while (runLen-- > 0)
                                {
                                    px[(ty + cy) * fbW + tx + cx] = pix;
                                    if (++cx == tw) { cx = 0; cy++; }
                                }
                            }
                        }
                        else
                            throw new InvalidDataException("Bad ZRLE subencoding " + sub + ".");
                    }
                }
            }
            catch (IndexOutOfRangeException)
            {
                throw new InvalidDataException("ZRLE data was truncated.");
            }
            // Reading past what the inflater produced means the tiles needed
            // more data than the stream held.
            if (o > p)
                throw new InvalidDataException("ZRLE data was truncated.");
        }

        // Cursor pseudo-encoding: (w*h) pixels in our pixel format, followed by
        // a padded 1-bpp bitmask of which of those pixels are part of the
        // visible cursor (outside the mask = fully transparent).
        void ReadCursor(int hotX, int hotY, int w, int h)
        {
            // Mask rows are padded to whole bytes. Example: w = 12 gives 2 mask bytes per row.
            int pixelBytes = w * h * 4;
            var rgb = new byte[pixelBytes];
            ReadExact(rgb, 0, pixelBytes);

            int maskRowBytes = (w + 7) / 8;
            var mask = new byte[maskRowBytes * h];
            ReadExact(mask, 0, mask.Length);

            var argb = new int[w * h];
            for (int row = 0; row < h; row++)
            {
                for (int col = 0; col < w; col++)
                {
                    int i = row * w + col;
                    // The most significant bit is the leftmost pixel of each group of 8.
                    bool visible = (mask[row * maskRowBytes + (col >> 3)] & (0x80 >> (col & 7))) != 0;
                    // Little-endian pixel, padding byte ignored; visible pixels
                    // get full alpha.
                    int pix = rgb[i * 4] | (rgb[i * 4 + 1] << 8) | (rgb[i * 4 + 2] << 16);
                    argb[i] = visible ? (pix | (unchecked((int)0xFF000000))) : 0;
                }
            }
            if (CursorChanged != null) CursorChanged(new CursorShape { HotX = hotX, HotY = hotY, W = w, H = h, Argb = argb });
        }

        public void RequestUpdate(bool incremental)
        {
            // A local copy keeps W and H from the same framebuffer even if the reader replaces Fb
            // meanwhile.
            var fb = Fb;
            var m = new byte[10];
            m[0] = 3;
            m[1] = (byte)(incremental ? 1 : 0);
            PutU16(m, 6, fb.W);
            PutU16(m, 8, fb.H);
            Send(m);
        }

        void SendSetPixelFormat()
        {
            // 32bpp, depth 24, little-endian, true colour, R/G/B = 255 at 16/8/0.
            // Pixel order in memory is then B,G,R,X which is Format32bppRgb as-is.
            var m = new byte[20];
            // Byte 0 (message type 0) and bytes 1-3 are padding zeros. m[6] = 0 selects
            // little-endian and m[7] = 1 true colour.
            m[4] = 32; m[5] = 24; m[6] = 0; m[7] = 1;
            PutU16(m, 8, 255); PutU16(m, 10, 255); PutU16(m, 12, 255);
            m[14] = 16; m[15] = 8; m[16] = 0;
            Send(m);
        }

        void SendSetEncodings()
        {
            // A 4-byte header, then 4 bytes per encoding; negative pseudo-encodings go out as
            // their two's-complement bits.
            var m = new byte[4 + 4 * Encodings.Length];
            m[0] = 2;
            PutU16(m, 2, Encodings.Length);
            for (int i = 0; i < Encodings.Length; i++)
                PutU32(m, 4 + 4 * i, (uint)Encodings[i]);
            Send(m);
        }

        public void SendKey(uint keysym, bool down)
        {
            var m = new byte[8];
            m[0] = 4;
            m[1] = (byte)(down ? 1 : 0);
            PutU32(m, 4, keysym);
            Send(m);
        }

        // buttons: bit0 left, bit1 middle, bit2 right, bit3/bit4 wheel up/down
        public void SendPointer(int buttons, int x, int y)
        {
            var m = new byte[6];
            m[0] = 5;
            m[1] = (byte)buttons;
            PutU16(m, 2, x);
            PutU16(m, 4, y);
            Send(m);
        }

        public void SendClipboard(string text)
        {
            var data = Latin1.GetBytes(text); // RFB clipboard is Latin-1 only
            var m = new byte[8 + data.Length];
            m[0] = 6;
            PutU32(m, 4, (uint)data.Length);
            Buffer.BlockCopy(data, 0, m, 8, data.Length);
            Send(m);
        }

        // --- low-level io ---------------------------------------------------

        void Send(byte[] m)
        {
            lock (writeLock)
            {
                try { net.Write(m, 0, m.Length); }
                catch (Exception) { if (closing) return; /* otherwise reader thread reports it */ }
            }
        }

        void EnsureBuf(int n)
        {
            if (buf.Length < n) buf = new byte[n];
        }

        void ReadExact(byte[] b, int off, int n)
        {
            while (n > 0)
            {
                // Read may return fewer bytes than asked, so the loop continues until n is met.
                int r = rd.Read(b, off, n);
                if (r <= 0) throw new EndOfStreamException();
                // Every arriving chunk counts as activity, not only complete messages.
                lastRxTicks = Environment.TickCount;
                off += r; n -= r;
            }
        }

        void Skip(int n)
        {
            while (n > 0)
            {
                int c = Math.Min(n, buf.Length);
                ReadExact(buf, 0, c);
                n -= c;
            }
        }

        int ReadU8()
        {
            int v = rd.ReadByte();
            if (v < 0) throw new EndOfStreamException();
            lastRxTicks = Environment.TickCount;
            return v;
        }

        int ReadU16()
        {
            ReadExact(buf, 0, 2);
            // RFB integers are big-endian.
            return (buf[0] << 8) | buf[1];
        }

        uint ReadU32()
        {
            ReadExact(buf, 0, 4);
            return ((uint)buf[0] << 24) | ((uint)buf[1] << 16) | ((uint)buf[2] << 8) | buf[3];
        }

        /// <summary>
        /// Pseudo-encodings arrive as unsigned 32-bit values. Example: 0xFFFFFF20 casts to -224
        /// (LastRect).
        /// </summary>
        int ReadS32() { return (int)ReadU32(); }

        // One pixel: a 32bpp little-endian value, padding byte dropped.
        int ReadPixel()
        {
            ReadExact(buf, 0, 4);
            // The fourth byte is dropped, so the result has zero alpha.
            return buf[0] | (buf[1] << 8) | (buf[2] << 16);
        }

        /// <summary>
        /// Values above 65535 keep only their low 16 bits.
        /// </summary>
        static void PutU16(byte[] b, int o, int v) { b[o] = (byte)(v >> 8); b[o + 1] = (byte)v; }
        static void PutU32(byte[] b, int o, uint v)
        {
            b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v;
        }
    }
}

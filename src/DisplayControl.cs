using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace MacVnc {

	// DisplayControl renders the RFB framebuffer from a section-backed DIB
	// selected into a memory DC. The background thread copies dirty pixel rows
	// straight into that DIB and posts a Control.Invalidate, so the UI thread
	// paints with one BitBlt/StretchBlt. The scale is evaluated at paint time
	// (window clamped to the desktop aspect ratio), so there's no scaled-image cache.
	sealed class DisplayControl : Control {
		const int SRCCOPY = unchecked((int)0x00CC0020);
		const int HALFTONE = 4;            // STRETCH_HALFTONE
		const int COLORONCOLOR = 3;        // STRETCH_DELETESCANS: fast, unsmoothed
		const int WM_KEYDOWN = 0x100;
		const int WM_KEYUP = 0x101;
		const int WM_SYSKEYDOWN = 0x104;
		const int WM_SYSKEYUP = 0x105;
		const int WM_CHAR = 0x102;
		const int WM_DEADCHAR = 0x103;
		const int WM_SYSCHAR = 0x106;
		const int WM_SYSDEADCHAR = 0x107;
		const int WM_MOUSEHWHEEL = 0x20E;

		// GDI + user32: client-area paint path and key translation.
		[DllImport("gdi32.dll")] static extern IntPtr CreateCompatibleDC(IntPtr hdc);
		[DllImport("gdi32.dll")] static extern bool DeleteDC(IntPtr hdc);
		[DllImport("gdi32.dll")] static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);
		[DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr obj);
		[StructLayout(LayoutKind.Sequential)]
		struct BITMAPINFOHEADER {
			public int biSize, biWidth, biHeight;
			public short biPlanes, biBitCount;
			public int biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant;
		}
		[DllImport("gdi32.dll")] static extern IntPtr CreateDIBSection(IntPtr hdc, ref BITMAPINFOHEADER bmi,
			uint usage, out IntPtr bits, IntPtr section, uint offset);
		[DllImport("gdi32.dll")] static extern bool BitBlt(IntPtr hdc, int x, int y, int w, int h,
			IntPtr src, int sx, int sy, int rop);
		[DllImport("gdi32.dll")] static extern bool StretchBlt(IntPtr hdc, int x, int y, int w, int h,
			IntPtr src, int sx, int sy, int sw, int sh, int rop);
		[DllImport("gdi32.dll")] static extern int SetStretchBltMode(IntPtr hdc, int mode);
		[DllImport("gdi32.dll")] static extern bool SetBrushOrgEx(IntPtr hdc, int x, int y, IntPtr prev);
		[DllImport("user32.dll")] static extern bool GetKeyboardState(byte[] state);
		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		static extern int ToUnicode(uint vk, uint scan, byte[] state, StringBuilder buf, int cch, uint flags);

		RfbClient client;
		// Section-backed DIB selected into memDC: the paint path blits from this.
		// The background thread writes pixels into it directly (under dibLock).
		IntPtr memDC, dib, oldBmp, bits;
		readonly object dibLock = new object();
		int fbW, fbH;     // backing DIB / framebuffer size

		public bool FitToWindow = true;
		public double FixedScale = 1.0;
		public bool Smooth = true;
		public bool CmdAsMeta = false;   // ⌘ → VNC Meta instead of Super
		public bool CtrlIsCmd = true;    // user pref: ⌃ acts as the Mac Command key

		readonly object invLock = new object();
		Rectangle pendingInvalid = Rectangle.Empty;
		bool invalidatePosted;

		public event EventHandler FramebufferSizeChanged;
		public event EventHandler FullScreenToggleRequested;   // F11

		// Keys we've sent as key-down whose matching key-up we haven't: vk | scan<<16 | ext<<24.
		// Released on focus loss; cleared when the client is swapped.
		readonly Dictionary<int, uint[]> pressed = new Dictionary<int, uint[]>();
		int buttonMask;
		int lastFx, lastFy;          // last pointer position in desktop coords
		int wheelAccum;              // leftover vertical wheel delta (less than one 120 notch)
		int hwheelAccum;             // same for horizontal wheel deltas

		// Last observed keystroke or mouse event; the away-timeout reads this
		// to decide when the user has been idle.
		int lastInputTicks = Environment.TickCount;
		/// <summary>
		/// TickCount wraps, but the int subtraction still gives the right elapsed time across a
		/// wrap, up to about 24.8 days.
		/// </summary>
		public int SecondsSinceUserInput {
			get { return (Environment.TickCount - lastInputTicks) / 1000; }
		}

		CursorShape cursorShape;
		IntPtr cursorHandle = IntPtr.Zero;

		public DisplayControl(RfbClient c) {
			client = c;
			SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.Opaque |
			         ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
			// No double buffering: the paint path is a straight BitBlt/StretchBlt of the memory DC.
			SetStyle(ControlStyles.OptimizedDoubleBuffer, false);
			TabStop = true;
			BackColor = Color.Black;
			lock (dibLock) CreateDib(c.Fb.W, c.Fb.H);
			Subscribe();
		}

		public int FbWidth { get { return fbW; } }
		public int FbHeight { get { return fbH; } }

		public void AttachClient(RfbClient c) {
			Unsubscribe();
			// Pressed keys and buttons belong to the old connection and are dropped, not released
			// to the new remote, which never saw them.
			pressed.Clear();
			buttonMask = 0;
			client = c;
			lock (dibLock) CreateDib(c.Fb.W, c.Fb.H);
			Subscribe();
			var h = FramebufferSizeChanged;
			if (h != null) h(this, EventArgs.Empty);
			Invalidate();
		}

		void Subscribe() {
			client.FrameUpdated += OnFrameUpdated;
			client.DesktopResized += OnDesktopResized;
			client.CursorChanged += OnCursorChanged;
		}
		void Unsubscribe() {
			client.FrameUpdated -= OnFrameUpdated;
			client.DesktopResized -= OnDesktopResized;
			client.CursorChanged -= OnCursorChanged;
		}

		void CreateDib(int w, int h) {
			if (memDC == IntPtr.Zero) memDC = CreateCompatibleDC(IntPtr.Zero);
			// The old bitmap is selected back first because a bitmap still selected into a DC
			// can't be deleted.
			if (dib != IntPtr.Zero) { SelectObject(memDC, oldBmp); DeleteObject(dib); dib = IntPtr.Zero; }
			// A negative height makes the DIB top-down. Size 0 is raised to 1 because a zero-sized
			// DIB can't be created, but fbW/fbH keep the requested size.
			var bi = new BITMAPINFOHEADER { biSize = 40, biWidth = Math.Max(1, w), biHeight = -Math.Max(1, h),
				biPlanes = 1, biBitCount = 32 };
			dib = CreateDIBSection(memDC, ref bi, 0, out bits, IntPtr.Zero, 0);
			if (dib == IntPtr.Zero) throw new OutOfMemoryException("Couldn't create a " + w + "x" + h + " screen buffer.");
			oldBmp = SelectObject(memDC, dib);
			fbW = w; fbH = h;
		}

		// Background thread: bring the dirty pixel rows up to date in the DIB, then
		// post an Invalidate for the bounding box of the changed area.
		void OnFrameUpdated(List<Rectangle> rects) {
			var fb = client.Fb;
			var bound = Rectangle.Empty;
			lock (dibLock) {
				// Skip the update if the DIB hasn't been resized to the framebuffer yet.
				if (fb.W != fbW || fbH != fb.H) return;
				long basePtr = bits.ToInt64();
				foreach (var r in rects) {
					for (int y = 0; y < r.Height; y++) {
						// The DIB is top-down with no row padding at 32 bpp, so a pixel's
						// framebuffer index times 4 is its byte offset. For example, X=10, Y=5 at
						// fbW=1920 gives index 9610 and byte offset 38440.
						int si = (r.Y + y) * fbW + r.X;
						Marshal.Copy(fb.P, si, new IntPtr(basePtr + si * 4L), r.Width);
					}
					bound = bound.IsEmpty ? r : Rectangle.Union(bound, r);
				}
			}
			InvalidateFb(bound);
		}

		void OnDesktopResized(int w, int h) {
			// This runs on the background thread, and the UI side is notified by a post.
			lock (dibLock) CreateDib(w, h);
			PostToUi(() => {
				var cb = FramebufferSizeChanged;
				if (cb != null) cb(this, EventArgs.Empty);
				Invalidate();
			});
		}

		void PostToUi(MethodInvoker action) {
			// Posts made before the handle exists, or after disposal, are dropped.
			try { if (IsHandleCreated && !IsDisposed) BeginInvoke(action); }
			catch (InvalidOperationException) { }	// the handle vanished in the meantime
		}

		// Coalesces framebuffer-space dirty rects into one Invalidate per batch.
		void InvalidateFb(Rectangle r) {
			lock (invLock) {
				pendingInvalid = pendingInvalid.IsEmpty ? r : Rectangle.Union(pendingInvalid, r);
				// Only the first rect of a batch posts a flush. Later ones just widen
				// pendingInvalid until the UI thread takes it.
				if (invalidatePosted) return;
				invalidatePosted = true;
			}
			PostToUi(FlushInvalidate);
		}

		void FlushInvalidate() {
			Rectangle r;
			// The rect is taken and the flag cleared together, so a rect arriving after this posts
			// a new flush.
			lock (invLock) { r = pendingInvalid; pendingInvalid = Rectangle.Empty; invalidatePosted = false; }
			if (r.IsEmpty) return;
			int ox, oy, dw, dh; double s;
			GetDest(out ox, out oy, out dw, out dh, out s);
			// Two pixels of padding cover rounding at non-integer scale and the neighbours
			// HALFTONE samples. At s=0.5, Left=101 gives floor(50.5)−2 = 48, plus ox.
			var dr = Rectangle.FromLTRB(ox + (int)Math.Floor(r.Left * s) - 2,
			                            oy + (int)Math.Floor(r.Top * s) - 2,
			                            ox + (int)Math.Ceiling(r.Right * s) + 2,
			                            oy + (int)Math.Ceiling(r.Bottom * s) + 2);
			Invalidate(dr);
		}

		// Destination geometry, computed at paint time from the current window size.
		public double GetScale() {
			if (!FitToWindow) return FixedScale;
			if (fbW <= 0 || fbH <= 0 || ClientSize.Width <= 0 || ClientSize.Height <= 0) return 1.0;
			// One uniform scale, the smaller ratio, fits the whole desktop. For example, 2880×1800
			// in 1440×1000 gives min(0.5, 0.556) = 0.5, which is 1440×900 with 50 px bars above
			// and below.
			return Math.Min((double)ClientSize.Width / fbW, (double)ClientSize.Height / fbH);
		}
		void GetDest(out int ox, out int oy, out int dw, out int dh, out double s) {
			s = GetScale();
			dw = Math.Max(1, (int)Math.Round(fbW * s));
			dh = Math.Max(1, (int)Math.Round(fbH * s));
			// When the fixed scale is larger than the window, the offset is 0 and the image is
			// anchored top-left instead of centered.
			ox = Math.Max(0, (ClientSize.Width - dw) / 2);
			oy = Math.Max(0, (ClientSize.Height - dh) / 2);
		}

		static int Clamp(int v, int lo, int hi) { return v < lo ? lo : (v > hi ? hi : v); }

		protected override void OnPaint(PaintEventArgs e) {
			int ox, oy, dw, dh; double s;
			GetDest(out ox, out oy, out dw, out dh, out s);
			var dest = new Rectangle(ox, oy, dw, dh);
			// With Opaque set, nothing erases the background, so the area around the image is
			// filled here.
			using (var surround = new Region(e.ClipRectangle)) {
				surround.Exclude(dest);
				e.Graphics.FillRegion(Brushes.Black, surround);
			}
			var clip = Rectangle.Intersect(e.ClipRectangle, dest);
			if (clip.IsEmpty) return;
			// widening edges by 1 px in desktop coords so interpolation never bleeds in stale/undefined pixels
			int sx0 = Clamp((int)Math.Floor((clip.Left - ox) / s) - 1, 0, fbW);
			int sx1 = Clamp((int)Math.Ceiling((clip.Right - ox) / s) + 1, 0, fbW);
			int sy0 = Clamp((int)Math.Floor((clip.Top - oy) / s) - 1, 0, fbH);
			int sy1 = Clamp((int)Math.Ceiling((clip.Bottom - oy) / s) + 1, 0, fbH);
			if (sx1 <= sx0 || sy1 <= sy0) return;
			// The destination is derived from the clamped source edges, so the source and
			// destination rectangles map onto each other exactly.
			int dx0 = ox + (int)Math.Round(sx0 * s), dx1 = ox + (int)Math.Round(sx1 * s);
			int dy0 = oy + (int)Math.Round(sy0 * s), dy1 = oy + (int)Math.Round(sy1 * s);
			IntPtr hdc = e.Graphics.GetHdc();
			try {
				// The lock keeps the background thread from replacing or writing the DIB mid-blit.
				lock (dibLock) {
					// at 1:1 a plain copy suffices
					if (Math.Abs(s - 1.0) < 1e-9)
						BitBlt(hdc, dx0, dy0, sx1 - sx0, sy1 - sy0, memDC, sx0, sy0, SRCCOPY);
					else {
						SetStretchBltMode(hdc, Smooth ? HALFTONE : COLORONCOLOR);
						SetBrushOrgEx(hdc, 0, 0, IntPtr.Zero);	// required follow-up for HALFTONE
						StretchBlt(hdc, dx0, dy0, dx1 - dx0, dy1 - dy0, memDC, sx0, sy0, sx1 - sx0, sy1 - sy0, SRCCOPY);
					}
				}
			} finally { e.Graphics.ReleaseHdc(hdc); }
		}

		protected override void OnResize(EventArgs e) {
			base.OnResize(e);
			if (FitToWindow) RebuildCursor();
		}

		// ---- remote cursor ---------------------------------------------------

		void OnCursorChanged(CursorShape shape) {
			cursorShape = shape;
			PostToUi(RebuildCursor);
		}

		public void RebuildCursor() {
			// The shape is read once because the background thread may replace cursorShape at any
			// time.
			var shape = cursorShape;
			if (shape == null || !IsHandleCreated) return;
			IntPtr hicon = IntPtr.Zero;
			try {
				double s = GetScale();
				bool empty = shape.W == 0 || shape.H == 0;	// macOS "no cursor" form
				// Each side is clamped to 1..256 pixels. An empty shape becomes a 1×1 transparent
				// cursor, which hides the pointer.
				int scaledW = empty ? 1 : Clamp((int)Math.Round(shape.W * s), 1, 256);
				int scaledH = empty ? 1 : Clamp((int)Math.Round(shape.H * s), 1, 256);
				using (var bmp = new Bitmap(scaledW, scaledH, PixelFormat.Format32bppArgb)) {
					using (var g = Graphics.FromImage(bmp)) {
						g.Clear(Color.Transparent);
						if (!empty) {
							using (var src = new Bitmap(shape.W, shape.H, PixelFormat.Format32bppArgb)) {
								var l = src.LockBits(new Rectangle(0, 0, shape.W, shape.H),
								                     ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
								for (int y = 0; y < shape.H; y++)
									Marshal.Copy(shape.Argb, y * shape.W, new IntPtr(l.Scan0.ToInt64() + (long)y * l.Stride), shape.W);
								src.UnlockBits(l);
								// Bicubic is used when shrinking. Nearest-neighbour keeps edges
								// crisp when enlarging.
								g.InterpolationMode = s < 1 ? InterpolationMode.HighQualityBicubic
								                            : InterpolationMode.NearestNeighbor;
								g.PixelOffsetMode = PixelOffsetMode.Half;
								g.DrawImage(src, new Rectangle(0, 0, scaledW, scaledH));
							}
						}
					}
					IntPtr tmp = bmp.GetHicon();
					ICONINFO info;
					// GetIconInfo hands back copies of the mask and colour bitmaps. Those are
					// rebuilt as a cursor with a scaled hotspot, for example HotX=4 at s=1.5 → 6,
					// and then deleted.
					GetIconInfo(tmp, out info);
					DestroyIcon(tmp);
					info.fIcon = false;
					info.xHotspot = empty ? 0 : Clamp((int)Math.Round(shape.HotX * s), 0, scaledW - 1);
					info.yHotspot = empty ? 0 : Clamp((int)Math.Round(shape.HotY * s), 0, scaledH - 1);
					hicon = CreateIconIndirect(ref info);
					if (info.hbmMask != IntPtr.Zero) DeleteObject(info.hbmMask);
					if (info.hbmColor != IntPtr.Zero) DeleteObject(info.hbmColor);
				}
			} catch { hicon = IntPtr.Zero; }
			if (hicon == IntPtr.Zero) return;
			IntPtr old = cursorHandle;
			// The new cursor is assigned before the old handle is destroyed, so the control never
			// holds a destroyed cursor.
			cursorHandle = hicon;
			Cursor = new Cursor(hicon);
			if (old != IntPtr.Zero) DestroyCursor(old);
		}
		[StructLayout(LayoutKind.Sequential)]
		struct ICONINFO { public bool fIcon; public int xHotspot, yHotspot; public IntPtr hbmMask, hbmColor; }
		[DllImport("user32.dll")] static extern bool GetIconInfo(IntPtr hIcon, out ICONINFO info);
		[DllImport("user32.dll")] static extern IntPtr CreateIconIndirect(ref ICONINFO info);
		[DllImport("user32.dll")] static extern bool DestroyIcon(IntPtr h);
		[DllImport("user32.dll")] static extern bool DestroyCursor(IntPtr h);

		// ---- input -----------------------------------------------------------

		void SendPointerAt(Point p) {
			lastInputTicks = Environment.TickCount;
			int ox, oy, dw, dh; double s;
			GetDest(out ox, out oy, out dw, out dh, out s);
			// This is the inverse of the paint mapping. Clicks on the black bars clamp to the
			// desktop edge. For example, ox=0, s=0.5, X=301 → 602.
			lastFx = Clamp((int)((p.X - ox) / s), 0, Math.Max(0, fbW - 1));
			lastFy = Clamp((int)((p.Y - oy) / s), 0, Math.Max(0, fbH - 1));
			client.SendPointer(buttonMask, lastFx, lastFy);
		}

		static int ButtonBit(MouseButtons b) {
			switch (b) {
			case MouseButtons.Left: return 1;
			case MouseButtons.Middle: return 2;
			case MouseButtons.Right: return 4;
			}
			return 0;
		}

		protected override void OnMouseMove(MouseEventArgs e) { SendPointerAt(e.Location); }
		protected override void OnMouseDown(MouseEventArgs e) {
			if (!Focused) Focus();
			buttonMask |= ButtonBit(e.Button);
			SendPointerAt(e.Location);
		}
		protected override void OnMouseUp(MouseEventArgs e) {
			buttonMask &= ~ButtonBit(e.Button);
			SendPointerAt(e.Location);
		}
		protected override void OnMouseWheel(MouseEventArgs e) {
			lastInputTicks = Environment.TickCount;
			wheelAccum += e.Delta;
			// Each 120 notch becomes a press and release of button 4 or 5 (bits 8/16). The
			// remainder carries over, so three deltas of 40 make one notch.
			while (wheelAccum >= 120) { ClickButton(8); wheelAccum -= 120; }	// wheel up
			while (wheelAccum <= -120) { ClickButton(16); wheelAccum += 120; }	// wheel down
		}
		// The ±120/notch convention extends to WM_MOUSEHWHEEL: buttons 6/7 = left/right.
		void ClickButton(int bit) {
			// Held buttons stay in the mask, and only the wheel bit is pulsed.
			client.SendPointer(buttonMask | bit, lastFx, lastFy);
			client.SendPointer(buttonMask, lastFx, lastFy);
		}
		public override bool PreProcessMessage(ref Message msg) {
			// Stop the Form from eating Tab, arrows, Return etc for its own navigation;
			// send those to the remote desktop instead.
			if (msg.Msg >= WM_KEYDOWN && msg.Msg <= WM_SYSDEADCHAR) return false;
			return base.PreProcessMessage(ref msg);
		}

		protected override void WndProc(ref Message m) {
			switch (m.Msg) {
			// No base.WndProc/DefWndProc for keyboard traffic — keeps keystrokes away
			// from default handlers that might turn them into menu mnemonics or beeps.
			case WM_KEYDOWN: case WM_SYSKEYDOWN:
				HandleKey(m, true); return;
			case WM_KEYUP: case WM_SYSKEYUP:
				HandleKey(m, false); return;
			case WM_CHAR: case WM_DEADCHAR: case WM_SYSCHAR: case WM_SYSDEADCHAR:
				return;	// translated from the raw keystroke instead
			case WM_MOUSEHWHEEL:
				// High word of wParam: positive = right (VNC button 7), negative = left (button 6).
				hwheelAccum += (short)((unchecked((int)(long)m.WParam) >> 16) & 0xffff);
				while (hwheelAccum >= 120) { ClickButton(64); hwheelAccum -= 120; }
				while (hwheelAccum <= -120) { ClickButton(32); hwheelAccum += 120; }
				m.Result = new IntPtr(1);	// we've handled the scroll
				return;
			}
			base.WndProc(ref m);
		}

		void HandleKey(Message m, bool down) {
			int vk = (int)(m.WParam.ToInt64() & 0xFFFF);
			long lp = m.LParam.ToInt64();
			// lParam holds the scan code in bits 16–23, the extended flag in bit 24, and the
			// previous state in bit 30, which is set on auto-repeat.
			int scan = (int)((lp >> 16) & 0xFF);
			bool ext = (lp >> 24 & 1) != 0;
			bool prevDown = (lp >> 30 & 1) != 0;
			lastInputTicks = Environment.TickCount;
			if (vk == 122) {	// F11
				// F11 toggles only on the first press and never reaches the remote. Its key-up is
				// swallowed too.
				if (down && !prevDown) {
					var h = FullScreenToggleRequested;
					if (h != null) h(this, EventArgs.Empty);
				}
				return;
			}
			if (vk == 20) return;	// Caps Lock: let the remote's own state stand
			// Scan code (bits 16–23) and the extended bit (bit 24) are part of the id, so keys
			// sharing a virtual-key, like the two Enters, are tracked separately.
			int key = vk | (scan << 16) | (ext ? (1 << 24) : 0);
			uint[] syms;
			if (down) {
				// Auto-repeat: the remote gets repeated presses as-is.
				if (!pressed.TryGetValue(key, out syms)) {
					syms = Translate(vk, scan, ext);
					if (syms == null) return;
					pressed[key] = syms;
				}
				foreach (var sym in syms) client.SendKey(sym, true);
			} else {
				if (pressed.TryGetValue(key, out syms)) pressed.Remove(key);
				else if ((syms = Translate(vk, scan, ext)) == null) return;
				for (int i = syms.Length - 1; i >= 0; i--) client.SendKey(syms[i], false);
			}
		}

		uint CmdSym { get { return CmdAsMeta ? 0xffe7u : 0xffebu; } }	// Meta_L : Super_L

		// Maps a Windows virtual-key + scan code to an X11 keysym; returns the
		// symbols to send: any modifiers first (press order, released in reverse), then the key.
		uint[] Translate(int vk, int scan, bool ext) {
			uint sym = 0;
			switch (vk) {
			case 0x08: sym = 0xff08; break;					// Back → BackSpace
			case 0x09: sym = 0xff09; break;					// Tab
			case 0x0D: sym = (uint)(ext ? 0xff8d : 0xff0d); break;	// KP_Enter : Return
			case 0x1B: sym = 0xff1b; break;					// Escape
			case 0x21: sym = 0xff55; break;					// PageUp
			case 0x22: sym = 0xff56; break;					// PageDown
			case 0x23: sym = 0xff57; break;					// End
			case 0x24: sym = 0xff50; break;					// Home
			case 0x25: sym = 0xff51; break;					// Left
			case 0x26: sym = 0xff52; break;					// Up
			case 0x27: sym = 0xff53; break;					// Right
			case 0x28: sym = 0xff54; break;					// Down
			case 0x2D: sym = 0xff63; break;					// Insert
			case 0x2E: sym = 0xffff; break;					// Delete
			// Right and left Shift share one virtual-key and differ only by scan code.
			case 0x10: sym = (uint)(scan == 0x36 ? 0xffe2 : 0xffe1); break; // Shift_R : Shift_L
			// With CtrlIsCmd, Ctrl and the Windows keys trade roles: Ctrl sends Command and the
			// Windows keys send Control_L.
			case 0x11: sym = CtrlIsCmd ? CmdSym : (uint)(ext ? 0xffe4 : 0xffe3); break; // ⌘ : Control_R / Control_L
			case 0x12: sym = (uint)(ext ? 0xffea : 0xffe9); break;	// Alt_R : Alt_L
			case 0x5B: case 0x5C:	sym = CtrlIsCmd ? 0xffe3 : CmdSym; break; // ⌃ : ⌘
			case 0x5D: sym = 0xff67; break;					// Menu
			case 0x6A: sym = 0xffaa; break;					// KP_Multiply
			case 0x6B: sym = 0xffab; break;					// KP_Add
			case 0x6D: sym = 0xffad; break;					// KP_Subtract
			case 0x6E: sym = 0xffae; break;					// KP_Decimal
			case 0x6F: sym = 0xffaf; break;					// KP_Divide
			case 0x90: sym = 0xff7f; break;					// Num Lock
			}
			// F-keys are contiguous, for example F5 (0x74) → 0xffc2.
			if (vk >= 0x70 && vk <= 0x87) sym = (uint)(0xffbe + (vk - 0x70)); // F1–F24
			if (sym == 0 && vk >= 0x60 && vk <= 0x69) sym = (uint)(0xffb0 + (vk - 0x60)); // KP_0–KP_9
			if (sym != 0) return new[]{ sym };

			// Printable: let the Windows keyboard layer produce characters, but ignore
			// Ctrl and Alt so the plain (or shifted) keymap is read.
			var state = new byte[256];
			GetKeyboardState(state);
			// Ctrl and Alt are cleared so that Ctrl+C reads as 'c'. The modifier reaches the
			// remote as its own keysym.
			state[0x11] = state[0xA2] = state[0xA3] = 0;
			state[0x12] = state[0xA4] = state[0xA5] = 0;
			var buf = new StringBuilder(8);
			int r = ToUnicode((uint)vk, (uint)scan, state, buf, 8, 4);	// flag 4: leave the keyboard state untouched
			// Dead keys and keys with no character return less than 1 here.
			if (r < 1) return null;
			char ch = buf[0];
			if (ch < 0x20 || ch == 0x7F) return null;
			// Latin-1 characters are keysyms as they are. Others use 0x01000000 plus the code
			// point, for example '€' U+20AC → 0x010020AC.
			return new[]{ ch < 0x100 ? (uint)ch : (uint)(0x01000000 | ch) };
		}

		protected override void OnLostFocus(EventArgs e) {
			base.OnLostFocus(e);
			ReleaseAll();
		}

		// Releases any keys we've sent as down, so nothing stays pressed when focus
		// flies away or a keystroke simply gets lost.
		public void ReleaseAll() {
			foreach (var syms in pressed.Values)
				for (int i = syms.Length - 1; i >= 0; i--) client.SendKey(syms[i], false);
			pressed.Clear();
			// Held mouse buttons are released as well.
			if (buttonMask != 0) {
				buttonMask = 0;
				client.SendPointer(0, lastFx, lastFy);
			}
		}

		protected override void Dispose(bool disposing) {
			// Unsubscribing first stops new frame copies. The lock then waits for any copy in
			// progress before the DIB is freed.
			Unsubscribe();
			lock (dibLock) {
				if (dib != IntPtr.Zero) { SelectObject(memDC, oldBmp); DeleteObject(dib); dib = IntPtr.Zero; }
				if (memDC != IntPtr.Zero) { DeleteDC(memDC); memDC = IntPtr.Zero; }
			}
			// The control is switched back to a stock cursor before the handle it was using is
			// destroyed.
			if (cursorHandle != IntPtr.Zero) { Cursor = Cursors.Default; DestroyCursor(cursorHandle); cursorHandle = IntPtr.Zero; }
			base.Dispose(disposing);
		}
	}
}

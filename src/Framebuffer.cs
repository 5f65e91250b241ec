/*
 * Keeps a W-by-H pixel buffer as a flat row-major int array, where pixel (x, y) is at y*W + x. It
 * fills or copies rectangles in place, clipping every rectangle to the buffer first. CursorShape
 * only carries hotspot, size and ARGB data.
 */
using System;

namespace MacVnc {
    internal sealed class Framebuffer {
        public readonly int W, H;
        public readonly int[] P;
        public Framebuffer(int w, int h) {
            if(w < 0 || h < 0) throw new ArgumentOutOfRangeException(w < 0 ? "w" : "h");
            // A 0-pixel size still gets one element, and checked makes an oversized w*h throw
            // instead of wrapping.
            W = w; H = h; P = new int[Math.Max(1, checked(w * h))];
        }
        public void Fill(int x, int y, int w, int h, int c) {
            if(x < 0) { w += x; x = 0; }
            if(y < 0) { h += y; y = 0; }
            w = Math.Min(w, W - x);
            h = Math.Min(h, H - y);
            if(w <= 0 || h <= 0) return;
            for(int j = 0; j < h; j++) { int o = (y + j) * W + x; for(int i = 0; i < w; i++) P[o + i] = c; }
        }
        public void Copy(int sx, int sy, int dx, int dy, int w, int h) {
            int d;
            // Both origins move by the same amount, so clipping a negative source or destination
            // keeps the two rectangles aligned pixel for pixel.
            d = Math.Max(-sx, -dx); if(d > 0) { sx += d; dx += d; w -= d; }
            d = Math.Max(-sy, -dy); if(d > 0) { sy += d; dy += d; h -= d; }
            w = Math.Min(w, Math.Min(W - sx, W - dx));
            h = Math.Min(h, Math.Min(H - sy, H - dy));
            if(w <= 0 || h <= 0) return;
            // If the destination lies below the source, rows are copied bottom-up so overlapping
            // source rows are read before they are overwritten. Array.Copy already handles overlap
            // within a single row.
            if(dy <= sy) {
                for(int j = 0; j < h; j++) Array.Copy(P, (sy + j) * W + sx, P, (dy + j) * W + dx, w);
            } else {
                for(int j = h - 1; j >= 0; j--) Array.Copy(P, (sy + j) * W + sx, P, (dy + j) * W + dx, w);
            }
        }
    }

    internal sealed class CursorShape {
        public int HotX, HotY, W, H;
        public int[] Argb;
    }
}

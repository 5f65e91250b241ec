/*
 * Decodes a zlib/DEFLATE stream one chunk at a time. Inflate checks the two-byte zlib header on
 * the first call only, then runs Block until the supplied bytes are used up. Block reads each
 * block header and either copies a stored block or builds Huffman tables with Build and passes
 * them to Codes, which writes literals and back-references. Put and the copy loop in Codes write
 * every output byte both to Output and to the 32 KB ring hist, so a back-reference can reach bytes
 * produced by earlier calls. Leftover bits in bitbuf/bitcnt also carry over to the next call, and
 * a block cut short by the end of the supplied bytes throws.
 */
using System;
using System.IO;

namespace MacVnc
{
// A pure-managed zlib (RFC 1950) inflate. The ZRLE encoding is a plain zlib
// stream that continues from one rectangle to the next; each call inflates
// exactly the bytes it is given and keeps the history and bit state.
internal sealed class ZlibInflater
{
    /// <summary>
    /// Length base values and extra-bit counts from RFC 1951, indexed by length symbol minus 257;
    /// for example, symbol 265 gives index 8, base 11 plus one extra bit, so a length of 11 or 12.
    /// </summary>
    static readonly int[] LBase = {3, 4, 5, 6, 7, 8, 9, 10, 11, 13, 15, 17, 19, 23, 27, 31, 35, 43, 51, 59, 67, 83, 99, 115, 131, 163, 195, 227, 258};
    static readonly int[] LExt = {0,0,0,0,0,0,0,0,1,1,1,1,2,2,2,2,3,3,3,3,4,4,4,4,5,5,5,5,0};
    static readonly int[] DBase = {1,2,3,4,5,7,9,13,17,25,33,49,65,97,129,193,257,385,513,769,1025,1537,2049,3073,4097,6145,8193,12289,16385,24577};
    static readonly int[] DExt = {0,0,0,0,1,1,2,2,3,3,4,4,5,5,6,6,7,7,8,8,9,9,10,10,11,11,12,12,13,13};
    /// <summary>
    /// The RFC 1951 order in which the 3-bit code-length-code lengths are sent.
    /// </summary>
    static readonly int[] ClOrder = {16,17,18,0,8,7,9,6,10,5,11,4,12,3,13,2,14,1,15};
    static readonly int[] FixedLit, FixedDist;
    static readonly int FixedLitBits, FixedDistBits;

    /// <summary>
    /// Builds the RFC 1951 fixed tables: literal lengths 8/9/7/8 give a 9-bit table, and all 30
    /// distance codes are 5 bits long.
    /// </summary>
    static ZlibInflater()
    {
        int[] lengths = new int[288];
        for (int i = 0; i < 288; i++)
            lengths[i] = i < 144 ? 8 : i < 256 ? 9 : i < 280 ? 7 : 8;
        FixedLit = new int[1 << 9];
        FixedLitBits = Build(lengths, 0, 288, FixedLit);
        int[] dist = new int[30];
        for (int i = 0; i < 30; i++)
            dist[i] = 5;
        FixedDist = new int[1 << 5];
        FixedDistBits = Build(dist, 0, 30, FixedDist);
    }

    /// <summary>
    /// 32768 bytes is the largest DEFLATE distance; hpos wraps with &amp; 32767.
    /// </summary>
    readonly byte[] hist = new byte[1 << 15];
    /// <summary>
    /// Reused across calls and possibly replaced by Grow, so it should be read again after each
    /// Inflate; only the first olen bytes are valid.
    /// </summary>
    public byte[] Output = new byte[1 << 16];
    /// <summary>
    /// Sized 1 &lt;&lt; 15 because DEFLATE code lengths go up to 15.
    /// </summary>
    readonly int[] litTab = new int[1 << 15];
    readonly int[] distTab = new int[1 << 15];
    /// <summary>
    /// Code-length codes are at most 7 bits long (3-bit field), so 1 &lt;&lt; 7 slots.
    /// </summary>
    readonly int[] clTab = new int[128];
    /// <summary>
    /// Holds up to 288 literal/length and 32 distance lengths (5-bit counts plus 257 and plus 1).
    /// </summary>
    readonly int[] lens = new int[320];
    readonly int[] cl = new int[19];

    int hpos;
    bool headerDone;
    byte[] inb;
    int ip, iend;
    uint bitbuf;
    int bitcnt;
    int olen;

    // Inflates the first len bytes of data. Returns the number of
    // decompressed bytes, which are left in Output.
    public int Inflate(byte[] data, int len)
    {
        // bitbuf and bitcnt are not reset, so bits left from the previous call are read first.
        inb = data; ip = 0; iend = len; olen = 0;
        if (!headerDone)
        {
            if (len < 2)
                throw new InvalidDataException("ZRLE: short zlib header.");
            // CM must be 8 (deflate), and CMF*256+FLG must be divisible by 31; for example, 0x78
            // 0x9C is 30876, which is 31 × 996.
            if ((data[0] & 0x0f) != 8 || (((data[0] << 8) | data[1]) % 31) != 0)
                throw new InvalidDataException("ZRLE: bad zlib header.");
            ip = 2;
            headerDone = true;
        }
        while (ip < iend)
            Block();
        return olen;
    }

    void Block()
    {
        Bits(1);                        // bfinal is ignored: the stream goes on
        int type = Bits(2);
        if (type == 0)
        {
            // Stored block.
            bitbuf >>= bitcnt & 7;
            bitcnt -= bitcnt & 7;
            int blen = Bits(16);
            int nlen = Bits(16);
            if ((blen ^ 0xffff) != nlen)
                throw new InvalidDataException("ZRLE: bad stored block.");
            for (int i = 0; i < blen; i++)
            {
                byte b;
                // Whole bytes may still sit in bitbuf after LEN/NLEN were read, so they are used
                // before new input.
                if (bitcnt >= 8)
                {
                    b = (byte)(bitbuf & 0xff);
                    bitbuf >>= 8;
                    bitcnt -= 8;
                }
                else
                {
                    if (ip >= iend)
                        throw new InvalidDataException("ZRLE: truncated data.");
                    b = inb[ip++];
                }
                Put(b);
            }
        }
        else if (type == 1)
        {
            Codes(FixedLit, FixedLitBits, FixedDist, FixedDistBits);
        }
        else if (type == 2)
        {
            int nlen = Bits(5) + 257;
            int ndist = Bits(5) + 1;
            int ncode = Bits(4) + 4;
            Array.Clear(cl, 0, 19);
            for (int i = 0; i < ncode; i++)
                cl[ClOrder[i]] = Bits(3);
            int clbits = Build(cl, 0, 19, clTab);
            int total = nlen + ndist, filled = 0;
            while (filled < total)
            {
                int sym = Decode(clTab, clbits);
                if (sym < 16)
                {
                    lens[filled++] = sym;
                    continue;
                }
                // Codes 17 and 18 repeat zero (prev stays 0), and 16 repeats the previous length;
                // for example, 18 with extra bits 127 gives 138 zeros.
                int n, prev = 0;
                if (sym == 16)
                {
                    if (filled == 0)
                        throw new InvalidDataException("ZRLE: bad code lengths.");
                    prev = lens[filled - 1];
                    n = 3 + Bits(2);
                }
                else if (sym == 17)
                    n = 3 + Bits(3);
                else
                    n = 11 + Bits(7);
                // A run may cross from literal lengths into distance lengths because both share
                // lens, but it must not go past their total.
                if (filled + n > total)
                    throw new InvalidDataException("ZRLE: bad code lengths.");
                while (n-- > 0)
                    lens[filled++] = prev;
            }
            int litbits = Build(lens, 0, nlen, litTab);
            int distbits = Build(lens, nlen, ndist, distTab);
            Codes(litTab, litbits, distTab, distbits);
        }
        else
            throw new InvalidDataException("ZRLE: bad block type.");
    }

    void Codes(int[] lt, int lb, int[] dt, int db)
    {
        for (;;)
        {
            int sym = Decode(lt, lb);
            if (sym < 256)
            {
                Put((byte)sym);
                continue;
            }
            if (sym == 256)
                return;
            sym -= 257;
            if (sym >= 29)
                throw new InvalidDataException("ZRLE: bad length code.");
            int len = LBase[sym] + Bits(LExt[sym]);
            int dsym = Decode(dt, db);
            if (dsym >= 30)
                throw new InvalidDataException("ZRLE: bad distance code.");
            int dist = DBase[dsym] + Bits(DExt[dsym]);
            // Grows once for the whole match so the copy loop needs no bounds check.
            if (olen + len > Output.Length)
                Grow(olen + len);
            for (int i = 0; i < len; i++)
            {
                // Copies byte by byte so that an overlapping match repeats bytes it has just
                // written; dist 1 with len 5 repeats the last byte five times.
                byte b = hist[(hpos - dist) & 32767];
                Output[olen++] = b;
                hist[hpos] = b;
                hpos = (hpos + 1) & 32767;
            }
        }
    }

    void Put(byte b)
    {
        if (olen == Output.Length)
            Grow(olen + 1);
        Output[olen++] = b;
        hist[hpos] = b;
        hpos = (hpos + 1) & 32767;
    }

    void Grow(int need)
    {
        int size = Output.Length;
        // Doubles until the need fits; 65536 with need 70000 becomes 131072.
        while (size < need)
            size *= 2;
        Array.Resize(ref Output, size);
    }

    // Reads n bits, least significant first.
    int Bits(int n)
    {
        while (bitcnt < n)
        {
            if (ip >= iend)
                throw new InvalidDataException("ZRLE: truncated data.");
            bitbuf |= (uint)inb[ip++] << bitcnt;
            bitcnt += 8;
        }
        // n = 0 gives a mask of 0 and returns 0 without using any bits.
        int v = (int)(bitbuf & ((1u << n) - 1));
        bitbuf >>= n;
        bitcnt -= n;
        return v;
    }

    int Decode(int[] table, int bits)
    {
        // Stops at end of input instead of throwing, since a short code may need fewer bits than
        // the table width; the len check below catches a real shortfall.
        while (bitcnt < bits && ip < iend)
        {
            bitbuf |= (uint)inb[ip++] << bitcnt;
            bitcnt += 8;
        }
        // Each entry is symbol << 4 | code length, and a length of 0 marks a slot no code reaches.
        int e = table[bitbuf & ((1u << bits) - 1)];
        int len = e & 15;
        if (len == 0 || len > bitcnt)
            throw new InvalidDataException("ZRLE: corrupt or truncated data.");
        bitbuf >>= len;
        bitcnt -= len;
        return e >> 4;
    }

    // Canonical Huffman decoding table, one code symbol per slot.
    static int Build(int[] lengths, int off, int n, int[] table)
    {
        int[] count = new int[16];
        int maxlen = 0;
        for (int i = 0; i < n; i++)
        {
            int l = lengths[off + i];
            count[l]++;
            if (l > maxlen)
                maxlen = l;
        }
        // With all lengths zero, every slot is empty, so any Decode with this table throws.
        if (maxlen == 0)
        {
            table[0] = 0;
            table[1] = 0;
            return 1;
        }
        count[0] = 0;
        int[] next = new int[16];
        int code = 0;
        for (int l = 1; l <= 15; l++)
        {
            // Gives each length its first canonical code; counts of one 1-bit and two 2-bit codes
            // yield 0, 10 and 11.
            code = (code + count[l - 1]) << 1;
            next[l] = code;
        }
        int size = 1 << maxlen;
        Array.Clear(table, 0, size);
        for (int s = 0; s < n; s++)
        {
            int l = lengths[off + s];
            if (l == 0)
                continue;
            int c = next[l]++;
            // DEFLATE packs Huffman codes starting with their most significant bit, while bits are
            // read least significant first, so the code is reversed.
            int rev = 0;
            for (int i = 0; i < l; i++)
            {
                rev = (rev << 1) | (c & 1);
                c >>= 1;
            }
            // Fills every slot whose low l bits match; with l = 2 and maxlen 3, that is slots rev
            // and rev + 4.
            for (int i = rev; i < size; i += 1 << l)
                table[i] = s << 4 | l;
        }
        return maxlen;
    }
}
}

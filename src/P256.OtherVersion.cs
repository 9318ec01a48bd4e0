/*
 * Implements ECDSA on the P-256 curve with BigInteger arithmetic. Affine point addition, doubling
 * and double-and-add multiplication feed key generation, signing and verification, and messages
 * are hashed with SHA-256. Private keys are 32-byte big-endian scalars and public keys are 65-byte
 * points laid out as 0x04, X, Y. Sign returns 64-byte r||s, while Verify also accepts DER through
 * ParseDer. ToDer and the PEM helpers convert between these byte forms and text. The only shared
 * state is static readonly curve constants, so calls need no particular order.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

// ECDSA(P-256) 서명·검증을 직접 구현합니다.
internal static class P256
{
    // y^2 = x^3 + Ax + B (mod P)
    private static readonly BigInteger P = H("FFFFFFFF00000001000000000000000000000000FFFFFFFFFFFFFFFFFFFFFFFF");
    private static readonly BigInteger A = P - 3;
    private static readonly BigInteger B = H("5AC635D8AA3A93E7B3EBBD55769886BC651D06B0CC53B0F63BCE3C3E27D2604B");
    private static readonly BigInteger N = H("FFFFFFFF00000000FFFFFFFFFFFFFFFFBCE6FAADA7179E84F3B9CAC2FC632551");
    private static readonly Pt G = new Pt { X = H("6B17D1F2E12C4247F8BCE6E563A440F277037D812DEB33A0F4A13945D898C296"), Y = H("4FE342E2FE1A7F9B8EE7EB4A7C0F9E162BCE33576B315ECECBB6406837BF51F5") };
    /// <summary>
    /// Add, Dbl and Mul return this one shared instance for the point at infinity, so callers must
    /// test Inf rather than the coordinates.
    /// </summary>
    private static readonly Pt Infinity = new Pt { Inf = true };

    /// <summary>
    /// X and Y are affine coordinates and mean nothing when Inf is true.
    /// </summary>
    private class Pt { public BigInteger X, Y; public bool Inf; }

    /// <summary>
    /// The leading "0" stops a first hex digit of 8 or above being read as a two's-complement sign:
    /// "FF" alone parses to -1, but "0FF" parses to 255.
    /// </summary>
    private static BigInteger H(string hex) { return BigInteger.Parse("0" + hex, NumberStyles.HexNumber); }
    /// <summary>
    /// C# % keeps the dividend's sign, so negatives are shifted up: Mod(-3, 7) gives r = -3 and
    /// returns 4.
    /// </summary>
    private static BigInteger Mod(BigInteger a, BigInteger m) { BigInteger r = a % m; return r.Sign < 0 ? r + m : r; }

    private static BigInteger Inv(BigInteger a, BigInteger m)
    {
        // Extended Euclid keeps t with t·a ≡ r (mod m) until the remainder hits zero, leaving r as
        // the gcd. Inv(3, 7) ends with r = 1 and t = -2, which is returned as 5, and 3·5 = 15 ≡ 1.
        BigInteger t = 0, nt = 1, r = m, nr = Mod(a, m);
        while (!nr.IsZero) { BigInteger q = r / nr, x; x = t - q * nt; t = nt; nt = x; x = r - q * nr; r = nr; nr = x; }
        if (r > 1) throw new ArgumentException("not invertible");
        return t.Sign < 0 ? t + m : t;
    }

    /// <summary>
    /// The range checks reject coordinates at or beyond P even when the curve equation holds mod P.
    /// </summary>
    private static bool OnCurve(Pt p) { return Mod(p.Y * p.Y - (p.X * p.X * p.X + A * p.X + B), P).IsZero && p.X.Sign >= 0 && p.X < P && p.Y.Sign >= 0 && p.Y < P; }

    private static Pt Add(Pt p, Pt q)
    {
        if (p.Inf) return q; if (q.Inf) return p;
        // Equal X means either q = -p, whose sum is infinity, or q = p, where the chord slope
        // would divide by zero, so it doubles instead.
        if (p.X == q.X) { if (Mod(p.Y + q.Y, P).IsZero) return Infinity; return Dbl(p); }
        BigInteger L = Mod((q.Y - p.Y) * Inv(q.X - p.X, P), P);
        BigInteger x = Mod(L * L - p.X - q.X, P);
        return new Pt { X = x, Y = Mod(L * (p.X - x) - p.Y, P) };
    }

    private static Pt Dbl(Pt p)
    {
        // A zero Y gives a vertical tangent, so doubling yields infinity.
        if (p.Inf || p.Y.IsZero) return Infinity;
        BigInteger L = Mod((3 * p.X * p.X + A) * Inv(2 * p.Y, P), P);
        BigInteger x = Mod(L * L - 2 * p.X, P);
        return new Pt { X = x, Y = Mod(L * (p.X - x) - p.Y, P) };
    }

    private static Pt Mul(BigInteger k, Pt p)
    {
        Pt r = Infinity, t = p;
        // Right-to-left double-and-add. For k = 5 (binary 101): bit 1 gives r = P and t = 2P, bit
        // 0 gives t = 4P, and bit 1 gives r = 5P.
        while (!k.IsZero) { if (!k.IsEven) r = Add(r, t); t = Dbl(t); k >>= 1; }
        return r;
    }

    /// <summary>
    /// Reverses the bytes into little-endian and adds a trailing zero byte so the value is never
    /// negative: 0x80 becomes {0x80, 0x00} = 128.
    /// </summary>
    private static BigInteger FromBE(byte[] b, int off, int len) { byte[] le = new byte[len + 1]; for (int i = 0; i < len; i++) le[len - 1 - i] = b[off + i]; return new BigInteger(le); }
    /// <summary>
    /// Left-pads with zeros. The extra sign byte ToByteArray adds for values such as 128 falls past
    /// len and is dropped, which assumes v is non-negative and fits in len bytes.
    /// </summary>
    private static byte[] ToBE(BigInteger v, int len) { byte[] b = v.ToByteArray(); byte[] o = new byte[len]; for (int i = 0; i < len && i < b.Length; i++) o[len - 1 - i] = b[i]; return o; }
    public static byte[] Sha(byte[] d) { using (SHA256 s = SHA256.Create()) return s.ComputeHash(d); }

    /// <summary>
    /// Passes only if G satisfies the curve equation and N·G reaches infinity.
    /// </summary>
    public static bool SelfTest() { return OnCurve(G) && Mul(N, G).Inf; }

    public static void GenKey(out byte[] priv, out byte[] pub)
    {
        RandomNumberGenerator rng = RandomNumberGenerator.Create();
        BigInteger d;
        // Rejection sampling: draws are repeated until 1 ≤ d < N.
        do { byte[] r = new byte[32]; rng.GetBytes(r); d = FromBE(r, 0, 32); } while (d.IsZero || d >= N);
        priv = ToBE(d, 32); pub = PubFromPriv(priv);
    }

    public static byte[] PubFromPriv(byte[] priv)
    {
        Pt q = Mul(FromBE(priv, 0, 32), G);
        byte[] o = new byte[65]; o[0] = 4;
        Array.Copy(ToBE(q.X, 32), 0, o, 1, 32); Array.Copy(ToBE(q.Y, 32), 0, o, 33, 32);
        return o;
    }

    public static byte[] Sign(byte[] priv, byte[] msg)
    {
        // The full 32-byte hash is used as z without truncation.
        BigInteger d = FromBE(priv, 0, 32), z = FromBE(Sha(msg), 0, 32);
        RandomNumberGenerator rng = RandomNumberGenerator.Create();
        while (true)
        {
            byte[] r = new byte[32]; rng.GetBytes(r);
            BigInteger k = FromBE(r, 0, 32);
            // Every rejected case draws a fresh nonce k.
            if (k.IsZero || k >= N) continue;
            Pt R = Mul(k, G);
            BigInteger x1 = Mod(R.X, N);
            if (x1.IsZero) continue;
            // s = k⁻¹·(z + r·d) mod N.
            BigInteger s = Mod(Inv(k, N) * (z + x1 * d), N);
            if (s.IsZero) continue;
            byte[] o = new byte[64];
            Array.Copy(ToBE(x1, 32), 0, o, 0, 32); Array.Copy(ToBE(s, 32), 0, o, 32, 32);
            return o;
        }
    }

    public static bool Verify(byte[] pub, byte[] msg, byte[] sig)
    {
        try
        {
            if (pub == null || pub.Length != 65 || pub[0] != 4 || sig == null) return false;
            BigInteger r, s;
            // Exactly 64 bytes is read as raw r||s, and any other length is parsed as DER.
            if (sig.Length == 64) { r = FromBE(sig, 0, 32); s = FromBE(sig, 32, 32); }
            else if (!ParseDer(sig, out r, out s)) return false;
            // Requiring 1 ≤ r, s < N also keeps s invertible in Inv(s, N).
            if (r.Sign <= 0 || r >= N || s.Sign <= 0 || s >= N) return false;
            Pt q = new Pt { X = FromBE(pub, 1, 32), Y = FromBE(pub, 33, 32) };
            if (!OnCurve(q)) return false;
            BigInteger z = FromBE(Sha(msg), 0, 32), w = Inv(s, N);
            // Computes u1·G + u2·Q with u1 = z·w and u2 = r·w, and the signature holds when that
            // point's X mod N equals r.
            Pt C = Add(Mul(Mod(z * w, N), G), Mul(Mod(r * w, N), q));
            if (C.Inf) return false;
            return Mod(C.X, N) == r;
        }
        catch { return false; }
    }

    // DER 서명 파서
    private static bool ParseDer(byte[] d, out BigInteger r, out BigInteger s)
    {
        r = s = 0; int i = 0;
        // The sequence tag must come first, and inputs under 8 bytes are refused outright.
        if (d.Length < 8 || d[i++] != 0x30) return false;
        int len = d[i++];
        if ((len & 0x80) != 0)
        {
            // Long-form length allows only 1 or 2 length bytes.
            int n = len & 0x7F;
            if (n < 1 || n > 2 || i + n > d.Length) return false;
            len = 0; for (int k = 0; k < n; k++) len = (len << 8) | d[i++];
        }
        // The declared length must cover exactly the rest of the input.
        if (i + len != d.Length) return false;
        return ReadInt(d, ref i, out r) && ReadInt(d, ref i, out s) && i == d.Length;
    }

    private static bool ReadInt(byte[] d, ref int i, out BigInteger v)
    {
        v = 0;
        if (i + 2 > d.Length || d[i++] != 2) return false;
        int n = d[i++];
        // Up to 33 bytes admits a 0x00 pad before a 32-byte value. The bytes are read as unsigned,
        // so a set high bit is not treated as negative.
        if (n == 0 || n > 33 || i + n > d.Length) return false;
        v = FromBE(d, i, n); i += n;
        return true;
    }

    // 64바이트(r,s) → DER
    public static byte[] ToDer(byte[] sig64)
    {
        Func<byte[], byte[]> enc = b =>
        {
            // Strips at most 31 leading zeros, so one byte remains even for zero.
            int z = 0; while (z < 31 && b[z] == 0) z++;
            int n = b.Length - z;
            // A set high bit needs a 0x00 pad: 00 00 9F … gives z = 2, n = 30 and output 02 1F 00
            // 9F ….
            bool pad = (b[z] & 0x80) != 0;
            byte[] o = new byte[2 + n + (pad ? 1 : 0)];
            o[0] = 2; o[1] = (byte)(n + (pad ? 1 : 0));
            Array.Copy(b, z, o, 2 + (pad ? 1 : 0), n);
            return o;
        };
        byte[] r = enc(sig64.Take(32).ToArray()), s = enc(sig64.Skip(32).ToArray());
        byte[] o = new byte[2 + r.Length + s.Length];
        // Each integer is at most 35 bytes, so the body is at most 70 bytes and a single-byte
        // length is enough.
        o[0] = 0x30; o[1] = (byte)(r.Length + s.Length);
        Array.Copy(r, 0, o, 2, r.Length); Array.Copy(s, 0, o, 2 + r.Length, s.Length);
        return o;
    }

    private static string Wrap(string title, byte[] der)
    {
        string s = Convert.ToBase64String(der);
        StringBuilder sb = new StringBuilder("-----BEGIN " + title + "-----\n");
        // Base64 is broken into lines of at most 64 characters between the BEGIN and END lines.
        for (int i = 0; i < s.Length; i += 64) sb.Append(s.Substring(i, Math.Min(64, s.Length - i)) + "\n");
        return sb.Append("-----END " + title + "-----\n").ToString();
    }

    public static string PrivPem(byte[] priv, byte[] pub)
    {
        // The fixed bytes are written as-is, and priv and pub are appended without any length
        // check.
        var l = new System.Collections.Generic.List<byte> { 0x30, 0x77, 2, 1, 1, 4, 0x20 };
        l.AddRange(priv);
        l.AddRange(new byte[] { 0xA0, 10, 6, 8, 42, 134, 72, 206, 61, 3, 1, 7, 0xA1, 68, 3, 66, 0 });
        l.AddRange(pub);
        return Wrap("EC PRIVATE KEY", l.ToArray());
    }

    public static string PubPem(byte[] pub)
    {
        // The fixed prefix is followed directly by the 65-byte uncompressed point.
        var l = new System.Collections.Generic.List<byte> { 0x30, 0x59, 0x30, 19, 6, 7, 42, 134, 72, 206, 61, 2, 1, 6, 8, 42, 134, 72, 206, 61, 3, 1, 7, 3, 66, 0 };
        l.AddRange(pub);
        return Wrap("PUBLIC KEY", l.ToArray());
    }

    public static byte[] PrivFromPem(string pem)
    {
        StringBuilder sb = new StringBuilder();
        // Drops the BEGIN and END lines and blank lines, then joins the rest as base64.
        foreach (string l in pem.Replace("\r", "").Split('\n'))
            if (!l.StartsWith("-----") && l.Trim().Length > 0) sb.Append(l.Trim());
        byte[] d = Convert.FromBase64String(sb.ToString());
        // Finds the first occurrence of the same five bytes PrivPem writes before the key and
        // returns the 32 bytes after them.
        for (int i = 0; i + 5 + 32 <= d.Length; i++)
            if (d[i] == 2 && d[i + 1] == 1 && d[i + 2] == 1 && d[i + 3] == 4 && d[i + 4] == 32)
                return d.Skip(i + 5).Take(32).ToArray();
        throw new FormatException("EC 개인키(P-256) 형식이 아닙니다.");
    }
}

/// <summary>
/// A data holder only. Scope starts as an empty string, while the other strings start null.
/// </summary>
internal class LicenseInfo
{
    public bool Valid;
    public string Edition, Id, Name, Hwid, Error;
    public int Issued, UpdatesUntil;
    public string Scope = "";
}

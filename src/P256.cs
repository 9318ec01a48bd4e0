/*
 * Implements ECDSA on the P-256 curve with plain BigInteger affine arithmetic: key generation,
 * signing, verification, public-key recovery from a signature, and DER/PEM encoding. Points are Pt
 * values with an Inf flag, and Add, Dbl and Mul underlie every curve operation. Byte strings are
 * big-endian and pass through FromBE and ToBE. Public keys are 65 bytes (0x04, X, Y), private keys
 * are 32 bytes, and signatures are 64-byte r||s or DER. Sign, Verify and RecoverCandidates hash
 * the message with SHA-256 themselves, so callers pass raw message bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;

/// <summary>
/// NIST P-256(secp256r1) 곡선 - ECDSA 서명/검증/공개키복구와 개인키 생성.
/// </summary>
static class P256
{
    /// <summary>
    /// A is P - 3, so the curve coefficient a equals -3 mod P, which RecoverCandidates relies on
    /// when it writes the equation with -3x.
    /// </summary>
    static readonly BigInteger P = H("FFFFFFFF00000001000000000000000000000000FFFFFFFFFFFFFFFFFFFFFFFF");
    static readonly BigInteger A = P - 3;
    static readonly BigInteger B = H("5AC635D8AA3A93E7B3EBBD55769886BC651D06B0CC53B0F63BCE3C3E27D2604B");
    static readonly BigInteger N = H("FFFFFFFF00000000FFFFFFFFFFFFFFFFBCE6FAADA7179E84F3B9CAC2FC632551");
    static readonly Pt G = new Pt
    {
        X = H("6B17D1F2E12C4247F8BCE6E563A440F277037D812DEB33A0F4A13945D898C296"),
        Y = H("4FE342E2FE1A7F9B8EE7EB4A7C0F9E162BCE33576B315ECECBB6406837BF51F5")
    };

    /// <summary>
    /// The leading "0" stops HexNumber parsing from reading a top digit of F as a negative
    /// two's-complement value: "FF" parses as -1, but "0FF" parses as 255.
    /// </summary>
    static BigInteger H(string hex) { return BigInteger.Parse("0" + hex, System.Globalization.NumberStyles.HexNumber); }
    /// <summary>
    /// When Inf is set, X and Y are meaningless. Add can return one of its inputs or the shared
    /// Infinity instance unchanged, so no code here mutates a Pt after creating it.
    /// </summary>
    class Pt { public BigInteger X, Y; public bool Inf; }
    static readonly Pt Infinity = new Pt { Inf = true };

    /// <summary>
    /// C# % keeps the dividend's sign, so the result is shifted into [0, m): -5 % 7 is -5, which
    /// becomes 2.
    /// </summary>
    static BigInteger Mod(BigInteger a, BigInteger m) { BigInteger r = a % m; return r.Sign < 0 ? r + m : r; }
    /// <summary>
    /// Extended Euclid tracks only the coefficient of a. Example Inv(3, 7): the remainders go 7, 3,
    /// 1, 0 and the coefficients end at old_s = -2, which is returned as 5 (3*5 = 15 ≡ 1 mod 7). If
    /// a ≡ 0 the loop never runs, so old_r stays m and the method throws.
    /// </summary>
    static BigInteger Inv(BigInteger a, BigInteger m)
    {
        // 확장 유클리드 알고리즘
        BigInteger old_s = 0, s = 1, old_r = m, r = Mod(a, m);
        while (!r.IsZero) { BigInteger q = old_r / r, t = old_s - q * s; old_s = s; s = t; t = old_r - q * r; old_r = r; r = t; }
        if (old_r > 1) throw new ArgumentException("not invertible");
        return old_s.Sign < 0 ? old_s + m : old_s;
    }

    static bool OnCurve(Pt p)
    {
        // Checks the curve equation and also that both coordinates lie in [0, P), so values that
        // are off by a multiple of P are rejected.
        return Mod(p.Y * p.Y - (p.X * p.X * p.X + A * p.X + B), P).IsZero && p.X.Sign >= 0 && p.X < P && p.Y.Sign >= 0 && p.Y < P;
    }

    static Pt Add(Pt p, Pt q)
    {
        if (p.Inf) return q;
        if (q.Inf) return p;
        // Equal X means q is either -p (the sum is infinity) or p itself (doubling). The chord
        // formula would otherwise divide by zero.
        if (p.X == q.X) return Mod(p.Y + q.Y, P).IsZero ? Infinity : Dbl(p);
        // Chord slope (y2 - y1)/(x2 - x1) mod P, followed by the standard affine sum formulas.
        BigInteger l = Mod((q.Y - p.Y) * Inv(q.X - p.X, P), P);
        BigInteger x = Mod(l * l - p.X - q.X, P);
        return new Pt { X = x, Y = Mod(l * (p.X - x) - p.Y, P) };
    }

    static Pt Dbl(Pt p)
    {
        // A zero Y gives a vertical tangent, so the double is the point at infinity.
        if (p.Inf || p.Y.IsZero) return Infinity;
        // Tangent slope (3x² + a)/(2y), using A for the curve coefficient a.
        BigInteger l = Mod((3 * p.X * p.X + A) * Inv(2 * p.Y, P), P);
        BigInteger x = Mod(l * l - 2 * p.X, P);
        return new Pt { X = x, Y = Mod(l * (p.X - x) - p.Y, P) };
    }

    static Pt Mul(BigInteger k, Pt p)
    {
        Pt r = Infinity, a = p;
        // Right-to-left double-and-add over the bits of k. For k = 5 (binary 101): bit 0 sets r =
        // p and a = 2p; bit 1 only doubles a to 4p; bit 2 sets r = p + 4p = 5p. A k of zero
        // returns Infinity.
        while (!k.IsZero) { if (!k.IsEven) r = Add(r, a); a = Dbl(a); k >>= 1; }
        return r;
    }

    /// <summary>
    /// The extra zero top byte makes BigInteger read the bytes as unsigned, so {0x80} becomes 128
    /// rather than -128.
    /// </summary>
    static BigInteger FromBE(byte[] b, int off, int len) { byte[] le = new byte[len + 1]; for (int i = 0; i < len; i++) le[len - 1 - i] = b[off + i]; return new BigInteger(le); }
    /// <summary>
    /// ToByteArray is little-endian and may carry a trailing sign byte. Only the low len bytes are
    /// copied in reverse, so short values get leading zeros: 1 becomes 31 zero bytes followed by
    /// 0x01.
    /// </summary>
    static byte[] ToBE(BigInteger v, int len) { byte[] le = v.ToByteArray(); byte[] be = new byte[len]; for (int i = 0; i < len && i < le.Length; i++) be[len - 1 - i] = le[i]; return be; }

    public static byte[] Sha(byte[] d) { using (SHA256 s = SHA256.Create()) return s.ComputeHash(d); }

    /// <summary>곡선 자체 점검(생성점이 곡선위이고 n*G = 무한원점): 잘못된 배포 방지.</summary>
    public static bool SelfTest() { return OnCurve(G) && Mul(N, G).Inf; }

    public static void GenKey(out byte[] priv, out byte[] pub)
    {
        RandomNumberGenerator rng = RandomNumberGenerator.Create();
        BigInteger d;
        // Rejection sampling keeps d in [1, N-1] instead of reducing modulo N.
        do { byte[] b = new byte[32]; rng.GetBytes(b); d = FromBE(b, 0, 32); } while (d.IsZero || d >= N);
        priv = ToBE(d, 32);
        pub = PubFromPriv(priv);
    }

    /// <summary>
    /// Computes d·G and encodes the point as 0x04 || X || Y, each coordinate padded to 32 bytes.
    /// </summary>
    public static byte[] PubFromPriv(byte[] priv)
    {
        Pt q = Mul(FromBE(priv, 0, 32), G);
        byte[] b = new byte[65]; b[0] = 4;
        Array.Copy(ToBE(q.X, 32), 0, b, 1, 32); Array.Copy(ToBE(q.Y, 32), 0, b, 33, 32);
        return b;
    }

    /// <summary>서명(64바이트 r||s, low-S는 강제하지 않음). msg는 SHA-256으로 해시된다.</summary>
    public static byte[] Sign(byte[] priv, byte[] msg)
    {
        // The 32-byte hash is used whole as z, because N is also 256 bits long and no truncation
        // is needed.
        BigInteger d = FromBE(priv, 0, 32), z = FromBE(Sha(msg), 0, 32);
        RandomNumberGenerator rng = RandomNumberGenerator.Create();
        while (true)
        {
            byte[] kb = new byte[32]; rng.GetBytes(kb);
            BigInteger k = FromBE(kb, 0, 32);
            // A fresh random nonce is drawn on each pass. Passes that would give k, r or s outside
            // the valid nonzero range are discarded.
            if (k.IsZero || k >= N) continue;
            Pt R = Mul(k, G);
            BigInteger r = Mod(R.X, N);
            if (r.IsZero) continue;
            // s = k⁻¹(z + r·d) mod N. Low-S normalization is not applied.
            BigInteger s = Mod(Inv(k, N) * (z + r * d), N);
            if (s.IsZero) continue;
            byte[] o = new byte[64];
            Array.Copy(ToBE(r, 32), 0, o, 0, 32); Array.Copy(ToBE(s, 32), 0, o, 32, 32);
            return o;
        }
    }

    public static bool Verify(byte[] pub, byte[] msg, byte[] sig)
    {
        try
        {
            // Only uncompressed 65-byte keys are accepted.
            if (pub == null || pub.Length != 65 || pub[0] != 4 || sig == null) return false;
            BigInteger r, s;
            // Exactly 64 bytes are read as r||s. Any other length is tried as DER.
            if (sig.Length == 64) { r = FromBE(sig, 0, 32); s = FromBE(sig, 32, 32); }
            else if (!ParseDer(sig, out r, out s)) return false;
            // Rejects r and s outside [1, N-1] before s is inverted.
            if (r.Sign <= 0 || r >= N || s.Sign <= 0 || s >= N) return false;
            Pt Q = new Pt { X = FromBE(pub, 1, 32), Y = FromBE(pub, 33, 32) };
            // The key must satisfy the curve equation, so off-curve points never enter the scalar
            // multiplications.
            if (!OnCurve(Q)) return false;
            BigInteger z = FromBE(Sha(msg), 0, 32);
            BigInteger w = Inv(s, N);
            BigInteger u1 = Mod(z * w, N), u2 = Mod(r * w, N);
            // u1·G + u2·Q must land on a point whose X reduced mod N equals r.
            Pt X = Add(Mul(u1, G), Mul(u2, Q));
            return !X.Inf && Mod(X.X, N) == r;
        }
        catch { return false; }
    }

    /// <summary>
    /// 서명과 메시지로부터 가능한 공개키 후보(최대 2개)를 재구성한다.
    /// </summary>
    public static List<byte[]> RecoverCandidates(byte[] msg, byte[] sig)
    {
        // On any malformed input or thrown exception the list is returned empty, not null.
        List<byte[]> outp = new List<byte[]>();
        try
        {
            BigInteger r, s;
            if (sig == null) return outp;
            if (sig.Length == 64) { r = FromBE(sig, 0, 32); s = FromBE(sig, 32, 32); }
            else if (!ParseDer(sig, out r, out s)) return outp;
            // The same range check as Verify, which also guarantees that r is invertible mod N.
            if (r.Sign <= 0 || r >= N || s.Sign <= 0 || s >= N) return outp;
            BigInteger z = FromBE(Sha(msg), 0, 32);
            BigInteger ri = Inv(r, N);
            // y^2 = x^3 - 3x + b (mod p); p ≡ 3 (mod 4) 이므로 y = a^((p+1)/4)
            BigInteger x = r, rhs = Mod(x * x % P * x - 3 * x + B, P);
            // Because P ≡ 3 mod 4, rhs^((P+1)/4) is a square root whenever one exists. Squaring
            // checks this, and a failure means r is not the X of any curve point.
            BigInteger y = BigInteger.ModPow(rhs, (P + 1) / 4, P);
            if (Mod(y * y, P) != rhs) return outp;
            // Both square roots y and P - y are tried, one for each possible R.
            BigInteger[] ys = new BigInteger[] { y, Mod(P - y, P) };
            foreach (BigInteger yy in ys)
            {
                Pt R = new Pt { X = x, Y = yy };
                // Q = r⁻¹·(s·R - z·G). Negating z·G only flips Y, and its Inf flag is kept.
                Pt sR = Mul(s, R), zG = Mul(Mod(z, N), G);
                Pt negZg = new Pt { X = zG.X, Y = Mod(P - zG.Y, P), Inf = zG.Inf };
                Pt Q = Mul(ri, Add(sR, negZg));
                // Candidates that are infinity or off the curve are dropped.
                if (Q.Inf || !OnCurve(Q)) continue;
                byte[] pk = new byte[65]; pk[0] = 4;
                Array.Copy(ToBE(Q.X, 32), 0, pk, 1, 32); Array.Copy(ToBE(Q.Y, 32), 0, pk, 33, 32);
                outp.Add(pk);
            }
        }
        catch { }
        return outp;
    }

    static bool ParseDer(byte[] d, out BigInteger r, out BigInteger s)
    {
        r = s = 0;
        int i = 0;
        // The minimum length is 8 and the first byte must be the SEQUENCE tag 0x30.
        if (d.Length < 8 || d[i++] != 0x30) return false;
        int seqLen = d[i++];
        // Long-form lengths of one or two bytes are accepted. Anything longer is rejected.
        if ((seqLen & 0x80) != 0)
        {
            int n = seqLen & 0x7F; if (n < 1 || n > 2 || i + n > d.Length) return false;
            seqLen = 0; for (int k = 0; k < n; k++) seqLen = (seqLen << 8) | d[i++];
        }
        // The declared length must cover exactly the rest of the buffer.
        if (i + seqLen != d.Length) return false;
        // Exactly two INTEGERs must follow, with no bytes left after them.
        return ReadInt(d, ref i, out r) && ReadInt(d, ref i, out s) && i == d.Length;
    }

    static bool ReadInt(byte[] d, ref int i, out BigInteger v)
    {
        v = 0;
        // Requires the INTEGER tag 0x02 and a single-byte (short-form) length.
        if (i + 2 > d.Length || d[i++] != 0x02) return false;
        int n = d[i++];
        // Up to 33 bytes are allowed so that a leading 0x00 pad byte fits next to 32 value bytes.
        if (n == 0 || n > 33 || i + n > d.Length) return false;
        v = FromBE(d, i, n); i += n;
        return true;
    }

    /// <summary>고정 64바이트 서명 -> DER 서명(SEQUENCE r,s).</summary>
    public static byte[] ToDer(byte[] sig64)
    {
        Func<byte[], byte[]> part = delegate(byte[] v)
        {
            // Strips leading zero bytes but always keeps at least the last byte.
            int start = 0; while (start < 31 && v[start] == 0) start++;
            // A 0x00 pad is added when the top bit is set so the INTEGER stays positive. For
            // example, 00 9A… becomes 31 bytes plus a pad, a length of 32. The new array is
            // zero-filled, so the pad byte is already 0.
            int len = v.Length - start; bool pad = (v[start] & 0x80) != 0;
            byte[] o = new byte[2 + len + (pad ? 1 : 0)];
            o[0] = 0x02; o[1] = (byte)(len + (pad ? 1 : 0));
            Array.Copy(v, start, o, 2 + (pad ? 1 : 0), len);
            return o;
        };
        byte[] a = part(sig64.Take(32).ToArray()), b = part(sig64.Skip(32).ToArray());
        byte[] o = new byte[2 + a.Length + b.Length];
        // The worst case is 2 + 33 bytes per part, 70 in total, so a single short-form length byte
        // always fits.
        o[0] = 0x30; o[1] = (byte)(a.Length + b.Length);
        Array.Copy(a, 0, o, 2, a.Length); Array.Copy(b, 0, o, 2 + a.Length, b.Length);
        return o;
    }

    static string Wrap(string title, byte[] der)
    {
        string b64 = Convert.ToBase64String(der);
        System.Text.StringBuilder sb = new System.Text.StringBuilder("-----BEGIN " + title + "-----\n");
        // Base64 is split into lines of at most 64 characters, each ending with LF.
        for (int i = 0; i < b64.Length; i += 64) sb.Append(b64.Substring(i, Math.Min(64, b64.Length - i))).Append('\n');
        return sb.Append("-----END " + title + "-----\n").ToString();
    }

    /// <summary>개인키(PEM SEC1): OpenSSL과 호환되는 표준 형식.</summary>
    public static string PrivPem(byte[] priv, byte[] pub)
    {
        // The fixed byte runs are written unchanged around the key bytes, so priv and pub are
        // inserted as given without length checks.
        List<byte> a = new List<byte>(new byte[] { 0x30, 0x77, 0x02, 0x01, 0x01, 0x04, 0x20 });
        a.AddRange(priv);
        a.AddRange(new byte[] { 0xA0, 0x0A, 0x06, 0x08, 0x2A, 0x86, 0x48, 0xCE, 0x3D, 0x03, 0x01, 0x07, 0xA1, 0x44, 0x03, 0x42, 0x00 });
        a.AddRange(pub);
        return Wrap("EC PRIVATE KEY", a.ToArray());
    }

    public static string PubPem(byte[] pub)
    {
        List<byte> a = new List<byte>(new byte[] { 0x30, 0x59, 0x30, 0x13, 0x06, 0x07, 0x2A, 0x86, 0x48, 0xCE, 0x3D, 0x02, 0x01, 0x06, 0x08, 0x2A, 0x86, 0x48, 0xCE, 0x3D, 0x03, 0x01, 0x07, 0x03, 0x42, 0x00 });
        a.AddRange(pub);
        return Wrap("PUBLIC KEY", a.ToArray());
    }

    public static byte[] PrivFromPem(string pem)
    {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        // Header and footer lines and blank lines are dropped, and the remaining lines are trimmed
        // and joined into one base64 string.
        foreach (string l in pem.Replace("\r", string.Empty).Split('\n')) if (!l.StartsWith("-----") && l.Trim().Length > 0) sb.Append(l.Trim());
        // The decoded bytes are then scanned for the marker pattern, and the 32 bytes after it are
        // returned. Invalid base64 throws at this call.
        byte[] d = Convert.FromBase64String(sb.ToString());
        // 0420 (32바이트) 표기를 찾는다
        for (int i = 0; i + 5 + 32 <= d.Length; i++)
            if (d[i] == 0x02 && d[i + 1] == 0x01 && d[i + 2] == 0x01 && d[i + 3] == 0x04 && d[i + 4] == 0x20)
                return d.Skip(i + 5).Take(32).ToArray();
        // Reached when no marker is found with 32 bytes following it.
        throw new FormatException("EC 개인키(P-256) 형식이 아닙니다.");
    }
}

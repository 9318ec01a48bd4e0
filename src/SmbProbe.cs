/*
 * Probes a peer's SMB service by sending a hand-built NEGOTIATE request over TCP and parsing the
 * single reply into a Result, then turns that Result and this PC's settings into readable text.
 * Run connects, writes the bytes from BuildNegotiate, reads once and passes the bytes to Parse.
 * SigningVerdict and CompatReport.Build read the resulting Result afterwards. ClientPolicy and
 * ApplyPlan hold no state and decide from values read elsewhere, returning booleans or fixed
 * strings such as "reboot" that callers compare against. CompatReport.Build assembles the report
 * sections from an Input the caller has filled, in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;

/// <summary>
/// SMB 가 도달하지 못하는 원인을 '측정'으로 확인합니다.
/// TCP 445 연결 성공만으로는 부족합니다. 네트워크 경로가 아닌 것(예: VPN 어댑터)이 대역 안으로 잡히면
/// 포트는 열려 있어도 세션 셋업이 타임아웃되어 '상대 PC 를 찾을 수 없습니다'가 납니다.
/// 그래서 SMB NEGOTIATE 를 직접 보내 상대의 실제 응답(방언/서명)을 받습니다.
/// </summary>
static class SmbProbe
{
    /// <summary>
    /// Reached and Responded are kept separate so a report can tell a closed port from an open port
    /// with no SMB answer. Error holds the message from whichever step stopped, and it can be set
    /// even when Responded is true. String fields start empty rather than null.
    /// </summary>
    public class Result
    {
        public bool Reached;        // TCP 445 에 도달했는가
        public bool Responded;      // SMB 협상 응답을 해석했는가
        public bool SigningEnabled; // SIGNING_ENABLED (SMB2 전용. SMB1 응답에서는 항상 false 로 읽힘)
        public bool SigningRequired;// SIGNING_REQUIRED (SMB2 전용)
        public bool Smb1Only;       // 상대가 SMB1 응답을 했음 (24H2 이상 Windows 11 이 접속하지 못하는 원인)
        public uint Capabilities;   // SMB2 전용. SMB1 응답에서는 의미 없는 값(항상 0 으로 보고됨)
        public bool Encryption;     // SMB2 전용
        public string Error = "";
        public string Dialect = ""; // "2.0.2" .. "3.1.1"
        public string ServerGuid = "";
    }

    /// <summary>
    /// SMB2 NEGOTIATE 요청(프로토콜 방언 2.0.2~3.1.1). 3.1.1 용 협상 컨텍스트를 함께 붙입니다.
    /// </summary>
    public static byte[] BuildNegotiate()
    {
        // Dialect codes are written into the request in this order. Five entries take 10 bytes,
        // and that size drives the context offset computed below.
        var dialects = new ushort[] { 0x0202, 0x0210, 0x0300, 0x0302, 0x0311 };
        var body = new List<byte>();
        // SMB2 Negotiate Request (고정부 36바이트)
        Action<ushort> w16 = v => { body.Add((byte)v); body.Add((byte)(v >> 8)); };
        // Both helpers append little-endian, so w32(0x00000007) adds 07 00 00 00. Everything
        // appended here is body; the 64-byte header is built separately and prepended at the end.
        Action<uint> w32 = v => { for (int b = 0; b < 4; b++) body.Add((byte)(v >> (8 * b))); };
        w16(36);                          // StructureSize
        w16((ushort)dialects.Length);     // DialectCount
        w16(0x0001);                      // SecurityMode = SIGNING_ENABLED
        w16(0);                           // Reserved
        w32(0x00000007);                  // Capabilities = DFS | LEASING | LARGE_MTU
        // ClientGuid is the fixed sequence A0 through AF, so every request from this method
        // carries the same value.
        for (int i = 0; i < 16; i++) body.Add((byte)(0xA0 + i)); // ClientGuid (임의값이어도 무방)
        int dialectBytes = dialects.Length * 2;
        // 컨텍스트는 SMB2 헤더(64) + 고정부(36) + 방언 목록 뒤, 8바이트 정렬 위치에서 시작한다
        int contextOffset = 100 + dialectBytes;
        while (contextOffset % 8 != 0) contextOffset++;
        // The offset is written before the dialects exist, so it must agree with the padding added
        // after them. 64 + 36 + 10 = 110, which is rounded up to 112, and the padding loop below
        // brings the body from 46 to 48 bytes so the first context lands exactly there.
        w32((uint)contextOffset);         // NegotiateContextOffset
        // Must equal the number of addCtx calls below, which is two.
        w16(2);                           // NegotiateContextCount
        w16(0);                           // Reserved2
        foreach (var d in dialects) w16(d);
        // 컨텍스트 시작은 8바이트 정렬이어야 한다. SMB2 헤더 64바이트 뒤의 패딩을 먼저 맞춘다.
        while ((64 + body.Count) % 8 != 0) body.Add(0);
        // Each context is an 8-byte header (type, length, four zero bytes) followed by its data,
        // padded so the next one starts on an 8-byte boundary counted from the SMB2 header. For
        // the preauth context, 8 + 38 bytes take the body from 48 to 94, which is padded to 96.
        Action<ushort, byte[]> addCtx = (type, data) =>
        {
            w16(type);
            w16((ushort)data.Length);
            w32(0); // Reserved (4바이트, 반드시 0)
            body.AddRange(data);
            while ((64 + body.Count) % 8 != 0) body.Add(0); // 다음 컨텍스트 정렬
        };
        // PREAUTH_INTEGRITY_CAPABILITIES(SHA-512)
        var preauthData = new List<byte>();
        preauthData.Add(0x01); preauthData.Add(0x00); // HashAlgorithmCount=1
        preauthData.Add(0x20); preauthData.Add(0x00); // SaltLength=32
        preauthData.Add(0x01); preauthData.Add(0x00); // Algorithm=SHA-512
        // The salt is 32 deterministic bytes from s*7+3 (3, 10, 17, ...), matching the SaltLength
        // of 32 declared above. Changing one count without the other makes the context
        // inconsistent.
        for (int s = 0; s < 32; s++) preauthData.Add((byte)(s * 7 + 3));
        addCtx(0x0001, preauthData.ToArray());
        // ENCRYPTION_CAPABILITIES(AES-128 암호화)
        addCtx(0x0002, new byte[] { 0x02, 0x00, 0x02, 0x00, 0x01, 0x00 });
        // SMB2 헤더(64바이트)
        var hdr = new byte[64];
        // All other header bytes stay zero, including MessageId, SessionId and flags.
        hdr[0] = 0xFE; hdr[1] = (byte)'S'; hdr[2] = (byte)'M'; hdr[3] = (byte)'B';
        hdr[4] = 64; hdr[5] = 0;       // StructureSize
        hdr[12] = 0x00; hdr[13] = 0x00; // Command = NEGOTIATE
        hdr[14] = 0x1F; hdr[15] = 0;   // Credit Requested
        // SMB 직접 TCP 프레이밍(4바이트 길이)
        var all = new List<byte>(hdr);
        all.AddRange(body);
        int len = all.Count;
        // Framing is one zero byte, then a 24-bit big-endian length of header plus body, unlike
        // the little-endian fields inside. With 64 + 112 bytes the prefix is 00 00 00 B0.
        var framed = new List<byte>(new byte[] { 0x00, (byte)(len >> 16), (byte)(len >> 8), (byte)len });
        framed.AddRange(all);
        return framed.ToArray();
    }

    /// <summary>
    /// SMB1 NEGOTIATE 요청. "NT LM 0.12" 와 SMB 2.002 / SMB 2.??? 방언을 함께 제시합니다.
    /// </summary>
    public static byte[] BuildNegotiateSmb1()
    {
        // SMB1 Negotiate Request: "NT LM 0.12" + SMB2.002 + SMB2.???를 함께 제시해 SMB2 방언 협상을 요청
        var bodyBytes = new List<byte>();
        // Each dialect entry is a 0x02 marker, the ASCII name and a terminating zero. "NT LM 0.12"
        // takes 12 bytes and each SMB 2 name 11, so 34 bytes in all.
        foreach (var d in new string[] { "NT LM 0.12", "SMB 2.002", "SMB 2.???" })
        {
            bodyBytes.Add(0x02);
            bodyBytes.AddRange(System.Text.Encoding.ASCII.GetBytes(d));
            bodyBytes.Add(0x00);
        }
        // The 32-byte SMB1 header is zero apart from the marker, the command byte and the flag
        // bytes set here.
        var hdr = new byte[32];
        hdr[0] = 0xFF; hdr[1] = (byte)'S'; hdr[2] = (byte)'M'; hdr[3] = (byte)'B';
        hdr[4] = 0x72; // SMB_COM_NEGOTIATE
        hdr[9] = 0x18; hdr[10] = 0x01; hdr[11] = 0x28; // Flags / Flags2
        // The parameter block is a word count of zero, then the little-endian byte count of the
        // dialect strings (34 here), then the strings themselves.
        var param = new List<byte> { 0x00, (byte)bodyBytes.Count, (byte)(bodyBytes.Count >> 8) };
        param.AddRange(bodyBytes);
        var all = new List<byte>(hdr);
        all.AddRange(param);
        int len = all.Count;
        // Uses the same zero byte plus 24-bit big-endian length framing as the SMB2 request.
        var framed = new List<byte>(new byte[] { 0x00, (byte)(len >> 16), (byte)(len >> 8), (byte)len });
        framed.AddRange(all);
        return framed.ToArray();
    }

    /// <summary>상대 PC(IP)의 445 에 연결해 SMB NEGOTIATE 를 보내고 응답을 해석합니다.</summary>
    public static Result Run(string host, int port, int timeoutMs)
    {
        var res = new Result();
        try
        {
            // The using block closes the socket on every return path, including the early error
            // returns.
            using (var cli = new TcpClient())
            {
                var ar = cli.BeginConnect(host, port, null, null);
                // BeginConnect with a wait bounds the connect by timeoutMs, because
                // TcpClient.Connect takes no timeout. On expiry the message gives seconds with one
                // decimal, so 2500 ms reads as 2.5.
                if (!ar.AsyncWaitHandle.WaitOne(timeoutMs))
                {
                    res.Error = "포트 " + port + " 에 " + (timeoutMs / 1000.0).ToString("0.#") + "초 안에 연결되지 않습니다.";
                    return res;
                }
                // EndConnect raises a refused or failed connection as an exception, which becomes
                // Error with Reached still false.
                try { cli.EndConnect(ar); }
                catch (Exception ex) { res.Error = "포트 " + port + " 연결 거부/실패: " + ex.Message; return res; }
                if (!cli.Connected) { res.Error = "포트 " + port + " 에 연결되지 않습니다."; return res; }
                // Reached is set only after the connection is confirmed, so any failure from here
                // on still reports the port as reachable.
                res.Reached = true;
                NetworkStream ns = cli.GetStream();
                // Read and write reuse the same budget. A peer that accepts but never answers
                // makes Read throw after timeoutMs, which lands in the catch below.
                ns.ReadTimeout = timeoutMs;
                ns.WriteTimeout = timeoutMs;
                byte[] neg = BuildNegotiate();
                ns.Write(neg, 0, neg.Length);
                var buf = new byte[4096];
                int n = 0;
                // Only one Read is made, so whatever arrives in that call, up to 4096 bytes, is
                // all that Parse sees. Parse reports an SMB2 reply shorter than 132 bytes as
                // truncated.
                try { n = ns.Read(buf, 0, buf.Length); }
                catch (Exception rex)
                {
                    res.Error = "상대가 협상에 응답하지 않습니다: " + rex.Message;
                    return res;
                }
                if (n <= 0)
                {
                    // 정상 협상이면 SMB 응답이 바로 온다. 연결만 되고 응답이 없으면
                    // SMB 서비스가 이 프로토콜 버전의 협상을 거부한 것이다.
                    res.Error = "상대가 연결을 끊었습니다. (SMB 서비스가 협상을 거부했을 수 있습니다)";
                    return res;
                }
                // Copying trims the buffer to the bytes actually read, since Parse relies on
                // resp.Length for its size checks.
                byte[] resp = new byte[n];
                Array.Copy(buf, resp, n);
                var parsed = Parse(resp);
                // Reached is forced true again because Parse leaves it false for a reply under 8
                // bytes, even though the connection did succeed.
                parsed.Reached = true;
                return parsed;
            }
        }
        catch (Exception ex) { res.Error = ex.Message; return res; }
    }

    // ---------------- 바이트 도우미 ----------------
    static ushort R16(byte[] b, int o) { return (ushort)(b[o] | (b[o + 1] << 8)); }
    /// <summary>
    /// R16 and R32 read little-endian, matching the SMB2 wire order. They do no bounds checks, so
    /// callers must verify the length first, as Parse does.
    /// </summary>
    static uint R32(byte[] b, int o) { return (uint)b[o] | ((uint)b[o + 1] << 8) | ((uint)b[o + 2] << 16) | ((uint)b[o + 3] << 24); }

    /// <summary>
    /// Listed codes map to names, so 0x0300 gives "3.0". Any other code comes back as hex, so
    /// 0x0312 gives "0x0312".
    /// </summary>
    public static string DialectName(ushort d)
    {
        switch (d)
        {
            case 0x0202: return "2.0.2";
            case 0x0210: return "2.1";
            case 0x0300: return "3.0";
            case 0x0302: return "3.0.2";
            case 0x0311: return "3.1.1";
            case 0x02FF: return "2.x(와일드카드)";
            default: return "0x" + d.ToString("X4");
        }
    }

    /// <summary>협상 응답을 해석합니다. SMB1 응답(0xFF SMB)과 SMB2 응답(0xFE SMB)을 구분합니다.</summary>
    public static Result Parse(byte[] resp)
    {
        var r = new Result();
        // Eight bytes is the minimum to hold the 4-byte framing plus the 4-byte protocol marker
        // checked next. Null or shorter input returns with Reached and Responded both false.
        if (resp == null || resp.Length < 8) { r.Error = "응답이 없거나 너무 짧습니다."; return r; }
        r.Reached = true;
        int p = 4; // NetBIOS 세션 헤더(4바이트) 다음 SMB 시작
        // An SMB1 reply counts as Responded but returns before any SMB2 body is read. Error is
        // also filled, so callers must check Smb1Only rather than treat a non-empty Error as
        // failure.
        if (resp[p] == 0xFF && resp[p + 1] == (byte)'S' && resp[p + 2] == (byte)'M' && resp[p + 3] == (byte)'B')
        {
            // SMB1 응답 — 상대가 SMB1 로 답했으므로 24H2 이상 Windows 11 에서는 접속할 수 없습니다.
            r.Responded = true;
            r.Smb1Only = true;
            r.Dialect = "SMB1";
            r.Error = "상대가 SMB1 로만 응답합니다. (Windows 11 24H2 이상은 SMB1 을 쓰지 않습니다)";
            return r;
        }
        if (resp[p] != 0xFE || resp[p + 1] != (byte)'S' || resp[p + 2] != (byte)'M' || resp[p + 3] != (byte)'B')
        {
            r.Error = "SMB 응답이 아닙니다.";
            return r;
        }
        // 132 bytes covers the framing, the 64-byte header and the first 64 bytes of the negotiate
        // body. The reads below reach at most offset 4 + 64 + 28.
        if (resp.Length < 4 + 64 + 64) { r.Error = "SMB2 응답이 잘렸습니다."; return r; }
        // Status is the 32-bit field at header offset 8. Any non-zero value is treated as a
        // refusal that still counts as Responded, with Dialect left empty.
        uint status = R32(resp, p + 8);
        if (status != 0)
        {
            // 장치 자체가 협상을 거절했다(서명 불일치 등).
            r.Error = "상대가 협상을 거절했습니다 (상태 0x" + status.ToString("X8") + ")";
            r.Responded = true;
            return r;
        }
        int bo = p + 64; // Negotiate 응답 본문
        r.Responded = true;
        // Body offsets used are SecurityMode at 2, dialect at 4, server GUID at 8 through 23 and
        // Capabilities at 24. SecurityMode 0x0003 sets both SigningEnabled and SigningRequired.
        ushort secMode = R16(resp, bo + 2);
        ushort dialect = R16(resp, bo + 4);
        r.Dialect = DialectName(dialect);
        r.SigningEnabled = (secMode & 0x0001) != 0;
        r.SigningRequired = (secMode & 0x0002) != 0;
        byte[] guid = new byte[16];
        Array.Copy(resp, bo + 8, guid, 0, 16);
        // BitConverter yields dash-separated uppercase hex. Removing the dashes and taking 8
        // characters keeps the first four GUID bytes.
        r.ServerGuid = BitConverter.ToString(guid).Replace("-", "").Substring(0, 8);
        r.Capabilities = R32(resp, bo + 24);
        r.Encryption = (r.Capabilities & 0x00000040) != 0; // SMB2_GLOBAL_CAP_ENCRYPTION
        return r;
    }

    /// <summary>
    /// 상대 장치의 서명 설정과 이 PC 의 서명 설정이 맞는지 판단해 사람이 읽을 결과를 돌려줍니다.
    /// 상대 장치가 SMB1 로만 답하면 24H2 이상 Windows 11 이 접속하지 못합니다.
    /// </summary>
    public static string SigningVerdict(bool clientRequires, Result server)
    {
        // An empty string means there is no verdict, and CompatReport checks Length before
        // printing it.
        if (server == null || !server.Responded) return "";
        // SMB1 is checked first because SMB1 results have both signing flags false, which would
        // otherwise fall into the mismatch branch below.
        if (server.Smb1Only)
            return "상대 장치가 SMB1 만 지원해 이 PC 에서는 접속할 수 없습니다. 상대 장치의 SMB 2/3 를 켜거나 펌웨어를 업데이트해야 합니다.";
        // Only this PC requiring signing while the peer advertises neither flag is reported as a
        // blocking mismatch. Every other pairing reaches a non-blocking message.
        if (clientRequires && !server.SigningEnabled && !server.SigningRequired)
            return "이 PC 는 SMB 서명을 필수로 요구하는데 상대 PC 는 서명을 지원하지 않습니다. 이 PC 의 '서명 필수'를 해제해야 접속됩니다. (Windows 11 24H2 이상의 기본값이 '필수'입니다)";
        if (server.SigningRequired && !clientRequires)
            return "상대 PC 가 서명을 필수로 요구합니다. 이 PC 는 서명을 지원하므로 문제 없습니다.";
        // For clientRequires false and a peer with only SigningEnabled set, the message shows this
        // PC as optional and the peer as supported.
        return "서명 설정은 서로 호환됩니다 (이 PC " + (clientRequires ? "필수" : "선택") + " / 상대 " + (server.SigningRequired ? "필수" : (server.SigningEnabled ? "지원" : "미지원")) + ").";
    }
}
/// <summary>클라이언트 서명 요구 여부를 판단하는 순수 로직.</summary>
static class ClientPolicy
{
    // Windows 11 24H2 의 빌드 번호
    public const int Build24H2 = 26100;

    /// <summary>
    /// 이 PC 의 SMB 클라이언트가 연결에 서명을 필수로 요구하는지.
    /// 1) 정책 값이 있으면 그것
    /// 2) 없으면 LanmanWorkstation 서비스 파라미터 값
    /// 3) 둘 다 없으면 24H2 이상일 때 필수로 본다
    /// </summary>
    public static bool SigningRequired(int build, int? policy, int? service)
    {
        // Precedence is policy, then service parameter, then build, and any non-zero value counts
        // as required. Build 26100 with policy null and service 0 gives false; the same build with
        // neither value gives true.
        if (policy.HasValue) return policy.Value != 0;
        if (service.HasValue) return service.Value != 0;
        return build >= Build24H2;
    }

    /// <summary>
    /// 비밀번호 없이(게스트) 공유에 접속하는 것을 이 PC 의 SMB 클라이언트가 허용하는지.
    /// 정책과 서비스 설정이 모두 없으면 허용하지 않는다.
    /// 값: 1=허용, 0=해제.
    /// </summary>
    public static bool InsecureGuestAllowed(int build, int? policy, int? service)
    {
        // Uses the same precedence as SigningRequired, but when both values are absent the result
        // is false whatever the build.
        if (policy.HasValue) return policy.Value != 0;
        if (service.HasValue) return service.Value != 0;
        return false;
    }

    /// <summary>설정을 바꾼 시각이 서비스를 시작한 시각보다 나중이면 재부팅이 필요하다.</summary>
    public static bool NeedsRestart(DateTime settingChanged, DateTime serviceStarted)
    {
        // The comparison is strict, so equal timestamps do not call for a restart.
        return settingChanged > serviceStarted;
    }

    /// <summary>사람이 읽을 설명.</summary>
    public static string Describe(int build, int? policy, int? service)
    {
        bool req = SigningRequired(build, policy, service);
        // The basis label follows the same precedence as SigningRequired, so the text always names
        // the value that decided the result, e.g. the policy label with 1 when policy is 1.
        string basis = policy.HasValue ? "정책(" + policy.Value + ")" :
                       service.HasValue ? "서비스 설정(" + service.Value + ")" :
                       build >= Build24H2 ? "설정 없음 → 24H2 이상 기본값" : "설정 없음 → 기본값";
        return "SMB 서명 " + (req ? "필수" : "필수 아님") + " [" + basis + "]";
    }
}

/// <summary>설정 변경 뒤의 재시작·되돌리기 판단을 맡는 순수 로직.</summary>
static class ApplyPlan
{
    /// <summary>
    /// 되돌린 레지스트리 대상 중 LanmanWorkstation 설정이 있어 해당 서비스를 새로 고쳐야 하는지 판단한다.
    /// </summary>
    public static bool NeedsWorkstationRefresh(System.Collections.Generic.IEnumerable<string> restoredRegTargets)
    {
        foreach (string t in restoredRegTargets)
        {
            // Targets are lowercased and null becomes empty, so matching ignores case. Both
            // patterns end in a backslash, so a path must continue past the key name, for example
            // to a value under Parameters, to match.
            string s = (t ?? "").ToLowerInvariant();
            if (s.Contains("\\services\\lanmanworkstation\\parameters\\") ||
                s.Contains("\\policies\\microsoft\\windows\\lanmanworkstation\\")) return true;
        }
        return false;
    }

    /// <summary>
    /// 이번 복구로 바뀐 설정을 되돌릴 기회를 사용자에게 남길지 판단한다.
    /// 복구가 실제로 안 통했을 때만 제안하고, 이미 해결됐거나 재부팅 대기 중인 경우는 묻지 않는다.
    /// </summary>
    public static bool OfferRollback(bool solved, bool rebootPending, int changedCount)
    {
        // Each guard returns false on its own. A rollback is offered only when the problem is
        // unsolved, no reboot is pending and at least one setting changed, so a zero or negative
        // count never prompts.
        if (solved) return false;
        if (rebootPending) return false;
        if (changedCount <= 0) return false;
        return true;
    }

    /// <summary>되돌리기 묻기 문구. 무엇을 바꿨고 무엇이 낮아졌는지 숨기지 않는다.</summary>
    public static string RollbackQuestion(int changedCount, bool loweredSecurity)
    {
        // The security warning line is included only when loweredSecurity is true; the count is
        // inserted exactly as given.
        return "자동 복구를 했지만 연결 문제가 해결되지 않았습니다.\n\n" +
               "이번 복구에서 바꾼 설정 " + changedCount + "개를 원래대로 되돌릴까요?\n\n" +
               (loweredSecurity ? "※ 이번에 바꾼 설정에는 보안을 낮추는 것(게스트 허용/서명 요구 해제 등)이 있어, 효과가 없었다면 되돌리는 것을 권장합니다.\n" : "") +
               "※ 되돌려도 [업데이트 후 공유 복구]를 다시 실행해 같은 설정을 다시 적용할 수 있습니다.\n" +
               "※ 사용자가 그 뒤에 직접 바꾼 값은 덮어쓰지 않습니다.";
    }

    /// <summary>이번 복구로 바뀐 설정이 보안을 낮추는 항목을 포함하는지.</summary>
    public static bool LowersSecurity(System.Collections.Generic.IEnumerable<string> appliedIds)
    {
        // Matching is exact and case-sensitive on the whole id, and null ids become empty, so
        // "Guest" or "guest2" would not count.
        var loweringKeys = new System.Collections.Generic.HashSet<string> { "guest", "sign", "limitblank", "smb1", "sidkir" };
        foreach (string id in appliedIds)
            if (loweringKeys.Contains(id ?? "")) return true;
        return false;
    }

    /// <summary>
    /// 설정 변경 뒤 서비스 재시작으로 충분했는지, 재부팅이 필요한지 고른다.
    /// </summary>
    public static string AfterSettingsChanged(bool changed, bool restartAttempted, bool restartOk, bool stillRequiredAfter)
    {
        // Returns one of "none", "restarted" or "reboot", and RepairVerdict compares against the
        // "reboot" literal, so the two must stay in step. A skipped, failed or insufficient
        // restart falls through to "reboot".
        if (!changed) return "none";
        if (restartAttempted && restartOk && !stillRequiredAfter) return "restarted";
        return "reboot";
    }

    /// <summary>
    /// 작업을 실행한 뒤 연결 상태를 보고 다음 행동을 고른다.
    /// </summary>
    public static string RepairVerdict(bool connected, string plan)
    {
        // A live connection takes priority over the plan, so a "reboot" plan still yields
        // "success" once connected.
        if (connected) return "success"; // 적용 후 바로 연결됨 → 성공 안내
        if (plan == "reboot") return "reboot"; // 재부팅을 권장함 → 재부팅 을 안내
        return "failed"; // 해결되지 않음 → 실패 안내
    }

    /// <summary>서비스를 멈추기 직전에 알려진 것 외의 종속 서비스가 살아 있지 않은지 확인한다.</summary>
    public static bool SafeToRestart(System.Collections.Generic.IEnumerable<string> runningDependents)
    {
        // Names are lowercased before lookup. An empty list returns true, and a single unknown
        // running dependent makes the result false.
        var known = new System.Collections.Generic.HashSet<string>
        { "browser", "netlogon", "lmhosts", "ssdpsrv", "upnphost", "fdrespub", "fdphost" };
        foreach (string name in runningDependents)
            if (!known.Contains((name ?? "").ToLowerInvariant())) return false;
        return true;
    }
}
/// <summary>
/// '검사 결과 보고서 저장'이 쓰는 텍스트를 만드는 순수 로직.
/// 짐작을 숨기지 않고 측정값 그대로 적는다.
/// </summary>
static class CompatReport
{
    /// <summary>
    /// Nullable fields separate a value that was not read from a real value. Report branches test
    /// HasValue or null before relying on them.
    /// </summary>
    public class Input
    {
        public string WindowsName = "";
        public string Edition = "";
        public string EditionId = "";
        public int Build;
        public List<string> AdapterLines = new List<string>();
        public int? SrvSignService;
        public int? SignPolicy, SignService, GuestPolicy, GuestService;
        public List<string> ServiceLines = new List<string>();
        public string TargetHost = "";
        public SmbProbe.Result Probe;       // null 이면 아직 보내지 않은 상태
        public int Events6167 = -1;         // 최근 SID 중복 의심(LsaSrv 6167) 건수. -1 이면 조회 실패/미확인
        public List<string> HostLines = new List<string>(); // 입력한 PC 들의 연결 점검 결과(행마다 한 줄)
        public bool? NetworkPrivate;
        public bool? FirewallSharingOn;
        public bool RebootPending;
        public string MachineSid;               // 컴퓨터 SID("S-1-5-21-a-b-c"). null/"" 이면 읽지 못함
        public DateTime? Last6167;              // 최근 6167 신호의 시각(없으면 null)
        public bool? KirApplied;                // 이 도구가 적용한 SID 중복 검사 임시 해제가 켜져 있는지(적용 없으면 null)
        public List<string> SecurityProducts;   // 설치된 보안 프로그램. null 이면 조회 실패
        public List<string> BlockRuleLines;     // SMB 아웃바운드를 막는 방화벽 규칙 설명줄. null 이면 조회 실패, 비어 있으면 없음
        public bool BlockRulesRead = false;     // 방화벽 규칙을 실제로 읽었는지(조회 실패와 규칙 없음을 구분)
    }

    /// <summary>
    /// Sections are written in a fixed order. In section 4, the shared counter cnt numbers causes
    /// consecutively whatever subset applies.
    /// </summary>
    public static string Build(Input i)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("[ShareMedic 호환성 점검 보고서]");
        // 빌드/에디션은 서명/게스트 판단의 근거이므로 맨 앞에 둔다.
        sb.AppendLine("Windows: " + i.WindowsName + " " + i.Edition + " (빌드 " + i.Build + ")" +
            (i.Build >= ClientPolicy.Build24H2
                ? (EditionPolicy.Classify(i.EditionId) == "home"
                    ? "   ※ 24H2 이후이지만 Home 에디션은 SMB 서명이 기본 필수가 아닙니다"
                    : "   ※ 24H2 이후: Pro/Enterprise/Education 은 SMB 서명이 보내는/받는 연결 모두 기본 필수, 게스트 접속이 기본 차단")
                : ""));
        sb.AppendLine();
        sb.AppendLine("[1. 네트워크 어댑터와 검색 범위]");
        if (i.AdapterLines.Count == 0) sb.AppendLine("  (어댑터 정보를 읽지 못했습니다)");
        else foreach (string l in i.AdapterLines) sb.AppendLine("  " + l);
        sb.AppendLine();
        sb.AppendLine("[2. 이 PC 의 SMB 클라이언트 실제 동작]");
        // 측정값으로 판단한다 — 에디션/빌드/정책/서비스 설정을 함께 읽고, 읽히지 않은 값은 모른다고 적는다
        bool needReq = EditionPolicy.ClientSigningRequired(i.Build, i.EditionId, i.SignPolicy, i.SignService);
        // Server signing is judged with no policy value, only the service setting.
        bool srvReq = EditionPolicy.ServerSigningRequired(i.Build, i.EditionId, null, i.SrvSignService);
        sb.AppendLine("  " + EditionPolicy.DescribeClient(i.Build, i.EditionId, i.SignPolicy, i.SignService));
        sb.AppendLine("  " + EditionPolicy.DescribeServer(i.Build, i.EditionId, null, i.SrvSignService) +
            (srvReq && i.Build >= ClientPolicy.Build24H2 ? "   ※ 이 PC 가 공유를 제공할 때 비밀번호 없는(게스트) 접속이 거절되는 원인이 됩니다" : ""));
        // The raw guest policy and service values are printed beside the verdict, with a 'none'
        // label for missing ones.
        sb.AppendLine("  " + EditionPolicy.DescribeGuest(i.Build, i.EditionId, i.GuestPolicy, i.GuestService) +
            "   [정책 " + (i.GuestPolicy.HasValue ? i.GuestPolicy.ToString() : "없음") + " / 서비스 " + (i.GuestService.HasValue ? i.GuestService.ToString() : "없음") + "]");
        foreach (string l in i.ServiceLines) sb.AppendLine("  " + l);
        if (i.RebootPending)
            sb.AppendLine("  ⚠ 설정을 바꾼 뒤 재부팅하지 않았습니다. 재부팅 전에는 바뀐 설정이 적용되지 않았을 수 있습니다.");
        sb.AppendLine();
        // The branches below stop at the first state that applies: no host, no probe, not reached,
        // not responded, then the full result.
        sb.AppendLine("[3. 상대 PC " + (i.TargetHost.Length > 0 ? i.TargetHost : "(입력 안 함)") + "]");
        if (i.TargetHost.Length == 0)
            sb.AppendLine("  상대 PC 의 IP 를 입력하면 SMB 협상 결과(방언/서명)를 확인합니다.");
        else if (i.Probe == null)
            sb.AppendLine("  확인하지 못했습니다.");
        else if (!i.Probe.Reached)
            sb.AppendLine("  연결 실패: " + i.Probe.Error);
        else if (!i.Probe.Responded)
            sb.AppendLine("  포트 445 는 열려 있으나 SMB 협상에 응답하지 않습니다: " + i.Probe.Error);
        else
        {
            sb.AppendLine("  SMB 방언 " + i.Probe.Dialect + " · 서명 " +
                (i.Probe.SigningRequired ? "필수" : (i.Probe.SigningEnabled ? "지원" : "미지원")) +
                (i.Probe.Encryption ? " · 암호화 지원" : ""));
            // 이 PC 의 측정된 서명 설정으로 검토한다
            string verdict = SmbProbe.SigningVerdict(needReq, i.Probe);
            if (verdict.Length > 0) sb.AppendLine("  " + verdict);
        }
        sb.AppendLine();
        if (i.HostLines.Count > 0)
        {
            sb.AppendLine("[3-2. 입력한 PC 들의 연결 점검 - 검색이 안 되는 PC 를 직접 확인]");
            foreach (string l in i.HostLines) sb.AppendLine("  " + l);
            sb.AppendLine();
        }
        // 3-3/3-4는 6167과 방화벽 규칙을 읽지 못해도 "원인 없음"으로 적지 않는다(읽지 못했음을 그대로 쓴다)
        sb.AppendLine("[3-3. 컴퓨터 SID 와 인증 차단 증거 (Windows 11 24H2/25H2 보안 업데이트)]");
        // A failed event lookup (-1) is passed to SidLogic as 0 and marked by the extra line
        // below, so an unreadable log is not presented as zero events.
        foreach (string l in SidLogic.Report(i.MachineSid, i.Events6167 < 0 ? 0 : i.Events6167, i.Last6167, i.KirApplied, i.Build))
            sb.AppendLine("  " + l);
        if (i.Events6167 < 0) sb.AppendLine("  (이벤트 로그를 읽지 못했습니다)");
        sb.AppendLine();
        sb.AppendLine("[3-4. 보안 프로그램과 SMB 차단 규칙 (재설치한 깨끗한 Windows 와의 차이)]");
        if (i.SecurityProducts == null)
            sb.AppendLine("  보안 프로그램 목록을 읽지 못했습니다.");
        else if (i.SecurityProducts.Count == 0)
            sb.AppendLine("  Windows 보안 센터에 등록된 보안 프로그램이 없습니다.");
        else foreach (string p in i.SecurityProducts)
        {
            // An empty hint means the product gets no extra line.
            string hint = FwBlock.SmbBlockerHint(p);
            sb.AppendLine("  · " + p + (hint.Length > 0 ? "\n      ※ " + hint : ""));
        }
        // BlockRulesRead is checked before the list, so a failed read and an empty result print
        // different lines.
        if (!i.BlockRulesRead)
            sb.AppendLine("  방화벽 규칙을 읽지 못했습니다.");
        else if (i.BlockRuleLines == null || i.BlockRuleLines.Count == 0)
            sb.AppendLine("  LAN 으로 나가는 SMB(445/139)를 막는 방화벽 규칙은 발견되지 않았습니다.");
        else
        {
            sb.AppendLine("  ▶ LAN 으로 나가는 SMB(445/139)를 막을 수 있는 방화벽 규칙 " + i.BlockRuleLines.Count + "개:");
            foreach (string r in i.BlockRuleLines) sb.AppendLine("     - " + r);
            sb.AppendLine("     이 규칙이 있으면 이 PC 에서 상대의 445 포트에 연결되지 않습니다. 깨끗이 재설치한 Windows 에는 없는 규칙입니다.");
        }
        sb.AppendLine();
        sb.AppendLine("[4. 가능성이 높은 원인 (측정값 기준)]");
        int cnt = 0;
        // SMB1 로만 답하는 장치(Windows 11 24H2 이상에서는 접속 불가)
        if (i.Probe != null && i.Probe.Responded && i.Probe.Smb1Only)
            sb.AppendLine("  " + (++cnt) + ") 상대 장치가 SMB1 만 지원합니다. Windows 11 24H2 이상에서는 접속할 수 없습니다. (상대 장치의 SMB 2/3 활성화나 업데이트 필요)");
        // This condition mirrors the mismatch branch of SigningVerdict, so the cause list and
        // section 3 agree.
        if (i.Probe != null && i.Probe.Responded && needReq && !i.Probe.SigningEnabled && !i.Probe.SigningRequired)
            sb.AppendLine("  " + (++cnt) + ") 이 PC 가 SMB 서명을 필수로 요구하는데 상대는 서명을 지원하지 않습니다. → [업데이트 후 공유 복구]로 서명 요구를 해제하고 재부팅하세요.");
        // A null Probe means no probe was made, so a host that was never entered cannot produce
        // this cause.
        if (i.Probe != null && !i.Probe.Reached)
            sb.AppendLine("  " + (++cnt) + ") 상대 PC 의 445 포트에 연결되지 않습니다. 상대 PC 가 꺼져 있거나, 방화벽(공용 네트워크)이 막고 있거나, 다른 네트워크에 있습니다.");
        // Comparing the nullable bools to false means an unknown (null) value never adds a cause.
        if (i.NetworkPrivate == false)
            sb.AppendLine("  " + (++cnt) + ") 이 PC 의 네트워크가 '공용'입니다. 네트워크 검색/공유가 꺼집니다. '개인'으로 바꾸세요.");
        if (i.FirewallSharingOn == false)
            sb.AppendLine("  " + (++cnt) + ") 이 PC 의 '파일 및 프린터 공유/네트워크 검색' 방화벽 규칙이 꺼져 있습니다.");
        if (i.RebootPending)
            sb.AppendLine("  " + (++cnt) + ") 설정을 바꾼 뒤 재부팅하지 않았습니다. 재부팅 후 다시 시험하세요.");
        // 컴퓨터 SID 중복 의심(LsaSrv 6167) — 같은 이미지로 설치된 PC 의 인증이 거부되는 원인
        if (i.Events6167 > 0 && i.Build >= ClientPolicy.Build24H2)
        {
            // A true KirApplied becomes 0, while false or null becomes null, before
            // SidLogic.KirApplied is asked. The cause is added only when that call returns false.
            var kirNow = i.KirApplied.HasValue && i.KirApplied.Value ? 0 : (int?)null; // 해제값(0)=켜짐
            if (!SidLogic.KirApplied(kirNow))
                sb.AppendLine("  " + (++cnt) + ") 이 PC 에서 컴퓨터 SID 중복으로 인증이 거부된 기록(LsaSrv 6167)이 있습니다. 같은 이미지로 설치된 PC 끼리 공유가 막힙니다. → [고급 설정]의 'SID 중복 검사 임시 해제'(임시) 또는 PC 마다 SID 를 고유하게(재설치/sysprep)");
        }
        // 방화벽 차단 규칙 — 상대와 무관하게 이 PC 에서 막히므로 원인으로 연결한다
        if (i.BlockRuleLines != null && i.BlockRuleLines.Count > 0)
            sb.AppendLine("  " + (++cnt) + ") LAN 으로 나가는 SMB(445/139)를 막는 방화벽 규칙이 있습니다 (위 3-4 참고). 이 규칙을 만든 보안 프로그램/정책을 확인하세요.");
        // SMB/공유를 막는 기능이 있는 보안 프로그램
        if (i.SecurityProducts != null &&
            i.SecurityProducts.Any(p => FwBlock.SmbBlockerHint(p).Length > 0))
        {
            // The products named here are the same ones that got a hint in section 3-4, because
            // both use a non-empty SmbBlockerHint.
            sb.AppendLine("  " + (++cnt) + ") SMB/공유를 막는 기능이 있는 보안 프로그램(" +
                string.Join(", ", i.SecurityProducts.Where(p => FwBlock.SmbBlockerHint(p).Length > 0).ToArray()) +
                ")이 설치되어 있습니다. 재설치한 깨끗한 Windows 에는 없던 차이이므로 해당 프로그램의 네트워크/공유 차단 설정을 확인하세요.");
        }
        // 설정값 없이 24H2 기본값으로만 판단했고 상대도 확인하지 못했으면 단정할 수 없음을 밝힌다
        if (needReq && i.Build >= ClientPolicy.Build24H2 && !i.SignPolicy.HasValue && !i.SignService.HasValue)
        {
            // This hedged cause appears only when the requirement came from the build default
            // alone and the peer gave no SMB answer.
            if (i.Probe == null || !i.Probe.Responded)
                sb.AppendLine("  " + (++cnt) + ") (상대 PC 를 확인하지 못해 단정할 수 없음) 이 PC(" + (EditionPolicy.Classify(i.EditionId) == "home" ? "에디션 확인 불가" : "Pro/Enterprise/Education") + ")는 24H2 이상의 기본값으로 접속할 때 SMB 서명을 필수 요구합니다. 서명을 못 하는 구형 PC/NAS 및 비밀번호 없는(게스트) 접속과는 이것 때문에 접속이 안 될 수 있습니다. [문제 해결]의 '클라이언트 서명 요구 해제'와 '게스트 로그온 허용'(보안 낮춤)으로 이 PC 에서만 풀 수 있습니다.");
        }
        // 서버(이 PC 가 공유를 제공할 때) 서명 필수: 서비스 설정값이 없을 때만 기본값으로 판단한다
        if (!i.SrvSignService.HasValue)
        {
            // Build is checked alongside the call, so this default-based server cause appears only
            // on build 26100 and later.
            if (EditionPolicy.ServerSigningRequired(i.Build, i.EditionId, null, i.SrvSignService) && i.Build >= ClientPolicy.Build24H2)
                sb.AppendLine("  " + (++cnt) + ") 이 PC 가 공유를 제공할 때, 받는 연결의 SMB 서명이 기본 필수입니다(24H2 이상 Pro/Enterprise/Education). 서명을 할 수 없는 비밀번호 없는(게스트) 접속과 구형 PC/NAS 는 이 PC 의 공유에 접속하지 못합니다. [문제 해결]의 '서버측 SMB 서명 요구 해제'(보안 낮춤)로 이 PC 한 대만 바꾸면 접속하는 PC 는 건드리지 않아도 됩니다.");
        }
        if (cnt == 0) sb.AppendLine("  측정값에서 뚜렷한 원인이 발견되지 않았습니다. 연결하기 로그(오류 코드)와 이 보고서를 함께 보내 주세요.");
        // TrimEnd drops the trailing blank line and newline left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }
}

/*
 * Sends one help request to the sharing PC and returns its reply text, or null with an error
 * message and a failure kind. SendEx connects within a time limit and reads a 16-byte nonce that
 * the server sends first. It then writes the length-prefixed request followed by a MAC over the
 * code, nonce and request. It reads a length-prefixed reply and its 32-byte MAC, checks that MAC
 * with the same code and nonce, and only then parses the reply. KindOf turns failures into the
 * kind names that PeerText.ConnectFailAdvice switches on.
 */
using System;
using System.IO;
using System.Net.Sockets;

/// <summary>
/// 상대 PC 의 PeerHost 에 요청을 보내는 클라이언트.
///  · 연결 코드를 그대로 보내지 않고 MAC 으로 증명한다.
///  · 성공은 "상대가 설정을 바꿨다"가 아니라 "상대가 요청을 받았다" 뿐이다.
///  · 실패를 모두 '거절됨'으로 뭉뚱그리지 않고 종류(KindOf)를 함께 돌려준다.
/// </summary>
static class PeerClient {
    /// <summary>
    /// Returns exactly what SendEx returns but discards the failure kind, so callers that need
    /// advice text must call SendEx.
    /// </summary>
    public static string Send(string host, int port, string code, PeerRequest r,
                              int timeoutMs, out string error) {
        string kind;
        return SendEx(host, port, code, r, timeoutMs, out error, out kind);
    }

    /// <summary>연결/응답 실패의 종류를 안내(ConnectFailAdvice)가 고르는 이름으로 바꾼다.</summary>
    public static string KindOf(bool timedOut, Exception ex) {
        // timedOut is checked before ex, and a null ex falls through both type tests to "other".
        if (timedOut) return "timeout";
        var se = ex as SocketException;
        if (se != null) {
            if (se.SocketErrorCode == SocketError.ConnectionRefused) return "refused";
            if (se.SocketErrorCode == SocketError.TimedOut) return "timeout";
            // These three socket codes share "unreachable", which ConnectFailAdvice handles the
            // same way as "timeout".
            if (se.SocketErrorCode == SocketError.HostUnreachable ||
                se.SocketErrorCode == SocketError.NetworkUnreachable ||
                se.SocketErrorCode == SocketError.HostDown) return "unreachable";
            // Any other socket code gives "other", for which ConnectFailAdvice returns null.
            return "other";
        }
        if (ex is IOException) return "closed";           // 코드 불일치·잠김·한도 초과
        return "other";
    }

    public static string SendEx(string host, int port, string code, PeerRequest r,
                                int timeoutMs, out string error, out string kind) {
        kind = string.Empty;
        error = string.Empty;
        TcpClient c = null;
        try {
            c = new TcpClient();
            // TcpClient has no connect timeout, so the wait handle bounds the attempt. On timeout
            // the pending connect is abandoned and the finally block closes the client.
            var ar = c.BeginConnect(host, port, null, null);
            if (!ar.AsyncWaitHandle.WaitOne(timeoutMs)) {
                kind = "timeout";
                error = "상대 PC 에 연결하지 못했습니다(시간 초과). " +
                        "같은 네트워크인지, 상대 PC 에서 '다른 PC 의 요청 받기'가 켜져 있는지 확인하세요.";
                return null;
            }
            // EndConnect rethrows a failed connect as a SocketException, which is caught below.
            c.EndConnect(ar);
            // From here on, a silent peer makes stream reads throw IOException, which ends in the
            // IOException branch with kind "closed".
            c.ReceiveTimeout = timeoutMs;
            c.SendTimeout = timeoutMs;
            var s = c.GetStream();

            // Both the request MAC and the reply MAC include this nonce, binding them to this
            // connection.
            byte[] nonce = PeerProto.ReadExact(s, 16);
            byte[] req = PeerProto.BuildRequest(r);
            byte[] mac = PeerProto.Mac(code, nonce, req);

            // Packet layout is a 2-byte big-endian request length, then the request, then the MAC;
            // a 300-byte request gives pkt[0]=1 and pkt[1]=44.
            var pkt = new byte[2 + req.Length + mac.Length];
            pkt[0] = (byte)(req.Length >> 8);
            pkt[1] = (byte)req.Length;
            Buffer.BlockCopy(req, 0, pkt, 2, req.Length);
            Buffer.BlockCopy(mac, 0, pkt, 2 + req.Length, mac.Length);
            s.Write(pkt, 0, pkt.Length);

            byte[] lb = PeerProto.ReadExact(s, 2);
            // Big-endian decoding, for example bytes 0x01,0x00 give 256; only 1 to 1024 is
            // accepted.
            int len = (lb[0] << 8) | lb[1];
            if (len <= 0 || len > 1024) { kind = "badreply"; error = "상대의 응답 형식이 올바르지 않습니다."; return null; }
            byte[] reply = PeerProto.ReadExact(s, len);
            byte[] rmac = PeerProto.ReadExact(s, 32);
            // The reply MAC uses the same code and nonce, so a wrong code or another program
            // answering fails here.
            if (!PeerProto.Eq(rmac, PeerProto.Mac(code, nonce, reply))) {
                kind = "badreply";
                error = "상대의 응답을 확인할 수 없습니다. (연결 코드가 다르거나, 상대 PC 가 아닌 다른 " +
                        "프로그램의 응답입니다)";
                return null;
            }
            string msg = PeerProto.ParseReply(reply);
            if (msg == null) { kind = "badreply"; error = "상대의 응답 형식이 올바르지 않습니다."; return null; }
            kind = "ok";
            return msg;
        } catch (SocketException ex) {
            kind = KindOf(false, ex);
            error = "상대 PC 에 연결할 수 없습니다. 상대 PC 에서 '다른 PC 의 요청 받기'가 켜져 있는지" +
                    "(15분이 지나면 꺼집니다), 같은 네트워크인지, IP 주소가 맞는지 확인하세요.";
            return null;
        } catch (IOException ex) {
            kind = KindOf(false, ex);
            error = "상대가 요청을 받지 않았습니다. 연결 코드가 틀렸거나, 요청이 너무 잦거나" +
                    "(30초에 한 번), 상대 PC 가 잠겼습니다(틀린 코드 5번).";
            return null;
        } catch (Exception ex) {
            kind = KindOf(false, ex);
            error = "요청을 보내지 못했습니다: " + ex.Message;
            return null;
        } finally {
            // Close errors are swallowed so they cannot replace the result or message already
            // chosen.
            try { if (c != null) c.Close(); } catch { }
        }
    }
}

/*
 * The listener behind '다른 PC 의 요청 받기'. Start listens on the given TCP port on a background
 * thread and handles one connection at a time: a source the filter refuses is closed at once,
 * otherwise it gets a fresh 16-byte nonce and must send a request whose MAC matches the code.
 * A wrong MAC closes the connection without a reply and counts toward the lock; the fifth one
 * sets Locked and stops listening. A request within 30 seconds of the last one handed over is
 * answered "limit"; any other request goes to the callback, whose word ("ok" or "busy") is sent
 * back with its MAC. Listening also ends by itself 15 minutes after Start, and on Stop.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;

/// <summary>
/// 다른 PC 의 ShareMedic 이 보낸 요청을 받는 쪽.
///  · 코드를 5번 틀리면 스스로 잠그고 듣기를 멈춘다(Locked).
///  · 요청은 30초에 한 번만 넘기고, 그 사이의 요청에는 "limit" 으로 답한다.
///  · 요청을 받아도 아무것도 바꾸지 않고 콜백에 넘길 뿐이다.
/// </summary>
class PeerHost {
    const int MaxWrong = 5;
    const int LimitSec = 30;
    const int Minutes = 15;
    const int IoTimeoutMs = 5000;

    readonly string code;
    readonly int port;
    readonly Func<IPAddress, bool> allow;
    readonly Func<PeerRequest, string> onRequest;
    TcpListener listener;
    System.Threading.Timer limitTimer;
    volatile bool running;
    volatile bool locked;
    int wrong;
    DateTime lastRequest = DateTime.MinValue;

    public PeerHost(string code, int port, Func<IPAddress, bool> allow, Func<PeerRequest, string> onRequest) {
        this.code = code;
        this.port = port;
        this.allow = allow;
        this.onRequest = onRequest;
    }

    public bool Running { get { return running; } }
    public bool Locked { get { return locked; } }

    /// <summary>포트를 열지 못하면 SocketException 을 그대로 던진다(호출한 쪽이 규칙을 지운다).</summary>
    public void Start() {
        listener = new TcpListener(IPAddress.Any, port);
        listener.Start();
        running = true;
        limitTimer = new System.Threading.Timer(delegate { Stop(); }, null, Minutes * 60 * 1000, Timeout.Infinite);
        Thread t = new Thread(Loop);
        t.IsBackground = true;
        t.Start();
    }

    /// <summary>두 번 불러도 된다. 처리 중인 연결은 자신의 시간 제한 안에 끝난다.</summary>
    public void Stop() {
        running = false;
        try { if (limitTimer != null) limitTimer.Dispose(); } catch { }
        try { if (listener != null) listener.Stop(); } catch { }
    }

    void Loop() {
        while (running) {
            TcpClient c;
            // Stop closes the listener, which makes the blocked accept throw and ends the loop.
            try { c = listener.AcceptTcpClient(); }
            catch { break; }
            try { Handle(c); }
            catch { }
            finally { try { c.Close(); } catch { } }
        }
        running = false;
    }

    void Handle(TcpClient c) {
        IPAddress ip = ((IPEndPoint)c.Client.RemoteEndPoint).Address;
        if (!running || !allow(ip)) return;
        c.ReceiveTimeout = IoTimeoutMs;
        c.SendTimeout = IoTimeoutMs;
        var s = c.GetStream();

        byte[] nonce = new byte[16];
        using (RandomNumberGenerator g = RandomNumberGenerator.Create()) g.GetBytes(nonce);
        s.Write(nonce, 0, nonce.Length);

        byte[] lb = PeerProto.ReadExact(s, 2);
        int len = (lb[0] << 8) | lb[1];
        if (len <= 0 || len > 1024) return;
        byte[] req = PeerProto.ReadExact(s, len);
        byte[] mac = PeerProto.ReadExact(s, 32);
        if (!PeerProto.Eq(mac, PeerProto.Mac(code, nonce, req))) {
            // A wrong code gets no reply, so the sender cannot tell it from a closed listener.
            if (++wrong >= MaxWrong) { locked = true; Stop(); }
            return;
        }
        PeerRequest r = PeerProto.ParseRequest(req);
        if (r == null) return;
        r.FromIp = ip.ToString();

        string word;
        if (DateTime.Now - lastRequest < TimeSpan.FromSeconds(LimitSec)) word = "limit";
        else {
            lastRequest = DateTime.Now;
            word = onRequest(r);
        }
        byte[] reply = PeerProto.BuildReply(word);
        byte[] rmac = PeerProto.Mac(code, nonce, reply);
        var pkt = new byte[2 + reply.Length + rmac.Length];
        pkt[0] = (byte)(reply.Length >> 8);
        pkt[1] = (byte)reply.Length;
        Buffer.BlockCopy(reply, 0, pkt, 2, reply.Length);
        Buffer.BlockCopy(rmac, 0, pkt, 2 + reply.Length, rmac.Length);
        s.Write(pkt, 0, pkt.Length);
    }
}

/*
 * Judges from the registry linkage lists whether the client (LanmanWorkstation) or the server
 * (LanmanServer) service is bound to one network adapter, and keeps the evidence for the log.
 * Judge reads one service's Bind, Route and Export lists for the adapter id, Combine joins the
 * client and server verdicts, and ContradictionNote speaks up when the binding check disagrees
 * with what a real connection attempt just showed. The caller reads the registry.
 */
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// 어댑터 바인딩('Microsoft 네트워크용 클라이언트' / '파일 및 프린터 공유') 판정.
/// 바인딩을 끄면 그 어댑터의 ID({GUID})가 서비스의 Linkage 목록(Bind/Route/Export)에서 빠진다.
/// </summary>
internal static class BindLogic
{
    public class State
    {
        public bool? Bound;                     // true 켜짐, false 꺼짐, null 목록을 읽지 못함
        public string Evidence = string.Empty;  // 목록마다 어댑터 ID 가 있었는지
    }

    /// <summary>
    /// The adapter counts as bound when its id appears in any list that could be read, and as
    /// unbound when lists were read but none holds it. With no readable list, or no id, it is
    /// unknown.
    /// </summary>
    public static State Judge(string[] bind, string[] route, string[] export, string adapterId)
    {
        var s = new State();
        string id = (adapterId ?? string.Empty).Trim();
        var parts = new List<string>();
        bool anyRead = false, found = false;
        foreach (var kv in new[] { new KeyValuePair<string, string[]>("Bind", bind), new KeyValuePair<string, string[]>("Route", route), new KeyValuePair<string, string[]>("Export", export) })
        {
            if (kv.Value == null) { parts.Add(kv.Key + " 읽지 못함"); continue; }
            anyRead = true;
            bool has = id.Length > 0 && kv.Value.Any(x => x != null && x.IndexOf(id, StringComparison.OrdinalIgnoreCase) >= 0);
            if (has) found = true;
            parts.Add(kv.Key + " " + (has ? "있음" : "없음") + "(" + kv.Value.Length + "개 중)");
        }
        s.Bound = !anyRead || id.Length == 0 ? (bool?)null : found;
        s.Evidence = string.Join(", ", parts.ToArray());
        return s;
    }

    /// <summary>둘 중 하나라도 꺼졌으면 false, 모르는 쪽이 있으면 null, 둘 다 켜졌으면 true.</summary>
    public static bool? Combine(bool? client, bool? server)
    {
        if (client == false || server == false) return false;
        if (client == null || server == null) return null;
        return true;
    }

    /// <summary>
    /// 'bind' 점검 결과(bindOk)와 방금 접속 시험 결과(rc)가 어긋나면 그 안내, 어긋나지 않으면 null.
    /// </summary>
    public static string ContradictionNote(bool? bindOk, uint rc)
    {
        // 꺼짐으로 읽혔는데 로그온 단계까지 갔다 — 클라이언트 바인딩은 실제로 켜져 있다.
        if (bindOk == false && ReachedLogon(rc))
            return "※ 점검 목록의 '어댑터 바인딩'은 꺼짐으로 나오지만, 방금 접속 시험은 상대 PC 의 로그인 단계까지 갔습니다 (오류 " + NtText.RcLabel(unchecked((int)rc)) + "). "
                 + "바인딩 점검 값이 실제와 다른 것이니 이 항목은 이번 오류의 원인이 아닙니다. 바인딩을 고치지 말고 위 안내를 따르세요.";
        // 켜짐으로 읽혔는데 이 PC 의 네트워크 공급자가 경로를 받지 않았다(1203).
        if (bindOk == true && rc == 1203)
            return "※ 점검 목록의 '어댑터 바인딩'은 정상으로 나오지만, 이 PC 가 네트워크 경로를 처리하지 못했습니다 (오류 1203). "
                 + "점검 값이 실제와 다를 수 있습니다. 어댑터 속성(ncpa.cpl)에서 'Microsoft 네트워크용 클라이언트'가 체크되어 있는지 직접 확인하고, [고급 설정]의 '네트워크 공급자 순서'도 점검하세요.";
        return null;
    }

    // 로그온 단계의 응답(계정·권한·게스트 정책)이 왔으면 SMB 로 상대에 닿은 것이다.
    static bool ReachedLogon(uint rc)
    {
        return rc == 0 || rc == 5 || rc == 86 || rc == 1219 || rc == 1272 || rc == 1326 || rc == 1327 || rc == 1328 || rc == 1329
            || rc == 1330 || rc == 1331 || rc == 1385 || rc == 1909 || rc == 0xC05D0003;
    }
}

/*
 * Builds the request text that the connecting PC copies for whoever runs the sharing PC, after
 * that PC refused a connection without an account. Applicable says for which codes the text fits:
 * only the refusals that the sharing PC itself can fix (1326, 86, 5). Build fills in both PCs and
 * the error and the likely cause, then the steps from HostGuestGuide.
 */
using System.Text;

/// <summary>
/// '상대 PC 안내문 복사' — 공유폴더 접속 PC 가 공유폴더가 있는 PC 담당자에게 보내는 글.
/// </summary>
static class HostRequestMessage
{
    /// <summary>
    /// The same codes GuestProbe reads as a guest refusal. 1272 is this PC's own policy and is not
    /// included, so PeerText.WhoActs sends it to the client side.
    /// </summary>
    public static bool Applicable(int rc)
    {
        return GuestProbe.Interpret(rc) == GuestProbe.Refused;
    }

    /// <summary>
    /// host and share may be empty; an empty share gives the generic wording and an empty myIp
    /// leaves the address out.
    /// </summary>
    public static string Build(string myName, string myIp, string host, string share, int rc)
    {
        var sb = new StringBuilder();
        sb.AppendLine("[공유폴더 접속 요청]");
        sb.AppendLine("제 PC(" + myName + (string.IsNullOrEmpty(myIp) ? "" : ", " + myIp) + ")에서 " +
                      (string.IsNullOrEmpty(host) ? "공유폴더가 있는 PC" : host) + " 의 " +
                      (string.IsNullOrEmpty(share) ? "공유폴더" : "공유폴더 '" + share + "'") +
                      "에 계정 없이 접속하려 했는데 거절되었습니다 (오류 " + NtText.RcLabel(rc) + ").");
        sb.AppendLine("공유폴더가 있는 PC 가 계정이 없는 PC 에게 게스트(비밀번호 없는) 접속을 내주지 않아 거절된 것으로 보입니다. (제 PC 쪽 정책이 막았다면 오류 1272 가 나옵니다)");
        sb.AppendLine();
        sb.AppendLine("공유폴더가 있는 PC 에서 아래를 해 주세요.");
        sb.AppendLine("· " + HostGuestGuide.OneLine());
        sb.AppendLine();
        sb.AppendLine("ShareMedic 이 없으면 직접:");
        var steps = HostGuestGuide.Steps();
        for (int i = 0; i < steps.Count; i++) sb.AppendLine((i + 1) + ") " + steps[i]);
        sb.AppendLine();
        sb.Append("※ 접속하는 제 PC 는 바꾸지 않아도 됩니다. 설정한 뒤 알려 주시면 다시 접속해 보겠습니다.");
        return sb.ToString();
    }
}

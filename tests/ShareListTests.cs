// The share list job ([④ 내 공유 목록 / IP 보기]). It reads the shares through WMI (Win32_Share), which
// Mono does not implement: the job ends at its own fallback line and still shows this PC's IP.
using Xunit;

public class ShareListTests
{
    [Fact]
    public void ListSharesStopsAtWmiAndShowsThisPcsIp()
    {
        MainForm f = App.Form;
        App.Click(f, "④ 내 공유 목록 / IP 보기");
        App.WaitIdle(f);
        string log = App.Log(f);
        log = log.Substring(log.LastIndexOf("──── 이 PC의 공유 목록 ────"));
        Assert.Contains("  공유 목록 조회 실패: ", log);
        Assert.Contains("  이 PC의 IP: 10.213.7.1", log);
    }
}

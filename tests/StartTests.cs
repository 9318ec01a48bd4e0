// The window as the program starts it: the pages and the start-up diagnosis.
using System.Collections.Generic;
using System.Windows.Forms;
using Xunit;

public class StartTests
{
    [Fact]
    public void StartupDiagnosisFillsTheListsAndTheLog()
    {
        MainForm f = App.NewForm();
        var rows = (Dictionary<string, ListViewItem>)App.Get(f, "lvItems");
        string log = App.Log(f);
        Assert.Contains("프로그램 시작 - 현재 설정을 진단합니다.", log);
        Assert.Contains("진단 완료", log);
        foreach (string id in new[] { "provider", "limitblank", "hostscheck", "rpcpriv" })
            Assert.NotEqual("-", App.Ui(() => rows[id].SubItems[2].Text));
        Assert.StartsWith("순서: RDPNP,LanmanWorkstation", App.Ui(() => rows["provider"].SubItems[2].Text));
        // the linkage lists name the adapter's transports (\Device\Tcpip_<id>), as on Windows
        Assert.Equal("sm-this0: 클라이언트 O / 파일공유 O", App.Ui(() => rows["bind"].SubItems[2].Text));
        App.Ui(() => f.Close());
    }
}

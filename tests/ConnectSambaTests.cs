// Connecting to the other PC's password share \\10.213.7.2\docs the way the window tries one (TryAccess).
using Xunit;

public class ConnectSambaTests
{
    [Fact]
    public void PasswordShareOpensWithTheRightPasswordOnly()
    {
        MainForm f = App.Form;
        Assert.Equal(0, (int)App.Call(f, "TryAccess", "10.213.7.2", "docs", "shareuser", "share-pass-1", null));
        int rc = (int)App.Call(f, "TryAccess", "10.213.7.2", "docs", "shareuser", "wrong-pass", null);
        Assert.True(rc == 1326 || rc == 86, "code " + rc);
    }
}

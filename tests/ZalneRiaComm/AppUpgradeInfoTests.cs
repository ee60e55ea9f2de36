using Xunit;
using ZalneRiaComm.Entitys;

namespace Tests.ZalneRiaCommLib;

public class AppUpgradeInfoTests
{
    [Fact]
    public void NewVersion_ParsesText_BlankIsZero_MalformedThrows()
    {
        Assert.Equal(new Version(2, 1, 5), new AppUpgradeInfo { NewVersionStr = "2.1.5" }.NewVersion);
        Assert.Equal(new Version(0, 0, 0), new AppUpgradeInfo { NewVersionStr = " " }.NewVersion);
        Assert.True(new AppUpgradeInfo { NewVersionStr = "1.10" }.NewVersion > new AppUpgradeInfo { NewVersionStr = "1.9" }.NewVersion);
        Assert.ThrowsAny<Exception>(() => new AppUpgradeInfo { NewVersionStr = "v2" }.NewVersion);
    }
}

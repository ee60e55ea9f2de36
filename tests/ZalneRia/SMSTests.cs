using Newtonsoft.Json;
using Xunit;
using ZalneRia.Entitys;

namespace Tests.ZalneRia;

public class SMSTests
{
    [Fact]
    public void NewMessage_SerializesToJsonWithEmptyId()
    {
        var json = JsonConvert.SerializeObject(new SMS { Phone = "13800000000", Msg = "hi" });

        Assert.Contains("\"ID\":\"\"", json);
        Assert.Contains("\"Phone\":\"13800000000\"", json);
    }
}

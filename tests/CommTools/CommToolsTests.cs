using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using CommTools;
using Newtonsoft.Json.Linq;
using Xunit;
using ZalneRiaComm.Enums;

namespace Tests.CommToolsLib;

public class CommToolsTests
{
    private const string UsbKey = "0123456789ABCDEF";
    private const string Imei = "861234567890123";

    [Fact]
    public void ModulePayload_DecryptsWithKeyAndImei_WrongKeyFails()
    {
        var cipher = EncryptTools.AESEncrypt("{\"CS\":1,\"Phone\":\"10086\"}", UsbKey, Imei, 16);

        Assert.Equal("{\"CS\":1,\"Phone\":\"10086\"}", EncryptTools.AESDecrypt(cipher, UsbKey, Imei));
        Assert.NotEqual(cipher, EncryptTools.AESEncrypt("{\"CS\":1,\"Phone\":\"10086\"}", UsbKey, "861234567890124", 16));
        Assert.ThrowsAny<CryptographicException>(() => EncryptTools.AESDecrypt(cipher, "FEDCBA9876543210", Imei));
    }

    [Fact]
    public void Bytes_RoundTrip_WithEmptyOrNullIv()
    {
        var data = Encoding.UTF8.GetBytes("激活码 SendCode");
        var cipher = EncryptTools.AESEncrypt(data, UsbKey, "", 16, "AES/CBC/PKCS7Padding");

        Assert.Equal(0, cipher.Length % 16);
        Assert.Equal(data, EncryptTools.AESDecrypt(cipher, UsbKey, null, 16, "AES/CBC/PKCS7Padding"));
        Assert.Throws<NotSupportedException>(() => EncryptTools.AESEncrypt(data, UsbKey, "", 16, "DES/CBC/PKCS7Padding"));
    }

    [Fact]
    public void Digests_GiveKnownValues()
    {
        Assert.Equal("de7c9b85b8b78aa6bc8a7a36f70a90701c9db4d9",
            EncryptTools.GetHMACSHA1Code("The quick brown fox jumps over the lazy dog", "key"));
        Assert.Equal("900150983cd24fb0d6963f7d28e17f72", EncryptTools.GetMD5Code("abc"));
    }

    [Fact]
    public async Task JsonBatch_CompressesAndDecompresses()
    {
        var json = "[" + string.Join(",", Enumerable.Range(0, 50).Select(i => $"{{\"IMEI\":\"{Imei}\",\"Msg\":\"短信{i}\"}}")) + "]";

        var packed = await CompressClass.CompressAsync(json);

        Assert.True(packed.Length < json.Length);
        Assert.Equal(json, CompressClass.Decompress(packed));
        Assert.Equal(json, CompressClass.Decompress(CompressClass.Compress(json)));
    }

    [Fact]
    public void PackCmd_UnpackCmd_RoundTrip()
    {
        var frame = CCVDCommander.PackCmd(CmdDataType.DeviceManageCommand, new { Cmd = DeviceManageCmdType.Reboot, Data = "[\"1\"]" });

        var data = CCVDCommander.UnpackCmd(frame);

        Assert.Equal(CmdDataType.DeviceManageCommand, data.Cmd);
        var body = JObject.Parse(data.Data!.ToString()!);
        Assert.Equal(DeviceManageCmdType.Reboot, body["Cmd"]!.ToObject<DeviceManageCmdType>());
        Assert.Equal("OK", CCVDCommander.UnpackCmd(CCVDCommander.PackCmd(CmdDataType.SetIdentity, "OK")).Data!.ToString());
    }

    private static async Task<(HttpListener, int)> StartServer()
    {
        for (var attempt = 0; ; attempt++)
        {
            var port = Random.Shared.Next(20000, 60000);
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            try
            {
                listener.Start();
                return (listener, port);
            }
            catch (HttpListenerException) when (attempt < 20)
            {
                await Task.Delay(10);
            }
        }
    }

    private static async Task<byte[]> ReceiveFrame(WebSocket socket)
    {
        var buffer = new byte[65536];
        var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
        return buffer[..result.Count];
    }

    [Fact]
    public async Task SocketHelper_IdentifiesReceivesSendsAndReconnects()
    {
        var (listener, port) = await StartServer();
        using var _ = listener;
        var client = new SocketHelper { Identity = () => new { AuthKey = "K1" } };
        var received = new List<(CmdDataType, string?)>();
        var gotFrame = new SemaphoreSlim(0);

        for (var round = 1; round <= 2; round++)
        {
            var accept = Task.Run(async () => (await (await listener.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket);
            await client.ConnectServer("127.0.0.1", port, false);
            await client.ConnectServer("127.0.0.1", port, false);
            var server = await accept;
            client.SetCallback((cmd, data) =>
            {
                lock (received) received.Add((cmd, data?.ToString()));
                gotFrame.Release();
                return Task.CompletedTask;
            });

            var identity = CCVDCommander.UnpackCmd(await ReceiveFrame(server));
            Assert.Equal(CmdDataType.SetIdentity, identity.Cmd);
            Assert.Equal("K1", JObject.Parse(identity.Data!.ToString()!)["AuthKey"]!.ToString());

            await server.SendAsync(CCVDCommander.PackCmd(CmdDataType.SetIdentity, "OK"), WebSocketMessageType.Binary, true, CancellationToken.None);
            Assert.True(await gotFrame.WaitAsync(5000));
            Assert.Equal((CmdDataType.SetIdentity, "OK"), received.Last());

            await client.SendBinary(CCVDCommander.PackCmd(CmdDataType.MsgIn, "batch" + round));
            var sent = CCVDCommander.UnpackCmd(await ReceiveFrame(server));
            Assert.Equal((CmdDataType.MsgIn, "batch" + round), (sent.Cmd, sent.Data!.ToString()));

            await server.CloseAsync(WebSocketCloseStatus.NormalClosure, "drop", CancellationToken.None);
            for (var i = 0; i < 100 && client.IsConnected; i++) await Task.Delay(20);
            Assert.False(client.IsConnected);
        }
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.SendBinary([1]));
    }
}

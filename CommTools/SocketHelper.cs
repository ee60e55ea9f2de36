using System;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using ZalneRiaComm.Enums;

namespace CommTools
{
    /// <summary>
    /// 云端 WebSocket 客户端：连接后先发送本机身份（SetIdentity），后台接收各帧并交给回调
    /// </summary>
    public class SocketHelper
    {
        private readonly SemaphoreSlim connectLock = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
        private readonly TaskCompletionSource<Func<CmdDataType, object?, Task>> callbackSet = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private Func<CmdDataType, object?, Task>? callback;
        private ClientWebSocket? client;
        private CancellationTokenSource? receiveCts;

        /// <summary>
        /// 连接后发给服务器的身份数据
        /// </summary>
        public Func<object?>? Identity { get; set; }

        public bool IsConnected => client?.State == WebSocketState.Open;

        /// <summary>
        /// 未连接时连接服务器并发送身份，已连接时直接返回
        /// </summary>
        public async Task ConnectServer(string host, int port, bool useTls)
        {
            await connectLock.WaitAsync();
            try
            {
                if (IsConnected)
                {
                    return;
                }
                CloseClient();
                var socket = new ClientWebSocket();
                try
                {
                    await socket.ConnectAsync(new Uri($"{(useTls ? "wss" : "ws")}://{host}:{port}/"), CancellationToken.None);
                }
                catch
                {
                    socket.Dispose();
                    throw;
                }
                client = socket;
                receiveCts = new CancellationTokenSource();
                _ = ReceiveLoop(socket, receiveCts.Token);
                await SendBinary(CCVDCommander.PackCmd(CmdDataType.SetIdentity, Identity?.Invoke()));
            }
            finally
            {
                connectLock.Release();
            }
        }

        /// <summary>
        /// 设置（或替换）收到命令时的回调；设置之前收到的帧在设置后依次交出
        /// </summary>
        public void SetCallback(Func<CmdDataType, object?, Task> callback)
        {
            this.callback = callback;
            callbackSet.TrySetResult(callback);
        }

        public async Task SendBinary(byte[] data)
        {
            await sendLock.WaitAsync();
            try
            {
                var socket = client;
                if (socket == null || socket.State != WebSocketState.Open)
                {
                    throw new InvalidOperationException("WebSocket未连接");
                }
                await socket.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Binary, true, CancellationToken.None);
            }
            finally
            {
                sendLock.Release();
            }
        }

        public void CloseClient()
        {
            receiveCts?.Cancel();
            client?.Abort();
            client?.Dispose();
            client = null;
        }

        private async Task ReceiveLoop(ClientWebSocket socket, CancellationToken token)
        {
            var buffer = new byte[8192];
            using var message = new MemoryStream();
            try
            {
                while (!token.IsCancellationRequested)
                {
                    var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                        break;
                    }
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage)
                    {
                        continue;
                    }
                    var frame = CCVDCommander.UnpackCmd(message.ToArray());
                    message.SetLength(0);
                    var handler = callback ?? await callbackSet.Task;
                    await handler(frame.Cmd, frame.Data);
                }
            }
            catch (Exception)
            {
                // 连接断开或帧处理失败：断开连接，由下次 ConnectServer 重新连接
                socket.Abort();
            }
        }
    }
}

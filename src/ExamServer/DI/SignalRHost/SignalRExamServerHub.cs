/*
 * SignalR hub through which exam clients register for file-check, QR-code login, file download,
 * music download and data upload messages. On connect it reads grant_type and clientid from the
 * query string and joins the connection to the group named by grant_type. For those five types it
 * also stores the client in the memory cache under both its client id and its connection id, then
 * sends the client a confirmation. On disconnect it removes those entries, keeping the client-id
 * entry when a newer connection has taken it over, and leaves the group. The two keys let a client
 * id be turned into its live connection and a connection be traced back to its client.
 */
using IXRARIX.ExamLibrary.Models;
using IXRARIX.ExamServer.Helper;
using IXRARIX.ExamServer.Models;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;

namespace IXRARIX.ExamServer.DI.SignalRHost
{


    /// <summary>
    /// Typed hub: calls through Clients go to the IClient methods, such as ReceiveConnection.
    /// </summary>
    public class SignalRExamServerHub : Hub<IClient>
    {
        private readonly ILogger<SignalRExamServerHub> _logger;
        private readonly IMemoryCache _memoryCache;

        public SignalRExamServerHub(ILogger<SignalRExamServerHub> logger, IMemoryCache memoryCache)
        {
            _logger = logger;
            _memoryCache = memoryCache;
        }

        /// <summary>
        /// Client-callable method that only writes the message content to the log.
        /// </summary>
        public void ReceiveMessage(string clientId, string grant_type, string contentmsg)
        {
            _logger.LogInformation("收到客户端的消息" + contentmsg);
        }




        public override async Task OnConnectedAsync()
        {
            //获取当前服务器信息
            var device = _memoryCache.Get<ServerDevice>(Constant._KeyServerDevice);
            // 从连接上下文中获取连接 ID
            var connid = Context.ConnectionId;

            var httpContext  = Context.GetHttpContext();
            if (httpContext != null)
            {
                httpContext.Request.Query.TryGetValue("grant_type", out var grant_type);
                httpContext.Request.Query.TryGetValue("clientid", out var clientid);
                // The connection joins the grant_type group before the check below, so a
                // connection with an unrecognised grant_type or no clientid is still grouped but
                // never cached.
                await Groups.AddToGroupAsync(connid, grant_type.ToString());
                // Both grant_type and clientid must be present for the connection to be
                // registered.
                if (!clientid.Equals(StringValues.Empty) && !grant_type.Equals(StringValues.Empty))
                {
                    SignalRClient client = new SignalRClient()
                    {
                        connid = connid,
                        grant_type = grant_type,
                        clientid = clientid,
                        serverid = device.deviceId
                    };
                    //在缓存中保存客户端的连接id
                    if (grant_type.Equals(Constant._Message_grant_type_check_file))
                    {
                        // Entries are set without expiry options, so they stay until
                        // OnDisconnectedAsync removes them or the cache evicts them.
                        _memoryCache.Set($"{Constant._KeySignalRExamClientClients}:{clientid}", client);
                        _memoryCache.Set(Constant._KeySignalRExamClientConnects + ":" + connid, client);
                        await SendConnection(connid,
                            new ConnectionMessageBody()
                            {
                                connid = connid,
                                clientid=clientid,
                                grant_type=grant_type,
                                content="连接成功",
                                type=Constant._Message_type_message,
                                status=Constant._Message_status_success,
                                time= DateTimeOffset.Now.ToUnixTimeMilliseconds()
                            });
                    }
                    else if (grant_type.Equals(Constant._Message_grant_type_ixrarix_qrcode_login))
                    {
                        _memoryCache.Set($"{Constant._KeySignalRExamClientClients}:{clientid}", client);
                        _memoryCache.Set(Constant._KeySignalRExamClientConnects + ":" + connid, client);
                        // The QR-code login type also maps device:{clientid} to the client id.
                        _memoryCache.Set("device:" + clientid, client.clientid);//随机码对应的客户端ID，云端扫码登录消息据此转发
                        await SendConnection(connid, new ConnectionMessageBody()
                        {
                            connid = connid,
                            clientid = clientid,
                            grant_type = grant_type,
                            content = "连接成功",
                            type = Constant._Message_type_message,
                            status = Constant._Message_status_success,
                            time = DateTimeOffset.Now.ToUnixTimeMilliseconds()
                        });
                    }
                    else if (grant_type.Equals(Constant._Message_grant_type_download_file))
                    {
                        _memoryCache.Set($"{Constant._KeySignalRExamClientClients}:{clientid}", client);
                        _memoryCache.Set(Constant._KeySignalRExamClientConnects + ":" + connid, client);
                        await SendConnection(connid, new ConnectionMessageBody()
                        {
                            connid = connid,
                            clientid = clientid,
                            grant_type = grant_type,
                            content = "连接成功",
                            type = Constant._Message_type_message,
                            status = Constant._Message_status_success,
                            time = DateTimeOffset.Now.ToUnixTimeMilliseconds()
                        });
                    }
                    else if (grant_type.Equals(Constant._Message_grant_type_download_music))
                    {
                        _memoryCache.Set($"{Constant._KeySignalRExamClientClients}:{clientid}", client);
                        _memoryCache.Set(Constant._KeySignalRExamClientConnects + ":" + connid, client);
                        await SendConnection(connid, new ConnectionMessageBody()
                        {
                            connid = connid,
                            clientid = clientid,
                            grant_type = grant_type,
                            content = "连接成功",
                            type = Constant._Message_type_message,
                            status = Constant._Message_status_success,
                            time = DateTimeOffset.Now.ToUnixTimeMilliseconds()
                        });
                    }
                    else if (grant_type.Equals(Constant._Message_grant_type_upload_data))
                    {
                        _memoryCache.Set($"{Constant._KeySignalRExamClientClients}:{clientid}", client);
                        _memoryCache.Set(Constant._KeySignalRExamClientConnects + ":" + connid, client);
                        await SendConnection(connid, new ConnectionMessageBody()
                        {
                            connid = connid,
                            clientid = clientid,
                            grant_type = grant_type,
                            content = "连接成功",
                            type = Constant._Message_type_message,
                            status = Constant._Message_status_success,
                            time = DateTimeOffset.Now.ToUnixTimeMilliseconds()
                        });
                    }
                }
            }      
        }


        /// <summary>
        /// 点对点的消息发送
        /// </summary>
        /// <param name="connectionId"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        public async Task SendConnection(string connectionId, ConnectionMessageBody msg)
        {
            // Sends to this one connection only, through the typed ReceiveConnection call.
            await Clients.Client(connectionId).ReceiveConnection(msg);
        }


        public override async Task OnDisconnectedAsync(Exception exception)
        {
            string connId= Context.ConnectionId;
            // Only connections registered on connect have an entry here, so unregistered ones skip
            // all cleanup, including leaving the group.
            var client = _memoryCache.Get<SignalRClient>(Constant._KeySignalRExamClientConnects + ":" + connId);
            if (client != null) {
                _memoryCache.Remove(Constant._KeySignalRExamClientConnects + ":" + connId);
                // A client that has connected again since keeps its entry.
                if (_memoryCache.Get<SignalRClient>(Constant._KeySignalRExamClientClients + ":" + client.clientid)?.connid == connId)
                {
                    _memoryCache.Remove(Constant._KeySignalRExamClientClients + ":" + client.clientid);
                }
                // The stored grant_type names the group the connection joined on connect.
                await Groups.RemoveFromGroupAsync(connId, client.grant_type);
            }     
        }
    }
}

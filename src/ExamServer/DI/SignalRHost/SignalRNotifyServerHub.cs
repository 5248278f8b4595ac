/*
 * SignalR hub for teachers who receive exam result notifications. A connection whose query holds
 * the exam-notify grant type and a clientid is cached under both its client id and its connection
 * id. Its client id is also added to teacherClients on the connection service, and the connection
 * gets a confirmation. On disconnect the connection entry is removed, while the client-id entry
 * and the teacherClients membership go only if they still belong to this connection.
 * SignalRNotifyServerHubExtension.SendMessage reads the same cache keys to reach a teacher.
 */
using IXRARIX.ExamLibrary.Models;
using IXRARIX.ExamServer.Helper;
using IXRARIX.ExamServer.Models;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using System.Text.Json;

namespace IXRARIX.ExamServer.DI.SignalRHost
{


    public class SignalRNotifyServerHub : Hub<IClient>
    {
        private readonly ILogger<SignalRNotifyServerHub> _logger;
        private readonly IMemoryCache _memoryCache;
        /// <summary>
        /// Its teacherClients collection is added to on connect and removed from on disconnect.
        /// </summary>
        private readonly CenterServiceConnectionService _connectionService;

        public SignalRNotifyServerHub(ILogger<SignalRNotifyServerHub> logger, IMemoryCache memoryCache, CenterServiceConnectionService connectionService)
        {
            _logger = logger;
            _memoryCache = memoryCache;
            _connectionService = connectionService;
        }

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

            var httpContext = Context.GetHttpContext();
            if (httpContext != null)
            {
                httpContext.Request.Query.TryGetValue("grant_type", out var grant_type);
                httpContext.Request.Query.TryGetValue("clientid", out var clientid);
                // Joins the grant_type group before the check, so connections that are not
                // registered below are still grouped.
                await Groups.AddToGroupAsync(connid, grant_type.ToString());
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
                    if (grant_type.Equals(Constant._Message_grant_type_exam_notify))
                    {
                        _memoryCache.Set($"{Constant._KeySignalRNotifyClientClients}:{clientid}", client);
                        _memoryCache.Set(Constant._KeySignalRNotifyClientConnects + ":" + connid, client);
                        // Added after both cache entries are set, so a listed teacher can already
                        // be looked up by client id.
                        _connectionService.teacherClients.Add(client.clientid);//推送结果通知的教师
                        await SendConnection(connid,
                            new ConnectionMessageBody()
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
            // Delivers the confirmation to this single connection only.
            await Clients.Client(connectionId).ReceiveConnection(msg);
        }


        public override async Task OnDisconnectedAsync(Exception exception)
        {
            string connId = Context.ConnectionId;
            var client = _memoryCache.Get<SignalRClient>(Constant._KeySignalRNotifyClientConnects + ":" + connId);
            if (client != null)
            {
                _memoryCache.Remove(Constant._KeySignalRNotifyClientConnects + ":" + connId);
                // A client that has connected again since keeps its entries.
                if (_memoryCache.Get<SignalRClient>(Constant._KeySignalRNotifyClientClients + ":" + client.clientid)?.connid == connId)
                {
                    _memoryCache.Remove(Constant._KeySignalRNotifyClientClients + ":" + client.clientid);
                    // Removed only together with the client-id entry, so a teacher who reconnected
                    // under the same client id stays listed.
                    _connectionService.teacherClients.Remove(client.clientid);
                }
                await Groups.RemoveFromGroupAsync(connId, client.grant_type);
            }
        }
    }
}

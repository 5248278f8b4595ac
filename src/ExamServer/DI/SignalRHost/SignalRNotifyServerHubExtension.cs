/*
 * Sends a notify message to one teacher's connection, looked up by client id, and can log the
 * outcome. It finds the connection through the cache entries that SignalRNotifyServerHub writes,
 * builds a NotifyMessageBody and sends it as ReceiveMessage. The outcome is recorded as status 200
 * when sent, 500 when sending throws, 400 when the client is not connected, or 0 when the grant
 * type is not exam notify. Exceptions are caught inside and never reach the caller.
 */
using IXRARIX.ExamLibrary.Models;
using IXRARIX.ExamServer.Helper;
using IXRARIX.ExamServer.Models;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace IXRARIX.ExamServer.DI.SignalRHost
{
    public  static class SignalRNotifyServerHubExtension
    {
        /// <summary>
        /// 发送前端的消息
        /// </summary>
        /// <param name="hubContext"></param>
        /// <param name="_memoryCache"></param>
        /// <param name="logger"></param>
        /// <param name="clientId"></param>
        /// <param name="grant_type"></param>
        /// <param name="content"></param>
        /// <param name="isLog"></param>
        /// <returns></returns>
        public static async Task SendMessage(this IHubContext<SignalRNotifyServerHub> hubContext, IMemoryCache _memoryCache, ILogger logger, string clientId, string grant_type, MessageContent content, bool isLog = false)
        {
            try
            {
                //拿到该用户Id的链接的id
                var signalRClient = _memoryCache.Get<SignalRClient>(Constant._KeySignalRNotifyClientClients + ":" + clientId);
                //判断用户是否在线
                if (signalRClient != null)
                {
                    //拿到通知对象的连接的id
                    signalRClient = _memoryCache.Get<SignalRClient>(Constant._KeySignalRNotifyClientConnects + ":" + signalRClient.connid);
                }
                int status = 0;
                String? msg = "";
                // Built even when the client is offline, with connid then null, so the log still
                // shows what would have been sent.
                NotifyMessageBody messageBody = new NotifyMessageBody()
                {
                    content = content.content,
                    status = content.status,
                    clientid = clientId,
                    connid = signalRClient?.connid,
                    grant_type = grant_type,
                    time = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                    type = Constant._Message_type_message,
                    contents = content.contents
                };

                if (signalRClient != null)
                {
                    try
                    {
                        if (grant_type.Equals(Constant._Message_grant_type_exam_notify))
                        {
                            // Sent by method name through the untyped hub context rather than
                            // through the IClient interface.
                            await hubContext.Clients.Client(signalRClient.connid).SendAsync("ReceiveMessage", messageBody);
                            status = 200;
                            msg = "发送成功";
                        };
                    }
                    catch (Exception e)
                    {
                        status = 500;
                        // The exception text and stack trace go into msg, which is logged only
                        // when isLog is set.
                        msg = e.Message + "," + e.StackTrace;
                    }
                }
                else
                {
                    status = 400;
                    msg = "未连接客户端";
                }
                // When isLog is true, status, msg and the full message body go to the LogData
                // extension together with content.dataId.
                if (isLog)
                {
                    //存储消息
                    // 使用特定的消息模板记录日志
                    logger.LogData(new { status, msg, messageBody }, content.dataId);
                }

            }
            catch (Exception e)
            {
                // Any other error is logged here and swallowed, so callers never see an exception.
                logger.LogError(e.Message, e.StackTrace); ;
            }

        }

    }
}

/*
 * Sends a status or progress message to one exam client over SignalR and can log the outcome under
 * the message's dataId. The client's live connection comes from the memory cache in two steps: the
 * client id maps to a cached client record, and that record's connid keys a second cached
 * connection record. Both entries must exist for anything to be sent. Failures become a result
 * code in the log instead of an exception, so callers never see this method throw.
 */
using IXRARIX.ExamServer.Helper;
using IXRARIX.ExamServer.Models;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Caching.Memory;

namespace IXRARIX.ExamServer.DI.SignalRHost
{
    public static class SignalRExamServerHubExtension
    {
        public static async Task SendMessage(this IHubContext<SignalRExamServerHub> hubContext,
            IMemoryCache _memoryCache,
            ILogger logger,
            string clientId,
            string grant_type,
            MessageContent content,
            bool isLog = false)
        {
            try
            {
                // The first lookup maps clientId to the client record. The second replaces it with
                // the record stored under that record's connid, so a missing connection entry also
                // yields null and takes the 400 branch.
                var signalRClient =
                    _memoryCache.Get<SignalRClient>(Constant._KeySignalRExamClientClients + ":" + clientId);
                if (signalRClient != null)
                {
                    signalRClient = _memoryCache.Get<SignalRClient>(Constant._KeySignalRExamClientConnects + ":" +
                                                                    signalRClient.connid);
                }

                // Result codes for the log are 200 when sent, 400 when no client is connected and
                // 500 when the send threw. A grant_type matching none of the four branches leaves
                // code 0 and an empty message, and sends nothing.
                var code = 0;
                var message = "";
                var messageBody = new CheckFileMessageBody
                {
                    content = content.content,
                    status = content.status,
                    clientid = clientId,
                    connid = signalRClient?.connid,
                    grant_type = grant_type,
                    time = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                    type = Constant._Message_type_message,
                    contents = content.contents,
                    step = content.step,
                    finish = content.finish,
                    total = content.total
                };
                if (signalRClient != null)
                {
                    try
                    {
                        // Each recognised grant_type sends the same body to the same
                        // "ReceiveMessage" method on the single resolved connection. Only these
                        // four values cause a send.
                        if (grant_type.Equals(Constant._Message_grant_type_ixrarix_qrcode_login))
                        {
                            await hubContext.Clients.Client(signalRClient.connid)
                                .SendAsync("ReceiveMessage", messageBody);
                            code = 200;
                            message = "发送成功";
                        }
                        else if (grant_type.Equals(Constant._Message_grant_type_download_file))
                        {
                            await hubContext.Clients.Client(signalRClient.connid)
                                .SendAsync("ReceiveMessage", messageBody);
                            code = 200;
                            message = "发送成功";
                        }
                        else if (grant_type.Equals(Constant._Message_grant_type_download_music))
                        {
                            await hubContext.Clients.Client(signalRClient.connid)
                                .SendAsync("ReceiveMessage", messageBody);
                            code = 200;
                            message = "发送成功";
                        }
                        else if (grant_type.Equals(Constant._Message_grant_type_check_file))
                        {
                            await hubContext.Clients.Client(signalRClient.connid)
                                .SendAsync("ReceiveMessage", messageBody);
                            code = 200;
                            message = "发送成功";
                        }
                    }
                    catch (Exception ex)
                    {
                        code = 500;
                        message = ex.Message + "," + ex.StackTrace;
                    }
                }
                else
                {
                    code = 400;
                    message = "未连接客户端";
                }

                if (isLog)
                {
                    // The log entry carries the code, the message and the full body, whether or
                    // not a send happened.
                    logger.LogData<object>(new { code, message, messageBody }, content.dataId);
                }
            }
            catch (Exception e)
            {
                // Catches anything thrown by the cache lookups or the logging, so the caller's
                // flow continues.
                logger.LogError(e.Message, e.StackTrace);
            }
        }
    }
}

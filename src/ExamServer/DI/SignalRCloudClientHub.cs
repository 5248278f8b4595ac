/*
 * Keeps a SignalR client connection from this server to the notify service's remote hub and relays
 * QR-code login messages to clients of the local exam hub. ExecuteAsync reads the device id from
 * the device record cached at startup and the notify URL from configuration. It then builds the
 * connection with a reconnect policy that waits a fixed interval between attempts. Each login
 * message carries a random code, which is looked up in the memory cache to find the local client's
 * connection id. The policy's attempt counter is reset whenever the hub confirms a connection.
 */
using IXRARIX.ExamServer.DI.SignalRHost;
using IXRARIX.ExamServer.Helper;
using IXRARIX.ExamServer.Models;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Text.Json.Nodes;

namespace IXRARIX.ExamServer.DI;
#pragma warning disable CS8602
#pragma warning disable CS8600
#pragma warning disable CS8604
#pragma warning disable CS8625
public class SignalRCloudClientHub : BackgroundService
{
    private readonly IConfiguration _configuration;
    private readonly ILogger<SignalRCloudClientHub> _logger;
    private readonly System.Net.Http.IHttpClientFactory _httpClientFactory;
    private readonly IMemoryCache _memoryCache;
    private readonly IHubContext<SignalRExamServerHub> _signalRExamServerHub;
    public SignalRCloudClientHub(IConfiguration configuration, ILogger<SignalRCloudClientHub> logger, System.Net.Http.IHttpClientFactory httpClientFactory, IMemoryCache memoryCache, IHubContext<SignalRExamServerHub> signalRExamServerHub)
    {
        _configuration = configuration;
        _logger = logger;
        _httpClientFactory = httpClientFactory;
        _memoryCache = memoryCache;
        _signalRExamServerHub = signalRExamServerHub;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // If the device record is not cached yet, deviceId is null and the query string carries an
        // empty deviceid.
        _memoryCache.TryGetValue(Constant._KeyServerDevice, out IXRARIX.ExamLibrary.Models.ServerDevice? device);
        var deviceId = device?.deviceId;

        var NotifyUrl = _configuration.GetValue<string>("ExamServer:NotifyUrl");
        // Returns once the connection has started or the manual retries have ended. The connection
        // keeps working through its registered handlers.
        await StartHubConnectionAsync(deviceId, NotifyUrl, stoppingToken);


    }

    private async Task StartHubConnectionAsync(string deviceId, string NotifyUrl, CancellationToken stoppingToken)
    {
        // The delay is a constant ten seconds per attempt. With MaxRetryCount at int.MaxValue,
        // automatic reconnect effectively never gives up.
        var reconnectPolicy = new ExponentialBackoffReconnectPolicy(TimeSpan.FromSeconds(10), _logger);
        reconnectPolicy.MaxRetryCount = int.MaxValue;

        var hubConnection = new HubConnectionBuilder()
            .WithUrl($"{NotifyUrl}/signalr/remote/notify?grant_type={Constant._Message_grant_type_ixrarix_qrcode_login}" +
                $"&deviceid={deviceId}&dingding=123")
            .WithAutomaticReconnect(reconnectPolicy)
            .ConfigureLogging(logging =>
            {
                logging.SetMinimumLevel(LogLevel.Information);
                logging.AddConsole();
            })
            .Build();
        // The connection is released when the host stops.
        stoppingToken.Register(() => _ = hubConnection.DisposeAsync());

        try
        {
            // Resetting on each confirmation makes the attempt count start from zero again for the
            // next outage.
            hubConnection.On<ConnectionMessageBody>("ReceiveConnection", message =>
            {
                _logger.LogInformation("连接成功：" + message.ToJsonString());
                reconnectPolicy.Reset(); // 连接成功后重置重连次数  
            });

            hubConnection.On<ConnectionMessageBody>("ReceiveMessage", async message =>
            {
                if (Constant._Message_grant_type_ixrarix_qrcode_login.Equals(message?.grant_type))
                {
                    var clientId = string.Empty;
                    // A missing randomcode field interpolates to an empty string, so the lookup
                    // key becomes just "device:".
                    var content = message?.content?.ToObject<JsonNode>();
                    if (content != null)
                    {
                        var randomcode = $"{content["randomcode"]}";
                        // The random code maps to the client id the exam hub stored under "device:"
                        // + code when that client connected; for a code no client connected with,
                        // clientId becomes null and the message is still sent with it.
                        clientId = (_memoryCache.Get<string>("device:" + randomcode))!;//通过随机码拿到连接ID
                    }
                    // SendMessage is an extension on the exam hub context. The login content is
                    // forwarded as JSON text, or as an empty string when the message had none.
                    await _signalRExamServerHub.SendMessage(_memoryCache, _logger, clientId, Constant._Message_grant_type_ixrarix_qrcode_login, new MessageContent
                    {
                        dataId = clientId,
                        dataName = "",
                        messageType = Constant._Message_type_message,
                        status = 1,
                        content = content?.ToJsonString() ?? ""
                    });
                }
                else
                {
                    _logger.LogInformation("云端signalr数据格式不匹配，" + message?.ToJsonString());
                }

            });
            // Handlers are registered before StartAsync, so messages arriving right after the
            // connection opens are handled.
            await hubConnection.StartAsync();
        }
        catch (Exception)
        {
            _logger.LogError($"初次启动连接SignalR失败，等待重连......");
            // 重试逻辑  
            int retryCount = 0;
            // Automatic reconnect only covers connections that were once established, so a failed
            // first StartAsync needs this manual loop: up to 360 tries 10 seconds apart, about one
            // hour, or until the host stops.
            while (retryCount < 360 && !stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // 等待一段时间再重试  
                    await Task.Delay(10000, stoppingToken); // 10秒  
                    // Both the delay and the start observe the stopping token, so shutdown ends
                    // the loop through the catch or the while condition.
                    await hubConnection.StartAsync(stoppingToken);
                    _logger.LogInformation("SignalR连接成功（重试后）！");
                    break; // 成功连接后退出循环  
                }
                catch (Exception retryEx)
                {
                    retryCount++;
                    _logger.LogInformation($"SignalR连接重试失败: {retryEx.Message}。重试次数: {retryCount}/{360}");
                    // This break fires on the 360th failure, just before the while condition would
                    // also end the loop, and adds the final log line.
                    if (retryCount == 360)
                    {
                        _logger.LogInformation("达到最大重试次数，停止重试。");
                        break; // 达到最大重试次数后退出循环  
                    }
                }
            }
        }
    }
}


/// <summary>
/// Supplies SignalR's automatic-reconnect delays: the same interval on every attempt until its own
/// counter reaches MaxRetryCount, after which null stops reconnecting. The counter lives on the
/// instance and ignores RetryContext, so it keeps growing across outages unless Reset is called.
/// </summary>
public class ExponentialBackoffReconnectPolicy : IRetryPolicy
{
    private readonly TimeSpan _retryInterval;
    private int _retryCount;
    public int MaxRetryCount { get; set; } = int.MaxValue;
    public readonly ILogger<SignalRCloudClientHub> _logger;

    public ExponentialBackoffReconnectPolicy(TimeSpan retryInterval, ILogger<SignalRCloudClientHub> logger)
    {
        _retryInterval = retryInterval;
        _retryCount = 0;
        _logger = logger;
    }

    public TimeSpan? NextRetryDelay(RetryContext retryContext)
    {
        _logger.LogInformation($"重连次数: {_retryCount}");
        // Counts this attempt before returning the delay, so with MaxRetryCount set to N, exactly
        // N delays are handed out before null.
        if (_retryCount < MaxRetryCount)
        {
            _retryCount++;
            return _retryInterval; // 固定间隔  
        }

        return null; // 超过最大重试次数，停止重连  
    }

    public void Reset()
    {
        _retryCount = 0; // 重置重连次数  
    }
}
#pragma warning restore CS8602
#pragma warning restore CS8600
#pragma warning restore CS8604
#pragma warning restore CS8625

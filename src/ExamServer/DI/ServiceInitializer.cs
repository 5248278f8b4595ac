/*
 * Runs the exam server's one-time startup. It first probes the configured center and notify
 * services with ten-second POSTs and records which ones answered. It copies those URLs, the music
 * settings and the client domain and port into the shared connection service. It then builds the
 * server device record from the probed IP and region, the workspace drive's free space and the
 * first stored school. It caches that record, upserts it into the Master database, runs the
 * hosts/certificate/package step and writes the step's outcome to wwwroot/start.json. After the
 * host starts, the bound addresses are added to the cached device, and if the center answered, the
 * device is registered with it.
 */
using IXRARIX.ExamLibrary.Models;
using IXRARIX.ExamServer.Helper;
using IXRARIX.ExamServer.Helpers;
using IXRARIX.ExamServer.Services;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using System.Net.Http.Json;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Unicode;

namespace IXRARIX.ExamServer.DI
{
    /// <summary>
    /// ServiceInitializer
    /// 兼听则明，偏听则暗。——《资治通鉴》
    /// </summary>
    public class ServiceInitializer
    {
        readonly Microsoft.Extensions.Caching.Memory.IMemoryCache _cache;
        readonly IHttpClientFactory _clientFactory;
        readonly LiteDBFactory _liteDBFactory;
        readonly IConfiguration _configuration;
        readonly CenterServiceConnectionService _connectionService;
        readonly IHostApplicationLifetime _lifetime;
        readonly IServer _server;
        readonly ILogger<ServiceInitializer> _logger;

        public ServiceInitializer(Microsoft.Extensions.Caching.Memory.IMemoryCache cache, IHttpClientFactory clientFactory, LiteDBFactory liteDBFactory, IConfiguration configuration, CenterServiceConnectionService connectionService, IHostApplicationLifetime lifetime, IServer server, ILogger<ServiceInitializer> logger)
        {

            _cache = cache;
            _clientFactory = clientFactory;
            _liteDBFactory = liteDBFactory;
            _configuration = configuration;
            _connectionService = connectionService;
            _lifetime = lifetime;
            _server = server;
            _logger = logger;
        }

        /// <summary>
        /// 第一次执行调用此方法
        /// </summary>
        /// <returns></returns>
        public async Task InitializeAsync()
        {



            #region  检测中心、通知、音乐服务器是否能正常访问
            //1、检测中心服务器

            //判断是否可以连接上中心，若可以连接上则启用混合模式
            //优先判断是否连接公司的题目服务器
            JsonNode? centerInfo = null;
            // hybrid and notify are 0/1 flags that stay 0 unless the matching probe returns a
            // success status. Later they decide whether the center and notify URLs are published
            // or set to null.
            int hybrid = 0;
            int notify = 0;
            // These are the defaults for the device record when the center is unreachable; a
            // successful system-info reply replaces them with its ip and region fields.
            string remote = "127.0.0.1";
            string region = "局域网·内网";
            // The ! only silences the nullable warning. A missing key gives a relative URL, which
            // the client without a base address rejects with an exception that the catch below
            // turns into hybrid 0.
            var centerUrl = _configuration.GetValue<string>("ExamServer:CenterUrl")!;
            try
            {
                var httpClient = _clientFactory.CreateClient();
                // Every probe makes its own client with a ten-second timeout, which bounds how
                // long an unreachable host can stall startup on each call.
                httpClient.Timeout = TimeSpan.FromSeconds(10);
                var response = await httpClient.PostAsJsonAsync($"{centerUrl}/core/system-info", new { });
                if (response.IsSuccessStatusCode)
                {
                    string result = await response.Content.ReadAsStringAsync();
                    _logger.LogInformation($"system-info API:===>>{response.StatusCode},{result}");
                    centerInfo = JsonSerializer.Deserialize<JsonNode>(result);
                    // If the body is the JSON literal null, this indexer throws and the catch
                    // resets hybrid to 0. Otherwise the probed URL is stored inside the cached
                    // center info.
                    centerInfo!["centerUrl"] = centerUrl;
                    _cache.Set(Constant._KeyServerCenter, centerInfo);
                    // Interpolating a node gives its text, and a missing field gives an empty
                    // string.
                    remote = $"{centerInfo["ip"]}";
                    region = $"{centerInfo["region"]}";
                    hybrid = 1;
                }
                else
                {
                    var result = await response.Content.ReadAsStringAsync();
                    _logger.LogError($"system-info API:===>>{response.StatusCode},{result}");
                    hybrid = 0;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"system-info API:===>>{ex.Message + ex.StackTrace}");
                hybrid = 0;
            }

            //判断是否可以连接上通知服务器
            var notifyUrl = _configuration.GetValue<string>("ExamServer:NotifyUrl")!;
            try
            {
                var httpClient = _clientFactory.CreateClient();
                httpClient.Timeout = TimeSpan.FromSeconds(10);
                // A fresh random device id is sent on each probe. Only the status code is used: a
                // non-success status or any exception leaves notify at 0.
                var response = await httpClient.PostAsJsonAsync($"{notifyUrl}/index/device-init", new { deviceId = System.Guid.NewGuid().ToString() });
                if (response.IsSuccessStatusCode)
                {
                    notify = 1;
                }
            }
            catch (Exception)
            {
                notify = 0;
            }

            //将最新的学校信息获取到，保存到schools.json中
            if (hybrid == 1)
            {
                try
                {
                    // schools.json is downloaded only when the center answered and no copy exists
                    // yet, so an existing file is never refreshed here. Failures are only logged
                    // and startup continues.
                    string filePath = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "wwwroot", "schools.json");
                    if (!System.IO.File.Exists(filePath))
                    {
                        HttpClient httpClient = _clientFactory.CreateClient();
                        httpClient.Timeout = TimeSpan.FromSeconds(10);
                        HttpResponseMessage response = await httpClient.GetAsync("https://schools-storage.example/0-public/schools.json");
                        if (response.IsSuccessStatusCode)
                        {
                            string result = await response.Content.ReadAsStringAsync();
                            // Creates wwwroot first if it does not exist, so the write cannot fail
                            // on a missing folder.
                            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(filePath)!);
                            await System.IO.File.WriteAllTextAsync(filePath, result);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex.Message); ;
                }

            }

            // 检查音乐
            var musicDomain = _configuration.GetValue<string>("ExamServer:MusicDomain")!;
            if (!string.IsNullOrWhiteSpace(musicDomain))
            {
                // MusicDomain selects a pair of keys. For a value X, the URL and SSO are read from
                // ExamServer:XUrl and ExamServer:XSso. When MusicDomain is blank, both stay as
                // they were.
                _connectionService.musicUrl = _configuration.GetValue<string>("ExamServer:" + musicDomain + "Url");
                _connectionService.musicSso = _configuration.GetValue<string>("ExamServer:" + musicDomain + "Sso");
            }

            _connectionService.domain = _configuration.GetValue<string>("ExamClient:Domain")!;
            _connectionService.port = _configuration.GetValue<int>("ExamClient:Port")!;
            // An unreachable service is published as a null URL and a false flag, so consumers can
            // test either one.
            _connectionService.notifyUrl = notify == 1 ? notifyUrl : null;
            _connectionService.notifyIsConnected = notify == 1;
            _connectionService.centerUrl = hybrid == 1 ? centerUrl : null;
            _connectionService.centerIsConnected = hybrid == 1;

            #endregion
            #region 服务端设备信息

            //初始化服务器设备
            ServerDevice serverDevice = IndexService.GetServerDevice(remote, region);
            // workspacePath must already be set on the connection service. When it is blank, the
            // device records no path and free space stays 0.
            serverDevice.workspacePath = _connectionService.workspacePath; //把数据存储的根目录更新进去
            double free = 0;
            if (!string.IsNullOrWhiteSpace(_connectionService.workspacePath))
            {
                var drive = new System.IO.DriveInfo(System.IO.Path.GetPathRoot(_connectionService.workspacePath)!);
                if (drive.IsReady)
                {
                    // Converts bytes to GiB rounded to two decimals, e.g. 53,687,091,200 bytes
                    // gives 50.
                    free = Math.Round(drive.AvailableFreeSpace / 1024.0 / 1024.0 / 1024.0, 2);
                }

            }
            serverDevice.workspaceFree = free;
            // Only the first stored school is attached. With no schools, the device's school is
            // null and ModifyHosts receives null.
            IEnumerable<ExamSchool>? schools = _liteDBFactory.GetLiteDatabase("Master").GetCollection<ExamSchool>().FindAll();
            ExamSchool? school = schools?.FirstOrDefault();
            serverDevice.school = school;

            //存入缓存
            _cache.Set(Constant._KeyServerDevice, serverDevice);
            //将服务端设备信息保存到数据库
            _liteDBFactory.GetLiteDatabase("Master").GetCollection<ServerDevice>().Upsert(serverDevice);
            _connectionService.serverDevice = serverDevice;
            //存入hosts
            (int code, int code_cer, int code_hosts, int code_zip, string msg, string hosts_msg, string cer_msg, string zip_msg, Network? primaryNetwork) data = await IndexService.ModifyHosts(null, _cache, _liteDBFactory, _connectionService, school);
            var rest = new
            {
                dashboard = data.code_zip,
                env = data.zip_msg,
                input = data.code_cer,
                dbPath = data.cer_msg,
                result = data.code_hosts,
                path = data.hosts_msg,
                name = data.primaryNetwork?.name,
                mac = data.primaryNetwork?.mac,
                ip = data.primaryNetwork?.ip,
                hybrid = 0
            };
            string startFilePath = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "wwwroot", "start.json");
            // start.json is overwritten on every start.
            await System.IO.File.WriteAllTextAsync(startFilePath, rest.ToJsonString());
            #endregion

            #region  服务启动完毕，获取地址列表信息
            // 获取地址列表信息，注册地址变化时执行的操作  
            // Runs only after the host has bound its addresses; before ApplicationStarted
            // IServerAddressesFeature can still be empty.
            _lifetime.ApplicationStarted.Register(() =>
            {
                // 获取当前应用程序实例  
                var serverDevice = _cache.Get<ServerDevice>(Constant._KeyServerDevice);

                // 从应用程序实例的功能接口中获取地址集合  
                var addresses = _server.Features.Get<IServerAddressesFeature>()?.Addresses;
                // An empty or missing address list throws inside the started callback, and no
                // ports are added.
                if (CollectionHelper.IsNotEmpty(addresses))
                {
                    // 遍历地址集合，输出每个地址  
                    foreach (var address in addresses!)
                    {
                        Uri uri = new Uri(address);

                        serverDevice.uris.Add(new UriInfo
                        {
                            port = uri.Port,
                            protocol = uri.Scheme
                        });
                    }
                }
                else
                {
                    throw new Exception("未获取到端口信息！");
                }
                _logger.LogInformation("服务端设备信息:" + System.Text.Json.JsonSerializer.Serialize(serverDevice, new JsonSerializerOptions { Encoder = JavaScriptEncoder.Create(UnicodeRanges.All) }));
                // Stores the device again so the cache entry holds the added URIs.
                _cache.Set(Constant._KeyServerDevice, serverDevice);
            });
            #endregion
            #region 服务端注册中心
            //注册服务给中心
            if (_connectionService.centerIsConnected)
            {
                // A failed registration is logged and the server keeps running unregistered; a
                // non-success status is not logged.
                try
                {
                    var httpClient = _clientFactory.CreateClient();
                    httpClient.Timeout = TimeSpan.FromSeconds(10);
                    // The device record is sent wrapped under a content property.
                    var response = await httpClient.PostAsJsonAsync($"{centerUrl}/evaluation-sync/register-device", new
                    {
                        content = serverDevice
                    });
                    if (response.IsSuccessStatusCode)
                    {

                        var result = await response.Content.ReadAsStringAsync();
                        _logger.LogInformation($"注册设备结果:{result},{serverDevice.ToJsonString()}");
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "注册设备失败");
                }
            }
            #endregion

            #region 应用程序停止时的一次性清理  
            // The callback runs once, when shutdown begins, and only writes a console message.
            _lifetime.ApplicationStopping.Register(() =>
            {
                Console.WriteLine("The application is stopping. Performing cleanup...");
            });
            #endregion
        }
    }
}

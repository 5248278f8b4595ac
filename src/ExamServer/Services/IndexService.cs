/*
 * Prepares the exam server's host environment: it chooses and records a workspace folder, builds a
 * downloadable student script bundle tied to the chosen network adapter, forwards a cache-config
 * request to a music service, fingerprints the server's hardware, and assigns per-client device
 * identifiers. GetWorkspacePath reads config.json under local application data, then rewrites it.
 * ModifyHosts writes the school config and copies the certificate files, runs the certificate and
 * hosts scripts when elevated, and rewrites IPs in script templates. It then zips
 * wwwroot/batscript into wwwroot/script and saves the chosen adapter to the cache, the LiteDB
 * "Master" database and the connection service; it calls GetServerDevice, which relies on
 * IsPhysicalNetworkInterface. GetDevice and GetDeviceInit share the "device-{client}" cookie and
 * "device:{fingerprint}:{ip}" cache keys.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using IXRARIX.ExamLibrary.Models;
using IXRARIX.ExamServer.DI;
using IXRARIX.ExamServer.Helper;
using IXRARIX.ExamServer.Helpers;
using LiteDB;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;

namespace IXRARIX.ExamServer.Services;

/// <summary>
/// Holds no fields; all state lives in the passed-in cache, database factory and connection
/// service, and in files under the current working directory and local application data.
/// </summary>
public static class IndexService
{
    /// <summary>
    /// Returns a usable workspace path in three stages: reuse the path stored in config, else pick
    /// a new one, then record the path and the current free space back into config. The new path is
    /// the fixed drive with most free space on Windows, or a folder two levels above the working
    /// directory. The path from the two-levels-up fallback is only combined here; no directory is
    /// created for it.
    /// </summary>
    public static async Task<string> GetWorkspacePath()
    {
        //用户数据目录
        string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        string workspacePath = string.Empty;
        // Example: on Windows this resolves under the user's local AppData as
        // ExamServer\config.json; the same relative layout is used on other platforms through the
        // LocalApplicationData special folder.
        string configPath = Path.Combine(localApp, "ExamServer", "config.json");

        //配置文件如果存在，则读取
        JsonNode? config = null;
        if (File.Exists(configPath))
        {
            // Any read or parse failure clears workspacePath so a new one is chosen. When ToObject
            // throws, config also stays null, so the file is later replaced by a two-key object
            // and any other keys are lost.
            try
            {
                //配置文件存在，则从配置文件中读取数据
                string json = await File.ReadAllTextAsync(configPath);
                if (!string.IsNullOrWhiteSpace(json))
                {
                    config = json.ToObject<JsonNode>();
                    // A missing key or a JSON null gives null through the ?. chain, which the
                    // whitespace check below treats the same as no stored path.
                    workspacePath = config?["workspacePath"]?.ToString();
                }
            }
            catch (Exception ex)
            {
                //如果配置文件读取错误则要重建文件
                workspacePath = string.Empty;
            }
        }

        //盘符和目录，如果读取不到或创建失败则进行创建
        bool refreshWorkspacePath = true;
        // A stored path is kept if its directory exists or can be created now; only an exception
        // from CreateDirectory (for example a drive letter that no longer exists) sends the code
        // to pick a new path.
        if (!string.IsNullOrWhiteSpace(workspacePath))
        {
            try
            {
                // Both branches clear the refresh flag; the existence check only decides whether
                // the directory must be created first.
                if (!Directory.Exists(workspacePath))
                {
                    //目录不存在则重新创建，如果创建抛出异常则重新生成目录
                    Directory.CreateDirectory(workspacePath);
                    refreshWorkspacePath = false;
                }
                else
                {
                    refreshWorkspacePath = false;
                }
            }
            catch (Exception ex)
            {
                //重建目录
                refreshWorkspacePath = true;
            }
        }
        else
        {
            refreshWorkspacePath = true;
        }

        // Reached when there was no config, the config was unreadable, the key was empty, or the
        // stored directory could not be created.
        if (refreshWorkspacePath)
        {
            //如果配置文件不存在，配置文件中数据读取异常，配置数据无效，则设计工作目录
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                //windows环境，获取所有本地磁盘
                List<DriveInfo> drives = (from d in DriveInfo.GetDrives() where d.DriveType == DriveType.Fixed select d).ToList();
                //获取剩余最大空间的盘符
                DriveInfo? drive = (from d in drives orderby d.AvailableFreeSpace descending select d).FirstOrDefault();

                // Null when the machine reports no fixed drives; workspacePath then stays empty
                // and the directory-based fallback below is used.
                if (drive is not null)
                {
                    Console.WriteLine($"最佳盘符: {drive.Name}");
                    // Integer division truncates, so 53.9 GiB free prints as 53 GB; this line only
                    // logs and does not affect the stored value.
                    Console.WriteLine($"剩余空间: {drive.AvailableFreeSpace / 1024 / 1024 / 1024} GB");
                    // drive.Name already ends with a separator, so a drive named "D:\" gives
                    // "D:\exam-data".
                    workspacePath = Path.Combine(drive.Name, "exam-data");

                    //判断并创建目录（根目录下exam-data）
                    try
                    {
                        //判断文件目录是否存在，如果目录不存在则依据当然目录创建exam-data目录
                        if (!Directory.Exists(workspacePath))
                        {
                            Directory.CreateDirectory(workspacePath);
                        }
                    }
                    catch (Exception ex)
                    {
                        //如果创建失败跳转到其他环境计算目录
                        workspacePath = string.Empty;
                    }
                }
            }

            //获取不到剩余空间，unix操作系统，则从执行程序往上溯源两级
            if (string.IsNullOrWhiteSpace(workspacePath))
            {
                // Uses the process working directory, not the executable's folder. Example:
                // "/opt/app/bin/publish" walks up to "/opt/app" and yields "/opt/app/exam-data";
                // at a filesystem root the loop stops early and the root itself is used.
                string currentDirectory = Directory.GetCurrentDirectory();

                const int levelsUp = 2;
                DirectoryInfo newDirectory = new DirectoryInfo(currentDirectory);
                for (int i = 0; i < levelsUp; i++)
                {
                    if (newDirectory.Parent is null)
                    {
                        break;
                    }
            
                    newDirectory = newDirectory.Parent;
                }
                workspacePath = Path.Combine(newDirectory.FullName, "exam-data");
            }
        }

        //计算配置文件中workspaceFree的值
        double workspaceFree = 0;
        if (!string.IsNullOrWhiteSpace(workspacePath))
        {
            // Free space is measured on the drive that holds the path, not on the folder itself;
            // if the drive is not ready the recorded value stays 0.
            string pathRoot = Path.GetPathRoot(workspacePath);
            DriveInfo space = new DriveInfo(pathRoot);
            if (space.IsReady)
            {
                // The 1024.00 literal makes the division floating point; 107374182400 bytes
                // becomes 100.00, rounded to two decimals.
                workspaceFree = Math.Round(space.AvailableFreeSpace / 1024.00 / 1024 / 1024, 2);
            }
        }

        // A successfully parsed config keeps all its other keys; only these two are overwritten
        // before the file is written back.
        if (config != null)
        {
            config["workspacePath"] = workspacePath;
            config["workspaceFree"] = workspaceFree;
        }
        else
        {
            config = new JsonObject()
            {
                ["workspacePath"] = workspacePath,
                ["workspaceFree"] = workspaceFree
            };
        }

        // The config is rewritten on every call, so workspaceFree is refreshed each time.
        Directory.CreateDirectory(Path.GetDirectoryName(configPath));
        await File.WriteAllTextAsync(configPath, config.ToJsonString());

        // The result may come from the config, the chosen fixed drive, or the working-directory
        // fallback; callers get no indication of which.
        return workspacePath;
    }

    /// <summary>
    /// Rewrites batscript/config.json for the given school and rebuilds
    /// wwwroot/script/student_script.zip from the whole batscript folder, returning 200 when the
    /// zip was created and 400 otherwise. Only the script folder is created here, so the batscript
    /// folder must already exist for the config write to succeed.
    /// </summary>
    public static async Task<int> RepackageZip(IMemoryCache _memoryCache, LiteDBFactory _liteDBFactory, CenterServiceConnectionService connectionService,ExamSchool school)
    {
        int code = 0;
        //生成可用脚本配置文件
        string batscriptPath = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "batscript");
        //复制到下载目录
        string scriptPath = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "script");
        if (!Directory.Exists(scriptPath))
        {
            Directory.CreateDirectory(scriptPath);
        }

        string pathScriptConfig = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "batscript", "config.json");
        if (school is not null)
        {
            // A null school still writes a config with empty schoolID and schoolName, so the
            // bundle always carries a config.json.
            await File.WriteAllTextAsync(pathScriptConfig, new { schoolID = school.id, schoolName = school.name }.ToJsonString());
        }
        else
        {
            await File.WriteAllTextAsync(pathScriptConfig, new { schoolID = string.Empty, schoolName = string.Empty }.ToJsonString());
        }


        string pathBatScriptZip = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "script", "student_script.zip");
        // The old archive is removed first so CreateZip starts from a clean file; the archive sits
        // in script, outside the zipped batscript folder, so it never contains itself.
        if (File.Exists(pathBatScriptZip))
        {
            File.Delete(pathBatScriptZip);
        }

        //创建新的压缩包
        (bool zipRes, string? zipMsg) = ZipHelper.CreateZip(batscriptPath, pathBatScriptZip);
        // The helper's message is dropped; callers only see the numeric code.
        if (zipRes)
        {
            code = 200;
        }
        else
        {
            code = 400;
        }

        return code;
    }
    
    /// <summary>
    /// Chooses the server's primary network adapter, points the exam domain at its IPv4 address and
    /// packages the student scripts, reporting each step separately. code_cer, code_hosts and
    /// code_zip hold per-step results (200 success, 401 not elevated, 400 failure, or the script
    /// runner's own code). code is 200 only after the adapter was found and all steps ran, 500 on
    /// any exception, and otherwise stays 0.
    /// </summary>
    public static async Task<(int code,int code_cer,int code_hosts, int code_zip, string msg,string hosts_msg, string cer_msg,string zip_msg,Network primaryNetwork)> ModifyHosts(string ip, IMemoryCache _memoryCache, LiteDBFactory _liteDBFactory, CenterServiceConnectionService connectionService, ExamSchool school)
    {
        // Stays null when no adapter can be chosen; it is still returned in the error tuple,
        // possibly null.
        Network primaryNetwork = null;

        int code = 0;
        int code_cer = 0;
        int code_hosts = 0;
        int code_zip = 0;

        string hosts_msg = string.Empty;
        string cer_msg = string.Empty;
        string zip_msg = string.Empty;
        
        // Collects the human-readable messages of every step in order; it becomes the msg element
        // on normal return.
        StringBuilder sb = new StringBuilder();
        // Every step is inside this try, so an exception from file copying, script running or the
        // database skips all later steps and returns 500 with whatever per-step codes were already
        // set.
        try
        {
            (string hostsIp, string hostsCode) = SystemScriptHelper.FindIpAddressForDomain(connectionService.domain);

            //生成可用脚本配置文件
            string batscriptPath = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "batscript");
            // Unlike RepackageZip, this path creates the batscript folder, so a first run on a
            // fresh install can succeed.
            if (!Directory.Exists(batscriptPath))
            {
                Directory.CreateDirectory(batscriptPath);
            }

            string pathScriptConfig = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "batscript", "config.json");
            if (school is not null)
            {
                await File.WriteAllTextAsync(pathScriptConfig, new { schoolID = school.id, schoolName = school.name }.ToJsonString());
            }
            else
            {
                await File.WriteAllTextAsync(pathScriptConfig, new { schoolID = string.Empty, schoolName = string.Empty }.ToJsonString());
            }

            string pathCer = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "batscript", "certificate.cer");
            string pathBatCer = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "batscript", "install_certificate.bat");
            // If either file is missing both are copied from Configs/cer with overwrite, keeping
            // the certificate and its install script as a matching pair.
            if (!File.Exists(pathCer) || !File.Exists(pathBatCer))
            {
                string pathCerSource = Path.Combine(Directory.GetCurrentDirectory(), "Configs", "cer", "certificate.cer");
                File.Copy(pathCerSource, pathCer, true);
                string pathBatCerSource = Path.Combine(Directory.GetCurrentDirectory(), "Configs", "cer", "install_certificate.bat");
                File.Copy(pathBatCerSource, pathBatCer, true);
            }

            //判断证书脚本中的证书是否在系统证书中
            bool checkCertificate = SystemScriptHelper.CheckCertificate(pathCer);
            //证书脚本未执行则进行执行，已执行则跳过
            if (!checkCertificate)
            {
                // The install script runs only with administrator rights; without them the step is
                // recorded as 401 and nothing is executed.
                if (SystemScriptHelper.IsAdministrator())
                {
                    (int codeCer, string? msgCerr) = ProcessHelper.ExecuteProcess(pathBatCer);
                    sb.Append(msgCerr);
                    code_cer = codeCer;
                    // A runner code other than the four listed still lands in code_cer but leaves
                    // cer_msg empty.
                    switch (codeCer)
                    {
                        case 200:
                            cer_msg = "证书安装成功";
                            break;
                        case 1:
                            cer_msg = "证书安装异常：" + msgCerr;
                            break;
                        case 2:
                            cer_msg = "证书脚本运行异常：" + msgCerr;
                            break;
                        case 500:
                            cer_msg = "证书代码执行异常：" + msgCerr;
                            break;
                        
                    }

                }
                else
                {
                    code_cer = 401;
                    sb.Append("请使用管理员身份运行本程序，如果已经安装过脚本请忽略！");
                    cer_msg = "请使用管理员身份安装证书！";
                }
            }
            else
            {
                // A certificate already present in the system store counts as success without
                // running the script.
                code_cer = 200;
                cer_msg = "证书已经安装！";
            }

            // May be null when no device has been cached; the scripts are still generated, but the
            // device merge, primary flags and device persistence below are skipped.
            ServerDevice serverDevice = _memoryCache.Get<ServerDevice>(Constant._KeyServerDevice);
            // Read before anything is changed; these stored networks are only used as a fallback
            // for choosing the primary adapter by id.
            List<Network> dbNetworks = _liteDBFactory.GetLiteDatabase("Master").GetCollection<Network>().FindAll().ToList();
            //更新或获取网络信息
            if (!String.IsNullOrWhiteSpace(ip))
            {
                //终端指定了`ip`地址，则更新当前主网卡
                if (serverDevice is not null && serverDevice.networks.IsNotEmpty())
                {
                    // An explicit IP must match an adapter already in the cached device; with no
                    // match, or no cached device, primaryNetwork stays null and the method ends
                    // with code_hosts 400.
                    primaryNetwork = serverDevice.networks.FindAll(x => ip.Equals(x.ip))?.FirstOrDefault();
                }
            }
            else
            {
                //读取网络配置，并校验primary和ip对应标记是否有问题，如果有问题则以ip为准重新标记primary的值
                ServerDevice currentDevice = IndexService.GetServerDevice(string.Empty, string.Empty);
                // A fresh scan of the machine, independent of the cache; its adapters are already
                // ordered physical-first by GetServerDevice.
                if (currentDevice is not null && currentDevice.networks.IsNotEmpty())
                {
                    // Takes the first physical adapter of the fresh scan; this object is separate
                    // from the cached entries, which is why adapters are matched by id further
                    // down rather than by reference.
                    Network physicalNetwork = currentDevice.networks.FirstOrDefault(x => x.physical == 1);
                    if (physicalNetwork is not null)
                    {
                        primaryNetwork = physicalNetwork;

                        if (serverDevice is not null)
                        {
                            foreach (Network currentNet in currentDevice.networks)
                            {
                                // Entries are matched by MAC alone. When one adapter has two IPv4
                                // addresses, the scan yields two entries with that MAC and both
                                // update the same first cached entry, so the later address wins.
                                Network existNetwork = serverDevice.networks.FirstOrDefault(x => x.mac == currentNet.mac);
                                if (existNetwork is not null)
                                {
                                    existNetwork.ip = currentNet.ip;
                                    existNetwork.physical = currentNet.physical;
                                }
                                else
                                {
                                    serverDevice.networks.Add(currentNet);
                                }
                            }

                            //删除不存在的网卡信息
                            List<string> currentMacs = currentDevice.networks.Select(x => x.mac).ToList();
                            // After the merge, cached adapters whose MAC no longer appears in the
                            // scan are dropped, so the cache mirrors the current hardware.
                            serverDevice.networks.RemoveAll(x => !currentMacs.Contains(x.mac));
                        }
                    }
                    else
                    {
                        // No physical adapter was found, so the first scanned adapter is used even
                        // if it was classified as virtual.
                        primaryNetwork = currentDevice.networks.FirstOrDefault();
                    }
                }

                //判断当前是否存在网卡
                if (primaryNetwork is null && serverDevice is not null && serverDevice.networks.IsNotEmpty())
                {
                    //旧数据中查找匹配物理网卡
                    if (dbNetworks.IsNotEmpty())
                    {
                        // Picks the first stored network whose id also appears in the cached
                        // device; the null check keeps that first match for the rest of the loop.
                        // The stored object, not the cached one, becomes primary.
                        foreach (Network network in dbNetworks)
                        {
                            List<Network> matches = serverDevice.networks.FindAll(x => x.id.Equals(network.id));
                            if (matches.IsNotEmpty() && primaryNetwork == null)
                            {
                                primaryNetwork = network;
                            }
                        }
                    }

                    //使用ram中的第一张网卡
                    if (primaryNetwork is null)
                    {
                        // Last resort: the first cached adapter, regardless of whether it is
                        // physical.
                        primaryNetwork = serverDevice.networks.FirstOrDefault();
                    }
                }
            }

            // All script generation, the hosts change and persistence happen only once a primary
            // adapter exists.
            if (primaryNetwork is not null)
            {
                //从批处理文件获取ip替换前配置项
                string pathBatHosts = Path.Combine(Directory.GetCurrentDirectory(), "Configs", "cer", "modify_hosts.bat");
                string batHosts = await File.ReadAllTextAsync(pathBatHosts);
                //特定ip修改到本机ip
                string pattern = @"\b\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}\b";
                string newBatHosts = Regex.Replace(batHosts, pattern, primaryNetwork.ip);
                string pathBatHostsNew = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "batscript", "modify_hosts.bat");
                await File.WriteAllTextAsync(pathBatHostsNew, newBatHosts);

                //从批处理文件获取ip替换前配置项
                string pathBatStudent = Path.Combine(Directory.GetCurrentDirectory(), "Configs", "cer", "student_manual.bat");
                string batStudent = await File.ReadAllTextAsync(pathBatStudent);
                //特定ip修改到本机ip
                pattern = @"\b\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}\b";
                // The student template gets the same rewrite, so students' machines map the domain
                // to this server's address.
                string newBatStudent = Regex.Replace(batStudent, pattern, primaryNetwork.ip);
                string pathBatStudentNew = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "batscript", "student_manual.bat");

                // primary_network.json is written into batscript so the adapter choice travels
                // inside the zip built below.
                string pathPrimaryNetwork = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "batscript", "primary_network.json");
                await File.WriteAllTextAsync(pathBatStudentNew, newBatStudent);
                await File.WriteAllTextAsync(pathPrimaryNetwork, primaryNetwork.ToJsonString());

                //判断主网卡id是否发生变化且和修改hosts后的绑定IP不相同则修改域名绑定IP
                if (String.IsNullOrWhiteSpace(hostsIp) || !hostsIp.Equals(primaryNetwork.ip))
                {
                    //提权的脚本执行
                    if (SystemScriptHelper.IsAdministrator())
                    {
                        (int codeHosts, string? msgHosts) = ProcessHelper.ExecuteProcess(pathBatHostsNew);
                        // hostsIp was looked up before this call; the hosts script runs only when
                        // the domain has no mapping or maps to a different address than the
                        // primary IP.
                        sb.Append(msgHosts);

                        // code_hosts drives the primary flag below: only 200 marks the adapter as
                        // primary.
                        code_hosts = codeHosts;
                        switch (codeHosts)
                        {
                            case 200:
                                hosts_msg = "IP域名映射成功";
                                break;
                            case 1:
                                hosts_msg = "IP域名映射异常：" + msgHosts;
                                break;
                            case 2:
                                hosts_msg = "IP域名映射脚本运行异常：" + msgHosts;
                                break;
                            case 500:
                                hosts_msg = "IP域名映射代码执行异常：" + msgHosts;
                                break;
                        }
                    }
                    else
                    {
                        code_hosts = 401;
                        sb.Append("请使用管理员身份执行本程序！");
                        hosts_msg = "请使用管理员身份映射IP域名！";
                    }
                }
                else
                {
                    // An existing mapping to the same IP counts as success, so the adapter is
                    // still marked primary.
                    code_hosts = 200;
                    sb.Append("IP域名映射已存在，无需再次映射！");
                    hosts_msg = "IP域名映射已存在，无需再次映射！";
                }

                //复制到下载目录
                string downloadPath = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "script");
                if (!Directory.Exists(downloadPath))
                {
                    Directory.CreateDirectory(downloadPath);
                }

                // The new archive contains everything currently in batscript: config.json, the
                // certificate pair, both rewritten scripts, primary_network.json and any other
                // files there.
                string pathBatScriptZip = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "script", "student_script.zip");
                if (File.Exists(pathBatScriptZip))
                {
                    File.Delete(pathBatScriptZip);
                }

                //创建新的压缩包
                (bool zipRes, string? zipMsg) res = ZipHelper.CreateZip(batscriptPath, pathBatScriptZip);
                // On failure the helper's message is still returned as zip_msg while the
                // accumulated text gets a fixed error line.
                if (res.zipRes)
                {
                    code_zip = 200;
                    sb.Append(res.zipMsg);
                    zip_msg = res.zipMsg;
                }
                else
                {
                    code_zip = 400;
                    sb.Append("脚本文件创建异常！");
                    zip_msg = res.zipMsg;
                }

                //特定标记不影响业务（内存中没有服务器设备时只生成脚本）
                serverDevice?.networks.ForEach(x =>
                {
                    // Every cached adapter is reset first. Matching by id, which derives from MAC,
                    // name and description but not the IP, flags every IPv4 entry of the chosen
                    // adapter. Each gets primary 1 only if the hosts step returned 200, and the
                    // zip link only if zipping succeeded.
                    x.primary = 0;
                    x.batscriptZip = null;
                    if (x.id.Equals(primaryNetwork.id))
                    {
                        x.primary = code_hosts == 200 ? 1 : 0;
                        x.batscriptZip = res.zipRes ? "script/student_script.zip" : null;
                    }
                });

                #region 缓存/数据库处理

                // The same merged device object goes to the connection service, the memory cache
                // and the ServerDevice collection, keeping the three in step.
                if (serverDevice is not null)
                {
                    //更新集中服务设备信息
                    connectionService.serverDevice = serverDevice;
                    //更新内存中数据
                    _memoryCache.Set(Constant._KeyServerDevice, serverDevice);
                    //更新设备数据库
                    _liteDBFactory.GetLiteDatabase("Master").GetCollection<ServerDevice>().Upsert(serverDevice);
                }
                //更新集中服务主网卡信息
                connectionService.primaryNetwork = primaryNetwork;
                //更新网络数据库，先清除所有的网络信息，再存储主网卡数据
                _liteDBFactory.GetLiteDatabase("Master").GetCollection<Network>().DeleteAll();
                // DeleteAll followed by Upsert leaves the Network collection holding only the
                // primary adapter; that single record is what the id fallback above reads on the
                // next call.
                _liteDBFactory.GetLiteDatabase("Master").GetCollection<Network>().Upsert(primaryNetwork);
                // Set to 200 even when the certificate, hosts or zip step failed, so callers must
                // inspect the per-step codes and messages.
                code = 200;
                sb.Append("证书安装成功，域名IP绑定成功，脚本文件创建成功！");

                #endregion
            }
            else
            {
                // code stays 0 in this branch; only code_hosts and hosts_msg report the missing
                // adapter.
                hosts_msg = "未匹配到可用网卡和IP";
                code_hosts = 400;
            }
        }
        catch (Exception ex)
        {
            code = 500;
            Console.WriteLine("ip bind error。" + ex.Message + "," + ex.StackTrace);
            // The exception message and stack trace are both placed in the returned msg, along
            // with the per-step codes reached before the failure.
            return (500, code_cer, code_hosts, code_zip, "域名IP绑定错误，" + ex.Message + "，" + ex.StackTrace,hosts_msg, cer_msg, zip_msg, primaryNetwork);
        }

        return (code, code_cer, code_hosts, code_zip, sb.ToString(), hosts_msg, cer_msg, zip_msg, primaryNetwork);
    }
    
    
    /// <summary>
    /// Sends requestBody as a JSON PUT to the music service's thirdLocalCacheConfig endpoint with
    /// appId, encrypt and schoolCode headers. It returns the response body with its status;
    /// exceptions become 500 with the exception message as the body. Headers go on a client freshly
    /// created by the factory, so repeated calls do not stack them.
    /// </summary>
    public static async Task<(string, HttpStatusCode)> GetMusicServer_thirdLocalCacheConfig(IHttpClientFactory httpClientFactory,CenterServiceConnectionService _connectionService, string requestBody)
    {
        string res = string.Empty;
        HttpStatusCode code = HttpStatusCode.OK;
        try
        {
            string serverUrl = _connectionService.musicUrl;
            HttpClient httpClient = httpClientFactory.CreateClient();
            httpClient.DefaultRequestHeaders.Add("appId", Constant._MusicAIServerAppId);
            httpClient.DefaultRequestHeaders.Add("encrypt", "1");
            // The school code comes from the connection service's cached device, so it reflects
            // whatever device ModifyHosts last stored there.
            httpClient.DefaultRequestHeaders.Add("schoolCode", _connectionService.serverDevice?.school?.id);
            StringContent content = new StringContent(requestBody, Encoding.UTF8, "application/json");
            HttpResponseMessage response = await httpClient.PutAsync($"{serverUrl}/musicLocalCache/thirdLocalCacheConfig", content);

            // On failure the body is still read and returned alongside the non-success status, so
            // callers see the remote error text.
            if (response.IsSuccessStatusCode)
            {
                res = await response.Content.ReadAsStringAsync();
            }
            else
            {
                code = response.StatusCode;
                res = await response.Content.ReadAsStringAsync();
            }
        }
        catch (Exception ex)
        {
            code = HttpStatusCode.InternalServerError;
            res = ex.Message;
        }

        return (res, code);
    }
    
    /// <summary>
    /// Builds a snapshot of this machine covering user, host, OS, architecture, CPU, memory and
    /// active IPv4 adapters, then derives a SHA-256 machine id from it. remote and region are
    /// copied onto the result but take no part in the id. On platforms other than Windows, Linux
    /// and macOS, cpu and ram stay 0 and no CPU entry is added.
    /// </summary>
    public static ServerDevice GetServerDevice(string remote, string region)
    {
        // Example: user "admin" on host "lab-01" gives the name "admin-lab-01"; the name is part
        // of the machine-id input, so renaming the user or host changes the id.
        string name = Environment.UserName + "-" + Dns.GetHostName();
        string os = RuntimeInformation.OSDescription;
        string userName = Environment.UserName;
        string machineName = Environment.MachineName;

        ServerDevice serverDevice = new ServerDevice()
        {
            name = name,
            userName = userName,
            os = os,
            region = region,
            remote = remote
        };

        //CPU核数
        int cpuCore = 0;
        //内存
        long ram = 0;

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // ProcessorCount counts logical processors, so a 4-core CPU with two threads per core
            // reports 8.
            cpuCore = Environment.ProcessorCount;
            ram = MemoryInfo.GetTotalPhysicalMemory();


            if (Environment.Is64BitOperatingSystem)
            {
                serverDevice.bit = "64";
            }
            else
            {
                serverDevice.bit = "32";
            }

            string cpuName = MemoryInfo.GetCpuName();
            uint speed = MemoryInfo.GetCpuSpeed();

            serverDevice.cpuInfos.Add(new CPUInfo()
            {
                name = cpuName,
                hz = $"{speed}"
            });
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            try
            {
                string cpuInfo = File.ReadAllText("/proc/cpuinfo");
                string[] lines = cpuInfo.Split('\n');
                // Counts lines starting with "processor", one per logical CPU in /proc/cpuinfo;
                // eight such lines give cpuCore 8.
                cpuCore = lines.Count(line => line.StartsWith("processor", StringComparison.OrdinalIgnoreCase));

                // 解析 CPU 名称和速度
                string modelNameLine = cpuInfo.Split('\n').FirstOrDefault(line => line.StartsWith("model name"));
                string cpuMhzLine = cpuInfo.Split('\n').FirstOrDefault(line => line.StartsWith("cpu MHz"));
                string cpuName = string.Empty;
                string cpuSpeed = string.Empty;
                if (modelNameLine != null)
                {
                    // Keeps the text after the last colon, so "model name : Example CPU" gives
                    // "Example CPU"; a name that itself contains a colon would keep only its final
                    // part. Only the first processor's lines are read.
                    cpuName = modelNameLine.Split(':').Last().Trim();
                }

                if (cpuMhzLine != null)
                {
                    cpuSpeed = cpuMhzLine.Split(':').Last().Trim();
                }

                // The name and MHz text feed the machine-id hash below, so any change in this text
                // between calls gives a different id.
                serverDevice.cpuInfos.Add(new CPUInfo()
                {
                    name = cpuName,
                    hz = cpuSpeed
                });
            }
            catch (Exception ex)
            {
            }

            // Outside the try block, so a failure to read /proc/meminfo propagates to the caller.
            string[] memInfoLines = File.ReadAllLines("/proc/meminfo");
            string memTotalLine = memInfoLines.FirstOrDefault(line => line.StartsWith("MemTotal:"));
            if (memTotalLine != null)
            {
                // 确保提取的是数字
                Match match = Regex.Match(memTotalLine, @"\d+");
                // Takes the first run of digits: "MemTotal: 16318480 kB" yields 16318480, which
                // becomes 16710123520 bytes.
                if (match.Success)
                {
                    // MemTotal in /proc/meminfo is in kB; ram holds bytes, as on Windows and macOS.
                    ram = long.Parse(match.Value) * 1024;
                }
            }
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            // 获取 CPU 核心数量
            try
            {
                // Each sysctl query sits in its own try, so a failed core-count query leaves
                // cpuCore at 0 while memory and CPU name are still attempted.
                using (Process process = new Process())
                {
                    process.StartInfo.FileName = "/usr/sbin/sysctl";
                    process.StartInfo.Arguments = "-n hw.ncpu";
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.UseShellExecute = false;
                    process.Start();

                    string output = process.StandardOutput.ReadToEnd().Trim();
                    if (int.TryParse(output, out int coreCount))
                    {
                        cpuCore = coreCount;
                    }
                }
            }
            catch (Exception ex)
            {
            }

            // 获取内存总量
            try
            {
                using (Process process = new Process())
                {
                    process.StartInfo.FileName = "/usr/sbin/sysctl";
                    process.StartInfo.Arguments = "-n hw.memsize";
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.UseShellExecute = false;
                    process.Start();

                    string output = process.StandardOutput.ReadToEnd().Trim();
                    if (long.TryParse(output, out long memSize))
                    {
                        ram = memSize; // 内存总量（字节）
                    }
                }
            }
            catch (Exception ex)
            {
            }


            // 获取 CPU 名称和频率
            try
            {
                // Brand string and frequency are read through one Process object started twice;
                // any exception in either step skips adding the CPU entry and is logged instead.
                using (Process process = new Process())
                {
                    process.StartInfo.FileName = "/usr/sbin/sysctl";
                    process.StartInfo.Arguments = "-n machdep.cpu.brand_string";
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.UseShellExecute = false;
                    process.Start();
                    string cpuName = process.StandardOutput.ReadToEnd().Trim();

                    process.StartInfo.FileName = "/usr/sbin/sysctl";
                    process.StartInfo.Arguments = "-n hw.cpu.frequency";
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.UseShellExecute = false;
                    process.Start();
                    string cpuFrequency = process.StandardOutput.ReadToEnd().Trim();

                    serverDevice.cpuInfos.Add(new CPUInfo()
                    {
                        name = cpuName,
                        hz = cpuFrequency
                    });
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("出现错误: " + ex.Message);
            }

            if (Environment.Is64BitOperatingSystem)
            {
                serverDevice.bit = "64";
            }
            else
            {
                serverDevice.bit = "32";
            }
        }

        // Reflects the architecture of the running process, not the OS, so an x64 build running
        // under emulation on ARM hardware reports X64.
        if (RuntimeInformation.ProcessArchitecture == Architecture.Arm64)
        {
            serverDevice.arch = "ARM64";
        }
        else if (RuntimeInformation.ProcessArchitecture == Architecture.Arm)
        {
            serverDevice.arch = "ARM32";
        }
        else if (RuntimeInformation.ProcessArchitecture == Architecture.X64)
        {
            serverDevice.arch = "X64";
        }
        else if (RuntimeInformation.ProcessArchitecture == Architecture.X86)
        {
            serverDevice.arch = "X86";
        }
        else
        {
            serverDevice.arch = "未知（" + serverDevice.arch + "）";
        }

        //CPU核数
        serverDevice.cpu = cpuCore;
        //内存
        serverDevice.ram = ram;

        #region 获取所有网络适配器 network

        // Only adapters that are Up contribute, and each IPv4 unicast address on them becomes its
        // own Network entry, so one adapter can appear several times with the same id and MAC.
        NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
        //收集可以获取到IPv4地址的网卡
        foreach (NetworkInterface nic in nics)
        {
            //物理网卡标志
            int physical = 0;
            // 检查网卡是否处于活动状态
            if (nic.OperationalStatus == OperationalStatus.Up)
            {
                if (IndexService.IsPhysicalNetworkInterface(nic))
                {
                    physical = 1;
                }

                // 网卡信息
                string nicDescription = nic.Description ?? "";
                string nicName = nic.Name ?? "";
                // PhysicalAddress.ToString gives bare hex digits, for example "001A2B3C4D5E",
                // which is the MAC format stored and compared throughout.
                string mac = nic.GetPhysicalAddress().ToString();
                IPInterfaceProperties ipProperties = nic.GetIPProperties();
                UnicastIPAddressInformationCollection ipAddresses = ipProperties.UnicastAddresses;
                foreach (UnicastIPAddressInformation ipAddress in ipAddresses)
                {
                    if (ipAddress.Address.AddressFamily == AddressFamily.InterNetwork) // 检查是否为IPv4地址
                    {
                        string ipa = ipAddress.Address.ToString();

                        // The id hashes "mac-name-description" without the IP, so it survives
                        // address changes and is shared by all IPv4 entries of one adapter.
                        Network n = new Network()
                        {
                            id = ShaHashHelper.GetSHA1($"{mac}-{nicName}-{nicDescription}"), mac = mac, ip = ipa,
                            name = nicDescription, sname = nicName, physical = physical
                        };
                        if (!string.IsNullOrWhiteSpace(mac.ToString()) && !mac.Equals("000000000000"))
                        {
                            serverDevice.networks.Add(n);
                        }
                    }
                }
            }
        }

        //用于生成机器码的网卡
        List<Network> machineIdNetworks = serverDevice.networks.ToList();
        //保障网卡中具有物理网卡，优先使用物理网卡

        if (serverDevice.networks.IsNotEmpty())
        {
            //排序一下，优先选择物理网卡
            List<Network> sortedNetworks = serverDevice.networks.OrderByDescending(x => x.physical).ToList();
            // LINQ ordering is stable, so physical adapters come first while each group keeps the
            // scan order; ModifyHosts relies on this when it takes the first physical adapter.
            serverDevice.networks = sortedNetworks;
            //是否包含实体网卡
            List<Network> physicalNetworks = sortedNetworks.FindAll(x => x.physical == 1);
            if (physicalNetworks.IsNotEmpty())
            {
                // When at least one physical adapter exists, only physical adapters feed the
                // machine id, so adding or removing a virtual adapter does not change it.
                machineIdNetworks = physicalNetworks;
            }
        }

        #endregion

        #region 根据 本机信息生成本机唯一机器码、唯一识别码

        //字符串拼接
        StringBuilder sb = new StringBuilder();
        // Fields are concatenated without separators; a change in any of them, such as an OS
        // update altering OSDescription or a memory change, produces a different machine id.
        sb.Append(serverDevice.name);
        sb.Append(serverDevice.os);
        sb.Append(serverDevice.bit);
        sb.Append(serverDevice.arch);
        sb.Append(serverDevice.cpu);
        //追加CPU多信息
        sb.Append(string.Join(",", serverDevice.cpuInfos.Select(x => x.name + x.hz)));
        sb.Append(serverDevice.ram);
        // IP addresses are left out of the id input, so a new DHCP lease does not alter the
        // machine id.
        sb.Append(string.Join(",", machineIdNetworks.Select(x => x.mac + "-" + x.name)));
        //生成机器ID
        string machineId = ShaHashHelper.GetSHA256(sb.ToString());

        #endregion

        // deviceId and id carry the same hash.
        serverDevice.deviceId = machineId;
        serverDevice.id = machineId;

        return serverDevice;
    }


    /// <summary>
    /// Classifies an adapter as physical unless its name or description contains a virtual-adapter
    /// keyword or its type is loopback, tunnel, PPP, SLIP or unknown. Keywords match as substrings,
    /// so a keyword inside a longer word also marks the adapter virtual.
    /// </summary>
    public static bool IsPhysicalNetworkInterface(NetworkInterface nic)
    {
        string[] virtualKeywords = new[] { "virtual", "hyper-v", "virtualbox", "vmware", "veth", "virbr", "tunnel", "docker", "loopback", "vpn", "ppp", "slip", "bridge", "vnic", "vif", "tap", "vlan", "vswitch", "vxlan", "gre", "ipsec", "vrf", "vport", "vnet", "vmac", "vxnet" };

        string nicDescription = nic.Description.ToLower();
        string nicName = nic.Name.ToLower();

        foreach (string keyword in virtualKeywords)
        {
            if (nicDescription.Contains(keyword, StringComparison.OrdinalIgnoreCase) || nicName.Contains(keyword, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        // The type check runs only after the name check passes, catching virtual adapters whose
        // names carry none of the keywords.
        if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
            nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel ||
            nic.NetworkInterfaceType == NetworkInterfaceType.Ppp ||
            nic.NetworkInterfaceType == NetworkInterfaceType.Slip ||
            nic.NetworkInterfaceType == NetworkInterfaceType.Unknown)
        {
            return false;
        }

        return true;
    }

    public static string GetDevice(HttpContext httpContext, IMemoryCache _memoryCache, string client)
    {
        string IP = GetIP(httpContext);

        IRequestCookieCollection cookies = httpContext.Request.Cookies;
        string device = string.Empty;
        if (cookies != null)
        {
            //cookie值格式：设备编码-IP
            foreach (KeyValuePair<string, string> cookie in cookies)
            {
                if (cookie.Key.Equals("device-" + client))
                {
                    string[] parts = cookie.Value.Split("-");
                    if (parts.Length == 2 && IP.Equals(parts[1]))
                    {
                        // On a cache miss TryGetValue leaves device at its default, and the next
                        // lines replace it with the cookie-derived value.
                        bool find = _memoryCache.TryGetValue<string>("device:" + parts[0] + ":" + IP, out device);
                        if (!find)
                        {
                            // No expiration options are passed, so the seeded entry stays until
                            // the cache evicts it.
                            _memoryCache.Set<string>("device:" + parts[0] + ":" + IP, parts[0] + "-" + IP);
                            device = parts[0] + "-" + IP;
                        }
                    }
                }
            }
        }

        return device;
    }

    /// <summary>
    /// Returns the connection's remote address as text; with no address the interpolation gives an
    /// empty string. An IPv4 client on a dual-mode socket keeps its IPv4 address; only IPv6
    /// loopback becomes 127.0.0.1.
    /// </summary>
    public static string GetIP(HttpContext httpContext)
    {
        IPAddress address = httpContext.Connection.RemoteIpAddress;
        string RemoteIp = $"{(address?.IsIPv4MappedToIPv6 == true ? address.MapToIPv4() : address)}";

        if (RemoteIp == "::1")
        {
            RemoteIp = "127.0.0.1";
        }

        return RemoteIp;
    }
    public static string GetDeviceInit(this HttpContext httpContext, string client, string fingerprint, string IP,IMemoryCache _memoryCache)
    {
        fingerprint = client + fingerprint;
        string device = fingerprint + "-" + IP;
        List<string> cookieFingerprints = new List<string>();

        IRequestCookieCollection cookies = httpContext.Request.Cookies;
        int status = 1;
        if (cookies is not null)
        {
            foreach (KeyValuePair<string, string> cookie in cookies)
            {
                //此处获取到的是老显设备，需要新设备的标识
                if (cookie.Key.Equals("device-" + client))
                {
                    //如果是老数据，则将老数据迁移到新的
                    if (device.Contains('-') && device.Contains('.'))
                    {
                        
                        //进入判断说明是教师端或者学生端，否者继续看是否有其他类型存在
                        if (device.Contains("teacher") || device.Contains("student"))
                        {
                            //老数据的情况 cookie.Value 和 fingerprint + "-" + IP
                            //1. cookie.Value和fingerprint + "-" + IP一样
                            //2. fingerprint 与当前客户端一致，但是IP发生了变化
                            //3. fingerprint 与当前客户端不一致
                            if (cookie.Value.Equals(device))
                            {
                                // Every branch here leaves status at 1, so a cookie that already
                                // equals the computed device keeps that device unchanged.
                                _memoryCache.TryGetValue<string>("device:" + fingerprint + ":" + IP, out string fp);
                                if (fp is not null)
                                {
                                    if (string.IsNullOrWhiteSpace(fp))
                                    {
                                        status = 1;
                                    }
                                    else
                                    {
                                        status = 1;
                                    }
                                }
                                else
                                {
                                    status = 1;
                                }
                            }
                            else
                            {
                                // A value without a "-" has no IP part and matches no IP.
                                string cookieIp = cookie.Value.Split("-").ElementAtOrDefault(1) ?? string.Empty;
                                
                                if (cookieIp.Equals(IP))
                                {
                                    status = 1;
                                    // Takes the text before the first "-" as the fingerprint,
                                    // which also becomes the cache key component below.
                                    fingerprint = cookie.Value.Split("-").First();
                                    
                                    if (cookie.Value.Contains("teacher") || cookie.Value.Contains("student"))
                                    {
                                        device = cookie.Value;
                                    }
                                    else
                                    {
                                        // A cookie value lacking "teacher" or "student" gets the
                                        // client prefix, so the later role check will not prefix
                                        // it a second time.
                                        device = client + cookie.Value;
                                    }
                                }
                            }

                            // Skips the plain-fingerprint comparison below, which only applies to
                            // cookies not handled by the role branch.
                            continue;
                        }
                    }

                    // A cookie holding just the fingerprint with an existing cache entry sets
                    // status 2, which forces a new random fingerprint below; without a cache entry
                    // the current fingerprint is kept.
                    if (cookie.Value.Equals(fingerprint))
                    {
                        _memoryCache.TryGetValue<string>("device:" + fingerprint + ":" + IP, out string cachedDevice);
                        if (cachedDevice != null)
                        {
                            status = 2;
                        }
                        else
                        {
                            status = 1;
                        }
                    }
                    else
                    {
                        status = 1;
                    }
                }
                else
                {
                    // Other cookies are gathered as key-plus-value strings.
                    cookieFingerprints.Add(cookie.Key + cookie.Value);
                }
            }
        }

        // Status 2 replaces the fingerprint with SHA-1 of the old one plus a new GUID, so each
        // regeneration yields a different id.
        if (status == 2)
        {
            //设置新的签名
            fingerprint = ShaHashHelper.GetSHA1($"{fingerprint}{Guid.NewGuid().ToString()}");
            device = fingerprint + "-" + IP;
        }

        //判断设备是否有类型，没有则插入类型
        if (!device.Contains("teacher") && !device.Contains("student"))
        {
            device = client + device;
        }
        //初始化新的缓存
        _memoryCache.Set<string>("device:" + fingerprint + ":" + IP, device);
        //刷新cookie中的设备号和设备信息
        httpContext.Response.Cookies.Append("device-" + client, device
            , new CookieOptions { HttpOnly = true, MaxAge = TimeSpan.FromHours(24 * 7),});
        
        // The cookie set above carries the returned device, is HttpOnly and lives seven days (168
        // hours), so each call extends the id's lifetime.
        return device;
    }
}

/*
 * Checks local host conditions: whether the process runs as a Windows administrator, which address
 * the Windows hosts file maps a domain to, and whether a certificate file is present and in date
 * in the certificate stores. CheckCertificate depends on the other two methods: IsAdministrator
 * chooses the LocalMachine or CurrentUser store location, and CheckCertificateExpired judges the
 * copy found in a store. The hosts lookup and the store searches report failures through return
 * values or console output. Errors from loading the certificate file itself propagate to the
 * caller.
 */
namespace IXRARIX.ExamServer.Helpers
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net.NetworkInformation;
    using System.Runtime.InteropServices;
    using System.Security.Principal;
    using System.Security.Cryptography.X509Certificates;

    public static class SystemScriptHelper
    {
        /// <summary>
        /// 判断是否是管理员权限
        /// </summary>
        /// <returns></returns>
        public static bool IsAdministrator()
        {
            // On any platform other than Windows this returns false without further checks, so
            // CheckCertificate searches the CurrentUser stores there.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                WindowsIdentity identity = WindowsIdentity.GetCurrent();

                WindowsPrincipal principal = new WindowsPrincipal(identity);
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }

            return false;
        }


        /// <summary>
        /// 在 Hosts 文件中查找给定域名对应的 IPv4 地址
        /// </summary>
        /// <param name="domain">需要查找的域名</param>
        /// <returns>未匹配到返回 null！(null,"错误信息") or (null,"匹配结果")</returns>
        public static (string,string) FindIpAddressForDomain(string domain)
        {
            // Stays null when no hosts line names the domain, so a null address with the normal
            // result message means not found, while a null address with the error message means
            // the file could not be read.
            string matchResults = null;
            var matchMessage = "";
            try
            {
                // 读取 hosts 文件内容
                string hostsFilePath = @"C:\Windows\System32\drivers\etc\hosts";
                // The whole file is read at once; a missing file or denied access throws and is
                // handled by the catch below.
                string[] lines = File.ReadAllLines(hostsFilePath);
                foreach (string line in lines)
                {
                    string trimmedLine = line.Trim();
                    // 过滤空行和注释行
                    if (!string.IsNullOrEmpty(trimmedLine) && !trimmedLine.StartsWith("#"))
                    {
                        // 分割每行，通常格式为 IP地址 域名
                        string[] parts = trimmedLine.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        // A usable line needs an address followed by at least one host name; a
                        // line with only an address is ignored.
                        if (parts.Length >= 2)
                        {
                            string ip = parts[0];
                            // Every field after the address is a host name or alias, so the domain
                            // can match any of them, compared without regard to case.
                            for (int i = 1; i < parts.Length; i++)
                            {
                                if (parts[i].Equals(domain, StringComparison.OrdinalIgnoreCase))
                                {
                                    matchResults = ip;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                matchMessage = $"读取文件时出错: {ex.Message}";
                return (null, matchMessage);
            }
            matchMessage = "匹配结果";
            return (matchResults, matchMessage);
        }

        /// <summary>
        /// 检查证书是否有效
        /// </summary>
        /// <param name="certificatePath">证书路径</param>
        /// <returns></returns>
        public static bool CheckCertificate(string certificatePath)
        {
            // Both flags start false, so a certificate found in no store yields false.
            bool isCertificateFound = false;
            bool isCertificateExpired = false;
            // 创建证书对象并指定证书文件路径
            var certificate = new X509Certificate2(certificatePath);

            // Stores are searched in this order, trusted roots first, and the search stops at the
            // first store that holds the thumbprint.
            StoreName[] storeNames = new StoreName[]
            {
            StoreName.Root,
            StoreName.CertificateAuthority,
            StoreName.My
            };

            foreach (var storeName in storeNames)
            {
                // Administrator rights are checked again for each store; elevated processes search
                // the LocalMachine stores, others the CurrentUser stores of the same names.
                if (IsAdministrator())
                {
                    using (var store = new X509Store(storeName, StoreLocation.LocalMachine))
                    {
                        try
                        {
                            store.Open(OpenFlags.ReadOnly);
                            var collection = store.Certificates.Find(
                                X509FindType.FindByThumbprint,
                                certificate.Thumbprint,
                                false); // false 表示不仅搜索有效证书，也搜索无效证书
                            // Matching is by thumbprint only, so the dates checked are those of
                            // the store copy, not of the file that was loaded.
                            if (collection.Count > 0)
                            {
                                isCertificateFound = true;
                                X509Certificate2 cert = collection.First();
                                isCertificateExpired = CheckCertificateExpired(cert);
                                // This break leaves the foreach over store names; the finally
                                // block and the using disposal still run first.
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            // A store that cannot be opened is logged and skipped, and the loop
                            // goes on to the next store name.
                            Console.WriteLine($"访问 {storeName} 存储区时出错: {ex.Message}");
                        }
                        finally
                        {
                            store.Close();
                        }
                    }
                }
                else
                {
                    using (X509Store store = new X509Store(storeName, StoreLocation.CurrentUser))
                    {
                        try
                        {
                            store.Open(OpenFlags.ReadOnly);
                            var collection = store.Certificates.Find(
                                X509FindType.FindByThumbprint,
                                certificate.Thumbprint,
                                false); // false 表示不仅搜索有效证书，也搜索无效证书
                            if (collection.Count > 0)
                            {
                                isCertificateFound = true;
                                X509Certificate2 cert = collection.First();
                                isCertificateExpired = CheckCertificateExpired(cert);
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"访问 {storeName} 存储区时出错: {ex.Message}");
                        }
                        finally
                        {
                            store.Close();
                        }
                    }
                }
            }

            // True only when a copy was found and the current time lies within that copy's
            // validity window.
            return isCertificateFound && !isCertificateExpired;
        }


        /// <summary>
        /// 检查证书是否过期
        /// </summary>
        /// <param name="certificate">证书</param>
        /// <returns></returns>
        public static bool CheckCertificateExpired(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)
        {
            // 获取当前时间
            DateTime currentDateTime = DateTime.Now;
            // Expired here also covers not yet valid: a certificate whose NotBefore is tomorrow
            // counts as expired just like one whose NotAfter was yesterday, and both bounds are
            // compared against local time.
            return currentDateTime<certificate.NotBefore||currentDateTime>certificate.NotAfter;
        }
    }
}

/*
 * Packs a directory tree into a ZIP archive and unpacks archives into a directory, with or without
 * a password, using SharpZipLib streams. Creation goes through CompressFolder, which walks the
 * tree recursively and writes each file as an entry under its relative path. Extraction streams
 * each entry to disk in 4096-byte chunks after GetEntryPath has confirmed the entry lands inside
 * the target directory. The public methods report their outcome as a success flag plus a message
 * instead of throwing. One extraction overload also pushes per-entry progress messages to a device
 * over a SignalR hub.
 */
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using static IXRARIX.ExamServer.DI.SignalRHost.SignalRExamServerHubExtension;
using IXRARIX.ExamServer.DI.SignalRHost;
using IXRARIX.ExamServer.Helper;
using IXRARIX.ExamServer.Models;

namespace IXRARIX.ExamServer.Helpers;
using System;
using System.IO;
using System.Threading.Tasks;


public static class ZipHelper
{
    /// <summary>
    /// 创建图片Zip文件夹
    /// </summary>
    /// <param name="sourceDirectory"></param>
    /// <param name="zipFilePath"></param>
    /// <returns></returns>
    public static (bool, string) CreateZip(string sourceDirectory, string zipFilePath)
    {
        // A missing source directory is reported before the output file is created, so no archive
        // file is started in that case.
        if (!Directory.Exists(sourceDirectory))
        {
            return (false, "源目录不存在。");
        }

        try
        {
            // File.Create overwrites any existing archive at this path, and disposing the
            // ZipOutputStream finishes the archive and closes the underlying file stream.
            using (FileStream fsOut = File.Create(zipFilePath))
            using (ZipOutputStream zipStream = new ZipOutputStream(fsOut))
            {
                zipStream.SetLevel(0); // 设置压缩级别，0 表示不压缩，9 表示压缩级别最高
                // The empty folder name places the top-level files at the root of the archive.
                CompressFolder(sourceDirectory, zipStream, "");
            }
            return (true, "ZIP 文件已成功创建");
        }
        catch (Exception ex)
        {
            // Any failure, including one partway through the tree, returns false with a fixed
            // message; a partially written archive may remain at zipFilePath.
            return (false, "创建 ZIP 文件时发生错误！");
        }
    }

    /// <summary>
    /// Follows the same flow as CreateZip but sets a password and leaves the compression level at
    /// the stream's default.
    /// </summary>
    public static (bool, string) CreatePasswordProtectedZip(string sourceDirectory, string zipFilePath, string password, IHubContext<SignalRExamServerHub> _signalRExamServerHub, IMemoryCache _memoryCache, ILogger _logger, string deviceId, EvaluationClient evaluationClient, long total)
    {
        if (!Directory.Exists(sourceDirectory))
        {
            return (false, "源目录不存在。");
        }

        try
        {
            using (FileStream fsOut = File.Create(zipFilePath))
            using (ZipOutputStream zipStream = new ZipOutputStream(fsOut))
            {
                // A password without AESKeySize protects the entries with ZipCrypto, which
                // ExtractPasswordProtectedZip reads.
                zipStream.Password = password;
                CompressFolder(sourceDirectory, zipStream, "");
            }
            return (true, "ZIP 文件已成功创建");
        }
        catch (Exception ex)
        {
            return (false, "创建 ZIP 文件时发生错误！");
        }
    }
    /// <summary>
    /// Extracts without a password; entries are written in archive order, and files already at the
    /// same paths are overwritten through File.Create.
    /// </summary>
    public static (bool, string) ExtractZip(string zipFilePath, string extractPath)
    {
        if (!File.Exists(zipFilePath))
        {
            return (false, "ZIP 文件不存在。");
        }

        try
        {
            using (ZipInputStream zipInputStream = new ZipInputStream(File.OpenRead(zipFilePath)))
            {
                ZipEntry entry;
                // GetNextEntry returns null after the last entry; each Read below returns only the
                // current entry's bytes and returns 0 once that entry is exhausted.
                while ((entry = zipInputStream.GetNextEntry()) != null)
                {
                    string fileName = entry.Name;
                    string fullPath = GetEntryPath(extractPath, fileName);
                    // Entries whose path would resolve outside extractPath are skipped without
                    // failing the whole extraction.
                    if (fullPath == null)
                    {
                        continue;
                    }

                    // Create directories if they don't exist
                    string directoryName = Path.GetDirectoryName(fullPath);
                    // Parent directories are created on demand because an archive need not contain
                    // explicit directory entries; for a directory entry such as 'img/', the full
                    // path keeps its trailing separator, so this step alone creates that
                    // directory.
                    if (!string.IsNullOrEmpty(directoryName) && !Directory.Exists(directoryName))
                    {
                        Directory.CreateDirectory(directoryName);
                    }

                    if (!entry.IsDirectory)
                    {
                        using (FileStream streamWriter = File.Create(fullPath))
                        {
                            byte[] buffer = new byte[4096];
                            int bytesRead;
                            while ((bytesRead = zipInputStream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                streamWriter.Write(buffer, 0, bytesRead);
                            }
                        }
                    }
                }
            }

            return (true, "ZIP 文件已成功解压到：" + extractPath);
        }
        catch (Exception ex)
        {
            // Unlike the create methods, this passes the exception text back in the message.
            return (false, "解压 ZIP 文件时发生错误：" + ex.Message);
        }
    }



    /// <summary>
    /// Uses the same steps as ExtractZip, with the password applied to the input stream; a wrong
    /// password surfaces as an exception and becomes a false result.
    /// </summary>
    public static (bool, string) ExtractPasswordProtectedZip(string zipFilePath, string extractPath, string password)
    {
        if (!File.Exists(zipFilePath))
        {
            return (false, "ZIP 文件不存在。");
        }

        try
        {
            using (ZipInputStream zipInputStream = new ZipInputStream(File.OpenRead(zipFilePath)))
            {
                // The password is set before the first GetNextEntry call, so it applies to every
                // entry read from this stream.
                zipInputStream.Password = password;
                ZipEntry entry;
                while ((entry = zipInputStream.GetNextEntry()) != null)
                {
                    string fileName = entry.Name;
                    string fullPath = GetEntryPath(extractPath, fileName);
                    if (fullPath == null)
                    {
                        continue;
                    }

                    // Create directories if they don't exist
                    string directoryName = Path.GetDirectoryName(fullPath);
                    if (!string.IsNullOrEmpty(directoryName) && !Directory.Exists(directoryName))
                    {
                        Directory.CreateDirectory(directoryName);
                    }

                    if (!entry.IsDirectory)
                    {
                        using (FileStream streamWriter = File.Create(fullPath))
                        {
                            byte[] buffer = new byte[4096];
                            int bytesRead;
                            while ((bytesRead = zipInputStream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                streamWriter.Write(buffer, 0, bytesRead);
                            }
                        }
                    }
                }
            }

            return (true, "ZIP 文件已成功解压到：" + extractPath);
        }
        catch (Exception ex)
        {
            return (false, "解压 ZIP 文件时发生错误：" + ex.Message);
        }
    }
    /// <summary>
    /// This overload of the password extraction also reports progress to one device through the
    /// SignalR hub before each entry is written.
    /// </summary>
    public static async Task<(bool, string)> ExtractPasswordProtectedZip(string zipFilePath, string extractPath, string password, IHubContext<SignalRExamServerHub> _signalRExamServerHub, IMemoryCache _memoryCache, ILogger _logger, string deviceId, EvaluationClient evaluationClient)
    {
        if (!File.Exists(zipFilePath))
        {
            return (false, "ZIP 文件不存在。");
        }

        try
        {
            using (ZipInputStream zipInputStream = new ZipInputStream(File.OpenRead(zipFilePath)))
            {
                zipInputStream.Password = password;
                // The progress denominator is the client's blobCount plus three; with blobCount 7,
                // messages read 1/10, 2/10 and so on.
                long blobCount = evaluationClient.blobCount + 3;
                long currCount = 0;
                ZipEntry entry;
                while ((entry = zipInputStream.GetNextEntry()) != null)
                {
                    var fileName = entry.Name;
                    string fullPath = GetEntryPath(extractPath, fileName);
                    if (fullPath == null)
                    {
                        continue;
                    }
                    // currCount is pre-incremented, so the first entry reports 1; skipped entries
                    // continue before this line and are not counted, and each message is awaited
                    // before the entry's bytes are written.
                    await _signalRExamServerHub.SendMessage(_memoryCache, _logger, deviceId, Constant._Message_grant_type_download_file, new MessageContent() { dataId = evaluationClient.id, dataName = evaluationClient.name, messageType = Constant._Message_type_message, status = Constant._Message_status_success, content = $"[进度：{++currCount}/[{blobCount}]]，正在解压：{fileName}" });

                    // Create directories if they don't exist
                    string directoryName = Path.GetDirectoryName(fullPath);
                    if (!string.IsNullOrEmpty(directoryName) && !Directory.Exists(directoryName))
                    {
                        Directory.CreateDirectory(directoryName);
                    }

                    if (!entry.IsDirectory)
                    {
                        using (FileStream streamWriter = File.Create(fullPath))
                        {
                            byte[] buffer = new byte[4096];
                            int bytesRead;
                            while ((bytesRead = zipInputStream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                streamWriter.Write(buffer, 0, bytesRead);
                            }
                        }
                    }
                }
            }

            return (true, "ZIP 文件已成功解压到：" + extractPath);
        }
        catch (Exception ex)
        {
            return (false, "解压 ZIP 文件时发生错误：" + ex.Message);
        }
    }


    /// <summary>
    /// Resolves an entry name against the extraction directory and returns null when the result
    /// would lie outside it. For base /data/out, 'img/a.png' gives /data/out/img/a.png, '../x'
    /// resolves to /data/x and is rejected, and '../out2/x' is rejected because the prefix includes
    /// the trailing separator.
    /// </summary>
    private static string GetEntryPath(string extractPath, string entryName)
    {
        // A null or empty extractPath means the current working directory.
        string basePath = Path.GetFullPath(string.IsNullOrEmpty(extractPath) ? "." : extractPath);
        string fullPath = Path.GetFullPath(Path.Combine(basePath, entryName));
        string basePrefix = Path.EndsInDirectorySeparator(basePath) ? basePath : basePath + Path.DirectorySeparatorChar;
        // The comparison is ordinal and case-sensitive, and a path equal to the base itself is
        // also accepted.
        if (!fullPath.StartsWith(basePrefix, StringComparison.Ordinal) && !string.Equals(fullPath, basePath, StringComparison.Ordinal))
        {
            return null;
        }
        return fullPath;
    }

    /// <summary>
    /// Writes each file of path as an entry named folderName plus fileName, then recurses into each
    /// subdirectory with its name appended, so the archive mirrors the tree; empty subdirectories
    /// produce no entry.
    /// </summary>
    private static void CompressFolder(string path, ZipOutputStream zipStream, string folderName)
    {
        string[] filenames = Directory.GetFiles(path);

        foreach (string file in filenames)
        {
            string fileName = Path.GetFileName(file);
            // 计算文件在ZIP中的相对路径，保留原始目录结构
            var relativePath = System.IO.Path.Combine(folderName, fileName);

            // The entry's timestamp is the time of archiving, not the file's own modification
            // time.
            ZipEntry entry = new ZipEntry(relativePath)
            {
                DateTime = DateTime.Now
            };

            // PutNextEntry opens the entry the following writes go into, and CloseEntry ends it
            // before the next one starts.
            zipStream.PutNextEntry(entry);

            using (FileStream fs = File.OpenRead(file))
            {
                byte[] buffer = new byte[4096];
                int bytesRead;
                while ((bytesRead = fs.Read(buffer, 0, buffer.Length)) > 0)
                {
                    zipStream.Write(buffer, 0, bytesRead);
                }
            }

            zipStream.CloseEntry();
        }

        string[] dirs = Directory.GetDirectories(path);

        foreach (string dir in dirs)
        {
            string dirName = Path.GetFileName(dir);
            string innerFolderName = Path.Combine(folderName, dirName);
            CompressFolder(dir, zipStream, innerFolderName);
        }
    }

    /// <summary>
    /// Uses the same traversal as the plain CompressFolder, and after each file's bytes are written
    /// it also sends a SignalR message to the device carrying the total given by the caller.
    /// </summary>
    private static async void CompressFolder(string path, ZipOutputStream zipStream, string folderName, IHubContext<SignalRExamServerHub> _signalRExamServerHub, IMemoryCache _memoryCache, ILogger _logger, string deviceId, EvaluationClient evaluationClient, long total)
    {
        string[] filenames = Directory.GetFiles(path);

        foreach (string file in filenames)
        {
            string fileName = Path.GetFileName(file);
            // 计算文件在ZIP中的相对路径，保留原始目录结构
            var relativePath = System.IO.Path.Combine(folderName, fileName);
            ZipEntry entry = new ZipEntry(relativePath)
            {
                DateTime = DateTime.Now
            };

            zipStream.PutNextEntry(entry);

            using (FileStream fs = File.OpenRead(file))
            {
                byte[] buffer = new byte[4096];
                int bytesRead;
                while ((bytesRead = fs.Read(buffer, 0, buffer.Length)) > 0)
                {
                    zipStream.Write(buffer, 0, bytesRead);
                }
            }
            // The message is sent after the file data and before CloseEntry, so it reports a file
            // whose bytes are already in the stream.
            await _signalRExamServerHub.SendMessage(_memoryCache, _logger, deviceId, Constant._Message_grant_type_download_file, new MessageContent() { dataId = evaluationClient.id, dataName = evaluationClient.name, messageType = Constant._Message_type_message, step = 6, finish = 0, total = total, status = Constant._Message_status_success, content = "文件：" + fileName + "，压缩成功！" });

            zipStream.CloseEntry();
        }

        string[] dirs = Directory.GetDirectories(path);

        foreach (string dir in dirs)
        {
            string dirName = Path.GetFileName(dir);
            string innerFolderName = Path.Combine(folderName, dirName);
            // Subdirectories recurse into this progress overload with the same hub, device and
            // total, so files at every depth are reported.
            CompressFolder(dir, zipStream, innerFolderName, _signalRExamServerHub, _memoryCache, _logger, deviceId, evaluationClient, total);
        }
    }
}

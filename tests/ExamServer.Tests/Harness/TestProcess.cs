/*
 * Starts the repository's built programs as child processes for the tests and finds paths inside
 * the repository. TestProcess runs a compiled dll with dotnet on a loopback URL and logs both
 * output streams. Callers poll it with WaitReadyAsync until a path answers 200 before using it.
 * Repo locates the repository root once, and every dll path depends on it; Poll is the shared wait
 * loop for conditions other processes make true.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;

namespace ExamServer.Tests.Harness
{
    /// <summary>
    /// A program of this repository started with dotnet on the given loopback port, or a free one
    /// for 0, its output kept in a log file; killed by Stop or on dispose.
    /// </summary>
    public sealed class TestProcess : IDisposable
    {
        private readonly Process _process;

        public TestProcess(string projectDir, string assembly, string workingDir, string logFile, IDictionary<string, string> env, int port, params string[] args)
        {
            // A port of 0 picks a free one; a caller that must come back on the same address
            // passes the old port, as the cloud restart does.
            Port = port > 0 ? port : FreePort();
            BaseUrl = $"http://127.0.0.1:{Port}";
            // The dll comes from the build output of the test assembly's own configuration, or
            // Debug when none is recorded, so the programs must already be built that way.
            string configuration = typeof(TestProcess).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>()?.Configuration ?? "Debug";
            string dll = Path.Combine(Repo.Root, projectDir, "bin", configuration, "net10.0", assembly + ".dll");
            var startInfo = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = workingDir,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            startInfo.ArgumentList.Add(dll);
            startInfo.ArgumentList.Add("--urls");
            startInfo.ArgumentList.Add(BaseUrl);
            foreach (var arg in args) startInfo.ArgumentList.Add(arg);
            foreach (var (key, value) in env) startInfo.Environment[key] = value;
            // Both streams share one synchronized writer because their events arrive on different
            // threads; AutoFlush lets the log be read while the process runs.
            var log = TextWriter.Synchronized(new StreamWriter(logFile) { AutoFlush = true });
            _process = new Process { StartInfo = startInfo };
            _process.OutputDataReceived += (_, e) => { if (e.Data != null) log.WriteLine(e.Data); };
            _process.ErrorDataReceived += (_, e) => { if (e.Data != null) log.WriteLine(e.Data); };
            _process.Start();
            // Asynchronous reading keeps a talkative child from blocking on a full pipe.
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public int Port { get; }

        public string BaseUrl { get; }

        public bool HasExited => _process.HasExited;

        /// <summary>Polls the path until it answers 200, for at most the given time.</summary>
        public async Task WaitReadyAsync(string path, TimeSpan timeout)
        {
            using var http = new HttpClient();
            var until = DateTime.UtcNow + timeout;
            // Stopping on exit makes a program that crashes at start fail at once instead of after
            // the whole timeout.
            while (DateTime.UtcNow < until && !_process.HasExited)
            {
                try
                {
                    // While the program is still starting the connection is refused and throws
                    // HttpRequestException, which is swallowed so polling goes on.
                    if ((await http.GetAsync(BaseUrl + path)).StatusCode == HttpStatusCode.OK) return;
                }
                catch (HttpRequestException)
                {
                }
                await Task.Delay(200);
            }
            throw new InvalidOperationException($"{BaseUrl}{path} did not answer");
        }

        public void Stop()
        {
            if (!_process.HasExited)
            {
                // Kill(true) takes down the whole process tree, not just the dotnet host.
                _process.Kill(true);
                _process.WaitForExit(10000);
            }
        }

        public void Dispose()
        {
            Stop();
            _process.Dispose();
        }

        private static int FreePort()
        {
            // Binding to port 0 lets the system choose an unused port, which is read back and
            // released for the child to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    public static class Repo
    {
        public static readonly string Root = Find();

        public static string TestData(params string[] parts) => Path.Combine(new[] { AppContext.BaseDirectory, "Data" }.Concat(parts).ToArray());

        private static string Find()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // The root is the first ancestor of the test output folder holding stubs/CloudStandIn;
            // finding none throws when Repo is first used.
            while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "stubs", "CloudStandIn")))
                dir = dir.Parent;
            return dir?.FullName ?? throw new InvalidOperationException("repository root not found");
        }
    }

    /// <summary>
    /// Polls a condition until it holds, for at most the given time.
    /// </summary>
    public static class Poll
    {
        public static async Task<bool> UntilAsync(Func<bool> condition, int seconds = 30)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until)
            {
                if (condition()) return true;
                await Task.Delay(200);
            }
            // A last check after the deadline counts a condition that came true during the final
            // delay; with zero seconds it is the only check.
            return condition();
        }
    }
}

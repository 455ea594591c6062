using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace VelnoVio.Tests
{
    /// <summary>
    /// Starts the IxnoTec stand-in on 127.0.0.1 and points the plugin at it, with its settings file and
    /// Mono's key store in a new temporary folder.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        public readonly string Address;
        public readonly string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly Process _service;

        public ServiceFixture()
        {
            // Port 0 makes the operating system pick a free port; the listener is stopped right
            // away so the service can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Address = "http://127.0.0.1:" + ((IPEndPoint) listener.LocalEndpoint).Port + "/";
            listener.Stop();
            // The service path is derived from the test output folder by swapping the project path
            // and the net48 target for net10.0.
            var service = Path.Combine(AppDomain.CurrentDomain.BaseDirectory
                .Replace(Path.Combine("tests", "VelnoVio.Tests"), Path.Combine("stubs", "IxnoTec"))
                .Replace("net48", "net10.0"), "IxnoTec.dll");
            _service = Process.Start(new ProcessStartInfo("dotnet",
                $"\"{service}\" --urls {Address} --user me@example.com --password secret") {UseShellExecute = false});
            Environment.SetEnvironmentVariable("IXNOTEC_URL", Address);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Folder).FullName);
            // Polls the root page after 100 ms pauses. The first 100 WebExceptions are caught; the
            // 101st is not, so it fails the fixture after about ten seconds.
            for (var tries = 0;; tries++)
            {
                try
                {
                    Get("");
                    return;
                }
                catch (WebException) when (tries < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public string Get(string path) => new WebClient().DownloadString(Address + path);

        public void Dispose()
        {
            _service.Kill();
            Directory.Delete(Folder, true);
        }
    }
}

// Stand-in for the program's content backend, a server that can't be had: a small HTTP server on
// 127.0.0.1 that answers a GET with the file of that path in its data folder (the query is not
// part of the path), and 404 when there is none. The example and the tests make the folder.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Backend {
    public sealed class BackendServer : IDisposable {
        readonly string _dataFolder;
        readonly HttpListener _listener = new HttpListener();

        /// <summary>Serves the folder on a free port of this machine.</summary>
        public BackendServer(string dataFolder) {
            _dataFolder = Path.GetFullPath(dataFolder);
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Address = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(Address);
            _listener.Start();
            Task.Run(Serve);
        }

        public string Address { get; }

        async Task Serve() {
            while (_listener.IsListening) {
                HttpListenerContext context;
                try {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening) {
                    return;
                }
                var path = Path.GetFullPath(Path.Combine(_dataFolder, Uri.UnescapeDataString(context.Request.Url.AbsolutePath.TrimStart('/'))));
                var response = context.Response;
                if (context.Request.HttpMethod == "GET" && path.StartsWith(_dataFolder) && File.Exists(path)) {
                    var bytes = await File.ReadAllBytesAsync(path);
                    response.ContentLength64 = bytes.Length;
                    await response.OutputStream.WriteAsync(bytes);
                }
                else {
                    response.StatusCode = 404;
                }
                response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}

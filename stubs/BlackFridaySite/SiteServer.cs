// Stand-in for the deals site www.blackfriday.info and the web search API at ajax.googleapis.com,
// which DataProvider calls by fixed address. It listens on 127.0.0.1 only and is reached as the
// app's HTTP proxy (http_proxy), so requests arrive with their full address; it answers GET with
// the pages that Site builds from the data file, one request a connection.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace BlackFridaySite
{
    public class SiteServer : IDisposable
    {
        private readonly Site _site;
        private readonly TcpListener _listener;

        public SiteServer(string dataFile, int port)
        {
            _site = new Site(dataFile);
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Task.Run(Accept);
        }

        public int Port
        {
            get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        public void Dispose()
        {
            _listener.Stop();
        }

        private async Task Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                var reader = new StreamReader(stream, Encoding.ASCII);
                var requestLine = (reader.ReadLine() ?? string.Empty).Split(' ');
                var host = string.Empty;
                string header;
                while (!string.IsNullOrEmpty(header = reader.ReadLine()))
                {
                    if (header.StartsWith("Host:", StringComparison.OrdinalIgnoreCase))
                        host = header.Substring(5).Trim();
                }

                Uri uri;
                var answer = requestLine.Length == 3 && Uri.TryCreate(new Uri("http://" + host), requestLine[1], out uri)
                    ? _site.Answer(uri)
                    : null;
                var body = Encoding.UTF8.GetBytes(answer.HasValue ? answer.Value.Value : "Not found");
                var head = string.Format("HTTP/1.1 {0}\r\nContent-Type: {1}; charset=utf-8\r\nContent-Length: {2}\r\nConnection: close\r\n\r\n",
                    answer.HasValue ? "200 OK" : "404 Not Found", answer.HasValue ? answer.Value.Key : "text/plain", body.Length);
                var headBytes = Encoding.ASCII.GetBytes(head);
                stream.Write(headBytes, 0, headBytes.Length);
                stream.Write(body, 0, body.Length);
            }
        }
    }
}

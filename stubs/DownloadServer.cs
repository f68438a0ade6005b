// Stand-in for the file hosts that the programs download from (files.example, dl.google.com,
// www.google.cn). It is reached only as the HTTPS proxy that DownloadEngine reads from HTTPS_PROXY:
// each CONNECT host:443 is answered, then TLS is spoken as that host with a certificate signed by
// the CA that stubs/layout makes. Files come from a folder laid out as <host>/<path>; a path that is
// a folder serves index.html, or else its one file; anything missing is a 404.
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

internal sealed class DownloadServer : IDisposable
{
    private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    private readonly X509Certificate2 certificate;
    private readonly string served;

    public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

    public DownloadServer(string served, string pfx)
    {
        this.served = Path.GetFullPath(served);
        certificate = new X509Certificate2(pfx, "");
        listener.Start();
        new Thread(Accept) { IsBackground = true }.Start();
    }

    private void Accept()
    {
        try
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }
        catch (SocketException) { }
        catch (ObjectDisposedException) { }
    }

    private static string[] ReadHead(Stream stream)
    {
        var head = new MemoryStream();
        while (!Encoding.ASCII.GetString(head.ToArray()).EndsWith("\r\n\r\n"))
        {
            int value = stream.ReadByte();
            if (value < 0) return null;
            head.WriteByte((byte)value);
        }
        return Encoding.UTF8.GetString(head.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
    }

    private static void Write(Stream stream, string text)
    {
        byte[] data = Encoding.UTF8.GetBytes(text);
        stream.Write(data, 0, data.Length);
    }

    private void Serve(TcpClient client)
    {
        try
        {
            using (client)
            using (NetworkStream network = client.GetStream())
            {
                string[] connect = ReadHead(network);
                if (connect == null) return;
                string[] target = connect[0].Split(' ');
                if (target[0] != "CONNECT" || !target[1].EndsWith(":443"))
                {
                    Write(network, "HTTP/1.1 405 Method Not Allowed\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                    return;
                }
                string host = target[1].Substring(0, target[1].Length - 4).ToLowerInvariant();
                Write(network, "HTTP/1.1 200 Connection established\r\n\r\n");
                using (var tls = new SslStream(network))
                {
                    tls.AuthenticateAsServer(certificate);
                    string[] request = ReadHead(tls);
                    if (request == null) return;
                    string path = Uri.UnescapeDataString(request[0].Split(' ')[1].Split('?')[0]);
                    string file = Find(Path.Combine(served, host) + path);
                    if (file == null)
                    {
                        Write(tls, "HTTP/1.1 404 Not Found\r\nContent-Type: text/plain\r\nContent-Length: 9\r\nConnection: close\r\n\r\nNot found");
                        return;
                    }
                    using (FileStream input = File.OpenRead(file))
                    {
                        string name = Path.GetFileName(file);
                        Write(tls, "HTTP/1.1 200 OK\r\nContent-Length: " + input.Length +
                            "\r\nContent-Type: " + (name.EndsWith(".html") ? "text/html; charset=utf-8" : "application/octet-stream") +
                            (name.EndsWith(".html") ? "" : "\r\nContent-Disposition: attachment; filename*=UTF-8''" + Uri.EscapeDataString(name)) +
                            "\r\nConnection: close\r\n\r\n");
                        if (request[0].StartsWith("GET ")) input.CopyTo(tls);
                    }
                }
            }
        }
        // A client that hangs up, or fails the handshake, ends its own connection only.
        catch (Exception) { }
    }

    private string Find(string path)
    {
        path = Path.GetFullPath(path);
        if (!path.StartsWith(served + Path.DirectorySeparatorChar)) return null;
        if (File.Exists(path)) return path;
        if (!Directory.Exists(path)) return null;
        string index = Path.Combine(path, "index.html");
        if (File.Exists(index)) return index;
        string[] files = Directory.GetFiles(path);
        return files.Length == 1 ? files[0] : null;
    }

    public void Dispose() { listener.Stop(); }

    // stubs/start runs this with the served folder and the PFX, and reads the port it prints.
    private static void Main(string[] args)
    {
        using (var server = new DownloadServer(args[0], args[1]))
        {
            Console.WriteLine(server.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}

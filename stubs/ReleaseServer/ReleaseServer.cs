// Stand-in for the release server https://downloads.example, which can't be had here.
// `mono ReleaseServer.exe PORT FOLDER` listens on 127.0.0.1:PORT (0 takes a free port) and prints
// the port as its first line. A client that uses it as its http_proxy sends
// CONNECT downloads.example:443; inside that tunnel it speaks TLS with FOLDER/server.pfx and
// answers GET /release.php with the highest version in FOLDER/releases, and
// GET /releases/<name> with that file.
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

static class ReleaseServer
{
    const string Prefix = "GroundControl-", Suffix = "-Setup.exe";
    static string _releases;
    static X509Certificate2 _cert;

    static void Main(string[] args)
    {
        _cert = new X509Certificate2(Path.Combine(args[1], "server.pfx"), "");
        _releases = Directory.CreateDirectory(Path.Combine(args[1], "releases")).FullName;
        TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        Console.WriteLine(((IPEndPoint)listener.LocalEndpoint).Port);
        while (true) {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    static void Serve(TcpClient client)
    {
        try {
            using (client)
            using (NetworkStream net = client.GetStream()) {
                string request = ReadRequestLine(net);
                if (!string.Equals(request, "CONNECT downloads.example:443 HTTP/1.1", StringComparison.OrdinalIgnoreCase)) {
                    Write(net, "HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\n\r\n");
                    return;
                }
                Write(net, "HTTP/1.1 200 Connection established\r\n\r\n");
                using (SslStream tls = new SslStream(net)) {
                    tls.AuthenticateAsServer(_cert, false, SslProtocols.Tls12, false);
                    while ((request = ReadRequestLine(tls)) != null) { Answer(tls, request.Split(' ')); }
                }
            }
        }
        catch (Exception) { /* the client went away: this connection ends, the server goes on */ }
    }

    static void Answer(Stream s, string[] request)
    {
        string path = request.Length == 3 && request[0] == "GET" ? request[1] : "";
        if (path == "/release.php") {
            byte[] body = Encoding.UTF8.GetBytes(ReleaseJson());
            Write(s, Head("200 OK", "application/json", body.Length));
            s.Write(body, 0, body.Length);
            return;
        }
        string name = path.StartsWith("/releases/", StringComparison.Ordinal) ? path.Substring(10) : "";
        string file = Path.Combine(_releases, name);
        if (name.Length == 0 || name.Contains("/") || !File.Exists(file)) {
            Write(s, Head("404 Not Found", "text/plain", 0));
            return;
        }
        using (FileStream fs = File.OpenRead(file)) {
            Write(s, Head("200 OK", "application/octet-stream", fs.Length));
            fs.CopyTo(s);
        }
    }

    static string ReleaseJson()
    {
        string newest = null;
        Version highest = null;
        foreach (string file in Directory.GetFiles(_releases, Prefix + "*" + Suffix)) {
            string name = Path.GetFileName(file);
            string version = name.Substring(Prefix.Length, name.Length - Prefix.Length - Suffix.Length);
            Version parsed;
            if (Version.TryParse(version, out parsed) && (highest == null || parsed > highest)) { highest = parsed; newest = version; }
        }
        return newest == null ? "{\"ok\":false}"
            : "{\"ok\":true,\"version\":\"" + newest + "\",\"setup_url\":\"https://downloads.example/releases/" + Prefix + newest + Suffix + "\"}";
    }

    // The request line of the next request; its headers are read and left aside. Null at the end.
    static string ReadRequestLine(Stream s)
    {
        StringBuilder head = new StringBuilder();
        int b;
        while ((b = s.ReadByte()) >= 0) {
            head.Append((char)b);
            if (head.Length >= 4 && head.ToString(head.Length - 4, 4) == "\r\n\r\n") {
                return head.ToString().Split('\r')[0];
            }
        }
        return null;
    }

    static string Head(string status, string type, long length)
    {
        return "HTTP/1.1 " + status + "\r\nContent-Type: " + type + "\r\nContent-Length: " + length + "\r\n\r\n";
    }

    static void Write(Stream s, string text)
    {
        byte[] bytes = Encoding.ASCII.GetBytes(text);
        s.Write(bytes, 0, bytes.Length);
    }
}

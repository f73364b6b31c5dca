// Stand-in for the Dorvirex game server: serves the launcher's https hosts from this machine.
// Kestrel listens on 127.0.0.1 with a self-signed certificate naming those hosts (trusted in the
// current user's Root store), and a loopback HTTP proxy tunnels CONNECT host:443 to it. Point
// HttpClient.DefaultProxy at ProxyUri before the launcher's first request.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;

namespace DorvirexBackend;

public class Backend
{
    public static readonly string[] Hosts =
    {
        "api.dorvirex.example", "api.launcher.example", "api.launcher-backend.example", "builds.launcher.example"
    };

    const string Subject = "CN=Dorvirex stand-in server";

    public BackendState State { get; } = BackendState.Load();
    public Uri ProxyUri { get; private set; }

    WebApplication App;
    TcpListener Proxy;
    int HttpsPort;

    public static async Task<Backend> Start()
    {
        Backend Server = new();
        X509Certificate2 Certificate = CreateTrustedCertificate();

        WebApplicationBuilder Builder = WebApplication.CreateSlimBuilder();
        Builder.Logging.ClearProviders();
        Builder.WebHost.ConfigureKestrel(Options =>
            Options.Listen(IPAddress.Loopback, 0, Listen => Listen.UseHttps(Certificate)));
        Server.App = Builder.Build();
        Routes.Map(Server.App, Server.State);
        await Server.App.StartAsync();
        Server.HttpsPort = new Uri(Server.App.Urls.First()).Port;

        Server.Proxy = new TcpListener(IPAddress.Loopback, 0);
        Server.Proxy.Start();
        Server.ProxyUri = new Uri($"http://127.0.0.1:{((IPEndPoint)Server.Proxy.LocalEndpoint).Port}");
        _ = Server.AcceptTunnels();
        return Server;
    }

    public async Task Stop()
    {
        Proxy.Stop();
        await App.StopAsync();
    }

    static X509Certificate2 CreateTrustedCertificate()
    {
        using RSA Key = RSA.Create(2048);
        CertificateRequest Request = new(Subject, Key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        SubjectAlternativeNameBuilder Names = new();
        foreach (string Host in Hosts) Names.AddDnsName(Host);
        Request.CertificateExtensions.Add(Names.Build());
        Request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));

        using X509Certificate2 Created = Request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        X509Certificate2 Certificate = X509CertificateLoader.LoadPkcs12(Created.Export(X509ContentType.Pfx), null);

        // Replaces the certificate of an earlier run, so the store doesn't fill up.
        using X509Store Store = new(StoreName.Root, StoreLocation.CurrentUser);
        Store.Open(OpenFlags.ReadWrite);
        foreach (X509Certificate2 Old in Store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, Subject, false))
            Store.Remove(Old);
        Store.Add(X509CertificateLoader.LoadCertificate(Certificate.Export(X509ContentType.Cert)));
        return Certificate;
    }

    async Task AcceptTunnels()
    {
        while (true)
        {
            TcpClient Client;
            try { Client = await Proxy.AcceptTcpClientAsync(); }
            catch { return; } // stopped
            _ = Tunnel(Client);
        }
    }

    // Answers "CONNECT host:443" and then copies bytes both ways to the Kestrel port.
    async Task Tunnel(TcpClient Client)
    {
        using (Client)
        {
            try
            {
                NetworkStream Incoming = Client.GetStream();
                string Head = await ReadHead(Incoming);
                if (!Head.StartsWith("CONNECT ", StringComparison.OrdinalIgnoreCase) || State.Down)
                    return;

                using TcpClient Upstream = new();
                await Upstream.ConnectAsync(IPAddress.Loopback, HttpsPort);
                await Incoming.WriteAsync("HTTP/1.1 200 Connection Established\r\n\r\n"u8.ToArray());
                NetworkStream Outgoing = Upstream.GetStream();
                await Task.WhenAny(Incoming.CopyToAsync(Outgoing), Outgoing.CopyToAsync(Incoming));
            }
            catch
            {
                // The launcher hung up.
            }
        }
    }

    static async Task<string> ReadHead(Stream Stream)
    {
        List<byte> Head = new();
        byte[] One = new byte[1];
        while (Head.Count < 8192 && await Stream.ReadAsync(One) == 1)
        {
            Head.Add(One[0]);
            int N = Head.Count;
            if (N >= 4 && Head[N - 4] == '\r' && Head[N - 3] == '\n' && Head[N - 2] == '\r' && Head[N - 1] == '\n')
                break;
        }
        return System.Text.Encoding.ASCII.GetString(Head.ToArray());
    }
}

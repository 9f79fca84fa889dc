// A stand-in for Microsoft's cloud, for running and testing bale on a machine that can't reach it: not Microsoft's
// service. It is an HTTP CONNECT proxy on loopback that tunnels login.microsoftonline.com and graph.microsoft.com
// (and no other host) to its own HTTPS endpoint, whose certificate comes from a CA it makes at start and writes
// as a PEM file. bale and MSAL reach it unchanged through HTTPS_PROXY and SSL_CERT_FILE, which it prints.
// Usage: dotnet run --project stubs/CloudStandIn -- [proxy port, default 8888, 0 for any] [CA file]
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using CloudStandIn;

var proxyPort = args.Length > 0 ? int.Parse(args[0]) : 8888;
var caFile = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "cloud-stand-in-ca.pem"));
string[] hosts = ["login.microsoftonline.com", "graph.microsoft.com"];

var now = DateTimeOffset.UtcNow;
using var caKey = RSA.Create(2048);
var caRequest = new CertificateRequest("CN=Cloud stand-in CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
using var ca = caRequest.CreateSelfSigned(now.AddDays(-1), now.AddYears(1));
using var serverKey = RSA.Create(2048);
var serverRequest = new CertificateRequest("CN=" + hosts[0], serverKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var names = new SubjectAlternativeNameBuilder();
foreach (var host in hosts) names.AddDnsName(host);
serverRequest.CertificateExtensions.Add(names.Build());
serverRequest.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new("1.3.6.1.5.5.7.3.1")], false));
using var issued = serverRequest.Create(ca, now.AddDays(-1), now.AddDays(30), RandomNumberGenerator.GetBytes(8));
var server = issued.CopyWithPrivateKey(serverKey);
File.WriteAllText(caFile, ca.ExportCertificatePem());

var cloud = Cloud.Load(Path.Combine(AppContext.BaseDirectory, "data.json"));
var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0, l => l.UseHttps(server)));
var app = builder.Build();
SignIn.Map(app, cloud);
Graph.Map(app, cloud);
await app.StartAsync();
var httpsPort = new Uri(app.Urls.First()).Port;

var proxy = new TcpListener(IPAddress.Loopback, proxyPort);
proxy.Start();
Console.WriteLine($"export HTTPS_PROXY=http://127.0.0.1:{((IPEndPoint)proxy.LocalEndpoint).Port}");
Console.WriteLine($"export SSL_CERT_FILE={caFile}");
try
{
    while (true) _ = Tunnel(await proxy.AcceptTcpClientAsync(app.Lifetime.ApplicationStopping));
}
catch (OperationCanceledException)
{
    await app.StopAsync();
}

// One CONNECT: the request head is read byte by byte, so nothing of the TLS that follows is taken with it.
async Task Tunnel(TcpClient client)
{
    using var _ = client;
    var stream = client.GetStream();
    var head = new StringBuilder();
    var one = new byte[1];
    while (!head.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(one) == 1) head.Append((char)one[0]);
    var line = head.ToString().Split(' ');
    if (line.Length < 3 || line[0] != "CONNECT" || !hosts.Contains(line[1].Split(':')[0].ToLowerInvariant()))
    {
        await stream.WriteAsync("HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\n\r\n"u8.ToArray());
        return;
    }
    using var upstream = new TcpClient();
    await upstream.ConnectAsync(IPAddress.Loopback, httpsPort);
    await stream.WriteAsync("HTTP/1.1 200 Connection Established\r\n\r\n"u8.ToArray());
    await Task.WhenAny(stream.CopyToAsync(upstream.GetStream()), upstream.GetStream().CopyToAsync(stream));
}

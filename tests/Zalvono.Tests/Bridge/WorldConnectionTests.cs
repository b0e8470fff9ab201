using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace Zalvono.Tests.Bridge;

public class WorldConnectionTests
{
    static X509Certificate2 Certificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
    }

    static async Task<Exception?> Open(object profile, X509Certificate2? served = null)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var json = JsonSerializer.SerializeToElement(profile).GetRawText().Replace("\"$port\"", port.ToString());
        var server = Task.Run(async () =>
        {
            using var accepted = await listener.AcceptTcpClientAsync();
            using var tls = new SslStream(accepted.GetStream());
            try { await tls.AuthenticateAsServerAsync(served!); } catch (Exception) { }
        });
        try
        {
            using var client = new TcpClient();
            await using var stream = await WorldConnection.Open(client, JsonDocument.Parse(json).RootElement, true, CancellationToken.None);
            return null;
        }
        catch (Exception exception) { return exception; }
        finally { listener.Stop(); }
    }

    [Fact]
    public async Task ATlsProfileConnectsOnlyWithItsPinAndHostName()
    {
        using var certificate = Certificate();
        var pin = Convert.ToHexStringLower(certificate.GetCertHash(HashAlgorithmName.SHA256));
        Assert.Null(await Open(new { port = "$port", host = "localhost", transport = "tls", certificateSha256 = pin }, certificate));
        Assert.NotNull(await Open(new { port = "$port", host = "localhost", transport = "tls", certificateSha256 = new string('0', 64) }, certificate));
        Assert.NotNull(await Open(new { port = "$port", host = "127.0.0.1", transport = "tls", certificateSha256 = pin }, certificate));
    }

    [Fact]
    public async Task APlainProfileIsRefusedOffLoopback()
    {
        var refused = await Open(new { port = 17000, host = "localhost" });
        Assert.IsType<InvalidDataException>(refused);
    }
}

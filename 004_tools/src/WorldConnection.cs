/*
 * Opens the client stream for a world connection described by a JSON profile: either plain TCP to
 * loopback or TLS to a named host. Open checks port, host, transport and pin before connecting,
 * and links the caller's token to a connect timeout. For TLS it wraps the socket in an SslStream
 * whose callback accepts a certificate only when its SHA-256 hash equals the pinned value. An
 * IOException during the handshake is rethrown wrapped in WorldHandshakeInterrupted; WorldLinkLost
 * is the same kind of wrapper with a general connection message.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

internal sealed class WorldHandshakeInterrupted(IOException inner) : IOException("World TLS connection interrupted during handshake", inner);
internal sealed class WorldLinkLost(IOException inner) : IOException("World connection interrupted", inner);

internal static class WorldConnection
{
    /// <summary>Open the stream to a server game's world port. TLS is negotiated only for a
    /// Steam-authenticated account, and the server certificate is trusted only by its SHA-256 pin
    /// together with a matching hostname. A profile without transport stays plaintext and is
    /// allowed only on loopback.</summary>
    internal static async Task<Stream> Open(TcpClient client, JsonElement profile, bool steamAccount,
        CancellationToken cancel, TimeSpan? connectTimeout = null)
    {
        // GetProperty throws when port is absent, and GetInt32 throws when port is not an integer.
        int port = profile.GetProperty("port").GetInt32();
        if (port is < 1 or > 65535) throw new InvalidDataException("Invalid world port");
        // A missing host defaults to loopback. A null host string becomes empty, which fails both
        // the loopback comparison and CheckHostName.
        string host = profile.TryGetProperty("host", out var hostEl) ? hostEl.GetString() ?? "" : "127.0.0.1";
        string? transport = profile.TryGetProperty("transport", out var t) ? t.GetString() : null;
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        // The same token bounds both the TCP connect and the TLS handshake; the default is 10
        // seconds.
        limit.CancelAfter(connectTimeout ?? TimeSpan.FromSeconds(10));
        if (transport is null)
        {
            if (host != "127.0.0.1" || profile.TryGetProperty("certificateSha256", out _))
                throw new InvalidDataException("Plain world connections require loopback");
            await client.ConnectAsync(IPAddress.Loopback, port, limit.Token);
            return client.GetStream();
        }
        if (transport != "tls" || !steamAccount || Uri.CheckHostName(host) == UriHostNameType.Unknown
            || !profile.TryGetProperty("certificateSha256", out var fingerprintEl)
            || fingerprintEl.ValueKind != JsonValueKind.String)
            throw new InvalidDataException("Invalid TLS world profile");
        var pin = fingerprintEl.GetString()!;
        // Exactly 64 lowercase hex digits, the length of a 32-byte SHA-256 digest.
        if (pin.Length != 64 || !pin.All(c =>
                c is >= '0' and <= '9' or >= 'a' and <= 'f'))
            throw new InvalidDataException("Invalid world certificate pin");
        var expected = Convert.FromHexString(pin);
        await client.ConnectAsync(host, port, limit.Token);
        var tls = new SslStream(client.GetStream(), leaveInnerStreamOpen: false,
            (_, certificate, chain, errors) =>
        {
            // Chain errors alone are tolerated because trust rests on the pin; a missing
            // certificate or a name mismatch rejects. The hostname is checked again here with no
            // common-name fallback.
            if (certificate is not X509Certificate2 cert || (errors & ~SslPolicyErrors.RemoteCertificateChainErrors) != 0
                || !CryptographicOperations.FixedTimeEquals(cert.GetCertHash(HashAlgorithmName.SHA256), expected)
                || !cert.MatchesHostname(host, allowWildcards: true, allowCommonName: false))
                return false;
            var now = DateTime.UtcNow;
            if (now < cert.NotBefore.ToUniversalTime() || now > cert.NotAfter.ToUniversalTime()) return false;
            // Only the UntrustedRoot and PartialChain statuses are allowed, so self-signed or
            // unchained certificates pass while any other status fails.
            return chain != null && chain.ChainStatus.All(status =>
                (status.Status & ~(X509ChainStatusFlags.UntrustedRoot
                    | X509ChainStatusFlags.PartialChain)) == 0);
        });
        try
        {
            // With revocation and downloads off, the chain is built only from the certificates
            // presented, with no network access.
            var chainPolicy = new X509ChainPolicy
            {
                RevocationMode = X509RevocationMode.NoCheck,
                DisableCertificateDownloads = true,
            };
            // Asks chain building to require the server-authentication extended key usage; a
            // mismatch shows up as a chain status that the callback rejects.
            chainPolicy.ApplicationPolicy.Add(new Oid("1.3.6.1.5.5.7.3.1"));
            await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = host,
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                CertificateChainPolicy = chainPolicy,
                AllowRenegotiation = false,
                AllowTlsResume = false,
            }, limit.Token);
            // Copies the socket's timeouts to the TLS stream; zero or negative means no timeout.
            tls.ReadTimeout = client.ReceiveTimeout > 0 ? client.ReceiveTimeout : Timeout.Infinite;
            tls.WriteTimeout = client.SendTimeout > 0 ? client.SendTimeout : Timeout.Infinite;
            return tls;
        }
        catch (IOException error)
        {
            // Disposing tls also closes the TCP stream because leaveInnerStreamOpen is false.
            // Other exceptions, such as cancellation from the timeout, get the same disposal and
            // are rethrown unchanged.
            await tls.DisposeAsync();
            throw new WorldHandshakeInterrupted(error);
        }
        catch { await tls.DisposeAsync(); throw; }
    }
}

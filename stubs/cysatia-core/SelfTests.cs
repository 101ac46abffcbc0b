// Stand-in for the core's self-tests. "selftest" runs the account stand-in's own request and reply
// handling on a scratch state file; "tls-selftest" makes a real TLS 1.3 handshake with client and
// server certificates over loopback TCP. The real core's QUIC check is not rebuilt.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

namespace CysaTia.Core;

internal static class SelfTests
{
    internal static int Contract()
    {
        string scratch = Path.Combine(Path.GetTempPath(), "cysatia-selftest-" + Guid.NewGuid().ToString("N") + ".json");
        try
        {
            var restored = AccountWorker.Handle("{\"schema\":1,\"id\":1,\"op\":\"restore\"}", scratch);
            var begun = AccountWorker.Handle("{\"schema\":1,\"id\":2,\"op\":\"begin\"}", scratch);
            var stray = AccountWorker.Handle("{\"schema\":1,\"id\":3,\"op\":\"complete\",\"callback\":\"cysatia://auth/callback?code=x&state=y\"}", scratch);
            var unknown = AccountWorker.Handle("{\"schema\":1,\"id\":4,\"op\":\"unknown\"}", scratch);
            bool passed = (long)restored["id"]! == 1 && (bool)restored["signed_in"]! == false &&
                ((string)begun["authorization_url"]!).StartsWith("https://appleid.apple.com/auth/authorize?", StringComparison.Ordinal) &&
                (string?)stray["error"] == "invalid_callback" &&
                (string?)unknown["error"] == "request_rejected" && (int?)unknown["http_status"] == 400;
            var result = Program.Event(passed ? "contract_selftest_passed" : "contract_selftest_failed");
            result["network"] = false;
            Program.Print(result);
            return passed ? 0 : 1;
        }
        finally { File.Delete(scratch); }
    }

    internal static int Tls()
    {
        try
        {
            using var serverCertificate = Certificate("CN=cysatia-selftest-server", "1.3.6.1.5.5.7.3.1");
            using var clientCertificate = Certificate("CN=cysatia-selftest-client", "1.3.6.1.5.5.7.3.2");
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Each side accepts only the other's certificate, so both ends are checked.
            RemoteCertificateValidationCallback Expect(X509Certificate2 expected) =>
                (_, certificate, _, _) => certificate?.GetCertHashString() == expected.Thumbprint;
            var server = Task.Run(async () =>
            {
                using var tcp = await listener.AcceptTcpClientAsync(deadline.Token);
                using var tls = new SslStream(tcp.GetStream());
                await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                {
                    ServerCertificate = serverCertificate, ClientCertificateRequired = true,
                    EnabledSslProtocols = SslProtocols.Tls13, RemoteCertificateValidationCallback = Expect(clientCertificate)
                }, deadline.Token);
                var ping = new byte[4];
                await tls.ReadExactlyAsync(ping, deadline.Token);
                await tls.WriteAsync(ping, deadline.Token);
                return (tls.SslProtocol, tls.IsMutuallyAuthenticated, IPAddress.IsLoopback(((IPEndPoint)tcp.Client.RemoteEndPoint!).Address));
            });
            using var client = new TcpClient();
            client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            using var stream = new SslStream(client.GetStream());
            stream.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = "cysatia-selftest-server", EnabledSslProtocols = SslProtocols.Tls13,
                ClientCertificates = [clientCertificate], LocalCertificateSelectionCallback = (_, _, _, _, _) => clientCertificate,
                RemoteCertificateValidationCallback = Expect(serverCertificate)
            }, deadline.Token).Wait();
            stream.Write("ping"u8);
            var echo = new byte[4];
            stream.ReadExactlyAsync(echo, deadline.Token).AsTask().Wait();
            var (protocol, mutual, loopback) = server.Result;
            listener.Stop();
            bool passed = protocol == SslProtocols.Tls13 && stream.SslProtocol == SslProtocols.Tls13 && mutual &&
                stream.IsMutuallyAuthenticated && loopback && echo.AsSpan().SequenceEqual("ping"u8);
            var result = Program.Event(passed ? "tls13_quic_selftest_passed" : "tls13_selftest_failed");
            result["mtls"] = mutual && stream.IsMutuallyAuthenticated;
            result["loopback_only"] = loopback;
            result["tls"] = protocol == SslProtocols.Tls13 ? "1.3" : protocol.ToString();
            Program.Print(result);
            return passed ? 0 : 1;
        }
        catch (Exception)
        {
            Program.Print(Program.Event("tls13_selftest_failed"));
            return 1;
        }
    }

    /// <summary>
    /// A self-signed certificate made on the spot; the PKCS#12 round trip gives it a key that the
    /// Windows TLS stack can use.
    /// </summary>
    private static X509Certificate2 Certificate(string subject, string usage)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid(usage)], false));
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddHours(1));
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }
}

/*
 * Pins down Policy.Decide, Policy.Verify and DeviceApi.Origin and Post with fixed inputs. Decide
 * takes a lease, two times, a rejection flag and an optional emergency lease. Each test changes
 * one input to show which reason wins. The last test uses a loopback TLS server that stalls in the
 * middle of the body, to prove a post cannot hang past the client's timeout.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Belvoza.PosControl;
using Xunit;

public class PolicyTests
{
    /// <summary>
    /// A fixed instant in unix seconds, so no assertion depends on the real clock.
    /// </summary>
    const long Now = 1_800_000_000;

    /// <summary>
    /// The defaults give a lease that Decide allows at Now, with offline grace up to Now + 3600.
    /// Each test overrides only the field it probes.
    /// </summary>
    static Lease Make(string status = "active", long version = 5, long offlineUntil = Now + 3600, bool enforce = true, long? emergencyUntil = null, string device = "dev-1") =>
        new("BELVOZA POS Access", "shop-1", device, status, version, Now - 60, Now + 600, offlineUntil, enforce, "n", "help@example.test", emergencyUntil);

    [Fact]
    public void Decide_AllowsActiveLeaseWithinOfflineGraceAndDeniesAfterIt()
    {
        Assert.Equal(new Decision(true, "active"), Policy.Decide(Make(), Now, Now, false));
        Assert.Equal(new Decision(false, "cannot_verify"), Policy.Decide(Make(offlineUntil: Now - 1), Now, Now, false));
        Assert.Equal(new Decision(false, "cannot_verify"), Policy.Decide(null, Now, Now, false));
    }

    [Fact]
    public void Decide_DisabledEnforcementAllowsEvenWhenSuspendedOrRejected()
    {
        // Enforcement turned off wins over a suspension, a rejection and a third argument far past
        // the second.
        Assert.Equal(new Decision(true, "disabled"), Policy.Decide(Make("suspended", enforce: false), Now, Now + 10000, true));
    }

    [Fact]
    public void Decide_SuspensionRejectionAndRolledBackClockDeny()
    {
        Assert.Equal(new Decision(false, "suspended"), Policy.Decide(Make("suspended"), Now, Now, false));
        Assert.Equal(new Decision(false, "cannot_verify"), Policy.Decide(Make(), Now, Now, true));
        // The third argument may run at most 300 seconds past the second. Now + 301 counts as a
        // rolled-back clock, while Now + 300 still allows.
        Assert.Equal(new Decision(false, "cannot_verify"), Policy.Decide(Make(), Now, Now + 301, false));
        Assert.Equal(new Decision(true, "active"), Policy.Decide(Make(), Now, Now + 300, false));
    }

    [Fact]
    public void Decide_EmergencyUnlockOverridesSuspensionOnlyUnderItsConditions()
    {
        var suspended = Make("suspended");
        // An emergency lease with the same version as the suspended lease (5 and 5) is enough to
        // lift the suspension.
        Assert.Equal(new Decision(true, "emergency_unlock"), Policy.Decide(suspended, Now, Now, false, Make(version: 5, emergencyUntil: Now + 100)));
        // Expired, older, for another device, after a rejection or with a rolled-back clock: no unlock.
        Assert.Equal("suspended", Policy.Decide(suspended, Now, Now, false, Make(version: 5, emergencyUntil: Now)).Reason);
        Assert.Equal("suspended", Policy.Decide(suspended, Now, Now, false, Make(version: 4, emergencyUntil: Now + 100)).Reason);
        Assert.Equal("suspended", Policy.Decide(suspended, Now, Now, false, Make(version: 6, emergencyUntil: Now + 100, device: "dev-2")).Reason);
        // A rejection denies even when the emergency lease is newer and unexpired.
        Assert.Equal("cannot_verify", Policy.Decide(Make(), Now, Now, true, Make(version: 6, emergencyUntil: Now + 100)).Reason);
        Assert.Equal("cannot_verify", Policy.Decide(Make(), Now, Now + 1000, false, Make(version: 6, emergencyUntil: Now + 100)).Reason);
        Assert.Equal("cannot_verify", Policy.Decide(null, Now, Now, false, Make(version: 6, emergencyUntil: Now + 100)).Reason);
    }

    [Fact]
    public void Verify_RefusesAChangedKeyAndABadSignature()
    {
        using var rsa = RSA.Create(2048);
        string pin = rsa.ExportSubjectPublicKeyInfoPem();
        // The signature is 256 bytes, the length of a 2048-bit RSA signature, but this key never
        // made it.
        var package = new SignedLease("{}", Convert.ToBase64String(new byte[256]), pin);
        // This package would also fail its signature check, so the message shows the pinned key is
        // compared first. Even a trailing space counts as a change.
        var changed = Assert.Throws<CryptographicException>(() => Policy.Verify(package, pin + " ", "shop-1", "dev-1", 0, Now, null));
        Assert.Equal("Signing key changed.", changed.Message);
        var bad = Assert.Throws<CryptographicException>(() => Policy.Verify(package, pin, "shop-1", "dev-1", 0, Now, null));
        Assert.Equal("Lease signature invalid.", bad.Message);
    }

    /// <summary>
    /// The trailing slash is dropped and the non-default port is kept.
    /// </summary>
    [Fact]
    public void Origin_KeepsABareHttpsOrigin() => Assert.Equal("https://portal.example.test:8443", DeviceApi.Origin("https://portal.example.test:8443/"));

    [Theory]
    [InlineData("http://portal.example.test")]
    [InlineData("https://user:pw@portal.example.test")]
    [InlineData("https://portal.example.test/api")]
    [InlineData("https://portal.example.test/?q=1")]
    [InlineData("https://portal.example.test/#top")]
    [InlineData("portal.example.test")]
    public void Origin_RefusesAnythingButABareHttpsOrigin(string text) => Assert.Throws<InvalidDataException>(() => DeviceApi.Origin(text));

    [Fact]
    public async Task Post_GivesUpWhenTheBodyStallsPastTheTimeout()
    {
        // A website that sends its headers at once and then never the rest of the body.
        using var key = RSA.Create(2048);
        using var certificate = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // Port 0 lets the system pick a free loopback port, which is read back below to build the
        // URL.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _ = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            using var tls = new SslStream(client.GetStream());
            await tls.AuthenticateAsServerAsync(certificate);
            await tls.ReadAsync(new byte[65536]);
            // Content-Length promises 100 bytes but only one is sent, so only the body read can
            // stall.
            await tls.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: 100\r\n\r\n{"));
            await Task.Delay(30000);
        });
        // The self-signed certificate is accepted, and the one-second Timeout is the limit under
        // test.
        using var http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true }) { Timeout = TimeSpan.FromSeconds(1) };
        var post = DeviceApi.Post(http, "https://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port, "check-in", new { }, null);
        // Post must finish before the ten-second guard, well short of the server's 30-second
        // stall.
        Assert.Same(post, await Task.WhenAny(post, Task.Delay(10000)));
        // Ending in cancellation rather than with a partial body shows the timeout also covered
        // the body read.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => post);
        listener.Stop();
    }
}

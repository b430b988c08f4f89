/*
 * Verifies signed, time-limited access leases and turns them into allow or deny decisions. Verify
 * requires the attached key to equal the pinned PEM key and checks an RSA SHA-256 signature over
 * the raw payload text. It then parses the payload and rejects leases outside the expected shop,
 * device, minimum version, nonce and time bounds. Decide weighs the resulting lease, or null,
 * against clock and rejection flags.
 */
using System.Security.Cryptography; using System.Text; using System.Text.Json; using System.Text.Json.Serialization;
namespace Belvoza.PosControl;internal record Lease([property:JsonPropertyName("product")]string Product,[property:JsonPropertyName("shop_id")]string ShopId,[property:JsonPropertyName("device_id")]string DeviceId,[property:JsonPropertyName("status")]string Status,[property:JsonPropertyName("version")]long Version,[property:JsonPropertyName("issued_at")]long IssuedAt,[property:JsonPropertyName("expires_at")]long ExpiresAt,[property:JsonPropertyName("offline_until")]long OfflineUntil,[property:JsonPropertyName("enforce")]bool Enforce,[property:JsonPropertyName("nonce")]string Nonce,[property:JsonPropertyName("contact")]string Contact,[property:JsonPropertyName("emergency_until")]long? EmergencyUntil);internal record Decision(bool Allow,string Reason);
internal static class Policy{internal static readonly JsonSerializerOptions Json=new(){PropertyNameCaseInsensitive=true};
internal static Lease Verify(SignedLease p,string pin,string shop,string device,long version,long now,string? nonce,bool fresh=true)
{if(p.PublicKey!=pin)throw new CryptographicException("Signing key changed.");using var r=RSA.Create();r.ImportFromPem(pin);
if(r.KeySize<2048||!r.VerifyData(Encoding.UTF8.GetBytes(p.Payload),Convert.FromBase64String(p.Signature),HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1))throw new CryptographicException("Lease signature invalid.");
var l=JsonSerializer.Deserialize<Lease>(p.Payload,Json)??throw new InvalidDataException("Missing lease.");
// All limits count from IssuedAt: the lease must end within 900, offline use within 2592000,
// emergency unlock within 86400. For example, IssuedAt 1000 with ExpiresAt 1900 passes, while 1901
// fails.
bool e=l.Product!="BELVOZA POS Access"||l.ShopId!=shop||l.DeviceId!=device||l.Version<version||(nonce!=null&&l.Nonce!=nonce)||!(l.Status is "active" or "suspended")||l.ExpiresAt<=l.IssuedAt||l.ExpiresAt-l.IssuedAt>900||l.OfflineUntil<l.IssuedAt||l.OfflineUntil-l.IssuedAt>2592000||(l.EmergencyUntil is long em&&em>l.IssuedAt+86400);
if(e)throw new InvalidDataException("Lease scope, version or bounds invalid.");
// IssuedAt may run up to 300 ahead of now; with fresh false, this check is skipped.
if(fresh&&(l.IssuedAt>now+300||l.ExpiresAt<now))throw new InvalidDataException("Lease expired or Windows clock incorrect.");return l;}
internal static Decision Decide(Lease? l,long now,long observed,bool rejected,Lease? emergency=null){
// clock is true when observed exceeds now by more than 300, so time appears to have gone
// backwards.
if(l is{Enforce:false})return new(true,"disabled");bool clock=now+300<observed;
if(!rejected&&!clock&&l!=null&&emergency?.EmergencyUntil is long eu&&eu>now&&emergency.DeviceId==l.DeviceId&&emergency.ShopId==l.ShopId&&emergency.Version>=l.Version)return new(true,"emergency_unlock");
// Suspension is checked before verification failures, so a suspended lease reports suspended even
// when rejected.
if(l?.Status=="suspended")return new(false,"suspended");if(rejected||clock||l==null||now>l.OfflineUntil)return new(false,"cannot_verify");return new(true,"active");}}

/*
 * Holds a lease payload with its signature and public key text.
 */
namespace Belvoza.PosControl;

record SignedLease(string Payload, string Signature, string PublicKey);

/*
 * Stores a credential's ID and public key bytes, both empty by default.
 */
namespace RalreVel.Core.Application.Options;

public class StoredBiometricCredential
{
    public byte[] CredentialId { get; set; } = Array.Empty<byte>();
    public byte[] PublicKey { get; set; } = Array.Empty<byte>();
}

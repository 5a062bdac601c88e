/*
 * Holds a loaded signing key with its certificate, plus the exception type that carries
 * user-facing loader messages.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Nortatro.Client.Signing;

/// <summary>一把可用于签名的密钥及其证书。</summary>
internal sealed class SigningIdentity
{
    public required string Alias { get; init; }

    public required AsymmetricAlgorithm PrivateKey { get; init; }

    public required X509Certificate2 Certificate { get; init; }

    /// <summary>
    /// SHA-256 over the DER certificate bytes, as 64 lowercase hex characters.
    /// </summary>
    public string FingerprintSha256 =>
        Convert.ToHexString(SHA256.HashData(Certificate.RawData)).ToLowerInvariant();

    public string Subject => Certificate.Subject;
}

internal sealed class SigningException : Exception
{
    public SigningException(string message)
        : base(message)
    {
    }
}

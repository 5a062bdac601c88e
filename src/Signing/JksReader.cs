using System.IO.Compression;

namespace Nortatro.Client.Signing;

internal sealed class JksPrivateKeyEntry
{
    public required string Alias { get; init; }
    public required byte[] ProtectedPrivateKey { get; init; }
    public required IReadOnlyList<byte[]> CertificateChain { get; init; }
}

internal sealed class JksStore
{
    public required IReadOnlyList<JksPrivateKeyEntry> PrivateKeyEntries { get; init; }
}

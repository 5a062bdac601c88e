/*
 * Parses a JKS keystore into its private-key entries. Parse walks the big-endian records with a
 * shared offset, collecting each key entry's still-protected key bytes and certificate chain. Only
 * after the last entry does it pass the end position and the password to VerifyIntegrity. The
 * header version is threaded through ReadCertificate because it changes the certificate layout.
 */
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

internal static partial class JksKeyStore
{
    /// <summary>
    /// 按 JKS 格式（大端序）读出全部条目，再用仓库密码校验末尾的完整性摘要。
    /// 受信任证书条目不含私钥，读过即弃。
    /// </summary>
    public static JksStore Parse(byte[] content, string password)
    {
        var offset = 0;
        var entries = new List<JksPrivateKeyEntry>();
        try
        {
            var magic = ReadInt32(content, ref offset);
            var version = ReadInt32(content, ref offset);
            // Magic is compared as a signed Int32, hence the unchecked cast. Any other magic or
            // version stops parsing before any entry is read.
            if (magic != unchecked((int)Magic) || version is not (1 or 2))
            {
                throw new SigningException("无法读取该签名文件，请确认格式与密码是否正确。");
            }

            var count = ReadInt32(content, ref offset);
            // A count of zero or less yields a store with no entries, which is still subject to
            // the integrity check.
            for (var i = 0; i < count; i++)
            {
                var tag = ReadInt32(content, ref offset);
                var alias = ReadUtf(content, ref offset);
                offset += 8; // 时间戳。

                if (tag == 1)
                {
                    // The key stays in its stored, password-protected form; nothing here decrypts
                    // it.
                    var protectedKey = ReadBytes(content, ref offset, ReadInt32(content, ref offset));
                    var chain = new List<byte[]>();
                    // A zero or negative count leaves the chain empty.
                    for (var certificates = ReadInt32(content, ref offset); certificates > 0; certificates--)
                    {
                        chain.Add(ReadCertificate(content, ref offset, version));
                    }
                    entries.Add(new JksPrivateKeyEntry { Alias = alias, ProtectedPrivateKey = protectedKey, CertificateChain = chain });
                }
                else if (tag == 2)
                {
                    ReadCertificate(content, ref offset, version);
                }
                else
                {
                    throw new SigningException("无法读取该签名文件，请确认格式与密码是否正确。");
                }
            }
        }
        catch (ArgumentOutOfRangeException)
        {
            // 文件提前结束。
            throw new SigningException("无法读取该签名文件，请确认格式与密码是否正确。");
        }

        // The offset now points just past the last entry, where the trailing digest starts.
        // Entries are returned only if VerifyIntegrity completes without throwing.
        VerifyIntegrity(content, offset, password);
        return new JksStore { PrivateKeyEntries = entries };
    }

    // 版本 2 的每张证书前还有一个类型名（如 "X.509"）。
    private static byte[] ReadCertificate(byte[] content, ref int offset, int version)
    {
        if (version == 2)
        {
            ReadUtf(content, ref offset);
        }
        return ReadBytes(content, ref offset, ReadInt32(content, ref offset));
    }
}

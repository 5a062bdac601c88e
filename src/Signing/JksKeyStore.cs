/*
 * Reads Java JKS keystore bytes and recovers the private key of one entry as an RSA or ECDsa
 * object. DecryptPrivateKey unwraps the DER EncryptedPrivateKeyInfo with ExtractEncryptedData. It
 * then rebuilds a SHA-1 keystream from the UTF-16BE key password and a 20-byte salt, XORs that
 * keystream over the ciphertext, trims the result to its DER length and tries PKCS#8 import. The
 * big-endian and DER readers share one offset passed by ref, so each read starts where the
 * previous one stopped. Format and password problems surface as SigningException with a
 * user-facing message.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Nortatro.Client.Signing;

/// <summary>
/// 读取 Java JKS 签名文件并解出其中的私钥。
///
/// JKS 的私钥保护算法没有平台实现。这里自己按规范做一遍，得到 PKCS#8 的
/// 私钥字节，再交给 RSA.ImportPkcs8PrivateKey。
/// </summary>
internal static partial class JksKeyStore
{
    // Java 的魔数，4 字节 0xFEEDFEED。
    private const uint Magic = 0xFEEDFEED;

    // JKS 完整性校验固定使用这段文本。
    private static readonly byte[] IntegritySalt = Encoding.UTF8.GetBytes("Mighty Aphrodite");

    /// <summary>
    /// Requires at least 12 bytes before reading, then compares the first four bytes, read
    /// big-endian, with the magic value.
    /// </summary>
    public static bool LooksLikeJks(byte[] content) =>
        content.Length >= 12 && BinaryPrimitives.ReadUInt32BigEndian(content) == Magic;

    /// <summary>用密钥密码解开私钥条目，返回可直接用于签名的非对称算法。</summary>
    public static AsymmetricAlgorithm DecryptPrivateKey(JksPrivateKeyEntry entry, string keyPassword)
    {
        var protectedBytes = entry.ProtectedPrivateKey;
        // More than 20 bytes are needed for any ciphertext to follow the 20-byte salt.
        if (protectedBytes.Length <= 20)
        {
            throw new SigningException("无法读取该签名文件，请确认格式与密码是否正确。");
        }

        // JKS 的受保护私钥本身就是一个标准的 EncryptedPrivateKeyInfo：
        //   SEQ { AlgorithmIdentifier, OCTET STRING encryptedData }
        // encryptedData 前 20 字节是盐，其余为密文。
        var encrypted = ExtractEncryptedData(protectedBytes);
        // The same rule holds after unwrapping, because the salt alone gives nothing to decrypt.
        if (encrypted.Length <= 20)
        {
            throw new SigningException("无法读取该签名文件，请确认格式与密码是否正确。");
        }

        var salt = encrypted[..20];
        var cipher = encrypted[20..];
        var passwordBytes = ToUtf16BigEndian(keyPassword);

        // 密钥流由 SHA-1(密码 + 上一块) 逐块生成，与密文异或得到明文。
        var keystream = SHA1.HashData(DerEncoder.Concat(passwordBytes, salt));
        // Each SHA-1 block is 20 bytes, so cursor runs from 0 to 19 before a new block is chained;
        // for example, a 45-byte ciphertext uses three blocks.
        var plain = new byte[cipher.Length];
        var cursor = 0;
        for (var i = 0; i < cipher.Length; i++)
        {
            if (cursor >= keystream.Length)
            {
                keystream = SHA1.HashData(DerEncoder.Concat(passwordBytes, keystream));
                cursor = 0;
            }
            plain[i] = (byte)(cipher[i] ^ keystream[cursor]);
            cursor++;
        }

        // 明文在 DER 结构之后还带有多余字节，
        // 若一起交给 ImportPkcs8PrivateKey 会因尾部多余字节报错，所以先按 DER 长度截断。
        var plainKey = TrimToDerLength(plain);

        // 先按 RSA、再按 ECDsa 尝试导入。
        try
        {
            // A wrong password yields random-looking plaintext that both imports reject, which is
            // why a failure of both is reported as a bad key password.
            var rsa = RSA.Create();
            rsa.ImportPkcs8PrivateKey(plainKey, out _);
            return rsa;
        }
        catch (CryptographicException)
        {
        }

        try
        {
            var ec = ECDsa.Create();
            ec.ImportPkcs8PrivateKey(plainKey, out _);
            return ec;
        }
        catch (CryptographicException)
        {
            throw new SigningException("密钥密码不正确。");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    /// <summary>
    /// 按 DER 头给出的长度截取私钥明文。
    /// </summary>
    private static byte[] TrimToDerLength(byte[] plain)
    {
        // Anything that is not a SEQUENCE is returned unchanged, and the import then decides
        // whether it is valid.
        if (plain.Length < 4 || plain[0] != 0x30)
        {
            return plain;
        }

        var p = 1;
        var first = plain[p++];
        int valueLength;
        if (first < 0x80)
        {
            valueLength = first;
        }
        else
        {
            // Long form: the low 7 bits give the count of length bytes. For example, 30 82 04 A3
            // gives bytes=2, valueLength=0x04A3=1187, p=4 and total=1191.
            var bytes = first & 0x7F;
            if (bytes > 4 || bytes == 0 || p + bytes > plain.Length)
            {
                return plain;
            }
            valueLength = 0;
            for (var i = 0; i < bytes; i++)
            {
                valueLength = (valueLength << 8) | plain[p++];
            }
        }

        // 外层 SEQUENCE 的总长（头 + 内容）即 DER 有效长度。
        var total = p + valueLength;
        // Only a strictly shorter total causes slicing, so a buffer that is already exact is
        // returned as is.
        return total > 0 && total < plain.Length ? plain[..total] : plain;
    }

    /// <summary>
    /// 从 EncryptedPrivateKeyInfo 的 DER 中取出 encryptedData。
    /// JKS 的这个结构足够规整（外层 SEQ、一个 AlgorithmIdentifier SEQ、一个 octet string），
    /// 直接按 DER 顺序解析最稳妥。
    /// </summary>
    private static byte[] ExtractEncryptedData(byte[] der)
    {
        var offset = 0;
        if (der[offset++] != 0x30) // SEQUENCE
        {
            throw new SigningException("无法读取该签名文件，请确认格式与密码是否正确。");
        }
        // The outer SEQUENCE length is read only to move past it, and the inner elements are
        // parsed in order.
        SkipLength(der, ref offset);

        if (der[offset++] != 0x30) // AlgorithmIdentifier
        {
            throw new SigningException("无法读取该签名文件，请确认格式与密码是否正确。");
        }
        var algLength = ReadLength(der, ref offset);
        // Moving offset past the AlgorithmIdentifier contents lands it on the OCTET STRING tag.
        offset += algLength; // 跳过算法标识。

        if (der[offset++] != 0x04) // OCTET STRING
        {
            throw new SigningException("无法读取该签名文件，请确认格式与密码是否正确。");
        }
        var dataLength = ReadLength(der, ref offset);
        // ReadBytes bounds-checks dataLength against the buffer and returns a copy.
        return ReadBytes(der, ref offset, dataLength);
    }

    /// <summary>校验 JKS 文件末尾的完整性 MAC，密码不对时这里最先失败。</summary>
    private static void VerifyIntegrity(byte[] content, int dataEnd, string password)
    {
        // The 20-byte SHA-1 digest is stored directly after dataEnd.
        if (content.Length - dataEnd < 20)
        {
            throw new SigningException("无法读取该签名文件，请确认格式与密码是否正确。");
        }
        var stored = content.AsSpan(dataEnd, 20);

        // The digest covers the UTF-16BE password, then the fixed salt text, then every byte
        // before dataEnd, in that order.
        var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
        hash.AppendData(ToUtf16BigEndian(password));
        hash.AppendData(IntegritySalt);
        hash.AppendData(content.AsSpan(0, dataEnd));
        var actual = hash.GetHashAndReset();

        // A fixed-time comparison avoids leaking how many leading bytes matched.
        if (!CryptographicOperations.FixedTimeEquals(stored, actual))
        {
            throw new SigningException("签名文件密码不正确。");
        }
    }

    // ----------------------------------------------------------------------
    // 小工具
    // ----------------------------------------------------------------------

    internal static byte[] ToUtf16BigEndian(string value)
    {
        // JKS 的密码是 UTF-16BE 编码，但不包含 BOM。
        var bytes = new byte[value.Length * 2];
        // Each char is written as its high byte and then its low byte, so "ab" becomes 00 61 00
        // 62. Surrogate pairs stay as two code units.
        for (var i = 0; i < value.Length; i++)
        {
            bytes[i * 2] = (byte)(value[i] >> 8);
            bytes[i * 2 + 1] = (byte)value[i];
        }
        return bytes;
    }

    /// <summary>
    /// DER length: a byte below 0x80 is the length itself, and 0x82 01 00 yields 256.
    /// </summary>
    private static int ReadLength(byte[] content, ref int offset)
    {
        var first = content[offset++];
        if (first < 0x80)
        {
            return first;
        }
        var bytes = first & 0x7F;
        var length = 0;
        for (var i = 0; i < bytes; i++)
        {
            length = (length << 8) | content[offset++];
        }
        return length;
    }

    private static void SkipLength(byte[] content, ref int offset) => ReadLength(content, ref offset);

    private static int ReadInt32(byte[] content, ref int offset)
    {
        var value = BinaryPrimitives.ReadInt32BigEndian(content.AsSpan(offset, 4));
        offset += 4;
        return value;
    }

    private static string ReadUtf(byte[] content, ref int offset)
    {
        // Two-byte big-endian length prefix, followed by that many bytes decoded as UTF-8.
        var length = BinaryPrimitives.ReadUInt16BigEndian(content.AsSpan(offset, 2));
        offset += 2;
        var value = Encoding.UTF8.GetString(content, offset, length);
        offset += length;
        return value;
    }

    private static byte[] ReadBytes(byte[] content, ref int offset, int length)
    {
        // Negative or overrunning lengths become the generic format error instead of an index
        // exception.
        if (length < 0 || offset + length > content.Length)
        {
            throw new SigningException("无法读取该签名文件，请确认格式与密码是否正确。");
        }
        var value = content[offset..(offset + length)];
        offset += length;
        return value;
    }
}

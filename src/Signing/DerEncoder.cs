/*
 * Builds DER-encoded ASN.1 elements by hand. Each helper returns a complete tag-length-value byte
 * array. Constructed types such as Sequence and Set wrap the concatenation of already-encoded
 * children, so callers nest calls from the innermost value outward. Object identifiers are encoded
 * by AsnWriter, and every other element gets its header from Tagged.
 */
using System.Formats.Asn1;

namespace Nortatro.Client.Signing;

internal static class DerEncoder
{
    public static byte[] Sequence(params byte[][] parts) => Tagged(0x30, Concat(parts));
    public static byte[] Set(params byte[][] parts) => Tagged(0x31, Concat(parts));
    public static byte[] Null() => [0x05, 0x00];
    public static byte[] OctetString(byte[] data) => Tagged(0x04, data);
    /// <summary>
    /// Strips leading zero bytes but keeps at least one, so [00 00 80] becomes [80]. An empty input
    /// becomes a single zero byte.
    /// </summary>
    public static byte[] Integer(byte[] bigEndian)
    {
        var trimmed = 0;
        while (trimmed < bigEndian.Length - 1 && bigEndian[trimmed] == 0)
            trimmed++;

        var content = bigEndian[trimmed..];
        if (content.Length == 0)
            content = new byte[1];
        // A set top bit would read as negative in two's complement, so a 00 is prepended; [80] is
        // encoded as 02 02 00 80.
        if ((content[0] & 0x80) != 0)
        {
            var positive = new byte[content.Length + 1];
            content.CopyTo(positive, 1);
            content = positive;
        }

        return Tagged(0x02, content);
    }

    /// <summary>
    /// Explicit sets the constructed context-specific bits (0xA0) for wrapping an encoded element,
    /// while Implicit uses the primitive context-specific class (0x80).
    /// </summary>
    public static byte[] Explicit(int tag, byte[] content) => Tagged((byte)(0xA0 | tag), content);
    public static byte[] Implicit(int tag, byte[] content) => Tagged((byte)(0x80 | tag), content);

    public static byte[] ObjectIdentifier(string oid)
    {
        var writer = new AsnWriter(AsnEncodingRules.DER);
        writer.WriteObjectIdentifier(oid);
        return writer.Encode();
    }

    public static byte[] AlgorithmIdentifier(string oid, bool includeNullParameter = true) =>
        includeNullParameter
            ? Sequence(ObjectIdentifier(oid), Null())
            : Sequence(ObjectIdentifier(oid));

    public static byte[] Concat(params byte[][] parts)
    {
        var output = new byte[parts.Sum(part => part.Length)];
        var offset = 0;
        foreach (var part in parts)
        {
            part.CopyTo(output, offset);
            offset += part.Length;
        }

        return output;
    }

    private static byte[] Tagged(byte tag, byte[] content)
    {
        var header = new List<byte> { tag };
        if (content.Length < 0x80)
        {
            header.Add((byte)content.Length);
        }
        else
        {
            // Long form writes the length as minimal big-endian bytes, preceded by 0x80 plus their
            // count. For example, a 300-byte body gets the header bytes 82 01 2C after the tag.
            Span<byte> lengthBytes = stackalloc byte[8];
            var index = lengthBytes.Length;
            for (var length = (ulong)content.Length; length > 0; length >>= 8)
                lengthBytes[--index] = (byte)(length & 0xFF);
            header.Add((byte)(0x80 | (lengthBytes.Length - index)));
            header.AddRange(lengthBytes[index..].ToArray());
        }

        var output = new byte[header.Count + content.Length];
        header.CopyTo(output, 0);
        content.CopyTo(output, header.Count);
        return output;
    }
}

using Nortatro.Client.Signing;

namespace Nortatro.Client.Tests;

public class DerEncoderTests
{
    [Fact]
    public void EncodesObjectIdentifierAndAlgorithmIdentifier()
    {
        Assert.Equal(Convert.FromHexString("06092A864886F70D01010B"), DerEncoder.ObjectIdentifier("1.2.840.113549.1.1.11"));
        Assert.Equal(Convert.FromHexString("300D06092A864886F70D01010B0500"), DerEncoder.AlgorithmIdentifier("1.2.840.113549.1.1.11"));
        Assert.Equal(Convert.FromHexString("300906072A8648CE3D0201"), DerEncoder.AlgorithmIdentifier("1.2.840.10045.2.1", includeNullParameter: false));
    }

    [Fact]
    public void IntegerTrimsLeadingZerosAndKeepsItPositive()
    {
        Assert.Equal(Convert.FromHexString("02017F"), DerEncoder.Integer([0x00, 0x00, 0x7F]));
        Assert.Equal(Convert.FromHexString("02020080"), DerEncoder.Integer([0x00, 0x00, 0x80]));
        Assert.Equal(Convert.FromHexString("020100"), DerEncoder.Integer([0x00, 0x00]));
    }

    [Fact]
    public void LongContentUsesLongFormLength()
    {
        Assert.Equal(Convert.FromHexString("048180"), DerEncoder.OctetString(new byte[128])[..3]);
        Assert.Equal(Convert.FromHexString("04820100"), DerEncoder.OctetString(new byte[256])[..4]);
    }
}

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Nortatro.Client.Signing;

namespace Nortatro.Client.Tests;

public class SigningIdentityLoaderTests
{
    // two-keys.jks (store password "storepass"): a trusted certificate, "RsaKey" with key password
    // "rsakeypass" and "EcKey" with the store password; keytool keeps JKS aliases in lower case.
    private static readonly string Jks = Path.Combine(AppContext.BaseDirectory, "data", "two-keys.jks");
    private static readonly string Pkcs12 = Path.Combine(AppContext.BaseDirectory, "data", "one-key.p12");
    private static readonly byte[] Data = "apk"u8.ToArray();

    private static string Error(string path, string storePassword, string alias, string keyPassword) =>
        Assert.Throws<SigningException>(() => SigningIdentityLoader.Load(path, storePassword, alias, keyPassword)).Message;

    [Fact]
    public void LoadsEachJksKeyByAliasInAnyCase()
    {
        var rsa = SigningIdentityLoader.Load(Jks, "storepass", "RSAKEY", "rsakeypass");
        Assert.Equal("rsakey", rsa.Alias);
        Assert.Equal("CN=Rsa Signer, O=Nortatro", rsa.Subject);
        var rsaSignature = Assert.IsAssignableFrom<RSA>(rsa.PrivateKey).SignData(Data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        Assert.True(rsa.Certificate.GetRSAPublicKey()!.VerifyData(Data, rsaSignature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

        // An empty key password falls back to the store password.
        var ec = SigningIdentityLoader.Load(Jks, "storepass", "EcKey", "");
        Assert.Equal("CN=Ec Signer, O=Nortatro", ec.Subject);
        var ecSignature = Assert.IsAssignableFrom<ECDsa>(ec.PrivateKey).SignData(Data, HashAlgorithmName.SHA256);
        Assert.True(ec.Certificate.GetECDsaPublicKey()!.VerifyData(Data, ecSignature, HashAlgorithmName.SHA256));
    }

    [Fact]
    public void RejectsJksWithWrongPasswordsAliasesOrContent()
    {
        Assert.Equal("签名文件密码不正确。", Error(Jks, "wrong", "rsakey", "rsakeypass"));
        Assert.Contains("密钥密码不正确。", Error(Jks, "storepass", "rsakey", "wrong"));
        Assert.Contains("签名文件中找不到密钥别名“trusted”。", Error(Jks, "storepass", "trusted", ""));
        Assert.Contains("该签名文件包含多个私钥，请填写要使用的密钥别名。", Error(Jks, "storepass", "", ""));

        var truncated = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".jks");
        File.WriteAllBytes(truncated, File.ReadAllBytes(Jks)[..14]);
        try
        {
            Assert.Contains("无法读取该签名文件，请确认格式与密码是否正确。", Error(truncated, "storepass", "rsakey", "rsakeypass"));
        }
        finally
        {
            File.Delete(truncated);
        }
    }

    [Fact]
    public void LoadsPkcs12AndRefusesItsWrongPassword()
    {
        // .NET leaves FriendlyName empty on Linux, so PKCS#12 alias matching is left to Windows.
        var identity = SigningIdentityLoader.Load(Pkcs12, "p12pass", "", "");
        Assert.IsAssignableFrom<RSA>(identity.PrivateKey);
        Assert.Equal("CN=P12 Signer, O=Nortatro", identity.Subject);

        Assert.Equal("签名文件密码不正确。", Error(Pkcs12, "wrong", "", ""));
    }

    [Fact]
    public void RejectsMissingKeystore()
    {
        Assert.Equal("请先选择签名文件。", Error(Path.Combine(AppContext.BaseDirectory, "data", "none.jks"), "storepass", "", ""));
    }
}

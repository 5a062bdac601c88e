/*
 * Loads a signing identity from either a PKCS#12 or a JKS file and tries both formats in an order
 * chosen by the file extension. Each attempt returns an identity, returns null when the bytes are
 * not its format, or throws. Load collects the messages of SigningException,
 * CryptographicException and IOException failures, and any other exception type propagates. If no
 * attempt succeeds, the distinct messages are joined into one SigningException. PickByAlias is
 * shared by both loaders to choose an entry.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Nortatro.Client.Signing;

/// <summary>
/// 同时接受 PKCS#12（.p12/.pfx）与 Java JKS（.jks/.keystore）签名文件。
///
/// 仅接受 RSA 与 EC 私钥。
/// </summary>
internal static class SigningIdentityLoader
{
    /// <summary>
    /// EphemeralKeySet keeps the imported keys in memory instead of persisting them.
    /// </summary>
    private const X509KeyStorageFlags Pkcs12Flags =
        X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet;

    public static SigningIdentity Load(string keystorePath, string storePassword, string alias, string keyPassword)
    {
        if (string.IsNullOrWhiteSpace(keystorePath) || !File.Exists(keystorePath))
        {
            throw new SigningException("请先选择签名文件。");
        }

        // A null store password is treated as empty.
        var password = storePassword ?? string.Empty;
        var extension = Path.GetExtension(keystorePath).ToLowerInvariant();
        var jksFirst = extension is ".jks" or ".keystore";

        var attempts = jksFirst
            ? new List<Func<SigningIdentity?>>
            {
                () => TryLoadJks(keystorePath, password, alias, keyPassword),
                () => TryLoadPkcs12(keystorePath, password, alias),
            }
            : new List<Func<SigningIdentity?>>
            {
                () => TryLoadPkcs12(keystorePath, password, alias),
                () => TryLoadJks(keystorePath, password, alias, keyPassword),
            };

        var failures = new List<string>();
        // For a .p12 file, the PKCS#12 attempt runs first. If it throws, the JKS attempt sees no
        // magic and returns null, so only the PKCS#12 message is reported.
        foreach (var attempt in attempts)
        {
            try
            {
                var identity = attempt();

                if (identity is not null)
                {
                    return identity;
                }
            }
            catch (SigningException ex)
            {
                failures.Add(ex.Message);
            }
            catch (CryptographicException ex)
            {
                failures.Add("无法读取该签名文件，请确认格式与密码是否正确。 (" + ex.Message + ")");
            }
            catch (IOException ex)
            {
                failures.Add("无法读取该签名文件，请确认格式与密码是否正确。 (" + ex.Message + ")");
            }
        }

        // Distinct removes duplicates, such as the same generic message produced by both attempts.
        throw new SigningException(failures.Count > 0
            ? string.Join(Environment.NewLine, failures.Distinct())
            : "无法读取该签名文件，请确认格式与密码是否正确。");
    }

    // ----------------------------------------------------------------------

    private static SigningIdentity? TryLoadPkcs12(string path, string password, string? alias)
    {
        X509Certificate2Collection collection;
        try
        {
            // Any CryptographicException from loading is reported as a wrong password.
            collection = X509CertificateLoader.LoadPkcs12CollectionFromFile(path, password, Pkcs12Flags);
        }
        catch (CryptographicException)
        {
            throw new SigningException("签名文件密码不正确。");
        }

        var keyed = collection.Where(certificate => certificate.HasPrivateKey).ToList();
        if (keyed.Count == 0)
        {
            throw new SigningException("该签名文件中没有找到私钥。");
        }

        var chosen = PickByAlias(keyed, alias, certificate => certificate.FriendlyName ?? string.Empty);

        // RSA is checked before ECDsa.
        AsymmetricAlgorithm? key = chosen.GetRSAPrivateKey() ?? chosen.GetECDsaPrivateKey() as AsymmetricAlgorithm;
        if (key is null)
        {
            throw new SigningException("该签名文件中没有找到私钥。");
        }

        if (key is not RSA && key is not ECDsa)
        {
            throw new SigningException("仅支持 RSA 与 EC 私钥。");
        }

        // The returned alias comes from the trimmed requested alias first, then from the
        // certificate's FriendlyName, and finally from "1".
        var entryAlias = !string.IsNullOrWhiteSpace(alias) ? alias.Trim() : chosen.FriendlyName is { Length: > 0 } name ? name : "1";
        return new SigningIdentity
        {
            Alias = entryAlias,
            PrivateKey = key,
            Certificate = X509CertificateLoader.LoadCertificate(chosen.RawData)
        };
    }

    private static SigningIdentity? TryLoadJks(string path, string storePassword, string? alias, string keyPassword)
    {
        var content = File.ReadAllBytes(path);
        if (!JksKeyStore.LooksLikeJks(content))
        {
            // Null tells Load to move on to the next format rather than record a failure.
            return null;
        }

        var store = JksKeyStore.Parse(content, storePassword);
        if (store.PrivateKeyEntries.Count == 0)
        {
            throw new SigningException("该签名文件中没有找到私钥。");
        }

        var chosen = PickByAlias(store.PrivateKeyEntries, alias, candidate => candidate.Alias);
        // An empty key password falls back to the store password.
        var key = JksKeyStore.DecryptPrivateKey(chosen, string.IsNullOrEmpty(keyPassword) ? storePassword : keyPassword);

        if (key is not RSA && key is not ECDsa)
        {
            throw new SigningException("仅支持 RSA 与 EC 私钥。");
        }

        return new SigningIdentity
        {
            Alias = chosen.Alias,
            PrivateKey = key,
            Certificate = X509CertificateLoader.LoadCertificate(chosen.CertificateChain[0])
        };
    }

    /// <summary>
    /// Both callers reject an empty candidate list before calling this method.
    /// </summary>
    private static T PickByAlias<T>(IReadOnlyList<T> candidates, string? alias, Func<T, string> nameOf)
    {
        if (!string.IsNullOrWhiteSpace(alias))
        {
            var wanted = alias.Trim();
            foreach (var candidate in candidates)
            {
                // The match is case-insensitive and uses the trimmed alias, and the first match
                // wins.
                if (nameOf(candidate).Equals(wanted, StringComparison.OrdinalIgnoreCase))
                {
                    return candidate;
                }
            }
            throw new SigningException(string.Format(CultureInfo.CurrentCulture, "签名文件中找不到密钥别名“{0}”。", wanted));
        }

        // Without an alias, a choice is made only when exactly one candidate exists.
        if (candidates.Count > 1)
        {
            throw new SigningException("该签名文件包含多个私钥，请填写要使用的密钥别名。");
        }

        return candidates[0];
    }
}

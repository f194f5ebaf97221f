using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;

namespace SaasAiConnector;

/// <summary>
/// Licence tokens: the claims as JSON and an RSA SHA-256 signature over them, both in Base64,
/// joined by a dot.
/// </summary>
internal static class License
{
    /// <summary>
    /// The public half of the licence signing key. Its private half is not part of this program.
    /// </summary>
    private const string PublicKey = "<RSAKeyValue><Modulus>oFq3hqgWOvFO7qIsDmx+oefSXW4FCBI9TZKxrHI6UMf3cC274AY6sS0+hlcUdRhLSk9sw2eiD2kxHDVr5IgXruZzNO2U8RJSTi2qzGfqYtQCKWG9VCVfeLyP2tZCnet1CJzch+FM+SfctafekdYIKqcL4xNysdM3kz7GL0K2oMk21wov5GumXyOrcxxv6H9D82U2HDbTO9GHOpBzRgiDCwWNtdSTnYG704gJpU5Dvl9LbzucwLK6qA1xSBe2nVcN9eBMQdMUboveXRnG3rgllUPQewVa6kx8NCkQTNOdkrzhVURShwK/ff8qVXPCoAdnMFgZ2sILi7EWZ3hi55xCaw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

    internal static (string Private, string Public) GenerateKeypair()
    {
        using var rsa = new RSACryptoServiceProvider(2048);
        return (rsa.ToXmlString(true), rsa.ToXmlString(false));
    }

    internal static string Mint(string privateKey, LicenseInfo claims)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(claims);
        using var rsa = new RSACryptoServiceProvider();
        rsa.FromXmlString(privateKey);
        return Convert.ToBase64String(body) + "." + Convert.ToBase64String(rsa.SignData(body, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }

    /// <summary>Verifies the token with the program's own public key.</summary>
    internal static bool Verify(string token, [NotNullWhen(true)] out LicenseInfo? info) => Verify(token, PublicKey, out info);

    /// <summary>
    /// False for anything that the key did not sign. An expired licence is still verified: its
    /// LicenseInfo reports Expired.
    /// </summary>
    internal static bool Verify(string token, string publicKey, [NotNullWhen(true)] out LicenseInfo? info)
    {
        info = null;
        var parts = token.Split('.');
        if (parts.Length != 2) return false;
        try
        {
            var body = Convert.FromBase64String(parts[0]);
            using var rsa = new RSACryptoServiceProvider();
            rsa.FromXmlString(publicKey);
            if (!rsa.VerifyData(body, Convert.FromBase64String(parts[1]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) return false;
            info = JsonSerializer.Deserialize<LicenseInfo>(body);
            return info != null;
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or JsonException)
        {
            return false;
        }
    }
}

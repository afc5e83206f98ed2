/*
 * Checks that manifest bytes were signed with the private key that matches the public key built
 * into the launcher. Each call loads a fresh RSA provider, so calls share no state.
 */
using System.Security.Cryptography;

namespace QuanoTor
{
    /// <summary>manifest 签名校验：RSA PKCS#1 v1.5 + SHA-256，签名为 .sig 文件的原始字节。</summary>
    public static class SignatureVerifier
    {
        // 发布方公钥（RSA XML）；正式发布时换成发布方自己的公钥
        private const string PublicKeyXml = "<RSAKeyValue><Modulus>kLIa5ETW+oc68QPwO1u6Ku/s7NyrM7k7wDzT0EQpYeJ2VKr86mhO4uCIsdPp7fJ6bUjr5Q3utrItpy43uIgWkVxxjTZtcjZlDdsVQJ5TxltnMJZeGPadlmHIzPR3YC/uzTaY2/xr1DkOTup/IvEgQbW4q24dJ1iutkLbi2PslpRc02qEY/3ORL3aSbMP9sjKNkhmn6aHGOaDCgMGqXQr+IPZZne0+c7dUJXnZfXhZNv7gIA+k1xZcR2rkwPN0niBY3/BIWOQq8YNccC1VVoZc2AgXBIOgpl+7p73iEM3ANOsaGSsZK9qDPDp1HRc12fEaLFkhdhaMt1NSPCP7qkwxQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Any exception, such as a malformed signature, gives false instead of throwing, so
        /// callers only see pass or fail. The data must be exactly the signed bytes, and a single
        /// flipped bit fails.
        /// </summary>
        public static bool VerifyManifest(byte[] data, byte[] sig)
        {
            try
            {
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(PublicKeyXml);
                    return rsa.VerifyData(data, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch { return false; }
        }
    }
}

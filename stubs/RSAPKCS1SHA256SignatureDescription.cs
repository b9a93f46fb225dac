/*
 * Stand-in, built only where the OS is not Windows: Mono's System.Deployment.dll lacks this class,
 * which .NET Framework keeps there. It is the SignatureDescription that CryptoConfig maps to the
 * rsa-sha256 URI: RSA PKCS#1 v1.5 signatures over a SHA-256 digest, with only what SignedXml calls.
 */
using System.Security.Cryptography;

namespace System.Deployment.Internal.CodeSigning
{
public class RSAPKCS1SHA256SignatureDescription : SignatureDescription
{
  public RSAPKCS1SHA256SignatureDescription() {
    KeyAlgorithm = typeof(RSACryptoServiceProvider).FullName;
    DigestAlgorithm = typeof(SHA256Managed).FullName;
    FormatterAlgorithm = typeof(RSAPKCS1SignatureFormatter).FullName;
    DeformatterAlgorithm = typeof(RSAPKCS1SignatureDeformatter).FullName;
  }
  public override AsymmetricSignatureFormatter CreateFormatter(AsymmetricAlgorithm aKey) {
    RSAPKCS1SignatureFormatter r = new RSAPKCS1SignatureFormatter(aKey);
    r.SetHashAlgorithm("SHA256");
    return r;
  }
  public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm aKey) {
    RSAPKCS1SignatureDeformatter r = new RSAPKCS1SignatureDeformatter(aKey);
    r.SetHashAlgorithm("SHA256");
    return r;
  }
}
}

/*
 * Looks up certificates by serial number in the current user's personal store. It uses them to
 * build enveloped XML signatures and CMS/PKCS#7 signatures, and it checks detached CMS signatures.
 * Every signing and verifying path first calls the one-time RSA-SHA256 registration, so the
 * SHA-256 signature URI resolves through CryptoConfig. The XML path appends the signature to the
 * document root and also returns it as text; the data path returns the base64 encoding of the CMS
 * message. Failures never throw to the caller: they return false and put the exception message in
 * the ref message string.
 */
using System;
using System.Xml;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.Pkcs;
using System.Deployment.Internal.CodeSigning;
using System.Security;
using System.Security.Claims;
using System.Security.AccessControl;
using System.Runtime.ConstrainedExecution;

public static class ClassMMXMLUtil
{ 
 /// <summary>
 /// Returns the first certificate in an already opened store whose SerialNumber string equals
 /// aSerialNumber exactly, or null if none does. The comparison is case-sensitive and ordinal, so
 /// the serial must be written in the same form the SerialNumber property gives. Opening and
 /// closing the store is the caller's job.
 /// </summary>
 public static X509Certificate2 SerialNumberToCertificate(X509Store aStore, string aSerialNumber) {
 foreach (X509Certificate2 j in aStore.Certificates) {
        if (j.SerialNumber == aSerialNumber) {
          return j;
        }
      }
      return null;
    }
 /// <summary>
 /// Opens the personal store itself and copies every match into a new X509Certificate2, so the
 /// result is a separate object from the store's collection. Unlike the overload above it does not
 /// stop at the first match: with duplicate serials the last one wins, and with no match it returns
 /// null.
 /// </summary>
 public static X509Certificate2 SerialNumberToCertificate(string aSerialNumber) {
   X509Certificate2 r = null;
    X509Store aStore = new X509Store("My", StoreLocation.CurrentUser);
    aStore.Open(OpenFlags.ReadWrite);
    try {
      foreach (X509Certificate2 j in aStore.Certificates) {
        if (j.SerialNumber == aSerialNumber) {
          r = new X509Certificate2(j);
        }
      }
    }
    finally {
      aStore.Close();
    }
    return r;
  }
 /// <summary>
 /// Set after the first registration, so later calls to CryptoConfigAddAlgorithm256 do nothing.
 /// </summary>
 public static bool  Algorithm256Added = false;
 /// <summary>
 /// Maps the rsa-sha256 XML signature URI to RSAPKCS1SHA256SignatureDescription so that SignedXml
 /// can compute and check signatures that use that SignatureMethod.
 /// </summary>
 public static void CryptoConfigAddAlgorithm256()
  {
    if (!Algorithm256Added) {
      CryptoConfig.AddAlgorithm( typeof(RSAPKCS1SHA256SignatureDescription),
      "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256");
      Algorithm256Added = true;
    }
  }
 /// <summary>
 /// An empty aUri signs the whole document. aSha256 selects rsa-sha256 with a sha256 digest;
 /// otherwise it selects rsa-sha1 with sha1. With aA3 the key is reopened through the provider
 /// named by aProviderName, with aPwd as the key password; if that fails, the ordinary key path is
 /// used instead. aMensagem is only written on failure.
 /// </summary>
 public static bool SignXmlDocument(XmlDocument aXmlDoc, X509Certificate2 aCertificate, ref string aMensagem, ref string aXmlSignature, bool aSha256 = true, string aUri = "", bool aA3 = false, string aPwd = "",  string aProviderName = "") {
    CspParameters aCspParameters = null;
    RSACryptoServiceProvider aKey = null;
    SignedXml aSignedXml = null;

    // Rebuilds the signing key through the named CSP and installs it as aSignedXml.SigningKey, so
    // it must only run after aSignedXml exists. It returns false when the certificate's key is not
    // an RSACryptoServiceProvider or when any step throws. The SecureString is disposed on every
    // path.
    bool A3_SetCryptProvider()
    {
      const int PROV_RSA_FULL = 1;
      bool r = false;
      SecureString lSecure = new SecureString();
      try {
        try {
          var lRSA = aCertificate.PrivateKey as RSACryptoServiceProvider;
          if (null == lRSA)
            return false;

          foreach (char c in aPwd)
            lSecure.AppendChar( c);

          // Reuses the key container name of the certificate's key, so the new provider instance
          // opens the same key, now unlocked with the supplied password.
          aCspParameters = new CspParameters( PROV_RSA_FULL, aProviderName, lRSA.CspKeyContainerInfo.KeyContainerName
            , new CryptoKeySecurity(), lSecure);

          aKey = new RSACryptoServiceProvider(aCspParameters);

          aSignedXml.SigningKey = aKey;
          r = true;
        }
        catch {
          r = false;
        }
      }
      finally {
        lSecure.Dispose();
      }
      return r;
    }

    try {
      aXmlSignature = "";
      CryptoConfigAddAlgorithm256();
      aSignedXml = new SignedXml(aXmlDoc);
      Reference lReference = new Reference();
      // Short-circuit evaluation means the A3 provider is only tried when aA3 is true. lA3 is true
      // only if the provider key was actually installed.
      bool lA3 = aA3 && A3_SetCryptProvider();
      if (aSha256) {
        if (!lA3) {
          try {
            // The key is exported with its private parameters and imported into a fresh provider
            // of type 24. If the export or import throws, for example because the key is not
            // exportable, the certificate's own key is used directly.
            String lXMLParameterstring = aCertificate.PrivateKey.ToXmlString(true);
            aKey = new RSACryptoServiceProvider(new CspParameters(24));
            // Keeps the imported copy of the key from being stored in a key container.
            aKey.PersistKeyInCsp = false;
            aKey.FromXmlString(lXMLParameterstring);
            aSignedXml.SigningKey = aKey;
          }
          catch {
            aSignedXml.SigningKey = aCertificate.PrivateKey;
          }
       }
        aSignedXml.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256"; 
        lReference.DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256";
      } else {
        if (!lA3) {
          aSignedXml.SigningKey = aCertificate.PrivateKey;
        }
        aSignedXml.SignedInfo.SignatureMethod = "http://www.w3.org/2000/09/xmldsig#rsa-sha1";
        lReference.DigestMethod = "http://www.w3.org/2000/09/xmldsig#sha1";
      }
      lReference.Uri = aUri;
      XmlDsigEnvelopedSignatureTransform lEnv = new XmlDsigEnvelopedSignatureTransform();
      lEnv.Algorithm = "http://www.w3.org/2000/09/xmldsig#enveloped-signature";
      lReference.AddTransform(lEnv);
      lEnv = new XmlDsigEnvelopedSignatureTransform();
      lEnv.Algorithm = "http://www.w3.org/TR/2001/REC-xml-c14n-20010315";
      lReference.AddTransform(lEnv);
      aSignedXml.AddReference(lReference);
      aSignedXml.ComputeSignature();
      XmlElement lXmlDigitalSignature = aSignedXml.GetXml();
      aXmlSignature = lXmlDigitalSignature.OuterXml;
      // The signature element is built outside aXmlDoc, so ImportNode copies it in before it is
      // appended as the root's last child.
      aXmlDoc.DocumentElement.AppendChild(aXmlDoc.ImportNode(lXmlDigitalSignature, true));
      return true;
    }
    catch (Exception e) {
      aMensagem = e.Message;
      return false;
    }
  }
 /// <summary>
 /// With aDetached the content is left out of the message and must be supplied again to verify.
 /// Unlike SignXmlDocument, this method appends a digest note to aMensagem even on success.
 /// </summary>
 public static bool SignData(byte[] aDataToSign, X509Certificate2 aCertificate, ref string aMensagem, ref string aSignature
  , bool aSha256 = true, bool aDetached = true, bool aSigningTime = false) {
    try {
      aSignature = "";
      //Set up the data to be signed.
      CryptoConfigAddAlgorithm256();
      ContentInfo lCi = new ContentInfo(aDataToSign);
      CmsSigner lCms = new CmsSigner(aCertificate);
      // The signer and any intermediate certificates are embedded, but not the root, so a verifier
      // needs the root in its own store to validate the chain.
      lCms.IncludeOption = X509IncludeOption.ExcludeRoot;
      if (aSha256) {
        // These are the OIDs for SHA-256 and SHA-1, which the appended message text records.
        lCms.DigestAlgorithm = new System.Security.Cryptography.Oid("2.16.840.1.101.3.4.2.1");
        aMensagem += "DigestAlgorithm = SHA256";
      }
      else {
        lCms.DigestAlgorithm = new System.Security.Cryptography.Oid("1.3.14.3.2.26");
        aMensagem += "DigestAlgorithm = SHA1";
      }
      // Inclui data no pacote se true
      if (aSigningTime)
        lCms.SignedAttributes.Add(new Pkcs9SigningTime());
      //Create the SignedCms object for detached signature.
      SignedCms lSignedCms = new SignedCms(lCi, aDetached);
      //Compute the signature.
      lSignedCms.ComputeSignature(lCms);
      //Encode the SignedCms.
      byte[] lSignedData = lSignedCms.Encode();
      // Cria uma string base64
      aSignature = Convert.ToBase64String(lSignedData);
      return true;
    }
    catch (Exception e) {
      aMensagem = e.Message;
      return false;
    }
  }

 /// <summary>
 /// The ContentInfo carries the original bytes, and the detached flag tells SignedCms that the
 /// signature holds no content. CheckSignature(false) validates both the signature and the signer's
 /// chain, and it throws on any mismatch. For example, a signature from SignData with aDetached
 /// true verifies against the same bytes, but a single changed byte turns into false with the
 /// message in aMensagem.
 /// </summary>
 public static bool SignVerify(byte[] aContent, byte[] aSignature, ref string aMensagem) {
    try {
      CryptoConfigAddAlgorithm256();
      ContentInfo lCi = new ContentInfo(aContent);
      SignedCms lSignedCms = new SignedCms(lCi, true);
      lSignedCms.Decode(aSignature);
      lSignedCms.CheckSignature(false);
      return true;
    }
    catch (Exception e) {
      aMensagem = e.Message;
      return false;
    }
  }
}

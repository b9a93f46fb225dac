// Drives ServidorMMSignXML as a calling application does, with the certificate that make-cert.sh
// puts into the current user's store.
using System;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using MiraRio;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SignXmlTests
{
  /// <summary>
  /// HttpClientTests also uses this serial.
  /// </summary>
  public const string Serial = "0A1B2C3D4E";
  /// <summary>
  /// The Id attribute lets the "#id" reference point at the item element.
  /// </summary>
  const string Xml = "<doc><item Id=\"id\">x</item><other>y</other></doc>";

  static int NewSession(string aSerial) {
    int h = ServidorMMSignXML.MMSignXMLNew();
    ServidorMMSignXML.MMSignXMLSetCertificateNumber(h, aSerial);
    return h;
  }

  /// <summary>
  /// Frees h once the signed XML is copied out, so callers must not use h afterwards. It then
  /// checks the signature on its own with SignedXml and the public key of the certificate for
  /// Serial.
  /// </summary>
  static XmlElement SignAndCheck(int h) {
    Assert.True(ServidorMMSignXML.MMSignXMLSignXml(h));
    string lSigned;
    ServidorMMSignXML.MMSignXMLGetXmlSigned(h, out lSigned);
    ServidorMMSignXML.MMSignXMLFree(h);
    XmlDocument lDoc = new XmlDocument();
    lDoc.LoadXml(lSigned);
    // Takes the first Signature element in the XML-DSig namespace, so the check does not depend on
    // a prefix.
    XmlElement lSignature = (XmlElement)lDoc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0];
    SignedXml lCheck = new SignedXml(lDoc);
    lCheck.LoadXml(lSignature);
    X509Certificate2 lCert = ClassMMXMLUtil.SerialNumberToCertificate(Serial);
    Assert.True(lCheck.CheckSignature(lCert.PublicKey.Key));
    return lSignature;
  }

  [Fact]
  public void SignXmlDefaultsToRsaSha256OverTheWholeDocument() {
    int h = NewSession(Serial);
    ServidorMMSignXML.MMSignXMLSetXmlToSign(h, Xml);
    string lSignature = SignAndCheck(h).OuterXml;
    // With no SetSHA256 call the session uses RSA-SHA256 with a SHA-256 digest. With no URI it
    // references the whole document through URI="".
    Assert.Contains("xmldsig-more#rsa-sha256", lSignature);
    Assert.Contains("xmlenc#sha256", lSignature);
    Assert.Contains("URI=\"\"", lSignature);
  }

  [Fact]
  public void SignXmlWithSha1AndUriSignsThatElement() {
    int h = NewSession(Serial);
    ServidorMMSignXML.MMSignXMLSetXmlToSign(h, Xml);
    // False switches both the signature method and the digest to SHA-1.
    ServidorMMSignXML.MMSignXMLSetSHA256(h, false);
    ServidorMMSignXML.MMSignXMLSetURI(h, "#id");
    string lSignature = SignAndCheck(h).OuterXml;
    Assert.Contains("xmldsig#rsa-sha1", lSignature);
    Assert.Contains("xmldsig#sha1", lSignature);
    Assert.Contains("URI=\"#id\"", lSignature);
  }

  [Fact]
  public void SignDataGivesCmsDetachedOrAttached() {
    byte[] lData = Encoding.UTF8.GetBytes("dados");
    // Each mode gets a fresh session, because SignAndCheck-style freeing happens at the end of
    // every pass.
    foreach (bool lDetached in new[] { true, false }) {
      int h = NewSession(Serial);
      ServidorMMSignXML.MMSignXMLSetSignDataTo(h, Convert.ToBase64String(lData));
      ServidorMMSignXML.MMSignXMLSetSignDataDetached(h, lDetached);
      Assert.True(ServidorMMSignXML.MMSignXMLSignData(h));
      string lMessage, lSigned;
      ServidorMMSignXML.MMSignXMLGetSignDataMessage(h, out lMessage);
      ServidorMMSignXML.MMSignXMLGetSignDataSigned(h, out lSigned);
      ServidorMMSignXML.MMSignXMLFree(h);
      // On success the SignData message names the digest algorithm instead of being empty.
      Assert.Equal("DigestAlgorithm = SHA256", lMessage);
      SignedCms lCms = new SignedCms();
      lCms.Decode(Convert.FromBase64String(lSigned));
      Assert.Equal(Serial, lCms.SignerInfos[0].Certificate.SerialNumber);
      // A detached signature carries empty content, while an attached one embeds the signed bytes.
      Assert.Equal(lDetached ? new byte[0] : lData, lCms.ContentInfo.Content);
    }
  }

  [Fact]
  public void SignVerifyChecksTheDetachedSignatureAgainstTheContent() {
    byte[] lData = Encoding.UTF8.GetBytes("dados");
    int h = NewSession(Serial);
    ServidorMMSignXML.MMSignXMLSetSignDataTo(h, Convert.ToBase64String(lData));
    Assert.True(ServidorMMSignXML.MMSignXMLSignData(h));
    Assert.True(ServidorMMSignXML.MMSignXMLSignVerify(h));
    // Flipping the lowest bit of the first byte changes the content, so verification must fail.
    // The message then holds an error instead of the digest line.
    lData[0] ^= 1;
    ServidorMMSignXML.MMSignXMLSetSignDataTo(h, Convert.ToBase64String(lData));
    Assert.False(ServidorMMSignXML.MMSignXMLSignVerify(h));
    string lMessage;
    ServidorMMSignXML.MMSignXMLGetSignDataMessage(h, out lMessage);
    ServidorMMSignXML.MMSignXMLFree(h);
    Assert.NotEqual("", lMessage);
    Assert.DoesNotContain("DigestAlgorithm", lMessage);
  }

  // Runs both signing jobs, which must fail, and gives their messages.
  static string[] FailedMessages(string aSerial, string aXml, string aData) {
    int h = NewSession(aSerial);
    ServidorMMSignXML.MMSignXMLSetXmlToSign(h, aXml);
    ServidorMMSignXML.MMSignXMLSetSignDataTo(h, aData);
    // Each job fails on its own and keeps its own message, which is why both getters are read.
    Assert.False(ServidorMMSignXML.MMSignXMLSignXml(h));
    Assert.False(ServidorMMSignXML.MMSignXMLSignData(h));
    string lXmlMessage, lDataMessage;
    ServidorMMSignXML.MMSignXMLGetSignXmlMessage(h, out lXmlMessage);
    ServidorMMSignXML.MMSignXMLGetSignDataMessage(h, out lDataMessage);
    ServidorMMSignXML.MMSignXMLFree(h);
    return new[] { lXmlMessage, lDataMessage };
  }

  [Fact]
  public void SerialNotInStoreIsReportedByEveryJob() {
    // "00" is absent from the store, so both jobs report the same not-found text with the serial
    // in parentheses.
    Assert.All(FailedMessages("00", Xml, "AAAA"), m => Assert.Equal("Certificado (00) não encontrado.", m));

    int c = ServidorMMHttpClient.MMHttpClientNew();
    // An unknown serial on the HTTP client sets success to false and puts the not-found text in
    // the status string. The certificate number stays empty.
    ServidorMMHttpClient.MMHttpClientSetCertificateNumber(c, "00");
    string lStatus, lNumber;
    ServidorMMHttpClient.MMHttpClientGetResponseStatusString(c, out lStatus);
    ServidorMMHttpClient.MMHttpClientGetCertificateNumber(c, out lNumber);
    Assert.False(ServidorMMHttpClient.MMHttpClientGetResponseSuccess(c));
    ServidorMMHttpClient.MMHttpClientFree(c);
    Assert.Equal("Certificado (00) não encontrado.", lStatus);
    Assert.Equal("", lNumber);
  }

  [Fact]
  public void MalformedInputGivesTheUnexpectedErrorPrefix() {
    // XML that will not parse and text that is not Base64 both end in a failed job whose message
    // starts with the unexpected-error prefix.
    Assert.All(FailedMessages(Serial, "<doc>", "not base64!"), m => Assert.StartsWith("Erro não esperado : ", m));
  }

  [Fact]
  public void UnknownOrFreedHandlesGiveEmptyResults() {
    int h = NewSession(Serial);
    // After Free the handle is unknown. Setters are ignored and getters return empty, false or 0
    // without throwing.
    ServidorMMSignXML.MMSignXMLFree(h);
    ServidorMMSignXML.MMSignXMLSetXmlToSign(h, Xml);
    string lValue;
    ServidorMMSignXML.MMSignXMLGetXmlToSign(h, out lValue);
    Assert.Equal("", lValue);
    Assert.False(ServidorMMSignXML.MMSignXMLGetSHA256(h));
    Assert.False(ServidorMMSignXML.MMSignXMLSignXml(h));
    Assert.False(ServidorMMSignXML.MMSignXMLSignVerify(h));

    int c = ServidorMMHttpClient.MMHttpClientNew();
    ServidorMMHttpClient.MMHttpClientFree(c);
    ServidorMMHttpClient.MMHttpClientSetURI(c, "http://127.0.0.1:1/");
    ServidorMMHttpClient.MMHttpClientGetURI(c, out lValue);
    Assert.Equal("", lValue);
    Assert.False(ServidorMMHttpClient.MMHttpClientGetString(c));
    Assert.Equal(0, ServidorMMHttpClient.MMHttpClientGetResponseStatusCode(c));
    Assert.Equal(0, ServidorMMHttpClient.MMHttpClientGetPostContentEncodeId(c));
  }

  [Fact]
  public void HandlesStayDistinctWhileOtherThreadsCreateAndFree() {
    // Four workers each run 20000 rounds, creating and freeing handles of both kinds while the
    // others do the same. Each handle must return its own value, so a handle reused while still
    // live, or mixed up between the two classes, fails the joined comparison at the end.
    System.Threading.Tasks.Parallel.For(0, 4, t => {
      for (int i = 0; i < 20000; i++) {
        string lValue = t + "/" + i, lXml, lUri;
        int h = ServidorMMSignXML.MMSignXMLNew();
        int c = ServidorMMHttpClient.MMHttpClientNew();
        ServidorMMSignXML.MMSignXMLSetURI(h, lValue);
        ServidorMMHttpClient.MMHttpClientSetURI(c, lValue);
        ServidorMMSignXML.MMSignXMLGetURI(h, out lXml);
        ServidorMMHttpClient.MMHttpClientGetURI(c, out lUri);
        ServidorMMSignXML.MMSignXMLFree(h);
        ServidorMMHttpClient.MMHttpClientFree(c);
        Assert.Equal(lValue + lValue, lXml + lUri);
      }
    });
  }
}

/*
 * A calling application in short: signs an XML file and its bytes with a certificate from the
 * current user's store, through the integer handles only, and optionally POSTs the signed XML.
 * Usage: Example SERIAL FILE.xml [URI [URL]]
 */
using System;
using System.IO;
using MiraRio;

public static class Program
{
  public static int Main(string[] args) {
    // SERIAL and FILE are both required, so fewer than two arguments prints the usage and exits
    // with 2, the only nonzero exit code.
    if (args.Length < 2) {
      Console.WriteLine("Usage: Example SERIAL FILE.xml [URI [URL]]");
      return 2;
    }
    string lText;
    // Every later call passes this integer handle. It stays valid until MMSignXMLFree.
    int lSign = ServidorMMSignXML.MMSignXMLNew();
    ServidorMMSignXML.MMSignXMLSetCertificateNumber(lSign, args[0]);
    ServidorMMSignXML.MMSignXMLSetXmlToSign(lSign, File.ReadAllText(args[1]));
    // Without a third argument no URI is set, and the session keeps its default reference to the
    // whole document.
    if (args.Length > 2)
      ServidorMMSignXML.MMSignXMLSetURI(lSign, args[2]);
    bool lOk = ServidorMMSignXML.MMSignXMLSignXml(lSign);
    string lSigned;
    ServidorMMSignXML.MMSignXMLGetXmlSigned(lSign, out lSigned);
    ServidorMMSignXML.MMSignXMLGetSignXmlMessage(lSign, out lText);
    Console.WriteLine("SignXml: " + lOk);
    Console.WriteLine(lOk ? lSigned : lText);

    // SignData takes Base64 text, so the same file is signed again as raw bytes rather than as XML
    // text.
    ServidorMMSignXML.MMSignXMLSetSignDataTo(lSign, Convert.ToBase64String(File.ReadAllBytes(args[1])));
    lOk = ServidorMMSignXML.MMSignXMLSignData(lSign);
    ServidorMMSignXML.MMSignXMLGetSignDataMessage(lSign, out lText);
    Console.WriteLine("SignData: " + lOk + " " + lText);
    // SignVerify checks the signature just made against the same content. Its result is read back
    // through the SignData message getter.
    lOk = ServidorMMSignXML.MMSignXMLSignVerify(lSign);
    ServidorMMSignXML.MMSignXMLGetSignDataMessage(lSign, out lText);
    Console.WriteLine("SignVerify: " + lOk + " " + lText);
    ServidorMMSignXML.MMSignXMLFree(lSign);

    // lSigned was copied out before the session was freed, so it can still be posted here.
    if (args.Length > 3) {
      int lHttp = ServidorMMHttpClient.MMHttpClientNew();
      ServidorMMHttpClient.MMHttpClientSetCertificateNumber(lHttp, args[0]);
      ServidorMMHttpClient.MMHttpClientSetURI(lHttp, args[3]);
      ServidorMMHttpClient.MMHttpClientSetPostContentString(lHttp, lSigned);
      lOk = ServidorMMHttpClient.MMHttpClientPostString(lHttp);
      ServidorMMHttpClient.MMHttpClientGetResponseStatusString(lHttp, out lText);
      Console.WriteLine("Post: " + lOk + " " + ServidorMMHttpClient.MMHttpClientGetResponseStatusCode(lHttp) + " " + lText);
      ServidorMMHttpClient.MMHttpClientGetResponseContentString(lHttp, out lText);
      Console.WriteLine(lText);
      ServidorMMHttpClient.MMHttpClientFree(lHttp);
    }
    // Returns 0 even when signing or posting failed. Only the usage error exits nonzero.
    return 0;
  }
}

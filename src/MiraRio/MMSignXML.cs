/*
 * Gives the calling application a field-based signing object: it fills the input fields, calls
 * SignXml, SignData or SignVerify, and reads the result and message fields. SignXml and SignData
 * open the current user's personal store, find the certificate by CertificateNumber and pass it to
 * ClassMMXMLUtil, closing the store afterwards. SignDataTo and SignDataSigned hold base64 text, so
 * calling SignVerify right after SignData checks the signature just produced.
 */
using System;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Security.Cryptography.X509Certificates;

namespace MiraRio
{
public class MMSignXML
{
  public string XmlToSign = "";
  public string CertificateNumber = "";
  public string URI = "";
  public bool SHA256 = true;
  public bool A3 = false;
  public string ProviderName = "";
  public string PassWord = "";
  public string SignDataTo = "";
  public bool SignDataDetached = true;   // True = Detached
  public bool SignDataSigningTime = false;  // Include Signature date 
  public string SignXmlMessage = "";
  public string XmlSignature = "";
  public string XmlSigned = "";
  public string SignDataMessage = "";
  public string SignDataSigned = "";
  public MMSignXML()
  { 
  }
  /// <summary>
  /// A missing certificate returns false with a not-found message. An XML parse error or any other
  /// exception gets the unexpected-error prefix in SignXmlMessage.
  /// </summary>
  public bool SignXml() {
    try {
      SignXmlMessage = "";
      XmlSigned = "";
      XmlDocument lXmlDoc = new XmlDocument();
      lXmlDoc.LoadXml( XmlToSign);
      X509Store lStore = new X509Store("My", StoreLocation.CurrentUser);
      lStore.Open(OpenFlags.ReadWrite);
      try {
        X509Certificate2 lCert = ClassMMXMLUtil.SerialNumberToCertificate( lStore, CertificateNumber);
        if (lCert == null) {
          SignXmlMessage = "Certificado (" + CertificateNumber + ") não encontrado.";
          return false;
        }
        if (!ClassMMXMLUtil.SignXmlDocument( lXmlDoc, lCert, ref SignXmlMessage, ref XmlSignature
          , SHA256, URI, A3, PassWord, ProviderName))
        {
          return false;
        }
        else {
          // The root's outer XML leaves out any XML declaration that XmlToSign had.
          XmlSigned = lXmlDoc.DocumentElement.OuterXml;
          return true;
        }
      }
      finally {
        lStore.Close();
      }
    }
    catch (Exception e) {
      SignXmlMessage = "Erro não esperado : " + e.Message;
      return false;
    }
  }
  public bool SignData() {
    try {
      SignDataMessage = "";
      SignDataSigned = "";
      X509Store lStore = new X509Store("My", StoreLocation.CurrentUser);
      lStore.Open(OpenFlags.ReadWrite);
      try {
        X509Certificate2 lCert = ClassMMXMLUtil.SerialNumberToCertificate( lStore, CertificateNumber);
        if (lCert == null) {
          SignDataMessage = "Certificado (" + CertificateNumber + ") não encontrado.";
          return false;
        }
        // Invalid base64 throws a FormatException, which ends as an unexpected-error message; the
        // finally block still closes the store.
        byte[] lDataToSign = Convert.FromBase64String( SignDataTo);
        // On success SignDataMessage holds the appended digest note, such as "DigestAlgorithm =
        // SHA256", and SignDataSigned holds the base64 CMS.
        if (!ClassMMXMLUtil.SignData( lDataToSign, lCert, ref SignDataMessage, ref SignDataSigned
            , SHA256, SignDataDetached, SignDataSigningTime))
          return false;
        return true;
      }
      finally {
        lStore.Close();
      }
    }
    catch (Exception ex) {
      SignDataMessage = "Erro não esperado : " + ex.Message;
      return false;
    }
  }

  /// <summary>
  /// SignDataMessage is not cleared first. After a successful SignData it still shows the digest
  /// note, and on failure it is overwritten with the verification error.
  /// </summary>
  public bool SignVerify() {

    try {
      byte[] lContent = Convert.FromBase64String( SignDataTo);
      byte[] lSignature = Convert.FromBase64String( SignDataSigned);
      if (!ClassMMXMLUtil.SignVerify( lContent, lSignature, ref SignDataMessage))
        return false;
      return true;
    }
    catch (Exception ex) {
      SignDataMessage = "Erro não esperado : " + ex.Message;
      return false;
    }
  }

}
}

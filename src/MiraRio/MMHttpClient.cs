/*
 * Wraps one HttpClient with a manually managed client certificate and runs blocking GET and POST
 * calls. Their results go into public fields rather than return values. A caller sets URI, plus
 * the body, media type and encoding id for a POST, then calls GetString or PostString and reads
 * the Response fields. Every operation starts by clearing those fields, so they describe only the
 * latest call. An exception never escapes: its message goes to ResponseStatusString, with success
 * false and status code 0.
 */
using System;
using System.Text;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;

namespace MiraRio
{
/// <summary>
/// Only id 1 maps to an encoding (UTF-8); id 0 or any other value gives null.
/// </summary>
public static class MMHttpEncodeIDs {
  public const int MMHttpEncodeIdNone = 0;
  public const int MMHttpEncodeIdUTF8 = 1;
  public static System.Text.Encoding IdToEncoding(int aId) {
    System.Text.Encoding r = null;
    switch (aId) {
      case MMHttpEncodeIdUTF8 : r = System.Text.Encoding.UTF8; break;
    }
    return r;
  }
}
public class MMHttpClient {
  public HttpClientHandler fHttpClientHandler;
  public HttpClient fHttpClient;
  public bool ResponseSuccess;
  public int ResponseStatusCode;
  public string ResponseStatusString;
  public string URI = "";
  public string PostContentString = "";
  public string PostContentMediaType = "application/xml";
  public int PostContentEncodeId = MMHttpEncodeIDs.MMHttpEncodeIdUTF8;
  public string ResponseContentString = "";
  public MMHttpClient() {
    fHttpClientHandler = new HttpClientHandler();
    // With the Manual option, only certificates added to ClientCertificates are offered to the
    // server.
    fHttpClientHandler.ClientCertificateOptions = System.Net.Http.ClientCertificateOption.Manual;
    // None leaves the choice of TLS version to the operating system defaults.
    fHttpClientHandler.SslProtocols = SslProtocols.None;
    // Passing true makes the HttpClient dispose the handler when it is itself disposed.
    fHttpClient = new HttpClient( fHttpClientHandler, true); 
  }
  /// <summary>
  /// Null or empty clears the certificate. The same serial, after trimming, keeps the current
  /// certificate and reports success. Any other serial replaces the certificate with a copy from
  /// the current user store. If the serial is not found, no certificate remains, success is false
  /// and ResponseStatusString carries a not-found message.
  /// </summary>
  public void SetCertificate(string aCertificateNumber) {
    ClearResponseResults();
    if (null == aCertificateNumber || aCertificateNumber == "") {
      fHttpClientHandler.ClientCertificates.Clear();
    }
    else {
      aCertificateNumber = aCertificateNumber.Trim();
      // Only the first certificate in the list is compared, so sending the current serial again
      // does not reload it.
      if (aCertificateNumber == this.CertificateNumber()) {
        ResponseSuccess = true;
        ResponseStatusString = aCertificateNumber;
      }
      else {
        fHttpClientHandler.ClientCertificates.Clear();
        // This branch only sees an empty string for whitespace-only input when a certificate was
        // already set. That certificate is then removed and success stays false. With no
        // certificate set, the same input matched the empty CertificateNumber above and reported
        // success.
        if (aCertificateNumber.Trim() != "") {
          X509Certificate2 lCert = ClassMMXMLUtil.SerialNumberToCertificate(aCertificateNumber);
          if (lCert == null) {
            ResponseStatusString = "Certificado (" + aCertificateNumber + ") não encontrado.";
          }
          else {
            fHttpClientHandler.ClientCertificates.Add(lCert);
            ResponseSuccess = true;
            ResponseStatusString = lCert.SerialNumber;
          }
        }
      }
    }
  }
  /// <summary>
  /// Reads only the first entry of ClientCertificates, and returns an empty string when the list is
  /// empty.
  /// </summary>
  public string CertificateNumber() {
    X509Certificate2 lCert = null;
    if (fHttpClientHandler.ClientCertificates.Count > 0) {
      lCert = (X509Certificate2)fHttpClientHandler.ClientCertificates[0];
    }
    if (lCert==null) {
      return "";
    }
    else {
      return lCert.SerialNumber;
    }
  }
  public string CertificateSubjectName() {
    X509Certificate2 lCert = null;
    if (fHttpClientHandler.ClientCertificates.Count > 0) {
      lCert = (X509Certificate2)fHttpClientHandler.ClientCertificates[0];
    }
    if (lCert == null) {
      return "";
    }
    else {
      return lCert.SubjectName.Name;
    }
  }
  public void ClearResponseResults() {
    ResponseSuccess = false;
    ResponseStatusCode = 0;
    ResponseStatusString = "";
    ResponseContentString = "";
  }
  /// <summary>
  /// Copies the numeric status, its enum name (404 gives "NotFound") and the 2xx success flag. A
  /// body that cannot be read as text becomes an empty string and does not change success.
  /// </summary>
  public void SetResponseResults(HttpResponseMessage aResponse, bool aStringContent) {
    this.ResponseStatusCode = (int)aResponse.StatusCode;
    this.ResponseStatusString = aResponse.StatusCode.ToString();
    this.ResponseSuccess = aResponse.IsSuccessStatusCode;
    if (aStringContent) {
      try {
        this.ResponseContentString = aResponse.Content.ReadAsStringAsync().GetAwaiter().GetResult();
      }
      catch {
        this.ResponseContentString = "";
      }
    }
  }
  public void GetString() {
    ClearResponseResults();
    HttpResponseMessage lResponse = null;
    try {
      // Error statuses such as 404 or 500 do not throw; they arrive through SetResponseResults
      // with success false. Only exceptions such as a connection failure or an invalid URI reach
      // the catch.
      lResponse = fHttpClient.GetAsync( URI).GetAwaiter().GetResult();
      this.SetResponseResults(lResponse, true);
    }
    catch (Exception e) {
      this.ResponseSuccess = false;
      this.ResponseStatusString = e.Message;
    }
    finally {
      if (lResponse != null) lResponse.Dispose();
    }
  }
  /// <summary>
  /// With id 0 or an unknown id, StringContent uses its defaults of UTF-8 and text/plain. With a
  /// known encoding, a blank media type keeps text/plain. The defaults of application/xml with id 1
  /// send "application/xml; charset=utf-8".
  /// </summary>
  public void PostString() {

    ClearResponseResults();
    HttpResponseMessage lResponse = null;
    try {
      Encoding lEncoding = null;
      if (PostContentEncodeId != MMHttpEncodeIDs.MMHttpEncodeIdNone) {
        lEncoding = MMHttpEncodeIDs.IdToEncoding(PostContentEncodeId);
      }
      StringContent lContent;
      if (null == lEncoding) {
        lContent = new StringContent( PostContentString);
      }
      else {
        if (PostContentMediaType.Trim() == "") {
          lContent = new StringContent( PostContentString, lEncoding);
        }
        else {
          lContent = new StringContent( PostContentString, lEncoding, PostContentMediaType);
        }
      }
      lResponse = fHttpClient.PostAsync( URI, lContent).GetAwaiter().GetResult();
      this.SetResponseResults(lResponse, true);
    }
    catch (Exception e) {
      this.ResponseSuccess = false;
      this.ResponseStatusString = e.Message;
    }
    finally {
      if (lResponse!=null) lResponse.Dispose();
    }
  }
}
}

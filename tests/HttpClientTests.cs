// Drives ServidorMMHttpClient against a small HttpListener on 127.0.0.1 that answers 404 for
// /missing and otherwise echoes the method, content type and body.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using MiraRio;
using Xunit;

public class HttpClientTests
{
  /// <summary>
  /// Binding to port 0 lets the OS choose an unused port. The listener is then stopped so the port
  /// can be given to HttpListener, or left closed for a refused connection.
  /// </summary>
  static int FreePort() {
    TcpListener l = new TcpListener(IPAddress.Loopback, 0);
    l.Start();
    int r = ((IPEndPoint)l.LocalEndpoint).Port;
    l.Stop();
    return r;
  }

  /// <summary>
  /// Serves exactly one request, sends the handle's request to aPrefix plus aPath, and returns
  /// "code status body" for the test to compare. aPrefix must end in "/" for HttpListener.
  /// </summary>
  static string Request(int h, string aPrefix, string aPath, bool aPost) {
    using (HttpListener lListener = new HttpListener()) {
      lListener.Prefixes.Add(aPrefix);
      lListener.Start();
      // GetContext blocks until the client call below connects, so the server must run on its own
      // task, started first.
      Task lServer = Task.Run(() => {
        HttpListenerContext lContext = lListener.GetContext();
        string lBody = new StreamReader(lContext.Request.InputStream).ReadToEnd();
        // Echo format is METHOD|ContentType|body, so a GET with no body comes back as "GET||".
        byte[] lAnswer = Encoding.UTF8.GetBytes(lContext.Request.HttpMethod + "|" + lContext.Request.ContentType + "|" + lBody);
        lContext.Response.StatusCode = lContext.Request.Url.AbsolutePath == "/missing" ? 404 : 200;
        lContext.Response.OutputStream.Write(lAnswer, 0, lAnswer.Length);
        lContext.Response.Close();
      });
      ServidorMMHttpClient.MMHttpClientSetURI(h, aPrefix + aPath);
      bool lOk = aPost ? ServidorMMHttpClient.MMHttpClientPostString(h) : ServidorMMHttpClient.MMHttpClientGetString(h);
      // Waiting up to ten seconds makes sure the server finished before the response is inspected.
      Assert.True(lServer.Wait(10000));
      Assert.Equal(lOk, ServidorMMHttpClient.MMHttpClientGetResponseSuccess(h));
      string lStatus, lContent;
      ServidorMMHttpClient.MMHttpClientGetResponseStatusString(h, out lStatus);
      ServidorMMHttpClient.MMHttpClientGetResponseContentString(h, out lContent);
      return ServidorMMHttpClient.MMHttpClientGetResponseStatusCode(h) + " " + lStatus + " " + lContent;
    }
  }

  [Fact]
  public void GetAndPostReportStatusAndBody() {
    string lPrefix = "http://127.0.0.1:" + FreePort() + "/";
    int h = ServidorMMHttpClient.MMHttpClientNew();
    Assert.Equal("200 OK GET||", Request(h, lPrefix, "", false));
    // Post content stays on the handle across requests. The POST below expects it sent as UTF-8
    // application/xml with the "ç" intact.
    ServidorMMHttpClient.MMHttpClientSetPostContentString(h, "<a>ç</a>");
    Assert.Equal("200 OK POST|application/xml; charset=utf-8|<a>ç</a>", Request(h, lPrefix, "", true));
    // A 404 still yields its body. The status text is the HttpStatusCode name, NotFound, and the
    // success flag turns false.
    Assert.Equal("404 NotFound GET||", Request(h, lPrefix, "missing", false));
    Assert.False(ServidorMMHttpClient.MMHttpClientGetResponseSuccess(h));
    ServidorMMHttpClient.MMHttpClientFree(h);
  }

  [Fact]
  public void RefusedConnectionGivesCodeZeroAndMessage() {
    int h = ServidorMMHttpClient.MMHttpClientNew();
    // Nothing listens on this port, so the connection is refused. The test expects code 0 and a
    // non-empty status text.
    ServidorMMHttpClient.MMHttpClientSetURI(h, "http://127.0.0.1:" + FreePort() + "/");
    Assert.False(ServidorMMHttpClient.MMHttpClientGetString(h));
    string lStatus;
    ServidorMMHttpClient.MMHttpClientGetResponseStatusString(h, out lStatus);
    Assert.Equal(0, ServidorMMHttpClient.MMHttpClientGetResponseStatusCode(h));
    Assert.NotEqual("", lStatus);
    ServidorMMHttpClient.MMHttpClientFree(h);
  }

  [Fact]
  public void SetCertificateNumberTakesTheStoreCertificateAndBlankClearsIt() {
    int h = ServidorMMHttpClient.MMHttpClientNew();
    // The spaces around the serial are trimmed, since the stored number reads back as Serial
    // alone. The success flag reports that the lookup found the certificate.
    ServidorMMHttpClient.MMHttpClientSetCertificateNumber(h, " " + SignXmlTests.Serial + " ");
    Assert.True(ServidorMMHttpClient.MMHttpClientGetResponseSuccess(h));
    string lNumber, lSubject;
    ServidorMMHttpClient.MMHttpClientGetCertificateNumber(h, out lNumber);
    ServidorMMHttpClient.MMHttpClientGetCertificateSubjectName(h, out lSubject);
    Assert.Equal(SignXmlTests.Serial, lNumber);
    Assert.Equal("CN=Security Test", lSubject);
    // An empty serial clears the certificate, and the number reads back empty.
    ServidorMMHttpClient.MMHttpClientSetCertificateNumber(h, "");
    ServidorMMHttpClient.MMHttpClientGetCertificateNumber(h, out lNumber);
    Assert.Equal("", lNumber);
    ServidorMMHttpClient.MMHttpClientFree(h);
  }
}

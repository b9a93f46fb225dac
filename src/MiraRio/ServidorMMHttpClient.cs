/*
 * Exposes MMHttpClient instances to the calling application through integer handles.
 * MMHttpClientNew creates a client and returns its handle. Each getter or setter reads or writes
 * one field of the client behind a handle, and MMHttpClientGetString and MMHttpClientPostString
 * run a request and return its success flag. Strings cross the boundary as BSTRs through the
 * marshaling attributes. An unknown or freed handle never throws: setters do nothing, and getters
 * return an empty string, 0, false or the None values.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Threading;
using System.Security.Authentication;

namespace MiraRio
{
public static class ServidorMMHttpClient {
  /// <summary>
  /// Holds the live clients by handle; an entry lasts from MMHttpClientNew until MMHttpClientFree.
  /// </summary>
  private static IDictionary<int, MMHttpClient> MMHttpClientDic = new System.Collections.Concurrent.ConcurrentDictionary<int, MMHttpClient>();
  /// <summary>
  /// Holds the last handle handed out. Handles start at 1 and are never reused, so 0 never names a
  /// client.
  /// </summary>
  private static int handleCounter = 0;
  private static Object Sync = new Object();
  /// <summary>
  /// The counter is incremented and the client registered inside the lock. The first call returns
  /// 1, the next returns 2, and so on.
  /// </summary>
  public static int MMHttpClientNew() {
    Monitor.Enter(Sync);
    int lHandle = ++handleCounter;
    MMHttpClientDic.Add(lHandle, new MMHttpClient());
    Monitor.Exit(Sync);
    return lHandle;
  }
  /// <summary>
  /// Removing an unknown handle is ignored. After this call, every function given that handle takes
  /// its not-found branch.
  /// </summary>
  public static void MMHttpClientFree(int aHandle) {
    Monitor.Enter(Sync);
    MMHttpClientDic.Remove(aHandle);
    Monitor.Exit(Sync);
  }
  /// <summary>
  /// All getters follow one pattern: look up the handle and return the field, or an empty string if
  /// the handle is unknown.
  /// </summary>
  public static void MMHttpClientGetPostContentString(int aHandle,
      [MarshalAs(UnmanagedType.BStr)]out string r
    ) {
    MMHttpClient lHttpClient;
    if (!MMHttpClientDic.TryGetValue(aHandle, out lHttpClient))
      r = "";
    else
      r = lHttpClient.PostContentString;
  }

  /// <summary>
  /// All setters store the value only when the handle exists, and ignore unknown handles without
  /// any signal.
  /// </summary>
  public static void MMHttpClientSetPostContentString(int aHandle,
      [MarshalAs(UnmanagedType.BStr)] string aValue
    ) {
    MMHttpClient lHttpClient;
    if (MMHttpClientDic.TryGetValue(aHandle, out lHttpClient))
      lHttpClient.PostContentString = aValue;
  }
  public static void MMHttpClientGetPostContentMediaType(int aHandle,
      [MarshalAs(UnmanagedType.BStr)]out string r
    ) {
    MMHttpClient lHttpClient;
    if (!MMHttpClientDic.TryGetValue(aHandle, out lHttpClient))
      r = "";
    else
      r = lHttpClient.PostContentMediaType;
  }
   public static void MMHttpClientSetPostContentMediaType(int aHandle,
      [MarshalAs(UnmanagedType.BStr)] string aValue
    ) {
    MMHttpClient lHttpClient;
    if (MMHttpClientDic.TryGetValue(aHandle, out lHttpClient))
      lHttpClient.PostContentMediaType = aValue;
  }
  /// <summary>
  /// An unknown handle reports id 0, meaning no encoding.
  /// </summary>
  public static int MMHttpClientGetPostContentEncodeId(int aHandle) {
    MMHttpClient lHttpClient;
    if (!MMHttpClientDic.TryGetValue(aHandle, out lHttpClient))
      return MMHttpEncodeIDs.MMHttpEncodeIdNone;
    else
      return lHttpClient.PostContentEncodeId;
  }
  /// <summary>
  /// Any int is stored. Ids other than 1 make PostString fall back to StringContent's default
  /// encoding.
  /// </summary>
  public static void MMHttpClientSetPostContentEncodeId(int aHandle, int aValue)
  {
    MMHttpClient lHttpClient;
    if (MMHttpClientDic.TryGetValue(aHandle, out lHttpClient))
      lHttpClient.PostContentEncodeId = aValue;
  }
  public static void MMHttpClientGetCertificateNumber(int aHandle,
      [MarshalAs(UnmanagedType.BStr)]out string r
    ) {
    MMHttpClient lHttpClient;
    if (!MMHttpClientDic.TryGetValue(aHandle, out lHttpClient))
      r = "";
    else
      r = lHttpClient.CertificateNumber();
  }
  /// <summary>
  /// SetCertificate clears the last response results and leaves its outcome in ResponseSuccess and
  /// ResponseStatusString, which the response getters below can read.
  /// </summary>
  public static void MMHttpClientSetCertificateNumber(int aHandle,
      [MarshalAs(UnmanagedType.BStr)] string aValue
    ) {
    MMHttpClient lHttpClient;
    if (MMHttpClientDic.TryGetValue(aHandle, out lHttpClient))
      lHttpClient.SetCertificate(aValue);
  }

  public static void MMHttpClientGetCertificateSubjectName(int aHandle,
      [MarshalAs(UnmanagedType.BStr)]out string r
    ) {
    MMHttpClient lHttpClient;
    if (!MMHttpClientDic.TryGetValue(aHandle, out lHttpClient))
      r = "";
    else
       r = lHttpClient.CertificateSubjectName();
  }

  public static void MMHttpClientGetURI(int aHandle,
      [MarshalAs(UnmanagedType.BStr)]out string r
    ) {
    MMHttpClient lHttpClient;
    if (!MMHttpClientDic.TryGetValue(aHandle, out lHttpClient))
      r = "";
    else
      r = lHttpClient.URI;    
  }

  public static void MMHttpClientSetURI(int aHandle,
      [MarshalAs(UnmanagedType.BStr)] string aValue
    ) {
    MMHttpClient lHttpClient;
    if (MMHttpClientDic.TryGetValue(aHandle, out lHttpClient))
      lHttpClient.URI = aValue;
  }
  
  public static int MMHttpClientGetSSLProtocol(int aHandle) {
    MMHttpClient lHttpClient;
    if (!MMHttpClientDic.TryGetValue(aHandle, out lHttpClient))
      return (int)SslProtocols.None;
    else
      return (int)lHttpClient.fHttpClientHandler.SslProtocols;
  }
  /// <summary>
  /// The int is cast to SslProtocols unchecked, so it must be a combination of that enum's flag
  /// values; for example, 3072 selects Tls12.
  /// </summary>
  public static void MMHttpClientSetSSLProtocol(int aHandle, int aValue)  {
    MMHttpClient lHttpClient;
    if (MMHttpClientDic.TryGetValue(aHandle, out lHttpClient))
      lHttpClient.fHttpClientHandler.SslProtocols = (SslProtocols)aValue;
  }

  /// <summary>
  /// The response getters report the most recent GetString, PostString or SetCertificate outcome on
  /// that client.
  /// </summary>
  public static bool MMHttpClientGetResponseSuccess(int aHandle) {
    MMHttpClient lHttpClient;
    if (!MMHttpClientDic.TryGetValue(aHandle, out lHttpClient))
      return false;
    else
      return lHttpClient.ResponseSuccess;
  }
  public static int MMHttpClientGetResponseStatusCode(int aHandle) {
    MMHttpClient lHttpClient;
    if (!MMHttpClientDic.TryGetValue(aHandle, out lHttpClient))
      return 0;
    else
      return lHttpClient.ResponseStatusCode;
  }

  public static void MMHttpClientGetResponseStatusString(int aHandle,
      [MarshalAs(UnmanagedType.BStr)]out string r
    ) {
    MMHttpClient lHttpClient;
    if (!MMHttpClientDic.TryGetValue(aHandle, out lHttpClient))
      r = "";
    else
      r = lHttpClient.ResponseStatusString;
  }

  public static void MMHttpClientGetResponseContentString(int aHandle,
      [MarshalAs(UnmanagedType.BStr)]out string r
    ) {
    MMHttpClient lHttpClient;
    if (!MMHttpClientDic.TryGetValue(aHandle, out lHttpClient))
      r = "";
    else
      r = lHttpClient.ResponseContentString;
  }
  /// <summary>
  /// Runs a blocking GET on the client's URI. It also returns false for an unknown handle, in which
  /// case the status string getter gives an empty string.
  /// </summary>
  public static bool MMHttpClientGetString(int aHandle) {
    MMHttpClient lHttpClient;
    if (!MMHttpClientDic.TryGetValue(aHandle, out lHttpClient))
      return false;
    else {
      lHttpClient.GetString();
      return lHttpClient.ResponseSuccess;
    }
  }
  public static bool MMHttpClientPostString(int aHandle) {
    MMHttpClient lHttpClient;
    if (!MMHttpClientDic.TryGetValue(aHandle, out lHttpClient))
      return false;
    else {
      lHttpClient.PostString();
      return lHttpClient.ResponseSuccess;
    }
  }
}
}

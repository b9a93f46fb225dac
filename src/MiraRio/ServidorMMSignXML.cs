/*
 * Keeps a process-wide table of MMSignXML sessions keyed by integer handles, so callers that can
 * only pass numbers and BSTR strings can drive signing. A caller first gets a handle from
 * MMSignXMLNew. It then fills in the document, certificate number, URI, provider, password and
 * flags through the Set functions, and calls MMSignXMLSignXml, MMSignXMLSignData or
 * MMSignXMLSignVerify. It reads results and messages through the Get functions, then releases the
 * handle with MMSignXMLFree. Every other function looks up the handle in the shared dictionary and
 * forwards to the matching member of that one instance, so settings made on a handle persist
 * between calls.
 */
using System;
using System.Collections.Generic;

using System.Runtime.InteropServices;


namespace MiraRio
{
    #region ServidorMMSignXML
    /// <summary>
    /// Static, so the handle table lives for the whole process and every caller shares it; a caller
    /// carries no state of its own beyond the handle number.
    /// </summary>
    public static class ServidorMMSignXML
    {
        /// <summary>
        /// Maps each issued handle to its session object. An entry exists from MMSignXMLNew until
        /// MMSignXMLFree, and any function given a handle not in this table does nothing or returns
        /// an empty or false value.
        /// </summary>
        private static IDictionary<Int32, MMSignXML> MMSignXMLDic = new System.Collections.Concurrent.ConcurrentDictionary<Int32, MMSignXML>();

        /// <summary>
        /// Last handle issued. It only grows, so the first handle is 1 and 0 is never a valid
        /// handle; three calls to MMSignXMLNew give 1, 2 and 3 even if handle 1 was freed in
        /// between.
        /// </summary>
        private static Int32 handleCounter = 0;
        /// <summary>
        /// Lock object taken around the counter increment and around the insert and removal in the
        /// dictionary.
        /// </summary>
        private static Object Sync = new Object();


        // aHandle é o Criador do objeto MMSignXML para acessar as propriedades
        public static Int32 MMSignXMLNew()
        {
            // Increment and insert happen together under the lock, so two callers never insert
            // under the same number; a duplicate key would make Dictionary.Add throw.
            System.Threading.Monitor.Enter(Sync);                                   // Exclusão mútua em handleCounter
            Int32 lHandle = ++handleCounter;
            MMSignXMLDic.Add(lHandle, new MMSignXML());
            System.Threading.Monitor.Exit(Sync);
            // The returned number is what the caller passes to every other function; freed numbers
            // are not handed out again because the counter never goes back.
            return lHandle;
        }
        /// <summary>
        /// Freeing an unknown or already freed handle is harmless because Dictionary.Remove just
        /// returns false; after this, calls with that handle fall back to empty or false results.
        /// </summary>
        public static void MMSignXMLFree(Int32 aHandle)
        {
            System.Threading.Monitor.Enter(Sync);                                   // Exclusão mútua em handleCounter
            MMSignXMLDic.Remove(aHandle);
            System.Threading.Monitor.Exit(Sync);
        }

        /// <summary>
        /// Like every string getter here, it returns an empty string instead of failing when the
        /// handle is unknown, so the caller cannot tell an unknown handle from an empty value; the
        /// string reaches the caller as a BSTR.
        /// </summary>
        public static void MMSignXMLGetXmlToSign(Int32 aHandle,
                                     [MarshalAs(UnmanagedType.BStr)] out String r)
        {
            MMSignXML aMMSignXML;
            if (!MMSignXMLDic.TryGetValue(aHandle, out aMMSignXML))
                r = "";
            else
                r = aMMSignXML.XmlToSign;
        }

        /// <summary>
        /// Setters silently ignore unknown handles, so a value sent with a freed or wrong handle is
        /// dropped without any error.
        /// </summary>
        public static void MMSignXMLSetXmlToSign(Int32 aHandle,
                                     [MarshalAs(UnmanagedType.BStr)] String aValue)
        {
            MMSignXML aMMSignXML;
            if (MMSignXMLDic.TryGetValue(aHandle, out aMMSignXML))
                aMMSignXML.XmlToSign = aValue;
        }

        public static void MMSignXMLGetCertificateNumber(Int32 aHandle,
                                            [MarshalAs(UnmanagedType.BStr)] out String r)
        {
            MMSignXML aMMSignXML;
            if (!MMSignXMLDic.TryGetValue(aHandle, out aMMSignXML))
                r = "";
            else
                r = aMMSignXML.CertificateNumber;
        }

        public static void MMSignXMLSetCertificateNumber(Int32 aHandle,
                                            [MarshalAs(UnmanagedType.BStr)] String aValue)
        {
            MMSignXML aMMSignXML;
            if (MMSignXMLDic.TryGetValue(aHandle, out aMMSignXML))
                aMMSignXML.CertificateNumber = aValue;
        }

        public static void MMSignXMLGetURI(Int32 aHandle,
                              [MarshalAs(UnmanagedType.BStr)] out String r)
        {
            MMSignXML aMMSignXML;
            if (!MMSignXMLDic.TryGetValue(aHandle, out aMMSignXML))
                r = "";
            else
                r = aMMSignXML.URI;
        }

        public static void MMSignXMLSetURI(Int32 aHandle,
                              [MarshalAs(UnmanagedType.BStr)] String aValue)
        {
            MMSignXML aMMSignXML;
            if (MMSignXMLDic.TryGetValue(aHandle, out aMMSignXML))
                aMMSignXML.URI = aValue;
        }

        /// <summary>
        /// Boolean getters return false for an unknown handle, which looks the same as the option
        /// being off on a live session.
        /// </summary>
        public static Boolean MMSignXMLGetSHA256(Int32 aHandle)
        {
            MMSignXML aMMSignXML;
            if (!MMSignXMLDic.TryGetValue(aHandle, out aMMSignXML))
                return false;
            else
                return aMMSignXML.SHA256;
        }

        public static void MMSignXMLSetSHA256(Int32 aHandle,
                                              Boolean aValue)
        {
            MMSignXML aMMSignXML;
            if (MMSignXMLDic.TryGetValue(aHandle, out aMMSignXML))
                aMMSignXML.SHA256 = aValue;
        }

        /// <summary>
        /// Same fallback as the SHA256 getter: false for an unknown handle.
        /// </summary>
        public static Boolean MMSignXMLGetA3(Int32 aHandle)
        {
            MMSignXML aMMSignXML;
            if (!MMSignXMLDic.TryGetValue(aHandle, out aMMSignXML))
                return false;
            else
                return aMMSignXML.A3;
        }

        public static void MMSignXMLSetA3(Int32 aHandle,
                                              Boolean aValue)
        {
            MMSignXML aMMSignXML;
            if (MMSignXMLDic.TryGetValue(aHandle, out aMMSignXML))
                aMMSignXML.A3 = aValue;
        }

        public static void MMSignXMLGetProviderName(Int32 aHandle,
                                                    [MarshalAs(UnmanagedType.BStr)] out String r)
        {
            MMSignXML aMMSignXML;
            if (!MMSignXMLDic.TryGetValue(aHandle, out aMMSignXML))
                r = "";
            else
                r = aMMSignXML.ProviderName;
        }

        public static void MMSignXMLSetProviderName(Int32 aHandle,
                                                    [MarshalAs(UnmanagedType.BStr)] String aValue)
        {
            MMSignXML aMMSignXML;
            if (MMSignXMLDic.TryGetValue(aHandle, out aMMSignXML))
                aMMSignXML.ProviderName = aValue;
        }


        /// <summary>
        /// Hands the stored password back to the caller exactly as the session holds it.
        /// </summary>
        public static void MMSignXMLGetPassWord(Int32 aHandle,
                                                [MarshalAs(UnmanagedType.BStr)] out String r)
        {
            MMSignXML aMMSignXML;
            if (!MMSignXMLDic.TryGetValue(aHandle, out aMMSignXML))
                r = "";
            else
                r = aMMSignXML.PassWord;
        }

        public static void MMSignXMLSetPassWord(Int32 aHandle,
                                                [MarshalAs(UnmanagedType.BStr)] String aValue)
        {
            MMSignXML aMMSignXML;
            if (MMSignXMLDic.TryGetValue(aHandle, out aMMSignXML))
                aMMSignXML.PassWord = aValue;
        }


        /// <summary>
        /// The message, signed XML and signature have no setters here; they only expose what the
        /// session currently holds, for example after MMSignXMLSignXml has run on that handle.
        /// </summary>
        public static void MMSignXMLGetSignXmlMessage(Int32 aHandle,
                                                      [MarshalAs(UnmanagedType.BStr)] out String r)
        {
            MMSignXML aMMSignXML;
            if (!MMSignXMLDic.TryGetValue(aHandle, out aMMSignXML))
                r = "";
            else
                r = aMMSignXML.SignXmlMessage;
        }

        public static void MMSignXMLGetXmlSigned(Int32 aHandle,
                                                 [MarshalAs(UnmanagedType.BStr)] out String r)
        {
            MMSignXML aMMSignXML;
            if (!MMSignXMLDic.TryGetValue(aHandle, out aMMSignXML))
                r = "";
            else
                r = aMMSignXML.XmlSigned;
        }

        public static void MMSignXMLGetXmlSignature(Int32 aHandle,
                                                    [MarshalAs(UnmanagedType.BStr)] out String r)
        {
            MMSignXML aMMSignXML;
            if (!MMSignXMLDic.TryGetValue(aHandle, out aMMSignXML))
                r = "";
            else
                r = aMMSignXML.XmlSignature;
        }

        /// <summary>
        /// Returns false both when the handle is unknown and when SignXml itself returns false, so
        /// the two cases look the same to the caller.
        /// </summary>
        public static Boolean MMSignXMLSignXml(Int32 aHandle)
        {
            MMSignXML aMMSignXML;
            if (!MMSignXMLDic.TryGetValue(aHandle, out aMMSignXML))
                return false;
            else
                return aMMSignXML.SignXml();
    }


        /// <summary>
        /// Settings for the raw-data path live on the same session object as the XML ones, so one
        /// handle holds both sets at once.
        /// </summary>
        public static void MMSignXMLGetSignDataTo(Int32 aHandle,
                                                     [MarshalAs(UnmanagedType.BStr)] out String r)
        {
            MMSignXML aMMSignXML;
            if (!MMSignXMLDic.TryGetValue(aHandle, out aMMSignXML))
                r = "";
            else
                r = aMMSignXML.SignDataTo;
        }

        public static void MMSignXMLSetSignDataTo(Int32 aHandle,
                                            [MarshalAs(UnmanagedType.BStr)] String aValue)
        {
            MMSignXML aMMSignXML;
            if (MMSignXMLDic.TryGetValue(aHandle, out aMMSignXML))
                aMMSignXML.SignDataTo = aValue;
        }

        public static Boolean MMSignXMLGetSignDataDetached(Int32 aHandle)
        {
            MMSignXML aMMSignXML;
            if (!MMSignXMLDic.TryGetValue(aHandle, out aMMSignXML))
                return false;
            else
                return aMMSignXML.SignDataDetached;
        }

        public static void MMSignXMLSetSignDataDetached(Int32 aHandle,
                                            Boolean aValue)
        {
            MMSignXML aMMSignXML;
            if (MMSignXMLDic.TryGetValue(aHandle, out aMMSignXML))
                aMMSignXML.SignDataDetached = aValue;
        }

        /// <summary>
        /// False for an unknown handle, the same as the option being off.
        /// </summary>
        public static Boolean MMSignXMLGetSignDataSigningTime(Int32 aHandle)
        {
            MMSignXML aMMSignXML;
            if (!MMSignXMLDic.TryGetValue(aHandle, out aMMSignXML))
                return false;
            else
                return aMMSignXML.SignDataSigningTime;
        }

        public static void MMSignXMLSetSignDataSigningTime(Int32 aHandle,
                                            Boolean aValue)
        {
            MMSignXML aMMSignXML;
            if (MMSignXMLDic.TryGetValue(aHandle, out aMMSignXML))
                aMMSignXML.SignDataSigningTime = aValue;
        }


        /// <summary>
        /// Like the XML message getter, this only reports what the session holds and has no setter
        /// here.
        /// </summary>
        public static void MMSignXMLGetSignDataMessage(Int32 aHandle,
                                                     [MarshalAs(UnmanagedType.BStr)] out String r)
        {
            MMSignXML aMMSignXML;
            if (!MMSignXMLDic.TryGetValue(aHandle, out aMMSignXML))
                r = "";
            else
                r = aMMSignXML.SignDataMessage;
        }

        /// <summary>
        /// Unlike the message, SignDataSigned has both a getter and a setter, so a caller can place
        /// a value in it as well as read it back.
        /// </summary>
        public static void MMSignXMLGetSignDataSigned(Int32 aHandle,
                                                     [MarshalAs(UnmanagedType.BStr)] out String r)
        {
            MMSignXML aMMSignXML;
            if (!MMSignXMLDic.TryGetValue(aHandle, out aMMSignXML))
                r = "";
            else
                r = aMMSignXML.SignDataSigned;
        }

        /// <summary>
        /// Writing here replaces whatever the session currently holds in SignDataSigned for this
        /// handle.
        /// </summary>
        public static void MMSignXMLSetSignDataSigned(Int32 aHandle,
                                                      [MarshalAs(UnmanagedType.BStr)] String aValue)
        {
            MMSignXML aMMSignXML;
            if (MMSignXMLDic.TryGetValue(aHandle, out aMMSignXML))
                aMMSignXML.SignDataSigned = aValue;
        }

        /// <summary>
        /// Same pattern as MMSignXMLSignXml: an unknown handle and a false result from SignData
        /// both come back as false.
        /// </summary>
        public static Boolean MMSignXMLSignData(Int32 aHandle)
        {
            MMSignXML aMMSignXML;
            if (!MMSignXMLDic.TryGetValue(aHandle, out aMMSignXML))
                return false;
            else
                return aMMSignXML.SignData();
        }

        /// <summary>
        /// Verification runs on whatever the session behind this handle currently holds; an unknown
        /// handle gives false, the same value a failed check returns.
        /// </summary>
        public static Boolean MMSignXMLSignVerify(Int32 aHandle)
        {
            MMSignXML aMMSignXML;
            if (!MMSignXMLDic.TryGetValue(aHandle, out aMMSignXML))
                return false;
            else
                return aMMSignXML.SignVerify();
        }
    }
  #endregion
}

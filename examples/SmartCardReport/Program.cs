/*
 * Exercises the library end to end and prints each return code beside its result. Main first
 * reports middleware detection, both as JSON and through the series 08 flags. It then lists the
 * readers twice and hands every name in the second active list to ReportCard. ReportCard opens a
 * context of its own and fills an SCardAttribs for the reader, first from that context and then
 * from a card connection. It prints the attributes and releases both handles.
 */
using System;
using System.Collections.Generic;
using RentaTro;

namespace SmartCardReport
{
    /// <summary>
    /// Calls the library as a program would: middleware detection, the reader lists, and for each
    /// reader holding a card its classification and attributes, printing every return code.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            string json;
            CommonReturnCode mwRc = SCardMWDetection.JSONSupportedMiddlewareDetection(out json);
            Console.WriteLine("JSONSupportedMiddlewareDetection: {0}", mwRc);
            Console.WriteLine(json);

            // The null-conditional operators print blank fields when no middleware result is held.
            DetectedSCardMiddlewares middleware = SmartCardOperations.DetectedMiddleware;
            Console.WriteLine("Series 08 middleware installed: {0}, enabled: {1}", middleware?.IsSeries08MiddlewareInstalled, middleware?.IsSeries08MiddlewareEnabled);

            List<string> active, detected, ignored;
            // The three lists are printed after the call with false. The call with true below
            // replaces them, and only its active list drives the card reports.
            SCardFunctionReturnCodes rc = SmartCardOperations.GetListOfSmartCardReaders(false, out active, out detected, out ignored);
            Console.WriteLine("\nGetListOfSmartCardReaders(false): {0}", rc);
            PrintList("active", active);
            PrintList("detected", detected);
            PrintList("ignored", ignored);

            rc = SmartCardOperations.GetListOfSmartCardReaders(true, out active, out detected, out ignored);
            Console.WriteLine("GetListOfSmartCardReaders(true): {0}", rc);
            PrintList("active", active);

            // A null active list yields no reports instead of an exception.
            foreach (string reader in active ?? new List<string>())
            {
                ReportCard(reader);
            }
        }

        private static void PrintList(string title, List<string> names)
        {
            // A null list prints "(none)", while an empty list prints nothing after the colon.
            Console.WriteLine("  {0}: {1}", title, (names == null) ? "(none)" : string.Join(" | ", names));
        }

        private static void ReportCard(string reader)
        {
            SupportedSCardDetails details;
            SCardFunctionReturnCodes rc = SmartCardOperations.GetSupportedSCardDetails(reader, out details);
            Console.WriteLine("\n{0}\n  GetSupportedSCardDetails: {1} - {2}, {3}", reader, rc, details.Type, details.Features);

            IntPtr hContext, hCard;
            uint protocol;
            // Each reader gets its own context, released at the end of this method after the card
            // handle.
            rc = WinSCard.SCardEstablishContext(WinSCard.SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out hContext);
            Console.WriteLine("  SCardEstablishContext: {0}", rc);

            SCardAttribs attribs = new SCardAttribs { CardReaderName = reader };
            // UpdateDeviceInfo needs only the context and the reader name set above. The two
            // updates after SCardConnect need the card handle, so this order of calls matters.
            Console.WriteLine("  UpdateDeviceInfo: {0}", attribs.UpdateDeviceInfo(hContext));

            rc = WinSCard.SCardConnect(hContext, reader, WinSCard.SCARD_SHARE_SHARED, (uint)(SCARD_PROTOCOLS.T0 | SCARD_PROTOCOLS.T1), out hCard, out protocol);
            Console.WriteLine("  SCardConnect: {0}", rc);
            Console.WriteLine("  UpdateATRAndSCardInfo: {0}", attribs.UpdateATRAndSCardInfo(hCard));
            Console.WriteLine("  UpdateAttribs: {0}", attribs.UpdateAttribs(hCard));

            // Reader type values that have no SCardReaderType member print as UNKNOWN.
            Console.WriteLine("  reader type: {0}, instance id: {1}", WinSCard.SCardReaderTypeToString((SCardReaderType)attribs.CrdRdrTypeID), attribs.StrDevInstID);
            Console.WriteLine("  ATR: {0}", attribs.ATRString);
            // With no decoded ATR, the null-conditional passes null and ByteArrayToHexString
            // prints an empty string.
            Console.WriteLine("  historical bytes: {0}", Utilities.ByteArrayToHexString(attribs.DecodedCardATR?.HistoricalBytes, " "));
            Console.WriteLine("  vendor: {0}, IFD type: {1}, IFD version: {2}, serial: {3}", attribs.VendorName, attribs.VendorIFDType, attribs.VendorIFDVersionString, attribs.VendorIFDSerialNo);
            Console.WriteLine("  friendly name: {0}, protocol T0/T1: {1}/{2}, max clock: {3} kHz", attribs.CrdRdrFriendlyName, attribs.CurrentProtocolTypeT0, attribs.CurrentProtocolTypeT1, attribs.MaxClockRate);

            // The card handle is closed before its context, leaving the card as it is.
            WinSCard.SCardDisconnect(hCard, WinSCard.SCARD_LEAVE_CARD);
            WinSCard.SCardReleaseContext(hContext);
        }
    }
}

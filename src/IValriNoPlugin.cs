/*
 * Declares one interface with a fixed GUID for a plugin object that callers fill through settable
 * properties, use through a few methods, and read back through get-only properties. The interface
 * sets no call order, and implementations decide how the values are used.
 */
using Microsoft.Win32;
using System;
using System.Configuration.Install;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace ValriNo
{
    /// <summary>
    /// The fixed GUID gives the interface a stable identity for COM interop, so changing it breaks
    /// any client bound to the old identifier.
    /// </summary>
    [Guid("0181DB2D-2CD6-401C-9242-4CB4B8CD8F68")]
    public interface IValriNoPlugin
    {
        /// <summary>
        /// Both string-returning methods take no arguments, so their output can depend only on
        /// state set through the properties or by earlier calls.
        /// </summary>
        string GetDataString();
        string GetReturnXml();
        /// <summary>
        /// Reports its outcome only as a bool, and the call itself hands back nothing else.
        /// </summary>
        bool SendData();
        void SetDebug(bool bDebug);
        DateTime ProcessDate { get; set; }
        /// <summary>
        /// Get-only members like this one cannot be assigned through the interface, so only the
        /// implementing object gives them values.
        /// </summary>
        DateTime TranDate { get; }
        float Amount { get; set; }
        float TranAmount { get; }
        int AchVerification { get; set; }
        int CustomField { get; set; }
        int DebugFlag { get; set; }
        int MerchantId { get; set; }
        int OccurrenceNumber { get; set; }
        string AVS { get; }
        string AchAccount { get; set; }
        string AchAccountType { get; set; }
        string AchPaymentType { get; set; }
        string AchRoute { get; set; }
        string AchSerial { get; set; }
        string Address1 { get; set; }
        string Address2 { get; set; }
        string ArcImage { get; set; }
        string AuthCode { get; }
        string Authorization { get; set; }
        string CVV { get; }
        string CcCvv { get; set; }
        string CcExp { get; set; }
        string CcName { get; set; }
        string CcNumber { get; set; }
        string CcType { get; set; }
        string City { get; set; }
        string Company { get; set; }
        string CustomerId { get; set; }
        string Description { get; }
        string Email { get; set; }
        string FirstName { get; set; }
        string Gateway { get; set; }
        string InvoiceFile { get; set; }
        string InvoiceId { get; set; }
        string IpAddress { get; set; }
        string LastName { get; set; }
        string Memo { get; set; }
        string MerchantPin { get; set; }
        string Method { get; set; }
        string Notes { get; set; }
        string OccurrenceType { get; set; }
        string OrderNumber { get; }
        string PaymentAccountID { get; set; }
        string PhardCode { get; }
        string Phone { get; set; }
        string RelayType { get; set; }
        string RelayUrl { get; set; }
        string RetInvoiceId { get; }
        string SourceDescription { get; set; }
        string State { get; set; }
        string Status { get; }
        string TermCode { get; }
        string TicketId { get; set; }
        string TrackData { get; set; }
        string TranTime { get; }
        string TransactionType { get; set; }
        string Zip { get; set; }
        string PaymentTokenId { get; }
    }
}

/*
 * Collects payment request fields through properties that check length or strip non-digits, turns
 * them into a URL-encoded query string, sends it to a payment gateway by HTTP GET or POST, and
 * copies the XML reply into read-only result properties. A caller sets the input properties, calls
 * SendData, then reads Status and the other results, or the raw reply from GetReturnXml.
 * GetDataString builds the request from the input fields and skips most of those still at their
 * unset value: an empty string, -1 or DateTime.MinValue. SendData chooses GetData or PostData from
 * the Method property. One instance holds the inputs and results of one request at a time, and
 * each SendData call clears the previous results first.
 */
using System;
using Microsoft.Win32;
using System.IO;
using System.Net;
using System.ComponentModel;
using System.Web;
using System.Text;
using System.Runtime.InteropServices;
using System.Xml;
using System.Threading;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Configuration.Install;

namespace ValriNo
{
	/// <summary>
	/// Registered for COM under this ProgId and a fixed GUID. With ClassInterfaceType.None no class
	/// interface is generated, so COM clients reach the members through IValriNoPlugin. Input
	/// setters throw ApplicationException when a value breaks their limit, while result properties
	/// are read-only and only SendData fills them.
	/// </summary>
	[ProgId("ValriNo.ValriNoPlugin")]
		[GuidAttribute("C25E7348-7218-444C-AA32-C4E0790879CB")]
		[ClassInterface(ClassInterfaceType.None)]
		[ComVisible(true)]

		public class ValriNoPlugin : IValriNoPlugin 
	{
		// private data members
		private float c_fAmount;
		/// <summary>
		/// Amount the gateway reports back in tran_amount, kept apart from c_fAmount, which is the
		/// amount sent. Reset to 0 by each SendData.
		/// </summary>
		private float c_fTranAmount;
		/// <summary>
		/// Endpoint for every request: GetData appends the query string to it after a '?', and
		/// PostData sends the query string as the body.
		/// </summary>
		private string c_szGateway = "https://secure.valrino.com/os/system/gateway/transact.php";
		/// <summary>
		/// SendData compares this with GET regardless of case, and any other value, not only POST,
		/// selects PostData.
		/// </summary>
		private string c_szMethod = "POST";

		// optional private data members
		private int c_iMerchantId = -1;
		/// <summary>
		/// Optional inputs use a value that means "not set": an empty string here, or -1 for
		/// c_iMerchantId and c_iDebug, makes GetDataString leave the parameter out of the request.
		/// </summary>
		private string c_szMerchantPin = String.Empty;
		private string c_szIpAddress = String.Empty;
		private string c_szRelayUrl = String.Empty;
		private string c_szRelayType = String.Empty;
		/// <summary>
		/// Stays -1 until SetDebug or DebugFlag sets it to 0 or 1, and only after that is x_debug
		/// sent.
		/// </summary>
		private int c_iDebug = -1;

		// CCA-specific optional private data members
		private string c_szCustomerId = String.Empty;
		private string c_szCompany = String.Empty;
		private string c_szLastName = String.Empty;
		private string c_szFirstName = String.Empty;
		private string c_szAddress1 = String.Empty;
		private string c_szAddress2 = String.Empty;
		private string c_szCity = String.Empty;
		private string c_szState = String.Empty;
		private string c_szZip = String.Empty;
		private string c_szPhone = String.Empty;
		private string c_szEmail = String.Empty;
		private string c_szTransactionType = String.Empty;
		private string c_szInvoiceId = String.Empty;
		/// <summary>
		/// DateTime.MinValue means no process date, and GetDataString sends x_process_date only for
		/// any other value.
		/// </summary>
		private DateTime c_dtProcessDate = DateTime.MinValue;
		private string c_szInvoiceFile = String.Empty;
		private string c_szPaymentAccountID = String.Empty;
		private string c_szMemo = String.Empty;
		private string c_szNotes = String.Empty;
		private string c_szOccurrenceType = String.Empty;
		/// <summary>
		/// -1 means no occurrence count. The setter accepts only 0 to 999, so once it is set, the
		/// property cannot put it back to -1.
		/// </summary>
		private int c_iOccurrenceNumber = -1;
		private string c_szSourceDescription = String.Empty;
		/// <summary>
		/// This class has no setter for it, so nothing here changes it and x_module_description
		/// goes out with this text on every request.
		/// </summary>
		private string c_szModuleDescription = "ValriNo COM Plugin";
		private string c_szAchPaymentType = String.Empty;
		private string c_szAchRoute = String.Empty;
		private string c_szAchAccount = String.Empty;
		private string c_szAchAccountType = String.Empty;
		private string c_szAchSerial = String.Empty;
		private string c_szArcImage = String.Empty;
		/// <summary>
		/// -1 leaves x_ach_verification out, and the setter allows only 0 or 1.
		/// </summary>
		private int c_iAchVerification = -1;
		private string c_szCcType = String.Empty;
		private string c_szCcName = String.Empty;
		private string c_szCcNumber = String.Empty;
		private string c_szCcExp = String.Empty;
		private string c_szCcCvv = String.Empty;
		private string c_szAuthorization = String.Empty;
		private string c_szTicketId = String.Empty;
		/// <summary>
		/// -1 leaves x_custom_field out, and GetDataString sends only values 0 through 9, the same
		/// range the setter allows.
		/// </summary>
		private int c_iCustomField = -1;

		/// <summary>
		/// Holds the raw reply of the last SendData, or a generated error document when sending
		/// failed. SendData does not clear it with the other results, but it overwrites it on both
		/// of its paths.
		/// </summary>
		private string c_szReturnXml = String.Empty;

		// CCA-specific private data members
		private string c_szStatus = String.Empty;
		/// <summary>
		/// These result fields and c_fTranAmount are reset at the start of each SendData and then
		/// filled from matching elements of the reply. An element that is absent leaves its field
		/// empty.
		/// </summary>
		private string c_szOrderNumber = String.Empty;
		private string c_szTermCode = String.Empty;
		/// <summary>
		/// Built from tran_date and tran_time together, and stays DateTime.MinValue when either is
		/// missing or cannot be parsed.
		/// </summary>
		private DateTime c_dtTranDate = DateTime.MinValue;
		private string c_szRetInvoiceId = String.Empty;
		private string c_szAuthCode = String.Empty;
		private string c_szDescription = String.Empty;
		private string c_szCVV = String.Empty;
		private string c_szAVS = String.Empty;
		private string c_szPhardCode = String.Empty;
		private string c_szPaymentTokenId = String.Empty;
		/// <summary>
		/// Raw tran_time text as received, exposed by TranTime and also used to build c_dtTranDate.
		/// </summary>
		private string c_szTime = String.Empty;
		/// <summary>
		/// This is an input, not a result: it is sent as x_trackdata and SendData does not reset
		/// it.
		/// </summary>
		private string c_szTrackData = String.Empty;

		/// <summary>
		/// Takes no arguments, as creation through COM needs, and every input starts at its unset
		/// value.
		/// </summary>
		public ValriNoPlugin()
		{
		}

		/// <summary>
		/// Maps the Boolean onto the 0 or 1 form of DebugFlag, so x_debug is sent from then on.
		/// Nothing here sets it back to -1.
		/// </summary>
		public void SetDebug(Boolean bDebug)
		{
			if(bDebug)
				c_iDebug = 1;
			else
				c_iDebug = 0;
		}
		
		/// <summary>
		/// Reflects only the last SendData, and is empty before the first call or when the reply
		/// has no status element. When sending throws, it also stays empty, and the 'Z' status
		/// appears only in GetReturnXml.
		/// </summary>
		public string Status 
		{ 
			get { return c_szStatus; } 
		}
		
		public string OrderNumber 
		{ 
			get { return c_szOrderNumber; } 
		}
		
		public string TermCode 
		{ 
			get { return c_szTermCode; } 
		}
		
		public float TranAmount 
		{ 
			// Parsed from tran_amount with the invariant culture, so a '.' decimal point is
			// expected whatever the machine culture. It is 0 when the element is missing or cannot
			// be parsed.
			get { return c_fTranAmount; } 
		}

		public DateTime TranDate 
		{ 
			get { return c_dtTranDate; } 
		}
		
		public string TranTime 
		{ 
			// Raw tran_time text, while TranDate combines it with tran_date into one value.
			get { return c_szTime; } 
		}

		public string RetInvoiceId 
		{ 
			// Invoice ID as echoed in the reply, separate from the InvoiceId input.
			get { return c_szRetInvoiceId; } 
		}
		
		public string AuthCode 
		{ 
			get { return c_szAuthCode; } 
		}
		
		public string Description 
		{ 
			get { return c_szDescription; } 
		}
		
		public string AVS 
		{ 
			get { return c_szAVS; } 
		}
		
		public string CVV 
		{ 
			get { return c_szCVV; } 
		}
		
		public string PhardCode 
		{ 
			get { return c_szPhardCode; } 
		}
		
		// properties

		public string Gateway
		{
			get { return c_szGateway; } 
			// The value is not checked. GetData casts the created request to HttpWebRequest, so on
			// the GET path the address needs an http or https scheme; with any other scheme the
			// cast throws and SendData returns false.
			set { c_szGateway = value; } 
		}

		public string Method
		{
			get { return c_szMethod; } 
			set { c_szMethod = value; } 
		}
		
		// optional properties

		public int MerchantId
		{
			get {return c_iMerchantId;}
			// Sent as merchant_id only when it is zero or more. The setter accepts any int, so
			// setting a negative value leaves the parameter out again.
			set {c_iMerchantId = value;}
		}
		
		public string MerchantPin 
		{ 
			get { return c_szMerchantPin; } 
			set { 
				// Only the length is checked: any characters are kept, and they are URL-encoded
				// when the request is built.
				if(value.Length > 20)
					throw(new ApplicationException("The Merchant Pin can only be 20 alpha-numeric characters maximum."));
				c_szMerchantPin = value; 
			} 
		}
		
		public string IpAddress 
		{ 
			get { return c_szIpAddress; } 
			set { c_szIpAddress = value; } 
		}
		
		public string RelayUrl 
		{ 
			get { return c_szRelayUrl; } 
			set { c_szRelayUrl = value; } 
		}
		
		public string RelayType 
		{ 
			get { return c_szRelayType; } 
			set {
				// Only the length is checked, not the characters, whatever the message says.
				if(value.Length > 7)
					throw(new ApplicationException("The Relay Type can be a maximum of 7 alpha characters."));
				c_szRelayType = value; 
			} 
		}
		
		public int DebugFlag 
		{ 
			get { return c_iDebug; } 
			set {
				// Keeps x_debug to 0 or 1, so -1 can only come from the initial state.
				if(value != 0 && value != 1)
					throw(new ApplicationException("The Debug flag can only be a 0 or 1. This is optional."));
				c_iDebug = value; 
			} 
		}
		
		// CCA-specific optional properties

		public string CustomerId 
		{ 
			get { return c_szCustomerId; } 
			set {
				// A value that is too long is rejected, not cut. The exception leaves the previous
				// value in place, as it does in the other throwing setters.
				if(value.Length > 32)
					throw(new ApplicationException("The Customer ID can be a maximum of 32 alpha-numeric characters."));
				c_szCustomerId = value; 
			} 
		}
		
		public string Company 
		{ 
			get { return c_szCompany; } 
			set {
				if(value.Length > 32)
					throw(new ApplicationException("The Company can be a maximum of 32 alpha-numeric characters."));
				c_szCompany = value; 
			} 
		}
		
		public string LastName 
		{ 
			get { return c_szLastName; } 
			set {
				if(value.Length > 32)
					throw(new ApplicationException("The Last Name can be a maximum of 32 alpha-numeric characters."));
				c_szLastName = value; 
			} 
		}
		
		public string FirstName 
		{ 
			get { return c_szFirstName; } 
			set {
				if(value.Length > 32)
					throw(new ApplicationException("The First Name can be a maximum of 32 alpha-numeric characters."));
				c_szFirstName = value; 
			} 
		}
		
		public string Address1 
		{ 
			get { return c_szAddress1; } 
			set {
				if(value.Length > 32)
					throw(new ApplicationException("The Address line 1 can be a maximum of 32 alpha-numeric characters."));
				c_szAddress1 = value; 
			} 
		}
		
		public string Address2 
		{ 
			get { return c_szAddress2; } 
			set {
				if(value.Length > 32)
					throw(new ApplicationException("The Address line 2 can be a maximum of 32 alpha-numeric characters."));
				c_szAddress2 = value; 
			} 
		}
		
		public string City 
		{ 
			get { return c_szCity; } 
			set {
				if(value.Length > 40)
					throw(new ApplicationException("The City can be a maximum of 40 alpha characters."));
				c_szCity = value; 
			} 
		}
		
		public string State 
		{ 
			get { return c_szState; } 
			set {
				// Two characters at most, so a full state name is rejected rather than shortened.
				if(value.Length > 2)
					throw(new ApplicationException("The State can be a maximum of 2 alpha characters."));
				c_szState = value; 
			} 
		}
		
		public string Zip 
		{ 
			get { return c_szZip; } 
			set {
				// Non-digits are removed before the limit is checked, and the stripped text is
				// what is stored and sent. For example, '12345-6789' becomes '123456789', nine
				// digits, and passes.
				Regex r = new Regex("[^0-9]");
				string sz = r.Replace(value, "");

				if (sz.Length > 10)
					throw(new ApplicationException("The Zip can contain no more than 10 numeric characters."));

				c_szZip = sz;
				}
		}
		
		public string Phone 
		{ 
			get { return c_szPhone; } 
			set {
				// Stripped the same way as Zip: ten digits with brackets, spaces and dashes around
				// them are stored as the bare ten digits, and eleven digits left after stripping
				// are rejected.
				Regex r = new Regex("[^0-9]");
				string sz = r.Replace(value, "");

				if (sz.Length > 10)
					throw(new ApplicationException("The Phone can contain no more than 10 numeric characters."));

				c_szPhone = sz;
			} 
		}

		public string Email
		{ 
			get { return c_szEmail; } 
			set {
				// Only the length is checked, not the form of the address.
				if(value.Length > 50)
					throw(new ApplicationException("The Email can be a maximum of 50 alpha-numeric and special characters."));
				c_szEmail = value; 
			} 
		}

		public string TrackData
		{ 
			get { return c_szTrackData; } 
			// Stored as given with no check, and sent URL-encoded as x_trackdata.
			set { c_szTrackData = value; } 
		}


		public string TransactionType
		{ 
			get { return c_szTransactionType; } 
			set {
				// Two characters at most, and the value is not checked against any list.
				if(value.Length > 2)
					throw(new ApplicationException("The Transaction Type can be a maximum of 2 alpha characters."));
				c_szTransactionType = value; 
			} 
		}
		public string InvoiceId
		{
			get { return c_szInvoiceId; } 
			set {
				if(value.Length > 32)
					throw(new ApplicationException("The Invoice ID can be a maximum of 32 alpha-numeric characters."));
				c_szInvoiceId = value; 
			} 
		}
		public float Amount
		{
			get  { return c_fAmount;}
			set
			{
				// The limit counts the digits of the float's text form with the separators
				// stripped, so 1234.56 gives '123456', six digits. The check neither rounds nor
				// changes the value, and GetDataString later formats it with two decimals.
				Regex regex = new Regex("[^0-9]");
				string szTemp = regex.Replace(value.ToString(), "");
				if(szTemp.Length > 10)
					throw(new ApplicationException("The Amount can contain no more than 10 digits, excluding the decimal point."));

				c_fAmount = value;
			}
		}
		
		public DateTime ProcessDate 
		{ 
			get  { return c_dtProcessDate;}
			// Setting DateTime.MinValue leaves x_process_date out. Only the date part is sent, as
			// yyyyMMdd.
			set { c_dtProcessDate = value; } 
		}
		
		public string InvoiceFile 
		{ 
			get  { return c_szInvoiceFile;}
			set { c_szInvoiceFile = value; } 
		}
		
		public string PaymentAccountID 
		{ 
			get { return c_szPaymentAccountID; }   
			// Not checked, and sent as x_payment_account_id when it is not empty.
			set { c_szPaymentAccountID = value; } 
		}
		
		public string Memo 
		{ 
			get { return c_szMemo; }
			set {
				if(value.Length > 255)
					throw(new ApplicationException("The Memo can be a maximum of 255 alpha-numeric and special characters."));
				c_szMemo = value; 
			} 
		}
		
		public string Notes 
		{ 
			get { return c_szNotes; } 
			set {
				if(value.Length > 255)
					throw(new ApplicationException("The Notes can be a maximum of 255 alpha-numeric and special characters."));
				c_szNotes = value; 
			}
		}
		
		public string OccurrenceType 
		{ 
			get { return c_szOccurrenceType; } 
			set {
				if(value.Length > 10)
					throw(new ApplicationException("The Occurrence Type can be a maximum of 10 alpha-numeric characters."));
				c_szOccurrenceType = value; 
			} 
		}
		
		public int OccurrenceNumber 
		{ 
			get { return c_iOccurrenceNumber; } 
			set {
				// Accepts 0 to 999. 0 is a real value here and is sent, since GetDataString skips
				// only -1.
				if(value > 999 || value < 0)
					throw(new ApplicationException("The Occurrence Number can be a maximum of 3 digits.  If not specified, the amount will default to indefinite."));
				c_iOccurrenceNumber = value; 
			} 
		}
		
		public string SourceDescription
		{ 
			get { return c_szSourceDescription; } 
			set {
				// Unlike the other setters, this one treats null as empty and cuts long text to
				// its first 20 characters instead of throwing.
				if(value == null)
					c_szSourceDescription = String.Empty;
				else
					c_szSourceDescription = value.Length > 20 ? value.Substring(0, 20) : value; 
			} 
		}

		public string AchPaymentType 
		{ 
			get { return c_szAchPaymentType; } 
			set { 
				if(value.Length > 3)
					throw(new ApplicationException("The ACH Payment Type can be a maximum of 3 alpha characters."));
				c_szAchPaymentType = value; 
			} 
		}
		
		public string AchRoute 
		{ 
			get { return c_szAchRoute; } 
			set {
				Regex regex = new Regex("[^0-9]");
				// ToString on a string returns the same text. Non-digits are dropped, at most 9
				// digits may remain, and the stripped text is what is stored.
				string szTemp = regex.Replace(value.ToString(), "");
				if(szTemp.Length > 9)
					throw(new ApplicationException("The ACH Route can be a maximum of 9 digits."));
				c_szAchRoute = szTemp; 
			} 
		}
		
		public string AchAccount 
		{ 
			get { return c_szAchAccount; } 
			set {
				Regex regex = new Regex("[^0-9]");
				string szTemp = regex.Replace(value.ToString(), "");
				if(szTemp.Length > 20)
					throw(new ApplicationException("The ACH Account can be a maximum of 20 digits."));
				c_szAchAccount = szTemp; 
			} 
		}
		
		public string AchAccountType 
		{ 
			get { return c_szAchAccountType; } 
			set {
				if(value.Length > 2)
					throw(new ApplicationException("The ACH Account Type can be a maximum of 2 alpha characters."));
				c_szAchAccountType = value; 
			} 
		}
		
		public string AchSerial 
		{ 
			get { return c_szAchSerial; } 
			set {
				Regex regex = new Regex("[^0-9]");
				string szTemp = regex.Replace(value.ToString(), "");
				if(szTemp.Length > 10)
					throw(new ApplicationException("The ACH Serial check number can be a maximum of 10 digits."));
				c_szAchSerial = szTemp; 
			} 
		}
		
		public string ArcImage 
		{ 
			get { return c_szArcImage; } 
			set {
				// Only the length is checked, not the characters.
				if(value.Length > 22)
					throw(new ApplicationException("The ARC Image can be a maximum of 22 alpha-numeric characters."));
				c_szArcImage = value; 
			} 
		}
		
		public int AchVerification 
		{ 
			get { return c_iAchVerification; } 
			set {
				if(value != 0 && value != 1)
					throw(new ApplicationException("The ACH Verification flag can only be set to 1 or 0"));
				c_iAchVerification = value; 
			} 
		}
		
		public string CcType 
		{ 
			get { return c_szCcType; } 
			set {
				// Two characters at most, with no check on which characters.
				if(value.Length > 2)
					throw(new ApplicationException("The CC Type can be a maximum of 2 alpha characters."));
				c_szCcType = value; 
			} 
		}
		
		public string CcName 
		{ 
			get { return c_szCcName; } 
			set {
				if(value.Length > 32)
					throw(new ApplicationException("The CC Name can be a maximum of 32 alpha-numeric characters."));
				c_szCcName = value; 
			} 
		}
		
		public string CcNumber 
		{ 
			get { return c_szCcNumber; } 
			set {
				// A number typed in groups with spaces or dashes is stored as the bare digits, and
				// the 22-digit limit applies to those digits.
				Regex regex = new Regex("[^0-9]");
				string szTemp = regex.Replace(value.ToString(), "");
				if(szTemp.Length > 22)
					throw(new ApplicationException("The CC Number can be a maximum of 22 digits."));
				c_szCcNumber = szTemp; 
			} 
		}
		
		public string CcExp 
		{ 
			get { return c_szCcExp; } 
			set {
				// Separators are dropped before the 4-digit check, so '12/34' is stored as '1234'.
				Regex regex = new Regex("[^0-9]");
				string szTemp = regex.Replace(value.ToString(), "");
				if(szTemp.Length > 4)
					throw(new ApplicationException("The CC Expiration can be a maximum of 4 digits."));
				c_szCcExp = szTemp; 
			} 
		}
		
		public string CcCvv 
		{ 
			get { return c_szCcCvv; } 
			set {
				Regex regex = new Regex("[^0-9]");
				string szTemp = regex.Replace(value.ToString(), "");
				if(szTemp.Length > 4)
					throw(new ApplicationException("The CC CVV can be a maximum of 4 digits."));
				c_szCcCvv = szTemp; 
			} 
		}
		
		public string Authorization 
		{ 
			get { return c_szAuthorization; } 
			set {
				// Non-digits are removed here too, so only the digits of the given text are kept
				// and sent.
				Regex regex = new Regex("[^0-9]");
				string szTemp = regex.Replace(value.ToString(), "");
				if(szTemp.Length > 32)
					throw(new ApplicationException("The CC Authorization can be a maximum of 32 digits."));
				c_szAuthorization = szTemp; 
			} 
		}
		
		public string TicketId 
		{ 
			get { return c_szTicketId; } 
			set
			{
				// Stored as given, with no length or character check.
				c_szTicketId = value;
			} 
		}
		
		public int CustomField 
		{ 
			get { return c_iCustomField; } 
			set {
				// Allows a single digit, 0 to 9, which matches the range GetDataString tests again
				// before sending.
				if(value >= 10 || value < 0)
					throw(new ApplicationException("The Custom Field is limited to a single digit numeric value."));
				c_iCustomField = value; 
			} 
		}
		/// <summary>
		/// This value is set only by SendData when the reply contains payment_token_id. It is
		/// cleared at the start of SendData with the other results.
		/// </summary>
		public string PaymentTokenId
		{
			get { return c_szPaymentTokenId; }
		}
		

		/// <summary>
		/// Runs one request: it clears the previous results, builds the query with GetDataString,
		/// sends it by GET or POST, then copies elements of the reply into the result fields. It
		/// returns false only when building or sending throws. A reply that is not XML, or that
		/// reports a declined status, still returns true, so callers must read Status.
		/// </summary>
		public Boolean SendData()
		{
			// The results are reset first so that values from an earlier call never survive into
			// this one, whichever way this call ends.
			c_szStatus = String.Empty;
			c_szOrderNumber = String.Empty;
			c_szTermCode = String.Empty;
			c_fTranAmount = 0;
			c_dtTranDate = DateTime.MinValue;
			c_szRetInvoiceId = String.Empty;
			c_szAuthCode = String.Empty;
			c_szDescription = String.Empty;
			c_szCVV = String.Empty;
			c_szAVS = String.Empty;
			c_szPhardCode = String.Empty;
			c_szTime = String.Empty;
			c_szPaymentTokenId = String.Empty;

			string szResult;

			try {
				// ToUpper makes 'get' or 'Get' select GetData too, and every other value, an empty
				// one included, goes to PostData.
				if (this.c_szMethod.ToUpper().CompareTo("GET") == 0)
					szResult = GetData(GetDataString());
				else
					szResult = PostData(GetDataString());				
			}
			catch (Exception e)
			{
				// The exception text is escaped so that this string is well-formed XML.
				c_szReturnXml = "<ResponseData><status>Z</status><description>" + HttpUtility.HtmlEncode(e.ToString()) + "</description></ResponseData>";
				// On this path Status and the other results stay empty, and the 'Z' status exists
				// only in the XML that GetReturnXml returns.
				return false;
			}

			// Stored before parsing, so the raw reply is still available when it is not valid XML.
			c_szReturnXml = szResult;
			
			XmlDocument doc = new XmlDocument();
			XmlNode node;
			string szDate = String.Empty;

			try
			{
				// A LoadXml failure is swallowed here and the method still returns true. Each
				// lookup below has its own try, so a failure in one leaves only that field empty
				// and the rest are still read.
				doc.LoadXml(szResult);

				// '//status' matches the first status element in document order at any depth, and
				// every lookup below works the same way.
				node = doc.SelectSingleNode("//status");
				if(node != null)
					c_szStatus = node.InnerText;
			}
			catch {}
			
			try
			{
				node = doc.SelectSingleNode("//order_number");
				if(node != null)
					c_szOrderNumber = node.InnerText;
			}
			catch {}
			
			try
			{
				node = doc.SelectSingleNode("//term_code");
				if(node != null)
					c_szTermCode = node.InnerText;
			}
			catch {}

			try
			{
				node = doc.SelectSingleNode("//tran_amount");
				// A tran_amount that is not a number makes float.Parse throw, and the catch leaves
				// TranAmount at 0.
				if(node != null)
					c_fTranAmount = float.Parse(node.InnerText, CultureInfo.InvariantCulture);
			}
			catch {}

			try
			{
				node = doc.SelectSingleNode("//tran_date");
				// The date is kept only in a local, which feeds TranDate below, and is not exposed
				// itself.
				if(node != null)
					szDate = node.InnerText;
			}
			catch {}

			try
			{
				node = doc.SelectSingleNode("//tran_time");
				if(node != null)
					c_szTime = node.InnerText;
			}
			catch {}
			
			try
			{
				node = doc.SelectSingleNode("//invoice_id");
				if(node != null)
					c_szRetInvoiceId = node.InnerText;
			}
			catch {}
			
			try
			{
				node = doc.SelectSingleNode("//auth_code");
				if(node != null)
					c_szAuthCode = node.InnerText;
			}
			catch {}
			
			try
			{
				node = doc.SelectSingleNode("//description");
				if(node != null)
					c_szDescription = node.InnerText;
			}
			catch {}
			
			try
			{
				node = doc.SelectSingleNode("//avs");
				if(node != null)
					c_szAVS = node.InnerText;
			}
			catch {}
			
			try
			{
				node = doc.SelectSingleNode("//cvv");
				if(node != null)
					c_szCVV = node.InnerText;
			}
			catch {}
			
			try
			{
				node = doc.SelectSingleNode("//phard_code");
				if(node != null)
					c_szPhardCode = node.InnerText;
			}
			catch {}
			
			try
			{
				node = doc.SelectSingleNode("//payment_token_id");
				if(node != null)
					c_szPaymentTokenId = node.InnerText;
			}
			catch {}
			
			// tran_date is read as yyyyMMdd and tran_time as HHmmss, then rebuilt as "MM/dd/yyyy
			// HH:mm:ss" for DateTime.Parse with the invariant culture. For example, date digits 4-5
			// become the month, 6-7 the day and 0-3 the year. If either part is shorter than
			// expected, Substring throws and TranDate stays DateTime.MinValue.
			try
			{
				// Both parts must be present, so a missing one leaves TranDate at
				// DateTime.MinValue even when the other part was read.
				if(c_szTime.Length > 0 && szDate.Length > 0)
					c_dtTranDate = DateTime.Parse(szDate.Substring(4,2) + "/"
						+ szDate.Substring(6,2) + "/"
						+ szDate.Substring(0,4) + " "
						+ c_szTime.Substring(0,2) + ":"
						+ c_szTime.Substring(2,2) + ":"
						+ c_szTime.Substring(4,2), CultureInfo.InvariantCulture);
			}
			catch {}
			
			// Reached whenever the request itself succeeded, whatever the reply contained.
			return true;
		}

		public String GetReturnXml()
		{
			// Empty before the first SendData. After that, it is the raw reply or the generated
			// error document of the last call.
			return c_szReturnXml;
		}
		/// <summary>
		/// Builds the request as name=value pairs joined by '&amp;', in a fixed order, from the
		/// current input fields. It only reads fields and changes no state, so a caller can inspect
		/// the exact text that SendData will send.
		/// </summary>
		public String GetDataString()
		{
			StringBuilder sbPostData = new StringBuilder();
			
			if(c_iMerchantId >= 0)
			{
				// The separator is added only when text already precedes it, so the result never
				// starts with '&'. The same test comes before every pair.
				if(sbPostData.Length > 0)
					sbPostData.Append("&");
				// The number is written with ToString and not encoded, since it is only digits
				// here.
				sbPostData.Append("merchant_id=" + c_iMerchantId.ToString());
			} 

			if(c_szMerchantPin.Length > 0)
			{
				if(sbPostData.Length > 0)
					sbPostData.Append("&");
				// Text values go through HttpUtility.UrlEncode, so spaces become '+' and
				// characters such as '&' or '=' become %-escapes that cannot split the pair.
				sbPostData.Append("merchant_pin=" + HttpUtility.UrlEncode(c_szMerchantPin));
			} 
			
			if(c_szIpAddress.Length > 0)
			{
				if(sbPostData.Length > 0)
					sbPostData.Append("&");
				sbPostData.Append("ip_address=" + HttpUtility.UrlEncode(c_szIpAddress));
			} 

			if(c_szRelayUrl.Length > 0)
			{
				if(sbPostData.Length > 0)
					sbPostData.Append("&");
				sbPostData.Append("x_relay_url=" + HttpUtility.UrlEncode(c_szRelayUrl));
			} 
			
			if(c_szRelayType.Length > 0)
			{
				if(sbPostData.Length > 0)
					sbPostData.Append("&");
				sbPostData.Append("x_relay_type=" + HttpUtility.UrlEncode(c_szRelayType));
			} 
			
			// x_debug appears only after SetDebug or DebugFlag has been used, because the initial
			// -1 leaves it out.
			if(c_iDebug >= 0)
			{
				if(sbPostData.Length > 0)
					sbPostData.Append("&");
				sbPostData.Append("x_debug=" + c_iDebug.ToString());
			} 
                        
			// CCA-specific properties

			if(c_szCustomerId.Length > 0)
			{
				if(sbPostData.Length > 0)
					sbPostData.Append("&");
				sbPostData.Append("x_customer_id=" + HttpUtility.UrlEncode(c_szCustomerId));
			} 
			
			if(c_szCompany.Length > 0)
			{
				if(sbPostData.Length > 0)
					sbPostData.Append("&");
				sbPostData.Append("x_company=" + HttpUtility.UrlEncode(c_szCompany));
			} 
			
			if(c_szLastName.Length > 0)
			{
				if(sbPostData.Length > 0)
					sbPostData.Append("&");
				sbPostData.Append("x_last_name=" + HttpUtility.UrlEncode(c_szLastName));
			} 
			
			if(c_szFirstName.Length > 0)
			{
				if(sbPostData.Length > 0)
					sbPostData.Append("&");
				sbPostData.Append("x_first_name=" + HttpUtility.UrlEncode(c_szFirstName));
			} 
			
			if(c_szAddress1.Length > 0)
			{
				if(sbPostData.Length > 0)
					sbPostData.Append("&");
				sbPostData.Append("x_address1=" + HttpUtility.UrlEncode(c_szAddress1));
			} 
			
			if(c_szAddress2.Length > 0)
			{
				if(sbPostData.Length > 0)
					sbPostData.Append("&");
				sbPostData.Append("x_address2=" + HttpUtility.UrlEncode(c_szAddress2));
			} 
			
			if(c_szCity.Length > 0)
			{
				if(sbPostData.Length > 0)
					sbPostData.Append("&");
				sbPostData.Append("x_city=" + HttpUtility.UrlEncode(c_szCity));
			} 
			
			if(c_szState.Length > 0)
			{
				if(sbPostData.Length > 0)
					sbPostData.Append("&");
				sbPostData.Append("x_state=" + HttpUtility.UrlEncode(c_szState));
			} 
			
			if(c_szZip.Length > 0)
			{
				if(sbPostData.Length > 0)
					sbPostData.Append("&");
				sbPostData.Append("x_zip=" + HttpUtility.UrlEncode(c_szZip));
			} 
			
			if(c_szPhone.Length > 0)
			{
				if(sbPostData.Length > 0)
					sbPostData.Append("&");
				sbPostData.Append("x_phone=" + HttpUtility.UrlEncode(c_szPhone));
			} 
			
			if(c_szEmail.Length > 0)
			{
				if(sbPostData.Length > 0)
					sbPostData.Append("&");
				sbPostData.Append("x_email=" + HttpUtility.UrlEncode(c_szEmail));
			} 
			
			if(c_szTransactionType.Length > 0)
			{
				if(sbPostData.Length > 0)
					sbPostData.Append("&");
				sbPostData.Append("x_transaction_type=" + HttpUtility.UrlEncode(c_szTransactionType));

			}
			if(c_szInvoiceId.Length > 0)
			{
				if(sbPostData.Length > 0)
					sbPostData.Append("&");
				sbPostData.Append("x_invoice_id=" + HttpUtility.UrlEncode(c_szInvoiceId));

			}
			if(c_szTrackData.Length > 0)
			{
				if(sbPostData.Length > 0)
					sbPostData.Append("&");
				sbPostData.Append("x_trackdata=" + HttpUtility.UrlEncode(c_szTrackData));

			}
			

			// x_amount is the only pair sent without a condition, so with no Amount set it goes
			// out as 0.00.
			if(sbPostData.Length > 0)
				sbPostData.Append("&");
			// Sent as a plain number with two decimals and a "." point, whatever the culture: 1234.5
			// becomes "1234.50". It is not URL-encoded.
			sbPostData.Append("x_amount=" + c_fAmount.ToString("0.00", CultureInfo.InvariantCulture));

			if(c_dtProcessDate.CompareTo(DateTime.MinValue) != 0)
			{
				if(sbPostData.Length > 0)
					sbPostData.Append("&");
				// Only the date part is sent, and the time of day in ProcessDate is dropped.
				sbPostData.Append("x_process_date=" + HttpUtility.UrlEncode(c_dtProcessDate.ToString("yyyyMMdd")));
			} 
			
			if(c_szInvoiceFile.Length > 0)
			{
				if(sbPostData.Length > 0)
					sbPostData.Append("&");
				sbPostData.Append("x_invoice_file=" + HttpUtility.UrlEncode(c_szInvoiceFile));
			} 
			
			if(c_szPaymentAccountID.Length > 0)
			{
				if(sbPostData.Length > 0)
					sbPostData.Append("&");
				sbPostData.Append("x_payment_account_id=" + HttpUtility.UrlEncode(c_szPaymentAccountID));
			} 
			
			if(c_szMemo.Length > 0)
			{
				if(sbPostData.Length > 0)
					sbPostData.Append("&");
				sbPostData.Append("x_memo=" + HttpUtility.UrlEncode(c_szMemo));
			} 
			
			if(c_szNotes.Length > 0)
			{
				if(sbPostData.Length > 0)
					sbPostData.Append("&");
				sbPostData.Append("x_notes=" + HttpUtility.UrlEncode(c_szNotes));
			} 
			
			if(c_szOccurrenceType.Length > 0)
			{
				if(sbPostData.Length > 0)
					sbPostData.Append("&");
				sbPostData.Append("x_occurrence_type=" + HttpUtility.UrlEncode(c_szOccurrenceType));
			} 
			
			// Only -1 is skipped, so an OccurrenceNumber of 0 is sent.
			if(c_iOccurrenceNumber != -1)
			{
				if(sbPostData.Length > 0)
					sbPostData.Append("&");
				sbPostData.Append("x_occurrence_number=" + HttpUtility.UrlEncode(c_iOccurrenceNumber.ToString()));
			} 
			
			if(c_szSourceDescription.Length > 0)
			{
				if(sbPostData.Length > 0)
					sbPostData.Append("&");
				sbPostData.Append("x_source_description=" + HttpUtility.UrlEncode(c_szSourceDescription));
			} 
			
			// This always holds for the field's fixed text, so this pair is in every request.
			if(c_szModuleDescription.Length > 0)
			{
				if(sbPostData.Length > 0)
					sbPostData.Append("&");
				sbPostData.Append("x_module_description=" + HttpUtility.UrlEncode(c_szModuleDescription));
			} 
			
			if(c_szAchPaymentType.Length > 0)
			{
				if(sbPostData.Length > 0)
					sbPostData.Append("&");
				sbPostData.Append("x_ach_payment_type=" + HttpUtility.UrlEncode(c_szAchPaymentType));
			} 
			
			if(c_szAchRoute.Length > 0)
			{
				if(sbPostData.Length > 0)
					sbPostData.Append("&");
				sbPostData.Append("x_ach_route=" + HttpUtility.UrlEncode(c_szAchRoute));
			} 
			
			if(c_szAchAccount.Length > 0)
			{
				if(sbPostData.Length > 0)
					sbPostData.Append("&");
				sbPostData.Append("x_ach_account=" + HttpUtility.UrlEncode(c_szAchAccount));
			} 
			
			if(c_szAchAccountType.Length > 0)
			{
				if(sbPostData.Length > 0)
					sbPostData.Append("&");
				sbPostData.Append("x_ach_account_type=" + HttpUtility.UrlEncode(c_szAchAccountType));
			} 
			
			if(c_szAchSerial.Length > 0)
			{
				if(sbPostData.Length > 0)
					sbPostData.Append("&");
				sbPostData.Append("x_ach_serial=" + HttpUtility.UrlEncode(c_szAchSerial));
			} 
			
			if(c_szArcImage.Length > 0)
			{
				if(sbPostData.Length > 0)
					sbPostData.Append("&");
				sbPostData.Append("x_arc_image=" + HttpUtility.UrlEncode(c_szArcImage));
			} 
			
			if(c_iAchVerification != -1)
			{
				if(sbPostData.Length > 0)
					sbPostData.Append("&");
				sbPostData.Append("x_ach_verification=" + HttpUtility.UrlEncode(c_iAchVerification.ToString()));
			} 
			
			if(c_szCcType.Length > 0)
			{
				if(sbPostData.Length > 0)
					sbPostData.Append("&");
				sbPostData.Append("x_cc_type=" + HttpUtility.UrlEncode(c_szCcType));
			} 
			
			if(c_szCcName.Length > 0)
			{
				if(sbPostData.Length > 0)
					sbPostData.Append("&");
				sbPostData.Append("x_cc_name=" + HttpUtility.UrlEncode(c_szCcName));
			} 
			
			if(c_szCcNumber.Length > 0)
			{
				if(sbPostData.Length > 0)
					sbPostData.Append("&");
				sbPostData.Append("x_cc_number=" + HttpUtility.UrlEncode(c_szCcNumber));
			} 
			
			if(c_szCcExp.Length > 0)
			{
				if(sbPostData.Length > 0)
					sbPostData.Append("&");
				sbPostData.Append("x_cc_exp=" + HttpUtility.UrlEncode(c_szCcExp));
			} 
			
			if(c_szCcCvv.Length > 0)
			{
				if(sbPostData.Length > 0)
					sbPostData.Append("&");
				sbPostData.Append("x_cc_cvv=" + HttpUtility.UrlEncode(c_szCcCvv));
			} 
			
			if(c_szAuthorization.Length > 0)
			{
				if(sbPostData.Length > 0)
					sbPostData.Append("&");
				sbPostData.Append("x_authorization=" + HttpUtility.UrlEncode(c_szAuthorization));
			} 

			if(c_szTicketId.Length > 0)
			{
				if(sbPostData.Length > 0)
					sbPostData.Append("&");
				sbPostData.Append("x_ticket_id=" + HttpUtility.UrlEncode(c_szTicketId));
			}
			
			// Repeats the setter's 0 to 9 range, and the initial -1 fails the first test, which
			// leaves the pair out.
			if(c_iCustomField >= 0 && c_iCustomField < 10)
			{
				if(sbPostData.Length > 0)
					sbPostData.Append("&");
				sbPostData.Append("x_custom_field=" + HttpUtility.UrlEncode(c_iCustomField.ToString()));
			} 

			// For example, with MerchantId 5, Amount 10 and nothing else set, the result is
			// 'merchant_id=5&x_amount=10.00&x_module_description=' followed by the encoded module
			// text.
			return sbPostData.ToString();
		}

		/// <summary>
		/// Sends the query as the URL of a GET request and returns the body of the reply as text.
		/// Exceptions from creating the request, sending it or reading the reply, a timeout
		/// included, are not caught here and reach the catch in SendData.
		/// </summary>
		private string GetData(string szGetData)
		{
			string szResult;

			WebRequest webRequest;
			// The whole request, card and account fields included, becomes part of the URL.
			webRequest = WebRequest.Create(this.c_szGateway + "?" + szGetData);

			// 10000 ms. When the gateway does not answer in time, GetResponse throws a
			// WebException.
			webRequest.Timeout = 10000;
			((HttpWebRequest)webRequest).UserAgent = "ValriNo .Net Plugin";
			
			// The response and the reader are closed even when reading throws, so that a failed
			// read does not hold the connection to the gateway.
			using (WebResponse webResponse = webRequest.GetResponse())
			{
				// The reply is decoded with Windows code page 1252, while PostData reads with
				// StreamReader's default UTF-8 decoding.
				Encoding enc = System.Text.Encoding.GetEncoding(1252);
				using (StreamReader loResponseStream = new StreamReader(webResponse.GetResponseStream(),enc))
				{
					szResult = loResponseStream.ReadToEnd();
				}
			}
			
			return szResult;
		}

		/// <summary>
		/// Sends the query as a form-encoded POST body and returns the reply text. Like GetData, it
		/// lets exceptions reach SendData.
		/// </summary>
		private string PostData(string szPostData)
		{
			string szResult;
                    
                    // ServicePointManager.SecurityProtocol is a process-wide static, so this
                    // assignment also limits later HTTPS connections of the whole process, GET
                    // ones included, to TLS 1.2.
                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

			WebRequest webRequest;
			webRequest = WebRequest.Create(this.c_szGateway);

			// The verb is always POST here, whatever the Method property holds, since that
			// property only chose this path.
			webRequest.Method = "POST";
			webRequest.ContentType = "application/x-www-form-urlencoded";
			
			// ContentLength has to match the bytes written, so it is taken from the UTF-8 byte
			// array and not the string length. The two differ only when the text holds characters
			// outside ASCII.
			byte[] bytes = Encoding.UTF8.GetBytes(szPostData);

			webRequest.ContentLength = bytes.Length;
			
			// The request stream must be closed after writing the body and before GetResponse, so
			// that the request is complete when it is sent. It and the response are closed even
			// when a call throws.
			using (Stream outputStream = webRequest.GetRequestStream())
			{
				outputStream.Write(bytes, 0, bytes.Length);  
			}
			
			// query the server for its response
			using (WebResponse webResponse = webRequest.GetResponse())
			using (StreamReader loResponseStream = new 
				StreamReader(webResponse.GetResponseStream()))
			{
				// The whole body is read into one string, and SendData parses it only after this
				// returns.
				szResult = loResponseStream.ReadToEnd();
			}
			
			return szResult;
		}
	}
}

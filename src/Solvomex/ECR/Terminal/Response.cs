/*
 * Holds the result of one card-terminal transaction, batch close or diagnosis, and renders it as
 * fixed-width text receipts. Values are filled through internal setters. The MerchantReceipt,
 * CustomerReceipt and ShortCustomerReceipt getters then either return receipt text stored on the
 * object or build one on demand through GenerateReceipt. GenerateReceipt produces a full layout
 * and GenerateUnattendedReceipt a compact one. Both pick a section by TransactionType (batch
 * totals, diagnosis or sale), share the helpers centerString, truncateString, SpliceText and
 * WriteDivider, and end with a footer. When IsZVTResponse is set, both return the stored texts
 * instead; GetSepaMandateText adds mandate wording to successful ELV purchases.
 */
using Solvomex.ECR.Terminal.Resources;
using Solvomex.ECR.Terminal.Tecs;
using LoggerAbstraction.Logger;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Solvomex.ECR.Terminal.Helper;

namespace Solvomex.ECR.Terminal
{
    /// <summary>
    /// Mutable result object: every member has a public getter or is internal, and most setters are
    /// internal, so code outside the assembly reads values and receipts while assembly code fills
    /// them.
    /// </summary>
    public class Response
    {              
        /// <summary>
        /// Logger used by both generators: Info when the requested column count is below 27, Debug
        /// when VU is not a number.
        /// </summary>
        internal ILogger log;             
        /// <summary>
        /// Timestamp of transaction
        /// </summary>     
        private String mTransactionId = "";
        /// <summary>
        /// message type of response
        /// </summary>
        private String mMessageType = "";
        /// <summary>
        /// Results and frequently used Response Codes (decimal)
        /// </summary>
        private String mResponseCode = "";
        /// <summary>
        /// Description for Response Code
        /// </summary>
        private String mResponseText = "";
        /// <summary>
        /// date/time of transaction
        /// </summary>
        private DateTime mTransactionDate = DateTime.Now;
        /// <summary>
        /// Authorization Code
        /// </summary>
        private String mAuthCode = "";
        /// <summary>
        /// Card expiry date
        /// </summary>
        private String mExpiry = "";
        /// <summary>
        /// Credit Card-Number
        /// </summary>
        private String mCardNumber = "";
        /// <summary>
        /// Bank/card Identifier Number
        /// </summary>
        private String mBIN = "";
        /// <summary>
        /// Transaction type (e.g. Purchase)
        /// </summary>
        private TransactionType mTransactionType = TransactionType.UNKNOWN;
        /// <summary>
        /// Acquirer (e.g. Global Payment)
        /// </summary>
        private String mAcquirer = "";
        /// <summary>
        /// VU (Vertragsunternehmen) number
        /// </summary>
        private String mVU = "";
        /// <summary>
        /// Operator of card industry
        /// </summary>
        private String mOperator = "";
        /// <summary>
        /// SerialNo of Terminal or Tid?
        /// </summary>
        private String mSerialNo = "";
        /// <summary>
        /// Trace number
        /// </summary>
        private String mSTAN = "";
        /// <summary>
        /// service code
        /// </summary>
        private String mServiceCode = "";
        /// <summary>
        /// Merchat-Name
        /// </summary>
        private String mMerchantName = "";
        /// <summary>
        /// Terminal ID (TID)
        /// </summary>
        private string mTerminal = "";

        /// <summary>
        /// Backs HardwareTerminal; both diagnosis layouts print it, as N/A when empty, but only
        /// when DiagnosisReturnsDifferentTID is set.
        /// </summary>
        private String mHardwareTerminal = "";
        /// <summary>
        /// card product  or transaction type name (e.g. VISA, MasterCard)
        /// </summary>
        private String mBrand = "";
        /// <summary>
        /// Application identifier name (e.g. EMV)
        /// </summary>
        private String mAID = "";
        /// <summary>
        /// Action code
        /// </summary>
        private String mActionCode = "";

        /// <summary>
        /// Starts true, so the signature area is printed on every successful sale receipt unless
        /// useSignature is set to false; the receipt setters below can switch it on but never off.
        /// </summary>
        private Boolean museSignature = true;
        /// <summary>
        /// Currency of amounts
        /// </summary>
        private String mCurrency = "";
        /// <summary>
        /// reference , invoice number, ticket-no or service-id
        /// </summary>
        private String mReference = "";
        /// <summary>
        /// Client ID of the Tid - used by multiterminals
        /// </summary>
        private String mClientId = "";
        /// <summary>
        /// Country code for the transaction
        /// </summary>
        private String mCountryCode = "";
        /// <summary>
        /// SEPA Mandate ID
        /// </summary>
        private String mMandateId = "";
        /// <summary>
        /// Direct Debit Mandate ID
        /// </summary>
        private String mCDGM = "";
        /// <summary>
        /// Cardholder Verification Method
        /// </summary>
        private String mCVM = "UNKNOWN";
        /// <summary>
        /// Receipt No from Terminal
        /// </summary>		
        private String mReceiptNo = "";

        /// <summary>
        /// Per-card-brand totals for batch receipts. Both generators print one block per entry in
        /// list order, but only when IsOk and at least one of TotalAmountCredit and
        /// TotalAmountDebit is non-zero.
        /// </summary>
        public List<DetailedEODData> EodDetails = new List<DetailedEODData>();

        /// <summary>
        /// constructor: initialize administrative receipts with no values
        /// </summary>
        public Response()
        {
            // The list has to exist before any receipt getter runs: MerchantReceipt reads its
            // Count and AdministrativeReceipt appends to it.
            administrativeReceipts = new List<String>();
        }

        #region Output helpers
        /// <summary>
        /// Pads a string to totalWidth with the text roughly centred: left padding is totalWidth/2
        /// minus length/2 in integer arithmetic, then spaces fill the right. Example at 27: "ABCD"
        /// gets 13 - 2 = 11 leading and 12 trailing spaces. Input at least as wide as the line
        /// comes back unpadded, and text holding line breaks is measured as one string.
        /// </summary>
        private static string centerString(string inputString, int totalWidth)
        {
            var leftStr = "";
            for (int i = 0; i < ((totalWidth / 2) - (inputString.Length / 2)); i++)
            {
                leftStr = leftStr + " ";

            }
            var result = leftStr + inputString;

            for (int i = result.Length; i < totalWidth; i++)
            {
                result += " ";
            }
            return result;
        }
        #endregion

        #region OutputHelpers
        /// <summary>
        /// Cuts a string to maxLength characters; null or empty input comes back as it is. Merchant
        /// header lines go through it so each fits the receipt width before centring.
        /// </summary>
        private static string truncateString(string inputString, int maxLength)
        {

            if (string.IsNullOrEmpty(inputString))
            {
                return inputString;
            }
            if (inputString.Length > maxLength)
            {
                return inputString.Substring(0, maxLength);
            }

            return inputString;
        }

        /// <summary>
        /// Inserts a line break after every complete run of lineLength characters. The regex dot
        /// does not match a newline, so existing breaks restart the count. Example at 27: a
        /// 60-character text becomes 27, break, 27, break, 6; a text of exactly 54 ends with a
        /// break.
        /// </summary>
        private static String SpliceText(String text, int lineLength)
        {
            return Regex.Replace(text, "(.{" + lineLength.ToString() + "})", "$1" + Environment.NewLine);
        }

        /// <summary>
        /// Returns the symbol repeated lineLength times; it draws the full-width dash line after
        /// each card-brand block in batch totals.
        /// </summary>
        private static String WriteDivider(char dividerSymbol, int lineLength)
        {
            return new String(dividerSymbol, lineLength);
        }
        #endregion

        /// <summary>
        /// Several properties below are aliases over one backing field. TerminalID reads mTerminal
        /// like Terminal, PAN and CardNumber share mCardNumber, HardwareTerminalID reads
        /// mHardwareTerminal, and TotalAmountCredit shares mAmount with Amount, so setting either
        /// name of a pair changes both.
        /// </summary>
        public bool Contactless { get; internal set; } = false;
        /// <summary>
        /// Handed to I18n.Language each time a receipt is built from this instance; the receipt
        /// getters pass this value on.
        /// </summary>
        public string Language { get; set; }
        public string CVM { get => mCVM; internal set => mCVM = value; }
        public string MandateId { get => mMandateId; internal set => mMandateId = value; }
        public string CDGM { get => mCDGM; internal set => mCDGM = value; }
        public string CountryCode { get => mCountryCode; internal set => mCountryCode = value; }
        public string ClientId { get => mClientId; internal set => mClientId = value; }
        public string Reference { get => mReference; internal set => mReference = value; }
        public string Currency { get => mCurrency; internal set => mCurrency = value; }
        public Boolean useSignature { get => museSignature; internal set => museSignature = value; }
        public string ActionCode { get => mActionCode; internal set => mActionCode = value; }
        public string ApplicationIdentifier { get => mAID; internal set => mAID = value; }
        /// <summary>
        /// Amount is the total including any tip: the sale layouts print Amount minus TipAmount as
        /// the base line, and Amount as the total only when TipAmount is positive.
        /// </summary>
        public Double Amount { get => mAmount; internal set => mAmount = value; }
        public double TipAmount { get => mTipAmount; internal set => mTipAmount = value; }
        public string Brand { get => mBrand; internal set => mBrand = value; }
        public string Terminal { get => mTerminal; internal set => mTerminal = value; }
        public string TerminalID { get => mTerminal; }
        internal string HardwareTerminal { get => mHardwareTerminal; set => mHardwareTerminal = value; }
        internal string HardwareTerminalID { get => mHardwareTerminal; }
        public string MerchantName { get => mMerchantName; internal set => mMerchantName = value; }
        public double ForeignAmount { get => mForeignAmount; internal set => mForeignAmount = value; }
        public string ServiceCode { get => mServiceCode; internal set => mServiceCode = value; }
        public string STAN { get => mSTAN; internal set => mSTAN = value; }
        public string ReceiptNo { get => mReceiptNo; internal set => mReceiptNo = value; }
        public string SerialNo { get => mSerialNo; internal set => mSerialNo = value; }
        public string Operator { get => mOperator; internal set => mOperator = value; }
        public string VU { get => mVU; internal set => mVU = value; }
        public string Acquirer { get => mAcquirer; internal set => mAcquirer = value; }
        public TransactionType TransactionType { get => mTransactionType; internal set => mTransactionType = value; }
        public string CardNumber { get => mCardNumber; internal set => mCardNumber = value; }
        public string PAN { get => mCardNumber; internal set => mCardNumber = value; }
        public string BIN { get => mBIN; internal set => mBIN = value; }
        public string CardToken { get => cardToken; internal set => cardToken = value; }
        public string Expiry { get => mExpiry; internal set => mExpiry = value; }
        public string AuthCode { get => mAuthCode; internal set => mAuthCode = value; }
        public DateTime TransactionDate { get => mTransactionDate; internal set => mTransactionDate = value; }
        public string ResponseText { get => mResponseText; internal set => mResponseText = value; }
        public string ResponseCode { get => mResponseCode; internal set => mResponseCode = value; }
        public string TransactionId { get => mTransactionId; internal set => mTransactionId = value; }
        internal string MessageType { get => mMessageType; set => mMessageType = value; }
        public string SwVersion { get; internal set; }
        /// <summary>
        /// Reads and writes mAmount, so a batch response's credit total and Amount are one value.
        /// The batch layouts test it and TotalAmountDebit against zero to choose the empty-batch
        /// message.
        /// </summary>
        public double TotalAmountCredit { get => mAmount; internal set => mAmount = value; }
        public double TotalAmountDebit { get; internal set; }
        public int TotalCountCredit { get; internal set; }
        public int TotalCountDebit { get; internal set; }
        public string Host { get; internal set; }
        public String NetworkMedia { get; internal set; }
        public string TerminalIpAddress { get; internal set; }
        public string TerminalSubnetMask { get; internal set; }
        public string TerminalGateway { get; internal set; }
        public string PackageVersion { get; internal set; }
        public string SdkVersion { get; internal set; }
        public string FirmwareVersion { get; internal set; }
        public string MacAddress { get; internal set; }
        public string ConnectionStatus { get; internal set; }
        public int BonusPoints { get; internal set; }
        public int RemainingBonusPoints { get; internal set; }
        public double BonusPointsEquivalentAmount { get; internal set; }
        public double CashbackAmount { get; internal set; }
        public string SignatureImagePath { get; internal set; }
        public string ReconciliationData { get; internal set; }
        private double mForeignAmount = 0;
        private double mAmount = 0;
        private double mTipAmount = 0;
        private string signatureImagePath;
        /// <summary>
        /// Makes both diagnosis layouts add a TID check warning followed by HardwareTerminal.
        /// </summary>
        internal Boolean DiagnosisReturnsDifferentTID = false;
        public bool IsOk { get => mIsOk; internal set => mIsOk = value; }
        private bool mIsOk = false;
        /// <summary>
        /// When true, receipt requests return the texts stored in merchantReceipt, customerReceipt
        /// or the administrative receipts and never build a layout.
        /// </summary>
        internal bool IsZVTResponse { get; set; } = false;

        private string merchantReceipt = "";
        /// <summary>
        /// Precedence: with no stored text, no administrative receipts and IsZVTResponse false, a
        /// SALES receipt is generated at 27 columns with the static MerchantHeader and this
        /// Language. Otherwise stored merchant text wins, then the joined administrative receipts,
        /// then an empty string. GenerateReceipt only calls back into this getter when
        /// IsZVTResponse is set, and then this getter does not generate, so the two never loop. A
        /// generated receipt is rebuilt on every read.
        /// </summary>
        public string MerchantReceipt
        {
            get
            {
                return (string.IsNullOrEmpty(merchantReceipt) && administrativeReceipts.Count == 0 && !IsZVTResponse) ?
                    GenerateReceipt(ReceiptHeader.SALES, MerchantHeader, Language, 27) :                    
                    !string.IsNullOrEmpty(merchantReceipt) ? merchantReceipt : 
                    !String.IsNullOrEmpty(AdministrativeReceipt) ? AdministrativeReceipt : "";
            }
            
            internal set
            {
                merchantReceipt = value;
                // Stored merchant text containing UNTERSCHRIFT or SIGNATURE, in any letter case,
                // forces useSignature on; text without them leaves the flag unchanged.
                if (merchantReceipt.ToUpper().Contains("UNTERSCHRIFT") || merchantReceipt.ToUpper().Contains("SIGNATURE")) useSignature = true;
            }
        }
        private string customerReceipt = "";
        /// <summary>
        /// Returns the stored customer text or, when it is empty and IsZVTResponse is false, a
        /// freshly built CUSTOMER receipt at 27 columns. Unlike MerchantReceipt it never falls back
        /// to the administrative receipts.
        /// </summary>
        public string CustomerReceipt
        {
            get
            {
                return (string.IsNullOrEmpty(customerReceipt) && !IsZVTResponse) ?
                    GenerateReceipt(ReceiptHeader.CUSTOMER, MerchantHeader, Language, 27) : customerReceipt;                
            }

            protected set
            {
                this.customerReceipt = value;
                // Same signature rule as the merchant setter.
                if (customerReceipt.ToUpper().Contains("UNTERSCHRIFT") || customerReceipt.ToUpper().Contains("SIGNATURE")) useSignature = true;
            }
        }
        /// <summary>
        /// Administrative receipt texts in the order they were assigned.
        /// </summary>
        private List<String> administrativeReceipts
        {
            get; set;
        }
        /// <summary>
        /// Each assignment appends one more text instead of replacing, and the private getter joins
        /// them all with no separator, so any line breaks between the parts have to be inside the
        /// parts themselves.
        /// </summary>
        internal String AdministrativeReceipt
        {
            private get {
                var allReceipts = "";
                foreach (String adminRcpt in administrativeReceipts)
                {
                    allReceipts += adminRcpt;
                }
                return allReceipts;
            } set
            {                
                administrativeReceipts.Add(value);
            }
        }

        /// <summary>
        /// Builds a compact purchase summary only when no customer text is stored, IsZVTResponse is
        /// false and TransactionType is PURCHASE. In every other case it returns CustomerReceipt,
        /// which may itself generate the full layout.
        /// </summary>
        public string ShortCustomerReceipt
        {
            get
            {
                if (customerReceipt == null || String.IsNullOrEmpty(customerReceipt)) {
                    if (!IsZVTResponse && TransactionType == TransactionType.PURCHASE)
                    {
                        // Set first so the type caption and the Sum and Tip labels below come out
                        // in this response's language.
                        I18n.Language = Language;
                        StringBuilder sb = new StringBuilder();

                        sb.Append(Brand + ", " + ApplicationIdentifier);
                        sb.AppendLine();
                        sb.Append(I18n.GetType(TransactionType));
                        sb.Append(" " + CVM);
                        sb.AppendLine();
                        sb.Append(I18n.Sum);
                        sb.Append(": ");
                        sb.Append("EUR ");
                        // The currency text is the literal EUR. Amount is printed as the total
                        // with the tip only beside it: Amount 12.50 and TipAmount 2.50 give ": EUR
                        // 12.50" followed by the tip label and 2.50 in parentheses.
                        sb.Append(Amount.ToString("0.00"));
                        if (TipAmount > 0)
                        {
                            sb.Append(" ("+I18n.Tip+" " + TipAmount.ToString("0.00") + ")");
                        }
                        sb.AppendLine();
                        // Last line: TID with optional -ClientId, date, time, STAN, the PAN
                        // through StringHelper.MaskInput with 4, TransactionId and
                        // RC:ResponseCode, joined by single spaces; empty values still leave their
                        // spaces.
                        sb.Append(TerminalID);
                        if (!String.IsNullOrEmpty(ClientId))
                        {
                            sb.Append("-" + ClientId);
                        }
                        sb.Append(" ");
                        sb.Append(TransactionDate.ToString("dd.MM.yyyy"));
                        sb.Append(" ");
                        sb.Append(TransactionDate.ToString("HH:mm:ss"));
                        sb.Append(" ");
                        sb.Append(STAN);
                        sb.Append(" ");
                        sb.Append(StringHelper.MaskInput(PAN, 4));
                        sb.Append(" ");
                        sb.Append(TransactionId);
                        sb.Append(" ");
                        sb.Append("RC:" + ResponseCode);

                        return sb.ToString();
                    }
                }

                return CustomerReceipt;
            }
           
        }
        private string cardToken;

        /// <summary>
        /// Static, so one header set is shared by every Response; the receipt getters and the
        /// shorter GenerateReceipt overloads use it. Null skips the header block, and each entry
        /// becomes one truncated, centred line.
        /// </summary>
        public static String[] MerchantHeader { get; set; }

        /// <summary>
        /// Overload chain: the defaults are the CUSTOMER header, the static MerchantHeader, this
        /// instance's Language and 32 columns, which is wider than the 27 the receipt properties
        /// request.
        /// </summary>
        public string GenerateReceipt()
        {
            return GenerateReceipt(ReceiptHeader.CUSTOMER);
        }

        public string GenerateReceipt(ReceiptHeader Header)
        {
            return GenerateReceipt(Header, MerchantHeader);
        }

        public string GenerateReceipt(ReceiptHeader Header, String[] MerchantHeader)
        {
            return GenerateReceipt(Header, MerchantHeader, Language);
        }

        public string GenerateReceipt(ReceiptHeader Header, String[] MerchantHeader, String Language)
        {
            return GenerateReceipt(Header, MerchantHeader, Language,32);
        }

        /// <summary>
        /// Builds the full receipt. It emits the merchant header, the TID/VU line, the receipt
        /// caption and header title, and the date and time. One of three sections follows by
        /// TransactionType: batch totals for CLOSE_BATCH and BATCH_TOTALS, DIAGNOSIS, or the sale
        /// layout for every other type. The footer closes it.
        /// </summary>
        public string GenerateReceipt(ReceiptHeader Header, String[] MerchantHeader, String Language, int Columns)
        {
            if (IsZVTResponse)
            {
                // SALES maps to the merchant copy; any other header value maps to the customer
                // copy.
                if (Header == ReceiptHeader.SALES)
                {
                    return MerchantReceipt;
                }
                else
                {
                    return CustomerReceipt;
                }
            }
            // Set before the first I18n lookup so every label below comes out in the requested
            // language.
            I18n.Language = Language;

            // Width never drops below 27: Columns 20 is logged and printed at 27, Columns 40
            // prints at 40. The fixed right-aligned slots (11 for receipt number and auth code, 13
            // for totals, 12 for sale amounts) all fit inside that minimum.
            int receiptLineLength = 27;
            if (Columns >= 27) receiptLineLength = Columns;
            else log.Info("Min width -> 27 columns!");

            StringBuilder receipt = new StringBuilder();
            if (MerchantHeader != null)
            {
                foreach (var header in MerchantHeader)
                {
                    // Truncating before centring keeps an over-long header entry to exactly one
                    // receipt line.
                    receipt.AppendLine(centerString(truncateString(header, receiptLineLength), receiptLineLength));
                }
                receipt.AppendLine();
            }
            //Terminal-Informationen
 
            var vu = "";
            // TID plus TerminalID, with -ClientId appended when a client ID exists, e.g. TID
            // 12345678-01.
            var tid = "TID " + TerminalID;
            
            if (!String.IsNullOrEmpty(ClientId)) tid = tid + "-" + ClientId;

            if (!String.IsNullOrEmpty(VU))
            {
                // long.Parse drops leading zeros, so VU 000123 prints as VU 123. A non-numeric VU
                // throws FormatException, which is logged and leaves vu empty, so the TID alone
                // ends up flush right on the line.
                try { vu = "VU " + long.Parse(VU).ToString(); }
                catch (FormatException ) { log.Debug("VU is not set"); }

                // Example at 27 columns: VU 123 (6 characters) plus TID 12345678 (12) is 18, so
                // both share one line with the TID padded to 21 and flush right. Only a combined
                // length above the width splits them into two centred lines.
                if ((vu.Length + tid.Length) > receiptLineLength)
                {
                    receipt.AppendLine(centerString(vu, receiptLineLength));
                    receipt.AppendLine(centerString(tid, receiptLineLength));
                }
                else
                {
                    receipt.Append(vu);
                    receipt.Append(tid.PadLeft(receiptLineLength - vu.Length));
                }
            }
            else
            {
                // Without a VU the TID is centred on its own line.
                receipt.Append(centerString(tid, receiptLineLength));
            }
            receipt.AppendLine();
            receipt.AppendLine();

            //Transaktions-Informationen
            //Belegeart
            string receiptType = I18n.Receipt;
            // The receipt caption is optional; an empty translation omits that line.
            if(!String.IsNullOrEmpty(receiptType))
            {
                receipt.Append(centerString(receiptType, receiptLineLength));
                receipt.AppendLine();
            }

            String txtrcpt = I18n.GetHeader(Header);
            // The header title is centred. The date/time row that follows uses a composite format
            // whose left half is the width divided by two rounded up and whose right half is
            // rounded down. At 27 this is {0,-14}{1,13}, putting the 10-character date flush left
            // and the 8-character time flush right.
            receipt.AppendLine(centerString(txtrcpt, receiptLineLength));

            //Date/Time
            receipt.AppendFormat("{0,-" + Math.Ceiling(((double)receiptLineLength / 2)).ToString() + "}{1," + (receiptLineLength / 2).ToString() + "}", TransactionDate.ToString("dd.MM.yyyy"), TransactionDate.ToString("HH:mm:ss"));
            receipt.AppendLine();

            // Batch section: type caption, TransactionId flush right, then, only when IsOk, either
            // the empty-batch message or per-brand blocks followed by terminal totals. The status
            // lines come after in both cases.
            if (TransactionType == TransactionType.CLOSE_BATCH || TransactionType == TransactionType.BATCH_TOTALS)
            {

                // I18n.GetType gives the caption printed for this TransactionType.
                var type = I18n.GetType(TransactionType);
                receipt.Append(type);
                receipt.AppendLine();
                // TransactionId stands flush right on its own line, followed by a blank line.
                receipt.Append(TransactionId.PadLeft(receiptLineLength));
                receipt.AppendLine();
                receipt.AppendLine();
                if (IsOk)
                {

                    // Both totals exactly zero count as an empty batch, and EodDetails are then
                    // skipped even if the list has entries. TotalAmountCredit here is the same
                    // value as Amount.
                    if (TotalAmountCredit == 0 && TotalAmountDebit == 0)
                    {
                        receipt.Append(centerString(I18n.EmptyCloseBatchMsg, receiptLineLength));
                    }
                    else
                    {
                        foreach (var details in EodDetails)
                        {
                            receipt.AppendLine(centerString(details.CardBrand, receiptLineLength));

                            // Label-left, value-right rows: the value is padded to the width minus
                            // the label length so the row fills one line, e.g. a 12-character
                            // label at 27 columns leaves a 15-column value slot.
                            var typectr = I18n.CreditCount;
                            receipt.Append(typectr);
                            var creditCountForCardBrand = (details.CreditCount.ToString() ?? "")
                                .PadLeft(receiptLineLength - typectr.Length);
                            receipt.Append(creditCountForCardBrand.PadLeft(receiptLineLength - typectr.Length));
                            receipt.AppendLine();

                            // A brand block gets a tip row only when that brand's TipAmount is
                            // positive.
                            if (details.TipAmount > 0)
                            {
                                //Tip Credit
                                var tip = I18n.Tip;
                                receipt.Append(tip);
                                // Money is formatted with two decimals, padded to 10 and prefixed
                                // with EUR, so amounts up to 10 characters take 13 columns: 1234.5
                                // becomes EUR   1234.50.
                                var tipAmountForCardBrand = "EUR" + details.TipAmount.ToString("0.00").PadLeft(10);
                                receipt.Append(tipAmountForCardBrand.PadLeft(receiptLineLength - tip.Length));
                                receipt.AppendLine();
                            }

                            var amountDescription = I18n.BatchTotalsAmount;
                            receipt.Append(amountDescription);
                            var creditAmount = "EUR" + details.CreditTotal.ToString("0.00").PadLeft(10);
                            receipt.Append(creditAmount.PadLeft(receiptLineLength - amountDescription.Length));
                            receipt.AppendLine();

                            // Debit rows reuse the credit row shapes; the same BatchTotalsAmount
                            // label captions both the credit and the debit amount.
                            var typectb = I18n.DebitCount;
                            receipt.Append(typectb);
                            var debitCountForCardBrand = (details.DebitCount.ToString() ?? "")
                                .PadLeft(receiptLineLength - typectb.Length);
                            receipt.Append(debitCountForCardBrand.PadLeft(receiptLineLength - typectb.Length));
                            receipt.AppendLine();

                            receipt.Append(amountDescription);
                            var debitTotalForCardBrand = "EUR" + details.DebitTotal.ToString("0.00").PadLeft(10);
                            receipt.Append(debitTotalForCardBrand.PadLeft(receiptLineLength - amountDescription.Length));
                            receipt.AppendLine();

                            // Full-width dash line that closes each card-brand block.
                            receipt.Append(WriteDivider('-', receiptLineLength));
                            receipt.AppendLine();
                        }
                        // Terminal totals print TotalCountCredit, TotalAmountCredit,
                        // TotalCountDebit and TotalAmountDebit as given; nothing here sums
                        // EodDetails.
                        receipt.AppendLine(centerString(I18n.TerminalTotals, receiptLineLength));

                        #region Credits
                        var description = I18n.CreditCount;
                        receipt.Append(description);
                        var creditCount = (TotalCountCredit.ToString() ?? "")
                            .PadLeft(receiptLineLength - description.Length);
                        receipt.Append(creditCount.PadLeft(receiptLineLength - description.Length));
                        receipt.AppendLine();

                        description = I18n.BatchTotalsAmount;
                        receipt.Append(description);
                        var CreditAmount = "EUR" + TotalAmountCredit.ToString("0.00").PadLeft(10);
                        receipt.Append(CreditAmount.PadLeft(receiptLineLength - description.Length));
                        receipt.AppendLine();
                        // The 13-dash rule is flush right, so it sits exactly under a 13-character
                        // amount such as EUR   1234.50.
                        receipt.Append("-------------".PadLeft(receiptLineLength));
                        receipt.AppendLine();
                        #endregion

                        #region Debits
                        description = I18n.DebitCount;
                        receipt.Append(description);
                        var debitCount = (TotalCountDebit.ToString() ?? "")
                            .PadLeft(receiptLineLength - description.Length);
                        receipt.Append(debitCount.PadLeft(receiptLineLength - description.Length));
                        receipt.AppendLine();


                        description = I18n.BatchTotalsAmount;
                        receipt.Append(description);
                        var debitAmount = "EUR" + TotalAmountDebit.ToString("0.00").PadLeft(10);
                        receipt.Append(debitAmount.PadLeft(receiptLineLength - description.Length));
                        receipt.AppendLine();
                        receipt.Append("-------------".PadLeft(receiptLineLength));
                        receipt.AppendLine();
                        #endregion

                        #region Summary
                        // Net total is credits minus debits, computed after converting both
                        // doubles to decimal: 150.00 and 20.00 give EUR    130.00.
                        var totalTerminal = Convert.ToDecimal(TotalAmountCredit) - Convert.ToDecimal(TotalAmountDebit);
                        debitAmount = "EUR" + totalTerminal.ToString("0.00").PadLeft(10);
                        // The net total has no label; it is right-aligned over the whole width,
                        // under its own 13-character rule of equals signs.
                        receipt.Append(debitAmount.PadLeft(receiptLineLength));
                        receipt.AppendLine();
                        receipt.Append("=============".PadLeft(receiptLineLength));
                        #endregion
                    }
                    receipt.AppendLine();
                    receipt.AppendLine();
                }

                // Status block used by all three sections: TxOk or TXError centred, with an error
                // adding a line break. For a failed result a longer ResponseText follows,
                // uppercased and split to the width. The centred (RC code) line comes last.
                if (IsOk)
                {
                    receipt.Append(centerString(I18n.TxOk, receiptLineLength));
                }
                else
                {
                    receipt.Append(centerString(I18n.TXError, receiptLineLength));
                    receipt.AppendLine();
                }
                receipt.AppendLine();
                // A ResponseText of two characters or fewer is left out; only the (RC …) line then
                // describes the failure.
                if (!IsOk && ResponseText.Length > 2)
                {
                    // SpliceText output can span several lines, but centerString measures it as
                    // one string. A 40-character text at 27 splits into 27 and 13 characters and,
                    // being wider than the line as a whole, gets no centring padding.
                    type = SpliceText(ResponseText.ToUpper(), receiptLineLength);
                    receipt.Append(centerString(type, receiptLineLength));
                    receipt.AppendLine();
                }
                receipt.Append(centerString("(RC " + ResponseCode + ")", receiptLineLength));
            }
            else
            if (TransactionType == TransactionType.DIAGNOSIS)
            {
                // Diagnosis section: type caption and TransactionId as in the batch section, then,
                // when IsOk, one label/value row per network and version value; empty values print
                // N/A.
                var type = I18n.GetType(TransactionType);
                receipt.Append(type);
                receipt.AppendLine();
                receipt.Append(TransactionId.PadLeft(receiptLineLength));
                receipt.AppendLine();
                receipt.AppendLine();
                if (IsOk)
                {
                    // The warning and the TID reported by the device come before the network rows.
                    if (DiagnosisReturnsDifferentTID)
                    {
                        receipt.AppendLine(centerString("CHECK Terminal-ID (TID)!", receiptLineLength));
                        receipt.AppendLine();
                        var desc = "TID:";
                        receipt.Append(desc);
                        receipt.AppendLine((String.IsNullOrEmpty(HardwareTerminal) ? "N/A" : HardwareTerminal).PadLeft(receiptLineLength - desc.Length));
                    }
                    // Label on the left, value padded to the rest of the width; a value longer
                    // than that slot runs past the line, since PadLeft never truncates.
                    var description = "MEDIA:";
                    receipt.Append(description);
                    receipt.AppendLine((String.IsNullOrEmpty(NetworkMedia) ? "N/A" : NetworkMedia).PadLeft(receiptLineLength - description.Length));

                    description = "HOST:";
                    receipt.Append(description);
                    receipt.AppendLine((String.IsNullOrEmpty(Host) ? "N/A" : Host).PadLeft(receiptLineLength - description.Length));

                    description = "IP Address:";
                    receipt.Append(description);
                    receipt.AppendLine((String.IsNullOrEmpty(TerminalIpAddress) ? "N/A" : TerminalIpAddress).PadLeft(receiptLineLength - description.Length));

                    description = "Subnet-Mask:";
                    receipt.Append(description);
                    receipt.AppendLine((String.IsNullOrEmpty(TerminalSubnetMask) ? "N/A" : TerminalSubnetMask).PadLeft(receiptLineLength - description.Length));

                    description = "Gateway:";
                    receipt.Append(description);
                    receipt.AppendLine((String.IsNullOrEmpty(TerminalGateway) ? "N/A" : TerminalGateway).PadLeft(receiptLineLength - description.Length));

                    description = "SN:";
                    receipt.Append(description);
                    receipt.AppendLine((String.IsNullOrEmpty(SerialNo) ? "N/A" : SerialNo).PadLeft(receiptLineLength - description.Length));

                    description = "MAC:";
                    receipt.Append(description);
                    receipt.AppendLine((String.IsNullOrEmpty(MacAddress) ? "N/A" : MacAddress).PadLeft(receiptLineLength - description.Length));

                    description = "SW (NAT/PS):";
                    receipt.Append(description);
                    receipt.AppendLine((String.IsNullOrEmpty(SwVersion) ? "N/A" : SwVersion).PadLeft(receiptLineLength - description.Length));

                    description = "SW (PKG):";
                    receipt.Append(description);
                    receipt.AppendLine((String.IsNullOrEmpty(PackageVersion) ? "N/A" : PackageVersion).PadLeft(receiptLineLength - description.Length));

                    description = "FW:";
                    receipt.Append(description);
                    // FW is the last row and ends with two line breaks, leaving one empty line
                    // before the status block.
                    receipt.Append((String.IsNullOrEmpty(FirmwareVersion) ? "N/A" : FirmwareVersion).PadLeft(receiptLineLength - description.Length));
                    receipt.AppendLine();
                    receipt.AppendLine();
                }
                if (IsOk)
                {
                    receipt.Append(centerString(I18n.TxOk, receiptLineLength));
                }
                else
                {
                    receipt.Append(centerString(I18n.TXError, receiptLineLength));
                    receipt.AppendLine();
                }
                receipt.AppendLine();
                if (!IsOk && ResponseText.Length > 2)
                {
                    type = SpliceText(ResponseText.ToUpper(), receiptLineLength);
                    receipt.Append(centerString(type, receiptLineLength));
                    receipt.AppendLine();
                }
                receipt.Append(centerString("(RC " + ResponseCode + ")", receiptLineLength));
            }
            else
            {
                {
                    // Sale section. Receipt number (from STAN) and authorisation code share one
                    // layout: the label right-aligned in the width minus 11, the value
                    // right-aligned in 11 columns, which is 16 + 11 at 27. Each row is skipped
                    // when its value is empty.
                    if (!String.IsNullOrEmpty(STAN))
                    {
                        var rcpt_no = I18n.ReceiptNo + ":";
                        receipt.Append(rcpt_no.PadLeft(receiptLineLength - 11));
                        receipt.Append(STAN.PadLeft(11));
                        receipt.AppendLine();
                    }
                    if (!String.IsNullOrEmpty(AuthCode))
                    {
                        var authcode_txt = I18n.AuthorizationCode + ":";
                        receipt.Append(authcode_txt.PadLeft(receiptLineLength - 11));
                        receipt.Append(AuthCode.PadLeft(11));
                        receipt.AppendLine();
                    }

                    // A reference of up to 10 characters uses the fixed 11-column value slot. A
                    // longer one is printed at its full length with the label pushed left, and one
                    // wider than the line runs over it.
                    if (Reference.Length > 10)
                    {
                        var reference_txt = I18n.Reference + ": ";
                        // At 27 columns a 14-character reference pads the label to 13 and fills
                        // the line exactly; a reference of 27 characters or more gets a padding of
                        // 0.
                        receipt.Append(reference_txt.PadLeft(Math.Max(0, receiptLineLength - Reference.Length)));
                        receipt.Append(Reference);
                        receipt.AppendLine();
                    }
                    else
                    {
                        // Short references, including an empty one, still print the label, unlike
                        // the other rows here.
                        var reference_txt = I18n.Reference + ":";
                        receipt.Append(reference_txt.PadLeft(receiptLineLength - 11));
                        receipt.Append(Reference.PadLeft(11));
                        receipt.AppendLine();
                    }
                    // The code follows a Crypto: label padded to the width minus the code length,
                    // so the code ends flush right.
                    if (!String.IsNullOrEmpty(ActionCode))
                    {
                        var crypto_transidt = "Crypto: ";
                        receipt.Append(crypto_transidt.PadLeft(receiptLineLength - ActionCode.Length));
                        receipt.Append(ActionCode);
                        receipt.AppendLine();
                    }
                }
                receipt.AppendLine();

                // The type caption heads the card block.
                var type = I18n.GetType(TransactionType);
                receipt.Append(type);
                receipt.AppendLine();


                // Brand, uppercased, on the left and AID on the right. If their lengths together
                // reach the width, the AID moves to its own line and is uppercased there; on the
                // shared line the AID keeps its letter case.
                if (!String.IsNullOrEmpty(Brand) || !String.IsNullOrEmpty(ApplicationIdentifier))
                {
                    var brand = Brand != null ? Brand : "";
                    var aid = ApplicationIdentifier != null ? ApplicationIdentifier : "";
                    receipt.Append(brand.ToUpper());
                    if (brand.Length + aid.Length >= receiptLineLength)
                    {
                        receipt.AppendLine();
                        receipt.Append(aid.ToUpper());
                    }
                    else
                    {
                        receipt.Append(aid.PadLeft(receiptLineLength - brand.Length));
                    }
                    receipt.AppendLine();

                }
                // ELV sales only: a PAN with exactly one D is split into two parts printed as two
                // 16 + 16 rows, a width fixed at 32 whatever the receipt width. A PAN with no D,
                // or with more than one, prints no such rows.
                if(!String.IsNullOrEmpty(Brand) && Brand.Equals("ELV"))
                {
                    var split = PAN.Split('D').Length;
                    if (split.Equals(2))
                    {
                        // Example: PAN 12345678D0123456 prints 12345678 beside Bankleitzahl and
                        // 0123456 beside Konto.
                        receipt.AppendFormat("{0,-16}", "Bankleitzahl:");
                        receipt.AppendFormat("{0,16}", PAN.Split('D')[0]);
                        receipt.AppendLine();
                        receipt.AppendFormat("{0,-16}", "Konto:");
                        receipt.AppendFormat("{0,16}", PAN.Split('D')[1]);
                        receipt.AppendLine();
                    }
                }
                if(!String.IsNullOrEmpty(CardNumber))
                {                    
                    // Only the SALES copy shows the number unmasked; the expiry is padded against
                    // the length of the unmasked number.
                    receipt.Append(Header == ReceiptHeader.SALES ? CardNumber : StringHelper.MaskInput(CardNumber, 4));
                    var expiry = Expiry != null ? Expiry : "";
                    receipt.Append(expiry.PadLeft(receiptLineLength - CardNumber.Length));
                    receipt.AppendLine();
                }                

                // CVM (UNKNOWN by default) on the left and the contactless caption on the right
                // when Contactless is set. With both empty the row is a line of spaces.
                var cvm = CVM != null ? CVM : "";
                var cl = Contactless ? I18n.Contactless : "";
                receipt.Append(cvm);
                receipt.Append(cl.PadLeft(receiptLineLength - cvm.Length));
                receipt.AppendLine();
                var sc_tidt = "";
                if(!String.IsNullOrEmpty(ServiceCode))
                {
                    sc_tidt = "SVC" + ServiceCode;
                    
                }
                receipt.Append(sc_tidt);
                // SVC plus ServiceCode, if present, on the left. TransactionId is padded against
                // that text's length, so with no service code it fills the whole row flush right.
                receipt.Append(TransactionId.PadLeft(receiptLineLength - sc_tidt.Length));
                receipt.AppendLine();

                receipt.AppendLine();


                // The base amount excludes the tip: Amount 12.50 with TipAmount 2.50 prints 10.00,
                // then a tip row of 2.50 and an unlabelled total of 12.50. Values are padded to 9
                // after EUR, giving 12 columns to match the 12 equals signs below.
                Double tmpAmount = TipAmount > 0 ? Amount - TipAmount : Amount;
                type = I18n.Amount;
                receipt.Append(type);
                var total = "EUR" + tmpAmount.ToString("0.00").PadLeft(9);
                receipt.Append(total.PadLeft(receiptLineLength - type.Length));
                receipt.AppendLine();
                if (TipAmount > 0)
                {
                    type = I18n.Tip;
                    receipt.Append(type);
                    var tip = "EUR" + TipAmount.ToString("0.00").PadLeft(9);
                    receipt.Append(tip.PadLeft(receiptLineLength - type.Length));
                    receipt.AppendLine();

                    var totalamt = "EUR" + Amount.ToString("0.00").PadLeft(9);
                    receipt.Append(totalamt.PadLeft(receiptLineLength));
                    receipt.AppendLine();
                }
                receipt.Append("============".PadLeft(receiptLineLength));

                receipt.AppendLine();
                receipt.AppendLine();

                // Status, failure text and RC lines follow the same rules as in the batch section.
                if (IsOk)
                {
                    receipt.Append(centerString(I18n.TxOk, receiptLineLength));
                }
                else
                {
                    receipt.Append(centerString(I18n.TXError, receiptLineLength));
                    receipt.AppendLine();
                }
                receipt.AppendLine();
                if (!IsOk && ResponseText.Length > 2)
                {
                    type = SpliceText(ResponseText.ToUpper(), receiptLineLength);
                    receipt.Append(centerString(type, receiptLineLength));
                    receipt.AppendLine();
                }
                receipt.Append(centerString("(RC " + ResponseCode + ")", receiptLineLength));

                // Mandate wording is added only to successful ELV purchases, after the RC line and
                // before the signature area. GetSepaMandateText picks which text.
                if(!String.IsNullOrEmpty(Brand) && Brand.Equals("ELV") && TransactionType == TransactionType.PURCHASE && IsOk)
                {
                    receipt.Append(GetSepaMandateText(this, Header));

                }
                // Signature area: three blank lines, a centred line of 27 underscores, then the
                // signature caption.
                if (useSignature && IsOk)
                {
                    type = I18n.Signature;
                    receipt.AppendLine();
                    receipt.AppendLine();
                    receipt.AppendLine();
                    receipt.AppendLine(centerString("___________________________", receiptLineLength));
                    receipt.AppendLine(centerString(type, receiptLineLength));
                }
            }

            // Footer for all sections: a fixed web address line, then ECR V plus the executing
            // assembly's version, both centred. A missing version leaves just ECR V.
            receipt.AppendLine();
            receipt.AppendLine();
            receipt.AppendLine(centerString("www.solvomex.example", receiptLineLength));
            receipt.AppendLine(centerString("ECR V" + Assembly.GetExecutingAssembly().GetName().Version?.ToString(), receiptLineLength));
            receipt.AppendLine();
            receipt.AppendLine();
            return receipt.ToString();
        }

        #region UnattendedReceipt
        /// <summary>
        /// Compact layout built from the same data. It defaults to 27 columns and the CUSTOMER
        /// header, prints no merchant header, and uses two-column rows where the full layout
        /// centres lines.
        /// </summary>
        public string GenerateUnattendedReceipt()
        {
            return GenerateUnattendedReceipt(ReceiptHeader.CUSTOMER);
        }

        public string GenerateUnattendedReceipt(ReceiptHeader Header)
        {
            return GenerateUnattendedReceipt(Header, Language);
        }

        public string GenerateUnattendedReceipt(ReceiptHeader Header, String Language)
        {
            return GenerateUnattendedReceipt(Header, Language, 27);
        }

        /// <summary>
        /// Same IsZVTResponse shortcut and width rule as GenerateReceipt. The order is the TID
        /// line, caption and header title on one row, date/time, then either the batch/diagnosis
        /// block or the sale block, then a one-row footer.
        /// </summary>
        public string GenerateUnattendedReceipt(ReceiptHeader Header, String Language, int Columns)
        {
            if (IsZVTResponse)
            {
                if (Header == ReceiptHeader.SALES)
                {
                    return MerchantReceipt;
                }
                else
                {
                    return CustomerReceipt;
                }
            }
            I18n.Language = Language;

            int receiptLineLength = 27;
            if (Columns >= 27) receiptLineLength = Columns;
            else log.Info("Min width -> 27 columns!");

            StringBuilder receipt = new StringBuilder();

            // Same TID-ClientId text as the full layout, centred on one line, with no VU.
            var tid = TerminalID; 
            if (!String.IsNullOrEmpty(ClientId)) tid = tid + "-" + ClientId;
            receipt.AppendFormat(centerString("TID " + tid, receiptLineLength));
            receipt.AppendLine();

            // Transaction Header details
            var headerText = I18n.Receipt;
            // When a receipt caption exists, caption and header title share one row split into
            // halves rounded up and down, as in the date row; otherwise the title is centred
            // alone.
            var eftpostmsgHeader = I18n.GetHeader(Header);
            if (!String.IsNullOrEmpty(headerText))
            {
                receipt.AppendFormat("{0,-" + Math.Ceiling(((double)receiptLineLength / 2)).ToString() + "}{1," + (receiptLineLength / 2).ToString() + "}", headerText, eftpostmsgHeader);
            }
            else
            {
                receipt.AppendFormat(centerString(eftpostmsgHeader, receiptLineLength));
            }
            receipt.AppendLine();

            // Date/Time
            receipt.AppendFormat("{0,-" + Math.Ceiling(((double)receiptLineLength / 2)).ToString() + "}{1," + (receiptLineLength / 2).ToString() + "}", TransactionDate.ToString("dd.MM.yyyy"), TransactionDate.ToString("HH:mm:ss"));
            receipt.AppendLine();

            // Batch and diagnosis responses share these header rows: an optional ID row, then type
            // and RC on one line or on two centred lines, then the status lines.
            if (TransactionType== TransactionType.CLOSE_BATCH || TransactionType == TransactionType.BATCH_TOTALS || TransactionType == TransactionType.DIAGNOSIS)
            {
                if (!String.IsNullOrEmpty(TransactionId))
                {                    
                    // ID: prefix, then TransactionId right-aligned in the remaining 23 columns at
                    // width 27.
                    receipt.Append("ID: " + TransactionId.PadLeft(receiptLineLength - "ID: ".Length));
                    receipt.AppendLine();
                }

                var resultText = I18n.GetType(TransactionType);
                var rc = "RC " + ResponseCode;

                // Example at 27: a 14-character type caption and RC 00 (5 characters) total 19, so
                // RC is padded to 13 and placed flush right. A total that reaches the width puts
                // each on its own centred line.
                if ((resultText.Length + rc.Length) >= receiptLineLength)
                {
                    receipt.Append(centerString(resultText, receiptLineLength));
                    receipt.AppendLine();
                    receipt.Append(centerString(rc, receiptLineLength));
                }
                
                else
                {
                    receipt.Append(resultText);
                    receipt.Append(rc.PadLeft(receiptLineLength - resultText.Length));
                }
                receipt.AppendLine();
  
                if (IsOk)
                {
                    receipt.Append(centerString(I18n.TxOk, receiptLineLength));

                }
                else
                {
                    // On failure a blank line comes before TXError and another after it. The
                    // failure text below is not uppercased here, unlike the full layout.
                    receipt.AppendLine();
                    receipt.Append(centerString(I18n.TXError, receiptLineLength));
                    receipt.AppendLine();
                }
                receipt.AppendLine();
                if (!IsOk && ResponseText.Length > 2)
                {
                    String splText = SpliceText(ResponseText, receiptLineLength);
                    receipt.Append(centerString(splText, receiptLineLength));
                    receipt.AppendLine();
                }
                // Totals are added only for the batch types and only when IsOk, after the status
                // text where the full layout puts them before it.
                if (TransactionType == TransactionType.CLOSE_BATCH || TransactionType == TransactionType.BATCH_TOTALS)
                {
                    if (IsOk)
                {

                    // Same empty-batch rule and per-brand blocks as GenerateReceipt: with both
                    // totals zero only the empty message prints.
                    if (TotalAmountCredit == 0 && TotalAmountDebit == 0)
                    {
                        receipt.Append(centerString(I18n.EmptyCloseBatchMsg, receiptLineLength));
                    }
                    else
                    {
                        foreach (var details in EodDetails)
                        {
                            receipt.AppendLine(centerString(details.CardBrand, receiptLineLength));

                            var typectr = I18n.CreditCount;
                            receipt.Append(typectr);
                            var creditCountForCardBrand = (details.CreditCount.ToString() ?? "").PadLeft(receiptLineLength - typectr.Length);
                            receipt.Append(creditCountForCardBrand.PadLeft(receiptLineLength - typectr.Length));
                            receipt.AppendLine();

                            if (details.TipAmount > 0)
                            {
                                //Tip Credit
                                var tip = I18n.Tip;
                                receipt.Append(tip);
                                var tipAmountForCardBrand = "EUR" + details.TipAmount.ToString("0.00").PadLeft(10);
                                receipt.Append(tipAmountForCardBrand.PadLeft(receiptLineLength - tip.Length));
                                receipt.AppendLine();
                            }

                            var amountDescription = I18n.BatchTotalsAmount;
                            receipt.Append(amountDescription);
                            var creditAmount = "EUR" + details.CreditTotal.ToString("0.00").PadLeft(10);
                            receipt.Append(creditAmount.PadLeft(receiptLineLength - amountDescription.Length));
                            receipt.AppendLine();

                            var typectb = I18n.DebitCount;
                            receipt.Append(typectb);
                            var debitCountForCardBrand = (details.DebitCount.ToString() ?? "").PadLeft(receiptLineLength - typectb.Length);
                            receipt.Append(debitCountForCardBrand.PadLeft(receiptLineLength - typectb.Length));
                            receipt.AppendLine();

                            receipt.Append(amountDescription);
                            var debitTotalForCardBrand = "EUR" + details.DebitTotal.ToString("0.00").PadLeft(10);
                            receipt.Append(debitTotalForCardBrand.PadLeft(receiptLineLength - amountDescription.Length));
                            receipt.AppendLine();

                            receipt.Append(WriteDivider('-', receiptLineLength));
                            receipt.AppendLine();
                        }
                            receipt.AppendLine(centerString(I18n.TerminalTotals, receiptLineLength));

                            #region Credits
                            var description = I18n.CreditCount;
                        receipt.Append(description);
                        var creditCount = (TotalCountCredit.ToString() ?? "").PadLeft(receiptLineLength - description.Length);
                        receipt.Append(creditCount.PadLeft(receiptLineLength - description.Length));
                        receipt.AppendLine();

                        description = I18n.BatchTotalsAmount;
                        receipt.Append(description);
                        var CreditAmount = "EUR" + TotalAmountCredit.ToString("0.00").PadLeft(10);
                        receipt.Append(CreditAmount.PadLeft(receiptLineLength - description.Length));
                        receipt.AppendLine();
                        receipt.Append("-------------".PadLeft(receiptLineLength));
                        receipt.AppendLine();
                        #endregion

                        #region Debits
                        description = I18n.DebitCount;
                        receipt.Append(description);
                        var debitCount = (TotalCountDebit.ToString() ?? "").PadLeft(receiptLineLength - description.Length);
                        receipt.Append(debitCount.PadLeft(receiptLineLength - description.Length));
                        receipt.AppendLine();


                        description = I18n.BatchTotalsAmount;
                        receipt.Append(description);
                        var debitAmount = "EUR" + TotalAmountDebit.ToString("0.00").PadLeft(10);
                        receipt.Append(debitAmount.PadLeft(receiptLineLength - description.Length));
                        receipt.AppendLine();
                        receipt.Append("-------------".PadLeft(receiptLineLength));
                        receipt.AppendLine();
                        #endregion

                        #region Summary
                        // Same decimal net-total row as in the full layout.
                        var totalTerminal = Convert.ToDecimal(TotalAmountCredit) - Convert.ToDecimal(TotalAmountDebit);
                        debitAmount = "EUR" + totalTerminal.ToString("0.00").PadLeft(10);
                        receipt.Append(debitAmount.PadLeft(receiptLineLength));
                        receipt.AppendLine();
                        receipt.Append("=============".PadLeft(receiptLineLength));
                        #endregion
                    }
                }
                }
                else if (TransactionType == TransactionType.DIAGNOSIS)
                {
                // Diagnosis rows repeat the full layout's list but stop at SW (PKG), with no FW
                // row and no line break after it; the footer's leading break ends that row.
                if (IsOk)
                {
                    // Here the warning block starts with a blank line of its own.
                    if(DiagnosisReturnsDifferentTID)
                    {
                        
                        receipt.AppendLine();
                        receipt.AppendLine(centerString("CHECK Terminal-ID (TID)!", receiptLineLength));
                        receipt.AppendLine();
                        var desc = "TID:";
                        receipt.Append(desc);
                        receipt.AppendLine((String.IsNullOrEmpty(HardwareTerminal) ? "N/A" : HardwareTerminal).PadLeft(receiptLineLength - desc.Length));
                    }
                    var description = "MEDIA:";
                    receipt.Append(description);
                    receipt.AppendLine((String.IsNullOrEmpty(NetworkMedia) ? "N/A" : NetworkMedia).PadLeft(receiptLineLength - description.Length));

                    description = "HOST:";
                    receipt.Append(description);
                    receipt.AppendLine((String.IsNullOrEmpty(Host) ? "N/A" : Host).PadLeft(receiptLineLength - description.Length));

                    description = "IP Address:";
                    receipt.Append(description);
                    receipt.AppendLine((String.IsNullOrEmpty(TerminalIpAddress) ? "N/A" : TerminalIpAddress).PadLeft(receiptLineLength - description.Length));

                    description = "Subnet-Mask:";
                    receipt.Append(description);
                    receipt.AppendLine((String.IsNullOrEmpty(TerminalSubnetMask) ? "N/A" : TerminalSubnetMask).PadLeft(receiptLineLength - description.Length));

                    description = "Gateway:";
                    receipt.Append(description);
                    receipt.AppendLine((String.IsNullOrEmpty(TerminalGateway) ? "N/A" : TerminalGateway).PadLeft(receiptLineLength - description.Length));

                    description = "SN:";
                    receipt.Append(description);
                    receipt.AppendLine((String.IsNullOrEmpty(SerialNo) ? "N/A" : SerialNo).PadLeft(receiptLineLength - description.Length));

                    description = "MAC:";
                    receipt.Append(description);
                    receipt.AppendLine((String.IsNullOrEmpty(MacAddress) ? "N/A" : MacAddress).PadLeft(receiptLineLength - description.Length));

                    description = "SW (NAT/PS):";
                    receipt.Append(description);
                    receipt.AppendLine((String.IsNullOrEmpty(SwVersion) ? "N/A" : SwVersion).PadLeft(receiptLineLength - description.Length));

                    description = "SW (PKG):";
                    receipt.Append(description);
                    receipt.Append((String.IsNullOrEmpty(PackageVersion) ? "N/A" : PackageVersion).PadLeft(receiptLineLength - description.Length));
                }
            }
            }
            else
            {
                #region Transaction details
                // Sale block: the receipt number with STAN on the left and the SVC code on the
                // right share one row, printed when either exists; a missing part leaves its side
                // empty.
                if (!String.IsNullOrEmpty(STAN) || !String.IsNullOrEmpty(ServiceCode))
                {
                    var rcpt_no = I18n.ReceiptNo;
                    var stan = !String.IsNullOrEmpty(STAN) ? rcpt_no + " " + STAN : "";
                    var serviceCode = !String.IsNullOrEmpty(ServiceCode) ? "SVC" + ServiceCode : "";
                    receipt.Append(stan);
                    receipt.Append(serviceCode.PadLeft(receiptLineLength - stan.Length));
                    receipt.AppendLine();
                }
                // Auth code and reference rows put the label, with a trailing space, on the left
                // and the value flush right in the rest of the width.
                if (!String.IsNullOrEmpty(AuthCode))
                {
                    var authcode_txt = I18n.AuthorizationCode + ": ";
                    receipt.Append(authcode_txt + AuthCode.PadLeft(receiptLineLength - authcode_txt.Length));
                    receipt.AppendLine();
                }

                // Unlike the full layout, an empty reference omits the row.
                if (!String.IsNullOrEmpty(Reference))
                {
                    var reference_txt = I18n.Reference + ": ";
                    receipt.Append(reference_txt);
                    receipt.Append(Reference.PadLeft(receiptLineLength - reference_txt.Length));
                    receipt.AppendLine();
                }

                // The joined Crypto: text sits in a left-aligned field of exactly the width, which
                // adds nothing when the code already fills the row.
                if (!String.IsNullOrEmpty(ActionCode))
                {
                    receipt.AppendFormat("{0,-" + receiptLineLength.ToString() + "}", "Crypto: " + ActionCode.PadLeft(receiptLineLength - "Crypto: ".Length));
                    receipt.AppendLine();
                }
                // Brand and AID as in the full layout. When they don't fit together a break is
                // inserted, but the AID is still right-padded against the brand's length and is
                // not uppercased.
                if (!String.IsNullOrEmpty(Brand) || !String.IsNullOrEmpty(ApplicationIdentifier))
                {
                    var brand = !String.IsNullOrEmpty(Brand) ? Brand : "";
                    var ai = !String.IsNullOrEmpty(ApplicationIdentifier) ? ApplicationIdentifier : "";
                    receipt.Append(brand.ToUpper());
                    if ((brand.Length + ai.Length) >= receiptLineLength)
                    {
                        receipt.AppendLine();
                    }
                    receipt.Append(ai.PadLeft(receiptLineLength - brand.Length));
                    receipt.AppendLine();

                }
                if(!String.IsNullOrEmpty(CardNumber))
                {
                    // The merchant copy (SALES) shows the full number. Every other header gets
                    // StringHelper.MaskInput with 4, as on the full layout.
                    receipt.Append(Header == ReceiptHeader.SALES ? CardNumber : StringHelper.MaskInput(CardNumber, 4));
                    var exp = !String.IsNullOrEmpty(Expiry) ? Expiry : "";
                    receipt.Append(exp.PadLeft(receiptLineLength - CardNumber.Length));
                    receipt.AppendLine();
                }
                // CVM and the contactless caption share a row; an empty CVM leaves only the
                // contactless caption, right-aligned.
                var cvm = !String.IsNullOrEmpty(CVM) ? CVM : "";
                var contactless = Contactless ? I18n.Contactless : "";
                receipt.Append(cvm);
                receipt.Append(contactless.PadLeft(receiptLineLength - cvm.Length));
                receipt.AppendLine();
                //TIDt
                if (!String.IsNullOrEmpty(TransactionId))
                {
                    // Sale receipts also get the ID row when TransactionId is set.
                    receipt.Append("ID: " + TransactionId.PadLeft(receiptLineLength - "ID: ".Length));
                    receipt.AppendLine();
                }
                
                // Type/RC row and status lines follow the same rules as the batch/diagnosis header
                // above.
                var resultText = I18n.GetType(TransactionType);
                var rc = "RC " + ResponseCode;

                if ((resultText.Length + rc.Length) >= receiptLineLength)
                {
                    receipt.Append(centerString(resultText, receiptLineLength));
                    receipt.AppendLine();
                    receipt.Append(centerString(rc, receiptLineLength));
                }
                else
                {
                    receipt.Append(resultText);
                    receipt.Append(rc.PadLeft(receiptLineLength - resultText.Length));
                }
                receipt.AppendLine();
  
                if (IsOk)
                {
                    receipt.Append(centerString(I18n.TxOk, receiptLineLength));
                }
                else
                {
                    receipt.AppendLine();
                    receipt.Append(centerString(I18n.TXError, receiptLineLength));
                    receipt.AppendLine();
                }
                receipt.AppendLine();
                // A failed result adds its text split to the width, plus an extra blank line
                // before the amounts.
                if (!IsOk && ResponseText.Length > 2)
                {
                    var splText = SpliceText(ResponseText, receiptLineLength);
                    receipt.Append(centerString(splText, receiptLineLength));
                    receipt.AppendLine();
                    receipt.AppendLine();
                }
                // Amounts follow the full layout: base without tip, optional tip and total rows,
                // EUR plus values padded to 9 columns.
                var tmpAmount = TipAmount > 0 ? Amount - TipAmount : Amount;
                var total = I18n.Amount;
                receipt.Append(total);
                var amount = "EUR" + tmpAmount.ToString("0.00").PadLeft(9);
                receipt.Append(amount.PadLeft(receiptLineLength - total.Length));
                receipt.AppendLine();
                if (TipAmount > 0)
                {
                    var tip_txt = I18n.Tip;
                    receipt.Append(tip_txt);
                    var tip = "EUR" + TipAmount.ToString("0.00").PadLeft(9);
                    receipt.Append(tip.PadLeft(receiptLineLength - tip_txt.Length));
                    receipt.AppendLine();

                    var totalAmount = "EUR" + Amount.ToString("0.00").PadLeft(9);
                    receipt.Append(totalAmount.PadLeft(receiptLineLength));
                    receipt.AppendLine();
                }
                // No blank lines come between the equals rule and the signature area, and no
                // mandate text is added on this layout.
                receipt.Append("============".PadLeft(receiptLineLength)); 
                if (useSignature && IsOk)
                {
                    var signatureTxt = I18n.Signature;
                    receipt.AppendLine();
                    receipt.AppendLine();
                    receipt.AppendLine();
                    receipt.AppendLine(centerString("___________________________", receiptLineLength));
                    receipt.Append(centerString(signatureTxt, receiptLineLength));
                }
                #endregion
            }
            // Receipt footer
            receipt.AppendLine();

            // Footer on one row: the web address on the left and the version flush right. PadLeft
            // never truncates, so the version follows the address directly when the two do not
            // fit.
            var footLine = "www.solvomex.example";
            var ecrVersion = "ECR V" + Assembly.GetExecutingAssembly().GetName().Version?.ToString();
            receipt.Append(footLine);
            receipt.Append(ecrVersion.PadLeft(receiptLineLength - footLine.Length));
            receipt.AppendLine();
            receipt.AppendLine();
            return receipt.ToString();
        }
        #endregion
        #region
        /// <summary>
        /// Static builder for the mandate wording on ELV purchase receipts. It reads only CDGM,
        /// MandateId and PAN from the given response, plus the header to decide masking. Every line
        /// is laid out for a fixed width of 32 columns, whatever the receipt's column count.
        /// </summary>
        public static string GetSepaMandateText(Response r, ReceiptHeader Header) {
            var receipt = new StringBuilder();
            #region SEPA
            // With both CDGM and MandateId present the SEPA mandate text is used: mandate ID,
            // fixed creditor and payee lines, CDGM, IBAN, then the authorisation wording. If
            // either value is empty, the general direct-debit wording in the else branch is used
            // instead.
            if (!String.IsNullOrEmpty(r.CDGM) && !String.IsNullOrEmpty(r.MandateId))
            {
                receipt.AppendLine();
                receipt.AppendFormat("{0, -32}", "SEPA-Lastschrift-Mandat");
                receipt.AppendLine();
                receipt.Append("================================");
                receipt.AppendLine();
                receipt.Append("MandatsID:");
                receipt.AppendLine();
                receipt.AppendFormat("{0,-32}", r.MandateId);
                receipt.AppendLine();
                receipt.Append("CreditorID:");
                receipt.AppendLine();
                receipt.Append("AT00ZZZ00000000000");
                receipt.AppendLine();
                receipt.Append("Zahlungsempfänger:");
                receipt.AppendLine();
                receipt.Append("SOLVOMEX AG");
                receipt.AppendLine();
                receipt.Append("Beispielgasse 1");
                receipt.AppendLine();
                receipt.Append("1234 Beispielstadt, AT");
                receipt.AppendLine();
                receipt.AppendLine();
                // SALES copies show CDGM in full; other copies pass it through
                // StringHelper.MaskInput with 9.
                receipt.AppendFormat("{0,-32}", Header == ReceiptHeader.SALES ? r.CDGM : StringHelper.MaskInput(r.CDGM, 9));
                receipt.AppendLine();
                receipt.Append("IBAN:");
                receipt.AppendLine();
                // The IBAN line prints PAN, in full on SALES and through MaskInput with 4
                // otherwise, the same rule the layouts use for the card number.
                receipt.AppendFormat("{0,-32}", Header == ReceiptHeader.SALES ? r.PAN : StringHelper.MaskInput(r.PAN, 4));
                receipt.AppendLine();
                receipt.AppendLine();
                receipt.Append("Ich ermächtige hiermit die");
                receipt.AppendLine();
                receipt.Append("SOLVOMEX AG, im Auftrag des");
                receipt.AppendLine();
                receipt.Append("genannten Unternehmens, einmalig");
                receipt.AppendLine();
                receipt.Append("eine Zahlung von meinem Konto");
                receipt.AppendLine();
                receipt.Append("mittels SEPA Lastschrift");
                receipt.AppendLine();
                receipt.Append("einzuziehen. Zugleich weise");
                receipt.AppendLine();
                receipt.Append("ich mein Kreditinstitut an, die");
                receipt.AppendLine();
                receipt.Append("von der SOLVOMEX AG auf mein Konto");
                receipt.AppendLine();
                receipt.Append("gezogene SEPA Lastschrift");
                receipt.AppendLine();
                receipt.Append("einzulösen. Ich kann innerhalb");
                receipt.AppendLine();
                receipt.Append("von acht Wochen, beginnend mit");
                receipt.AppendLine();
                receipt.Append("dem Belastungsatum, die");
                receipt.AppendLine();
                receipt.Append("Erstattung des belasteten");
                receipt.AppendLine();
                receipt.Append("Betrags verlangen. Es gelten");
                receipt.AppendLine();
                receipt.Append("dabei die mit meinem Kredit-");
                receipt.AppendLine();
                receipt.Append("institut vereinbarten");
                receipt.AppendLine();
                receipt.Append("Bedingungen.");
                receipt.AppendLine();
                receipt.Append("Für den Fall der Rück-");
                receipt.AppendLine();
                receipt.Append("lastschrift wegen Nichteinlösung");
                receipt.AppendLine();
                receipt.Append("oder Widerspruch bevollmächtige");
                receipt.AppendLine();
                receipt.Append("ich unwiderruflich mein Kredit-");
                receipt.AppendLine();
                receipt.Append("institut, das durch BLZ / IBAN");
                receipt.AppendLine();
                receipt.Append("bezeichnet ist, der SOLVOMEX AG");
                receipt.AppendLine();
                receipt.Append("oder von ihr beauftragten");
                receipt.AppendLine();
                receipt.Append("Dritten auf Anforderung meinen");
                receipt.AppendLine();
                receipt.Append("Namen, Adresse und Geburts-");
                receipt.AppendLine();
                receipt.Append("datum vollständig mitzuteilen");
                receipt.AppendLine();
                receipt.Append("bzw. willige ich ein, dass als");
                receipt.AppendLine();
                receipt.Append("Grundlage für die Anschrift-");
                receipt.AppendLine();
                receipt.Append("ermittlung meine Bankdaten");
                receipt.AppendLine();
                receipt.Append("an Dritte weitergegeben werden,");
                receipt.AppendLine();
                receipt.Append("damit der Anspruch gegen mich");
                receipt.AppendLine();
                receipt.Append("gelendet gemacht werden kann.");
                receipt.AppendLine();
                receipt.AppendLine();
                receipt.Append("Die Belastung erfolgt zum");
                receipt.AppendLine();
                receipt.Append("nächstmöglichen Bankarbeitstag.");
                receipt.AppendLine();
                receipt.AppendLine();

            }

        #endregion
        else
            {
                // Wording used without mandate data. Each line sits in a left-aligned 32-wide
                // field, so shorter lines get trailing spaces and longer ones pass unchanged.
                receipt.AppendLine();
                receipt.AppendFormat("{0,-32}", "Ich ermächtige hiermit");
                receipt.AppendLine();
                receipt.AppendFormat("{0,-32}", "Alsaren / solvomex, ");
                receipt.AppendLine();
                receipt.AppendFormat("{0,-32}", "widerruflich, den oben ");
                receipt.AppendLine();
                receipt.AppendFormat("{0,-32}", "ausgewiesenen Rechnungsbetrag ");
                receipt.AppendLine();
                receipt.AppendFormat("{0,-32}", "von meinem genannten Konto ");
                receipt.AppendLine();
                receipt.AppendFormat("{0,-32}", "mittels Lastschrift einzuziehen. ");
                receipt.AppendLine();
                receipt.AppendFormat("{0,-32}", "Damit ist auch meine ");
                receipt.AppendLine();
                receipt.AppendFormat("{0,-32}", "kontoführende Bank ermächtigt, ");
                receipt.AppendLine();
                receipt.AppendFormat("{0,-32}", "die Lastschriften einzulösen, ");
                receipt.AppendLine();
                receipt.AppendFormat("{0,-32}", "wobei für diese keine ");
                receipt.AppendLine();
                receipt.AppendFormat("{0,-32}", "Verpflichtung zur Einlösung ");
                receipt.AppendLine();
                receipt.AppendFormat("{0,-32}", "besteht, insbesondere dann, wenn");
                receipt.AppendLine();
                receipt.AppendFormat("{0,-32}", "mein Konto die erforderliche ");
                receipt.AppendLine();
                receipt.AppendFormat("{0,-32}", "Deckung nicht aufweist. Ich ");
                receipt.AppendLine();
                receipt.AppendFormat("{0,-32}", "habe das Recht, innerhalb von 56 ");
                receipt.AppendLine();
                receipt.AppendFormat("{0,-32}", "Kalendertagen ab Abbuchungstag ");
                receipt.AppendLine();
                receipt.AppendFormat("{0,-32}", "ohne Angabe von Gründen die ");
                receipt.AppendLine();
                receipt.AppendFormat("{0,-32}", "Rückbuchung bei meiner Bank zu ");
                receipt.AppendLine();
                receipt.AppendFormat("{0,-32}", "veranlassen.");
                receipt.AppendLine();
                receipt.AppendLine();
                receipt.AppendFormat("{0,-32}", "Ich ermächtige mein");
                receipt.AppendLine();
                receipt.AppendFormat("{0,-32}", "Kreditinstitut, das durch die");
                receipt.AppendLine();
                receipt.AppendFormat("{0,-32}", "oben angegebene Bankleitzahl");
                receipt.AppendLine();
                receipt.AppendFormat("{0,-32}", "bezeichnet ist, bei");
                receipt.AppendLine();
                receipt.AppendFormat("{0,-32}", "Nichteinlösung der Lastschrift");
                receipt.AppendLine();
                receipt.AppendFormat("{0,-32}", "oder bei Widerspruch gegen die");
                receipt.AppendLine();
                receipt.AppendFormat("{0,-32}", "Lastschrift dem Unternehmen");
                receipt.AppendLine();
                receipt.AppendFormat("{0,-32}", "oder solvomex AG auf Aufforderung");
                receipt.AppendLine();
                receipt.AppendFormat("{0,-32}", "meinen Namen, mein Geburtsdatum");
                receipt.AppendLine();
                receipt.AppendFormat("{0,-32}", "und meine Anschrift mitzuteilen,");
                receipt.AppendLine();
                receipt.AppendFormat("{0,-32}", "damit das Unternehmen seinen");
                receipt.AppendLine();
                receipt.AppendFormat("{0,-32}", "Anspruch gegen mich geltend");
                receipt.AppendLine();
                receipt.AppendFormat("{0,-32}", "machen kann.");
                receipt.AppendLine();
                receipt.AppendLine();
            }
            // Both texts begin with a line break of their own, so the result can be appended
            // directly after the (RC …) line.
            return receipt.ToString();
            }
    }
#endregion
}

/*
 * Builds ZVT command APDUs as hex strings by joining a control field, a one-byte length and a data
 * block of BMP fields. Some builders add a TLV container whose nested tags carry their own
 * lengths, computed the same way. Converter turns amounts into BCD and references into CP437 hex
 * before they are appended. The numeric currency code is shared static state: builders read
 * currencyName, and SetCurrencyDataBlock writes it back through SetCurrencyName, so a currency
 * passed to one command carries over to later commands.
 */
using Solvomex.ECR.Terminal.Helper;
using Solvomex.ECR.Terminal.Logger;
using LoggerAbstraction.Logger;
using System;
using System.Collections.Generic;

namespace Solvomex.ECR.Terminal.ZVT
{
    class ApplicationLayer
    {
        /// <summary>
        /// These six digits are written straight into the data block, so they add three bytes.
        /// Registration, reversal, refund, end of day, turnover totals, repeat receipt and loyalty
        /// load each begin their block with them.
        /// </summary>
        private static readonly String PASSWORD = "123456";

        private const string swissConstName = "CHF";
        public const string euroConstName = "EUR";        

        /// <summary>
        /// Maps currency names to four-digit numeric codes. Static initializers run in text order,
        /// so this dictionary must stay above numericToCurrency and currencyName, which read it.
        /// </summary>
        public static readonly Dictionary<String, String> currencyLookupDictionary =
                              new Dictionary<String, String> {
                                    { euroConstName, "0978" },
                                    { swissConstName, "0756" } };

        public static readonly Dictionary<string, string> numericToCurrency = ReverseDictionary(currencyLookupDictionary);

        /// <summary>
        /// Holds the numeric code the builders use. It starts at the EUR entry, 0978, and
        /// SetCurrencyName replaces it.
        /// </summary>
        private static string currencyName = currencyLookupDictionary[euroConstName];
        public static string AppenderId { get; set; }

        /// <summary>
        /// Looks the logger up by AppenderId on every access, so a change to AppenderId takes
        /// effect on the next log call.
        /// </summary>
        private static ILogger GetLog
        {
            get { return LogManager.GetLogger( AppenderId); }
        }

        /// <summary>
        /// A numeric value is stored after zero-padding, so 978 becomes 0978. A name is uppercased
        /// and mapped through currencyLookupDictionary, so chf becomes 0756, and an unknown name
        /// throws KeyNotFoundException.
        /// </summary>
        public static void SetCurrencyName(string currency)
        {
            if (ZVTClient.IsNumeric(currency))
            {
                currency = CheckRightFormatISOCurrency(currency);
                currencyName = currency;
            }
            else
            {
                currencyName = currencyLookupDictionary[currency.ToUpper()];
            }
        }

        public static string GetCurrencyNameFallback()
        {
            return euroConstName;
        }

        /// <summary>
        /// Returns the stored value unchanged when it is numeric; otherwise treats it as a currency
        /// name and returns its code.
        /// </summary>
        public static string GetCurrencyName()
        {
            if (ZVTClient.IsNumeric(currencyName))
            {
                return currencyName;
            }
            return currencyLookupDictionary[currencyName];
        }

        #region Constructor

        internal ApplicationLayer()
        {
        }

        #endregion Constructor

        #region Registration

        /// <summary>
        /// The TLV container is sent empty, with length 00. The total length is taken after the
        /// block is complete, so it counts the password, the config byte, the currency code and the
        /// empty container.
        /// </summary>
        internal static String GetRegistrationAPDU()
        {
            String controlField = "" + (ControlField.REGISTRATION);
            String dataBlock = "";
            dataBlock += PASSWORD;
            dataBlock += ConfigByte.GetConfigByte();
            GetLog.Info("Config byte: 0x" + ConfigByte.GetConfigByte());
            dataBlock += GetCurrencyName();
            dataBlock += "" + (BMP.TLV_CONTAINER);
            dataBlock += CalcLength("");
            String length = CalcLength(dataBlock);

            return controlField + length + dataBlock;
        }

        #endregion Registration

        #region LogOff

        /// <summary>
        /// Carries no data, so the length is the fixed 00.
        /// </summary>
        internal static String GetLogOffAPDU()
        {
            String controlField = "" + (ControlField.LOGOFF);
            String length = "00";
            return controlField + length;
        }

        #endregion LogOff

        #region Authorization

        /// <summary>
        /// The AMOUNT field carries the total of amount, tip and cashback. Tip, cashback, age and
        /// reference go as tags inside one TLV container, which is added only when at least one of
        /// them is present.
        /// </summary>
        internal static String GetAuthorizationAPDU(double amount, double tip, String reference, double cashbackAmount, int currentReqAge = 0)
        {
            String bitmappedData = "";
            String controlField = "" + (ControlField.AUTHORIZATION);
            if (tip > 0.0)
            {
                // Sums as decimal: Convert.ToDecimal rounds each double to 15 significant digits,
                // so 0.1 plus 0.2 gives exactly 0.3. For example, amount 10.00, tip 1.50 and
                // cashback 5.00 send 16.50 in the AMOUNT field.
                amount = Convert.ToDouble((Convert.ToDecimal(amount)) + (Convert.ToDecimal(tip)));
                String tipBCD = Converter.GetBCDAmount(tip);
                // The tip, cashback and age tags are written as four hex digits, the reference tag
                // as two.
                bitmappedData += (String.Format("{0:X4}",(int)TAG.TIP_AMOUNT)) + CalcLength(tipBCD) + tipBCD;
            }
            if (cashbackAmount > 0.0)
            {
                amount = Convert.ToDouble((Convert.ToDecimal(amount)) + (Convert.ToDecimal(cashbackAmount)));
                String cashbackBCD = Converter.GetBCDAmount(cashbackAmount);
                bitmappedData += (String.Format("{0:X4}", (int)TAG.CASHBACK_AMOUNT)) + CalcLength(cashbackBCD) + cashbackBCD;
            }
            if (currentReqAge != 0)
            {
               // The length is fixed at "01": the age goes as two decimal digits in one byte, so
               // 9 is sent as 09.
               bitmappedData += (String.Format("{0:X4}", (int)TAG.AGE_CHECK)) + "01" + currentReqAge.ToString("00");
            }

            String dataBlock = "" + (BMP.AMOUNT) + Converter.GetBCDAmount(amount);
            // Uses the stored currencyName, so the currency code is whatever an earlier
            // SetCurrencyName or currency-bearing command left there.
            dataBlock = SetCurrencyDataBlock(currencyName, dataBlock);

            if (!String.IsNullOrEmpty(reference))
            {
                String hexReference = Converter.StringToCP437HexString(reference);
                // The reference tag comes after the tip, cashback and age tags. Its length is half
                // the character count of the hex string.
                bitmappedData += (String.Format("{0:X2}", (int)TAG.REFERENCE)) + CalcLength(hexReference) + hexReference;
            }

            if (!String.IsNullOrEmpty(bitmappedData))
            {
                dataBlock += "" + (BMP.TLV_CONTAINER) + CalcLength(bitmappedData) + bitmappedData;
            }
            String length = CalcLength(dataBlock);

            return controlField + length + dataBlock;
        }

        public static string GetAuthorizationAPDU(double amount, double tip, string reference)
        {
            return GetAuthorizationAPDU(amount, tip,  reference,  0, 0);
        }

        /// <summary>
        /// This overload and the next differ only in the type of the third parameter: passing 5
        /// selects the age check, and passing 5.0 selects cashback.
        /// </summary>
        public static string GetAuthorizationAPDU(double amount, string reference, double cashback)
        {
            return GetAuthorizationAPDU(amount, 0, reference, cashback, 0);
        }

        public static string GetAuthorizationAPDU(double amount, string reference, int currentAgeCheck)
        {
            return GetAuthorizationAPDU(amount, 0, reference, 0, currentAgeCheck);
        }


        #endregion Authorization

        #region Reversal

        /// <summary>
        /// The block holds the password, receipt number, currency and amount, in that order. An
        /// empty currency leaves out the currency field, and an amount of zero or less leaves out
        /// the amount.
        /// </summary>
        internal static String GetReversalAPDU(String receiptNo, double amount = 0, String currency = "")
        {
            String controlField = "" + (ControlField.REVERSAL);
            String dataBlock = PASSWORD;
            if (!String.IsNullOrEmpty(receiptNo))
            {
                int number = 0;
                try
                {
                    // A receipt number that does not parse is logged and sent as 0000. The field
                    // is padded to four digits, so 12 goes as 0012.
                    number = int.Parse(receiptNo);
                }
                catch (Exception)
                {
                    GetLog.Warn("ReceiptNo must be a number");
                }
                dataBlock += "" + (BMP.RECEIPT_NO) + String.Format("{0:0000}", number);
            }
            // Uses the currency argument, not the stored one. A non-empty argument also replaces
            // the stored currencyName for later commands.
            dataBlock = SetCurrencyDataBlock(currency, dataBlock);
            if (amount > 0.0)
            {
                dataBlock += "" + (BMP.AMOUNT) + Converter.GetBCDAmount(amount);
            }
            String length = CalcLength(dataBlock);

            return controlField + length + dataBlock;
        }

        #endregion

        #region Refund

        /// <summary>
        /// Sends the password, amount and currency, then the reference alone in a TLV container
        /// when one is given.
        /// </summary>
        internal static String GetRefundAPDU(double amount, String reference)
        {
            String controlField = "" + (ControlField.REFUND);

            String dataBlock = PASSWORD;
            dataBlock += "" + (BMP.AMOUNT) + Converter.GetBCDAmount(amount);
            dataBlock = SetCurrencyDataBlock(currencyName, dataBlock);
            if (!String.IsNullOrEmpty(reference))
            {
                String hexReference = Converter.StringToCP437HexString(reference);
                String informationContainer = String.Format("{0:X2}", (int)TAG.REFERENCE) + CalcLength(hexReference) + hexReference;
                dataBlock += "" + (BMP.TLV_CONTAINER) + CalcLength(informationContainer) + informationContainer;
            }

            String length = CalcLength(dataBlock);

            return controlField + length + dataBlock;
        }

        #endregion Refund

        #region Pre-Authorisation

        /// <summary>
        /// Unlike refund, no password precedes the amount.
        /// </summary>
        internal static String GetPreAuthorisationAPDU(double amount)
        {
            String controlField = "" + (ControlField.PRE_AUTHORISATION);
            String dataBlock = "" + (BMP.AMOUNT) + Converter.GetBCDAmount(amount);
            dataBlock = SetCurrencyDataBlock(currencyName, dataBlock);
            String length = CalcLength(dataBlock);

            return controlField + length + dataBlock;
        }

        #endregion Pre-Authorisation

        #region Book Total

        /// <summary>
        /// The receipt number is sent as 0000. When a trace number is given, the TRACE field is
        /// sent as zeros and the real value travels in the TLV container.
        /// </summary>
        internal static String GetBookTotalAPDU(double amount, string traceNumber)
        {
            String controlField = "" + (ControlField.BOOK_TOTAL);
            String dataBlock = "" + (BMP.RECEIPT_NO) + "0000";
            dataBlock += "" + (BMP.AMOUNT) + Converter.GetBCDAmount(amount);
            dataBlock = SetCurrencyDataBlock(currencyName, dataBlock);
            if (!String.IsNullOrEmpty(traceNumber))
            {
                dataBlock += "" + (BMP.TRACE) + "000000";
                // traceNumber is inserted unchanged, so it must already be an even-length string
                // of hex digits; 000123 gives length 03.
                String informationContainer = String.Format("{0:X2}", (int)TAG.TRACE_NUMBER_LONG) + CalcLength(traceNumber) + traceNumber;
                dataBlock += "" + (BMP.TLV_CONTAINER) + CalcLength(informationContainer) + informationContainer;
            }
            String length = CalcLength(dataBlock);

            return controlField + length + dataBlock;
        }

        #endregion Book Total

        #region  Pre-Authorisation Reversal

        /// <summary>
        /// Builds the same block as GetBookTotalAPDU under a different control field.
        /// </summary>
        internal static String GetPreAuthorisationReversalAPDU(double amount, string traceNumber)
        {
            String controlField = "" + (ControlField.PRE_AUTHORISATION_REVERSAL);
            String dataBlock = "" + (BMP.RECEIPT_NO) + "0000";
            dataBlock += "" + (BMP.AMOUNT) + Converter.GetBCDAmount(amount);
            dataBlock = SetCurrencyDataBlock(currencyName, dataBlock);
            if (!String.IsNullOrEmpty(traceNumber))
            {
                dataBlock += "" + (BMP.TRACE) + "000000";
                String informationContainer = String.Format("{0:X2}", (int)TAG.TRACE_NUMBER_LONG) + CalcLength(traceNumber) + traceNumber;
                dataBlock += "" + (BMP.TLV_CONTAINER) + CalcLength(informationContainer) + informationContainer;
            }
            String length = CalcLength(dataBlock);

            return controlField + length + dataBlock;
        }

        #endregion  Pre-Authorisation Reversal

        #region Status Enquiry

        internal static String GetStatusEnquiryAPDU()
        {
            String controlField = "" + (ControlField.STATUS_ENQUIRY);
            String length = CalcLength("");
            return controlField + length;
        }

        #endregion Status Enquiry

        #region Diagnosis

        internal static String GetDiagnosisAPDU()
        {
            String controlField = "" + (ControlField.DIAGNOSIS);
            String length = CalcLength("");
            return controlField + length;
        }

        #endregion Diagnosis

        #region End of day

        /// <summary>
        /// The block is only the password, so the length is 03.
        /// </summary>
        internal static String GetEndOfDayAPDU()
        {
            String controlField = "" + (ControlField.END_OF_DAY);
            String dataBlock = PASSWORD;
            String length = CalcLength(dataBlock);
            return controlField + length + dataBlock;
        }

        #endregion End of day

        #region Turnover_Totals

        internal static String GetTurnoverTotalsAPDU()
        {
            String controlField = "" + (ControlField.TURNOVER_TOTALS);
            String dataBlock = PASSWORD;
            String length = CalcLength(dataBlock);
            return controlField + length + dataBlock;
        }

        #endregion Turnover_Totals

        #region Repeat Receipt

        internal static String GetRepeatReceiptAPDU()
        {
            String controlField = "" + (ControlField.REPEAT_RECEIPT);
            String dataBlock = PASSWORD;
            String length = CalcLength(dataBlock);
            return controlField + length + dataBlock;
        }

        #endregion Repeat Receipt

        #region Abort

        internal static String GetAbortAPDU()
        {
            String controlField = "" + (ControlField.ABORT);
            String dataBlock = "";
            String length = CalcLength(dataBlock);
            return controlField + length + dataBlock;
        }

        /// <summary>
        /// Returns a fixed string instead of building the command from ControlField.ABORT.
        /// </summary>
        internal static string GetAbortAPDUWhileConnectionChange()
        {
            return "849C00";
        }

        #endregion Abort

        #region Loyalty Load

        /// <summary>
        /// Sent under the REFUND control field with the password, amount and currency. The bonus
        /// transaction type is nested in a BONUS_POINTS_CONTAINER inside the TLV container.
        /// </summary>
        internal static String GetLoyaltyLoadAPDU(double value, BonusPointsTransactionType bonusPointsTransactionType)
        {
            String informationContainer = "";

            String controlField = "" + (ControlField.REFUND);

            String dataBlock = PASSWORD;
            dataBlock += "" + (BMP.AMOUNT) + Converter.GetBCDAmount(value);
            dataBlock = SetCurrencyDataBlock(currencyName, dataBlock);
            String informationData = String.Format("{0:X2}", (int)TAG.BONUS_POINTS_TRANSACTION_TYPE) + CalcLength(((int)bonusPointsTransactionType).ToString()) + String.Format("{0:X2}", (int)bonusPointsTransactionType);

            informationContainer += String.Format("{0:X2}", (int)TAG.BONUS_POINTS_CONTAINER) + CalcLength(informationData) + informationData;

            if (!String.IsNullOrEmpty(informationContainer))
            {
                dataBlock += "" + (BMP.TLV_CONTAINER) + CalcLength(informationContainer) + informationContainer;
            }
            String length = CalcLength(dataBlock);

            return controlField + length + dataBlock;
        }

        #endregion Loyalty Load

        #region Loyalty Spend

        /// <summary>
        /// Sent under the AUTHORIZATION control field. Amount and currency are added only for an
        /// amount above zero, and the transaction type is always RedeemBonusPoints.
        /// </summary>
        internal static String GetLoyaltySpendAPDU(double amount, int points)
        {
            String informationContainer = "";

            String controlField = "" + (ControlField.AUTHORIZATION);

            String dataBlock = "";
            if (amount > 0)
            {
                dataBlock += "" + (BMP.AMOUNT) + Converter.GetBCDAmount(amount);
                dataBlock = SetCurrencyDataBlock(currencyName, dataBlock);
            }
            String informationData = String.Format("{0:X2}", (int)TAG.BONUS_POINTS_TRANSACTION_TYPE) + CalcLength(((int)BonusPointsTransactionType.RedeemBonusPoints).ToString()) + String.Format("{0:X2}", (int)BonusPointsTransactionType.RedeemBonusPoints);
            if (points > 0)
            {
                // Points go as 16 decimal digits, so the length is 08; for example, 250 becomes
                // 0000000000000250.
                informationData += String.Format("{0:X2}", (int)TAG.NUMBER_OF_BONUS_POINTS) + CalcLength(String.Format("{0:0000000000000000}", points)) + String.Format("{0:0000000000000000}", points);
            }
            informationContainer += String.Format("{0:X2}", (int)TAG.BONUS_POINTS_CONTAINER) + CalcLength(informationData) + informationData;

            if (!String.IsNullOrEmpty(informationContainer))
            {
                dataBlock += "" + (BMP.TLV_CONTAINER) + CalcLength(informationContainer) + informationContainer;
            }
            String length = CalcLength(dataBlock);

            return controlField + length + dataBlock;
        }

        #endregion Loyalty Spend

        #region Loyalty Balance

        /// <summary>
        /// Sends no amount or currency. When points is true, a points tag of sixteen zeros with
        /// length 08 is added to the container.
        /// </summary>
        internal static String GetLoyaltyBalanceAPDU(BonusPointsTransactionType bonusPointsTransactionType, bool points)
        {
            String informationContainer = "";

            String controlField = "" + (ControlField.ACCOUNT_BALANCE_REQUEST);

            String dataBlock = "";
            String informationData = String.Format("{0:X2}", (int)TAG.BONUS_POINTS_TRANSACTION_TYPE) + CalcLength(((int)bonusPointsTransactionType).ToString()) + String.Format("{0:X2}", (int)bonusPointsTransactionType);
            if (points)
            {
                informationData += String.Format("{0:X2}", (int)TAG.NUMBER_OF_BONUS_POINTS) + CalcLength(String.Format("{0:0000000000000000}", 0)) + String.Format("{0:0000000000000000}", 0);
            }
            informationContainer += String.Format("{0:X2}", (int)TAG.BONUS_POINTS_CONTAINER) + CalcLength(informationData) + informationData;

            if (!String.IsNullOrEmpty(informationContainer))
            {
                dataBlock += "" + (BMP.TLV_CONTAINER) + CalcLength(informationContainer) + informationContainer;
            }
            String length = CalcLength(dataBlock);

            return controlField + length + dataBlock;
        }

        #endregion Loyalty Balance

        #region Helper

        /// <summary>
        /// Returns the byte count of a hex string, which is half its character count, as two hex
        /// digits, so six characters give 03. X2 is only a minimum width, so more than 255 bytes
        /// gives three digits.
        /// </summary>
        private static String CalcLength(String dataBlock)
        {
            return String.Format("{0:X2}", dataBlock.Length / 2);
        }

        /// <summary>
        /// Builds code-to-name pairs, for example 0978 to EUR. If two names share a code, the later
        /// one wins.
        /// </summary>
        private static Dictionary<String, String> ReverseDictionary(Dictionary<String, String> source)
        {
            Dictionary<String, String> destination = new Dictionary<String, String>();

            foreach (KeyValuePair<string, string> pair in source)
            {
                destination[pair.Value] = pair.Key;
            }

            return destination;
        }

        /// <summary>
        /// Prepends a zero only when the value lacks a leading one, and removes spaces only in that
        /// case: 978 becomes 0978, and 0978 stays unchanged.
        /// </summary>
        private static string CheckRightFormatISOCurrency(string currency)
        {
            if(!currency.StartsWith("0"))
            {
                currency = currency.Insert(0, "0").Replace(" ", "");
            }
            return currency;
        }

        /// <summary>
        /// Appends the CC field, then stores the currency through SetCurrencyName. A null or empty
        /// currency leaves both the block and the stored currency unchanged, and an unknown name
        /// throws KeyNotFoundException.
        /// </summary>
        private static String SetCurrencyDataBlock(String currency, String dataBlock)
        {
            if (!String.IsNullOrEmpty(currency))
            {
                if (ZVTClient.IsNumeric(currency))
                {
                    dataBlock += "" + (BMP.CC) + CheckRightFormatISOCurrency(currency);
                }
                else
                {
                    dataBlock += "" + (BMP.CC) + currencyLookupDictionary[currency.ToUpper()];
                }
                SetCurrencyName(currency);
            }
            return dataBlock;
        }

        #endregion Helper
    }
}

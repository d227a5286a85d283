/*
 * Supplies the receipt and display texts in German, English or Italian, choosing each text from
 * the current Language value at the moment it is read. Language accepts any casing of DE, EN or IT
 * and stores only those three codes; anything else falls back to EN with a log entry. GetType and
 * GetHeader map transaction types and receipt headers to the matching private text properties, so
 * a change of Language applies to every text read afterwards. Properties that only test for German
 * give the English text to Italian.
 */
using Solvomex.ECR.Terminal;
using Solvomex.ECR.Terminal.ZVT;
using LoggerAbstraction.Logger;
using Solvomex.ECR.Terminal.Logger;

namespace Solvomex.ECR.Terminal.Resources
{
    /// <summary>
    /// Because the class is static, the chosen language applies to every caller in the process.
    /// </summary>
    internal static class I18n
    {
        /// <summary>
        /// Chooses the logger for the unsupported-language message. LogManager caches loggers under
        /// the last two characters of this id.
        /// </summary>
        public static string AppenderId { get; set; }
        /// <summary>
        /// Holds "DE", "EN" or "IT". The setter below is the only code that writes the backing
        /// field.
        /// </summary>
        public static string Language
        {
            get
            {
                return language;
            }
            set
            {
                // A null or empty value is ignored, so the language stays as it was, which is "EN"
                // until it is first set.
                if (!string.IsNullOrEmpty(value))
                {
                    // Upper-casing with the current culture makes the match case-insensitive, so
                    // "de" selects German.
                    switch (value.ToUpper())
                    {
                        case "DE":
                            language = "DE";
                            break;
                        case "EN":
                            language = "EN";
                            break;
                        case "IT":
                            language = "IT";
                            break;
                        // Any other code, such as "FR", is logged through the current AppenderId's
                        // logger and replaced by English.
                        default:
                            _log.Info("Language " + value + " is not supported, using EN as default!");
                            language = "EN";
                            break;
                    }
                }
            }
        }
        /// <summary>
        /// The logger is looked up on each use, so the AppenderId set last takes effect.
        /// </summary>
        private static ILogger _log { get { return LogManager.GetLogger(AppenderId); } }
        /// <summary>
        /// Starts as English, so texts read before Language is set come out in English.
        /// </summary>
        private static string language = "EN";
        #region terminal specific keywords

        /// <summary>
        /// Each text property switches on the stored code. The default branch serves "EN", since no
        /// other code can be stored apart from the ones listed.
        /// </summary>
        public static string Amount
        {
            get
            {
                switch (language)
                {
                    case "DE":
                        return "BETRAG";
                    case "IT":
                        return "IMPORTO";
                    default:
                        return "AMOUNT";
                }
            }
        }

        /// <summary>
        /// German and English share the same text here.
        /// </summary>
        public static string Tip
        {
            get
            {
                switch (language)
                {
                    case "DE":
                        return "TIP";
                    case "IT":
                        return "Mancia";
                    default:
                        return "TIP";
                }
            }
        }

        public static string AuthorizationCode
        {
            get
            {
                switch (language)
                {
                    case "DE":
                        return "Genehmigungs#";
                    case "IT":
                        return "Cod. Autorizz.";
                    default:
                        return "Auth. code";
                }
            }
        }

        /// <summary>
        /// Maps each listed transaction type to its localized label, read fresh on every call. Any
        /// type not listed, including a value cast from another number, returns "-".
        /// </summary>
        public static string GetType(TransactionType type)
        {
            switch (type)
            {
                case TransactionType.PURCHASE:
                    return Purchase;
                case TransactionType.CANCEL:
                    return Cancel;
                case TransactionType.REFUND:
                    return Refund;
                case TransactionType.PREAUTH:
                    return Preauth;
                case TransactionType.CAPTURE:
                    return Capture;
                case TransactionType.PREAUTH_CANCEL:
                    return PreauthCancel;
                case TransactionType.DIAGNOSIS:
                    return Diagnosis;
                case TransactionType.BATCH_TOTALS:
                    return BatchTotals;
                case TransactionType.CLOSE_BATCH:
                    return CloseBatch;
                case TransactionType.RECEIPT_COPY:
                    return ReceiptCopy;
                case TransactionType.CLOSE_COMMUNICATION:
                    return CloseCommunication;
                case TransactionType.OPEN_COMMUNICATION:
                    return OpenCommunication;
                case TransactionType.LOGON:
                    return Logon;
                case TransactionType.LOGOFF:
                    return Logoff;
                case TransactionType.MOTO:
                    return Moto;
                case TransactionType.STATUS:
                    return Status;
                case TransactionType.GRATUITY:
                    return Gratuity;
                default:
                    return "-";
            }
        }

        /// <summary>
        /// Like the other private labels, this is read in this class only through GetType.
        /// </summary>
        private static string Cancel
        {
            get
            {
                switch (language)
                {
                    case "DE":
                        return "STORNO letzte TX";
                    case "IT":
                        return "Storno Transazione";
                    default:
                        return "CANCEL last TX";
                }
            }
        }

        /// <summary>
        /// SALES gives the merchant header; CUSTOMER and any other value give the customer header.
        /// </summary>
        public static string GetHeader(ReceiptHeader Header)
        {
            switch (Header)
            {
                case ReceiptHeader.SALES:
                    return HeaderSales;
                case ReceiptHeader.CUSTOMER:
                    return HeaderCustomer;
                default:
                    return HeaderCustomer;
            }
        }

        /// <summary>
        /// Reached only through GetHeader, which also uses it as the fallback for unlisted headers.
        /// </summary>
        private static string HeaderCustomer
        {
            get
            {
                switch (language)
                {
                    case "DE":
                        return "KUNDENBELEG";
                    case "IT":
                        return "COPIA CLIENTE";
                    default:
                        return "CUSTOMER";
                }
            }
        }

        private static string HeaderSales
        {
            get
            {
                switch (language)
                {
                    case "DE":
                        return "HÄNDLERBELEG";
                    case "IT":
                        return "COPIA VENDITORE";
                    default:
                        return "SALES";
                }
            }
        }

        /// <summary>
        /// Reached through GetType for PURCHASE. The English text differs from the enum name.
        /// </summary>
        private static string Purchase
        {
            get
            {
                switch (language)
                {
                    case "DE":
                        return "KAUF";
                    case "IT":
                        return "Acquisto";
                    default:
                        return "NORMAL PURCHASE";
                }
            }
        }

        /// <summary>
        /// German and Italian get an empty string, not null, so callers can concatenate it without
        /// a check.
        /// </summary>
        public static string Receipt
        {
            get
            {
                switch (language)
                {
                    case "DE":
                        return "";
                    case "IT":
                        return "";
                    default:
                        return "RECEIPT FOR";
                }
            }
        }

        public static string ReceiptNo
        {
            get
            {
                switch (language)
                {
                    case "DE":
                        return "Beleg#";
                    case "IT":
                        return "N. scontrino";
                    default:
                        return "Receipt#";
                }
            }
        }

        /// <summary>
        /// Every language gets "Ref", Italian through the default branch.
        /// </summary>
        public static string Reference
        {
            get
            {
                switch (language)
                {
                    case "DE":
                        return "Ref";
                    default:
                        return "Ref";
                }
            }
        }

        public static string Signature
        {
            get
            {
                switch (language)
                {
                    case "DE":
                        return "UNTERSCHRIFT KARTENINHABER";
                    case "IT":
                        return "Firma";
                    default:
                        return "(SIGNATURE)";
                }
            }
        }

        /// <summary>
        /// Only German has its own text; Italian gets English, as in every ternary-based property
        /// below.
        /// </summary>
        private static string OpenCommunication
        {
            get
            {
                return language == "DE" ? "Öffne Komminukation" : "Open Communication";
            }
        }

        /// <summary>
        /// Logon, Logoff, MO/TO, Contactless and Status give the same text in every language.
        /// </summary>
        private static string Logon
        {
            get
            {
                switch (language)
                {
                    case "DE":
                        return "Logon";
                    default:
                        return "Logon";
                }
            }
        }

        private static string Logoff
        {
            get
            {
                switch (language)
                {
                    case "DE":
                        return "Logoff";
                    default:
                        return "Logoff";
                }
            }
        }

        private static string Moto
        {
            get
            {
                switch (language)
                {
                    case "DE":
                        return "MO/TO";
                    default:
                        return "MO/TO";
                }
            }
        }

        public static string Contactless
        {
            get
            {
                switch (language)
                {
                    case "DE":
                        return "Contactless";
                    default:
                        return "Contactless";
                }
            }
        }

        private static string CloseCommunication
        {
            get
            {
                return language == "DE" ? "Schließe Kommunikation" : "Close Communication";
            }
        }

        /// <summary>
        /// Reached through GetType for RECEIPT_COPY, with texts in all three languages.
        /// </summary>
        private static string ReceiptCopy
        {
            get
            {
                switch (language)
                {
                    case "DE":
                        return "BELEGKOPIE";
                    case "IT":
                        return "COPIA SCONTRINO";
                    default:
                        return "RECEIPT COPY";
                }
            }
        }

        /// <summary>
        /// Label for CLOSE_BATCH through GetType. The empty-batch message below is public and read
        /// directly.
        /// </summary>
        private static string CloseBatch
        {
            get
            {
                return language == "DE" ? "ABSCHLUSS" : "CLOSE BATCH";
            }
        }

        public static string EmptyCloseBatchMsg
        {
            get
            {
                return language == "DE" ? "Abschluss - keine TX" : "Close Batch - no TX";
            }
        }

        /// <summary>
        /// The batch-total labels from here on are public and read directly, unlike the private
        /// labels behind GetType. Italian gets the English text for each of them.
        /// </summary>
        public static string CreditCount
        {
            get
            {
                return language == "DE" ? "Anzahl Bezahlt" : "Credit Count";
            }
        }

        public static string DebitCount
        {
            get
            {
                return language == "DE" ? "Anzahl Gutschrift" : "Debit Count";
            }
        }

        public static string BatchTotalsAmount
        {
            get
            {
                return language == "DE" ? "Summe" : "Amount";
            }
        }

        public static string TerminalTotals
        {
            get
            {
                return language == "DE" ? "TERMINAL SUMME" : "TERMINAL TOTALS";
            }
        }

        public static string Sum
        {
            get
            {
                return language == "DE" ? "SUMME" : "SUM";
            }
        }

        private static string BatchTotals
        {
            get
            {
                return language == "DE" ? "ZWISCHENBERICHT" : "BATCH TOTALS";
            }
        }

        /// <summary>
        /// Reached through GetType for DIAGNOSIS. Unlike the batch labels, Italian has its own text
        /// here.
        /// </summary>
        private static string Diagnosis
        {
            get
            {
                switch (language)
                {
                    case "DE":
                        return "VERBINDUNGSTEST";
                    case "IT":
                        return "Prova coll.";
                    default:
                        return "HANDSHAKE";
                }
            }
        }

        /// <summary>
        /// The pre-authorization group (cancellation, capture, pre-authorization) has texts in all
        /// three languages and is reached only through GetType.
        /// </summary>
        private static string PreauthCancel
        {
            get
            {
                switch (language)
                {
                    case "DE":
                        return "VORAUT. STORNO";
                    case "IT":
                        return "Cancell. autorizz.";
                    default:
                        return "PREAUTH STORNO";
                }
            }
        }

        private static string Capture
        {
            get
            {
                switch (language)
                {
                    case "DE":
                        return "VORAUT. ABSCHLUSS";
                    case "IT":
                        return "Chius. autorizz.";
                    default:
                        return "CAPTURE";
                }
            }
        }

        private static string Preauth
        {
            get
            {
                switch (language)
                {
                    case "DE":
                        return "VORAUTORISIERUNG";
                    case "IT":
                        return "Autorizzazione";
                    default:
                        return "PRE-AUTHORIZATION";
                }
            }
        }

        private static string Refund
        {
            get
            {
                switch (language)
                {
                    case "DE":
                        return "GUTSCHRIFT";
                    case "IT":
                        return "Bonifico";
                    default:
                        return "MERCHAND. RETURN";
                }
            }
        }

        /// <summary>
        /// In German, GRATUITY gets the same text as the Tip property, while English uses a
        /// separate word.
        /// </summary>
        private static string Gratuity
        {
            get
            {
                switch (language)
                {
                    case "DE":
                        return "TIP";
                    case "IT":
                        return "Mancia";
                    default:
                        return "GRATUITY";
                }
            }
        }

        private static string Status
        {
            get
            {
                switch (language)
                {
                    case "DE":
                        return "STATUS";
                    default:
                        return "STATUS";
                }
            }
        }

        /// <summary>
        /// Public status texts for a failed or an approved transaction, with Italian variants.
        /// </summary>
        public static string TXError
        {
            get
            {
                switch (language)
                {
                    case "DE":
                        return "TX FEHLGESCHLAGEN!";
                    case "IT":
                        return "Transazione fallita!";
                    default:
                        return "UNSUCCESSFUL TX!";
                }
            }
        }

        public static string TxOk
        {
            get
            {
                switch (language)
                {
                    case "DE":
                        return "TX genehmigt!";
                    case "IT":
                        return "Transazione riuscita!";
                    default:
                        return "Transaction successful!";
                }
            }
        }

        #endregion terminal specific keywords
    }
}

/*
 * Builds fixed-width request telegrams for a payment terminal and turns the terminal's replies
 * into Response objects. TecsMessageType and TecsTxOriginIdentifier are closed sets of static
 * instances, and their values are copied into the telegram. A caller fills a TecsECR through its
 * setters, including a message type and a three-character currency, and then calls Generate to get
 * the request string. Generate also overwrites the origin identifier, and when a tip is set it
 * overwrites ecrData too. getResponse parses a reply with TecsResponse and fills in amount, tip,
 * currency, terminal, reference, client id and language from the values held in this object.
 */
using System;

namespace Solvomex.ECR.Terminal.Tecs
{
    /// <summary>
    /// Fixed set of message codes. The constructor is private, so only the static instances below
    /// exist. Equals is not overridden, so the comparisons in Generate match by instance identity
    /// and not by code text.
    /// </summary>
    class TecsMessageType
    {
        public string Value
        {
            get { return mValue; }
            protected set { mValue = value; }
        }

        private string mValue;

        private TecsMessageType(string value)
        {
            this.Value = value;
        }

        public static readonly TecsMessageType PURCHASE = new TecsMessageType("0001");
        public static readonly TecsMessageType PURCHASE_WITH_AUTHORIZATION = new TecsMessageType("0005");
        public static readonly TecsMessageType PURCHASE_WITH_TIP = new TecsMessageType("0907");
        public static readonly TecsMessageType GRATUITY = new TecsMessageType("0009");
        public static readonly TecsMessageType CREDIT_NOTE = new TecsMessageType("0011");

        /// <summary>
        /// CANCELLATION and CAPTURE write the same four characters into the telegram. Generate
        /// tells them apart only by instance identity, and it tests CAPTURE first.
        /// </summary>
        public static readonly TecsMessageType CANCELLATION = new TecsMessageType("0013");
        public static readonly TecsMessageType CAPTURE = new TecsMessageType("0013");

        public static readonly TecsMessageType PRE_PAID = new TecsMessageType("0015");
        public static readonly TecsMessageType VOUCHER = new TecsMessageType("0027");

        public static readonly TecsMessageType CARD_TO_CARD = new TecsMessageType("0029");

        public static readonly TecsMessageType TERMINAL_STATUS = new TecsMessageType("9043");

        public static readonly TecsMessageType ABORT = new TecsMessageType("0017");

        public static readonly TecsMessageType STATUS_MESSAGE = new TecsMessageType("5747");
        public static readonly TecsMessageType TRANSACTION_RESPONSE = new TecsMessageType("0002");

        public static readonly TecsMessageType SYSTEM_MENU = new TecsMessageType("7976");

        public static readonly TecsMessageType CLOSE_BATCH = new TecsMessageType("0034");

        public static readonly TecsMessageType CONNECTION_STATUS = new TecsMessageType("2667");

        public static readonly TecsMessageType DIAGNOSIS = new TecsMessageType("2668");
        public static readonly TecsMessageType KILL_APPLICATION = new TecsMessageType("4544");

        public static readonly TecsMessageType RECONCILIATION = new TecsMessageType("0033");

        public static readonly TecsMessageType GET_TRANSACTION_DETAILS = new TecsMessageType("0040");
    }

    /// <summary>
    /// Origin value that Generate appends as decimal text near the end of the telegram. Value has a
    /// public setter, so changing it on one of these shared static instances changes it for every
    /// request that uses that instance.
    /// </summary>
    sealed class TecsTxOriginIdentifier
    {
        public int Value { get; set; }

        private TecsTxOriginIdentifier(int value)
        {
            this.Value = value;
        }

        public static readonly TecsTxOriginIdentifier FACE2FACE = new TecsTxOriginIdentifier(1);
        public static readonly TecsTxOriginIdentifier MOTO = new TecsTxOriginIdentifier(2);
        public static readonly TecsTxOriginIdentifier CAPTURE = new TecsTxOriginIdentifier(4);
        public static readonly TecsTxOriginIdentifier PRE_AUTHORIZATION = new TecsTxOriginIdentifier(5);
        public static readonly TecsTxOriginIdentifier BALANCE = new TecsTxOriginIdentifier(7);
        public static readonly TecsTxOriginIdentifier AVT = new TecsTxOriginIdentifier(8);
    }

    class TecsECR
    {
        /// <summary>
        /// Must be set through setMsgType before Generate is called, because Generate reads
        /// msgType.Value without a null check.
        /// </summary>
        TecsMessageType msgType;

        public string getSrcid()
        {
            return srcid;
        }

        public void setSrcid(string srcid)
        {
            this.srcid = srcid;
        }

        string transactionId;
        DateTime transactionDate;
        string cardNumber;
        /// <summary>
        /// Starts empty, so getResponse copies an empty Reference rather than null when no receipt
        /// number was set.
        /// </summary>
        string receiptNumber = "";
        /// <summary>
        /// Generate sends (amount + tip) × 100 in the amount field, and getResponse reports the
        /// same sum as the response amount.
        /// </summary>
        double amount;
        double tip;
        string currency;
        long terminal;
        string paymentReason;
        string transactionPlace;
        string authorizationNumber;
        string ecrData;
        string originalTransactionId = "";
        TecsTxOriginIdentifier txoriginidentifier;
        private string mPassword;
        private string srcid;

        private string language;

        /// <summary>
        /// Defaults the transaction id to three zeros followed by the 17-digit creation timestamp
        /// (20 characters in all). That value fits in a long, which Generate requires when it
        /// parses and re-pads the id. The origin defaults to FACE2FACE, srcid to "01" and language
        /// to "EN".
        /// </summary>
        public TecsECR()
        {
            transactionDate = DateTime.Now;
            transactionId = string.Format("000{0:yyyyMMddHHmmssfff}", transactionDate); // 23
            paymentReason = "";
            transactionPlace = "";
            authorizationNumber = "";
            txoriginidentifier = TecsTxOriginIdentifier.FACE2FACE;

            this.srcid = "01";
            this.language = "EN";
        }

        /// <summary>
        /// A parsed amount of zero is replaced by amount + tip, summed in decimal so that 10.10 +
        /// 0.20 gives exactly 10.30 before it converts back to double. A zero parsed tip is
        /// replaced by the stored tip. Currency, terminal, reference, client id and language are
        /// overwritten unconditionally. appenderId selects the logger used by the parser.
        /// </summary>
        public Response getResponse(string message, string appenderId = "")
        {
            TecsResponse response = new TecsResponse(message, appenderId);

            // The amount sent includes the tip.
            if (response.Amount == 0)
                response.Amount = Convert.ToDouble(Convert.ToDecimal(getAmount()) + Convert.ToDecimal(getTip()));

            if (response.TipAmount == 0)
                response.TipAmount = getTip();

            response.Currency = getCurrency();
            response.Terminal = getTerminal() + "";
            // HardwareTerminal comes from a TID tag in the reply, with its leading zeros already
            // stripped. It is compared with the terminal number as plain decimal text. For
            // example, a configured terminal 1234 and a reply TID=00001234 both give "1234", so no
            // mismatch is flagged.
            if (!String.IsNullOrEmpty(response.HardwareTerminal))
            {
                if (!response.HardwareTerminal.Equals(getTerminal() + ""))
                {
                    response.DiagnosisReturnsDifferentTID = true;
                }
            }
            response.Reference = getReceiptNumber();
            response.ClientId = getSrcid();
            response.Language = getLanguage();
            return response;
        }

        /// <summary>
        /// Builds the request telegram field by field in a fixed order and width; any exception is
        /// passed on to the caller, so no partly built telegram is returned.
        /// </summary>
        public string Generate()
        {
            String telegram = "";

            try
            {
                // transactionId must parse as a long; a non-numeric id throws.
                telegram = telegram + string.Format("{0:00000000000000000000}", (long.Parse(transactionId))); // 20
                telegram = telegram + msgType.Value; // 4
                telegram = telegram + string.Format("{0:yyyyMMddHHmmss}", transactionDate); // 14
                // srcid must parse as an integer. It is re-padded to two digits, so "1" and "01"
                // both produce "01".
                telegram = telegram + string.Format("{0:00}", int.Parse(srcid));// srcid has length 2

                // The first matching branch below decides idFlag and the identifier field. A
                // non-empty card number takes priority over every message type. After it come
                // CAPTURE, GRATUITY, CANCELLATION, GET_TRANSACTION_DETAILS, CREDIT_NOTE with an
                // original id, and finally a zero-amount PURCHASE.
                string idFlag = "0";
                
                bool hasTransactionId = false;

                // ID QLF abhängig von msgType und optionalen Feldern
                if (!String.IsNullOrEmpty(cardNumber))
                {
                    // cardnumber vorhanden => Barzahl-Gutschrift => ID QLF = 2
                    idFlag = "2"; // id qlf. idFlag=2 -> cardnumber
                    setTxOriginIdentifier(TecsTxOriginIdentifier.MOTO);
                    // The {0,-40} format pads to 40 characters but never truncates, so longer
                    // content here shifts every later field of the telegram.
                    telegram = telegram + string.Format("{0,-40}", cardNumber); // 40
                    hasTransactionId = true;
                }
                else if (this.msgType.Equals(TecsMessageType.CAPTURE))
                {
                    idFlag = "2";
                    setTxOriginIdentifier(TecsTxOriginIdentifier.CAPTURE);
                    telegram = telegram + string.Format("{0,-40}", "TXID" + originalTransactionId); // 40 // start capture with original transactionID
                    hasTransactionId = true;
                }
                else if (this.msgType.Equals(TecsMessageType.GRATUITY))
                {
                    idFlag = "2";
                    // GRATUITY keeps whatever origin identifier was set before Generate was
                    // called.
                    telegram = telegram + string.Format("{0,-40}", "TXID" + originalTransactionId); // 40 // start capture with original transactionID
                    hasTransactionId = true;
                }
                else if (this.msgType.Equals(TecsMessageType.CANCELLATION))
                {
                    idFlag = "2";
                    setTxOriginIdentifier(TecsTxOriginIdentifier.MOTO);
                    telegram = telegram + string.Format("{0,-40}", "TXID" + originalTransactionId); // 40
                    hasTransactionId = true;
                } else if (this.msgType.Equals(TecsMessageType.GET_TRANSACTION_DETAILS))
                {
                    // No identifier text is written in this branch, so the 40 blanks added below
                    // fill the field.
                    idFlag = "2";
                    setTxOriginIdentifier(TecsTxOriginIdentifier.MOTO);
                } else if (this.msgType.Equals(TecsMessageType.CREDIT_NOTE) && !String.IsNullOrEmpty(originalTransactionId)) {
                    idFlag = "2";
                    setTxOriginIdentifier(TecsTxOriginIdentifier.MOTO);
                    // The content is TXID, the original id left-padded with zeros to 20, an
                    // underscore, the two-digit srcid, an underscore and the eight-digit terminal.
                    // That is 4 + 20 + 1 + 2 + 1 + 8 = 36 characters, padded to 40.
                    telegram = telegram + string.Format("{0,-40}", "TXID" + originalTransactionId.PadLeft(20, '0') + "_" + srcid.PadLeft(2, '0') + "_" + string.Format("{0:00000000}", this.terminal)); // 40
                    hasTransactionId = true;
                }
                else if (this.msgType.Equals(TecsMessageType.PURCHASE) && getAmount() == 0)
                {
                    // A zero-amount PURCHASE switches the origin to AVT and keeps idFlag 0.
                    // Because this branch is tested last, a card number or any earlier branch
                    // takes priority.
                    idFlag = "0";
                    setTxOriginIdentifier(TecsTxOriginIdentifier.AVT);
                }

                // Branches that wrote no identifier add 40 blanks here, so the later field offsets
                // stay fixed.
                telegram = telegram + (hasTransactionId ? "" : "                                        "); // 40
                telegram = telegram + "    "; // 4

                // Tip is added to amount through decimal, so the amount field always includes the
                // tip; the stored amount stays as set, so calling Generate again sends the same sum.
                decimal sum = Convert.ToDecimal(amount) + Convert.ToDecimal(tip);

                // Example: amount 12.34 and tip 1.50 give a sum of 13.84, which is sent as
                // 00000001384. The double product may come out as 1383.999..., and the integer
                // format rounds it to 1384.
                telegram = telegram + string.Format("{0:00000000000}", Convert.ToDouble(sum) * 100); // 11
                // Amount includes tip.
                if (3 != currency.Length) throw new Exception("Invalid length for currency field! Must be 3 chars.");

                telegram = telegram + currency; // 3
                telegram = telegram + string.Format("{0:00000000}", terminal); // 8
                telegram = telegram + string.Format("{0,-20}", receiptNumber);
                telegram = telegram + string.Format("{0,-39}", paymentReason); // 39
                telegram = telegram + string.Format("{0,-13}", transactionPlace); // 13
                telegram = telegram + string.Format("{0,-9}", authorizationNumber); // 9
                
                telegram = telegram + idFlag; // 1
                // A null password is formatted as empty text, which becomes eight blanks.
                telegram = telegram + string.Format("{0,-8}", this.Password); // 8

                // When a tip is set, it replaces any ecrData given to setEcrData with TIP=
                // followed by the tip × 100 rounded. For example, a tip of 1.5 gives TIP=150;. The
                // replaced value stays in ecrData after Generate returns.
                if (getTip() > 0 )
                {
                    setEcrData("TIP=" + (int) Math.Round(100 * getTip()) + ";");
                }
                telegram = telegram + string.Format("{0,-250}", ecrData);

                // language is upper-cased and must not be null.
                telegram = telegram + string.Format("{0,-2}", this.language.ToUpper());
                telegram = telegram + this.currency;
                telegram = telegram + "01";
                telegram = telegram + this.txoriginidentifier.Value;
                telegram = telegram + string.Format("{0,-50}", ""); // extended field, do not use
                // English, Target Currency, 01 = Purchase/PrePaid/ unknown, Txoriginidentifier.
                telegram = string.Format("{0:0000}", telegram.Length + 4) + telegram;
            }
            catch (Exception)
            {
                throw;
            }
            return telegram;
        }

        public void setTransactionId(string transactionId)
        {
            this.transactionId = transactionId;
        }

        public TecsMessageType getMsgType()
        {
            return msgType;
        }

        public TecsTxOriginIdentifier getTxOriginIdentifier()
        {
            return txoriginidentifier;
        }

        public void setTxOriginIdentifier(TecsTxOriginIdentifier txoriginidentifier)
        {
            this.txoriginidentifier = txoriginidentifier;
        }

        public void setMsgType(TecsMessageType msgType)
        {
            this.msgType = msgType;
        }

        public DateTime getTransactionDate()
        {
            return transactionDate;
        }

        public void setTransactionDate(DateTime transactionDate)
        {
            this.transactionDate = transactionDate;
        }

        public String getCardNumber()
        {
            return cardNumber;
        }

        public void setCardNumber(String cardNumber)
        {
            this.cardNumber = cardNumber;
        }

        public double getAmount()
        {
            return amount;
        }

        public void setAmount(double amount)
        {
            this.amount = amount;
        }

        public double getTip()
        {
            return tip;
        }

        public void setTip(double tip)
        {
            this.tip = tip;
        }

        public string getCurrency()
        {
            return currency;
        }

        public void setCurrency(string currency)
        {
            this.currency = currency;
        }

        public long getTerminal()
        {
            return terminal;
        }

        public void setTerminal(long terminal)
        {
            this.terminal = terminal;
        }

        public string getReceiptNumber()
        {
            return this.receiptNumber;
        }

        public void setReceiptNumber(string receiptNumber)
        {
            this.receiptNumber = receiptNumber;
        }

        public String getPaymentReason()
        {
            return paymentReason;
        }

        public void setPaymentReason(String paymentReason)
        {
            this.paymentReason = paymentReason;
        }

        public String getTransactionPlace()
        {
            return transactionPlace;
        }

        public void setTransactionPlace(String transactionPlace)
        {
            this.transactionPlace = transactionPlace;
        }

        public String getAuthorizationNumber()
        {
            return authorizationNumber;
        }

        public void setAuthorizationNumber(String authorizationNumber)
        {
            this.authorizationNumber = authorizationNumber;
        }

        public String getEcrData()
        {
            return ecrData;
        }

        public void setEcrData(String ecrData)
        {
            this.ecrData = ecrData;
        }

        public String getTransactionId()
        {
            return transactionId;
        }

        public string getOriginalTransactionId()
        {
            return this.originalTransactionId;
        }

        public void setLanguage(string language)
        {
            this.language = language;
        }

        public string getLanguage()
        {
            return this.language;
        }

        public void setOriginalTransactionId(string originalTransactionId)
        {
            this.originalTransactionId = originalTransactionId;
        }

        public string Password
        {
            get
            {
                return mPassword;
            }
            set
            {
                this.mPassword = value;
            }
        }
    }
}

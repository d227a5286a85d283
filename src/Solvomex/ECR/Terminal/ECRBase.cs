/*
 * Holds the connection settings, the currency and language of the responses and a logger, all
 * shared by the terminal clients, and passes terminal status texts to subscribers through
 * TerminalCallback. The settings come from appSettings in the parameterless constructor, which the
 * tid/password/language constructor chains to, or straight from the arguments of the full
 * constructor. Every operation is virtual and throws NotSupportedException until a client
 * overrides it. Switching the transport goes through the abstract ChangeTcpIpTransportLayerLayer.
 */
using Solvomex.ECR.Terminal.Logger;
using LoggerAbstraction.Logger;
using System;
using System.Collections.Generic;
using System.Configuration;

namespace Solvomex.ECR.Terminal
{
    /// <summary>
    /// Base of the terminal clients. It holds the connection settings, the language and currency
    /// of the responses and the logger, and passes terminal status texts on to the cash register.
    /// An operation that a client does not override throws NotSupportedException.
    /// </summary>
    public abstract class ECRBase
    {
        /// <summary>
        /// Set only through CheckLoggerInstance, which uses AppenderId, so AppenderId has to be
        /// assigned before that call, as both constructors that set it do.
        /// </summary>
        protected ILogger log;
        protected string host;
        /// <summary>
        /// This is 0 when the setting is missing or is not an integer, because TryParse writes 0
        /// when it fails.
        /// </summary>
        protected int port;
        protected string currency;

        /// <summary>
        /// The configuration constructor falls back to "EN". The full constructor stores its
        /// argument as given, including null or empty.
        /// </summary>
        public string Language { get; protected set; }
        public string AppenderId { get; protected set; }

        /// <summary>
        /// Status texts of the terminal while a command runs.
        /// </summary>
        public event EventHandler<InfoEventArgs> TerminalCallback;

        /// <summary>
        /// Reads host, port, currency and language from the appSettings of the application
        /// configuration; currency and language fall back to "EUR" and "EN".
        /// </summary>
        protected ECRBase()
        {
            // This is set before CheckLoggerInstance, so the logger is fetched with the empty
            // appender id.
            AppenderId = "";
            CheckLoggerInstance();
            host = ConfigurationManager.AppSettings["solvomex.host"];
            // The TryParse result is ignored: a missing key or a value such as "abc" leaves port
            // at 0 without an error.
            int.TryParse(ConfigurationManager.AppSettings["solvomex.port"], out port);
            // ?? covers only a missing key. An empty value stays empty and does not become "EUR";
            // the same holds for the language below.
            currency = ConfigurationManager.AppSettings["solvomex.currency"] ?? "EUR";
            Language = ConfigurationManager.AppSettings["solvomex.language"] ?? "EN";
        }

        /// <summary>
        /// Terminal id and password are not used by the serial clients; a given language replaces
        /// the configured one.
        /// </summary>
        protected ECRBase(string tid, string password, string language)
            : this()
        {
            // A null or empty argument keeps the language read from configuration.
            if (!string.IsNullOrEmpty(language))
            {
                Language = language;
            }
        }

        /// <summary>
        /// This constructor does not chain to this(), so nothing is read from configuration. tid,
        /// password, timeout and useSsl are not stored here, and currency and language get no
        /// fallback.
        /// </summary>
        protected ECRBase(string tid, string password, string host, int port, int timeout, bool useSsl, string language, string currency, string appenderId = "")
        {
            AppenderId = appenderId;
            CheckLoggerInstance();
            this.host = host;
            this.port = port;
            this.currency = currency;
            Language = language;
        }

        /// <summary>
        /// A logger is fetched only when none is set, so calling this again after AppenderId
        /// changes keeps the first logger.
        /// </summary>
        protected void CheckLoggerInstance()
        {
            if (log == null)
            {
                log = LogManager.GetLogger(AppenderId);
            }
        }

        /// <summary>
        /// With no subscriber, the null-conditional invoke does nothing. Handlers run synchronously
        /// on the thread that raised the status.
        /// </summary>
        protected void OnTerminalCallback(object sender, InfoEventArgs e)
        {
            TerminalCallback?.Invoke(sender, e);
        }

        /// <summary>
        /// Switches the client to another TCP/IP transport layer, e.g. with the keys HOST, PORT,
        /// TIMEOUT3 and TIMEOUT4.
        /// </summary>
        public void ChangeTransportLayer(Dictionary<string, string> parameter)
        {
            ChangeTcpIpTransportLayerLayer(parameter);
        }

        /// <summary>
        /// Each client decides which dictionary keys it reads; ChangeTransportLayer only forwards
        /// the dictionary.
        /// </summary>
        protected abstract void ChangeTcpIpTransportLayerLayer(Dictionary<string, string> parameter);

        public virtual Response Logon()
        {
            throw new NotSupportedException();
        }

        public virtual Response Logon(string currency)
        {
            throw new NotSupportedException();
        }

        public virtual Response Logoff()
        {
            throw new NotSupportedException();
        }

        public virtual Response Status()
        {
            throw new NotSupportedException();
        }

        public virtual Response Diagnosis()
        {
            throw new NotSupportedException();
        }

        public virtual Response RepeatReceipt()
        {
            throw new NotSupportedException();
        }

        public virtual Response CloseBatch(int Client)
        {
            throw new NotSupportedException();
        }

        public virtual Response BatchTotals(int Client)
        {
            throw new NotSupportedException();
        }

        public virtual Response Purchase(string txId, string Currency, double Amount, double Tip, string Reference, int Client, bool ForceMotoTransaction)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// None of the five Cancel overloads forwards to another, so a client has to override the
        /// exact overload its callers use, or the call throws.
        /// </summary>
        public virtual Response Cancel(double Amount, string ReceiptNo)
        {
            throw new NotSupportedException();
        }

        public virtual Response Cancel(string Currency, double Amount, string ReceiptNo)
        {
            throw new NotSupportedException();
        }

        public virtual Response Cancel(double Amount, string ReceiptNo, int Client)
        {
            throw new NotSupportedException();
        }

        public virtual Response Cancel(string Currency, double Amount, string ReceiptNo, int Client)
        {
            throw new NotSupportedException();
        }

        public virtual Response Cancel(string Currency, double Amount, string TxId, string OriginalTxId, int Client)
        {
            throw new NotSupportedException();
        }

        public virtual Response Refund(string txId, string Currency, double Amount, string Reference, int Client)
        {
            throw new NotSupportedException();
        }

        public virtual Response Refund(string txId, string originalTxId, string Currency, double Amount, string Reference, int Client)
        {
            throw new NotSupportedException();
        }

        public virtual Response PreAuth(string txId, string Currency, double Amount, string Reference, int Client)
        {
            throw new NotSupportedException();
        }

        public virtual Response Capture(string Currency, double Amount, string txId, string originalTxId, int Client)
        {
            throw new NotSupportedException();
        }

        public virtual Response PreauthCancel(string Currency, double Amount, string txId, string originalTxId, int Client)
        {
            throw new NotSupportedException();
        }

        public virtual Response Abort(string txId)
        {
            throw new NotSupportedException();
        }

        public virtual Response PointsCollect(string TxID, string Currency, double BonusPointsEquivalentAmount, string Reference, int Client)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// PointsSpending and PointsBalance are internal, so only code inside this assembly can
        /// call or override them.
        /// </summary>
        internal virtual Response PointsSpending(string TxID, string Currency, int Points, string Reference, int Client)
        {
            throw new NotSupportedException();
        }

        internal virtual Response PointsBalance(string TxID, string Reference, int Client)
        {
            throw new NotSupportedException();
        }

        public virtual Response VoucherPay(string TxID, string Currency, double Amount, string Reference, int Client)
        {
            throw new NotSupportedException();
        }

        public virtual Response VoucherLoad(string TxID, string Currency, double Amount, string Reference, int Client)
        {
            throw new NotSupportedException();
        }

        public virtual Response VoucherBalance(string TxID, string Reference, int Client)
        {
            throw new NotSupportedException();
        }
    }
}

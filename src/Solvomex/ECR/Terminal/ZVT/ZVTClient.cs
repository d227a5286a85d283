/*
 * Drives a payment terminal over the ZVT command set. Most operations first re-run registration
 * when forceRegistration is set, build an APDU string through the ApplicationLayer helpers, send
 * it through the active transport layer, and then add a transaction type, language and sometimes a
 * forced result code to the parsed ZVTResponse. The transport is serial, TCP/IP or a
 * TransportLayerSkidataTcpIP, chosen by the constructor or swapped later, and after each command
 * the static "transaction ongoing" state of that transport is cleared. Currency is held both in
 * this instance and in ApplicationLayer, and many failed commands reset it to the fallback. Abort
 * sets abortInProgress so that a call blocked in the transport returns an empty response instead
 * of throwing.
 */
using System;
using System.Configuration;
using log4net;
using System.Collections.Generic;
using Solvomex.ECR.Terminal.Helper;

namespace Solvomex.ECR.Terminal.ZVT
{
    public class ZVTClient : ECRBase
    {
        /// <summary>
        /// Returns the upper-cased parameter key "ISSKIDATA". After ChangeTcpIpTransportLayerLayer
        /// runs, the private setter has replaced it with "TRUE", so the property returns that value
        /// from then on.
        /// </summary>
        public string IsSkidataKey
        {
            get { return isSkidataKey; }
            private set { isSkidataKey = value; }
        }

        /// <summary>
        /// Upper-cased key "TIMEOUT3" that ChangeTcpIpTransportLayerLayer looks up in its parameter
        /// dictionary. Its presence selects the branch that reads the port and both timeouts
        /// explicitly.
        /// </summary>
        public string Timeout3Key
        {
            get { return timeout3Key; }
            private set { timeout3Key = value; }
        }
        /// <summary>
        /// Upper-cased key "TIMEOUT4" read from the same dictionary. A missing or non-integer value
        /// falls back to 180000.
        /// </summary>
        public string Timeout4Key
        {
            get { return timeout4Key; }
            private set { timeout4Key = value; }
        }

        /// <summary>
        /// The backing fields are upper-cased once when the instance is created, matching the
        /// upper-cased "HOST" and "PORT" lookups in ChangeTcpIpTransportLayerLayer.
        /// </summary>
        private string isSkidataKey = "IsSkidata".ToUpper();
        private string timeout3Key = "timeout3".ToUpper();
        private string timeout4Key = "timeout4".ToUpper();

        /// <summary>
        /// Message thrown when a currency cannot be resolved, both by the configuration constructor
        /// and by SetApplicationLayerCurrency.
        /// </summary>
        private const string errorMsgContact = "Currency provided is not supported, please contact: support@vendor.example";


        /// <summary>
        /// Response of the most recent terminal command, shared by all operations. Registration
        /// returns it and SetFallbackCurrencyVariables writes its Currency, so it must already hold
        /// a response when that method runs.
        /// </summary>
        private ZVTResponse lastTransaction;
        /// <summary>
        /// Active transport, assigned by every constructor and replaced by
        /// ChangeTcpIpTransportLayerLayer. Several methods test whether it is a
        /// TransportLayerSkidataTcpIP to choose between closing the connection and clearing
        /// TransportLayer.TRANSACTION_ONGOING.
        /// </summary>
        private TransportLayer transportLayer;
        /// <summary>
        /// When true, nearly every command first runs Registration. Logon then also pauses 500 ms
        /// if delayBetweenCommands is 0.
        /// </summary>
        private bool forceRegistration;
        /// <summary>
        /// Passed to the transport layer at construction. A value of 0 combined with
        /// forceRegistration triggers the 500 ms pause in Logon.
        /// </summary>
        private int delayBetweenCommands;
        /// <summary>
        /// Set by Abort while it tears down the connection. The catch blocks of the purchase,
        /// refund, pre-auth and loyalty calls read it to turn an inner IOException into an empty
        /// response. Abort clears it again whether its own send succeeds or fails.
        /// </summary>
        private bool abortInProgress;


        /// <summary>
        /// Configuration constructor: reads every setting from appSettings, then picks a serial
        /// transport when the inherited host contains "COM" in any letter case, and TCP/IP
        /// otherwise.
        /// </summary>
        public ZVTClient()
        {
            CheckLoggerInstance();
            log.Debug("Initializing ZVT Client (from proterty file)");
            // set default values on parameters
            ConfigByte.SetConfigByte("BE");
            int timeout3 = 5000;
            int timeout4 = 180000;
            int baudRate = 9600;
            int stopBits = 2;

            // read parameters from properties
            try
            {
                // A missing key makes bool.Parse or int.Parse throw, and an unsupported currency
                // throws too. The catch below replaces every such failure with the same generic
                // configuration exception, so the original reason is not in the message.
                forceRegistration = bool.Parse(ConfigurationManager.AppSettings["solvomex.zvt.forceRegistration"]);
                ConfigByte.SetConfigByte(ConfigurationManager.AppSettings["solvomex.zvt.configByte"]);
                timeout3 = int.Parse(ConfigurationManager.AppSettings["solvomex.zvt.timeout3"]);
                // timeout4 is read from the com-level timeout key, not from a zvt-prefixed one.
                timeout4 = int.Parse(ConfigurationManager.AppSettings["solvomex.com.timeout"]);
                baudRate = int.Parse(ConfigurationManager.AppSettings["solvomex.zvt.baudRate"]);
                stopBits = int.Parse(ConfigurationManager.AppSettings["solvomex.zvt.stopBits"]);
                delayBetweenCommands = int.Parse(ConfigurationManager.AppSettings["solvomex.zvt.delayBetweenCommands"]);
                // When the inherited currency is valid, CheckCurrencyInput also sets the
                // ApplicationLayer currency as a side effect.
                if (!CheckCurrencyInput(currency))
                {
                    throw new Exception(errorMsgContact);
                }
            }
            catch (Exception)
            {
                log.Fatal("Can't read configuration properties!");
                throw new Exception("Can't read configuration properties!");
            }
            // initialize client
            if (host != null && host.ToUpper().Contains("COM"))
            {
                // A host such as "COM3" or "com3" reaches this point and gets a serial transport
                // with the configured baud rate, stop bits, timeouts and delay.
                if (string.IsNullOrEmpty(AppenderId))
                {
                    transportLayer = new SerialTransportLayer(host, baudRate, stopBits, timeout3, timeout4, delayBetweenCommands, AppenderId);
                }
                else
                {
                    transportLayer = new SerialTransportLayer(host, baudRate, stopBits, timeout3, timeout4, delayBetweenCommands, AppenderId);
                }
                log.Debug("Port: " + host + ", Baud: " + baudRate + " Stopbits: " + stopBits + ", Timeout3: " + timeout3 + ", Timeout4: " + timeout4 + ", Config-Byte: " + ConfigByte.GetConfigByte() + ", Force registration: " + forceRegistration + ", Delay between commands: " + delayBetweenCommands);
            }
            else
            {
                // Any other host, including null, selects TCP/IP with the inherited port and an
                // empty appender id.
                transportLayer = new TcpIPTransportLayer(host, port, timeout3, timeout4, delayBetweenCommands, "");
                log.Debug("IP: " + host + ":" + port + ", Timeout3: " + timeout3 + ", Timeout4: " + timeout4 + ", Config-Byte: " + ConfigByte.GetConfigByte() + ", Force registration: " + forceRegistration + ", Delay between commands: " + delayBetweenCommands);
            }
            // Forced registration runs before the status event is subscribed, so intermediate
            // status from this first registration is not forwarded to OnTerminalCallback. A
            // failure is only logged, and construction continues.
            if (forceRegistration)
            {
                try
                {
                    Registration();
                }
                catch (Exception e)
                {
                    log.Warn("Can't perform force registration! " + e.Message);
                }
            }
            // Add event to receive operation status information
            ZVTResponse.IntermediateStatusInformation += IntermediateStatus;
        }


        /// <summary>
        /// TCP/IP shortcut with the default timeouts 5000 and 180000. The chain runs through the
        /// string config-byte overloads to the main TCP/IP constructor, with delay 0 and an empty
        /// appender id.
        /// </summary>
        public ZVTClient(string host, int port)
            : this(host, port, 5000, 180000)
        {
        }


        /// <summary>
        /// Passes the literal "BE", which binds to the string config-byte overload. That overload
        /// calls the (string, bool) constructor, which C# prefers over the one with an optional
        /// appenderId because no default argument has to be filled in.
        /// </summary>
        public ZVTClient(string host, int port, int timeout3, int timeout4)
            : this(host, port, timeout3, timeout4, "BE")
        {
        }


        /// <summary>
        /// A byte config value is turned into two upper-case hex digits before it reaches the
        /// string overloads. For example, 0xBE becomes "BE" and 10 becomes "0A".
        /// </summary>
        public ZVTClient(string host, int port, int timeout3, int timeout4, byte configByte)
            : this(host, port, timeout3, timeout4, string.Format("{0:X2}", configByte), false)
        {
        }


        /// <summary>
        /// Same hex conversion as above, but keeps the caller's forceRegistration.
        /// </summary>
        public ZVTClient(string host, int port, int timeout3, int timeout4, byte configByte, bool forceRegistration)
            : this(host, port, timeout3, timeout4, string.Format("{0:X2}", configByte), forceRegistration)
        {
        }

        /// <summary>
        /// Byte variant that also forwards delayBetweenCommands and goes straight to the main
        /// TCP/IP constructor with an empty appender id.
        /// </summary>
        public ZVTClient(string host, int port, int timeout3, int timeout4, byte configByte, bool forceRegistration,
            int delayBetweenCommands)
            : this(host, port, timeout3, timeout4, string.Format("{0:X2}", configByte), forceRegistration, delayBetweenCommands, "")
        {
        }

        public ZVTClient(string host, int port, int timeout3, int timeout4, string configByte)
            : this(host, port, timeout3, timeout4, configByte, false)
        {
        }

        /// <summary>
        /// Lets the caller name an appender id while the delay stays 0.
        /// </summary>
        public ZVTClient(string host, int port, int timeout3, int timeout4, string configByte, bool forceRegistration, string appenderId = "")
            : this(host, port, timeout3, timeout4, configByte, forceRegistration, 0, appenderId)
        {
        }

        public ZVTClient(string host, int port, int timeout3, int timeout4, string configByte, bool forceRegistration)
            : this(host, port, timeout3, timeout4, configByte, forceRegistration, 0, "")
        {
        }

        /// <summary>
        /// Main TCP/IP constructor. The base receives the fixed language "EN", the currency "EUR"
        /// and timeout4 as its own timeout; the appender id and config byte are then handed to
        /// ConfigByte.
        /// </summary>
        public ZVTClient(string host, int port, int timeout3, int timeout4, string configByte, bool forceRegistration, int delayBetweenCommands, string appenderId = "")
            : base("", "", host, port, timeout4, false, "EN", "EUR", appenderId)
        {
            ConfigByte.AppenderId = appenderId;
            log.Debug("Initializing ZVT Client (TCP/IP)");
            // initialize client
            ConfigByte.SetConfigByte(configByte);
            this.forceRegistration = forceRegistration;
            this.delayBetweenCommands = delayBetweenCommands;
            // Add event to receive operation status information
            ZVTResponse.IntermediateStatusInformation += IntermediateStatus;
            // Unlike in the serial constructor, the appender id is forwarded to the transport
            // here.
            transportLayer = new TcpIPTransportLayer(host, port, timeout3, timeout4, delayBetweenCommands, appenderId);
            // Pushes the inherited currency into ApplicationLayer, so APDUs built before any
            // Logon(currency) already carry it.
            ApplicationLayer.SetCurrencyName(currency);
            log.Debug("Host: " + host + ":" + port + ", Timeout3: " + timeout3 + ", Timeout4: " + timeout4 + ", Config-Byte: " + ConfigByte.GetConfigByte() + ", Force registration: " + this.forceRegistration + ", Delay between commands: " + delayBetweenCommands);
        }


        /// <summary>
        /// Serial shortcut using 9600 baud and 2 stop bits. Further along the chain come the
        /// default timeouts 5000 and 180000 and the config byte "BE".
        /// </summary>
        public ZVTClient(String comPort)
            : this(comPort, 9600, 2)
        {
        }


        public ZVTClient(string comPort, int baudRate, int stopBits)
            : this(comPort, baudRate, stopBits, 5000, 180000)
        {
        }


        /// <summary>
        /// Passes "BE", which binds to the string config-byte overload at the next step.
        /// </summary>
        public ZVTClient(string comPort, int baudRate, int stopBits, int timeout3, int timeout4)
            : this(comPort, baudRate, stopBits, timeout3, timeout4, "BE")
        {
        }

        public ZVTClient(string comPort, int baudRate, int stopBits, int timeout3, int timeout4, byte configByte)
            : this(comPort, baudRate, stopBits, timeout3, timeout4, string.Format("{0:X2}", configByte))
        {
        }

        public ZVTClient(string comPort, int baudRate, int stopBits, int timeout3, int timeout4, byte configByte, bool forceRegistration)
            : this(comPort, baudRate, stopBits, timeout3, timeout4, string.Format("{0:X2}", configByte), forceRegistration)
        {
        }

        /// <summary>
        /// The string config byte goes through string.Format with "X2". A string is not
        /// IFormattable, so the format is ignored and a value such as "BE" passes through
        /// unchanged.
        /// </summary>
        public ZVTClient(string comPort, int baudRate, int stopBits, int timeout3, int timeout4, string configByte)
            : this(comPort, baudRate, stopBits, timeout3, timeout4, string.Format("{0:X2}", configByte), false)
        {
        }

        /// <summary>
        /// Same pass-through formatting. It ends in the main serial constructor with delay 0.
        /// </summary>
        public ZVTClient(string comPort, int baudRate, int stopBits, int timeout3, int timeout4, string configByte, bool forceRegistration)
            : this(comPort, baudRate, stopBits, timeout3, timeout4, string.Format("{0:X2}", configByte), forceRegistration, 0)
        {
        }

        /// <summary>
        /// Main serial constructor. The base is given the COM port as host and port 0. The serial
        /// transport is then built from the inherited host value with an empty appender id, while
        /// ConfigByte receives the inherited AppenderId.
        /// </summary>
        public ZVTClient(string comPort, int baudRate, int stopBits, int timeout3, int timeout4, string configByte, bool forceRegistration, int delayBetweenCommands)
            : base("", "", comPort, 0, timeout4, false, "EN", "EUR")
        {

            log.Debug("Initializing ZVT Client (RS232)");
            // initialize client
            ConfigByte.AppenderId = AppenderId;
            ConfigByte.SetConfigByte(configByte);
            this.forceRegistration = forceRegistration;
            this.delayBetweenCommands = delayBetweenCommands;
            // Add event to receive operation status information
            ZVTResponse.IntermediateStatusInformation += IntermediateStatus;
            transportLayer = new SerialTransportLayer(host, baudRate, stopBits, timeout3, timeout4, delayBetweenCommands, "");
            log.Debug("Port: " + host + ", Baud: " + baudRate + " Stopbits: " + stopBits + ", Timeout3: " + timeout3 + ", Timeout4: " + timeout4 +
                ", Config-Byte: " + ConfigByte.GetConfigByte() + ", Force registration: " + this.forceRegistration + ", Delay between commands: " + delayBetweenCommands);
        }


        /// <summary>
        /// Handler for the static ZVTResponse.IntermediateStatusInformation event. It wraps the
        /// status information in InfoEventArgs and raises the base callback with the original
        /// sender. Because the event is static, every subscribed client instance is called for each
        /// status raised.
        /// </summary>
        private void IntermediateStatus(object sender, IntermediateStatusInformation intermediateStatusInformation)
        {
            OnTerminalCallback(sender, new InfoEventArgs(intermediateStatusInformation));
        }


        /// <summary>
        /// Stores the config byte, runs Logon, and returns the response that Logon left in
        /// lastTransaction.
        /// </summary>
        private ZVTResponse Registration(int configByte)
        {
            ConfigByte.SetConfigByte(configByte);
            Logon();
            return lastTransaction;
        }

        /// <summary>
        /// Re-applies the config byte currently held by ConfigByte and registers again. The
        /// forceRegistration preamble of each command uses this.
        /// </summary>
        private ZVTResponse Registration()
        {
            return Registration(ConfigByte.GetConfigByte());
        }

        /// <summary>
        /// String variant. It returns Logon's result cast back to ZVTResponse, which is the same
        /// lastTransaction object.
        /// </summary>
        private ZVTResponse Registration(string configByte)
        {
            ConfigByte.SetConfigByte(configByte);
            return (ZVTResponse)Logon();
        }


        /// <summary>
        /// Registration: sends the registration APDU. On a completion message it marks the response
        /// OK with code "00" and the currency name that ApplicationLayer currently holds.
        /// </summary>
        public override Response Logon()
        {
            log.Info("########## Start registration command " + ControlField.REGISTRATION + " ##########");
            // The appender id is set on ApplicationLayer before the APDU is built, so the builder
            // works with this client's id.
            ApplicationLayer.AppenderId = AppenderId;
            string apdu = ApplicationLayer.GetRegistrationAPDU();
            log.Debug("APDU: " + apdu);
            lastTransaction = transportLayer.Execute(apdu, AppenderId);
            lastTransaction.TransactionType = TransactionType.LOGON;
            lastTransaction.Language = Language;
            // Only a completion message counts as a successful registration. Any other reply keeps
            // the code parsed from the terminal.
            if (lastTransaction.IsCompletionMessage)
            {
                lastTransaction.IsOk = true;
                lastTransaction.ResponseCode = "00";
                lastTransaction.ResponseText = "OK";
                lastTransaction.Currency = ApplicationLayer.GetCurrencyName();
            }
            //Terminal doesn't send Currency in registration package.
            if (string.IsNullOrEmpty(lastTransaction.Currency))
            {
                // Also reached when IsCompletionMessage is false, so even a failed registration
                // reports ApplicationLayer's currency name.
                lastTransaction.Currency = ApplicationLayer.GetCurrencyName();
            }

            // With forced registration and no configured delay between commands, the 500 ms pause
            // keeps the following command from going out right after the registration.
            if (forceRegistration && delayBetweenCommands == 0)
            {
                log.Debug("Sleep for 500ms");
                System.Threading.Thread.Sleep(500);
            }

            // Ends the transaction state for this command. It closes a TransportLayerSkidataTcpIP
            // connection and clears that transport's flag, or clears
            // TransportLayer.TRANSACTION_ONGOING for other transports.
            CheckOnTransportLayerSetTxOnGoing();
            
            log.Info("########## End command  ##########");
            return lastTransaction;
        }

        /// <summary>
        /// Registers under a chosen currency. An unsupported code, or any exception during setup,
        /// returns null without contacting the terminal. The currency is stored on the instance
        /// only after a successful registration.
        /// </summary>
        public override Response Logon(string currency)
        {
            try
            {
                if (!CheckCurrencyInput(currency))
                {
                    // CheckCurrencyInput has already logged the unsupported value; this throw only
                    // jumps to the catch below.
                    throw new Exception();
                }
                SetApplicationLayerCurrency(currency);
            }
            catch (Exception e)
            {
                if (!string.IsNullOrEmpty(e.Message))
                {
                    log.Error("Exception: " + e.Message);
                }
                // Callers must handle a null Response here, whereas the other commands return a
                // response object.
                return null;
            }
            Response logon = Logon();
            if (logon.IsOk)
            {
                // A numeric code is padded and mapped to its alphabetic name. For example, "978"
                // becomes "0978" and is then looked up in numericToCurrency; a key missing there
                // throws KeyNotFoundException.
                if (IsNumeric(currency))
                {
                    currency = (ApplicationLayer.numericToCurrency[CheckCurrencyForShort(currency)]);
                }
                if (currency != null)
                {
                    // Stored upper-cased, so the currencyLookupDictionary lookup below uses the
                    // same key form as CheckCurrencyInput.
                    this.currency = currency.ToUpper();
                   
                    // The response currency becomes the currencyLookupDictionary value for that
                    // name. A name absent from the dictionary throws KeyNotFoundException.
                    lastTransaction.Currency = ApplicationLayer.currencyLookupDictionary[this.currency];
                    return logon;
                }
            }
            else
            {
                // set ApplicationLayer namde to standard again
                SetFallbackCurrencyVariables();
            }
            return logon;
        }


        /// <summary>
        /// Sends the log-off APDU and reports success with code "00" for any response the transport
        /// returns. Only an exception from Execute signals failure.
        /// </summary>
        public override Response Logoff()
        {
            log.Info("########## Start logoff command " + ControlField.LOGOFF + " ##########");
            string apdu = ApplicationLayer.GetLogOffAPDU();
            log.Debug("APDU: " + apdu);
            lastTransaction = transportLayer.Execute(apdu, AppenderId);
            lastTransaction.TransactionType = TransactionType.LOGOFF;
            lastTransaction.Language = Language;
            lastTransaction.IsOk = true;
            lastTransaction.ResponseCode = "00";
            lastTransaction.ResponseText = "OK";
            CheckOnTransportLayerSetTxOnGoing();
            log.Info("########## End command  ##########");
            return lastTransaction;
        }


        /// <summary>
        /// Status enquiry: keeps the result code and OK state exactly as parsed from the terminal
        /// response. It has none of the completion-message override that Logon and Diagnosis apply.
        /// </summary>
        public override Response Status()
        {
            // A failed forced registration is only logged, so the enquiry still runs. The
            // registration response in lastTransaction is then overwritten by the enquiry result.
            if (forceRegistration)
            {
                try
                {
                    Registration();
                }
                catch (Exception e)
                {
                    log.Warn("Can't perform force registration! " + e.Message);
                }
            }
            log.Info("########## Start status enquiry " + ControlField.STATUS_ENQUIRY + " ##########");
            string apdu = ApplicationLayer.GetStatusEnquiryAPDU();
            log.Debug("APDU: " + apdu);
            lastTransaction = transportLayer.Execute(apdu, AppenderId);
            lastTransaction.TransactionType = TransactionType.STATUS;
            lastTransaction.Language = Language;
            CheckOnTransportLayerSetTxOnGoing();
            log.Info("########## End command with RC: " + lastTransaction.ResponseCode + "-" +
                lastTransaction.ResponseText + " ##########");
            return lastTransaction;
        }


        /// <summary>
        /// Diagnosis: a completion message becomes an OK result with code "00"; any other response
        /// keeps its parsed code.
        /// </summary>
        public override Response Diagnosis()
        {
            if (forceRegistration)
            {
                try
                {
                    Registration();
                }
                catch (Exception e)
                {
                    log.Warn("Can't perform force registration! " + e.Message);
                }
            }
            log.Info("########## Start diagnosis " + ControlField.DIAGNOSIS + " ##########");
            string apdu = ApplicationLayer.GetDiagnosisAPDU();
            log.Debug("APDU: " + apdu);
            lastTransaction = transportLayer.Execute(apdu, AppenderId);
            lastTransaction.TransactionType = TransactionType.DIAGNOSIS;
            lastTransaction.Language = Language;
            if (lastTransaction.IsCompletionMessage)
            {
                lastTransaction.IsOk = true;
                lastTransaction.ResponseCode = "00";
                lastTransaction.ResponseText = "OK";
            }
            CheckOnTransportLayerSetTxOnGoing();
            log.Info("########## End command with RC: " + lastTransaction.ResponseCode + "-" +
                lastTransaction.ResponseText + " ##########");
            return lastTransaction;
        }


        /// <summary>
        /// Requests a repeat of the receipt. Apart from type and language, the terminal response is
        /// returned unchanged.
        /// </summary>
        public override Response RepeatReceipt()
        {
            if (forceRegistration)
            {
                try
                {
                    Registration();
                }
                catch (Exception e)
                {
                    log.Warn("Can't perform force registration! " + e.Message);
                }
            }
            log.Info("########## Start repeat receipt " + ControlField.REPEAT_RECEIPT + " ##########");
            string apdu = ApplicationLayer.GetRepeatReceiptAPDU();
            log.Debug("APDU: " + apdu);
            lastTransaction = transportLayer.Execute(apdu, AppenderId);
            lastTransaction.TransactionType = TransactionType.RECEIPT_COPY;
            lastTransaction.Language = Language;
            CheckOnTransportLayerSetTxOnGoing();
            log.Info("########## End command with RC: " + lastTransaction.ResponseCode + "-" +
                lastTransaction.ResponseText + " ##########");
            return lastTransaction;
        }


        /// <summary>
        /// End-of-day closing. The Client argument does not influence the APDU.
        /// </summary>
        public override Response CloseBatch(int Client)
        {
            if (forceRegistration)
            {
                try
                {
                    Registration();
                }
                catch (Exception e)
                {
                    log.Warn("Can't perform force registration! " + e.Message);
                }
            }
            log.Info("########## Start end of day " + ControlField.END_OF_DAY + " ##########");
            string apdu = ApplicationLayer.GetEndOfDayAPDU();
            log.Debug("APDU: " + apdu);
            lastTransaction = transportLayer.Execute(apdu, AppenderId);
            lastTransaction.TransactionType = TransactionType.CLOSE_BATCH;
            lastTransaction.Language = Language;
            CheckOnTransportLayerSetTxOnGoing();
            log.Info("########## End command with RC: " + lastTransaction.ResponseCode + "-" +
                lastTransaction.ResponseText + " ##########");
            return lastTransaction;
        }


        /// <summary>
        /// Turnover totals request. Client is likewise not used to build the APDU.
        /// </summary>
        public override Response BatchTotals(int Client)
        {
            if (forceRegistration)
            {
                try
                {
                    Registration();
                }
                catch (Exception e)
                {
                    log.Warn("Can't perform force registration! " + e.Message);
                }
            }
            log.Info("########## Start turnover totals " + ControlField.TURNOVER_TOTALS + " ##########");
            string apdu = ApplicationLayer.GetTurnoverTotalsAPDU();
            log.Debug("APDU: " + apdu);
            lastTransaction = transportLayer.Execute(apdu, AppenderId);
            lastTransaction.TransactionType = TransactionType.BATCH_TOTALS;
            lastTransaction.Language = Language;
            CheckOnTransportLayerSetTxOnGoing();
            log.Info("########## End command with RC: " + lastTransaction.ResponseCode + "-" +
                lastTransaction.ResponseText + " ##########");
            return lastTransaction;
        }

        /// <summary>
        /// An AgeTags value other than NO_AGE_REQ becomes an age through
        /// AgeTagsHelper.ToOctalString: the two characters at index 2 and 3 are parsed as an
        /// integer. A string shorter than four characters therefore throws
        /// ArgumentOutOfRangeException, and non-digits throw FormatException.
        /// </summary>
        public ZVTResponse Purchase(double amount, AgeTags currentAgeCheck)
        {
            if (!currentAgeCheck.Equals(AgeTags.NO_AGE_REQ))
            {
                return Authorization(amount, 0, "", 0, int.Parse(AgeTagsHelper.ToOctalString(currentAgeCheck).Substring(2, 2)));
            }
            // Without an age requirement this is a plain purchase with no tip, no reference and no
            // cashback.
            return Authorization(amount, 0, "", 0);
        }

        public ZVTResponse Purchase(double amount, string reference, AgeTags currentAgeCheck)
        {
            if (!currentAgeCheck.Equals(AgeTags.NO_AGE_REQ))
            {
                return Authorization(amount, 0, reference, 0, int.Parse(AgeTagsHelper.ToOctalString(currentAgeCheck).Substring(2,2)));
            }
            return Authorization(amount, 0, reference, 0);
        }

        /// <summary>
        /// The integer is passed straight through as the age. 0 means no age check, and values
        /// outside 0..99 are rejected by Authorization.
        /// </summary>
        public ZVTResponse Purchase(double amount, int currentAgeCheck)
        {
            return Authorization(amount, 0, "", 0, currentAgeCheck);
        }

        public ZVTResponse Purchase(double amount, int currentAgeCheck, string reference)
        {
            return Authorization(amount, 0, reference, 0, currentAgeCheck);
        }

        /// <summary>
        /// Base-class purchase entry point. txId, client and forceMotoTransaction do not reach
        /// Authorization; tip and currency do, and age and cashback are 0.
        /// </summary>
        public override Response Purchase(string txId, string currency, double amount, double tip, string reference, int client, bool forceMotoTransaction)
        {
            return Authorization(amount, tip, reference, 0, 0,currency);
        }

        /// <summary>
        /// Cashback is converted from decimal to double, so it is compared and encoded with double
        /// precision.
        /// </summary>
        public ZVTResponse Purchase(double amount, decimal cashback)
        {
            return Authorization(amount, 0, "", (double)cashback);
        }

        public ZVTResponse Purchase(double amount, string reference, decimal cashback)
        {
            return Authorization(amount, 0, reference, (double)cashback);
        }

        /// <summary>
        /// Shared purchase path. Validation comes after forced registration and the currency
        /// switch, so rejected input has already registered and changed the ApplicationLayer
        /// currency. The APDU and the TransactionType are chosen with the priority tip, then
        /// cashback, then age, then plain purchase.
        /// </summary>
        private ZVTResponse Authorization(double amount, double tip, string reference, double cashbackAmount, int currentAgeReq = 0,string currency = "")
        {
            ConfigByte.AppenderId = AppenderId;
            if (forceRegistration)
            {
                try
                {
                    Registration();
                }
                catch (Exception e)
                {
                    log.Warn("Can't perform force registration! " + e.Message);
                }
            }

            // An empty currency, as passed by every Purchase overload except the base-class one,
            // resets ApplicationLayer to "EUR" rather than keeping a currency chosen through
            // Logon(currency).
            SetApplicationLayerCurrency(currency);

            log.Info("########## Start purchase/authorization command " + ControlField.AUTHORIZATION + " ##########");
            // Accepted ages are 0 to 99, where 0 means no age check.
            if (currentAgeReq < 0 || currentAgeReq >= 100)
            {
                throw new ECRCommunicationException("Provided age not supported.", new Exception());
            }
            // A zero or negative amount is allowed only together with an age check. For example,
            // amount 0 with age 18 passes, while amount 0 with age 0 throws.
            if (amount <= 0 && currentAgeReq == 0)
            {
                throw new ECRCommunicationException("Amount can not be null with this type of tx.", new Exception());
            }
            // For example, amount 20 with cashback 25 throws, while cashback equal to the amount
            // is accepted.
            if (cashbackAmount > amount)
            {
                throw new ECRCommunicationException("Amount can not be smaller than cashback.", new Exception());
            }
            // An invalid reference throws ArgumentException, unlike the ECRCommunicationException
            // used for amount and age errors.
            if (!StringHelper.CheckReference(reference))
            {
                log.Error("reference: " + reference + " A maximum of 20 alphanumeric characters with the following special characters are allowed for the reference!" +
                    "-_ + *#.()/%&!$%&\\/=?:,;");
                throw new ArgumentException("A maximum of 20 alphanumeric characters with the following special characters are allowed for the reference!" +
                    " -_+*#.()/%&!$%&\\/=?:,;{[]}~<>|");
            }
            // Tip and cashback together are rejected, so at most one of the tip and cashback
            // branches below can apply.
            if (tip > 0 && cashbackAmount > 0)
            {
                log.Error("This action is not allowed! Cashback and tip cannot performed together");
                throw new ECRCommunicationException("This action is not allowed! Cashback and tip cannot performed together", new Exception());
            }
            try
            {
                string apdu;
                ApplicationLayer.AppenderId = AppenderId;
                // For example, tip 2 with age 18 takes this branch and the age is dropped, because
                // currentAgeReq is not passed to this builder.
                if (tip > 0)
                {
                    apdu = ApplicationLayer.GetAuthorizationAPDU(amount, tip, reference, cashbackAmount, 0);
                }
                else if (cashbackAmount > 0)
                {
                    apdu = ApplicationLayer.GetAuthorizationAPDU(amount, reference, cashbackAmount);
                }
                else if (currentAgeReq != 0)
                {
                    apdu = ApplicationLayer.GetAuthorizationAPDU(amount, reference, currentAgeReq);
                }
                else
                {
                    // Here tip is 0 or negative, and there is no cashback or age check.
                    apdu = ApplicationLayer.GetAuthorizationAPDU(amount, tip, reference);
                }
                log.Debug("APDU: " + apdu);
                lastTransaction = transportLayer.Execute(apdu, AppenderId);
                lastTransaction.Reference = reference;
                // TransactionType follows the same priority as the APDU choice, so the recorded
                // type matches the APDU that was sent.
                if (tip > 0)
                {
                    lastTransaction.TransactionType = TransactionType.PURCHASE_WITH_TIP;
                }
                else if (cashbackAmount > 0)
                {
                    lastTransaction.CashbackAmount = cashbackAmount;                   
                    lastTransaction.TransactionType = TransactionType.PURCHASE_WITH_CASHBACK;
                }
                else if (currentAgeReq != 0)
                {
                    lastTransaction.TransactionType = TransactionType.PURCHASE_WITH_AGE_CHECK;
                }
                else
                {
                    lastTransaction.TransactionType = TransactionType.PURCHASE;
                }
                lastTransaction.Language = Language;
                // An approved card payment from a terminal not flagged IsSolvomexTerminal is
                // replaced by an empty response, so the caller does not get an approval from it.
                if (!lastTransaction.IsSolvomexTerminal && lastTransaction.IsOk && lastTransaction.PAN.Length > 0)
                {
                    string message = "This API may be used exclusively with solvomex terminals, it is not allowed to use terminals of other providers!" +
                        " For further information, please contact www.vendor.example or call + 430000000-0";
                    lastTransaction = new ZVTResponse("");
                    log.Error(message);
                }

                // Only a failed purchase with response code "1E" resets the currency to the
                // fallback. Other declines keep the chosen currency.
                if (!lastTransaction.IsOk && lastTransaction.ResponseCode.Equals("1E"))
                {
                    SetFallbackCurrencyVariables();
                }
                // Age-check purchases keep whatever age answer the terminal response set; all
                // other purchases get NONE explicitly.
                if (!lastTransaction.TransactionType.Equals(TransactionType.PURCHASE_WITH_AGE_CHECK))
                {
                    // default answer, if not set
                    lastTransaction.SetAgeTag(AgeVerificationAnswer.NONE);
                    log.Debug("Age-response set to default: NONE");
                }
                // A TransportLayerSkidataTcpIP connection is closed only when the terminal
                // returned a response code. A response without one goes to the else branch, which
                // clears TransportLayer.TRANSACTION_ONGOING instead.
                if (transportLayer is TransportLayerSkidataTcpIP && !string.IsNullOrEmpty(lastTransaction.ResponseCode))
                {
                    TransportLayerSkidataTcpIP.TransactionOngoingDesIP = false;
                    transportLayer.CloseConnection();
                }
                else
                {
                    TransportLayer.TRANSACTION_ONGOING = false;
                }
                
                log.Info("########## End command with RC: " + lastTransaction.ResponseCode + "-" +
                  lastTransaction.ResponseText + " ##########");
            }
            catch (Exception e)
            {

                // Failures from TransportLayerSkidataTcpIP are sorted by message text. A dropped
                // or ended stream stops the connection and yields an empty response. A send
                // failure while no connection is established yields an empty response. Anything
                // else is rethrown.
                if (transportLayer is TransportLayerSkidataTcpIP)
                { 
                    // The condition groups as (inner exception present and containing "Connection
                    // was aborted.") or (the outer message containing either phrase), so an outer
                    // message alone is enough to match.
                    if (e.InnerException != null && (e.InnerException.Message.Contains("Connection was aborted.")) ||
                        (e.Message.Contains("End of stream reached.") || e.Message.Contains("Connection was aborted")))
                    {
                        log.Debug((e.InnerException ?? e).Message);
                        ((TransportLayerSkidataTcpIP)transportLayer).StopConnection();
                        return new ZVTResponse("");
                    }
                    else if(e.Message.Equals("Can't send message to PT") && !transportLayer.connectionEstablished)
                    {
                        log.Debug((e.InnerException ?? e).Message);
                        return new ZVTResponse("");
                    }
                    else
                    {
                        throw e;
                    }
                }
                else
                {
                    // For other transports an exception is swallowed only while Abort is running,
                    // and only when the inner exception's type name is exactly "IOException".
                    // Derived types such as EndOfStreamException have other names and are
                    // rethrown.
                    if (abortInProgress && e.InnerException != null && e.InnerException.GetType().Name.Equals("IOException"))
                    {
                        return new ZVTResponse("");
                    }
                    throw e;
                }
            }        
            // Returns lastTransaction, which may have been replaced by an empty response above.
            return lastTransaction;
        }

        /// <summary>
        /// The shorter reversal overloads fill in the instance currency, client 1 and an empty txId
        /// before reaching the full overload.
        /// </summary>
        public override Response Cancel(double amount, string receiptNo)
        {
            return Cancel(currency, amount, receiptNo);
        }

        public override Response Cancel(string currency, double amount, string receiptNo)
        {
            return Cancel(currency, amount, receiptNo, 1);
        }

        public override Response Cancel(double amount, string receiptNo, int client)
        {
            return Cancel(currency, amount, receiptNo, client);
        }

        public override Response Cancel(string currency, double amount, string receiptNo, int client)
        {
            return Cancel(currency, amount, "", receiptNo, client);
        }

        /// <summary>
        /// Reversal of a receipt. A non-empty currency must be supported, otherwise an empty,
        /// not-OK response is returned without contacting the terminal. An empty currency leaves
        /// the ApplicationLayer currency untouched and builds the APDU with "".
        /// </summary>
        public override Response Cancel(string currency, double amount, string txId, string receiptNo, int client)
        {
            if (forceRegistration)
            {
                try
                {
                    Registration();
                }
                catch (Exception e)
                {
                    log.Warn("Can't perform force registration! " + e.Message);
                }
            }

            log.Info("########## Start cancel/reversal " + ControlField.REVERSAL + " ##########");
            string apdu;
            if (!string.IsNullOrEmpty(currency))
            {
                if (CheckCurrencyInput(currency))
                {
                    SetApplicationLayerCurrency(currency);
                    apdu = ApplicationLayer.GetReversalAPDU(receiptNo, amount, currency);
                }
                else
                {
                    // currency input false
                    return new ZVTResponse("") { IsOk = false };
                }
            }
            else
            {
                apdu = ApplicationLayer.GetReversalAPDU(receiptNo, amount, "");
            }
            log.Debug("APDU: " + apdu);
            lastTransaction = transportLayer.Execute(apdu, AppenderId);
            lastTransaction.TransactionType = TransactionType.CANCEL;
            lastTransaction.Language = Language;

            // set transaction amount if given and not defined during cancel transaction
            if (amount > 0 && lastTransaction.IsOk && lastTransaction.Amount != amount)
            {
                // For example, reversing 12.50 when the terminal reported a different or zero
                // amount sets Amount to 12.50. A requested amount of 0 keeps the terminal's value.
                lastTransaction.Amount = amount;
                log.Debug(string.Format("Transaction amount was adjusted to: {0}", lastTransaction.Amount));
            }
            CheckOnTransportLayerSetTxOnGoing();

            log.Info("########## End command with RC: " + lastTransaction.ResponseCode + "-" +
                lastTransaction.ResponseText + " ##########");
             // A failed reversal resets the currency to the fallback. This runs after
             // lastTransaction is assigned, which SetFallbackCurrencyVariables needs.
             if (!lastTransaction.IsOk)
             {
                // set ApplicationLayer namde to standard again
                SetFallbackCurrencyVariables();
            }
            return lastTransaction;
        }


        /// <summary>
        /// Refund: the reference is validated before any currency change, so an invalid reference
        /// throws while the ApplicationLayer currency is unchanged. Forced registration has already
        /// run by then.
        /// </summary>
        public override Response Refund(string txId, string currency, double amount, string reference, int client)
        {
            if (forceRegistration)
            {
                try
                {
                    Registration();
                }
                catch (Exception e)
                {
                    log.Warn("Can't perform force registration! " + e.Message);
                }
            }
            log.Info("########## Start refund command " + ControlField.REFUND + " ##########");
            if (!StringHelper.CheckReference(reference))
            {
                log.Error("Reference: " + reference + " A maximum of 20 alphanumeric characters with the following special characters are allowed for the reference!" +
                    "-_ + *#.()/%&!$%&\\/=?:,;");
                throw new ArgumentException("A maximum of 20 alphanumeric characters with the following special characters are allowed for the reference!" +
                    " -_+*#.()/%&!$%&\\/=?:,;{[]}~<>|");
            }
            SetApplicationLayerCurrency(currency);
            // txId and client do not reach the APDU. Only the amount, the reference and the
            // currency set just above do.
            string apdu = ApplicationLayer.GetRefundAPDU(amount, reference);
            log.Debug("APDU: " + apdu);
            try
            {
                lastTransaction = transportLayer.Execute(apdu, AppenderId);
                lastTransaction.TransactionType = TransactionType.REFUND;
                lastTransaction.Language = Language;
                CheckOnTransportLayerSetTxOnGoing();
                //if transaction isn't successful, currency variables are changed to standard values
                if (!lastTransaction.IsOk)
                {
                    // set ApplicationLayer namde to standard again
                    SetFallbackCurrencyVariables();
                }
                log.Info("########## End command with RC: " + lastTransaction.ResponseCode + "-" +
                    lastTransaction.ResponseText + " ##########");
            }
            catch (Exception e)
            {
                // During an abort, a blocked refund returns a plain Response rather than a
                // ZVTResponse, unlike the purchase and loyalty paths.
                if (abortInProgress && e.InnerException != null && e.InnerException.GetType().Name.Equals("IOException"))
                {
                    return new Response();
                }
                throw e;
            }
            return lastTransaction;
        }

        /// <summary>
        /// Pre-authorisation: same structure as Refund but without a reference. The APDU carries
        /// only the amount and the currency held in ApplicationLayer.
        /// </summary>
        public override Response PreAuth(string txID, string currency, double amount, string reference, int client)
        {
            if (forceRegistration)
            {
                try
                {
                    Registration();
                }
                catch (Exception e)
                {
                    log.Warn("Can't perform force registration! " + e.Message);
                }
            }
            log.Info("########## Start pre-authorization command " + ControlField.PRE_AUTHORISATION + " ##########");
            SetApplicationLayerCurrency(currency);
            string apdu = ApplicationLayer.GetPreAuthorisationAPDU(amount);
            log.Debug("APDU: " + apdu);
            try
            {
                lastTransaction = transportLayer.Execute(apdu, AppenderId);
                lastTransaction.TransactionType = TransactionType.PREAUTH;
                lastTransaction.Language = Language;
                CheckOnTransportLayerSetTxOnGoing();
                //if transaction isn't successful, currency variables are changed to standard values
                if (!lastTransaction.IsOk)
                {
                    // set ApplicationLayer namde to standard again
                    SetFallbackCurrencyVariables();
                }

                log.Info("########## End command with RC: " + lastTransaction.ResponseCode + "-" +
                    lastTransaction.ResponseText + " ##########");
            }
            catch (Exception e)
            {
                if (abortInProgress && e.InnerException != null &&
                    e.InnerException.GetType().Name.Equals("IOException"))
                {
                    return new Response();
                }
                throw e;
            }
            return lastTransaction;
        }

        /// <summary>
        /// Capture books a previous pre-authorisation identified by originalTxId. There is no
        /// try/catch here, so an IOException caused by Abort reaches the caller.
        /// </summary>
        public override Response Capture(string currency, double amount, string txId, string originalTxId, int client)
        {
            if (forceRegistration)
            {
                try
                {
                    Registration();
                }
                catch (Exception e)
                {
                    log.Warn("Can't perform force registration! " + e.Message);
                }
            }
            log.Info("########## Start capture/book total command " + ControlField.PRE_AUTHORISATION + " ##########");
            SetApplicationLayerCurrency(currency);
            // originalTxId is passed unchanged to the APDU builder; txId and client are not used.
            string apdu = ApplicationLayer.GetBookTotalAPDU(amount, originalTxId);
            log.Debug("APDU: " + apdu);
            lastTransaction = transportLayer.Execute(apdu, AppenderId);
            lastTransaction.TransactionType = TransactionType.CAPTURE;
            lastTransaction.Language = Language;
            CheckOnTransportLayerSetTxOnGoing();
            //if transaction isn't successful, currency variables are changed to standard values
             if (!lastTransaction.IsOk)
            {
                // set ApplicationLayer namde to standard again
                SetFallbackCurrencyVariables();
            }
            log.Info("########## End command with RC: " + lastTransaction.ResponseCode + "-" +
                lastTransaction.ResponseText + " ##########");
            return lastTransaction;
        }

        /// <summary>
        /// Reversal of a pre-authorisation by originalTxId. Like Capture, it resets the currency on
        /// failure and does not filter exceptions caused by an abort.
        /// </summary>
        public override Response PreauthCancel(string currency, double amount, string txId, string originalTxId, int client)
        {
            if (forceRegistration)
            {
                try
                {
                    Registration();
                }
                catch (Exception e)
                {
                    log.Warn("Can't perform force registration! " + e.Message);
                }
            }
            log.Info("########## Start pre-authorisation reversal total command " + ControlField.PRE_AUTHORISATION_REVERSAL + " ##########");
            SetApplicationLayerCurrency(currency);
            string apdu = ApplicationLayer.GetPreAuthorisationReversalAPDU(amount, originalTxId);
            log.Debug("APDU: " + apdu);
            lastTransaction = transportLayer.Execute(apdu, AppenderId);
            lastTransaction.TransactionType = TransactionType.PREAUTH_CANCEL;
            lastTransaction.Language = Language;
            CheckOnTransportLayerSetTxOnGoing();
            //if transaction isn't successful, currency variables are changed to standard values
            if (!lastTransaction.IsOk)
            {
                // set ApplicationLayer namde to standard again
                SetFallbackCurrencyVariables();
            }
            log.Info("########## End command with RC: " + lastTransaction.ResponseCode + "-" +
                lastTransaction.ResponseText + " ##########");
            return lastTransaction;
        }

        /// <summary>
        /// Abort cuts the current connection first and then sends the abort APDU. abortInProgress
        /// tells the purchase and other calls still running to turn the resulting IOException into
        /// an empty response.
        /// </summary>
        public override Response Abort(string txId)
        {
            // Only a TransportLayerSkidataTcpIP transport gets the 700 ms wait before the abort
            // starts.
            if (transportLayer is TransportLayerSkidataTcpIP)
            {
                System.Threading.Thread.Sleep(700);
                log.Debug("Sleep for 700ms.");
            }
            // Set before the connection is cut, so the command still running sees it when its read
            // fails with an IOException.
            abortInProgress = true;
            log.Info("########## Start abort command  ##########");
            // The running exchange is broken first, with StopConnection for
            // TransportLayerSkidataTcpIP and CloseConnection otherwise. The abort APDU is then
            // sent through the same transport object.
            if (transportLayer is TransportLayerSkidataTcpIP)
            { 
                ((TransportLayerSkidataTcpIP)transportLayer).StopConnection();
            }
            else
            {
                transportLayer.CloseConnection();
            }
            string apdu = ApplicationLayer.GetAbortAPDU();
            log.Debug("APDU: " + apdu);
            try
            {
                lastTransaction = transportLayer.Execute(apdu, AppenderId);
            }
            catch (Exception)
            {
                // The flag is cleared before rethrowing, so later failures of other commands are
                // not treated as side effects of this abort.
                abortInProgress = false;
                throw;
            }
            lastTransaction.TransactionType = TransactionType.ABORT;
            lastTransaction.Language = Language;

            // Any non-empty response code is overwritten with "6C", so the caller sees that code
            // whatever the terminal answered. An empty code stays empty, and the result is then
            // not marked OK by the check below.
            if (!string.IsNullOrEmpty(lastTransaction.ResponseCode))
            {
                log.Debug("User aborted tx, tx-code changed manually.");
                lastTransaction.ResponseCode = "6C";
            }
            if (lastTransaction.ResponseCode.Contains("6C"))
            {
                lastTransaction.IsOk = true;
            }
            // For TransportLayerSkidataTcpIP the connection is closed only when a code was
            // returned, but its ongoing flag is cleared either way.
            if (transportLayer is TransportLayerSkidataTcpIP)
            {
                if(!string.IsNullOrEmpty(lastTransaction.ResponseCode))
                {
                    transportLayer.CloseConnection();
                }
                TransportLayerSkidataTcpIP.TransactionOngoingDesIP = false;
            }
            else
            {
                TransportLayer.TRANSACTION_ONGOING = false;
            }
            // Cleared here on the success path; the catch above clears it on the failure path.
            abortInProgress = false;
            log.Info("########## End command with RC: " + lastTransaction.ResponseCode + "-" +
                    lastTransaction.ResponseText + " ##########");
            return lastTransaction;
        }
        /// <summary>
        /// This method should be used to account points in a loyalty programm. The Bonus Points Equivalent Amount is set by the provider.
        /// </summary>
        /// <param name="TxID">TxID</param>
        /// <param name="Currency">Currency</param>
        /// <param name="BonusPointsEquivalentAmount">BonusPointsEquivalentAmount</param>
        /// <param name="Reference">Reference</param>
        /// <param name="Client">Client</param>
        /// <returns>Returns response of terminal</returns>
        public override Response PointsCollect(string TxID, string Currency, double BonusPointsEquivalentAmount, string Reference, int Client)
        {
            // Credits bonus points by building a CreditBonusPoints loyalty-load APDU from the
            // equivalent amount. The result is recorded with TransactionType REFUND, the same as
            // VoucherLoad.
            log.Info("########## Start PointsCollect command ##########");
            if (forceRegistration)
            {
                try
                {
                    Registration();
                }
                catch (Exception e)
                {
                    log.Warn("Can't perform force registration! " + e.Message);
                }
            }
            // The reference is never part of the APDU. It is only logged as unused and copied onto
            // the response.
            if (!string.IsNullOrEmpty(Reference))
            {
                log.Info("Reference is not used due to loyalty operations!");
            }
            // The currency is applied before the APDU is built, so an unsupported value throws
            // from SetApplicationLayerCurrency before the terminal is contacted.
            SetApplicationLayerCurrency(Currency);
            string apdu = ApplicationLayer.GetLoyaltyLoadAPDU(BonusPointsEquivalentAmount, BonusPointsTransactionType.CreditBonusPoints);
            log.Debug("APDU: " + apdu);
            try
            {

                lastTransaction = transportLayer.Execute(apdu, AppenderId);
                lastTransaction.Reference = Reference;
                lastTransaction.TransactionType = TransactionType.REFUND;
                lastTransaction.Language = Language;
                // Same terminal check as in Authorization: an approved result with a card number,
                // from a terminal whose response has IsSolvomexTerminal false, is replaced by an
                // empty response.
                if (!lastTransaction.IsSolvomexTerminal && lastTransaction.IsOk && lastTransaction.PAN.Length > 0)
                {
                    string message = "This API may be used exclusively with solvomex terminals, it is not allowed to use terminals of other providers!" +
                        " For further information, please contact www.vendor.example or call + 430000000-0";
                    lastTransaction = new ZVTResponse("");
                    log.Error(message);
                }
                CheckOnTransportLayerSetTxOnGoing();
                //if transaction isn't successful, currency variables are changed to standard values
                if (!lastTransaction.IsOk)
                {
                    // set ApplicationLayer namde to standard again
                    SetFallbackCurrencyVariables();
                }
                log.Info("########## End command with RC: " + lastTransaction.ResponseCode + "-" +
                    lastTransaction.ResponseText + " ##########");
            }
            catch (Exception e)
            {
                if (abortInProgress && e.InnerException != null && e.InnerException.GetType().Name.Equals("IOException"))
                {
                    return new ZVTResponse("");
                }
                throw e;
            }
            return lastTransaction;
        }
        /// <summary>
        /// This method should be used to debit/use points in a loyalty programm. The points are set by the merchant.
        /// </summary>
        /// <param name="TxID">TxID</param>
        /// <param name="Currency">Currency</param>
        /// <param name="Points">Points</param>
        /// <param name="Reference">Reference</param>
        /// <param name="Client">Client</param>
        /// <returns>Returns response of terminal</returns>
        internal override Response PointsSpending(string TxID, string Currency, int Points, string Reference, int Client)
        {
            // Debits points by passing amount 0 and the point count to the loyalty-spend builder,
            // the reverse of VoucherPay, which passes an amount and 0 points. The result is typed
            // PURCHASE.
            log.Info("########## Start PointsCollect command ##########");
            if (forceRegistration)
            {
                try
                {
                    Registration();
                }
                catch (Exception e)
                {
                    log.Warn("Can't perform force registration! " + e.Message);
                }
            }
            if (!string.IsNullOrEmpty(Reference))
            {
                log.Info("Reference is not used due to loyalty operations!");
            }
            SetApplicationLayerCurrency(Currency);
            string apdu = ApplicationLayer.GetLoyaltySpendAPDU(0, Points);
            log.Debug("APDU: " + apdu);
            try
            {

                lastTransaction = transportLayer.Execute(apdu, AppenderId);
                lastTransaction.Reference = Reference;
                lastTransaction.TransactionType = TransactionType.PURCHASE;
                lastTransaction.Language = Language;
                if (!lastTransaction.IsSolvomexTerminal && lastTransaction.IsOk && lastTransaction.PAN.Length > 0)
                {
                    string message = "This API may be used exclusively with solvomex terminals, it is not allowed to use terminals of other providers!" +
                        " For further information, please contact www.vendor.example or call + 430000000-0";
                    lastTransaction = new ZVTResponse("");
                    log.Error(message);
                }
                CheckOnTransportLayerSetTxOnGoing();
                //if transaction isn't successful, currency variables are changed to standard values
                if (!lastTransaction.IsOk)
                {
                    // set ApplicationLayer namde to standard again
                    SetFallbackCurrencyVariables();
                }
                log.Info("########## End command with RC: " + lastTransaction.ResponseCode + "-" +
                     lastTransaction.ResponseText + " ##########");
            }
            catch (Exception e)
            {
                if (abortInProgress && e.InnerException != null && e.InnerException.GetType().Name.Equals("IOException"))
                {
                    return new ZVTResponse("");
                }
                throw e;
            }

            return lastTransaction;
        }
        /// <summary>
        /// This method reads the amount of points.
        /// </summary>
        /// <param name="TxID">TxID</param>
        /// <param name="Reference">Reference</param>
        /// <param name="Client">Client</param>
        /// <returns>Returns response of terminal</returns>
        internal override Response PointsBalance(string TxID, string Reference, int Client)
        {
            // Balance enquiry of type EnquireBonusPoints with the flag true; VoucherBalance sends
            // the same type with false. No currency is set, and a failed enquiry does not trigger
            // the currency fallback.
            log.Info("########## Start PointsBalance command ##########");
            if (forceRegistration)
            {
                try
                {
                    Registration();
                }
                catch (Exception e)
                {
                    log.Warn("Can't perform force registration! " + e.Message);
                }
            }
            if (!string.IsNullOrEmpty(Reference))
            {
                log.Info("Reference is not used due to loyalty operations!");
            }
            string apdu = ApplicationLayer.GetLoyaltyBalanceAPDU(BonusPointsTransactionType.EnquireBonusPoints, true);
            log.Debug("APDU: " + apdu);
            try
            {

                lastTransaction = transportLayer.Execute(apdu, AppenderId);
                lastTransaction.Reference = Reference;
                lastTransaction.TransactionType = TransactionType.PURCHASE;
                lastTransaction.Language = Language;
                if (!lastTransaction.IsSolvomexTerminal && lastTransaction.IsOk && lastTransaction.PAN.Length > 0)
                {
                    string message = "This API may be used exclusively with solvomex terminals, it is not allowed to use terminals of other providers!" +
                        " For further information, please contact www.vendor.example or call + 430000000-0";
                    lastTransaction = new ZVTResponse("");
                    log.Error(message);
                }
                CheckOnTransportLayerSetTxOnGoing();
                log.Info("########## End command with RC: " + lastTransaction.ResponseCode + "-" +
                    lastTransaction.ResponseText + " ##########");
            }
            catch (Exception e)
            {
                if (abortInProgress && e.InnerException != null && e.InnerException.GetType().Name.Equals("IOException"))
                {
                    return new ZVTResponse("");
                }
                throw e;
            }

            return lastTransaction;
        }

        /// <summary>
        /// This method should be used to debit/load a gift card.
        /// </summary>
        /// <param name="TxID">TxID</param>
        /// <param name="Currency">Currency</param>
        /// <param name="Amount">Amount</param>
        /// <param name="Reference">Reference</param>
        /// <param name="Client">Client</param>
        /// <returns>Returns response of terminal</returns>
        public override Response VoucherPay(string TxID, string Currency, double Amount, string Reference, int Client)
        {
            // Pays from a gift card through the loyalty-spend builder, with the amount and 0
            // points. Currency, TxID and Client are not used, so the APDU carries whatever
            // currency ApplicationLayer currently holds.
            log.Info("########## Start VoucherPay command ##########");
            if (forceRegistration)
            {
                try
                {
                    Registration();
                }
                catch (Exception e)
                {
                    log.Warn("Can't perform force registration! " + e.Message);
                }
            }
            if (!string.IsNullOrEmpty(Reference))
            {
                log.Info("Reference is not used due to loyalty operations!");
            }
            string apdu = ApplicationLayer.GetLoyaltySpendAPDU(Amount, 0);
            log.Debug("APDU: " + apdu);
            try
            {

                lastTransaction = transportLayer.Execute(apdu, AppenderId);
                lastTransaction.Reference = Reference;
                lastTransaction.TransactionType = TransactionType.PURCHASE;
                lastTransaction.Language = Language;
                if (!lastTransaction.IsSolvomexTerminal && lastTransaction.IsOk && lastTransaction.PAN.Length > 0)
                {
                    string message = "This API may be used exclusively with solvomex terminals, it is not allowed to use terminals of other providers!" +
                        " For further information, please contact www.vendor.example or call + 430000000-0";
                    lastTransaction = new ZVTResponse("");
                    log.Error(message);
                }
                CheckOnTransportLayerSetTxOnGoing();
                log.Info("########## End command with RC: " + lastTransaction.ResponseCode + "-" +
                    lastTransaction.ResponseText + " ##########");
            }
            catch (Exception e)
            {
                if (abortInProgress && e.InnerException != null && e.InnerException.GetType().Name.Equals("IOException"))
                {
                    return new ZVTResponse("");
                }
                throw e;
            }
            return lastTransaction;
        }

        /// <summary>
        /// This method should be used to credit/load a gift card.
        /// </summary>
        /// <param name="TxID">TxID</param>
        /// <param name="Currency">Currency</param>
        /// <param name="Amount">Amount</param>
        /// <param name="Reference">Reference</param>
        /// <param name="Client">Client</param>
        /// <returns>Returns response of terminal</returns>
        public override Response VoucherLoad(string TxID, string Currency, double Amount, string Reference, int Client)
        {
            // Tops up a gift card with a CardTopUp loyalty-load APDU. Like VoucherPay it ignores
            // the Currency argument, and it records the result as REFUND.
            log.Info("########## Start VoucherLoad command ##########");
            if (forceRegistration)
            {
                try
                {
                    Registration();
                }
                catch (Exception e)
                {
                    log.Warn("Can't perform force registration! " + e.Message);
                }
            }
            if (!string.IsNullOrEmpty(Reference))
            {
                log.Info("Reference is not used due to loyalty operations!");
            }
            string apdu = ApplicationLayer.GetLoyaltyLoadAPDU(Amount, BonusPointsTransactionType.CardTopUp);
            log.Debug("APDU: " + apdu);
            try
            {

                lastTransaction = transportLayer.Execute(apdu, AppenderId);
                lastTransaction.Reference = Reference;
                lastTransaction.TransactionType = TransactionType.REFUND;
                lastTransaction.Language = Language;
                if (!lastTransaction.IsSolvomexTerminal && lastTransaction.IsOk && lastTransaction.PAN.Length > 0)
                {
                    string message = "This API may be used exclusively with solvomex terminals, it is not allowed to use terminals of other providers!" +
                        " For further information, please contact www.vendor.example or call + 430000000-0";
                    lastTransaction = new ZVTResponse("");
                    log.Error(message);
                }
                CheckOnTransportLayerSetTxOnGoing();
                log.Info("########## End command with RC: " + lastTransaction.ResponseCode + "-" + 
                    lastTransaction.ResponseText + " ##########");
            }
            catch (Exception e)
            {
                if (abortInProgress && e.InnerException != null && e.InnerException.GetType().Name.Equals("IOException"))
                {
                    return new ZVTResponse("");
                }
                throw e;
            }
            return lastTransaction;
        }

        /// <summary>
        /// This method reads the amount of gift card points.
        /// </summary>
        /// <param name="TxID">TxID</param>
        /// <param name="Reference">Reference</param>
        /// <param name="Client">Client</param>
        /// <returns>Returns response of terminal</returns>
        public override Response VoucherBalance(string TxID, string Reference, int Client)
        {
            // Gift-card balance enquiry. It is identical to PointsBalance except that the balance
            // APDU is built with false.
            log.Info("########## Start VoucherBalance command ##########");
            if (forceRegistration)
            {
                try
                {
                    Registration();
                }
                catch (Exception e)
                {
                    log.Warn("Can't perform force registration! " + e.Message);
                }
            }
            if (!string.IsNullOrEmpty(Reference))
            {
                log.Info("Reference is not used due to loyalty operations!");
            }
            string apdu = ApplicationLayer.GetLoyaltyBalanceAPDU(BonusPointsTransactionType.EnquireBonusPoints, false);
            log.Debug("APDU: " + apdu);
            try
            {

                lastTransaction = transportLayer.Execute(apdu, AppenderId);
                lastTransaction.Reference = Reference;
                lastTransaction.TransactionType = TransactionType.PURCHASE;
                lastTransaction.Language = Language;
                if (!lastTransaction.IsSolvomexTerminal && lastTransaction.IsOk && lastTransaction.PAN.Length > 0)
                {
                    string message = "This API may be used exclusively with solvomex terminals, it is not allowed to use terminals of other providers! " +
                        "For further information, please contact www.vendor.example or call + 430000000-0";
                    lastTransaction = new ZVTResponse("");
                    log.Error(message);
                }
                CheckOnTransportLayerSetTxOnGoing();
                log.Info("########## End command with RC: " + lastTransaction.ResponseCode + "-" +
                    lastTransaction.ResponseText + " ##########");
            }
            catch (Exception e)
            {
                if (abortInProgress && e.InnerException != null && e.InnerException.GetType().Name.Equals("IOException"))
                {
                    return new ZVTResponse("");
                }
                throw e;
            }

            return lastTransaction;
        }

        /// <summary>
        /// This method is to check if the input string should be converted or has a match in the dictionaery.
        /// It also sets the currency of the ApplicationLayer (will be set to standard, if false).
        /// </summary>
        /// <param name="currency"></param>
        /// <returns></returns>
        public bool CheckCurrencyInput(string currency)
        {
            // Resolution order: a numeric code of up to four characters is padded and looked up in
            // numericToCurrency. If it is not numeric, or is not found there, the upper-cased
            // value is looked up in currencyLookupDictionary. On a hit, ApplicationLayer's
            // currency is set and true is returned.
            try
            {
                // For example, "978" becomes "0978". A numeric string longer than four characters,
                // such as "09780", skips this step and goes to the alphabetic lookup.
                if (IsNumeric(currency) && currency.Length <= 4)
                {
                    currency = CheckCurrencyForShort(currency);
                    if (ApplicationLayer.numericToCurrency.ContainsKey(currency))
                    {
                        ApplicationLayer.SetCurrencyName(ApplicationLayer.numericToCurrency[currency]);
                        return true;
                    }
                }
                // A null currency throws NullReferenceException here; the catch logs it and the
                // method returns false.
                currency = currency.ToUpper();
                if (ApplicationLayer.currencyLookupDictionary.ContainsKey(currency))
                {
                    ApplicationLayer.SetCurrencyName(currency);
                    return true;
                }

            }
            catch (Exception e)
            {
                if (!string.IsNullOrEmpty(e.Message))
                {
                    log.Error("Exception: " + e.Message);
                }
            }
            // A short numeric input reaches this message in its padded form, for example "0999"
            // for "999".
            log.Error("Currency is not supported. Received: " + currency);
            return false;
        }

        /// <summary>
        /// Turns numeric codes into alphabetic names, maps null or empty input to "EUR", and throws
        /// errorMsgContact for anything unsupported.
        /// </summary>
        protected void SetApplicationLayerCurrency(string currency)
        {
            if (IsNumeric(currency))
            {
                currency = CheckCurrencyForShort(currency);
            }
            // For example, " 978" counts as numeric, is padded to "0978" by inserting the zero and
            // removing the space, and is then replaced by its numericToCurrency name if one
            // exists.
            if (currency != null && ApplicationLayer.numericToCurrency.ContainsKey(currency))
            {
                currency = ApplicationLayer.numericToCurrency[currency];
            }
            // Both null and "" reach this point unchanged and become "EUR".
            if (string.IsNullOrEmpty(currency))
            {
                currency = "EUR";
                log.Debug("Currency was empty set to standard: " + currency);
            }
            // On success CheckCurrencyInput already sets an upper-cased name. The call below then
            // sets it again in the casing that was passed in.
            if (!CheckCurrencyInput(currency))
            {
                throw new Exception(errorMsgContact);
            }
            ApplicationLayer.SetCurrencyName(currency);
        }

        /// <summary>
        /// Accepts anything double.TryParse allows with NumberStyles.Any in the invariant culture,
        /// such as "978", " 978", "-1" or "1e3". Null and "" are not numeric.
        /// </summary>
        public static bool IsNumeric(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return false;
            }
            double result;
            return double.TryParse(input, System.Globalization.NumberStyles.Any, 
                System.Globalization.CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// Restores ApplicationLayer's fallback currency name, copies it to this instance, and sets
        /// lastTransaction.Currency from the "EUR" entry of currencyLookupDictionary.
        /// lastTransaction must not be null when this runs.
        /// </summary>
        private void SetFallbackCurrencyVariables()
        {
            ApplicationLayer.SetCurrencyName(ApplicationLayer.GetCurrencyNameFallback());
            log.Debug("ApplicationLayer currency was reseted.");
            currency = ApplicationLayer.GetCurrencyNameFallback();
            log.Debug("Currency variable of this instance was changed to: " + currency);
            lastTransaction.Currency = ApplicationLayer.currencyLookupDictionary["EUR"];
        }

        /// <summary>
        /// Prefixes "0" when the code does not already start with one, then removes spaces. For
        /// example, "978" and " 978" both become "0978", while a code already starting with "0" is
        /// returned as is.
        /// </summary>
        private static string CheckCurrencyForShort(string currency)
        {
            if (!currency.StartsWith("0"))
            {
                currency = currency.Insert(0, "0").Replace(" ", "");
            }
            return currency;
        }

        /// <summary>
        /// Runs after each command has its response. TransportLayerSkidataTcpIP connections are
        /// closed here after every such command; other transports only have the static
        /// TRANSACTION_ONGOING flag cleared.
        /// </summary>
        private void CheckOnTransportLayerSetTxOnGoing() 
        {
            if (transportLayer is TransportLayerSkidataTcpIP)
            {
                transportLayer.CloseConnection();
                TransportLayerSkidataTcpIP.TransactionOngoingDesIP = false;
            }
            else
            {
                TransportLayer.TRANSACTION_ONGOING = false;
            }

            log.Debug($"Setting TxOngoign to: {TransportLayer.TRANSACTION_ONGOING} Call in Logon");
        }

        /// <summary>
        /// Replaces the current transport with a TransportLayerSkidataTcpIP built from a dictionary
        /// with upper-case keys. "HOST" must be present in both branches, or the indexer throws
        /// KeyNotFoundException.
        /// </summary>
        protected override void ChangeTcpIpTransportLayerLayer(Dictionary<string, string> parameter)
        {
            if (parameter.ContainsKey(timeout3Key.ToUpper()))
            {
                var portKey = "port".ToUpper();
                string parsHost = parameter["host".ToUpper()];
                // With "TIMEOUT3" present, the port and both timeouts come from the dictionary.
                // Missing or unparsable values default to 20007, 5000 and 180000, and the delay is
                // 0.
                int parsPort = ParseConfigInt(portKey, 20007, parameter);
                int parsTimeout3 = ParseConfigInt(timeout3Key, 5000, parameter);
                int parsTimeout4 = ParseConfigInt(timeout4Key, 180000, parameter);

                transportLayer = new TransportLayerSkidataTcpIP(parsHost, parsPort, parsTimeout3, parsTimeout4, 0, "");
            }
            else
            { 
                // Without "TIMEOUT3" the port is parsed strictly, so a missing or non-numeric
                // "PORT" throws, and the two-argument constructor supplies everything else.
                transportLayer = new TransportLayerSkidataTcpIP(parameter["host".ToUpper()], int.Parse(parameter["port".ToUpper()]));
            }
            log.Debug("TrasnportLayer instance changed successfully.");
            // bool.TrueString.ToUpper() is "TRUE", and this overwrites the key name that
            // IsSkidataKey held.
            IsSkidataKey = bool.TrueString.ToUpper();
        }

        /// <summary>
        /// For example, {"TIMEOUT4": "90000"} gives 90000 for that key, while a missing key or a
        /// value like "abc" gives defaultValue.
        /// </summary>
        private int ParseConfigInt(string key, int defaultValue, Dictionary<string, string> parameter)
        {
            if (parameter.TryGetValue(key, out var value) &&
                int.TryParse(value, out int result))
            {
                return result;
            }

            return defaultValue;
        }
    }
}

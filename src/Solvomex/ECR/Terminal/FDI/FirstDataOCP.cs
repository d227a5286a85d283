/*
 * Drives a card payment terminal over a serial port, turning purchase, refund, cancel and
 * batch-total requests into byte messages built by OpenProt and running one exchange per request.
 * Each exchange opens the shared port, sends an init message carrying the device ID and waits for
 * ENQ. It then sends the request and expects ACK, and reads ETX-terminated frames, acknowledging
 * each one and parsing it into an OpenProtResponse. Status frames are reported through
 * OnTerminalCallback until a final result arrives. A 150-second timer and a finally block both end
 * the exchange through Close, which sends a closing message and closes the port.
 */
using Solvomex.ECR.Terminal.Tecs;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO.Ports;
using System.Timers;
using System.Text;

namespace Solvomex.ECR.Terminal.FDI
{
    public class FirstDataOCP : ECRBase
    {
        #region Constants
        /// <summary>
        /// Enquiry
        /// </summary>
        const byte ENQ = 0x05;
        /// <summary>
        /// Acknowledgment
        /// </summary>
        const byte ACK = 0x06;
        /// <summary>
        /// End Of Text
        /// </summary>
        const byte ETX = 0x03;
        /// <summary>
        /// Start Of Text
        /// </summary>
        const byte STX = 0x02;
        #endregion

        #region Variables
        /// <summary>
        /// Sent as text in the init message at the start of every exchange.
        /// </summary>
        int mDeviceID;

        /// <summary>
        /// Passed to every message builder; only the full constructor and the default constructor
        /// set it, so the other constructors leave it false.
        /// </summary>
        bool mECRPrinting;

        /// <summary>
        /// Created by initPort or InitPort, opened in InitTerminal and closed in Close, so one port
        /// object serves every exchange of this instance.
        /// </summary>
        SerialPort comm;
        #endregion

        #region Properties
        public int DeviceID
        {
            get
            {
                return mDeviceID;
            }
            set
            {
                mDeviceID = value;
            }
        }

        public bool ECRPrinting
        {
            get
            {
                return mECRPrinting;
            }
            set
            {
                mECRPrinting = value;
            }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Uses device 1 on COM1 with default line settings, and is the only constructor that
        /// copies AppenderId into OpenProt.
        /// </summary>
        public FirstDataOCP() : base("", "", "")
        {
            mDeviceID = 1;
            ECRPrinting = false;
            initPort("COM1");
            OpenProt.AppenderId = AppenderId;
        }

        public FirstDataOCP(int DeviceID) : base("", "", "")
        {
            mDeviceID = DeviceID;
            // The port name comes from the app setting "solvomex.com.port"; if that key is
            // missing, a SerialPort is created with a null name.
            initPort(ConfigurationManager.AppSettings["solvomex.com.port"]);
        }

        public FirstDataOCP(string PortName, int DeviceID) : base("", "", "")
        {
            log.Debug("Init without TID, it's not used for FDI.");
            mDeviceID = DeviceID;
            initPort(PortName);
        }

        public FirstDataOCP(string portName, int baudRate, int dataBits, string parity, string stopBits, int deviceID, bool ecrPrint)
            : base("", "", "")
        {
            log.Debug("Init without TID, it's not used for FDI.");
            mDeviceID = deviceID;
            ECRPrinting = ecrPrint;
            // Parity and stop bits arrive as strings and are mapped to SerialPort enums in
            // InitPort.
            InitPort(portName, baudRate, dataBits, parity, stopBits);
        }
        #endregion

        #region Public methods
        public override Response Purchase(string txId, string Currency, double Amount, double Tip, string Reference, int Client, bool ForceMotoTransaction)
        {
            Response Response = new Response();
            try
            {
                // Zero and negative client values pass this check; only values above 1 are
                // rejected.
                if (Client > 1)
                {
                    throw new Exception("Invalid ClientID. Value must be 1.");
                }
                // Handle Tip
                if(Tip > 0)
                {
                    log.Warn("TIP is not supported in FirstDataOCP!");
                    // The tip is folded into the amount, and the sum is done in decimal so that,
                    // for example, 10.10 + 0.20 gives exactly 10.30 before it is turned back into
                    // a double.
                    Amount = (double)(Convert.ToDecimal(Amount) + Convert.ToDecimal(Tip));
                }

                log.DebugFormat("Purchase with txId: {0}, Currency: {1}, Amount: {2}, Reference: {3}, Client: {4}",
                    txId, currency, Amount, Reference, Client);

                log.Debug("Prepare and send purchase message, wait for ACK");
                // Math.Abs sends the amount unsigned, so -12.50 goes out as 12.50. A null
                // Reference throws here; the exception is logged and rethrown by the catch below.
                byte[] message = OpenProt.GetPurchaseMessage(Math.Abs((decimal)Amount), mECRPrinting, Reference.ToString());
                Response = DoTransaction(message);
                // These fields are set after parsing, so they replace whatever the terminal
                // response carried for them.
                Response.Reference = Reference;
                Response.ClientId = "";
                Response.TransactionType = TransactionType.PURCHASE;
                Response.Language = Language;

                if (Response.IsOk)
                {
                    log.InfoFormat("Purchase of {0} {1} successful.", Currency, Amount);
                }
                else
                {
                    log.InfoFormat("Purchase of {0} {1} failed with RC {2}.", Currency, Amount, Response.ResponseCode);
                }
            }
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
                throw ex;
            }
            return Response;
        }

        public override Response Refund(string txId, string originalTxId, string Currency, double Amount, string Reference, int Client)
        {
            Response Response = new Response();
            try
            {
                log.DebugFormat("Starting Refund with txId: {0}, Currency: {1}, Amount: {2}, Reference: {3}, Client: {4}",
                    txId, Currency, Amount, Reference, Client);

                log.Debug("Prepare and send refund message");
                // Uses the same amount handling as Purchase, without the client check and the tip;
                // originalTxId does not go into the message.
                byte[] message = OpenProt.GetRefundMessage(Math.Abs((decimal)Amount), mECRPrinting, Reference.ToString());
                Response = DoTransaction(message);
                // Refunds are marked as needing a signature, while Cancel sets this flag to false.
                Response.useSignature = true;
                Response.ClientId = "";
                Response.TransactionType = TransactionType.REFUND;
                Response.Language = Language;

                if (Response.IsOk)
                {
                    log.InfoFormat("Refund of {0} {1} successful.", Currency, Amount);
                }
                else
                {
                    log.InfoFormat("Refund of {0} {1} failed with RC {2}.", Currency, Amount, Response.ResponseCode);
                }
            }
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
                throw ex;
            }
            return Response;
        }

        public override Response Cancel(string Currency, double Amount, string TxId, string OriginalTxId, int Client)
        {
            Response Response = new Response();
            try
            {
                log.DebugFormat("Cancel with Currency: {0}, Amount: {1}, OriginalTxId: {2}, Client: {3}", currency, Amount, OriginalTxId, Client);

                log.Debug("Prepare and send cancel message");
                // The void message carries only the amount and the printing flag; no reference or
                // transaction ID is sent.
                byte[] message = OpenProt.GetVoidMessage(Math.Abs((decimal)Amount), mECRPrinting);
                Response = DoTransaction(message);
                Response.useSignature = false;
                Response.ClientId = "";
                Response.TransactionType = TransactionType.CANCEL;
                Response.Language = Language;

                if (Response.IsOk)
                {
                    log.InfoFormat("Cancel of {0} {1} successful.", Currency, Amount);
                }
                else
                {
                    log.InfoFormat("Cancel of {0} {1} failed with RC {2}.", Currency, Amount, Response.ResponseCode);
                }
            }
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
                throw ex;
            }
            return Response;
        }
        /// <summary>
        /// Calls batch totals function in terminal.
        /// </summary>
        public void BatchTotals()
        {
            Response Response = new Response();
            try
            {
                log.Info("Prepare and send batch totals message");
                byte[] message = OpenProt.GetBatchTotals(mECRPrinting);
                // Runs through the administrative loop, whose end condition differs from
                // DoTransaction. The result is only logged and is not returned to the caller.
                Response = DoAdministrativeTransaction(message);
                if (Response.IsOk)
                {
                    log.InfoFormat("Batch totals successful.");
                }
                else
                {
                    log.InfoFormat("Batch totals failed with RC {0}.", Response.ResponseCode);
                }
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
                // InitTerminal runs before the try/finally in DoAdministrativeTransaction, so a
                // failed ENQ can leave the port open. This Close covers that case, and it does
                // nothing if the port is already closed.
                Close();
                throw ex;
            }
        }
        #endregion

        #region Private Methods
        private void InitTerminal()
        {
            InitTerminal(false);
        }

        /// <summary>
        /// The shortTimeout argument is not read; both overloads do the same handshake.
        /// </summary>
        private void InitTerminal(bool shortTimeout)
        {
            log.Info("Open Connection to " + comm.PortName);
            if (!comm.IsOpen)
            {
                comm.Open();
            }
            int RT = comm.ReadTimeout;
            int WT = comm.WriteTimeout;
            log.Debug("TIMEOUTS: " + RT.ToString() + " " + WT.ToString());
            // The handshake runs with 3-second read and write timeouts, and the configured
            // timeouts are restored only after ENQ has been seen.
            comm.ReadTimeout = comm.WriteTimeout = 3000;

            Send(OpenProt.GetInitMessage(mDeviceID.ToString()));
            try
            {
                // Only the first received byte is checked. A read timeout or a byte other than ENQ
                // both end up as the wrapped exception below.
                if (Receive()[0] != ENQ)
                {
                    throw new Exception("Terminal not ready for listening. ENQ failed.");
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Terminal not ready for listening: " + ex.Message);
            }
            comm.ReadTimeout = RT;
            comm.WriteTimeout = WT;
            log.InfoFormat("Terminal on port {0} is ready!", comm.PortName);
        }

        private Response DoAdministrativeTransaction(byte[] Message)
        {
                Response Response = new Response();
                // Opens the port and does the ENQ handshake outside the try block, so a handshake
                // failure skips the finally below.
                InitTerminal(true);
                System.Timers.Timer t1 = new System.Timers.Timer();
                t1.Interval = 150000;
                t1.Elapsed += t1_Elapsed;
                t1.Start();
                try
                {
                    if (SendACK(Message))
                    {
                        log.Info("Transaction in progress...");
                        //We got ACK, Terminal begins transaction.
                        //Terminal sends a message, which is not a transaction result.
                        byte[] chunk = ReceiveUntil(ETX);
                        // Reads the one byte that follows ETX before acknowledging, the same way
                        // DoTransaction reads its LRC byte.
                        comm.ReadByte();
                        Send(OpenProt.GetAcknowledgeMessage());
                        Response = new OpenProtResponse(chunk);
                        // The string is decoded from the whole 512-byte buffer, zero padding
                        // included, so the fixed-position Substring calls below read within its
                        // length.
                        string msg = System.Text.Encoding.Default.GetString(chunk);

                        log.Info(Response.ResponseText);

                        // Since && binds tighter than ||, reading continues while the frame type
                        // at positions 1–3 is "MES", or is "RS2" with 'N' at index 28.
                        while (msg.Substring(1, 3).Equals("MES") || (msg.Substring(1, 3).Equals("RS2")) && msg.Substring(28, 1).Equals("N"))
                        {
                            chunk = ReceiveUntil(ETX);
                            comm.ReadByte();
                            Send(OpenProt.GetAcknowledgeMessage());
                            Response = new OpenProtResponse(chunk);
                            msg = System.Text.Encoding.Default.GetString(chunk);

                            if (!string.IsNullOrEmpty(Response.ResponseText))
                            {
                                log.Info(Response.ResponseText);
                            }
                        }
                        log.Debug("Got transaction response");
                    }
                    else
                    {
                        log.Debug("Message corruption detected.");
                    }
                }
                finally
                {
                    t1.Stop();
                    Close();
                }

                return Response;
        }

        private Response DoTransaction(byte[] Message)
        {
            Response Response = new Response();
            InitTerminal();
            System.Timers.Timer t1 = new System.Timers.Timer();
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so t1_Elapsed can close
            // the port while this thread is blocked reading.
            t1.Interval = 150000; // 2,5 minutes
            t1.Elapsed += t1_Elapsed;
            t1.Start();
            try
            {
                // If the terminal does not answer the request with ACK, the empty Response created
                // above is returned after the port is closed.
                if (SendACK(Message))
                {
                    log.Info("Transaction in progress...");

                    //We got ACK, Terminal begins transaction.
                    //Terminal sends a message, which is not a transaction result.
                    byte[] chunk = ReceiveUntil(ETX);
                    comm.ReadByte();
                    Send(OpenProt.GetAcknowledgeMessage());
                    Response = new OpenProtResponse(chunk);
                    //Loop through te status messages, if any, until we get a transaction result.

                    while (Response.ResponseCode.Equals("*"))
                    {
                        OnTerminalCallback(this, new InfoEventArgs(Response.ResponseText, AppenderId));
                        log.Debug(Response.ResponseText);
                        log.Debug("Wait for ETX");
                        chunk = ReceiveUntil(ETX);
                        log.Debug("Wait for LRC");
                        comm.ReadByte();  // last read LRC
                        log.Debug("Send ACK");
                        Send(OpenProt.GetAcknowledgeMessage());
                        Response = new OpenProtResponse(chunk);
                    }
                    log.Debug("Got transaction response");
                }
                else
                {
                    log.Debug("Message corruption detected.");
                }
            }
            finally
            {
                t1.Stop();
                // Runs on success, on a missing ACK and on exceptions, so every exchange that
                // passed the handshake ends with the closing message and a closed port.
                Close();
            }

            return Response;
        }

        /// <summary>
        /// Notifies listeners through the same callback as status frames and closes the port. It
        /// does not change the Response that the transaction thread returns.
        /// </summary>
        void t1_Elapsed(object sender, ElapsedEventArgs e)
        {
            log.DebugFormat("Transaction timeout expired. Please abort.");
            OnTerminalCallback(this, new InfoEventArgs("Transaction timed out.", AppenderId));
            Close();
        }

        /// <summary>
        /// Initializes COM port with default settings.
        /// </summary>
        /// <param name="PortName">The port which should be used. COM1, COM2, ...</param>
        private void initPort(string PortName)
        {
            log.DebugFormat("Init Serial Port {0}", PortName);
            comm = new SerialPort(PortName);
            comm.Handshake = Handshake.None;
            comm.DataBits = 8;
            // Fixed line settings: 9600 baud, 8 data bits, no parity, one stop bit and no
            // handshake.
            comm.BaudRate = 9600;
            comm.Parity = Parity.None;
            comm.StopBits = StopBits.One;
            // This size also sets the length of the arrays that Receive and ReceiveUntil return.
            comm.ReadBufferSize = 512;
            try
            {
                // The value is in milliseconds. A missing or non-numeric "solvomex.com.timeout"
                // makes int.Parse throw, and the port keeps the SerialPort default timeouts.
                comm.ReadTimeout = comm.WriteTimeout = int.Parse(ConfigurationManager.AppSettings["solvomex.com.timeout"]);
            }
            catch (Exception)
            {
                log.Warn("Can't set Read/Write Timeout. Use solvomex.com.timeout to set.");
            }
        }

        private void InitPort(string portName, int baudRate, int dataBits, string parity, string stopBits)
        {
            log.InfoFormat("Init Serial Port {0}", portName);
            comm = new SerialPort(portName);
            comm.Handshake = Handshake.None;
            comm.DataBits = dataBits;
            comm.BaudRate = baudRate;
            // Strings that match no case, including a different casing, leave the SerialPort
            // default of Parity.None.
            switch (parity)
            {
                case "None":
                    comm.Parity = Parity.None;
                    break;
                case "Odd":
                    comm.Parity = Parity.Odd;
                    break;
                case "Even":
                    comm.Parity = Parity.Even;
                    break;
                case "Mark":
                    comm.Parity = Parity.Mark;
                    break;
                case "Space":
                    comm.Parity = Parity.Space;
                    break;
            }
            // Stop bits are matched on the strings "0", "1", "1.5" and "2"; any other value keeps
            // the SerialPort default of StopBits.One.
            switch (stopBits)
            {
                case "0":
                    comm.StopBits = StopBits.None;
                    break;
                case "1":
                    comm.StopBits = StopBits.One;
                    break;
                case "1.5":
                    comm.StopBits = StopBits.OnePointFive;
                    break;
                case "2":
                    comm.StopBits = StopBits.Two;
                    break;
            }

            comm.ReadBufferSize = 512;
            try
            {
                comm.ReadTimeout = comm.WriteTimeout = int.Parse(ConfigurationManager.AppSettings["solvomex.com.timeout"]);
            }
            catch (Exception)
            {
                log.Debug("Can't set Read/Write Timeout. Use solvomex.com.timeout to set.");
            }
            log.InfoFormat("Port ready");
        }

        /// <summary>
        /// Closes the communication.
        /// </summary>
        private void Close()
        {
            // When the port is already closed nothing is sent, so calling this from the finally
            // block, the timer and BatchTotals in turn is harmless.
            if (comm.IsOpen)
            {
                log.Debug("Sending close message");
                OpenProt.GetClosingMessage();
                Send(OpenProt.GetClosingMessage());
                log.Debug("Closing connection");
                comm.Close();
            }
        }

        /// <summary>
        /// Sends a message. Waits for acknowledgment.
        /// </summary>
        /// <param name="Message">The message to send</param>
        /// <returns>True if ACK received, otherwise false.</returns>
        private bool SendACK(byte[] Message)
        {
            Send(Message);
            // Only the first byte of whatever arrived is compared with ACK; any other byte makes
            // the caller treat the message as corrupted.
            if (Receive()[0] == ACK)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sends a request message to the terminal.
        /// </summary>
        /// <param name="Message">The message to send.</param>
        private void Send(byte[] Message)
        {
            log.Debug("[SND - ASC] >> " + System.Text.Encoding.Default.GetString(Message));
            log.Debug("[SND - HEX] >> " + BitConverter.ToString(Message, 0, Message.Length));
            comm.Write(Message, 0, Message.Length);
        }

        /// <summary>
        /// Receives the available bytes from the terminal
        /// </summary>
        /// <returns>The received bytes</returns>
        private byte[] Receive()
        {
            // The array always has ReadBufferSize entries. Bytes after the last one read stay
            // zero, and callers look only at index 0.
            byte[] result = new byte[comm.ReadBufferSize];
            byte singleByte;
            int i = 0;
            do
            {
                singleByte = (byte)comm.ReadByte();
                result[i] = singleByte;
                i++;
            } while (comm.BytesToRead > 0);
            log.Debug("[RCV - ASC] << " + System.Text.Encoding.Default.GetString(result));
            log.Debug("[RCV - HEX] << " + BitConverter.ToString(result, 0, i));
            return result;
        }

        /// <summary>
        /// Reads serial port until the delimiter is read.
        /// </summary>
        /// <returns>The received message in array.</returns>
        private byte[] ReceiveUntil(byte Delimiter)
        {
            log.DebugFormat("Receive until {0}", BitConverter.ToString(new byte[] { Delimiter }));
            byte[] result = new byte[comm.ReadBufferSize];
            byte singleByte = 0x00;
            int i = 0;

            // The delimiter itself is stored as the last byte read. Each ReadByte waits up to
            // ReadTimeout, so a frame without ETX ends in a timeout exception.
            while (singleByte != Delimiter)
            {
                singleByte = (byte)comm.ReadByte();
                result[i] = singleByte;
                i++;
            }

            log.Debug("[RCV - ASC] << " + System.Text.Encoding.Default.GetString(result));
            log.Debug("[RCV - HEX] << " + BitConverter.ToString(result, 0, i));
            return result;
        }
        #endregion
        
        protected override void ChangeTcpIpTransportLayerLayer(Dictionary<string, string> parameter)
        {
            // This terminal is reached only over a serial port, so a request to switch to TCP/IP
            // is refused with an exception.
            throw new NotSupportedException("TCP/IP transport layer is not supported by FirstDataOCP.");
        }
    }
}

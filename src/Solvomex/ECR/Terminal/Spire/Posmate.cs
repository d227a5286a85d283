using Solvomex.ECR.Terminal.Spire.Response;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;

namespace Solvomex.ECR.Terminal.Spire
{
    [System.Diagnostics.DebuggerDisplay("{GetDebuggerDisplay(),nq}")]
    public class Posmate : ECRBase, IDisposable
    {
        /// <summary>
        /// Enquiry
        /// </summary>
        public const byte ENQ = 5;
        /// <summary>
        /// Acknowledge
        /// </summary>
        public const byte ACK = 6;
        /// <summary>
        /// End of message
        /// </summary>
        public const byte ETX = 3;
        /// <summary>
        /// Start of message
        /// </summary>
        public const byte STX = 2;
        /// <summary>
        /// Packet Terminator 1C
        /// </summary>
        public const byte FS = 28;
        /// <summary>
        /// Packet Terminator 1F
        /// </summary>
        public const byte US = 31;
        /// <summary>
        /// COM-Port object
        /// </summary>
        private SerialPort comm;
        /// <summary>
        /// Incrementing sequence number
        /// </summary>
        public int SequenceNumber;

        private string port;

        private bool disposed;

        /// <summary>
        /// Constructor, set the sequence number to 1.
        /// </summary>
        public Posmate()
            : this("COM1")
        { }

        /// <summary>
        /// Constructor, set the sequence number to 1. With custom comPort
        /// </summary>
        /// <param name="port">The port your posmate is connected to like COM1, COM2, COM3</param>
        public Posmate(string port)
        {
            this.initPort(port);
            // Set after initPort, so the first request is sent with sequence 1.
            this.SequenceNumber = 1;
            log.Info("Postmate initialized with comPort " + port);
        }

        void initPort(string port)
        {
            comm = new SerialPort(port);
            // 9600 baud, 8 data bits, no parity, one stop bit, no handshake.
            comm.BaudRate = 9600;
            comm.Parity = Parity.None;
            comm.StopBits = StopBits.One;
            comm.DataBits = 8;
            comm.Handshake = Handshake.None;
            comm.ReadBufferSize = 250;
            // ReadBufferSize also sets the size of every receive buffer, and ReadTimeout applies
            // to each single ReadByte call.
            comm.ReadTimeout = 60000;
            comm.DataReceived += comm_DataReceived;

            log.DebugFormat("{0} initialized.", port);
        }

        /// <summary>
        /// Reading is done synchronously by Receive and ReceiveUntil, so this handler only logs.
        /// </summary>
        void comm_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            log.Debug("Data Received.");
        }

        /// <summary>
        /// Gets the received message and sends ACK.
        /// </summary>
        /// <returns>Received message as Byte array.</returns>
        private byte[] Receive()
        {
            // The result is always ReadBufferSize bytes long, with zero padding after the i bytes
            // read. Callers decode the whole array, padding included.
            byte[] recvBuf = new byte[comm.ReadBufferSize];
            byte a;
            int i = 0;

            log.Debug("Receiving...");

            // Fill the recvBuf while data is arriving
            do
            {
                // ReadByte blocks for up to ReadTimeout (60 s) and throws TimeoutException if
                // nothing arrives. A message that starts with STX is read up to its ETX and the
                // LRC after it; further bytes are collected only while they are already buffered.
                a = (byte)comm.ReadByte();
                recvBuf[i] = a;
                i++;
            } while (i < recvBuf.Length && (comm.BytesToRead > 0 || (recvBuf[0] == STX && (i < 2 || recvBuf[i - 2] != ETX))));

            log.Debug("[RCV - ASC] << " + Encoding.Default.GetString(recvBuf));
            log.Debug("[RCV - HEX] << " + BitConverter.ToString(recvBuf, 0, i));

            // Every message read here is acknowledged at once.
            Send(new byte[] { ACK });

            return recvBuf;
        }

        /// <summary>
        /// Receives Data until it gets the delimiter
        /// </summary>
        /// <param name="Delimiter"></param>
        /// <returns>Received message as Byte array.</returns>
        private byte[] ReceiveUntil(byte Delimiter)
        {

            byte[] recvBuf = new byte[comm.ReadBufferSize];
            byte a = 0;
            int i = 0;

            // The delimiter is stored before the loop stops, so it is the last byte read. The loop
            // also stops at ReadBufferSize bytes. Nothing is acknowledged here.
            while (a != Delimiter && i < recvBuf.Length)
            {
                a = (byte)comm.ReadByte();
                recvBuf[i] = a;
                i++;
            }

            log.Debug("[RCV - ASC] << " + Encoding.Default.GetString(recvBuf));
            log.Debug("[RCV - HEX] << " + BitConverter.ToString(recvBuf, 0, i));

            return recvBuf;
        }





        private bool SendACK(byte[] Message)
        {
            Send(Message);
            byte[] recvBuf = ReceiveUntil(ACK);

            // This is true only when the very first byte received is ACK. If any other byte comes
            // before the ACK, the result is false.
            if (recvBuf[0] == ACK)
                return true;

            return false;
        }

        /// <summary>
        /// Sends the given message
        /// </summary>
        /// <param name="Message"></param>
        private void Send(byte[] Message)
        {
            log.Debug("[SND - ASC] >> " + Encoding.Default.GetString(Message));
            log.Debug("[SND - HEX] >> " + BitConverter.ToString(Message, 0, Message.Length));
            comm.Write(Message, 0, Message.Length);
            // The number rises once per request. A single control byte, such as the ACK that
            // Receive sends, is no request.
            if (Message.Length > 1)
                SequenceNumber++;
        }

        private byte[] GetMessage(string msg)
        {
            // The frame is STX, the ASCII payload, ETX, then the LRC. For "151" it is 02 31 35 31
            // 03 36, where 0x36 = 0x31^0x35^0x31^0x03.
            byte[] buffer = new byte[msg.Length + 3];

            //// Header
            buffer[0] = STX;

            // Nutzdaten
            Encoding.ASCII.GetBytes(msg, 0, msg.Length, buffer, 1);

            // Footer
            buffer[msg.Length + 1] = ETX;

            // LRC Berechnen
            byte csum = CalcLRC(buffer, msg.Length + 1);
            buffer[msg.Length + 2] = csum;

            return buffer;
        }

        /// <summary>
        /// Calculates the LRC of the Message
        /// </summary>
        /// <param name="buffer">Message as byte array</param>
        /// <param name="DataLength">Message Length</param>
        /// <returns>The XOR of the message.</returns>
        private static byte CalcLRC(byte[] buffer, int DataLength)
        {
            int csum = 0;
            // The loop starts at 1 so that STX is skipped, and it runs to DataLength inclusive so
            // that ETX is included. DataLength must be less than buffer.Length.
            for (int i = 1; i <= DataLength; i++)
            {
                // XOR everything
                csum = csum ^ buffer[i];
            }

            return (byte)csum;
        }

        /// <summary>
        /// Generates a string for the Level2 init request.
        /// </summary>
        /// <returns>String representation of the message.</returns>
        private string Level2Init()
        {
            return string.Format("12{0}", SequenceNumber);
        }

        /// <summary>
        /// Generates a string for the get information request.
        /// </summary>
        /// <returns>String representation of the message.</returns>
        private string Level2_GetInformation()
        {
            return string.Format("15{0}", SequenceNumber);
        }

        /// <summary>
        /// Prepares the port to communicate with Posmate
        /// </summary>
        private void InitTerminal()
        {
            InitTerminal(false);
        }

        /// <summary>
        /// Prepares the port to communicate with Posmate
        /// </summary>
        /// <param name="infoRequest">If true, sends information request at the end of the method.</param>
        private void InitTerminal(bool infoRequest)
        {
            if (!(comm.IsOpen))
            {
                log.Debug("Try to open COM");
                // Opening is tried at most three times. An already open port is reused as it is.
                for (int attempt = 0; !comm.IsOpen && attempt < 3; attempt++)
                {
                    comm.Open();
                }
                log.Debug("COM open!");
            }

            if (infoRequest)
                InfoRequest();
        }

        private GetInformation InfoRequest()
        {
            byte[] b = GetMessage(Level2_GetInformation());
            if (SendACK(b))
            {
                byte[] Msg = ReceiveUntil(ETX);
                // After ETX only the LRC byte remains. Receive reads it and acknowledges the whole
                // message.
                Receive();
                GetInformation gi = new GetInformation(Encoding.ASCII.GetString(Msg));
                log.InfoFormat("Communication initialized with Posmate {0} Version {1}.", gi.SerialNumber, gi.VersionNumber);
                return gi;
            }
            else
                return null;
        }

        /// <summary>
        /// Handles the purchase request
        /// </summary>
        /// <returns>Returns the response of the terminal, or null.</returns>
        public override Solvomex.ECR.Terminal.Response Purchase(string txId, string Currency, double Amount, double Tip, string Reference, int Client, bool ForceMotoTransaction)
        {

            InitTerminal();
            PosmateResponse posmateResponse = null;

            // The current sequence number goes between "41" and "132".
            string request = string.Format("41{0}132", SequenceNumber);
            byte[] msg = GetMessage(request);

            if (SendACK(msg))
            {
                // The terminal accepted the request, so numbering restarts at 1 for the messages
                // that follow.
                SequenceNumber = 1;
                // Nach dem ACK kommen Statusmeldungen, bis das eigentliche Ergebnis kommt
                string answer = handleStatusReport();

                log.Debug(answer);
                Response.ResponseBase.AppenderId = AppenderId;
                Response.ResponseBase rb = new Response.ResponseBase(answer);

                if (rb.MessageIdentifier == 0x35)
                {
                    // 0x35 = 53 = GetSwipedTransactionData
                    GetSwipedTransactionData gstd = new GetSwipedTransactionData(answer);
                    // 0x30 = 48 = EncryptionStatus = Straight through processing
                    string nextStep = string.Format("{0}{1}0{2}{3}0", gstd.MessageIdentifier, gstd.SequenceNumber, Math.Round(Amount * 100d), (char)FS);
                    SendACK(GetMessage(nextStep));

                    answer = handleStatusReport();
                    rb = new Response.ResponseBase(answer);

                    PosmateResponse.AppenderId = AppenderId;
                    posmateResponse = new PosmateResponse(txId, answer);

                    comm.Close();
                    throw new Exception("Not allowed on this target!");
                }
                else
                {
                    if (rb.MessageIdentifier == 0x38)
                    {
                        /* 0x38 or 56 = Smart card data request */
                        log.Debug(rb.Message);
                    }

                    if (rb.MessageIdentifier == 0x34)
                    {
                        /* 0x34 or 52 is Transaction OK */
                        log.Debug("Simulate with transaction ok");
                        // Replies with the received identifier and sequence number followed by
                        // "00". Plain Send is used, so no ACK is awaited.
                        string nextStep = string.Format("{0}{1}0{2}", rb.MessageIdentifier, rb.SequenceNumber, 0);
                        Send(GetMessage(nextStep));
                    }
                }
            }

            // The port opened by InitTerminal is closed when Purchase returns normally.
            comm.Close();
            return posmateResponse;
        }

        public void Wakeup()
        {

        }
        private string handleStatusReport()
        {
            byte[] answer = Receive();
            StatusMessage sm = new StatusMessage(Encoding.ASCII.GetString(answer));
            // Status prompts carry the identifier '1'. Listed prompts are answered with
            // identifier, sequence and "0" for OK, and other statuses are only logged. The loop
            // reads until a message with another identifier arrives, and that message is returned.
            while (sm.MessageIdentifier == '1')
            {
                log.DebugFormat("Status is {0}.", sm.Status);
                if (sm.Status == "A0" || sm.Status == "A1" || sm.Status == "A7" || sm.Status == "D0" || sm.Status == "D1" || sm.Status == "F0" || sm.Status == "C1")
                {
                    log.DebugFormat("Sending ok for {0}.", sm.Status);
                    // OK to present card and or OK to Continue. See 0x31-0x30 - 0x30 means OK. See code below
                    string info = string.Format("{0}{1}0", sm.MessageIdentifier, sm.SequenceNumber);
                    SendACK(GetMessage(info));
                }
                if (sm.Status == "B0")
                {
                    // OK to Enter PIN.  See 0x31-0x30 - 0x30 means OK. See code below
                    string info = string.Format("{0}{1}0", sm.MessageIdentifier, sm.SequenceNumber);
                    SendACK(GetMessage(info));
                }
                if (sm.Status == "E0")
                {
                    // OK to remove card.  See 0x31-0x30 - 0x30 means OK. See code below
                    string info = string.Format("{0}{1}0", sm.MessageIdentifier, sm.SequenceNumber);
                    SendACK(GetMessage(info));
                }
                answer = Receive();
                sm = new StatusMessage(Encoding.ASCII.GetString(answer));
            }

            return Encoding.ASCII.GetString(answer);
        }


        /// <summary>
        /// Abort will try to terminate the current action immediately
        /// </summary>
        public void Abort()
        {
            InitTerminal();

            // 0x30 formats as its decimal digits, so the request text starts with "48".
            string request = string.Format("{0}{1}11", 0x30, SequenceNumber);
            SendACK(GetMessage(request));
        }

        /// <summary>
        /// Cancels last Transaction
        /// </summary>
        /// <param name="Currency"></param>
        /// <param name="Amount"></param>
        /// <param name="txId"></param>
        /// <param name="originalTxId"></param>
        /// <param name="Client"></param>
        /// <returns></returns>
        public override Solvomex.ECR.Terminal.Response Cancel(string Currency, double Amount, string txId, string originalTxId, int Client)
        {
            throw new NotSupportedException("Posmate does not support Cancel.");
        }
        /// <summary>
        /// Destructor
        /// </summary>
        ~Posmate()
        {
            Dispose(false);
        }

        /// <summary>
        /// Dispose whole object
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose the object including the comPort
        /// </summary>
        /// <param name="safeDispose">if true, dispose managed resources</param>
        public void Dispose(bool safeDispose)
        {
            // Only the Dispose() path releases the port. The finalizer path does nothing, and the
            // disposed flag makes repeated calls harmless.
            if (safeDispose && !disposed)
            {
                if (comm.IsOpen)
                {
                    log.Debug("Closing ComPort");
                    comm.Close();
                }
                comm.Dispose();
                log.Debug("ComPort disposed.");
                disposed = true;
            }
        }

        private string GetDebuggerDisplay()
        {
            return ToString();
        }

        protected override void ChangeTcpIpTransportLayerLayer(Dictionary<string, string> parameter)
        {
            throw new NotSupportedException("Posmate does not support a TCP/IP transport layer.");
        }
    }
}

/*
 * Runs request–response exchanges with a payment terminal over a plain TCP socket, framing each
 * message as a control field, a one- or three-byte length and data. Execute opens the connection,
 * sends the APDU, reads the first reply under a t3 timer, then keeps reading and answering
 * intermediate messages under a t4 timer until a completion or abort message arrives. A static
 * flag blocks a second transaction from starting while one is marked ongoing, and static locks
 * plus a wait queue order connection setup against teardown. StopConnection shuts the socket from
 * another thread so that blocked reads fail with an abort message, which Execute treats as a
 * normal end.
 */
using Solvomex.ECR.Terminal.Helper;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace Solvomex.ECR.Terminal.ZVT
{
    internal class TransportLayerSkidataTcpIP : TransportLayer
    {
        /// <summary>
        /// Static, so every instance in the process serialises InitConnection, StopConnection and
        /// SendMessage on the same lock.
        /// </summary>
        private static readonly object connectionLock = new object();
        private static readonly object waitQueueLock = new object();
        /// <summary>
        /// Threads that found a connection already open park here; CloseConnection releases them
        /// one at a time, in arrival order.
        /// </summary>
        private static readonly Queue<ManualResetEvent> connectionWaitQueue = new Queue<ManualResetEvent>();
        private string host;
        private int port;
        private TcpClient connection;
        /// <summary>
        /// Shared by all instances and guarded by _lock, so the one-transaction-at-a-time rule
        /// holds across instances too.
        /// </summary>
        private static bool _transactionOngoing = false;
        private static readonly object _lock = new object();
        /// <summary>
        /// Set by CloseConnection and StopConnection and cleared only when InitConnection connects
        /// again; ReadByte and SendMessage refuse to work while it is set.
        /// </summary>
        private bool connectionAborted;

        /// <summary>
        /// Setting true while already true throws InvalidOperationException, so a second Execute of
        /// a non-ABORT APDU fails before any I/O. Setting false always succeeds.
        /// </summary>
        public static bool TransactionOngoingDesIP
        {
            get
            {
                lock (_lock)
                {
                    return _transactionOngoing;
                }
            }
            internal set
            {
                lock (_lock)
                {
                    if (value && _transactionOngoing)
                    {
                        throw new InvalidOperationException("Transaction is already ongoing!");
                    }

                    _transactionOngoing = value;
                }
            }
        }

        /// <summary>
        /// Defaults are timeout3 = 5000 ms, timeout4 = 180000 ms and no delay between commands;
        /// these feed the t3 timer, the t4 timer and every socket read and write timeout.
        /// </summary>
        internal TransportLayerSkidataTcpIP(string host, int port) : this(host, port, 5000, 180000, 0) { }

        internal TransportLayerSkidataTcpIP(string host, int port, int timeout3, int timeout4, int delayBetweenCommands, string appenderId = "")
            : base(timeout3, timeout4, delayBetweenCommands, appenderId)
        {
            this.host = host;
            this.port = port;
            log.Debug("Changed configuration.");
            log.Debug("Host: " + host + ":" + port + ", Timeout3: " + timeout3 + ", Timeout4: " + timeout4 + ", Config-Byte: " + ConfigByte.GetConfigByte());
        }

        /// <summary>
        /// The first four characters of apdu are compared with control fields, so apdu needs at
        /// least four characters or Substring throws ArgumentOutOfRangeException before the
        /// connection is touched.
        /// </summary>
        internal override ZVTResponse Execute(string apdu, string appenderId = "")
        {
            log = Solvomex.ECR.Terminal.Logger.LogManager.GetLogger(appenderId);

            // Any APDU other than ABORT marks a transaction as ongoing; the flag is cleared again
            // only when an ABORT APDU passes through the finally block.
            if (!apdu.Substring(0, 4).Equals(ControlField.ABORT.ToString()))
            {
                TransactionOngoingDesIP = true;
                log.Debug(string.Format("Setting TxOngoign to: {0}", TransactionOngoingDesIP));
            }

            string cmd = GetCommand(apdu);

            ZVTResponse response = new ZVTResponse(appenderId);
            try
            {
                // InitConnection also returns false when another thread still holds an open
                // connection after the wait, so that case ends here with an exception.
                if (!InitConnection())
                {
                    throw new Exception("Can't init connection!");
                }

                // The t3 timer gets 500 ms of slack, so with the default timeout3 it fires 5500 ms
                // after this point unless the first reply arrives and the timer is disposed.
                timer = new Timer(t3_Elapsed, null, timeout3 + 500, Timeout.Infinite);

                FirstResendCmdOnAsynLayer(apdu, cmd);

                response = ReceiveResponse(response);

                // stop timer t3
                if (timer != null)
                {
                    timer.Dispose();
                    timer = null;
                }

                // LOGOFF and ABORT_MESSAGE requests end after the first reply: no t4 loop runs,
                // and the connection is not closed here.
                if (!apdu.Substring(0, 4).Equals(ControlField.LOGOFF.ToString()) && !apdu.StartsWith(ControlField.ABORT_MESSAGE.ToString()))
                {
                    timer = new Timer(t4_Elapsed, null, timeout4, Timeout.Infinite);

                    // Each pass restarts t4, reads the next terminal message and sends the answer
                    // built from it, so timeout4 bounds the silence between messages, not the
                    // whole transaction.
                    while (!response.IsCompletionMessage && !response.IsAbortMessage)
                    {
                        //Restart Timer:
                        timer.Change(timeout4, Timeout.Infinite);

                        response = ReceiveResponse(response);
                        cmd = GetMessageToSendToPT(apdu, response);

                        if (!SendMessage(cmd))
                        {
                            log.Warn("Status Inquiry failed. Retrying in 300ms...");
                            Thread.Sleep(300);

                            if (!SendMessage(cmd))
                            {
                                throw new Exception("Can't send message to PT");
                            }
                        }
                    }

                    // stop timer t4

                    if (timer != null) //if transaction finished before time ran out.
                    {
                        timer.Dispose();
                        timer = null;

                        // The connection is closed only on this path, after a completion or abort
                        // message; this also signals one thread waiting in InitConnection.
                        CloseConnection();
                    }
                }
            }
            catch (Exception e)
            {
                log.Debug("Execute: " + e.Message);
                // Matches the "Connection was aborted" messages raised by ReceiveResponse and
                // ReadByte after StopConnection or CloseConnection. Execute then returns the last
                // response it parsed, while other errors, including "Connection is not active.",
                // propagate.
                if (e.Message.Contains("Connection was aborted"))
                {
                    // Abort intentionally: swallow the exception and keep the
                    // response already received.
                }
                else
                {
                    throw e;
                }
            }
            finally
            {
                log.Debug(string.Format("Now in finally with {0}", TransactionOngoingDesIP));

                if (timer != null)
                {
                    timer.Dispose();
                    timer = null;
                }

                // Unlike the check at the top, this one tests the length first, so it cannot throw
                // from a short APDU inside finally.
                if (apdu.Length >= 4 && apdu.StartsWith(ControlField.ABORT.ToString()))
                {
                    TransactionOngoingDesIP = false;
                    log.Debug(string.Format("Setting TxOngoign to: {0}", TransactionOngoingDesIP));
                }
                // The delay runs even when an exception is propagating, so the caller waits before
                // it sees the error.
                if (delayBetweenCommands > 0)
                {
                    log.Info("Delay between commands: " + delayBetweenCommands);
                    Thread.Sleep(delayBetweenCommands);
                }
            }

            return response;
        }

        /// <summary>
        /// Sends the first command, with one retry after a pause. An ABORT APDU is held back 300 ms
        /// before its first attempt, then retried after a further 300 ms; a normal command is
        /// retried after 500 ms.
        /// </summary>
        private void FirstResendCmdOnAsynLayer(string apdu, string cmd)
        {
            if (!apdu.Equals(ApplicationLayer.GetAbortAPDU()))
            {
                if (!SendMessage(cmd))
                {
                    log.Warn("First send failed. Retrying in 500ms...");
                    Thread.Sleep(500);

                    if (!SendMessage(cmd))
                    {
                        throw new Exception("Can't send message to PT");
                    }
                }
            }
            else
            {
                log.Debug("ABORT has to wait 300ms...");
                Thread.Sleep(300);

                if (!SendMessage(cmd))
                {
                    log.Warn("Abort send failed. Retrying in 300ms...");
                    Thread.Sleep(300);

                    if (!SendMessage(cmd))
                    {
                        throw new Exception("Can't send message to PT");
                    }
                }

            }
        }

        internal override string GetCommand(string apdu)
        {
            return apdu;
        }

        /// <summary>
        /// Reads one frame: control field (two bytes), length byte, optional extended length, then
        /// that many data bytes. The frame goes to response.Parse, whose result becomes the new
        /// response. A failed read starts a fresh frame on the next attempt, so bytes already
        /// consumed by the failed attempt are not read again.
        /// </summary>
        internal override ZVTResponse ReceiveResponse(ZVTResponse response)
        {
            // Check for abort or invalid connection
            if (connectionAborted || connection == null || !connection.Connected)
            {
                throw new IOException("Connection is not active.");
            }

            for (int i = 0; i < MAX_BLOCKREPEATS; i++)
            {
                List<byte> byteList = new List<byte>();
                int length = 0;
                try
                {
                    // Read control field and length field
                    byteList.Add(ReadByte());
                    byteList.Add(ReadByte());
                    byte lengthFields = ReadByte();
                    byteList.Add(lengthFields);

                    // Determine length of data
                    if (lengthFields == 0xFF)
                    {
                        // A length byte of 0xFF means two more length bytes follow, low byte
                        // first. For example 0xFF 0x10 0x02 gives 0x02 << 8 | 0x10 = 528 data
                        // bytes.
                        byte lengthOne = ReadByte();
                        byte lengthTwo = ReadByte();
                        byteList.Add(lengthOne);
                        byteList.Add(lengthTwo);
                        length = lengthTwo << 8 | lengthOne;
                    }
                    else
                    {
                        length = lengthFields;
                    }

                    // Read data bytes
                    for (int j = 0; j < length; j++)
                    {
                        byteList.Add(ReadByte());
                    }

                    // Process response
                    byte[] rmsg = byteList.ToArray();
                    string answer = Converter.ByteArrayToHex(rmsg);
                    // Only the header and the length are logged, because the data may hold the card number.
                    log.Debug("[RECV] << " + answer.Substring(0, 4) + ", " + rmsg.Length + " bytes");
                    response.RetrievedValueFromComm = answer;
                    return response.Parse(rmsg);
                }
                catch (Exception e)
                {
                    // An intended abort, or a read on a socket that StopConnection has shut down,
                    // is rethrown at once with the message Execute looks for, and no retry is
                    // made.
                    if (connectionAborted || e.Message.Contains("A request to send or receive data was disallowed because the socket had already been shut down in that direction with a previous shutdown call."))
                    {
                        log.Debug("Receive aborted by user request.");
                        throw new IOException("Connection was aborted.", e); // Do not retry
                    }

                    log.Warn(string.Format("Receive attempt {0} failed: {1}", i + 1, e.Message));
                    // Only the last attempt turns the failure into ECRCommunicationException;
                    // earlier ones are logged and the loop reads again.
                    if (i == MAX_BLOCKREPEATS - 1)
                    {
                        throw new ECRCommunicationException("ReceiveResponse failed after max retries.", e);
                    }
                }
            }

            return null;
        }

        private byte ReadByte()
        {
            return ReadByte(timeout4);
        }

        /// <summary>
        /// A zero or negative timeout falls back to timeout4. Any read on a connection that is not
        /// established or has been aborted fails at once with the abort message.
        /// </summary>
        protected byte ReadByte(int timeout)
        {
            if (!connectionEstablished || connectionAborted)
            {
                throw new IOException("Connection was aborted.");
            }

            try
            {
                NetworkStream stream = connection.GetStream();
                stream.ReadTimeout = timeout > 0 ? timeout : timeout4;
                int result = stream.ReadByte();
                // ReadByte returns -1 when the peer has closed the stream; this becomes an
                // IOException, which ReceiveResponse retries unless the connection was aborted.
                if (result == -1)
                {
                    result = stream.ReadByte();
                    throw new IOException("End of stream reached.");
                }
                return (byte)result;
            }
            catch (IOException ioEx)
            {
                if (connectionAborted)
                {
                    log.Debug("Read aborted intentionally.");
                    throw new IOException("Connection was aborted during read.", ioEx);
                }
                // Rethrowing keeps the original IOException, so ReceiveResponse counts it as a
                // failed attempt.
                throw; // Other IO errors are retried by the caller
            }
        }

        /// <summary>
        /// Does nothing when no connection is marked established. Otherwise it sets the abort flag
        /// first, so reads in progress report an intended abort, then closes the stream and the
        /// client.
        /// </summary>
        internal override void CloseConnection()
        {
            if (!connectionEstablished)
            {
                return;
            }
            try
            {
                connectionAborted = true;
                log.Debug("Closing connection...");
                connection?.GetStream().Close();
                connection?.Close();
                log.Debug("Connection closed.");
            }
            catch (Exception e)
            {
                log.Warn("Error while closing connection: ", e.InnerException ?? e);
            }
            finally
            {
                connectionEstablished = false;
                log.Debug("Connection status set to false.");
                // Exactly one waiting InitConnection caller is released per close, even when
                // closing threw.
                lock (waitQueueLock) // Signal waiting threads
                {
                    if (connectionWaitQueue.Count > 0)
                    {
                        connectionWaitQueue.Dequeue().Set();
                    }
                }
            }
        }

        /// <summary>
        /// Shuts down both directions of the socket under connectionLock without closing it, so a
        /// read blocked in another thread fails and ends as an abort. Unlike CloseConnection, it
        /// releases no threads from the wait queue.
        /// </summary>
        public void StopConnection()
        {
            lock (connectionLock)
            {
                if (!connectionEstablished)
                {
                    return;
                }

                try
                {
                    connectionAborted = true; // Flag setzen
                    log.Debug("Stopping connection...");
                    // Shutdown makes later socket reads and writes fail; the socket itself stays
                    // open until CloseConnection.
                    connection?.Client.Shutdown(SocketShutdown.Both);
                    log.Debug("Connection stopped.");
                }
                catch (Exception e)
                {
                    log.Warn("Error while stopping connection: ", e.InnerException ?? e);
                }
                finally
                {
                    connectionEstablished = false;
                    log.Debug("Connection status set to false.");
                }
            }
        }

        /// <summary>
        /// If a connection is marked established, the caller waits for a CloseConnection signal
        /// before connecting. After the wait it checks again under connectionLock and returns false
        /// if a connection is still marked open; connect failures become ECRCommunicationException.
        /// </summary>
        internal override bool InitConnection()
        {
            ManualResetEvent waitHandle = null;

            // Warteschlange prüfen
            lock (waitQueueLock)
            {
                if (connectionEstablished)
                {
                    waitHandle = new ManualResetEvent(false);
                    connectionWaitQueue.Enqueue(waitHandle);
                }
            }

            // Falls in der Queue -> warten, bis Close() fertig ist
            if (waitHandle != null)
            {
                waitHandle.WaitOne();
                waitHandle.Close();
            }

            lock (connectionLock)
            {
                if (connectionEstablished)
                {
                    log.Debug("Already connected after wait.");
                    return false;
                }

                try
                {
                    // Clearing the abort flag before connecting lets ReadByte and SendMessage work
                    // on the new socket.
                    connectionAborted = false;
                    log.Debug("Connecting to " + host + ":" + port + "...");
                    connection = new TcpClient(host, port);
                    // Both socket timeouts use timeout4; ReadByte sets its own read timeout on the
                    // stream before each byte.
                    connection.SendTimeout = timeout4;
                    connection.ReceiveTimeout = timeout4;

                    if (connection.Connected)
                    {
                        connectionEstablished = true;
                        log.Debug("Connection successful.");
                        return true;
                    }
                }
                catch (Exception e)
                {
                    throw new ECRCommunicationException("Communication failed", e);
                }

                return false;
            }
        }

        /// <summary>
        /// cmd is a hex string converted to bytes before writing. Failures are logged and reported
        /// as false, never thrown, so callers decide whether to retry. The lock keeps sends from
        /// overlapping with connect or stop.
        /// </summary>
        internal override bool SendMessage(string cmd)
        {
            lock (connectionLock)
            {
                if (!connectionEstablished || connectionAborted || connection == null)
                {
                    return false;
                }

                try
                {
                    byte[] data = Converter.HexStringToByteArray(cmd);
                    log.Debug("[SEND - HEX] >> " + Converter.ByteArrayToHex(data));

                    // Get the network stream
                    NetworkStream stream = connection.GetStream();

                    // Send the message
                    stream.Write(data, 0, data.Length);
                    stream.Flush(); // Ensure the data is sent immediately

                    return true;
                }
                catch (Exception e)
                {
                    log.Warn("SendMessage failed: ", e);
                    return false;
                }
            }
        }

        /// <summary>
        /// Sends one message without retry and reads one frame; a failed send becomes an
        /// IOException rather than a false result.
        /// </summary>
        internal ZVTResponse ExecuteCommand(string cmd, ZVTResponse response)
        {
            if (!SendMessage(cmd))
            {
                throw new IOException("Failed to send message.");
            }
            return ReceiveResponse(response);
        }
    }
}

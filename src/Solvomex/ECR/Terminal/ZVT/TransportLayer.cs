using Solvomex.ECR.Terminal.Logger;
using LoggerAbstraction.Logger;
using System.Threading;

namespace Solvomex.ECR.Terminal.ZVT
{
    /// <summary>
    /// Carries ZVT APDUs to the terminal and its answers back. Execute sends a command, reads the
    /// terminal's acknowledgement, then reads and acknowledges each status or print message until
    /// a completion or abort message arrives. Timer T3 limits the wait for the acknowledgement,
    /// timer T4 the wait for each further message.
    /// </summary>
    internal abstract class TransportLayer
    {
        /// <summary>
        /// A block is sent or read at most this many times.
        /// </summary>
        protected const int MAX_BLOCKREPEATS = 3;

        /// <summary>
        /// Set while a command runs; the client clears it when the command has ended.
        /// </summary>
        internal static bool TRANSACTION_ONGOING = false;

        protected ILogger log;
        protected Timer timer;
        protected int timeout3;
        protected int timeout4;
        protected int delayBetweenCommands;
        internal bool connectionEstablished;

        protected TransportLayer(int timeout3, int timeout4, int delayBetweenCommands, string appenderId = "")
        {
            this.timeout3 = timeout3;
            this.timeout4 = timeout4;
            this.delayBetweenCommands = delayBetweenCommands;
            log = LogManager.GetLogger(appenderId);
        }

        internal virtual ZVTResponse Execute(string apdu, string appenderId = "")
        {
            log = LogManager.GetLogger(appenderId);
            TRANSACTION_ONGOING = true;
            ZVTResponse response = new ZVTResponse(appenderId);
            // Kept apart from the field, so an Abort's Execute on another thread keeps its own.
            Timer timer = null;
            try
            {
                if (!InitConnection())
                {
                    throw new ECRCommunicationException("Can't init connection!", null);
                }
                timer = new Timer(t3_Elapsed, null, timeout3, Timeout.Infinite);
                if (!SendMessage(GetCommand(apdu)))
                {
                    throw new ECRCommunicationException("Can't send message to PT", null);
                }
                // The terminal's acknowledgement 80 00 00, or 84 xx when it refuses the command.
                response = ReceiveResponse(response);
                timer.Dispose();

                // Logoff is answered with the acknowledgement only.
                if (!apdu.StartsWith(ControlField.LOGOFF.ToString()))
                {
                    timer = new Timer(t4_Elapsed, null, timeout4, Timeout.Infinite);
                    while (!response.IsCompletionMessage && !response.IsAbortMessage)
                    {
                        timer.Change(timeout4, Timeout.Infinite);
                        response = ReceiveResponse(response);
                        if (!SendMessage(GetMessageToSendToPT(apdu, response)))
                        {
                            throw new ECRCommunicationException("Can't send message to PT", null);
                        }
                    }
                }
                CloseConnection();
            }
            finally
            {
                if (timer != null)
                {
                    timer.Dispose();
                }
                if (delayBetweenCommands > 0)
                {
                    log.Info("Delay between commands: " + delayBetweenCommands);
                    Thread.Sleep(delayBetweenCommands);
                }
            }
            return response;
        }

        /// <summary>
        /// The ECR acknowledges each message of the terminal with 80 00 00.
        /// </summary>
        internal string GetMessageToSendToPT(string apdu, ZVTResponse response)
        {
            return GetCommand("800000");
        }

        /// <summary>
        /// T3 elapsed: the terminal did not acknowledge the command; closing the connection ends
        /// the pending read.
        /// </summary>
        protected void t3_Elapsed(object state)
        {
            log.Warn("Timeout T3 elapsed, no acknowledgement from PT.");
            CloseConnection();
        }

        /// <summary>
        /// T4 elapsed: the terminal sent nothing more within timeout4.
        /// </summary>
        protected void t4_Elapsed(object state)
        {
            log.Warn("Timeout T4 elapsed, no answer from PT.");
            CloseConnection();
        }

        /// <summary>
        /// Turns an APDU (hex text) into what is written to the line, as hex text.
        /// </summary>
        internal abstract string GetCommand(string apdu);

        /// <summary>
        /// Reads one message of the terminal and parses it into the response.
        /// </summary>
        internal abstract ZVTResponse ReceiveResponse(ZVTResponse response);

        internal abstract void CloseConnection();

        internal abstract bool InitConnection();

        internal abstract bool SendMessage(string cmd);
    }
}

using System;
using System.Text;

namespace Solvomex.ECR.Terminal.FDI
{
    /// <summary>
    /// Builds the messages that the cash register sends to the First Data terminal. A message is
    /// STX, a three-letter type, its fields in ASCII, ETX and the LRC, the XOR of every byte after
    /// STX up to and including ETX. Requests are "REQ" with a two-letter transaction code, the
    /// amount in cents as 12 digits, 'Y' or 'N' for printing on the ECR, and the reference.
    /// </summary>
    static class OpenProt
    {
        const byte STX = 0x02;
        const byte ETX = 0x03;
        const byte ACK = 0x06;
        const byte EOT = 0x04;

        internal const string PURCHASE = "PU";
        internal const string REFUND = "RF";
        internal const string VOID = "VD";
        internal const string BATCH_TOTALS = "BT";

        public static string AppenderId { get; set; }

        /// <summary>
        /// Asks the terminal with the given device id to listen; it answers with ENQ.
        /// </summary>
        public static byte[] GetInitMessage(string deviceId)
        {
            return GetMessage("INI" + deviceId.PadLeft(2, '0'));
        }

        public static byte[] GetPurchaseMessage(decimal amount, bool ecrPrinting, string reference)
        {
            return GetRequest(PURCHASE, amount, ecrPrinting, reference);
        }

        public static byte[] GetRefundMessage(decimal amount, bool ecrPrinting, string reference)
        {
            return GetRequest(REFUND, amount, ecrPrinting, reference);
        }

        public static byte[] GetVoidMessage(decimal amount, bool ecrPrinting)
        {
            return GetRequest(VOID, amount, ecrPrinting, "");
        }

        public static byte[] GetBatchTotals(bool ecrPrinting)
        {
            return GetRequest(BATCH_TOTALS, 0, ecrPrinting, "");
        }

        /// <summary>
        /// The cash register acknowledges each chunk of the terminal with a single ACK.
        /// </summary>
        public static byte[] GetAcknowledgeMessage()
        {
            return new byte[] { ACK };
        }

        /// <summary>
        /// EOT ends the session before the port is closed.
        /// </summary>
        public static byte[] GetClosingMessage()
        {
            return new byte[] { EOT };
        }

        private static byte[] GetRequest(string transactionCode, decimal amount, bool ecrPrinting, string reference)
        {
            // 12.34 gives 000000001234
            string cents = ((long)(amount * 100M)).ToString("000000000000");
            return GetMessage("REQ" + transactionCode + cents + (ecrPrinting ? "Y" : "N") + reference);
        }

        private static byte[] GetMessage(string text)
        {
            byte[] message = new byte[text.Length + 3];
            message[0] = STX;
            Encoding.ASCII.GetBytes(text, 0, text.Length, message, 1);
            message[text.Length + 1] = ETX;
            byte lrc = 0;
            for (int i = 1; i <= text.Length + 1; i++)
            {
                lrc ^= message[i];
            }
            message[text.Length + 2] = lrc;
            return message;
        }
    }
}

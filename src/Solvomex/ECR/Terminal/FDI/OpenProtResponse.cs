using Solvomex.ECR.Terminal.Logger;
using System;
using System.Globalization;
using System.Text;

namespace Solvomex.ECR.Terminal.FDI
{
    /// <summary>
    /// One chunk received from the First Data terminal: STX, a three-letter type, the fields and
    /// ETX. "MES" carries a status text for the cash register (ResponseCode "*"). "RS2" carries
    /// the result: response code (2, "00" is approved), transaction code (2), amount in cents
    /// (12), receipt number (6), chunk number (2), at index 28 'N' while more chunks follow, else
    /// 'Y', then separated by FS the response text, terminal id, card brand, card number,
    /// authorisation code and date and time (yyyyMMddHHmmss).
    /// </summary>
    public class OpenProtResponse : Response
    {
        const byte ETX = 0x03;
        const char FS = (char)0x1C;

        public OpenProtResponse(byte[] chunk)
        {
            log = LogManager.GetLogger(OpenProt.AppenderId);
            int end = Array.IndexOf(chunk, ETX);
            string message = Encoding.ASCII.GetString(chunk, 0, end);
            string type = message.Substring(1, 3);

            if (type == "MES")
            {
                ResponseCode = "*";
                ResponseText = message.Substring(4);
            }
            else if (type == "RS2")
            {
                ResponseCode = message.Substring(4, 2);
                IsOk = ResponseCode == "00";
                Amount = long.Parse(message.Substring(8, 12)) / 100d;
                ReceiptNo = message.Substring(20, 6);
                STAN = ReceiptNo;
                string[] fields = message.Substring(29).Split(FS);
                ResponseText = fields[0];
                Terminal = fields[1];
                Brand = fields[2];
                PAN = fields[3];
                AuthCode = fields[4];
                TransactionDate = DateTime.ParseExact(fields[5], "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            }
            else
            {
                log.Warn("Unknown message from terminal: " + message);
            }
        }
    }
}

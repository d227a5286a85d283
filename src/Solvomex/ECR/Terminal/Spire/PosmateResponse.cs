/*
 * Builds an always-successful response from a card-read message. The track text lies between the
 * first ';' and the next character with hex code 1F, and it is split into PAN and expiry.
 */
using Solvomex.ECR.Terminal.Logger;
using LoggerAbstraction.Logger;
using System;
using Solvomex.ECR.Terminal.Helper;

namespace Solvomex.ECR.Terminal.Spire
{
    public class PosmateResponse : Solvomex.ECR.Terminal.Response
    {
        private static ILogger _log { get { return LogManager.GetLogger(AppenderId); } }

        public static string AppenderId { get; set; }

        public PosmateResponse(string transactionId, string message)
        {
            int start = message.IndexOf(';');
            int end = message.IndexOf(Converter.HexStringToUnicode("1F"), start, StringComparison.Ordinal);

            _log.DebugFormat("{0}/{1}", start, end);

            // Steps past the ';' and also drops the character just before the separator. For
            // "x;4111=2512?" followed by that separator, the track is "4111=2512", which gives PAN
            // "4111" and expiry "2512".
            end--;
            start++;

            string track = message.Substring(start, end - start);

            TransactionId = transactionId;
            TransactionDate = DateTime.Now;

            if (!string.IsNullOrEmpty(track))
            {
                // Logs the track with all but its last four characters masked.
                _log.Debug(StringHelper.MaskInput(track, 4));
                PAN = track.Split('=')[0];
                Expiry = track.Split('=')[1].Substring(0, 4);
            }

            IsOk = true;
            ResponseCode = "0";
            ResponseText = "OK";
        }
    }
}

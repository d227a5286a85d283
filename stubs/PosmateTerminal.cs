// Stand-in for a Posmate card reader on a serial line (not the library). It serves a pseudo-terminal
// whose /dev/pts path the library opens. Frames are STX, ASCII text, ETX and the LRC (XOR of every
// byte after STX up to and including ETX); each frame read is acknowledged with ACK (06), and each
// frame written waits for the ECR's ACK before anything else is sent. A text starts with a two-digit
// message identifier (the decimal value of the identifier byte, e.g. "49" for '1') and a one-digit
// sequence number.
//
// Purchase ("41<seq>132"): status prompts "49<seq><status>" that the ECR confirms with "49<seq>0",
// then for a chip card the transaction-OK message "52<seq>00", which the ECR answers with "52<seq>00";
// for a swiped card the track data "53<seq><track 2, 40 characters>", the ECR's amount step
// "53<seq>0<cents><FS>0", a PIN prompt and the track data again, now with the amount.
// Abort ("48<seq>11") is only acknowledged.
using System.Collections.Generic;

namespace TerminalStubs
{
    public sealed class PosmateTerminal : SerialStandIn
    {
        public enum CardKind { Chip, Swiped }

        private const char FS = (char)0x1C;
        private const char US = (char)0x1F;

        private readonly List<string> received = new List<string>();
        private int sequence;

        /// <summary>
        /// The card presented at the next purchase.
        /// </summary>
        public CardKind Card { get; set; }

        /// <summary>
        /// The test card: PAN, expiry (YYMM) and service code written on its track 2.
        /// </summary>
        public string Pan { get; set; }
        public string Expiry { get; set; }
        public string ServiceCode { get; set; }

        /// <summary>
        /// Amount in cents of the last swiped purchase, as the ECR sent it in its amount step.
        /// </summary>
        public long LastAmount { get; private set; }

        public PosmateTerminal()
        {
            Card = CardKind.Chip;
            Pan = "4761739001010119";
            Expiry = "2812";
            ServiceCode = "201";
            Start();
        }

        /// <summary>
        /// Texts of the frames received from the ECR, in order.
        /// </summary>
        public List<string> Received
        {
            get { lock (received) { return new List<string>(received); } }
        }

        /// <summary>
        /// Track 2 as the magnetic stripe holds it: ';' PAN '=' YYMM service code, discretionary
        /// digits, '?', 40 characters in all.
        /// </summary>
        public string Track2()
        {
            string track = ";" + Pan + "=" + Expiry + ServiceCode;
            return track.PadRight(39, '0') + "?";
        }

        protected override void Serve()
        {
            string text;
            while ((text = ReadFrame()) != null)
            {
                if (text.Length < 2)
                {
                    continue;
                }
                if (text.StartsWith("41") && text.EndsWith("132"))
                {
                    sequence = 1;
                    if (Card == CardKind.Chip)
                    {
                        ServeChip();
                    }
                    else
                    {
                        ServeSwiped();
                    }
                }
            }
        }

        private void ServeChip()
        {
            if (!Prompt("A0") || !Prompt("B0") || !Prompt("E0") || !SendFrame("52" + sequence + "00"))
            {
                return;
            }
            // "52<seq>00" confirms the result. The ECR closes its port right after it without
            // waiting, so it is not acknowledged.
            ReadFrame(false);
        }

        private void ServeSwiped()
        {
            if (!Prompt("A0"))
            {
                return;
            }
            string prefix = "53" + sequence;
            if (!SendFrame(prefix + Track2()))
            {
                return;
            }
            string step = ReadFrame();
            int fs = step == null ? -1 : step.IndexOf(FS);
            long cents;
            if (fs < 4 || !step.StartsWith(prefix + "0") || !long.TryParse(step.Substring(4, fs - 4), out cents))
            {
                return;
            }
            LastAmount = cents;
            sequence = sequence % 9 + 1;
            if (!Prompt("B0"))
            {
                return;
            }
            string track = Track2();
            byte lrc = 0;
            foreach (char c in track)
            {
                lrc ^= (byte)c;
            }
            char trackLrc = (char)('0' + (lrc & 0x0F));
            SendFrame("53" + sequence + "0" + track + trackLrc + US + cents.ToString("000000000000"));
        }

        /// <summary>
        /// Sends a status prompt and reads the ECR's confirmation "49<seq>0".
        /// </summary>
        private bool Prompt(string status)
        {
            string prefix = "49" + sequence;
            if (!SendFrame(prefix + status))
            {
                return false;
            }
            string answer = ReadFrame();
            sequence = sequence % 9 + 1;
            return answer == prefix + "0";
        }

        private string ReadFrame()
        {
            return ReadFrame(true);
        }

        /// <summary>
        /// Reads the next frame, checks its LRC and acknowledges it (NAK when the LRC is wrong).
        /// Null when the pseudo-terminal is closed.
        /// </summary>
        private string ReadFrame(bool acknowledge)
        {
            while (true)
            {
                int b;
                while ((b = Read()) != STX)
                {
                    if (b < 0)
                    {
                        return null;
                    }
                }
                bool lrcOk;
                string text = ReadFrameRest(out lrcOk);
                if (text == null)
                {
                    return null;
                }
                if (!lrcOk)
                {
                    continue;
                }
                lock (received)
                {
                    received.Add(text);
                }
                if (acknowledge)
                {
                    Send(new byte[] { ACK });
                }
                return text;
            }
        }
    }
}

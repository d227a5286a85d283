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
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace TerminalStubs
{
    public sealed class PosmateTerminal : IDisposable
    {
        public enum CardKind { Chip, Swiped }

        private const byte STX = 0x02;
        private const byte ETX = 0x03;
        private const byte ACK = 0x06;
        private const byte NAK = 0x15;
        private const char FS = (char)0x1C;
        private const char US = (char)0x1F;
        private const int O_RDWR = 2;
        private const int O_NOCTTY = 0x100;

        [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)] private static extern int close(int fd);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);

        private readonly PseudoTerminal pty = new PseudoTerminal();
        // A handle on the library's side of the pseudo-terminal, opened before the library opens
        // its port; a byte written to it wakes the serving thread when the stand-in is disposed.
        private readonly int wake;
        private readonly Thread thread;
        private volatile bool ended;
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

        public string Path { get { return pty.Path; } }

        public PosmateTerminal()
        {
            Card = CardKind.Chip;
            Pan = "4761739001010119";
            Expiry = "2812";
            ServiceCode = "201";
            wake = open(pty.Path, O_RDWR | O_NOCTTY);
            thread = new Thread(Serve);
            thread.IsBackground = true;
            thread.Start();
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

        private void Serve()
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
            if (!Prompt("A0") || !Prompt("B0") || !Prompt("E0") || !Tell("52" + sequence + "00"))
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
            if (!Tell(prefix + Track2()))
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
            Tell("53" + sequence + "0" + track + trackLrc + US + cents.ToString("000000000000"));
        }

        /// <summary>
        /// Sends a status prompt and reads the ECR's confirmation "49<seq>0".
        /// </summary>
        private bool Prompt(string status)
        {
            string prefix = "49" + sequence;
            if (!Tell(prefix + status))
            {
                return false;
            }
            string answer = ReadFrame();
            sequence = sequence % 9 + 1;
            return answer == prefix + "0";
        }

        /// <summary>
        /// Writes one frame in a single write and waits for the ECR's ACK.
        /// </summary>
        private bool Tell(string text)
        {
            byte[] frame = new byte[text.Length + 3];
            frame[0] = STX;
            Encoding.ASCII.GetBytes(text, 0, text.Length, frame, 1);
            frame[text.Length + 1] = ETX;
            for (int i = 1; i <= text.Length + 1; i++)
            {
                frame[text.Length + 2] ^= frame[i];
            }
            Send(frame);
            return Read() == ACK;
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
                StringBuilder text = new StringBuilder();
                byte lrc = 0;
                while ((b = Read()) != ETX)
                {
                    if (b < 0)
                    {
                        return null;
                    }
                    text.Append((char)b);
                    lrc ^= (byte)b;
                }
                lrc ^= ETX;
                b = Read();
                if (b < 0)
                {
                    return null;
                }
                if (b != lrc)
                {
                    Send(new byte[] { NAK });
                    continue;
                }
                lock (received)
                {
                    received.Add(text.ToString());
                }
                if (acknowledge)
                {
                    Send(new byte[] { ACK });
                }
                return text.ToString();
            }
        }

        private int Read()
        {
            int b = ended ? -1 : pty.ReadByte();
            if (b < 0 || ended)
            {
                ended = true;
                return -1;
            }
            return b;
        }

        private void Send(byte[] data)
        {
            try
            {
                if (!ended)
                {
                    pty.Write(data);
                }
            }
            catch (InvalidOperationException)
            {
                ended = true;
            }
        }

        /// <summary>
        /// Ends the serving thread before the pseudo-terminal is closed, so that it never touches
        /// a closed (and maybe reused) file descriptor.
        /// </summary>
        public void Dispose()
        {
            ended = true;
            write(wake, new byte[] { 0 }, (IntPtr)1);
            thread.Join(2000);
            close(wake);
            pty.Dispose();
        }
    }
}

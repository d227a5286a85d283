// Stand-in for a First Data payment terminal speaking OpenProt on a serial line (not the library).
// It serves a pseudo-terminal whose /dev/pts path the library opens. Frames are STX, a three-letter
// type, ASCII fields, ETX and the LRC (XOR of every byte after STX up to and including ETX).
//
// A session: the ECR sends "INI<device id, 2 digits>", answered with ENQ (05) when the id is this
// terminal's (else NAK); the request "REQ<code 2><cents 12><print Y/N><reference>" is acknowledged
// (06); then come status chunks "MES<text>" and the result "RS2<rc 2><code 2><cents 12><receipt 6>
// <chunk 2><'N' while more chunks follow, else 'Y'><text> FS <terminal id> FS <brand> FS <masked
// card number> FS <auth code> FS <yyyyMMddHHmmss>", each acknowledged by the ECR; EOT (04) ends the
// session. Codes: PU purchase (declined with 05 above the limit), RF refund, VD void of the last
// approved purchase of that amount, BT batch totals (one 'N' chunk per transaction code it
// approved, then the total).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace TerminalStubs
{
    public sealed class FirstDataTerminal : IDisposable
    {
        private const byte STX = 0x02;
        private const byte ETX = 0x03;
        private const byte EOT = 0x04;
        private const byte ENQ = 0x05;
        private const byte ACK = 0x06;
        private const byte NAK = 0x15;
        private const char FS = (char)0x1C;
        private const int O_RDWR = 2;
        private const int O_NOCTTY = 0x100;
        private const ulong FIONREAD = 0x541B;

        [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)] private static extern int close(int fd);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc", SetLastError = true)] private static extern int ioctl(int fd, ulong request, out int count);

        /// <summary>
        /// One approved transaction: code (PU, RF, VD) and amount in cents.
        /// </summary>
        private sealed class Booking
        {
            public string Code;
            public long Cents;
            public bool Voided;
        }

        private readonly PseudoTerminal pty = new PseudoTerminal();
        // A second handle on the library's side of the pseudo-terminal, to see how many bytes the
        // library has not read yet, and to wake the serving thread when the stand-in is disposed.
        // Opened before the library opens its port.
        private readonly int watch;
        private readonly Thread thread;
        private volatile bool ended;
        private readonly List<Booking> bookings = new List<Booking>();
        private readonly List<string> requests = new List<string>();
        private int receiptNo;
        private int chunksSent;
        private int chunksAcknowledged;
        private int sessionsClosed;

        public int DeviceId { get; set; }
        public string TerminalId { get; set; }
        public string Brand { get; set; }
        public string Pan { get; set; }

        /// <summary>
        /// Purchases above this many cents are declined with response code 05.
        /// </summary>
        public long LimitCents { get; set; }

        public string Path { get { return pty.Path; } }

        public FirstDataTerminal()
        {
            DeviceId = 1;
            TerminalId = "52500071";
            Brand = "VISA";
            Pan = "4761739001010119";
            LimitCents = 10000;
            watch = open(pty.Path, O_RDWR | O_NOCTTY);
            thread = new Thread(Serve);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Texts of the requests received (e.g. "REQPU000000001250N4711").
        /// </summary>
        public List<string> Requests
        {
            get { lock (requests) { return new List<string>(requests); } }
        }

        public int ChunksSent { get { return chunksSent; } }
        public int ChunksAcknowledged { get { return chunksAcknowledged; } }

        /// <summary>
        /// Sessions the ECR ended with EOT.
        /// </summary>
        public int SessionsClosed { get { return sessionsClosed; } }

        private void Serve()
        {
            while (true)
            {
                int b = Read();
                if (b < 0)
                {
                    return;
                }
                if (b == EOT)
                {
                    Interlocked.Increment(ref sessionsClosed);
                    continue;
                }
                if (b != STX)
                {
                    continue;
                }
                string text = ReadFrameRest();
                if (text == null)
                {
                    return;
                }
                if (text.Length == 0)
                {
                    continue;
                }
                if (text.StartsWith("INI"))
                {
                    int id;
                    bool mine = int.TryParse(text.Substring(3), out id) && id == DeviceId;
                    Send(new byte[] { mine ? ENQ : NAK });
                }
                else if (text.StartsWith("REQ") && text.Length >= 18)
                {
                    Send(new byte[] { ACK });
                    lock (requests)
                    {
                        requests.Add(text);
                    }
                    WaitUntilRead();
                    Handle(text.Substring(3, 2), long.Parse(text.Substring(5, 12)));
                }
                else
                {
                    Send(new byte[] { NAK });
                }
            }
        }

        private void Handle(string code, long cents)
        {
            int receipt = ++receiptNo;
            if (code == "BT")
            {
                BatchTotals(receipt);
                return;
            }
            Booking original = bookings.FindLast(x => x.Code == "PU" && x.Cents == cents && !x.Voided);
            // Response code and text of a refusal, null when approved.
            string refusal = code == "PU" && cents > LimitCents ? "05DECLINED"
                : code == "VD" && original == null ? "12NO ORIGINAL"
                : code != "PU" && code != "RF" && code != "VD" ? "12INVALID TRANSACTION" : null;
            bool shown = code == "PU" ? Status("Insert card") && Status("Enter PIN")
                : Status(code == "RF" ? "Insert card" : "Processing");
            if (!shown)
            {
                return;
            }
            if (refusal != null)
            {
                Result(refusal.Substring(0, 2), code, cents, receipt, 1, true, refusal.Substring(2), false);
                return;
            }
            if (code == "VD")
            {
                original.Voided = true;
            }
            Book(code, cents);
            Result("00", code, cents, receipt, 1, true, "APPROVED", true);
        }

        /// <summary>
        /// One 'N' chunk per transaction code with its count and sum, then the total of all.
        /// </summary>
        private void BatchTotals(int receipt)
        {
            if (!Status("Printing totals"))
            {
                return;
            }
            int chunk = 1;
            long total = 0;
            int count = 0;
            foreach (string code in new string[] { "PU", "RF", "VD" })
            {
                long sum = 0;
                int n = 0;
                foreach (Booking booking in bookings)
                {
                    if (booking.Code == code)
                    {
                        sum += booking.Cents;
                        n++;
                    }
                }
                if (n == 0)
                {
                    continue;
                }
                if (!Result("00", code, sum, receipt, chunk++, false, code + " " + n, false))
                {
                    return;
                }
                total += sum;
                count += n;
            }
            Result("00", "BT", total, receipt, chunk, true, "TOTAL " + count, false);
        }

        private void Book(string code, long cents)
        {
            Booking booking = new Booking();
            booking.Code = code;
            booking.Cents = cents;
            bookings.Add(booking);
        }

        private bool Status(string text)
        {
            return Chunk("MES" + text);
        }

        private bool Result(string rc, string code, long cents, int receipt, int chunk, bool last, string text, bool card)
        {
            string auth = card ? ((receipt * 7919L + cents) % 1000000).ToString("000000") : "";
            string masked = card ? new string('*', Pan.Length - 4) + Pan.Substring(Pan.Length - 4) : "";
            return Chunk("RS2" + rc + code + cents.ToString("000000000000") + receipt.ToString("000000")
                + chunk.ToString("00") + (last ? "Y" : "N") + text + FS + TerminalId + FS + (card ? Brand : "")
                + FS + masked + FS + auth + FS + DateTime.Now.ToString("yyyyMMddHHmmss"));
        }

        /// <summary>
        /// Writes one chunk in a single write and waits for the ECR's ACK.
        /// </summary>
        private bool Chunk(string text)
        {
            byte[] frame = new byte[text.Length + 3];
            frame[0] = STX;
            Encoding.ASCII.GetBytes(text, 0, text.Length, frame, 1);
            frame[text.Length + 1] = ETX;
            for (int i = 1; i <= text.Length + 1; i++)
            {
                frame[text.Length + 2] ^= frame[i];
            }
            Interlocked.Increment(ref chunksSent);
            Send(frame);
            if (Read() != ACK)
            {
                return false;
            }
            Interlocked.Increment(ref chunksAcknowledged);
            return true;
        }

        /// <summary>
        /// The ECR reads the ACK of its request together with whatever else is already buffered,
        /// so the first chunk waits until the ACK has been read, like a terminal waiting for a card.
        /// </summary>
        private void WaitUntilRead()
        {
            int pending;
            for (int i = 0; i < 200 && !ended && ioctl(watch, FIONREAD, out pending) == 0 && pending > 0; i++)
            {
                Thread.Sleep(10);
            }
            Thread.Sleep(50);
        }

        /// <summary>
        /// Reads a frame after its STX and checks the LRC. Null when the pseudo-terminal is closed,
        /// empty after a wrong LRC (answered with NAK).
        /// </summary>
        private string ReadFrameRest()
        {
            StringBuilder text = new StringBuilder();
            byte lrc = 0;
            int b;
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
                return "";
            }
            return text.ToString();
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
            write(watch, new byte[] { 0 }, (IntPtr)1);
            thread.Join(2000);
            close(watch);
            pty.Dispose();
        }
    }
}

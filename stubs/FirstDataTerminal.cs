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
using System.Threading;

namespace TerminalStubs
{
    public sealed class FirstDataTerminal : SerialStandIn
    {
        private const byte EOT = 0x04;
        private const byte ENQ = 0x05;
        private const char FS = (char)0x1C;

        /// <summary>
        /// One approved transaction: code (PU, RF, VD) and amount in cents.
        /// </summary>
        private sealed class Booking
        {
            public string Code;
            public long Cents;
            public bool Voided;
        }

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

        /// <summary>
        /// Whether a card is presented at a purchase; without one the terminal waits after
        /// "Insert card" and sends nothing more.
        /// </summary>
        public bool CardPresented { get; set; }

        public FirstDataTerminal()
        {
            CardPresented = true;
            DeviceId = 1;
            TerminalId = "52500071";
            Brand = "VISA";
            Pan = "4761739001010119";
            LimitCents = 10000;
            Start();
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

        protected override void Serve()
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
                bool lrcOk;
                string text = ReadFrameRest(out lrcOk);
                if (text == null)
                {
                    return;
                }
                if (!lrcOk || text.Length == 0)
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
            bool shown = code == "PU" ? Status("Insert card") && CardPresented && Status("Enter PIN")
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
            Interlocked.Increment(ref chunksSent);
            if (!SendFrame(text))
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
            for (int i = 0; i < 200 && !ended && pty.PendingForLibrary() > 0; i++)
            {
                Thread.Sleep(10);
            }
            Thread.Sleep(50);
        }
    }
}

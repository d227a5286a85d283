// Stand-in for a ZVT payment terminal (not the library): serves the cash register over TCP/IP on
// 127.0.0.1 and over a pseudo-terminal as its serial line, and answers each command from what it
// is sent. It acknowledges a command with 80 00 00, then sends its messages (intermediate status
// 04 FF, status information 04 0F, print text blocks 06 D3, completion 06 0F or abort 06 1E) one
// by one, each time waiting for the cash register's 80 00 00. It holds an amount limit, counts
// trace and receipt numbers, keeps the turnover, open pre-authorisations, a voucher and a points
// balance, and reports the terminal id 52500071, which is not one of the library maker's.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TerminalStubs
{
    /// <summary>
    /// A command of the cash register as the stand-in read it.
    /// </summary>
    public sealed class ZvtRequest
    {
        /// <summary>
        /// Control field as hex, e.g. "0601"; amounts in units, currency codes as sent ("0978").
        /// </summary>
        public string Command { get; internal set; }
        public decimal Amount { get; internal set; }
        public string Currency { get; internal set; }
        public string ReceiptNo { get; internal set; }
        public string ConfigByte { get; internal set; }
        /// <summary>
        /// Values of the TLV container by tag, as hex; constructed tags are opened.
        /// </summary>
        public Dictionary<int, string> Tags { get; } = new Dictionary<int, string>();

        public string Text(int tag)
        {
            string hex;
            return Tags.TryGetValue(tag, out hex) ? Encoding.ASCII.GetString(ZvtTerminal.Hex(hex)) : null;
        }
    }

    public sealed class ZvtTerminal : IDisposable
    {
        public const string TerminalId = "52500071";
        public const string SoftwareVersion = "ZVT-STANDIN 1.4";
        /// <summary>
        /// Payments above the limit are declined with result code C3; age checks are answered for
        /// the test card's holder.
        /// </summary>
        public const decimal Limit = 1000.00m;
        public const int HolderAge = 17;
        private const string Pan = "476173EEEEEE0010";
        private const string Expiry = "2912";
        private const string CardName = "TEST DEBIT";
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private const byte Approved = 0x00;
        private const byte AbortedByCashRegister = 0x6C;
        private const byte CreditNotSufficient = 0x71;
        private const byte FunctionNotPossible = 0x83;
        private const byte ReversalNotPossible = 0xB5;
        private const byte PreAuthAmountWrong = 0xB7;
        private const byte PreAuthError = 0xB8;
        private const byte MaximumAmountExceeded = 0xC3;

        private sealed class Transaction
        {
            public string Kind;
            public string Currency;
            public decimal Amount;
            public int Trace;
            public int ReceiptNo;
            public DateTime Time;
            public byte Result;
            public bool Reversed;
            public List<string> Extra = new List<string>();
        }

        private readonly object sync = new object();
        private readonly List<Transaction> journal = new List<Transaction>();
        private readonly Dictionary<string, Transaction> preAuths = new Dictionary<string, Transaction>();
        private readonly List<IDisposable> open = new List<IDisposable>();
        private TcpListener listener;
        private int trace;
        private int receiptNo;
        private int payments;

        public int Port { get; private set; }
        public ZvtRequest LastRequest { get; private set; }
        public ZvtRequest LastRegistration { get; private set; }
        public int Commands { get; private set; }
        public int Registrations { get; private set; }
        /// <summary>
        /// Sum of the approved payments and book totals since the last end of day.
        /// </summary>
        public decimal Turnover { get; private set; }
        public decimal VoucherBalance { get; private set; }
        public int Points { get; private set; }
        /// <summary>
        /// Set by the caller: a payment then only shows "insert card" (04 FF 0A) and waits, until
        /// the line is closed or the cash register's next command (an abort, 06 B0) arrives.
        /// </summary>
        public bool WaitForCard { get; set; }

        public string LastReceiptNo
        {
            get { return receiptNo.ToString("0000"); }
        }

        /// <summary>
        /// Listens on 127.0.0.1; port 0 takes any free port. Returns the bound port.
        /// </summary>
        public int ListenTcp(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Start(AcceptLoop);
            return Port;
        }

        /// <summary>
        /// Opens a pseudo-terminal as the serial line; returns its /dev/pts path.
        /// </summary>
        public string OpenSerial()
        {
            PseudoTerminal line = new PseudoTerminal();
            lock (open)
            {
                open.Add(line);
            }
            Start(() => Serve(new ZvtSerialLink(line)));
            return line.Path;
        }

        public void Dispose()
        {
            if (listener != null)
            {
                listener.Stop();
            }
            lock (open)
            {
                open.ForEach(item => item.Dispose());
                open.Clear();
            }
        }

        private static void Start(ThreadStart work)
        {
            Thread thread = new Thread(work);
            thread.IsBackground = true;
            thread.Start();
        }

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    lock (open)
                    {
                        open.Add(client);
                    }
                    Start(() =>
                    {
                        using (client)
                        {
                            Serve(new ZvtTcpLink(client));
                        }
                    });
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        /// <summary>
        /// Per command: acknowledge it (or refuse it with 84 83), then send each message and read
        /// the cash register's acknowledgement of it.
        /// </summary>
        private void Serve(ZvtLink link)
        {
            try
            {
                byte[] command;
                while ((command = link.Receive()) != null)
                {
                    List<byte[]> messages;
                    lock (sync)
                    {
                        messages = Handle(Parse(command));
                    }
                    if (messages == null)
                    {
                        link.Send(Join(0x84, FunctionNotPossible, 0x00));
                        continue;
                    }
                    link.Send(Join(0x80, 0x00, 0x00));
                    foreach (byte[] message in messages)
                    {
                        link.Send(message);
                        if (link.Receive() == null)
                        {
                            return;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // The line was closed.
            }
        }

        private List<byte[]> Handle(ZvtRequest request)
        {
            LastRequest = request;
            Commands++;
            string loyalty;
            request.Tags.TryGetValue(0xC1, out loyalty);
            switch (request.Command)
            {
                case "0600":
                    Registrations++;
                    LastRegistration = request;
                    return Messages(Completion());
                case "0602":
                    return Messages();
                case "0501":
                    return Messages(StatusEnquiryCompletion());
                case "0670":
                    return Messages(Completion());
                case "06B0":
                    // Like a terminal, it takes a moment to stop its card reader.
                    Thread.Sleep(500);
                    return Messages(Message(0x06, 0x1E, Join(AbortedByCashRegister)));
                case "0601":
                    if (WaitForCard)
                    {
                        return Messages(Message(0x04, 0xFF, Join(0x0A)));
                    }
                    return loyalty == "4D53" ? PayFromVoucher(request) : Payment(request);
                case "0631":
                    if (loyalty == "474C" || loyalty == "4D57")
                    {
                        return Credit(request, loyalty == "474C");
                    }
                    return CardAnswer(NewTransaction("REFUND", request, request.Amount > Limit ? MaximumAmountExceeded : Approved), new byte[0]);
                case "0630":
                    return Reversal(request);
                case "0622":
                    Transaction t = NewTransaction("PRE-AUTHORISATION", request, request.Amount > Limit ? MaximumAmountExceeded : Approved);
                    if (t.Result == Approved)
                    {
                        preAuths[t.Trace.ToString("000000")] = t;
                    }
                    return CardAnswer(t, new byte[0]);
                case "0624":
                case "0625":
                    return PreAuthorisationFollowUp(request);
                case "0603":
                    return Balance(request);
                case "0610":
                case "0650":
                    return Totals(request.Command == "0650");
                case "0620":
                    return RepeatReceipt();
                default:
                    return null;
            }
        }

        /// <summary>
        /// Authorisation: declined above the limit; tip and cashback are echoed, and an age check
        /// is answered against the holder's age.
        /// </summary>
        private List<byte[]> Payment(ZvtRequest request)
        {
            Transaction t = NewTransaction("PAYMENT", request, request.Amount > Limit ? MaximumAmountExceeded : Approved);
            List<byte> tlv = new List<byte>();
            string value;
            if (request.Tags.TryGetValue(0x1F36, out value))
            {
                tlv.AddRange(Tlv(0x1F36, Hex(value)));
                t.Extra.Add("INCL. TIP " + Money(t.Currency, AmountOf(value)));
            }
            if (request.Tags.TryGetValue(0x1F25, out value))
            {
                tlv.AddRange(Tlv(0x1F25, Hex(value)));
                t.Extra.Add("INCL. CASHBACK " + Money(t.Currency, AmountOf(value)));
            }
            if (request.Tags.TryGetValue(0x1F6B, out value))
            {
                int age = int.Parse(value, Inv);
                bool reached = HolderAge >= age;
                tlv.AddRange(Tlv(0x1F6C, Join(reached ? 0x01 : 0x00)));
                t.Extra.Add("AGE " + age + (reached ? " REACHED" : " NOT REACHED"));
            }
            if (t.Result == Approved)
            {
                Turnover += t.Amount;
                payments++;
            }
            return CardAnswer(t, tlv.ToArray());
        }

        /// <summary>
        /// Reverses an approved payment named by its receipt number, once.
        /// </summary>
        private List<byte[]> Reversal(ZvtRequest request)
        {
            Transaction original = journal.Find(x => x.Kind == "PAYMENT" && x.Result == Approved && !x.Reversed &&
                x.ReceiptNo.ToString("0000") == request.ReceiptNo);
            if (original == null)
            {
                return Messages(StatusInformation(ReversalNotPossible, null, new byte[0]), Message(0x06, 0x1E, Join(ReversalNotPossible)));
            }
            original.Reversed = true;
            Turnover -= original.Amount;
            payments--;
            request.Amount = original.Amount;
            request.Currency = original.Currency;
            Transaction t = NewTransaction("REVERSAL", request, Approved);
            t.Extra.Add("OF RECEIPT " + original.ReceiptNo.ToString("0000"));
            return CardAnswer(t, new byte[0]);
        }

        /// <summary>
        /// Book total (06 24) or reversal (06 25) of a pre-authorisation named by its trace number
        /// in tag 1F2B; a book total may take up to the reserved amount.
        /// </summary>
        private List<byte[]> PreAuthorisationFollowUp(ZvtRequest request)
        {
            bool bookTotal = request.Command == "0624";
            string originalTrace;
            Transaction original = null;
            if (request.Tags.TryGetValue(0x1F2B, out originalTrace))
            {
                preAuths.TryGetValue(originalTrace, out original);
            }
            byte result = original == null ? PreAuthError : request.Amount > original.Amount ? PreAuthAmountWrong : Approved;
            if (result == Approved)
            {
                preAuths.Remove(originalTrace);
                if (bookTotal)
                {
                    Turnover += request.Amount;
                    payments++;
                }
            }
            return CardAnswer(NewTransaction(bookTotal ? "BOOK TOTAL" : "PRE-AUTH. REVERSAL", request, result), new byte[0]);
        }

        /// <summary>
        /// Voucher top-up (C1 474C) or crediting points (C1 4D57), one point per whole unit.
        /// </summary>
        private List<byte[]> Credit(ZvtRequest request, bool voucher)
        {
            if (voucher)
            {
                VoucherBalance += request.Amount;
            }
            else
            {
                Points += (int)request.Amount;
            }
            return CardAnswer(NewTransaction(voucher ? "VOUCHER TOP-UP" : "POINTS CREDIT", request, Approved), LoyaltyTags());
        }

        private List<byte[]> PayFromVoucher(ZvtRequest request)
        {
            byte result = request.Amount > VoucherBalance ? CreditNotSufficient : Approved;
            if (result == Approved)
            {
                VoucherBalance -= request.Amount;
            }
            return CardAnswer(NewTransaction("VOUCHER PAYMENT", request, result), LoyaltyTags());
        }

        /// <summary>
        /// Balance enquiry: the voucher balance in the amount field, the points in tag C3.
        /// </summary>
        private List<byte[]> Balance(ZvtRequest request)
        {
            request.Amount = VoucherBalance;
            Transaction t = NewTransaction("BALANCE", request, Approved);
            return Messages(Message(0x04, 0xFF, Join(0x0A)), StatusInformation(Approved, t, LoyaltyTags()), Completion());
        }

        private byte[] LoyaltyTags()
        {
            return Join(Tlv(0xC3, Hex(Cents(Points))), Tlv(0xC5, Hex(Cents(VoucherBalance))));
        }

        /// <summary>
        /// Turnover totals (06 10) or end of day (06 50, which clears them): the sum in the amount
        /// field and an administrative receipt.
        /// </summary>
        private List<byte[]> Totals(bool endOfDay)
        {
            List<string> lines = new List<string>
            {
                endOfDay ? "END OF DAY" : "TURNOVER TOTALS",
                "TID " + TerminalId + "  " + DateTime.Now.ToString("dd.MM.yyyy HH:mm", Inv),
                "PAYMENTS " + payments,
                "TOTAL " + Turnover.ToString("0.00", Inv)
            };
            byte[] info = Message(0x04, 0x0F, Join(0x27, Approved, 0x04, Cents(Turnover)));
            if (endOfDay)
            {
                Turnover = 0;
                payments = 0;
            }
            return Messages(info, PrintBlock(0x03, lines), Completion());
        }

        private List<byte[]> RepeatReceipt()
        {
            if (journal.Count == 0)
            {
                return Messages(Message(0x06, 0x1E, Join(FunctionNotPossible)));
            }
            Transaction last = journal[journal.Count - 1];
            return Messages(StatusInformation(last.Result, last, new byte[0]),
                PrintBlock(0x01, ReceiptLines(last, "MERCHANT COPY (REPEATED)")),
                PrintBlock(0x02, ReceiptLines(last, "CUSTOMER COPY (REPEATED)")), Completion());
        }

        private Transaction NewTransaction(string kind, ZvtRequest request, byte result)
        {
            Transaction t = new Transaction
            {
                Kind = kind,
                Currency = request.Currency ?? (LastRegistration != null ? LastRegistration.Currency : "0978"),
                Amount = request.Amount,
                Trace = ++trace,
                ReceiptNo = ++receiptNo,
                Time = DateTime.Now,
                Result = result
            };
            journal.Add(t);
            return t;
        }

        /// <summary>
        /// A card transaction: card reading status, status information, merchant and customer
        /// receipt, then completion, or abort with the result code when declined.
        /// </summary>
        private static List<byte[]> CardAnswer(Transaction t, byte[] tags)
        {
            byte[] tlv = Join(Tlv(0x1F10, Join(0x02)), Tlv(0x1F12, Join(0x01)), tags);
            byte[] end = t.Result == Approved ? Completion() : Message(0x06, 0x1E, Join(t.Result));
            return Messages(Message(0x04, 0xFF, Join(0x0A)), StatusInformation(t.Result, t, tlv),
                PrintBlock(0x01, ReceiptLines(t, "MERCHANT COPY")), PrintBlock(0x02, ReceiptLines(t, "CUSTOMER COPY")), end);
        }

        private static byte[] StatusInformation(byte result, Transaction t, byte[] tlv)
        {
            byte[] data = Join(0x27, result);
            if (t != null)
            {
                data = Join(data, 0x04, Cents(t.Amount), 0x49, t.Currency, 0x0B, t.Trace.ToString("000000"),
                    0x87, t.ReceiptNo.ToString("0000"), 0x0C, t.Time.ToString("HHmmss", Inv), 0x0D, t.Time.ToString("MMdd", Inv),
                    0x0E, Expiry, LlVar(0x22, Hex(Pan)), LlVar(0x8B, Encoding.ASCII.GetBytes(CardName)), 0x29, TerminalId);
            }
            if (tlv.Length > 0)
            {
                data = Join(data, 0x06, Length(tlv.Length), tlv);
            }
            return Message(0x04, 0x0F, data);
        }

        private static List<string> ReceiptLines(Transaction t, string copy)
        {
            List<string> lines = new List<string>
            {
                copy,
                t.Kind,
                "TID " + TerminalId + "  TRACE " + t.Trace.ToString("000000"),
                "RECEIPT " + t.ReceiptNo.ToString("0000") + "  " + t.Time.ToString("dd.MM.yyyy HH:mm", Inv),
                "CARD " + Pan.Replace('E', '*') + "  EXP " + Expiry,
                "AMOUNT " + Money(t.Currency, t.Amount)
            };
            lines.AddRange(t.Extra);
            lines.Add(t.Result == Approved ? "APPROVED" : string.Format("DECLINED, RESULT {0:X2}", t.Result));
            return lines;
        }

        /// <summary>
        /// A print text block 06 D3 with one receipt (type 01 merchant, 02 customer, 03
        /// administrative) in tag 25: 1F07 type, one tag 07 per line, 09 end.
        /// </summary>
        private static byte[] PrintBlock(byte type, List<string> lines)
        {
            List<byte> receipt = new List<byte>(Tlv(0x1F07, Join(type)));
            lines.ForEach(line => receipt.AddRange(Tlv(0x07, Encoding.ASCII.GetBytes(line))));
            receipt.AddRange(Tlv(0x09, new byte[0]));
            byte[] container = Tlv(0x25, receipt.ToArray());
            return Message(0x06, 0xD3, Join(0x06, Length(container.Length), container));
        }

        /// <summary>
        /// Completion of a status enquiry: version length as three F-padded digits, the version,
        /// the terminal status 00.
        /// </summary>
        private static byte[] StatusEnquiryCompletion()
        {
            string digits = SoftwareVersion.Length.ToString("000");
            return Message(0x06, 0x0F, Join("F" + digits[0] + "F" + digits[1] + "F" + digits[2],
                Encoding.ASCII.GetBytes(SoftwareVersion), Approved));
        }

        private static byte[] Completion()
        {
            return Message(0x06, 0x0F, new byte[0]);
        }

        private static List<byte[]> Messages(params byte[][] messages)
        {
            return new List<byte[]>(messages);
        }

        /// <summary>
        /// Control field, length (one byte, or FF and two bytes little-endian), data.
        /// </summary>
        private static byte[] Message(byte cls, byte instr, byte[] data)
        {
            return data.Length < 0xFF
                ? Join(cls, instr, data.Length, data)
                : Join(cls, instr, 0xFF, data.Length & 0xFF, data.Length >> 8, data);
        }

        private static byte[] LlVar(byte bmp, byte[] value)
        {
            string digits = value.Length.ToString("00");
            return Join(bmp, "F" + digits[0] + "F" + digits[1], value);
        }

        private static byte[] Tlv(int tag, byte[] value)
        {
            return Join(tag > 0xFF ? Join(tag >> 8, tag & 0xFF) : Join(tag), Length(value.Length), value);
        }

        private static byte[] Length(int length)
        {
            return length < 0x80 ? Join(length) : length < 0x100 ? Join(0x81, length) : Join(0x82, length >> 8, length & 0xFF);
        }

        /// <summary>
        /// Joins bytes: an int or byte is one byte, a string is hex (BCD) digits, anything else a
        /// sequence of bytes.
        /// </summary>
        private static byte[] Join(params object[] parts)
        {
            List<byte> all = new List<byte>();
            foreach (object part in parts)
            {
                if (part is int)
                {
                    all.Add((byte)(int)part);
                }
                else if (part is byte)
                {
                    all.Add((byte)part);
                }
                else if (part is string)
                {
                    all.AddRange(Hex((string)part));
                }
                else
                {
                    all.AddRange((IEnumerable<byte>)part);
                }
            }
            return all.ToArray();
        }

        private static ZvtRequest Parse(byte[] apdu)
        {
            ZvtRequest request = new ZvtRequest { Command = HexOf(apdu, 0, 2) };
            int i = apdu[2] == 0xFF ? 5 : 3;
            // Fixed fields before the BMPs: the password, and for the registration the config
            // byte and the currency.
            if (request.Command == "0600")
            {
                request.ConfigByte = HexOf(apdu, i + 3, 1);
                request.Currency = HexOf(apdu, i + 4, 2);
                i += 6;
            }
            else if ("0630 0631 0650 0610 0620".Contains(request.Command))
            {
                i += 3;
            }
            while (i < apdu.Length)
            {
                switch (apdu[i++])
                {
                    case 0x04:
                        request.Amount = AmountOf(HexOf(apdu, i, 6));
                        i += 6;
                        break;
                    case 0x49:
                        request.Currency = HexOf(apdu, i, 2);
                        i += 2;
                        break;
                    case 0x87:
                        request.ReceiptNo = HexOf(apdu, i, 2);
                        i += 2;
                        break;
                    case 0x0B:
                        i += 3;
                        break;
                    case 0x06:
                        int length = ReadLength(apdu, ref i);
                        ParseTlv(apdu, i, i + length, request.Tags);
                        i += length;
                        break;
                    default:
                        return request;
                }
            }
            return request;
        }

        private static void ParseTlv(byte[] data, int i, int end, Dictionary<int, string> tags)
        {
            while (i < end)
            {
                bool constructed = (data[i] & 0x20) != 0;
                int tag = data[i];
                if ((data[i++] & 0x1F) == 0x1F)
                {
                    do
                    {
                        tag = tag << 8 | data[i];
                    }
                    while ((data[i++] & 0x80) != 0);
                }
                int length = ReadLength(data, ref i);
                if (constructed)
                {
                    ParseTlv(data, i, i + length, tags);
                }
                tags[tag] = HexOf(data, i, length);
                i += length;
            }
        }

        private static int ReadLength(byte[] data, ref int i)
        {
            int first = data[i++];
            if (first == 0x81)
            {
                return data[i++];
            }
            if (first == 0x82)
            {
                i += 2;
                return data[i - 2] << 8 | data[i - 1];
            }
            return first;
        }

        private static string HexOf(byte[] data, int start, int count)
        {
            StringBuilder hex = new StringBuilder();
            for (int i = start; i < start + count && i < data.Length; i++)
            {
                hex.AppendFormat("{0:X2}", data[i]);
            }
            return hex.ToString();
        }

        internal static byte[] Hex(string hex)
        {
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            }
            return bytes;
        }

        /// <summary>
        /// A BCD amount in cents, e.g. "000000001050" is 10.50.
        /// </summary>
        private static decimal AmountOf(string cents)
        {
            return decimal.Parse(cents, Inv) / 100m;
        }

        private static string Cents(decimal amount)
        {
            return ((long)(amount * 100m)).ToString("000000000000");
        }

        private static string Money(string currency, decimal amount)
        {
            string name = currency == "0978" ? "EUR" : currency == "0756" ? "CHF" : currency;
            return name + " " + amount.ToString("0.00", Inv);
        }
    }
}

/*
 * Builds terminal answers by hand and checks what the parsers extract from them. ZVT APDUs go
 * through ZVTResponse.Parse, answer telegrams through the TecsResponse constructor, request
 * telegrams through TecsECR.Generate, and fixed-offset serial messages through the response
 * classes. B, Tlv and Apdu put byte arrays together, and Telegram pads text fields to the widths
 * in TecsWidths. The constructor and Dispose save and restore the current culture and reset the
 * static code-page flag, because xUnit creates a new instance for each test and both values are
 * shared by every parse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Solvomex.ECR.Terminal.Helper;
using Solvomex.ECR.Terminal.Spire;
using Solvomex.ECR.Terminal.Spire.Response;
using Solvomex.ECR.Terminal.Tecs;
using Solvomex.ECR.Terminal.ZVT;
using Xunit;

namespace Solvomex.ECR.Terminal.Tests
{
    /// <summary>
    /// Terminal answers built by hand and read by the library's parsers: ZVT APDUs, Tecs telegrams
    /// and Spire/Posmate messages. BCD amounts use the culture's separator, so the culture is fixed.
    /// </summary>
    public class ParserTests : IDisposable
    {
        /// <summary>
        /// Culture of the test thread before the test, put back in Dispose.
        /// </summary>
        private readonly CultureInfo culture = CultureInfo.CurrentCulture;

        public ParserTests()
        {
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            // isCodePage437 is static and a parse can switch it off, so each test starts from the
            // code-page-437 setting.
            ZVTResponse.isCodePage437 = true;
        }

        public void Dispose()
        {
            CultureInfo.CurrentCulture = culture;
            // Reset again so that a test which left Latin-1 decoding on cannot affect parsing
            // elsewhere.
            ZVTResponse.isCodePage437 = true;
        }

        /// <summary>Concatenates ints (as bytes), byte arrays and ASCII strings.</summary>
        private static byte[] B(params object[] parts)
        {
            // Parts keep their order: a byte[] is copied whole and a string is added as its ASCII
            // bytes.
            var l = new List<byte>();
            foreach (var p in parts)
            {
                if (p is byte[])
                {
                    l.AddRange((byte[])p);
                }
                else if (p is string)
                {
                    l.AddRange(Encoding.ASCII.GetBytes((string)p));
                }
                else
                {
                    // Anything else must be a boxed int. It is unboxed to int first, since a boxed
                    // int cannot be cast straight to byte; outside a checked context the byte cast
                    // keeps only the low eight bits.
                    l.Add((byte)(int)p);
                }
            }
            return l.ToArray();
        }

        /// <summary>Tag, one-byte length, value.</summary>
        private static byte[] Tlv(object tag, params object[] value)
        {
            byte[] v = B(value);
            // The length is passed as an int and B stores only its low byte, so values here stay
            // under 256 bytes.
            return B(tag, v.Length, v);
        }

        /// <summary>APDU with class, instruction and a one-byte length.</summary>
        private static byte[] Apdu(int cls, int instr, params object[] data)
        {
            byte[] d = B(data);
            // Same one-byte length as Tlv; every APDU built here has fewer than 256 data bytes.
            return B(cls, instr, d.Length, d);
        }

        #region ZVT

        [Fact]
        public void Zvt_StatusInformationOfAnApprovedSale()
        {
            // Receipt block under tag 25: the receipt-type entry, two text lines under tag 07 and
            // the end marker.
            byte[] receipt = Tlv(0x25,
                B(0x1F, 0x07, 1, 2),                 // receipt type 2 = customer
                Tlv(0x07, "KUNDENBELEG"),
                Tlv(0x07, "Betrag EUR 25,00"),
                B(0x09, 0));                         // end of receipt
            // Container for tag 06: the receipt, then two further 1F-tagged entries that the CVM
            // and age assertions below depend on.
            byte[] container = B(receipt, 0x1F, 0x10, 1, 2, 0x1F, 0x6C, 1, 1);
            byte[] apdu = Apdu(0x04, 0x0F,
                0x27, 0x00,                                   // result code
                0x04, 0x00, 0x00, 0x00, 0x00, 0x25, 0x00,     // amount 25.00
                0x49, 0x09, 0x78,                             // currency 978
                0x0B, 0x00, 0x01, 0x23,                       // trace
                0x87, 0x00, 0x42,                             // receipt no
                0x0C, 0x14, 0x30, 0x15,                       // time 14:30:15
                0x0D, 0x12, 0x24,                             // date 24 Dec
                0x0E, 0x25, 0x12,                             // expiry
                0x22, 0xF0, 0xF8, 0x41, 0x11, 0x11, 0xEE, 0xEE, 0xEE, 0x11, 0x11, // PAN, LLVAR 08
                0x8B, 0xF0, 0xF4, "VISA",                     // card name, LLVAR 04
                0xAF, 0xF0, 0xF0, 0xF2, 0x01, 0x02,           // EF info, LLLVAR 002
                0x29, 0x52, 0x50, 0x00, 0x71,                 // TID
                0x06, container.Length, container);

            // A 04 0F APDU is read as status information.
            var r = new ZVTResponse().Parse(apdu);

            Assert.True(r.IsStatusInformation);
            Assert.True(r.IsOk);
            Assert.Equal("00", r.ResponseCode);
            Assert.Equal("no error", r.ResponseText);
            Assert.Equal(25.00, r.Amount);
            // Currency comes back as the four BCD digits of its two bytes, leading zero included.
            Assert.Equal("0978", r.Currency);
            Assert.Equal("000123", r.TransactionId);
            // Receipt number and STAN both come from tag 87, the BCD bytes 00 42.
            Assert.Equal("0042", r.ReceiptNo);
            Assert.Equal("0042", r.STAN);
            // The date field holds only day and month, so the year is taken from DateTime.Now.
            Assert.Equal(new DateTime(DateTime.Now.Year, 12, 24, 14, 30, 15), r.TransactionDate);
            Assert.Equal("2512", r.Expiry);
            // PAN bytes are rendered nibble by nibble, E nibbles included: F0 F8 announces 8
            // bytes, which gives 16 characters.
            Assert.Equal("411111EEEEEE1111", r.PAN);
            Assert.Equal("VISA", r.Brand);
            Assert.Equal("52500071", r.Terminal);
            Assert.False(r.IsSolvomexTerminal);
            Assert.Equal("ONLINE PIN", r.CVM);
            Assert.False(r.useSignature);
            Assert.Equal(AgeVerificationAnswer.MIN_AGE_REACHED, r.AgeResponse);

            string nl = Environment.NewLine;
            Assert.Equal("KUNDENBELEG" + nl + "Betrag EUR 25,00" + nl, r.CustomerReceipt);
            // ZVT receipts are never rendered locally: no merchant copy was sent, so it stays
            // empty, and width and language are ignored.
            Assert.Equal("", r.MerchantReceipt);
            // A sales header with shop lines, language DE and width 40 still gives an empty
            // result.
            Assert.Equal("", r.GenerateReceipt(ReceiptHeader.SALES, new[] { "Shop" }, "DE", 40));
            Assert.Equal(r.CustomerReceipt, r.GenerateReceipt(ReceiptHeader.CUSTOMER, null, "IT", 10));
            Assert.Equal(r.CustomerReceipt, r.GenerateUnattendedReceipt());
        }

        [Fact]
        public void Zvt_ReceiptTypeAndCodePageRules()
        {
            // Type 1 = merchant; "HÄNDLERBELEG" in ISO-8859-1 switches the decoding to Latin-1.
            byte[] merchant = Tlv(0x25, B(0x1F, 0x07, 1, 1),
                Tlv(0x07, B(0x48, 0xC4, "NDLERBELEG")), Tlv(0x07, "Unterschrift"), B(0x09, 0));
            // A 06 D3 APDU carries only the container, so the receipt is read without any status
            // fields.
            var r = new ZVTResponse().Parse(Apdu(0x06, 0xD3, 0x06, merchant.Length, merchant));
            string nl = Environment.NewLine;
            Assert.Equal("HÄNDLERBELEG" + nl + "Unterschrift" + nl, r.MerchantReceipt);
            // Byte C4 switches the static flag off, and it stays off after this parse.
            Assert.False(ZVTResponse.isCodePage437);

            // Two receipts in one container: each gets only its own lines and its own type.
            ZVTResponse.isCodePage437 = true;
            // The second receipt has no type entry and ends up as the merchant receipt.
            byte[] both = B(Tlv(0x25, B(0x1F, 0x07, 1, 2), Tlv(0x07, "KUNDENBELEG"), B(0x09, 0)),
                Tlv(0x25, Tlv(0x07, "HAENDLERBELEG"), B(0x09, 0)));
            var two = new ZVTResponse().Parse(Apdu(0x06, 0xD3, 0x06, both.Length, both));
            Assert.Equal("KUNDENBELEG" + nl, two.CustomerReceipt);
            Assert.Equal("HAENDLERBELEG" + nl, two.MerchantReceipt);

            // Type 3 = administrative: receipts are appended and returned as the merchant receipt.
            ZVTResponse.isCodePage437 = true;
            // Both type-3 blocks hold plain ASCII text.
            byte[] admin1 = Tlv(0x25, B(0x1F, 0x07, 1, 3), Tlv(0x07, "KASSENSCHNITT"), B(0x09, 0));
            byte[] admin2 = Tlv(0x25, B(0x1F, 0x07, 1, 3), Tlv(0x07, "SUMME 0,00"), B(0x09, 0));
            var a = new ZVTResponse();
            // Both parses go into the same object, so the second administrative receipt is
            // appended to the first.
            a.Parse(Apdu(0x06, 0xD3, 0x06, admin1.Length, admin1));
            a.Parse(Apdu(0x06, 0xD3, 0x06, admin2.Length, admin2));
            Assert.Equal("KASSENSCHNITT" + nl + "SUMME 0,00" + nl, a.MerchantReceipt);
            // Plain ASCII lines leave the flag as it was set.
            Assert.True(ZVTResponse.isCodePage437);
        }

        [Fact]
        public void Zvt_IntermediateStatusRaisesTheStaticEvent()
        {
            var seen = new List<IntermediateStatusInformation>();
            object sender = null;
            // The handler keeps the sender, so that after unsubscribing the test can check that
            // the parsing instance raised the event.
            EventHandler<IntermediateStatusInformation> h = (s, e) => { sender = s; seen.Add(e); };
            // The event is static: the handler is removed in finally so it cannot fire during
            // other tests.
            ZVTResponse.IntermediateStatusInformation += h;
            try
            {
                // 04 FF with one data byte: the byte selects the status text, and 0A has both an
                // English and a German text.
                var r = new ZVTResponse().Parse(B(0x04, 0xFF, 0x01, 0x0A));
                // Code 99 has no text of its own and gets a generic text containing the code.
                new ZVTResponse().Parse(B(0x04, 0xFF, 0x01, 0x99));
                Assert.Equal(2, seen.Count);
                Assert.Equal("Insert card", seen[0].MessageEN);
                Assert.Equal("Karte einstecken", seen[0].MessageDE);
                Assert.Equal("Intermediate status 99", seen[1].MessageEN);
                Assert.True(r.IsIntermediateStatusInformation);
                Assert.False(r.IsOk);
            }
            finally
            {
                ZVTResponse.IntermediateStatusInformation -= h;
            }
            Assert.IsType<ZVTResponse>(sender);
        }

        [Fact]
        public void Zvt_ErrorAndNegativeCompletion()
        {
            // 06 1E carries the error code as its single data byte.
            var error = new ZVTResponse().Parse(B(0x06, 0x1E, 0x01, 0x6C));
            Assert.True(error.IsAbortMessage);
            Assert.False(error.IsOk);
            Assert.Equal("6C", error.ResponseCode);
            Assert.Equal("abort via timeout or abort-key", error.ResponseText);

            // 84 xx: the instruction byte itself is the error code.
            var negative = new ZVTResponse().Parse(B(0x84, 0x9C, 0x00));
            Assert.True(negative.IsAbortMessage);
            Assert.False(negative.IsOk);
            // ResponseCode is the instruction byte in hex; the length byte 00 means no data
            // follows.
            Assert.Equal("9C", negative.ResponseCode);
            Assert.Equal("please wait", negative.ResponseText);
        }

        [Fact]
        public void Zvt_StatusEnquiryCompletionCarriesTheSoftwareVersion()
        {
            // Length F0 F0 F6 = 6, the version text, then the result byte.
            var r = new ZVTResponse().Parse(Apdu(0x06, 0x0F, 0xF0, 0xF0, 0xF6, "V1.2.3", 0x00));
            // The length byte built by Apdu counts 10 here: three length bytes, six version
            // characters and the result byte.
            Assert.True(r.IsCompletionMessage);
            Assert.Equal("V1.2.3", r.SwVersion);
            Assert.Equal("00", r.ResponseCode);
            Assert.True(r.IsOk);
        }

        [Fact]
        public void Zvt_TruncatedDataStopsParsingWithoutThrowing()
        {
            // The PAN declares 10 bytes but only 2 follow; the result code before it is kept.
            var r = new ZVTResponse().Parse(Apdu(0x04, 0x0F, 0x27, 0x00, 0x22, 0xF1, 0xF0, 0x41, 0x11));
            // Apdu length 7 covers 27 00, the PAN tag with its F1 F0 prefix (which asks for 10
            // bytes) and the two bytes that are actually present.
            Assert.True(r.IsOk);
            Assert.Equal("", r.PAN);

            // A receipt line declares 5 bytes inside a container that holds 2: no receipt is set.
            var t = new ZVTResponse().Parse(Apdu(0x04, 0x0F, 0x06, 0x04, 0x07, 0x05, "AB"));
            // Container length 04 holds only 07 05 A B, so the line's five bytes would run past
            // the end of the container.
            Assert.Equal("", t.CustomerReceipt);
            Assert.Equal("", t.MerchantReceipt);
        }

        #endregion

        #region Tecs

        /// <summary>
        /// Width of each telegram field in order, 26 fields summing to 989, so an answer without an
        /// extended block starts with 0989.
        /// </summary>
        private static readonly int[] TecsWidths =
            { 20, 4, 14, 9, 4, 80, 2, 40, 40, 15, 12, 9, 20, 6, 6, 3, 250, 20, 20, 20, 25, 50, 100, 100, 100, 20 };

        /// <summary>
        /// Fixed-width telegram: the four-digit length of everything after it, the fields in
        /// TecsWidths order, then (when given) four filler characters and the extended block.
        /// </summary>
        internal static string Telegram(string extended, params string[] fields)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < TecsWidths.Length; i++)
            {
                // Missing or null fields become blanks; PadRight never shortens a value, so an
                // over-long value would push every later field to the right.
                string f = i < fields.Length && fields[i] != null ? fields[i] : "";
                sb.Append(f.PadRight(TecsWidths[i]));
            }
            if (extended != null)
            {
                // The extended block follows four filler characters: AGB and a space.
                sb.Append("AGB ").Append(extended);
            }
            // The four-digit prefix counts everything after itself.
            return sb.Length.ToString("0000") + sb;
        }

        /// <summary>A Tecs sale answer; ecrData (field 16) and the receipt footer (field 23) vary.</summary>
        internal static string TecsSale(string ecrData, string footer)
        {
            // Field 0 is the transaction id, 1 the message type, 3 the auth code, 4 the response
            // code, 5 its text and 6 the sub type. Field 7 is the card, written as number,
            // underscore and YYMM expiry, and field 8 holds acquirer and brand. Argument 16 is
            // ecrData and argument 23 the footer.
            return Telegram(null, "00000000000000001234", "0002", "20240305090807", "AB1234", "0000", "APPROVED",
                "S", "49123456XXXX1234_2512", "ACQ1;VISA", "000000012345678", "OP1", "SER000001", "",
                "000042", "", "101", ecrData, "", "", "", "", "", "", footer, "");
        }

        [Fact]
        public void Tecs_SaleTelegram()
        {
            // ecrData holds semicolon-separated key=value pairs; the footer holds
            // semicolon-separated entries.
            var r = new TecsResponse(TecsSale("Total=2500;Tip=300;RCN=R-77", "AID:A0000000031010;AC:9F26ABCD;SIGNATURE"));

            Assert.True(r.IsOk);
            Assert.Equal("00000000000000001234", r.TransactionId);
            Assert.Equal(r.TransactionId, r.ReceiptNo);
            Assert.Equal("0002", r.MessageType);
            Assert.Equal(new DateTime(2024, 3, 5, 9, 8, 7), r.TransactionDate);
            Assert.Equal("AB1234", r.AuthCode);
            Assert.Equal("0000", r.ResponseCode);
            Assert.Equal("APPROVED", r.ResponseText);
            Assert.Equal(TransactionType.PURCHASE, r.TransactionType);
            // The card number keeps the last four digits and replaces the rest with X, sixteen
            // characters in all.
            Assert.Equal("XXXXXXXXXXXX1234", r.CardNumber);
            // Expiry 2512 from the card field is shown as 12/25.
            Assert.Equal("12/25", r.Expiry);
            // The BIN is the run of digits before the first X, eight of them here.
            Assert.Equal("49123456", r.BIN);
            Assert.Equal("ACQ1", r.Acquirer);
            Assert.Equal("VISA", r.Brand);
            Assert.Equal("000000012345678", r.VU);
            Assert.Equal("OP1", r.Operator);
            Assert.Equal("SER000001", r.SerialNo);
            Assert.Equal("000042", r.STAN);
            Assert.Equal("101", r.ServiceCode);
            // Total and Tip are in cents: 2500 gives 25.00 and 300 gives 3.00.
            Assert.Equal(25.00, r.Amount);
            Assert.Equal(3.00, r.TipAmount);
            Assert.Equal("R-77", r.Reference);
            // The AID and AC footer entries fill ApplicationIdentifier and ActionCode; the
            // SIGNATURE entry sets CVM and useSignature.
            Assert.Equal("A0000000031010", r.ApplicationIdentifier);
            Assert.Equal("9F26ABCD", r.ActionCode);
            Assert.Equal("SIGNATURE", r.CVM);
            Assert.True(r.useSignature);
            Assert.False(r.Contactless);
        }

        [Fact]
        public void Tecs_CardAndCvmRules()
        {
            // Six-digit BIN, ELV account from ecrData, and contactless turning SIGNATURE into NO CVM.
            string t = Telegram(null, "00000000000000000001", "0002", "20240305090807", "", "8019", "", "L",
                "491234XXXXXX9876_2512", "ACQ;ELV", "", "", "", "", "", "", "", "BLZ=12345678;KTO=0001234567",
                "", "", "", "", "", "", "SIGNATURE;CTLS", "");
            // Here the BIN stops at the first X after six digits, and with ELV as brand the PAN is
            // BLZ, then D, then KTO from ecrData.
            var r = new TecsResponse(t);
            Assert.True(r.IsOk);                       // 8019 counts as success
            Assert.Equal("491234", r.BIN);
            Assert.Equal("12345678D0001234567", r.PAN);
            // CTLS in the footer marks the payment contactless, and that overrides the signature
            // entry.
            Assert.True(r.Contactless);
            Assert.False(r.useSignature);
            Assert.Equal("NO CVM", r.CVM);

            // Sub type V is a cancellation; a "PIN" footer entry and a plain MOTO flag.
            string m = Telegram(null, "00000000000000000002", "0002", "20240305090807", "", "0000", "", "V",
                "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "PIN;MOTO", "");
            // Sub type V with MOTO in the footer gives MOTO as the transaction type; the empty
            // card field leaves CardNumber empty.
            var v = new TecsResponse(m);
            Assert.Equal(TransactionType.MOTO, v.TransactionType);
            Assert.Equal("PIN", v.CVM);
            Assert.Equal("", v.CardNumber);
        }

        /// <summary>A Tecs diagnosis answer reporting TID 052500072 and the network settings.</summary>
        internal static string TecsDiagnosis()
        {
            // Message type 2668 gives a diagnosis answer: TID, host and versions in field 16,
            // network settings in field 22, serial and SDK in field 24.
            return Telegram(null, "00000000000000000003", "2668", "20240305090807", "", "0000", "", "",
                "", "", "", "", "SER000001", "", "", "", "",
                "TID=052500072;HOST=gw.example;MEDIA=LAN;NAT=4.1.2;PKG=7.0;SPHS=3.3",
                "", "", "", "", "", "IP=10.0.0.5;SM=255.255.255.0;GW=10.0.0.1;MAC=00:11:22:33:44:55",
                "", "SN=SN1234567;SDK=2.5", "");
        }

        [Fact]
        public void Tecs_DiagnosisTelegram()
        {
            var r = new TecsResponse(TecsDiagnosis());
            // The leading zero of the TID is dropped.
            Assert.Equal("52500072", r.HardwareTerminal);
            Assert.Equal("gw.example", r.Host);
            Assert.Equal("LAN", r.NetworkMedia);
            Assert.Equal("4.1.2", r.SwVersion);
            Assert.Equal("7.0", r.PackageVersion);
            Assert.Equal("3.3", r.FirmwareVersion);
            Assert.Equal("10.0.0.5", r.TerminalIpAddress);
            Assert.Equal("255.255.255.0", r.TerminalSubnetMask);
            Assert.Equal("10.0.0.1", r.TerminalGateway);
            Assert.Equal("00:11:22:33:44:55", r.MacAddress);
            Assert.Equal("SN1234567", r.SerialNo);     // the bonus block overrides the serial field
            Assert.Equal("2.5", r.SdkVersion);
            // The diagnosis message type maps to no transaction type.
            Assert.Equal(TransactionType.UNKNOWN, r.TransactionType);
        }

        [Fact]
        public void Tecs_EndOfDayWithPerBrandDetails()
        {
            // Quotes are written as &quot; entities, which the detail parser accepts in place of
            // JSON quotes.
            string json = "{&quot;CBD&quot;:{{&quot;CB&quot;:&quot;VISA&quot;,&quot;CC&quot;:2,&quot;CT&quot;:10000,"
                + "&quot;DC&quot;:1,&quot;DA&quot;:2000,&quot;TA&quot;:500,&quot;DT&quot;:2000},"
                + "{&quot;CB&quot;:&quot;MC&quot;,&quot;CC&quot;:1,&quot;CT&quot;:2550,&quot;DC&quot;:0,"
                + "&quot;DA&quot;:0,&quot;TA&quot;:0,&quot;DT&quot;:0}}}";
            // The EOD totals sit in ecrData as count and cents for credit, then for debit; the
            // brand details go into the extended block.
            string t = Telegram("EOD_DATA=" + json, "00000000000000000004", "0034", "20240305090807", "", "0000",
                "", "", "", "", "", "", "", "", "", "", "", "EOD=TOTAL:3:12550:1:2000");
            // Without an extension the telegram is 989 long, plus four filler characters; anything
            // above 993 shows the extended block is present.
            Assert.True(int.Parse(t.Substring(0, 4)) > 993);
            var r = new TecsResponse(t);

            Assert.Equal(3, r.TotalCountCredit);
            // 12550 cents gives 125.50.
            Assert.Equal(125.50, r.TotalAmountCredit);
            Assert.Equal(1, r.TotalCountDebit);
            Assert.Equal(20.00, r.TotalAmountDebit);

            Assert.Equal(2, r.EodDetails.Count);
            DetailedEODData visa = r.EodDetails[0];
            Assert.Equal("VISA", visa.CardBrand);
            // Crossed mapping as documented: CC/CT fill the debit fields, DC/DA/DT the credit ones.
            Assert.Equal(2, visa.DebitCount);
            // CT 10000 gives 100.00, and TA 500 gives the 5.00 tip.
            Assert.Equal(100.00, visa.DebitTotal);
            Assert.Equal(1, visa.CreditCount);
            Assert.Equal(20.00, visa.CreditAmount);
            Assert.Equal(20.00, visa.CreditTotal);
            Assert.Equal(5.00, visa.TipAmount);
            Assert.Equal("MC", r.EodDetails[1].CardBrand);
            Assert.Equal(25.50, r.EodDetails[1].DebitTotal);

            // A count that is not a number discards every brand; the totals still parse.
            string bad = Telegram("EOD_DATA={CBD:{{CB:VISA,CC:0COUNT,CT:0},{CB:MC,CC:1,CT:0}}}",
                "00000000000000000005", "0034", "20240305090807", "", "0000", "", "", "", "", "", "", "",
                "", "", "", "", "EOD=TOTAL:3:12550:1:2000");
            // The unquoted entries containing 0COUNT leave the whole detail list empty.
            var b = new TecsResponse(bad);
            Assert.Empty(b.EodDetails);
            Assert.Equal(3, b.TotalCountCredit);
            // Null input gives an empty list, not null.
            Assert.Empty(TecsEODHelper.ParseDetailedTecsEODJson(null));
        }

        [Fact]
        public void Tecs_RequestTelegramCarriesTheTipOnceAndRefusesBadFields()
        {
            // On the request side each field is set separately, and Generate builds the telegram
            // from them.
            var ecr = new TecsECR();
            ecr.setTerminal(52500071);
            ecr.setAmount(12.50);
            ecr.setTip(2.35);
            ecr.setCurrency("EUR");
            Assert.Throws<NullReferenceException>(() => ecr.Generate());   // no message type

            ecr.setMsgType(TecsMessageType.PURCHASE_WITH_TIP);
            string first = ecr.Generate();
            // The prefix equals the full length, prefix included, unlike the answer telegrams
            // built by Telegram.
            Assert.Equal(int.Parse(first.Substring(0, 4)), first.Length);
            // The amount field is amount plus tip in cents, eleven digits: 12.50 + 2.35 = 14.85
            // gives 00000001485, followed by currency and terminal.
            Assert.Contains("00000001485EUR52500071", first);
            // The tip also appears on its own, in cents: 2.35 becomes 235.
            Assert.Contains("TIP=235;", first);
            // A second Generate yields the same text, so the tip is not added to the amount twice.
            Assert.Equal(first, ecr.Generate());                            // a retry sends the same

            ecr.setCurrency("EURO");
            // A four-character currency is refused with a plain Exception.
            Exception e = Assert.Throws<Exception>(() => ecr.Generate());
            Assert.Equal("Invalid length for currency field! Must be 3 chars.", e.Message);
        }

        [Fact]
        public void Tecs_ShortTelegramKeepsWhatWasParsed()
        {
            // Cut inside the response text: the response code was reached and stays.
            var cut = new TecsResponse(TecsSale("", "").Substring(0, 100));
            // Substring(0, 100) keeps the prefix (4), id (20), type (14 with date is wrong here:
            // type 4, date 14), auth code (9) and response code (4), which end at 55, and then
            // cuts 45 characters into the 80-wide response text.
            Assert.Equal("0000", cut.ResponseCode);
            Assert.True(cut.IsOk);
            Assert.Equal("AB1234", cut.AuthCode);
            // The card field lies beyond the cut, so the card data stays empty.
            Assert.Equal("", cut.CardNumber);

            // Cut before the response code: 9999 marks the failed parse.
            var tiny = new TecsResponse("0040000000000000000");
            // The 19 characters hold the prefix and 15 of the 20 id characters; the parse fails
            // and sets 9999 with its fixed text.
            Assert.Equal("9999", tiny.ResponseCode);
            Assert.Equal("Error during parse response message", tiny.ResponseText);
            Assert.False(tiny.IsOk);
        }

        #endregion

        #region Spire / Posmate

        private const char STX = (char)0x02;
        private const char ETX = (char)0x03;

        [Fact]
        public void Spire_MessagesAreReadAtFixedOffsets()
        {
            // The track is padded with zeros to 40 characters.
            string track = "4111111111111111=2512101".PadRight(40, '0');
            // Data lies between STX and ETX: two digits of identifier, one digit of sequence, then
            // the body. The L after ETX is not part of Message.
            var swiped = new GetSwipedTransactionData(STX + "531" + track + ETX + "L");
            Assert.Equal(53, swiped.MessageIdentifier);
            Assert.Equal(1, swiped.SequenceNumber);
            Assert.Equal(track, swiped.Track2);
            Assert.Equal("531" + track, swiped.Message);

            // The status body is the two characters after identifier and sequence.
            var status = new StatusMessage(STX + "52200" + ETX);
            Assert.Equal(52, status.MessageIdentifier);
            Assert.Equal(2, status.SequenceNumber);
            Assert.Equal("00", status.Status);

            // Without STX and ETX the data runs from the start to the end of the text.
            var info = new GetInformation("601012345678V2.3.1");
            // 60 is the identifier and 1 the sequence, followed by a one-character response, an
            // eight-character serial, and the rest as version.
            Assert.Equal(60, info.MessageIdentifier);
            Assert.Equal("0", info.Response);
            Assert.Equal("12345678", info.SerialNumber);
            Assert.Equal("V2.3.1", info.VersionNumber);

            // Fewer than three characters of data cannot hold identifier and sequence number.
            Assert.Throws<ArgumentOutOfRangeException>(() => new ResponseBase(STX + "53" + ETX));
        }

        [Fact]
        public void Posmate_TrackBetweenSemicolonAndSeparator()
        {
            // The unit separator 0x1F ends the track and comes before the response code.
            string us = ((char)0x1F).ToString();
            // The PAN is the part between ; and =, and the expiry is the first four characters
            // after =.
            var r = new PosmateResponse("TX-1", "541;4111111111111111=25121010000?" + us + "0");
            Assert.Equal("TX-1", r.TransactionId);
            Assert.Equal("4111111111111111", r.PAN);
            Assert.Equal("2512", r.Expiry);
            Assert.True(r.IsOk);
            Assert.Equal("0", r.ResponseCode);

            // An empty track (only the end sentinel) leaves the card data empty.
            var empty = new PosmateResponse("TX-2", "541;?" + us);
            // With nothing between ; and ?, PAN and expiry stay empty.
            Assert.Equal("", empty.PAN);
            Assert.Equal("", empty.Expiry);
            Assert.True(empty.IsOk);
        }

        #endregion
    }
}

/*
 * Checks the text receipts that Response lays out itself, both attended at a given width and
 * unattended, and the receipt properties that choose between stored and generated text. Each test
 * builds a Response with Sale or Batch, or parses a Tecs answer through TecsECR, changes a few
 * fields, renders a copy and matches runs of whole lines with Lines. Culture, I18n.Language and
 * Response.MerchantHeader are process-wide, so the constructor pins them before every test and
 * Dispose resets them. Expected lines are written as S(n) plus text, so every column count can be
 * summed by hand.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Solvomex.ECR.Terminal.Logger;
using Solvomex.ECR.Terminal.Resources;
using Solvomex.ECR.Terminal.Tecs;
using Xunit;

namespace Solvomex.ECR.Terminal.Tests
{
    /// <summary>
    /// Receipts the library lays out itself for answers that are not ZVT. Expected lines are
    /// counted by hand from the layout rules (centring, fixed value slots, width minimum 27).
    /// </summary>
    public class ReceiptTests : IDisposable
    {
        /// <summary>
        /// Receipts end each line with Environment.NewLine, so the expected lines are joined with
        /// the same separator and the tests hold under either line-ending convention.
        /// </summary>
        private static readonly string NL = Environment.NewLine;
        /// <summary>
        /// Taken when xUnit creates the class, which it does for each test, so every test restores
        /// the culture it found.
        /// </summary>
        private readonly CultureInfo culture = CultureInfo.CurrentCulture;

        /// <summary>
        /// xUnit runs this before each test. Without the invariant culture, expected strings such
        /// as "EUR    22.00" would fail on a locale that uses a decimal comma.
        /// </summary>
        public ReceiptTests()
        {
            // Amounts ("0.00") and times (':') follow the current culture.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            I18n.Language = "EN";
            Response.MerchantHeader = null;
        }

        /// <summary>
        /// Language goes back to EN rather than to a saved value, and the merchant header to null,
        /// which is the same state the constructor sets.
        /// </summary>
        public void Dispose()
        {
            CultureInfo.CurrentCulture = culture;
            I18n.Language = "EN";
            Response.MerchantHeader = null;
        }

        /// <summary>
        /// Padding helper. The centred lines in these tests fit left = width/2 - length/2 in
        /// integer division, with the rest on the right. For example, "HÄNDLERBELEG" (12) at 27
        /// gives 13 - 6 = 7 spaces left and 8 right, and "RECEIPT FOR" (11) at 32 gives 16 - 5 = 11
        /// left and 10 right.
        /// </summary>
        private static string S(int n)
        {
            return new string(' ', n);
        }

        /// <summary>Asserts that the lines appear in the receipt one after another.</summary>
        private static void Lines(string receipt, params string[] lines)
        {
            // The trailing NL pins the end of the last expected line, but nothing comes before the
            // first one, so the first line may also match the tail of a longer line.
            Assert.Contains(string.Join(NL, lines) + NL, receipt);
        }

        /// <summary>An approved card sale of 25.00 including a tip of 3.00.</summary>
        private static Response Sale()
        {
            // Amount is the total including the tip, so receipts print 22.00 as the amount, 3.00
            // as the tip and 25.00 as the sum. Only CardNumber is set; PAN stays unset unless a
            // test assigns it.
            return new Response
            {
                log = LogManager.GetLogger(),
                Terminal = "52500071",
                VU = "000123",
                TransactionDate = new DateTime(2024, 3, 5, 9, 8, 7),
                STAN = "000042",
                AuthCode = "A1B2C3",
                Reference = "R-77",
                Brand = "VISA",
                ApplicationIdentifier = "A0000000031010",
                CardNumber = "4111111111111111",
                Expiry = "12/25",
                CVM = "SIGNATURE",
                TransactionId = "000123",
                TransactionType = TransactionType.PURCHASE,
                Amount = 25.00,
                TipAmount = 3.00,
                IsOk = true,
                ResponseCode = "0000",
                ResponseText = "APPROVED",
            };
        }

        /// <summary>
        /// Counts are fixed at three credits and one debit, and the caller picks the totals. The
        /// receipt's net line is credit minus debit, e.g. 125.50 - 20.00 = 105.50. The second brand
        /// has no debits, so its debit rows print 0 and 0.00.
        /// </summary>
        private static Response Batch(TransactionType type, double credit, double debit)
        {
            return new Response
            {
                log = LogManager.GetLogger(),
                Terminal = "52500071",
                TransactionDate = new DateTime(2024, 3, 5, 22, 0, 0),
                TransactionId = "000077",
                TransactionType = type,
                IsOk = true,
                ResponseCode = "0000",
                TotalCountCredit = 3,
                TotalAmountCredit = credit,
                TotalCountDebit = 1,
                TotalAmountDebit = debit,
                EodDetails = new List<DetailedEODData>
                {
                    new DetailedEODData { CardBrand = "VISA", CreditCount = 2, TipAmount = 5, CreditTotal = 100, DebitCount = 1, DebitTotal = 20 },
                    new DetailedEODData { CardBrand = "MC", CreditCount = 1, CreditTotal = 25.50 },
                },
            };
        }

        [Fact]
        public void TecsSale_MerchantReceiptIsBuiltLocallyAt27Columns()
        {
            var ecr = new TecsECR();
            ecr.setTerminal(52500071);
            ecr.setLanguage("DE");
            // The Tecs answer carries Total=2500 and Tip=300, which reach the receipt as 25.00 and
            // 3.00, with BETRAG 22.00 as their difference.
            Response r = ecr.getResponse(ParserTests.TecsSale("Total=2500;Tip=300", "AID:A0000000031010;AC:9F26ABCD;SIGNATURE"));

            // Label rows right-align a label followed by an 11-character value slot.
            // "Genehmigungs#:" (14) + 11 = 25 leaves 2 leading spaces, and an empty reference
            // leaves "Ref:" followed by 11 spaces.
            string m = r.MerchantReceipt;
            // The VU loses its leading zeros and shares the line with the TID and the client id.
            Lines(m,
                "VU 12345678 TID 52500071-01",
                "",
                S(7) + "HÄNDLERBELEG" + S(8),
                "05.03.2024" + S(9) + "09:08:07",
                S(9) + "Beleg#:" + S(5) + "000042",
                S(2) + "Genehmigungs#:" + S(5) + "AB1234",
                S(12) + "Ref:" + S(11),
                S(11) + "Crypto: 9F26ABCD",
                "",
                "KAUF",
                "VISA" + S(9) + "A0000000031010",
                "XXXXXXXXXXXX1234" + S(6) + "12/25",
                "SIGNATURE" + S(18),
                "SVC101 00000000000000001234",
                "",
                "BETRAG" + S(9) + "EUR    22.00",
                "TIP" + S(12) + "EUR     3.00",
                S(15) + "EUR    25.00",
                S(15) + "============",
                "",
                S(7) + "TX genehmigt!" + S(7),
                S(9) + "(RC 0000)" + S(9),
                "",
                "",
                "___________________________",
                "UNTERSCHRIFT KARTENINHABER ");
            // German has no receipt title, so only the copy header is printed.
            Assert.DoesNotContain("RECEIPT FOR", m);
        }

        [Fact]
        public void Sale_WithTip_CustomerCopy()
        {
            // The arguments are the copy, the merchant header lines, the language and the width;
            // each header line is centred on a line of its own.
            string c = Sale().GenerateReceipt(ReceiptHeader.CUSTOMER, new[] { "Shop", "Main Street 1" }, "EN", 32);
            // VU and TID share one line when they fit, VU on the left and TID on the right: 6 + 14
            // + 12 = 32. Amount rows keep a 12-character slot at the right edge, so "AMOUNT" gets
            // 32 - 6 - 12 = 14 spaces and the total row gets 20 leading spaces. The 27-character
            // signature rule is centred with 16 - 13 = 3 spaces before it.
            Lines(c,
                S(14) + "Shop" + S(14),
                S(10) + "Main Street 1" + S(9),
                "",
                "VU 123" + S(14) + "TID 52500071",
                "",
                S(11) + "RECEIPT FOR" + S(10),
                S(12) + "CUSTOMER" + S(12),
                "05.03.2024" + S(14) + "09:08:07",
                S(12) + "Receipt#:" + S(5) + "000042",
                S(10) + "Auth. code:" + S(5) + "A1B2C3",
                S(17) + "Ref:" + S(7) + "R-77",
                "",
                "NORMAL PURCHASE",
                "VISA" + S(14) + "A0000000031010",
                "************1111" + S(11) + "12/25",
                "SIGNATURE" + S(23),
                S(26) + "000123",
                "",
                "AMOUNT" + S(14) + "EUR    22.00",
                "TIP" + S(17) + "EUR     3.00",
                S(20) + "EUR    25.00",
                S(20) + "============",
                "",
                S(5) + "Transaction successful!" + S(4),
                S(12) + "(RC 0000)" + S(11),
                "",
                "",
                S(3) + "___________________________" + S(2),
                S(11) + "(SIGNATURE)" + S(10));
            // Only the merchant copy shows the full card number.
            string m = Sale().GenerateReceipt(ReceiptHeader.SALES, null, "EN", 32);
            // This is the same row as on the customer copy, with the digits unmasked: 16 + 11 + 5
            // = 32.
            Lines(m, "4111111111111111" + S(11) + "12/25");
            // No header lines are passed and Response.MerchantHeader is null, so the merchant copy
            // starts without a header.
            Assert.DoesNotContain("Shop", m);

            // A reference wider than the line runs over it.
            var longReference = Sale();
            // The reference is 34 characters against a width of 32.
            longReference.Reference = "INVOICE-2024-03-05-000042-BRANCH-7";
            // Unlike a declined response text, which is cut at the width, the reference is not
            // split: the label, one space and the whole value stay on one line.
            Lines(longReference.GenerateReceipt(ReceiptHeader.CUSTOMER, null, "EN", 32), "Ref: INVOICE-2024-03-05-000042-BRANCH-7");
        }

        /// <summary>
        /// Each row checks, at 27 columns, the lines that change with the language. Lower-case "de"
        /// still selects German, and "fr" falls back to the English texts.
        /// </summary>
        [Fact]
        public void Sale_LanguagesAndFallback()
        {
            // language, copy header, type, amount line, receipt number line, result, signature
            var rows = new[]
            {
                new[] { "de", S(7) + "HÄNDLERBELEG" + S(8), "KAUF", "BETRAG" + S(9), S(9) + "Beleg#:",
                    S(7) + "TX genehmigt!" + S(7), "UNTERSCHRIFT KARTENINHABER " },
                new[] { "IT", S(6) + "COPIA VENDITORE" + S(6), "Acquisto", "IMPORTO" + S(8), S(3) + "N. scontrino:",
                    S(3) + "Transazione riuscita!" + S(3), S(11) + "Firma" + S(11) },
                new[] { "fr", S(11) + "SALES" + S(11), "NORMAL PURCHASE", "AMOUNT" + S(9), S(7) + "Receipt#:",
                    S(2) + "Transaction successful!" + S(2), S(8) + "(SIGNATURE)" + S(8) },
            };
            foreach (var row in rows)
            {
                string r = Sale().GenerateReceipt(ReceiptHeader.SALES, null, row[0], 27);
                Lines(r, row[1]);
                Lines(r, "", row[2], "VISA" + S(9) + "A0000000031010");
                Lines(r, row[3] + "EUR    22.00");
                Lines(r, row[4] + S(5) + "000042");
                Lines(r, row[5]);
                Lines(r, row[6]);
                // Only the English fallback prints the "RECEIPT FOR" title; German and Italian
                // show the copy header alone.
                Assert.Equal(row[0] == "fr", r.Contains("RECEIPT FOR"));
            }
            // Rendering in other languages leaves the global language at the value the constructor
            // set.
            Assert.Equal("EN", I18n.Language);
        }

        [Fact]
        public void Width_IsRaisedTo27AndLongLinesSplit()
        {
            // The 32-character header line is cut after 27 characters, "A very long merchant
            // header", which shows that the requested width of 10 was raised to 27.
            var r = Sale();
            // Twelve digits with no leading zeros, so nothing is stripped and the VU label takes
            // 15 columns.
            r.VU = "123456789012";
            // The client id is appended to the terminal id as "-07".
            r.ClientId = "07";
            string c = r.GenerateReceipt(ReceiptHeader.CUSTOMER, new[] { "A very long merchant header line" }, "EN", 10);
            Assert.StartsWith("A very long merchant header" + NL, c);
            // VU and TID together need 30 columns, so each gets a centred line of its own.
            Lines(c, S(6) + "VU 123456789012" + S(6), S(6) + "TID 52500071-07" + S(6));
            // At 27 columns the 12-character amount slot leaves 15 leading spaces.
            Lines(c, S(15) + "============");
            Lines(c, "AMOUNT" + S(9) + "EUR    22.00");

            // "000123" prints as "VU 123", and 6 + 6 + 15 = 27 fits on one line again.
            r.VU = "000123";
            Lines(r.GenerateReceipt(ReceiptHeader.CUSTOMER, null, "EN", 27), "VU 123" + S(6) + "TID 52500071-07");
        }

        [Fact]
        public void Sale_DeclinedShowsReasonAndNoSignature()
        {
            var r = Sale();
            r.IsOk = false;
            r.ResponseCode = "05";
            r.ResponseText = "Card declined by the issuing bank";
            string c = r.GenerateReceipt(ReceiptHeader.CUSTOMER, null, "EN", 32);
            // The upper-cased text is cut after 32 characters; the rest goes on the next line.
            Lines(c,
                S(8) + "UNSUCCESSFUL TX!" + S(8),
                "",
                "CARD DECLINED BY THE ISSUING BAN",
                "K",
                S(13) + "(RC 05)" + S(12));
            // A declined sale prints neither a signature block nor a success line.
            Assert.DoesNotContain("(SIGNATURE)", c);
            Assert.DoesNotContain("successful", c);
        }

        [Fact]
        public void Elv_DirectDebitAndSepaMandate()
        {
            var elv = Sale();
            elv.Brand = "ELV";
            elv.ApplicationIdentifier = "";
            elv.Expiry = "";
            // An ELV PAN holds the bank code and the account separated by 'D', so
            // "12345678D0001234567" gives 12345678 and 0001234567. The masked row keeps the PAN's
            // 19 characters, 15 stars plus the last four digits, padded to 32.
            elv.PAN = "12345678D0001234567";
            // AID and expiry were emptied, so the brand row is "ELV" padded to 32 with nothing on
            // the right.
            string c = elv.GenerateReceipt(ReceiptHeader.CUSTOMER, null, "DE", 32);
            Lines(c,
                "ELV" + S(29),
                "Bankleitzahl:" + S(11) + "12345678",
                "Konto:" + S(16) + "0001234567",
                "***************4567" + S(13));
            // Without CDGM and mandate id the fixed direct-debit authorisation follows the RC line.
            Lines(c, S(12) + "(RC 0000)" + S(11), "Ich ermächtige hiermit" + S(10), "Alsaren / solvomex," + S(13));
            Lines(c, "machen kann." + S(20));
            // There is no mandate section without CDGM and a mandate id.
            Assert.DoesNotContain("SEPA", c);

            var sepa = Sale();
            sepa.Brand = "ELV";
            sepa.PAN = "AT611904300234573201";
            // With CDGM and a mandate id set, the mandate section replaces the fixed authorisation
            // text.
            sepa.CDGM = "CDGM0001REF42";
            sepa.MandateId = "MID-42";
            string m = sepa.GenerateReceipt(ReceiptHeader.SALES, null, "DE", 32);
            // The mandate block follows the RC line and starts with a '=' rule as wide as the
            // receipt. Labels stand on their own lines, with the values below them padded to 32.
            Lines(m, S(12) + "(RC 0000)" + S(11), "SEPA-Lastschrift-Mandat" + S(9), new string('=', 32), "MandatsID:", "MID-42" + S(26));
            Lines(m, "CDGM0001REF42" + S(19), "IBAN:", "AT611904300234573201" + S(12));
            Assert.DoesNotContain("Bankleitzahl:", m);      // an IBAN has no 'D' separator
            string sc = sepa.GenerateReceipt(ReceiptHeader.CUSTOMER, null, "DE", 32);
            // The customer copy replaces the first four characters of the CDGM with stars and
            // masks all of the IBAN except its last four characters (16 stars + "3201").
            Lines(sc, "****0001REF42" + S(19), "IBAN:", "****************3201" + S(12));

            // Only an approved purchase carries a mandate.
            elv.TransactionType = TransactionType.REFUND;
            // Only the type changed to refund, and that alone drops the authorisation text from an
            // otherwise identical ELV response.
            Assert.DoesNotContain("Ich ermächtige", elv.GenerateReceipt(ReceiptHeader.CUSTOMER, null, "DE", 32));
        }

        [Fact]
        public void Batch_PerBrandDetailsAndTerminalTotals()
        {
            // Brands follow the order of EodDetails. Batch amounts use a 13-character slot, one
            // wider than on sales: "Amount" + 13 spaces + "EUR    100.00" = 32.
            string b = Batch(TransactionType.CLOSE_BATCH, 125.50, 20.00).GenerateReceipt(ReceiptHeader.SALES, null, "EN", 32);
            string dashes = new string('-', 32);
            // Each brand is centred and closed by a full-width dash rule. The terminal totals
            // repeat both counts and totals and end with the net, 125.50 - 20.00 = 105.50, below a
            // 13-dash rule and above a '=' rule.
            Lines(b,
                "05.03.2024" + S(14) + "22:00:00",
                "CLOSE BATCH",
                S(26) + "000077",
                "",
                S(14) + "VISA" + S(14),
                "Credit Count" + S(19) + "2",
                "TIP" + S(16) + "EUR      5.00",
                "Amount" + S(13) + "EUR    100.00",
                "Debit Count" + S(20) + "1",
                "Amount" + S(13) + "EUR     20.00",
                dashes,
                S(15) + "MC" + S(15),
                "Credit Count" + S(19) + "1",
                "Amount" + S(13) + "EUR     25.50",
                "Debit Count" + S(20) + "0",
                "Amount" + S(13) + "EUR      0.00",
                dashes,
                S(9) + "TERMINAL TOTALS" + S(8),
                "Credit Count" + S(19) + "3",
                "Amount" + S(13) + "EUR    125.50",
                S(19) + "-------------",
                "Debit Count" + S(20) + "1",
                "Amount" + S(13) + "EUR     20.00",
                S(19) + "-------------",
                S(19) + "EUR    105.50",
                S(19) + "=============",
                "",
                S(5) + "Transaction successful!" + S(4),
                S(12) + "(RC 0000)" + S(11));
        }

        [Fact]
        public void Batch_EmptyAndFailed()
        {
            // Both totals zero: the empty-batch line replaces the brand rows.
            string e = Batch(TransactionType.BATCH_TOTALS, 0, 0).GenerateReceipt(ReceiptHeader.SALES, null, "DE", 27);
            // "Abschluss - keine TX" (20 characters) centres as 13 - 10 = 3 spaces on the left and
            // 4 on the right.
            Lines(e,
                "ZWISCHENBERICHT",
                S(21) + "000077",
                "",
                S(3) + "Abschluss - keine TX" + S(4),
                "",
                S(7) + "TX genehmigt!" + S(7),
                S(9) + "(RC 0000)" + S(9));
            // The brands are still in EodDetails, yet none is printed.
            Assert.DoesNotContain("VISA", e);

            var f = Batch(TransactionType.CLOSE_BATCH, 125.50, 20.00);
            f.IsOk = false;
            f.ResponseCode = "9999";
            f.ResponseText = "host down";
            // A failed close prints the failure banner and the upper-cased text instead of the
            // totals and brand rows.
            string fr = f.GenerateReceipt(ReceiptHeader.SALES, null, "EN", 27);
            Lines(fr, "", S(5) + "UNSUCCESSFUL TX!" + S(6), "", S(9) + "HOST DOWN" + S(9), S(9) + "(RC 9999)" + S(9));
            Assert.DoesNotContain("TERMINAL TOTALS", fr);
        }

        [Fact]
        public void Diagnosis_FromTecsAnswerFlagsADifferentTid()
        {
            var ecr = new TecsECR();
            ecr.setTerminal(52500071);
            // The parsed diagnosis reports terminal 52500072 while the register is set to
            // 52500071, and this mismatch triggers the warning line.
            Response r = ecr.getResponse(ParserTests.TecsDiagnosis());
            // The layout follows TransactionType, so the test sets it to DIAGNOSIS before
            // rendering.
            r.TransactionType = TransactionType.DIAGNOSIS;
            // A null language gives the English texts.
            string d = r.GenerateReceipt(ReceiptHeader.CUSTOMER, null, null, 27);
            // The TID line uses the configured terminal with client id "01", centred as 13 - 7 =
            // 6.
            Lines(d, S(6) + "TID 52500071-01" + S(6));
            // Diagnosis values sit flush right after their labels: "MEDIA:" (6) + 18 + "LAN" (3) =
            // 27.
            Lines(d,
                "HANDSHAKE",
                S(7) + "00000000000000000003",
                "",
                S(1) + "CHECK Terminal-ID (TID)!" + S(2),
                "",
                "TID:" + S(15) + "52500072",
                "MEDIA:" + S(18) + "LAN",
                "HOST:" + S(12) + "gw.example",
                "IP Address:" + S(8) + "10.0.0.5",
                "Subnet-Mask:" + S(2) + "255.255.255.0",
                "Gateway:" + S(11) + "10.0.0.1",
                "SN:" + S(15) + "SN1234567",
                "MAC:" + S(6) + "00:11:22:33:44:55",
                "SW (NAT/PS):" + S(10) + "4.1.2",
                "SW (PKG):" + S(15) + "7.0",
                "FW:" + S(21) + "3.3",
                "",
                S(2) + "Transaction successful!" + S(2),
                S(9) + "(RC 0000)" + S(9));

            // The terminal the register is configured for: no TID warning; empty fields read N/A.
            ecr.setTerminal(52500072);
            Response same = ecr.getResponse(ParserTests.TecsDiagnosis());
            same.TransactionType = TransactionType.DIAGNOSIS;
            same.Host = "";
            string s = same.GenerateReceipt(ReceiptHeader.CUSTOMER, null, "IT", 27);
            Assert.DoesNotContain("CHECK", s);
            // Italian label of the diagnosis type.
            Lines(s, "Prova coll.");
            Lines(s, "HOST:" + S(19) + "N/A");
        }

        [Fact]
        public void Unattended_SaleLayout()
        {
            var r = Sale();
            r.ClientId = "07";
            // The service code appears as "SVC101" opposite the receipt number.
            r.ServiceCode = "101";
            r.CVM = "NO CVM";
            // "Contactless" is printed opposite the CVM.
            r.Contactless = true;
            r.useSignature = false;
            // Without a width argument the unattended layout uses 27 columns, and its rows pair a
            // left and a right item, e.g. "RECEIPT FOR" + 8 + "CUSTOMER" = 27.
            string u = r.GenerateUnattendedReceipt(ReceiptHeader.CUSTOMER, "EN");
            // No merchant header is set, so the receipt opens with the centred terminal line.
            Assert.StartsWith(S(6) + "TID 52500071-07" + S(6) + NL, u);
            // Type and result code share a row, and the success line comes before the amounts. The
            // last line joins the footer text and the assembly version without a separator.
            Lines(u,
                "RECEIPT FOR" + S(8) + "CUSTOMER",
                "05.03.2024" + S(9) + "09:08:07",
                "Receipt# 000042" + S(6) + "SVC101",
                "Auth. code:" + S(10) + "A1B2C3",
                "Ref:" + S(19) + "R-77",
                "VISA" + S(9) + "A0000000031010",
                "************1111" + S(6) + "12/25",    // masked on every copy but the merchant's
                "NO CVM" + S(10) + "Contactless",
                "ID:" + S(18) + "000123",
                "NORMAL PURCHASE" + S(5) + "RC 0000",
                S(2) + "Transaction successful!" + S(2),
                "AMOUNT" + S(9) + "EUR    22.00",
                "TIP" + S(12) + "EUR     3.00",
                S(15) + "EUR    25.00",
                S(15) + "============",
                "www.solvomex.exampleECR V" + typeof(Response).Assembly.GetName().Version);
            // The merchant copy shows the full card number at the same row width: 16 + 6 + 5 = 27.
            Lines(r.GenerateUnattendedReceipt(ReceiptHeader.SALES, "EN"), "4111111111111111" + S(6) + "12/25");
        }

        [Fact]
        public void Unattended_BatchAndFailedDiagnosis()
        {
            // In the unattended batch the result lines come before the brand details. Amounts keep
            // the 13-character batch slot: "TIP" + 11 + 13 = 27.
            string b = Batch(TransactionType.CLOSE_BATCH, 125.50, 20.00).GenerateUnattendedReceipt(ReceiptHeader.SALES, "EN", 27);
            Lines(b,
                "RECEIPT FOR" + S(11) + "SALES",
                "05.03.2024" + S(9) + "22:00:00",
                "ID:" + S(18) + "000077",
                "CLOSE BATCH" + S(9) + "RC 0000",
                S(2) + "Transaction successful!" + S(2),
                S(11) + "VISA" + S(12),
                "Credit Count" + S(14) + "2",
                "TIP" + S(11) + "EUR      5.00");
            Lines(b, S(6) + "TERMINAL TOTALS" + S(6));
            // The net 105.50 is right-aligned after 27 - 13 = 14 spaces.
            Lines(b, S(14) + "EUR    105.50", S(14) + "=============");

            // IsOk and TransactionId are left unset, so the receipt shows a failure and no id row.
            var d = new Response
            {
                Terminal = "52500071",
                TransactionDate = new DateTime(2024, 3, 5, 22, 0, 0),
                TransactionType = TransactionType.DIAGNOSIS,
                ResponseCode = "9999",
                ResponseText = "Keine Verbindung zum Host",
            };
            string u = d.GenerateUnattendedReceipt(ReceiptHeader.CUSTOMER, "DE", 27);
            // No receipt title in DE: the copy header is centred alone; no id line without an id.
            Lines(u,
                S(8) + "KUNDENBELEG" + S(8),
                "05.03.2024" + S(9) + "22:00:00",
                "VERBINDUNGSTEST" + S(5) + "RC 9999",
                "",
                S(4) + "TX FEHLGESCHLAGEN!" + S(5),
                "",
                S(1) + "Keine Verbindung zum Host" + S(1),
                "");
            // A failed diagnosis prints none of the network rows.
            Assert.DoesNotContain("MEDIA:", u);
        }

        [Fact]
        public void ReceiptProperties_PrecedenceAndShortReceipt()
        {
            // A static header shared by the properties that lay out receipts.
            Response.MerchantHeader = new[] { "Shop" };
            var r = Sale();
            r.Language = "EN";
            // Nothing stored: both copies are laid out locally at 27 columns with the shared header.
            Assert.Equal(r.GenerateReceipt(ReceiptHeader.SALES, new[] { "Shop" }, "EN", 27), r.MerchantReceipt);
            // The customer copy centres the same header at 27 columns: 13 - 2 = 11 spaces on the
            // left and 12 on the right.
            Assert.StartsWith(S(11) + "Shop" + S(12) + NL, r.CustomerReceipt);
            Lines(r.CustomerReceipt, S(9) + "CUSTOMER" + S(10));

            // Administrative receipts are joined; a stored merchant receipt wins over them.
            r.AdministrativeReceipt = "ADMIN 1" + NL;
            // A second assignment appends to the administrative text instead of replacing it.
            r.AdministrativeReceipt = "ADMIN 2" + NL;
            Assert.Equal("ADMIN 1" + NL + "ADMIN 2" + NL, r.MerchantReceipt);
            r.useSignature = false;
            // A stored merchant receipt is returned as it stands, in place of the administrative
            // text.
            r.MerchantReceipt = "Bitte Unterschrift";
            Assert.Equal("Bitte Unterschrift", r.MerchantReceipt);
            Assert.True(r.useSignature);               // the keyword switches the signature on
            r.useSignature = false;
            r.MerchantReceipt = "ohne";
            Assert.False(r.useSignature);              // and its absence never switches it off

            var s = Sale();
            s.Language = "EN";
            s.ClientId = "07";
            // The short receipt masks the card number to its last four digits.
            s.PAN = "4111111111111111";
            // Four lines: brand and AID; type and CVM; the sum with its tip; then terminal with
            // client id, date, time, receipt number, masked card, transaction id and result code,
            // separated by spaces.
            Assert.Equal("VISA, A0000000031010" + NL
                + "NORMAL PURCHASE SIGNATURE" + NL
                + "SUM: EUR 25.00 (TIP 3.00)" + NL
                + "52500071-07 05.03.2024 09:08:07 000042 ************1111 000123 RC:0000", s.ShortCustomerReceipt);

            // Any other transaction falls back to the full customer receipt.
            s.TransactionType = TransactionType.REFUND;
            Assert.Equal(s.CustomerReceipt, s.ShortCustomerReceipt);
            // "MERCHAND. RETURN" is the English refund type line, preceded by an empty line.
            Lines(s.ShortCustomerReceipt, "", "MERCHAND. RETURN");
        }
    }
}

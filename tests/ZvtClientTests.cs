/*
 * Drives each ZVTClient call against a ZvtTerminal that listens on a local TCP port or a serial
 * line, and checks both sides. One side is the Response the client returns; the other is what the
 * terminal recorded, such as the last request and its tags, registrations, command count,
 * turnover, points, voucher balance and last receipt number. xUnit builds a new instance per test,
 * so every test starts with an empty terminal and a fresh client, and Dispose shuts the terminal
 * down. Amounts go in as double, while the terminal records them as decimal. Approved card
 * payments come back blanked, so those tests judge them by the terminal's request and turnover.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Solvomex.ECR.Terminal;
using Solvomex.ECR.Terminal.ZVT;
using TerminalStubs;
using Xunit;

/// <summary>
/// Runs the ZVT client's calls against the ZVT terminal stand-in, over TCP/IP unless a test names
/// another line. The stand-in reports a terminal id outside the library maker's range, so the
/// client blanks every approved card payment (vendor check); those tests look at what reached the
/// terminal, and at the answers that are not blanked (declines, receipts, totals, reversals).
/// </summary>
public sealed class ZvtClientTests : IDisposable
{
    /// <summary>
    /// Initialised before the constructor body runs, so the terminal already exists when the client
    /// is pointed at it.
    /// </summary>
    private readonly ZvtTerminal terminal = new ZvtTerminal();
    private readonly ZVTClient client;

    public ZvtClientTests()
    {
        // ListenTcp(0) lets the system pick a free port and returns it, so the tests do not depend
        // on a fixed port.
        client = new ZVTClient("127.0.0.1", terminal.ListenTcp(0), 2000, 5000);
    }

    public void Dispose()
    {
        terminal.Dispose();
    }

    /// <summary>
    /// What the vendor check leaves of an approved card payment.
    /// </summary>
    private static void AssertBlanked(Response response)
    {
        // The approval is not visible: IsOk is false, the result code and PAN are empty, and the
        // amount is 0, even though the terminal booked the sale.
        Assert.False(response.IsOk);
        Assert.Equal("", response.ResponseCode);
        Assert.Equal("", response.PAN);
        Assert.Equal(0, response.Amount);
    }

    [Fact]
    public void Logon_RegistersInTheGivenCurrency()
    {
        // A logon sends its currency as the four-digit numeric code: EUR as 0978, CHF as 0756, and
        // a numeric "978" padded to "0978".
        Response eur = client.Logon("EUR");
        Assert.True(eur.IsOk);
        Assert.Equal("0978", eur.Currency);
        Assert.Equal("0978", terminal.LastRegistration.Currency);
        // BE is the config byte this constructor registers with.
        Assert.Equal("BE", terminal.LastRegistration.ConfigByte);

        Assert.Equal("0756", client.Logon("CHF").Currency);
        Assert.Equal("0756", terminal.LastRegistration.Currency);

        Assert.Equal("0978", client.Logon("978").Currency);
        Assert.Equal("0978", terminal.LastRegistration.Currency);

        // An unknown currency returns null without registering, so the four logons produce three
        // registrations.
        Assert.Null(client.Logon("USD"));
        Assert.Equal(3, terminal.Registrations);
    }

    [Fact]
    public void Logoff_IsAnsweredWithTheAcknowledgementOnly()
    {
        // Logoff gets only an acknowledgement and no completion, and the client still reports
        // success.
        Response response = client.Logoff();
        Assert.True(response.IsOk);
        Assert.Equal("0602", terminal.LastRequest.Command);
    }

    [Fact]
    public void Status_ReportsTheSoftwareVersion()
    {
        Response response = client.Status();
        Assert.True(response.IsOk);
        Assert.Equal(ZvtTerminal.SoftwareVersion, response.SwVersion);
    }

    [Fact]
    public void Diagnosis_Completes()
    {
        Response response = client.Diagnosis();
        Assert.True(response.IsOk);
        Assert.Equal("0670", terminal.LastRequest.Command);
    }

    [Fact]
    public void Purchase_IsSentAndTheApprovalBlanked_WhileTheStatusReachesTheCaller()
    {
        List<string> status = new List<string>();
        // Intermediate status texts from the terminal reach subscribers while the purchase runs.
        client.TerminalCallback += (sender, e) => status.Add(e.Message);

        AssertBlanked(client.Purchase(12.34, AgeTags.NO_AGE_REQ));
        Assert.Equal("0601", terminal.LastRequest.Command);
        Assert.Equal(12.34m, terminal.LastRequest.Amount);
        // No logon was made, so the purchase goes out in EUR.
        Assert.Equal("0978", terminal.LastRequest.Currency);
        // The turnover is booked by the terminal, which approved the sale; only the client's
        // answer is blanked.
        Assert.Equal(12.34m, terminal.Turnover);
        Assert.Contains("Insert card", status);
    }

    [Fact]
    public void Purchase_WithTipAndReference_SendsTheTotalAndBothTags()
    {
        AssertBlanked(client.Purchase("tx-1", "CHF", 10.00, 1.50, "TABLE 7", 1, false));
        // The tip is added to the amount sent, 10.00 + 1.50 = 11.50, and also travels separately
        // as 12-digit cents: 150 becomes "000000000150".
        Assert.Equal(11.50m, terminal.LastRequest.Amount);
        Assert.Equal("0756", terminal.LastRequest.Currency);
        Assert.Equal("000000000150", terminal.LastRequest.Tags[0x1F36]);
        Assert.Equal("TABLE 7", terminal.LastRequest.Text(0x1F24));
    }

    [Fact]
    public void Purchase_WithCashback_SendsTheTotalAndTheCashback()
    {
        AssertBlanked(client.Purchase(20.00, "R-1", 5.00m));
        // The cashback is likewise added, 20.00 + 5.00 = 25.00, and is sent separately as 500
        // cents.
        Assert.Equal(25.00m, terminal.LastRequest.Amount);
        Assert.Equal("000000000500", terminal.LastRequest.Tags[0x1F25]);
        Assert.Equal("R-1", terminal.LastRequest.Text(0x1F24));
    }

    [Fact]
    public void Purchase_WithAgeCheck_SendsTheAge()
    {
        AssertBlanked(client.Purchase(8.00, AgeTags.EIGHTEEN));
        Assert.Equal("18", terminal.LastRequest.Tags[0x1F6B]);

        AssertBlanked(client.Purchase(8.00, 9, "R-2"));
        // The minimum age goes out as two digits, so the integer overload pads 9 to "09".
        Assert.Equal("09", terminal.LastRequest.Tags[0x1F6B]);
        // Both age-checked purchases were approved: 8.00 + 8.00.
        Assert.Equal(16.00m, terminal.Turnover);
    }

    /// <summary>
    /// A decline is not blanked: it carries the result code, the terminal's receipts and the
    /// age answer (the test card's holder is 17).
    /// </summary>
    [Fact]
    public void Purchase_AboveTheLimit_IsDeclinedWithReceiptsAndAgeAnswer()
    {
        // 1500.00 is above the terminal's limit, so the decline carries the result code, the text,
        // the amount and the terminal id.
        ZVTResponse declined = client.Purchase(1500.00, AgeTags.EIGHTEEN);
        Assert.False(declined.IsOk);
        Assert.Equal("C3", declined.ResponseCode);
        Assert.Equal("maximum amount exceeded", declined.ResponseText);
        Assert.Equal(1500.00, declined.Amount);
        Assert.Equal(ZvtTerminal.TerminalId, declined.TerminalID);
        Assert.Equal(AgeVerificationAnswer.MIN_AGE_NOT_REACHED, declined.AgeResponse);
        Assert.Contains("MERCHANT COPY", declined.MerchantReceipt);
        Assert.Contains("DECLINED, RESULT C3", declined.MerchantReceipt);
        Assert.Contains("CUSTOMER COPY", declined.CustomerReceipt);
        Assert.Contains("EUR 1500.00", declined.CustomerReceipt);

        // With a minimum age of 16 the 17-year-old card holder passes, although the amount is
        // still declined.
        Assert.Equal(AgeVerificationAnswer.MIN_AGE_REACHED, client.Purchase(1500.00, 16).AgeResponse);
        // Neither decline was booked.
        Assert.Equal(0m, terminal.Turnover);
    }

    [Fact]
    public void Purchase_BreakingTheRules_IsRefusedBeforeAnythingIsSent()
    {
        // Each call breaks one rule: a zero amount, cashback above the amount, age 100, or a
        // reference of 21 characters.
        Assert.Throws<ECRCommunicationException>(() => client.Purchase(0.0, AgeTags.NO_AGE_REQ));
        Assert.Throws<ECRCommunicationException>(() => client.Purchase(10.00, 20.00m));
        Assert.Throws<ECRCommunicationException>(() => client.Purchase(10.00, 100));
        Assert.Throws<ArgumentException>(() => client.Purchase(10.00, new string('A', 21), AgeTags.NO_AGE_REQ));
        // The checks run in the client before anything is sent, so the terminal counts no command.
        Assert.Equal(0, terminal.Commands);
    }

    [Fact]
    public void Cancel_ReversesAnIssuedReceiptOnly()
    {
        client.Purchase(10.00, AgeTags.NO_AGE_REQ);
        // The receipt number the terminal gave the blanked purchase; the reversal refers to it.
        string issued = terminal.LastReceiptNo;

        Response reversal = client.Cancel(10.00, issued);
        Assert.True(reversal.IsOk);
        Assert.Equal(10.00, reversal.Amount);
        Assert.Equal(issued, terminal.LastRequest.ReceiptNo);
        Assert.Contains("OF RECEIPT " + issued, reversal.MerchantReceipt);
        // Reversing the 10.00 sale brings the turnover back from 10.00 to 0.
        Assert.Equal(0m, terminal.Turnover);

        // A receipt number the terminal never issued is refused with B5.
        Response unknown = client.Cancel(10.00, "9999");
        Assert.False(unknown.IsOk);
        Assert.Equal("B5", unknown.ResponseCode);
        Assert.Equal("reversal not possible", unknown.ResponseText);
    }

    [Fact]
    public void Refund_IsApprovedWithItsOwnReceipt()
    {
        // The refund is sent as command 06 31. Unlike a purchase, it comes back with IsOk, the
        // amount and the receipt number intact.
        Response refund = client.Refund("tx-2", "EUR", 7.50, "RET 12", 1);
        Assert.True(refund.IsOk);
        Assert.Equal(7.50, refund.Amount);
        Assert.Equal(terminal.LastReceiptNo, refund.ReceiptNo);
        Assert.Equal("0631", terminal.LastRequest.Command);
        Assert.Equal("RET 12", terminal.LastRequest.Text(0x1F24));
        Assert.Contains("REFUND", refund.CustomerReceipt);

        // No currency means EUR.
        client.Logon("CHF");
        // Logon switched the client to CHF, yet the refund without a currency goes out as 0978.
        Assert.True(client.Refund("tx-2b", null, 2.50, "", 1).IsOk);
        Assert.Equal("0978", terminal.LastRequest.Currency);
    }

    [Fact]
    public void PreAuth_IsCapturedOrCancelledByItsTraceNumber()
    {
        // A pre-authorisation books nothing yet; the turnover later grows only by the captured
        // 40.00, not by the reserved 50.00.
        Response preAuth = client.PreAuth("tx-3", "EUR", 50.00, "", 1);
        Assert.True(preAuth.IsOk);
        Assert.Equal(50.00, preAuth.Amount);

        // The capture is sent in its own currency, whatever was set since.
        client.Logon("CHF");
        // The capture names the reservation by the TransactionId of the pre-authorisation answer,
        // and it uses its own EUR even after the logon to CHF.
        Response capture = client.Capture("EUR", 40.00, "tx-4", preAuth.TransactionId, 1);
        Assert.True(capture.IsOk);
        Assert.Equal(40.00, capture.Amount);
        Assert.Equal("0978", terminal.LastRequest.Currency);
        Assert.Equal(40.00m, terminal.Turnover);

        // A second capture of the same reservation is refused with B8.
        Response again = client.Capture("EUR", 40.00, "tx-5", preAuth.TransactionId, 1);
        Assert.Equal("B8", again.ResponseCode);

        Response second = client.PreAuth("tx-6", "EUR", 30.00, "", 1);
        // Cancelling the second reservation sends command 06 25 and leaves the turnover at 40.00.
        Response cancel = client.PreauthCancel("EUR", 30.00, "tx-7", second.TransactionId, 1);
        Assert.True(cancel.IsOk);
        Assert.Equal("0625", terminal.LastRequest.Command);
        Assert.Equal(40.00m, terminal.Turnover);
    }

    [Fact]
    public void Abort_ReportsTheAbortAsOk()
    {
        // With nothing running, the abort still returns IsOk, with result code 6C.
        Response response = client.Abort("tx-8");
        Assert.True(response.IsOk);
        Assert.Equal("6C", response.ResponseCode);
        Assert.Equal("06B0", terminal.LastRequest.Command);
    }

    /// <summary>
    /// A purchase still waiting for the card: Abort cuts its line and sends 06 B0, the purchase
    /// returns an empty response and the client goes on, over TCP/IP and over the serial line.
    /// </summary>
    [Fact]
    public void Abort_EndsAPurchaseWaitingForTheCard()
    {
        AbortWaitingPurchase(client, terminal);
        using (ZvtTerminal serial = new ZvtTerminal())
        {
            // The same sequence runs over the terminal's serial line at 9600 baud.
            AbortWaitingPurchase(new ZVTClient(serial.OpenSerial(), 9600, 2, 2000, 5000), serial);
        }
    }

    private static void AbortWaitingPurchase(ZVTClient waiting, ZvtTerminal standIn)
    {
        // Holds the purchase at the card prompt until an abort arrives.
        standIn.WaitForCard = true;
        ManualResetEvent insertCard = new ManualResetEvent(false);
        // The first status message shows that the purchase has reached the card prompt.
        waiting.TerminalCallback += (sender, e) => insertCard.Set();
        Task<ZVTResponse> purchase = Task.Run(() => waiting.Purchase(12.34, AgeTags.NO_AGE_REQ));
        Assert.True(insertCard.WaitOne(5000));
        // The client acknowledges the status message and then waits for the card.
        Thread.Sleep(300);

        Response abort = waiting.Abort("tx-14");
        Assert.True(abort.IsOk);
        Assert.Equal("6C", abort.ResponseCode);
        Assert.Equal("06B0", standIn.LastRequest.Command);
        // The waiting purchase returns once the abort has ended it, with an empty result code.
        Assert.True(purchase.Wait(5000));
        Assert.Equal("", purchase.Result.ResponseCode);
        // A later Status call succeeds, so the connection is still usable after the abort.
        Assert.Equal(ZvtTerminal.SoftwareVersion, waiting.Status().SwVersion);
    }

    [Fact]
    public void Loyalty_CollectsPointsAndLoadsPaysAndEnquiresTheVoucher()
    {
        AssertBlanked(client.PointsCollect("tx-9", "EUR", 25.00, "", 1));
        // Here 25.00 collects 25 points.
        Assert.Equal(25, terminal.Points);

        AssertBlanked(client.VoucherLoad("tx-10", "EUR", 20.00, "", 1));
        AssertBlanked(client.VoucherPay("tx-11", "EUR", 5.00, "", 1));
        // Loading 20.00 and paying 5.00 leaves a balance of 15.00.
        Assert.Equal(15.00m, terminal.VoucherBalance);

        // Paying 100.00 exceeds the 15.00 balance. The decline reports the 25 points collected
        // earlier and leaves the balance unchanged.
        Response tooMuch = client.VoucherPay("tx-12", "EUR", 100.00, "", 1);
        Assert.Equal("71", tooMuch.ResponseCode);
        Assert.Equal("credit not sufficient (chip-card)", tooMuch.ResponseText);
        Assert.Equal(25, tooMuch.RemainingBonusPoints);
        Assert.Equal(15.00m, terminal.VoucherBalance);

        AssertBlanked(client.VoucherBalance("tx-13", "", 1));
        Assert.Equal("0603", terminal.LastRequest.Command);
        // The balance enquiry goes out as command 06 03 with tag C1 set.
        Assert.Equal("4D55", terminal.LastRequest.Tags[0xC1]);
    }

    /// <summary>
    /// Totals and end of day carry the approved sum and an administrative receipt, which the
    /// client shows as the merchant receipt.
    /// </summary>
    [Fact]
    public void Totals_AreTheApprovedSumAndEndOfDayClearsThem()
    {
        client.Purchase(10.00, AgeTags.NO_AGE_REQ);
        client.Purchase(2.50, AgeTags.NO_AGE_REQ);
        // 2000.00 is declined, so the totals hold only 10.00 + 2.50 = 12.50.
        client.Purchase(2000.00, AgeTags.NO_AGE_REQ);

        Response totals = client.BatchTotals(1);
        Assert.True(totals.IsOk);
        Assert.Equal(12.50, totals.Amount);

        // End of day reports the same sum and clears it, so the next totals read 0.
        Response endOfDay = client.CloseBatch(1);
        Assert.True(endOfDay.IsOk);
        Assert.Equal(12.50, endOfDay.Amount);
        Assert.Contains("END OF DAY", endOfDay.MerchantReceipt);
        Assert.Contains("TOTAL 12.50", endOfDay.MerchantReceipt);

        Assert.Equal(0, client.BatchTotals(1).Amount);
    }

    [Fact]
    public void RepeatReceipt_BringsBackTheLastReceipts()
    {
        client.Purchase(33.00, AgeTags.NO_AGE_REQ);

        // Returns the last purchase's receipts marked as repeated, with its receipt number and
        // amount.
        Response copy = client.RepeatReceipt();
        Assert.True(copy.IsOk);
        Assert.Equal(terminal.LastReceiptNo, copy.ReceiptNo);
        Assert.Equal(33.00, copy.Amount);
        Assert.Contains("MERCHANT COPY (REPEATED)", copy.MerchantReceipt);
        Assert.Contains("EUR 33.00", copy.MerchantReceipt);
        Assert.Contains("CUSTOMER COPY (REPEATED)", copy.CustomerReceipt);
    }

    /// <summary>
    /// The parameterless client reads tests/App.config: 127.0.0.1:20917, CHF, language DE, config
    /// byte BA and forced registration before each command.
    /// </summary>
    [Fact]
    public void ClientFromAppSettings_RegistersBeforeEachCommand()
    {
        using (ZvtTerminal configured = new ZvtTerminal())
        {
            // App.config fixes the port, so the terminal must listen there before the client is
            // built.
            configured.ListenTcp(20917);
            // Construction already registers once.
            ZVTClient fromSettings = new ZVTClient();
            Assert.Equal(1, configured.Registrations);
            Assert.Equal("DE", fromSettings.Language);

            // Forced registration adds a second registration before the status request.
            Assert.Equal(ZvtTerminal.SoftwareVersion, fromSettings.Status().SwVersion);
            Assert.Equal(2, configured.Registrations);
            Assert.Equal("BA", configured.LastRegistration.ConfigByte);
            Assert.Equal("0756", configured.LastRegistration.Currency);
        }
    }

    [Fact]
    public void SkidataTransport_CarriesCommandsAfterTheSwitch()
    {
        // The client starts on a port where nothing listens; the switch brings it to the terminal.
        ZVTClient switched = new ZVTClient("127.0.0.1", 1, 2000, 5000);
        // The new transport takes host, port and two timeouts, all as strings.
        switched.ChangeTransportLayer(new Dictionary<string, string>
        {
            { "HOST", "127.0.0.1" }, { "PORT", terminal.Port.ToString() }, { "TIMEOUT3", "5000" }, { "TIMEOUT4", "10000" }
        });

        Assert.True(switched.Logon("EUR").IsOk);
        Assert.Equal("C3", switched.Purchase(1200.00, AgeTags.NO_AGE_REQ).ResponseCode);
        Assert.Equal(ZvtTerminal.SoftwareVersion, switched.Status().SwVersion);
        // Logon, purchase and status are the only commands this terminal received; the client
        // built for port 1 sent nothing to it.
        Assert.Equal(3, terminal.Commands);
    }

    /// <summary>
    /// The amount 1010.10 holds bytes 10 (DLE), which the serial blocks must double both ways.
    /// </summary>
    [Fact]
    public void SerialLine_CarriesLogonAndPurchase()
    {
        using (ZvtTerminal serial = new ZvtTerminal())
        {
            // Uses the terminal's serial device at 9600 baud.
            ZVTClient overSerial = new ZVTClient(serial.OpenSerial(), 9600, 2, 2000, 5000);

            Assert.True(overSerial.Logon("EUR").IsOk);
            Assert.Equal("0978", serial.LastRegistration.Currency);

            ZVTResponse declined = overSerial.Purchase(1010.10, AgeTags.NO_AGE_REQ);
            Assert.Equal("C3", declined.ResponseCode);
            // The amount survives the DLE doubling in both directions.
            Assert.Equal(1010.10, declined.Amount);
            Assert.Contains("EUR 1010.10", declined.MerchantReceipt);

            AssertBlanked(overSerial.Purchase(10.10, AgeTags.NO_AGE_REQ));
            // Only the 10.10 sale is booked; the 1010.10 decline is not.
            Assert.Equal(10.10m, serial.Turnover);
        }
    }
}

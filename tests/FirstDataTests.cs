/*
 * Runs the ECR class against a serial-port stub that records each request string, counts closed
 * sessions and sent and acknowledged chunks, and can be set to withhold the card, cap the amount
 * or report another device id. Each test opens the stub in a using block, so the port is released
 * before the next test starts. Each test then builds the ECR on the stub's path and runs the call
 * through SerialRun. It checks the parsed Response and also what the stub received.
 */
using Solvomex.ECR.Terminal.FDI;
using System;
using System.Collections.Generic;
using TerminalStubs;
using Xunit;

namespace Solvomex.ECR.Terminal.Tests
{
    public class FirstDataTests
    {
        [Fact]
        public void PurchaseFoldsTheTipIntoTheAmountAndPassesTheStatusTexts()
        {
            using (FirstDataTerminal terminal = new FirstDataTerminal())
            {
                // The second argument is the client id; later calls have to pass the same value,
                // as the refused call at the end of this test shows.
                FirstDataOCP ecr = new FirstDataOCP(terminal.Path, 1);
                List<string> texts = new List<string>();
                // Status texts the terminal sends while the transaction runs arrive through this
                // event, in the order they were sent.
                ecr.TerminalCallback += (sender, e) => texts.Add(e.Message);

                Response response = SerialRun.Within(() => ecr.Purchase("tx1", "EUR", 12.30, 0.20, "4711", 1, false));

                // The amount field is the sum of amount and tip in cents, zero-padded to twelve
                // digits: 12.30 + 0.20 gives 000000001250. Next comes N, because this constructor
                // does not print on the register, and then the id 4711.
                Assert.Equal("REQPU000000001250N4711", terminal.Requests[0]);
                Assert.Equal(new[] { "Insert card", "Enter PIN" }, texts);
                Assert.True(response.IsOk);
                Assert.Equal("00", response.ResponseCode);
                Assert.Equal(12.50, response.Amount);
                Assert.Equal(TransactionType.PURCHASE, response.TransactionType);
                // Session close is polled rather than asserted at once, so it does not have to be
                // finished by the time Purchase returns.
                SerialRun.Eventually(() => terminal.SessionsClosed == 1);

                // Client id 2 differs from the 1 given to the constructor, so the call fails
                // before anything is written and the request list still holds only the first
                // purchase.
                Exception e2 = SerialRun.Failure(() => ecr.Purchase("tx2", "EUR", 1, 0, "4712", 2, false));
                Assert.Equal("Invalid ClientID. Value must be 1.", e2.Message);
                Assert.Single(terminal.Requests);
            }
        }

        [Fact]
        public void PurchaseThatTimesOutWaitingForTheCardClosesTheSession()
        {
            using (FirstDataTerminal terminal = new FirstDataTerminal())
            {
                terminal.CardPresented = false;
                // Handle count of the port taken before the ECR exists; it is compared after the
                // timeout to show the failed read leaves no handle behind.
                int before = SerialRun.Handles(terminal.Path);
                FirstDataOCP ecr = new FirstDataOCP(terminal.Path, 1);

                // The read times out after solvomex.com.timeout (5 s in App.config).
                Exception e = SerialRun.Failure(() => ecr.Purchase("tx1", "EUR", 12.50, 0, "4711", 1, false));

                Assert.IsType<TimeoutException>(e);
                SerialRun.Eventually(() => terminal.SessionsClosed == 1);
                Assert.Equal(before, SerialRun.Handles(terminal.Path));
            }
        }

        [Fact]
        public void PurchaseAboveTheTerminalsLimitIsDeclined()
        {
            using (FirstDataTerminal terminal = new FirstDataTerminal())
            {
                // The limit is in cents: 50.01 becomes 5001, one cent above 5000, so the stub
                // answers with code 05.
                terminal.LimitCents = 5000;
                FirstDataOCP ecr = new FirstDataOCP(terminal.Path, 1);

                Response response = SerialRun.Within(() => ecr.Purchase("tx1", "EUR", 50.01, 0, "4711", 1, false));

                Assert.False(response.IsOk);
                Assert.Equal("05", response.ResponseCode);
                Assert.Equal("DECLINED", response.ResponseText);
            }
        }

        [Fact]
        public void RefundAndCancelAreSentWithTheirCodes()
        {
            using (FirstDataTerminal terminal = new FirstDataTerminal())
            {
                // The seven-argument constructor with printing on the cash register: 'Y' in the request.
                FirstDataOCP ecr = new FirstDataOCP(terminal.Path, 9600, 8, "None", "1", 1, true);
                // The purchase comes first, so the cancel and the refund can refer to tx1, and the
                // purchase is request 0.
                SerialRun.Within(() => ecr.Purchase("tx1", "EUR", 20.00, 0, "4711", 1, false));

                Response cancel = SerialRun.Within(() => ecr.Cancel("EUR", 20.00, "tx2", "tx1", 1));
                Response refund = SerialRun.Within(() => ecr.Refund("tx3", "tx1", "EUR", 5.00, "4713", 1));

                // A cancel carries the amount (2000 cents) and the printing flag but no trailing
                // id, unlike purchase and refund.
                Assert.Equal("REQVD000000002000Y", terminal.Requests[1]);
                Assert.True(cancel.IsOk);
                Assert.Equal(TransactionType.CANCEL, cancel.TransactionType);
                Assert.Equal("REQRF000000000500Y4713", terminal.Requests[2]);
                Assert.True(refund.IsOk);
                Assert.Equal(TransactionType.REFUND, refund.TransactionType);
                // 000003 matches the refund being the third transaction this stub has handled.
                Assert.Equal("000003", refund.ReceiptNo);
            }
        }

        [Fact]
        public void BatchTotalsReadsEveryChunkUntilTheLastOne()
        {
            using (FirstDataTerminal terminal = new FirstDataTerminal())
            {
                FirstDataOCP ecr = new FirstDataOCP(terminal.Path, 1);
                SerialRun.Within(() => ecr.Purchase("tx1", "EUR", 12.50, 0, "4711", 1, false));
                SerialRun.Within(() => ecr.Refund("tx2", "tx1", "EUR", 5.00, "4712", 1));

                // Failure yields null here because BatchTotals completes without throwing; there
                // is no Response to inspect.
                Assert.Null(SerialRun.Failure(() => ecr.BatchTotals()));

                // Batch totals sends a zero amount and no trailing id.
                Assert.Equal("REQBT000000000000N", terminal.Requests[2]);
                // Batch totals: one status chunk, an 'N' chunk each for purchases and refunds and
                // the last chunk, all acknowledged, then EOT.
                SerialRun.Eventually(() => terminal.SessionsClosed == 3);
                // The four batch-totals chunks described above are part of this sum; equal
                // acknowledgement counts show that no chunk was left unanswered.
                Assert.Equal(3 + 2 + 4, terminal.ChunksSent);
                Assert.Equal(terminal.ChunksSent, terminal.ChunksAcknowledged);
            }
        }

        [Fact]
        public void OtherDeviceIdIsRefusedAtTheInitHandshake()
        {
            using (FirstDataTerminal terminal = new FirstDataTerminal())
            {
                // The stub reports device 2 while the ECR expects 1, so the init handshake refuses
                // before any request is sent.
                terminal.DeviceId = 2;
                FirstDataOCP ecr = new FirstDataOCP(terminal.Path, 1);

                Exception e = SerialRun.Failure(() => ecr.Purchase("tx1", "EUR", 1, 0, "4711", 1, false));

                Assert.StartsWith("Terminal not ready for listening", e.Message);
                Assert.Empty(terminal.Requests);
            }
        }

        [Fact]
        public void ReceiptsShowWhatTheTerminalSent()
        {
            using (FirstDataTerminal terminal = new FirstDataTerminal())
            {
                FirstDataOCP ecr = new FirstDataOCP(terminal.Path, 1);
                Response response = SerialRun.Within(() => ecr.Purchase("tx1", "EUR", 12.50, 0, "4711", 1, false));

                // Every rendered receipt, the unattended one included, must show the amount, the
                // terminal id, the masked card number and the receipt number the stub sent.
                foreach (string receipt in new[] { response.MerchantReceipt, response.CustomerReceipt, response.ShortCustomerReceipt, response.GenerateUnattendedReceipt() })
                {
                    Assert.Contains("12.50", receipt);
                    Assert.Contains("52500071", receipt);
                    Assert.Contains("************0119", receipt);
                    Assert.Contains("000001", receipt);
                }
                // The card brand is checked on three receipts only; the unattended receipt is not
                // required to carry it.
                Assert.Contains("VISA", response.MerchantReceipt);
                Assert.Contains("VISA", response.CustomerReceipt);
                Assert.Contains("VISA", response.ShortCustomerReceipt);
            }
        }
    }
}

using Solvomex.ECR.Terminal.Spire;
using System;
using TerminalStubs;
using Xunit;

namespace Solvomex.ECR.Terminal.Tests
{
    public class PosmateTests
    {
        [Fact]
        public void SwipedPurchaseParsesTheCardThenStopsAtTheTargetCheckAndReleasesThePort()
        {
            using (PosmateTerminal terminal = new PosmateTerminal())
            {
                terminal.Card = PosmateTerminal.CardKind.Swiped;
                int before = SerialRun.Handles(terminal.Path);
                Posmate posmate = new Posmate(terminal.Path);

                Exception e = SerialRun.Failure(() => posmate.Purchase("tx1", "EUR", 0.29, 0, "R1", 1, false));

                // Reaching this message means GetSwipedTransactionData and PosmateResponse parsed
                // the track data; the amount step is built from the first of them, in whole cents.
                Assert.Equal("Not allowed on this target!", e.Message);
                Assert.Contains("5320" + "29" + (char)0x1C + "0", terminal.Received);
                Assert.Equal(29, terminal.LastAmount);
                Assert.Equal(before, SerialRun.Handles(terminal.Path));
                posmate.Dispose();
            }
        }

        [Fact]
        public void ChipPurchaseConfirmsTheResultReturnsNullAndClosesThePort()
        {
            using (PosmateTerminal terminal = new PosmateTerminal())
            using (Posmate posmate = new Posmate(terminal.Path))
            {
                // The terminal's messages trickle in byte by byte, as over a 9600 baud line.
                terminal.ByteDelay = 2;
                int before = SerialRun.Handles(terminal.Path);

                Response response = SerialRun.Within(() => posmate.Purchase("tx1", "EUR", 12.50, 0, "R1", 1, false));

                Assert.Null(response);
                Assert.Equal(new[] { "411132", "4910", "4920", "4930", "52400" }, terminal.Received);
                Assert.Equal(before, SerialRun.Handles(terminal.Path));

                // The four requests since the purchase was accepted, not the ACKs, advanced the
                // sequence number.
                Assert.Null(SerialRun.Failure(() => posmate.Abort()));
                Assert.Equal("48511", terminal.Received[5]);
            }
        }

        [Fact]
        public void AbortIsAcknowledged()
        {
            using (PosmateTerminal terminal = new PosmateTerminal())
            using (Posmate posmate = new Posmate(terminal.Path))
            {
                Assert.Null(SerialRun.Failure(() => posmate.Abort()));
                Assert.Equal(new[] { "48111" }, terminal.Received);
            }
        }
    }
}

/*
 * Reads an amount from the first argument, or uses 1.00 when there is none, then logs on to the
 * ZVT terminal, runs one purchase, prints both receipts and logs off. Each step prints the
 * response code and text it gets back. The process exit code depends only on the purchase result.
 */
using Solvomex.ECR.Terminal;
using Solvomex.ECR.Terminal.ZVT;
using System;
using System.Globalization;

namespace ZvtExample
{
    /// <summary>
    /// Pays an amount on a ZVT terminal set up in App.config: dotnet run --project examples -- 12.34
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The invariant culture makes "12.34" parse the same way on every locale. A malformed
            // argument throws FormatException and ends the program before any terminal call.
            double amount = args.Length > 0 ? double.Parse(args[0], CultureInfo.InvariantCulture) : 1.00;

            ZVTClient client = new ZVTClient();
            // The handler is subscribed before Logon, so status texts raised during every later
            // command reach the console.
            client.TerminalCallback += (sender, e) => Console.WriteLine("Terminal: " + e.Message);

            Response logon = client.Logon();
            Console.WriteLine("Logon: " + logon.ResponseCode + " " + logon.ResponseText);

            // The arguments follow ECRBase.Purchase: an empty txId, currency "EUR", the amount,
            // tip 0, an empty reference, client 1 and no forced MOTO transaction.
            Response purchase = client.Purchase("", "EUR", amount, 0, "", 1, false);
            Console.WriteLine("Purchase of " + amount.ToString("0.00", CultureInfo.InvariantCulture) + ": " + purchase.ResponseCode + " " + purchase.ResponseText);
            Console.WriteLine(purchase.MerchantReceipt);
            Console.WriteLine(purchase.CustomerReceipt);

            Response logoff = client.Logoff();
            Console.WriteLine("Logoff: " + logoff.ResponseCode + " " + logoff.ResponseText);
            // Exit code 0 means the purchase was approved and 2 means it was not. The logon and
            // logoff results never change it.
            return purchase.IsOk ? 0 : 2;
        }
    }
}

/*
 * Holds a payment amount, an optional tip and a currency code as settable properties; each
 * constructor chains to a shorter one and sets one more value.
 */
namespace Solvomex.ECR.Terminal
{
    internal class Amount
    {
        public Amount()
            : this("EUR")
        {

        }

        private Amount(string currency)
        {
            Currency = currency;
        }

        /// <summary>
        /// This constructor does not chain to the parameterless one, so Currency stays null here
        /// and in the tip overload. Only the parameterless constructor defaults it to EUR.
        /// </summary>
        public Amount(decimal transactionAmount)
        {
            TransactionAmount = transactionAmount;
        }

        public Amount(decimal transactionAmount, decimal tipAmount)
            : this(transactionAmount)
        {
            TipAmount = tipAmount;
        }

        public Amount(string currency, decimal transactionAmount)
            : this(currency)
        {
            TransactionAmount = transactionAmount;
        }

        public Amount(string currency, decimal transactionAmount, decimal tipAmount)
            : this(currency, transactionAmount)
        {
            TipAmount = tipAmount;
        }

        public string Currency
        {
            get;
            set;
        }

        public decimal TransactionAmount
        {
            get;
            set;
        }

        public decimal TipAmount
        {
            get;
            set;
        }
    }
}

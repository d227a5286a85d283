/*
 * Carries the data of one card payment: an Amount, a reference, a transaction id, a client number
 * and a card token. The constructors each chain to the one with one argument fewer.
 */
using System;

namespace Solvomex.ECR.Terminal
{
    internal class FinancalTransaction
    {
        public FinancalTransaction()
        {

        }

        public FinancalTransaction(Amount amount)
        {
            this.Amount = amount;
        }

        public FinancalTransaction(Amount amount, String reference)
            : this(amount)
        {
            Reference = reference;
        }

        public FinancalTransaction(Amount amount, String reference, String transactionId)
            : this(amount, reference)
        {
            TransactionId = transactionId;
        }

        /// <summary>
        /// This overload and the next differ only in the type of the fourth parameter, so an int
        /// argument sets Client and a string sets CardToken.
        /// </summary>
        public FinancalTransaction(Amount amount, String reference, String transactionId, int client)
            : this(amount, reference, transactionId)
        {
            Client = client;
        }

        /// <summary>
        /// Chains with client 1, so a card token given without a client number gets Client 1
        /// instead of the default 0.
        /// </summary>
        public FinancalTransaction(Amount amount, String reference, String transactionId, string cardToken)
            : this(amount, reference, transactionId, 1)
        {
            CardToken = cardToken;
        }

        public FinancalTransaction(Amount amount, String reference, String transactionId, string cardToken, int client)
            : this(amount, reference, transactionId, client)
        {
            CardToken = cardToken;
        }

        public Amount Amount
        {
            get;
            set;
        }

        public int Client
        {
            get;
            set;
        }

        public String TransactionId
        {
            get;
            set;
        }

        public String Reference
        {
            get;
            set;
        }

        public String CardToken
        {
            get;
            set;
        }
    }
}

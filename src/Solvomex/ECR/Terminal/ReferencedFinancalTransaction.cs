/*
 * Adds the id of an earlier transaction to a FinancalTransaction, for commands that refer back to
 * that transaction.
 */
using System;

namespace Solvomex.ECR.Terminal {
  internal class ReferencedFinancalTransaction : FinancalTransaction {

    /// <summary>
    /// Calls the base parameterless constructor, so Amount, Reference, TransactionId and CardToken
    /// start unset and Client starts at 0 until a longer overload assigns them. No overload here
    /// sets CardToken.
    /// </summary>
    public ReferencedFinancalTransaction(String originalTransactionId) {
      OriginalTransactionId = originalTransactionId;
    }

    public ReferencedFinancalTransaction(String originalTransactionId, Amount amount)
      : this(originalTransactionId) {
      this.Amount = amount;
    }

      public ReferencedFinancalTransaction(String originalTransactionId, Amount amount, String reference)
      : this(originalTransactionId, amount) {
      Reference = reference;
    }

      public ReferencedFinancalTransaction(String originalTransactionId, Amount amount, String reference, String transactionId)
      : this(originalTransactionId, amount, reference) {
      TransactionId = transactionId;
    }

      public ReferencedFinancalTransaction(String originalTransactionId, Amount amount, String reference, String transactionId, int client)
      : this(originalTransactionId, amount, reference, transactionId) {
      Client = client;
    }

    public String OriginalTransactionId {
      get;
      set;
    }
  }
}

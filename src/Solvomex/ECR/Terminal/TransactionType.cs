/*
 * Operations a terminal request can name. Values run from 0 in declaration order, with UNKNOWN
 * last, so inserting a member renumbers every later one.
 */
namespace Solvomex.ECR.Terminal
{
  public enum TransactionType
  {
    DIAGNOSIS,
    CLOSE_BATCH,
    BATCH_TOTALS,
    OPEN_COMMUNICATION,
    CLOSE_COMMUNICATION,
    LOGON,
    LOGOFF,
    OPEN_SYSTEM_MENU,
    RECEIPT_COPY,
    STATUS,
    RESTART_APPLICATION,
    CONNECTION_STATUS,
    RECONCILIATION,
    PURCHASE_WITH_CASHBACK,
    PURCHASE_WITH_TIP,
    PURCHASE,
    MOTO,
    CANCEL,
    REFUND,
    PREAUTH,
    CAPTURE,
    PREAUTH_CANCEL,
    GRATUITY,
    ABORT,
    PURCHASE_WITH_AGE_CHECK,
    AUTH_AGE_CHECK,
    UNKNOWN,
  }
}

/*
 * Receipt kinds SALES and CUSTOMER, valued 0 and 1 by declaration order.
 */
namespace Solvomex.ECR.Terminal
{
  public enum ReceiptHeader
  {
    SALES,
    CUSTOMER,
  }
}

/*
 * Bonus point operation codes, each an explicit 16-bit value shown beside its hex form.
 */
namespace Solvomex.ECR.Terminal.ZVT
{
  internal enum BonusPointsTransactionType
  {
    CardTopUp = 18252, // 0x474C
    CollectBonusPoints = 19781, // 0x4D45
    RedeemBonusPoints = 19795, // 0x4D53
    EnquireBonusPoints = 19797, // 0x4D55
    CreditBonusPoints = 19799, // 0x4D57
  }
}

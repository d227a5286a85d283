namespace Solvomex.ECR.Terminal.ZVT
{
  /// <summary>
  /// Numeric tag codes for data fields exchanged with the terminal; values must stay exactly as
  /// listed, since the numbers themselves are sent and compared.
  /// </summary>
  internal enum TAG
  {
    TEXT_LINES = 7,
    RECEIPT_END = 9,
    PRINT_TEXTS = 37, // 0x25
    RECEIPT_TYPE = 7943, // 0x1F07
    CARDHOLDER_AUTHENTICATION = 7952, // 0x1F10
    CARD_TECHNOLOGY = 7954, // 0x1F12
    REFERENCE = 7972, // 0x1F24
    TRACE_NUMBER_LONG = 7979, // 0x1F2B
    APPLICATION = 96, // 0x60
    APPLICATION_ID = 67, // 0x43
    APPLICATION_PREFERRED_NAME = 68, // 0x44
    TIP_AMOUNT = 7990, // 0x1F36
    BONUS_POINTS_CONTAINER = 225, // 0xE1
    BONUS_POINTS_TRANSACTION_TYPE = 193, // 0xC1
    NUMBER_OF_BONUS_POINTS = 194, // 0xC2
    NUMBER_OF_REMAINING_POINTS = 195, // 0xC3
    BONUS_POINTS_EQUIVALENT_AMOUNT = 197, // 0xC5
    CASHBACK_AMOUNT = 7973, // 0x1F25
    AGE_CHECK = 8043, // 0x1F6B
    AGE_VERIFICATION_RESULT = 8044, // 0x1F6C
    CURRENCY = 7969, // 0x1F21
  }
}

/// <summary>
/// Age check results: byte codes 0x00 to 0x03, and NONE as -1.
/// </summary>
public enum AgeVerificationAnswer
{
  NONE = -1,
  MIN_AGE_NOT_REACHED = 0x00,
  MIN_AGE_REACHED = 0x01,
  CARD_NOT_SUPPORTED = 0x02,
  VERIFICATION_NOT_SUPPORTED = 0x03,
}

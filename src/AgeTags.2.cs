/// <summary>
/// Codes sent for an age check; NO_AGE_REQ is zero and so is also the default value of this enum.
/// </summary>
public enum AgeTags
{
  SIXTEEN = 0x74,
  EIGHTEEN = 0x76,
  NO_AGE_REQ = 0x00,
}

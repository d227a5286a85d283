using System;

/// <summary>
/// Available TLV Tags of the BMP10 (AGBG) block for the final status info for an age verification
/// </summary>
[Flags]
public enum AgeTags
{
    /// <summary>
    /// No tags are used
    /// </summary>
    NONE = 0x00,
    /// <summary>
    ///  Predefined standard tag (H803) for the age verification response value
    /// <para/>Possible values: 
    /// <br/>"00" = Minimum age (of the customer) is not reached "01" = Minimum age is reached
    /// <br/>"02" = Age verification could not be performed due to unsupported (customer) card version "03" = Age verification through the terminal not supported
    /// </summary>
    AGE_VERIFICATION = 0x4001,
    /// <summary>
    /// Predefined standard tag (H804) for the age verification type
    /// <para/> Possible values: 
    /// <br/>0x00 - Age verification with card-based data (data recorded in the ICC)
    /// <br/>0x01 - Age verification with customer input through the ZVT terminal (in dialogue with the cashier)
    /// <br/>0x02 - Age verification with cashier input through the ZVT terminal (in dialogue with the customer)
    /// <br/>0x03 - Visual age verification through the cashier (based on identity card) RFU - Reserved for future use 0x04-0xFF 
    /// </summary>
    AGE_VERIFICATION_TYPE = 0x3001,
    /// <summary>
    /// Optional private tag for the reference number of the age verification
    /// </summary>
    AGE_VERIFICATION_REFERENCE_NUMBER = 0XFA92,
    /// <summary>
    /// Codes sent for an age check; NO_AGE_REQ is zero and so is also the default value of this enum.
    /// </summary>
    SIXTEEN = 0x74,
    EIGHTEEN = 0x76,
    NO_AGE_REQ = 0x00,
}

/// <summary>
///  Helper class for <see cref="AgeTags"/>
/// </summary>
public static class AgeTagsHelper
{
    /// <summary>
    /// Converts the <see cref="AgeTags"/> value to its decimal string with a leading zero
    /// </summary>
    /// <param name="ageTag"></param>
    /// <returns></returns>
    public static string ToOctalString(AgeTags ageTag)
    {
        // Despite the method name, the output is decimal, not octal. For example, AGE_VERIFICATION
        // (0x4001) gives "016385", and AGE_VERIFICATION_TYPE (0x3001) gives "012289". The value is
        // cast to int, so combined flag values are printed as a single sum. NONE gives "00".
        return "0" + Convert.ToString((int)ageTag);
    }
}

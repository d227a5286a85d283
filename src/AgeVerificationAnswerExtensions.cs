using System;
using System.Globalization;

public static class AgeVerificationAnswerExtensions
{
    /// <summary>
    /// Values without a case, including NONE, give an empty description rather than an error.
    /// </summary>
    public static string GetDescription(this AgeVerificationAnswer answer)
    {
        switch (answer)
        {
            case AgeVerificationAnswer.MIN_AGE_NOT_REACHED:
                return "0x00 - Minimum age not reached";
            case AgeVerificationAnswer.MIN_AGE_REACHED:
                return "0x01 - Minimum age reached";
            case AgeVerificationAnswer.CARD_NOT_SUPPORTED:
                return "0x02 - Card not supported";
            case AgeVerificationAnswer.VERIFICATION_NOT_SUPPORTED:
                return "0x03 - Verification not supported";
            default:
                return "";
        }
    }
    /// <summary>
    /// Converts a hexadecimal value (format: 0xXX) to AgeVerificationAnswer
    /// </summary>
    /// <param name="hexValue">Hexadecimal value (format: 0xXX, e.g. "0x01")</param>
    /// <returns>Corresponding AgeVerificationAnswer value</returns>
    /// <exception cref="ArgumentException">Invalid hexadecimal value</exception>
    public static AgeVerificationAnswer FromHexValue(string hexValue)
    {
        // A null or empty input maps to NONE instead of throwing, unlike input that can't be
        // parsed.
        if (string.IsNullOrEmpty(hexValue))
            return AgeVerificationAnswer.NONE;

        // Entferne '0x' Präfix falls vorhanden
        if (hexValue.StartsWith("0x") || hexValue.StartsWith("0X"))
        {
            // The prefix is stripped before parsing because NumberStyles.HexNumber rejects "0x".
            // Only one prefix is removed, so "0x0x01" fails to parse.
            hexValue = hexValue.Substring(2);
        }

        // Hexadezimal zu int konvertieren
        if (!int.TryParse(hexValue, NumberStyles.HexNumber, null, out int intValue))
        {
            throw new ArgumentException($"Invalid hex value: {hexValue}");
        }

        // Prüfen, ob der Wert im gültigen Bereich liegt
        if (Enum.IsDefined(typeof(AgeVerificationAnswer), intValue))
        {
            // Only defined members pass this check. For example, "0x01" gives 1, which is
            // MIN_AGE_REACHED, while "0x07" throws.
            return (AgeVerificationAnswer)intValue;
        }

        throw new ArgumentException($"Unknown value: {hexValue}");
    }

    /// <summary>
    /// Konvertiert einen AgeVerificationAnswer in eine Hex-String (Format: 0xXX)
    /// </summary>
    public static string ToHexString(AgeVerificationAnswer answer)
    {
        // X2 pads to at least two uppercase digits, so 1 gives "0x01". Larger values are not
        // truncated.
        return $"0x{(int)answer:X2}";
    }
}

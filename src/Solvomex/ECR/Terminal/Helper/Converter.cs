/*
 * Converts between hex strings, byte arrays, text and amounts. Hex text becomes bytes or
 * characters and back, and amounts move between doubles and twelve-digit cent strings. Receipt
 * lines are decoded as code page 437 or ISO-8859-1. The first EncodeReceipt overload picks the
 * code page by searching the lines for a fixed byte pattern and writes its choice to the shared
 * ZVTResponse.isCodePage437 flag, which the second overload can take back as its argument.
 */
using System.Globalization;
using System;
using System.Collections.Generic;
using System.Text;
using Solvomex.ECR.Terminal.ZVT;

namespace Solvomex.ECR.Terminal.Helper
{
    internal static class Converter
    {
        /// <summary>
        /// Code page 437 of the receipts is served by the code pages provider, registered once
        /// here before any text is converted.
        /// </summary>
        static Converter()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        /// <summary>
        /// Reads two hex digits per byte, so "0AFF" gives { 0x0A, 0xFF }; with an odd-length
        /// string, the last Substring throws.
        /// </summary>
        public static byte[] HexStringToByteArray(string hex)
        {
            int NumberChars = hex.Length;
            byte[] bytes = new byte[NumberChars / 2];
            for (int i = 0; i < NumberChars; i += 2)
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            return bytes;
        }

        /// <summary>
        /// Turns each pair of hex digits into the character with that code, so "4142" gives "AB".
        /// Any parse failure is written to the console and returns an empty string, not a partial
        /// one.
        /// </summary>
        public static string HexStringToUnicode(string hexString)
        {
            try
            {
                string ascii = string.Empty;

                for (int i = 0; i < hexString.Length; i += 2)
                {
                    string hs = hexString.Substring(i, 2);
                    uint decval = Convert.ToUInt32(hs, 16);
                    char character = Convert.ToChar(decval);
                    ascii += character;
                }

                return ascii;
            }
            catch (Exception ex) { Console.WriteLine(ex.Message); }

            return string.Empty;
        }


        /// <summary>
        /// Writes two uppercase digits per byte, so { 0x0A, 0xFF } gives "0AFF", the reverse of
        /// HexStringToByteArray.
        /// </summary>
        public static string ByteArrayToHex(byte[] values)
        {
            var hex = new StringBuilder(values.Length * 2);

            foreach (byte b in values)
                hex.AppendFormat("{0:X2}", b);

            return hex.ToString();
        }

        public static byte[] ByteListToByteArray(List<byte> byteList)
        {
            byte[] array = new byte[byteList.Count];

            for (var i = 0; i < array.Length; i++)
                array[i] = byteList[i];

            return array;
        }

        /// <summary>
        /// Puts the current culture's currency decimal separator before the last two digits and
        /// parses with that same culture, so "1234" becomes 12.34. A one-digit "5" is first padded
        /// to "05" and becomes 0.05.
        /// </summary>
        public static double BCDAmountToDouble(string bcd)
        {
            if (bcd.Length < 2) bcd = "0" + bcd;
            var tXAmount = new StringBuilder(bcd);
            return double.Parse(tXAmount.Insert(tXAmount.Length - 2, CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalSeparator).ToString());
        }

        public static string GetBCDAmount(double amount)
        {
            // Scales to cents through decimal, dropping any fraction of a cent, then zero-pads to
            // twelve digits: 12.34 gives "000000001234".
            int tXAmount = (int)((decimal)amount * 100M);
            return string.Format("{0:D" + 12 + "}", tXAmount);
        }

        public static bool GetBit(int b, int bitNumber)
        {
            // Bit 0 is the least significant, so GetBit(5, 2) is true and GetBit(5, 1) is false.
            return (b & (1 << bitNumber)) != 0;
        }

        public static string ByteArrayToCP437(byte[] values)
        {
            Encoding cp437 = Encoding.GetEncoding(437);
            return cp437.GetString(values);
        }

        public static string ByteArrayToISO8859_1(byte[] values)
        {
            Encoding iso = Encoding.GetEncoding(28591);
            return iso.GetString(values);
        }

        public static string EncodeReceipt(List<byte[]> values)
        {
            string res = "";
            // If any line holds this byte sequence, the whole receipt is decoded as ISO-8859-1
            // (code page 28591); otherwise every line stays code page 437. This method only ever
            // clears the shared flag and never sets it back.
            var merchantReceiptKeyword = new byte[] { 0x48, 0xC4, 0x4E, 0x44, 0x4C, 0x45, 0x52, 0x42, 0x45, 0x4C, 0x45, 0x47 };

            Encoding encoding = Encoding.GetEncoding(437);

            foreach (var value in values)
            {
                if (Contains(value, merchantReceiptKeyword))
                {
                    encoding = Encoding.GetEncoding(28591);
                    ZVTResponse.isCodePage437 = false;
                    break;
                }
            }

            foreach (var value in values)
                res += encoding.GetString(value) + Environment.NewLine;

            return res;
        }

        public static string EncodeReceipt(List<byte[]> values, bool isCodePage437)
        {
            string res = "";

            Encoding encoding = isCodePage437 ? Encoding.GetEncoding(437) : Encoding.GetEncoding(28591);

            foreach (var value in values)
                res += encoding.GetString(value) + Environment.NewLine;

            return res;
        }


        public static string StringToCP437HexString(string values)
        {
            Encoding cp437 = Encoding.GetEncoding(437);
            return ByteArrayToHex(cp437.GetBytes(values));
        }

        /// <summary>
        /// Checks the first byte, then compares the rest from the end back to the second byte. A
        /// source shorter than the pattern gives a loop bound of zero or less, so the result is
        /// false.
        /// </summary>
        private static bool Contains(byte[] src, byte[] pattern)
        {
            int c = src.Length - pattern.Length + 1;
            for (int i = 0; i < c; i++)
            {
                if (src[i] != pattern[0]) continue;
                for (int j = pattern.Length - 1; j >= 1; j--)
                {
                    if (src[i + j] != pattern[j]) break;
                    if (j == 1) return true;
                }
            }
            return false;
        }
    }
}

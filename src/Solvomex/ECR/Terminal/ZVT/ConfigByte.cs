using Solvomex.ECR.Terminal.Logger;
using System.Globalization;

namespace Solvomex.ECR.Terminal.ZVT
{
    /// <summary>
    /// The config byte sent with the registration; held as two upper-case hex digits, "BE" by
    /// default.
    /// </summary>
    static class ConfigByte
    {
        private static string configByte = "BE";

        public static string AppenderId { get; set; }

        /// <summary>
        /// Throws when the value is missing or is no hex byte such as "BE".
        /// </summary>
        public static void SetConfigByte(string value)
        {
            SetConfigByte(byte.Parse(value, NumberStyles.HexNumber));
        }

        public static void SetConfigByte(int value)
        {
            configByte = string.Format("{0:X2}", (byte)value);
            LogManager.GetLogger(AppenderId).Debug("Config byte set to: " + configByte);
        }

        public static string GetConfigByte()
        {
            return configByte;
        }
    }
}

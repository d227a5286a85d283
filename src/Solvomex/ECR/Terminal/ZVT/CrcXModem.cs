/*
 * Computes a 16-bit CRC from a 256-entry table built once in the static constructor from the
 * reflected polynomial 0x8408. Callers fold each byte in with Update_CRC, starting from their own
 * initial value, then getCrc appends the two checksum bytes to their list.
 */
using System.Collections.Generic;
using System.Linq;

namespace Solvomex.ECR.Terminal.ZVT
{
    static class CrcXModem
    {
        private static readonly int POLYNOMIAL;

        static int[] tab;

        static CrcXModem()
        {
            POLYNOMIAL = 0x8408;
            tab = new int[0x100];
            for (int t = 0; t < 256; ++t)
            {
                tab[t] = Initial((byte) t);
            }
        }
            
        /// <summary>
        /// Processes the byte's eight bits least significant first, shifting crc right and XORing
        /// the polynomial whenever the low bit of crc xor c is set.
        /// </summary>
        private static int Initial(byte c)
        {
            int crc = 0;
            for (int bits = 0; bits < 8; ++bits)
            {
                if (((crc ^ c) & 1) == 1)
                {
                    crc = ((crc >> 1) ^ POLYNOMIAL);
                }
                else
                {
                    crc = (crc >> 1);
                }
                c >>= 1;
            }
            return crc;
        }

        internal static int Update_CRC(int crc, byte c)
        {
            int b = 0xff & c;
            int q = crc ^ b;
            // The low byte of crc xor the input selects the table entry; the remaining high bits
            // shift down into place.
            crc = (crc >> 8) ^ tab[q & 0xff];
            return crc;
        }

        static int Swab(int n)
        {
            return ( ( n & 0xFF00 ) >> 8 ) + ( ( n & 0x00FF ) << 8 );
        }

        /// <summary>
        /// After Swab, p2 holds the original low byte and p1 the high byte, so crc 0x1234 appends
        /// 0x34 then 0x12. The caller's list is modified, not copied.
        /// </summary>
        internal static byte[] getCrc(List<byte> bytes, int crc)
        {
            crc = Swab(crc);
            byte p1 = (byte) (crc & 0xff);
            byte p2 = (byte) ((crc & 0xff00) >> 8);
            bytes.Add(p2);
            bytes.Add(p1);
            return bytes.ToArray();
        }
    }
}

// Stand-in for a ZVT payment terminal (not the library): the two lines the terminal answers on.
// Over TCP/IP an APDU travels as it is (control field, length byte or FF and two bytes
// little-endian, data). Over a serial line each APDU goes in a block DLE STX, APDU with every DLE
// doubled, DLE ETX, CRC16 (polynomial 0x8408 reflected, start 0, over the APDU and ETX) low byte
// first; the receiver answers ACK, or NAK on a bad CRC, and the sender repeats up to 3 times.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;

namespace TerminalStubs
{
    /// <summary>
    /// One line to the cash register: reads and writes whole APDUs.
    /// </summary>
    internal abstract class ZvtLink
    {
        /// <summary>
        /// The next APDU of the cash register; null when the line is closed.
        /// </summary>
        public abstract byte[] Receive();

        public abstract void Send(byte[] apdu);
    }

    internal sealed class ZvtTcpLink : ZvtLink
    {
        private readonly NetworkStream stream;

        public ZvtTcpLink(TcpClient client)
        {
            client.ReceiveTimeout = 15000;
            stream = client.GetStream();
        }

        public override byte[] Receive()
        {
            List<byte> apdu = new List<byte>();
            if (!Read(apdu, 3))
            {
                return null;
            }
            int length = apdu[2];
            if (length == 0xFF)
            {
                if (!Read(apdu, 2))
                {
                    return null;
                }
                length = apdu[3] | apdu[4] << 8;
            }
            return Read(apdu, length) ? apdu.ToArray() : null;
        }

        public override void Send(byte[] apdu)
        {
            stream.Write(apdu, 0, apdu.Length);
        }

        private bool Read(List<byte> into, int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0)
                {
                    return false;
                }
                read += n;
            }
            into.AddRange(buffer);
            return true;
        }
    }

    internal sealed class ZvtSerialLink : ZvtLink
    {
        private const byte STX = 0x02;
        private const byte ETX = 0x03;
        private const byte ACK = 0x06;
        private const byte DLE = 0x10;
        private const byte NAK = 0x15;
        private const int MaxRepeats = 3;

        private readonly PseudoTerminal line;

        public ZvtSerialLink(PseudoTerminal line)
        {
            this.line = line;
        }

        public override byte[] Receive()
        {
            for (int attempt = 0; attempt < MaxRepeats; attempt++)
            {
                int previous = 0;
                int current = line.ReadByte();
                while (previous != DLE || current != STX)
                {
                    if (current < 0)
                    {
                        return null;
                    }
                    previous = current;
                    current = line.ReadByte();
                }
                List<byte> apdu = new List<byte>();
                while (true)
                {
                    current = line.ReadByte();
                    if (current == DLE)
                    {
                        current = line.ReadByte();
                        if (current == ETX)
                        {
                            break;
                        }
                    }
                    if (current < 0)
                    {
                        return null;
                    }
                    apdu.Add((byte)current);
                }
                int low = line.ReadByte();
                int high = line.ReadByte();
                if (high < 0)
                {
                    return null;
                }
                if ((low | high << 8) == Crc(apdu))
                {
                    line.Write(new byte[] { ACK });
                    return apdu.ToArray();
                }
                line.Write(new byte[] { NAK });
            }
            throw new IOException("Three blocks with a bad CRC");
        }

        public override void Send(byte[] apdu)
        {
            List<byte> block = new List<byte> { DLE, STX };
            foreach (byte b in apdu)
            {
                block.Add(b);
                if (b == DLE)
                {
                    block.Add(DLE);
                }
            }
            block.Add(DLE);
            block.Add(ETX);
            int crc = Crc(apdu);
            block.Add((byte)(crc & 0xFF));
            block.Add((byte)(crc >> 8));
            for (int attempt = 0; attempt < MaxRepeats; attempt++)
            {
                line.Write(block.ToArray());
                int answer = line.ReadByte();
                if (answer == ACK)
                {
                    return;
                }
                if (answer != NAK)
                {
                    break;
                }
            }
            throw new IOException("The cash register did not acknowledge the block");
        }

        /// <summary>
        /// CRC16 over the APDU bytes and ETX, bit by bit, least significant bit first.
        /// </summary>
        private static int Crc(IEnumerable<byte> apdu)
        {
            int crc = 0;
            foreach (byte b in apdu)
            {
                crc = Step(crc, b);
            }
            return Step(crc, ETX);
        }

        private static int Step(int crc, byte b)
        {
            crc ^= b;
            for (int bit = 0; bit < 8; bit++)
            {
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0x8408 : crc >> 1;
            }
            return crc;
        }
    }
}

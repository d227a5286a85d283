using Solvomex.ECR.Terminal.Helper;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;

namespace Solvomex.ECR.Terminal.ZVT
{
    /// <summary>
    /// ZVT over RS232: each APDU goes in a block DLE STX, APDU with every DLE doubled, DLE ETX and
    /// the CRC of the APDU and ETX, low byte first. The receiver answers a block with ACK, or with
    /// NAK when the CRC is wrong, and the block is then sent again, up to MAX_BLOCKREPEATS times.
    /// </summary>
    internal class SerialTransportLayer : TransportLayer
    {
        private const byte STX = 0x02;
        private const byte ETX = 0x03;
        private const byte ACK = 0x06;
        private const byte DLE = 0x10;
        private const byte NAK = 0x15;

        private SerialPort comm;

        internal SerialTransportLayer(string portName, int baudRate, int stopBits, int timeout3, int timeout4, int delayBetweenCommands, string appenderId = "")
            : base(timeout3, timeout4, delayBetweenCommands, appenderId)
        {
            comm = new SerialPort(portName, baudRate, Parity.None, 8, stopBits == 1 ? StopBits.One : StopBits.Two);
            comm.Handshake = Handshake.None;
            comm.ReadTimeout = timeout4;
            comm.WriteTimeout = timeout4;
        }

        /// <summary>
        /// Frames the APDU as a block, e.g. 06 02 00 gives 10 02 06 02 00 10 03 and the CRC.
        /// </summary>
        internal override string GetCommand(string apdu)
        {
            byte[] data = Converter.HexStringToByteArray(apdu);
            List<byte> block = new List<byte> { DLE, STX };
            int crc = 0;
            foreach (byte b in data)
            {
                block.Add(b);
                if (b == DLE)
                {
                    block.Add(DLE);
                }
                crc = CrcXModem.Update_CRC(crc, b);
            }
            block.Add(DLE);
            block.Add(ETX);
            crc = CrcXModem.Update_CRC(crc, ETX);
            return Converter.ByteArrayToHex(CrcXModem.getCrc(block, crc));
        }

        internal override bool InitConnection()
        {
            try
            {
                if (!comm.IsOpen)
                {
                    log.Debug("Opening " + comm.PortName);
                    comm.Open();
                }
                connectionEstablished = true;
                return true;
            }
            catch (Exception e)
            {
                throw new ECRCommunicationException("Communication failed", e);
            }
        }

        internal override void CloseConnection()
        {
            connectionEstablished = false;
            if (comm.IsOpen)
            {
                log.Debug("Closing " + comm.PortName);
                comm.Close();
            }
        }

        /// <summary>
        /// Writes the block and waits for the terminal's ACK; a NAK repeats the block.
        /// </summary>
        internal override bool SendMessage(string cmd)
        {
            byte[] data = Converter.HexStringToByteArray(cmd);
            try
            {
                for (int i = 0; i < MAX_BLOCKREPEATS; i++)
                {
                    log.Debug("[SEND - HEX] >> " + cmd);
                    comm.Write(data, 0, data.Length);
                    int answer = comm.ReadByte();
                    if (answer == ACK)
                    {
                        return true;
                    }
                    log.Warn(string.Format("PT answered {0:X2} instead of ACK.", answer));
                }
            }
            catch (Exception e)
            {
                log.Warn("SendMessage failed: ", e);
            }
            return false;
        }

        /// <summary>
        /// Reads one block, checks its CRC and answers ACK, or NAK for the terminal to send it
        /// again.
        /// </summary>
        internal override ZVTResponse ReceiveResponse(ZVTResponse response)
        {
            try
            {
                for (int i = 0; i < MAX_BLOCKREPEATS; i++)
                {
                    List<byte> apdu = new List<byte>();
                    int crc = 0;
                    // wait for DLE STX
                    byte previous = 0;
                    byte current = ReadByte();
                    while (previous != DLE || current != STX)
                    {
                        previous = current;
                        current = ReadByte();
                    }
                    while (true)
                    {
                        current = ReadByte();
                        if (current == DLE)
                        {
                            current = ReadByte();
                            if (current == ETX)
                            {
                                break;
                            }
                        }
                        apdu.Add(current);
                        crc = CrcXModem.Update_CRC(crc, current);
                    }
                    crc = CrcXModem.Update_CRC(crc, ETX);
                    int received = ReadByte() | ReadByte() << 8;
                    if (received == crc)
                    {
                        comm.Write(new byte[] { ACK }, 0, 1);
                        return response.Parse(apdu.ToArray());
                    }
                    log.Warn("CRC error, sending NAK.");
                    comm.Write(new byte[] { NAK }, 0, 1);
                }
            }
            catch (Exception e)
            {
                throw new ECRCommunicationException("Can't receive message from PT", e);
            }
            throw new ECRCommunicationException("Can't receive message from PT", new Exception("CRC error in " + MAX_BLOCKREPEATS + " blocks"));
        }

        /// <summary>
        /// A read on a port that is closed, e.g. by Abort under the blocked read, ends with an
        /// IOException, as it does over TCP/IP.
        /// </summary>
        private byte ReadByte()
        {
            try
            {
                return (byte)comm.ReadByte();
            }
            catch (InvalidOperationException e)
            {
                throw new IOException(e.Message, e);
            }
        }
    }
}

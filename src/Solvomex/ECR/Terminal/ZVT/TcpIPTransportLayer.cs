/*
 * Sends ZVT APDUs over a TCP socket unchanged and reads each reply by its length header.
 * InitConnection opens a fresh connection per command and closes any old one first. SendMessage
 * writes the hex-decoded command, and ReceiveResponse reads exactly one APDU: three header bytes,
 * two more when the length byte is FF, then the data. When the base class's T3 or T4 timer calls
 * CloseConnection from another thread, the blocked read fails, and that failure comes out as
 * ECRCommunicationException.
 */
using Solvomex.ECR.Terminal.Helper;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;

namespace Solvomex.ECR.Terminal.ZVT
{
    /// <summary>
    /// ZVT over TCP/IP: the APDUs go over the socket as they are, control field, length byte (or
    /// FF and two bytes little-endian) and data.
    /// </summary>
    internal class TcpIPTransportLayer : TransportLayer
    {
        private string host;
        private int port;
        private TcpClient connection;

        internal TcpIPTransportLayer(string host, int port, int timeout3, int timeout4, int delayBetweenCommands, string appenderId = "")
            : base(timeout3, timeout4, delayBetweenCommands, appenderId)
        {
            this.host = host;
            this.port = port;
        }

        /// <summary>
        /// TCP needs no block framing, so the hex text is written exactly as given.
        /// </summary>
        internal override string GetCommand(string apdu)
        {
            return apdu;
        }

        /// <summary>
        /// Opens a new connection for each command; one that is left open is closed first.
        /// </summary>
        internal override bool InitConnection()
        {
            CloseConnection();
            try
            {
                log.Debug("Connecting to " + host + ":" + port + "...");
                // This constructor connects synchronously. An unreachable or unresolvable host
                // throws here, and the exception is wrapped below.
                connection = new TcpClient(host, port);
                // Each single read or write is limited to timeout4 milliseconds, on top of the T3
                // and T4 timers in the base class.
                connection.SendTimeout = timeout4;
                connection.ReceiveTimeout = timeout4;
                connectionEstablished = connection.Connected;
                return connectionEstablished;
            }
            catch (Exception e)
            {
                throw new ECRCommunicationException("Communication failed", e);
            }
        }

        internal override void CloseConnection()
        {
            // The field is cleared before Close, so a later call, for example from a timer, finds
            // null and does nothing.
            TcpClient current = connection;
            connection = null;
            connectionEstablished = false;
            if (current != null)
            {
                log.Debug("Closing connection.");
                current.Close();
            }
        }

        internal override bool SendMessage(string cmd)
        {
            try
            {
                // A failure here returns false instead of throwing, and Execute turns false into
                // ECRCommunicationException.
                byte[] data = Converter.HexStringToByteArray(cmd);
                log.Debug("[SEND - HEX] >> " + cmd);
                connection.GetStream().Write(data, 0, data.Length);
                return true;
            }
            catch (Exception e)
            {
                log.Warn("SendMessage failed: ", e);
                return false;
            }
        }

        internal override ZVTResponse ReceiveResponse(ZVTResponse response)
        {
            try
            {
                NetworkStream stream = connection.GetStream();
                // The first three bytes are the control field (two bytes) and the length byte.
                List<byte> message = new List<byte>(ReadBytes(stream, 3));
                int length = message[2];
                // For example, 06 1E 03 means 3 data bytes, while 04 0F FF 2C 01 means 0x012C =
                // 300 data bytes.
                if (length == 0xFF)
                {
                    byte[] extendedLength = ReadBytes(stream, 2);
                    // The extended length bytes stay in the message, so Parse sees the APDU
                    // exactly as it was received.
                    message.AddRange(extendedLength);
                    length = extendedLength[1] << 8 | extendedLength[0];
                }
                message.AddRange(ReadBytes(stream, length));
                return response.Parse(message.ToArray());
            }
            catch (Exception e)
            {
                throw new ECRCommunicationException("Can't receive message from PT", e);
            }
        }

        /// <summary>
        /// The loop is needed because Read may return fewer bytes than asked for. A return of 0
        /// means the peer closed the stream.
        /// </summary>
        private static byte[] ReadBytes(NetworkStream stream, int count)
        {
            byte[] data = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(data, read, count - read);
                if (n == 0)
                {
                    throw new IOException("End of stream reached.");
                }
                read += n;
            }
            return data;
        }
    }
}

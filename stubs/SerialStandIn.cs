// Part of the terminal stand-ins (not the library): what the Posmate and First Data stand-ins
// share. Each serves one pseudo-terminal on its own thread, and frames its texts as STX, ASCII
// text, ETX and the LRC (XOR of every byte after STX up to and including ETX).
using System;
using System.Text;
using System.Threading;

namespace TerminalStubs
{
    public abstract class SerialStandIn : IDisposable
    {
        protected const byte STX = 0x02;
        protected const byte ETX = 0x03;
        protected const byte ACK = 0x06;
        protected const byte NAK = 0x15;

        protected readonly PseudoTerminal pty = new PseudoTerminal();
        private Thread thread;
        protected volatile bool ended;

        public string Path { get { return pty.Path; } }

        /// <summary>
        /// Milliseconds between the bytes of a frame, as on a slow line; 0 writes a frame at once.
        /// </summary>
        public int ByteDelay { get; set; }

        /// <summary>
        /// Starts serving; called at the end of the stand-in's constructor.
        /// </summary>
        protected void Start()
        {
            thread = new Thread(Serve);
            thread.IsBackground = true;
            thread.Start();
        }

        protected abstract void Serve();

        /// <summary>
        /// The next byte from the library; -1 once the stand-in has ended.
        /// </summary>
        protected int Read()
        {
            int b = ended ? -1 : pty.ReadByte();
            if (b < 0 || ended)
            {
                ended = true;
                return -1;
            }
            return b;
        }

        protected void Send(byte[] data)
        {
            try
            {
                if (!ended)
                {
                    pty.Write(data);
                }
            }
            catch (InvalidOperationException)
            {
                ended = true;
            }
        }

        /// <summary>
        /// Writes one frame, byte by byte when ByteDelay is set, and waits for the library's ACK.
        /// </summary>
        protected bool SendFrame(string text)
        {
            byte[] frame = new byte[text.Length + 3];
            frame[0] = STX;
            Encoding.ASCII.GetBytes(text, 0, text.Length, frame, 1);
            frame[text.Length + 1] = ETX;
            for (int i = 1; i <= text.Length + 1; i++)
            {
                frame[text.Length + 2] ^= frame[i];
            }
            if (ByteDelay == 0)
            {
                Send(frame);
            }
            else
            {
                foreach (byte b in frame)
                {
                    Send(new[] { b });
                    Thread.Sleep(ByteDelay);
                }
            }
            return Read() == ACK;
        }

        /// <summary>
        /// Reads the text of a frame after its STX and checks the LRC, answering NAK when it is
        /// wrong. Null when the pseudo-terminal is closed.
        /// </summary>
        protected string ReadFrameRest(out bool lrcOk)
        {
            lrcOk = false;
            StringBuilder text = new StringBuilder();
            byte lrc = 0;
            int b;
            while ((b = Read()) != ETX)
            {
                if (b < 0)
                {
                    return null;
                }
                text.Append((char)b);
                lrc ^= (byte)b;
            }
            lrc ^= ETX;
            b = Read();
            if (b < 0)
            {
                return null;
            }
            lrcOk = b == lrc;
            if (!lrcOk)
            {
                Send(new byte[] { NAK });
            }
            return text.ToString();
        }

        /// <summary>
        /// Ends the serving thread before the pseudo-terminal is closed, so that it never touches
        /// a closed (and maybe reused) file descriptor.
        /// </summary>
        public void Dispose()
        {
            ended = true;
            pty.Wake();
            thread.Join(2000);
            pty.Dispose();
        }
    }
}

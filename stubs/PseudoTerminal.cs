// Part of the terminal stand-ins (not the library): opens a pseudo-terminal pair in raw mode, so
// that a stand-in serves a /dev/pts path that the library opens as its serial port.
using System;
using System.Runtime.InteropServices;

namespace TerminalStubs
{
    public sealed class PseudoTerminal : IDisposable
    {
        private const int O_RDWR = 2;
        private const int O_NOCTTY = 0x100;

        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)] private static extern int close(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc", SetLastError = true)] private static extern int tcsetattr(int fd, int action, byte[] termios);
        [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc", SetLastError = true)] private static extern int ioctl(int fd, ulong request, out int count);

        private const ulong FIONREAD = 0x541B;

        private readonly int master;
        private readonly int slave;

        /// <summary>
        /// The /dev/pts path that the library opens.
        /// </summary>
        public string Path { get; }

        public PseudoTerminal()
        {
            master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
            {
                throw new InvalidOperationException("Can't open a pseudo-terminal, errno " + Marshal.GetLastWin32Error());
            }
            Path = Marshal.PtrToStringAnsi(ptsname(master));
            // The stand-in keeps the slave open itself, so that reads on the master don't fail
            // while the library has closed its port.
            slave = open(Path, O_RDWR | O_NOCTTY);
            byte[] termios = new byte[256];
            tcgetattr(slave, termios);
            cfmakeraw(termios);
            tcsetattr(slave, 0, termios);
        }

        /// <summary>
        /// Blocks until a byte arrives; -1 when the pseudo-terminal is closed.
        /// </summary>
        public int ReadByte()
        {
            byte[] buffer = new byte[1];
            return (long)read(master, buffer, (IntPtr)1) == 1 ? buffer[0] : -1;
        }

        public void Write(byte[] data)
        {
            int offset = 0;
            while (offset < data.Length)
            {
                byte[] rest = new byte[data.Length - offset];
                Array.Copy(data, offset, rest, 0, rest.Length);
                long written = (long)write(master, rest, (IntPtr)rest.Length);
                if (written <= 0)
                {
                    throw new InvalidOperationException("Can't write to the pseudo-terminal, errno " + Marshal.GetLastWin32Error());
                }
                offset += (int)written;
            }
        }

        /// <summary>
        /// Bytes written to the library that it has not read yet.
        /// </summary>
        public int PendingForLibrary()
        {
            int pending;
            return ioctl(slave, FIONREAD, out pending) == 0 ? pending : 0;
        }

        /// <summary>
        /// Writes a byte from the library's side, so that a blocked ReadByte returns.
        /// </summary>
        public void Wake()
        {
            write(slave, new byte[] { 0 }, (IntPtr)1);
        }

        public void Dispose()
        {
            close(slave);
            close(master);
        }
    }
}

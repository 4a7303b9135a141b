// Part of the stand-in terminal, linked into the VikiPrint stand-in too: the pseudo-terminal that plays a serial line.
// The driver opens the serial end (SlavePath, linked as COMn); the stand-in reads and writes the other end. It keeps
// the serial end open itself, in raw mode, so that the line stays up between the driver's opens.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace SyvenexTerminal
{
    internal class Pty
    {
        private const int O_RDWR = 2, O_NOCTTY = 0x100;
        private readonly int master;
        private readonly int serial;

        public Pty()
        {
            master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
                throw new IOException("Не удалось открыть псевдотерминал");
            SlavePath = Marshal.PtrToStringAnsi(ptsname(master));
            serial = open(SlavePath, O_RDWR | O_NOCTTY);
            var termios = new byte[256];
            tcgetattr(serial, termios);
            cfmakeraw(termios);
            tcsetattr(serial, 0, termios);
        }

        public string SlavePath { get; }

        public byte[] Read(int count)
        {
            var data = new byte[count];
            var chunk = new byte[count];
            for (int done = 0; done < count;)
            {
                int n = (int)read(master, chunk, (IntPtr)(count - done));
                if (n <= 0)
                    throw new IOException("Линия закрыта");
                Array.Copy(chunk, 0, data, done, n);
                done += n;
            }
            return data;
        }

        public void Write(byte[] data) => write(master, data, (IntPtr)data.Length);

        /// <summary>
        /// Ждать данных от драйвера не дольше timeout мс
        /// </summary>
        public bool Poll(int timeout) => poll(new[] { new PollFd { fd = master, events = 1 } }, (UIntPtr)1, timeout) > 0;

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int fd;
            public short events, revents;
        }

        [DllImport("libc")] private static extern int posix_openpt(int flags);
        [DllImport("libc")] private static extern int grantpt(int fd);
        [DllImport("libc")] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);
        [DllImport("libc")] private static extern int open(string path, int flags);
        [DllImport("libc")] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
        [DllImport("libc")] private static extern int tcsetattr(int fd, int actions, byte[] termios);
        [DllImport("libc")] private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")] private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")] private static extern int poll(PollFd[] fds, UIntPtr count, int timeout);
    }
}

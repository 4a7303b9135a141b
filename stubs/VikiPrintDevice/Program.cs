// Stand-in for a VikiPrint fiscal register on a serial line, which cannot be had here: a program that opens a
// pseudo-terminal, writes its slave path as the first line of stdout and answers the frames of the Melmebex VikiPrint
// driver on it (see Device). What the printer prints goes to stdout line by line; the program ends when stdin closes.
// Arguments: --new - a register not registered yet (fiscal drive ready for registration); --silent - a printer that does not answer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace VikiPrintDevice
{
    internal static class Program
    {
        private const int O_RDWR = 2, O_NOCTTY = 0x100;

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

        private static int Main(string[] args)
        {
            int master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
                return 1;
            string slavePath = Marshal.PtrToStringAnsi(ptsname(master));

            // the slave stays open here: the line does not hang up while the driver closes and reopens the port
            int slave = open(slavePath, O_RDWR | O_NOCTTY);
            var termios = new byte[256];
            tcgetattr(slave, termios);
            cfmakeraw(termios);
            tcsetattr(slave, 0, termios);

            Console.OutputEncoding = new UTF8Encoding(false);
            new Thread(() => { Console.In.ReadToEnd(); Environment.Exit(0); }) { IsBackground = true }.Start();
            Console.WriteLine(slavePath);
            var device = new Device(!args.Contains("--new"), Console.Out);
            bool silent = args.Contains("--silent");
            Console.Out.Flush();

            var frame = new List<byte>();
            var buffer = new byte[4096];
            while (true)
            {
                int count = (int)read(master, buffer, (IntPtr)buffer.Length);
                if (count <= 0)
                    return 0;
                for (int i = 0; i < count && !silent; i++)
                {
                    byte[] reply = null;
                    if (frame.Count == 0 && buffer[i] == Device.ENQ)
                        reply = new[] { Device.ACK };
                    else
                    {
                        frame.Add(buffer[i]);
                        if (frame.Count >= 3 && frame[frame.Count - 3] == Device.ETX)
                        {
                            reply = device.Answer(frame.ToArray());
                            frame.Clear();
                        }
                    }
                    if (reply != null)
                    {
                        Console.Out.Flush();
                        write(master, reply, (IntPtr)reply.Length);
                    }
                }
            }
        }
    }
}

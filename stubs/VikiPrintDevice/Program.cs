// Stand-in for a VikiPrint fiscal register on a serial line, which cannot be had here: a program that opens a
// pseudo-terminal, writes its slave path as the first line of stdout and answers the frames of the Melmebex VikiPrint
// driver on it (see Device). What the printer prints goes to stdout line by line; the program ends when stdin closes.
// Arguments: --new - a register not registered yet (fiscal drive ready for registration); --silent - a printer that does not answer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using SyvenexTerminal;

namespace VikiPrintDevice
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var line = new Pty();

            Console.OutputEncoding = new UTF8Encoding(false);
            new Thread(() => { Console.In.ReadToEnd(); Environment.Exit(0); }) { IsBackground = true }.Start();
            Console.WriteLine(line.SlavePath);
            var device = new Device(!args.Contains("--new"), Console.Out);
            bool silent = args.Contains("--silent");
            Console.Out.Flush();

            var frame = new List<byte>();
            while (true)
            {
                byte next = line.Read(1)[0];
                if (silent)
                    continue;
                byte[] reply = null;
                if (frame.Count == 0 && next == Device.ENQ)
                    reply = new[] { Device.ACK };
                else
                {
                    frame.Add(next);
                    if (frame.Count >= 3 && frame[frame.Count - 3] == Device.ETX)
                    {
                        reply = device.Answer(frame.ToArray());
                        frame.Clear();
                    }
                }
                if (reply != null)
                {
                    Console.Out.Flush();
                    line.Write(reply);
                }
            }
        }
    }
}

// Stand-in for the Mercury KKM service: the vendor's local service that drives a Mercury fiscal register and takes
// its commands as JSON over TCP. It cannot be had here. Both ways a frame is a 4-byte big-endian length, then that
// many bytes of UTF-8 JSON; one request and one reply a connection. The register itself is Kkt (Kkt.cs).
// Run: mono MercuryKkmService.exe PORT - listens on 127.0.0.1:PORT, prints "ready", stops when its standard input closes.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace MercuryKkmService
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.OutputEncoding = new UTF8Encoding(false);
            var kkt = new Kkt();
            new Thread(() =>
            {
                while (Console.In.ReadLine() != null)
                {
                }
                Environment.Exit(0);
            }) { IsBackground = true }.Start();
            Console.WriteLine("ready");
            while (true)
            {
                using (var client = listener.AcceptTcpClient())
                {
                    try
                    {
                        var stream = client.GetStream();
                        stream.ReadTimeout = 5000;
                        var length = BitConverter.ToInt32(Read(stream, 4).Reverse().ToArray(), 0);
                        var reply = Encoding.UTF8.GetBytes(kkt.Execute(Encoding.UTF8.GetString(Read(stream, length))));
                        stream.Write(BitConverter.GetBytes(reply.Length).Reverse().ToArray(), 0, 4);
                        stream.Write(reply, 0, reply.Length);
                    }
                    catch (IOException ex)
                    {
                        Console.Error.WriteLine("Обмен прерван: " + ex.Message);
                    }
                }
            }
        }

        private static byte[] Read(Stream stream, int count)
        {
            var data = new byte[count];
            for (int read = 0, n; read < count; read += n)
                if ((n = stream.Read(data, read, count - read)) == 0)
                    throw new IOException("соединение закрыто");
            return data;
        }
    }
}

// Runs the cloud API stand-in as a program: CloudApi <port> <token> <folder> [<update zip> <version>].
using System;

namespace CloudApi
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("CloudApi <port> <token> <folder> [<update zip> <version>]");
                return 2;
            }

            using (var server = new CloudApiServer(int.Parse(args[0]), args[1], args[2]))
            {
                if (args.Length > 4)
                    server.SetUpdate(args[4], args[3]);

                Console.WriteLine($"Cloud API at {server.Url}: commands from {args[2]}/commands/*.json, results to {args[2]}/results. Enter stops it.");
                Console.ReadLine();
            }

            return 0;
        }
    }
}

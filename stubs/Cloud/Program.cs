// A stand-in for the cloud's tag and message HTTP APIs, run as a console app:
//   dotnet run --project stubs/Cloud -- <port> <api key>...
// It logs each change to stdout and runs until Ctrl+C or the process is stopped.
using System;
using System.Linq;
using System.Threading;

namespace Stubs.Cloud
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2 || !int.TryParse(args[0], out var port))
            {
                Console.Error.WriteLine("usage: Cloud <port> <api key>...");
                return 2;
            }

            var stopped = new ManualResetEventSlim(); // not disposed: ProcessExit may still set it
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (_, _) => stopped.Set();

            using var server = new CloudServer(port, args.Skip(1), Console.Out);
            server.Start();
            Console.WriteLine($"Cloud stand-in listening on http://127.0.0.1:{port}/");
            stopped.Wait();
            return 0;
        }
    }
}

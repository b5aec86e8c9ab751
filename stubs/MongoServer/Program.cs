// Stand-in for a MongoDB server: command-line entry point.
// Usage: dotnet run --project stubs/MongoServer -- <port> <user> <password>
using System;
using System.Threading;

namespace Stubs.Mongo
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 3 || !int.TryParse(args[0], out int port) || port < 0 || port > 65535)
            {
                Console.Error.WriteLine("usage: MongoServer <port> <user> <password>");
                return 2;
            }
            // Unlike mongod, which takes options such as --port, this takes port, user and
            // password positionally.
            using var server = new MongoServer(port, args[1], args[2]);
            server.Start();
            Console.WriteLine($"MongoDB stand-in listening on 127.0.0.1:{server.Port}");

            using var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (_, _) => { server.Stop(); };
            stop.WaitOne();
            return 0;
        }
    }
}

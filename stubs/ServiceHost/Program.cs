// Stand-in for the platform's service host: dotnet run --project stubs/ServiceHost -- <option> <config dir>
// It starts the service, then runs one command a line from standard input until "exit" or its end.
using System;

namespace Stubs.ServiceHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: ServiceHost <option> <config dir>");
                return 2;
            }

            using var host = new ServiceHost(Console.Out);
            if (!host.Start(args[0], args[1]))
            {
                return 1;
            }
            Console.WriteLine("live");

            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "exit")
            {
                if (line.Trim().Length > 0)
                {
                    Console.WriteLine(host.Execute(line));
                }
            }
            return 0;
        }
    }
}

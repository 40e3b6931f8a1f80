// The deals site stand-in as a program: serves on 127.0.0.1 at the port given (0: any free one),
// prints the address to use as http_proxy, and runs until it is stopped.
using System;
using System.IO;
using System.Threading;

namespace BlackFridaySite
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 0;
            using (var server = new SiteServer(Path.Combine(AppContext.BaseDirectory, "site.xml"), port))
            {
                Console.WriteLine("http://127.0.0.1:" + server.Port);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}

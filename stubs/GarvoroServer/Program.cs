// Stand-in for the GARVORO servers (portal.example, api.example and the release store),
// for running TorreBex here with GARVORO_SERVER_URL pointing at it. Not the real servers.
using System;
using System.Collections.Generic;
using System.Threading;

namespace GarvoroServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string root = ".";
            int port = 8765;
            var admins = new List<string>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--root") root = args[i + 1];
                else if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--admin") admins.Add(args[i + 1]);
            }

            using (var server = new StandInServer(root, port, admins))
            {
                server.Start();
                Console.WriteLine("GARVORO stand-in listening on " + server.BaseUrl + " (root " + root + ")");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}

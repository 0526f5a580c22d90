// Stand-in for the ElviLor update server (a game's server, which is not rebuilt here).
using System;
using System.Threading;

namespace ElviLor.UpdateServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = int.Parse(args[1]);
            new Server(args[0], port).Start();
            Console.WriteLine("Update server on http://127.0.0.1:" + port + "/ serving " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}

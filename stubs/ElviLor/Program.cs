// Stand-in for the ElviLor game, which is not rebuilt here: it only reports
// its own file name and the arguments it was started with.
using System;
using System.IO;
using System.Reflection;

namespace ElviLor
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            Console.WriteLine(Path.GetFileName(Assembly.GetEntryAssembly().Location) + " started: " + string.Join(" ", args));
        }
    }
}

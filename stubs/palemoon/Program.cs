// Stand-in for the browser runtime (runtime/palemoon.exe) that the launcher starts. It opens no
// page and fetches nothing: it prints what it was started with, so that a run can be checked.
using System;
using System.IO;

namespace PaleMoonStandIn
{
    internal static class Program
    {
        static int Main(string[] args)
        {
            Console.WriteLine("palemoon stand-in started");
            Console.WriteLine($"cwd: {Directory.GetCurrentDirectory()}");
            foreach (string arg in args)
            {
                Console.WriteLine($"arg: {arg}");
            }
            return 0;
        }
    }
}

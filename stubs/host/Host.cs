// Stand-in for the host program (Thermo.Discoverer.exe, Thermo.Magellan.Server.exe): prints the arguments it got and exits.
using System;

namespace Host
{
    class Host
    {
        static void Main(string[] args)
        {
            Console.WriteLine(AppDomain.CurrentDomain.FriendlyName + " started with: " + string.Join(" ", args));
        }
    }
}

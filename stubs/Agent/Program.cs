// Stand-in for the Telsalin native-messaging agent: answers -v with its own
// assembly version (1.2.0, set by its project file) and does nothing else.
using System;
using System.Reflection;

namespace Telsalin
{
    internal static class Program
    {
        static int Main(string[] args)
        {
            if (Array.IndexOf(args, "-v") >= 0)
                Console.WriteLine(Assembly.GetExecutingAssembly().GetName().Version.ToString(3));
            return 0;
        }
    }
}

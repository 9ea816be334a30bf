// Stand-in for the desktop progress notifier that FileUtility.ProcessSTA starts; not the real
// notifier. It prints its three arguments (rate, message, file name) as one line.
using System;

namespace ProgressApp
{
    static class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine(string.Join(" ", args).Replace("\r\n", " "));
        }
    }
}

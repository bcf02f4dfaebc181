/*
 * Converts the command-line arguments into the typed call that starts the host.
 */
using DisplayHost;

namespace DisplaySubprocess
{
    class Program
    {
        static void Main(string[] args)
        {
            // Missing arguments or a non-integer first argument throw, ending the process.
            DisplayHost.Program.Main(int.Parse(args[0]), args[1]);
        }
    }
}

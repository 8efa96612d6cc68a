// Stand-in for the game MOHAA.exe, which these machines lack: it exits with the code in the
// environment variable MOHAA_EXIT_CODE (0 when it is unset) and reads no input.
using System;

namespace MOHAA
{
    class Program
    {
        static int Main()
        {
            return int.Parse(Environment.GetEnvironmentVariable("MOHAA_EXIT_CODE") ?? "0");
        }
    }
}

using System;

namespace AlacrityPCcontrol
{
    class Program
    {
        static int Main(string[] args)
        {
            // Exactly one argument, the profile file name, is accepted; anything else prints usage
            // and exits with 1.
            if (args.Length != 1)
            {
                Console.WriteLine("Usage: AlacrityPCcontrol <file>.profile");
                return 1;
            }
            ProcessProfile pp = new ProcessProfile();
            pp.ProfilePath = args[0];
            pp.StartProcessProfile();
            return 0;
        }
    }
}

// The start: loads the plug-in as the loader does and runs the game stand-in on typed commands.
using System;

namespace Host
{
    public static class Program
    {
        public static int Main()
        {
            HostSession session = new HostSession(Console.Out);
            session.Start();
            Console.WriteLine("commands: key K | click NAME | type NAME TEXT | hover NAME | drag left|middle DX DY [NAME] | starmap open [STAR]|cluster|close | detail open [PLANET]|close | wait N | newgame | save NAME | load NAME | screen | enemy DX DY DZ | move walk|fly|sail DX DY DZ | stop | build click|path|addon|inserter ITEM X Y Z | build to X Y Z | build release | quit");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (!session.Run(line)) break;
            }

            return 0;
        }
    }
}

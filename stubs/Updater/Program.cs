// Stand-in for the maker's upgrade program, which can't be had. UpgradeHelper.OpenUpdate writes it
// out as updata.exe and starts it with the program's folder, AppName and VersionNum; it only prints
// what it was handed and exits 0. It downloads and replaces nothing.
using System;

namespace Updater
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Console.WriteLine("Upgrade stand-in handed: " + string.Join(" | ", args));
            return 0;
        }
    }
}

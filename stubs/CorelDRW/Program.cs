// Stand-in for the host program CorelDRW.exe, used by the setup program's tests: it carries the
// host's file version (24, CorelDRAW 2022) and does nothing but stay running until it is ended.
using System.Threading;

namespace CorelDRW
{
    static class Program
    {
        static void Main()
        {
            Thread.Sleep(Timeout.Infinite);
        }
    }
}

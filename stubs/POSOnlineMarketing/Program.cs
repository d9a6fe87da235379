// Stand-in for the installed point-of-sale program's online marketing agent, which is not here.
// It does nothing but run until it is killed, so that Gen3Update can find, kill and start it again.
using System.Threading;

namespace POSOnlineMarketing
{
    class Program
    {
        static void Main(string[] args)
        {
            Thread.Sleep(Timeout.Infinite);
        }
    }
}

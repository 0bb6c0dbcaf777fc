// Stand-in for the municipal NFS-e web services: starts the stand-in server by hand.
namespace Prefeituras
{
    class Program
    {
        static int Main(string[] args)
        {
            return 0;
        }
    }
}

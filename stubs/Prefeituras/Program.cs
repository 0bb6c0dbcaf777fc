// Stand-in for the municipal NFS-e web services: starts the stand-in server by hand.
// Usage: mono Prefeituras.exe [porta]   (porta 0 or none = a free port); runs until Enter or kill.
using System;
using System.Threading;

namespace Prefeituras
{
    class Program
    {
        static int Main(string[] args)
        {
            int porta = 0;
            if (args.Length > 0 && !int.TryParse(args[0], out porta))
            {
                Console.Error.WriteLine("Uso: Prefeituras.exe [porta]");
                return 2;
            }

            using (var servidor = new Servidor(porta))
            {
                Console.WriteLine(servidor.Proxy);
                Console.Out.Flush();
                // Without a console (stdin closed or redirected from /dev/null) it waits until killed.
                string linha = Console.In.ReadLine();
                if (linha == null) Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}

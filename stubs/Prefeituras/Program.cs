// Stand-in for the municipal NFS-e web services: starts the stand-in server by hand.
// Usage: mono Prefeituras.exe [porta [login=senha ...]]   (porta 0 or none = a free port; each
// login=senha is registered on SigissWeb); runs until Enter or kill.
using System;
using System.Threading;

namespace Prefeituras
{
    class Program
    {
        const string Uso = "Uso: Prefeituras.exe [porta [login=senha ...]]";

        static int Main(string[] args)
        {
            int porta = 0;
            if (args.Length > 0 && !int.TryParse(args[0], out porta))
            {
                Console.Error.WriteLine(Uso);
                return 2;
            }

            using (var servidor = new Servidor(porta))
            {
                for (int i = 1; i < args.Length; i++)
                {
                    int igual = args[i].IndexOf('=');
                    if (igual < 1)
                    {
                        Console.Error.WriteLine(Uso);
                        return 2;
                    }
                    servidor.Servico<SigissWeb>().Cadastrar(args[i].Substring(0, igual), args[i].Substring(igual + 1));
                }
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

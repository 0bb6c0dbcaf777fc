using System;

namespace Exemplo
{
    /// <summary>
    /// Faz a parte de um programa que chama a biblioteca via COM: cria o EmissorNFSe, envia um lote
    /// ABRASF de forma síncrona e mostra o retorno e os valores de saída.
    /// Uso: Exemplo.exe cdMunicipio certificado tpAmbiente versao arquivoEntrada CNPJPrestador proxy licenca [arquivoRetorno]
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 8)
            {
                Console.WriteLine("Uso: Exemplo.exe cdMunicipio certificado tpAmbiente versao arquivoEntrada CNPJPrestador proxy licenca [arquivoRetorno]");
                return 2;
            }

            var emissor = new NFSeGarlerex.EmissorNFSe();
            bool ok = emissor.NFSeEnviaLoteRPSv203Sincrono(args[0], args[1], int.Parse(args[2]), args[3], args[4],
                out string msgDados, out int cdResult, out string msgResult, args[5], out string nrNFSe, out string dtReceb,
                out string prot, out string lsNFSe, out string lsMsgRet, out string lsMsgAlertaRet, out string lsMsgRetLote,
                out string retSoapEnviada, out string retSoapReceb, out int cdGrav, args[6], "", "", args[7],
                args.Length > 8 ? args[8] : "");

            Console.WriteLine("retorno: " + ok);
            Console.WriteLine("cdResult: " + cdResult);
            Console.WriteLine("msgResult: " + msgResult);
            Console.WriteLine("nrNFSe: " + nrNFSe);
            Console.WriteLine("dtReceb: " + dtReceb);
            Console.WriteLine("prot: " + prot);
            Console.WriteLine("lsNFSe: " + lsNFSe);
            Console.WriteLine("lsMsgRet: " + lsMsgRet);
            Console.WriteLine("lsMsgAlertaRet: " + lsMsgAlertaRet);
            Console.WriteLine("lsMsgRetLote: " + lsMsgRetLote);
            Console.WriteLine("cdGrav: " + cdGrav);
            Console.WriteLine("retSoapReceb: " + retSoapReceb);
            return ok ? 0 : 1;
        }
    }
}

// Stand-in for the maker's licence web service (web reference br.com.garlerex.Licenca), which
// can't be had here. It always refuses: the answer is empty, so ValidaLicenca's production
// check stays in force and no licence passes it.
namespace NFSeGarlerex.br.com.garlerex.Licenca
{
    public class ControleLicencasWS
    {
        public string GetValidadeLicencaLibraries(string codLicenca, string cnpjCpf, int produto)
        {
            return "";
        }
    }
}

/*
 * Holds one invoice row: chNFe, series, number, emission text, cpf_cnpj_dest and a decimal valor.
 */
namespace MDFeApollo_api
{
    public class DadosNotasFiscais
    {
        public string chNFe { get; set; }
        public string Serie { get; set; }
        public int Numero { get; set; }
        public string emissao { get; set; }
        public string cpf_cnpj_dest { get; set; }
        public decimal valor { get; set; }
    }
}

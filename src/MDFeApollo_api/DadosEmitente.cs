/*
 * Holds an issuer's registration, name, address and contact fields as settable properties, with
 * the municipality kept both as an integer code and as a description.
 */
namespace MDFeApollo_api
{
    public class DadosEmitente
    {
        public string CNPJ { get; set; }
        public string IE { get; set; }
        public string Nome { get; set; }
        public string Fantasia { get; set; }
        public string Logradouro { get; set; }
        public string Numero { get; set; }
        public string Complemento { get; set; }
        public string Bairro { get; set; }
        public int MunicipioCod { get; set; }
        public string MunicipioDes { get; set; }
        public string CEP { get; set; }
        public string UF { get; set; }
        public string Fone { get; set; }
        public string Email { get; set; }
    }
}

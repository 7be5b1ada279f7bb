/*
 * Pairs an integer municipality code with its description.
 */
namespace MDFeApollo_api
{
    public class DadosMunicipio
    {
        public int MunicipioCod { get; set; }
        public string MunicipioDes { get; set; }
    }
}

/*
 * Pairs a series code with its description, both as text.
 */
namespace MDFeApollo_api
{
    public class DadosSerie
    {
        public string SerieCod { get; set; }
        public string SerieDes { get; set; }
    }
}

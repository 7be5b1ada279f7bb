using System.Web;
using Apollo_api;
using System.Web.Services;
using System.Net.Sockets;
using System.Web.Configuration;


namespace MDFeApollo_api
{
    [WebService]
    public class MDFeApollo_api : System.Web.Services.WebService
    {
        #region METODO - ConexaoValida
        [WebMethod(EnableSession = true)]
        public string ConexaoValida(string cnpj)
        {
            Log.AbreLog(cnpj, "INI: Conexaovalida");
            string xml = ApolloWeb.ValidaConexao(cnpj);
            Log.GravaFecha("FIM: Conexaovalida");
            return xml;
        }
        #endregion

        #region METODO - ConexaoGravaDadosBD
        /// <summary>
        /// /* 1 */
        /// Metodo responsavel por gravar os dados de conexão recebidos no XML e retornar uma mensagem.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public string GravaDadosConexao(string cnpj, string xml)
        {
            Log.AbreLog(cnpj, "INI: GravaDadosConexao");
            string xmlRetorno = ApolloWeb.ConexaoGravaDadosBD(cnpj, xml);
            Log.GravaFecha("FIM: GravaDadosConexao");
            return xmlRetorno;
        }
        #endregion

        #region METODO - SelecionaDadosEmitente
        /// <summary>
        /// /* 2 */
        /// Metodo responsável por selecionar os dados do emitente da MDFe.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public string SelecionaDadosEmitente(string cnpj, string razaoSocial)
        {
            Log.AbreLog(cnpj, "INI: SelecionaDadosEmitente");
            string xml = ApolloWeb.SelecionaDadosEmitente(cnpj, razaoSocial);
            Log.GravaFecha("FIM: SelecionaDadosEmitente");
            return xml;
        }
        #endregion

        #region Métodos
        #region METODO - SelecionaSeries
        /// <summary>
        /// /*3*/
        /// Metodo responsavel por pesquisar no banco as séries que estão cadastradas
        /// </summary>
        [WebMethod(EnableSession = true)]
        public string SelecionaSeries(string cnpj)
        {
            Log.AbreLog(cnpj, "INI: SelecionaSeries");
            string xml = ApolloWeb.SelecionaSeries(cnpj);
            Log.GravaFecha("FIM: SelecionaSeries");
            return xml;
        }
        #endregion

        #region METODO - SelecionaNFe
        /// <summary>
        /// /*4*/
        /// Metodo responsavel por buscar as notas fiscais que são permitidas incluir na tela
        /// </summary>
        [WebMethod(EnableSession = true)]
        public string SelecionaNFe(string CNPJ, string Serie, int NroIni, int NroFin, string DataEmisIni, string DataEmisFin)
        {
            Log.AbreLog(CNPJ, "INI: SelecionaNFe");
            string xml = ApolloWeb.SelecionaNFe(CNPJ, Serie, NroIni, NroFin, DataEmisIni, DataEmisFin);
            Log.GravaFecha("FIM: SelecionaNFe");
            return xml;
        }
        #endregion

        #region METODO - SelecionaMunicipiosUF
        /// <summary>
        /// /*5*/
        /// Metodo responsável por buscar os código dos municipios e descrição de acordo com a sigla do estado
        /// </summary>
        [WebMethod(EnableSession = true)]
        public string SelecionaMunicipiosUF(string UF)
        {
            Log.AbreLog("", "INI: SelecionaMunicipiosUF");
            string xml = ApolloWeb.SelecionaMunicipiosUF(UF);
            Log.GravaFecha("FIM: SelecionaMunicipiosUF");
            return xml;
        }
        #endregion


        #endregion

    }
}

/*
 * Saves and tests database connection settings, and runs read queries whose rows come back as XML
 * strings: municipalities of a UF, numeric series, issuer data and invoice headers. Each public
 * query opens a connection through InicializaConexaoBanco, builds SQL text with quoted values
 * passed through EscapaSql, reads the rows into a list, serializes it under its own root element,
 * and closes through FinalizaConexaoBanco. The settings in ControleBanco.dadosBD and the
 * connection in BancoDados.Conexao are static and shared by every method here. When the connection
 * cannot be opened, a query returns the error text; when the query fails, it returns null;
 * otherwise it returns the XML. AcertaCasasDecimais opens nothing and changes Firebird columns on
 * a connection the caller has already opened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using System.Data.OracleClient;
using MDFe.Apollo;
using System.Data.Common;
using System.Xml;
using System.Globalization;
using MDFeApollo_api;
using MDFeApollo_api.Entidades;

namespace Apollo_api
{
    /// <summary>
    /// Holds no state of its own; every method reads or replaces the static ControleBanco.dadosBD
    /// and BancoDados.Conexao, so overlapping calls work on the same settings and connection.
    /// </summary>
    public static class ApolloWeb
    {
        /// <summary>
        /// Grava dados de conexão com o banco de dados 
        /// e estabele conexão
        /// </summary>
        /// <param name="xml">xml referente a classe DadosConexao serializado</param>
        /// <returns></returns>
        public static string ConexaoGravaDadosBD(string cnpj, string xml)
        {
            Log.AbreLog(cnpj, "ConexaoGravaDadosBD()");
            Log.GravaLog("Envelope XML recebido");
            string msgErro = "";
            // The connection is tried with the settings already stored, before the new XML is
            // read, and closed again. If the stored settings cannot be read or used (first setup,
            // or settings that no longer work), this is only logged and the new settings are saved.
            if (!InicializaConexaoBanco(ref msgErro))
            {
                Log.GravaLog("Erro ao abrir conexão: " + msgErro);
            }
            // With an empty string FinalizaConexaoBanco only closes the connection and returns ""
            // without building any message.
            FinalizaConexaoBanco("");

            try
            {
                //desserializa xml no objeto
                ControleBanco.dadosBD = DadosConexao.Deserializa(xml);

                // An empty string means the settings were saved; any other text is the error,
                // returned to the caller unchanged.
                string erro = ControleBanco.GravaDadosConexao(ControleBanco.dadosBD);

                if (erro == "")
                {
                    // ValidaConexao opens the connection again through InicializaConexaoBanco,
                    // which reads the settings with ControleBanco.LeDadosConexao, and returns ""
                    // when the test query runs.
                    return ValidaConexao(cnpj);
                }

                return erro;
            }
            catch (Exception ex)
            {
                Log.GravaLog("ConexaoGravaDadosBD(): " + ex.ToString());
                // The caller receives the full exception text, stack trace included, not a
                // formatted message.
                return "ConexaoGravaDadosBD(): " + ex.ToString();
            }
        }

        /// <summary>
        /// Inicializa variável de conexão do banco com as credenciais guardadas no XML
        /// </summary>
        /// <param name="msgErro"></param>
        /// <returns></returns>
        private static bool InicializaConexaoBanco(ref string msgErro)
        {
            /*
             * BASES DE DADOS
             * 1-Firebird
             * 2-Informix
             * 3-Oracle
             * 4-SQLServer
             */

            if (!ControleBanco.LeDadosConexao(ref msgErro))
            {
                // Replaces whatever LeDadosConexao put in msgErro with this fixed text.
                msgErro = "Erro ao ler dados de conexão com BD.";
                Log.GravaLog(msgErro);
                return false;
            }

            try
            {
                // The numeric database type becomes the one-letter code passed to
                // BancoDados.Conecta, e.g. TipoBD 3 gives "O"; a value outside 1 to 4 leaves it
                // null.
                string tipoConexao = null;
                Log.GravaLog("Tipo de conexao:" + ControleBanco.dadosBD.TipoBD.ToString());
                switch (ControleBanco.dadosBD.TipoBD)
                {
                    case 1:
                        tipoConexao = "F";
                        break;
                    case 2:
                        tipoConexao = "I";
                        break;
                    case 3:
                        tipoConexao = "O";
                        break;
                    case 4:
                        tipoConexao = "S";
                        break;
                }

                // Every caller uses BancoDados.Conexao after this returns true and must close it
                // again through FinalizaConexaoBanco.
                BancoDados.Conecta(tipoConexao, ControleBanco.dadosBD.Host, ControleBanco.dadosBD.Database, ControleBanco.dadosBD.Usuario, ControleBanco.dadosBD.Senha, null);

                // msgErro is filled on success as well, so callers must rely on the returned bool,
                // not on an empty message.
                msgErro = "Conexão estabelecida como BD.";
                Log.GravaLog(msgErro);

                return true;
            }
            catch (Exception ex)
            {
                Log.GravaLog("ERRO InicializaConexaoBanco(): " + ex.ToString());
                // Closes any half-opened connection and gives callers the message for the user.
                msgErro = FinalizaConexaoBanco(ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Verifica se conexão foi aberta para finalizar.
        /// E formata mensagem de erro para usuário
        /// </summary>
        /// <param name="Erro"></param>

        private static string FinalizaConexaoBanco(string Erro)
        {
            // The connection is closed whether or not an error text is given, and a connection
            // that was never created is skipped.
            if (BancoDados.Conexao != null)
            {
                BancoDados.Conexao.Close();
            }

            // An empty text means a normal close, so "" comes back and callers can treat it as no
            // error.
            if (Erro != "")
            {
                // The match runs on the lowercased whole exception text, so the phrase is found
                // anywhere in it; a match replaces the driver text with a short message, and an
                // unknown error keeps its full text.
                if (Erro.ToLower().Contains("incorrect password or user"))
                {
                    Erro = "Usuário e/ou senha inválidos.";
                }
                else if (Erro.ToLower().Contains("database not found or no system permission"))
                {
                    Erro = "Bando de dados inválido ou sem permissão de acesso.";
                }

                else if (Erro.ToLower().Contains("is not listed as a dbserver name in sqlhosts"))
                {
                    Erro = "Instância inválida (não registrada no 'sqlhosts').";
                }

                // Every non-empty error gets this prefix, e.g. a text containing "Incorrect
                // password or user" becomes "Erro na conexão!\n\nUsuário e/ou senha inválidos.".
                Erro = "Erro na conexão!\n\n" + Erro;
            }
            return Erro;
        }

        /// <summary>
        /// Testa conexão com banco de dados
        /// </summary>
        /// <returns></returns>
        public static string ValidaConexao(string cnpj)
        {
            Log.AbreLog(cnpj, "INI: ValidaConexao()");
            string erro = "";
            if (!InicializaConexaoBanco(ref erro))
            {
                Log.GravaLog("Erro ao abrir conexão: " + erro);
                // The message already formatted by FinalizaConexaoBanco is returned, so a
                // non-empty result means the test failed.
                return erro;
            }

            DbCommand oCmd;
            DbDataReader oDatR;

            try
            {

                oCmd = BancoDados.Conexao.CreateCommand();
                oCmd.Connection = BancoDados.Conexao;
                // The query only proves that the table ger_revenda can be read with these
                // settings; the count itself is never used.
                oCmd.CommandText = "select count(*) from ger_revenda";

                oDatR = oCmd.ExecuteReader();

                // The result of Read is not checked; reaching this line without an exception is
                // what counts as success.
                oDatR.Read();
                oDatR.Close();

                FinalizaConexaoBanco("");
                Log.GravaLog("Conexão aberta com sucesso!");
                return "";
            }
            catch (Exception ex)
            {
                // Closes the connection; the formatted text it returns is not used here, so the
                // caller gets the raw exception text below.
                FinalizaConexaoBanco(ex.ToString());
                Log.GravaLog("Exception Valida Coneção: " + ex.ToString());
                return ex.ToString();
            }
        }

        /// <summary>
        /// Retorna lista de municipios por UF
        /// </summary>
        /// <param name="UF">Estado</param>
        /// <returns></returns>
        public static string SelecionaMunicipiosUF(string UF)
        {
            // Returns the municipalities of one UF as XML under the root ListaMunicipios,
            // connection error text if the connection fails, or null if the query fails.
            List<DadosMunicipio> listaMunicipios = new List<DadosMunicipio>();
            XmlDocument xmlDoc = new XmlDocument();
            string msgErro = "";
            if (!InicializaConexaoBanco(ref msgErro))
            {
                Log.GravaLog("Erro ao abrir conexão: " + msgErro);
                return msgErro;
            }

            DbCommand oCommand;
            DbDataReader dataRead;

            try
            {
                oCommand = BancoDados.Conexao.CreateCommand();
                oCommand.Connection = BancoDados.Conexao;
                // Rows are distinct by municipality code and ordered by name; EscapaSql doubles
                // any single quote in UF so the value stays inside its quoted literal.
                oCommand.CommandText = "select distinct(COD_MUNICIPIO), MUNICIPIO " +
                                       "from FAT_COD_MUNICIPIO " +
                                       " where UF = '" + EscapaSql(UF) + "' " +
                                       " order by MUNICIPIO";

                dataRead = oCommand.ExecuteReader();

                while (dataRead.Read())
                {
                    DadosMunicipio municipio = new DadosMunicipio();
                    // Reading through GetValue and Convert.ToString accepts a numeric or text
                    // column and turns a database null into "", so a blank code leaves
                    // MunicipioCod at its default instead of failing in Convert.ToInt32.
                    string cod = Convert.ToString(dataRead.GetValue(0));
                    if (cod.Trim() != "") municipio.MunicipioCod = Convert.ToInt32(cod);
                    // GetString needs a non-null string column; a null name throws and the whole
                    // call returns null.
                    municipio.MunicipioDes = dataRead.GetString(1);
                    listaMunicipios.Add(municipio);
                }

                dataRead.Close();

                // The explicit root replaces the serializer's default root name for a list, so
                // callers find the items under ListaMunicipios.
                XmlSerializer formatter = new XmlSerializer(typeof(List<DadosMunicipio>), new XmlRootAttribute("ListaMunicipios"));
                using (StringWriter writer = new StringWriter())
                {
                    formatter.Serialize(writer, listaMunicipios);
                    xmlDoc.LoadXml(writer.ToString());
                }

                // Closes the connection on the success path before the XML is returned.
                FinalizaConexaoBanco("");

                return xmlDoc.InnerXml;
            }
            catch (Exception ex)
            {
                // Only the exception message is logged; the null return lets callers tell a failed
                // query from a connection error, which returns text.
                Log.GravaLog("Erro ao selecionar municípios / UF: " + ex.Message);
                FinalizaConexaoBanco(ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Retorna lista de séries
        /// </summary>
        /// <param name="CNPJ">CNPJ da empresa</param>
        /// <returns></returns>
        public static string SelecionaSeries(string CNPJ)
        {
            // Returns the numeric series of the form set as modelo_mdfe for the given CNPJ, as XML
            // under the root ListaSeries.
            List<DadosSerie> listaSeries = new List<DadosSerie>();
            XmlDocument xmlDoc = new XmlDocument();

            // An empty CNPJ is refused before any connection is opened.
            if (CNPJ == "")
            {
                return "Cnpj não informado.";
            }
            string msgErro = "";
            if (!InicializaConexaoBanco(ref msgErro))
            {
                Log.GravaLog("Erro ao abrir conexão: " + msgErro);
                return msgErro;
            }

            DbCommand oCommand;
            DbDataReader dataRead;

            try
            {
                oCommand = BancoDados.Conexao.CreateCommand();
                oCommand.Connection = BancoDados.Conexao;
                // The join keeps only forms of the same company whose form code equals the
                // modelo_mdfe of the ger_revenda row with this CNPJ.
                oCommand.CommandText = "select f.serie, f.des_formulario " +
                                       "  from ger_formulario_capa f, " +
                                       "       ger_revenda r" +
                                       " where f.empresa = r.empresa " +
                                       "   and f.formulario = r.modelo_mdfe " +
                                       "   and r.CNPJ = '" + EscapaSql(CNPJ) + "'";

                dataRead = oCommand.ExecuteReader();

                while (dataRead.Read())
                {
                    int SerieMDFe;
                    // Only series that parse as integers are kept, e.g. "1" is listed and "U" is
                    // skipped; SerieCod keeps the text as read, so "001" stays "001".
                    if (int.TryParse(dataRead.GetString(0), out SerieMDFe))
                    {
                        DadosSerie serie = new DadosSerie();
                        serie.SerieCod = dataRead.GetString(0);
                        serie.SerieDes = dataRead.GetString(1);
                        listaSeries.Add(serie);
                    }
                }

                dataRead.Close();

                XmlSerializer formatter = new XmlSerializer(typeof(List<DadosSerie>), new XmlRootAttribute("ListaSeries"));
                using (StringWriter writer = new StringWriter())
                {
                    formatter.Serialize(writer, listaSeries);
                    xmlDoc.LoadXml(writer.ToString());
                }

                FinalizaConexaoBanco("");

                return xmlDoc.InnerXml;
            }
            catch (Exception ex)
            {
                Log.GravaLog("Erro ao selecionar séries: " + ex.Message);
                FinalizaConexaoBanco(ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Retorna dads da empresa do mdfe
        /// </summary>
        /// <param name="CNPJ">CNPJ</param>
        /// <returns></returns>
        public static string SelecionaDadosEmitente(string CNPJ, string razaoSocial)
        {
            // Both filters are optional; when CNPJ and razaoSocial are both empty every
            // ger_revenda row is returned, as XML under the root Lista.
            List<DadosEmitente> listaEmitente = new List<DadosEmitente>();
            XmlDocument xmlDoc = new XmlDocument();

            string msgErro = "";
            if (!InicializaConexaoBanco(ref msgErro))
            {
                Log.GravaLog("Erro ao abrir conexão: " + msgErro);
                return msgErro;
            }

            DbCommand oCommand;
            DbDataReader dataRead;

            try
            {
                oCommand = BancoDados.Conexao.CreateCommand();
                oCommand.Connection = BancoDados.Conexao;
                // The apelido and email columns are always empty literals and are not read below;
                // the left joins keep a ger_revenda row even when it has no client or no matching
                // CEP row, leaving those columns null.
                oCommand.CommandText = "SELECT filial.CNPJ, " +
                                       "       filial.INSC_ESTADUAL, " +
                                       "       filial.RAZAO_SOCIAL, " +
                                       "       '' apelido, " +
                                       "       filial.TIPOVIA, " +
                                       "       filial.ENDERECO, " +
                                       "       filial.NRO_ENDERECO, " +
                                       "       filial.COMPLEMENTO, " +
                                       "       filial.BAIRRO, " +
                                       "       cp.COD_MUNICIPIO, " +
                                       "       filial.CIDADE, " +
                                       "       filial.CEP, " +
                                       "       cp.UF, " +
                                       "       munic.TELEFONE, " +
                                       "       '' email, " +
                                       "       munic.DDD_TELEFONE " + 
                                       "  FROM ger_revenda filial " +
                                       "    LEFT JOIN fat_cliente munic ON munic.CLIENTE = filial.CLIENTE " +
                                       "    LEFT JOIN fat_cep cp ON filial.cep = cp.cep " +
                                       "  WHERE 1 = 1";

                if (CNPJ != "")
                {
                    // Trailing spaces of the CNPJ are trimmed before it is compared.
                    oCommand.CommandText = oCommand.CommandText +
                    "   and filial.CNPJ = '" + EscapaSql(CNPJ.TrimEnd()) + "'";
                }

                if (razaoSocial != "")
                {
                    // Case-insensitive contains match, e.g. "abc" becomes like '%ABC%'; any % or _
                    // in the input also acts as a LIKE wildcard.
                    oCommand.CommandText = oCommand.CommandText +
                    "   and UPPER(filial.RAZAO_SOCIAL) like '%" + EscapaSql(razaoSocial.TrimEnd().ToUpper()) + "%'";
                }

                dataRead = oCommand.ExecuteReader();

                while (dataRead.Read())
                {
                    DadosEmitente emitente = new DadosEmitente();
                    // Convert.ToString turns nulls from the left joins into "", so missing client
                    // or CEP data gives empty fields instead of an exception.
                    emitente.CNPJ = Convert.ToString(dataRead.GetValue(0));
                    emitente.IE = Convert.ToString(dataRead.GetValue(1));
                    emitente.Nome = Convert.ToString(dataRead.GetValue(2));
                    // The street line joins the street type and the address with one space, e.g.
                    // "RUA" and "CENTRAL" give "RUA CENTRAL".
                    emitente.Logradouro = Convert.ToString(dataRead.GetValue(4)) + " " +
                                          Convert.ToString(dataRead.GetValue(5));
                    emitente.Numero = Convert.ToString(dataRead.GetValue(6));
                    emitente.Complemento = Convert.ToString(dataRead.GetValue(7));
                    emitente.Bairro = Convert.ToString(dataRead.GetValue(8));
                    string cod_mun = Convert.ToString(dataRead.GetValue(9));
                    // A blank municipality code, such as a CEP with no fat_cep row, leaves
                    // MunicipioCod at its default.
                    if (cod_mun.Trim() != "") emitente.MunicipioCod = Convert.ToInt32(cod_mun);
                    emitente.MunicipioDes = Convert.ToString(dataRead.GetValue(10));
                    emitente.CEP = Convert.ToString(dataRead.GetValue(11));
                    emitente.UF = Convert.ToString(dataRead.GetValue(12));
                    // The phone is built as "(DDD) number"; when both columns are null it becomes
                    // "() ".
                    emitente.Fone = "(" + Convert.ToString(dataRead.GetValue(15)) + ") " + Convert.ToString(dataRead.GetValue(13));
                    listaEmitente.Add(emitente);
                }

                dataRead.Close();

                XmlSerializer formatter = new XmlSerializer(typeof(List<DadosEmitente>), new XmlRootAttribute("Lista"));
                using (StringWriter writer = new StringWriter())
                {
                    formatter.Serialize(writer, listaEmitente);
                    xmlDoc.LoadXml(writer.ToString());
                }

                FinalizaConexaoBanco("");

                return xmlDoc.InnerXml;
            }
            catch (Exception ex)
            {
                Log.GravaLog("Erro ao selecionar dados do emitente: " + ex.Message);
                FinalizaConexaoBanco(ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Seleciona NFs pendentes de envio de MDFe
        /// </summary>
        /// <param name="CNPJ">CNPJ</param>
        /// <param name="Serie">SErie de busca</param>
        /// <param name="NroIni">Código de Inicio de busca</param>
        /// <param name="NroFin">Código de Fim de busca</param>
        /// <param name="DataEmisIni">pelo periodo de emissao</param>
        /// <param name="DataEmisFin">pelo periodo de emissao</param>
        /// <returns></returns>
        public static string SelecionaNFe(string CNPJ, string Serie, int NroIni, int NroFin, string DataEmisIni, string DataEmisFin)
        {
            // Returns invoice headers as XML under the root ListaNotas; an empty CNPJ or Serie, a
            // zero number bound, or a date made only of slashes and blanks leaves that filter out.
            List<DadosNotasFiscais> listaNotas = new List<DadosNotasFiscais>();
            XmlDocument xmlDoc = new XmlDocument();
            string msgErro = "";
            if (!InicializaConexaoBanco(ref msgErro))
            {
                Log.GravaLog("Erro ao abrir conexão: " + msgErro);
                return msgErro;
            }

            DbCommand oCommand;
            DbDataReader dataRead;

            try
            {
                // The command is created before the dates are handled, because for Firebird and
                // Informix the dates are added to it as parameters.
                oCommand = BancoDados.Conexao.CreateCommand();

                string sqlDataIni = "", sqlDataFin = "";
                // For SQL Server the date is expected as dd/MM/yyyy and rebuilt from character
                // positions 0-1, 3-4 and 6-9 as dd-MM-yyyy; a shorter text throws in Substring and
                // the call returns null.
                if (ControleBanco.dadosBD.TipoBD == Log.SQL_SERVER)
                {
                    // Removing slashes first makes an empty input mask such as "  /  /    " count
                    // as no date.
                    if (DataEmisIni.Replace("/", "").Trim() != "")
                        sqlDataIni = "cast('" + EscapaSql(DataEmisIni.Substring(0, 2)) + "-" + EscapaSql(DataEmisIni.Substring(3, 2)) + "-" + EscapaSql(DataEmisIni.Substring(6, 4)) + "' as datetime)";

                    if (DataEmisFin.Replace("/", "").Trim() != "")
                        sqlDataFin = "cast('" + EscapaSql(DataEmisFin.Substring(0, 2)) + "-" + EscapaSql(DataEmisFin.Substring(3, 2)) + "-" + EscapaSql(DataEmisFin.Substring(6, 4)) + "' as datetime)";
                }
                // SQL Server and Oracle build a date literal, Firebird and Informix take the date as a parameter.
                if (ControleBanco.dadosBD.TipoBD == Log.ORACLE)
                {
                    if (DataEmisIni.Replace("/", "").Trim() != "")
                        sqlDataIni = "to_date('" + EscapaSql(DataEmisIni) + "', 'dd/MM/yyyy')";

                    if (DataEmisFin.Replace("/", "").Trim() != "")
                        sqlDataFin = "to_date('" + EscapaSql(DataEmisFin) + "', 'dd/MM/yyyy')";
                }
                // ParametroData adds an unnamed parameter and returns a placeholder, so the start
                // date must be added before the end date to match their order in the WHERE text
                // below.
                if (ControleBanco.dadosBD.TipoBD == Log.FIREBIRD || ControleBanco.dadosBD.TipoBD == Log.INFORMIX)
                {
                    if (DataEmisIni.Replace("/", "").Trim() != "")
                        sqlDataIni = ParametroData(oCommand, DataEmisIni);

                    if (DataEmisFin.Replace("/", "").Trim() != "")
                        sqlDataFin = ParametroData(oCommand, DataEmisFin);
                }

                // The connection is set only after the date handling; the parameters were already
                // added to this command.
                oCommand.Connection = BancoDados.Conexao;

                // Only headers with situation A, type E, status F and both an access key and an
                // emission protocol are selected. CGCCPF adds CPF and CGC with nulls counted as 0,
                // so a client with only one of them gets that number; the total subtracts both
                // discounts and the desonerated ICMS, each null taken as 0.
                oCommand.CommandText = " select CAPA.NFE_CHAVE_ACESSO, " +
                                       "        CAPA.SERIE_NOTA_FISCAL, " +
                                       "        CAPA.NUMERO_NOTA_FISCAL, " +
                                       "        CAPA.DTA_PROCESSAMENTO, " +
                                       "        null canesahoremissao, " +
                                       "        COALESCE(FPF.CPF,0) + COALESCE(CAST(FPJ.CGC AS NUMERIC(14)),0) CGCCPF, " +
                                       "        (CAPA.TOT_NOTA_FISCAL - " +
                                       "          coalesce(CAPA.VALDESCONTO,0) - " +
                                       "         coalesce(CAPA.VALDESCONTO_MO,0) - " +
                                       "         coalesce(CAPA.ICMS_DESONERADO,0) ) TOT_NOTA_FISCAL,  " +
                                       "        FIL.CNPJ " +
                                       " from FAT_MOVIMENTO_CAPA CAPA " +
                                       "      inner join FAT_CLIENTE cli on (CAPA.CLIENTE = cli.CLIENTE) " +
                                       "      left outer join FAT_PESSOA_FISICA FPF on (CLI.CLIENTE = FPF.CLIENTE) " +
                                       "      left outer join FAT_PESSOA_JURIDICA FPJ on (CLI.CLIENTE = FPJ.CLIENTE) " +
                                       "      inner join GER_REVENDA fil on (CAPA.EMPRESA = fil.EMPRESA) " +
                                       "                                and (CAPA.REVENDA = fil.REVENDA) " +
                                       " where CAPA.NFE_SITUACAO = 'A' " +
                                       "   and CAPA.TIPO_NF = 'E' " +
                                       "   and CAPA.NFE_CHAVE_ACESSO is not NULL " +
                                       "   and CAPA.NFE_PROTOCOLO_EMISSAO is not NULL " +
                                       "   and CAPA.STATUS = 'F' ";

                if (CNPJ != "")
                    oCommand.CommandText = oCommand.CommandText +
                    "   and fil.CNPJ = '" + EscapaSql(CNPJ) + "'";

                if (Serie != "")
                    oCommand.CommandText = oCommand.CommandText +
                    "   and CAPA.SERIE_NOTA_FISCAL = '" + EscapaSql(Serie) + "'";

                // The date bounds apply to DTA_ENTRADA_SAIDA, while the emission text in the
                // result comes from DTA_PROCESSAMENTO.
                if (DataEmisIni.Replace("/", "").Trim() != "")
                {
                    oCommand.CommandText = oCommand.CommandText +
                        "   and CAPA.DTA_ENTRADA_SAIDA >= " + sqlDataIni;
                }

                if (DataEmisFin.Replace("/", "").Trim() != "")
                {
                    oCommand.CommandText = oCommand.CommandText +
                        "   and CAPA.DTA_ENTRADA_SAIDA <= " + sqlDataFin;
                }

                // The number bounds are inclusive and are appended as integer text without quotes.
                if (NroIni != 0)
                    oCommand.CommandText = oCommand.CommandText +
                    "   and CAPA.NUMERO_NOTA_FISCAL >= " + NroIni.ToString();

                if (NroFin != 0)
                    oCommand.CommandText = oCommand.CommandText +
                    "   and CAPA.NUMERO_NOTA_FISCAL <= " + NroFin.ToString();

                dataRead = oCommand.ExecuteReader();

                while (dataRead.Read())
                {
                    DadosNotasFiscais notas = new DadosNotasFiscais();

                    // A null processing date makes Convert.ToDateTime throw, and the whole call
                    // then returns null.
                    DateTime aux = Convert.ToDateTime(dataRead.GetValue(3));
                    // The / and : in these formats are the current culture's date and time
                    // separators, so the emission text follows the culture the process runs under.
                    var data = string.Format("{0:dd/MM/yyyy}", aux);
                    var hora = string.Format("{0:HH:mm:ss}", aux);

                    notas.chNFe = dataRead.GetString(0);
                    notas.Serie = dataRead.GetString(1);
                    notas.Numero = Convert.ToInt32(dataRead.GetValue(2));
                    notas.emissao = data + " " + hora;
                    // The combined CPF or CNPJ number is passed on as text.
                    notas.cpf_cnpj_dest = Convert.ToString(dataRead.GetValue(5));
                    notas.valor = Convert.ToDecimal(dataRead.GetValue(6));

                    listaNotas.Add(notas);
                }

                dataRead.Close();

                // The root element ListaNotas replaces the serializer's default name for the list.
                XmlSerializer formatter = new XmlSerializer(typeof(List<DadosNotasFiscais>), new XmlRootAttribute("ListaNotas"));
                using (StringWriter writer = new StringWriter())
                {
                    formatter.Serialize(writer, listaNotas);
                    xmlDoc.LoadXml(writer.ToString());
                }

                FinalizaConexaoBanco("");

                return xmlDoc.InnerXml;
            }
            catch (Exception ex)
            {
                Log.GravaLog("Erro ao selecionar NFe: " + ex.Message);
                FinalizaConexaoBanco(ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Acerta casas decimais do banco
        /// </summary>
        public static void AcertaCasasDecimais()
        {
            // This method uses the connection that is already open in BancoDados on this thread and
            // never opens or closes it. It also reads Firebird system tables (RDB$), so it only applies to the
            // Firebird database.
            DbCommand oCmd;
            DbDataReader oDatR;


            oCmd = BancoDados.Conexao.CreateCommand();
            oCmd.Connection = BancoDados.Conexao;
            // Firebird stores a decimal scale as a negative number, e.g. -2 for two decimals, so
            // only a scale of exactly 0 starts the change below.
            oCmd.CommandText = "select R.RDB$FIELD_NAME AS Nome_Campo, " +
                                   "F.RDB$FIELD_PRECISION AS Precisao_Campo, " +
                                   "F.RDB$FIELD_SCALE AS Escala_Campo " +
                                   "FROM RDB$RELATION_FIELDS R " +
                                   "LEFT JOIN RDB$FIELDS F ON R.RDB$FIELD_SOURCE = F.RDB$FIELD_NAME " +
                                   "WHERE R.RDB$RELATION_NAME = 'MDFENFE' AND " +
                                   "      R.RDB$FIELD_NAME = 'VALOR'";
            oDatR = oCmd.ExecuteReader();
            // When the table or column does not exist no row comes back and nothing is changed.
            if (oDatR.Read())
            {
                // Scale 0 means the column holds only whole numbers. It is renamed, re-created
                // as NUMERIC(13,2), which holds up to 11 integer digits and 2 decimals, filled
                // with the old values, and the old column is dropped. The reader is closed first,
                // as the same command runs the changes.
                if (oDatR.GetInt32(2) == 0)
                {
                    oDatR.Close();
                    string sqlCmd = "ALTER TABLE MDFENFE ALTER VALOR TO VALOR_ANTIGO";
                    oCmd.CommandText = sqlCmd;
                    oCmd.ExecuteNonQuery();

                    sqlCmd = "ALTER TABLE MDFENFE ADD VALOR NUMERIC (13, 2)";
                    oCmd.CommandText = sqlCmd;
                    oCmd.ExecuteNonQuery();

                    // The copy covers every row and keeps each whole value, e.g. 150 becomes
                    // 150.00.
                    sqlCmd = "UPDATE MDFENFE SET VALOR = VALOR_ANTIGO";
                    oCmd.CommandText = sqlCmd;
                    oCmd.ExecuteNonQuery();

                    sqlCmd = "ALTER TABLE MDFENFE drop VALOR_ANTIGO";
                    oCmd.CommandText = sqlCmd;
                    oCmd.ExecuteNonQuery();
                }
            }

            oDatR.Close();

            // Same check and conversion for VCARGA of table MDFE, re-created as NUMERIC(13,2).
            oCmd.CommandText = "SELECT  R.RDB$FIELD_NAME AS Nome_Campo, " +
                    "F.RDB$FIELD_PRECISION AS Precisao_Campo, " +
                    "F.RDB$FIELD_SCALE AS Escala_Campo " +
                    "FROM RDB$RELATION_FIELDS R " +
                    "LEFT JOIN RDB$FIELDS F ON R.RDB$FIELD_SOURCE = F.RDB$FIELD_NAME " +
                    "WHERE R.RDB$RELATION_NAME = 'MDFE' AND " +
                    "      R.RDB$FIELD_NAME = 'VCARGA'";
            oDatR = oCmd.ExecuteReader();
            if (oDatR.Read())
            {
                if (oDatR.GetInt32(2) == 0)
                {
                    oDatR.Close();
                    string sqlCmd = "ALTER TABLE MDFE ALTER VCARGA TO VCARGA_ANTIGO";
                    oCmd.CommandText = sqlCmd;
                    oCmd.ExecuteNonQuery();

                    sqlCmd = "ALTER TABLE MDFE ADD VCARGA NUMERIC (13, 2)";
                    oCmd.CommandText = sqlCmd;
                    oCmd.ExecuteNonQuery();

                    sqlCmd = "UPDATE MDFE SET VCARGA = VCARGA_ANTIGO";
                    oCmd.CommandText = sqlCmd;
                    oCmd.ExecuteNonQuery();

                    sqlCmd = "ALTER TABLE MDFE drop VCARGA_ANTIGO";
                    oCmd.CommandText = sqlCmd;
                    oCmd.ExecuteNonQuery();
                }
            }
            oDatR.Close();

            // Same check for QCARGA of table MDFE, re-created as NUMERIC(11,4), which holds up to
            // 7 integer digits and 4 decimals.
            oCmd.CommandText = "SELECT  R.RDB$FIELD_NAME AS Nome_Campo, " +
                    "F.RDB$FIELD_PRECISION AS Precisao_Campo, " +
                    "F.RDB$FIELD_SCALE AS Escala_Campo " +
                    "FROM RDB$RELATION_FIELDS R " +
                    "LEFT JOIN RDB$FIELDS F ON R.RDB$FIELD_SOURCE = F.RDB$FIELD_NAME " +
                    "WHERE R.RDB$RELATION_NAME = 'MDFE' AND " +
                    "      R.RDB$FIELD_NAME = 'QCARGA'";
            oDatR = oCmd.ExecuteReader();
            if (oDatR.Read())
            {
                if (oDatR.GetInt32(2) == 0)
                {
                    oDatR.Close();
                    string sqlCmd = "ALTER TABLE MDFE ALTER QCARGA TO QCARGA_ANTIGO";
                    oCmd.CommandText = sqlCmd;
                    oCmd.ExecuteNonQuery();

                    sqlCmd = "ALTER TABLE MDFE ADD QCARGA NUMERIC (11, 4)";
                    oCmd.CommandText = sqlCmd;
                    oCmd.ExecuteNonQuery();

                    sqlCmd = "UPDATE MDFE SET QCARGA = QCARGA_ANTIGO";
                    oCmd.CommandText = sqlCmd;
                    oCmd.ExecuteNonQuery();

                    sqlCmd = "ALTER TABLE MDFE drop QCARGA_ANTIGO";
                    oCmd.CommandText = sqlCmd;
                    oCmd.ExecuteNonQuery();
                }
            }
            oDatR.Close();

            // Same check for VVALEPED of table MDFEVALEPED, re-created as NUMERIC(13,2).
            oCmd.CommandText = "SELECT  R.RDB$FIELD_NAME AS Nome_Campo, " +
                                   "        F.RDB$FIELD_PRECISION AS Precisao_Campo, " +
                                   "        F.RDB$FIELD_SCALE AS Escala_Campo " +
                                   "    FROM RDB$RELATION_FIELDS R " +
                                   "    LEFT JOIN RDB$FIELDS F ON R.RDB$FIELD_SOURCE = F.RDB$FIELD_NAME " +
                                   "    WHERE R.RDB$RELATION_NAME = 'MDFEVALEPED' AND " +
                                   "          R.RDB$FIELD_NAME = 'VVALEPED'";
            oDatR = oCmd.ExecuteReader();
            if (oDatR.Read())
            {
                if (oDatR.GetInt32(2) == 0)
                {
                    oDatR.Close();
                    string sqlCmd = "ALTER TABLE MDFEVALEPED ALTER VVALEPED TO VVALEPED_ANTIGO";
                    oCmd.CommandText = sqlCmd;
                    oCmd.ExecuteNonQuery();

                    sqlCmd = "ALTER TABLE MDFEVALEPED ADD VVALEPED NUMERIC (13, 2)";
                    oCmd.CommandText = sqlCmd;
                    oCmd.ExecuteNonQuery();

                    sqlCmd = "UPDATE MDFEVALEPED SET VVALEPED = VVALEPED_ANTIGO";
                    oCmd.CommandText = sqlCmd;
                    oCmd.ExecuteNonQuery();

                    sqlCmd = "ALTER TABLE MDFEVALEPED drop VVALEPED_ANTIGO";
                    oCmd.CommandText = sqlCmd;
                    oCmd.ExecuteNonQuery();
                }
            }
            oDatR.Close();
        }

        /// <summary>
        /// Acrescenta a data (dd/MM/yyyy) como parâmetro do comando e retorna o seu marcador
        /// </summary>
        private static string ParametroData(DbCommand comando, string data)
        {
            // The parameter gets no name, so it is matched by its position in the command text,
            // which is why callers add the dates in the order they appear.
            DbParameter parametro = comando.CreateParameter();
            // The text must be exactly two-digit day, two-digit month and four-digit year
            // separated by /; a value such as d/M/yyyy with single digits throws FormatException.
            parametro.Value = DateTime.ParseExact(data, "dd/MM/yyyy", CultureInfo.InvariantCulture);
            comando.Parameters.Add(parametro);
            // The returned marker goes into the SQL text where the date literal would stand for
            // the other databases.
            return "?";
        }

        /// <summary>
        /// Escapa aspas simples de valores usados em literais SQL
        /// </summary>
        /// <param name="valor">valor a escapar</param>
        /// <returns></returns>
        private static string EscapaSql(string valor)
        {
            // Doubling each single quote keeps the value inside its '...' literal, e.g. d'agua
            // becomes d''agua; a null stays null and is concatenated as empty text.
            return valor == null ? null : valor.Replace("'", "''");
        }
    }
}

/*
 * Reads database settings from MDF-e.ini in the assembly's folder, writes them back, opens a
 * connection through BancoDados and runs SQL on it. The settings land in the public static
 * dadosBD, while the open connection, last command and last reader sit in ordinary static fields
 * shared process-wide. AbreConexao must have connected before ExecutaSQL, which builds its command
 * from that stored connection. Both methods re-read the INI on every call. fechaConexao closes the
 * stored connection.
 */
using System;
using System.Net.Sockets;
using System.Reflection;
using System.Data.OleDb;
using System.Data.Common;
using System.IO;

using MDFe.Apollo;
using MDFeApollo_api.Entidades;

namespace MDFe.Apollo
{
    //classe responsavel pela leitura das configurações no arquivo MDF-e.ini (na pasta da DLL)
    public static class ControleBanco
    {
        
        private static DbConnection dbConnectionDMS   = null;
        private static DbCommand dbCommandDMS         = null;
        /// <summary>
        /// Holds the last reader returned by ExecutaSQL; nothing here closes it.
        /// </summary>
        private static DbDataReader reAux             = null;

        /// <summary>
        /// Refilled by every LeDadosConexao call and used by GravaDadosConexao when it is passed
        /// null.
        /// </summary>
        public static MDFeApollo_api.Entidades.DadosConexao.DadosBD dadosBD = new DadosConexao.DadosBD();

        //METODO UTILIZADO PARA PREENCHER A CLASSE ACIMA COM OS DADOS DE ACESSO AO BANCO
        //OS MESMOS ESTÃO CONSTANTES NO ARQUIVO MDF-e.ini 
        public static bool LeDadosConexao(ref string msg)
        {
            try
            {
                // The CodeBase URI is turned into a local path and its directory taken, so the INI
                // is found beside the DLL whatever the current directory is.
                string pasta = Path.GetDirectoryName(new Uri(System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath);

                IniFileApi ini = new IniFileApi(pasta, @"MDF-e.ini");

                dadosBD.TipoBD = ini.IniReadInt("CONFIGURACAO", "TipoBD", 0);

                dadosBD.DLL = ini.IniReadString("CONFIGURACAO", "DLL", "");

                // Success depends on this value being non-empty, even for Firebird, whose
                // connection string does not use the host.
                dadosBD.Host = ini.IniReadString("CONFIGURACAO", "Host", "");

                dadosBD.Database = ini.IniReadString("CONFIGURACAO", "Database", "");

                dadosBD.Usuario = ini.IniReadString("CONFIGURACAO", "Usuario", "");

                dadosBD.Senha = ini.IniReadString("CONFIGURACAO", "Senha", "");


                //Se Host estiver vazio, significa que o arquivo não foi encontrado
                return (dadosBD.Host != "");
            }
            catch (Exception ex)
            {
                // msg is set only on an exception; an empty Host returns false with msg left as
                // the caller passed it.
                msg = "ERRO ao ler dados de conexão - LeDadosConexao(MDF-e.ini): " + ex.ToString();
                MDFeApollo_api.Log.GravaLog(msg);
                return false;
            }
        }

        //metodo utilizado para gravar os dados de conexao ao banco de dados no arquivo MDF-e.ini 
        public static string GravaDadosConexao(DadosConexao.DadosBD dados)
        {
            MDFeApollo_api.Log.GravaLog("GravaDadosConexao()");

            // The folder is worked out before the try, so a failure here propagates instead of
            // becoming the returned message.
            string pasta = Path.GetDirectoryName(new Uri(System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath);

            // A null argument writes back the values last loaded into dadosBD.
            if (dados == null)
                dados = dadosBD;

            try
            {
                IniFileApi ini = new IniFileApi(pasta, @"MDF-e.ini");
                // Only these six keys are written; UrlApi, Arquitetura and UrlErp are not stored
                // in the file.
                ini.IniWriteInt("CONFIGURACAO", "TipoBD", dados.TipoBD);
                ini.IniWriteString("CONFIGURACAO", "DLL", dados.DLL);
                ini.IniWriteString("CONFIGURACAO", "Host", dados.Host);
                ini.IniWriteString("CONFIGURACAO", "Database", dados.Database);
                ini.IniWriteString("CONFIGURACAO", "Usuario", dados.Usuario);
                ini.IniWriteString("CONFIGURACAO", "Senha", dados.Senha);


                MDFeApollo_api.Log.GravaLog(" arquivo gravado em: " + pasta);

                // An empty string means success; any other return is the error text.
                return "";
            }
            catch (Exception ex)
            {
                string msg = "ERRO ao gravar dados de conexão com BD - GravaDadosConexao(MDF-e.ini): " + ex.ToString();
                MDFeApollo_api.Log.GravaLog(msg);
                return msg;
            }

        }


        public static DbConnection retornaConexao
        {
            get
            {
                return dbConnectionDMS; 
            }
        }

        //metodo utilizado para abrir a conexão com o banco de dados
        public static bool AbreConexao(ref string msgErro)
        {
            // The INI is read fresh here, so edits to MDF-e.ini take effect on the next open.
            if (!LeDadosConexao(ref msgErro))
            {
                msgErro = "Erro AbreConexao(): " + msgErro;
                return false;
            }

            try
            {
                // Codes 1 to 4 match the FIREBIRD, INFORMIX, ORACLE and SQL_SERVER constants in
                // Log and become the letter BancoDados.Conecta switches on. Any other value
                // matches no case and leaves dbConnectionDMS as it was.
                switch (dadosBD.TipoBD)
                {
                    case 1: //FIREBIRD
                        dbConnectionDMS = BancoDados.Conecta("F", dadosBD.Host, dadosBD.Database, dadosBD.Usuario, dadosBD.Senha);
                        break;
                    case 2: //INFORMIX
                        dbConnectionDMS = BancoDados.Conecta("I", dadosBD.Host, dadosBD.Database, dadosBD.Usuario, dadosBD.Senha);
                        break;
                    case 3: //ORACLE
                        dbConnectionDMS = BancoDados.Conecta("O", dadosBD.Host, dadosBD.Database, dadosBD.Usuario, dadosBD.Senha);
                        break;
                    case 4: //SQL_SERVER
                        dbConnectionDMS = BancoDados.Conecta("S", dadosBD.Host, dadosBD.Database, dadosBD.Usuario, dadosBD.Senha);
                        break;
                 }

                return ValidaConexao(ref msgErro);
            }
            catch (DllNotFoundException e)
            {
                  // This more specific handler must come before the general one. It puts the full
                  // exception text in msgErro, while the general handler logs the full text and
                  // returns only the message.
                  msgErro = "Erro na conexão com o BD.\nVerifique a configuração do BD utilizado e configuração do .NET.\n\nabreConexao(): " + e.ToString();
                  MDFeApollo_api.Log.GravaLog(msgErro);
                  return false;
            }
            catch (Exception e)
            {
                  MDFeApollo_api.Log.GravaLog("abreConexao(): " + e.ToString());
                  msgErro = "Erro na conexão com banco de dados!\nVerifique os Parâmetros de Banco de Dados!\n\n" + e.Message;
                  return false;
            }
        }

        public static DbDataReader ExecutaSQL(string sql)
        {
            string erro = "";
            // The INI is re-read here only to learn TipoBD; failure returns null, as a failing
            // query does.
            if (!LeDadosConexao(ref erro))
            {
                MDFeApollo_api.Log.GravaLog("Erro ao ");
                return null;
            }
            
            // The previous command is disposed before it is replaced, except on Firebird.
            if (dadosBD.TipoBD != MDFeApollo_api.Log.FIREBIRD && dbCommandDMS != null)
                dbCommandDMS.Dispose();
            
            // retornaConexao is null until AbreConexao connects, and this call is outside the try,
            // so calling ExecutaSQL first throws instead of returning null.
            dbCommandDMS = retornaConexao.CreateCommand();

            try
            {
	            dbCommandDMS.CommandText = sql;
	            // The reader stays open on the shared connection; the caller must read it and
	            // close it.
	            reAux = dbCommandDMS.ExecuteReader();
                return reAux;
            }
            catch (System.Exception e)
            {
                MDFeApollo_api.Log.GravaLog(e.ToString());
                MDFeApollo_api.Log.GravaLog("SQL:"+sql);
                return null;
            }
        }

        public static void fechaConexao()
        {
            // The connection is closed but the reference is kept, so retornaConexao still returns
            // the closed object.
            if (dbConnectionDMS != null)
                dbConnectionDMS.Close();
        }

        public static bool ValidaConexao(ref string erro)
        {
            return true;
        }

    }
}

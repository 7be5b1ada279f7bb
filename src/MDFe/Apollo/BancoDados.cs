/*
 * Opens a database connection for one of four providers, chosen by the first letter of a type
 * code, and keeps it in per-thread static properties so each thread sees only the connection it
 * opened. Conecta builds a provider-specific connection string and creates the connection object;
 * for Informix it first prepares INFORMIXDIR and PATH and goes through a DbProviderFactory. It
 * then opens the connection. Progress goes to Log and, when given, to a caller's StreamWriter. The
 * overload without a writer returns the connection this thread just opened.
 */
using System;
using System.IO;
using System.Data.Common;
using System.Net.Sockets;

using MDFe.Apollo;

using MDFeApollo_api;

namespace MDFe.Apollo
{
	public class BancoDados
	{
		//*********** PROPERTIES ***********

		//uma por thread: chamadas simultâneas ao serviço não trocam nem fecham a conexão uma da outra
		[field: ThreadStatic] public static DbProviderFactory Fabrica { get; set; }
		[field: ThreadStatic] public static DbConnection Conexao { get; set; }

		//***********************************************************
		//*** Conecta á base de dados ***********************************
		//***********************************************************
		
        public static void Conecta(String tipo, String host, String banco, String usuario, String senha,StreamWriter log)
		{
            MDFeApollo_api.Log.GravaLog("Conectando ao banco");
            if(log != null) lock(log) { log.WriteLine("Conectando ao banco de dados {0} host={1} banco={2} usuario={3}",tipo,host,banco,usuario); }
			
			// Fabrica is only assigned in the Informix branch, so it is cleared first; otherwise a
			// factory from an earlier Informix call on this thread would remain after a switch to
			// another provider.
			Fabrica = null;
			
			string prefixo = "?";
			string stringConexao = "?";

			switch (tipo[0])
			{
                case 'S':
					prefixo = "System.Data.SqlClient";
                    // MultipleActiveResultSets lets several readers stay open on the one
                    // connection. Example: host "srv" and banco "db" give Data Source=srv;Initial
                    // Catalog=db;...
                    stringConexao = string.Format("Data Source={0};Initial Catalog={1};User Id={2};Password={3};MultipleActiveResultSets=true", host, banco, usuario, senha);
                    MDFeApollo_api.Log.GravaLog("Conectando ao banco: [Data Source=" + host + ";Initial Catalog=" + banco + ";User Id=" + usuario + "]");
					try {
						Conexao = new System.Data.SqlClient.SqlConnection(stringConexao);
					} catch (Exception e1) {
						if (log != null) log.WriteLine("Exception Conn.Open() Resumido: " + e1.Message);
						if (log != null) log.WriteLine("Exception Conn.Open() Completo: " + e1.StackTrace);
						throw;
					}
					break;
				case 'F':
                    // host is not used here; only the database value goes into the Firebird
                    // connection string.
                    stringConexao = string.Format("Database={0};User={1};Password={2}", banco, usuario, senha);
                    Conexao = new FirebirdSql.Data.FirebirdClient.FbConnection(stringConexao);
                    break;
				case 'O':
					// Oracle takes banco as its Data Source and ignores host.
					stringConexao = string.Format("Data Source={0};User Id={1};Password={2};",banco, usuario,senha);
                    MDFeApollo_api.Log.GravaLog("Conectando ao banco: [Data Source=" + banco + ";User Id=" + usuario + "]");
                    try {
						Conexao = new System.Data.OracleClient.OracleConnection (stringConexao);
					} catch (Exception e1) {
						if (log != null) log.WriteLine("Exception Conn.Open() Resumido: " + e1.Message);
						if (log != null) log.WriteLine("Exception Conn.Open() Completo: " + e1.StackTrace);
						throw;
					}
					break;
                
				case 'I':

					string informixDIR = System.Environment.GetEnvironmentVariable("INFORMIXDIR");
					
					// When the variable is unset, the known install folders are probed in this
					// order and the first existing one wins.
					if (informixDIR == null)
					{
						if (Directory.Exists(@"C:\IBM\INFORMIX\Client-SDK"))
						{
							informixDIR = @"C:\IBM\INFORMIX\Client-SDK";
						}
						else if (Directory.Exists(@"C:\IBM\INFORMIX"))
						{
							informixDIR = @"C:\IBM\INFORMIX";
						}
						else if (Directory.Exists(@"C:\Arquivos de programas\IBM\Informix\Client-SDK"))
						{
							informixDIR = @"C:\Arquivos de programas\IBM\Informix\Client-SDK";
						}
                        else if (Directory.Exists(@"C:\Program Files\IBM\Informix\Client-SDK"))
                        {
                            informixDIR = @"C:\Program Files\IBM\Informix\Client-SDK";
                        }
                    }

					if (informixDIR == null)
						throw new Exception("Variavel INFORMIXDIR nao definida.\r\n" +
"Verifique se o SDK esta instalando em:\r\n" +
@"C:\IBM\INFORMIX ou" + "\r\n" +
@"C:\IBM\INFORMIX\Client-SDK ou" + "\r\n" +
@"C:\Program Files\IBM\Informix\Client-SDK ou" + "\r\n" +
@"C:\Arquivos de programas\IBM\Informix\Client-SDK");

					// Written back at process scope, so later connects in this process read it
					// directly instead of probing again.
					System.Environment.SetEnvironmentVariable("INFORMIXDIR",informixDIR,EnvironmentVariableTarget.Process);
					
				try
				{
					string pathVar = System.Environment.GetEnvironmentVariable("PATH");
					// bin is appended only when absent, so repeated connects do not grow PATH; a
					// failure here, such as a null PATH, is printed to the console and the connect
					// continues.
					if (!pathVar.Contains(informixDIR + @"\bin"))
						System.Environment.SetEnvironmentVariable("PATH",pathVar + ";" + informixDIR + @"\bin",EnvironmentVariableTarget.Process);
				}
				catch (System.Exception ex)
				{
					System.Console.WriteLine(ex.Message);
				}

                    prefixo = "IBM.Data.Informix";
					stringConexao = string.Format("Server={0};Database={1};Client_Locale=en_us.8859-1;User Id={2};Password={3}", 
						host, banco, usuario, senha);
					// GetFactory throws if the invariant name in prefixo is not registered with
					// the framework.
					Fabrica = DbProviderFactories.GetFactory(prefixo);
					Conexao = Fabrica.CreateConnection();
					Conexao.ConnectionString = stringConexao;
					break;
			}

            // The connection object is stored in Conexao before Open, so it stays there even when
            // Open throws.
            Conexao.Open();
            if (log != null) lock (log) { log.WriteLine("conexao OK"); }
		}

        //conecta sem arquivo de log e retorna a conexão aberta
        public static DbConnection Conecta(String tipo, String host, String banco, String usuario, String senha)
        {
            // Conexao is thread-static, so this returns the connection the calling thread just
            // opened.
            Conecta(tipo, host, banco, usuario, senha, null);
            return Conexao;
        }

	}
}

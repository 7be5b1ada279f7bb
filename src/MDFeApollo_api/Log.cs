/*
 * Writes timestamped lines to a per-thread daily log file under the DLL's folder and holds shared
 * constants for event codes, database types and the version text. AbreLog closes any log this
 * thread still has open, opens the file for append, records the version and an opening message,
 * and may refresh the trace file name in the parent folder's Web.config. GravaLog writes only
 * while the calling thread has a log open and does nothing otherwise. GravaFecha and Fecha end the
 * session.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Collections;
using System.IO;


namespace MDFeApollo_api
{
    public class Log
    {
        //um por thread: chamadas simultâneas ao serviço não fecham o log uma da outra
        [ThreadStatic] public static StreamWriter log = null;

        public static int CANCELAMENTO = 110111;
        public static int ENCERRAMENTO = 110112;
        public static int INCLUSAO_CONDUTOR = 110114;

        /// <summary>
        /// These match the TipoBD values read from MDF-e.ini and switched on in
        /// ControleBanco.AbreConexao.
        /// </summary>
        public static int FIREBIRD  = 1;
        public static int INFORMIX  = 2;
        public static int ORACLE    = 3;
        public static int SQL_SERVER = 4;

        public static int TipoBD { get; set; }

        private static string versao = "v1.1 - 19/11/2019";

        public static string PASTA_LOG = "";
        public static string PASTA_CER = "";
        public static string PASTA_LOGO = "";
        public static string PASTA_PROJETO = "";

        //retorna a versão do DLL
        public static int versaoMDFe()
        {
                 // Takes the one character at index 1; for text starting "v1.1" that is "1",
                 // giving 1.
                 return Convert.ToInt32(versao.Substring(1,1));
        }

        //retorna a versão na tela
        public static string versaoMDFeTela()
        {
            // Returns everything before the first hyphen, including the trailing space; with no
            // hyphen, IndexOf gives -1 and Substring throws.
            int v = versao.IndexOf("-");
            return versao.Substring(0,v);
        }
        
        public static void AbreLog(String cnpj, String msg)
        {
            //fecha o log que uma chamada anterior deixou aberto
            Fecha();

            string path = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath);

            // This changes the current directory for the whole process; the relative log folder
            // and the ..\Web.config paths below resolve against it.
            Directory.SetCurrentDirectory(path);

            String pastaLog = "log";
            if (cnpj != "")
                pastaLog = "log_" + cnpj;

            // Example: cnpj "123" gives log_123\mdfe_Apollo_api_123_<yyyyMMdd>.log; an empty cnpj
            // gives log\mdfe_Apollo_api__<yyyyMMdd>.log.
            String nomeArquivo = pastaLog + "\\mdfe_Apollo_api_" + cnpj + "_" + DateTime.Now.ToString("yyyyMMdd") + ".log";

            // A cnpj whose separators or .. would place the folder or file outside the DLL's
            // folder is rejected before anything is created.
            if (!DentroDaPasta(path, pastaLog) || !DentroDaPasta(path, nomeArquivo))
                throw new ArgumentException("CNPJ invalido para o nome do arquivo de log.", "cnpj");

            if (!Directory.Exists(pastaLog))
				Directory.CreateDirectory(pastaLog);

			// Append keeps adding to the day's file across calls, and FileShare.Write lets other
			// threads open their own writers on the same file.
			log = new StreamWriter(new FileStream(nomeArquivo,
				FileMode.Append, FileAccess.Write, FileShare.Write));

			if (log != null)
				log.AutoFlush = true;

			GravaLog("MDFe_Apollo_api " + versao);

            if (msg != "")
				GravaLog(msg);

            /*
             VERIFICA SE O ARQUIVO DE MSG DE COMUNICAÇÃO TEM O SEU CONFIG ATUALIZADO, CASO SIM, NÃO É FEITO A GRAVAÇÃO DO ARQUIVO 
             */            
            string nomeArquivoComunicacao = "System.Net.trace." + DateTime.Now.ToString("yyyyMMdd") + ".log";
            string pathNomeArquivoComunicacao = @"..\" + nomeArquivoComunicacao;
            // The Web.config step runs only while today's trace file is absent from the parent
            // folder.
            if (!File.Exists(pathNomeArquivoComunicacao))
            {
                try
                {
                    // Open the stream and read it back.
                    StreamReader fs = new StreamReader(@"..\Web.config");
                    string s = fs.ReadToEnd();
					// The escaped dot followed by eight wildcard characters matches an
					// eight-character date stamp, which is replaced with today's.
					string atualizado = Regex.Replace(s, @"System.Net.trace\.........\.log", "System.Net.trace." + DateTime.Now.ToString("yyyyMMdd") + ".log");
                    fs.Close();

					//só grava quando a data muda: cada gravação do Web.config reinicia a aplicação
					if (atualizado != s)
					{
						StreamWriter fw = new StreamWriter(@"..\Web.config");
						fw.Write(atualizado);
						fw.Close();
					}
                }
                catch (Exception e)
                {
                    // Failures are logged and swallowed, so opening the log still succeeds.
                    GravaLog(e.Message);
                }
            }
        }
        
        private static bool DentroDaPasta(string pastaBase, string caminho)
        {
            // The trailing separator stops a sibling such as C:\app2 from counting as inside
            // C:\app.
            string baseCompleta = Path.GetFullPath(pastaBase).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string completo = Path.GetFullPath(Path.Combine(pastaBase, caminho));
            return completo.StartsWith(baseCompleta, StringComparison.OrdinalIgnoreCase);
        }

        public static void GravaLog(String msg)
        {
            if(log == null)
                return;
            log.WriteLine();
            log.WriteLine("==========" + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " " + msg);
        }
        
		public static void Fecha()
        {
			if (log == null)
				return;
			// Clearing the field turns any later Fecha or GravaLog on this thread into a no-op.
			log.Close(); log = null;
        }
        
		public static void GravaFecha(String msg)
        {
			if (log == null)
				return; 
            GravaLog(msg); Fecha();
        }


        public static ArrayList arEstados;
        
    }
}

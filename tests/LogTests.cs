/*
 * Checks Log's per-CNPJ log file and how it treats a Web.config one folder above the test
 * assembly, and that a CNPJ that climbs out of that folder throws ArgumentException.
 */
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MDFeApollo_api.Tests
{
    public class LogTests
    {
        static readonly string Pasta = Path.GetDirectoryName(new Uri(typeof(Log).Assembly.CodeBase).LocalPath);

        [Fact]
        public void LogDoCnpjFicaNaSuaPastaEDataDoTraceNoWebConfigEAtualizada()
        {
            // A trace file name carrying an old day is written first, so the first AbreLog has a
            // name to bring up to today.
            string webConfig = Path.Combine(Pasta, "..", "Web.config");
            File.WriteAllText(webConfig, "<add initializeData=\"System.Net.trace.20000101.log\" />");
            try
            {
                Log.AbreLog("12345678000199", "teste");
                Log.GravaFecha("fim");
                string hoje = DateTime.Now.ToString("yyyyMMdd");
                Assert.Contains("teste", File.ReadAllText(Path.Combine(Pasta, "log_12345678000199", "mdfe_Apollo_api_12345678000199_" + hoje + ".log")));
                Assert.Contains("System.Net.trace." + hoje + ".log", File.ReadAllText(webConfig));

                // Back-dating the file and reopening on the same day shows that a name already
                // current leaves Web.config unwritten.
                DateTime gravado = new DateTime(2000, 1, 1);
                File.SetLastWriteTime(webConfig, gravado);
                Log.AbreLog("12345678000199", "");
                Log.Fecha();
                Assert.Equal(gravado, File.GetLastWriteTime(webConfig));
                Assert.Equal(1, Log.versaoMDFe());
                Assert.Equal("v1.1 ", Log.versaoMDFeTela());
            }
            finally
            {
                File.Delete(webConfig);
            }
        }

        [Fact]
        public void CnpjQueSaiDaPastaDoDllERecusado()
        {
            // A path-like CNPJ must be refused before anything is written.
            Assert.Throws<ArgumentException>(() => Log.AbreLog("/../../x", ""));
        }
    }
}

using System;
using System.IO;
using MDFe.Apollo;
using MDFeApollo_api;
using MDFeApollo_api.Entidades;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MDFeApollo_api.Tests
{
    public class ConfiguracaoTests
    {
        static readonly string Pasta = Path.GetDirectoryName(new Uri(typeof(Log).Assembly.CodeBase).LocalPath);
        static readonly string Ini = Path.Combine(Pasta, "MDF-e.ini");

        [Fact]
        public void DadosConexaoGravadosNoIniSaoLidosDeVolta()
        {
            string original = File.Exists(Ini) ? File.ReadAllText(Ini) : null;
            try
            {
                string erro = "";
                File.Delete(Ini);
                Assert.False(ControleBanco.LeDadosConexao(ref erro));

                DadosConexao.DadosBD dados = DadosConexao.Deserializa(
                    "<DadosBD><TipoBD>4</TipoBD><DLL>x.dll</DLL><Host>srv</Host><Database>erp</Database>" +
                    "<Usuario>u</Usuario><Senha>s=1</Senha></DadosBD>");
                Assert.Equal("", ControleBanco.GravaDadosConexao(dados));
                ControleBanco.dadosBD = new DadosConexao.DadosBD();

                Assert.True(ControleBanco.LeDadosConexao(ref erro));
                Assert.Equal(4, ControleBanco.dadosBD.TipoBD);
                Assert.Equal("x.dll", ControleBanco.dadosBD.DLL);
                Assert.Equal("srv", ControleBanco.dadosBD.Host);
                Assert.Equal("erp", ControleBanco.dadosBD.Database);
                Assert.Equal("u", ControleBanco.dadosBD.Usuario);
                Assert.Equal("s=1", ControleBanco.dadosBD.Senha);
            }
            finally
            {
                if (original == null) File.Delete(Ini); else File.WriteAllText(Ini, original);
            }
        }

        [Fact]
        public void LogDoCnpjFicaNaSuaPastaECnpjQueSaiDelaERecusado()
        {
            Log.AbreLog("12345678000199", "teste");
            Log.GravaFecha("fim");
            string arquivo = Path.Combine(Pasta, "log_12345678000199", "mdfe_Apollo_api_12345678000199_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
            Assert.Contains("teste", File.ReadAllText(arquivo));

            Assert.Throws<ArgumentException>(() => Log.AbreLog("/../../x", ""));
        }
    }
}

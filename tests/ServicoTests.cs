/*
 * Integration tests for the MDFeApollo_api service, ControleBanco and ApolloWeb on a Firebird
 * database reached through ControleBanco's connection data. xUnit builds one instance per test, so
 * the field initializer saves the ini text, the constructor empties and reseeds the lookup tables,
 * and Dispose writes the text back. Tests add their own rows through Executa and then check
 * fragments of the XML or error strings the service returns.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Threading;
using Apollo_api;
using FirebirdSql.Data.FirebirdClient;
using MDFe.Apollo;
using MDFeApollo_api.Entidades;
using Xunit;
using Servico = MDFeApollo_api.MDFeApollo_api;

namespace MDFeApollo_api.Tests
{
    // Each test runs against the Firebird stand-in (stubs/setup.sh) named in the MDF-e.ini that the build puts
    // beside the DLL, writes the rows it reads, and gets that MDF-e.ini back at its end.
    public class ServicoTests : IDisposable
    {
        const string Cnpj = "11222333000181";
        static readonly string Ini = Path.Combine(Path.GetDirectoryName(new Uri(typeof(Log).Assembly.CodeBase).LocalPath), "MDF-e.ini");
        /// <summary>
        /// Read when the instance is built, before the test touches the file, so Dispose has the
        /// original to restore.
        /// </summary>
        readonly string iniOriginal = File.ReadAllText(Ini);
        readonly Servico servico = new Servico();

        /// <summary>
        /// Clears every table the tests read and seeds two companies, one customer with a phone,
        /// one postcode and two municipalities. The second company and municipality exist so the
        /// filters can be shown to leave them out. The doubled quote is SQL escaping for one
        /// apostrophe.
        /// </summary>
        public ServicoTests()
        {
            Executa("delete from GER_REVENDA", "delete from GER_FORMULARIO_CAPA", "delete from FAT_CLIENTE",
                "delete from FAT_CEP", "delete from FAT_COD_MUNICIPIO", "delete from FAT_PESSOA_JURIDICA", "delete from FAT_MOVIMENTO_CAPA",
                "insert into GER_REVENDA values (1, 1, '" + Cnpj + "', '111', 'TRANSPORTES D''OESTE LTDA', 'RUA', 'DAS FLORES', '10', 'SALA 2', 'CENTRO', 'SAO PAULO', '01001000', 7, 55)",
                "insert into GER_REVENDA values (2, 1, '99888777000166', '222', 'OUTRA EMPRESA', 'AV', 'BRASIL', '1', '', 'JARDIM', 'RIO DE JANEIRO', '20000000', 8, 56)",
                "insert into FAT_CLIENTE values (7, '11', '12345678')",
                "insert into FAT_CEP values ('01001000', 3550308, 'SP')",
                "insert into FAT_COD_MUNICIPIO values (3550308, 'SAO PAULO', 'SP')",
                "insert into FAT_COD_MUNICIPIO values (3304557, 'RIO DE JANEIRO', 'RJ')");
        }

        public void Dispose()
        {
            File.WriteAllText(Ini, iniOriginal);
        }

        /// <summary>
        /// Runs the statements in order on one new connection and returns only the last scalar. It
        /// calls LeDadosConexao first and builds the connection string from dadosBD's database,
        /// user and password.
        /// </summary>
        static object Executa(params string[] comandos)
        {
            string erro = "";
            ControleBanco.LeDadosConexao(ref erro);
            DadosConexao.DadosBD dados = ControleBanco.dadosBD;
            object resultado = null;
            using (FbConnection conexao = new FbConnection("Database=" + dados.Database + ";User=" + dados.Usuario + ";Password=" + dados.Senha))
            {
                conexao.Open();
                foreach (string sql in comandos)
                    using (FbCommand comando = new FbCommand(sql, conexao))
                        resultado = comando.ExecuteScalar();
            }
            return resultado;
        }

        [Fact]
        public void ConexaoValidaRespondeVazio()
        {
            Assert.Equal("", servico.ConexaoValida(Cnpj));
        }

        [Fact]
        public void SenhaErradaDaMensagemParaOUsuario()
        {
            // Text appended after the key changes the stored password, so both calls must report
            // the connection failure instead of data.
            File.WriteAllText(Ini, iniOriginal.Replace("Senha=", "Senha=errada"));
            Assert.StartsWith("Erro na conexão!", servico.ConexaoValida(Cnpj));
            Assert.StartsWith("Erro na conexão!", servico.SelecionaSeries(Cnpj));
        }

        [Fact]
        public void SemMDFeIniNadaEConectado()
        {
            // With the ini removed, the service answers with its read error and AbreConexao must
            // refuse too.
            File.Delete(Ini);
            string erro = "";
            Assert.Equal("Erro ao ler dados de conexão com BD.", servico.ConexaoValida(Cnpj));
            Assert.False(ControleBanco.AbreConexao(ref erro));
        }

        [Fact]
        public void GravaDadosConexaoGravaOXmlNoMDFeIni()
        {
            string erro = "";
            ControleBanco.LeDadosConexao(ref erro);
            DadosConexao.DadosBD dados = ControleBanco.dadosBD;
            dados.DLL = "fbclient";
            dados.Host = "servidor";
            string xml = DadosConexao.Serializa(dados);
            // Clearing the in-memory data and deleting the file means the later read can succeed
            // only from what GravaDadosConexao wrote.
            ControleBanco.dadosBD = new DadosConexao.DadosBD();
            File.Delete(Ini);

            Assert.Equal("", servico.GravaDadosConexao(Cnpj, xml));

            ControleBanco.dadosBD = new DadosConexao.DadosBD();
            Assert.True(ControleBanco.LeDadosConexao(ref erro));
            Assert.Equal(1, ControleBanco.dadosBD.TipoBD);
            Assert.Equal("fbclient", ControleBanco.dadosBD.DLL);
            Assert.Equal("servidor", ControleBanco.dadosBD.Host);
            Assert.Equal(dados.Database, ControleBanco.dadosBD.Database);
            Assert.Equal(dados.Usuario, ControleBanco.dadosBD.Usuario);
            Assert.Equal(dados.Senha, ControleBanco.dadosBD.Senha);
        }

        [Fact]
        public void SelecionaDadosEmitentePorCnpjOuParteDaRazaoSocial()
        {
            string xml = servico.SelecionaDadosEmitente(Cnpj, "");
            Assert.Contains("<Nome>TRANSPORTES D'OESTE LTDA</Nome>", xml);
            // Address type and street are joined, and the phone joins FAT_CLIENTE's area code and
            // number.
            Assert.Contains("<Logradouro>RUA DAS FLORES</Logradouro>", xml);
            Assert.Contains("<MunicipioCod>3550308</MunicipioCod>", xml);
            Assert.Contains("<UF>SP</UF>", xml);
            Assert.Contains("<Fone>(11) 12345678</Fone>", xml);
            Assert.DoesNotContain("OUTRA EMPRESA", xml);

            // Search by name only: lower-case text with an apostrophe must still match the
            // upper-case name.
            xml = servico.SelecionaDadosEmitente("", "d'oeste");
            Assert.Contains("<CNPJ>" + Cnpj + "</CNPJ>", xml);
            Assert.DoesNotContain("OUTRA EMPRESA", xml);
        }

        [Fact]
        public void SelecionaSeriesSoAsNumericasDoFormularioDoMDFe()
        {
            // Two rows share the value 55 that the seeded company also carries, one numeric series
            // and one lettered, and a third has 56. Only the numeric 55 row may appear, with its
            // leading zeros kept.
            Executa("insert into GER_FORMULARIO_CAPA values (1, 55, '001', 'MDF-E SERIE 1')",
                "insert into GER_FORMULARIO_CAPA values (1, 55, 'A', 'MDF-E LETRA')",
                "insert into GER_FORMULARIO_CAPA values (1, 56, '2', 'OUTRO FORMULARIO')");

            string xml = servico.SelecionaSeries(Cnpj);

            Assert.Contains("<SerieCod>001</SerieCod>", xml);
            Assert.Contains("<SerieDes>MDF-E SERIE 1</SerieDes>", xml);
            Assert.DoesNotContain("MDF-E LETRA", xml);
            Assert.DoesNotContain("OUTRO FORMULARIO", xml);
            Assert.Equal("Cnpj não informado.", servico.SelecionaSeries(""));
        }

        [Fact]
        public void SelecionaNFeSoAsAutorizadasDaFaixa()
        {
            // Notes of customer 9, whose corporate record gives the recipient CNPJ. CHAVE151 lies
            // in the range but has status C, and CHAVE300 has status A but lies outside it, so
            // each filter is tested on its own.
            string nota = "insert into FAT_MOVIMENTO_CAPA values (1, 1, 9, '{0}', '1', {1}, '2026-03-05 14:30:00', '2026-03-05', 1000, 10, null, null, '{2}', 'E', 'P1', 'F')";
            Executa("insert into FAT_CLIENTE values (9, null, null)", "insert into FAT_PESSOA_JURIDICA values (9, '44555666000177')",
                string.Format(nota, "CHAVE150", 150, "A"),
                string.Format(nota, "CHAVE151", 151, "C"),
                string.Format(nota, "CHAVE300", 300, "A"));

            // Numbers 100 to 200 with empty dates: only CHAVE150 is listed, with its emission
            // day-first.
            string xml = servico.SelecionaNFe(Cnpj, "1", 100, 200, "", "");

            Assert.Contains("<chNFe>CHAVE150</chNFe>", xml);
            Assert.Contains("<Numero>150</Numero>", xml);
            Assert.Contains("<emissao>05/03/2026 14:30:00</emissao>", xml);
            Assert.Contains("<cpf_cnpj_dest>44555666000177</cpf_cnpj_dest>", xml);
            Assert.DoesNotContain("CHAVE151", xml);
            Assert.DoesNotContain("CHAVE300", xml);

            // With both numbers zero the range no longer excludes the note and the dates decide. A
            // period ending on its day includes it, a start after that day with a blank masked end
            // excludes it, and an empty start with an earlier end excludes it too.
            Assert.Contains("CHAVE150", servico.SelecionaNFe(Cnpj, "1", 0, 0, "01/03/2026", "05/03/2026"));
            Assert.DoesNotContain("CHAVE150", servico.SelecionaNFe(Cnpj, "1", 0, 0, "06/03/2026", "  /  /    "));
            Assert.DoesNotContain("CHAVE150", servico.SelecionaNFe(Cnpj, "1", 0, 0, "", "04/03/2026"));
        }

        [Fact]
        public void SelecionaMunicipiosUFSoOsDoEstado()
        {
            string xml = servico.SelecionaMunicipiosUF("SP");
            Assert.Contains("<MunicipioCod>3550308</MunicipioCod>", xml);
            Assert.Contains("<MunicipioDes>SAO PAULO</MunicipioDes>", xml);
            Assert.DoesNotContain("RIO DE JANEIRO", xml);
        }

        [Fact]
        public void AcertaCasasDecimaisPoeDecimaisNasColunasInteiras()
        {
            // The four value columns are recreated as integers holding whole values, so the
            // conversion has columns to change and data that must survive.
            Executa("alter table MDFENFE drop VALOR", "alter table MDFENFE add VALOR integer",
                "alter table MDFE drop VCARGA", "alter table MDFE add VCARGA integer",
                "alter table MDFE drop QCARGA", "alter table MDFE add QCARGA integer",
                "alter table MDFEVALEPED drop VVALEPED", "alter table MDFEVALEPED add VVALEPED integer",
                "delete from MDFENFE", "delete from MDFE", "delete from MDFEVALEPED",
                "insert into MDFENFE values (1, 990)", "insert into MDFE values (1, 1500, 12)", "insert into MDFEVALEPED values (1, 35)");
            string erro = "";
            Assert.True(ControleBanco.AbreConexao(ref erro));

            ApolloWeb.AcertaCasasDecimais();
            ControleBanco.fechaConexao();

            // Returns precision and scale as one string; Firebird stores scale as negative, so
            // 13,-2 means 13 digits with 2 decimals.
            string escala = "select F.RDB$FIELD_PRECISION || ',' || F.RDB$FIELD_SCALE from RDB$RELATION_FIELDS R " +
                "join RDB$FIELDS F on R.RDB$FIELD_SOURCE = F.RDB$FIELD_NAME where R.RDB$RELATION_NAME = '{0}' and R.RDB$FIELD_NAME = '{1}'";
            Assert.Equal("13,-2", Executa(string.Format(escala, "MDFENFE", "VALOR")));
            Assert.Equal("13,-2", Executa(string.Format(escala, "MDFE", "VCARGA")));
            Assert.Equal("11,-4", Executa(string.Format(escala, "MDFE", "QCARGA")));
            Assert.Equal("13,-2", Executa(string.Format(escala, "MDFEVALEPED", "VVALEPED")));
            // Values survive the conversion: 1500 reads 1500.00 and 12 reads 12.0000, matching
            // scales 2 and 4.
            Assert.Equal(990m, Executa("select VALOR from MDFENFE"));
            Assert.Equal("1500.00 12.0000", Executa("select VCARGA || ' ' || QCARGA from MDFE"));
            Assert.Equal(35m, Executa("select VVALEPED from MDFEVALEPED"));
        }

        [Fact]
        public void ChamadasAoMesmoTempoNaoFechamOLogNemAConexaoUmaDaOutra()
        {
            // The worker opens the log and connection, waits while a full service call runs on
            // this thread, then uses both.
            ManualResetEventSlim abriu = new ManualResetEventSlim(), outraTerminou = new ManualResetEventSlim();
            Exception falha = null;
            Thread esta = new Thread(() =>
            {
                string erro = "";
                Log.AbreLog(Cnpj, "");
                ControleBanco.AbreConexao(ref erro);
                abriu.Set();
                outraTerminou.Wait();
                // Caught into falha because an exception on the worker thread would not reach the
                // test's assertions.
                try { ApolloWeb.AcertaCasasDecimais(); } catch (Exception e) { falha = e; }
                ControleBanco.fechaConexao();
                Log.GravaFecha("fim desta chamada");
            });
            esta.Start();
            abriu.Wait();
            Assert.Contains("SAO PAULO", servico.SelecionaMunicipiosUF("SP"));
            outraTerminou.Set();
            esta.Join();

            // The conversion and the last log line must still work after the service call on the
            // test thread finished.
            Assert.Null(falha);
            string pasta = Path.GetDirectoryName(Ini);
            Assert.Contains("fim desta chamada", File.ReadAllText(Path.Combine(pasta, "log_" + Cnpj, "mdfe_Apollo_api_" + Cnpj + "_" + DateTime.Now.ToString("yyyyMMdd") + ".log")));
        }

        [Fact]
        public void ControleBancoAbreConsultaEFecha()
        {
            string erro = "";
            Assert.True(ControleBanco.AbreConexao(ref erro));

            DbDataReader leitor = ControleBanco.ExecutaSQL("select MUNICIPIO from FAT_COD_MUNICIPIO where UF = 'RJ'");
            Assert.True(leitor.Read());
            Assert.Equal("RIO DE JANEIRO", leitor.GetString(0));
            leitor.Close();

            ControleBanco.fechaConexao();
            // After fechaConexao, retornaConexao must still return the connection, with state
            // Closed.
            Assert.Equal(System.Data.ConnectionState.Closed, ControleBanco.retornaConexao.State);
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;

namespace MDFe.Apollo
{
    //leitura e gravação de arquivo .ini ([SECAO] e linhas chave=valor) em código gerenciado
    //arquivo, seção ou chave inexistente retorna o valor padrão
    public class IniFileApi
    {
        private string arquivo;

        public IniFileApi(string pasta, string nomeArquivo)
        {
            arquivo = Path.Combine(pasta, nomeArquivo);
        }

        public string IniReadString(string secao, string chave, string padrao)
        {
            List<string> linhas = LeLinhas();
            int fimSecao;
            int i = LocalizaChave(linhas, secao, chave, out fimSecao);
            if (i < 0)
                return padrao;
            return linhas[i].Substring(linhas[i].IndexOf('=') + 1).Trim();
        }

        public int IniReadInt(string secao, string chave, int padrao)
        {
            int valor;
            return int.TryParse(IniReadString(secao, chave, ""), out valor) ? valor : padrao;
        }

        //grava a chave mantendo as demais chaves e seções do arquivo
        public void IniWriteString(string secao, string chave, string valor)
        {
            List<string> linhas = LeLinhas();
            string linha = chave + "=" + valor;
            int fimSecao;
            int i = LocalizaChave(linhas, secao, chave, out fimSecao);
            if (i >= 0)
                linhas[i] = linha;
            else if (fimSecao >= 0)
                linhas.Insert(fimSecao, linha);
            else
            {
                linhas.Add("[" + secao + "]");
                linhas.Add(linha);
            }
            File.WriteAllLines(arquivo, linhas);
        }

        public void IniWriteInt(string secao, string chave, int valor)
        {
            IniWriteString(secao, chave, valor.ToString());
        }

        private List<string> LeLinhas()
        {
            if (!File.Exists(arquivo))
                return new List<string>();
            return new List<string>(File.ReadAllLines(arquivo));
        }

        //retorna a linha da chave na seção (-1 se não existe) e, em fimSecao, a linha após o fim da seção (-1 se não existe)
        private static int LocalizaChave(List<string> linhas, string secao, string chave, out int fimSecao)
        {
            fimSecao = -1;
            bool naSecao = false;
            for (int i = 0; i < linhas.Count; i++)
            {
                string l = linhas[i].Trim();
                int igual = l.IndexOf('=');
                if (l.StartsWith("["))
                    naSecao = string.Equals(l.Trim('[', ']').Trim(), secao, StringComparison.OrdinalIgnoreCase);
                else if (naSecao && igual > 0 && string.Equals(l.Substring(0, igual).Trim(), chave, StringComparison.OrdinalIgnoreCase))
                    return i;
                if (naSecao && l != "")
                    fimSecao = i + 1;
            }
            return -1;
        }
    }
}

/*
 * Carries database connection settings and converts the nested DadosBD form to and from XML with
 * XmlSerializer. The outer class keeps Arquitetura as a string and DadosBD keeps it as an int;
 * both static methods work only with DadosBD. Deserializa parses the text first, so malformed XML
 * fails in LoadXml before the serializer runs.
 */
using System.Text;
using System.Xml;
using System.IO;
using System.Xml.Serialization;
using System.Net.Sockets;


namespace MDFeApollo_api.Entidades
{
    public class DadosConexao
    {
        public int TipoBD { get; set; }
        public string DLL { get; set; }
        public string Host { get; set; }
        public string Database { get; set; }
        public string Usuario { get; set; }
        public string Senha { get; set; }
        public string UrlApi { get; set; }
        public string Arquitetura { get; set; }
        public string UrlErp { get; set; }

        //ao gravar no XML esta classe é usada
        //porem aceita o tipo inteiro
        //por isso é necessario esta classe especifica
        //para realizar a leitura
        public class DadosBD
        {
            public int TipoBD { get; set; }
            public string DLL { get; set; }
            public string Host { get; set; }
            public string Database { get; set; }
            public string Usuario { get; set; }
            public string Senha { get; set; }
            public string UrlApi { get; set; }
            public int Arquitetura { get; set; }
            public string UrlErp { get; set; }

        }

        public static DadosConexao.DadosBD Deserializa(string xml)
        {

            XmlDocument doc = new XmlDocument();

            doc.LoadXml(xml);

            // 512000 is only the initial capacity; the stream grows for longer XML.
            Stream stream = new MemoryStream(512000);

            byte[] buffer = System.Text.Encoding.UTF8.GetBytes(doc.InnerXml);

            stream.Write(buffer, 0, buffer.Length);

            // Writing leaves the position at the end, so the stream is rewound before the
            // serializer reads it.
            stream.Seek(0, SeekOrigin.Begin);

            // The root element must match the serialized name of DadosBD, or Deserialize throws
            // InvalidOperationException.
            XmlSerializer serializer = new XmlSerializer(typeof(DadosConexao.DadosBD));

            DadosConexao.DadosBD dados = (DadosConexao.DadosBD)serializer.Deserialize(stream);

            return dados;

        }

        public static string Serializa(DadosConexao.DadosBD dadosBD)
        {
            Stream stream = new MemoryStream(512000);
            XmlSerializer serializer = new XmlSerializer(typeof(DadosConexao.DadosBD));
            serializer.Serialize(stream, dadosBD);

            // Serialize leaves the position at the end; rewinding lets the whole buffer be read
            // back and decoded as UTF-8.
            stream.Seek(0, SeekOrigin.Begin);

            byte[] buffer = new byte[stream.Length];
            stream.Read(buffer, 0, (int)stream.Length);

            string xml = System.Text.Encoding.UTF8.GetString(buffer);

            return xml;
        }

    }
}

// Stand-in for IPM's Atende.Net NFS-e service: it takes the multipart POST that the plug-in sends (fields login, senha,
// cidade and the file f1, or Basic Authorization and the file filename), checks the prestador's login and password,
// issues each prestador's notes in sequence, cancels them (an nf with situacao C) and keeps them in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace ipm_atendenet
{
    public class ServidorIpm
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string senha;
        private readonly Dictionary<string, int> ultimaNota = new Dictionary<string, int>();
        // "<cpfcnpj>.<numero>" of each note issued: true once cancelled.
        private readonly Dictionary<string, bool> canceladas = new Dictionary<string, bool>();

        public ServidorIpm(int porta, string senha)
        {
            this.senha = senha;
            listener.Prefixes.Add("http://127.0.0.1:" + porta + "/");
        }

        public void Inicia()
        {
            listener.Start();
            new Thread(Atende) { IsBackground = true }.Start();
        }

        public void Para()
        {
            listener.Close();
        }

        private void Atende()
        {
            while (listener.IsListening)
            {
                HttpListenerContext contexto;
                try
                {
                    contexto = listener.GetContext();
                }
                catch (HttpListenerException)
                {
                    return;
                }
                string resposta;
                try
                {
                    resposta = Responde(contexto.Request);
                }
                catch (Exception ex)
                {
                    resposta = Erro("00099", "Erro ao processar a requisição: " + ex.Message);
                }
                byte[] corpo = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + resposta);
                contexto.Response.ContentType = "text/xml; charset=utf-8";
                contexto.Response.OutputStream.Write(corpo, 0, corpo.Length);
                contexto.Response.Close();
            }
        }

        private string Responde(HttpListenerRequest requisicao)
        {
            string corpo = new StreamReader(requisicao.InputStream, Encoding.UTF8).ReadToEnd();
            Dictionary<string, string> campos = Campos(corpo, requisicao.ContentType ?? "");
            campos.TryGetValue("login", out string login);
            campos.TryGetValue("senha", out string senhaRecebida);
            string autorizacao = requisicao.Headers["Authorization"];
            if (login == null && autorizacao != null && autorizacao.StartsWith("Basic "))
            {
                string[] par = Encoding.UTF8.GetString(Convert.FromBase64String(autorizacao.Substring(6))).Split(':', 2);
                login = par[0];
                senhaRecebida = par.Length > 1 ? par[1] : "";
            }
            if (!campos.TryGetValue("f1", out string xml) && !campos.TryGetValue("filename", out xml))
                return Erro("00004", "Arquivo XML não enviado");

            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml(xml);
            }
            catch (XmlException ex)
            {
                return Erro("00004", "Arquivo XML inválido: " + ex.Message);
            }
            string cpfcnpj = Valor(doc, "prestador/cpfcnpj");
            if (cpfcnpj == null)
                return TagAusente("prestador/cpfcnpj");
            if (login != cpfcnpj || senhaRecebida != senha)
                return Erro("00002", "Login ou senha inválidos para o prestador " + cpfcnpj);

            if (Valor(doc, "nf/situacao") == "C")
                return Cancela(doc, cpfcnpj);
            foreach (string tag in new[] { "prestador/cidade", "nf/valor_total", "itens/lista" })
            {
                if (Valor(doc, tag) == null)
                    return TagAusente(tag);
            }
            return Emite(doc, cpfcnpj);
        }

        private string Emite(XmlDocument doc, string cpfcnpj)
        {
            ultimaNota.TryGetValue(cpfcnpj, out int numero);
            ultimaNota[cpfcnpj] = ++numero;
            canceladas[cpfcnpj + "." + numero] = false;
            DateTime agora = DateTime.Now;
            return "<retorno><mensagem><codigo>00001 - Sucesso</codigo></mensagem><numero_nfse>" + numero + "</numero_nfse><serie_nfse>" +
                (Valor(doc, "nf/serie_nfse") ?? "1") + "</serie_nfse><data_nfse>" + agora.ToString("dd/MM/yyyy") + "</data_nfse><hora_nfse>" +
                agora.ToString("HH:mm:ss") + "</hora_nfse><cod_verificador_autenticidade>" + Guid.NewGuid().ToString("N").Substring(0, 16).ToUpper() +
                "</cod_verificador_autenticidade></retorno>";
        }

        private string Cancela(XmlDocument doc, string cpfcnpj)
        {
            string numero = Valor(doc, "nf/numero");
            if (numero == null)
                return TagAusente("nf/numero");
            if (!canceladas.TryGetValue(cpfcnpj + "." + numero, out bool cancelada))
                return Erro("00005", "NFS-e " + numero + " não encontrada para o prestador " + cpfcnpj);
            if (cancelada)
                return Erro("00006", "NFS-e " + numero + " já cancelada");
            canceladas[cpfcnpj + "." + numero] = true;
            return "<retorno><mensagem><codigo>00001 - Sucesso</codigo></mensagem><numero_nfse>" + numero + "</numero_nfse></retorno>";
        }

        // The fields of a multipart/form-data body; its lines may end in CRLF or in LF alone.
        private static Dictionary<string, string> Campos(string corpo, string tipoConteudo)
        {
            Dictionary<string, string> campos = new Dictionary<string, string>();
            int inicio = tipoConteudo.IndexOf("boundary=");
            if (inicio < 0)
                return campos;
            string separador = "--" + tipoConteudo.Substring(inicio + 9).Trim('"');
            foreach (string parte in corpo.Split(separador))
            {
                Match cabecalho = Regex.Match(parte, "\\A\\r?\\n(.*?)\\r?\\n\\r?\\n", RegexOptions.Singleline);
                Match nome = Regex.Match(cabecalho.Value, "\\bname=\"([^\"]*)\"");
                if (cabecalho.Success && nome.Success)
                    campos[nome.Groups[1].Value] = parte.Substring(cabecalho.Length).TrimEnd('\r', '\n');
            }
            return campos;
        }

        private static string Valor(XmlDocument doc, string caminho)
        {
            XmlNode no = doc.SelectSingleNode("/nfse/" + caminho);
            return no == null || no.InnerText.Trim() == "" ? null : no.InnerText.Trim();
        }

        private static string TagAusente(string tag)
        {
            return Erro("00003", "Tag " + tag + " não informada");
        }

        private static string Erro(string codigo, string texto)
        {
            return "<retorno><mensagem><codigo>" + codigo + " - " + SecurityElement.Escape(texto) + "</codigo></mensagem></retorno>";
        }
    }
}

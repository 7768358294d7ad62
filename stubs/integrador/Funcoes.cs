// Stand-in for the host program's library Funcoes: the generic helpers that the plug-in calls.
using System.Linq;
using System.Xml;
using nfsetipos;

namespace Funcoes
{
    public static class FunGenericas
    {
        // Option "nome" of the prestador cnpj in integrador_nfse.xml; "" when absent.
        public static string BuscaComplementosConfigurador(string cnpj, string nome)
        {
            XmlDocument DOM = new XmlDocument();
            DOM.Load("integrador_nfse.xml");
            foreach (XmlNode prestador in DOM.DocumentElement)
            {
                if (prestador.FirstChild == null || !prestador.FirstChild.InnerText.Equals(cnpj))
                    continue;
                for (XmlNode filho = prestador.FirstChild.NextSibling; filho != null; filho = filho.NextSibling)
                {
                    if (filho.LocalName.Equals(nome))
                        return filho.InnerText;
                }
            }
            return "";
        }

        // Value of the Complemento "nome" of the ComplementoRps of that RPS; "" when absent.
        public static string BuscaCampoComplementoRps(BeltaroEnviarLoteRpsEnvio envio, string nome, string numero, string serie, sbyte tipo)
        {
            foreach (tcComplementoRps complementoRps in envio.ComplementoRps ?? new tcComplementoRps[0])
            {
                tcIdentificacaoRps rps = complementoRps.IdentificacaoRps;
                if (rps == null || rps.Numero != numero || rps.Serie != serie || rps.Tipo != tipo || complementoRps.Complemento == null)
                    continue;
                foreach (tcComplemento complemento in complementoRps.Complemento)
                {
                    if (complemento.Nome == nome)
                        return complemento.Valor;
                }
            }
            return "";
        }

        public static string SoNumero(string texto)
        {
            return new string(texto.Where(char.IsDigit).ToArray());
        }
    }
}

// The host's part: creates the plug-in as the host does, reads a request file whose root element names the request
// and calls the plug-in with it.  dotnet run --project example -- <request file> <url>
using System;
using System.Xml;
using System.Xml.Serialization;
using nfsecomum;
using nfsetipos;
using plugins;

// Versao and RetornaURLs write into their ref arguments; each string starts as "" so one left
// unassigned prints empty.
IPluginSolucao plugin = new plugin_ipm_atendenet();
string versao = "", producao = "", homologacao = "", resposta = "";
plugin.Versao(ref versao);
plugin.RetornaURLs(ref producao, ref homologacao);
Console.WriteLine("Versao: " + versao);
Console.WriteLine("Producao: " + producao);
Console.WriteLine("Homologacao: " + homologacao);

XmlDocument pedido = new XmlDocument();
// Two arguments are required: args is indexed without a length check, so a missing one throws
// IndexOutOfRangeException.
pedido.Load(args[0]);
string raiz = pedido.DocumentElement.Name, url = args[1];
switch (raiz)
{
    // Every operation is called with a null certificate.
    case "BeltaroEnviarLoteRpsEnvio": plugin.BeltaroEnviarLoteRps(Le<BeltaroEnviarLoteRpsEnvio>(), url, null, ref resposta); break;
    // The synchronous send also gets fixed values: 3 for tentativas and 1000 for intervalo.
    case "BeltaroEnviarLoteRpsSincrono": plugin.BeltaroEnviarLoteRpsSincrono(Le<BeltaroEnviarLoteRpsEnvio>(), url, null, 3, 1000, ref resposta); break;
    case "BeltaroConsultarLoteRpsEnvio": plugin.BeltaroConsultarLoteRps(Le<BeltaroConsultarLoteRpsEnvio>(), url, null, ref resposta); break;
    case "BeltaroConsultarNfseRpsEnvio": plugin.BeltaroConsultarNfseRps(Le<BeltaroConsultarNfseRpsEnvio>(), url, null, ref resposta); break;
    case "BeltaroConsultarNfseEnvio": plugin.BeltaroConsultarNfse(Le<BeltaroConsultarNfseEnvio>(), url, null, ref resposta); break;
    case "BeltaroCancelarNfseEnvio": plugin.BeltaroCancelarNfse(Le<BeltaroCancelarNfseEnvio>(), url, null, ref resposta); break;
    default: Console.Error.WriteLine("Pedido desconhecido: " + raiz); return 1;
}
Console.WriteLine(resposta);
return 0;

// The XmlRootAttribute makes the serializer accept the file's own root name instead of the type
// name; this matters for BeltaroEnviarLoteRpsSincrono, which is read into
// BeltaroEnviarLoteRpsEnvio.
T Le<T>() => (T)new XmlSerializer(typeof(T), new XmlRootAttribute(raiz)).Deserialize(new XmlNodeReader(pedido));

using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using ipm_atendenet;
using nfsecomum;
using nfsetipos;
using plugins;
using Xunit;

// The plug-in joined as the host joins it, against the IPM stand-in started on a free port.
public class TransmissaoTests : IDisposable
{
    readonly IPluginSolucao plugin = new plugin_ipm_atendenet();
    readonly ServidorIpm servidor;
    readonly string url;

    public TransmissaoTests()
    {
        // Port 0 lets the system choose a free port; the listener is stopped at once so
        // ServidorIpm can bind that port.
        TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
        livre.Start();
        int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
        livre.Stop();
        servidor = new ServidorIpm(porta, "senha-ipm");
        servidor.Inicia();
        url = "http://127.0.0.1:" + porta + "/";
    }

    public void Dispose() => servidor.Para();

    string Envia(string destino = null)
    {
        string resposta = "";
        plugin.BeltaroEnviarLoteRps(Pasta.Carrega<BeltaroEnviarLoteRpsEnvio>("enviar.xml"), destino ?? url, null, ref resposta);
        return resposta;
    }

    [Fact]
    public void Envio_devolve_o_protocolo_e_grava_a_pasta_lotes()
    {
        Pasta.Prepara();
        string resposta = Envia();
        // Lot 15 comes from the sample, and the receipt date is today's.
        Assert.Contains("<NumeroLote>15</NumeroLote><DataRecebimento>" + DateTime.Now.ToString("yyyy-MM-dd"), resposta);
        // The protocol joins the cnpj with the RPS series and number.
        Assert.Contains("<Protocolo>11222333000181.A.101</Protocolo>", resposta);
        // A successful send leaves three files per prestador: one named by the protocol, one by
        // note number 1, and one for cancelling note 1.
        foreach (string arquivo in new[] { ".A.101", ".1", ".1.Cancel" })
            Assert.True(File.Exists("lotes\\" + Pasta.Cnpj + "\\" + Pasta.Cnpj + arquivo), arquivo);
    }

    [Fact]
    public void Envio_no_layout_Cascavel()
    {
        Pasta.Prepara("<LayoutCascavel>sim</LayoutCascavel>");
        Assert.Contains("<Protocolo>11222333000181.A.101</Protocolo>", Envia());
    }

    [Fact]
    public void Envio_recusado_pelo_IPM()
    {
        Pasta.Prepara("<chave>outra</chave>");
        Assert.Contains("<ListaMensagemRetorno><MensagemRetorno><Codigo>00002</Codigo><Mensagem>Login ou senha inválidos para o prestador 11222333000181</Mensagem>", Envia());
        Assert.False(File.Exists("lotes\\" + Pasta.Cnpj + "\\" + Pasta.Cnpj + ".A.101"));
    }

    [Fact]
    public void Envio_sem_resposta_do_IPM()
    {
        Pasta.Prepara();
        servidor.Para();
        Assert.Contains("<Codigo>E99</Codigo>", Envia());
    }

    [Fact]
    public void Consulta_de_lote_pelo_protocolo()
    {
        Pasta.Prepara();
        Envia();
        string resposta = "";
        plugin.BeltaroConsultarLoteRps(Pasta.Carrega<BeltaroConsultarLoteRpsEnvio>("consultar_lote.xml"), url, null, ref resposta);
        Assert.Contains("<Situacao>4</Situacao><ListaNfse><CompNfse><Nfse><InfNfse><Numero>1</Numero>", resposta);
    }

    [Fact]
    public void Consulta_de_nfse_pelo_rps()
    {
        Pasta.Prepara();
        Envia();
        string resposta = "";
        BeltaroConsultarNfseRpsEnvio consulta = Pasta.Carrega<BeltaroConsultarNfseRpsEnvio>("consultar_rps.xml");
        plugin.BeltaroConsultarNfseRps(consulta, url, null, ref resposta);
        Assert.Contains("<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><CompNfse><Nfse><InfNfse><Numero>1</Numero>", resposta);
        // a later consult of an RPS never sent leaves the host's copy of note 1 as it was
        consulta.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero = "999";
        plugin.BeltaroConsultarNfseRps(consulta, url, null, ref resposta);
        Assert.StartsWith("<CompNfse>", File.ReadAllText(Path.Combine("xmlprefeitura", Pasta.Cnpj + ".1.xml")));
    }

    [Fact]
    public void Consulta_de_nfse_pelo_numero()
    {
        Pasta.Prepara();
        Envia();
        string resposta = "";
        plugin.BeltaroConsultarNfse(Pasta.Carrega<BeltaroConsultarNfseEnvio>("consultar_nfse.xml"), url, null, ref resposta);
        Assert.Contains("<ListaNfse><CompNfse><Nfse><InfNfse><Numero>1</Numero>", resposta);
        // The NFS-e consult answer carries the RPS identification (101, series A) of the send.
        Assert.Contains("<IdentificacaoRps><Numero>101</Numero><Serie>A</Serie>", resposta);
    }

    [Fact]
    public void Consulta_de_nota_nunca_enviada()
    {
        Pasta.Prepara();
        string resposta = "";
        plugin.BeltaroConsultarLoteRps(Pasta.Carrega<BeltaroConsultarLoteRpsEnvio>("consultar_lote.xml"), url, null, ref resposta);
        // With no prior send there is no file under lotes, and the message names the protocol
        // file.
        Assert.Contains("<Mensagem>Arquivo 11222333000181.A.101 não encontrado na pasta lotes!</Mensagem>", resposta);
    }

    [Fact]
    public void Envio_sincrono_nao_implementado()
    {
        Pasta.Prepara();
        string resposta = "";
        plugin.BeltaroEnviarLoteRpsSincrono(Pasta.Carrega<BeltaroEnviarLoteRpsEnvio>("enviar.xml"), url, null, 3, 1000, ref resposta);
        // The synchronous send is expected to answer with the not-implemented message instead of
        // sending.
        Assert.Contains("Operação EnviarLoteRpsSincrono não implementada", resposta);
    }

    string Cancela()
    {
        string resposta = "";
        plugin.BeltaroCancelarNfse(Pasta.Carrega<BeltaroCancelarNfseEnvio>("cancelar.xml"), url, null, ref resposta);
        return resposta;
    }

    [Fact]
    public void Cancelamento_da_nota_enviada()
    {
        Pasta.Prepara();
        Envia();
        Assert.Contains("<RetCancelamento><NfseCancelamento versao=\"2.01\"><Confirmacao><Pedido><InfPedidoCancelamento><IdentificacaoNfse><Numero>1</Numero>" +
            "<CpfCnpj><Cnpj>11222333000181</Cnpj></CpfCnpj><InscricaoMunicipal>45871</InscricaoMunicipal><CodigoMunicipio>4104204</CodigoMunicipio>", Cancela());
        Assert.Contains("<ListaMensagemRetorno><MensagemRetorno><Codigo>00006</Codigo><Mensagem>NFS-e 1 já cancelada</Mensagem>", Cancela());
    }

    [Fact]
    public void Cancelamento_de_nota_nunca_enviada()
    {
        Pasta.Prepara();
        // With no prior send, the expected code is 99, not E99, and the message names the missing
        // .Cancel file.
        Assert.Contains("<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>99</Codigo>" +
            "<Mensagem>Arquivo 11222333000181.1.Cancel não encontrado na pasta lotes!</Mensagem>", Cancela());
    }
}

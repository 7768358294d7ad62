/*
 * Unit tests that call the plug-in's conversion and helper methods directly, without any network.
 * Each test builds a fresh working folder with Pasta.Prepara, loads a sample request with
 * Pasta.Carrega and edits a few fields. It then checks substrings of the XML the plug-in builds
 * for IPM, or of the ABRASF answer it builds from a reply. Expected strings include the exact "\r"
 * breaks and indentation of the output, so they fix the layout as well as the values. Options
 * passed to Prepara become children of the prestador in integrador_nfse.xml and change the output.
 */
using System.IO;
using System.Xml;
using nfsetipos;
using plugins;
using Xunit;

public class ConversaoTests
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so no plug-in state carries over between
    /// tests.
    /// </summary>
    readonly plugin_ipm_atendenet plugin = new plugin_ipm_atendenet();

    /// <summary>
    /// Reads enviar.xml again on every call, so edits a test makes to one copy never reach another.
    /// </summary>
    static BeltaroEnviarLoteRpsEnvio Envio() => Pasta.Carrega<BeltaroEnviarLoteRpsEnvio>("enviar.xml");

    /// <summary>
    /// An ABRASF consult reply in the ABRASF namespace with one note, numbered 202600000000123, for
    /// RPS 101 series A type 1. The tests below expect its CodigoAutenticidade to come out as
    /// CodigoVerificacao and its date to become 2026-12-13T00:00:00.
    /// </summary>
    const string NotaAbrasf = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaNfse><CompNfse><Nfse><InfNfse><Numero>202600000000123</Numero>" +
        "<CodigoAutenticidade>AB12</CodigoAutenticidade><DataEmissao>2026-12-13</DataEmissao><DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps>" +
        "<Numero>101</Numero><Serie>A</Serie><Tipo>1</Tipo></IdentificacaoRps></Rps><OptanteSimplesNacional>1</OptanteSimplesNacional></InfDeclaracaoPrestacaoServico>" +
        "</DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse></ListaNfse></ConsultarLoteRpsResposta>";

    /// <summary>
    /// A reply carrying only one error message, E10, and no namespace.
    /// </summary>
    const string ErroAbrasf = "<ConsultarLoteRpsResposta><ListaMensagemRetorno><MensagemRetorno><Codigo>E10</Codigo><Mensagem>RPS já informado</Mensagem>" +
        "<Correcao>Informe outro RPS</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";

    [Fact]
    public void EnviarLoteRps_tomador_no_Brasil()
    {
        Pasta.Prepara();
        BeltaroEnviarLoteRpsEnvio envio = Envio();
        // Puts &, < and > into the tomador's name and the service description to check that they
        // are escaped.
        envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Tomador.RazaoSocial = "Silva & Filhos <ME>";
        envio.ComplementoServicos[0].Servico.Discriminacao = "Suporte & manutenção";
        string xml = plugin.ConverteEnviarLoteRpsEnvio(envio);
        // LoadXml throws on malformed XML, so this line alone fails the test if any of those
        // characters is left raw.
        new XmlDocument().LoadXml(xml);
        Assert.Contains("<nome_razao_social>Silva &amp; Filhos &lt;ME&gt;</nome_razao_social>", xml);
        Assert.Contains("<descritivo>Suporte &amp; manutenção</descritivo>", xml);
        // The RPS number and series are copied, and the RPS date is written as dd/MM/yyyy.
        Assert.Contains("<nro_recibo_provisorio>101</nro_recibo_provisorio>\r  <serie_recibo_provisorio>A</serie_recibo_provisorio>\r  <data_emissao_recibo_provisorio>13/12/2026", xml);
        // The amount uses a decimal comma; with the ValorTotalSemDescontos option the same sample
        // gives 1500,00, so on this sample the option changes the total by 100,00.
        Assert.Contains("<valor_total>1400,00</valor_total>", xml);
        Assert.Contains(" <prestador>\r  <cpfcnpj>11222333000181</cpfcnpj>\r  <cidade>7481</cidade>", xml);
        Assert.Contains("<tipo>J</tipo>\r  <cpfcnpj>44555666000104</cpfcnpj>", xml);
        Assert.Contains("<bairro>Centro</bairro>\r  <cidade>8291</cidade>", xml);
        // The phone is expected as two tags: a three-digit area code with its leading zero, and
        // the rest of the number.
        Assert.Contains("<ddd_fone_comercial>047</ddd_fone_comercial>\r  <fone_comercial>35211234</fone_comercial>", xml);
        Assert.Contains("<codigo_local_prestacao_servico>7481</codigo_local_prestacao_servico>\r   <codigo_item_lista_servico>0107</codigo_item_lista_servico>", xml);
        // With the sample's own complements there is no payment block; the parcelas test shows it
        // appear once TipoPagamento and Parcela complements are set.
        Assert.DoesNotContain("<forma_pagamento>", xml);
    }

    [Fact]
    public void EnviarLoteRps_opcao_do_configurador()
    {
        // The option is written inside the prestador element, next to cnpj and chave, where the
        // plug-in looks for it.
        Pasta.Prepara("<ValorTotalSemDescontos>sim</ValorTotalSemDescontos>");
        Assert.Contains("<valor_total>1500,00</valor_total>", plugin.ConverteEnviarLoteRpsEnvio(Envio()));
    }

    [Fact]
    public void EnviarLoteRps_tomador_no_exterior()
    {
        Pasta.Prepara();
        BeltaroEnviarLoteRpsEnvio envio = Envio();
        tcEndereco endereco = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Tomador.Endereco;
        // Uf EX with country code 0639 is expected to make the tomador foreign (tipo E) and the
        // country ARGENTINA.
        endereco.Uf = "EX";
        endereco.CodigoPais = "0639";
        // For a foreign tomador the city comes from NomeMunicipioTomador, with spaces trimmed and
        // accents kept.
        envio.ComplementoRps[0].NomeMunicipioTomador = " Córdoba ";
        // A null Contato must still yield an empty email tag rather than an exception.
        envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Tomador.Contato = null;
        string xml = plugin.ConverteEnviarLoteRpsEnvio(envio);
        Assert.Contains("<tipo>E</tipo>", xml);
        Assert.Contains("<email></email>", xml);
        Assert.Contains("<cidade>Córdoba</cidade>\r  <estado>EX</estado>\r  <pais>ARGENTINA</pais>", xml);
    }

    [Fact]
    public void EnviarLoteRps_tomador_sem_uf_ou_sem_endereco()
    {
        Pasta.Prepara();
        BeltaroEnviarLoteRpsEnvio envio = Envio();
        tcDadosTomador tomador = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Tomador;
        // The tomador type depends on Uf being EX, not on Uf being present: a null Uf still gives
        // J.
        tomador.Endereco.Uf = null;
        Assert.Contains("<tipo>J</tipo>", plugin.ConverteEnviarLoteRpsEnvio(envio));
        // With no address at all, the address tags are still written, empty, in the same order.
        tomador.Endereco = null;
        Assert.Contains("<tipo>J</tipo>\r  <cpfcnpj>44555666000104</cpfcnpj>\r  <ie></ie>\r  <nome_razao_social>Comércio Exemplo Ltda</nome_razao_social>\r  <logradouro></logradouro>",
            plugin.ConverteEnviarLoteRpsEnvio(envio));
    }

    /// <summary>
    /// Read as a table: ISS not withheld (2) gives 0; withheld (1) gives 2 for prestador
    /// municipality 4104204 but 9 for 4104907; a deduction of 100 without withholding gives 3; ISS
    /// 0 in 4104907 gives 6.
    /// </summary>
    [Theory]
    [InlineData(2, 45, 0, 4104204, "0")]
    [InlineData(1, 45, 0, 4104204, "2")]
    [InlineData(1, 45, 0, 4104907, "9")]
    [InlineData(2, 45, 100, 4104204, "3")]
    [InlineData(2, 0, 0, 4104907, "6")]
    public void EnviarLoteRps_situacao_tributaria(int issRetido, int valorIss, int deducao, int municipioPrestador, string situacao)
    {
        Pasta.Prepara();
        BeltaroEnviarLoteRpsEnvio envio = Envio();
        tcDadosServico servico = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico;
        servico.IssRetido = (sbyte)issRetido;
        servico.Valores.ValorIss = valorIss;
        envio.ComplementoServicos[0].Servico.Valores.ValorDeducoes = deducao;
        envio.ComplementoServicos[0].Servico.CodigoTributacaoMunicipio = "1705";
        envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio = municipioPrestador;
        string xml = plugin.ConverteEnviarLoteRpsEnvio(envio);
        Assert.Contains("<situacao_tributaria>" + situacao + "</situacao_tributaria>", xml);
        // The withheld-ISS tag with 30,00 appears exactly when IssRetido is 1.
        Assert.Equal(issRetido == 1, xml.Contains("<valor_issrf>30,00</valor_issrf>"));
    }

    [Fact]
    public void EnviarLoteRps_parcelas_da_forma_de_pagamento()
    {
        Pasta.Prepara();
        BeltaroEnviarLoteRpsEnvio envio = Envio();
        // Repeated names are grouped by their order: each Parcela starts a new installment, and
        // the ValorParcela and DataParcela that follow belong to it.
        envio.ComplementoRps[0].Complemento = new[]
        {
            new tcComplemento { Nome = "TipoPagamento", Valor = "2" },
            new tcComplemento { Nome = "Parcela", Valor = "1" },
            new tcComplemento { Nome = "ValorParcela", Valor = "700.00" },
            new tcComplemento { Nome = "DataParcela", Valor = "13/01/2027" },
            new tcComplemento { Nome = "Parcela", Valor = "2" },
            new tcComplemento { Nome = "ValorParcela", Valor = "700.00" },
            new tcComplemento { Nome = "DataParcela", Valor = "13/02/2027" },
        };
        // The values are copied as given ("700.00" keeps its dot, unlike valor_total), and
        // forma_pagamento closes just before </nfse>, as the last block of the note.
        Assert.Contains("<tipo_pagamento>2</tipo_pagamento>\r <parcelas>\r <parcela>\r <numero>1</numero>\r <valor>700.00</valor>\r <data_vencimento>13/01/2027</data_vencimento>\r </parcela>\r" +
            " <parcela>\r <numero>2</numero>\r <valor>700.00</valor>\r <data_vencimento>13/02/2027</data_vencimento>\r </parcela>\r</parcelas>\r </forma_pagamento>\r</nfse>", plugin.ConverteEnviarLoteRpsEnvio(envio));
    }

    [Fact]
    public void Resposta_abrasf_com_nota()
    {
        // Option n keeps the reply's full note number, 202600000000123; option s cuts it to 123,
        // as MontaCompNfse_com_numero_da_prefeitura shows.
        Pasta.Prepara("<numeroNotaPrefeitura>n</numeroNotaPrefeitura>");
        const string compNfse = "<CompNfse><Nfse><InfNfse><Numero>202600000000123</Numero><CodigoVerificacao>AB12</CodigoVerificacao><DataEmissao>2026-12-13T00:00:00</DataEmissao>";
        BeltaroConsultarLoteRpsEnvio lote = Pasta.Carrega<BeltaroConsultarLoteRpsEnvio>("consultar_lote.xml");
        // A lot consult with a note becomes Situacao 4 followed by ListaNfse.
        Assert.Contains("<Situacao>4</Situacao><ListaNfse>" + compNfse, plugin.ConverteConsultarLoteRpsRespostaOrig(NotaAbrasf, lote));
        string rps = plugin.ConverteConsultarNfseRpsRespostaOrig(NotaAbrasf, Pasta.Carrega<BeltaroConsultarNfseRpsEnvio>("consultar_rps.xml"));
        Assert.Contains("<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" + compNfse, rps);
        // The RPS consult answer gets IncentivoFiscal 2 inserted right after
        // OptanteSimplesNacional.
        Assert.Contains("<OptanteSimplesNacional>1</OptanteSimplesNacional><IncentivoFiscal>2</IncentivoFiscal>", rps);
    }

    [Fact]
    public void Resposta_abrasf_com_erros()
    {
        Pasta.Prepara();
        const string mensagem = "<ListaMensagemRetorno><MensagemRetorno><Codigo>E10</Codigo><Mensagem>RPS já informado</Mensagem><Correcao>Informe outro RPS</Correcao></MensagemRetorno></ListaMensagemRetorno>";
        // With errors, the lot answer becomes Situacao 3, and the message list is copied unchanged
        // here and in the RPS answer.
        Assert.Contains("<Situacao>3</Situacao>" + mensagem, plugin.ConverteConsultarLoteRpsRespostaOrig(ErroAbrasf, Pasta.Carrega<BeltaroConsultarLoteRpsEnvio>("consultar_lote.xml")));
        Assert.Contains(mensagem, plugin.ConverteConsultarNfseRpsRespostaOrig(ErroAbrasf, Pasta.Carrega<BeltaroConsultarNfseRpsEnvio>("consultar_rps.xml")));
        // The range consult keeps the message text but replaces the reply's code E10 with E99.
        Assert.Contains("<ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>RPS já informado</Mensagem>",
            plugin.ConverteConsultarNfseFaixaRespostaOrig(ErroAbrasf, Pasta.Carrega<BeltaroConsultarNfseEnvio>("consultar_nfse.xml")));
    }

    [Fact]
    public void Resposta_abrasf_por_faixa_le_a_nota_da_pasta_lotes()
    {
        Pasta.Prepara();
        BeltaroConsultarNfseEnvio envio = Pasta.Carrega<BeltaroConsultarNfseEnvio>("consultar_nfse.xml");
        Directory.CreateDirectory("lotes\\" + Pasta.Cnpj);
        // The note is read from lotes\<cnpj>\<cnpj>.<number>; the file also holds text after
        // CompNfse, and the expected ListaNfse holds only the CompNfse element.
        File.WriteAllText("lotes\\" + Pasta.Cnpj + "\\" + Pasta.Cnpj + ".77", "<CompNfse><Nfse><InfNfse><Numero>77</Numero></InfNfse></Nfse></CompNfse>" + Pasta.Cnpj + "\n");
        Assert.Contains("<ListaNfse><CompNfse><Nfse><InfNfse><Numero>77</Numero></InfNfse></Nfse></CompNfse></ListaNfse>",
            plugin.ConverteConsultarNfseFaixaRespostaOrig("<Resposta><NumeroNota>77</NumeroNota></Resposta>", envio));
        // Number 78 has no file, so the answer names the file that was looked for.
        Assert.Contains("Arquivo " + Pasta.Cnpj + ".78 não encontrado na pasta lotes!",
            plugin.ConverteConsultarNfseFaixaRespostaOrig("<Resposta><NumeroNota>78</NumeroNota></Resposta>", envio));
    }

    [Fact]
    public void MontaCompNfse_com_numero_da_prefeitura()
    {
        Pasta.Prepara("<numeroNotaPrefeitura>s</numeroNotaPrefeitura>");
        // With option s, 202600000000123 becomes 123 in the built CompNfse.
        Assert.StartsWith("<CompNfse><Nfse><InfNfse><Numero>123</Numero><CodigoVerificacao>AB12</CodigoVerificacao>", plugin_ipm_atendenet.MontaCompNfse(NotaAbrasf, Pasta.Cnpj));
    }

    [Fact]
    public void Auxiliares()
    {
        // Eleven digits get the CPF mask and fourteen the CNPJ mask; any other length, such as
        // "1234", comes back unchanged.
        Assert.Equal("123.456.789-09", plugin.formataCpfCnpj("12345678909"));
        Assert.Equal("11.222.333/0001-81", plugin.formataCpfCnpj("11222333000181"));
        Assert.Equal("1234", plugin.formataCpfCnpj("1234"));
        // The rate is the ISS as a percentage of the service value: 45 / 1500 × 100 = 3, and an
        // ISS of 0 gives 0.
        Assert.Equal(3m, plugin_ipm_atendenet.calculaAliquota(1500m, 45m));
        Assert.Equal(0m, plugin_ipm_atendenet.calculaAliquota(1500m, 0m));
        Assert.Equal("Sao Joao Camboriu Acai", plugin_ipm_atendenet.removerAcentos("São João Camboriú Açaí"));
        // Leading zeros are dropped: "045" gives "45".
        Assert.Equal("123", plugin_ipm_atendenet.retornaNumeroNfse("202600000000123"));
        Assert.Equal("45", plugin_ipm_atendenet.retornaNumeroNfse("045"));
    }
}

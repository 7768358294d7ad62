/*
 * Translates the integrator's ABRASF-style requests into one municipal NFS-e service's own XML
 * layout, and translates the replies back. Sending a lot builds a flat nfse document from the
 * first RPS of the lot and its item complements. It posts that document as a multipart upload and
 * turns the reply into an EnviarLoteRpsResposta; on success it also writes three cache files under
 * lotes\<CNPJ>. Every consultation answers from those cache files instead of calling the service,
 * keyed by CNPJ plus series and RPS number, by CNPJ plus NFS-e number, or by the lot protocol.
 * Cancelling reloads the cached send XML, marks it with the note number and situation C, and posts
 * it again. Per-provider switches come from the configurator, and city and country codes come from
 * text tables loaded once into static lists.
 */
using System;
using System.IO;
using System.Xml;
using System.Net;
using System.Collections;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Text;
using nfsetipos;
using nfsecomum;
using RestSharp;
using Funcoes;

namespace plugins
{
    /// <summary>
    /// The consultation methods clear gsNumeroNota first, then fill both g-fields and hand them to
    /// GravaXmlPrefeitura. Their values therefore belong to the most recent call made on this
    /// instance.
    /// </summary>
    public class plugin_ipm_atendenet : IPluginSolucao
    {
        #region Metodos
        #region Métodos que representam os serviços disponíveis
        /// <summary>
        /// Version number handed to the host through Versao; VERSAO below is the text appended to
        /// every log line.
        /// </summary>
        private const string VERSAONOVA = "53";
        /// <summary>
        /// Last municipal XML, or error block, produced by a consultation and passed on to
        /// GravaXmlPrefeitura.
        /// </summary>
        private string gsXmlPrefeitura = "";
        /// <summary>
        /// NFS-e number found by the last consultation; an empty value suppresses the save, and
        /// retornaCompNfse also writes it.
        /// </summary>
        private string gsNumeroNota = "";

        private const string VERSAO = "v53 01/12/2025";
        /// <summary>
        /// Default-namespace attribute text spliced into the opening tag of every ABRASF response
        /// this class builds.
        /// </summary>
        private const string NAMESPACE = "xmlns=\"http://www.abrasf.org.br/nfse.xsd\"";
        private const string CABECALHO = "";

        /// <summary>
        /// Hands the host the short version string.
        /// </summary>
        public void Versao(ref string versao)
        {
            versao = VERSAONOVA;
        }

        /// <summary>
        /// Fills both endpoints with fixed upload addresses whose query string is part of each
        /// address.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            producao = "http://sync-pr.nfs-e.net/datacenter/include/nfw/importa_nfw/nfw_import_upload.php?eletron=1";
            homologacao = "http://sync.nfs-e.net/datacenter/include/nfw/importa_nfw/nfw_import_upload.php?eletron=1";
            return;
        }

        /// <summary>
        /// Certificate validation callback that logs the certificate subject and accepts the server
        /// only when the TLS handshake reported no policy errors at all.
        /// </summary>
        private static bool ValidaCertificado(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            Log.WriteLine("Validando certificado: " + certificate.GetName());
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Sends one lot: it builds the municipal XML, posts it with the CNPJ as login and the
        /// configurator key as password, then converts the reply. The converter also receives
        /// xmlEnvio because on success it caches that exact text for a later cancellation.
        /// </summary>
        public void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_ipm_atendenet BeltaroEnviarLoteRps " + VERSAO);
            // The lot CNPJ serves as login, as the lookup key for the password and as the
            // directory name under lotes.
            string cnpj = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
            string xmlEnvio = ConverteEnviarLoteRpsEnvio(envio);
            // BuscaChaveConfigurador reads the password for this CNPJ from integrador_nfse.xml; an
            // unknown CNPJ sends an empty password.
            string respostaipm_atendenet = Transmite(url, certificado, "EnviarLoteRps", cnpj, BuscaChaveConfigurador(cnpj), xmlEnvio, cnpj);
            // On success the converter also writes the three cache files that the consultation and
            // cancellation methods read later.
            resposta = converteEnviarLoteNfseResposta(respostaipm_atendenet, envio, xmlEnvio);
        }

        /// <summary>
        /// Synchronous sending is answered with the response Rotinas.OperacaoNaoImplementada builds
        /// for this operation name, and nothing is transmitted.
        /// </summary>
        public void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
        {
            Log.WriteLine("plugin_ipm_atendenet BeltaroEnviarLoteRpsSincrono " + VERSAO);
            resposta = Rotinas.OperacaoNaoImplementada("EnviarLoteRpsSincrono");
        }

        /// <summary>
        /// Answers a lot consultation from the cache file written at send time. The protocol
        /// returned then was CNPJ.serie.numero, which is exactly that file's name, so the protocol
        /// is used as the file key inside the provider's directory.
        /// </summary>
        public void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            string respostaipm_atendenet;
            string cpfCnpjTomador = "", codVer = "";
            bool bErro;

            Log.WriteLine("plugin_ipm_atendenet BeltaroConsultarLoteRps " + VERSAO);
            // Cleared first so a failed lookup keeps no number from an earlier call and the save
            // at the end is skipped.
            gsNumeroNota = "";

            // retornaCompNfse sets gsNumeroNota as a side effect when the cached note parses,
            // which the check below relies on.
            respostaipm_atendenet = retornaCompNfse(envio.ConsultarLoteRpsEnvio.Protocolo, envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, out cpfCnpjTomador, out codVer, out bErro);
            // On error the body is already a ListaMensagemRetorno; on success the CompNfse is
            // wrapped with Situacao 4 inside ListaNfse.
            if (bErro)
                resposta = "<ConsultarLoteRpsResposta " + NAMESPACE + ">" + respostaipm_atendenet + "</ConsultarLoteRpsResposta>";
            else
                resposta = "<ConsultarLoteRpsResposta " + NAMESPACE + "><Situacao>4</Situacao><ListaNfse>" + respostaipm_atendenet + "</ListaNfse></ConsultarLoteRpsResposta>";
            gsXmlPrefeitura = respostaipm_atendenet;
            // Only a found note number triggers saving the municipal XML for this provider.
            if (gsNumeroNota != "")
                GravaXmlPrefeitura.GravaXmlPrefeituraConsulta(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, gsNumeroNota, gsXmlPrefeitura);
        }

        /// <summary>
        /// Answers the RPS consultation from the file named CNPJ.serie.numero, the first of the
        /// three files written after a successful send.
        /// </summary>
        public void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            string respostaipm_atendenet = "";
            string CPFCNPJ = "";
            string nomeArquivo, dir = "";

            Log.WriteLine("plugin_ipm_atendenet BeltaroConsultarNfseRps " + VERSAO);
            gsNumeroNota = "";
            CPFCNPJ = envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item;

            // The series is trimmed, so the name matches the cached file only when the series was
            // sent without surrounding spaces. Example: CNPJ 12345678000199, series A and RPS 15
            // give 12345678000199.A.15.
            nomeArquivo = envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item + "." + envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie.Trim() + "." +
                            envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero;

            // Files live in lotes\<CNPJ> when that directory exists and in lotes itself otherwise.
            dir = "lotes\\" + CPFCNPJ;
            if (!Directory.Exists(dir))
                dir = "lotes";

            Log.WriteLine("Chave = " + nomeArquivo);
            Log.WriteLine("Diretorio = " + dir);
            Log.WriteLine("Diretorio Completo = " + dir + "\\" + nomeArquivo);
            try
            {
                // Only the first line is read; the cached CompNfse was written as one line with no
                // breaks, so that line holds the whole note.
                StreamReader SR = new StreamReader(dir + "\\" + nomeArquivo);
                respostaipm_atendenet = SR.ReadLine();
                SR.Close();

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(respostaipm_atendenet);
                // The first Numero in document order is InfNfse/Numero, ahead of the RPS number,
                // so this is the NFS-e number.
                XmlNodeList numeroNFSe = doc.GetElementsByTagName("Numero", "*");
                gsNumeroNota = numeroNFSe[0].InnerText;
            }
            catch
            {
                // Any failure, whether a missing file, unparsable XML or no Numero element,
                // becomes code 99 naming the file key.
                respostaipm_atendenet = "<ListaMensagemRetorno><MensagemRetorno><Codigo>99</Codigo><Mensagem>Arquivo " + nomeArquivo + " não encontrado na pasta lotes!</Mensagem><Correcao>Verifique mensagem retornada</Correcao></MensagemRetorno></ListaMensagemRetorno>";
            }

            // For this consultation the cached CompNfse goes directly under the response root,
            // without a ListaNfse wrapper.
            resposta = "<ConsultarNfseRpsResposta " + NAMESPACE + ">" + respostaipm_atendenet + "</ConsultarNfseRpsResposta>";
            gsXmlPrefeitura = respostaipm_atendenet;

            if (gsNumeroNota != "")
                GravaXmlPrefeitura.GravaXmlPrefeituraConsulta(envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item, gsNumeroNota, gsXmlPrefeitura);
        }

        /// <summary>
        /// Answers a range consultation using only NumeroNfseInicial. It reads the file
        /// CNPJ.&lt;number&gt; written after sending, with the number normalized by
        /// retornaNumeroNfse so that the key matches the stored name.
        /// </summary>
        public void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            string respostaipm_atendenet = "";
            string CPFCNPJ = "";
            string nomeArquivo, dir = "";

            Log.WriteLine("plugin_ipm_atendenet BeltaroConsultarNfse " + VERSAO);
            gsNumeroNota = "";

            CPFCNPJ = envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item;

            // Example: an initial number of 00045 normalizes to 45, giving the key <CNPJ>.45.
            nomeArquivo = envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item + "." + retornaNumeroNfse(envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial);

            dir = "lotes\\" + CPFCNPJ;
            if (!Directory.Exists(dir))
                dir = "lotes";

            Log.WriteLine("Chave = " + nomeArquivo);
            Log.WriteLine("Diretorio = " + dir);
            Log.WriteLine("Diretorio Completo = " + dir + "\\" + nomeArquivo);

            try
            {
                StreamReader SR = new StreamReader(dir + "\\" + nomeArquivo);
                respostaipm_atendenet = SR.ReadLine();
                SR.Close();

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(respostaipm_atendenet);
                XmlNodeList numeroNFSe = doc.GetElementsByTagName("Numero", "*");
                gsNumeroNota = numeroNFSe[0].InnerText;

                // Unlike the RPS consultation, the range answer needs the CompNfse inside
                // ListaNfse, and this wrapping happens only on success.
                respostaipm_atendenet = "<ListaNfse>" + respostaipm_atendenet + "</ListaNfse>";
            }
            catch
            {
                respostaipm_atendenet = "<ListaMensagemRetorno><MensagemRetorno><Codigo>99</Codigo><Mensagem>Arquivo " +
                nomeArquivo + " não encontrado na pasta lotes!</Mensagem><Correcao>Verificar mensagem retornada</Correcao></MensagemRetorno></ListaMensagemRetorno>";
            }
            resposta = "<ConsultarNfseFaixaResposta " + NAMESPACE + ">" + respostaipm_atendenet + "</ConsultarNfseFaixaResposta>";
            gsXmlPrefeitura = respostaipm_atendenet;
            if (gsNumeroNota != "")
                GravaXmlPrefeitura.GravaXmlPrefeituraConsulta(envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item, gsNumeroNota, gsXmlPrefeitura);
        }

        /// <summary>
        /// Cancels a note by reposting its original send XML, which was cached as
        /// CNPJ.&lt;number&gt;.Cancel. Without that file nothing is transmitted and a code 99
        /// answer is returned at once.
        /// </summary>
        public void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            string xmlCancelamento = "";
            string CPFCNPJ = "", numeroNfse = "";
            string nomeArquivo, dir = "";

            Log.WriteLine("plugin_ipm_atendenet BeltaroCancelarNfse " + VERSAO);

            CPFCNPJ = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            numeroNfse = retornaNumeroNfse(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);
            // Example: CNPJ 12345678000199 and number 000123 give 12345678000199.123.Cancel.
            nomeArquivo = CPFCNPJ + "." + numeroNfse + ".Cancel";

            dir = "lotes\\" + CPFCNPJ;
            if (!Directory.Exists(dir))
                dir = "lotes";

            Log.WriteLine("Chave = " + nomeArquivo);
            Log.WriteLine("Diretorio = " + dir);
            Log.WriteLine("Diretorio Completo = " + dir + "\\" + nomeArquivo);

            try
            {
                StreamReader SR = new StreamReader(dir + "\\" + nomeArquivo);
                // ReadToEnd is needed here because the cached send XML uses carriage returns
                // between tags, and ReadLine would stop at the first one.
                xmlCancelamento = SR.ReadToEnd();
                SR.Close();
            }
            catch
            {
                resposta = "<CancelarNfseResposta " + NAMESPACE + "><ListaMensagemRetorno><MensagemRetorno><Codigo>99</Codigo><Mensagem>Arquivo " +
                nomeArquivo + " não encontrado na pasta lotes!</Mensagem><Correcao>Verificar mensagem retornada</Correcao></MensagemRetorno></ListaMensagemRetorno></CancelarNfseResposta>";
                return;
            }

            //o pedido de cancelamento do IPM e a nota enviada com o numero e a situacao C no inicio do bloco nf
            xmlCancelamento = xmlCancelamento.Replace("<nf>\r", "<nf>\r  <numero>" + numeroNfse + "</numero>\r  <situacao>C</situacao>\r");
            // Uses the same transport as sending, again with the CNPJ as login and directory.
            string respostaipm_atendenet = Transmite(url, certificado, "CancelarNfse", CPFCNPJ, BuscaChaveConfigurador(CPFCNPJ), xmlCancelamento, CPFCNPJ);
            resposta = ConverteCancelarNfseRespostaOrig(respostaipm_atendenet, envio);
        }
        #endregion
        #region Métodos auxiliares
        /// <summary>
        /// Swaps every period for a comma to give the decimal-comma form the layout uses; text
        /// already formatted with a comma by the current culture passes through unchanged. Example:
        /// "850.00" becomes "850,00". A null input throws inside Replace, is caught and comes back
        /// as null.
        /// </summary>
        public static string substituiPontoPorVirgula(string valor)
        {
            try
            {
                valor = valor.Replace(".", ",");
                return valor;
            }
            catch (Exception)
            {
                return valor;
            }
        }

        /// <summary>
        /// Builds the municipal XML for the first RPS of the lot by string concatenation with
        /// carriage-return line breaks. The order is header, optional rps block, nf block with
        /// totals, prestador, optional tomador, one lista per item complement, a genericos block
        /// and an optional payment block. Configurator flags keyed by the lot CNPJ select the
        /// Cascavel or Guarapuava variants, the extra tags and the value rules.
        /// </summary>
        public string ConverteEnviarLoteRpsEnvio(BeltaroEnviarLoteRpsEnvio envio)
        {
            string stringXML = "";
            string itemListaServicos = "";
            string descritivoItemListaServicos = "";
            // Only ListaRps[0] is read throughout; the item loop further down walks
            // envio.ComplementoServicos rather than the RPS.
            string RPS = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero;
            string serie_recibo_provisorio = "";
            string cpfcnpjPrestador = envio.ComplementoLote.DadosPrestador.IdentificacaoPrestador.CpfCnpj.Item;
            // Most flags are lowercased, some also trimmed, so "Sim" and "SIM" both match "sim";
            // serieArapongas and Envia_Unidade further down are compared without lowercasing.
            string enviaLayoutGuarapuava = FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "LayoutGuarapuava").ToLower();
            string enviaLayoutCascavel = FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "LayoutCascavel").Trim().ToLower();
            string NFdataFatoGerador = FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "NFdataFatoGerador").Trim().ToLower();
            string NFserieNFSe = FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "NFserieNFSe").Trim().ToLower();
            string DataFatoGerador = FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "DataFatoGerador").Trim().ToLower();
            string ValorTotalSemDescontos = FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "ValorTotalSemDescontos").Trim().ToLower();
            string enviaCodigoAtividade = FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "EnviaCodigoAtividade").ToLower();

            // When serieArapongas is exactly "sim", the series is forced to "1" for the rps block,
            // the identificador and serie_nfse.
            if (FunGenericas.BuscaComplementosConfigurador(cpfcnpjPrestador, "serieArapongas").Equals("sim"))
            {
                serie_recibo_provisorio = "1";
            }
            else
            {
                serie_recibo_provisorio = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie;
            }

            // RPS emission date and time as dd/MM/yyyy and HH:mm:ss, used in the rps block and as
            // the fallback date of the taxable event.
            var dataGeracaoRps = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("dd/MM/yyyy");
            var horaGeracaoRps = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("HH:mm:ss");
            tcInfDeclaracaoPrestacaoServico _doc = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico;
            tcInfRps tcRps = _doc.Rps;
            tcDadosServico tcServico = _doc.Servico;
            tcValoresDeclaracaoServico tcValores = tcServico.Valores;
            tcDadosTomador tcTomador = _doc.Tomador;
            string recibo_provisorio = "";
            // Format is "1", the current four-digit year, the lot CNPJ left-padded with zeros to
            // 14 characters and the lot number padded to 16, which is 35 characters when neither
            // value exceeds its padding.
            recibo_provisorio = "1" + System.DateTime.Now.ToString("yyyy") + (envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item).PadLeft(14, '0') + (envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote).PadLeft(16, '0');
            // Same pattern without the year: "1", the CNPJ padded to 14 characters and the RPS
            // number padded to 16.
            string chave_nfse_prestador = "1" + (envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item).PadLeft(14, '0') + (_doc.Rps.IdentificacaoRps.Numero).PadLeft(16, '0');
            string Valor_RPS = "";
            // The provider's city is translated from its IBGE code to the SIAFI code in the
            // municipality table; the city special cases below compare against these codes.
            string Municipio_SIAP_cidade = Municipio.Pesquisa(envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio);
            Valor_RPS = tcValores.ValorServicos.ToString();

            // For this one city code the RPS value is set to zero and the change is logged.
            if (Municipio_SIAP_cidade.Equals("7427")) //GUAMIRANGA - Conforme demanda 40579
            {
                Valor_RPS = "0";
                Log.WriteLine("Para SIAP_cidade=7427, Valor_RPS será alterado para zero.");
            }

            // The total is the service value minus both discounts and the deductions. Example:
            // 1000 in services, 50 conditioned discount, 0 unconditioned discount and 100 in
            // deductions give 850; with ValorTotalSemDescontos set to "sim" it stays 1000.
            decimal valorTotalNF = tcValores.ValorServicos - (tcValores.DescontoCondicionado +
                                                            tcValores.DescontoIncondicionado +
                                                            tcValores.ValorDeducoes);
            if (ValorTotalSemDescontos.Equals("sim", StringComparison.OrdinalIgnoreCase))
            {
                valorTotalNF = tcValores.ValorServicos;
            }

            // Lines are separated by a bare carriage return, and the cancel flow depends on that
            // exact form.
            stringXML = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r<nfse>\r";
            // Homologation requests carry nfse_teste with the value 1.
            if (envio.Ambiente.Equals("h"))
                stringXML = stringXML + "  <nfse_teste>" + 1 + "</nfse_teste>\r";


            // The optional identificador joins the provider CNPJ, the series and the RPS number
            // with underscores, for example 12345678000199_1_15.
            if (FunGenericas.BuscaComplementosConfigurador(cpfcnpjPrestador, "Tag_identificador").ToLower() == "sim")
            {
                stringXML = stringXML + "<identificador>" + cpfcnpjPrestador + "_" + serie_recibo_provisorio + "_" + RPS + "</identificador>\r";
            }

            string valorTotalStr = "";
            // Both branches turn the period into a comma; the non-Cascavel branch goes through
            // substituiPontoPorVirgula.
            if (enviaLayoutCascavel.Equals("sim"))
            {
                valorTotalStr = valorTotalNF.ToString().Replace(".", ",");
            }
            else
            {
                valorTotalStr = substituiPontoPorVirgula(valorTotalNF.ToString());
            }

            // The key is looked up as "enviatagrps" because it is lowercased, and only the value
            // "nao" drops the rps block.
            string enviaTagRps = FunGenericas.BuscaComplementosConfigurador(cpfcnpjPrestador, "enviaTagRps".ToLower());
            if (enviaTagRps.ToLower().Equals("nao"))
            {
                // Both branches end with "<nf>\r", which is the anchor the cancel request
                // rewrites.
                stringXML += "<nf>\r";
            }
            else
            {
                stringXML = stringXML + " <rps>\r  <nro_recibo_provisorio>" + RPS +
                            "</nro_recibo_provisorio>\r  <serie_recibo_provisorio>" + serie_recibo_provisorio +
                            "</serie_recibo_provisorio>\r  <data_emissao_recibo_provisorio>" + dataGeracaoRps +
                            "</data_emissao_recibo_provisorio>\r  <hora_emissao_recibo_provisorio>" +
                            horaGeracaoRps + "</hora_emissao_recibo_provisorio>\r </rps>\r<nf>\r";
            }

            // serie_nfse repeats the RPS series when NFserieNFSe is "sim".
            if (NFserieNFSe.Equals("sim"))
                stringXML = stringXML + "  <serie_nfse>" + serie_recibo_provisorio + "</serie_nfse>\r";

            // With NFdataFatoGerador set to "sim", the configured DataFatoGerador is sent in its
            // lowercased form. When that entry is blank, the RPS emission date is sent instead.
            if (NFdataFatoGerador.Equals("sim"))
                if (!string.IsNullOrWhiteSpace(DataFatoGerador))
                    stringXML = stringXML + "  <data_fato_gerador>" + DataFatoGerador + "</data_fato_gerador>\r";
                else
                    stringXML = stringXML + "  <data_fato_gerador>" + dataGeracaoRps + "</data_fato_gerador>\r";

            // valor_total carries the figure computed above, already in comma format.
            stringXML = stringXML + "  <valor_total>" + valorTotalStr + "</valor_total>\r";
            // The discount is the conditioned plus the unconditioned discount, and valor_rps is
            // written as the literal 0 in both layouts.
            if (enviaLayoutCascavel.Equals("sim"))
            {
                stringXML = stringXML +
                                                "  <valor_desconto>" + (tcValores.DescontoCondicionado +
                                                          tcValores.DescontoIncondicionado).ToString().Replace(".", ",") +
                                               "</valor_desconto>\r  <valor_ir>" + tcValores.ValorIr.ToString().Replace(".", ",") +
                                                "</valor_ir>\r  <valor_inss>" + tcValores.ValorInss.ToString().Replace(".", ",") +
                                               "</valor_inss>\r  <valor_contribuicao_social>" + tcValores.ValorCsll.ToString().Replace(".", ",") +
                                               "</valor_contribuicao_social>\r  <valor_rps>0</valor_rps>\r  <valor_pis>" + tcValores.ValorPis.ToString().Replace(".", ",") +
                                               "</valor_pis>\r  <valor_cofins>" + tcValores.ValorCofins.ToString().Replace(".", ",") +
                                               "</valor_cofins>\r";
            }
            else
            {
                stringXML = stringXML +
                                       "  <valor_desconto>" + substituiPontoPorVirgula((tcValores.DescontoCondicionado +
                                                                 tcValores.DescontoIncondicionado).ToString()) +
                                                                 "</valor_desconto>\r  <valor_ir>" + substituiPontoPorVirgula(tcValores.ValorIr.ToString()) +
                                       "</valor_ir>\r  <valor_inss>" + substituiPontoPorVirgula(tcValores.ValorInss.ToString()) +
                                      "</valor_inss>\r  <valor_contribuicao_social>" + substituiPontoPorVirgula(tcValores.ValorCsll.ToString()) +
                                     "</valor_contribuicao_social>\r  <valor_rps>0</valor_rps>\r  <valor_pis>" + substituiPontoPorVirgula(tcValores.ValorPis.ToString()) +
                                     "</valor_pis>\r  <valor_cofins>" + substituiPontoPorVirgula(tcValores.ValorCofins.ToString()) +
                                     "</valor_cofins>\r";
            }

            // Both branches emit the escaped observation, close nf and write the prestador. The
            // provider city is the SIAFI code converted to an unsigned integer, so "0921" is sent
            // as 921.
            if (enviaTagRps.ToLower().Equals("nao")) //NAO TEM TAG RPS
            {
                stringXML = stringXML + "<observacao>" + SecurityElement.Escape(envio.ComplementoRps[0].Observacao) + "</observacao>\r" + " </nf>\r <prestador>\r  <cpfcnpj>" + envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "</cpfcnpj>\r  <cidade>" + Convert.ToUInt32(Municipio.Pesquisa(envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio)) + "</cidade>\r </prestador>\r";
            }
            else
            {
                stringXML = stringXML + "<observacao>" + SecurityElement.Escape(envio.ComplementoRps[0].Observacao) + "</observacao>\r" + " </nf>\r <prestador>\r  <cpfcnpj>" + envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "</cpfcnpj>\r  <cidade>" + Convert.ToUInt32(Municipio.Pesquisa(envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio)) + "</cidade>\r </prestador>\r";
            }

            // tomadorExterior and codMunTomador stay false and 0 when there is no tomador or no
            // tomador address. A city of 0 then counts as a different municipality in the tribute
            // flag below.
            bool tomadorExterior = false;
            int codMunTomador = 0;

            if (_doc.Tomador != null)
            {
                stringXML += " <tomador>\r";

                // endereco_informado is S only when the EnderecoTomador flag is "sim", and N
                // otherwise.
                if (FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "EnderecoTomador").ToLower() == "sim")
                {
                    stringXML += "  <endereco_informado>S</endereco_informado>\r";
                }
                else
                {
                    stringXML += "  <endereco_informado>N</endereco_informado>\r";
                }

                if (tcTomador.Endereco != null)
                {
                    codMunTomador = tcTomador.Endereco.CodigoMunicipio;
                    // A state of EX marks a foreign tomador, which switches to tipo E and to the
                    // foreign block below.
                    if ("EX".Equals(tcTomador.Endereco.Uf)) tomadorExterior = true;
                }

                if (!tomadorExterior)
                {
                    // A domestic tomador's type comes from which CPF/CNPJ choice was filled: J for
                    // CNPJ and F for anything else.
                    if (tcTomador.IdentificacaoTomador.CpfCnpj.ItemElementName == ItemChoiceType.Cnpj)
                        stringXML += "  <tipo>J</tipo>\r";
                    else
                        stringXML += "  <tipo>F</tipo>\r";
                }
                else
                {
                    stringXML += "  <tipo>E</tipo>\r";
                }

                // Each optional field defaults to empty, so absent data yields empty tags rather
                // than null text. Free-text fields go through SecurityElement.Escape so that
                // ampersands, angle brackets and quotes cannot break the XML.
                string logradouro = "";
                string logradouroNumero = "";
                string logradouroComplemento = "";
                string bairro = "";
                string uf = "";
                string cep = "";
                string razaoSocial = "";
                string inscricaoEstadual = "";
                string identificador = "";
                if (tcTomador.Endereco != null)
                {
                    if (tcTomador.Endereco.Endereco != null)
                        logradouro = SecurityElement.Escape(tcTomador.Endereco.Endereco);
                    if (tcTomador.Endereco.Numero != null)
                        logradouroNumero = tcTomador.Endereco.Numero;
                    if (tcTomador.Endereco.Complemento != null)
                        logradouroComplemento = SecurityElement.Escape(tcTomador.Endereco.Complemento);
                    if (tcTomador.Endereco.Bairro != null)
                        bairro = SecurityElement.Escape(tcTomador.Endereco.Bairro);
                    if (tcTomador.Endereco.Uf != null)
                        uf = tcTomador.Endereco.Uf;
                    if (tcTomador.Endereco.Cep != null)
                        cep = tcTomador.Endereco.Cep;
                }

                string tomador_tel2 = ""; //comercial
                string tomador_tel1 = ""; //comercial
                string tomador_email = "";
                if (tcTomador.Contato != null)
                {
                    if (tcTomador.Contato.Telefone != null)
                    {
                        // DDDtelefone splits the number into an area code and an eight-digit
                        // phone; numbers of any other length leave both tags empty.
                        DDDtelefone(tcTomador.Contato.Telefone, out tomador_tel1, out tomador_tel2);
                    }
                    if (tcTomador.Contato.Email != null)
                    {
                        tomador_email = tcTomador.Contato.Email;
                    }
                }

                // The state registration comes from the first RPS complement, not from the tomador
                // data.
                if (envio.ComplementoRps[0].InscricaoEstadualTomador != null)
                    inscricaoEstadual = envio.ComplementoRps[0].InscricaoEstadualTomador;

                if (tcTomador.RazaoSocial != null)
                    razaoSocial = SecurityElement.Escape(tcTomador.RazaoSocial);

                if (tcTomador.IdentificacaoTomador.CpfCnpj.Item != null)
                    identificador = tcTomador.IdentificacaoTomador.CpfCnpj.Item;

                if (!tomadorExterior)
                {
                    // The domestic tomador city is its IBGE code mapped to SIAFI and converted to
                    // a number, which drops leading zeros.
                    stringXML = stringXML + "  <cpfcnpj>" + identificador + "</cpfcnpj>\r  <ie>" + inscricaoEstadual + "</ie>\r  <nome_razao_social>" + razaoSocial +
                    "</nome_razao_social>\r  <logradouro>" + logradouro + "</logradouro>\r  <email>" + tomador_email + "</email>\r  <numero_residencia>" + logradouroNumero +
                    "</numero_residencia>\r  <complemento>" + logradouroComplemento + "</complemento>\r  <bairro>" + bairro + "</bairro>\r  <cidade>" + Convert.ToUInt32(Municipio.Pesquisa(codMunTomador))
                    + "</cidade>\r  <cep>" + cep + "</cep>\r  <ddd_fone_comercial>" + tomador_tel1 + "</ddd_fone_comercial>\r  <fone_comercial>" + tomador_tel2 +
                    "</fone_comercial>\r </tomador>\r";
                }
                else
                {
                    // pais starts empty and is the default PesquisaPaises returns when the country
                    // code is not in the table.
                    string pais = "";
                    string cidadeExterior = "";
                    // Looks for complements matching this RPS series and number; when several
                    // match, the last non-empty city name wins.
                    for (int x = 0; x < envio.ComplementoRps.Length; x++)
                    {
                        if (envio.ComplementoRps[x].IdentificacaoRps.Serie == tcRps.IdentificacaoRps.Serie &&
                            envio.ComplementoRps[x].IdentificacaoRps.Numero == tcRps.IdentificacaoRps.Numero)
                        {
                            if (envio.ComplementoRps[x].NomeMunicipioTomador != null && !envio.ComplementoRps[x].NomeMunicipioTomador.Equals(""))
                            {
                                cidadeExterior = SecurityElement.Escape(envio.ComplementoRps[x].NomeMunicipioTomador.Trim());
                            }
                        }
                    }
                    // The foreign block sends the identifier in both identificador and cpfcnpj, a
                    // fixed state of EX, the country name with its accents stripped, and empty
                    // tags for the remaining phone fields.
                    stringXML = stringXML + "  <identificador>" + identificador + "</identificador>\r  <nome_razao_social>" + razaoSocial +
                    "</nome_razao_social>\r  <cidade>" + cidadeExterior + "</cidade>\r  <estado>EX</estado>\r  <pais>" +
                    removerAcentos(Paises.PesquisaPaises(pais, tcTomador.Endereco.CodigoPais.ToString())) + "</pais>\r  <cpfcnpj>" + identificador + "</cpfcnpj>\r  <ie>" + inscricaoEstadual + "</ie>\r  <logradouro>" + logradouro + "</logradouro>\r  <email>" + tomador_email + "</email>\r  <numero_residencia>" + logradouroNumero +
                    "</numero_residencia>\r  <complemento>" + logradouroComplemento + "</complemento>\r  <ponto_referencia/>\r  <bairro>" + bairro + "</bairro>\r  <cep>" + cep
                    + "</cep>\r  <ddd_fone_comercial>" + tomador_tel1 + "</ddd_fone_comercial>\r  <fone_comercial>" + tomador_tel2 +
                    "</fone_comercial>\r  <ddd_fone_residencial/>\r  <fone_residencial/>\r  <ddd_fax/>\r  <fone_fax/>\r </tomador>\r";
                }
            }
            // Items open here. itemServicoLinha collects a parallel genericos line per item, which
            // is appended after the items close.
            stringXML += " <itens>\r";

            string itemServicoLinha = "";
            string exibirUnidade = FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "Envia_Unidade");
            // Each tribute switch becomes "sim" when either the RPS complement or the configurator
            // says exactly "sim". The configurator is checked second but can only set the same
            // value.
            string TributaPrestador = "nao";
            string TributaPrestadorTomOutroMun = "nao";
            if (FunGenericas.BuscaCampoComplementoRps(envio, "TributaPrestador", tcRps.IdentificacaoRps.Numero, tcRps.IdentificacaoRps.Serie, tcRps.IdentificacaoRps.Tipo).Equals("sim"))
            {
                TributaPrestador = FunGenericas.BuscaCampoComplementoRps(envio, "TributaPrestador", tcRps.IdentificacaoRps.Numero, tcRps.IdentificacaoRps.Serie, tcRps.IdentificacaoRps.Tipo);
            }
            if (FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "TributaPrestador").Equals("sim"))
            {
                TributaPrestador = FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "TributaPrestador");
            }
            if (FunGenericas.BuscaCampoComplementoRps(envio, "TributaPrestadorTomOutroMunicipio", tcRps.IdentificacaoRps.Numero, tcRps.IdentificacaoRps.Serie, tcRps.IdentificacaoRps.Tipo).Equals("sim"))
            {
                TributaPrestadorTomOutroMun = FunGenericas.BuscaCampoComplementoRps(envio, "TributaPrestadorTomOutroMunicipio", tcRps.IdentificacaoRps.Numero, tcRps.IdentificacaoRps.Serie, tcRps.IdentificacaoRps.Tipo);
            }
            if (FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "TributaPrestadorTomOutroMunicipio").Equals("sim"))
            {
                TributaPrestadorTomOutroMun = FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "TributaPrestadorTomOutroMunicipio");
            }
            // One lista is written per item complement, regardless of how many RPS the lot holds.
            for (int i = 0; i < envio.ComplementoServicos.Length; i++)
            {
                stringXML += "  <lista>\r";

                // Provider and tomador cities are compared as IBGE codes, not as the SIAFI codes
                // sent in the XML.
                int codMunPrestador = envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio;
                int codMunPrestacao = _doc.Servico.CodigoMunicipio;

                //TAG TRIBUTA MUNIPIOP RESTADOR
                if (codMunPrestador == codMunTomador && TributaPrestador.Trim().ToLower() == "sim")
                {
                    // A flag of 1 comes from the switches: a tomador in the same city with
                    // TributaPrestador, or in a different city with
                    // TributaPrestadorTomOutroMunicipio. Otherwise retained ISS (IssRetido 1)
                    // gives 0 and anything else gives 1. Example: different cities with no
                    // switches and retained ISS give 0; the same inputs without retention give 1.
                    stringXML += "   <tributa_municipio_prestador>1</tributa_municipio_prestador>\r";
                }
                else if (codMunPrestador != codMunTomador && TributaPrestadorTomOutroMun.Trim().ToLower() == "sim")
                {
                    stringXML += "   <tributa_municipio_prestador>1</tributa_municipio_prestador>\r";
                }
                else if (tcServico.IssRetido == 1)
                {
                    stringXML += "   <tributa_municipio_prestador>0</tributa_municipio_prestador>\r";
                }
                else
                {
                    stringXML += "   <tributa_municipio_prestador>1</tributa_municipio_prestador>\r";
                }

                // The place of service is the RPS service city mapped to SIAFI and sent as a
                // number.
                stringXML = stringXML + "   <codigo_local_prestacao_servico>" + Convert.ToUInt32(Municipio.Pesquisa(tcServico.CodigoMunicipio))
                    + "</codigo_local_prestacao_servico>\r";

                string codigoTributacaoMunicipio = envio.ComplementoServicos[i].Servico.CodigoTributacaoMunicipio;

                if (FunGenericas.BuscaComplementosConfigurador(cpfcnpjPrestador, "UnidadeCodigo") != "")
                {

                    // A non-empty UnidadeCodigo in the configurator replaces the item's municipal
                    // taxation code in unidade_codigo.
                    codigoTributacaoMunicipio = FunGenericas.BuscaComplementosConfigurador(cpfcnpjPrestador, "UnidadeCodigo");
                }

                decimal quantidade = envio.ComplementoServicos[i].Quantidade;
                decimal valorUnitario = envio.ComplementoServicos[i].ValorUnitario;

                if (FunGenericas.BuscaComplementosConfigurador(envio.ComplementoLote.DadosPrestador.IdentificacaoPrestador.CpfCnpj.Item, "ValidaQuantidadeValorUnitario").ToLower() == "sim")
                {
                    // When quantity times unit price does not equal the item's service value, the
                    // pair is replaced by 1 and that value. Example: 3 × 33.33 = 99.99 against
                    // 100.00 becomes quantity 1 and unit price 100.00.
                    if (quantidade * valorUnitario != envio.ComplementoServicos[i].Servico.Valores.ValorServicos)
                    {
                        quantidade = 1;
                        valorUnitario = envio.ComplementoServicos[i].Servico.Valores.ValorServicos;
                    }
                }
                else
                {
                    quantidade = envio.ComplementoServicos[i].Quantidade;
                    valorUnitario = envio.ComplementoServicos[i].ValorUnitario;
                }
                //TAG UNIDADE
                if (Municipio_SIAP_cidade.Equals("8055") //ALDEIA DE CARAPICUIBA
                    || Municipio_SIAP_cidade.Equals("4939") //FLOR DA SERRA
                    || Municipio_SIAP_cidade.Equals("8083") // EMBU DAS ARTES
                    || Municipio_SIAP_cidade.Equals("8781") // QUARTA COLONIA
                    || Municipio_SIAP_cidade.Equals("7427") // GUAMIRANGA
                    || exibirUnidade.Trim().Equals("S")
                    )
                {
                    // Unit tags are written for the five listed city codes, or when Envia_Unidade
                    // is exactly "S" after trimming. Quantity and unit price use the default
                    // decimal text, with no comma conversion.
                    stringXML = stringXML +
                    "   <unidade_codigo>" + codigoTributacaoMunicipio +
                    "</unidade_codigo>\r   <unidade_quantidade>" + quantidade +
                    "</unidade_quantidade>\r   <unidade_valor_unitario>" + valorUnitario +
                    "</unidade_valor_unitario>\r";
                }


                itemListaServicos = envio.ComplementoServicos[i].Servico.ItemListaServico;
                // The genericos text is the escaped discrimination, the raw quantity and the raw
                // service value, joined by "; ".
                descritivoItemListaServicos = SecurityElement.Escape(envio.ComplementoServicos[i].Servico.Discriminacao) + "; " + envio.ComplementoServicos[i].Quantidade + "; " + envio.ComplementoServicos[i].Servico.Valores.ValorServicos;
                try
                {

                    if (enviaLayoutGuarapuava.Equals("sim"))
                    {
                        if (FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "layoutItemListaServico").Equals("sim", StringComparison.OrdinalIgnoreCase))
                        {
                            // A period in the third position is removed, so "14.01" becomes
                            // "1401", while "1401" passes unchanged.
                            if (itemListaServicos.Substring(2, 1).Equals(".")) //formatando item da lista com mais de 4 caractere
                                stringXML = stringXML + "   <codigo_item_lista_servico>" + itemListaServicos.Remove(2, 1) + "</codigo_item_lista_servico>\r";
                            else
                                stringXML = stringXML + "   <codigo_item_lista_servico>" + itemListaServicos + "</codigo_item_lista_servico>\r";
                        }
                        else
                        {
                            // This Guarapuava variant prefixes the first character of the rate's
                            // text. Example: rate 2.00 and item "14.01" give "21401".
                            if (itemListaServicos.Substring(2, 1).Equals("."))  //formatando item da lista com mais de 4 caractere
                                stringXML = stringXML + "   <codigo_item_lista_servico>" + envio.ComplementoServicos[i].Servico.Valores.Aliquota.ToString().Substring(0, 1) + itemListaServicos.Remove(2, 1) + "</codigo_item_lista_servico>\r";
                            else
                                stringXML = stringXML + "   <codigo_item_lista_servico>" + envio.ComplementoServicos[i].Servico.Valores.Aliquota.ToString().Substring(0, 1) + itemListaServicos + "</codigo_item_lista_servico>\r";
                        }
                    }
                    else
                    {

                        if (itemListaServicos.Substring(2, 1).Equals("."))  //formatando item da lista com mais de 4 caractere
                            stringXML = stringXML + "   <codigo_item_lista_servico>" + itemListaServicos.Remove(2, 1) + "</codigo_item_lista_servico>\r";
                        else
                            stringXML = stringXML + "   <codigo_item_lista_servico>" + itemListaServicos + "</codigo_item_lista_servico>\r";
                    }
                }
                catch (Exception)
                {
                    // Items shorter than three characters make Substring throw; the error is
                    // logged and this lista is written without codigo_item_lista_servico.
                    Log.WriteLine("ERRO ao formatar itemListaServico: " + itemListaServicos);
                }

                // codigo_atividade carries the item's CNAE when EnviaCodigoAtividade is "sim".
                if (enviaCodigoAtividade.Equals("sim"))
                {
                    stringXML = stringXML + "   <codigo_atividade>" + envio.ComplementoServicos[i].Servico.CodigoCnae + "</codigo_atividade>\r";
                }

                itemServicoLinha = itemServicoLinha + "  <linha>\r  <titulo>" + itemListaServicos + "</titulo>\r  <descricao>" + descritivoItemListaServicos +
                "</descricao>\r  </linha>\r";

                // The rate is sent as stored on the item, with its period turned into a comma, so
                // 2.50 becomes "2,50".
                if (enviaLayoutCascavel.Equals("sim"))
                {
                    stringXML = stringXML + "   <descritivo>" + SecurityElement.Escape(envio.ComplementoServicos[i].Servico.Discriminacao) +
                        "</descritivo>\r   <aliquota_item_lista_servico>" +
                        envio.ComplementoServicos[i].Servico.Valores.Aliquota.ToString().Replace(".", ",") + "</aliquota_item_lista_servico>\r";
                }
                else
                {
                    stringXML = stringXML + "   <descritivo>" + SecurityElement.Escape(envio.ComplementoServicos[i].Servico.Discriminacao) +
                        "</descritivo>\r   <aliquota_item_lista_servico>" +
                        substituiPontoPorVirgula(envio.ComplementoServicos[i].Servico.Valores.Aliquota.ToString()) +
                        "</aliquota_item_lista_servico>\r";
                }

                // The tax situation starts at 0 and the public-body marker at 2. A
                // TomadorOrgaoMunicipal complement on the first RPS overrides the marker.
                string situacaoTrib = "0";
                string tomadorOrgaoPublicoMunicipal = "2";

                if (envio.ComplementoRps[0].Complemento != null)
                {
                    for (int compl = 0; compl < envio.ComplementoRps[0].Complemento.Length; compl++)
                    {
                        if (envio.ComplementoRps[0].Complemento[compl].Nome.Equals("TomadorOrgaoMunicipal"))
                        {
                            tomadorOrgaoPublicoMunicipal = envio.ComplementoRps[0].Complemento[compl].Valor;
                        }
                    }
                }

                // With SituacaoTributariaUm set to "sim", a retained or public-body case counts as
                // situation 1 in the normal branch below.
                string codTributMunicipioSiturib = FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "SituacaoTributariaUm");
                // Zero ISS on the RPS sets 9 first. The deduction branch can still replace it,
                // while the normal branch below runs only for non-zero ISS.
                if (tcServico.Valores.ValorIss == 0) situacaoTrib = "9"; //Seta imune se vlr iss = 0
                //seta deduçao
                if (envio.ComplementoServicos[i].Servico.Valores.ValorDeducoes > 0)
                {
                    // With deductions, only municipal code 1705 (codTriMunRegra10) changes the
                    // situation. Retained ISS gives 4 for a public-body tomador and 5 otherwise,
                    // non-retained ISS gives 3, and any other code keeps 0 or 9.
                    if (tcServico.IssRetido == 1)
                    {
                        if (tomadorOrgaoPublicoMunicipal == "1" && codTriMunRegra10(envio.ComplementoServicos[i].Servico.CodigoTributacaoMunicipio))
                            situacaoTrib = "4"; // 4 - Isenta ISS - Deducao
                        else if (codTriMunRegra10(envio.ComplementoServicos[i].Servico.CodigoTributacaoMunicipio))
                            situacaoTrib = "5"; // 5 - Retida - desconta deducao
                    }
                    else
                    {
                        if (codTriMunRegra10(envio.ComplementoServicos[i].Servico.CodigoTributacaoMunicipio))
                            situacaoTrib = "3"; // 3 - Retida - deducao
                    }

                }
                else if (tcServico.Valores.ValorIss != 0)// testa as situaçoes tributarias normais
                {

                    // Without deductions and with ISS: a public body plus SituacaoTributariaUm
                    // gives 1; retained ISS gives 1 if either of those holds and 2 otherwise; no
                    // retention gives 0. Example: ISS 50, retained, marker 2 and switch off give
                    // 2.
                    if (tomadorOrgaoPublicoMunicipal == "1" && codTributMunicipioSiturib == "sim") situacaoTrib = "1"; //Isenta 
                    else if (tcServico.IssRetido == 1)  // NFSE
                    {
                        if (tomadorOrgaoPublicoMunicipal == "1" || codTributMunicipioSiturib == "sim") situacaoTrib = "1"; // 1 – Normal
                        else situacaoTrib = "2"; // 2 – Retida
                    }
                    else situacaoTrib = "0"; // 0 - normal
                }

                // Correção para NFSe quando não informa a tag IssRetido do prestador
                if (envio.ComplementoLote.DadosPrestador.Endereco.Uf.Equals("PR") && envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio == 4104907)
                {
                    // For a provider in PR with this IBGE city code the result is overridden: zero
                    // ISS gives 6, retained non-zero ISS gives 9, and otherwise the earlier value
                    // stands.
                    if (tcServico.Valores.ValorIss == 0)
                    {
                        situacaoTrib = "6";
                    }
                    else
                    {
                        if (tcServico.IssRetido == 1)
                        {
                            situacaoTrib = "9";
                        }
                    }

                }


                //Tag valor tributavel
                quantidade = envio.ComplementoServicos[i].Quantidade;
                // Both values are reloaded from the item because the unit block may have replaced
                // them with 1 and the service value.
                valorUnitario = envio.ComplementoServicos[i].ValorUnitario;
                decimal valorTributavel = 0;
                // With ValidaValorTributavel set to "sim" and a mismatched product, the taxable
                // value is quantity times unit price minus deductions, rounded to two places;
                // otherwise it is the service value minus deductions. Example: 3 × 33.335 =
                // 100.005, which rounds to 100.00 because Math.Round rounds halves to even. A
                // matching 100.00 with 10 in deductions gives 90.00.
                if (FunGenericas.BuscaComplementosConfigurador(envio.ComplementoLote.DadosPrestador.IdentificacaoPrestador.CpfCnpj.Item, "ValidaValorTributavel").ToLower() == "sim")
                {
                    if (quantidade * valorUnitario != envio.ComplementoServicos[i].Servico.Valores.ValorServicos)
                    {
                        valorTributavel = quantidade * valorUnitario - envio.ComplementoServicos[i].Servico.Valores.ValorDeducoes;
                        valorTributavel = Math.Round(valorTributavel, 2);
                    }
                    else
                    {
                        valorTributavel = envio.ComplementoServicos[i].Servico.Valores.ValorServicos - envio.ComplementoServicos[i].Servico.Valores.ValorDeducoes;
                    }
                }
                else
                {
                    valorTributavel = envio.ComplementoServicos[i].Servico.Valores.ValorServicos - envio.ComplementoServicos[i].Servico.Valores.ValorDeducoes;
                }

                string valorTributavelStr = "";

                //Layout Guarapuava
                if (enviaLayoutGuarapuava.Equals("sim") || enviaLayoutCascavel.Equals("sim"))
                {
                    // Guarapuava and Cascavel replace the period directly; the other layouts use
                    // substituiPontoPorVirgula, which gives the same text for non-null input.
                    valorTributavelStr = valorTributavel.ToString().Replace(".", ",");
                }
                else
                {
                    valorTributavelStr = substituiPontoPorVirgula(valorTributavel.ToString());
                }

                // situacao_tributaria and valor_tributavel follow the description and rate of each
                // item.
                stringXML = stringXML + "   <situacao_tributaria>" + situacaoTrib + "</situacao_tributaria>\r   <valor_tributavel>" +
                    valorTributavelStr +
                 "</valor_tributavel>\r";

                if (enviaLayoutCascavel.Equals("sim"))
                {
                    stringXML = stringXML + "   <valor_deducao>" + envio.ComplementoServicos[i].Servico.Valores.ValorDeducoes.ToString().Replace(".", ",") + "</valor_deducao>\r";
                }
                else
                {
                    stringXML = stringXML + "   <valor_deducao>" + substituiPontoPorVirgula(envio.ComplementoServicos[i].Servico.Valores.ValorDeducoes.ToString()) + "</valor_deducao>\r";
                }

                string valor_issrfStr = "";
                if (enviaLayoutGuarapuava.Equals("sim") || enviaLayoutCascavel.Equals("sim"))
                {
                    // The item's ISS in comma format, which is written as valor_issrf only when
                    // ISS on the RPS is retained.
                    valor_issrfStr = (envio.ComplementoServicos[i].Servico.Valores.ValorIss).ToString().Replace(".", ",");

                }
                else
                {
                    valor_issrfStr = substituiPontoPorVirgula(envio.ComplementoServicos[i].Servico.Valores.ValorIss.ToString());
                }

                if (tcServico.IssRetido == 1) // issrf
                {
                    stringXML = stringXML + "   <valor_issrf>" + valor_issrfStr + "</valor_issrf>\r";
                }
                // Each item closes its own lista before the next one opens.
                stringXML += "  </lista>\r";
            }


            //------TAG CONDICAO DE PAGAMENTO------//
            string tipoPagamento = string.Empty;
            string listaParcelas = string.Empty;

            // An empty payment type closes items and genericos without forma_pagamento. Type "2"
            // adds the parcel list, and any other type sends only tipo_pagamento.
            string tempTipoPagamento = TemCondicaoPagamento(envio);
            if (string.IsNullOrWhiteSpace(tempTipoPagamento))
            {
                stringXML = stringXML + " </itens>\r <genericos>\r" + itemServicoLinha + " </genericos>\r</nfse>";
            }
            else
            {
                if (tempTipoPagamento.Equals("2")) listaParcelas = MontaFormaPagamento(envio);
                tipoPagamento = " </itens>\r <genericos>\r" + itemServicoLinha + " </genericos>\r <forma_pagamento>\r <tipo_pagamento>" + tempTipoPagamento + "</tipo_pagamento>\r" + listaParcelas + " </forma_pagamento>\r</nfse>";
                stringXML = stringXML + tipoPagamento;
            }


            return stringXML;

        }

        /// <summary>
        /// Returns the value of the first complement named tipopagamento, ignoring case and
        /// surrounding spaces, across all RPS complements. A null Complemento array makes the loop
        /// throw; the catch logs it and returns an empty string.
        /// </summary>
        private string TemCondicaoPagamento(BeltaroEnviarLoteRpsEnvio envio)
        {
            string conPag = string.Empty;
            try
            {
                for (int i = 0; i < envio.ComplementoRps.Length; i++)
                {
                    for (int comps = 0; comps < envio.ComplementoRps[i].Complemento.Length; comps++)
                    {
                        if (envio.ComplementoRps[i].Complemento[comps].Nome.ToLower().Trim().Equals("tipopagamento"))
                            return envio.ComplementoRps[i].Complemento[comps].Valor;
                    }
                }
                return conPag;
            }
            catch
            {
                Log.WriteLine("Não encontro a tag de complemento tipo TemCondicaoPagamento");
                return conPag;
            }
        }

        /// <summary>
        /// Builds the parcelas block from complements named parcela, valorparcela and dataparcela.
        /// Values accumulate across complements, and as soon as a positive number, a positive value
        /// and a non-blank date are all present, a parcela tag is written and the three values
        /// reset. Example: 1, 500 and a date, then 2, 500 and a date yield two tags. A trio missing
        /// a part adds nothing, and int.Parse and decimal.Parse follow the current culture.
        /// </summary>
        private string MontaFormaPagamento(BeltaroEnviarLoteRpsEnvio envio)
        {
            int parcela = 0;
            decimal valorParc = 0;
            string dataParc = string.Empty;
            string listaP = string.Empty;
            string listaParcelas = string.Empty;
            for (int i = 0; i < envio.ComplementoRps.Length; i++)
            {
                for (int x = 0; x < envio.ComplementoRps[i].Complemento.Length; x++)
                {
                    if (envio.ComplementoRps[i].Complemento[x].Nome.ToLower().Trim().Equals("parcela"))
                        parcela = int.Parse(envio.ComplementoRps[i].Complemento[x].Valor);
                    if (envio.ComplementoRps[i].Complemento[x].Nome.ToLower().Trim().Equals("valorparcela"))
                        valorParc = decimal.Parse(envio.ComplementoRps[i].Complemento[x].Valor);
                    if (envio.ComplementoRps[i].Complemento[x].Nome.ToLower().Trim().Equals("dataparcela"))
                        dataParc = envio.ComplementoRps[i].Complemento[x].Valor;

                    if (parcela > 0 && valorParc > 0 && !string.IsNullOrWhiteSpace(dataParc))
                    {
                        listaP = listaP + " <parcela>\r <numero>" + parcela + "</numero>\r <valor>" + valorParc + "</valor>\r <data_vencimento>" + dataParc + "</data_vencimento>\r </parcela>\r";
                        dataParc = string.Empty;
                        parcela = 0;
                        valorParc = 0;
                    }
                }
            }
            listaParcelas = " <parcelas>\r" + listaP + "</parcelas>\r";
            return listaParcelas;
        }

        /// <summary>
        /// True only for municipal taxation code "1705", the one code that enables deduction
        /// situations 3, 4 and 5.
        /// </summary>
        private bool codTriMunRegra10(string codTributacaoMunicipio)
        {
            if (codTributacaoMunicipio == "1705") return true;
            return false;
        }

        #region converte

        /// <summary>
        /// Parses the send reply, which must contain a retorno element; the first five characters
        /// of the first codigo decide the outcome. "00001" means success, and any other code
        /// becomes a MensagemRetorno whose text starts at the ninth character. A reply that is not
        /// XML, such as the error text Transmite returns, lands in the catch and comes back as E99
        /// with the raw reply escaped. With retorno but no codigo, the result is an empty string.
        /// </summary>
        public string converteEnviarLoteNfseResposta(string respostaPref, BeltaroEnviarLoteRpsEnvio envio, string xmlEnvio)
        {
            //retorno um xml convertido
            string retornoXML = "";
            try
            {
                string mensagemRetorno = "";

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(respostaPref);

                XmlNodeList resultado = doc.GetElementsByTagName("retorno", "*");

                if (resultado.Count == 0)
                {
                    mensagemRetorno += "<MensagemRetorno><Codigo>99</Codigo><Mensagem>Tag de resultado não encontrada</Mensagem><Correcao>99</Correcao></MensagemRetorno>";
                    retornoXML = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + mensagemRetorno + "</ListaMensagemRetorno></EnviarLoteRpsResposta>";
                }
                else
                {
                    XmlNode node = resultado[0];

                    resultado = doc.GetElementsByTagName("codigo", "*");
                    if (resultado.Count >= 1)  // Existem mensagens
                    {
                        XmlNode msg = resultado[0];

                        if (msg.InnerText.Substring(0, 5) == "00001")
                        {
                            Log.WriteLine("Nota Efetivada com sucesso !!");

                            XmlNodeList numero_nfse = doc.GetElementsByTagName("numero_nfse", "*");

                            XmlNodeList data_geracao = doc.GetElementsByTagName("data_nfse", "*");
                            XmlNodeList hora_geracao = doc.GetElementsByTagName("hora_nfse", "*");
                            XmlNodeList codigo_autenticidade = doc.GetElementsByTagName("cod_verificador_autenticidade", "*");

                            string dataGeracao = "";
                            // Converts data_nfse from dd/MM/yyyy to yyyy-MM-dd and appends T plus
                            // hora_nfse, giving the ISO form used for every date field of the
                            // cached note.
                            dataGeracao =

                            data_geracao[0].InnerText.Substring(6, 4) + "-" +
                                data_geracao[0].InnerText.Substring(3, 2) + "-" +
                                data_geracao[0].InnerText.Substring(0, 2) + "T" +
                                hora_geracao[0].InnerText;



                            string serieRps = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie;
                            string NumeroRps = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero;
                            // The protocol CNPJ.serie.numero is also the name of the first cache
                            // file, which is how the lot consultation finds the note later.
                            string protocoloEnvioRps = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + serieRps + "." + NumeroRps;


                            retornoXML = "<EnviarLoteRpsResposta " + NAMESPACE + "><NumeroLote>" + envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote + "</NumeroLote><DataRecebimento>" + dataGeracao +
                            "</DataRecebimento><Protocolo>" + protocoloEnvioRps + "</Protocolo></EnviarLoteRpsResposta>";

                            // The cached CompNfse is a minimal note: the NFS-e number, the
                            // verification code, the dates, the RPS identity with a fixed Tipo 1
                            // and Status 1, and a fixed OptanteSimplesNacional and IncentivoFiscal
                            // of 2. It has no line breaks, which the single-line readers depend
                            // on.
                            String respAux = "<CompNfse><Nfse><InfNfse><Numero>" + numero_nfse[0].InnerText + "</Numero><CodigoVerificacao>" + codigo_autenticidade[0].InnerText +
                            "</CodigoVerificacao><DataEmissao>" + dataGeracao + "</DataEmissao><DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>" +
                            NumeroRps + "</Numero><Serie>" + serieRps + "</Serie><Tipo>1</Tipo></IdentificacaoRps><DataEmissao>" + dataGeracao + "</DataEmissao> <Status>1</Status></Rps><Competencia>" + dataGeracao +
                            "</Competencia><OptanteSimplesNacional>2</OptanteSimplesNacional><IncentivoFiscal>2</IncentivoFiscal></InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse>";

                            // Three files go under lotes\<CNPJ>. The first is keyed by series and
                            // RPS number for the RPS and lot consultations, the second by NFS-e
                            // number for the range consultation, and the third holds the send XML
                            // with the .Cancel suffix for cancellation. GravaArquivo overwrites
                            // existing files.
                            GravaArquivo(respAux, envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + serieRps + "." + NumeroRps);
                            GravaArquivo(respAux, envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + numero_nfse[0].InnerText);
                            GravaArquivo(xmlEnvio, envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + numero_nfse[0].InnerText + ".Cancel");

                        }
                        else   // Erro
                        {
                            // Example: a codigo of "00040 - Invalid data" gives code 00040 and the
                            // message "Invalid data".
                            mensagemRetorno = mensagemRetorno + "<MensagemRetorno><Codigo>" + msg.InnerText.Substring(0, 5) + "</Codigo><Mensagem>" + msg.InnerText.Substring(8, (msg.InnerText.Length - 8)) +
                                "</Mensagem><Correcao>99</Correcao></MensagemRetorno>";

                            retornoXML = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><EnviarLoteRpsResposta " + NAMESPACE + "><ListaMensagemRetorno>" + mensagemRetorno + "</ListaMensagemRetorno></EnviarLoteRpsResposta>";

                        }
                    }
                }
            }
            catch
            {
                Log.WriteLine("Nota com erro 2 : catch");
                retornoXML = "<EnviarLoteRpsResposta " + NAMESPACE + "><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>" + SecurityElement.Escape(respostaPref) +
                        "</Mensagem><Correcao>Verificar mensagem de erro com prefeitura</Correcao></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
            }
            return retornoXML;
        }


        /// <summary>
        /// Reads an ABRASF-style send reply. CodigoErro with MensagemErro takes precedence, then
        /// every MensagemRetorno copied by child position (code, message, correction), and
        /// otherwise the first NumeroLote, DataRecebimento and Protocolo. Any exception, including
        /// a missing node, gives a fixed E99 answer.
        /// </summary>
        private string converteEnviarLoteRpsRespostaOrig(string respostaipm_atendenet)
        {

            string retornoXML = "";

            XmlDocument doc = new XmlDocument();
            XmlNodeList protocolo = null;
            XmlNodeList numeroLote = null;
            XmlNodeList dataRecebimento = null;
            XmlNodeList mensagemRetorno = null;
            XmlNodeList codigoErro = null;
            XmlNodeList mensagemErro = null;

            try
            {
                doc.LoadXml(respostaipm_atendenet);
                protocolo = doc.GetElementsByTagName("Protocolo", "*");
                numeroLote = doc.GetElementsByTagName("NumeroLote", "*");
                dataRecebimento = doc.GetElementsByTagName("DataRecebimento", "*");
                mensagemRetorno = doc.GetElementsByTagName("MensagemRetorno", "*");
                codigoErro = doc.GetElementsByTagName("CodigoErro", "*");
                mensagemErro = doc.GetElementsByTagName("MensagemErro", "*");

                if (codigoErro != null && codigoErro.Count > 0)
                {
                    retornoXML = "<EnviarLoteRpsResposta " + NAMESPACE + "><ListaMensagemRetorno><MensagemRetorno><Codigo>" + codigoErro[0].InnerText + "</Codigo><Mensagem>" +
                        mensagemErro[0].InnerText + "</Mensagem><Correcao>" + "" + "</Correcao></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
                }
                else if (mensagemRetorno != null && mensagemRetorno.Count > 0)
                {
                    mensagemRetorno = doc.GetElementsByTagName("MensagemRetorno", "*");

                    string mensagem = "";
                    foreach (XmlNode m in mensagemRetorno)
                    {
                        mensagem = mensagem + "<MensagemRetorno><Codigo>" + m.ChildNodes.Item(0).InnerText + "</Codigo><Mensagem>" +
                            m.ChildNodes.Item(1).InnerText + "</Mensagem><Correcao>" + m.ChildNodes.Item(2).InnerText + "</Correcao></MensagemRetorno>";
                    }

                    retornoXML = "<EnviarLoteRpsResposta " + NAMESPACE + "><ListaMensagemRetorno>" + mensagem + "</ListaMensagemRetorno></EnviarLoteRpsResposta>";

                }
                else
                {
                    retornoXML = "<EnviarLoteRpsResposta " + NAMESPACE + "><NumeroLote>" + numeroLote[0].InnerText + "</NumeroLote><DataRecebimento>" + dataRecebimento[0].InnerText +
                    "</DataRecebimento><Protocolo>" + protocolo[0].InnerText + "</Protocolo></EnviarLoteRpsResposta>";

                }
            }
            catch
            {
                Log.WriteLine("Nota com erro 2: catch");
                retornoXML = "<EnviarLoteRpsResposta " + NAMESPACE + "><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_ipm_atendenet" +
                    "</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
            }

            return retornoXML;
        }

        /// <summary>
        /// A reply containing Numero holds a note, which is rebuilt with MontaCompNfse and returned
        /// with Situacao 4. Otherwise each MensagemRetorno is copied by child position with
        /// Situacao 3, and an exception gives Situacao 1 with E99.
        /// </summary>
        public string ConverteConsultarLoteRpsRespostaOrig(string respostaipm_atendenet, BeltaroConsultarLoteRpsEnvio envio)
        {
            string retornoXML = "";
            try
            {

                XmlDocument doc = new XmlDocument();
                XmlNodeList numero = null;

                doc.LoadXml(respostaipm_atendenet);
                numero = doc.GetElementsByTagName("Numero", "*");


                if (numero != null && numero.Count > 0)
                {
                    string listaNfse = MontaCompNfse(respostaipm_atendenet, envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item);

                    retornoXML = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarLoteRpsResposta " + NAMESPACE + "><Situacao>4</Situacao><ListaNfse>" + listaNfse + "</ListaNfse></ConsultarLoteRpsResposta>";
                }
                else
                {
                    XmlNodeList mensagemRetorno = doc.GetElementsByTagName("MensagemRetorno", "*");
                    string mensagem = "";
                    foreach (XmlNode m in mensagemRetorno)
                    {
                        mensagem = mensagem + "<MensagemRetorno><Codigo>" + m.ChildNodes.Item(0).InnerText + "</Codigo><Mensagem>" +
                            m.ChildNodes.Item(1).InnerText + "</Mensagem><Correcao>" + m.ChildNodes.Item(2).InnerText + "</Correcao></MensagemRetorno>";
                    }

                    retornoXML = "<ConsultarLoteRpsResposta " + NAMESPACE + "><Situacao>3</Situacao><ListaMensagemRetorno>" + mensagem + "</ListaMensagemRetorno></ConsultarLoteRpsResposta>";

                }
            }
            catch
            {
                Log.WriteLine("Nota com erro 2: catch");
                retornoXML = "<ConsultarLoteRpsResposta " + NAMESPACE + "><Situacao>1</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no " +
                "plugin_ipm_atendenet</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";
            }

            return retornoXML;
        }


        /// <summary>
        /// In a reply that lists NumeroNota, the first number selects the cache file
        /// CNPJ.&lt;number&gt;, and the note part of that file's first line is returned. Without
        /// NumeroNota, every element named exactly Mensagem becomes an E99 message.
        /// </summary>
        public string ConverteConsultarNfseFaixaRespostaOrig(string respostaipm_atendenet, BeltaroConsultarNfseEnvio envio)
        {

            string retornoXML = "";
            try
            {
                XmlDocument doc = new XmlDocument();
                XmlNodeList numero = null;
                XmlNodeList erro = null;
                string cpfCnpj;

                doc.LoadXml(respostaipm_atendenet);
                numero = doc.GetElementsByTagName("NumeroNota", "*");
                erro = doc.GetElementsByTagName("Erro", "*");
                string str;

                if (numero != null && numero.Count > 0)
                {
                    cpfCnpj = envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item;
                    str = "";

                    string nomeArquivo = envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item + "." + numero[0].InnerText;

                    string dir = "lotes\\" + cpfCnpj;
                    if (!Directory.Exists(dir))
                        dir = "lotes";

                    Log.WriteLine("Chave = " + nomeArquivo);
                    Log.WriteLine("Diretorio = " + dir);
                    Log.WriteLine("Diretorio Completo = " + dir + "\\" + nomeArquivo);

                    try
                    {
                        // The first line of the cache file is cut just after </CompNfse>, whose 11
                        // characters end the note, dropping anything appended after it.
                        StreamReader SR = new StreamReader(dir + "\\" + nomeArquivo);
                        str = SR.ReadLine();
                        SR.Close();
                        //Pego somente a nota
                        str = str.Substring(0, str.IndexOf("</CompNfse>") + 11);

                        retornoXML = "<ConsultarNfseFaixaResposta " + NAMESPACE + "><ListaNfse>" + str + "</ListaNfse></ConsultarNfseFaixaResposta>";

                    }
                    catch
                    {
                        retornoXML = "<ConsultarNfseFaixaResposta><ListaMensagemRetorno><MensagemRetorno><Codigo>99</Codigo><Mensagem>Arquivo " + nomeArquivo +
                        " não encontrado na pasta lotes!</Mensagem><Correcao></Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseFaixaResposta>";
                    }

                }
                else
                {
                    erro = doc.GetElementsByTagName("Mensagem", "*");
                    str = "";
                    foreach (XmlNode n in erro)
                    {
                        // GetElementsByTagName with "*" matches the local name in any namespace,
                        // while Name includes any prefix, so only unprefixed Mensagem elements are
                        // reported.
                        if (n.Name.Equals("Mensagem"))
                        {
                            str = str + "<MensagemRetorno><Codigo>E99</Codigo><Mensagem>" + n.InnerText + "</Mensagem><Correcao></Correcao></MensagemRetorno>";
                        }
                    }
                    retornoXML = "<ConsultarNfseFaixaResposta " + NAMESPACE + "><ListaMensagemRetorno>" + str + "</ListaMensagemRetorno></ConsultarNfseFaixaResposta>";

                }
            }
            catch
            {
                Log.WriteLine("Nota com erro 2: catch");
                retornoXML = "<ConsultarNfseFaixaResposta " + NAMESPACE + "><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_ipm_atendenet" +
                    "</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseFaixaResposta>";
            }
            return retornoXML;
        }


        /// <summary>
        /// Follows the lot consultation's pattern: a reply with Numero returns the rebuilt CompNfse
        /// directly under ConsultarNfseRpsResposta, otherwise the MensagemRetorno list is returned.
        /// Exceptions give E99.
        /// </summary>
        public string ConverteConsultarNfseRpsRespostaOrig(string respostaipm_atendenet, BeltaroConsultarNfseRpsEnvio envio)
        {
            string retornoXML = "";
            try
            {

                XmlDocument doc = new XmlDocument();
                XmlNodeList numero = null;

                doc.LoadXml(respostaipm_atendenet);
                numero = doc.GetElementsByTagName("Numero", "*");

                if (numero != null && numero.Count > 0)
                {
                    retornoXML = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarNfseRpsResposta " + NAMESPACE + ">" + MontaCompNfse(respostaipm_atendenet, envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item) + "</ConsultarNfseRpsResposta>";
                }
                else
                {
                    XmlNodeList mensagemRetorno = doc.GetElementsByTagName("MensagemRetorno", "*");
                    string mensagem = "";
                    foreach (XmlNode m in mensagemRetorno)
                    {
                        mensagem = mensagem + "<MensagemRetorno><Codigo>" + m.ChildNodes.Item(0).InnerText + "</Codigo><Mensagem>" +
                            m.ChildNodes.Item(1).InnerText + "</Mensagem><Correcao>" + m.ChildNodes.Item(2).InnerText + "</Correcao></MensagemRetorno>";
                    }

                    retornoXML = "<ConsultarNfseRpsResposta " + NAMESPACE + "><ListaMensagemRetorno>" + mensagem + "</ListaMensagemRetorno></ConsultarNfseRpsResposta>";

                }
            }
            catch
            {
                Log.WriteLine("Nota com erro 2: catch");
                retornoXML = "<ConsultarNfseRpsResposta " + NAMESPACE + "><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_ipm_atendenet" +
                    "</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseRpsResposta>";
            }
            return retornoXML;
        }

        /// <summary>
        /// Parses the cancellation reply the same way as the send reply: retorno is required, the
        /// first codigo decides, and "00001" means success. Success builds a RetCancelamento with
        /// MontaRetCancelamento, which also needs numero_nfse in the reply; without it the build
        /// throws and ends in the E99 catch.
        /// </summary>
        public string ConverteCancelarNfseRespostaOrig(string respostaPref, BeltaroCancelarNfseEnvio envio)
        {
            //retorno um xml convertido
            string retornoXML = "";
            string mensagemRetorno = "";
            try
            {
                //formato recebido 
                //<?xml version="1.0" encoding="UTF-8"?>
                //  <cancela_nfse>
                //  <cabecalho versao="1"><versaoDados>1</versaoDados></cabecalho>
                //  <retorno>
                //      <codigo>00001</codigo>
                //      <descricao>cancelado com sucesso NFE SF(this)</descricao>
                //  </retorno>
                //</cancela_nfse>


                XmlDocument doc = new XmlDocument();
                doc.LoadXml(respostaPref);

                XmlNodeList resultado = doc.GetElementsByTagName("retorno", "*");

                if (resultado.Count == 0)
                {
                    mensagemRetorno += "<MensagemRetorno><Codigo>99</Codigo><Mensagem>Tag de resultado não encontrada</Mensagem><Correcao>99</Correcao></MensagemRetorno>";
                    retornoXML = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + mensagemRetorno + "</ListaMensagemRetorno></CancelarNfseResposta>";
                }
                else
                {
                    XmlNode node = resultado[0];

                    resultado = doc.GetElementsByTagName("codigo", "*");
                    if (resultado.Count >= 1)  // Existem mensagens
                    {
                        XmlNode msg = resultado[0];

                        if (msg.InnerText.Substring(0, 5) == "00001")
                        {
                            Log.WriteLine("Nota Cancelada com sucesso !!");



                            retornoXML = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" + MontaRetCancelamento(respostaPref, envio) + "</CancelarNfseResposta>";
                        }
                        else   // Erro
                        {
                            mensagemRetorno = mensagemRetorno + "<MensagemRetorno><Codigo>" + msg.InnerText.Substring(0, 5) + "</Codigo><Mensagem>" + msg.InnerText.Substring(8, (msg.InnerText.Length - 8)) +
                                "</Mensagem><Correcao>99</Correcao></MensagemRetorno>";

                            retornoXML = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><CancelarNfseResposta " + NAMESPACE + "><ListaMensagemRetorno>" + mensagemRetorno + "</ListaMensagemRetorno></CancelarNfseResposta>";

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine("Nota com erro 2: catch: " + ex.Message);
                retornoXML = "<CancelarNfseResposta " + NAMESPACE + "><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_ipm_atendenet" + "</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></CancelarNfseResposta>";
            }
            return retornoXML;
        }



        #endregion
        #region Funções Auxiliares

        /// <summary>
        /// Posts xmlEnvio and returns the reply body as text, after first writing the XML to
        /// lotes\&lt;CNPJ&gt;\ipm.txt over the previous copy. With LayoutCascavel, that file is
        /// uploaded through RestSharp with Basic authentication. Otherwise a multipart form is
        /// assembled by hand with login, senha, cidade and the XML as file f1. Failures come back
        /// as text rather than exceptions, so the converters see unparsable XML and answer E99 with
        /// that text.
        /// </summary>
        private string Transmite(string url, X509Certificate2 certificado, string operacao, string CNPJPrestador, string SenhaCNPJ, string xmlEnvio, string cnpj)
        {
            //método usado para enviar a mensagem http.
            string retorno = "";
            string cidadeIAP = "";
            string ipmAuthorization = FunGenericas.BuscaComplementosConfigurador(cnpj, "AutorizaAuthorization").Trim().ToLower();
            string enviaLayoutGuarapuava = FunGenericas.BuscaComplementosConfigurador(cnpj, "LayoutGuarapuava").ToLower();
            string enviaLayoutCascavel = FunGenericas.BuscaComplementosConfigurador(cnpj, "LayoutCascavel").ToLower();

            // The trailing backslash lets the file name be appended directly, and the two
            // CreateDirectory calls make both levels.
            string dir = "lotes\\" + CNPJPrestador + "\\";
            string arqEntrada = dir + "ipm.txt";
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory("lotes");
                Directory.CreateDirectory(dir);
            }

            //gravar arquivo para criar novo post
            StreamWriter SW = new StreamWriter(arqEntrada);
            SW.Write(xmlEnvio);
            SW.Close();

            if (enviaLayoutCascavel.Equals("sim"))
            {
#pragma warning disable SYSLIB0014
                // ServicePointManager settings are process-wide, so they apply to every later
                // request in the process, not only this one.
                ServicePointManager.Expect100Continue = false;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                try
                {
                    RestClient client = new RestClient(url);
                    client.Timeout = -1;
                    RestRequest request = new RestRequest(Method.POST);

                    // The Basic credentials are CNPJ:key, encoded with Encoding.Default and then
                    // Base64.
                    string autorizacao = Convert.ToBase64String(System.Text.Encoding.Default.GetBytes(CNPJPrestador + ":" + SenhaCNPJ));
                    request.AddHeader("Authorization", "Basic " + autorizacao);

                    // The saved XML goes as a file part named filename with an XML content type.
                    request.AddFile("filename", arqEntrada, "text/xml; charset=utf-8");
                    IRestResponse response = client.Execute(request);

                    retorno = response.Content;
                    Log.WriteLine("Resp: " + retorno);
                }
                catch (Exception ex)
                {
                    // Exception text is returned with the prefix "ERRO Transmite(): ".
                    retorno = "ERRO Transmite(): " + ex.ToString();
                }
                return retorno;

            }
#pragma warning restore SYSLIB0014

            try
            {
#pragma warning disable SYSLIB0014
                // Both branches set the same two options: no Expect: 100-continue handshake, and
                // TLS 1.2 only.
                if (ipmAuthorization.Equals("sim") || enviaLayoutGuarapuava.Equals("sim"))
                {
                    //parana de Irati esta dando erro de vazio no receiver, para solucionar coloquei os dois parametros abaixo, fica funcionando normal
                    ServicePointManager.Expect100Continue = false;
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                }
                else
                {
                    ServicePointManager.Expect100Continue = false;
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                }
                HttpWebRequest oRequest = (HttpWebRequest)WebRequest.Create(url);
#pragma warning restore SYSLIB0014
                // AutorizaAuthorization adds the Basic header with the same credentials that the
                // form fields carry; the content type set here is replaced further down.
                if (ipmAuthorization.Equals("sim"))
                {
                    oRequest.Headers["Authorization"] = "Basic " + System.Convert.ToBase64String(System.Text.Encoding.Default.GetBytes(CNPJPrestador + ":" + SenhaCNPJ));
                    oRequest.ContentType = "multipart/form-data";
                }

                oRequest.Method = "POST";
                // 512000 is only the initial capacity, and MemoryStream grows past it.
                Stream stm = new MemoryStream(512000); // 512K max post data
                StreamWriter stmw = new StreamWriter(stm, Encoding.Default);
                // The boundary is built from the current tick count in hex, so each request gets
                // its own.
                string delimitador = "----------------------------" + DateTime.Now.Ticks.ToString("x");
                stmw.WriteLine("--" + delimitador);
                stmw.WriteLine("Content-Disposition: form-data; name=\"login\"");
                stmw.WriteLine();
                stmw.WriteLine(CNPJPrestador);

                stmw.WriteLine("--" + delimitador);
                stmw.WriteLine("Content-Disposition: form-data; name=\"senha\"");
                stmw.WriteLine();
                stmw.WriteLine(SenhaCNPJ);
                stmw.WriteLine("--" + delimitador);
                stmw.WriteLine("Content-Disposition: form-data; name=\"cidade\"");
                stmw.WriteLine();
                // cidade is always sent empty and is followed by an extra blank line inside that
                // part.
                stmw.WriteLine(cidadeIAP);
                stmw.WriteLine();
                stmw.WriteLine("--" + delimitador);
                // The file part is named f1 with the file name ipm.xml and holds the XML text
                // encoded with Encoding.Default.
                stmw.WriteLine("Content-Disposition: form-data; name=\"f1\"; filename=\"ipm.xml\"");
                stmw.WriteLine();
                stmw.WriteLine(xmlEnvio);
                stmw.WriteLine("--" + delimitador + "--");
                stmw.Flush();
                // The stream is rewound after flushing, so the whole body can be copied into temp
                // and its length set as ContentLength before the request stream opens.
                stm.Seek(0, SeekOrigin.Begin); //reset
                byte[] temp = new byte[stm.Length];
                stm.Read(temp, 0, (int)stm.Length);
                oRequest.ContentType = "multipart/form-data; boundary=" + delimitador;
                oRequest.ContentLength = stm.Length;
                // Five-minute timeout, given in milliseconds.
                oRequest.Timeout = 300000;
                Stream oPostStream = oRequest.GetRequestStream();
                oPostStream.Write(temp, 0, temp.Length);
                oPostStream.Close();

                //Send the request.
                WebResponse oReponse = oRequest.GetResponse();
                //Pega a stream de retorno
                StreamReader stIn = new StreamReader(oReponse.GetResponseStream());
                //E retorna o resultado
                retorno = stIn.ReadToEnd();
                stIn.Close();

            }
            catch (Exception ex)
            {
                // Only the exception message is returned, such as the text of an HTTP error
                // status.
                retorno = ex.Message;
            }

            return retorno;
        }

        /// <summary>
        /// Reads the provider key from integrador_nfse.xml in the working directory on every call.
        /// The root is taken as the node after the first child, which assumes a leading
        /// declaration. Each entry's first child holds the CNPJ, and the last chave sibling after
        /// it wins; an unknown CNPJ gives an empty string.
        /// </summary>
        public static string BuscaChaveConfigurador(string cnpj)
        {
            XmlDocument DOM = new XmlDocument();
            DOM.Load("integrador_nfse.xml");
            XmlNode prest = DOM.FirstChild.NextSibling;
            string chave_prestador = "";
            foreach (XmlNode n in prest)
            {
                XmlNode filho = n.FirstChild;

                if (filho.InnerText.Equals(cnpj))
                {
                    filho = filho.NextSibling;
                    while (filho != null)
                    {
                        if (filho.LocalName.Equals("chave"))
                            chave_prestador = filho.InnerText;
                        filho = filho.NextSibling;
                    }
                }
            }

            return chave_prestador;
        }

        /// <summary>
        /// Copies every MensagemRetorno with its Codigo, Mensagem and Correcao found by local name,
        /// turning angle brackets into parentheses so the text can be embedded without escaping.
        /// Code E221 sets situacao to 2. A reply with no MensagemRetorno returns a single 9999
        /// message, and malformed XML throws to the caller.
        /// </summary>
        private string retornaMensagemRetorno(string resp, ref string situacao)
        {
            string retorno = "";
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(resp);

            XmlNodeList mensagemRetorno = doc.GetElementsByTagName("MensagemRetorno", "*");
            if (mensagemRetorno != null && mensagemRetorno.Count > 0)
            {
                string aux = mensagemRetorno[0].FirstChild.Value;
                XmlNodeList mensagemRetorno1 = doc.GetElementsByTagName("MensagemRetorno", "*");
                if (mensagemRetorno1 != null && mensagemRetorno1.Count > 0)
                {
                    for (int i = 0; i < mensagemRetorno1.Count; i++)
                    {
                        XmlNode node = mensagemRetorno1[i];

                        String codigo = "";
                        String mensagem = "";
                        String correcao = "";

                        // Percorro os nodos da folha caso consiga pego os dados e gravo no objeto
                        foreach (XmlNode n in node.ChildNodes)
                        {
                            if (n.LocalName.Equals("Codigo")) codigo = n.InnerText;
                            else if (n.LocalName.Equals("Mensagem")) mensagem = n.InnerText;
                            else if (n.LocalName.Equals("Correcao")) correcao = n.InnerText;
                        }

                        // Usando o html enconding no XML ele estava substituendo corretamente, como usa o & + lig + t + ; ou seja & + simbolo de menor + t
                        // este problema não ocorria no .Net, então estou substituindo localmente nesta string primeiramente
                        // os sinais de "<" pelas abre chaves e depois os ">" pelas fecha chaves, ao invés de mudar por "&lt;" e "&gt;"

                        mensagem = mensagem.Replace("<", "(").Replace(">", ")");
                        correcao = correcao.Replace("<", "(").Replace(">", ")");

                        retorno = retorno + "<MensagemRetorno><Codigo>" + codigo + "</Codigo><Mensagem>" + mensagem + "</Mensagem><Correcao>" + correcao + "</Correcao></MensagemRetorno>";

                        if (codigo.Equals("E221"))
                            situacao = "2"; // Duplicidade

                    }
                }

                return retorno;
            }

            return "<MensagemRetorno><Codigo>9999</Codigo><Mensagem>Erro XML retorno. Não foi encontrada lista de erros!</Mensagem><Correcao>Verificar Log de resposta da prefeitura</Correcao></MensagemRetorno>";
        }

        /// <summary>
        /// Rebuilds a minimal CompNfse from an ABRASF-style reply. It requires the first Numero,
        /// CodigoAutenticidade and DataEmissao, plus the first three children of the first
        /// IdentificacaoRps by position (number, series, type); a missing one throws. The lookups
        /// without "*" compare the qualified name, so those three lookups only find unprefixed
        /// elements.
        /// </summary>
        public static string MontaCompNfse(string respPrefeitura, string cnpj)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(respPrefeitura);
            XmlNodeList numero = doc.GetElementsByTagName("Numero", "*");
            XmlNodeList codAut = doc.GetElementsByTagName("CodigoAutenticidade", "*");
            XmlNodeList identifRps = doc.GetElementsByTagName("IdentificacaoRps");
            XmlNodeList decPrestServico = doc.GetElementsByTagName("DeclaracaoPrestacaoServico");
            XmlNodeList dataEmissao = doc.GetElementsByTagName("DataEmissao");
            XmlNodeList simplesNacional = doc.GetElementsByTagName("OptanteSimplesNacional", "*");

            string numeroRPS = identifRps[0].ChildNodes[0].InnerText;
            string serieRps = identifRps[0].ChildNodes[1].InnerText;
            string tipoRps = identifRps[0].ChildNodes[2].InnerText;
            string dataEmiss = dataEmissao[0].InnerText;
            string nfseFormat = "";

            // A numeroNotaPrefeitura value of "s" normalizes the number through retornaNumeroNfse;
            // otherwise the number is copied as is.
            if (CarregaParamNumeroNotaPrefeitura(cnpj))
            {
                nfseFormat = retornaNumeroNfse(numero[0].InnerText);
            }
            else nfseFormat = numero[0].InnerText;

            string incentivoFiscal = "2";

            // A value shorter than 12 characters gets T00:00:00 appended, so a 10-character
            // yyyy-MM-dd becomes a full timestamp; the same value fills both DataEmissao and
            // Competencia.
            if (dataEmiss.Length < 12)
                dataEmiss = dataEmiss + "T00:00:00";

            string MontaCompletoNota = "<CompNfse><Nfse><InfNfse><Numero>" + nfseFormat + "</Numero><CodigoVerificacao>" + codAut[0].InnerText + "</CodigoVerificacao><DataEmissao>" + dataEmiss +
               "</DataEmissao><DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>" + numeroRPS + "</Numero><Serie>" + serieRps + "</Serie><Tipo>" + tipoRps +
               "</Tipo></IdentificacaoRps><DataEmissao>" + dataEmiss + "</DataEmissao> <Status>1</Status></Rps><Competencia>" + dataEmiss + "</Competencia>";

            if (simplesNacional != null && simplesNacional.Count > 0)
                MontaCompletoNota = MontaCompletoNota + "<OptanteSimplesNacional>" + simplesNacional[0].InnerText + "</OptanteSimplesNacional>";

            MontaCompletoNota = MontaCompletoNota + "<IncentivoFiscal>" + incentivoFiscal + "</IncentivoFiscal>";

            MontaCompletoNota = MontaCompletoNota + "</InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse>";

            return MontaCompletoNota;
        }

        /// <summary>
        /// Performs the same lookup as BuscaChaveConfigurador for the numeroNotaPrefeitura entry
        /// and returns true only for the exact value "s".
        /// </summary>
        public static bool CarregaParamNumeroNotaPrefeitura(string cnpj)
        {
            XmlDocument DOM = new XmlDocument();
            DOM.Load("integrador_nfse.xml");
            XmlNode prest = DOM.FirstChild.NextSibling;
            string numeroNotaPrefeitura = "";
            foreach (XmlNode n in prest)
            {
                XmlNode filho = n.FirstChild;

                if (filho.InnerText.Equals(cnpj))
                {
                    filho = filho.NextSibling;
                    while (filho != null)
                    {
                        if (filho.LocalName.Equals("numeroNotaPrefeitura"))
                            numeroNotaPrefeitura = filho.InnerText;
                        filho = filho.NextSibling;
                    }
                }
            }

            return numeroNotaPrefeitura.Equals("s");
        }

        /// <summary>
        /// Normalizes an NFS-e number. A value longer than 11 characters after trimming loses its
        /// first four characters before parsing, and the final int parse drops leading zeros.
        /// Example: "987600000123" gives "123", "00045" gives "45", and an empty string gives "0".
        /// Non-digits or values above Int32.MaxValue throw.
        /// </summary>
        public static string retornaNumeroNfse(string numeroNfse)
        {
            int numFormatado = 0;
            if (numeroNfse.Trim().Length > 11)
                numeroNfse = long.Parse(numeroNfse.Substring(4)).ToString();

            if (numeroNfse != null && numeroNfse != "")
                numFormatado = Int32.Parse(numeroNfse);

            return numFormatado.ToString();
        }

        /// <summary>
        /// Applies the CPF mask to 11 characters and the CNPJ mask to 14; other lengths come back
        /// unchanged. Example: "12345678901" becomes 123.456.789-01.
        /// </summary>
        public string formataCpfCnpj(string item)
        {
            if (item.Length == 11)
                return Convert.ToUInt64(item).ToString(@"000\.000\.000\-00");
            if (item.Length == 14)
                return Convert.ToUInt64(item).ToString(@"00\.000\.000\/0000\-00");

            return item;
        }

        /// <summary>
        /// Strips brackets, dashes, spaces and one leading zero, then returns a fixed message if
        /// the rest is not a 64-bit number. Up to nine digits come back unchanged, while ten and
        /// eleven digits get the area-code mask with a four- or five-digit prefix. Example: "(041)
        /// 3333-4444" becomes 4133334444 and then (41)3333-4444.
        /// </summary>
        private string formataTelefone(string telefone)
        {
            telefone = telefone.Replace(")", "").Replace("(", "").Replace("-", "").Replace(" ", "").Trim();
            if (telefone.StartsWith("0"))
                telefone = telefone.Remove(0, 1);

            try
            {
                long telf = Convert.ToInt64(telefone);
            }
            catch
            {
                return "Telefone com caracter inváludo";
            }

            if (telefone.Length <= 8) return telefone;

            if (telefone.Length == 10)
                return Convert.ToUInt64(telefone).ToString(@"\(00\)0000\-0000");

            if (telefone.Length == 11)
                return Convert.ToUInt64(telefone).ToString(@"\(00\)00000\-0000");

            if (telefone.Length >= 12)
            {
                telefone = telefone.Substring(telefone.Length - 12);
                return Int32.Parse(telefone).ToString(@"(00)00000-0000");
            }

            return telefone;
        }

        /// <summary>
        /// Writes the text plus a line terminator to lotes\&lt;dir&gt;\&lt;chave&gt;, creating both
        /// directory levels first and overwriting any existing file.
        /// </summary>
        private void GravaArquivo(string resposta, string dir, string chave)
        {
            //grava arquivo
            if (!Directory.Exists("lotes"))
                Directory.CreateDirectory("lotes");

            string dir_nome = "lotes\\" + dir;
            if (!Directory.Exists(dir_nome))
                Directory.CreateDirectory(dir_nome);

            StreamWriter SW = new StreamWriter(dir_nome + "\\" + chave);
            SW.WriteLine(resposta);
            SW.Close();
        }

        /// <summary>
        /// Example: CNPJ c and RPS "00012" give c.rps12; an RPS that is not a 32-bit integer is
        /// logged and gives "xxx".
        /// </summary>
        private static string MontaChaveRps(string cnpj, string rps)
        {
            int rpsInt = 0;
            if (Int32.TryParse(rps, out rpsInt))
            {
                return cnpj + ".rps" + rpsInt.ToString();
            }
            else
            {
                Log.WriteLine("ERRO ao converter RPS para int: " + rps);
                return "xxx";
            }
        }

        /// <summary>
        /// Builds the cancellation confirmation from the request's identification plus the
        /// normalized first numero_nfse of the reply, with the current local time and a fixed
        /// CodigoCancelamento of 2. The document number is always placed in a Cnpj element,
        /// whatever its length.
        /// </summary>
        public static string MontaRetCancelamento(string respPrefeitura, BeltaroCancelarNfseEnvio envio)
        {

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(respPrefeitura);
            XmlNodeList numero_nfse = doc.GetElementsByTagName("numero_nfse", "*");

            string cpfcnpj = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            string dataHora = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
            string numeroNfse = "";
            numeroNfse = retornaNumeroNfse(numero_nfse[0].InnerText);

            string retCancelamento = "<RetCancelamento><NfseCancelamento versao=\"2.01\"><Confirmacao>" +
                 "<Pedido>" +
                 "<InfPedidoCancelamento>" +
                     "<IdentificacaoNfse>" +
                        "<Numero>" + numeroNfse + "</Numero>" +
                        "<CpfCnpj>" +
                            "<Cnpj>" + cpfcnpj + "</Cnpj>" +
                        "</CpfCnpj>" +
                        "<InscricaoMunicipal>" + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal + "</InscricaoMunicipal>" +
                        "<CodigoMunicipio>" + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio + "</CodigoMunicipio>" +
                     "</IdentificacaoNfse>" +
                     "<CodigoCancelamento>2</CodigoCancelamento>" +
                 "</InfPedidoCancelamento>" +
               "</Pedido>" +
               "<DataHora>" + dataHora + "</DataHora>" +
             "</Confirmacao>" +
     "</NfseCancelamento>" +
 "</RetCancelamento>";

            return retCancelamento;
        }




        /// <summary>
        /// Reads the first line of lotes\&lt;dir&gt;\&lt;chave&gt;, or of lotes\&lt;chave&gt; when
        /// that directory is missing. Any text after &lt;/CompNfse&gt; is returned in
        /// cpfCnpjTomador and cut from the note. The NFS-e number goes into gsNumeroNota and the
        /// verification code into codVer, and any failure sets erro and returns a code 99 block
        /// naming the key.
        /// </summary>
        public string retornaCompNfse(string chave, string dir, out string cpfCnpjTomador, out string codVer, out bool erro)
        {
            erro = false;
            string str = "";
            codVer = "";
            cpfCnpjTomador = "";
            string dir_nome = "lotes\\" + dir;
            if (!Directory.Exists(dir_nome))
                dir_nome = "lotes";

            Log.WriteLine("Chave = " + chave);
            Log.WriteLine("Diretorio = " + dir_nome);
            Log.WriteLine("Diretorio Completo = " + dir_nome + "\\" + chave);
            try
            {
                StreamReader SR = new StreamReader(dir_nome + "\\" + chave);
                str = SR.ReadLine();
                SR.Close();

                //pega cpfCnpjTomador
                cpfCnpjTomador = str.Substring(str.IndexOf("</CompNfse>") + 11);
                Log.WriteLine("CPF/CNPJ Tomador: " + cpfCnpjTomador);

                //Pego somente a nota
                str = str.Substring(0, str.IndexOf("</CompNfse>") + 11);

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(str);
                XmlNodeList numeroNFSe = doc.GetElementsByTagName("Numero", "*");
                gsNumeroNota = numeroNFSe[0].InnerText;

                XmlNodeList codVerIPM = doc.GetElementsByTagName("CodigoVerificacao", "*");
                codVer = codVerIPM[0].InnerText;

            }
            catch
            {
                erro = true;
                str = "<ListaMensagemRetorno><MensagemRetorno><Codigo>99</Codigo><Mensagem>Arquivo " + chave + " não encontrado na pasta lotes!</Mensagem><Correcao></Correcao></MensagemRetorno></ListaMensagemRetorno>";
            }

            return str;
        }

        /// <summary>
        /// Computes the rate in percent, rounded by formatting to N2 text and parsing it back.
        /// Example: tax 50 on base 1000 gives 5.00. Zero or negative tax gives 0, and a zero base
        /// with positive tax throws DivideByZeroException.
        /// </summary>
        public static decimal calculaAliquota(decimal vlrBase, decimal vlrImposto)
        {
            decimal aliquota = 0.00m;
            if (vlrImposto > 0)
            {
                aliquota = Convert.ToDecimal(((vlrImposto * 100) / vlrBase).ToString("N2"));
            }
            return aliquota;
        }

        /// <summary>
        /// Keeps digits only. Ten digits give an area code of "0" plus the first two and a phone of
        /// the last eight; eleven digits take the first three as the area code. Example: "(41)
        /// 3333-4444" and "041 3333-4444" both give 041 and 33334444. Null or any other length
        /// gives two empty strings.
        /// </summary>
        private void DDDtelefone(string dddTelefone, out string ddd, out string telefone)
        {
            ddd = "";
            telefone = "";
            if (dddTelefone == null) return;

            dddTelefone = FunGenericas.SoNumero(dddTelefone);
            if (dddTelefone.Length == 10)
            {
                telefone = dddTelefone.Substring((dddTelefone.Length - 8), 8);
                ddd = "0" + dddTelefone.Substring(0, 2);
            }
            else if (dddTelefone.Length == 11)
            {
                telefone = dddTelefone.Substring((dddTelefone.Length - 8), 8);
                ddd = dddTelefone.Substring(0, 3);
            }
        }

        /// <summary>
        /// Replaces each accented letter with the plain letter at the same index of the second
        /// string, so the two strings must stay the same length. Example: "Japão" becomes "Japao".
        /// </summary>
        public static string removerAcentos(string texto)
        {
            string comAcento = "ÄÅÁÂÀÃäáâàãÉÊËÈéêëèÍÎÏÌíîïìÖÓÔÒÕöóôòõÜÚÛüúûùÇç";
            string semAcento = "AAAAAAaaaaaEEEEeeeeIIIIiiiiOOOOOoooooUUUuuuuCc";
            for (int i = 0; i < comAcento.Length; i++)
            {
                texto = texto.Replace(comAcento[i].ToString(), semAcento[i].ToString());
            }
            return texto;
        }
        #endregion

        /// <summary>
        /// Row of the municipality table; the static list is loaded once from
        /// municipios_ipm_atendenet.txt and shared by every instance.
        /// </summary>
        private class Municipio
        {
            public string codIbge;
            public string codSiafi;
            public string nome;
            public string uf;
            static private ArrayList municipios = null;

            /// <summary>
            /// Splits each line on ';' into IBGE code, SIAFI code, state and name, uppercasing
            /// state and name and skipping lines with fewer than four columns. Any call after the
            /// first returns at once.
            /// </summary>
            public static void Carrega()
            {
                if (municipios != null)
                    return;
                StreamReader SR = new StreamReader("municipios_ipm_atendenet.txt");
                municipios = new ArrayList();
                string strLinha;
                string[] colunas;
                Municipio mun;

                while ((strLinha = SR.ReadLine()) != null)
                {
                    colunas = strLinha.Split(';');
                    if (colunas.Length < 4)
                        continue;
                    mun = new Municipio();
                    mun.codIbge = colunas[0].Trim();
                    mun.codSiafi = colunas[1].Trim();
                    mun.uf = colunas[2].Trim().ToUpper();
                    mun.nome = colunas[3].Trim().ToUpper();
                    municipios.Add(mun);
                }
                SR.Close();
            }

            /// <summary>
            /// Finds the SIAFI code for an IBGE code by linear search. One code is answered with a
            /// fixed value first, an unknown code comes back as the IBGE number itself, and an
            /// exception gives "0". Loading happens outside the try, so a missing table file throws
            /// to the caller.
            /// </summary>
            public static string Pesquisa(int piIbge)
            {
                if (municipios == null)
                    Carrega();
                try
                {
                    if (piIbge == 2111300)
                    {
                        return "0921";
                    }

                    foreach (Municipio mun in municipios)
                    {
                        if (mun.codIbge == piIbge.ToString())
                        {
                            return mun.codSiafi;
                        }
                    }
                    return piIbge.ToString();
                }
                catch
                {
                    Log.WriteLine("ERRO na Pesquisa() de municipios: ibge: " + piIbge);
                    return "0";
                }
            }

            /// <summary>
            /// Also returns the name. It does not call Carrega, so it relies on the table being
            /// loaded already; with no table the loop throws and the catch answers "0" and "não
            /// identificado".
            /// </summary>
            public static void Pesquisa(int piIbge, out string MunicipioCodigoSiaf, out string MunicipioDescricaoSiaf)
            {
                try
                {
                    if (piIbge == 2111300)
                    {
                        MunicipioCodigoSiaf = "0921";
                        MunicipioDescricaoSiaf = "São Luís";
                        return;

                    }

                    foreach (Municipio mun in municipios)
                    {
                        if (mun.codIbge == piIbge.ToString())
                        {
                            MunicipioCodigoSiaf = mun.codSiafi;
                            MunicipioDescricaoSiaf = mun.nome;
                            return;
                        }
                    }

                    MunicipioCodigoSiaf = piIbge.ToString();
                    MunicipioDescricaoSiaf = "não identificado";
                }
                catch
                {
                    Log.WriteLine("ERRO na Pesquisa() de municipios: ibge: " + piIbge);
                    MunicipioCodigoSiaf = "0";
                    MunicipioDescricaoSiaf = "não identificado";
                }
            }
        }

        /// <summary>
        /// Row of the country table, loaded once from CodBacenPaises.txt as code;name lines with at
        /// least two columns.
        /// </summary>
        private class Paises
        {
            public string codigo;
            public string nomePais;
            private static ArrayList listaPaises = null;


            public static void CarregaPaises()
            {
                if (listaPaises != null)
                    return;
                StreamReader SR = new StreamReader("CodBacenPaises.txt");
                listaPaises = new ArrayList();
                string strLinha;
                string[] colunas;
                Paises pais;

                while ((strLinha = SR.ReadLine()) != null)
                {
                    colunas = strLinha.Split(';');
                    if (colunas.Length < 2)
                        continue;
                    pais = new Paises();
                    pais.codigo = colunas[0].Trim();
                    pais.nomePais = colunas[1].Trim();
                    listaPaises.Add(pais);
                }

                SR.Close();

            }

            /// <summary>
            /// Returns the name whose code equals the given text exactly, or pPais when none
            /// matches; a load or lookup exception gives "0". Codes are compared as text, so
            /// leading zeros must agree.
            /// </summary>
            public static string PesquisaPaises(string pPais, string piCodIbge)
            {
                try
                {
                    if (listaPaises == null)
                        CarregaPaises();

                    foreach (Paises pais in listaPaises)
                    {
                        if (pais.codigo.Equals(piCodIbge))
                        {
                            return pais.nomePais;
                        }
                    }
                    return pPais;
                }
                catch
                {
                    Log.WriteLine("ERRO na Pesquisa() de Países: código: " + piCodIbge);
                    return "0";
                }
            }

        }
        #endregion
        #endregion
    }
}

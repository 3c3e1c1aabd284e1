/*
 * PrepararContexto rebuilds a saved coupon as an in-memory note with its emitter and consumer, and
 * validates it. EmitirNFCe then reserves a number, signs and sends the note, moves to the next
 * number on a duplicate, and falls back to off-line contingency when SEFAZ cannot be reached.
 * Authorized, rejected and contingency outcomes go to the history through SalvarHistorico, which
 * also keeps the numbering control in step. TransmitirContingenciaParaSefaz later resends a stored
 * contingency XML, or rebuilds a rejected note. Both entry points share one static lock, and each
 * instance remembers the last XML it prepared for printing.
 */
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Xml;
using Evvinor.Business.DFe.Servicos;
using Evvinor.Business.DFe.Servicos.NFe;
using Evvinor.Business.DFe.Xml.NFe;
using Evvinor.Unidanfe;
using Evvinor.Unidanfe.Configurations;
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.Configuration;
using PDV.Core.Infrastructure.Data;
using PDV.Core.Infrastructure.External.Fiscal.Modelo55;
using PDV.Core.Shared.Constants;

namespace PDV.Core.Infrastructure.External.Fiscal;

/// <summary>
/// NFC-e (modelo 65) das vendas do PDV: monta o XML a partir do cupom salvo, assina, transmite e
/// guarda o XML e o histórico (historico_nfce), como o <see cref="NfeManager"/> faz com a NF-e.
/// Sem comunicação com a SEFAZ, emite em contingência off-line (tpEmis 9), pendente de transmissão.
/// O DANFE NFC-e sai pelo Unidanfe (002).
/// </summary>
public sealed class FiscalManager
{
    /// <summary>
    /// Log category passed to every Logger call in this class.
    /// </summary>
    private const string Contexto = "NFCe";
    /// <summary>
    /// Values written to HistoricoNfce.StatusEnvio. TransmitirInterno compares a history's status
    /// with Rejeitado, ignoring case, to choose between rebuilding the note and resending the
    /// stored file.
    /// </summary>
    private const string Autorizado = "AUTORIZADO";
    private const string Contingencia = "CONTINGENCIA";
    private const string Rejeitado = "REJEITADO";
    /// <summary>
    /// Caps the numbers tried in one emission. Starting at N, duplicates can push the attempt up to
    /// N+4; after that the loop gives up.
    /// </summary>
    private const int MaxTentativasNumero = 5;
    /// <summary>
    /// cStat values accepted as authorized, both in the direct response and in the protocol query
    /// used by TransmitirInterno.
    /// </summary>
    private static readonly HashSet<int> CStatAutorizada = new() { 100, 150 };

    // A numeração da NFC-e é uma só para o processo: uma emissão por vez.
    private static readonly object Trava = new();

    private readonly DatabaseHelper _db;
    /// <summary>
    /// Set by PrepararImpressao after an authorization or a contingency emission, and read by
    /// ImprimirUltimaNfcePreparada. This is instance state, so printing must go through the same
    /// FiscalManager that emitted.
    /// </summary>
    private string? _ultimaNfcePreparada;
    private bool _ultimaPreparadaEmContingencia;

    public FiscalManager(DatabaseHelper db)
    {
        _db = db;
    }

    /// <summary>A última EmitirNFCe bem-sucedida saiu em contingência.</summary>
    public bool UltimaEmissaoFoiContingencia { get; private set; }

    /// <summary>
    /// Emite a NFC-e do cupom salvo. True quando autorizada ou emitida em contingência; false
    /// quando rejeitada (motivo no histórico) ou quando faltam dados (motivo no log).
    /// </summary>
    public bool EmitirNFCe(int cupomId, Action<string>? progresso = null)
    {
        // The lock also wraps TransmitirContingenciaParaSefaz, so an emission and a transmission
        // never overlap inside this process.
        lock (Trava)
        {
            // Reset before every attempt, so a failed emission never reports the previous sale's
            // contingency flag.
            UltimaEmissaoFoiContingencia = false;
            try
            {
                return EmitirInterno(cupomId, progresso);
            }
            catch (Exception ex)
            {
                // Any exception not handled inside EmitirInterno turns into a logged error and
                // false. Only communication failures during the send are caught earlier.
                Logger.Error($"Erro ao emitir a NFC-e do cupom {cupomId}", ex, Contexto);
                return false;
            }
        }
    }

    /// <summary>
    /// Order of work: validate the coupon, load the certificate, reserve the next number, then loop
    /// over numbers. It returns true only from an authorization or from EmitirContingencia.
    /// </summary>
    private bool EmitirInterno(int cupomId, Action<string>? progresso)
    {
        progresso?.Invoke("Preparando NFC-e...");
        var (ctx, pendencias) = PrepararContexto(cupomId);
        // A null context always comes with at least one pendency. A context that was built can
        // still carry validator pendencies, and either case blocks emission.
        if (ctx == null || pendencias.Count > 0)
        {
            Logger.Warning($"NFC-e do cupom {cupomId} não emitida: {string.Join(" ", pendencias)}", Contexto);
            return false;
        }

        // A certificate failure is logged rather than thrown; the error text comes from
        // NfeManager.
        if (!NfeManager.TentarCarregarCertificado(out var configuracaoLocal, out var certificado, out var erro))
        {
            Logger.Warning($"NFC-e do cupom {cupomId} não emitida: {erro}", Contexto);
            return false;
        }

        // Series 1 is used when no NFC-e control record or series is found.
        var serie = _db.GetControleNfce()?.NumeroSerie ?? 1;
        // The first number tried, taken for this series and for production or homologation
        // according to the emitter's environment.
        var numero = _db.ObterProximoNumeroNfceValido(ctx.Producao, serie);
        var responsavel = NfeManager.LerResponsavelTecnico(configuracaoLocal, ctx.Emitente);
        var versao = NfeManager.VersaoAplicativo();

        // Cada volta é um número; só a duplicidade (204/539: número já usado por outro PDV) passa ao seguinte.
        for (var tentativa = 1; tentativa <= MaxTentativasNumero; tentativa++)
        {
            // The time is taken per attempt, so every retried number carries its own emission date
            // and time.
            var agora = DateTimeOffset.Now;
            progresso?.Invoke($"Gerando XML da NFC-e {numero} (série {serie})...");
            // The numeric code is regenerated from each attempted number, so every retry builds a
            // fresh XML and key.
            var envio = NfeXmlBuilder.ConstruirNfce(ctx, serie, numero, agora, NfeXmlBuilder.GerarCodigoNumerico(numero),
                versao, responsavel, TipoEmissao.Normal, null, null);
            var autorizacao = new Autorizacao(envio, CriarConfiguracao(certificado!, ctx.Emitente, TipoEmissao.Normal));
            // The history record is built before sending but saved only on authorization or
            // rejection. A duplicate leaves no history for the skipped number.
            var historico = NovoHistorico(cupomId, ctx, serie, numero, envio.NFe[0].InfNFe[0].Chave, agora);

            progresso?.Invoke("Enviando NFC-e para a SEFAZ...");
            try
            {
                // Only exceptions that SefazComunicacao classifies as communication failures lead
                // to contingency. Any other exception reaches EmitirNFCe's catch and yields false.
                autorizacao.Executar();
            }
            catch (Exception ex) when (SefazComunicacao.EhFalhaComunicacao(ex))
            {
                Logger.Error($"Sem resposta da SEFAZ na NFC-e {numero}", ex, Contexto);
                // Automatic contingency is read from the current settings at the moment of
                // failure. When it is off, the coupon stays without an NFC-e.
                if (!FiscalSettings.CarregarAtual().ContingenciaAutomatica)
                    return false;
                progresso?.Invoke("SEFAZ sem comunicação. Emitindo NFC-e em contingência...");
                // Contingency reuses the series and number that just failed to reach SEFAZ.
                return EmitirContingencia(ctx, cupomId, serie, numero, certificado!, versao, responsavel);
            }

            var (prot, cStat, motivo) = LerRetorno(autorizacao, historico.ChaveAcesso!);
            // Both a protNFe for this key and an authorized cStat are needed. A lot-level cStat
            // without a protocol never counts as authorized.
            if (prot != null && CStatAutorizada.Contains(cStat))
            {
                RegistrarAutorizada(historico, autorizacao, prot);
                return true;
            }

            // Example: number 120 comes back with 539. The warning is logged, numero becomes 121,
            // and the next pass builds new XML with a new timestamp.
            if (cStat is 204 or 539)
            {
                Logger.Warning($"Número NFC-e {numero} (série {serie}) já usado por outro documento: {motivo}", Contexto);
                numero++;
                continue;
            }

            // Any other cStat ends the loop as a rejection saved in the history, which
            // TransmitirContingenciaParaSefaz can later rebuild from the coupon.
            historico.StatusEnvio = Rejeitado;
            historico.CodigoStatus = cStat;
            historico.MensagemStatus = motivo;
            SalvarHistorico(historico);
            Logger.Warning($"NFC-e {numero} do cupom {cupomId} rejeitada ({cStat}): {motivo}", Contexto);
            return false;
        }

        // Reached only after every attempt came back as a duplicate.
        Logger.Error($"A SEFAZ recusou {MaxTentativasNumero} números seguidos por duplicidade. Confira a série NFC-e do PDV.", Contexto);
        return false;
    }

    /// <summary>
    /// Builds and signs the note as off-line contingency without sending it. It stores the signed
    /// NFe, records the history, links the coupon and marks the file for printing. It returns true
    /// unless something throws.
    /// </summary>
    private bool EmitirContingencia(NfeContexto ctx, int cupomId, int serie, int numero, X509Certificate2 certificado,
        string versao, NfeResponsavelTecnico responsavel)
    {
        var agora = DateTimeOffset.Now;
        // The justification is cleaned and capped at 256 characters. Anything shorter than 15
        // characters is replaced by the default from a fresh FiscalSettings.
        var justificativa = NfeTexto.Limpar(FiscalSettings.CarregarAtual().JustificativaContingencia, 256);
        if (justificativa.Length < 15)
            justificativa = new FiscalSettings().JustificativaContingencia;

        // The contingency time is the same instant as the emission time.
        var envio = NfeXmlBuilder.ConstruirNfce(ctx, serie, numero, agora, NfeXmlBuilder.GerarCodigoNumerico(numero),
            versao, responsavel, TipoEmissao.ContingenciaOffLine, agora, justificativa);
        var autorizacao = new Autorizacao(envio, CriarConfiguracao(certificado, ctx.Emitente, TipoEmissao.ContingenciaOffLine));
        var historico = NovoHistorico(cupomId, ctx, serie, numero, envio.NFe[0].InfNFe[0].Chave, agora);

        // Guarda a NFe assinada (com o QR Code), que é impressa agora e transmitida depois.
        var nfe = autorizacao.ConteudoXMLAssinado.GetElementsByTagName("NFe", NfeArquivos.NsNFe)[0]!;
        historico.CaminhoArquivoXml = GravarXml("Contingencia", historico.ChaveAcesso!,
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + nfe.OuterXml);
        historico.NomeArquivoXml = Path.GetFileName(historico.CaminhoArquivoXml);
        historico.StatusEnvio = Contingencia;
        historico.MensagemStatus = "Emitida em contingência off-line; pendente de transmissão à SEFAZ.";
        historico.TipoEmissao = (int)TipoEmissao.ContingenciaOffLine;
        historico.DhCont = agora.LocalDateTime;
        historico.XJust = justificativa;
        // The history is saved first, since SalvarHistorico returns the new id, and the coupon is
        // then pointed at that id.
        _db.AtualizarCupomComNfce(cupomId, SalvarHistorico(historico));

        // Marks this XML for the next ImprimirUltimaNfcePreparada, using the contingency layout.
        PrepararImpressao(historico.CaminhoArquivoXml, true);
        UltimaEmissaoFoiContingencia = true;
        Logger.Warning($"NFC-e {numero} do cupom {cupomId} emitida em contingência. Chave {historico.ChaveAcesso}.", Contexto);
        return true;
    }

    /// <summary>
    /// Transmite a NFC-e emitida em contingência (o XML assinado guardado) ou reemite a rejeitada a
    /// partir do cupom revisado, com o mesmo número e série e a data/hora atual. xMotivo traz a
    /// resposta da SEFAZ ou o motivo da falha.
    /// </summary>
    public bool TransmitirContingenciaParaSefaz(HistoricoNfce historico, out string xMotivo)
    {
        lock (Trava)
        {
            try
            {
                return TransmitirInterno(historico, out xMotivo);
            }
            catch (Exception ex) when (SefazComunicacao.EhFalhaComunicacao(ex))
            {
                xMotivo = "Sem comunicação com a SEFAZ. A NFC-e continua pendente; transmita de novo mais tarde.";
                return false;
            }
            catch (Exception ex)
            {
                Logger.Error($"Erro ao transmitir a NFC-e {historico?.NumeroNfce}", ex, Contexto);
                xMotivo = "Erro ao transmitir a NFC-e: " + ex.Message;
                return false;
            }
        }
    }

    /// <summary>
    /// Rebuilds a rejected history from the current coupon with its original series, number and
    /// emission type. Any other status resends the stored signed XML unchanged. Both paths then
    /// share the response handling below.
    /// </summary>
    private bool TransmitirInterno(HistoricoNfce h, out string xMotivo)
    {
        // A certificate error text goes straight into xMotivo.
        if (!NfeManager.TentarCarregarCertificado(out var configuracaoLocal, out var certificado, out xMotivo))
            return false;

        // O XML guardado da nota (o de contingência), que depois da autorização vai para o BKP.
        var arquivoAnterior = _db.ResolverCaminhoArquivoXmlNfce(h);
        Autorizacao autorizacao;
        HistoricoNfce resultado;
        if (string.Equals(h.StatusEnvio, Rejeitado, StringComparison.OrdinalIgnoreCase))
        {
            var (ctx, pendencias) = PrepararContexto(h.CupomId);
            if (ctx == null || pendencias.Count > 0)
            {
                xMotivo = string.Join(" ", pendencias);
                return false;
            }

            var agora = DateTimeOffset.Now;
            // tpEmis 9 is kept on rebuild, together with the original contingency time (or now, if
            // none was stored) and the justification. A normal note sends neither.
            var tipoEmissao = h.TipoEmissao == 9 ? TipoEmissao.ContingenciaOffLine : TipoEmissao.Normal;
            var dhCont = tipoEmissao == TipoEmissao.Normal ? (DateTimeOffset?)null : h.DhCont ?? agora.LocalDateTime;
            var envio = NfeXmlBuilder.ConstruirNfce(ctx, h.Serie, h.NumeroNfce, agora,
                NfeXmlBuilder.CodigoNumericoDaChave(h.ChaveAcesso) ?? NfeXmlBuilder.GerarCodigoNumerico(h.NumeroNfce),
                NfeManager.VersaoAplicativo(), NfeManager.LerResponsavelTecnico(configuracaoLocal, ctx.Emitente),
                tipoEmissao, dhCont, tipoEmissao == TipoEmissao.Normal ? null : h.XJust);
            autorizacao = new Autorizacao(envio, CriarConfiguracao(certificado!, ctx.Emitente, tipoEmissao));
            // A new history object. Its key may differ from the old one, which AtualizarOuSalvar
            // uses to choose between an update and an insert.
            resultado = NovoHistorico(h.CupomId, ctx, h.Serie, h.NumeroNfce, envio.NFe[0].InfNFe[0].Chave, agora);
            resultado.TipoEmissao = h.TipoEmissao;
            resultado.DhCont = dhCont?.LocalDateTime;
            resultado.XJust = h.XJust;
        }
        else
        {
            if (arquivoAnterior == null)
            {
                xMotivo = "XML da NFC-e em contingência não encontrado neste computador.";
                return false;
            }

            // The emitter is read without city loading, because CriarConfiguracao uses only its
            // CSC fields.
            var emitente = _db.GetEmitente();
            autorizacao = new Autorizacao(File.ReadAllText(arquivoAnterior), CriarConfiguracao(certificado!, emitente, TipoEmissao.ContingenciaOffLine));
            // The resend keeps the same history object, so its Id and key are those of the stored
            // note.
            resultado = h;
        }

        // A communication exception here propagates to the catch in
        // TransmitirContingenciaParaSefaz.
        autorizacao.Executar();
        var (prot, cStat, motivo) = LerRetorno(autorizacao, resultado.ChaveAcesso!);

        // 204: esta chave já foi autorizada (resposta anterior perdida): a consulta traz o protocolo.
        if (prot == null || cStat == 204)
        {
            // Also run when no protNFe came back at all. The query's answer replaces the response
            // only when it is authorized and carries a protNFe for this key.
            var consulta = new ConsultaProtocolo(new ConsSitNFe
            {
                Versao = "4.00",
                TpAmb = (TipoAmbiente)resultado.Ambiente,
                ChNFe = resultado.ChaveAcesso
            }, autorizacao.Configuracao);
            consulta.Executar();
            if (CStatAutorizada.Contains(consulta.Result?.CStat ?? 0)
                && NfeArquivos.LocalizarProtNFe(consulta.RetornoWSXML, resultado.ChaveAcesso!) is { } protConsulta)
            {
                (prot, cStat, motivo) = (protConsulta, consulta.Result!.CStat, consulta.Result.XMotivo);
            }
        }

        // Formatted as "cStat - reason" whether or not the note ends up authorized.
        xMotivo = $"{cStat} - {motivo}";
        if (prot != null && CStatAutorizada.Contains(cStat))
        {
            // Passing h lets AtualizarOuSalvar update the existing row when the key is unchanged.
            RegistrarAutorizada(resultado, autorizacao, prot, h);
            // O XML de contingência fica como cópia de segurança, fora da pasta das pendentes.
            if (arquivoAnterior != null && File.Exists(arquivoAnterior) && arquivoAnterior != resultado.CaminhoArquivoXml)
            {
                var bkp = Path.Combine(ApplicationConstants.GetDataDirectory(), "BKP", "NFCeContingencia");
                Directory.CreateDirectory(bkp);
                File.Move(arquivoAnterior, Path.Combine(bkp, Path.GetFileName(arquivoAnterior)), true);
            }
            return true;
        }

        // The rejection goes through AtualizarOuSalvar. A new key inserts a Rejeitado row; the
        // same key updates the existing row through AtualizarHistoricoNfceAutorizacao.
        resultado.StatusEnvio = Rejeitado;
        resultado.CodigoStatus = cStat;
        resultado.MensagemStatus = motivo;
        AtualizarOuSalvar(resultado, h);
        Logger.Warning($"NFC-e {h.NumeroNfce} rejeitada na transmissão ({cStat}): {motivo}", Contexto);
        return false;
    }

    /// <summary>Imprime o DANFE NFC-e da última emissão deste PDV.</summary>
    public void ImprimirUltimaNfcePreparada()
    {
        var caminho = _ultimaNfcePreparada;
        // Throws when this instance has prepared nothing or the prepared file is gone.
        if (string.IsNullOrEmpty(caminho) || !File.Exists(caminho))
            throw new InvalidOperationException("Nenhuma NFC-e preparada para impressão.");
        Imprimir(caminho, _ultimaPreparadaEmContingencia);
    }

    public void ReimprimirCupomFiscal(HistoricoNfce historico)
    {
        var caminho = _db.ResolverCaminhoArquivoXmlNfce(historico)
            ?? throw new InvalidOperationException($"XML da NFC-e nº {historico.NumeroNfce} não encontrado neste computador.");
        // The contingency layout is chosen from the history's own TipoEmissao, not from the last
        // prepared flag.
        Imprimir(caminho, historico.TipoEmissao == 9);
    }

    /// <summary>
    /// Status do serviço NFC-e na SEFAZ da UF do emitente, mostrado ao operador. Falha do
    /// certificado (CarregarCertificadoException) ou de comunicação sobe para quem chamou.
    /// </summary>
    public void ConsultarStatusSefaz()
    {
        // The emitter lookup, certificate loading and UF parsing all throw to the caller, since
        // nothing here catches.
        var emitente = ObterEmitente();
        var certificado = ConfiguracaoFiscalLocal.CarregarCertificado(ConfiguracaoFiscalLocal.Carregar());
        // Ambiente 1 selects production; any other value selects homologation.
        var servico = new StatusServico(new ConsStatServ
        {
            Versao = "4.00",
            CUF = (UFBrasil)Enum.Parse(typeof(UFBrasil), Uf(emitente)),
            TpAmb = emitente.Ambiente == 1 ? TipoAmbiente.Producao : TipoAmbiente.Homologacao
        }, CriarConfiguracao(certificado, emitente, TipoEmissao.Normal));
        servico.Executar();

        var cStat = servico.Result?.CStat ?? 0;
        // Only cStat 107 gets the information icon. Any other value, including 0 when there is no
        // result, shows a warning.
        FiscalUiPrompts.Mostrar($"Status do serviço NFC-e: {cStat} - {servico.Result?.XMotivo}", "SEFAZ",
            MessageBoxButtons.OK, cStat == 107 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    /// <summary>Situação cadastral do emitente na SEFAZ da sua UF, mostrada ao operador.</summary>
    public void ConsultarCadastroContribuinte()
    {
        // Unlike ConsultarStatusSefaz, every failure here is caught, logged and shown to the
        // operator.
        try
        {
            var emitente = ObterEmitente();
            var certificado = ConfiguracaoFiscalLocal.CarregarCertificado(ConfiguracaoFiscalLocal.Carregar());
            // Fourteen digits are sent as CNPJ and eleven as CPF; any other length sends neither.
            var doc = NfeTexto.Digitos(emitente.CpfCnpj);
            var consulta = new ConsultaCadastro(new ConsCad
            {
                InfCons = new InfCons { UF = Uf(emitente), CNPJ = doc.Length == 14 ? doc : null, CPF = doc.Length == 11 ? doc : null }
            }, CriarConfiguracao(certificado, emitente, TipoEmissao.Normal));
            consulta.Executar();

            // Without an InfCad entry, the response's cStat and reason are shown instead.
            var cad = consulta.Result?.InfCad.FirstOrDefault();
            var texto = cad == null
                ? $"{consulta.Result?.CStat} - {consulta.Result?.XMotivo}"
                : $"{cad.XNome}\nIE {cad.IE} ({cad.UF})\nSituação: {(cad.CSit == 1 ? "habilitado" : "não habilitado")}";
            FiscalUiPrompts.Mostrar(texto, "Cadastro do contribuinte", MessageBoxButtons.OK,
                cad?.CSit == 1 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            Logger.Error("Erro ao consultar o cadastro do contribuinte", ex, Contexto);
            FiscalUiPrompts.Mostrar("Erro ao consultar o cadastro: " + ex.Message, "Cadastro do contribuinte",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Nota em memória com os itens do cupom (tributação do produto e da natureza de operação
    /// padrão), o desconto ou acréscimo que leva ao total do cupom, os pagamentos e o consumidor.
    /// </summary>
    private (NfeContexto? Contexto, List<string> Pendencias) PrepararContexto(int cupomId)
    {
        // Problems are collected rather than thrown. The context is null only when the coupon has
        // no items or is missing, or when the emitter lookup raises InvalidOperationException.
        var pendencias = new List<string>();
        var cupom = _db.BuscarCupomCompleto(cupomId);
        // A coupon without items is handled the same as a missing one.
        if (cupom == null || cupom.Itens.Count == 0)
        {
            pendencias.Add($"Cupom {cupomId} não encontrado ou sem itens e pagamentos.");
            return (null, pendencias);
        }

        Emitente emitente;
        try { emitente = ObterEmitente(); }
        catch (InvalidOperationException ex)
        {
            pendencias.Add(ex.Message);
            return (null, pendencias);
        }

        // The first nature flagged Padrao == 1. It may be null, and is passed on as such to the
        // items and the context.
        var natureza = _db.BuscarNaturezasOperacao().FirstOrDefault(n => n.Padrao == 1);
        var nota = new Nfe
        {
            NaturezaDescricao = "VENDA DE MERCADORIA",
            IndFinal = 1,
            ModFrete = 9,
            Observacao = emitente.ObservacaoPadraoNfce
        };
        foreach (var ci in cupom.Itens)
        {
            // A missing product is reported and the loop continues, so every missing product is
            // listed. The pendencies then block emission.
            var produto = _db.BuscarProdutoFiscal(ci.ProdutoId);
            if (produto == null)
            {
                pendencias.Add($"Produto {ci.ProdutoId} do cupom não encontrado.");
                continue;
            }
            var item = NfeItemFactory.CriarDoProduto(produto, natureza, false, ci.Quantidade, ci.ValorUnitario);
            // The coupon's description, or else its name, capped at 120 characters, replaces the
            // product's description. The product's own description is kept when both are empty.
            item.Descricao = NfeTexto.LimparOuNulo(ci.Descricao ?? ci.Nome, 120) ?? item.Descricao;
            // IPI is cleared on every NFC-e item.
            item.CstIpi = null;
            nota.Itens.Add(item);
        }

        // Each line is rounded before summing: 3 × 1.99 gives 5.97, plus 1 × 10.00 gives 15.97.
        // AjustarTotaisParaNota compares that sum with cupom.Total to produce the discount and
        // surcharge.
        var somaProdutos = nota.Itens.Sum(i => Math.Round(i.Quantidade * i.ValorUnitario, 2));
        (nota.Desconto, nota.Acrescimo, _) = NfeTributacaoSimples.AjustarTotaisParaNota(somaProdutos, 0m, 0m, cupom.Total);
        // ValorPago is used when it is positive; otherwise ValorTotal is used.
        nota.Pagamentos = cupom.Pagamentos.Select(p => new NfePagamento
        {
            TipoPagamento = p.TipoPagamentoId,
            Valor = p.ValorPago > 0 ? p.ValorPago : p.ValorTotal,
            Bandeira = p.Bandeira,
            CodigoAutorizacao = p.CodigoAutorizacao
        }).ToList();

        // A registered client is loaded only for an id above zero. A CPF/CNPJ typed on the coupon
        // overrides that client's document, or creates a bare Cliente carrying only the document.
        var (clienteId, documento) = _db.ObterConsumidorCupom(cupomId);
        var cliente = clienteId is > 0 ? _db.ObterClientePorId(clienteId.Value) : null;
        if (!string.IsNullOrWhiteSpace(documento))
        {
            cliente ??= new Cliente();
            cliente.CpfCnpj = documento;
        }

        // The totals are computed here from the adjusted note. The validator checks them, and
        // NovoHistorico takes VNF from them.
        var ctx = new NfeContexto
        {
            Nota = nota,
            Emitente = emitente,
            Cliente = cliente,
            Natureza = natureza,
            Producao = emitente.Ambiente == 1,
            Crt = NfeManager.CalcularCrt(emitente.Tributacao),
            IdDest = 1,
            IndIEDest = 9,
            IndFinal = 1,
            Totais = NfeTributacaoSimples.Calcular(nota, NfeTexto.Decimal(emitente.PercApCred))
        };
        // NFC-e does not require a recipient, so the recipient checks are skipped.
        pendencias.AddRange(NfeValidador.Validar(ctx, exigirDestinatario: false));
        return (ctx, pendencias);
    }

    /// <summary>
    /// A missing emitter throws InvalidOperationException, which PrepararContexto turns into a
    /// pendency. The city is loaded so that UF lookups work.
    /// </summary>
    private Emitente ObterEmitente()
    {
        var emitente = _db.GetEmitente()
            ?? throw new InvalidOperationException("Emitente não encontrado. Sincronize com a retaguarda (F5).");
        _db.HidratarCidadeEmitente(emitente);
        return emitente;
    }

    /// <summary>
    /// Returns the trimmed, upper-case two-letter code, or throws. A missing city becomes an empty
    /// string, which fails UfValida.
    /// </summary>
    private static string Uf(Emitente emitente)
    {
        var uf = emitente.Cidade?.Uf?.Trim().ToUpperInvariant() ?? "";
        return NfeValidador.UfValida(uf) ? uf : throw new InvalidOperationException("Cidade/UF do emitente não configurada.");
    }

    /// <summary>
    /// A CSC id that is not an integer becomes 0.
    /// </summary>
    private static Configuracao CriarConfiguracao(X509Certificate2 certificado, Emitente? emitente, TipoEmissao tipoEmissao)
        => new()
        {
            TipoDFe = TipoDFe.NFCe,
            TipoEmissao = tipoEmissao,
            CertificadoDigital = certificado,
            CSC = emitente?.Csc,
            CSCIDToken = int.TryParse(emitente?.CscId, out var id) ? id : 0
        };

    /// <summary>
    /// Always starts as a normal emission; the contingency and rebuild paths overwrite TipoEmissao
    /// afterwards.
    /// </summary>
    private static HistoricoNfce NovoHistorico(int cupomId, NfeContexto ctx, int serie, int numero, string chave, DateTimeOffset emissao)
        => new()
        {
            CupomId = cupomId,
            Serie = serie,
            NumeroNfce = numero,
            ChaveAcesso = chave,
            ValorTotal = ctx.Totais.VNF,
            DataEmissao = emissao.LocalDateTime,
            Ambiente = ctx.TpAmb,
            TipoEmissao = (int)TipoEmissao.Normal
        };

    /// <summary>protNFe da chave no retorno, com cStat/xMotivo dele ou, sem ele, os do lote.</summary>
    private static (XmlNode? Prot, int CStat, string Motivo) LerRetorno(Autorizacao autorizacao, string chave)
    {
        // Example: with no protNFe for the key and no Result, the return is (null, 0, "Sem retorno
        // da SEFAZ").
        var prot = NfeArquivos.LocalizarProtNFe(autorizacao.RetornoWSXML, chave);
        if (prot == null)
            return (null, autorizacao.Result?.CStat ?? 0, autorizacao.Result?.XMotivo ?? "Sem retorno da SEFAZ");
        var infProt = NfeManager.LerInfProt(prot);
        return (prot, infProt.CStat, infProt.XMotivo ?? "");
    }

    /// <summary>Grava o nfeProc na distribuição, o histórico autorizado e liga o cupom a ele.</summary>
    private void RegistrarAutorizada(HistoricoNfce historico, Autorizacao autorizacao, XmlNode prot, HistoricoNfce? anterior = null)
    {
        // The distribution file is the signed XML merged with the protocol. DataAutorizacao falls
        // back to the current time when the protocol has no receipt time.
        var infProt = NfeManager.LerInfProt(prot);
        var proc = NfeArquivos.MontarProcNFe(autorizacao.ConteudoXMLAssinado.OuterXml, prot);
        historico.CaminhoArquivoXml = GravarXml("Distribuicao", historico.ChaveAcesso!, proc);
        historico.NomeArquivoXml = Path.GetFileName(historico.CaminhoArquivoXml);
        historico.StatusEnvio = Autorizado;
        historico.NumeroProtocolo = infProt.NProt;
        historico.CodigoStatus = infProt.CStat;
        historico.MensagemStatus = infProt.XMotivo;
        historico.DataAutorizacao = infProt.DhRecbto ?? DateTime.Now;

        // New emissions always insert; transmissions pass the previous row so it can be updated
        // when the key matches.
        var id = anterior == null ? SalvarHistorico(historico) : AtualizarOuSalvar(historico, anterior);
        _db.AtualizarCupomComNfce(historico.CupomId, id);
        PrepararImpressao(historico.CaminhoArquivoXml, historico.TipoEmissao == 9);
        Logger.Info($"NFC-e {historico.NumeroNfce} autorizada. Chave {historico.ChaveAcesso}, protocolo {infProt.NProt}.", Contexto);
    }

    /// <summary>
    /// A mesma chave atualiza o registro anterior; uma chave nova (reemissão em outro mês) entra
    /// como registro novo.
    /// </summary>
    private int AtualizarOuSalvar(HistoricoNfce historico, HistoricoNfce anterior)
    {
        // A previous record that was never saved (Id not positive), or one with a different key,
        // leads to an insert.
        if (anterior.Id <= 0 || historico.ChaveAcesso != anterior.ChaveAcesso)
            return SalvarHistorico(historico);

        // Only the protocol fields and the XML path of the existing row are updated.
        _db.AtualizarHistoricoNfceAutorizacao(anterior.Id, historico.NumeroProtocolo, historico.CodigoStatus,
            historico.MensagemStatus, historico.DataAutorizacao ?? DateTime.Now);
        if (historico.CaminhoArquivoXml != null)
            _db.AtualizarHistoricoNfceCaminhoXml(anterior.Id, historico.CaminhoArquivoXml, historico.NomeArquivoXml!);
        return anterior.Id;
    }

    /// <summary>Grava o histórico e leva o controle de numeração até o maior número usado.</summary>
    private int SalvarHistorico(HistoricoNfce historico)
    {
        var id = _db.SalvarHistoricoNfce(historico);
        // The sync is scoped to this record's environment and series.
        _db.SincronizarControleNfceComHistorico(historico.Ambiente == 1, historico.Serie);
        return id;
    }

    /// <summary>&lt;dados&gt;/NFCe/&lt;pasta&gt;/aaaa/MM/&lt;chave&gt;-nfe.xml, UTF-8 sem BOM.</summary>
    private static string GravarXml(string pasta, string chave, string xml)
    {
        // Year and month come from the clock at write time, not from the note's emission date.
        var dir = Path.Combine(ApplicationConstants.GetDataDirectory(), "NFCe", pasta, DateTime.Now.ToString("yyyy"), DateTime.Now.ToString("MM"));
        Directory.CreateDirectory(dir);
        var arquivo = Path.Combine(dir, $"{chave}-nfe.xml");
        // An existing file for the same key is overwritten.
        File.WriteAllText(arquivo, xml, new System.Text.UTF8Encoding(false));
        return arquivo;
    }

    private void PrepararImpressao(string caminhoXml, bool contingencia)
    {
        _ultimaNfcePreparada = caminhoXml;
        _ultimaPreparadaEmContingencia = contingencia;
    }

    /// <summary>
    /// DANFE NFC-e pelo Unidanfe, com as margens, cópias e bobina da configuração fiscal. Com
    /// Fiscal:Preview o DANFE vai para arquivo em &lt;dados&gt;/Preview em vez da impressora.
    /// </summary>
    private static void Imprimir(string caminhoXml, bool contingencia)
    {
        // Settings are reloaded on every print, so changes apply without restarting.
        var settings = FiscalSettings.CarregarAtual();
        UnidanfeNfceParametros.AplicarMargens(settings, contingencia);
        var config = new UnidanfeConfiguration
        {
            Arquivo = caminhoXml,
            Visualizar = settings.VisualizarNfceAntesImprimir,
            Imprimir = !settings.VisualizarNfceAntesImprimir,
            Copias = Math.Clamp(settings.CopiasNfce, 1, 5),
            Impressora = string.IsNullOrWhiteSpace(settings.NomeImpressora) ? null : settings.NomeImpressora,
            Logotipo = File.Exists(settings.LogoDanfe) ? settings.LogoDanfe : "",
            Powered = contingencia ? settings.RodapeDanfeContingencia : settings.RodapeDanfe
        };
        UnidanfeNfceParametros.PreencherConfiguracao(config, settings);
        // Preview overrides both the viewing and printing flags chosen above.
        if (settings.Preview)
        {
            config.Imprimir = false;
            config.Visualizar = false;
            config.PastaPDF = Path.Combine(ApplicationConstants.GetDataDirectory(), "Preview");
            Directory.CreateDirectory(config.PastaPDF);
        }
        UnidanfeServices.Execute(config);
    }
}

/*
 * Drives the model 55 NF-e life cycle against SEFAZ: building the issuance context, transmitting
 * with number reservation and recovery, querying, registering cancellation and correction events,
 * voiding number ranges, checking service status and printing from the locally saved XML. Every
 * operation that talks to SEFAZ first loads the local fiscal configuration and certificate, builds
 * a fresh library Configuracao, runs the web-service call and persists the outcome through
 * DatabaseHelper and NfeArquivos. Transmission state is kept in a process-wide static set, so two
 * Emitir calls for the same note id never run at once, even on different instances. Communication
 * failures are turned into SemComunicacao results instead of rejections. Emitir persists the
 * number and key before sending, so a later attempt can query SEFAZ for that key before it
 * reserves another number.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Extensions.Configuration;
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.Data;
using Evvinor.Business.DFe.Servicos;
using Evvinor.Business.DFe.Servicos.NFe;
using Evvinor.Business.DFe.Xml.NFe;

namespace PDV.Core.Infrastructure.External.Fiscal.Modelo55;

/// <summary>
/// Fluxo NF-e modelo 55: montar, transmitir, recEnviNFe, protNFe, nfeProc.
/// </summary>
public sealed class NfeManager
{
    /// <summary>
    /// Lock object that serializes every access to EmTransmissao. HashSet is not thread-safe on its
    /// own, and the set is static.
    /// </summary>
    private static readonly object Trava = new();
    /// <summary>
    /// Ids of notes whose Emitir call is running in this process. Emitir adds an id on entry and
    /// removes it in its finally block.
    /// </summary>
    private static readonly HashSet<int> EmTransmissao = new();

    // 100 autorizado; 110 denegado; 301/302 irregularidade fiscal do emitente/destinatário;
    // 303 destinatário não habilitado; 205 NF-e já está denegada.
    private static readonly HashSet<int> CStatAutorizada = new() { 100, 150 };
    /// <summary>
    /// Status codes treated as authorized, denied, cancelled or as a registered event. 155 appears
    /// in both the cancelled and the registered-event sets, so each check only looks at its own
    /// set.
    /// </summary>
    private static readonly HashSet<int> CStatDenegada = new() { 110, 205, 301, 302, 303 };
    private static readonly HashSet<int> CStatCancelada = new() { 101, 151, 155 };
    private static readonly HashSet<int> CStatEventoRegistrado = new() { 135, 136, 155 };

    /// <summary>
    /// Upper bound on how many numbers Emitir tries after duplicity answers before it gives up.
    /// </summary>
    private const int MaxTentativasNumero = 5;
    /// <summary>
    /// Tag passed to every Logger call in this class.
    /// </summary>
    private const string Contexto = "NFe";

    /// <summary>
    /// Data access for notes, emitter, numbering control, events and voided ranges. It is injected
    /// through the constructor and used by every instance method.
    /// </summary>
    private readonly DatabaseHelper _db;

    public NfeManager(DatabaseHelper db)
    {
        _db = db;
    }

    /// <summary>Monta o contexto da NF-e; a lista vem vazia quando tudo está válido.</summary>
    public (NfeContexto? Contexto, List<string> Pendencias) PrepararContexto(Nfe nota)
    {
        // The list collects validation messages. An empty list together with a non-null context
        // means the note is ready to transmit.
        var pendencias = new List<string>();

        var emitente = _db.GetEmitente();
        // Without an emitter nothing else can be derived, so the method stops at once and returns
        // a null context.
        if (emitente == null)
        {
            pendencias.Add("Emitente não encontrado. Sincronize com a retaguarda (F5).");
            return (null, pendencias);
        }

        // Loads the emitter's city so its UF is available for the destination comparison below.
        _db.HidratarCidadeEmitente(emitente);
        // The client and its city are looked up only when a positive id is present. Otherwise they
        // stay null and later steps treat the note as having no identified recipient.
        var cliente = nota.ClienteId is > 0 ? _db.ObterClientePorId(nota.ClienteId.Value) : null;
        var cidadeDestino = cliente?.CidadeId is > 0
            ? _db.BuscarCidadePorId(cliente.CidadeId.Value)
            : null;
        // The operation nature is picked from the full list by id. It is null when the note has no
        // positive NaturezaId or the id is not in the list.
        var natureza = nota.NaturezaId is > 0
            ? _db.BuscarNaturezasOperacao().FirstOrDefault(n => n.Id == nota.NaturezaId)
            : null;

        // UFs are trimmed and upper-cased so that a value like " sp" matches "SP". A missing UF
        // becomes an empty string.
        var ufEmitente = emitente.Cidade?.Uf?.Trim().ToUpperInvariant() ?? "";
        var ufDestino = cidadeDestino?.Uf?.Trim().ToUpperInvariant() ?? "";
        // 2 only when both UFs are known and differ, e.g. SP to RJ gives 2. The same UF, or an
        // unknown UF on either side, gives 1.
        var idDest = ufEmitente.Length > 0 && ufDestino.Length > 0 && ufEmitente != ufDestino ? 2 : 1;

        // Final consumer is set when the client is flagged as one or is a non-contributor
        // (indIEDest 9). A note with no client gets indIEDest 9, and therefore indFinal 1.
        var indIEDest = CalcularIndIEDest(cliente);
        var indFinal = cliente is { ConsumidorFinal: 1 } || indIEDest == 9 ? 1 : 0;

        // The context carries everything the validator and the XML builder need. Producao is true
        // only when the emitter's Ambiente is 1.
        var contexto = new NfeContexto
        {
            Nota = nota,
            Emitente = emitente,
            Cliente = cliente,
            CidadeCliente = cidadeDestino,
            Natureza = natureza,
            Producao = emitente.Ambiente == 1,
            Crt = CalcularCrt(emitente.Tributacao),
            IdDest = idDest,
            IndIEDest = indIEDest,
            IndFinal = indFinal,
            Totais = NfeTributacaoSimples.Calcular(nota, NfeTexto.Decimal(emitente.PercApCred))
        };

        // Validation runs on the fully built context. The context is returned even when there are
        // pending items, so the caller can still inspect it.
        pendencias.AddRange(NfeValidador.Validar(contexto));
        return (contexto, pendencias);
    }

    /// <summary>1 contribuinte ICMS, 2 isento, 9 não contribuinte.</summary>
    private static int CalcularIndIEDest(Cliente? cliente)
    {
        // Only a 14-digit document with Contribuinte 1 can be a contributor. A CPF with 11 digits,
        // or no client at all, gives 9.
        if (cliente == null || NfeTexto.Digitos(cliente.CpfCnpj).Length != 14 || cliente.Contribuinte != 1)
            return 9;
        // The IE text is compared after trimming and upper-casing, so " isento " also returns 2.
        if ((cliente.Ie ?? "").Trim().ToUpperInvariant() == "ISENTO")
            return 2;
        return 1;
    }

    /// <summary>1 Simples Nacional, 2 sublimite, 3 regime normal, 4 MEI.</summary>
    internal static int CalcularCrt(string? tributacao)
    {
        // Checks run in a fixed order. Empty or exactly "Simples Nacional" gives 1. "Simples
        // Nacional - sublimite" gives 2 because of the substring. "Regime Normal" gives 3. "MEI"
        // gives 4. Anything unrecognized, e.g. "Lucro Presumido", falls back to 1.
        var t = (tributacao ?? "").Trim();
        if (t.Length == 0 || t.Equals("Simples Nacional", StringComparison.OrdinalIgnoreCase))
            return 1;
        if (t.Contains("sublimite", StringComparison.OrdinalIgnoreCase)) return 2;
        if (t.Contains("Normal", StringComparison.OrdinalIgnoreCase)) return 3;
        if (t.Equals("MEI", StringComparison.OrdinalIgnoreCase)) return 4;
        return 1;
    }

    /// <summary>
    /// Transmite a NF-e. Resultado SemComunicacao = rascunho mantido, transmitir de novo.
    /// </summary>
    public NfeResultado Emitir(int nfeId, Action<string>? progresso = null)
    {
        // Add returns false when the id is already present. A second concurrent call for the same
        // note then fails immediately instead of sending it twice.
        lock (Trava)
        {
            if (!EmTransmissao.Add(nfeId))
                return NfeResultado.Falha("Esta NF-e já está sendo transmitida.");
        }

        try
        {
            // Communication failures that escape EmitirInterno become SemComunicacao, which leaves
            // the draft in place. Any other exception becomes a plain failure carrying its
            // message.
            return EmitirInterno(nfeId, progresso);
        }
        catch (Exception ex) when (SefazComunicacao.EhFalhaComunicacao(ex))
        {
            Logger.Error($"Falha de comunicação ao transmitir NF-e {nfeId}", ex, Contexto);
            return NfeResultado.SemComunicacao(
                "Sem resposta da SEFAZ. A NF-e continua como rascunho; transmita de novo para confirmar o resultado.");
        }
        catch (Exception ex)
        {
            Logger.Error($"Erro ao transmitir NF-e {nfeId}", ex, Contexto);
            return NfeResultado.Falha("Erro ao transmitir a NF-e: " + ex.Message);
        }
        finally
        {
            // Runs on every exit path, including early returns and exceptions, so the note can be
            // transmitted again later.
            lock (Trava) EmTransmissao.Remove(nfeId);
        }
    }

    private NfeResultado EmitirInterno(int nfeId, Action<string>? progresso)
    {
        // The note is re-read from the database on each call, so a number and key saved by an
        // earlier attempt are visible here.
        var nota = _db.ObterNfeCompleta(nfeId);
        if (nota == null)
            return NfeResultado.Falha("NF-e não encontrada.");

        // Notes that are not editable are refused with their current status.
        if (!nota.PodeEditar)
            return NfeResultado.Falha($"A NF-e está {nota.Status} e não pode ser transmitida.", nota.Status);

        progresso?.Invoke("Validando dados da NF-e...");

        // Any pending item blocks transmission. The list is returned to the caller unchanged.
        var (contexto, pendencias) = PrepararContexto(nota);
        if (contexto == null || pendencias.Count > 0)
            return NfeResultado.ComPendencias(pendencias);

        if (!TentarCarregarCertificado(out var configuracaoFiscal, out var certificado, out var erroCertificado))
            return NfeResultado.Falha(erroCertificado);

        // The certificate is reported as loaded when this point is reached. The same Configuracao
        // is reused for every SEFAZ call in this attempt.
        var configuracao = CriarConfiguracao(certificado!);
        var producao = contexto.Producao;
        var tpAmb = contexto.TpAmb;

        // Se ficou chave de uma tentativa anterior (rascunho ou rejeitada), consulta antes de gerar outra.
        if (nota.Numero > 0 && !string.IsNullOrEmpty(nota.Chave) && nota.Ambiente == tpAmb)
        {
            progresso?.Invoke("Conferindo na SEFAZ a tentativa anterior...");
            var recuperada = TentarRecuperar(nota, configuracao, producao);
            if (recuperada != null) return recuperada;
        }

        // The stored number is kept only if series and environment still match and that number was
        // not voided. Example: a note saved as number 57 in series 2, with the control now on
        // series 3, gets the next valid number of series 3.
        var serie = _db.GetControleNfe().NumeroSerie;
        var numero = nota.Numero > 0
            && nota.Serie == serie
            && nota.Ambiente == tpAmb
            && !_db.NumeroNfeInutilizado(tpAmb, serie, nota.Numero)
            ? nota.Numero
            : _db.ObterProximoNumeroNfeValido(producao, serie);

        // Technical-responsible data and the application version are read once, outside the retry
        // loop.
        var responsavelTecnico = LerResponsavelTecnico(configuracaoFiscal!, contexto.Emitente);
        var versaoAplicativo = VersaoAplicativo();

        // The loop repeats only after a duplicity answer that TentarRecuperar could not resolve.
        // Every other outcome returns from inside it.
        for (int tentativa = 1; tentativa <= MaxTentativasNumero; tentativa++)
        {
            var agora = DateTimeOffset.Now;
            // When number, series and environment equal the stored ones, the numeric code is taken
            // from the stored key. If it cannot be read, or something changed, a new code is
            // generated from the number.
            var codigoNumerico = nota.Numero == numero && nota.Serie == serie && nota.Ambiente == tpAmb
                ? NfeXmlBuilder.CodigoNumericoDaChave(nota.Chave)
                : null;
            codigoNumerico ??= NfeXmlBuilder.GerarCodigoNumerico(numero);

            progresso?.Invoke($"Gerando XML da NF-e {numero} (série {serie})...");

            var envio = NfeXmlBuilder.Construir(contexto, serie, numero, agora, codigoNumerico, versaoAplicativo, responsavelTecnico);
            var chave = envio.NFe![0].InfNFe![0].Chave!;
            // Number, key, issue time and totals are written before sending. If the transmission
            // has no answer, the next Emitir finds this key and checks it at SEFAZ first. The
            // in-memory note is updated to match for the rest of the loop.
            _db.AtualizarNfeNumeracao(nota.Id, tpAmb, serie, numero, chave, agora.LocalDateTime, contexto.IdDest, contexto.IndFinal, contexto.Totais.VNF);
            nota.Numero = numero;
            nota.Serie = serie;
            nota.Chave = chave;
            nota.Ambiente = tpAmb;

            var autorizacao = new Autorizacao(envio, configuracao);
            // The signed XML is saved before Executar. TentarRecuperar later accepts a SEFAZ
            // protocol only if its digest matches one of these saved files, and the text becomes
            // part of nfeProc.
            var xmlAssinado = autorizacao.ConteudoXMLAssinado.OuterXml;
            NfeArquivos.SalvarEnviada(chave, xmlAssinado);

            progresso?.Invoke("Enviando NF-e para a SEFAZ...");
            try
            {
                // Only communication failures are caught here. The reserved number and key stay on
                // the draft, and the message tells the user which number was reserved.
                autorizacao.Executar();
            }
            catch (Exception ex) when (SefazComunicacao.EhFalhaComunicacao(ex))
            {
                Logger.Error($"Sem resposta da SEFAZ na NF-e {numero}", ex, Contexto);
                return NfeResultado.SemComunicacao(
                    $"Sem resposta da SEFAZ. A NF-e continua como rascunho com o número {numero} reservado; transmita de novo para confirmar o resultado.");
            }

            var retorno = autorizacao.Result;
            var retornoXml = autorizacao.RetornoWSXML;
            // Looks for a protNFe for this key inside the synchronous answer. It is null when the
            // batch was rejected as a whole or processed asynchronously.
            var protSalvo = NfeArquivos.LocalizarProtNFe(retornoXml, chave);

            // cStat 103: lote recebido; processamento assíncrono. Raro, mas tratado pelo ConsultarRecibo.
            if (protSalvo == null && retorno?.CStat == 103 && !string.IsNullOrEmpty(retorno.InfRec?.NRec))
            {
                progresso?.Invoke("Lote recebido. Aguardando processamento da SEFAZ...");
                // Stores status 103 and the receipt number while keeping the note as a draft,
                // before polling the receipt.
                _db.AtualizarNfeRetorno(nota.Id, "RASCUNHO", 103, retorno.XMotivo, null, retorno.InfRec.NRec);

                var (consultado, retornoConsulta) = ConsultarRecibo(retorno.InfRec.NRec, tpAmb, configuracao, chave);
                protSalvo = consultado;
                retornoXml = retornoConsulta;

                // If polling ends without a protocol, the result is SemComunicacao, not a
                // rejection, so a later attempt checks the key again.
                if (protSalvo == null)
                {
                    return NfeResultado.SemComunicacao(
                        "A SEFAZ recebeu a NF-e mas ainda não processou. Transmita de novo em instantes para obter o resultado.");
                }
            }

            // Rejeição sem protNFe: schema, assinatura, CNPJ. Duplicidade vem como 539 no infProt.
            if (protSalvo == null)
            {
                // Without a protocol, the batch-level status and reason are used. A null answer
                // becomes status 0 with a generic reason.
                var cStat = retorno?.CStat ?? 0;
                var motivo = retorno?.XMotivo ?? "Sem retorno da SEFAZ";
                if (retornoXml != null)
                    NfeArquivos.SalvarRejeicao(chave, retornoXml.OuterXml);

                _db.AtualizarNfeRetorno(nota.Id, "REJEITADA", cStat, motivo);
                return NfeResultado.Falha($"Rejeição {cStat}: {motivo}", "REJEITADA", cStat);
            }

            // From here on the decision uses the cStat inside infProt, not the batch status.
            var infProt = LerInfProt(protSalvo);

            if (CStatAutorizada.Contains(infProt.CStat))
                return RegistrarAutorizada(nota, xmlAssinado, protSalvo, producao);

            if (CStatDenegada.Contains(infProt.CStat))
                return RegistrarDenegada(nota, xmlAssinado, protSalvo, producao);

            // 204 duplicidade de NF-e; 539 duplicidade de número. Confere o que foi realmente enviado
            // antes de pular o número (sistemas gêmeos numeram em paralelo na mesma série).
            if (infProt.CStat is 204 or 539)
            {
                progresso?.Invoke("A SEFAZ acusou duplicidade. Conferindo...");

                // A non-null result means SEFAZ holds this key with an XML this process saved, and
                // it is returned as the final outcome.
                var existente = TentarRecuperar(nota, configuracao, producao);
                if (existente != null) return existente;

                Logger.Warning($"Número NF-e {numero} (série {serie}) já usado por outro documento: {infProt.XMotivo}", Contexto);
                // The duplicated number is marked as used before the next valid one is requested,
                // so the following iteration gets a different number and a new numeric code.
                _db.RegistrarUltimoNumeroNfe(producao, numero);
                numero = _db.ObterProximoNumeroNfeValido(producao, serie);
                continue;
            }

            if (retornoXml != null)
                NfeArquivos.SalvarRejeicao(chave, retornoXml.OuterXml);

            // Any other protocol status is a rejection. The raw answer is saved as a file, and the
            // note is marked REJEITADA with that status.
            _db.AtualizarNfeRetorno(nota.Id, "REJEITADA", infProt.CStat, infProt.XMotivo);
            return NfeResultado.Falha($"Rejeição {infProt.CStat}: {infProt.XMotivo}", "REJEITADA", infProt.CStat);
        }

        return NfeResultado.Falha(
            $"A SEFAZ recusou {MaxTentativasNumero} números seguidos por duplicidade. "
            + "Confira a série NF-e do PDV: ela deve ser diferente da usada no web.");
    }

    /// <summary>Aguarda o processamento do lote (cStat 105) e retorna o protNFe da chave.</summary>
    private (System.Xml.XmlNode? Prot, System.Xml.XmlDocument? RetornoWs) ConsultarRecibo(
        string recibo, int ambiente, Configuracao configuracao, string chave)
    {
        // Up to three polls with a 3-second wait before each, so about 9 seconds of waiting plus
        // the calls when SEFAZ keeps answering 105. Executar is not wrapped here, so a
        // communication failure propagates to the caller.
        const int tentativas = 3;
        for (int i = 0; i < tentativas; i++)
        {
            Thread.Sleep(TimeSpan.FromSeconds(3));
            var consulta = new RetAutorizacao(new ConsReciNFe
            {
                Versao = "4.00",
                TpAmb = (TipoAmbiente)ambiente,
                NRec = recibo
            }, configuracao);
            consulta.Executar();

            var prot = NfeArquivos.LocalizarProtNFe(consulta.RetornoWSXML, chave);
            // A protocol for the key ends polling. The answer document is returned with it so
            // rejections can be saved.
            if (prot != null)
                return (prot, consulta.RetornoWSXML);

            // Any status other than 105 stops polling with no protocol. After three 105 answers
            // both values are null.
            if (consulta.Result?.CStat != 105) // 105 = em processamento, aguarda mais
                return (null, consulta.RetornoWSXML);
        }
        return (null, null);
    }

    /// <summary>
    /// Consulta a chave na SEFAZ. Devolve o resultado quando ela já tem essa nota
    /// (autorizada ou denegada); null quando nada foi registrado.
    /// </summary>
    private NfeResultado? TentarRecuperar(Nfe nota, Configuracao configuracao, bool producao)
    {
        // The query uses the environment stored on the note, since the key was generated for that
        // environment.
        var consulta = new ConsultaProtocolo(new ConsSitNFe
        {
            Versao = "4.00",
            TpAmb = (TipoAmbiente)nota.Ambiente,
            ChNFe = nota.Chave
        }, configuracao);

        try
        {
            consulta.Executar();
        }
        catch (Exception ex) when (SefazComunicacao.EhFalhaComunicacao(ex))
        {
            Logger.Error($"Sem resposta da SEFAZ ao consultar a NF-e {nota.Numero}", ex, Contexto);
            // Returned as a non-null result, so callers stop instead of treating the key as
            // unregistered and moving on.
            return NfeResultado.SemComunicacao("Sem resposta da SEFAZ ao conferir a tentativa anterior. Tente de novo.");
        }

        var cStat = consulta.Result?.CStat ?? 0;
        // Only an authorized or denied status counts as already registered. Any other status,
        // including 0 when there is no result, returns null.
        if (!CStatAutorizada.Contains(cStat) && !CStatDenegada.Contains(cStat))
            return null;

        var prot = NfeArquivos.LocalizarProtNFe(consulta.RetornoWSXML, nota.Chave);
        if (prot == null) return null;

        // Nunca devolve como autorizado um XML que não é o deste processo (ex.: gêmeo colado numa nota dele).
        var envioOriginal = NfeArquivos.LocalizarEnviadaPorDigest(nota.Chave, NfeArquivos.DigestDoProt(prot));
        if (envioOriginal == null)
        {
            var prop = LerInfProt(prot);
            Logger.Error(
                $"NF-e {nota.Numero}: a chave {nota.Chave} consta na SEFAZ ({prop.CStat}, protocolo {prop.NProt}) "
                + "com um XML que não foi enviado por este computador. O número será trocado.",
                Contexto);

            // On a mismatch the number is recorded as used and null is returned, leaving the
            // caller to pick how to proceed.
            _db.RegistrarUltimoNumeroNfe(producao, nota.Numero);
            return null;
        }

        // The locally saved signed XML is what gets wrapped into nfeProc, not anything rebuilt
        // from the database.
        var xmlAssinado = File.ReadAllText(envioOriginal);

        return CStatAutorizada.Contains(cStat)
            ? RegistrarAutorizada(nota, xmlAssinado, prot, producao)
            : RegistrarDenegada(nota, xmlAssinado, prot, producao);
    }

    private NfeResultado RegistrarAutorizada(Nfe nota, string xmlAssinado, System.Xml.XmlNode prot, bool producao)
    {
        var infProt = LerInfProt(prot);
        // nfeProc is built from the signed XML plus the protocol and saved. Its path is stored
        // with the APROVADA status.
        var caminhoProc = NfeArquivos.SalvarAutorizada(nota.Chave, NfeArquivos.MontarProcNFe(xmlAssinado, prot));

        // Uses the receipt time from the protocol, or the current local time when it could not be
        // parsed. The number is then registered as the last used.
        _db.AtualizarNfeRetorno(nota.Id, "APROVADA", infProt.CStat, infProt.XMotivo, infProt.NProt,
            null, caminhoProc, infProt.DhRecbto ?? DateTime.Now);
        _db.RegistrarUltimoNumeroNfe(producao, nota.Numero);

        Logger.Info($"NF-e {nota.Numero} autorizada. Chave {nota.Chave}, protocolo {infProt.NProt}.", Contexto);
        return NfeResultado.Ok($"NF-e {nota.Numero} autorizada. Protocolo {infProt.NProt}.", "APROVADA", infProt.CStat, caminhoProc);
    }

    private NfeResultado RegistrarDenegada(Nfe nota, string xmlAssinado, System.Xml.XmlNode prot, bool producao)
    {
        var infProt = LerInfProt(prot);
        // Same persistence as the authorized case but with DENEGADA status. The number is consumed
        // even though the result is a failure.
        var caminhoProc = NfeArquivos.SalvarDenegada(nota.Chave, NfeArquivos.MontarProcNFe(xmlAssinado, prot));

        _db.AtualizarNfeRetorno(nota.Id, "DENEGADA", infProt.CStat, infProt.XMotivo, infProt.NProt,
            null, caminhoProc, infProt.DhRecbto ?? DateTime.Now);
        _db.RegistrarUltimoNumeroNfe(producao, nota.Numero);

        Logger.Warning($"NF-e {nota.Numero} denegada ({infProt.CStat}): {infProt.XMotivo}", Contexto);
        return NfeResultado.Falha(
            $"Uso denegado ({infProt.CStat}): {infProt.XMotivo}. O número {nota.Numero} foi consumido.",
            "DENEGADA", infProt.CStat);
    }

    /// <summary>
    /// Consulta a situação da chave na SEFAZ. Recupera a autorização de uma NF-e ainda editável
    /// e registra o cancelamento feito fora do PDV.
    /// Devolve <see cref="NfeResultado.SemComunicacao"/> se a SEFAZ não responder.
    /// </summary>
    public NfeResultado Consultar(int nfeId)
    {
        // The whole method runs inside one try, so failures while loading the note or certificate
        // are also turned into results.
        try
        {
            var nota = _db.ObterNfeCompleta(nfeId);
            if (nota == null)
                return NfeResultado.Falha("NF-e não encontrada.");
            if (string.IsNullOrEmpty(nota.Chave))
                return NfeResultado.Falha("A NF-e ainda não foi transmitida.", nota.Status);

            if (!TentarCarregarCertificado(out var configuracaoFiscal, out var certificado, out var erroCertificado))
                return NfeResultado.Falha(erroCertificado);

            var configuracao = CriarConfiguracao(certificado!);
            // Environment comes from the note, not from the emitter's current setting.
            var producao = nota.Ambiente == 1;

            // Rascunho / rejeitada: recupera a autorização se a SEFAZ já a tiver.
            if (nota.PodeEditar)
            {
                // An editable note may already be authorized at SEFAZ. If so, it is recovered and
                // that result is returned without the second query below.
                var recuperado = TentarRecuperar(nota, configuracao, producao);
                if (recuperado != null) return recuperado;
            }

            // A second situation query, used to detect a cancellation made outside the PDV and to
            // report the current SEFAZ status.
            var consulta = new ConsultaProtocolo(new ConsSitNFe
            {
                Versao = "4.00",
                TpAmb = (TipoAmbiente)nota.Ambiente,
                ChNFe = nota.Chave
            }, configuracao);
            consulta.Executar();

            var cStat = consulta.Result?.CStat ?? 0;
            var motivo = consulta.Result?.XMotivo ?? "Sem retorno";

            // A cancelled status changes the local note only when it is still APROVADA locally.
            // Other local statuses are just reported.
            if (CStatCancelada.Contains(cStat) && nota.Status == "APROVADA")
            {
                RegistrarCancelamentoExterno(nota, consulta.RetornoWSXML);
                return NfeResultado.Ok(
                    $"A NF-e {nota.Numero} consta como cancelada na SEFAZ ({cStat} - {motivo}). Status atualizado.",
                    "CANCELADA", cStat);
            }

            if (nota.PodeEditar)
            {
                return NfeResultado.Ok(
                    $"A NF-e não está autorizada na SEFAZ ({cStat} - {motivo}). Pode ser corrigida e transmitida.",
                    nota.Status, cStat);
            }

            return NfeResultado.Ok($"{cStat} - {motivo}", nota.Status, cStat);
        }
        catch (Exception ex) when (SefazComunicacao.EhFalhaComunicacao(ex))
        {
            // Unlike the generic catch below, this path returns without logging.
            return NfeResultado.SemComunicacao("Sem resposta da SEFAZ. Tente de novo.");
        }
        catch (Exception ex)
        {
            Logger.Error($"Erro ao consultar NF-e {nfeId}", ex, Contexto);
            return NfeResultado.Falha("Erro ao consultar a NF-e: " + ex.Message);
        }
    }

    /// <summary>Registra o cancelamento (110111) localizado na SEFAZ e marca a NF-e como cancelada.</summary>
    private void RegistrarCancelamentoExterno(Nfe nota, System.Xml.XmlDocument? retorno)
    {
        // GetElementsByTagName needs the exact namespace. The XPath queries inside use
        // local-name() and ignore namespaces.
        const string NsNfe = "http://www.portalfiscal.inf.br/nfe";

        // The event record is built with fixed sequence 1 and status 135. Protocol and file path
        // are filled in only if a matching event is found in the answer.
        var evento = new NfeEvento
        {
            NfeId = nota.Id,
            Tipo = "CANCELAMENTO",
            Sequencia = 1,
            Texto = "Cancelamento registrado na SEFAZ fora do PDV",
            CodigoStatus = 135,
            MotivoStatus = "Cancelamento localizado na consulta",
            DataEvento = DateTime.Now
        };

        if (retorno != null)
        {
            // Only the first procEventoNFe whose tpEvento is 110111 is used. If none matches, the
            // event is saved without protocol or XML path.
            foreach (System.Xml.XmlNode proc in retorno.GetElementsByTagName("procEventoNFe", NsNfe))
            {
                if (proc.SelectSingleNode(".//*[local-name()='infEvento']/*[local-name()='tpEvento']")?.InnerText != "110111")
                    continue;

                evento.Protocolo = proc.SelectSingleNode(".//*[local-name()='retEvento']//*[local-name()='nProt']")?.InnerText;
                evento.CaminhoXml = NfeArquivos.SalvarEvento(
                    nota.Chave, 110111, 1,
                    "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + proc.OuterXml);
                break;
            }
        }

        // The event is recorded and the note marked CANCELADA whether or not the event XML was
        // found.
        _db.SalvarNfeEvento(evento);
        _db.AtualizarNfeStatus(nota.Id, "CANCELADA");
    }

    /// <summary>Cancela uma NF-e autorizada (evento 110111).</summary>
    public NfeResultado Cancelar(int nfeId, string justificativa)
    {
        var nota = _db.ObterNfeCompleta(nfeId);
        if (nota == null)
            return NfeResultado.Falha("NF-e não encontrada.");
        // Cancellation needs both APROVADA status and a stored authorization protocol, since that
        // protocol goes into the event.
        if (nota.Status != "APROVADA" || string.IsNullOrEmpty(nota.Protocolo))
            return NfeResultado.Falha("Só é possível cancelar NF-e autorizada.", nota.Status);

        // The justification is cleaned and capped at 255 characters. The 15-character minimum is
        // checked after cleaning.
        var texto = NfeTexto.Limpar(justificativa, 255);
        if (texto.Length < 15)
            return NfeResultado.Falha("A justificativa do cancelamento precisa de pelo menos 15 caracteres.", nota.Status);

        var detalhe = new DetEventoCanc
        {
            Versao = "1.00",
            NProt = nota.Protocolo,
            XJust = texto
        };

        return EnviarEvento(nota, detalhe, TipoEventoNFe.Cancelamento, 1, texto);
    }

    /// <summary>Carta de correção (CC-e, evento 110110) de uma NF-e autorizada.</summary>
    public NfeResultado CartaCorrecao(int nfeId, string correcao)
    {
        var nota = _db.ObterNfeCompleta(nfeId);
        if (nota == null)
            return NfeResultado.Falha("NF-e não encontrada.");
        if (nota.Status != "APROVADA")
            return NfeResultado.Falha("Carta de correção só pode ser emitida para NF-e autorizada.", nota.Status);

        // The correction text is capped at 1000 characters and must still be at least 15 after
        // cleaning.
        var texto = NfeTexto.Limpar(correcao, 1000);
        if (texto.Length < 15)
            return NfeResultado.Falha("O texto da correção precisa de pelo menos 15 caracteres.", nota.Status);

        // The sequence is the next after the stored count. A count of 19 allows sequence 20. A
        // count of 20 would give 21 and is refused.
        var sequencia = nota.SequenciaCce + 1;
        if (sequencia > 20)
            return NfeResultado.Falha("Limite de 20 cartas de correção para esta NF-e atingido.", nota.Status);

        var detalhe = new DetEventoCCE
        {
            Versao = "1.00",
            XCorrecao = texto
        };

        return EnviarEvento(nota, detalhe, TipoEventoNFe.CartaCorrecao, sequencia, texto);
    }

    private NfeResultado EnviarEvento(Nfe nota, EventoDetalhe detalhe, TipoEventoNFe tipo, int sequencia, string texto)
    {
        // One method serves both event types. This flag chooses the local status change and the
        // wording of messages.
        var cancelamento = tipo == TipoEventoNFe.Cancelamento;
        var descricao = cancelamento ? "Cancelamento" : "Carta de correção";

        try
        {
            var emitente = _db.GetEmitente();
            if (emitente == null)
                return NfeResultado.Falha("Emitente não encontrado.");

            _db.HidratarCidadeEmitente(emitente);

            var ufEmitente = emitente.Cidade?.Uf;
            // The UF is required because it selects the receiving authority below. A UF text that
            // is not a UFBrasil name makes Enum.Parse throw, which the generic catch turns into a
            // failure.
            if (string.IsNullOrWhiteSpace(ufEmitente))
                return NfeResultado.Falha("Cidade/UF do emitente não configurada.");

            if (!TentarCarregarCertificado(out var configuracaoFiscal, out var certificado, out var erroCertificado))
                return NfeResultado.Falha(erroCertificado);

            // The author document is chosen by digit count: 14 digits fills CNPJ, 11 fills CPF,
            // and any other length leaves both null.
            var doc = NfeTexto.Digitos(emitente.CpfCnpj);
            var infEvento = new InfEvento(detalhe)
            {
                COrgao = (UFBrasil)Enum.Parse(typeof(UFBrasil), ufEmitente.Trim().ToUpperInvariant()),
                ChNFe = nota.Chave,
                CNPJ = doc.Length == 14 ? doc : null,
                CPF = doc.Length == 11 ? doc : null,
                DhEvento = DateTimeOffset.Now,
                TpEvento = tipo,
                NSeqEvento = sequencia,
                VerEvento = "1.00",
                TpAmb = (TipoAmbiente)nota.Ambiente
            };

            var envio = new RecepcaoEvento(new EnvEvento
            {
                Versao = "1.00",
                IdLote = DateTime.Now.ToString("yyyyMMddHHmmssf"),
                Evento = new List<Evento> { new Evento { Versao = "1.00", InfEvento = infEvento } }
            }, CriarConfiguracao(certificado!));
            envio.Executar();

            // The status of the individual event is preferred. The batch-level status is used when
            // there is no event answer, and 0 when there is nothing at all.
            var infProt = envio.Result?.RetEvento?.FirstOrDefault()?.InfEvento;
            var cStat = infProt?.CStat ?? envio.Result?.CStat ?? 0;
            var motivo = infProt?.XMotivo ?? envio.Result?.XMotivo ?? "Sem retorno da SEFAZ";

            var evento = new NfeEvento
            {
                NfeId = nota.Id,
                Tipo = cancelamento ? "CANCELAMENTO" : "CCE",
                Sequencia = sequencia,
                Texto = texto,
                Protocolo = infProt?.NProt,
                CodigoStatus = cStat,
                MotivoStatus = motivo,
                DataEvento = DateTime.Now
            };

            // 573: duplicidade de evento (mesma sequência já registrada na SEFAZ).
            if (!CStatEventoRegistrado.Contains(cStat))
            {
                // A rejected event is still stored locally with its status and reason.
                _db.SalvarNfeEvento(evento);
                // For a correction letter, 573 means that sequence is already at SEFAZ, so the
                // stored count is advanced. Example: count 2, sequence 3 answered 573, count
                // becomes 3 and the next attempt uses 4.
                if (cStat == 573 && !cancelamento)
                    _db.AtualizarSequenciaCce(nota.Id, sequencia);
                var jaExiste = cStat == 573 ? " O evento já estava registrado; use Consultar para atualizar a nota." : "";
                return NfeResultado.Falha($"{descricao} rejeitado ({cStat}): {motivo}.{jaExiste}", nota.Status, cStat);
            }

            // The processed event XML is saved only when the library produced one. Otherwise the
            // event is stored without a file path.
            var procEvento = envio.ProcEventoNFeResult?.FirstOrDefault()?.GerarXML()?.OuterXml;
            if (!string.IsNullOrEmpty(procEvento))
                evento.CaminhoXml = NfeArquivos.SalvarEvento(nota.Chave, (int)tipo, sequencia, procEvento);
            _db.SalvarNfeEvento(evento);

            // A registered cancellation changes the note status. A registered correction letter
            // only advances the stored sequence and keeps the status.
            if (cancelamento)
            {
                _db.AtualizarNfeStatus(nota.Id, "CANCELADA");
                Logger.Info($"NF-e {nota.Numero} cancelada. Protocolo {evento.Protocolo}.", Contexto);
                return NfeResultado.Ok(
                    $"NF-e {nota.Numero} cancelada. Protocolo {evento.Protocolo}.", "CANCELADA", cStat,
                    evento.CaminhoXml);
            }

            _db.AtualizarSequenciaCce(nota.Id, sequencia);
            Logger.Info($"CC-e {sequencia} da NF-e {nota.Numero} registrada. Protocolo {evento.Protocolo}.", Contexto);
            return NfeResultado.Ok(
                $"Carta de correção {sequencia} registrada. Protocolo {evento.Protocolo}.", nota.Status, cStat,
                evento.CaminhoXml);
        }
        catch (Exception ex) when (SefazComunicacao.EhFalhaComunicacao(ex))
        {
            // No local change is made on a communication failure. The message sends the user to
            // Consultar first, since the event may have been registered.
            return NfeResultado.SemComunicacao($"Sem resposta da SEFAZ. {descricao} não confirmado; use Consultar antes de tentar de novo.");
        }
        catch (Exception ex)
        {
            Logger.Error($"Erro no evento {tipo} da NF-e {nota.Id}", ex, Contexto);
            return NfeResultado.Falha($"Erro ao enviar {descricao.ToLowerInvariant()}: {ex.Message}", nota.Status);
        }
    }

    /// <summary>
    /// Inutiliza uma faixa de números da série. Os números da faixa não podem estar em uso por NF-e.
    /// </summary>
    public NfeResultado Inutilizar(int serie, int numeroInicial, int numeroFinal, string justificativa)
    {
        // Basic range checks run before any database or SEFAZ access. Example: 10 to 9 is refused,
        // while 10 to 10 is a valid single-number range.
        if (serie <= 0 || numeroInicial <= 0 || numeroFinal < numeroInicial)
            return NfeResultado.Falha("Informe série e faixa de números válidas.");

        var texto = NfeTexto.Limpar(justificativa, 255);
        if (texto.Length < 15)
            return NfeResultado.Falha("A justificativa da inutilização precisa de pelo menos 15 caracteres.");

        try
        {
            var emitente = _db.GetEmitente();
            if (emitente == null)
                return NfeResultado.Falha("Emitente não encontrado.");

            _db.HidratarCidadeEmitente(emitente);

            var ufEmitente = emitente.Cidade?.Uf;
            if (string.IsNullOrWhiteSpace(ufEmitente))
                return NfeResultado.Falha("Cidade/UF do emitente não configurada.");

            // The environment comes from the emitter's current setting and is used both for the
            // in-use check and for the request.
            var tpAmb = emitente.Ambiente == 1 ? (int)TipoAmbiente.Producao : (int)TipoAmbiente.Homologacao;

            var emUso = _db.BuscarNumerosNfeEmUsoNaFaixa(tpAmb, serie, numeroInicial, numeroFinal);
            // Lists at most ten conflicting numbers and adds "..." when there are more. Example:
            // 12 numbers in use shows the first 10 and then "...".
            if (emUso.Count > 0)
            {
                return NfeResultado.Falha(
                    $"Números já usados por NF-e (autorizada, cancelada, denegada ou aguardando confirmação): "
                    + string.Join(", ", emUso.Take(10)) + (emUso.Count > 10 ? "..." : ""));
            }

            // The certificate is loaded only after the local checks pass, so invalid ranges never
            // touch the certificate.
            if (!TentarCarregarCertificado(out var configuracaoFiscal, out var certificado, out var erroCertificado))
                return NfeResultado.Falha(erroCertificado);

            var doc = NfeTexto.Digitos(emitente.CpfCnpj);
            var inutilizacao = new Inutilizacao(new InutNFe
            {
                Versao = "4.00",
                InfInut = new InutNFeInfInut
                {
                    Ano = DateTime.Now.ToString("yy"),
                    CNPJ = doc.Length == 14 ? doc : null,
                    CPF = doc.Length == 11 ? doc : null,
                    CUF = (UFBrasil)Enum.Parse(typeof(UFBrasil), ufEmitente.Trim().ToUpperInvariant()),
                    Mod = ModeloDFe.NFe,
                    Serie = serie,
                    NNFIni = numeroInicial,
                    NNFFin = numeroFinal,
                    TpAmb = (TipoAmbiente)tpAmb,
                    XJust = texto
                }
            }, CriarConfiguracao(certificado!));
            inutilizacao.Executar();

            // A missing result leaves status 0 and the reason "Sem retorno da SEFAZ".
            var infInut = inutilizacao.Result?.InfInut;
            var cStat = infInut?.CStat ?? 0;
            var registro = new NfeInutilizacao
            {
                Serie = serie,
                NumeroInicial = numeroInicial,
                NumeroFinal = numeroFinal,
                Justificativa = texto,
                Ambiente = tpAmb,
                Protocolo = infInut?.NProt,
                CodigoStatus = cStat,
                MotivoStatus = infInut?.XMotivo ?? "Sem retorno da SEFAZ",
                Data = DateTime.Now
            };

            if (cStat == 102) // Inutilização de número homologado
            {
                var procXml = inutilizacao.ProcInutNFeResult?.GerarXML()?.OuterXml;
                if (!string.IsNullOrEmpty(procXml))
                {
                    // The file name joins UF, series, range and a timestamp, e.g. SP, series 1,
                    // numbers 10 to 15 gives "SP-1-10-15-" followed by the time.
                    var chaveArquivo = $"{ufEmitente.Trim().ToUpperInvariant()}-{serie}-{numeroInicial}-{numeroFinal}-{DateTime.Now:yyyyMMddHHmmss}";
                    registro.CaminhoXml = NfeArquivos.SalvarInutilizacao(chaveArquivo, procXml);
                }
            }

            // The attempt is stored whether it was accepted or rejected. Only status 102 gets a
            // saved XML path.
            _db.SalvarNfeInutilizacao(registro);

            if (cStat != 102)
                return NfeResultado.Falha($"Inutilização rejeitada ({cStat}): {registro.MotivoStatus}", null, cStat);

            Logger.Info($"Inutilizados os números {numeroInicial} a {numeroFinal} da série {serie}. Protocolo {registro.Protocolo}.", Contexto);
            return NfeResultado.Ok(
                $"Números {numeroInicial} a {numeroFinal} (série {serie}) inutilizados. Protocolo {registro.Protocolo}.",
                null, cStat, registro.CaminhoXml);
        }
        catch (Exception ex) when (SefazComunicacao.EhFalhaComunicacao(ex))
        {
            return NfeResultado.SemComunicacao("Sem resposta da SEFAZ. A inutilização não foi confirmada.");
        }
        catch (Exception ex)
        {
            Logger.Error("Erro ao inutilizar numeração NF-e", ex, Contexto);
            return NfeResultado.Falha("Erro ao inutilizar: " + ex.Message);
        }
    }

    /// <summary>Status do serviço NF-e da SEFAZ (versão 4.00).</summary>
    public NfeResultado StatusServico()
    {
        try
        {
            var emitente = _db.GetEmitente();
            if (emitente == null)
                return NfeResultado.Falha("Emitente não encontrado.");

            _db.HidratarCidadeEmitente(emitente);

            var ufEmitente = emitente.Cidade?.Uf;
            if (string.IsNullOrWhiteSpace(ufEmitente))
                return NfeResultado.Falha("Cidade/UF do emitente não configurada.");

            if (!TentarCarregarCertificado(out var configuracaoFiscal, out var certificado, out var erroCertificado))
                return NfeResultado.Falha(erroCertificado);

            var servico = new StatusServico(new ConsStatServ
            {
                Versao = "4.00",
                CUF = (UFBrasil)Enum.Parse(typeof(UFBrasil), ufEmitente.Trim().ToUpperInvariant()),
                TpAmb = emitente.Ambiente == 1 ? TipoAmbiente.Producao : TipoAmbiente.Homologacao
            }, CriarConfiguracao(certificado!));
            servico.Executar();

            var cStat = servico.Result?.CStat ?? 0;
            var msg = $"{cStat} - {servico.Result?.XMotivo}";
            // 107 is the only status treated as success. Every other status, including 0 when
            // there is no result, is returned as a failure with the same message.
            return cStat == 107
                ? NfeResultado.Ok(msg, null, cStat)
                : NfeResultado.Falha(msg, null, cStat);
        }
        catch (Exception ex) when (SefazComunicacao.EhFalhaComunicacao(ex))
        {
            return NfeResultado.SemComunicacao("Sem resposta da SEFAZ.");
        }
        catch (Exception ex)
        {
            Logger.Error("Erro ao consultar status do serviço NF-e", ex, Contexto);
            return NfeResultado.Falha("Erro ao consultar o status: " + ex.Message);
        }
    }

    /// <summary>Imprime o DANFE a partir do XML autorizado já salvo (nfeProc), sem depender da SEFAZ.</summary>
    public NfeResultado ImprimirDanfe(int nfeId)
    {
        var nota = _db.ObterNfeCompleta(nfeId);
        if (nota == null)
            return NfeResultado.Falha("NF-e não encontrada.");
        // Printing uses only the nfeProc saved on this machine. Cancelled notes can also be
        // printed, with a flag passed to the printer.
        if (nota.Status != "APROVADA" && nota.Status != "CANCELADA")
            return NfeResultado.Falha("DANFE disponível apenas para NF-e autorizada ou cancelada.", nota.Status);
        if (string.IsNullOrEmpty(nota.CaminhoXml) || !File.Exists(nota.CaminhoXml))
            return NfeResultado.Falha("XML autorizado desta NF-e não foi encontrado neste computador.", nota.Status);

        try
        {
            NfeDanfe.ImprimirNota(nota.CaminhoXml, nota.Status == "CANCELADA");
            return NfeResultado.Ok("DANFE enviado.", nota.Status);
        }
        catch (Exception ex)
        {
            Logger.Error($"Erro ao imprimir DANFE da NF-e {nfeId}", ex, Contexto);
            return NfeResultado.Falha("Erro ao imprimir o DANFE: " + ex.Message, nota.Status);
        }
    }

    public NfeResultado ImprimirEvento(int nfeId, int eventoId)
    {
        var nota = _db.ObterNfeCompleta(nfeId);
        // The event is looked up among the events of this note, so an event id belonging to
        // another note is reported as not found.
        var evento = nota == null
            ? null
            : _db.BuscarEventosNfe(nfeId).FirstOrDefault(e => e.Id == eventoId);

        if (nota == null || evento == null)
            return NfeResultado.Falha("Evento não encontrado.");

        if (string.IsNullOrEmpty(evento.CaminhoXml) || !File.Exists(evento.CaminhoXml))
            return NfeResultado.Falha("XML do evento não foi encontrado neste computador.");

        try
        {
            // The note's XML path is passed along with the event file.
            NfeDanfe.ImprimirEvento(evento.CaminhoXml, nota.CaminhoXml);
            return NfeResultado.Ok("Impressão do evento enviada.", nota.Status);
        }
        catch (Exception ex)
        {
            Logger.Error($"Erro ao imprimir evento {eventoId} da NF-e {nfeId}", ex, Contexto);
            return NfeResultado.Falha("Erro ao imprimir o evento: " + ex.Message, nota.Status);
        }
    }

    /// <summary>
    /// Carrega a configuração fiscal local e o certificado digital usado na NF-e.
    /// </summary>
    internal static bool TentarCarregarCertificado(
        out IConfiguration configuracao,
        out System.Security.Cryptography.X509Certificates.X509Certificate2? certificado,
        out string erro)
    {
        // Loading the configuration is outside the try, so an exception there propagates to the
        // caller. Only certificate failures are turned into a false return.
        configuracao = ConfiguracaoFiscalLocal.Carregar();

        try
        {
            certificado = ConfiguracaoFiscalLocal.CarregarCertificado(configuracao);
            erro = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            Logger.Error("Falha ao carregar o certificado digital para NF-e", ex, Contexto);
            certificado = null;
            // An InvalidOperationException message is shown unchanged. Other exceptions get a
            // prefix saying the certificate could not be opened.
            erro = ex is InvalidOperationException
                ? ex.Message
                : "Não foi possível abrir o certificado digital: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Every SEFAZ call gets a new Configuracao for NF-e with normal emission, built around the
    /// loaded certificate.
    /// </summary>
    private static Configuracao CriarConfiguracao(System.Security.Cryptography.X509Certificates.X509Certificate2 certificado)
    {
        return new Configuracao
        {
            TipoDFe = TipoDFe.NFe,
            TipoEmissao = TipoEmissao.Normal,
            CertificadoDigital = certificado
        };
    }

    /// <summary>
    /// Seção Fiscal:InfRespTec da configuração local; cada campo ausente cai no dado do emitente.
    /// </summary>
    internal static NfeResponsavelTecnico LerResponsavelTecnico(IConfiguration configuracao, Emitente emitente)
    {
        // Each field falls back to emitter data on its own. Example: CNPJ set in the section but
        // Email blank gives the configured CNPJ with the emitter's email.
        var sec = configuracao.GetSection("Fiscal:InfRespTec");

        string? ValorDe(string chave)
        {
            var valor = sec[chave];
            // Values that are only whitespace count as absent. Present values are trimmed.
            return string.IsNullOrWhiteSpace(valor) ? null : valor.Trim();
        }

        return new NfeResponsavelTecnico
        {
            Cnpj = ValorDe("CNPJ") ?? emitente.CpfCnpj ?? "",
            Contato = ValorDe("XContato") ?? emitente.Nome ?? "",
            Email = ValorDe("Email") ?? emitente.Email ?? "",
            Fone = ValorDe("Fone") ?? emitente.Celular ?? ""
        };
    }

    /// <summary>Versão do PDV informada no XML da NF-e.</summary>
    internal static string VersaoAplicativo()
    {
        var version = Assembly.GetEntryAssembly()?.GetName().Version;
        return version == null ? "ZalviNix" : "ZalviNix " + version.ToString(3);
    }

    /// <summary>
    /// The protNFe fields this class reads: status code, reason, protocol number and receipt time.
    /// </summary>
    internal readonly record struct InfProt(int CStat, string? XMotivo, string? NProt, DateTime? DhRecbto);

    internal static InfProt LerInfProt(System.Xml.XmlNode prot)
    {
        // Reads a child of infProt directly under the given node. local-name() matches regardless
        // of namespace, and a missing element gives null.
        string? Valor(string nome) => prot.SelectSingleNode($"*[local-name()='infProt']/*[local-name()='{nome}']")?.InnerText;

        // A missing or non-numeric cStat becomes 0, which matches none of the status sets.
        int.TryParse(Valor("cStat"), out var cStat);

        // The receipt time is parsed with its offset and converted to local time. If parsing fails
        // the value is null, and the register methods fall back to the current time.
        DateTime? dhRecbto = DateTimeOffset.TryParse(
            Valor("dhRecbto"), System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var dh)
            ? dh.LocalDateTime
            : null;

        // A missing reason becomes an empty string, while a missing protocol number stays null.
        return new InfProt(cStat, Valor("xMotivo") ?? "", Valor("nProt"), dhRecbto);
    }
}

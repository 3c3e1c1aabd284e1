/*
 * Uploads locally stored NF-e data to the back-office API in three passes: notes, then their
 * events (correction letters and cancellations), then number-range voids. Each record is posted
 * one at a time. On success it is marked as sent in the database. On failure it is counted as
 * pending, and the first failure reason becomes the returned warning. A permission-denied response
 * in any pass ends the whole run at once. Notes go first so that their events can find them on the
 * server. Progress text goes to the optional status callback.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.Data;
using PDV.Core.DTOs;

namespace PDV.Core.Infrastructure.External.Fiscal.Modelo55;

/// <summary>
/// Envia para a retaguarda as NF-e emitidas, seus eventos e as inutilizações pendentes.
/// </summary>
public sealed class NfeEnvioWeb
{
    /// <summary>
    /// Context tag attached to every log entry written by this class.
    /// </summary>
    private const string Contexto = "NFeEnvio";
    private readonly ApiClient _api;
    private readonly DatabaseHelper _db;

    public NfeEnvioWeb(ApiClient api, DatabaseHelper db)
    {
        _api = api;
        _db = db;
    }

    /// <summary>
    /// Returns how many records were sent and how many were left pending, plus the first failure
    /// reason. Records that are skipped without a post do not raise either count.
    /// </summary>
    public async Task<Resultado> EnviarPendentesAsync(System.Action<string>? status = null)
    {
        int enviadas = 0, pendentes = 0;
        string? aviso = null;

        // These three lists only feed the emptiness check below. The notes and voids are iterated
        // from them, but the events are queried again later.
        var pendentesNf = _db.BuscarNfesNaoEnviadas();
        var pendentesEventos = _db.BuscarEventosNfeNaoEnviados();
        var pendentesInut = _db.BuscarNfeInutilizacoesNaoEnviadas();
        if (pendentesNf.Count == 0 && pendentesEventos.Count == 0 && pendentesInut.Count == 0)
        {
            // With nothing pending the run ends silently, without calling the status callback.
            return new Resultado(0, 0, null);
        }
        status?.Invoke("Enviando NF-e para a retaguarda...");

        var emitente = _db.GetEmitente();
        foreach (var notaId in pendentesNf)
        {
            var nota = _db.ObterNfeCompleta(notaId);
            // A note id that no longer loads is skipped and is not counted as pending.
            if (nota == null)
            {
                continue;
            }

            var (resposta, motivo) = await EnviarNotaAsync(nota, emitente);
            if (resposta == null)
            {
                pendentes++;
                // `??=` keeps only the first reason. For example, three failed notes give a
                // pending count of 3 and the warning from the first one.
                aviso ??= motivo;
                continue;
            }

            if (resposta.PermissaoNegada)
            {
                // Stops every remaining pass. Whatever was already marked as sent stays marked.
                return Permissao(enviadas, status);
            }
            if (!resposta.Sucesso)
            {
                pendentes++;
                aviso ??= $"NF-e {nota.Numero}: {resposta.Mensagem}";
                continue;
            }

            // The server-side id from the response is stored with the note, and the note is then
            // excluded from later runs.
            _db.MarcarNfeEnviada(nota.Id, resposta.WebId);
            enviadas++;
        }

        // Events are fetched again here, after the note pass, instead of reusing the earlier list.
        foreach (var evento in _db.BuscarEventosNfeNaoEnviados())
        {
            var nota = _db.ObterNfeCompleta(evento.NfeId);
            var xmlEvento = LerXml(evento.CaminhoXml);
            // A note without a key, or an event whose XML file is missing, stays pending. If the
            // note itself is null, the message shows an empty number.
            if (nota?.Chave == null || xmlEvento == null)
            {
                pendentes++;
                aviso ??= $"Evento da NF-e {nota?.Numero}: XML não encontrado";
                continue;
            }
            // Any event type other than "CCE" is sent as CANCELAMENTO.
            var resposta = await _api.PostNfePdvAsync("/api/v1/nfe-pdv/evento",
                new
                {
                    chave = nota.Chave,
                    tipo = evento.Tipo == "CCE" ? "CCE" : "CANCELAMENTO",
                    sequencia = evento.Sequencia,
                    protocolo = evento.Protocolo,
                    texto = evento.Texto,
                    xml = xmlEvento
                }, $"NF-e {nota.Numero} evento {evento.Tipo}");
            if (resposta.PermissaoNegada)
            {
                return Permissao(enviadas, status);
            }
            // Nota ainda não enviada nesta leva: envia o evento após a nota no próximo ciclo.
            if (resposta.NaoEncontrada)
            {
                // This case raises the pending count but sets no warning. A run where it is the
                // only failure therefore returns a null warning.
                _db.MarcarNfeReenvio(nota.Id);
                pendentes++;
                continue;
            }
            if (!resposta.Sucesso)
            {
                pendentes++;
                aviso ??= $"Evento da NF-e {nota.Numero}: {resposta.Mensagem}";
                continue;
            }
            _db.MarcarEventoNfeEnviado(evento.Id);
            enviadas++;
        }

        foreach (var inut in pendentesInut)
        {
            var resposta = await _api.PostNfePdvAsync("/api/v1/nfe-pdv/inutilizacao",
                new
                {
                    serie = inut.Serie,
                    numero_inicial = inut.NumeroInicial,
                    numero_final = inut.NumeroFinal,
                    justificativa = inut.Justificativa,
                    ambiente = inut.Ambiente,
                    protocolo = inut.Protocolo
                }, $"Inutilização {inut.Serie} {inut.NumeroInicial}-{inut.NumeroFinal}");
            if (resposta.PermissaoNegada)
            {
                return Permissao(enviadas, status);
            }
            if (!resposta.Sucesso)
            {
                pendentes++;
                aviso ??= $"Inutilização {inut.NumeroInicial}-{inut.NumeroFinal}: {resposta.Mensagem}";
                continue;
            }
            _db.MarcarNfeInutilizacaoEnviada(inut.Id);
            enviadas++;
        }

        // The summary is only reported when at least one record of any kind went through.
        if (enviadas > 0)
        {
            status?.Invoke($"✓ {enviadas} registro(s) de NF-e enviados à retaguarda");
        }
        // Pending records that were skipped without a reason, such as events waiting for their
        // note, produce no warning line.
        if (aviso != null)
        {
            status?.Invoke($"⚠ NF-e: {pendentes} pendente(s) — {aviso}");
            Logger.Warning($"Envio de NF-e: {pendentes} pendente(s). {aviso}", Contexto);
        }
        return new Resultado(enviadas, pendentes, aviso);
    }

    /// <summary>
    /// Returns a null response with a reason when the note cannot be sent yet. Otherwise it returns
    /// the API response with a null reason.
    /// </summary>
    private async Task<(NfeEnvioResposta? resposta, string? motivo)> EnviarNotaAsync(Nfe nota, Emitente? emitente)
    {
        // Denied notes skip both the customer and the XML checks. They can be posted with a null
        // customer or a null xml.
        var denegada = nota.Status == "DENEGADA";
        // `is not > 0` is true for a null customer id and also for zero or negative values.
        if (!denegada && nota.ClienteId is not > 0)
        {
            return (null, $"NF-e {nota.Numero}: cliente ainda não sincronizado com a retaguarda");
        }
        var xml = LerXml(nota.CaminhoXml);
        if (!denegada && xml == null)
        {
            return (null, $"NF-e {nota.Numero}: XML autorizado não encontrado");
        }

        // The authorization date falls back to the emission date and then to the creation date.
        // The discount adds the note's own discount to the item discounts, so a note discount of 5
        // with items of 2 and 3 sends 10. The purpose field is always 1.
        var resposta = await _api.PostNfePdvAsync("/api/v1/nfe-pdv/store",
            new
            {
                chave = nota.Chave,
                numero = nota.Numero,
                serie = nota.Serie,
                ambiente = nota.Ambiente,
                status = denegada ? "DENEGADA" : "APROVADA",
                protocolo = nota.Protocolo,
                data_autorizacao = (nota.DataAutorizacao ?? nota.DataEmissao ?? nota.CreatedAt)
                    .ToString("yyyy-MM-dd HH:mm:ss"),
                customer_id = nota.ClienteId,
                natureza_id = nota.NaturezaId,
                user_id = nota.UsuarioId,
                emitente_nome = emitente?.Nome,
                emitente_cnpj = emitente?.CpfCnpj,
                finalidade = 1,
                valor_produtos = nota.ValorProdutos,
                valor_desconto = nota.Desconto + nota.Itens.Sum(i => i.Desconto),
                valor_acrescimo = nota.Acrescimo,
                valor_frete = nota.ValorFrete,
                valor_total = nota.Total,
                observacao = nota.Observacao,
                xml,
                itens = nota.Itens.Select(i => new
                {
                    produto_id = i.ProdutoId,
                    descricao = i.Descricao,
                    quantidade = i.Quantidade,
                    valor_unitario = i.ValorUnitario,
                    valor_total = i.SubTotal,
                    cfop = i.Cfop,
                    ncm = i.Ncm,
                    cest = i.Cest,
                    origem = i.Origem,
                    cst_csosn = i.CstCsosn,
                    cst_pis = i.CstPis,
                    cst_cofins = i.CstCofins,
                    cst_ipi = i.CstIpi,
                    perc_icms = i.PercIcms,
                    perc_pis = i.PercPis,
                    perc_cofins = i.PercCofins,
                    perc_ipi = i.PercIpi,
                    info_ad_prod = i.InfAdProd
                }),
                pagamentos = nota.Pagamentos.Select(p => new
                {
                    tipo = p.TipoPagamento,
                    valor = p.Valor,
                    vencimento = (p.Vencimento ?? nota.DataEmissao ?? nota.CreatedAt).ToString("yyyy-MM-dd")
                })
            }, $"NF-e {nota.Numero} série {nota.Serie}");

        return (resposta, null);
    }

    /// <summary>
    /// The returned result reports a pending count of 0 even when records remain unsent. Its
    /// warning text is the permission hint.
    /// </summary>
    private static Resultado Permissao(int enviadas, System.Action<string>? status)
    {
        Logger.Warning("Token da API sem a permissão nfe_pdv; NF-e continuam pendentes.", Contexto);
        status?.Invoke("⚠ NF-e: libere \"NF-e PDV - Criar e Atualizar\" no token da API");
        return new Resultado(enviadas, 0, "libere \"NF-e PDV - Criar e Atualizar\" no token da API");
    }

    /// <summary>
    /// A blank path or a file that does not exist yields null rather than an exception.
    /// </summary>
    private static string? LerXml(string? caminho)
        => string.IsNullOrWhiteSpace(caminho) || !File.Exists(caminho) ? null : File.ReadAllText(caminho);

    /// <summary>
    /// Carries the counters and the first warning back to the caller.
    /// </summary>
    public sealed record Resultado(int Enviadas, int Pendentes, string? Aviso);
}

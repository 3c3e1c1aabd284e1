/*
 * Turns finalizations sent by the waiter app, stored as pending records in the database, into
 * sales through IVendaService. Nothing runs unless a user is logged in and that user's cash
 * register is open. Each record is reserved before work starts, then marked concluded (with the
 * sale id when one exists) or failed with a message. A failing record does not stop the loop.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using PDV.Core.Application.Services.Interfaces;
using PDV.Core.Infrastructure.Data;
using PDV.Core.Domain.Entities;

namespace PDV.Desktop.Wpf;

/// <summary>
/// Processa no PDV as finalizações enviadas pelo App Garçom.
/// </summary>
public static class GarcomFinalizacaoProcessor
{
    /// <summary>
    /// Set for the whole run so that a call arriving while an earlier one is suspended at an await
    /// returns immediately instead of processing the same list twice.
    /// </summary>
    private static bool _rodando;

    public static async Task ProcessarAsync(DatabaseHelper db, IVendaService vendaService, ICaixaService caixaService)
    {
        if (_rodando || vendaService == null || caixaService == null)
            return;

        _rodando = true;
        try
        {
            var pendentes = db.GarcomFinalizacoesPendentes();
            if (pendentes.Count == 0)
                return;

            // When this check fails, the records stay pending and are picked up again by a later
            // call.
            if (Sessao.UsuarioID <= 0 || !caixaService.VerificarCaixaAberto(Sessao.UsuarioID))
                return;

            foreach (var fin in pendentes)
            {
                // When reservation is refused, the record is skipped and not marked in any way.
                if (!db.GarcomFinalizacaoReservar(fin.Id))
                    continue;

                try
                {
                    // A record with no payments is concluded with a null sale id instead of being
                    // failed.
                    if (fin.Pagamentos.Count == 0)
                    {
                        db.GarcomFinalizacaoConcluir(fin.Id, null);
                        continue;
                    }

                    var itens = PDV.Desktop.Wpf.ItensVendaComanda.Montar(db, fin.Itens, fin.Taxa);
                    if (itens.Count == 0)
                    {
                        // This path passes maxTentativas: 1; the other failure paths use the
                        // default.
                        db.GarcomFinalizacaoFalhar(fin.Id, "Finalização sem itens.", maxTentativas: 1);
                        continue;
                    }

                    // The main payment method is the one with the largest value. For example, 30
                    // in cash and 70 by card gives card. On a tie, the payment listed first wins,
                    // because OrderByDescending keeps input order.
                    string formaPrincipal = fin.Pagamentos
                        .OrderByDescending(p => p.Valor)
                        .First()
                        .FormaPagamento;

                    // Taxa has already gone to ItensVendaComanda.Montar and is also added to
                    // Acrescimo for the surcharge argument.
                    var (sucesso, idVenda, _) = await vendaService.FinalizarVendaAsync(
                        itens,
                        formaPrincipal,
                        null,
                        false,
                        null,
                        fin.Pagamentos,
                        null,
                        fin.Troco,
                        fin.Desconto,
                        fin.Acrescimo + fin.Taxa);

                    if (sucesso)
                    {
                        db.GarcomFinalizacaoConcluir(fin.Id, idVenda);
                        Logger.Info($"Mesa {fin.MesaNome} (comanda {fin.ComandaNumero}) finalizada pelo garçom {fin.GarcomNome}: venda {idVenda}.", "GarcomFinalizacaoProcessor");
                    }
                    else
                    {
                        db.GarcomFinalizacaoFalhar(fin.Id, "A venda não foi registrada.");
                    }
                }
                catch (Exception ex)
                {
                    // Only the current record is marked failed, with the exception message, and
                    // the loop moves on to the next one.
                    Logger.Error("Finalização do App Garçom", ex, "GarcomFinalizacaoProcessor");
                    db.GarcomFinalizacaoFalhar(fin.Id, ex.Message);
                }
            }
        }
        catch (Exception ex)
        {
            // This outer catch covers reading the list and the cash-register check. The finally
            // block clears the flag on every exit path, including the early returns.
            Logger.Error("Finalizações do App Garçom", ex, "GarcomFinalizacaoProcessor");
        }
        finally
        {
            _rodando = false;
        }
    }
}

/*
 * Turns an open comanda into sale items for the PDV payment flow and closes it afterwards. Lookup,
 * validation and item conversion only read from DatabaseHelper. Encerrar changes local state right
 * away and leaves the close on the back office to a background task, with a fecharConta queue
 * entry as its pending record.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.Data;

namespace PDV.Desktop.Wpf
{
    /// <summary>
    /// Le, valida e transforma comandas para o fluxo de pagamento do PDV.
    /// </summary>
    public static partial class ComandaPdvServico
    {
        public static Comanda? BuscarAbertaPorNumero(DatabaseHelper db, string? codigo)
        {
            // Both the input and every stored number pass through NormalizarNumero, so the match
            // compares normalized forms; a blank result returns null without querying, and with
            // duplicates the first open comanda wins.
            string alvo = NormalizarNumero(codigo);
            if (alvo.Length == 0) return null;
            return db.BuscarComandasAbertas()
                     .FirstOrDefault(c => NormalizarNumero(c.Comanda_Numero) == alvo);
        }

        /// <summary>Motivo de bloqueio, ou null se a comanda pode ser paga no PDV.</summary>
        public static string? ValidarParaVenda(Comanda comanda, bool jaNaVenda)
        {
            // The label falls back to the numeric Id when the comanda has no number.
            var rotulo = comanda.Comanda_Numero ?? comanda.Id.ToString();

            if (jaNaVenda)
                return $"A comanda {rotulo} já está nesta venda.";

            if (comanda.Itens.Count == 0)
                return $"A comanda {rotulo} ainda não tem itens.";

            // The 0.009 threshold treats sub-cent residue as unpaid, while a payment of 0.01 or
            // more blocks the sale.
            if (comanda.TotalPago > 0.009m)
            {
                return $"A comanda {rotulo} tem pagamento parcial de " +
                       $"{comanda.TotalPago.ToString("C", CultureInfo.GetCultureInfo("pt-BR"))}. " +
                       $"Finalize-a pela tela Mesas / Comandas.";
            }

            return null;
        }

        public static List<ItemVenda> MontarItensVenda(DatabaseHelper db, Comanda comanda)
        {
            var itens = new List<ItemVenda>();
            foreach (var ci in comanda.Itens)
            {
                // A zero or negative quantity is sold as 1 so the division cannot fail: SubTotal
                // 12.50 with Quantidade 0 gives a unit price of 12.50, and SubTotal 25 with
                // Quantidade 2.5 gives 10.
                decimal qtd = ci.Quantidade > 0 ? ci.Quantidade : 1m;
                decimal valorUnitario = ci.SubTotal / qtd;

                // The catalog product may be null; the comanda's name and unit win when they have
                // text, and every other field falls back to a default.
                var produtoCanonico = db.BuscarProdutoPorId(ci.ProdutoId);
                var produto = new Produto
                {
                    Id = ci.ProdutoId,
                    Nome = string.IsNullOrWhiteSpace(ci.ProdutoNome) ? produtoCanonico?.Nome ?? "Produto" : ci.ProdutoNome,
                    CodigoBarras = produtoCanonico?.CodigoBarras ?? string.Empty,
                    Unidade = string.IsNullOrWhiteSpace(ci.Unidade) ? produtoCanonico?.Unidade ?? "UN" : ci.Unidade,
                    ValorUnitario = valorUnitario.ToString(CultureInfo.InvariantCulture),
                    BalancaPdv = produtoCanonico?.BalancaPdv ?? 0,
                    ReferenciaBalanca = produtoCanonico?.ReferenciaBalanca,
                    Referencia = produtoCanonico?.Referencia ?? string.Empty,
                    NumeroSequencial = produtoCanonico?.NumeroSequencial ?? string.Empty,
                    GerenciarEstoque = produtoCanonico?.GerenciarEstoque ?? 0,
                    Estoque = produtoCanonico?.Estoque,
                };

                itens.Add(new ItemVenda(produto, qtd));
            }
            return itens;
        }

        public static List<ItemVenda> AplicarTaxaServico(List<ItemVenda> itens, ISet<int>? indicesComanda, decimal taxa)
        {
            if (itens == null) return new List<ItemVenda>();
            return itens;
        }

        public static void Encerrar(DatabaseHelper db, int comandaId)
        {
            // The id is resolved first, and the close is queued only for a positive id.
            comandaId = db.ResolverIdComanda(comandaId);
            if (comandaId > 0)
                db.MesasFilaEnqueueFecharConta(comandaId);
            db.LimparPagamentosParciaisComanda(comandaId);
            db.RemoverComandaLocal(comandaId);
            // Occupancy is recomputed after the removal so the table status no longer counts this
            // comanda.
            db.RecalcularOcupacaoMesas();

            // Fecha a comanda na retaguarda em segundo plano.
            if (comandaId > 0)
                _ = Task.Run(() => EncerrarRetaguardaAsync(db, comandaId));
        }

        private static async Task EncerrarRetaguardaAsync(DatabaseHelper db, int comandaId)
        {
            try
            {
                var mesaApi = new Core.Application.Services.MesaApiService(
                    Sessao.BaseURL, Sessao.WebEmpId, Sessao.Token);
                // Processing this comanda's queue first may already send the close; if its id is
                // no longer pending, nothing more is done.
                await mesaApi.ProcessarFilaMesasAsync(db, apenasPedidoId: comandaId);

                if (!db.MesasFilaPedidosComFecharContaPendente().Contains(comandaId))
                    return;

                var (ok, msg) = await mesaApi.FecharComandaAsync(comandaId);
                // The queue entry is removed only on success; on failure it stays queued and a
                // warning is logged.
                if (ok)
                    db.MesasFilaRemoverFecharContaPedido(comandaId);
                else
                    Logger.Warning($"Comanda {comandaId} encerrada no PDV; retaguarda pendente: {msg}", "ComandaPdvServico");
            }
            catch (Exception ex)
            {
                // Errors are only logged, since the local close has already happened.
                Logger.Warning($"Comanda {comandaId} encerrada no PDV; retaguarda pendente: {ex.Message}", "ComandaPdvServico");
            }
        }
    }
}

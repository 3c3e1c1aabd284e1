using System;
using System.Collections.Generic;
using System.Linq;
using PDV.Core.Domain.Entities;

namespace PDV.Desktop.Wpf;

/// <summary>
/// Retrato da comanda tirado antes de o caixa informar o pagamento: itens (produto, quantidade,
/// subtotal) e o total já pago em parciais. No fechamento, a comanda relida do banco precisa
/// conferir com ele; senão algo mudou no meio (item lançado pelo App Garçom, parcial registrado
/// em outra tela) e o fechamento é abortado.
/// </summary>
public sealed class ConferenciaComanda
{
    private readonly List<(int ProdutoId, decimal Quantidade, decimal SubTotal)> _itens;
    private readonly decimal _totalPago;

    private ConferenciaComanda(List<(int, decimal, decimal)> itens, decimal totalPago)
    {
        _itens = itens;
        _totalPago = totalPago;
    }

    public static ConferenciaComanda De(Comanda comanda)
        => new(Chaves(comanda), Math.Round(comanda.TotalPago, 2));

    /// <summary>
    /// Os itens são comparados pelo conteúdo, não pelo id: o id provisório (negativo) de um item
    /// troca pelo da retaguarda quando a fila é enviada, e isso não muda a conta.
    /// </summary>
    public bool Confere(Comanda releida)
        => Math.Round(releida.TotalPago, 2) == _totalPago && Chaves(releida).SequenceEqual(_itens);

    private static List<(int, decimal, decimal)> Chaves(Comanda comanda)
        => (comanda.Itens ?? new List<ComandaItem>())
            .Select(i => (i.ProdutoId, i.Quantidade, Math.Round(i.SubTotal, 2)))
            .OrderBy(k => k.ProdutoId).ThenBy(k => k.Quantidade).ThenBy(k => k.Item3)
            .ToList();
}

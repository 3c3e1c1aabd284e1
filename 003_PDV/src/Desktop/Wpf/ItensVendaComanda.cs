using System.Collections.Generic;
using System.Linq;
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.Data;

namespace PDV.Desktop.Wpf;

/// <summary>
/// Itens de comanda (da tela Mesas ou de uma finalização do App Garçom) convertidos em itens de
/// venda para o <c>VendaService</c>.
/// </summary>
public static class ItensVendaComanda
{
    /// <summary>
    /// Um item de venda por item da comanda, pelo subtotal da linha (adicionais já somados nele).
    /// Pizza leva tamanho e sabores para o cupom (<see cref="PizzaCupom"/>). A taxa de serviço não
    /// vira item: os chamadores a lançam como acréscimo da venda.
    /// </summary>
    public static List<ItemVenda> Montar(DatabaseHelper db, List<ComandaItem> itens, decimal taxa)
    {
        var venda = ComandaPdvServico.MontarItensVenda(db, new Comanda { Itens = itens });

        PizzaCardapio? cardapio = null;
        for (var i = 0; i < itens.Count; i++)
        {
            var ci = itens[i];
            if (ci.SaboresEscolhidos is not { Count: > 0 }) continue;

            cardapio ??= db.CarregarCardapioPizza();
            var produto = venda[i].Produto;
            // O cupom remonta a descrição (nome + tamanho + demais sabores) a partir do nome do
            // produto cadastrado; o nome da comanda já vem montado.
            produto.Nome = db.BuscarProdutoPorId(ci.ProdutoId)?.Nome ?? produto.Nome;
            produto.Pizza = new PizzaEscolha
            {
                TamanhoId = ci.TamanhoId,
                TamanhoNome = cardapio.Tamanhos.FirstOrDefault(t => t.Id == ci.TamanhoId)?.Nome,
                Sabores = ci.SaboresEscolhidos.Select(id => new PizzaSaborEscolhido
                {
                    ProdutoId = id,
                    Nome = cardapio.Sabor(id)?.Nome ?? db.BuscarProdutoPorId(id)?.Nome ?? ""
                }).ToList()
            };
        }

        return ComandaPdvServico.AplicarTaxaServico(venda, null, taxa);
    }
}

/*
 * Returns the product ready for use and asks for pizza flavours only when needed. A product that
 * already carries pizza data, or that the database does not mark as a pizza, comes back unchanged.
 */
using System.Windows;
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.Data;

namespace PDV.Desktop.Wpf;

/// <summary>Rotina única de pedido de sabores.</summary>
public static class PizzaSelecao
{
    public static Produto? Resolver(Window? owner, DatabaseHelper db, Produto produto)
    {
        if (produto.Pizza != null)
        {
            return produto;
        }

        if (!db.ProdutoEhPizza(produto.Id))
        {
            return produto;
        }

        var dialog = new PizzaSaboresDialog(produto, db.CarregarCardapioPizza());
        if (owner != null && owner.IsVisible)
        {
            dialog.Owner = owner;
        }
        else
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        // A cancelled or closed dialog yields null rather than the original product.
        return dialog.ShowDialog() == true ? dialog.ProdutoResultado : null;
    }
}

using System;
using PDV.Core.Domain.Entities;

namespace PDV.Desktop.Wpf;

/// <summary>Número e rótulo da mesa exibidos no cartão e no título da comanda.</summary>
public partial class MesaCard
{
    /// <summary>
    /// Tira o prefixo "Mesa" do nome cadastrado ("Mesa 12" → "12", "mesa3" → "3"); outro nome
    /// ("Balcão 1", "M-09") fica como está.
    /// </summary>
    public static string ObterNumeroMesa(string nomeMesa)
    {
        var nome = (nomeMesa ?? "").Trim();
        if (nome.StartsWith("Mesa", StringComparison.OrdinalIgnoreCase))
        {
            var resto = nome.Substring(4).Trim(' ', '-', '.', ':');
            if (resto.Length > 0) return resto;
        }
        return nome;
    }

    /// <summary>
    /// "Mesa 2" para o nome "2", "Mesa 2" ou "mesa2"; nomes próprios ("Balcão 1", "M-09") ficam
    /// como estão. Mesa sem nome usa o id.
    /// </summary>
    public static string Rotulo(Mesa mesa)
    {
        var nome = (mesa.Nome ?? "").Trim();
        if (nome.Length == 0) return $"Mesa {mesa.Id}";
        var numero = ObterNumeroMesa(nome);
        return numero != nome || char.IsDigit(numero[0]) ? "Mesa " + numero : nome;
    }
}

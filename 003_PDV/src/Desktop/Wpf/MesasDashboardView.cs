/*
 * Builds display models for the table dashboard from domain tables, orders (comandas) and order
 * items, turning their data into ready-to-bind strings, flags and status colours. MesaCard
 * summarises every comanda on one table, ComandaCard describes a single comanda, and
 * ComandaItemRow formats one item line for the QuickMesa table. Each constructor computes every
 * value once, so a card reflects its inputs only as they were when it was built. Prices use
 * currency formatting in the culture passed as br.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using PDV.Core.Domain.Entities;
using PDV.Desktop.Forms;
using PDV.Desktop.Forms.Mesas;

namespace PDV.Desktop.Wpf;

/// <summary>Um cartão de mesa no dashboard.</summary>
public partial class MesaCard
{
    public MesaCard(Mesa mesa, IReadOnlyList<Comanda> comandasNaMesa, CultureInfo br, int? comandaAtivaId = null)
    {
        Mesa = mesa;
        Comandas = comandasNaMesa;
        // A table counts as free only when it has no comandas, and PediuConta is true if any one
        // of them has ConfirmaMesa == 1.
        Livre = comandasNaMesa.Count == 0;
        PediuConta = comandasNaMesa.Any(c => c.ConfirmaMesa == 1);
        // The principal comanda is simply the first in the order the caller passed, or null for a
        // free table.
        ComandaPrincipal = comandasNaMesa.Count > 0 ? comandasNaMesa[0] : null;
        Selecionada = comandaAtivaId is not null
            && comandasNaMesa.Any(c => c.Id == comandaAtivaId.Value);

        Numero = ObterNumeroMesa(mesa.Nome);
        NumeroLabel = Rotulo(mesa);

        // Asking for the bill takes precedence over plain occupancy, so a table with two open
        // comandas and one asking for the bill shows CONTA.
        if (!Livre)
        {
            if (!PediuConta)
            {
                StatusTexto = "OCUPADA";
                StatusFundo = "#FEF3C7";
                StatusCor = "#B45309";
            }
            else
            {
                StatusTexto = "CONTA";
                StatusFundo = "#FFE4E6";
                StatusCor = "#E11D48";
            }
        }
        else
        {
            StatusTexto = "LIVRE";
            StatusFundo = "#DCFCE7";
            StatusCor = "#15803D";
        }

        // A free table returns early and leaves ClienteNome null, so SemCliente is also true for
        // free tables.
        if (Livre)
        {
            ClienteLabel = string.Empty;
            ItensLabel = string.Empty;
            Tempo = string.Empty;
            Total = string.Empty;
            return;
        }

        // Uses the first non-blank customer name in list order, trimmed.
        ClienteNome = comandasNaMesa
            .Select(c => c.ClienteNome)
            .FirstOrDefault(n => !string.IsNullOrWhiteSpace(n))
            ?.Trim();
        ClienteLabel = ClienteNome ?? "Sem cliente";

        // Items are summed across all comandas, and a null item list counts as zero; comandas with
        // 3 and 1 items give "4 itens · 2 comandas".
        var totalItens = comandasNaMesa.Sum(c => c.Itens?.Count ?? 0);
        ItensLabel = totalItens == 1 ? "1 item" : $"{totalItens} itens";
        if (comandasNaMesa.Count > 1)
            ItensLabel += $" · {comandasNaMesa.Count} comandas";

        // Takes the smallest opening timestamp by default string ordering, which is the earliest
        // only if the text sorts chronologically. It is null when every value is blank.
        var primeiraAbertura = comandasNaMesa
            .Select(c => c.AbertoEm)
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .OrderBy(s => s)
            .FirstOrDefault();
        Tempo = MesasDashboardTema.FormatarDecorrido(primeiraAbertura);

        Total = comandasNaMesa.Sum(c => c.TotalLiquido).ToString("C", br);
    }

    public Mesa Mesa { get; }
    public IReadOnlyList<Comanda> Comandas { get; }
    public Comanda? ComandaPrincipal { get; }
    public bool Livre { get; }
    public bool Ocupada => !Livre;
    public bool PediuConta { get; }
    public bool Selecionada { get; }
    public string Numero { get; }
    /// <summary>Rótulo exibido no QuickMesa (ex.: Mesa 2, Mesa P8, M-09).</summary>
    public string NumeroLabel { get; }
    public string? ClienteNome { get; }
    public string ClienteLabel { get; }
    public bool SemCliente => ClienteNome == null;
    public string ItensLabel { get; }
    public string Tempo { get; }
    public string Total { get; }
    public string StatusTexto { get; }
    public string StatusFundo { get; }
    public string StatusCor { get; }
}

/// <summary>Um cartão de comanda.</summary>
public class ComandaCard
{
    /// <summary>
    /// comandaAtivaId compared with an int is false when null, so no card is selected when there is
    /// no active comanda.
    /// </summary>
    public ComandaCard(Comanda comanda, CultureInfo br, int? comandaAtivaId = null)
    {
        Comanda = comanda;
        Titulo = NumeracaoComanda.Titulo(comanda);
        Selecionada = comandaAtivaId == comanda.Id;
        PediuConta = comanda.ConfirmaMesa == 1;
        SemCliente = string.IsNullOrWhiteSpace(comanda.ClienteNome);
        Cliente = SemCliente ? "Sem cliente" : comanda.ClienteNome.Trim();

        var n = comanda.Itens?.Count ?? 0;
        ItensLabel = n == 1 ? "1 item" : $"{n} itens";
        Tempo = MesasDashboardTema.FormatarDecorrido(comanda.AbertoEm);
        Total = comanda.TotalLiquido.ToString("C", br);

        if (!PediuConta)
        {
            StatusTexto = "ABERTA";
            StatusFundo = "#FEF3C7";
            StatusCor = "#B45309";
        }
        else
        {
            StatusTexto = "CONTA";
            StatusFundo = "#FFE4E6";
            StatusCor = "#E11D48";
        }
    }

    public Comanda Comanda { get; }
    public string Titulo { get; }
    /// <summary>Rótulo numérico exibido no QuickMesa (igual ao título da comanda).</summary>
    public string NumeroLabel => Titulo;
    /// <summary>
    /// Livre and Ocupada are constants so the card offers the same bindable properties as MesaCard.
    /// </summary>
    public bool Livre => false;
    public bool Ocupada => true;
    public string ClienteLabel => Cliente;
    public bool Selecionada { get; }
    public bool PediuConta { get; }
    public bool SemCliente { get; }
    public string Cliente { get; }
    public string ItensLabel { get; }
    public string Tempo { get; }
    public string Total { get; }
    public string StatusTexto { get; }
    public string StatusFundo { get; }
    public string StatusCor { get; }
}

/// <summary>Item de comanda com campos para a tabela do QuickMesa.</summary>
public class ComandaItemRow
{
    public ComandaItemRow(ComandaItem item, CultureInfo br)
    {
        Id = item.Id;
        ProdutoNome = item.ProdutoNome;
        // Quantidade shows up to two decimals followed by the raw unit, while QtdNumero keeps up
        // to three decimals. For 0.3333, they give 0.33 and 0.333 using the culture's separator.
        Quantidade = item.Quantidade.ToString("0.##", br) + " " + item.Unidade;
        QtdNumero = item.Quantidade.ToString("0.###", br);
        // Unidade is normalised separately: blank becomes "UN", otherwise it is trimmed and
        // upper-cased.
        Unidade = string.IsNullOrWhiteSpace(item.Unidade) ? "UN" : item.Unidade.Trim().ToUpperInvariant();
        ValorUnitario = item.ValorUnitario.ToString("C", br);
        SubTotal = item.SubTotal.ToString("C", br);
        // Joins the doneness note and the observation and skips blank parts, giving an empty
        // string when both are blank.
        Observacao = string.Join(" · ", new[]
        {
            string.IsNullOrWhiteSpace(item.PontoCarne) ? null : "Ponto: " + item.PontoCarne,
            item.Observacao,
        }.Where(s => !string.IsNullOrWhiteSpace(s)));

        // Status na cozinha (padrão: "novo" se nulo)
        Estado = item.Estado ?? "novo";
        EnviadoCozinha = item.EnviadoCozinha;
        // Uses the raw item.Estado rather than the defaulted Estado. An unsent item is Pendente
        // whatever its state, and a sent one is Pronto only when its state is exactly "pronto".
        StatusCozinha = item.EnviadoCozinha
            ? (item.Estado == "pronto" ? " · Pronto" : " · Enviado")
            : " · Pendente";

        // Cores do badge de status na cozinha
        if (item.EnviadoCozinha)
        {
            if (item.Estado == "pronto")
            {
                CozinhaTexto = "Pronto";
                CozinhaFundo = "#DCFCE7";
                CozinhaCor = "#15803D";
            }
            else
            {
                CozinhaTexto = "Na cozinha";
                CozinhaFundo = "#DBEAFE";
                CozinhaCor = "#1D4ED8";
            }
        }
        else
        {
            CozinhaTexto = "Pendente";
            CozinhaFundo = "#FEF3C7";
            CozinhaCor = "#B45309";
        }

        // When the add-on list is null or empty, Adicionais keeps its empty initialiser.
        if (item.AdicionaisEscolhidos is { Count: > 0 })
            Adicionais = item.AdicionaisEscolhidos.Count == 1
                ? "+ 1 adicional"
                : $"+ {item.AdicionaisEscolhidos.Count} adicionais";

        // The unit price appears only when quantity is not exactly 1. Quantity 2 with one add-on
        // gives "<ValorUnitario> cada  ·  + 1 adicional", and quantity 1 with no add-ons gives an
        // empty string.
        Detalhe = string.Join("  ·  ", new[]
        {
            item.Quantidade == 1m ? null : ValorUnitario + " cada",
            string.IsNullOrEmpty(Adicionais) ? null : Adicionais,
        }.Where(s => s is not null));
    }

    public int Id { get; }
    public string ProdutoNome { get; }
    public string Quantidade { get; }
    public string QtdNumero { get; }
    public string Unidade { get; }
    public string ValorUnitario { get; }
    public string SubTotal { get; }
    public string Observacao { get; }
    public string Adicionais { get; } = string.Empty;
    public string Estado { get; }
    public bool EnviadoCozinha { get; }
    public string StatusCozinha { get; }
    public string CozinhaTexto { get; }
    public string CozinhaFundo { get; }
    public string CozinhaCor { get; }
    public string Detalhe { get; }
}

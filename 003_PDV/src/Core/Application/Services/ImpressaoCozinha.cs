/*
 * Prints kitchen and bar tickets in ESC/POS, one per production printer. Imprimir asks the caller
 * for each item's printer, groups the items by printer port, builds each group's ticket in
 * MontarTicket and sends it, then records the sector name or port in Impressos or Falhas. Data
 * lookups come in as callbacks, so the class reads nothing itself except the production print
 * settings, which are loaded once per call and shared by all tickets.
 */
using System.Globalization;
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.Printing;

namespace PDV.Core.Application.Services;

/// <summary>Impressoras de produção que receberam o ticket e as que falharam.</summary>
public sealed class ResultadoImpressaoCozinha
{
    /// <summary>
    /// These lists hold labels: the sector name, or the port when the sector name is blank.
    /// </summary>
    public List<string> Impressos { get; } = new();
    public List<string> Falhas { get; } = new();
}

/// <summary>
/// Ticket de produção (cozinha/bar) em ESC/POS: um ticket por impressora de produção, com os
/// itens cujos produtos imprimem nela. Item de produto sem impressora de produção não imprime.
/// </summary>
public static class ImpressaoCozinha
{
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");

    public static ResultadoImpressaoCozinha Imprimir(
        TicketCozinha ticket,
        Func<int, (string Porta, string Nome)> obterImpressoraProduto,
        Func<int, List<AdicionalProduto>> listarAdicionaisProduto,
        Func<int, string> nomeProduto,
        Func<int, string?> nomeTamanho)
    {
        var resultado = new ResultadoImpressaoCozinha();
        var cfg = ImpressaoProducaoSettings.Carregar();

        // The printer lookup runs once per item. Items with an empty port are dropped and appear
        // in neither list, so an empty result can mean nothing was meant to print.
        var grupos = ticket.Itens
            .Select(i => (Item: i, Impressora: obterImpressoraProduto(i.ProdutoId)))
            .Where(x => x.Impressora.Porta.Length > 0)
            .GroupBy(x => x.Impressora.Porta);

        foreach (var grupo in grupos)
        {
            var setor = grupo.First().Impressora.Nome;
            var rotulo = setor.Length > 0 ? setor : grupo.Key;
            // Building and printing share the try, so a throwing callback or printer only marks
            // this group as failed, and the remaining groups still print.
            try
            {
                var esc = MontarTicket(ticket, setor, grupo.Select(x => x.Item), cfg,
                    listarAdicionaisProduto, nomeProduto, nomeTamanho);
                (esc.Imprimir(grupo.Key) ? resultado.Impressos : resultado.Falhas).Add(rotulo);
            }
            catch (Exception ex)
            {
                Logger.Warning($"Ticket de produção ({rotulo}): {ex.Message}", nameof(ImpressaoCozinha));
                resultado.Falhas.Add(rotulo);
            }
        }

        return resultado;
    }

    private static EscPos MontarTicket(
        TicketCozinha ticket, string setor, IEnumerable<ComandaItem> itens, ImpressaoProducaoSettings cfg,
        Func<int, List<AdicionalProduto>> listarAdicionaisProduto,
        Func<int, string> nomeProduto,
        Func<int, string?> nomeTamanho)
    {
        // A blank table name, or the literal Avulsa, heads the ticket with the comanda number
        // instead.
        var avulsa = string.IsNullOrWhiteSpace(ticket.MesaNome) || ticket.MesaNome == "Avulsa";
        var esc = new EscPos().AlinhoCentro().NegritoOn().FonteDupla()
            .Linha(Texto(avulsa ? "Comanda " + ticket.ComandaNumero : ticket.MesaNome))
            .FonteNormal();
        if (setor.Length > 0) esc.Linha(Texto(setor));
        esc.NegritoOff().AlinhoEsquerda()
            .Linha(Texto("Comanda: " + ticket.ComandaNumero))
            .Linha(DateTime.Now.ToString("dd/MM/yyyy HH:mm", Br));
        if (cfg.ImprimirCliente && !string.IsNullOrWhiteSpace(ticket.ClienteNome))
            esc.Linha(Texto("Cliente: " + ticket.ClienteNome));
        esc.Separador();

        foreach (var item in itens)
        {
            cfg.AplicarFonteItem(esc);
            esc.Linha(Texto($"{item.Quantidade.ToString("0.###", Br)} x {item.ProdutoNome}"));

            var tamanho = item.TamanhoId is int tid ? nomeTamanho(tid) : null;
            // The size line is skipped when the product name already contains the size, ignoring
            // case: Pizza Grande with size grande prints no size line.
            if (!string.IsNullOrWhiteSpace(tamanho)
                && !item.ProdutoNome.Contains(tamanho, StringComparison.OrdinalIgnoreCase))
                esc.Linha("   " + Texto("Tamanho: " + tamanho));
            // Flavor ids keep their selection order, and each one becomes a name through
            // nomeProduto and PizzaEscolha.NomeCurto.
            var sabores = item.SaboresEscolhidos.Select(id => PizzaEscolha.NomeCurto(nomeProduto(id))).ToList();
            foreach (var linha in ImpressaoProducaoSettings.LinhasSabores(sabores, cfg.PizzaUmSabor))
                esc.Linha("   " + Texto(linha));
            if (!string.IsNullOrWhiteSpace(item.PontoCarne))
                esc.Linha("   " + Texto("Ponto: " + item.PontoCarne));
            // Output follows the product's own add-on order; a chosen id missing from that list is
            // skipped, and a repeated id prints once.
            if (item.AdicionaisEscolhidos.Count > 0)
                foreach (var ad in listarAdicionaisProduto(item.ProdutoId).Where(a => item.AdicionaisEscolhidos.Contains(a.Id)))
                    esc.Linha("   + " + Texto(ad.Nome));
            if (!string.IsNullOrWhiteSpace(item.Observacao))
                esc.Linha("   " + Texto("Obs: " + item.Observacao));

            esc.FonteNormal();
            cfg.EspacarAposItem(esc);
        }

        return esc.Separador().Cortar();
    }

    private static string Texto(string texto) => TextoImpressaoProducao.Normalizar(texto);
}

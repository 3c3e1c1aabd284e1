/*
 * Adapts an NfePagamento for the payment grid, turning its type code, due date and value into
 * text. TipoPagamentoNfe holds a fixed table of tPag codes and descriptions, which Forma uses to
 * show the description of a stored code.
 */
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.Data;
using PDV.Core.Infrastructure.Data.Repositories;
using PDV.Core.Infrastructure.External.Fiscal.Modelo55;

namespace PDV.Desktop.Wpf;

/// <summary>
/// Linha da grade de pagamentos da NF-e (tag detPag): forma, vencimento e valor
/// de cada parcela.
/// </summary>
public class NfePagamentoLinha
{
   public NfePagamentoLinha(NfePagamento pagamento) => Pagamento = pagamento;

   /// <summary>Pagamento da NF-e que esta linha representa.</summary>
   public NfePagamento Pagamento { get; }
   /// <summary>
   /// An unknown code is shown as the code itself, and a null code as "-".
   /// </summary>
   public string Forma => TipoPagamentoNfe.Descrever(Pagamento.TipoPagamento);
   /// <summary>
   /// A payment with no due date is shown as "À vista".
   /// </summary>
   public string Vencimento => Pagamento.Vencimento?.ToString("dd/MM/yyyy") ?? "À vista";
   /// <summary>
   /// The pt-BR N2 format turns 1234.5 into "1.234,50".
   /// </summary>
   public string Valor => Pagamento.Valor.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"));
}

/// <summary>Tipo de pagamento da NF-e (tag tPag, tabela da SEFAZ).</summary>
public sealed class TipoPagamentoNfe
{
   private TipoPagamentoNfe(string codigo, string descricao)
   {
      Codigo = codigo;
      Descricao = descricao;
   }

   public string Codigo { get; }
   public string Descricao { get; }

   /// <summary>
   /// Renders an entry as "code - description", for example "17 - PIX".
   /// </summary>
   public override string ToString() => Codigo + " - " + Descricao;

   /// <summary>
   /// Compares codes exactly, so "17" gives "PIX", while "07" has no match and comes back as "07".
   /// </summary>
   public static string Descrever(string? codigo) =>
      Todos.FirstOrDefault(t => t.Codigo == codigo)?.Descricao ?? codigo ?? "-";

   /// <summary>
   /// The entries stay in this listed order, not sorted by code.
   /// </summary>
   public static IReadOnlyList<TipoPagamentoNfe> Todos { get; } = new List<TipoPagamentoNfe>
   {
      new("01", "Dinheiro"),
      new("15", "Boleto bancário"),
      new("17", "PIX"),
      new("03", "Cartão de crédito"),
      new("04", "Cartão de débito"),
      new("05", "Crédito loja (crediário)"),
      new("16", "Depósito bancário"),
      new("18", "Transferência bancária"),
      new("02", "Cheque"),
      new("10", "Vale alimentação"),
      new("11", "Vale refeição"),
      new("12", "Vale presente"),
      new("13", "Vale combustível"),
      new("19", "Programa de fidelidade"),
      new("90", "Sem pagamento"),
      new("99", "Outros")
   };
}

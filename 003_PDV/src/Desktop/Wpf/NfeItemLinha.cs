using System.Globalization;
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.External.Fiscal.Modelo55;

namespace PDV.Desktop.Wpf;

/// <summary>
/// Linha da grade de itens da NF-e (modelo 55). Os campos editáveis (quantidade, valor
/// unitário, desconto, CFOP, CSOSN e NCM) ficam como texto para aceitar o formato brasileiro
/// digitado ("1,5", "3.000,00"); Alterar aplica a mudança à entidade, recalcula o
/// subtotal e dispara Alterado para o editor reatualizar os totais.
/// </summary>
public class NfeItemLinha : ObservableObject
{
   private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");

   public NfeItemLinha(NfeItem item) => Item = item;

   /// <summary>Item da NF-e que esta linha representa.</summary>
   public NfeItem Item { get; }

   /// <summary>Disparado após qualquer alteração, para o editor reatualizar os totais da nota.</summary>
   public event Action? Alterado;

   public string Descricao => Item.Descricao;
   public string Codigo => Item.Codigo;
   public string Unidade => Item.Unidade;
   public string Quantidade
   {
      // Shows up to 4 decimal places with no trailing zeros, matching the rounding in the setter.
      // Example: 1.5 is shown as "1,5".
      get => Item.Quantidade.ToString("0.####", Br);
      set => Alterar(() =>
      {
         var qtd = Math.Round(NfeTexto.Decimal(value), 4);
         // Zero, negative or unparseable input leaves the quantity unchanged, but Alterar still
         // runs and refreshes the row to show the old value.
         if (qtd > 0) { Item.Quantidade = qtd; }
      });
   }
   public string ValorUnitario
   {
      // Always shows at least 2 decimal places and up to 10, matching the setter's rounding.
      // Example: 3000 is shown as "3.000,00".
      get => Item.ValorUnitario.ToString("#,##0.00########", Br);
      set => Alterar(() =>
      {
         var v = Math.Round(NfeTexto.Decimal(value), 10);
         if (v >= 0) { Item.ValorUnitario = v; }
      });
   }
   public string Desconto
   {
      get => Item.Desconto.ToString("N2", Br);
      set => Alterar(() =>
      {
         var d = Math.Round(NfeTexto.Decimal(value), 2);
         if (d >= 0) { Item.Desconto = d; }
      });
   }
   public string Cfop
   {
      get => Item.Cfop;
      set => Alterar(() => Item.Cfop = NfeTexto.Digitos(value));
   }
   public string Csosn
   {
      get => Item.CstCsosn;
      set => Alterar(() => Item.CstCsosn = NfeTexto.Digitos(value));
   }
   public string Ncm
   {
      get => Item.Ncm ?? string.Empty;
      set => Alterar(() => Item.Ncm = NfeTexto.Digitos(value));
   }
   /// <summary>
   /// Computed here from the item fields rather than read from the item, rounded to cents. Example:
   /// 2 × 10,005 − 1,00 = 19,01.
   /// </summary>
   public string SubTotal => Math.Round(Item.Quantidade * Item.ValorUnitario - Item.Desconto, 2).ToString("N2", Br);

   private void Alterar(Action acao)
   {
      // The order matters: apply the change, recalculate the item subtotal, refresh the row, and
      // only then notify the editor, so the totals see the updated subtotal.
      acao();
      Item.RecalcularSubTotal();
      Atualizar();
      Alterado?.Invoke();
   }

   /// <summary>Avisa o DataGrid que as propriedades exibidas mudaram (recarrega a linha).</summary>
   public void Atualizar()
   {
      OnPropertyChanged(nameof(Quantidade));
      OnPropertyChanged(nameof(ValorUnitario));
      OnPropertyChanged(nameof(Desconto));
      OnPropertyChanged(nameof(Cfop));
      OnPropertyChanged(nameof(Csosn));
      OnPropertyChanged(nameof(Ncm));
      OnPropertyChanged(nameof(SubTotal));
   }
}

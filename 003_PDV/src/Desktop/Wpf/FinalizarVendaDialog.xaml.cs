/*
 * A payment dialog for settling a sale total with one or more payments. It can also adjust the
 * total for an optional service tax, a discount, a surcharge and a split between people. Payments
 * go into `_pagamentos`, with the change for each one kept at the same index in `_trocos`. Partial
 * payments already received on the tab are placed first and stay fixed. Any change to the total
 * drops the newly added payments and recalculates, and `AtualizarResumo` redraws the list and
 * labels and enables Confirm only once the balance is within 0.001. Card payments through TEF and
 * crediário payments, which need an identified consumer and an installment plan, must succeed
 * before their payment is added, and the caller reads the public properties after `DialogResult`
 * is true.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Brushes = System.Windows.Media.Brushes;
using Brush = System.Windows.Media.Brush;
using PDV.Integrations.Tef;
using Button = System.Windows.Controls.Button;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using TextBox = System.Windows.Controls.TextBox;
using WindowsCheckBox = System.Windows.Controls.CheckBox;
using WindowsDragDelta = System.Windows.Controls.Primitives.DragDeltaEventArgs;
using WindowsThumb = System.Windows.Controls.Primitives.Thumb;
using WindowsToggleButton = System.Windows.Controls.Primitives.ToggleButton;

namespace PDV.Desktop.Wpf;

public partial class FinalizarVendaDialog : Window
{
    /// <summary>
    /// Payment method names in button order. Index i here is also `BtnForma{i}`,
    /// `FormasPagamentoUi[i]` and shortcut letter A+i, and the name is the string stored in each
    /// `PagamentoItem`, so both arrays must keep the same order and length.
    /// </summary>
    private static readonly string[] FormasPagamento =
    {
        "Dinheiro",
        "Cartão de Crédito",
        "Cartão de Débito",
        "PIX",
        "Crediário",
        "TEF POS"
    };

    // (letra do atalho, glifo Segoe MDL2 do botão, rótulo tipográfico)
    private static readonly FormaOpcao[] FormasPagamentoUi =
    {
        new("A", "\uE8A1", "Dinheiro"),
        new("B", "\uE8C7", "Crédito"),
        new("C", "\uE8C7", "Débito"),
        new("D", "\uE8AB", "PIX"),
        new("E", "\uE82D", "Crediário"),
        new("F", "\uEC59", "TEF POS")
    };

    /// <summary>
    /// A `FormaOpcao` is assigned whole as a button's `Content`, not as text, and its `Letra` is
    /// also used in the tooltip.
    /// </summary>
    private sealed record FormaOpcao(string Letra, string Glifo, string Rotulo);
    /// <summary>
    /// Row added to `LstPagamentos`; `Valor` is already formatted as pt-BR currency, so the list
    /// only displays strings.
    /// </summary>
    private sealed record PagamentoLinha(string Glifo, string Forma, string Valor);
    
    /// <summary>
    /// Payments in the order they were added. The first `_qtdJaPagos` entries are the tab's earlier
    /// partial payments, which are never removed here.
    /// </summary>
    private readonly List<PDV.Core.Domain.Entities.PagamentoItem> _pagamentos = new();
    /// <summary>
    /// Change given for each payment, at the same index as its entry in `_pagamentos`. Every add or
    /// remove touches both lists together, and earlier tab payments carry zero.
    /// </summary>
    private readonly List<decimal> _trocos = new();
    private readonly int _qtdJaPagos;
    private readonly string? _senhaManipulacao;
    private readonly System.Globalization.CultureInfo _ptBR = new("pt-BR");
    private readonly bool _mostrarTaxa;
    /// <summary>
    /// Total without the service tax. `ValorTotal` is rebuilt from this whenever the tax checkbox
    /// changes.
    /// </summary>
    private readonly decimal _valorBase;
    private readonly decimal _taxaServicoValor;
    private bool _inicializado;
    /// <summary>
    /// Amount per person chosen in the split dialog. When it is above zero, the suggested payment
    /// amount is capped at it.
    /// </summary>
    private decimal _valorPorPessoa;
    private int _numPessoas;
    private decimal _valorAcrescimo;
    /// <summary>
    /// Index into `FormasPagamento` of the method used by the next added payment.
    /// </summary>
    private int _formaSelecionada;
    private Button[] _formaButtons = [];

    // TEF POS
    private readonly ITefService? _tefService;
    /// <summary>
    /// Method names that go through the TEF service, compared case-insensitively; defaults to just
    /// "TEF POS".
    /// </summary>
    private readonly IReadOnlyList<string> _formasTef;
    /// <summary>
    /// Order id sent with every TEF transaction started from this dialog.
    /// </summary>
    private readonly string _orderIdTef;
    /// <summary>
    /// Set while a TEF call is awaited, so a second Add cannot start another transaction.
    /// </summary>
    private bool _chamandoTef;

    // Identificação de consumidor (exigida para pagamento a crediário)
    private bool _consumidorIdentificado;
    /// <summary>
    /// Callback that identifies a consumer and returns the client id, or null when none was chosen.
    /// </summary>
    private readonly Func<int?>? _identificarConsumidor;

    public decimal ValorTotal { get; private set; }
    public decimal ValorDesconto { get; private set; }
    public string TipoDesconto { get; private set; } = "R$";
    /// <summary>
    /// Example: total 100, discount 10 and surcharge 0 give 90. Discount and surcharge are never
    /// both nonzero, because applying either one resets the other.
    /// </summary>
    public decimal ValorFinal => ValorTotal - ValorDesconto + _valorAcrescimo;
    public decimal ValorAcrescimo => _valorAcrescimo;
    public decimal Troco => _trocos.Sum();
    /// <summary>
    /// Returns the first payment in the list, which is the oldest earlier tab payment whenever
    /// there is one.
    /// </summary>
    public string FormaPagamentoSelecionada => _pagamentos.Count > 0 ? _pagamentos[0].FormaPagamento : string.Empty;
    public List<PDV.Core.Domain.Entities.PagamentoItem> Pagamentos => _pagamentos;
    public bool TaxaServicoAtiva { get; private set; } = true;
    public bool ImprimirCupomEntrega => ChkEntrega?.IsChecked == true;
    public List<(DateTime Vencimento, decimal Valor)> ParcelasCrediario { get; private set; } = new();
    public bool UsouCrediario => _pagamentos.Any(p =>
        string.Equals(p.FormaPagamento, "Crediário", StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Positive means money is still owed, and negative means the payments exceed the total.
    /// Callers compare it against ±0.001 instead of zero.
    /// </summary>
    private decimal SaldoRestante => ValorFinal - _pagamentos.Sum(p => p.Valor);
    /// <summary>
    /// Sum of only the earlier tab payments; the discount and tax checks keep the total from
    /// dropping below it.
    /// </summary>
    private decimal TotalJaPago => _pagamentos.Take(_qtdJaPagos).Sum(p => p.Valor);
    public int? ClienteId { get; private set; }

    /// <summary>Resultado TEF da última transação (quando pagamento via TEF POS foi usado).</summary>
    public TefRetornoResult? TefResultado { get; private set; }

    /// <summary>True se pelo menos um pagamento usou TEF POS.</summary>
    public bool UsouTef => TefResultado != null;

    /// <summary>
    /// Earlier payments are loaded before anything else so that `SaldoRestante` already includes
    /// them when the first amount is suggested and when focus is chosen on load.
    /// </summary>
    public FinalizarVendaDialog(decimal valorTotal, string? senhaManipulacao = null,
        decimal? taxaServicoValor = null, decimal taxaPercentual = 0m, bool taxaAtivaInicial = true,
        string? formaPagamentoInicial = null,
        ITefService? tefService = null, IReadOnlyList<string>? formasTef = null, string? orderIdTef = null,
        bool consumidorIdentificado = false, Func<int?>? identificarConsumidor = null, int? clienteId = null,
        IReadOnlyList<PDV.Core.Domain.Entities.PagamentoItem>? pagamentosJaFeitos = null)
    {
        // Pagamentos parciais já recebidos na comanda: entram sempre (e nunca saem) do total a pagar.
        if (pagamentosJaFeitos != null)
        {
            // Zero or negative earlier payments are dropped, so `_qtdJaPagos` counts only the
            // entries actually kept.
            _pagamentos.AddRange(pagamentosJaFeitos.Where(p => p.Valor > 0));
            // One zero change per earlier payment keeps `_trocos` aligned with `_pagamentos`.
            _trocos.AddRange(Enumerable.Repeat(0m, _pagamentos.Count));
            _qtdJaPagos = _pagamentos.Count;
        }

        _senhaManipulacao = senhaManipulacao;
        _mostrarTaxa = taxaServicoValor.HasValue;
        _taxaServicoValor = taxaServicoValor ?? 0m;
        // Example: `valorTotal` 110 with a tax value of 10 gives a base of 100. With the tax
        // unchecked, `ValorTotal` is then 100.
        _valorBase = _mostrarTaxa ? valorTotal - _taxaServicoValor : valorTotal;
        TaxaServicoAtiva = taxaAtivaInicial;
        _tefService = tefService;
        _formasTef = formasTef ?? new[] { "TEF POS" };
        // With no order id supplied, a timestamp down to milliseconds is used instead.
        _orderIdTef = string.IsNullOrWhiteSpace(orderIdTef)
            ? DateTime.Now.ToString("ddMMyyyyHHmmssfff")
            : orderIdTef;
        _consumidorIdentificado = consumidorIdentificado;
        _identificarConsumidor = identificarConsumidor;
        ClienteId = clienteId;
        // Named controls exist only after `InitializeComponent`, so every control access has to
        // come after this call.
        InitializeComponent();
        BtnIdentificarConsumidor.Visibility = _identificarConsumidor != null
            ? Visibility.Visible
            : Visibility.Collapsed;

        // The discount starts at zero, and the surcharge field starts at its default of zero.
        ValorTotal = _valorBase + (TaxaServicoAtiva ? _taxaServicoValor : 0m);
        ValorDesconto = 0;

        if (_mostrarTaxa)
        {
            ChkTaxaServico.Visibility = Visibility.Visible;
            // Quando ligada, a taxa entra no total a cobrar (é a própria taxa de serviço).
            ChkTaxaServico.Content = taxaPercentual > 0
                ? $"Taxa de serviço ({taxaPercentual.ToString("0.#", _ptBR)}%)"
                : "Taxa de serviço";
            // If setting `IsChecked` raises `ChkTaxaServico_Changed`, that handler only copies the
            // state, because `_inicializado` is still false.
            ChkTaxaServico.IsChecked = TaxaServicoAtiva;
        }
        else
        {
            ChkTaxaServico.Visibility = Visibility.Collapsed;
        }

        // Button order must match `FormasPagamento`, because `Tag` and index values are read as
        // positions in that array.
        _formaButtons = new[] { BtnForma0, BtnForma1, BtnForma2, BtnForma3, BtnForma4, BtnForma5 };
        ConfigurarRotulosFormas();
        var formaInicialIndex = 0;
        if (!string.IsNullOrWhiteSpace(formaPagamentoInicial))
        {
            // Exact, case-sensitive match. An unknown or empty name leaves Dinheiro, index 0,
            // selected.
            var formaIndex = Array.IndexOf(FormasPagamento, formaPagamentoInicial);
            if (formaIndex >= 0) formaInicialIndex = formaIndex;
        }

        // `SelecionarForma` also fills `TxtValor`, but it runs before the balance labels are set.
        // `PreencherValorComSaldo` and `AtualizarResumo` follow to complete the display.
        SelecionarForma(formaInicialIndex);

        PreencherValorComSaldo();

        AtualizarResumo();
        // From this point on, toggling the tax recalculates the total and clears new payments.
        _inicializado = true;

        // Limiting height to the work area lets `ManterDentroDaTela` always fit the whole window.
        MaxHeight = SystemParameters.WorkArea.Height;
        // `ActualHeight` is known only after layout, so positioning and initial focus wait for
        // `Loaded`. If earlier payments already cover the total, focus goes straight to Confirm.
        Loaded += (_, _) =>
        {
            ManterDentroDaTela();
            if (SaldoRestante <= 0.001m)
            {
                BtnConfirmar.Focus();
            }
            else
            {
                TxtValor.Focus();
                TxtValor.SelectAll();
            }
        };
    }

    // Garante que o diálogo caiba inteiro na área útil da tela (nunca desce por baixo da barra de tarefas).
    private void ManterDentroDaTela()
    {
        var area = SystemParameters.WorkArea;
        // Example: work area bottom 1040, height 700, Top 400 gives 1100 > 1040, so Top moves to
        // 340. The second check stops the window from moving above the work area.
        if (Top + ActualHeight > area.Bottom) Top = area.Bottom - ActualHeight;
        if (Top < area.Top) Top = area.Top;
    }

    private void ChkTaxaServico_Changed(object sender, RoutedEventArgs e)
    {
        TaxaServicoAtiva = ChkTaxaServico.IsChecked == true;
        // During construction only the flag is copied, because the total is computed once at the
        // end of the constructor.
        if (!_inicializado) return;
        ValorTotal = _valorBase + (TaxaServicoAtiva ? _taxaServicoValor : 0m);
        ValorDesconto = 0;
        _valorAcrescimo = 0;
        // New payments were sized for the old total, so they are all dropped. Discount and
        // surcharge are reset as well.
        LimparPagamentosNovos();
        // Turning the tax off is refused when the total would fall below what the tab already
        // paid. The box is set back to checked and the summary is not refreshed.
        if (!TaxaServicoAtiva && ValorFinal < TotalJaPago - 0.001m)
        {
            ChkTaxaServico.IsChecked = true;
            MostrarErro("Sem a taxa o total fica menor que o já pago na comanda.");
            return;
        }
        AtualizarResumo();
        PreencherValorComSaldo();
        TxtValor.Focus();
        TxtValor.SelectAll();
    }

    private void Forma_Click(object sender, RoutedEventArgs e)
    {
        // Each button's `Tag` holds its index as text; a missing or non-numeric tag is ignored.
        if (sender is Button { Tag: string tag } && int.TryParse(tag, out var index))
        {
            SelecionarForma(index);
        }
    }

    private void ConfigurarRotulosFormas()
    {
        // Loops over the shorter of the two lists, so a missing button or option is skipped
        // instead of indexing out of range.
        for (var i = 0; i < _formaButtons.Length && i < FormasPagamentoUi.Length; i++)
        {
            _formaButtons[i].Content = FormasPagamentoUi[i];
            // Tooltip example: "A — Dinheiro", joining the shortcut letter with the full method
            // name.
            _formaButtons[i].ToolTip = $"{FormasPagamentoUi[i].Letra} — {FormasPagamento[i]}";
        }
    }

    // Letras dos atalhos (A–F): Key.A..Key.F são códigos contíguos.
    private static int? IndiceFormaPorLetra(Key key)
        => key is >= Key.A and <= Key.F ? key - Key.A : null;

    private void SelecionarForma(int index)
    {
        // Out-of-range indexes are ignored, so Up and Down stop at the first and last method
        // rather than wrapping.
        if (index < 0 || index >= FormasPagamento.Length) return;
        _formaSelecionada = index;
        LblFormaValor.Text = "Valor em " + FormasPagamento[index];
        AplicarSelecaoVisual();
        // Refilling the box replaces whatever amount was typed with the suggested amount for the
        // new method.
        PreencherValorComSaldo();
    }

    private void AplicarSelecaoVisual()
    {
        // `FindResource` throws when a key is missing, so "Primary", "Dark" and "InputBorder" must
        // exist in the window's resources.
        var primary = (Brush)FindResource("Primary");
        var dark = (Brush)FindResource("Dark");
        var white = Brushes.White;
        for (var i = 0; i < _formaButtons.Length; i++)
        {
            var selected = i == _formaSelecionada;
            _formaButtons[i].Background = selected ? primary : white;
            _formaButtons[i].Foreground = selected ? white : dark;
            _formaButtons[i].BorderBrush = selected ? primary : (Brush)FindResource("InputBorder");
        }
    }

    private void PreencherValorComSaldo()
    {
        var saldo = SaldoRestante;
        // Example: 30 per person with a balance of 50 suggests 30; with a balance of 20 it
        // suggests 20. Without a split, the whole balance is suggested.
        var valor = _valorPorPessoa > 0 && saldo > 0
            ? Math.Min(_valorPorPessoa, saldo)
            : saldo;
        TxtValor.Text = valor > 0 ? valor.ToString("F2", _ptBR) : string.Empty;
        // A settled or overpaid balance is shown as zero.
        LblRestante.Text = saldo > 0 ? saldo.ToString("C", _ptBR) : "R$ 0,00";
        LblDividirInfo.Text = _valorPorPessoa > 0 ? $"P. {_numPessoas} x {_valorPorPessoa.ToString("C", _ptBR)}" : string.Empty;
    }

    private async void Adicionar_Click(object sender, RoutedEventArgs e)
    {
        // `async void` is limited to this event handler; the actual work is in the awaitable
        // method, which keyboard paths also call.
        await AdicionarPagamentoAsync();
    }

    private async Task AdicionarPagamentoAsync()
    {
        // The method is fixed at this point, so changing the selection during a TEF wait does not
        // affect this payment.
        var forma = FormasPagamento[_formaSelecionada];
        var isDinheiro = forma == "Dinheiro";

        // Commas become dots and the text is parsed with invariant culture, so "12,50" and "12.50"
        // both read as 12.5. Zero, negative and unparsable amounts are rejected.
        if (!decimal.TryParse(TxtValor.Text.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var valor) || valor <= 0)
        {
            MostrarErro("Informe um valor válido maior que zero.");
            TxtValor.Focus();
            TxtValor.SelectAll();
            return;
        }

        var saldo = SaldoRestante;
        // Adding is refused once the balance is within 0.001 of zero.
        if (saldo <= 0.001m)
        {
            MostrarErro("A conta já está quitada.");
            return;
        }

        var trocoPagamento = 0m;
        // Example, cash: balance 37.50 and amount 50 record 37.50 as the payment and 12.50 as
        // change. Any other method is asked whether to record only the balance.
        if (valor > saldo + 0.001m)
        {
            if (isDinheiro)
            {
                trocoPagamento = valor - saldo;
                valor = saldo;
            }
            else
            {
                // This confirmation is modal; answering anything but yes leaves the list unchanged
                // and returns to the amount box.
                var resultado = new ConfirmacaoDialog("Valor excede o saldo",
                    $"O valor informado (R$ {valor:F2}) é maior que o saldo restante (R$ {saldo:F2}).\n\nDeseja adicionar apenas o saldo restante?", "Sim, adicionar", false, "Cancelar") { Owner = this }.ShowDialog();

                if (resultado != true)
                {
                    TxtValor.Focus();
                    TxtValor.SelectAll();
                    return;
                }

                valor = saldo;
            }
        }

        // Se a forma é TEF e o TEF está ativo, chama sistema TEF para processar
        if (FormaChamaTef(forma))
        {
            if (_tefService == null)
            {
                MostrarErro("TEF não disponível. Verifique Config Sistema.");
                return;
            }

            // The amount is already capped to the balance, so the PinPad is charged exactly what
            // gets recorded. On a decline or an error, nothing is added.
            var tefOk = await ProcessarPagamentoTefAsync(forma, valor);
            if (!tefOk) return;
        }

        // Venda a crediário: identifica consumidor e coleta parcelas
        if (string.Equals(forma, "Crediário", StringComparison.OrdinalIgnoreCase))
        {
            // Identification is requested only while no consumer is identified; once it succeeds,
            // later crediário payments skip it.
            if (!_consumidorIdentificado && !await IdentificarConsumidorParaCrediarioAsync())
                return;

            // Installments are built for the capped amount. Closing the dialog without confirming
            // adds no payment.
            var parcelasDlg = new ParcelamentoCrediarioDialog(valor) { Owner = this };
            if (parcelasDlg.ShowDialog() != true) return;
            // Each crediário payment replaces the installments from any earlier one.
            ParcelasCrediario = parcelasDlg.Parcelas;
        }

        // The payment and its change are appended together so both lists keep the same indexes.
        _pagamentos.Add(new PDV.Core.Domain.Entities.PagamentoItem(forma, valor));
        _trocos.Add(trocoPagamento);
        AtualizarResumo();

        // Once the balance is settled, focus moves to Confirm and the amount box is left as it is.
        if (SaldoRestante <= 0.001m)
        {
            BtnConfirmar.Focus();
            return;
        }

        PreencherValorComSaldo();
        TxtValor.Focus();
        TxtValor.SelectAll();
    }

    /// <summary>
    /// Verifica se a forma de pagamento deve chamar o TEF.
    /// Retorna true se TEF está ativo e a forma está na lista de formas TEF configuradas.
    /// </summary>
    private bool FormaChamaTef(string forma)
    {
        // Without a TEF service, no method is routed to TEF, even if its name is in the list.
        if (_tefService == null) return false;
        return _formasTef.Any(f => string.Equals(f, forma, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Crediário sem consumidor: pede a identificação (F3) antes de deixar finalizar.
    /// Retorna true quando um consumidor foi identificado.
    /// </summary>
    private async Task<bool> IdentificarConsumidorParaCrediarioAsync()
    {
        // Reforço visual — o usuário foi parar aqui porque escolheu Crediário.
        LblErro.Text = "⚠  Venda a crediário exige identificar o consumidor (F3) antes de finalizar.";
        // The large, bold, centered style sets this warning apart from ordinary errors, which
        // `MostrarErro` shows at 12pt and left-aligned.
        LblErro.FontSize = 20;
        LblErro.FontWeight = FontWeights.Bold;
        LblErro.TextAlignment = TextAlignment.Center;
        LblErro.Foreground = (Brush)FindResource("Error");
        LblErro.Visibility = Visibility.Visible;

        // Without a callback the warning stays on screen, and the caller does not add the payment.
        if (_identificarConsumidor == null)
            return false;

        // The callback runs synchronously; a null result leaves the consumer unidentified and the
        // warning visible.
        var clienteId = _identificarConsumidor();
        if (clienteId.HasValue)
        {
            _consumidorIdentificado = true;
            ClienteId = clienteId;
            LimparErro();
            return true;
        }

        return false;
    }

    private void IdentificarConsumidor_Click(object sender, RoutedEventArgs e)
    {
        // F3 also reaches this handler. When the callback returns null, the state and labels are
        // left untouched.
        if (_identificarConsumidor == null) return;
        var clienteId = _identificarConsumidor();
        if (clienteId.HasValue)
        {
            _consumidorIdentificado = true;
            ClienteId = clienteId;
            // The success message reuses `LblErro`, which `AtualizarResumo` and `LimparErro` will
            // later hide.
            LblErro.Text = "✓ Consumidor identificado — pode finalizar.";
            LblErro.FontSize = 16;
            LblErro.FontWeight = FontWeights.Bold;
            LblErro.TextAlignment = TextAlignment.Center;
            LblErro.Foreground = (Brush)FindResource("Sucesso");
            LblErro.Visibility = Visibility.Visible;
        }
    }

    private async Task<bool> ProcessarPagamentoTefAsync(string forma, decimal valor)
    {
        // Returning false on re-entry makes the caller drop the second attempt without adding
        // anything.
        if (_chamandoTef) return false;

        _chamandoTef = true;
        try
        {
            LblErro.Text = "⏳  Aguardando pagamento no PinPad...";
            LblErro.FontSize = 24;
            LblErro.FontWeight = FontWeights.Bold;
            LblErro.TextAlignment = TextAlignment.Center;
            LblErro.Foreground = (Brush)FindResource("Primary");
            LblErro.Visibility = Visibility.Visible;
            // Both buttons are disabled while the PinPad transaction is pending.
            BtnAdicionar.IsEnabled = false;
            BtnConfirmar.IsEnabled = false;

            // The shared order id and the method name are passed with the amount. A null result is
            // handled the same as a refusal.
            var resultado = await _tefService!.IniciarTransacaoAsync(valor, forma, _orderIdTef);

            if (resultado != null && resultado.Sucesso)
            {
                // Each approval overwrites the previous one, so `TefResultado` holds only the most
                // recent approved transaction.
                TefResultado = resultado;
                LblErro.Text = $"✓ Pagamento aprovado: {resultado.CodigoAutorizacao}";
                LblErro.FontSize = 14;
                LblErro.FontWeight = FontWeights.Bold;
                LblErro.TextAlignment = TextAlignment.Center;
                LblErro.Foreground = (Brush)FindResource("Sucesso");
                return true;
            }
            else
            {
                // The service's message is shown when it gives one; otherwise a generic refusal
                // text is shown.
                MostrarErro(resultado?.Mensagem ?? "Transação TEF não autorizada.");
                return false;
            }
        }
        catch (Exception ex)
        {
            MostrarErro($"Erro no TEF: {ex.Message}");
            return false;
        }
        finally
        {
            // Only Add is re-enabled here; `AtualizarResumo` sets Confirm from the balance once a
            // payment is added.
            _chamandoTef = false;
            BtnAdicionar.IsEnabled = true;
        }
    }

    private void Remover_Click(object sender, RoutedEventArgs e)
    {
        RemoverPagamentoSelecionado();
    }

    private void LimparPagamentosNovos()
    {
        // Example: 2 earlier and 3 new payments give `RemoveRange(2, 3)`, leaving the 2 earlier
        // ones. With no new payments, the count is zero and nothing is removed.
        _pagamentos.RemoveRange(_qtdJaPagos, _pagamentos.Count - _qtdJaPagos);
        _trocos.RemoveRange(_qtdJaPagos, _trocos.Count - _qtdJaPagos);
        LimparTefSemPagamento();
    }

    /// <summary>
    /// Once no TEF payment is left among the new ones, TefResultado is cleared, so the sale does
    /// not report a card payment it no longer has.
    /// </summary>
    private void LimparTefSemPagamento()
    {
        // Only new payments are checked; `FormaChamaTef` is false for every method when no TEF
        // service exists.
        if (!_pagamentos.Skip(_qtdJaPagos).Any(p => FormaChamaTef(p.FormaPagamento)))
            TefResultado = null;
    }

    private void RemoverPagamentoSelecionado()
    {
        var index = LstPagamentos.SelectedIndex;
        // Earlier tab payments are refused with a message, and the summary is not refreshed.
        if (index >= 0 && index < _qtdJaPagos)
        {
            MostrarErro("Pagamento parcial já recebido na comanda: não pode ser removido aqui.");
            return;
        }
        // A valid selection removes just that payment and its change; with no selection (index
        // -1), every new payment is cleared.
        if (index >= 0 && index < _pagamentos.Count)
        {
            _pagamentos.RemoveAt(index);
            _trocos.RemoveAt(index);
            LimparTefSemPagamento();
        }
        else
        {
            LimparPagamentosNovos();
        }

        AtualizarResumo();
        PreencherValorComSaldo();
        TxtValor.Focus();
        TxtValor.SelectAll();
    }

    private void Confirmar_Click(object sender, RoutedEventArgs e)
    {
        // The task is discarded; `TentarFinalizarAsync` reports its own problems through
        // `MostrarErro`.
        _ = TentarFinalizarAsync();
    }

    private async Task TentarFinalizarAsync()
    {
        // An empty list is refused even when the total is zero.
        if (_pagamentos.Count == 0)
        {
            MostrarErro("Adicione pelo menos uma forma de pagamento.");
            return;
        }

        if (SaldoRestante > 0.001m)
        {
            // An amount left in the box is added first, so Confirm or F10 can record it and finish
            // in one step. Adding may open the TEF, crediário or over-balance dialogs.
            if (decimal.TryParse(TxtValor.Text.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var valorDigitado)
                && valorDigitado > 0)
            {
                await AdicionarPagamentoAsync();
                if (SaldoRestante > 0.001m)
                {
                    MostrarErro($"Saldo restante: {SaldoRestante:C}. Adicione mais pagamentos.");
                    return;
                }
            }
            else
            {
                MostrarErro($"Saldo restante: {SaldoRestante:C}. Adicione mais pagamentos.");
                return;
            }
        }

        // Overpayment beyond 0.001 blocks finishing; change on cash payments never counts here,
        // because only the capped amount is recorded.
        if (SaldoRestante < -0.001m)
        {
            MostrarErro($"Os pagamentos somam {(-SaldoRestante).ToString("C", _ptBR)} a mais que o total da conta. Remova o excesso ou, se o valor já foi recebido na comanda, aplique um acréscimo.");
            return;
        }

        // Setting `DialogResult` closes the modal dialog and returns true to the caller.
        DialogResult = true;
    }

    private void Desconto_Click(object sender, RoutedEventArgs e)
    {
        AbrirDesconto();
    }

    private void Acrescimo_Click(object sender, RoutedEventArgs e)
    {
        AbrirAcrescimo();
    }

    private void Dividir_Click(object sender, RoutedEventArgs e)
    {
        AbrirDivisao();
    }

    private void AbrirDesconto()
    {
        // A discount requires passing the authorization dialog with the configured password first.
        if (!SenhaAutorizacaoDialog.Autorizar(this, "Aplicar Desconto", _senhaManipulacao))
            return;

        var dialog = new AplicarValorDialog(ValorTotal) { Owner = this };
        if (dialog.ShowDialog() == true)
        {
            // Example: total 100, 30 already paid on the tab, and a discount of 80 gives 20 < 30,
            // so it is refused and nothing changes.
            if (ValorTotal - dialog.ValorResultado < TotalJaPago - 0.001m)
            {
                MostrarErro($"O desconto deixaria o total menor que o já pago na comanda ({TotalJaPago.ToString("C", _ptBR)}).");
                return;
            }
            // `ValorResultado` is used as an amount of money, not a percentage, and the chosen
            // type is kept only for the caller.
            ValorDesconto = dialog.ValorResultado;
            TipoDesconto = dialog.TipoSelecionado;
            // The surcharge is reset, and new payments sized for the old total are dropped.
            _valorAcrescimo = 0;
            LimparPagamentosNovos();
            AtualizarResumo();
            PreencherValorComSaldo();
            TxtValor.Focus();
            TxtValor.SelectAll();
        }
    }

    private void AbrirAcrescimo()
    {
        if (!SenhaAutorizacaoDialog.Autorizar(this, "Aplicar Acréscimo", _senhaManipulacao))
            return;

        // The surcharge dialog starts from `ValorTotal`, and its result replaces any earlier
        // surcharge.
        var dialog = new AplicarValorDialog(ValorTotal, isAcrescimo: true) { Owner = this };
        if (dialog.ShowDialog() == true)
        {
            // No check against the earlier payments is needed here, because a surcharge only
            // raises the final total.
            _valorAcrescimo = dialog.ValorResultado;
            ValorDesconto = 0;
            LimparPagamentosNovos();
            AtualizarResumo();
            PreencherValorComSaldo();
            TxtValor.Focus();
            TxtValor.SelectAll();
        }
    }

    private void AbrirDivisao()
    {
        // The split divides the current final total, including discount and surcharge; earlier
        // payments are not subtracted.
        var dialog = new DivisaoPessoasDialog(ValorFinal) { Owner = this };

        if (dialog.ShowDialog() == true)
        {
            _valorPorPessoa = dialog.ValorSelecionado;
            // The number of people is the count of per-person values the split dialog returned.
            _numPessoas = dialog.ValoresPorPessoa.Count;
            LblDividirInfo.Text = $"P. {_numPessoas} x {_valorPorPessoa.ToString("C", _ptBR)}";

            // Until the next `PreencherValorComSaldo` call, the remaining label shows the
            // per-person amount instead of the balance.
            LblRestante.Text = _valorPorPessoa.ToString("C", _ptBR);
            TxtValor.Text = _valorPorPessoa.ToString("F2", _ptBR);
            TxtValor.Focus();
            TxtValor.SelectAll();
        }
    }

    private void AtualizarResumo()
    {
        // The list is rebuilt from scratch, so its row indexes always match `_pagamentos` for
        // removal.
        LstPagamentos.Items.Clear();
        for (var i = 0; i < _pagamentos.Count; i++)
        {
            var p = _pagamentos[i];
            var idx = Array.IndexOf(FormasPagamento, p.FormaPagamento);
            // Methods not in `FormasPagamento`, such as earlier payments under other names, fall
            // back to the same glyph as the card buttons.
            var glifo = idx >= 0 ? FormasPagamentoUi[idx].Glifo : "\uE8C7";
            // Earlier tab payments are labeled as already paid so they can be told apart from
            // removable ones.
            var forma = i < _qtdJaPagos ? p.FormaPagamento + " · já pago" : p.FormaPagamento;
            LstPagamentos.Items.Add(new PagamentoLinha(glifo, forma, p.Valor.ToString("C", _ptBR)));
        }

        var saldo = SaldoRestante;
        var quitado = saldo <= 0.001m;

        LblValorTotal.Text = ValorFinal.ToString("C", _ptBR);
        LblTotalPago.Text = _pagamentos.Sum(p => p.Valor).ToString("C", _ptBR);
        LblRestante.Text = quitado ? "R$ 0,00" : saldo.ToString("C", _ptBR);
        LblTroco.Text = Troco.ToString("C", _ptBR);
        LblTroco.Foreground = (Brush)FindResource(Troco > 0 ? "Sucesso" : "Dark");
        LblRestante.Foreground = (Brush)FindResource(quitado ? "Sucesso" : "Primary");

        LblDescontoValor.Text = ValorDesconto > 0 ? $"- {ValorDesconto.ToString("C", _ptBR)}" : "R$ 0,00";
        LblAcrescimoValor.Text = _valorAcrescimo > 0 ? $"+ {_valorAcrescimo.ToString("C", _ptBR)}" : "R$ 0,00";
        // Confirm is enabled only when settled; Remove only while at least one new payment exists.
        BtnConfirmar.IsEnabled = quitado;
        BtnRemover.IsEnabled = _pagamentos.Count > _qtdJaPagos;
        LimparErro();
    }

    /// <summary>
    /// The error style is reset on each call, because the TEF and consumer messages change the
    /// size, weight and alignment.
    /// </summary>
    private void MostrarErro(string msg)
    {
        LblErro.Text = msg;
        LblErro.Foreground = (Brush)FindResource("Error");
        LblErro.FontSize = 12;
        LblErro.FontWeight = FontWeights.Normal;
        LblErro.TextAlignment = TextAlignment.Left;
        LblErro.Visibility = Visibility.Visible;
    }

    private void LimparErro()
    {
        // Restores the normal style before hiding, so the next message starts from the default
        // look.
        LblErro.FontSize = 12;
        LblErro.FontWeight = FontWeights.Normal;
        LblErro.TextAlignment = TextAlignment.Left;
        LblErro.Visibility = Visibility.Collapsed;
    }

    private void Cancelar_Click(object sender, RoutedEventArgs e)
    {
        Cancelar();
    }

    private void Cancelar()
    {
        // Confirmation is asked only when new payments would be lost; with only earlier payments,
        // Cancel closes at once.
        if (_pagamentos.Count > _qtdJaPagos)
        {
            var resultado = new ConfirmacaoDialog("Confirmar cancelamento",
                "Deseja realmente cancelar a finalização da venda?\n\nOs pagamentos já adicionados serão perdidos.", "Sim, cancelar", true, "Cancelar") { Owner = this }.ShowDialog();

            if (resultado == true)
            {
                DialogResult = false;
            }
        }
        else
        {
            DialogResult = false;
        }
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Only Ctrl is checked, so Ctrl combined with Shift or Alt still counts as Ctrl.
        var cmdOuCtrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;

        // Ctrl+D: desconto, Ctrl+A: acréscimo, Ctrl+P: dividir
        if (cmdOuCtrl)
        {
            // Ctrl shortcuts are handled before the letter shortcuts; otherwise Ctrl+A and Ctrl+D
            // would switch payment method instead.
            switch (e.Key)
            {
                case Key.D:
                    AbrirDesconto();
                    e.Handled = true;
                    return;
                case Key.A:
                    AbrirAcrescimo();
                    e.Handled = true;
                    return;
                case Key.P:
                    AbrirDivisao();
                    e.Handled = true;
                    return;
            }
        }

        // Letras A–F: troca a forma de pagamento (como os toques nos botões)
        if (!cmdOuCtrl && IndiceFormaPorLetra(e.Key) is { } letraIndex)
        {
            // Letters reach this point only without Ctrl. Because this is a Preview handler, A–F
            // typed while the amount box has focus switch the method and never reach the box.
            SelecionarForma(letraIndex);
            e.Handled = true;
            return;
        }

        // F-key map: F1 Dinheiro, F2 Crediário, F3 consumer identification, F4 Débito, F5 PIX, F6
        // TEF POS; no F key selects Crédito.
        switch (e.Key)
        {
            // Atalhos rápidos das formas (F1–F6)
            case Key.F1:
                SelecionarForma(0);
                e.Handled = true;
                return;
            case Key.F2:
                SelecionarForma(4);
                e.Handled = true;
                return;
            case Key.F3:
                // Runs the same path as the identify button, which does nothing when no callback
                // was given.
                IdentificarConsumidor_Click(sender, e);
                e.Handled = true;
                return;
            case Key.F4:
                SelecionarForma(2);
                e.Handled = true;
                return;
            case Key.F5:
                SelecionarForma(3);
                e.Handled = true;
                return;
            case Key.F6:
                SelecionarForma(5);
                e.Handled = true;
                return;

            // Finalizar / cancelar
            case Key.F10:
                // F10 follows the same path as the Confirm button, even while Confirm is disabled.
                _ = TentarFinalizarAsync();
                e.Handled = true;
                return;
            case Key.Escape:
                Cancelar();
                e.Handled = true;
                return;

            // Remover pagamento adicionado
            case Key.Delete when LstPagamentos.SelectedIndex >= 0:
                // Delete is handled only when a row is selected; otherwise it falls through to
                // normal key handling.
                RemoverPagamentoSelecionado();
                e.Handled = true;
                return;
        }

        // Up, Down and Enter act only while the amount box has focus, so other controls keep their
        // usual keys.
        if (TxtValor.IsFocused)
        {
            if (e.Key == Key.Up)
            {
                // At the first or last method, `SelecionarForma` ignores the out-of-range index
                // and nothing changes.
                SelecionarForma(_formaSelecionada - 1);
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Down)
            {
                SelecionarForma(_formaSelecionada + 1);
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Enter)
            {
                // Enter adds the typed amount without finishing; Confirm or F10 is still needed to
                // close.
                _ = AdicionarPagamentoAsync();
                e.Handled = true;
                return;
            }
        }
    }
}

/*
 * Shows one delivery order in a dialog and lets the operator edit its items, discount, delivery
 * fee, payment type, change amount ("troco") and courier, then print, approve, cancel or finalize
 * it. The constructor resolves the order id and registers it as being edited in the view model.
 * Loaded calls CarregarInicial, which loads the detail and fills every control through
 * AplicarPedidoNaUi. Each later edit changes the shared _detalhe.Pedido DTO in place and redraws
 * through the Atualizar* helpers, while _carregandoUi is raised around programmatic control
 * updates so handlers and the payment save skip them. Payment is saved through
 * SalvarPagamentoSeAlteradoAsync, called directly by combo, focus, Enter, action and close
 * handlers, and debounced by a 600 ms timer while the change amount is typed; discount and fee
 * edits are saved locally at once and queued for sync when the window closes.
 */
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json;
using PDV.Core.Application.DTOs.Delivery;
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.Data;

namespace PDV.Desktop.Wpf;

public partial class PedidoDeliveryDetalheDialog : System.Windows.Window
{
    /// <summary>
    /// Shared pt-BR culture for currency ("C") formatting and for the first attempt at parsing the
    /// change amount, so "52,30" reads as 52.30.
    /// </summary>
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");
    private readonly PedidosDeliveryViewModel _vm;
    /// <summary>
    /// Current order id; it is resolved again on load and replaced by the id of the loaded detail
    /// or of the order returned by item changes.
    /// </summary>
    private int _pedidoId;
    /// <summary>
    /// Loaded detail; its Pedido DTO is mutated in place by every edit and is the source each
    /// redraw reads from.
    /// </summary>
    private PedidoDeliveryDetalheResponse? _detalhe;
    /// <summary>
    /// Set once anything has been saved or changed; Fechar_Click returns DialogResult true only
    /// when it is set.
    /// </summary>
    private bool _alterado;
    /// <summary>
    /// Raised by a discount edit; only the values of the last edit, kept in the two fields below,
    /// are queued when the window closes.
    /// </summary>
    private bool _descontoPendenteSync;
    private decimal _descFixoSync;
    private decimal _descPctSync;
    /// <summary>
    /// Same pattern as the discount flag, for the delivery fee kept in _taxaSync.
    /// </summary>
    private bool _taxaPendenteSync;
    private decimal _taxaSync;
    /// <summary>
    /// Guard raised while the code itself writes to controls, so TextChanged and the payment save
    /// do not treat those writes as user edits.
    /// </summary>
    private bool _carregandoUi;
    /// <summary>
    /// Payment key and change amount last saved; SalvarPagamentoSeAlteradoAsync compares against
    /// them and skips calls that would store the same values.
    /// </summary>
    private string? _pagamentoSalvo;
    private decimal? _trocoSalvo;
    /// <summary>
    /// Debounce timer for saving the change amount while the user types.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _timerSalvarTroco;

    public PedidoDeliveryDetalheDialog(
        PedidosDeliveryViewModel vm,
        int pedidoId,
        PedidoDeliveryDetalheResponse? detalhePreCarregado = null)
    {
        InitializeComponent();
        _vm = vm;
        // The id is resolved through the view model before registering, so registration and the
        // later release in Closed use the same id.
        _pedidoId = vm.ResolverPedidoId(pedidoId);
        _vm.RegistrarPedidoEmEdicao(_pedidoId);
        _timerSalvarTroco = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(600),
        };
        // Stopping first makes the tick fire once per burst: typing three digits within 600 ms
        // restarts the timer three times and saves once, 600 ms after the last key.
        _timerSalvarTroco.Tick += async (_, _) =>
        {
            _timerSalvarTroco.Stop();
            await SalvarPagamentoSeAlteradoAsync();
        };

        // Loading waits for Loaded and uses the pre-loaded detail when the caller passed one.
        Loaded += (_, _) => CarregarInicial(detalhePreCarregado);
        Closed += (_, _) =>
        {
            // Discount and fee edits already saved locally are queued for sync only now, with the
            // last values entered; the edit registration is then released whatever happened.
            if (_descontoPendenteSync)
                _vm.EnfileirarDescontoParaSync(_pedidoId, _descFixoSync, _descPctSync);
            if (_taxaPendenteSync)
                _vm.EnfileirarTaxaEntregaParaSync(_pedidoId, _taxaSync);
            _vm.LiberarPedidoEmEdicao(_pedidoId);
        };
    }

    /// <summary>
    /// Uses the pre-loaded detail when it has a Pedido, otherwise the local copy; if neither has
    /// one, the return inside try still clears the flag in finally but skips the default payment
    /// setup.
    /// </summary>
    private void CarregarInicial(PedidoDeliveryDetalheResponse? detalhePreCarregado = null)
    {
        _carregandoUi = true;
        try
        {
            _pedidoId = _vm.ResolverPedidoId(_pedidoId);
            _detalhe = detalhePreCarregado ?? _vm.BuscarDetalheLocal(_pedidoId);
            if (_detalhe?.Pedido is null)
                _detalhe = _vm.BuscarDetalheLocal(_pedidoId);
            if (_detalhe?.Pedido is null)
                return;

            // Takes the id from the loaded order, so later saves target the record that was
            // actually found.
            _pedidoId = _detalhe.Pedido.Id;
            AplicarPedidoNaUi(_detalhe);
        }
        finally
        {
            _carregandoUi = false;
        }

        // Started after the flag is cleared, because its save would return early under
        // _carregandoUi; the task is not awaited.
        _ = InicializarPagamentoPadraoAsync();
    }

    private void AplicarPedidoNaUi(PedidoDeliveryDetalheResponse detalhe)
    {
        var p = detalhe.Pedido;
        if (p is null)
            return;
        // A null item list becomes empty so ExibirItens and the item count work.
        p.Itens ??= new List<PedidoDeliveryItemDto>();

        // Stored before ExibirItens, which reads the state from _detalhe to decide whether items
        // can be removed.
        _detalhe = detalhe;
        TxtTitulo.Text = $"Pedido #{p.NumeroExibicao}";
        Title = $"Pedido #{p.NumeroExibicao}";
        AplicarEstado(p.Estado);

        TxtHora.Text = string.IsNullOrWhiteSpace(p.Hora) ? "—" : p.Hora;
        ChipAgendado.Visibility = p.TemAgendamento ? Visibility.Visible : Visibility.Collapsed;
        TxtAgendado.Text = string.IsNullOrWhiteSpace(p.AgendamentoResumo)
            ? "Agendado"
            : $"Agendado {p.AgendamentoResumo}";

        // Pickup when the order is not a delivery or has a blank address; EhPedidoEntrega alone
        // treats a null address as a delivery.
        var ehRetirada = !EhPedidoEntrega(p) || string.IsNullOrWhiteSpace(p.EnderecoResumo);
        TxtTipoEntrega.Text = ehRetirada ? "Retirada no balcão" : "Entrega";
        IconeTipo.Text = ehRetirada ? "\uE719" : "\uE707";

        var cliente = string.IsNullOrWhiteSpace(p.ClienteNome) ? "Cliente não informado" : p.ClienteNome.Trim();
        TxtCliente.Text = cliente;
        TxtIniciais.Text = ClienteItem.ObterIniciais(cliente);

        TxtTelefone.Text = p.ClienteTelefone?.Trim() ?? "";
        LinhaTelefone.Visibility = string.IsNullOrWhiteSpace(TxtTelefone.Text)
            ? Visibility.Collapsed
            : Visibility.Visible;

        // A blank address shows the pickup text, which is also the text EhPedidoEntrega looks for.
        TxtEndereco.Text = string.IsNullOrWhiteSpace(p.EnderecoResumo) ? "Retirada no balcão" : p.EnderecoResumo;
        if (!string.IsNullOrWhiteSpace(p.EnderecoReferencia))
        {
            TxtComplemento.Text = $"Complemento: {p.EnderecoReferencia.Trim()}";
            TxtComplemento.Visibility = Visibility.Visible;
        }
        else
        {
            TxtComplemento.Text = "";
            TxtComplemento.Visibility = Visibility.Collapsed;
        }
        // Set again by AtualizarResumoTotais on the next line with the same formatting.
        TxtTotal.Text = p.ValorTotal.ToString("C", Br);
        AtualizarResumoTotais(p);
        AtualizarLabelPagamentoHeader(p);

        TxtObservacao.Text = p.Observacao?.Trim() ?? "";
        TxtObservacao.Visibility = string.IsNullOrWhiteSpace(p.Observacao) ? Visibility.Collapsed : Visibility.Visible;

        // Order matters: ConfigurarPagamento fills the combos before the button helpers run, and
        // those helpers overwrite the discount and fee row visibility set by
        // AtualizarResumoTotais.
        ExibirItens(p.Itens);
        ConfigurarAcoes(p.Estado);
        ConfigurarPagamento(detalhe, p);
        AtualizarBotaoDesconto(p);
        AtualizarBotaoTaxaEntrega(p);
    }

    /// <summary>
    /// Applies the order and items returned by an add or remove. Only the total, discount, fee,
    /// pending and item fields are copied into the existing DTO, so payment type, change and
    /// courier typed in the dialog stay as they are.
    /// </summary>
    private void AplicarItensETotais(
        PedidoDeliveryResumoDto pedido,
        List<PedidoDeliveryItemDto> itens)
    {
        _carregandoUi = true;
        try
        {
            _pedidoId = pedido.Id;
            if (_detalhe?.Pedido is not null)
            {
                _detalhe.Pedido.Desconto = pedido.Desconto;
                _detalhe.Pedido.DescontoPercentual = pedido.DescontoPercentual;
                _detalhe.Pedido.ValorTotal = pedido.ValorTotal;
                _detalhe.Pedido.ValorEntrega = pedido.ValorEntrega;
                _detalhe.Pedido.PagamentoPendente = pedido.PagamentoPendente;
                _detalhe.Pedido.Itens = itens;
                _detalhe.Pedido.QtdItens = itens.Count;
            }

            // Redraws the list and totals under the load flag, which stops AtualizarResumoTotais
            // from syncing the change amount halfway through.
            ExibirItens(itens);
            TxtTotal.Text = pedido.ValorTotal.ToString("C", CultureInfo.GetCultureInfo("pt-BR"));
            if (_detalhe?.Pedido is not null)
            {
                AtualizarResumoTotais(_detalhe.Pedido);
                AtualizarLabelPagamentoHeader(_detalhe.Pedido);
                AtualizarBotaoDesconto(_detalhe.Pedido);
                AtualizarBotaoTaxaEntrega(_detalhe.Pedido);
            }
        }
        finally
        {
            _carregandoUi = false;
        }

        // Mantém "Levar de troco" e pendência em sincronia com subtotal/desconto/itens
        // quando a forma de pagamento atual é dinheiro.
        if (_detalhe?.Pedido is not null)
            SincronizarTrocoComTotal(_detalhe.Pedido, persistir: true);
    }

    /// <summary>
    /// A new ItemLinha list is built on each call, which also clears the list selection. The label
    /// reads "1 item" for one and "{n} itens" otherwise, including "0 itens".
    /// </summary>
    private void ExibirItens(List<PedidoDeliveryItemDto> itens)
    {
        var estado = _detalhe?.Pedido?.Estado;
        // Items can be removed only while the order is "novo" or "aprovado"; each row receives
        // this flag.
        var podeRemover = estado is "novo" or "aprovado";
        LstItens.ItemsSource = itens.Select(i => new ItemLinha(i, podeRemover)).ToList();
        TxtQtdItens.Text = itens.Count == 1 ? "1 item" : $"{itens.Count} itens";
    }

    private void AplicarEstado(string? estado)
    {
        // Known states get fixed text and colours; any other state is shown upper-cased with the
        // neutral colours, and a null state as "—".
        var (texto, bgHex, fgHex) = estado switch
        {
            "novo" => ("NOVO", "#DBEAFE", "#1D4ED8"),
            "aprovado" => ("APROVADO", "#DCFCE7", "#15803D"),
            "finalizado" => ("FINALIZADO", "#F6E7F2", "#8B0068"),
            "cancelado" => ("CANCELADO", "#F1ECF0", "#6B4A64"),
            _ => (estado?.ToUpperInvariant() ?? "—", "#F1ECF0", "#6B4A64"),
        };
        TxtEstado.Text = texto;
        BadgeEstado.Background = Pincel(bgHex);
        TxtEstado.Foreground = Pincel(fgHex);
    }

    /// <summary>
    /// Builds a brush from a hex string and freezes it, so it cannot be changed afterwards;
    /// ConvertFromString throws on text it cannot parse.
    /// </summary>
    private static System.Windows.Media.SolidColorBrush Pincel(string hex)
    {
        var brush = new System.Windows.Media.SolidColorBrush(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Only for payment key "01": a change amount that is missing, unreadable or more than half a
    /// cent under the total is raised to the total. Example: total 52.30 and change 50 gives 50.005
    /// &lt; 52.30, so the field becomes "52,30"; 52.296 gives 52.301 and is kept. The DTO's change
    /// and pending flag are then updated, and with persistir the debounce timer is restarted.
    /// </summary>
    private void SincronizarTrocoComTotal(PedidoDeliveryResumoDto p, bool persistir = false)
    {
        if (ObterTipoPagamentoKey() != "01")
        {
            // For other payment keys only the "Levar de troco" line is refreshed, and it hides
            // because ObterTroco returns null for them.
            AtualizarResumoLevarTroco(p, null);
            return;
        }

        var troco = ObterTroco();
        if (troco is null || troco.Value + 0.005m < p.ValorTotal)
        {
            // Flag raised so TxtTroco_TextChanged ignores this write and does not restart the
            // timer again.
            _carregandoUi = true;
            try { PreencherTrocoComTotal(p.ValorTotal); }
            finally { _carregandoUi = false; }
            troco = p.ValorTotal;
        }

        p.TrocoPara = troco;
        p.PagamentoPendente = PedidoDeliveryResumoDto.PagamentoEstaPendente(
            ObterTipoPagamentoKey(),
            troco,
            p.ValorTotal);

        AtualizarResumoLevarTroco(p, troco);
        AtualizarLabelPagamentoHeader(p);
        ValidarTrocoPara(p.ValorTotal);

        if (persistir)
        {
            _timerSalvarTroco.Stop();
            _timerSalvarTroco.Start();
        }
    }

    /// <summary>
    /// With no value passed, the one in the field is used; whether to show the line is left to
    /// ExibirTrocoPara. Example: change 100 and total 82.50 shows "Levar de troco: R$ 17,50".
    /// </summary>
    private void AtualizarResumoLevarTroco(PedidoDeliveryResumoDto p, decimal? troco)
    {
        troco ??= ObterTroco();
        if (PedidoDeliveryResumoDto.ExibirTrocoPara(troco, p.ValorTotal))
        {
            TxtLevarTroco.Text = $"Levar de troco: {(troco!.Value - p.ValorTotal).ToString("C", Br)}";
            TxtLevarTroco.Visibility = Visibility.Visible;
        }
        else
        {
            TxtLevarTroco.Text = "";
            TxtLevarTroco.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Preenche a forma de pagamento e troco padrão ao abrir um pedido novo.
    /// </summary>
    private async Task InicializarPagamentoPadraoAsync()
    {
        var pedido = _detalhe?.Pedido;
        if (pedido is null || pedido.Estado != "novo")
            return;

        if (string.IsNullOrWhiteSpace(ObterTipoPagamentoKey()))
            SelecionarComboPorTag(CmbPagamento, "01");

        if (ObterTipoPagamentoKey() != "01")
            return;

        PreencherTrocoComTotal(pedido.ValorTotal);
        if (string.IsNullOrWhiteSpace(_pagamentoSalvo))
            await SalvarPagamentoSeAlteradoAsync();
    }

    private void PreencherTrocoComTotal(decimal valorTotal)
    {
        // "F2" in pt-BR writes a comma as the decimal separator, e.g. 52.3 becomes "52,30", which
        // ObterTroco reads back through the pt-BR attempt.
        TxtTroco.Text = valorTotal.ToString("F2", CultureInfo.GetCultureInfo("pt-BR"));
    }

    private static bool EhPedidoEntrega(PedidoDeliveryResumoDto p)
        => !string.Equals(p.EnderecoResumo, "Retirada no balcão", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Redraws subtotal, total, fee and discount lines. A percentage discount shows both parts,
    /// e.g. 5 and 10 gives "- R$ 5,00 (10%)"; "0.##" drops trailing zeros.
    /// </summary>
    private void AtualizarResumoTotais(PedidoDeliveryResumoDto p)
    {
        TxtSubtotal.Text = p.SubtotalItens.ToString("C", Br);
        TxtTotal.Text = p.ValorTotal.ToString("C", Br);

        var ehEntrega = EhPedidoEntrega(p);
        LblTaxaEntrega.Visibility = ehEntrega ? Visibility.Visible : Visibility.Collapsed;
        TxtTaxaEntrega.Visibility = ehEntrega ? Visibility.Visible : Visibility.Collapsed;
        // The fee button shows only for deliveries whose state is "novo" or "aprovado".
        BtnAlterarTaxaEntrega.Visibility = ehEntrega && p.Estado is "novo" or "aprovado"
            ? Visibility.Visible
            : Visibility.Collapsed;
        if (ehEntrega)
            TxtTaxaEntrega.Text = p.ValorEntrega.ToString("C", Br);

        var temDesconto = p.Desconto > 0 || p.DescontoPercentual > 0;
        LblDesconto.Visibility = temDesconto ? Visibility.Visible : Visibility.Collapsed;
        TxtDesconto.Visibility = temDesconto ? Visibility.Visible : Visibility.Collapsed;
        if (temDesconto)
        {
            TxtDesconto.Text = p.DescontoPercentual > 0
                ? $"- {p.Desconto.ToString("C", Br)} ({p.DescontoPercentual:0.##}%)"
                : $"- {p.Desconto.ToString("C", Br)}";
        }
        else
            TxtDesconto.Text = "—";

        // Uses the "Error" and "Muted" brush resources; FindResource throws when a key is missing.
        TxtDesconto.Foreground = (System.Windows.Media.Brush)FindResource(temDesconto ? "Error" : "Muted");

        // Sincroniza "Levar de troco" ao alterar subtotal, desconto ou itens.
        if (!_carregandoUi && ObterTipoPagamentoKey() == "01")
            SincronizarTrocoComTotal(p);
    }

    /// <summary>
    /// While the order is editable the discount row stays visible even with no discount, showing
    /// "—" so the change button has a line to sit on.
    /// </summary>
    private void AtualizarBotaoDesconto(PedidoDeliveryResumoDto p)
    {
        var editavel = p.Estado is "novo" or "aprovado";
        var temDesconto = p.Desconto > 0 || p.DescontoPercentual > 0;
        BtnAlterarDesconto.Visibility = editavel ? Visibility.Visible : Visibility.Collapsed;
        LblDesconto.Visibility = editavel || temDesconto ? Visibility.Visible : Visibility.Collapsed;
        TxtDesconto.Visibility = editavel || temDesconto ? Visibility.Visible : Visibility.Collapsed;
        if (editavel && !temDesconto)
            TxtDesconto.Text = "—";
    }

    /// <summary>
    /// Repeats the fee visibility rules of AtualizarResumoTotais; the button needs an editable
    /// state and a delivery order.
    /// </summary>
    private void AtualizarBotaoTaxaEntrega(PedidoDeliveryResumoDto p)
    {
        var editavel = p.Estado is "novo" or "aprovado";
        var ehEntrega = EhPedidoEntrega(p);
        LblTaxaEntrega.Visibility = ehEntrega ? Visibility.Visible : Visibility.Collapsed;
        TxtTaxaEntrega.Visibility = ehEntrega ? Visibility.Visible : Visibility.Collapsed;
        BtnAlterarTaxaEntrega.Visibility = editavel && ehEntrega
            ? Visibility.Visible
            : Visibility.Collapsed;
        if (ehEntrega)
            TxtTaxaEntrega.Text = p.ValorEntrega.ToString("C", Br);
    }

    /// <summary>
    /// Opens the value dialog with the current fee and recomputes the totals. A percentage discount
    /// is recalculated on the new base, a fixed one is kept but capped. Example: items 80, new fee
    /// 10, 10% discount gives base 90, discount 9.00 and total 81.00; a fixed discount of 100 is
    /// capped to 90 and the total becomes 0.
    /// </summary>
    private void AlterarTaxaEntrega_Click(object sender, RoutedEventArgs e)
    {
        var p = _detalhe?.Pedido;
        if (p is null || !EhPedidoEntrega(p))
            return;

        var dialog = new AplicarValorDialog(0, true, true,
            "Taxa de entrega", "Valor da taxa:", p.ValorEntrega)
        { Owner = this };
        if (dialog.ShowDialog() != true) return;

        var taxa = dialog.ValorResultado;
        var subtotalBase = p.SubtotalItens + taxa;
        var descontoCalc = p.DescontoPercentual > 0
            ? Math.Round(subtotalBase * p.DescontoPercentual / 100m, 2)
            : p.Desconto;
        if (descontoCalc > subtotalBase)
            descontoCalc = subtotalBase;

        var totalCalc = Math.Max(0, subtotalBase - descontoCalc);

        // The DTO and labels are updated under the flag, so AtualizarResumoTotais does not sync
        // the change amount; that is done once, with persistir, after the flag is cleared.
        _carregandoUi = true;
        try
        {
            p.ValorEntrega = taxa;
            p.Desconto = descontoCalc;
            p.ValorTotal = totalCalc;
            p.PagamentoPendente = PedidoDeliveryResumoDto.PagamentoEstaPendente(
                p.TipoPagamento,
                ObterTroco(),
                totalCalc);
            AtualizarResumoTotais(p);
            AtualizarLabelPagamentoHeader(p);
            AtualizarBotaoTaxaEntrega(p);
        }
        finally { _carregandoUi = false; }

        // The fee is stored locally now and only queued for sync when the window closes.
        _alterado = true;
        _taxaPendenteSync = true;
        _taxaSync = taxa;
        _vm.PersistirTaxaEntregaLocal(_pedidoId, taxa);
        // May raise the change amount to the new total and restarts the debounce timer.
        SincronizarTrocoComTotal(p, persistir: true);

        // Payment is also saved locally with the current change amount, and the saved markers are
        // updated so the pending debounced save normally finds nothing new.
        var tipoKey = ObterTipoPagamentoKey();
        if (!string.IsNullOrWhiteSpace(tipoKey))
        {
            // The courier is read from the combo only while its panel is visible ("aprovado");
            // otherwise the DTO's courier is kept.
            var motoboyId = PainelMotoboy.Visibility == Visibility.Visible
                ? ObterMotoboyId()
                : p.MotoboyId;
            var troco = tipoKey == "01" ? ObterTroco() : null;
            _vm.PersistirPagamentoLocal(_pedidoId, tipoKey, troco, motoboyId);
            _pagamentoSalvo = tipoKey;
            _trocoSalvo = troco;
        }
    }

    /// <summary>
    /// Discount base is items plus delivery fee. A percentage stores the percent and leaves the
    /// fixed value at zero; a fixed value is capped at the base. Example: base 90 (80 + 10) with
    /// 15% gives 13.50 and total 76.50; a fixed 120 gives 90 and total 0.
    /// </summary>
    private void AlterarDesconto_Click(object sender, RoutedEventArgs e)
    {
        var p = _detalhe?.Pedido;
        if (p is null)
            return;

        var subtotal = p.SubtotalItens + p.ValorEntrega;

        var dialog = new AplicarValorDialog(subtotal) { Owner = this };
        if (dialog.ShowDialog() != true) return;

        decimal descontoReais = 0, descontoPercentual = 0;
        if (dialog.TipoSelecionado == "%")
            descontoPercentual = dialog.ValorInformado;
        else
            descontoReais = dialog.ValorResultado;

        var descontoCalc = descontoPercentual > 0
            ? Math.Round(subtotal * descontoPercentual / 100m, 2)
            : Math.Min(descontoReais, subtotal);

        var totalCalc = Math.Max(0, subtotal - descontoCalc);

        _carregandoUi = true;
        try
        {
            p.Desconto = descontoCalc;
            p.DescontoPercentual = descontoPercentual;
            p.ValorTotal = totalCalc;
            p.PagamentoPendente = PedidoDeliveryResumoDto.PagamentoEstaPendente(
                p.TipoPagamento,
                ObterTroco(),
                totalCalc);
            AtualizarResumoTotais(p);
            AtualizarLabelPagamentoHeader(p);
            AtualizarBotaoDesconto(p);
        }
        finally { _carregandoUi = false; }

        _alterado = true;
        _descontoPendenteSync = true;
        // The values queued for sync are the ones entered in the dialog, not the computed
        // discount.
        _descFixoSync = descontoReais;
        _descPctSync = descontoPercentual;
        // With payment key "01" the change field is reset to the new total under the flag, so a
        // larger amount typed earlier is replaced.
        _carregandoUi = true;
        try
        {
            if (ObterTipoPagamentoKey() == "01")
                PreencherTrocoComTotal(totalCalc);
        }
        finally
        {
            _carregandoUi = false;
        }

        _vm.PersistirDescontoLocal(_pedidoId, descontoReais, descontoPercentual);

        var tipoKey = ObterTipoPagamentoKey();
        if (!string.IsNullOrWhiteSpace(tipoKey))
        {
            var motoboyId = PainelMotoboy.Visibility == Visibility.Visible
                ? ObterMotoboyId()
                : p.MotoboyId;
            // For "01" the saved change is the new total, matching the field set above; other keys
            // get null from ObterTroco.
            var troco = tipoKey == "01" ? totalCalc : ObterTroco();
            _vm.PersistirPagamentoLocal(_pedidoId, tipoKey, troco, motoboyId);
            _pagamentoSalvo = tipoKey;
            _trocoSalvo = troco;
        }
    }

    /// <summary>
    /// Colours the payment pill by the pending flag, then picks the text. Pending "01" orders say
    /// whether the change is too low or missing. Otherwise the text is the payment label plus
    /// change details, e.g. change 100 on 82.50 adds "· Troco p/ R$ 100,00 · Levar R$ 17,50". Any
    /// state other than "finalizado" adds "A receber na entrega".
    /// </summary>
    private void AtualizarLabelPagamentoHeader(PedidoDeliveryResumoDto p)
    {
        var pendente = p.PagamentoPendente;
        PillPagamento.Background = (System.Windows.Media.Brush)FindResource(pendente ? "ErrorSoft" : "SucessoSoft");
        var appColor = (System.Windows.Media.Brush)FindResource(pendente ? "Error" : "Sucesso");
        TxtPagamento.Foreground = appColor;
        IconePagamento.Foreground = appColor;
        IconePagamento.Text = pendente ? "\uE7BA" : "\uE8C7";

        if (p.PagamentoPendente)
        {
            // A positive change amount that still leaves the order pending is reported as
            // insufficient; with no amount the user is asked to enter one.
            if (!string.IsNullOrWhiteSpace(p.TipoPagamento)
                && string.Equals(p.TipoPagamento, "01", StringComparison.Ordinal)
                && p.TrocoPara is > 0)
            {
                TxtPagamento.Text =
                    $"Pagamento pendente · Troco insuficiente (mín. {p.ValorTotal.ToString("C", Br)})";
                return;
            }
            if (!string.IsNullOrWhiteSpace(p.TipoPagamento)
                && string.Equals(p.TipoPagamento, "01", StringComparison.Ordinal))
            {
                TxtPagamento.Text =
                    $"Pagamento pendente · Informe troco para (mín. {p.ValorTotal.ToString("C", Br)})";
                return;
            }
            TxtPagamento.Text = "Pagamento pendente";
            return;
        }

        var label = p.TipoPagamentoLabel;
        if (PedidoDeliveryResumoDto.ExibirTrocoPara(p.TrocoPara, p.ValorTotal)
            && string.Equals(p.TipoPagamento, "01", StringComparison.Ordinal))
        {
            label += $" · Troco p/ {p.TrocoPara!.Value.ToString("C", Br)}";
            label += $" · Levar {(p.TrocoPara.Value - p.ValorTotal).ToString("C", Br)}";
        }
        if (!string.Equals(p.Estado, "finalizado", StringComparison.OrdinalIgnoreCase))
            label += " · A receber na entrega";
        TxtPagamento.Text = label;
    }

    /// <summary>
    /// Action matrix by state: approve only for "novo", finalize and courier only for "aprovado",
    /// print for "aprovado" or "finalizado", cancel and item editing for "novo" or "aprovado".
    /// Other code reads the courier from the combo only while its panel is visible.
    /// </summary>
    private void ConfigurarAcoes(string? estado)
    {
        BtnAprovar.Visibility = estado == "novo" ? Visibility.Visible : Visibility.Collapsed;
        BtnImprimir.Visibility = estado is "aprovado" or "finalizado"
            ? Visibility.Visible
            : Visibility.Collapsed;
        BtnCancelar.Visibility = estado is "novo" or "aprovado"
            ? Visibility.Visible
            : Visibility.Collapsed;
        BtnFinalizarPdv.Visibility = estado == "aprovado" ? Visibility.Visible : Visibility.Collapsed;

        var editavel = estado is "novo" or "aprovado";
        PainelFinalizar.Visibility = editavel ? Visibility.Visible : Visibility.Collapsed;
        PainelMotoboy.Visibility = estado == "aprovado" ? Visibility.Visible : Visibility.Collapsed;

        var itensEditaveis = estado is "novo" or "aprovado";
        PainelItensAcoes.Visibility = itensEditaveis ? Visibility.Visible : Visibility.Collapsed;
        // Disabled here because the selection handler would otherwise keep it enabled after a
        // redraw.
        if (!itensEditaveis)
            BtnRemoverItem.IsEnabled = false;
    }

    private void LstItens_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        BtnRemoverItem.IsEnabled = LstItens.SelectedItem is ItemLinha;
    }

    /// <summary>
    /// Per-row remove button: selects its own row first so RemoverItem_Click, with its
    /// confirmation, acts on that row.
    /// </summary>
    private void RemoverItemLinha_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not ItemLinha linha)
            return;

        LstItens.SelectedItem = linha;
        RemoverItem_Click(sender, e);
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // With a combo's drop-down open, Escape is left alone so it closes the drop-down, not
            // the window.
            if (CmbPagamento.IsDropDownOpen || CmbMotoboy.IsDropDownOpen)
                return;

            e.Handled = true;
            // Escape goes through Fechar_Click, so a pending payment change is saved before
            // closing.
            Fechar_Click(sender, e);
            return;
        }

        if (e.Key == Key.F2 && PainelItensAcoes.Visibility == Visibility.Visible)
        {
            e.Handled = true;
            AdicionarItem_Click(sender, e);
            return;
        }

        // Delete removes the selected item only when removal is allowed and focus is not in a text
        // box, so editing the change amount does not remove items.
        if (e.Key == Key.Delete
            && BtnRemoverItem.IsEnabled
            && PainelItensAcoes.Visibility == Visibility.Visible
            && Keyboard.FocusedElement is not TextBox)
        {
            e.Handled = true;
            RemoverItem_Click(sender, e);
        }
    }

    /// <summary>
    /// Opens the product search with a callback that runs a chain: pizza choice, variation and
    /// price, local add, redraw. A null at any step stops the chain without a message.
    /// </summary>
    private void AdicionarItem_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.Db is null)
        {
            DialogHelper.Erro(this, "Erro", "Banco local indisponível para busca de produtos.");
            return;
        }

        // Declared before it is assigned so the callback can pass the search window as owner to
        // the pizza and variation steps.
        BuscaProdutoWindow? janelaBusca = null;
        janelaBusca = new BuscaProdutoWindow(_vm.Db, (produto, qtd, obs, ads) =>
        {
            var produtoPizza = PizzaSelecao.Resolver(janelaBusca, _vm.Db, produto);
            if (produtoPizza is null)
                return;

            var produtoFinal = ResolverProdutoComVariacao(produtoPizza, janelaBusca);
            if (produtoFinal is null)
                return;

            var resultado = _vm.AdicionarItemLocal(_pedidoId, produtoFinal, qtd, obs, ads);
            if (resultado is null)
                return;

            AplicarItensETotais(resultado.Value.Pedido, resultado.Value.Itens);
            _alterado = true;
        }, null, null, true, true)
        {
            Owner = this
        };

        janelaBusca.ShowDialog();
    }

    /// <summary>
    /// Reloads the product from the local database when it has a positive id, keeping the given
    /// object if none is found. Pizzas and products with no variation to choose go straight to
    /// price; otherwise a variation dialog opens, and cancelling returns null, which stops the add.
    /// </summary>
    private Produto? ResolverProdutoComVariacao(Produto produto, Window owner)
    {
        if (_vm.Db is null)
            return produto;

        if (produto.Id > 0)
        {
            produto = _vm.Db.BuscarProdutoPorId(produto.Id) ?? produto;
            _vm.Db.PreservarGradeProdutoSeApiVazia(produto);
        }

        if (produto.Pizza is not null)
            return AplicarPrecoVenda(_vm.Db, produto);

        if (!_vm.Db.ProdutoRequerSelecaoVariacao(produto))
            return AplicarPrecoVenda(_vm.Db, produto);

        var dlg = new VariacaoProdutoDialog(_vm.Db, produto, null)
        {
            Owner = owner
        };

        if (dlg.ShowDialog() != true || dlg.ProdutoSelecionado is null)
            return null;

        return AplicarPrecoVenda(_vm.Db, dlg.ProdutoSelecionado);
    }

    /// <summary>
    /// Products with a variation id or grade text are returned unchanged. Others get their selling
    /// price; when it equals the current price the original is returned, otherwise a JSON
    /// round-trip copy gets the new price so the object from the database is not changed.
    /// </summary>
    private static Produto? AplicarPrecoVenda(DatabaseHelper db, Produto? origem)
    {
        if (origem is null)
            return origem;

        if (origem.VariacaoId is > 0)
            return origem;
        if (!string.IsNullOrWhiteSpace(origem.StrGrade))
            return origem;

        var valorBase = origem.ValorUnitario ?? "";
        var valorVenda = db.ResolverValorUnitarioVenda(null, origem.Id, valorBase);
        if (string.Equals(valorVenda, origem.ValorUnitario, StringComparison.Ordinal))
            return origem;

        var copia = JsonConvert.DeserializeObject<Produto>(JsonConvert.SerializeObject(origem));
        if (copia is null)
            return origem;
        copia.ValorUnitario = valorVenda;
        return copia;
    }

    /// <summary>
    /// Needs a selected row and a confirmation; the order and items returned by the local remove
    /// are applied like an add.
    /// </summary>
    private void RemoverItem_Click(object sender, RoutedEventArgs e)
    {
        if (LstItens.SelectedItem is not ItemLinha linha)
        {
            DialogHelper.Aviso(this, "Atenção", "Selecione um item para remover.");
            return;
        }

        if (!DialogHelper.Confirmar(
                this,
                "Remover item",
                $"Remover \"{linha.NomeExibicao}\" do pedido?",
                "Remover",
                "Não",
                destrutivo: true))
            return;

        var resultado = _vm.RemoverItemLocal(_pedidoId, linha.Id);
        if (resultado is null)
            return;

        AplicarItensETotais(resultado.Value.Pedido, resultado.Value.Itens);
        _alterado = true;
    }

    /// <summary>
    /// Linha da lista de itens: expõe o nome em NomeExibicao, os detalhes
    /// (adicionais, observação e produto não integrado) e a etiqueta de integração
    /// para o DataTemplate.
    /// </summary>
    private sealed class ItemLinha
    {
        /// <summary>
        /// Turns each DTO into display strings once; the list shows these texts, not live DTO
        /// values.
        /// </summary>
        public ItemLinha(PedidoDeliveryItemDto i, bool podeRemover)
        {
            Id = i.Id;
            // A null name is shown as "Item".
            NomeExibicao = i.Nome ?? "Item";
            NomeBase = NomeExibicao;
            Detalhe = MontarDetalhe(i);
            // Quantity drops trailing zeros: 2 becomes "2x" and 1.5 becomes "1,5x".
            QuantidadeTexto = $"{i.Quantidade.ToString("0.##", Br)}x";
            ValorUnitario = i.ValorUnitario.ToString("C", Br);
            SubTotal = i.SubTotal.ToString("C", Br);
            PodeRemover = podeRemover;
            NaoIntegrado = i.EhNaoIntegrado;
            TagIntegracao = NaoIntegrado ? "Não integrado" : string.Empty;
        }

        public int Id { get; }
        public string NomeExibicao { get; }
        public string NomeBase { get; }
        public string Detalhe { get; }
        /// <summary>
        /// True when MontarDetalhe found at least one part.
        /// </summary>
        public bool TemDetalhe => Detalhe.Length > 0;
        public string QuantidadeTexto { get; }
        public string ValorUnitario { get; }
        public string SubTotal { get; }
        public bool PodeRemover { get; }
        public bool NaoIntegrado { get; }
        public string TagIntegracao { get; }
        public bool TemTagIntegracao => !string.IsNullOrWhiteSpace(TagIntegracao);

        /// <summary>
        /// Joins the parts that apply. Example: an item without a link in the PDV, add-ons
        /// ["Bacon", "Ovo"] and note " sem cebola " gives "Produto sem vínculo no PDV  ·  + Bacon,
        /// Ovo  ·  Obs.: sem cebola".
        /// </summary>
        private static string MontarDetalhe(PedidoDeliveryItemDto i)
        {
            var partes = new List<string>();
            if (i.EhNaoIntegrado)
                partes.Add("Produto sem vínculo no PDV");
            if (i.Adicionais is { Count: > 0 })
                partes.Add("+ " + string.Join(", ", i.Adicionais));
            if (!string.IsNullOrWhiteSpace(i.Observacao))
                partes.Add("Obs.: " + i.Observacao.Trim());
            return string.Join("  ·  ", partes);
        }
    }

    /// <summary>
    /// Rebuilds both combos from the detail, each starting with a placeholder whose tag is null, so
    /// ObterTipoPagamentoKey and ObterMotoboyId return null for it. Selection changes made here
    /// raise the SelectionChanged handlers; under the load flag their save returns early.
    /// </summary>
    private void ConfigurarPagamento(PedidoDeliveryDetalheResponse detalhe, PedidoDeliveryResumoDto pedido)
    {
        CmbPagamento.Items.Clear();
        CmbPagamento.Items.Add(new ComboBoxItem { Content = "(Selecione)", Tag = null });

        foreach (var kv in detalhe.TiposPagamento ?? new Dictionary<string, string>())
        {
            CmbPagamento.Items.Add(new ComboBoxItem { Content = kv.Value, Tag = kv.Key });
        }

        if (!string.IsNullOrWhiteSpace(pedido.TipoPagamento))
            SelecionarComboPorTag(CmbPagamento, pedido.TipoPagamento);
        else
            CmbPagamento.SelectedIndex = 0;

        CmbMotoboy.Items.Clear();
        CmbMotoboy.Items.Add(new ComboBoxItem { Content = "(Nenhum)", Tag = null });

        foreach (var m in detalhe.Motoboys ?? new List<MotoboyDeliveryDto>())
        {
            // ObterMotoboyId reads only tags that are int.
            CmbMotoboy.Items.Add(new ComboBoxItem { Content = m.Nome, Tag = m.Id });
        }

        if (pedido.MotoboyId is not null)
            SelecionarComboPorTag(CmbMotoboy, pedido.MotoboyId.Value);
        else
            CmbMotoboy.SelectedIndex = 0;

        // Shows the saved change amount when it is positive, otherwise the order total.
        TxtTroco.Text = pedido.TrocoPara is > 0
            ? pedido.TrocoPara.Value.ToString("F2", CultureInfo.GetCultureInfo("pt-BR"))
            : pedido.ValorTotal.ToString("F2", CultureInfo.GetCultureInfo("pt-BR"));
        // The saved markers start from the DTO so simply opening the order does not count as a
        // change to save.
        _pagamentoSalvo = string.IsNullOrWhiteSpace(pedido.TipoPagamento) ? null : pedido.TipoPagamento;
        _trocoSalvo = pedido.TrocoPara;
        AtualizarVisibilidadeTroco();
        ValidarTrocoPara(pedido.ValorTotal);
        SincronizarTrocoComTotal(pedido);
    }

    /// <summary>
    /// Compares tags by ToString with ordinal comparison, so an int courier id matches an int tag.
    /// A null tag or no match leaves the current selection unchanged.
    /// </summary>
    private static void SelecionarComboPorTag(ComboBox combo, object? tag)
    {
        if (tag is null)
            return;
        for (var i = 0; i < combo.Items.Count; i++)
        {
            if (combo.Items[i] is ComboBoxItem item && item.Tag is not null && string.Equals(item.Tag.ToString(), tag.ToString(), StringComparison.Ordinal))
            {
                combo.SelectedIndex = i;
                return;
            }
        }
    }

    private void AtualizarVisibilidadeTroco()
    {
        PainelTroco.Visibility = ObterTipoPagamentoKey() == "01" ? Visibility.Visible : Visibility.Collapsed;
    }

    private string? ObterTipoPagamentoKey()
    {
        return CmbPagamento.SelectedItem is ComboBoxItem item && item.Tag is string s ? s : null;
    }

    private int? ObterMotoboyId()
    {
        return CmbMotoboy.SelectedItem is ComboBoxItem item && item.Tag is int id ? id : null;
    }

    /// <summary>
    /// Returns null unless the key is "01" and the text reads as a positive number. "R$" is
    /// stripped first. Text with a comma or without a dot is parsed as pt-BR: "52,30" is 52.30 and
    /// "1.234,50" is 1234.50. Otherwise commas become dots and invariant parsing is used: "52.30"
    /// is 52.30. Zero or a negative value returns null.
    /// </summary>
    private decimal? ObterTroco()
    {
        if (ObterTipoPagamentoKey() != "01")
            return null;
        var s = (TxtTroco.Text ?? "").Trim();
        if (string.IsNullOrWhiteSpace(s))
            return null;
        s = s.Replace("R$", "", StringComparison.OrdinalIgnoreCase).Trim();
        decimal valor;
        if ((s.Contains(',') || !s.Contains('.'))
            && decimal.TryParse(s, NumberStyles.Any, Br, out valor) && valor > 0)
            return valor;
        if (decimal.TryParse(s.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out valor) && valor > 0)
            return valor;
        return null;
    }

    /// <summary>
    /// Two nulls are equal; two values are equal within half a cent, so 52.30 and 52.304 count as
    /// the same.
    /// </summary>
    private static bool TrocoIgual(decimal? a, decimal? b)
    {
        if (a is null && b is null)
            return true;
        if (a is null || b is null)
            return false;
        return Math.Abs(a.Value - b.Value) < 0.005m;
    }

    private bool PagamentoInformado()
        => !string.IsNullOrWhiteSpace(ObterTipoPagamentoKey());

    /// <summary>
    /// Judged from the current controls, not the saved DTO; no order or no payment type means
    /// incomplete.
    /// </summary>
    private bool PagamentoCompleto()
    {
        var pedido = _detalhe?.Pedido;
        if (pedido is null)
            return false;

        var tipoKey = ObterTipoPagamentoKey();
        if (string.IsNullOrWhiteSpace(tipoKey))
            return false;

        return !PedidoDeliveryResumoDto.PagamentoEstaPendente(tipoKey, ObterTroco(), pedido.ValorTotal);
    }

    /// <summary>
    /// Shows or hides the error under the change field and returns the shown message, or null when
    /// valid, so callers can reuse it as warning text. Only "01" is checked, with the same
    /// half-cent margin as SincronizarTrocoComTotal.
    /// </summary>
    private string? ValidarTrocoPara(decimal valorTotal)
    {
        if (ObterTipoPagamentoKey() != "01")
        {
            TxtErroTroco.Visibility = Visibility.Collapsed;
            TxtErroTroco.Text = "";
            return null;
        }

        var troco = ObterTroco();
        if (troco is null)
        {
            TxtErroTroco.Visibility = Visibility.Visible;
            TxtErroTroco.Text = $"Informe troco para (mín. {valorTotal.ToString("C", Br)}).";
            return TxtErroTroco.Text;
        }

        if (troco.Value + 0.005m < valorTotal)
        {
            TxtErroTroco.Visibility = Visibility.Visible;
            TxtErroTroco.Text = $"Troco para deve ser no mínimo {valorTotal.ToString("C", Br)}.";
            return TxtErroTroco.Text;
        }

        TxtErroTroco.Visibility = Visibility.Collapsed;
        TxtErroTroco.Text = "";
        return null;
    }

    /// <summary>
    /// Returns early under the load flag, with no payment type or with no order. Validation only
    /// refreshes the message and does not block the save. The call is skipped when type, change
    /// (within half a cent) and courier match what was last saved.
    /// </summary>
    private async Task SalvarPagamentoSeAlteradoAsync()
    {
        if (_carregandoUi)
            return;

        var tipoKey = ObterTipoPagamentoKey();
        if (string.IsNullOrWhiteSpace(tipoKey))
            return;

        var pedido = _detalhe?.Pedido;
        if (pedido is null)
            return;

        ValidarTrocoPara(pedido.ValorTotal);

        var troco = ObterTroco();
        // Same courier rule as the fee and discount edits: the combo only while its panel is
        // visible.
        var motoboyId = PainelMotoboy.Visibility == Visibility.Visible
            ? ObterMotoboyId()
            : pedido.MotoboyId;

        if (string.Equals(_pagamentoSalvo, tipoKey, StringComparison.Ordinal)
            && TrocoIgual(troco, _trocoSalvo)
            && motoboyId == pedido.MotoboyId)
            return;

        await _vm.SalvarPagamentoAsync(
            _pedidoId,
            tipoKey,
            troco,
            motoboyId);
        // After the save the markers and the DTO are updated so the header and the next comparison
        // reflect what was stored.
        _alterado = true;
        _pagamentoSalvo = tipoKey;
        _trocoSalvo = troco;

        if (_detalhe?.Pedido is not null)
        {
            _detalhe.Pedido.TipoPagamento = tipoKey;
            _detalhe.Pedido.TrocoPara = troco;
            _detalhe.Pedido.MotoboyId = motoboyId;
            _detalhe.Pedido.PagamentoPendente = PedidoDeliveryResumoDto.PagamentoEstaPendente(
                tipoKey,
                troco,
                _detalhe.Pedido.ValorTotal);
            AtualizarLabelPagamentoHeader(_detalhe.Pedido);
            ValidarTrocoPara(_detalhe.Pedido.ValorTotal);
        }
    }

    /// <summary>
    /// Leaving "01" clears the change field; TextChanged ignores this because the key is no longer
    /// "01". Switching to "01" fills the total when the field is empty or unreadable. The save runs
    /// in both cases.
    /// </summary>
    private async void CmbPagamento_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        AtualizarVisibilidadeTroco();
        if (ObterTipoPagamentoKey() != "01")
        {
            TxtTroco.Text = "";
        }
        else if (_detalhe?.Pedido is not null)
        {
            if (string.IsNullOrWhiteSpace(TxtTroco.Text) || ObterTroco() is null)
                PreencherTrocoComTotal(_detalhe.Pedido.ValorTotal);
        }

        await SalvarPagamentoSeAlteradoAsync();
    }

    private async void CmbMotoboy_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        await SalvarPagamentoSeAlteradoAsync();
    }

    /// <summary>
    /// Leaving the field cancels the pending debounce and saves at once.
    /// </summary>
    private async void TxtTroco_LostFocus(object sender, RoutedEventArgs e)
    {
        _timerSalvarTroco.Stop();
        await SalvarPagamentoSeAlteradoAsync();
    }

    /// <summary>
    /// Updates the DTO's change amount, pending flag and labels as each key is typed, then restarts
    /// the 600 ms debounce so the save runs after the user pauses.
    /// </summary>
    private void TxtTroco_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_carregandoUi || ObterTipoPagamentoKey() != "01")
            return;

        if (_detalhe?.Pedido is not null)
        {
            var p = _detalhe.Pedido;
            var troco = ObterTroco();
            p.TrocoPara = troco;
            p.PagamentoPendente = PedidoDeliveryResumoDto.PagamentoEstaPendente(
                ObterTipoPagamentoKey(),
                troco,
                p.ValorTotal);
            AtualizarResumoLevarTroco(p, troco);
            AtualizarLabelPagamentoHeader(p);
            ValidarTrocoPara(p.ValorTotal);
        }

        _timerSalvarTroco.Stop();
        _timerSalvarTroco.Start();
    }

    /// <summary>
    /// Enter saves at once instead of waiting for the debounce, and is marked handled afterwards.
    /// </summary>
    private async void TxtTroco_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        _timerSalvarTroco.Stop();
        await SalvarPagamentoSeAlteradoAsync();
        e.Handled = true;
    }

    private async void Imprimir_Click(object sender, RoutedEventArgs e)
    {
        // Printing asks for confirmation first and leaves the dialog open.
        if (!DialogHelper.Confirmar(
                this,
                "Imprimir pedido",
                "Reenviar este pedido para a impressora (cozinha/expedição)?",
                "Imprimir",
                "Não"))
            return;

        await _vm.ImprimirAsync(_pedidoId);
    }

    /// <summary>
    /// Saves the payment first so approval works on the stored values. An incomplete payment shows
    /// the change error for "01" or a generic message, moves focus to the payment combo and stops.
    /// Otherwise, after confirmation, the order is approved and the dialog closes with true.
    /// </summary>
    private async void Aprovar_Click(object sender, RoutedEventArgs e)
    {
        await SalvarPagamentoSeAlteradoAsync();
        if (!PagamentoCompleto())
        {
            var pedido = _detalhe?.Pedido;
            if (pedido is not null && string.Equals(ObterTipoPagamentoKey(), "01", StringComparison.Ordinal))
            {
                ValidarTrocoPara(pedido.ValorTotal);
                DialogHelper.Aviso(
                    this,
                    "Pagamento incompleto",
                    ValidarTrocoPara(pedido.ValorTotal)
                    ?? "Informe a forma de pagamento e o troco para antes de aprovar.");
            }
            else
            {
                DialogHelper.Aviso(this, "Pagamento incompleto", "Informe a forma de pagamento antes de aprovar.");
            }
            CmbPagamento.Focus();
            return;
        }

        if (!DialogHelper.Confirmar(
                this,
                "Aprovar pedido",
                "Confirmar aprovação deste pedido?\n\nO pedido será enviado para a impressora (cozinha/expedição).",
                "Aprovar",
                "Não"))
            return;

        await _vm.AprovarAsync(_pedidoId);
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Asks for confirmation, cancels through the view model and closes with a true result.
    /// </summary>
    private async void Cancelar_Click(object sender, RoutedEventArgs e)
    {
        if (!DialogHelper.Confirmar(
                this,
                "Cancelar pedido",
                "Deseja cancelar este pedido?\n\nEsta ação não pode ser desfeita.",
                "Cancelar pedido",
                "Não",
                destrutivo: true))
            return;

        await _vm.CancelarAsync(_pedidoId);
        _alterado = true;
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Checks in order: a saved, complete payment; fiscal services; at least one item; the
    /// operator's confirmation that the money was received. The detail is then reloaded, and kept
    /// if the reload returns null, before being passed on with the courier from the combo. The
    /// dialog stays open if finalizing returns false.
    /// </summary>
    private async void FinalizarPdv_Click(object sender, RoutedEventArgs e)
    {
        if (_detalhe is null)
            return;

        await SalvarPagamentoSeAlteradoAsync();
        if (!PagamentoCompleto())
        {
            var pedido = _detalhe?.Pedido;
            if (pedido is not null && string.Equals(ObterTipoPagamentoKey(), "01", StringComparison.Ordinal))
            {
                DialogHelper.Aviso(this, "Pagamento incompleto", ValidarTrocoPara(pedido.ValorTotal) ?? "Informe troco para antes de finalizar.");
                TxtTroco.Focus();
            }
            else
            {
                DialogHelper.Aviso(this, "Atenção", "Informe a forma de pagamento antes de finalizar.");
                CmbPagamento.Focus();
            }
            return;
        }

        if (!_vm.TemFiscal)
        {
            DialogHelper.Erro(
                this,
                "Finalizar no PDV",
                "Finalização fiscal indisponível nesta sessão. Abra o PDV com caixa e serviços fiscais ativos.");
            return;
        }

        var itens = _detalhe.Pedido?.Itens;
        if (itens is null || itens.Count == 0)
        {
            DialogHelper.Aviso(this, "Atenção", "Adicione pelo menos um item antes de finalizar.");
            return;
        }

        var total = _detalhe.Pedido?.ValorTotal ?? 0m;
        if (!DialogHelper.Confirmar(
            this,
            "Finalizar no PDV",
            $"O valor deste pedido ({total.ToString("C", Br)}) entra no caixa agora, como recebido.\n\n" +
            "Finalize só depois de receber o pagamento: com o motoboy de volta ou com o cliente já tendo pago na retirada. " +
            "Para mandar o pedido para a entrega, basta deixá-lo aprovado.\n\nAbrir o pagamento e a emissão do cupom/NFC-e?",
            "Já recebi, finalizar",
            "Não"))
            return;

        // Recarrega o detalhe antes de abrir o pagamento.
        var detalheAtual = await _vm.BuscarDetalheAsync(_pedidoId);
        if (detalheAtual is not null)
            _detalhe = detalheAtual;

        var finalizado = await _vm.FinalizarComPdvAsync(_detalhe, ObterMotoboyId());
        if (finalizado)
        {
            _alterado = true;
            DialogResult = true;
            Close();
        }
    }

    /// <summary>
    /// Saves a pending payment change before closing; the result is true only if something was
    /// changed.
    /// </summary>
    private async void Fechar_Click(object sender, RoutedEventArgs e)
    {
        await SalvarPagamentoSeAlteradoAsync();
        if (_alterado)
            DialogResult = true;
        Close();
    }
}

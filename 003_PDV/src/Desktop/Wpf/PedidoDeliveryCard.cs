/*
 * Wraps one delivery order summary for binding in the WPF order panel, turning its raw fields into
 * display text and flags. The creation time and the payment label are worked out once in the
 * constructor. The elapsed time and its alert level are recomputed from the clock on every read.
 * Nothing refreshes them by itself, so a caller has to invoke AtualizarTempo periodically so that
 * bindings read them again. DadosEquivalentes compares two summaries field by field.
 */
using System.Globalization;
using PDV.Core.Application.DTOs.Delivery;

namespace PDV.Desktop.Wpf;

/// <summary>Item de pedido no painel.</summary>
public class PedidoDeliveryCard : System.ComponentModel.INotifyPropertyChanged {
    /// <summary>
    /// Brazilian culture, used both for currency formatting and as the first attempt when parsing
    /// CreatedAt.
    /// </summary>
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");
    /// <summary>
    /// Null when the creation time can't be parsed or falls on another day, which hides the
    /// elapsed-time display.
    /// </summary>
    private readonly DateTime? _criadoEm;

    public PedidoDeliveryCard(PedidoDeliveryResumoDto dto) {
        Dto = dto;
        // Computed once because Dto can't be replaced on this card, so the label can't go stale.
        PagamentoLabel = MontarPagamentoLabel(dto);
        _criadoEm = ResolverCriacao(dto);
    }

    public PedidoDeliveryResumoDto Dto { get; }
    public int Id => Dto.Id;
    /// <summary>
    /// With NumeroExibicao "12", Id 340 and NumeroSequencial 12 this yields "#12 · ID 340"; when Id
    /// equals the sequence number only "#12" is shown.
    /// </summary>
    public string Numero {
        get {
            var s = "#" + Dto.NumeroExibicao;
            if (Dto.Id > 0 && Dto.NumeroSequencial.HasValue && Dto.Id != Dto.NumeroSequencial.Value) {
                s += $" · ID {Dto.Id}";
            }
            return s;
        }
    }
    public string Hora => string.IsNullOrWhiteSpace(Dto.Hora) ? "—" : Dto.Hora!;
    public string Cliente => string.IsNullOrWhiteSpace(Dto.ClienteNome) ? "Cliente não informado" : Dto.ClienteNome!;
    public string Estado => Dto.Estado;
    public bool Cancelado => Dto.Estado == "cancelado";

    public string Endereco =>
        string.IsNullOrWhiteSpace(Dto.EnderecoResumo) ? "Retirada no balcão" : Dto.EnderecoResumo!;

    public string ValorTotal => Dto.ValorTotal.ToString("C", Br);
    public string QtdItens => Dto.QtdItens + " item(ns)";
    public string PagamentoLabel { get; }
    public bool Agendamento => Dto.TemAgendamento;

    public string AgendamentoResumo {
        get {
            var resumo = Dto.AgendamentoResumo;
            // The plain "Agendado" adds nothing beyond the Agendamento flag, so only a more
            // specific summary is appended after a separator.
            if (string.IsNullOrWhiteSpace(resumo) || resumo == "Agendado") {
                return "";
            }
            return " · " + resumo;
        }
    }

    public bool PagamentoPendente => Dto.PagamentoPendente;
    public bool PodeImprimir => Dto.Estado is "aprovado" or "finalizado";

    public bool PodeAprovar => Dto.Estado == "novo";
    public bool NaoLido => Dto.PedidoLido == 0;

    public bool EhRetirada => string.IsNullOrWhiteSpace(Dto.EnderecoResumo);
    public string TipoEntrega => EhRetirada ? "Retirada" : "Entrega";

    public string Telefone => (Dto.ClienteTelefone ?? "").Trim();
    public bool TemTelefone => Telefone.Length > 0;
    public bool TemObservacao => !string.IsNullOrWhiteSpace(Dto.Observacao);
    public string Observacao => (Dto.Observacao ?? "").Trim();

    /// <summary>Pedidos abertos de hoje exibem o tempo decorrido.</summary>
    public bool MostrarTempo => _criadoEm.HasValue && !Agendamento && Dto.Estado is "novo" or "aprovado";

    public string TempoDecorrido {
        get {
            if (!_criadoEm.HasValue) {
                return "";
            }
            // Clamped at zero, so a creation time later than the local clock reads as "agora"
            // instead of a negative count.
            var min = (int)Math.Max(0, (DateTime.Now - _criadoEm.Value).TotalMinutes);
            if (min < 1) {
                return "agora";
            }
            if (min < 60) {
                return $"há {min} min";
            }
            // 135 minutes gives h = 2 and m = 15, shown as "há 2h15"; the minutes are always
            // padded to two digits.
            var h = min / 60;
            var m = min % 60;
            return $"há {h}h{m:00}";
        }
    }

    /// <summary>0 normal, 1 alerta (15+ min), 2 urgente (30+ min).</summary>
    public int NivelTempo {
        get {
            if (!_criadoEm.HasValue) {
                return 0;
            }
            // Uses fractional minutes, so 14.9 stays at 0, 20 gives 1 and 30 or more gives 2.
            var min = (DateTime.Now - _criadoEm.Value).TotalMinutes;
            if (min >= 30) {
                return 2;
            }
            return min >= 15 ? 1 : 0;
        }
    }

    /// <summary>
    /// Raises change notifications only for cards that show a timer, so bindings re-read the two
    /// clock-based properties without touching any other card.
    /// </summary>
    public void AtualizarTempo() {
        if (!MostrarTempo) {
            return;
        }
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(TempoDecorrido)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(NivelTempo)));
    }

    private static DateTime? ResolverCriacao(PedidoDeliveryResumoDto dto) {
        // Tries pt-BR first and then the invariant culture; a date other than today returns null.
        if (DateTime.TryParse(dto.CreatedAt, Br, DateTimeStyles.AssumeLocal, out var dt)
            || DateTime.TryParse(dto.CreatedAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out dt)) {
            if (dt.Date != DateTime.Today) {
                return null;
            }
            return dt;
        }
        // Without a usable CreatedAt, Hora such as "14:30" is taken as that time today.
        if (TimeSpan.TryParse(dto.Hora, CultureInfo.InvariantCulture, out var ts)) {
            return DateTime.Today.Add(ts);
        }
        return null;
    }

    public static bool DadosEquivalentes(PedidoDeliveryResumoDto a, PedidoDeliveryResumoDto b) {
        // Only these fields count; address, phone and observation changes are not compared here.
        return a.Id == b.Id
            && a.Estado == b.Estado
            && a.ValorTotal == b.ValorTotal
            && a.PedidoLido == b.PedidoLido
            && a.QtdItens == b.QtdItens
            && a.Desconto == b.Desconto
            && a.TipoPagamento == b.TipoPagamento
            && a.TrocoPara == b.TrocoPara
            && a.PagamentoPendente == b.PagamentoPendente
            && a.ClienteNome == b.ClienteNome
            && a.Hora == b.Hora
            && a.TemAgendamento == b.TemAgendamento
            && a.DataAgendamento == b.DataAgendamento
            && a.InicioAgendamento == b.InicioAgendamento
            && a.FimAgendamento == b.FimAgendamento;
    }

    private static string MontarPagamentoLabel(PedidoDeliveryResumoDto dto) {
        if (dto.PagamentoPendente) {
            // For payment type "01", a positive TrocoPara while still pending reads as
            // insufficient change, and no TrocoPara reads as change not informed.
            if (string.Equals(dto.TipoPagamento, "01", StringComparison.Ordinal)
                && dto.TrocoPara is > 0m) {
                return "Pagamento pendente · Troco insuficiente";
            }
            if (string.Equals(dto.TipoPagamento, "01", StringComparison.Ordinal)) {
                return "Pagamento pendente · Troco não informado";
            }
            return "Pagamento pendente";
        }

        var label = string.IsNullOrWhiteSpace(dto.TipoPagamentoLabel) ? "—" : dto.TipoPagamentoLabel!;
        // The change amount is added only for type "01" and when ExibirTrocoPara accepts it
        // against the total.
        if (PedidoDeliveryResumoDto.ExibirTrocoPara(dto.TrocoPara, dto.ValorTotal)
            && string.Equals(dto.TipoPagamento, "01", StringComparison.Ordinal)) {
            label += " · Troco p/ " + dto.TrocoPara!.Value.ToString("C", Br);
        }
        // Any state other than "finalizado", compared ignoring case, is marked as still to be
        // received.
        if (!string.Equals(dto.Estado, "finalizado", StringComparison.OrdinalIgnoreCase)) {
            label += " · A receber";
        }
        return label;
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}

/*
 * Data types that Newtonsoft.Json fills from the delivery endpoints: the order list with counts
 * per state, order detail, action results and the print payload. String fields start as "" and
 * lists start empty, so a key missing from the JSON leaves a usable value instead of null.
 * PedidoDeliveryResumoDto also has static helpers that work out payment status from the payment
 * code, the change amount and the order total. Its instance properties build on those helpers for
 * display. In every status helper, an Estado of "finalizado" (any case) takes priority over the
 * payment check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;

namespace PDV.Core.Application.DTOs.Delivery
{
    /// <summary>
    /// Top-level list payload: the order summaries plus one set of counters for the same response.
    /// </summary>
    public class PedidosDeliveryListaResponse
    {
        [JsonProperty("pedidos")]
        public List<PedidoDeliveryResumoDto> Pedidos { get; set; } = new List<PedidoDeliveryResumoDto>();

        [JsonProperty("contagem")]
        public PedidosDeliveryContagemDto Contagem { get; set; } = new PedidosDeliveryContagemDto();
    }

    /// <summary>
    /// Counters taken from the server as they arrive; nothing here recomputes them from Pedidos.
    /// </summary>
    public class PedidosDeliveryContagemDto
    {
        [JsonProperty("novo")]
        public int Novo { get; set; }

        [JsonProperty("aprovado")]
        public int Aprovado { get; set; }

        [JsonProperty("finalizado")]
        public int Finalizado { get; set; }

        [JsonProperty("cancelado")]
        public int Cancelado { get; set; }

        [JsonProperty("nao_lidos")]
        public int NaoLidos { get; set; }
    }

    public class PedidoDeliveryResumoDto
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("numero_sequencial")]
        public int? NumeroSequencial { get; set; }

        [JsonProperty("estado")]
        public string Estado { get; set; } = "";

        [JsonProperty("valor_total")]
        public decimal ValorTotal { get; set; }

        [JsonProperty("valor_entrega")]
        public decimal ValorEntrega { get; set; }

        [JsonProperty("desconto")]
        public decimal Desconto { get; set; }

        [JsonProperty("desconto_percentual")]
        public decimal DescontoPercentual { get; set; }

        [JsonProperty("tipo_pagamento")]
        public string TipoPagamento { get; set; } = "";

        [JsonProperty("status_pagamento")]
        public string StatusPagamento { get; set; } = "";

        [JsonProperty("observacao")]
        public string Observacao { get; set; } = "";

        /// <summary>
        /// Mapped as an int, not a bool, so it holds whatever number the server sends.
        /// </summary>
        [JsonProperty("pedido_lido")]
        public int PedidoLido { get; set; }

        [JsonProperty("troco_para")]
        public decimal? TrocoPara { get; set; }

        [JsonProperty("motoboy_id")]
        public int? MotoboyId { get; set; }

        [JsonProperty("created_at")]
        public string CreatedAt { get; set; } = "";

        [JsonProperty("hora")]
        public string Hora { get; set; } = "";

        [JsonProperty("cliente_id")]
        public int? ClienteId { get; set; }

        [JsonProperty("cliente_nome")]
        public string ClienteNome { get; set; } = "";

        [JsonProperty("cliente_telefone")]
        public string ClienteTelefone { get; set; } = "";

        [JsonProperty("endereco_resumo")]
        public string EnderecoResumo { get; set; } = "";

        [JsonProperty("endereco_referencia")]
        public string EnderecoReferencia { get; set; } = "";

        [JsonProperty("qtd_itens")]
        public int QtdItens { get; set; }

        [JsonProperty("agendamento")]
        public bool Agendamento { get; set; }

        [JsonProperty("data_agendamento")]
        public string DataAgendamento { get; set; } = "";

        [JsonProperty("inicio_agendamento")]
        public string InicioAgendamento { get; set; } = "";

        [JsonProperty("fim_agendamento")]
        public string FimAgendamento { get; set; } = "";

        /// <summary>
        /// Server-supplied flag; PagamentoCompleto and the static helpers below compute pendency on
        /// their own and do not read it.
        /// </summary>
        [JsonProperty("pagamento_pendente")]
        public bool PagamentoPendente { get; set; }

        [JsonProperty("itens")]
        public List<PedidoDeliveryItemDto> Itens { get; set; } = new List<PedidoDeliveryItemDto>();

        /// <summary>
        /// A blank code counts as pending. Otherwise only trimmed code "01" can be pending, and
        /// only when no change amount is set or the change amount falls short of the total by more
        /// than half a cent. Example: total 50.00 with change 49.99 gives 49.995 &lt; 50, so it is
        /// pending. Change 50.00 gives 50.005, so it is not. Any other code, such as "17", is never
        /// pending.
        /// </summary>
        public static bool PagamentoEstaPendente(string tipoPagamento, decimal? trocoPara, decimal valorTotal)
        {
            if (string.IsNullOrWhiteSpace(tipoPagamento))
                return true;

            return string.Equals(tipoPagamento.Trim(), "01", StringComparison.Ordinal)
                   && (!trocoPara.HasValue || trocoPara.Value + 0.005m < valorTotal);
        }

        /// <summary>
        /// True only when the change amount beats the total by more than half a cent. Example:
        /// total 30.00 with change 30.004 gives false, and change 50.00 gives true.
        /// </summary>
        public static bool ExibirTrocoPara(decimal? trocoPara, decimal valorTotal)
        {
            return trocoPara.HasValue && trocoPara.Value > valorTotal + 0.005m;
        }

        public static bool PendenteNoEstado(string estado, string tipoPagamento, decimal? trocoPara, decimal valorTotal)
        {
            // string.Equals with a null Estado returns false, so a null state goes on to the
            // payment check.
            return !string.Equals(estado, "finalizado", StringComparison.OrdinalIgnoreCase)
                   && PagamentoEstaPendente(tipoPagamento, trocoPara, valorTotal);
        }

        /// <summary>
        /// Maps to one of three machine values, "pago", "pendente" or "informado", using the same
        /// order of checks as PendenteNoEstado.
        /// </summary>
        public static string ResolverStatusPagamento(string estado, string tipoPagamento, decimal? trocoPara, decimal valorTotal)
        {
            if (string.Equals(estado, "finalizado", StringComparison.OrdinalIgnoreCase))
                return "pago";

            if (PagamentoEstaPendente(tipoPagamento, trocoPara, valorTotal))
                return "pendente";

            return "informado";
        }

        /// <summary>
        /// Uses the same branches as ResolverStatusPagamento but returns uppercase display text. If
        /// the rules change, both methods must change together.
        /// </summary>
        public static string ResolverStatusPagamentoExibicao(string estado, string tipoPagamento, decimal? trocoPara, decimal valorTotal)
        {
            if (string.Equals(estado, "finalizado", StringComparison.OrdinalIgnoreCase))
                return "PAGO";

            if (PagamentoEstaPendente(tipoPagamento, trocoPara, valorTotal))
                return "PAGAMENTO PENDENTE";

            return "A RECEBER NA ENTREGA";
        }

        /// <summary>
        /// Looks only at payment fields and never at Estado. A finalized order with code "01" and
        /// no change amount therefore still reports false here.
        /// </summary>
        public bool PagamentoCompleto => !PagamentoEstaPendente(TipoPagamento, TrocoPara, ValorTotal);

        public decimal SubtotalItens
        {
            get
            {
                // With no items, the subtotal is rebuilt from the order totals and floored at
                // zero. Example: total 45, delivery 5, discount 2 gives 42. With items present,
                // only their SubTotal values are summed and the order-level fields are ignored.
                if (Itens == null || Itens.Count <= 0)
                    return Math.Max(0m, ValorTotal - ValorEntrega + Desconto);

                return Itens.Sum(i => i.SubTotal);
            }
        }

        public string NumeroExibicao
        {
            get
            {
                // Falls back to Id when the sequential number is missing, zero or negative.
                if (!NumeroSequencial.HasValue || NumeroSequencial.Value <= 0)
                    return Id.ToString();

                return NumeroSequencial.Value.ToString();
            }
        }

        /// <summary>
        /// The flag, a start time or a date each turn scheduling on. An end time on its own does
        /// not.
        /// </summary>
        public bool TemAgendamento =>
            Agendamento
            || !string.IsNullOrWhiteSpace(InicioAgendamento)
            || !string.IsNullOrWhiteSpace(DataAgendamento);

        public string AgendamentoResumo
        {
            get
            {
                if (!TemAgendamento)
                    return "";

                string data = "";
                // TryParse uses the current culture. The result is then shown as day/month with
                // the pt-BR culture.
                if (!string.IsNullOrWhiteSpace(DataAgendamento) && DateTime.TryParse(DataAgendamento, out var dataAgendada))
                {
                    data = dataAgendada.ToString("dd/MM", CultureInfo.GetCultureInfo("pt-BR"));
                }
                else if (!string.IsNullOrWhiteSpace(DataAgendamento) && DataAgendamento.Length >= 10)
                {
                    // Fallback for unparsed text of 10 or more characters, assuming a yyyy-MM-dd
                    // layout. It takes characters 8–9 as the day and 5–6 as the month.
                    data = DataAgendamento.Substring(8, 2) + "/" + DataAgendamento.Substring(5, 2);
                }

                string inicio = NormalizarHoraCurta(InicioAgendamento);
                string fim = NormalizarHoraCurta(FimAgendamento);

                // Tried from most to least complete: date with time range, date with start, time
                // range, start, date, then the literal "Agendado". An end time with no start time
                // is never shown.
                if (!string.IsNullOrEmpty(data) && !string.IsNullOrEmpty(inicio) && !string.IsNullOrEmpty(fim))
                    return $"{data} {inicio}–{fim}";

                if (!string.IsNullOrEmpty(data) && !string.IsNullOrEmpty(inicio))
                    return data + " " + inicio;

                if (!string.IsNullOrEmpty(inicio) && !string.IsNullOrEmpty(fim))
                    return inicio + "–" + fim;

                if (!string.IsNullOrEmpty(inicio))
                    return inicio;

                if (!string.IsNullOrEmpty(data))
                    return data;

                return "Agendado";
            }
        }

        /// <summary>
        /// Trims and keeps at most the first five characters, so "14:30:00" becomes "14:30".
        /// Shorter text is returned trimmed but otherwise unchanged.
        /// </summary>
        private static string NormalizarHoraCurta(string hora)
        {
            if (string.IsNullOrWhiteSpace(hora))
                return "";

            string horaLimpa = hora.Trim();
            if (horaLimpa.Length < 5)
                return horaLimpa;

            return horaLimpa.Substring(0, 5);
        }

        public string TipoPagamentoLabel => ResolverLabelTipoPagamento(TipoPagamento);

        public static string ResolverLabelTipoPagamento(string codigo)
        {
            if (string.IsNullOrWhiteSpace(codigo))
                return "";

            // The map is rebuilt on each call, and lookup is exact and case-sensitive on the
            // trimmed code.
            var labels = new Dictionary<string, string>
            {
                ["01"] = "Dinheiro",
                ["02"] = "Cheque",
                ["03"] = "Cartão de Crédito",
                ["04"] = "Cartão de Débito",
                ["17"] = "PIX"
            };

            // An unknown code comes back as its own trimmed text rather than "".
            if (!labels.TryGetValue(codigo.Trim(), out var label))
                return codigo.Trim();

            return label;
        }
    }

    public class PedidoDeliveryItemDto
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("produto_id")]
        public int? ProdutoId { get; set; }

        [JsonProperty("variacao_id")]
        public int? VariacaoId { get; set; }

        [JsonProperty("nome")]
        public string Nome { get; set; } = "";

        [JsonProperty("quantidade")]
        public decimal Quantidade { get; set; }

        [JsonProperty("valor_unitario")]
        public decimal ValorUnitario { get; set; }

        [JsonProperty("sub_total")]
        public decimal SubTotal { get; set; }

        [JsonProperty("observacao")]
        public string Observacao { get; set; } = "";

        [JsonProperty("estado")]
        public string Estado { get; set; } = "";

        [JsonProperty("nao_integrado")]
        public bool NaoIntegrado { get; set; }

        [JsonProperty("adicionais")]
        public List<string> Adicionais { get; set; } = new List<string>();

        /// <summary>
        /// False only when the NaoIntegrado flag is off and ProdutoId is present and positive. A
        /// missing ProdutoId, or one of zero or less, counts as not integrated.
        /// </summary>
        public bool EhNaoIntegrado
        {
            get
            {
                if (!NaoIntegrado && ProdutoId.HasValue)
                    return ProdutoId.Value <= 0;

                return true;
            }
        }
    }

    public class PedidoDeliveryDetalheResponse
    {
        [JsonProperty("pedido")]
        public PedidoDeliveryResumoDto Pedido { get; set; } = new PedidoDeliveryResumoDto();

        /// <summary>
        /// Code-to-label map supplied by the server, separate from the fixed map in
        /// ResolverLabelTipoPagamento.
        /// </summary>
        [JsonProperty("tipos_pagamento")]
        public Dictionary<string, string> TiposPagamento { get; set; } = new Dictionary<string, string>();

        [JsonProperty("motoboys")]
        public List<MotoboyDeliveryDto> Motoboys { get; set; } = new List<MotoboyDeliveryDto>();
    }

    public class MotoboyDeliveryDto
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("nome")]
        public string Nome { get; set; } = "";
    }

    public class PedidoDeliveryAcaoResponse
    {
        /// <summary>
        /// When Ok is false, Erro holds the message. Pedido keeps its empty default only if the key
        /// is missing, not if the server sends an explicit null.
        /// </summary>
        [JsonProperty("ok")]
        public bool Ok { get; set; }

        [JsonProperty("erro")]
        public string Erro { get; set; } = "";

        [JsonProperty("pedido")]
        public PedidoDeliveryResumoDto Pedido { get; set; } = new PedidoDeliveryResumoDto();
    }

    public class PedidoDeliveryImpressaoResponse
    {
        [JsonProperty("empresa")]
        public PedidoDeliveryImpressaoEmpresaDto Empresa { get; set; } = new PedidoDeliveryImpressaoEmpresaDto();

        [JsonProperty("pedido")]
        public PedidoDeliveryImpressaoPedidoDto Pedido { get; set; } = new PedidoDeliveryImpressaoPedidoDto();
    }

    public class PedidoDeliveryImpressaoEmpresaDto
    {
        [JsonProperty("nome")]
        public string Nome { get; set; } = "";

        [JsonProperty("rua")]
        public string Rua { get; set; } = "";

        [JsonProperty("numero")]
        public string Numero { get; set; } = "";

        [JsonProperty("bairro")]
        public string Bairro { get; set; } = "";
    }
}

/*
 * Builds thermal-printer receipts by chaining formatting calls on an EscPos builder. It covers
 * cash opening, movement and closing slips, non-fiscal sale and delivery coupons, sales quotes and
 * delivery order tickets. A static column width, set from configuration by
 * ApplyDavFromConfiguration, is the default for every public method unless a colunas argument
 * overrides it; the delivery ticket always uses it. Private helpers format pt-BR money and
 * quantities, pad, truncate and word-wrap text, and turn delivery order fields into pickup,
 * scheduling, address and payment text. Each public method only appends to the given builder, and
 * every receipt method ends with Cortar.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using Microsoft.Extensions.Configuration;
using PDV.Core.Application.DTOs.Caixa;
using PDV.Core.Application.DTOs.CupomNaoFiscal;
using PDV.Core.Application.DTOs.Delivery;
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.Oem;
using PDV.Core.Shared;

namespace PDV.Core.Infrastructure.Printing;

/// <summary>
/// Colunas por linha na térmica (48 = típico 80 mm, 12×4 padrão DAV).
/// </summary>
public static class ThermalPrintLayout
{
    /// <summary>
    /// Process-wide width shared by all callers: it stays 48 until ApplyDavFromConfiguration
    /// assigns it, and a change affects every later print that passes no colunas.
    /// </summary>
    private static int _davColunas = 48;

    /// <summary>
    /// pt-BR puts a comma before decimals and a dot between thousands, and its "C" format uses the
    /// R$ symbol, so every amount here prints the Brazilian way.
    /// </summary>
    private static readonly CultureInfo PtBR = new CultureInfo("pt-BR");

    /// <summary>Colunas configuradas para o próximo DAV (default 48).</summary>
    public static int ColunasAtual => _davColunas;

    /// <summary>
    /// Lê <c>DavTermico:Colunas</c> (32, 40, 46 ou 48). Valor maior que a largura física do papel fica ilegível/cortado.
    /// </summary>
    public static void ApplyDavFromConfiguration(IConfiguration? cfg)
    {
        // A null configuration leaves the current width untouched; it does not reset it to 48.
        if (cfg == null) return;
        var dav = cfg.GetSection("DavTermico");
        // An absent key gives null, which becomes 0 and fails the allowed-width test below.
        int colunasCfg = dav.GetValue<int?>("Colunas") ?? 0;
        // Only these four widths are taken as given; for example Colunas=42 is ignored and the
        // width comes from PerfilLayout instead.
        if (colunasCfg is 32 or 40 or 46 or 48)
        {
            _davColunas = colunasCfg;
            return;
        }

        // PerfilLayout defaults to 1 when absent.
        int perfil = dav.GetValue("PerfilLayout", 1); // 1 = 80mm (48), 2 = 58mm (40), 3 = 80mm Epson (46)
        // Any profile other than 2 or 3, including 0 or unknown numbers, maps to 48 columns.
        _davColunas = perfil switch
        {
            2 => 40,
            3 => 46,
            _ => 48
        };
    }

    // ── Formatação de texto ───────────────────────────────────────────────────

    /// <summary>Texto centralizado em <paramref name="largura"/> colunas.</summary>
    public static string PadCenter(string texto, int largura, char pad = ' ')
    {
        // Text already as wide as the field, or wider, is returned whole and is not truncated.
        if (texto.Length >= largura) return texto;
        int total = largura - texto.Length;
        // An odd remainder goes to the right: "ABC" in 8 columns gives total 5, so 2 pad chars on
        // the left and 3 on the right.
        int left = total / 2;
        return new string(pad, left) + texto + new string(pad, total - left);
    }

    /// <summary>Trunca o texto se passar de <paramref name="max"/> chars.</summary>
    public static string Trunc(string s, int max)
        => string.IsNullOrEmpty(s) ? "" : s.Length > max ? s.Substring(0, max) : s;

    /// <summary>
    /// Alinha à esquerda ou direita um texto dentro de uma coluna fixa.
    /// <paramref name="direita"/>=true → alinha à direita (valores monetários).
    /// </summary>
    private static string PadCol(string texto, int largura, bool direita = false)
    {
        // Text at or over the width is cut to exactly that width; shorter text is padded on the
        // chosen side.
        if (texto.Length >= largura) return Trunc(texto, largura);
        return direita ? texto.PadLeft(largura) : texto.PadRight(largura);
    }

    /// <summary>
    /// Prints two dash rules one after the other at the given width.
    /// </summary>
    private static void SeparadorDuplo(EscPos escpos, int col)
        => escpos.Separador('-', col).Separador('-', col);

    /// <summary>Formata número com duas casas decimais: 9,99.</summary>
    private static string FormatVal(decimal v, CultureInfo c)
        => v.ToString("N2", c);                  // 9,99 / 1.234,50

    /// <summary>Formata Qtd: 1 ou 1,500.</summary>
    private static string FormatQtd(decimal q)
        => q % 1m == 0 ? q.ToString("0") : q.ToString("0.000", PtBR);

    /// <summary>Formata moeda como "R$ 9,99"</summary>
    private static string FormatarMoeda(decimal valor)
        => $"R$ {FormatVal(valor, PtBR)}";

    /// <summary>
    /// Word-wraps text into lines no longer than maxColunas, breaking at the last space that fits.
    /// For example "ARROZ INTEGRAL 5KG" at 10 columns gives "ARROZ", then "INTEGRAL", then "5KG".
    /// </summary>
    private static IEnumerable<string> QuebrarTexto(string texto, int maxColunas)
    {
        // Null or blank input yields no lines, so callers print nothing for it.
        if (string.IsNullOrWhiteSpace(texto))
            yield break;

        texto = texto.Trim();
        while (texto.Length > maxColunas)
        {
            // The backward search starts at index maxColunas, so a space sitting exactly at that
            // index still counts: the piece before it is then exactly maxColunas chars.
            var corte = texto.LastIndexOf(' ', Math.Min(maxColunas, texto.Length - 1));
            // With no usable space (not found, or only at index 0) the word is hard-cut at
            // maxColunas.
            if (corte <= 0)
                corte = maxColunas;

            yield return texto.Substring(0, corte).Trim();
            // The remainder is trimmed, so the space at the break point is dropped and the next
            // line starts with a word.
            texto = texto.Substring(corte).Trim();
        }

        if (texto.Length > 0)
            yield return texto;
    }

    /// <summary>Converte emojis e símbolos comuns para texto seguro na térmica.</summary>
    private static string TxtDelivery(string? texto) =>
        TextoImpressaoProducao.ParaImpressora(texto);

    /// <summary>
    /// Bold is switched on and off around each wrapped line, so every line is bold on its own.
    /// </summary>
    private static void AppendLinhasEnvolvidas(EscPos escpos, string texto, int col, bool negrito = false)
    {
        foreach (var linha in QuebrarTexto(texto, col))
        {
            if (negrito)
                escpos.NegritoOn();
            escpos.Linha(linha);
            if (negrito)
                escpos.NegritoOff();
        }
    }

    /// <summary>
    /// Section header shared by the delivery ticket: a blank line, a dash rule, then the title in
    /// bold.
    /// </summary>
    private static void AppendSecaoDelivery(EscPos escpos, string titulo, int col)
    {
        escpos.LinhaEmBranco(1);
        escpos.Separador('-', col).NegritoOn().Linha(titulo).NegritoOff();
    }

    /// <summary>
    /// CreatedAt is parsed with the current culture. If it is missing or unparsable, today's date
    /// is joined with the raw Hora text; if Hora is also blank, the print time is used.
    /// </summary>
    private static string FormatarDataHoraPedidoDelivery(PedidoDeliveryImpressaoPedidoDto p)
    {
        if (!string.IsNullOrWhiteSpace(p.CreatedAt) && DateTime.TryParse(p.CreatedAt, out var criado))
            return criado.ToString("dd/MM/yyyy HH:mm", PtBR);
        if (!string.IsNullOrWhiteSpace(p.Hora))
            return $"{DateTime.Now:dd/MM/yyyy} {p.Hora.Trim()}";
        return DateTime.Now.ToString("dd/MM/yyyy HH:mm", PtBR);
    }

    /// <summary>
    /// The explicit Retirada flag wins. Otherwise the address summary is checked, ignoring case,
    /// for "retirada" or balcao with or without the accent; for example "Retirada no local" counts
    /// as pickup.
    /// </summary>
    private static bool EhRetiradaPedidoDelivery(PedidoDeliveryImpressaoPedidoDto p)
    {
        if (p.Retirada)
            return true;
        var resumo = p.Endereco ?? "";
        return resumo.Contains("retirada", StringComparison.OrdinalIgnoreCase)
            || resumo.Contains("balcao", StringComparison.OrdinalIgnoreCase)
            || resumo.Contains("balcão", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Texto de agendamento do pedido delivery para impressão.
    /// Usa os campos explícitos (DataAgendamento, InicioAgendamento, FimAgendamento);
    /// retorna vazio se o pedido não for agendado e esses campos estiverem vazios.
    /// </summary>
    private static string ObterTextoAgendamentoPedidoDelivery(PedidoDeliveryImpressaoPedidoDto p)
    {
        // The Agendamento flag alone is enough to print a scheduling line. It then reads just
        // "AGENDADO" when all three fields are blank.
        bool temCamposExplicitos = p.Agendamento
            || !string.IsNullOrWhiteSpace(p.DataAgendamento)
            || !string.IsNullOrWhiteSpace(p.InicioAgendamento)
            || !string.IsNullOrWhiteSpace(p.FimAgendamento);

        if (!temCamposExplicitos)
            return string.Empty;

        var data   = string.IsNullOrWhiteSpace(p.DataAgendamento)   ? "" : p.DataAgendamento.Trim();
        var inicio = string.IsNullOrWhiteSpace(p.InicioAgendamento) ? "" : p.InicioAgendamento.Trim();
        var fim    = string.IsNullOrWhiteSpace(p.FimAgendamento)    ? "" : p.FimAgendamento.Trim();

        // With date and start time, the end time is appended if present. Without a date, inicio
        // "19:00" and fim "19:30" give "AGENDADO 19:00 - 19:30".
        if (!string.IsNullOrWhiteSpace(data) && !string.IsNullOrWhiteSpace(inicio))
            return $"AGENDADO {data} {inicio}" + (string.IsNullOrWhiteSpace(fim) ? "" : $" - {fim}");
        // When only the date is present, the end time is not printed.
        if (!string.IsNullOrWhiteSpace(data))
            return $"AGENDADO {data}";
        if (!string.IsNullOrWhiteSpace(inicio))
            return $"AGENDADO {inicio}" + (string.IsNullOrWhiteSpace(fim) ? "" : $" - {fim}");

        return "AGENDADO";
    }

    /// <summary>
    /// Prints a bold label line, then the wrapped value. The value is bold and double height when
    /// destaque is true, and the formatting is reset after the value.
    /// </summary>
    private static void AppendCampoEnderecoDelivery(
        EscPos escpos,
        string rotulo,
        string? valor,
        int col,
        bool destaque = true)
    {
        // The value is cleaned before the empty test. A value that is blank after cleaning prints
        // nothing, not even its label.
        valor = TxtDelivery(valor);
        if (string.IsNullOrWhiteSpace(valor))
            return;

        escpos.NegritoOn().Linha(rotulo + ":").NegritoOff();
        if (destaque)
            escpos.NegritoOn().FonteDuplaAltura();

        foreach (var linha in QuebrarTexto(valor.Trim(), col))
            escpos.Linha(linha);

        if (destaque)
            escpos.FonteNormal().NegritoOff();
    }

    /// <summary>
    /// Prefers the structured address fields. If bairro, rua and numero are all blank, they are
    /// parsed from the summary. If they are still blank, the summary is printed as-is in bold under
    /// the section header.
    /// </summary>
    private static void AppendEnderecoEntregaDelivery(
        EscPos escpos,
        PedidoDeliveryImpressaoPedidoDto p,
        int col)
    {
        var bairro = (p.EnderecoBairro ?? "").Trim();
        var rua = (p.EnderecoRua ?? "").Trim();
        var numero = (p.EnderecoNumero ?? "").Trim();
        var referencia = (p.EnderecoReferencia ?? "").Trim();

        // Parsing runs only when all three structured parts are empty, so parsed values never mix
        // with structured ones.
        if (string.IsNullOrWhiteSpace(bairro) && string.IsNullOrWhiteSpace(rua) && string.IsNullOrWhiteSpace(numero))
            TentarExtrairEnderecoImpressao(p.Endereco, ref bairro, ref rua, ref numero);

        if (string.IsNullOrWhiteSpace(bairro) && string.IsNullOrWhiteSpace(rua) && string.IsNullOrWhiteSpace(numero))
        {
            if (!string.IsNullOrWhiteSpace(p.Endereco))
            {
                AppendSecaoDelivery(escpos, "ENTREGAR EM", col);
                AppendLinhasEnvolvidas(escpos, TxtDelivery(p.Endereco), col, true);
            }

            // The complement is printed even when the summary is empty; it then appears without
            // the ENTREGAR EM header.
            if (!string.IsNullOrWhiteSpace(referencia))
                AppendCampoEnderecoDelivery(escpos, "Complemento", referencia, col);
            return;
        }

        AppendSecaoDelivery(escpos, "ENTREGAR EM", col);
        AppendCampoEnderecoDelivery(escpos, "Bairro", bairro, col);
        AppendCampoEnderecoDelivery(escpos, "Rua", rua, col);
        AppendCampoEnderecoDelivery(escpos, "Numero", numero, col);

        if (!string.IsNullOrWhiteSpace(referencia))
            AppendCampoEnderecoDelivery(escpos, "Complemento", referencia, col);
    }

    /// <summary>
    /// Splits a summary such as "Rua A, 10 — Bairro B" on the spaced dash. The first part is split
    /// at its last comma into rua "Rua A" and numero "10", and the second part becomes the bairro.
    /// </summary>
    private static void TentarExtrairEnderecoImpressao(
        string? resumo,
        ref string bairro,
        ref string rua,
        ref string numero)
    {
        if (string.IsNullOrWhiteSpace(resumo))
            return;
        // Summaries that mention pickup are not treated as addresses.
        if (resumo.Contains("retirada", StringComparison.OrdinalIgnoreCase))
            return;

        var partes = resumo.Split(new[] { " — " }, StringSplitOptions.None);
        if (partes.Length == 0)
            return;

        var linhaPrincipal = partes[0].Trim();
        var ultimaVirgula = linhaPrincipal.LastIndexOf(',');
        // A comma at index 0 is not used as a split point. The whole first part then becomes the
        // street, but only if no street was already set.
        if (ultimaVirgula > 0)
        {
            rua = linhaPrincipal[..ultimaVirgula].Trim();
            numero = linhaPrincipal[(ultimaVirgula + 1)..].Trim();
        }
        else if (string.IsNullOrWhiteSpace(rua))
        {
            rua = linhaPrincipal;
        }

        // The neighbourhood is taken from the second part only when none was passed in.
        if (string.IsNullOrWhiteSpace(bairro) && partes.Length > 1)
            bairro = partes[1].Trim();
    }

    /// <summary>
    /// Maps numeric payment codes to names, for example "17" gives "PIX". Any other text is
    /// returned trimmed as-is, and blank input gives "Nao informado".
    /// </summary>
    private static string ResolverNomePagamentoDelivery(string? codigoOuNome)
    {
        if (string.IsNullOrWhiteSpace(codigoOuNome))
            return "Nao informado";
        var t = codigoOuNome.Trim();
        return t switch
        {
            "01" => "Dinheiro",
            "02" => "Cheque",
            "03" => "Cartao de Credito",
            "04" => "Cartao de Debito",
            "17" => "PIX",
            _ => t,
        };
    }

    /// <summary>
    /// Precedence: a display text sent with the order, then the approved flag, then the presence of
    /// any payment type (read as "to be collected on delivery"), and otherwise pending.
    /// </summary>
    private static string ResolverStatusPagamentoDeliveryImpressao(PedidoDeliveryImpressaoPedidoDto p)
    {
        if (!string.IsNullOrWhiteSpace(p.StatusPagamentoExibicao))
            return "Status: " + p.StatusPagamentoExibicao;
        if (p.PagamentoAprovado)
            return "Status: PAGO";
        if (!string.IsNullOrWhiteSpace(p.TipoPagamento))
            return "Status: A RECEBER NA ENTREGA";
        return "Status: PAGAMENTO PENDENTE";
    }

    /// <summary>
    /// Item block: bold wrapped name with a quantity prefix, a small-font price line, then the
    /// add-ons, flavours and note, each indented by two spaces.
    /// </summary>
    private static void AppendItemPedidoDeliveryEscPos(EscPos escpos, PedidoDeliveryImpressaoItemDto item, int col)
    {
        // Whole quantities print without decimals ("2x "); fractional ones print with three places
        // ("1,500x ").
        var prefQtd = FormatQtd(item.Quantidade) + "x ";
        // The name width leaves room for a 3-character prefix and never drops below 8 columns.
        var larguraNome = Math.Max(8, col - 3);
        var primeiro = true;
        foreach (var linhaNome in QuebrarTexto(TxtDelivery(item.Nome), larguraNome))
        {
            var prefixo = primeiro ? prefQtd : "   ";
            // The prefix and name together can exceed the width and are truncated. At 48 columns a
            // 45-char name line plus "1,500x " is 52 chars and is cut to 48.
            escpos.NegritoOn().Linha(Trunc(prefixo + linhaNome, col)).NegritoOff();
            primeiro = false;
        }
        escpos.FontePequena()
            .LinhaColunasLR(
                "  " + FormatarMoeda(item.ValorUnitario) + " un",
                FormatarMoeda(item.SubTotal),
                col)
            .FonteNormal();
        if (item.Adicionais != null)
        {
            foreach (var ad in item.Adicionais)
            {
                if (!string.IsNullOrWhiteSpace(ad))
                {
                    // Wrapping at col-2 and then adding a 2-space indent keeps each line within
                    // col. Null or blank entries are skipped.
                    foreach (var linhaAd in QuebrarTexto("+ " + TxtDelivery(ad), col - 2))
                        escpos.Linha("  " + linhaAd);
                }
            }
        }

        if (item.Sabores != null)
        {
            foreach (var sab in item.Sabores)
            {
                if (!string.IsNullOrWhiteSpace(sab))
                {
                    foreach (var linhaSab in QuebrarTexto("sabor: " + TxtDelivery(sab), col - 2))
                        escpos.Linha("  " + linhaSab);
                }
            }
        }
        if (!string.IsNullOrWhiteSpace(item.Observacao))
        {
            foreach (var linhaObs in QuebrarTexto("obs: " + TxtDelivery(item.Observacao), col - 2))
                escpos.Linha("  " + linhaObs);
        }

        // A blank line separates one item from the next.
        escpos.LinhaEmBranco(1);
    }

    // ── Métodos de impressão ──────────────────────────────────────────────────

    public static void AppendCabecalhoEmpresaCaixa(EscPos escpos, Emitente emit, int? colunas = null)
    {
        // The width is resolved before the null check; a null emitter makes the method print
        // nothing at all.
        int col = colunas ?? _davColunas;
        if (emit == null) return;

        // The name falls back from NomeFantasia to Nome to "EMPRESA" only on null; an empty
        // NomeFantasia prints an empty line.
        escpos
            .AlinhoCentro()
            .NegritoOn().FonteDuplaAltura()
            .Linha(Trunc(emit.NomeFantasia ?? emit.Nome ?? "EMPRESA", col))
            .FonteNormal().NegritoOff();

        if (!string.IsNullOrWhiteSpace(emit.CpfCnpj))
            escpos.Linha("CNPJ: " + emit.CpfCnpj);
        if (!string.IsNullOrWhiteSpace(emit.Ie))
            escpos.Linha("IE: " + emit.Ie);

        // Joining and trimming removes a lone comma: with both parts null, ", " becomes "," and
        // then "", so the line is skipped. Rua "X" with no Numero prints "X".
        var enderecoLinha = (emit.Rua + ", " + emit.Numero).Trim().TrimEnd(',');
        if (!string.IsNullOrWhiteSpace(enderecoLinha))
            escpos.Linha(Trunc(enderecoLinha, col));

        if (emit.Cidade != null)
            escpos.Linha(emit.Cidade.Nome + "/" + emit.Cidade.Uf);

        if (!string.IsNullOrWhiteSpace(emit.Celular))
            escpos.Linha("Fone: " + emit.Celular);

        // Resets to left alignment and adds a blank line, so callers continue on a left-aligned
        // body.
        escpos.AlinhoEsquerda().LinhaEmBranco(1);
    }

    /// <summary>
    /// Shared footer for cash slips: a dash rule, a centred operator-copy label, the branding text
    /// in small font, then the paper cut.
    /// </summary>
    private static void AppendRodapeViaOperador(EscPos escpos, int col)
    {
        escpos
            .Separador('-', col)
            .AlinhoCentro()
            .NegritoOn().Linha("* VIA DO OPERADOR *").NegritoOff()
            .FontePequena()
            .Linha(OemBranding.RodapeImpressaoCaixa)
            .FonteNormal()
            .Cortar();
    }

    /// <summary>
    /// Prints the opening slip. The timestamp is the print time taken here, not a value passed by
    /// the caller.
    /// </summary>
    public static void AppendComprovanteAberturaCaixa(
        EscPos escpos, Emitente emit,
        string operador, int numeroCaixa,
        decimal valorAbertura, string observacao = "", int? colunas = null)
    {
        int col = colunas ?? _davColunas;
        var dataHora = DateTime.Now;
        AppendCabecalhoEmpresaCaixa(escpos, emit, col);
        escpos.Separador('=', col);
        // Star padding fills the title across the width: the 17-char title in 48 columns gets 31
        // stars, 15 on the left and 16 on the right.
        escpos.NegritoOn().Linha(PadCenter("ABERTURA DE CAIXA", col, '*')).NegritoOff();
        escpos.Separador('=', col);
        escpos.LinhaColunasLR("Data/Hora:", dataHora.ToString("dd/MM/yyyy HH:mm:ss", PtBR), col);
        escpos.LinhaColunasLR("Operador.:", operador, col);
        escpos.LinhaColunasLR("Caixa Nº.:", numeroCaixa.ToString(), col);
        escpos.Separador('-', col);
        escpos.Linha("VALOR DE ABERTURA:");
        // The amount is printed large and centred, for example 150 gives "R$ 150,00". Alignment
        // goes back to left for the lines that follow.
        escpos.AlinhoCentro()
              .NegritoOn().FonteDuplaAltura()
              .Linha(valorAbertura.ToString("C", PtBR))
              .FonteNormal().NegritoOff()
              .AlinhoEsquerda();
        if (!string.IsNullOrWhiteSpace(observacao))
        {
            escpos.Separador('-', col);
            escpos.NegritoOn().Linha("Observacao:").NegritoOff();
            escpos.Linha(observacao);
        }
        AppendRodapeViaOperador(escpos, col);
    }

    /// <summary>
    /// Closing report built from DadosFechamentoCaixa: box info, sales per payment form, total
    /// sales, cash added, cash withdrawn, then the system count against the operator count.
    /// </summary>
    public static void AppendComprovanteFechamentoCaixa(
        EscPos escpos, Emitente emit, DadosFechamentoCaixa dados, int? colunas = null)
    {
        int col = colunas ?? _davColunas;
        AppendCabecalhoEmpresaCaixa(escpos, emit, col);
        escpos.Separador('=', col);
        escpos.NegritoOn().Linha(PadCenter("FECHAMENTO DE CAIXA", col, '*')).NegritoOff();
        escpos.Separador('=', col);
        escpos.NegritoOn().Linha(PadCenter("INFORMACOES DO CAIXA", col, ' ')).NegritoOff();
        escpos.Separador('-', col);
        escpos.LinhaColunasLR("COD. CAIXA.:", dados.NumeroCaixa.ToString(), col);
        // The name is truncated to col-12 to leave room for the 12-character label.
        escpos.LinhaColunasLR("FUNCIONARIO:", Trunc(dados.Operador, col - 12), col);
        escpos.LinhaColunasLR("DT ABERTURA:", dados.DataAbertura.ToString("dd/MM/yyyy HH:mm:ss", PtBR), col);
        escpos.LinhaColunasLR("DT FECHAM..:", dados.DataFechamento.ToString("dd/MM/yyyy HH:mm:ss", PtBR), col);
        escpos.LinhaColunasLR("VL ABERTURA:", dados.ValorAbertura.ToString("C", PtBR), col);
        escpos.LinhaColunasLR("STATUS......:", "FECHADO", col);
        escpos.Separador('-', col);
        escpos.NegritoOn().Linha(PadCenter("VENDAS DO DIA", col, ' ')).NegritoOff();
        escpos.Separador('-', col);
        // A null or empty payment list prints a centred notice instead of per-form lines.
        if (dados.FormasPagamento == null || dados.FormasPagamento.Count == 0)
            escpos.AlinhoCentro().Linha("Nenhuma venda registrada").AlinhoEsquerda();
        else
            foreach (var (nome, valor) in dados.FormasPagamento)
                escpos.LinhaColunasLR(nome.ToUpper() + ":", valor.ToString("C", PtBR), col);
        escpos.Separador('-', col);
        escpos.NegritoOn().LinhaColunasLR("TOTAL VENDAS:", dados.TotalVendas.ToString("C", PtBR), col).NegritoOff();
        escpos.Separador('-', col);
        escpos.NegritoOn().Linha(PadCenter("SUPRIMENTO DE CAIXA", col, ' ')).NegritoOff();
        escpos.Separador('-', col);
        escpos.LinhaColunasLR("TOTAL SUPRIMENTO:", dados.TotalSuprimento.ToString("C", PtBR), col);
        escpos.Separador('-', col);
        escpos.NegritoOn().Linha(PadCenter("SANGRIA DE CAIXA", col, ' ')).NegritoOff();
        escpos.Separador('-', col);
        escpos.LinhaColunasLR("TOTAL SANGRIA:", dados.TotalSangria.ToString("C", PtBR), col);
        escpos.Separador('-', col);
        escpos.NegritoOn().Linha(PadCenter("RESULT. FECHAMENTO DINHEIRO", col, ' ')).NegritoOff();
        escpos.Separador('-', col);
        escpos.LinhaColunasLR("VL SISTEMA.:", dados.ValorDinheiroSistema.ToString("C", PtBR), col);
        escpos.LinhaColunasLR("VL OPERADOR:", dados.ValorDinheiroInformadoOperador.ToString("C", PtBR), col);
        var divStr = dados.DivergenciaDinheiro.ToString("C", PtBR);
        escpos.NegritoOn();
        // A non-zero divergence, positive or negative, is printed as one emphasised line wrapped
        // in asterisks. A zero divergence uses the usual label/value layout.
        if (dados.DivergenciaDinheiro != 0)
            escpos.Linha("DIVERGENCIA: *** " + divStr + " ***");
        else
            escpos.LinhaColunasLR("DIVERGENCIA:", divStr, col);
        escpos.NegritoOff();
        escpos.Separador('=', col);
        // The footer is written inline rather than through AppendRodapeViaOperador, so it follows
        // an '=' rule without the extra dash rule.
        escpos.AlinhoCentro().NegritoOn().Linha("* VIA DO OPERADOR *").NegritoOff()
              .FontePequena().Linha(OemBranding.RodapeImpressaoCaixa).FonteNormal().Cortar();
    }

    /// <summary>
    /// Slip for a cash movement. The tipo text is both the star banner and part of the amount
    /// label; for example "SANGRIA" gives "VALOR DE SANGRIA:".
    /// </summary>
    public static void AppendComprovanteMovimentoCaixa(
        EscPos escpos, Emitente emit, string tipo,
        string operador, int numeroCaixa, decimal valor, string observacao = "", int? colunas = null)
    {
        int col = colunas ?? _davColunas;
        var dataHora = DateTime.Now;
        AppendCabecalhoEmpresaCaixa(escpos, emit, col);
        escpos.Separador('=', col);
        escpos.NegritoOn().Linha(PadCenter(tipo, col, '*')).NegritoOff();
        escpos.Separador('=', col);
        escpos.LinhaColunasLR("Data/Hora:", dataHora.ToString("dd/MM/yyyy HH:mm:ss", PtBR), col);
        escpos.LinhaColunasLR("Operador.:", operador, col);
        escpos.LinhaColunasLR("Caixa Nº.:", numeroCaixa.ToString(), col);
        escpos.Separador('-', col);
        escpos.Linha("VALOR DE " + tipo + ":");
        escpos.AlinhoCentro()
              .NegritoOn().FonteDuplaAltura()
              .Linha(valor.ToString("C", PtBR))
              .FonteNormal().NegritoOff()
              .AlinhoEsquerda();
        if (!string.IsNullOrWhiteSpace(observacao))
        {
            escpos.Separador('-', col);
            escpos.NegritoOn().Linha("Observacao:").NegritoOff();
            escpos.Linha(observacao);
        }
        AppendRodapeViaOperador(escpos, col);
    }

    // ── Cupom Não Fiscal ──────────────────────────────────────────────────────

    /// <summary>
    /// Cupom não fiscal a partir do DTO do servidor (colunas configuradas; ESC/POS via <see cref="EscPos"/>).
    /// </summary>
    public static void AppendCupomNaoFiscalEscPos(
    EscPos escpos, CupomNaoFiscalDTO d, Emitente emit, int? colunas = null)
    {
        // Sale coupon: header, title, sale data, item lines, totals breakdown, payments or
        // installments, notes, then the thank-you footer and cut.
        int col = colunas ?? _davColunas;
        AppendCabecalhoEmpresaCaixa(escpos, emit, col);
        escpos.Separador('=', col);
        // The title is truncated and centred in col-2 columns while double height is active.
        escpos.AlinhoCentro().NegritoOn().FonteDuplaAltura()
              .Linha(PadCenter(Trunc(d.Titulo ?? "COMPROVANTE DE VENDA", col - 2), col - 2, ' '))
              .FonteNormal().NegritoOff().AlinhoEsquerda();
        escpos.Separador('=', col);
        escpos.LinhaColunasLR("Data/Hora:", d.DataVenda.ToString("dd/MM/yyyy HH:mm:ss", PtBR), col);
        escpos.LinhaColunasLR("Nº Cupom :", d.CodigoVenda ?? "", col);
        if (!string.IsNullOrWhiteSpace(d.ClienteNome))
            escpos.LinhaColunasLR("Cliente  :", Trunc(d.ClienteNome, col - 11), col);
        if (!string.IsNullOrWhiteSpace(d.VendedorNome))
            escpos.LinhaColunasLR("Atendente:", Trunc(d.VendedorNome, col - 11), col);
        escpos.Separador('-', col);
        // Each item takes two lines: the truncated name, then "qty x unit price" with the
        // subtotal.
        foreach (var it in d.Itens)
        {
            escpos.Linha(Trunc(it.ProdutoNome ?? "", col));
            var linha = FormatQtd(it.Quantidade) + " x " + FormatVal(it.ValorUnitario, PtBR);
            escpos.LinhaColunasLR(linha, FormatVal(it.Subtotal, PtBR), col);
        }
        escpos.Separador('-', col);
        escpos.LinhaColunasLR("Qtd de itens:", d.Itens.Count.ToString(), col);
        // When the DTO has no positive subtotal, it is derived from the total. Total 95, discount
        // 10 and service fee 5 give 95 + 10 - 0 - 5 - 0 = 100.
        var subtotalCupom = d.Subtotal > 0
            ? d.Subtotal
            : d.Total + d.Desconto - d.Acrescimo - d.TaxaServico - d.TaxaEntrega;
        escpos.LinhaColunasLR("Subtotal:", FormatVal(subtotalCupom, PtBR), col);
        if (d.Desconto > 0)
            escpos.LinhaColunasLR("Desconto:", "- " + FormatVal(d.Desconto, PtBR), col);
        if (d.Acrescimo > 0)
            escpos.LinhaColunasLR("Acrescimo:", "+ " + FormatVal(d.Acrescimo, PtBR), col);
        if (d.TaxaServico > 0)
            escpos.LinhaColunasLR("Taxa Servico:", "+ " + FormatVal(d.TaxaServico, PtBR), col);
        if (d.TaxaEntrega > 0)
            escpos.LinhaColunasLR("Taxa Entrega:", "+ " + FormatVal(d.TaxaEntrega, PtBR), col);
        escpos.NegritoOn().LinhaColunasLR("TOTAL:", FormatVal(d.Total, PtBR), col).NegritoOff();
        escpos.Separador('-', col);
        // Itemised payments win; change is printed only in that branch. Otherwise a summary text,
        // if any, is shown with the whole total.
        if (d.Pagamentos != null && d.Pagamentos.Count > 0)
        {
            escpos.NegritoOn().Linha("PAGAMENTO").NegritoOff();
            foreach (var p in d.Pagamentos)
                escpos.LinhaColunasLR(Trunc(p.TipoPagamentoNome ?? "Pagamento", col - 12), "R$ " + FormatVal(p.Valor, PtBR), col);
            if (d.Troco > 0)
                escpos.LinhaColunasLR("Troco:", FormatVal(d.Troco, PtBR), col);
        }
        else if (!string.IsNullOrWhiteSpace(d.FormaPgtoResumo))
            escpos.LinhaColunasLR(Trunc(d.FormaPgtoResumo, col - 12), "R$ " + FormatVal(d.Total, PtBR), col);
        if (d.Parcelas != null && d.Parcelas.Count > 0)
        {
            escpos.Separador('-', col).NegritoOn().Linha("PARCELAS").NegritoOff();
            foreach (var p in d.Parcelas)
                escpos.LinhaColunasLR($"{p.Numero:D2}x {p.Vencimento:dd/MM/yyyy}", FormatVal(p.Valor, PtBR), col);
        }
        if (!string.IsNullOrWhiteSpace(d.Observacoes))
        {
            escpos.Separador('-', col);
            // Truncating to col-5 keeps "Obs: " plus the note within one line.
            escpos.Linha("Obs: " + Trunc(d.Observacoes, col - 5));
        }
        escpos.Separador('=', col).AlinhoCentro().NegritoOn().Linha("* OBRIGADO, VOLTE SEMPRE! *").NegritoOff()
              .FontePequena();
        if (!string.IsNullOrWhiteSpace(d.ObservacaoRodape))
            escpos.Linha(Trunc(d.ObservacaoRodape, col));
        // Two blank lines are fed before the cut.
        escpos.Linha(Trunc(OemBranding.RodapeCupom, col))
              .FonteNormal().AlinhoEsquerda().LinhaEmBranco(1).LinhaEmBranco(1).Cortar();
    }

    /// <summary>
    /// Delivery copy of a sale: it keeps the sale data and adds the customer document and the
    /// wrapped address. Totals are reduced to item count, discount and total, with no payment
    /// section.
    /// </summary>
    public static void AppendCupomEntregaEscPos(
        EscPos escpos, CupomNaoFiscalDTO d, Emitente emit, int? colunas = null)
    {
        int col = colunas ?? _davColunas;
        AppendCabecalhoEmpresaCaixa(escpos, emit, col);
        escpos.Separador('=', col);
        escpos.AlinhoCentro().NegritoOn().FonteDuplaAltura()
              .Linha(PadCenter(Trunc("CUPOM DE ENTREGA", col - 2), col - 2, ' '))
              .FonteNormal().NegritoOff().AlinhoEsquerda();
        escpos.Separador('=', col);
        escpos.LinhaColunasLR("Data/Hora:", d.DataVenda.ToString("dd/MM/yyyy HH:mm:ss", PtBR), col);
        escpos.LinhaColunasLR("Nº Cupom :", d.CodigoVenda ?? "", col);
        if (!string.IsNullOrWhiteSpace(d.ClienteNome))
            escpos.NegritoOn().Linha(Trunc("Cliente: " + d.ClienteNome, col)).NegritoOff();
        if (!string.IsNullOrWhiteSpace(d.ClienteCpfCnpj))
            escpos.Linha(Trunc("CPF/CNPJ: " + d.ClienteCpfCnpj, col));
        // Unlike the name, the address is wrapped over several lines rather than truncated.
        if (!string.IsNullOrWhiteSpace(d.ClienteEndereco))
            AppendLinhasEnvolvidas(escpos, "End.: " + d.ClienteEndereco, col);
        escpos.Separador('-', col);
        foreach (var it in d.Itens)
        {
            escpos.Linha(Trunc(it.ProdutoNome ?? "", col));
            var linha = FormatQtd(it.Quantidade) + " x " + FormatVal(it.ValorUnitario, PtBR);
            escpos.LinhaColunasLR(linha, FormatVal(it.Subtotal, PtBR), col);
        }
        escpos.Separador('-', col);
        escpos.LinhaColunasLR("Qtd de itens:", d.Itens.Count.ToString(), col);
        if (d.Desconto > 0)
            escpos.LinhaColunasLR("Desconto:", "- " + FormatVal(d.Desconto, PtBR), col);
        escpos.NegritoOn().LinhaColunasLR("TOTAL:", FormatVal(d.Total, PtBR), col).NegritoOff();
        if (!string.IsNullOrWhiteSpace(d.Observacoes))
        {
            escpos.Separador('-', col);
            escpos.Linha("Obs: " + Trunc(d.Observacoes, col - 5));
        }
        escpos.Separador('=', col).AlinhoCentro().NegritoOn().Linha("* OBRIGADO, VOLTE SEMPRE! *").NegritoOff()
              .FontePequena();
        if (!string.IsNullOrWhiteSpace(d.ObservacaoRodape))
            escpos.Linha(Trunc(d.ObservacaoRodape, col));
        escpos.Linha(Trunc(OemBranding.RodapeCupom, col))
              .FonteNormal().AlinhoEsquerda().LinhaEmBranco(1).LinhaEmBranco(1).Cortar();
    }

    /// <summary>80mm ≈ 48 colunas — alinhado ao cupom não fiscal e ao DAV.</summary>
    public static void AppendOrcamento80mm(EscPos escpos, Orcamento orcamento, int? colunas = null)
    {
        // Quote layout with no company header; the width is used for rules and label/value lines.
        int c = colunas ?? _davColunas;
        // A blank customer name prints as "Consumidor Final".
        var cliente = string.IsNullOrWhiteSpace(orcamento.ClienteNome) ? "Consumidor Final" : orcamento.ClienteNome;
        escpos.AlinhoCentro().NegritoOn().FonteDuplaAltura()
              .Linha(PadCenter("ORCAMENTO DE VENDA", c, ' '))
              .FonteNormal().NegritoOff().AlinhoEsquerda()
              .Separador('=', c)
              .FontePequena()
              .LinhaColunasLR("Nr:", orcamento.NumeroFormatado, c)
              .LinhaColunasLR("Data:", orcamento.DataFormatada, c)
              .LinhaColunasLR("Cliente:", Trunc(cliente, c - 10), c);
        if (!string.IsNullOrWhiteSpace(orcamento.Observacao))
            escpos.LinhaColunasLR("Obs:", Trunc(orcamento.Observacao, c - 6), c);

        escpos.Separador('-', c);
        // This fixed header is 48 characters and matches the fixed item row below, whatever the
        // configured width.
        escpos.Linha("ITEM DESCRICAO              QTD   UNIT     TOTAL");
        escpos.Separador('-', c);
        var idx = 1;
        foreach (var it in orcamento.Itens)
        {
            // The row is 3 + 2 + 21 + 1 + 4 + 1 + 7 + 1 + 8 = 48 chars. PadLeft never truncates,
            // so a long number widens the row. Rows print in the small font set above and reset
            // after the loop.
            var nomeP = Trunc(it.ProdutoNome, 21).PadRight(21);
            var qSt = it.Quantidade.ToString("G4", PtBR).PadLeft(4);
            var uSt = it.ValorUnitario.ToString("F2", PtBR).PadLeft(7);
            var tSt = it.SubTotalLiquido.ToString("F2", PtBR).PadLeft(8);
            escpos.Linha($"{idx,3}. {nomeP} {qSt} {uSt} {tSt}");
            idx++;
        }

        escpos.Separador('-', c).FonteNormal();
        if (orcamento.Desconto > 0m)
            escpos.LinhaColunasLR("Desconto:", orcamento.Desconto.ToString("C", PtBR), c);
        if (orcamento.Acrescimo > 0m)
            escpos.LinhaColunasLR("Acrescimo:", orcamento.Acrescimo.ToString("C", PtBR), c);
        escpos.NegritoOn().LinhaColunasLR("TOTAL:", orcamento.TotalFormatado, c).NegritoOff();
        escpos.Separador('-', c).AlinhoCentro().FontePequena()
              .Linha("Obrigado pela preferencia!")
              .FonteNormal().Cortar();
    }

    /// <summary>
    /// Comprovante de pedido delivery para impressora térmica, na largura configurada.
    ///
    /// Textos (empresa, cliente, endereço, produto, adicional, observação) passam por
    /// <c>TxtDelivery</c>, que destaca emojis.
    ///
    /// FONTE ALTURA DUPLA:
    ///   nome da empresa, número do pedido, tipo/agendamento, campos do endereço e total.
    ///
    /// Estrutura do cupom:
    ///   ① Empresa            ②  PEDIDO #X + data/hora  ④  TIPO + AGENDADO
    ///   ⑤ Cliente            ⑥  Entrega (se não for retirada)
    ///   ⑦ Itens              ⑧  Totais             ⑨  Pagamento + Status
    ///   ⑪ Observação         ⑫  Rodapé + Cortar
    /// </summary>
    public static void AppendPedidoDeliveryEscPos(EscPos escpos, PedidoDeliveryImpressaoResponse dados)
    {
        // Always uses the configured width; this method has no colunas override.
        var col = ColunasAtual;
        // A missing company or order is replaced by an empty DTO, so every section can run and
        // just skips its blank fields.
        var emp = dados.Empresa ?? new PedidoDeliveryImpressaoEmpresaDto();
        var p   = dados.Pedido  ?? new PedidoDeliveryImpressaoPedidoDto();
        var itens = p.Itens ?? new List<PedidoDeliveryImpressaoItemDto>();
        bool ehRetirada = EhRetiradaPedidoDelivery(p);
        // A null or non-positive sequence number prints as "PEDIDO #?".
        var numero = p.NumeroSequencial is > 0 ? p.NumeroSequencial.Value.ToString() : "?";

        // ① Cabeçalho do estabelecimento
        escpos.AlinhoCentro();
        if (!string.IsNullOrWhiteSpace(emp.Nome))
            escpos.NegritoOn().FonteDuplaAltura().Linha(Trunc(TxtDelivery(emp.Nome), col)).FonteNormal().NegritoOff();
        // Builds the company address with the same comma trimming as the cash header and appends
        // the neighbourhood after " - ".
        var endEmpLinha = TxtDelivery((emp.Rua + ", " + emp.Numero).Trim().TrimEnd(','));
        if (!string.IsNullOrWhiteSpace(emp.Bairro))
        {
            var bairro = TxtDelivery(emp.Bairro);
            endEmpLinha = string.IsNullOrWhiteSpace(endEmpLinha) ? bairro : endEmpLinha + " - " + bairro;
        }
        if (!string.IsNullOrWhiteSpace(endEmpLinha))
            escpos.FontePequena().Linha(Trunc(endEmpLinha, col)).FonteNormal();

        escpos.Separador('=', col);

        // ② Número em fonte dupla
        escpos
            .NegritoOn().FonteDuplaAltura()
            .Linha("PEDIDO #" + numero)
            .FonteNormal().NegritoOff()
            .Linha(FormatarDataHoraPedidoDelivery(p));

        escpos.Separador('=', col);

        // ④ Tipo do pedido em fonte dupla
        escpos.NegritoOn().FonteDuplaAltura()
              .Linha(ehRetirada ? "RETIRADA NO BALCAO" : "ENTREGA")
              .FonteNormal().NegritoOff();

        string agTexto = ObterTextoAgendamentoPedidoDelivery(p);
        if (!string.IsNullOrWhiteSpace(agTexto))
        {
            escpos.NegritoOn().FonteDuplaAltura()
                  .Linha(agTexto)
                  .FonteNormal().NegritoOff();
        }

        escpos.Separador('=', col).AlinhoEsquerda();

        // ⑤ Cliente — nome em negrito
        AppendSecaoDelivery(escpos, "CLIENTE", col);
        if (!string.IsNullOrWhiteSpace(p.ClienteNome))
            AppendLinhasEnvolvidas(escpos, TxtDelivery(p.ClienteNome), col, negrito: true);

        if (!string.IsNullOrWhiteSpace(p.ClienteTelefone))
            escpos.Linha(ClienteFormatacao.FormatarTelefone(p.ClienteTelefone));

        // ⑥ Endereço de entrega
        if (!ehRetirada)
            AppendEnderecoEntregaDelivery(escpos, p, col);

        // ⑦ Itens — nome de cada item em negrito dentro de AppendItemPedidoDeliveryEscPos
        int qtdItens = itens.Count > 0 ? itens.Count : p.QtdItens;
        // When no item list was sent, the count comes from QtdItens, and the placeholder line
        // below shows that details are missing.
        AppendSecaoDelivery(escpos, $"ITENS ({qtdItens})", col);
        // The sum of item subtotals is used only for the Subtotal line; the TOTAL shown is the
        // order's own ValorTotal.
        decimal subtotalItens = 0m;
        foreach (var item in itens)
        {
            AppendItemPedidoDeliveryEscPos(escpos, item, col);
            subtotalItens += item.SubTotal;
        }
        if (itens.Count == 0 && qtdItens > 0)
            escpos.Linha("(itens nao detalhados)");

        // ⑧ Totais
        escpos.Separador('-', col);
        // The subtotal is shown only when a delivery fee or discount makes it differ from a plain
        // item list.
        if (subtotalItens > 0 && (p.ValorEntrega > 0 || p.Desconto > 0))
            escpos.LinhaColunasLR("Subtotal", FormatarMoeda(subtotalItens), col);
        if (p.ValorEntrega > 0)
            escpos.LinhaColunasLR("Taxa entrega", FormatarMoeda(p.ValorEntrega), col);
        if (p.Desconto > 0)
            escpos.LinhaColunasLR("Desconto", "- " + FormatarMoeda(p.Desconto), col);
        escpos.Separador('-', col);
        escpos.NegritoOn().FonteDuplaAltura()
              .LinhaColunasLR("TOTAL", FormatarMoeda(p.ValorTotal), col)
              .FonteNormal().NegritoOff();

        // ⑨ Pagamento
        AppendSecaoDelivery(escpos, "PAGAMENTO", col);
        escpos.NegritoOn().Linha(TxtDelivery(ResolverNomePagamentoDelivery(p.TipoPagamento))).NegritoOff();
        // Whether change lines appear is decided by ExibirTrocoPara. With TrocoPara 100 and total
        // 72,50, "Levar de troco" shows R$ 27,50.
        if (PedidoDeliveryResumoDto.ExibirTrocoPara(p.TrocoPara, p.ValorTotal))
        {
            escpos.LinhaColunasLR("Troco para", FormatarMoeda(p.TrocoPara), col);
            escpos.LinhaColunasLR("Levar de troco", FormatarMoeda(p.TrocoPara - p.ValorTotal), col);
        }
        escpos.Linha(TxtDelivery(ResolverStatusPagamentoDeliveryImpressao(p)));

        // ⑪ Observação
        if (!string.IsNullOrWhiteSpace(p.Observacao))
        {
            AppendSecaoDelivery(escpos, "OBS DO PEDIDO", col);
            AppendLinhasEnvolvidas(escpos, TxtDelivery(p.Observacao), col);
        }

        // ⑫ Rodapé + Cortar
        escpos
            .Separador('=', col)
            .AlinhoCentro()
            .FontePequena()
            .Linha("Via cozinha / expedicao")
            .Linha(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", PtBR))
            .FonteNormal()
            .LinhaEmBranco(1)
            .Cortar()
            .AlinhoEsquerda();
    }
}

/*
 * Builds ESC/POS tickets for the waiter app and sends them to named printers. ConfirmarEImprimir
 * reserves a comanda's pending items through GarcomDb, groups them by production printer and
 * prints one ticket per group. ImprimirContaCliente and ImprimirComprovantePagamento share
 * Cabecalho for the header and item list, and LinhaValor for right-aligned money lines. Every
 * print goes through Imprimir, which turns an exception into false, so a printer problem ends up
 * in the result instead of being thrown. Printed dates are the machine's local time when the
 * ticket is built.
 */
using System.Globalization;

namespace PDV.Garcom;

/// <summary>
/// Impressões do app do garçom em ESC/POS (80 mm): tickets de produção por impressora, conta do
/// cliente e comprovante de pagamento na impressora da conta.
/// </summary>
internal static class GarcomImpressao
{
    /// <summary>
    /// pt-BR formatting gives comma decimals and dot thousands: 1234.5 with N2 prints 1.234,50.
    /// </summary>
    private static readonly CultureInfo Br = new("pt-BR");
    private const int Colunas = EscPos.COLUNAS_80MM;

    /// <summary>
    /// Reserva os itens ainda não enviados (enviado_cozinha = 1) e imprime um ticket por impressora
    /// de produção. Itens de produto sem impressora de produção são enviados sem ticket.
    /// </summary>
    public static ResultadoImpressaoGarcom ConfirmarEImprimir(GarcomDb db, int comandaId, string garcomNome)
    {
        var com = db.BuscarComanda(comandaId);
        // A missing comanda and any status other than 1 are both refused with the closed-comanda
        // message, before anything is reserved.
        if (com == null || com.Status != 1)
            return new ResultadoImpressaoGarcom { Ok = false, Mensagem = GarcomDb.MsgComandaEncerrada };

        // Reservation comes before printing, so the returned items count as sent even if a ticket
        // later fails; the failure message built below says so instead of undoing the reservation.
        var itens = db.ReservarItensPendentesImpressao(com.Id);
        if (itens.Count == 0)
            return new ResultadoImpressaoGarcom { Ok = true, Mensagem = "Nenhum item novo para enviar." };

        // tamanhoFonte picks the item font in the switch below; espacamento is the number of blank
        // lines after each item, and none are added when it is zero or less.
        var (tamanhoFonte, espacamento) = db.ObterConfigImpressaoProducao();
        var imprimirCliente = db.ImprimirClienteProducao();
        var impressos = new List<string>();
        var falhas = new List<string>();

        // Items with an empty printer are left out of every ticket but still counted in
        // itens.Count: with 3 items, 1 of them without a printer, the message still reports 3.
        foreach (var grupo in itens.Where(i => i.Impressora.Length > 0).GroupBy(i => i.Impressora))
        {
            var esc = new EscPos().AlinhoCentro().NegritoOn().FonteDupla()
                .Linha(TextoImpressaoProducao.Normalizar(com.MesaNome != null ? "Mesa " + com.MesaNome : "Comanda " + com.ComandaNumero))
                .FonteNormal();
            // Only the first item's printer name is used as the sector heading for the whole
            // group.
            var nomeSetor = grupo.First().ImpressoraNome;
            if (nomeSetor.Length > 0) esc.Linha(TextoImpressaoProducao.Normalizar(nomeSetor));
            esc.NegritoOff().AlinhoEsquerda()
                .Linha(TextoImpressaoProducao.Normalizar($"Comanda: {com.ComandaNumero}  Garçom: {garcomNome}"))
                .Linha(DateTime.Now.ToString("dd/MM/yyyy HH:mm", Br));
            // The client line needs both the setting turned on and a non-blank name.
            if (imprimirCliente && !string.IsNullOrWhiteSpace(com.ClienteNome))
                esc.Linha(TextoImpressaoProducao.Normalizar("Cliente: " + com.ClienteNome));
            esc.Separador();

            foreach (var item in grupo)
            {
                // 1 is double height, 2 is double size and 3 is small; 0 and any other value fall
                // back to normal.
                switch (tamanhoFonte)
                {
                    case 1: esc.FonteDuplaAltura(); break;
                    case 2: esc.FonteDupla(); break;
                    case 3: esc.FontePequena(); break;
                    default: esc.FonteNormal(); break;
                }
                // Quantity drops trailing zeros and keeps at most three decimals: 2 prints 2, and
                // 1.5 prints 1,5.
                esc.Linha(TextoImpressaoProducao.Normalizar($"{item.Quantidade.ToString("0.###", Br)} x {item.ProdutoNome}"));
                foreach (var s in item.SaboresLinhas) esc.Linha("   " + TextoImpressaoProducao.Normalizar(s));
                if (!string.IsNullOrWhiteSpace(item.PontoCarne))
                    esc.Linha("   " + TextoImpressaoProducao.Normalizar("Ponto: " + item.PontoCarne));
                foreach (var a in item.Adicionais) esc.Linha("   + " + TextoImpressaoProducao.Normalizar(a.Nome));
                if (!string.IsNullOrWhiteSpace(item.Observacao))
                    esc.Linha("   " + TextoImpressaoProducao.Normalizar("Obs: " + item.Observacao));
                // Resetting after each item keeps the item font out of the blank spacing lines and
                // the closing separator.
                esc.FonteNormal();
                if (espacamento > 0) esc.LinhaEmBranco(espacamento);
            }

            esc.Separador().Cortar();
            (Imprimir(esc, grupo.Key) ? impressos : falhas).Add(grupo.Key);
        }

        // A failure decides the message whenever there is one. Ok stays true even then, and
        // Impresso is true only when something printed and nothing failed. A comanda whose items
        // all lack a printer gets Impresso false with no failures.
        var mensagem = falhas.Count > 0
            ? $"Itens enviados, mas a impressão falhou em: {string.Join(", ", falhas)}."
            : impressos.Count > 0
                ? $"{itens.Count} item(ns) enviado(s) e impresso(s)."
                : $"{itens.Count} item(ns) enviado(s) (sem impressora de produção).";
        return new ResultadoImpressaoGarcom
        {
            Ok = true,
            Impresso = impressos.Count > 0 && falhas.Count == 0,
            Impressos = impressos,
            Falhas = falhas,
            Mensagem = mensagem
        };
    }

    /// <summary>Conta do cliente (pedir conta): itens, taxa, total, parciais e o restante.</summary>
    public static ResultadoImpressaoGarcom ImprimirContaCliente(GarcomDb db, int comandaId, string garcomNome, string impressora)
    {
        if (string.IsNullOrWhiteSpace(impressora)) return SemImpressoraConta();
        var com = db.BuscarComanda(comandaId);
        // Unlike ConfirmarEImprimir, this prints a comanda of any status.
        if (com == null)
            return new ResultadoImpressaoGarcom { Mensagem = "Comanda não encontrada para imprimir." };

        var esc = Cabecalho("CONTA DO CLIENTE", com, garcomNome);
        esc.Linha(LinhaValor("Subtotal:", com.Subtotal));
        // The percent uses 0.##: 10 prints 10, and 12.5 prints 12,5.
        if (com.TaxaAtiva && com.Taxa > 0)
            esc.Linha(LinhaValor($"Taxa de serviço ({com.PercentualTaxa.ToString("0.##", Br)}%):", com.Taxa));
        esc.NegritoOn().Linha(LinhaValor("TOTAL:", com.TotalLiquido)).NegritoOff();

        var parciais = db.BuscarPagamentosParciais(com.Id);
        if (parciais.Count > 0)
        {
            esc.Linha("Pagamentos parciais:");
            foreach (var p in parciais) esc.Linha(LinhaValor("  " + p.TipoPagamentoNome, p.Valor));
            // RESTANTE is clamped at zero: a total of 100,00 with 120,00 paid prints 0,00.
            esc.Linha(LinhaValor("Pago:", com.PagoParcial))
                .NegritoOn().Linha(LinhaValor("RESTANTE:", Math.Max(0m, com.TotalLiquido - com.PagoParcial))).NegritoOff();
        }

        esc.Separador('=').AlinhoCentro().Linha("Obrigado pela preferência!").Cortar();
        return Resultado(Imprimir(esc, impressora), impressora);
    }

    /// <summary>Comprovante da finalização feita pelo garçom (a mesa já está fechada).</summary>
    public static ResultadoImpressaoGarcom ImprimirComprovantePagamento(FinalizacaoMesaResultado res, string garcomNome, string impressora)
    {
        if (string.IsNullOrWhiteSpace(impressora)) return SemImpressoraConta();

        // Header and items come from res.Comanda, but TOTAL uses res.TotalConta and the tax line
        // uses res.Taxa, so the finalization figures are printed rather than the comanda's own
        // total.
        var esc = Cabecalho("COMPROVANTE DE PAGAMENTO", res.Comanda, garcomNome);
        esc.Linha(LinhaValor("Subtotal:", res.Comanda.Subtotal));
        if (res.Taxa > 0) esc.Linha(LinhaValor("Taxa de serviço:", res.Taxa));
        esc.NegritoOn().Linha(LinhaValor("TOTAL:", res.TotalConta)).NegritoOff();
        if (res.JaPago > 0) esc.Linha(LinhaValor("Já pago (parciais):", res.JaPago));
        esc.Separador();
        foreach (var p in res.Pagamentos) esc.Linha(LinhaValor(p.Forma, p.Valor));
        if (res.Troco > 0) esc.NegritoOn().Linha(LinhaValor("TROCO:", res.Troco)).NegritoOff();

        esc.Separador('=').AlinhoCentro().Linha("Obrigado pela preferência!").Cortar();
        return Resultado(Imprimir(esc, impressora), impressora);
    }

    /// <summary>Título, mesa/comanda, cliente, garçom, data e a lista de itens com valores.</summary>
    private static EscPos Cabecalho(string titulo, ComandaDto com, string garcomNome)
    {
        // A comanda without a table prints Avulsa in place of the table name.
        var esc = new EscPos().AlinhoCentro().NegritoOn().Linha(titulo).NegritoOff().AlinhoEsquerda()
            .Separador('=')
            .Linha($"Mesa: {com.MesaNome ?? "Avulsa"}   Comanda: {com.ComandaNumero}");
        if (!string.IsNullOrWhiteSpace(com.ClienteNome)) esc.Linha("Cliente: " + com.ClienteNome);
        esc.Linha("Garçom: " + garcomNome)
            .Linha("Data: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm", Br))
            .Separador();
        foreach (var item in com.Itens)
        {
            // Item lines go through LinhaValor, so a long product name is cut to fit before the
            // subtotal.
            esc.Linha(LinhaValor($"{item.Quantidade.ToString("0.###", Br)}x {item.ProdutoNome}", item.SubTotal));
            if (!string.IsNullOrWhiteSpace(item.Observacao)) esc.Linha("   Obs: " + item.Observacao);
        }
        return esc.Separador();
    }

    /// <summary>Texto à esquerda e valor à direita na largura do papel; o texto é cortado se faltar espaço.</summary>
    private static string LinhaValor(string texto, decimal valor)
    {
        // Example: 1234.5 gives v = " R$ 1.234,50", which is 12 characters, so the text gets
        // Colunas − 12 columns and is cut if longer or padded with spaces if shorter.
        var v = " R$ " + valor.ToString("N2", Br);
        var largura = Colunas - v.Length;
        if (texto.Length > largura) texto = texto[..largura];
        return texto.PadRight(largura) + v;
    }

    /// <summary>Erro do spooler (ou da biblioteca ausente) conta como falha de impressão, sem derrubar a requisição.</summary>
    private static bool Imprimir(EscPos esc, string impressora)
    {
        try
        {
            // esc.Imprimir can report a failure by returning false or by throwing; both cases end
            // up as false here.
            return esc.Imprimir(impressora);
        }
        catch (Exception ex)
        {
            GarcomLog.Error($"Falha ao imprimir em '{impressora}'", ex);
            return false;
        }
    }

    private static ResultadoImpressaoGarcom SemImpressoraConta() =>
        new() { Mensagem = "Impressora da conta não configurada no PDV." };

    /// <summary>
    /// One-printer outcome: the printer name goes into Impressos on success or into Falhas on
    /// failure, and the message is empty on success.
    /// </summary>
    private static ResultadoImpressaoGarcom Resultado(bool impresso, string impressora) => new()
    {
        Ok = impresso,
        Impresso = impresso,
        Impressos = impresso ? new() { impressora } : new(),
        Falhas = impresso ? new() : new() { impressora },
        Mensagem = impresso ? "" : $"Não foi possível imprimir em '{impressora}'."
    };
}

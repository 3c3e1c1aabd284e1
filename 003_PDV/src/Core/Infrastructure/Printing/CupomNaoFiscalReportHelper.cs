using PDV.Core.Application.DTOs.CupomNaoFiscal;
using PDV.Core.Domain.Entities;
using PDV.Core.Shared.Constants;
using FastReport;
using FastReport.Utils;
using System.Drawing;

namespace PDV.Core.Infrastructure.Printing;

/// <summary>
/// Helper para gerar cupom não fiscal usando FastReport com modelo .frx.
/// O usuário pode personalizar o modelo no Designer do FastReport.
/// </summary>
public static class CupomNaoFiscalReportHelper
{
    // Tamanhos padrão para impressora térmica de 80mm
    // Papel: 8cm de largura = 3.15 polegadas
    // Margens: 0.5cm = ~0.2in
    // Área útil: 7.5cm = ~2.95in
    private const float MargemCm = 0.5f;
    /// <summary>
    /// Every text object gets this fixed height regardless of font size; band heights and y offsets
    /// below assume lines of about 0.38 to 0.4 cm.
    /// </summary>
    private const float AlturaLinhaCm = 0.4f;

    /// <summary>
    /// Verifica se existe um modelo .frx do FastReport
    /// </summary>
    public static void EnsureModeloExiste()
    {
        // At least one of the two templates must exist; ImprimirComFastReport and AbrirDesigner
        // prefer the DAV file when both exist.
        var caminhoModeloDav = ApplicationConstants.GetCaminhoModeloDAV();
        var caminhoModeloCupomNaoFiscal = ApplicationConstants.GetCaminhoModeloCupomNaoFiscal();

        if (!File.Exists(caminhoModeloDav) && !File.Exists(caminhoModeloCupomNaoFiscal))
        {
            throw new FileNotFoundException(
                "Nenhum modelo FastReport (.frx) foi encontrado. Verifique: " +
                $"'{caminhoModeloDav}' e '{caminhoModeloCupomNaoFiscal}'.");
        }
    }

    /// <summary>
    /// Cria o modelo DAV padrão do FastReport
    /// </summary>
    public static void CriarModeloDAV(string caminhoFrx)
    {
        // Builds the DAV template entirely in code and saves it; only the layout and data-source
        // names go into the file, not the sample data.
        var report = new Report();

        // Criar DataSources dummy (sem dados reais)
        var dummyCupom = new List<CupomNaoFiscalDTO>
        {
            new CupomNaoFiscalDTO
            {
                // One sample row with a date, so the data source has a row and its schema when the
                // template is designed.
                DataVenda = DateTime.Now
            }
        };

        var dummyEmitente = new List<Emitente> { new Emitente() };

        // Adicionar DataSources ao relatório PRIMEIRO (apenas para design-time)
        report.RegisterData(dummyCupom, "Cupom", 2);
        report.RegisterData(dummyEmitente, "Emitente");

        // Habilitar os DataSources
        report.GetDataSource("Cupom").Enabled = true;
        // Enabled so that the data sources are saved with the template and can be seen in the
        // Designer.
        report.GetDataSource("Emitente").Enabled = true;

        // Configurar página (8cm de largura = 3.15in, altura variável)
        var page = new ReportPage
        {
            Name = "Page1",
            PaperWidth = 8,  // 8 centímetros
            PaperHeight = 40,  // 40 centímetros (altura inicial, será ajustada conforme necessário)
            LeftMargin = 0.3f,  // 0.3 centímetros
            RightMargin = 0.3f,  // 0.3 centímetros
            TopMargin = 0.3f,  // 0.3 centímetros
            BottomMargin = 0.3f  // 0.3 centímetros
        };

        report.Pages.Add(page);

        // ReportTitle: Dados do emitente e cupom
        // Usar posições relativas, não de calibração física
        float yPos = 0;

        // Bands are sized with Units.Centimeters because FastReport measures in pixels, while the
        // x, y and widths here are in cm.
        page.ReportTitle = new ReportTitleBand
        {
            Height = Units.Centimeters * 5f // Altura inicial, será ajustada conforme necessário
        };

        // CPF/CNPJ e Nome Fantasia
        AdicionarTexto(page.ReportTitle, 0, yPos, 7.5f, "[Emitente.CpfCnpj]", 8, centralizado: false);
        // yPos is a running cursor in cm; each increment has to match the font used, or lines
        // overlap or leave gaps.
        yPos += 0.38f; // ~1 linha de 8pt em cm (8pt ≈ 0.38cm)
        AdicionarTexto(page.ReportTitle, 0, yPos, 7.5f, "[Emitente.NomeFantasia]", 8, centralizado: false);
        yPos += 0.38f;

        // Linha em branco
        yPos += 0.38f;

        // Título (centralizado, negrito, tamanho maior)
        AdicionarTexto(page.ReportTitle, 0, yPos, 7.5f, "[Cupom.Titulo]", 10, centralizado: true, negrito: true);
        // The 10pt title takes 1.2 lines: 0.38 * 1.2 = 0.456 cm.
        yPos += 0.38f * 1.2f; // Altura maior para fonte maior

        // Data, Hora, Atendente
        AdicionarTexto(page.ReportTitle, 0, yPos, 7.5f, "Data: [Cupom.DataVenda]  Hora: [Cupom.DataVenda]", 7, centralizado: false);
        yPos += 0.38f;
        AdicionarTexto(page.ReportTitle, 0, yPos, 7.5f, "Atendente: [Cupom.VendedorNome]", 7, centralizado: false);
        yPos += 0.38f;

        // Linha em branco
        yPos += 0.38f;

        // Separador
        AdicionarTexto(page.ReportTitle, 0, yPos, 7.5f, "------------------------------------------------", 7, centralizado: false);
        yPos += 0.38f;

        // Linha em branco
        yPos += 0.38f;

        // Venda N° (centralizado, negrito)
        AdicionarTexto(page.ReportTitle, 0, yPos, 7.5f, "Venda N°: [Cupom.CodigoVenda]", 8, centralizado: true, negrito: true);
        yPos += 0.38f;

        // Cliente e Tipo
        AdicionarTexto(page.ReportTitle, 0, yPos, 7.5f, "Cliente: [Cupom.ClienteNome]  Tipo: [Cupom.FormaPgtoResumo]", 7, centralizado: false);
        yPos += 0.38f;

        // Linha em branco
        yPos += 0.38f;

        // Cabeçalho Item/Produto
        AdicionarTexto(page.ReportTitle, 0, yPos, 7.5f, "Item  Produto", 7, centralizado: false);
        yPos += 0.38f;

        // Cabeçalho Preco/Qtd/Total
        AdicionarTexto(page.ReportTitle, 0, yPos, 7.5f, "    Preco       Qtd     Total", 7, centralizado: false);
        yPos += 0.38f;

        // Linha em branco
        yPos += 0.38f;

        // CanGrow lets the title band expand when a bound field wraps, instead of clipping it.
        page.ReportTitle.CanGrow = true;

        // DataBand: Itens
        var dataBandItens = new DataBand
        {
            Name = "DataItens",
            Height = Units.Centimeters * 0.836f, // 2.2 linhas de 8pt em cm (2.2 * 0.38)
            DataSource = report.GetDataSource("Cupom.Itens")
        };

        // Row# overlaps the product column, which starts at 0.5 cm, so only short numbers fit
        // before the name.
        AdicionarTexto(dataBandItens, 0, 0, 1.2f, "[Row#]", 7, centralizado: false);
        AdicionarTexto(dataBandItens, 0.5f, 0, 5f, "[Cupom.Itens.ProdutoNome]", 7, centralizado: false);
        // Preco, Qtd, Total (colunas alinhadas)
        AdicionarTexto(dataBandItens, 0, 0.418f, 2f, "[Cupom.Itens.ValorUnitario]", 7, centralizado: false);
        AdicionarTexto(dataBandItens, 2.5f, 0.418f, 1.2f, "[Cupom.Itens.Quantidade]", 7, centralizado: false);
        AdicionarTexto(dataBandItens, 4f, 0.418f, 2f, "[Cupom.Itens.Subtotal]", 7, centralizado: false);

        // FooterBand: Totais
        // Altura suficiente para todas as linhas do footer
        var footerBand = new DataFooterBand
        {
            Name = "FooterItens",
            Height = Units.Centimeters * 6.08f // 16 linhas de 8pt em cm (16 * 0.38)
        };
        // The footer is attached to the item band, so it prints once after the last item, before
        // the payment band.
        dataBandItens.Footer = footerBand;

        // The footer cursor begins one line down, leaving a blank gap under the items.
        float yFooter = 0.38f; // Começa após uma linha

        // Desconto e Total
        AdicionarTexto(footerBand, 0, yFooter, 3f, "Desconto:", 8, centralizado: false);
        AdicionarTexto(footerBand, 3.5f, yFooter, 2.5f, "[Cupom.Desconto]", 8, centralizado: false);
        yFooter += 0.38f;
        AdicionarTexto(footerBand, 0, yFooter, 3f, "Total:", 8, centralizado: false);
        AdicionarTexto(footerBand, 3.5f, yFooter, 2.5f, "[Cupom.Total]", 8, centralizado: false);
        // After the total the cursor moves 1.5 lines, 0.57 cm, which sets off the totals block
        // from the separator.
        yFooter += 0.38f * 1.5f;

        // Separador duplo
        AdicionarTexto(footerBand, 0, yFooter, 7.5f, "------------------------------------------------", 7, centralizado: false);
        yFooter += 0.38f;
        AdicionarTexto(footerBand, 0, yFooter, 7.5f, "------------------------------------------------", 7, centralizado: false);
        yFooter += 0.38f * 2;

        // Título "VALORES INFORMADOS NO FECHAMENTO"
        AdicionarTexto(footerBand, 0, yFooter, 7.5f, "VALORES INFORMADOS NO FECHAMENTO", 8, centralizado: true, negrito: true);
        yFooter += 0.38f * 2;

        // "DINHEIRO"
        AdicionarTexto(footerBand, 0, yFooter, 7.5f, "DINHEIRO", 8, centralizado: false, negrito: true);
        yFooter += 0.38f * 2;

        // Cabeçalhos das colunas
        AdicionarTexto(footerBand, 0, yFooter, 7.5f, "Total        Informado      Troco", 7, centralizado: false);
        yFooter += 0.38f;

        // Valores
        AdicionarTexto(footerBand, 0, yFooter, 2.5f, "[Cupom.Total]", 7, centralizado: false);
        AdicionarTexto(footerBand, 2.5f, yFooter, 2.5f, "[Cupom.ValorRecebido]", 7, centralizado: false);
        AdicionarTexto(footerBand, 5f, yFooter, 2.5f, "[Cupom.Troco]", 7, centralizado: false);
        yFooter += 0.38f * 2;

        // Total Informado
        AdicionarTexto(footerBand, 0, yFooter, 4f, "Total Informado:", 8, centralizado: false);
        AdicionarTexto(footerBand, 4f, yFooter, 3f, "[Cupom.ValorRecebido]", 8, centralizado: false);
        yFooter += 0.38f;

        // Total Devido
        AdicionarTexto(footerBand, 0, yFooter, 4f, "Total Devido:", 8, centralizado: false);
        AdicionarTexto(footerBand, 4f, yFooter, 3f, "[Cupom.Total]", 8, centralizado: false);
        yFooter += 0.38f;

        // Total da Diferença
        AdicionarTexto(footerBand, 0, yFooter, 4f, "Total da Diferença:", 8, centralizado: false);
        AdicionarTexto(footerBand, 4f, yFooter, 3f, "[Cupom.Troco]", 8, centralizado: false);
        yFooter += 0.38f * 1.5f;

        // Separador
        AdicionarTexto(footerBand, 0, yFooter, 7.5f, "------------------------------------------------", 7, centralizado: false);
        yFooter += 0.38f;
        AdicionarTexto(footerBand, 0, yFooter, 7.5f, "------------------------------------------------", 7, centralizado: false);
        yFooter += 0.38f * 2;

        // "VENDAS P/ FORMA DE PAGAMENTO"
        AdicionarTexto(footerBand, 0, yFooter, 7.5f, "VENDAS P/ FORMA DE PAGAMENTO", 8, centralizado: true, negrito: true);

        // The footer ends with the payments heading, so the payment rows added next print right
        // under it.
        footerBand.CanGrow = true;

        // Bands print in the order they are added: items and their footer, then payments.
        page.Bands.Add(dataBandItens);

        // DataBand: Pagamentos
        var dataBandPagamentos = new DataBand
        {
            Name = "DataPagamentos",
            Height = Units.Centimeters * 0.38f, // 1 linha de 8pt em cm
            DataSource = report.GetDataSource("Cupom.Pagamentos")
        };
        page.Bands.Add(dataBandPagamentos);

        // Tipo e Valor na mesma linha
        AdicionarTexto(dataBandPagamentos, 0, 0, 5f, "[Cupom.Pagamentos.TipoPagamentoNome]", 7, centralizado: false);
        AdicionarTexto(dataBandPagamentos, 5f, 0, 2.5f, "R$ [Cupom.Pagamentos.Valor]", 7, centralizado: false);

        // SummaryBand: Rodapé
        page.ReportSummary = new ReportSummaryBand
        {
            Height = Units.Centimeters * 8f // Altura suficiente para todas as linhas
        };

        // The summary prints once after all payment rows.
        float yRodape = 0.38f; // Começa logo após os pagamentos

        // Linha entre pagamentos e total geral
        AdicionarTexto(page.ReportSummary, 0, yRodape, 7.5f, "________________________________________________", 7, centralizado: false);
        yRodape += 0.38f;

        // Total Geral
        AdicionarTexto(page.ReportSummary, 0, yRodape, 4f, "Total Geral:", 8, centralizado: false);
        AdicionarTexto(page.ReportSummary, 4f, yRodape, 3f, "R$ [Cupom.Total]", 8, centralizado: false);
        yRodape += 0.38f * 1.5f;

        // Separador duplo
        AdicionarTexto(page.ReportSummary, 0, yRodape, 7.5f, "------------------------------------------------", 7, centralizado: false);
        yRodape += 0.38f;
        AdicionarTexto(page.ReportSummary, 0, yRodape, 7.5f, "------------------------------------------------", 7, centralizado: false);
        yRodape += 0.38f * 2;

        // Vencimento
        AdicionarTexto(page.ReportSummary, 0, yRodape, 7.5f, "Vencimento: [Cupom.Parcelas.Vencimento]", 7, centralizado: false);
        yRodape += 0.38f * 2;

        // Assinatura
        AdicionarTexto(page.ReportSummary, 0, yRodape, 7.5f, "_________________________________________", 7, centralizado: false);
        yRodape += 0.38f;
        AdicionarTexto(page.ReportSummary, 0, yRodape, 7.5f, "Assinatura do Cliente", 7, centralizado: true);
        yRodape += 0.38f * 1.5f;

        // Cidade e Data
        AdicionarTexto(page.ReportSummary, 0, yRodape, 7.5f, "[Emitente.Cidade.Nome], [Cupom.DataVenda]", 7, centralizado: false);
        yRodape += 0.38f * 2;

        // Mensagens finais
        AdicionarTexto(page.ReportSummary, 0, yRodape, 7.5f, "Agradecemos a preferencia!!!", 7, centralizado: true);
        yRodape += 0.38f;
        AdicionarTexto(page.ReportSummary, 0, yRodape, 7.5f, "Volte sempre!!!", 7, centralizado: true);
        yRodape += 0.38f;
        AdicionarTexto(page.ReportSummary, 0, yRodape, 7.5f, "[Cupom.ObservacaoRodape]", 7, centralizado: true);

        // The summary is fixed at 8 cm, but CanGrow lets it stretch if a long ObservacaoRodape
        // wraps.
        page.ReportSummary.CanGrow = true;

        // Salvar o relatório
        report.Save(caminhoFrx);
    }

    /// <summary>
    /// Cria o modelo padrão do FastReport
    /// </summary>
    public static void CriarModeloPadrao(string caminhoFrx)
    {
        // Simpler template with 0.5 cm margins and a single-line item row; it is used only when no
        // DAV file exists.
        var report = new Report();

        // Criar DataSources dummy baseados na estrutura do CupomNaoFiscalDTO
        var dummyCupom = new List<CupomNaoFiscalDTO>
        {
            new CupomNaoFiscalDTO
            {
                DataVenda = DateTime.Now
            }
        };

        var dummyEmitente = new List<Emitente> { new Emitente() };

        // Adicionar DataSources ao relatório PRIMEIRO (apenas para design-time)
        report.RegisterData(dummyCupom, "Cupom", 2);
        report.RegisterData(dummyEmitente, "Emitente");

        // Habilitar os DataSources
        report.GetDataSource("Cupom").Enabled = true;
        report.GetDataSource("Emitente").Enabled = true;

        // Configurar página (8cm de largura = 3.15in, altura variável)
        var page = new ReportPage
        {
            Name = "Page1",
            PaperWidth = 8,  // 8 centímetros
            PaperHeight = 30,  // 30 centímetros (altura inicial, será ajustada conforme necessário)
            LeftMargin = 0.5f,  // 0.5 centímetros
            RightMargin = 0.5f,  // 0.5 centímetros
            TopMargin = 0.5f,  // 0.5 centímetros
            BottomMargin = 0.5f  // 0.5 centímetros
        };

        report.Pages.Add(page);

        // ReportTitle: Dados do emitente e cupom
        // Usar posições relativas, não de calibração física
        float yPos = 0;

        page.ReportTitle = new ReportTitleBand
        {
            Height = Units.Centimeters * 3f // Altura inicial, será ajustada conforme necessário
        };

        // Dados do emitente
        AdicionarTexto(page.ReportTitle, 0, yPos, 7.5f, "[Emitente.CpfCnpj]", 8, centralizado: false);
        yPos += 0.4f;
        AdicionarTexto(page.ReportTitle, 0, yPos, 7.5f, "[Emitente.NomeFantasia]", 8, centralizado: false);
        // The 0.6 cm step leaves a gap below the trade name before the title.
        yPos += 0.6f;

        // Título
        AdicionarTexto(page.ReportTitle, 0, yPos, 7.5f, "[Cupom.Titulo]", 10, centralizado: true, negrito: true);
        yPos += 0.48f;

        // Data, Hora e Atendente
        AdicionarTexto(page.ReportTitle, 0, yPos, 7.5f, "Data: [Cupom.DataVenda]  Atendente: [Cupom.VendedorNome]", 7, centralizado: false);
        yPos += 0.4f;
        AdicionarTexto(page.ReportTitle, 0, yPos, 7.5f, "Venda N°: [Cupom.CodigoVenda]", 8, centralizado: true);
        yPos += 0.4f;

        // Cliente e tipo de pagamento
        AdicionarTexto(page.ReportTitle, 0, yPos, 7.5f, "Cliente: [Cupom.ClienteNome]  Tipo: [Cupom.FormaPgtoResumo]", 7, centralizado: false);

        page.ReportTitle.CanGrow = true;

        // DataBand: Itens da venda (usando criação manual ao invés do Designer)
        var dataSetDetail = report.GetDataSource("Cupom");
        // The item band is added only if the registered source exposed columns; otherwise the
        // template has just the title and summary.
        if (dataSetDetail != null && dataSetDetail.Columns.Count > 0)
        {
            // Configurar DataBand para exibir itens
            var dataBandItens = new DataBand
            {
                Name = "DataItens",
                Height = Units.Centimeters * 0.8f, // Altura por item (aproximadamente 2 linhas de texto)
                DataSource = report.GetDataSource("Cupom.Itens")
            };

            // Adicionar objetos de texto para mostrar os itens
            // Layout: Produto | Qtd | Preço | Subtotal
            AdicionarTexto(dataBandItens, 0, 0, 2f, "[Cupom.Itens.ProdutoNome]", 7, centralizado: false);
            // Columns at x 0, 2.2, 4 and 6 cm; the subtotal ends at 7.8 cm, past the 7 cm
            // printable width of an 8 cm page with 0.5 cm margins.
            AdicionarTexto(dataBandItens, 2.2f, 0, 1.5f, "[Cupom.Itens.Quantidade]", 7, centralizado: false);
            AdicionarTexto(dataBandItens, 4f, 0, 2f, "[Cupom.Itens.ValorUnitario]", 7, centralizado: false);
            AdicionarTexto(dataBandItens, 6f, 0, 1.8f, "[Cupom.Itens.Subtotal]", 7, centralizado: false);

            page.Bands.Add(dataBandItens);
        }

        // SummaryBand: Totais e rodapé
        page.ReportSummary = new ReportSummaryBand
        {
            Height = Units.Centimeters * 4f // Altura suficiente para os totais e rodapé
        };

        // The summary cursor starts at 0 with no blank line above the totals.
        float ySummary = 0;

        // Totais
        AdicionarTexto(page.ReportSummary, 0, ySummary, 4f, "Total:", 8, centralizado: false);
        AdicionarTexto(page.ReportSummary, 4f, ySummary, 3.5f, "[Cupom.Total]", 8, centralizado: false);
        ySummary += 0.4f;

        AdicionarTexto(page.ReportSummary, 0, ySummary, 4f, "Total Informado:", 8, centralizado: false);
        AdicionarTexto(page.ReportSummary, 4f, ySummary, 3.5f, "[Cupom.ValorRecebido]", 8, centralizado: false);
        ySummary += 0.4f;

        AdicionarTexto(page.ReportSummary, 0, ySummary, 4f, "Troco:", 8, centralizado: false);
        AdicionarTexto(page.ReportSummary, 4f, ySummary, 3.5f, "[Cupom.Troco]", 8, centralizado: false);
        ySummary += 0.6f;

        // Rodapé com informações finais
        AdicionarTexto(page.ReportSummary, 0, ySummary, 7.5f, "[Emitente.Cidade.Nome], [Cupom.DataVenda]", 7, centralizado: false);
        ySummary += 0.4f;
        AdicionarTexto(page.ReportSummary, 0, ySummary, 7.5f, "Agradecemos a preferencia!!!", 7, centralizado: true);
        ySummary += 0.4f;
        AdicionarTexto(page.ReportSummary, 0, ySummary, 7.5f, "[Cupom.ObservacaoRodape]", 7, centralizado: true);

        page.ReportSummary.CanGrow = true;

        // Salvar o relatório
        report.Save(caminhoFrx);
    }

    /// <summary>
    /// Adiciona um objeto de texto ao ReportTitle
    /// </summary>
    private static void AdicionarTexto(ReportTitleBand band, float x, float y, float larguraCm, string texto, int fontSizePt, bool centralizado = false, bool negrito = false)
    {
        // The four overloads differ only in the band type and build the same text object.
        var textObject = new TextObject
        {
            Bounds = new RectangleF(Units.Centimeters * x, Units.Centimeters * y, Units.Centimeters * larguraCm, Units.Centimeters * AlturaLinhaCm),
            Text = texto,
            Font = new Font("Consolas", fontSizePt, negrito ? FontStyle.Bold : FontStyle.Regular)
        };

        if (centralizado)
        {
            textObject.HorzAlign = HorzAlign.Center;
        }

        band.Objects.Add(textObject);
    }

    /// <summary>
    /// Adiciona um objeto de texto ao DataBand
    /// </summary>
    private static void AdicionarTexto(DataBand band, float x, float y, float larguraCm, string texto, int fontSizePt, bool centralizado = false, bool negrito = false)
    {
        var textObject = new TextObject
        {
            Bounds = new RectangleF(Units.Centimeters * x, Units.Centimeters * y, Units.Centimeters * larguraCm, Units.Centimeters * AlturaLinhaCm),
            Text = texto,
            Font = new Font("Consolas", fontSizePt, negrito ? FontStyle.Bold : FontStyle.Regular)
        };

        if (centralizado)
        {
            textObject.HorzAlign = HorzAlign.Center;
        }

        band.Objects.Add(textObject);
    }

    /// <summary>
    /// Adiciona um objeto de texto ao ReportSummaryBand
    /// </summary>
    private static void AdicionarTexto(ReportSummaryBand band, float x, float y, float larguraCm, string texto, int fontSizePt, bool centralizado = false, bool negrito = false)
    {
        var textObject = new TextObject
        {
            Bounds = new RectangleF(Units.Centimeters * x, Units.Centimeters * y, Units.Centimeters * larguraCm, Units.Centimeters * AlturaLinhaCm),
            Text = texto,
            Font = new Font("Consolas", fontSizePt, negrito ? FontStyle.Bold : FontStyle.Regular)
        };

        if (centralizado)
        {
            textObject.HorzAlign = HorzAlign.Center;
        }

        band.Objects.Add(textObject);
    }

    /// <summary>
    /// Adiciona um objeto de texto ao DataFooterBand
    /// </summary>
    private static void AdicionarTexto(DataFooterBand band, float x, float y, float larguraCm, string texto, int fontSizePt, bool centralizado = false, bool negrito = false)
    {
        var textObject = new TextObject
        {
            Bounds = new RectangleF(Units.Centimeters * x, Units.Centimeters * y, Units.Centimeters * larguraCm, Units.Centimeters * AlturaLinhaCm),
            Text = texto,
            Font = new Font("Consolas", fontSizePt, negrito ? FontStyle.Bold : FontStyle.Regular)
        };

        if (centralizado)
        {
            textObject.HorzAlign = HorzAlign.Center;
        }

        band.Objects.Add(textObject);
    }

    /// <summary>
    /// Imprime o cupom usando o FastReport com o modelo .frx
    /// </summary>
    public static bool ImprimirComFastReport(CupomNaoFiscalDTO cupom, Emitente emitente, string nomeImpressora)
    {
        // Prioridade: modelo DAV e, se nao existir, modelo padrao.
        var caminhoFrx = File.Exists(ApplicationConstants.GetCaminhoModeloDAV())
            ? ApplicationConstants.GetCaminhoModeloDAV()
            : ApplicationConstants.GetCaminhoModeloCupomNaoFiscal();

        // Returns false instead of throwing when no template exists, so the caller can pick
        // another way to print.
        if (string.IsNullOrEmpty(caminhoFrx) || !File.Exists(caminhoFrx))
        {
            return false;
        }

        // Criar FastReport
        using (var report = new Report())
        {
            report.Load(caminhoFrx);

            // Criar coleções temporárias dos dados
            var listaCupom = new List<CupomNaoFiscalDTO> { cupom };
            var listaEmitente = new List<Emitente> { emitente };

            // The names and depth must match those used when the template was built, or its
            // expressions will not resolve.
            report.RegisterData(listaCupom, "Cupom", 2);
            report.RegisterData(listaEmitente, "Emitente");

            // Habilitar os DataSources
            report.GetDataSource("Cupom").Enabled = true;
            report.GetDataSource("Emitente").Enabled = true;

            // Preparar o relatório
            report.Prepare();

            // Configurar impressora e imprimir
            if (!string.IsNullOrWhiteSpace(nomeImpressora))
            {
                // With no printer name set, the print dialog setting is left unchanged and
                // FastReport's defaults apply.
                report.PrintSettings.Printer = nomeImpressora;
                report.PrintSettings.ShowDialog = false;
            }

            report.PrintPrepared();
        }

        return true;
    }

    /// <summary>
    /// Abre o Designer do FastReport para edição do modelo (design-time)
    /// </summary>
    public static void AbrirDesigner()
    {
        var caminhoFrx = File.Exists(ApplicationConstants.GetCaminhoModeloDAV())
            ? ApplicationConstants.GetCaminhoModeloDAV()
            : File.Exists(ApplicationConstants.GetCaminhoModeloCupomNaoFiscal())
                ? ApplicationConstants.GetCaminhoModeloCupomNaoFiscal()
                : "";
        if (string.IsNullOrWhiteSpace(caminhoFrx))
        {
            throw new FileNotFoundException(
                "Nao foi possivel abrir o designer: nenhum modelo FastReport (.frx) existe. " +
                $"Verifique: '{ApplicationConstants.GetCaminhoModeloDAV()}' e '{ApplicationConstants.GetCaminhoModeloCupomNaoFiscal()}'.");
        }

        using (var report = new Report())
        {
            // Same order of choice as printing: DAV first, then the standard template.
            report.Load(caminhoFrx);
            // Saved after the Designer closes only when the Designer reports the report as
            // modified, so closing without changes leaves the file on disk as it was.
            if (report.Design())
                report.Save(caminhoFrx);
        }
    }
}

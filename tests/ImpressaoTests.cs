/*
 * Checks the non-fiscal receipt and the cash-register slips in each print mode, against a
 * temporary database holding one issuer. Fiscal builds an in-memory configuration with the printer
 * Termica and a chosen mode, EscPos by default. Preview mode writes the text to files that
 * UltimaImpressao reads back. The FastReport mode writes into the folder named by an environment
 * variable.
 */
using Microsoft.Extensions.Configuration;
using PDV.Core.Application.DTOs.Caixa;
using PDV.Core.Application.DTOs.CupomNaoFiscal;
using PDV.Core.Application.Services;
using PDV.Core.Domain.Entities;
using Xunit;

namespace PDV.Tests;

public class ImpressaoTests
{
    /// <summary>
    /// Preview on with a named printer, written into the test appsettings so that prints go to the
    /// preview folder.
    /// </summary>
    private const string Previa = """{ "Fiscal": { "Preview": true, "NomeImpressora": "Termica" } }""";

    private static IConfiguration Fiscal(string modo = "EscPos") => new ConfigurationBuilder()
        .AddInMemoryCollection(new Dictionary<string, string?> { ["Fiscal:NomeImpressora"] = "Termica", ["Fiscal:ModoImpressaoCupomNaoFiscal"] = modo })
        .Build();

    private static void Emitente(BancoTemporario banco) =>
        banco.Db.SalvarEmitente(new Emitente { Id = 1, Nome = "Padaria Modelo Ltda", NomeFantasia = "Padaria Modelo", CpfCnpj = "11222333000181", Rua = "Rua A", Numero = "10" });

    [Fact]
    public void CupomNaoFiscalSaiNaImpressoraEmModoPrevia()
    {
        using var banco = new BancoTemporario();
        using var settings = new AppSettingsDeTeste(Previa);
        Emitente(banco);
        var servico = new CupomNaoFiscalService(banco.Db, Fiscal());
        var cupom = new CupomNaoFiscalDTO
        {
            CodigoVenda = "000123", DataVenda = DateTime.Now, Subtotal = 12m, Total = 12m, ValorRecebido = 20m, Troco = 8m,
            Itens = { new CupomNaoFiscalItemDTO { ProdutoNome = "PAO DE QUEIJO", Quantidade = 2, ValorUnitario = 6m, Subtotal = 12m } },
            Pagamentos = { new CupomNaoFiscalPagamentoDTO { TipoPagamentoNome = "Dinheiro", Valor = 20m } }
        };

        Assert.True(servico.Imprimir(cupom));
        var texto = settings.UltimaImpressao();
        Assert.Contains("PAO DE QUEIJO", texto);
        Assert.Contains("000123", texto);
        // After printing, the single cash payment leaves the summary A Vista on the DTO.
        Assert.Equal("A Vista", cupom.FormaPgtoResumo);
    }

    [Fact]
    public void CupomNaoFiscalEmModoFastReportSaiDoModeloQueAcompanhaOPrograma()
    {
        using var banco = new BancoTemporario();
        Emitente(banco);
        var saida = Path.Combine(banco.Pasta, "FastReport");
        // The environment variable is process-wide, so it is cleared in finally to keep other
        // tests out of this folder.
        Environment.SetEnvironmentVariable("FASTREPORT_SAIDA", saida);
        try
        {
            var cupom = new CupomNaoFiscalDTO
            {
                CodigoVenda = "000124", DataVenda = DateTime.Now, Total = 7.5m, ValorRecebido = 10m, Troco = 2.5m,
                Itens = { new CupomNaoFiscalItemDTO { ProdutoNome = "CAFE", Quantidade = 3, ValorUnitario = 2.5m, Subtotal = 7.5m } }
            };
            Assert.True(new CupomNaoFiscalService(banco.Db, Fiscal("FastReport")).Imprimir(cupom));

            // Exactly one output file is expected, named after the printer Termica.
            var texto = File.ReadAllText(Assert.Single(Directory.GetFiles(saida, "Termica-*.txt")));
            Assert.Contains("Padaria Modelo", texto);
            Assert.Contains("CAFE", texto);
            // Accepts either 7,5 or 7.5, since the decimal separator depends on the culture of the
            // report.
            Assert.Matches(@"Total:\s+7[,.]5", texto);
        }
        finally
        {
            Environment.SetEnvironmentVariable("FASTREPORT_SAIDA", null);
        }
    }

    [Fact]
    public void CupomNaoFiscalSemImpressoraOuComModoInvalidoNaoImprime()
    {
        using var banco = new BancoTemporario();
        Emitente(banco);
        var cupom = new CupomNaoFiscalDTO { Itens = { new CupomNaoFiscalItemDTO { ProdutoNome = "X", Quantidade = 1, ValorUnitario = 1m, Subtotal = 1m } } };
        var semImpressora = new CupomNaoFiscalService(banco.Db, new ConfigurationBuilder().Build());
        // With no printer name configured, printing a receipt that has items throws. An unknown
        // mode such as Laser throws too.
        Assert.Throws<InvalidOperationException>(() => semImpressora.Imprimir(cupom));
        Assert.Throws<InvalidOperationException>(() => new CupomNaoFiscalService(banco.Db, Fiscal("Laser")).Imprimir(cupom));
        // A receipt with no items returns false instead of throwing, even when no printer is set.
        Assert.False(semImpressora.Imprimir(new CupomNaoFiscalDTO()));
    }

    [Fact]
    public void ComprovantesDoCaixaSaemEmModoPrevia()
    {
        using var banco = new BancoTemporario();
        using var settings = new AppSettingsDeTeste(Previa);
        Emitente(banco);
        new CupomNaoFiscalService(banco.Db, Fiscal());
        var impressao = new ImpressaoCaixaService(banco.Db, Fiscal());

        impressao.ImprimirAbertura("Ana", 4, 150m, "troco");
        // Each slip replaces what UltimaImpressao returns, so every step checks its own value:
        // opening 150,00, SANGRIA in the movement slip and the informed cash of 180,00 at closing.
        Assert.Contains("150,00", settings.UltimaImpressao());

        impressao.ImprimirMovimento("SANGRIA", "Ana", 4, 20m, "cofre");
        Assert.Contains("SANGRIA", settings.UltimaImpressao());

        impressao.ImprimirFechamento(new DadosFechamentoCaixa { Operador = "Ana", NumeroCaixa = 4, ValorAbertura = 150m, TotalSangria = 20m, ValorDinheiroInformadoOperador = 180m });
        Assert.Contains("180,00", settings.UltimaImpressao());
    }
}

/*
 * Runs the cash-register cycle through CaixaService on a temporary database: it opens a register,
 * records a withdrawal and a top-up, checks the closing preview, closes the register and checks
 * the audit rows this leaves. A separate test reads back an opening amount stored with a comma.
 * The first test switches the thread culture to pt-BR, so any culture-dependent formatting would
 * write a comma. It restores the previous culture in finally. Sessao.UsuarioID is static and is
 * set before the service is built.
 */
using System.Globalization;
using PDV.Core.Application.Services;
using PDV.Core.Domain.Entities;
using Xunit;

namespace PDV.Tests;

public class CaixaTests
{
    /// <summary>
    /// The same user id goes to Sessao and to every service call, so the open-register lookups find
    /// the register opened in the same test.
    /// </summary>
    private const int Usuario = 7;

    [Fact]
    public void AbrirSangriaSuprimentoEFecharComANuvemFora()
    {
        using var banco = new BancoTemporario(bancoDoPrograma: true);
        var cultura = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("pt-BR");
        try
        {
            Sessao.UsuarioID = Usuario;
            var caixaService = new CaixaService(banco.Db, Configuracao.Api());

            Assert.True(caixaService.AbrirCaixa(Usuario, 150m, "troco inicial"));
            var caixa = caixaService.BuscarCaixaAberto(Usuario)!;
            Assert.True(caixaService.VerificarCaixaAberto(Usuario));
            // Gravado numa só cultura: a sincronização lê de volta com InvariantCulture.
            Assert.Equal(150m, decimal.Parse(caixa.ValorAbertura, CultureInfo.InvariantCulture));

            Assert.True(caixaService.RegistrarSangria(caixa.Id, 20m, "cofre"));
            Assert.True(caixaService.RegistrarSuprimento(caixa.Id, 50m, "moedas"));

            var preview = banco.Db.BuscarPreviewFechamentoCaixa(Usuario, "Operador");
            Assert.Equal(150m, preview.ValorAbertura);
            Assert.Equal(20m, preview.TotalSangria);
            Assert.Equal(50m, preview.TotalSuprimento);
            // The expected cash balance is opening plus top-ups minus withdrawals: 150 + 50 − 20 =
            // 180.
            Assert.Equal(180m, preview.SaldoDinheiroEsperado);

            // Both 180 values match the expected balance. Even under pt-BR, the stored close value
            // then comes back as the text "180.00", with a dot.
            Assert.True(caixaService.FecharCaixa(1, Usuario, 180m, 180m, 0m, 0m));
            Assert.Null(caixaService.BuscarCaixaAberto(Usuario));
            Assert.Equal("180.00", banco.Escalar("SELECT valor_fechamento FROM caixa WHERE id = $id", ("$id", caixa.Id)));

            // Abertura e fechamento ficam na auditoria local, à espera de envio.
            var eventos = banco.Db.ListarAuditoria(DateTime.Today, DateTime.Today.AddDays(1));
            Assert.Contains(eventos, e => e.Tipo == "abertura_caixa" && e.Valor == 150m && e.Motivo == "troco inicial");
            Assert.Contains(eventos, e => e.Tipo == "sangria" && e.Valor == 20m && e.Motivo == "cofre");
            Assert.Contains(eventos, e => e.Tipo == "fechamento_caixa" && e.CaixaId == caixa.Id);
        }
        finally
        {
            CultureInfo.CurrentCulture = cultura;
        }
    }

    [Fact]
    public void FecharSemCaixaAbertoNaoFechaNada()
    {
        using var banco = new BancoTemporario(bancoDoPrograma: true);
        var caixaService = new CaixaService(banco.Db, Configuracao.Api());
        // With no register open for the user, closing returns false and no register becomes open.
        Assert.False(caixaService.FecharCaixa(1, Usuario, 10m, 10m, 0m, 0m));
        Assert.False(caixaService.VerificarCaixaAberto(Usuario));
    }

    [Fact]
    public void FechamentoLeAberturaGravadaComVirgula()
    {
        using var banco = new BancoTemporario();
        // Writes the opening value with a comma separator straight to the database, skipping
        // CaixaService, to check that the closing data still read it as 150.50.
        banco.Db.SalvarCaixa(new Caixa { UsuarioId = Usuario, ValorAbertura = "150,50", Status = 1 });
        Assert.Equal(150.50m, banco.Db.BuscarDadosFechamento(Usuario, 0m).ValorAbertura);
    }
}

/*
 * Checks that a sale cancellation recorded through AuditoriaService lands in the program's own
 * database with reason, authorization, user, value and item data, and stays pending while the
 * cloud cannot be reached.
 */
using PDV.Core.Application.Services;
using Xunit;

namespace PDV.Tests;

public class AuditoriaTests
{
    [Fact]
    public async Task CancelarVendaFicaNaAuditoriaPendenteAteONuvemAceitar()
    {
        // The program's own database path is used because the static AuditoriaService opens it by
        // itself and takes no DatabaseHelper.
        using var banco = new BancoTemporario(bancoDoPrograma: true);
        Sessao.UsuarioID = 3;
        Sessao.UsuarioNome = "Ana";
        // PortaLivre gives a loopback port where nothing listens, so the send attempt finds no
        // server.
        Sessao.BaseURL = $"http://127.0.0.1:{Configuracao.PortaLivre()}";
        Sessao.Token = "token/de+teste=";

        // Como a tela de venda registra o cancelamento: motivo, autorização e os itens em dados.
        AuditoriaService.Registrar("cancelar_venda", "Venda cancelada antes da finalização (2 itens)",
            "cliente desistiu", AuditoriaService.AutorizacaoSenha,
            null, null, null, null,
            2, 35.5m, null,
            new { itens = new[] { new { id = 1, nome = "Café", qtd = 2m, subtotal = 35.5m } } });

        var evento = Assert.Single(banco.Db.ListarAuditoria(DateTime.Today, DateTime.Today.AddDays(1)));
        Assert.Equal("cancelar_venda", evento.Tipo);
        Assert.Equal("cliente desistiu", evento.Motivo);
        Assert.Equal(AuditoriaService.AutorizacaoSenha, evento.Autorizacao);
        Assert.Equal(3, evento.UsuarioId);
        Assert.Equal(35.5m, evento.Valor);
        Assert.Contains("Café", evento.DadosJson);

        // Sem retaguarda o envio não confirma nada e o evento continua pendente.
        Assert.Equal(0, await AuditoriaService.EnviarPendentesAsync());
        Assert.Equal(1, banco.Db.ContarAuditoriaPendente());
    }
}

/*
 * Drives the dashboard assistant with the local PlenaMotorMock engine over a temporary database.
 * One test asks a question that is answered with an action the panel opens. The other takes a poll
 * in the chat and stores the typed answer as pending.
 */
using PDV.Core.Application.DTOs.Enquetes;
using PDV.Desktop.Wpf;
using Xunit;

namespace PDV.Tests;

/// <summary>
/// A assistente do painel (PlenaViewModel com o cérebro local PlenaMotorMock, como o
/// DashboardWindow a monta).
/// </summary>
public class PlenaTests
{
    /// <summary>
    /// enviarRespostas does nothing, so poll answers stay pending in the database, where the second
    /// test reads them.
    /// </summary>
    private static PlenaViewModel Plena(BancoTemporario banco) =>
        new(banco.Db, new PlenaMotorMock(), () => new PlenaContexto { NomeUsuario = "Ana", Versao = "1.0" },
            enviarRespostas: _ => { });

    [Fact]
    public async Task Pergunta_sobre_nfce_responde_com_acao_que_o_painel_abre()
    {
        using var banco = new BancoTemporario();
        var vm = Plena(banco);
        string? aberta = null;
        vm.AcaoSolicitada += tag => aberta = tag;
        vm.Abrir();

        await vm.EnviarAsync("Onde vejo as NFC-e emitidas?");

        var resposta = vm.Mensagens.Last();
        Assert.Equal(AutorPlena.Plena, resposta.Autor);
        Assert.Contains("Histórico de NFC-e", resposta.Texto);
        await vm.ExecutarAcaoAsync(Assert.Single(resposta.Acoes));
        Assert.Equal("historico", aberta);
        // Running the action raises AcaoSolicitada with the tag historico and closes the
        // assistant.
        Assert.False(vm.Aberta);
    }

    [Fact]
    public async Task Resposta_digitada_sem_acento_vale_a_opcao_da_enquete_e_fica_para_enviar()
    {
        using var banco = new BancoTemporario();
        Sessao.UsuarioID = 7;
        banco.Db.SubstituirEnquetes(new[]
        {
            new EnqueteDto
            {
                Id = 3, Titulo = "Atendimento",
                Perguntas = { new EnquetePerguntaDto { Id = 30, Texto = "Recomendaria?", Tipo = EnquetePerguntaDto.TipoSimNao } }
            }
        });
        var vm = Plena(banco);
        vm.Abrir();

        await vm.EnviarAsync("Tem alguma enquete para eu responder?");
        var oferta = Assert.Single(vm.Mensagens.Last().Acoes);
        await vm.ExecutarAcaoAsync(oferta);
        Assert.True(vm.EmEnquete);

        // Spaces, capitals, a missing accent and punctuation still match the yes/no option Não.
        // Answering the only question ends the poll.
        await vm.EnviarAsync("  NAO! ");

        Assert.False(vm.EmEnquete);
        var resposta = Assert.Single(banco.Db.BuscarRespostasEnquetePendentes(10));
        Assert.Equal(3, resposta.EnqueteId);
        Assert.Equal("Não", Assert.Single(resposta.Itens).Opcao);
    }
}

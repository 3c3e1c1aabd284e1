/*
 * Checks login and plan verification online against the stub back office and offline from local
 * caches. A successful online login stores the user in the temporary database, so the same
 * credentials work after the stub stops. A password the cloud rejects is refused even when it sits
 * in the cache. A plan refused online stays refused offline, and with no cache at all the check
 * refuses as well.
 */
using PDV.Core.Application.Services;
using PDV.Core.Shared.Constants;
using Xunit;

namespace PDV.Tests;

public class LoginPlanoTests
{
    [Fact]
    public void LoginOnlineGuardaOUsuarioQueDepoisEntraOffline()
    {
        using var banco = new BancoTemporario();
        using var nuvem = new Nuvem();
        // Como Program.ConfigureServices registra IAuthService.
        var auth = new AuthService(nuvem.Config, new HttpClient(), banco.Db);

        var online = auth.Login("caixa@exemplo.com.br", "1234");
        Assert.Equal("Operador Exemplo", online?.Name);
        Assert.Equal(1, online!.EmpresaId);
        Assert.Null(auth.Login("caixa@exemplo.com.br", "4321"));

        // Stopping the stub forces the offline path. The cached user comes back with the same Id,
        // and the wrong password still fails.
        nuvem.Servidor.Parar();
        var offline = auth.Login("caixa@exemplo.com.br", "1234");
        Assert.Equal(online.Id, offline?.Id);
        Assert.Equal("Operador Exemplo", offline!.Name);
        Assert.Null(auth.Login("caixa@exemplo.com.br", "4321"));
    }

    [Fact]
    public void SenhaRecusadaPelaNuvemNaoEntraPeloCacheOffline()
    {
        using var banco = new BancoTemporario();
        using var nuvem = new Nuvem();
        var auth = new AuthService(nuvem.Config, new HttpClient(), banco.Db);

        // A senha mudou na retaguarda; a antiga ficou no cache de um login anterior.
        var online = auth.Login("caixa@exemplo.com.br", "1234");
        // Puts an old password into the cache. The stub is still up and rejects it, so the cached
        // entry does not let the login through.
        banco.Db.SalvarUsuarioAuth(online!, "senha-antiga");
        Assert.Null(auth.Login("caixa@exemplo.com.br", "senha-antiga"));
    }

    [Fact]
    public async Task PlanoRecusadoPelaNuvemContinuaRecusadoOffline()
    {
        using var nuvem = new Nuvem();
        var cache = ApplicationConstants.GetCaminhoCachePlanoAtivo();
        // The plan cache lives at a fixed shared path. Its earlier bytes are kept here and
        // restored in finally, or the file is deleted if there were none.
        var anterior = File.Exists(cache) ? File.ReadAllBytes(cache) : null;
        try
        {
            var online = await new VerificacaoPlanoService(nuvem.Config).VerificarSistemaAtivoAsync(1);
            Assert.False(online.PermitirAbrir);
            Assert.False(online.UsouCacheOffline);
            Assert.False(VerificacaoPlanoService.ObterPlanoDoCache()!.Ativo);

            // Sem retaguarda: decide o cache que a recusa deixou; sem cache, recusa também.
            var semRede = new VerificacaoPlanoService(Configuracao.Api());
            var comCache = await semRede.VerificarSistemaAtivoAsync(1);
            Assert.False(comCache.PermitirAbrir);
            Assert.True(comCache.UsouCacheOffline);

            File.Delete(cache);
            var semCache = await semRede.VerificarSistemaAtivoAsync(1);
            Assert.False(semCache.PermitirAbrir);
            Assert.False(semCache.UsouCacheOffline);
        }
        finally
        {
            if (anterior != null) File.WriteAllBytes(cache, anterior); else File.Delete(cache);
        }
    }
}

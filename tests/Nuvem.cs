using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using PDV.Stubs.Retaguarda;

namespace PDV.Tests;

/// <summary>
/// A retaguarda substituta (stubs/Retaguarda, dados de exemplo) numa porta livre de 127.0.0.1, o
/// appsettings.json apontando para ela e a sessão como o login a deixa (URL e token das
/// configurações, empresa e usuário da resposta). Dispose para o servidor e limpa a sessão.
/// </summary>
public sealed class Nuvem : IDisposable
{
    public const string Token = "token-pdv-exemplo";
    public ServidorRetaguarda Servidor { get; } =
        ServidorRetaguarda.DeArquivo(Path.Combine(AppContext.BaseDirectory, "retaguarda.exemplo.json"));
    public string Url { get; }
    public IConfiguration Config { get; }
    private readonly AppSettingsDeTeste _appsettings;

    public Nuvem()
    {
        var porta = Configuracao.PortaLivre();
        Servidor.Iniciar(porta);
        Url = $"http://127.0.0.1:{porta}";
        Config = Configuracao.Api(Url, ("API:Token", Token));
        _appsettings = new AppSettingsDeTeste(JsonConvert.SerializeObject(new { API = new { Ambiente = "Personalizado", BaseUrl = Url, Token } }));
        Sessao.BaseURL = Url;
        Sessao.Token = Token;
        Sessao.WebEmpId = 1;
        Sessao.UsuarioID = 1;
    }

    public void Dispose()
    {
        Servidor.Dispose();
        _appsettings.Dispose();
        Sessao.BaseURL = Sessao.Token = "";
        Sessao.WebEmpId = Sessao.UsuarioID = 0;
    }
}

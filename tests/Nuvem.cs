using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using PDV.Core.Shared.Constants;
using PDV.Stubs.Retaguarda;

namespace PDV.Tests;

/// <summary>
/// Pasta de dados do PDV (ApplicationConstants.GetDataDirectory: appsettings.json, cache do plano)
/// numa pasta temporária, pelo XDG_DATA_HOME que o .NET lê em Linux; Dispose volta ao valor anterior.
/// </summary>
public sealed class PastaDeDados : IDisposable
{
    private readonly string? _anterior = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    public string Pasta { get; } = Directory.CreateTempSubdirectory("pdv-dados-").FullName;

    public PastaDeDados(object? appsettings = null)
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Pasta);
        var dados = ApplicationConstants.GetDataDirectory();
        // Nunca grava na pasta de dados real do usuário.
        if (!dados.StartsWith(Pasta))
            throw new InvalidOperationException("A pasta de dados do PDV não foi redirecionada: " + dados);
        Directory.CreateDirectory(dados);
        if (appsettings != null)
            File.WriteAllText(Path.Combine(dados, "appsettings.json"), JsonConvert.SerializeObject(appsettings));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _anterior);
        try { Directory.Delete(Pasta, true); } catch (IOException) { }
    }
}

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
    private readonly PastaDeDados _dados;

    public Nuvem()
    {
        var porta = Configuracao.PortaLivre();
        Servidor.Iniciar(porta);
        Url = $"http://127.0.0.1:{porta}";
        Config = Configuracao.Api(Url, ("API:Token", Token));
        _dados = new PastaDeDados(new { API = new { Ambiente = "Personalizado", BaseUrl = Url, Token } });
        Sessao.BaseURL = Url;
        Sessao.Tokem = Token;
        Sessao.WebEmpId = 1;
        Sessao.UsuarioID = 1;
    }

    public void Dispose()
    {
        Servidor.Dispose();
        _dados.Dispose();
        Sessao.BaseURL = Sessao.Tokem = "";
        Sessao.WebEmpId = Sessao.UsuarioID = 0;
    }
}

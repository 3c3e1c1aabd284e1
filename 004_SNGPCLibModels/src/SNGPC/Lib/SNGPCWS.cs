using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;

namespace SNGPC.Lib;

/// <summary>
/// Cliente da API REST do SNGPC da Anvisa. Cada operação pede um token em
/// v1/Authentication/GetToken com o e-mail e a senha e chama o serviço de arquivos com ele.
/// Erros de comunicação sobem como exceção; respostas de erro da API voltam com Success false.
/// </summary>
public static class SNGPCWS
{
    /// <summary>
    /// Endereço base da API. O PDV o lê da configuração Sngpc:BaseUrl, e os testes o apontam para
    /// o substituto em 127.0.0.1.
    /// </summary>
    public static string UrlBase { get; set; } = "https://sngpc-api.anvisa.gov.br/";

    private static readonly HttpClient Http = new();

    public static async Task<SngpcApiOperationResult> ValidarUsuarioApiAsync(string email, string senha)
        => (await ObterTokenAsync(email, senha)).Resultado;

    /// <summary>
    /// Envia o XML da mensagem (inventário ou movimentação) como arquivo; a resposta traz o hash
    /// com que o arquivo é consultado depois.
    /// </summary>
    public static async Task<SngpcApiOperationResult> EnviarArquivoXmlSngpcApiAsync(string email, string senha, string xml)
    {
        var (autenticacao, token) = await ObterTokenAsync(email, senha);
        if (token == null) return autenticacao;
        using var requisicao = new HttpRequestMessage(HttpMethod.Post, Endereco("v1/FileXml/EnviaArquivoXml"))
        {
            Content = new StringContent(xml, Encoding.UTF8, "application/xml")
        };
        requisicao.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var (sucesso, corpo, erro) = await ExecutarAsync(requisicao);
        return new SngpcApiOperationResult
        {
            Success = sucesso,
            Message = sucesso ? "Arquivo enviado à Anvisa; aguardando validação." : "A Anvisa recusou o arquivo: " + erro,
            ResponseBody = corpo,
            ErrorDetails = sucesso ? null : erro
        };
    }

    public static async Task<SngpcFileQueryResult> ConsultarArquivoXmlSngpcApiAsync(string email, string senha, string cnpj, string hash)
    {
        var (autenticacao, token) = await ObterTokenAsync(email, senha);
        if (token == null)
            return new SngpcFileQueryResult { Message = autenticacao.Message, ResponseBody = autenticacao.ResponseBody, ErrorDetails = autenticacao.ErrorDetails };
        var caminho = $"v1/FileXml/ConsultaDadosArquivoXml/{Uri.EscapeDataString(email)}/{Uri.EscapeDataString(cnpj)}/{Uri.EscapeDataString(hash)}";
        using var requisicao = new HttpRequestMessage(HttpMethod.Get, Endereco(caminho));
        requisicao.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var (sucesso, corpo, erro) = await ExecutarAsync(requisicao);
        var status = !sucesso ? SngpcFileStatus.Unknown : SngpcApiClient.LerCampo(corpo, "situacao") switch
        {
            "Validado" => SngpcFileStatus.Accepted,
            "Erro" => SngpcFileStatus.Rejected,
            "Em processamento" => SngpcFileStatus.Processed,
            _ => SngpcFileStatus.NoStatus
        };
        return new SngpcFileQueryResult
        {
            Success = sucesso,
            Status = status,
            ValidatedMovementEndDate = status == SngpcFileStatus.Accepted &&
                SngpcApiClient.TryParseLastValidatedMovementEndDate(corpo, out var dataFim) ? dataFim : null,
            Message = sucesso ? "Situação do arquivo: " + (SngpcApiClient.LerCampo(corpo, "mensagem") ?? status.ToString()) : "Falha na consulta: " + erro,
            ResponseBody = corpo,
            ErrorDetails = sucesso ? null : erro
        };
    }

    /// <summary>
    /// Token null quando a Anvisa não aceitou o e-mail e a senha; o resultado diz então o motivo.
    /// </summary>
    private static async Task<(SngpcApiOperationResult Resultado, string? Token)> ObterTokenAsync(string email, string senha)
    {
        using var requisicao = new HttpRequestMessage(HttpMethod.Post, Endereco("v1/Authentication/GetToken"))
        {
            Content = JsonContent.Create(new { email, senha })
        };
        var (sucesso, corpo, erro) = await ExecutarAsync(requisicao);
        var token = sucesso ? SngpcApiClient.LerCampo(corpo, "token") : null;
        var resultado = new SngpcApiOperationResult
        {
            Success = !string.IsNullOrEmpty(token),
            Message = !string.IsNullOrEmpty(token) ? "Usuário SNGPC validado."
                : "A Anvisa não validou o usuário: " + (erro ?? "resposta sem token."),
            ResponseBody = corpo,
            ErrorDetails = !string.IsNullOrEmpty(token) ? null : erro ?? "Resposta sem token."
        };
        return (resultado, string.IsNullOrEmpty(token) ? null : token);
    }

    private static Uri Endereco(string caminho) => new(new Uri(UrlBase.TrimEnd('/') + "/"), caminho);

    /// <summary>
    /// Numa resposta de erro, o detalhe é o status HTTP com a mensagem que a Anvisa deu.
    /// </summary>
    private static async Task<(bool Sucesso, string Corpo, string? Erro)> ExecutarAsync(HttpRequestMessage requisicao)
    {
        using var resposta = await Http.SendAsync(requisicao);
        var corpo = await resposta.Content.ReadAsStringAsync();
        if (resposta.IsSuccessStatusCode) return (true, corpo, null);
        var mensagem = SngpcApiClient.LerCampo(corpo, "mensagem");
        return (false, corpo, $"HTTP {(int)resposta.StatusCode} ({resposta.ReasonPhrase})" + (mensagem == null ? "" : ": " + mensagem));
    }
}

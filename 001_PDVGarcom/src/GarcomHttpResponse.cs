using System.Net;
using System.Text.Json;

namespace PDV.Garcom;

/// <summary>
/// Resposta de uma requisição do app do garçom. Cada resposta é escrita uma única vez e fecha a
/// conexão; os cabeçalhos CORS já foram postos por quem chama.
/// </summary>
internal sealed class GarcomHttpResponse
{
    private readonly HttpListenerContext _ctx;

    public GarcomHttpResponse(HttpListenerContext ctx) => _ctx = ctx;

    /// <summary>True assim que algo foi escrito: os caminhos de erro só respondem se ainda for false.</summary>
    public bool Sent { get; private set; }

    /// <summary>Objeto em JSON com as opções do servidor (camelCase, sem nulos).</summary>
    public void Json(object? obj, int status = 200) =>
        Escrever(status, "application/json; charset=utf-8", JsonSerializer.SerializeToUtf8Bytes(obj, GarcomHttpServer.JsonOpts));

    /// <summary>Só o status, sem corpo (204 do preflight, 404 sem index.html).</summary>
    public void Empty(int status) => Escrever(status, null, Array.Empty<byte>());

    public void Bytes(byte[] dados, string contentType) => Escrever(200, contentType, dados);

    private void Escrever(int status, string? contentType, byte[] corpo)
    {
        // Marca antes de escrever: se o cliente caiu no meio, ninguém tenta responder de novo.
        Sent = true;
        var r = _ctx.Response;
        r.StatusCode = status;
        if (contentType != null) r.ContentType = contentType;
        r.ContentLength64 = corpo.Length;
        if (corpo.Length > 0) r.OutputStream.Write(corpo, 0, corpo.Length);
        r.Close();
    }
}

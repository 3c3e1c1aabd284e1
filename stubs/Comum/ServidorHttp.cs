// Peça comum dos servidores substitutos de stubs/ (retaguarda, iFood, SuperTEF): um HttpListener
// em 127.0.0.1 que entrega cada requisição a uma tabela de rotas e responde JSON. Não substitui
// nada por si; cada projeto de stubs/ inclui este arquivo (Compile Link) e o usa como interno.
using System.Collections.Specialized;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Web;

namespace PDV.Stubs;

internal sealed class Requisicao
{
    public required string Metodo { get; init; }
    public required string Caminho { get; init; }
    public required string Corpo { get; init; }
    public required NameValueCollection Consulta { get; init; }
    public string? Autorizacao { get; init; }

    /// <summary>Grupos capturados pelo padrão da rota, na ordem.</summary>
    public string[] Parametros { get; set; } = Array.Empty<string>();

    private JsonNode? _json;
    private bool _lido;

    /// <summary>Corpo como JSON; null quando vazio ou inválido.</summary>
    public JsonNode? Json
    {
        get
        {
            if (!_lido)
            {
                _lido = true;
                try { _json = string.IsNullOrWhiteSpace(Corpo) ? null : JsonNode.Parse(Corpo); }
                catch (JsonException) { _json = null; }
            }
            return _json;
        }
    }

    public JsonObject Objeto => Json as JsonObject ?? new JsonObject();

    /// <summary>Corpo application/x-www-form-urlencoded.</summary>
    public NameValueCollection Formulario => HttpUtility.ParseQueryString(Corpo);

    public int Parametro(int i) => int.Parse(Parametros[i], CultureInfo.InvariantCulture);
}

internal sealed record Resposta(int Status, byte[] Corpo, string Tipo)
{
    private static readonly JsonSerializerOptions Opcoes = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static Resposta Json(JsonNode? no, int status = 200) =>
        new(status, Encoding.UTF8.GetBytes(no?.ToJsonString(Opcoes) ?? "null"), "application/json; charset=utf-8");

    public static Resposta Texto(string texto, string tipo = "text/plain; charset=utf-8", int status = 200) =>
        new(status, Encoding.UTF8.GetBytes(texto), tipo);

    public static Resposta Vazia(int status) => new(status, Array.Empty<byte>(), "text/plain");
}

/// <summary>Rotas por método e padrão (expressão regular sobre o caminho inteiro).</summary>
internal sealed class Rotas
{
    private readonly List<(string Metodo, Regex Padrao, Func<Requisicao, Resposta> Acao)> _lista = new();

    public void Add(string metodo, string padrao, Func<Requisicao, Resposta> acao) =>
        _lista.Add((metodo, new Regex("^" + padrao + "$", RegexOptions.CultureInvariant), acao));

    public Resposta Despachar(Requisicao r)
    {
        foreach (var (metodo, padrao, acao) in _lista)
        {
            if (metodo != r.Metodo)
                continue;
            var m = padrao.Match(r.Caminho);
            if (!m.Success)
                continue;
            r.Parametros = m.Groups.Cast<Group>().Skip(1).Select(g => g.Value).ToArray();
            return acao(r);
        }

        return Resposta.Json(new JsonObject { ["message"] = $"Rota não encontrada: {r.Metodo} {r.Caminho}" }, 404);
    }
}

internal sealed class ServidorHttp
{
    private readonly Func<Requisicao, Resposta> _tratar;
    private HttpListener? _ouvinte;

    public ServidorHttp(Func<Requisicao, Resposta> tratar)
    {
        _tratar = tratar;
    }

    /// <summary>Escuta só em 127.0.0.1, na porta dada.</summary>
    public void Iniciar(int porta)
    {
        if (_ouvinte != null)
            throw new InvalidOperationException("Servidor já iniciado.");
        var ouvinte = new HttpListener();
        ouvinte.Prefixes.Add($"http://127.0.0.1:{porta}/");
        ouvinte.Start();
        _ouvinte = ouvinte;
        _ = Task.Run(() => LacoAsync(ouvinte));
    }

    public void Parar()
    {
        var ouvinte = _ouvinte;
        _ouvinte = null;
        ouvinte?.Close();
    }

    /// <summary>Para os programas de stubs/: espera Ctrl+C.</summary>
    public static Task EsperarCtrlC()
    {
        var fim = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            fim.TrySetResult();
        };
        return fim.Task;
    }

    private async Task LacoAsync(HttpListener ouvinte)
    {
        while (ouvinte.IsListening)
        {
            HttpListenerContext contexto;
            try
            {
                contexto = await ouvinte.GetContextAsync();
            }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return; // parado
            }
            _ = Task.Run(() => Atender(contexto));
        }
    }

    private void Atender(HttpListenerContext contexto)
    {
        Resposta resposta;
        try
        {
            using var leitor = new StreamReader(contexto.Request.InputStream, Encoding.UTF8);
            var caminho = Uri.UnescapeDataString(contexto.Request.Url!.AbsolutePath);
            if (caminho.Length > 1)
                caminho = caminho.TrimEnd('/');
            resposta = _tratar(new Requisicao
            {
                Metodo = contexto.Request.HttpMethod,
                Caminho = caminho,
                Corpo = leitor.ReadToEnd(),
                Consulta = contexto.Request.QueryString,
                Autorizacao = contexto.Request.Headers["Authorization"]
            });
        }
        catch (Exception ex)
        {
            resposta = Resposta.Json(new JsonObject { ["message"] = ex.Message }, 500);
        }

        try
        {
            contexto.Response.StatusCode = resposta.Status;
            contexto.Response.ContentType = resposta.Tipo;
            contexto.Response.ContentLength64 = resposta.Corpo.Length;
            contexto.Response.OutputStream.Write(resposta.Corpo);
            contexto.Response.Close();
        }
        catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or IOException)
        {
            // O cliente desistiu da conexão.
        }
    }
}

/// <summary>Leitura tolerante de valores JSON: números podem vir como texto ("12.50" ou "12,50").</summary>
internal static class Ler
{
    public static string? Texto(JsonNode? no) =>
        no is JsonValue v ? (v.TryGetValue<string>(out var s) ? s : v.ToJsonString()) : null;

    public static decimal Decimal(JsonNode? no) => Decimal(Texto(no));

    public static decimal Decimal(string? texto)
    {
        var s = texto?.Trim();
        if (string.IsNullOrEmpty(s))
            return 0m;
        if (s.Contains(','))
            s = s.Replace(".", "").Replace(',', '.');
        return decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : 0m;
    }

    public static int? Inteiro(JsonNode? no) => Inteiro(Texto(no));

    public static int? Inteiro(string? texto) =>
        decimal.TryParse(texto?.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? (int)d : null;

    public static bool Logico(JsonNode? no) =>
        no is JsonValue v && (v.TryGetValue<bool>(out var b) ? b : Texto(no) is "1" or "true");

    public static string Digitos(JsonNode? no) => new((Texto(no) ?? "").Where(char.IsDigit).ToArray());
}

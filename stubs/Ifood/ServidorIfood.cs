// Substituto (stand-in) da API de merchants do iFood, que IfoodAuthService e IfoodOperationalService
// (003_PDV) chamam: OAuth em /authentication/v1.0/oauth/token (client_credentials,
// authorization_code, refresh_token) e /authentication/v1.0/oauth/userCode, o merchant em
// /merchant/v1.0/merchants/{id} e o polling em /events/v1.0/events:polling, que devolve como
// eventos PLACED os pedidos do arquivo de dados. Os eventos voltam a cada polling enquanto não
// forem reconhecidos (o PDV não envia reconhecimento). A página /autorizar faz o papel do portal
// onde a loja confirma o user-code e recebe o código de autorização.
using System.Collections.Specialized;
using System.Globalization;
using System.Text.Json.Nodes;

namespace PDV.Stubs.Ifood;

public sealed class ServidorIfood : IDisposable
{
    /// <summary>
    /// expiresIn is only reported. Tokens kept in _tokens are never removed, so they keep working
    /// here after the time that iFood would end them.
    /// </summary>
    private const int ValidadeTokenSegundos = 21600;

    private readonly JsonObject _dados;
    private readonly object _trava = new();
    private readonly Rotas _rotas = new();
    private readonly ServidorHttp _http;
    private readonly Dictionary<string, string> _tokens = new();
    private readonly Dictionary<string, string> _refreshTokens = new();
    private readonly Dictionary<string, (string ClientId, string Verificador, string? Codigo)> _userCodes = new();
    private readonly List<JsonObject> _eventos = new();
    private int _porta;

    /// <param name="dados">{ "clientes": [{clientId, clientSecret}], "merchants": [{id, name, status}],
    /// "pedidos": [pedido no formato que o PDV lê] }</param>
    public ServidorIfood(JsonObject dados)
    {
        _dados = dados;
        foreach (var pedido in Lista("pedidos").OfType<JsonObject>())
        {
            var criado = Ler.Texto(pedido["createdAt"]) ?? DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);
            pedido["createdAt"] = criado;
            _eventos.Add(new JsonObject
            {
                ["id"] = Guid.NewGuid().ToString(),
                ["code"] = "PLC",
                ["fullCode"] = "PLACED",
                ["orderId"] = pedido["id"]?.DeepClone(),
                ["merchantId"] = pedido["merchantId"]?.DeepClone() ?? Lista("merchants").OfType<JsonObject>().FirstOrDefault()?["id"]?.DeepClone(),
                ["createdAt"] = criado,
                ["payload"] = pedido.DeepClone()
            });
        }

        _http = new ServidorHttp(Tratar);
        _rotas.Add("POST", "/authentication/v1.0/oauth/token", r => Token(r.Formulario));
        _rotas.Add("POST", "/authentication/v1.0/oauth/userCode", r => UserCode(r.Formulario["clientId"]));
        _rotas.Add("GET", "/autorizar", r => Autorizar(r.Consulta["userCode"]));
        _rotas.Add("GET", "/merchant/v1.0/merchants/([^/]+)", r => Autenticado(r, () => Merchant(r.Parametros[0])));
        _rotas.Add("GET", "/events/v1.0/events:polling", r => Autenticado(r, () => Polling(r.Consulta["types"])));
    }

    public static ServidorIfood DeArquivo(string caminho) => new(JsonNode.Parse(File.ReadAllText(caminho))!.AsObject());

    public void Iniciar(int porta)
    {
        _porta = porta;
        _http.Iniciar(porta);
    }

    public void Parar() => _http.Parar();

    public void Dispose() => Parar();

    private Resposta Tratar(Requisicao r)
    {
        lock (_trava)
            return _rotas.Despachar(r);
    }

    private Resposta Token(NameValueCollection f)
    {
        var clientId = f["clientId"] ?? "";
        var cliente = Lista("clientes").OfType<JsonObject>().FirstOrDefault(c => Ler.Texto(c["clientId"]) == clientId);
        if (cliente == null || Ler.Texto(cliente["clientSecret"]) != f["clientSecret"])
            return Negado("Invalid client credentials");

        switch (f["grantType"])
        {
            case "client_credentials":
                break;
            case "authorization_code":
                var autorizado = _userCodes.FirstOrDefault(u => u.Value.Codigo != null && u.Value.Codigo == f["authorizationCode"]);
                if (autorizado.Key == null || autorizado.Value.ClientId != clientId || autorizado.Value.Verificador != f["authorizationCodeVerifier"])
                    return Negado("Invalid authorization code or verifier");
                _userCodes.Remove(autorizado.Key);
                break;
            case "refresh_token":
                if (f["refreshToken"] is not { } refresh || !_refreshTokens.Remove(refresh, out var dono) || dono != clientId)
                    return Negado("Invalid refresh token");
                break;
            default:
                return Resposta.Json(new JsonObject { ["error"] = new JsonObject { ["code"] = "BadRequest", ["message"] = "Unsupported grantType" } }, 400);
        }

        var accessToken = Guid.NewGuid().ToString("N");
        var refreshToken = Guid.NewGuid().ToString("N");
        _tokens[accessToken] = clientId;
        _refreshTokens[refreshToken] = clientId;
        return Resposta.Json(new JsonObject
        {
            ["accessToken"] = accessToken,
            ["refreshToken"] = refreshToken,
            ["tokenType"] = "bearer",
            ["expiresIn"] = ValidadeTokenSegundos
        });
    }

    private Resposta UserCode(string? clientId)
    {
        if (!Lista("clientes").OfType<JsonObject>().Any(c => Ler.Texto(c["clientId"]) == clientId))
            return Negado("Invalid clientId");
        var codigo = Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
        var verificador = Guid.NewGuid().ToString("N");
        // The 600 seconds returned as expiresIn are not enforced. A user code stays valid until it
        // is used to obtain a token.
        _userCodes[codigo] = (clientId!, verificador, null);
        var url = $"http://127.0.0.1:{_porta}/autorizar";
        return Resposta.Json(new JsonObject
        {
            ["userCode"] = codigo,
            ["authorizationCodeVerifier"] = verificador,
            ["verificationUrl"] = url,
            ["verificationUrlComplete"] = $"{url}?userCode={codigo}",
            ["expiresIn"] = 600
        });
    }

    /// <summary>O "portal": a loja confirma o user-code e vê o código de autorização a colar no PDV.</summary>
    private Resposta Autorizar(string? userCode)
    {
        if (userCode == null || !_userCodes.TryGetValue(userCode, out var pendente))
            return Resposta.Texto("Código de usuário inválido ou expirado.", status: 404);
        var codigo = pendente.Codigo ?? Guid.NewGuid().ToString("N")[..12].ToUpperInvariant();
        _userCodes[userCode] = pendente with { Codigo = codigo };
        return Resposta.Texto($"Acesso autorizado. Código de autorização: {codigo}");
    }

    private Resposta Autenticado(Requisicao r, Func<Resposta> acao)
    {
        var token = r.Autorizacao is { } a && a.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? a[7..].Trim() : null;
        return token != null && _tokens.ContainsKey(token) ? acao() : Negado("Token ausente, expirado ou inválido");
    }

    private Resposta Merchant(string id)
    {
        var merchant = Lista("merchants").OfType<JsonObject>()
            .FirstOrDefault(m => string.Equals(Ler.Texto(m["id"]), id, StringComparison.OrdinalIgnoreCase));
        return merchant != null
            ? Resposta.Json(merchant.DeepClone())
            : Resposta.Json(new JsonObject { ["error"] = new JsonObject { ["code"] = "NotFound", ["message"] = "Merchant not found" } }, 404);
    }

    /// <summary>Eventos dos tipos pedidos (types=PLC,REC,...); sem eventos, 204 sem corpo.</summary>
    private Resposta Polling(string? tipos)
    {
        var aceitos = (tipos ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var eventos = _eventos.Where(e => aceitos.Length == 0 || aceitos.Contains(Ler.Texto(e["code"]))).ToList();
        return eventos.Count == 0
            ? Resposta.Vazia(204)
            : Resposta.Json(new JsonArray(eventos.Select(e => (JsonNode?)e.DeepClone()).ToArray()));
    }

    private JsonArray Lista(string nome) => _dados[nome] as JsonArray ?? new JsonArray();

    private static Resposta Negado(string mensagem) =>
        Resposta.Json(new JsonObject { ["error"] = new JsonObject { ["code"] = "Unauthorized", ["message"] = mensagem } }, 401);
}

// Substituto (stand-in) da API SuperTEF, o serviço de pagamento em maquininha (POS) que
// SuperTefClient/SuperTefService (003_PDV) chamam: POST pagamentos cria um pagamento e
// GET pagamentos/by-uniqueid/{id} responde o estado dele. Não há terminal nem cartão de verdade:
// o pagamento fica "pago" (payment_status 4) a partir da segunda consulta, como se o cliente
// tivesse passado o cartão depois da primeira.
using System.Globalization;
using System.Text.Json.Nodes;

namespace PDV.Stubs.SuperTef;

/// <summary>
/// Requests handed to Tratar are served one at a time under a single lock, refused with 401 when a
/// token was configured and the Bearer header differs, and otherwise dispatched by method and path
/// to Criar or Consultar. Payments live only in memory, keyed by the dictionary count plus one and
/// paired with how many times each was queried. Every reply is a deep copy, so later changes to a
/// stored payment never reach an earlier response.
/// </summary>
public sealed class ServidorSuperTef : IDisposable
{
    private const int Aguardando = 1, Pago = 4;

    private readonly object _trava = new();
    private readonly Rotas _rotas = new();
    private readonly ServidorHttp _http;
    private readonly string? _token;
    private readonly Dictionary<int, (JsonObject Pagamento, int Consultas)> _pagamentos = new();

    /// <param name="token">Quando informado, exige "Authorization: Bearer {token}".</param>
    public ServidorSuperTef(string? token = null)
    {
        _token = token;
        _http = new ServidorHttp(Tratar);
        // A API fica sob um caminho da base configurada (ex.: /api).
        _rotas.Add("POST", @"(?:/[\w.-]+)*/pagamentos", Criar);
        _rotas.Add("GET", @"(?:/[\w.-]+)*/pagamentos/by-uniqueid/(\d+)", Consultar);
    }

    public void Iniciar(int porta) => _http.Iniciar(porta);

    public void Parar() => _http.Parar();

    public void Dispose() => Parar();

    private Resposta Tratar(Requisicao r)
    {
        lock (_trava)
        {
            if (_token != null && r.Autorizacao != "Bearer " + _token)
                return Resposta.Json(new JsonObject { ["message"] = "Unauthenticated." }, 401);
            return _rotas.Despachar(r);
        }
    }

    private Resposta Criar(Requisicao r)
    {
        var b = r.Objeto;
        var tipo = Ler.Texto(b["transaction_type"]);
        string? erro =
            string.IsNullOrWhiteSpace(Ler.Texto(b["client_uid"])) ? "O campo client_uid é obrigatório."
            : Ler.Decimal(b["amount"]) <= 0 ? "O valor deve ser maior que zero."
            : tipo is not ("0" or "1" or "2" or "3") ? "Tipo de transação inválido."
            : null;
        if (erro != null)
            return Falha(erro);

        var id = _pagamentos.Count + 1;
        var pagamento = new JsonObject
        {
            ["payment_uniqueid"] = id,
            ["created_at"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            ["payment_status"] = Aguardando,
            ["payment_message"] = "Aguardando pagamento no POS.",
            ["payment_order"] = new JsonObject
            {
                ["pos_id"] = Ler.Inteiro(b["pos_id"]) ?? 0,
                ["installment_type"] = Ler.Inteiro(b["installment_type"]) ?? 1,
                ["transaction_type"] = tipo,
                ["installment_count"] = Ler.Inteiro(b["installment_count"]) ?? 1,
                ["amount"] = Ler.Decimal(b["amount"]),
                ["order_id"] = Ler.Texto(b["order_id"]) ?? "",
                ["description"] = Ler.Texto(b["description"]) ?? ""
            },
            ["payment_data"] = null
        };
        _pagamentos[id] = (pagamento, 0);
        return Resposta.Json(pagamento.DeepClone(), 201);
    }

    private Resposta Consultar(Requisicao r)
    {
        var id = r.Parametro(0);
        if (!_pagamentos.TryGetValue(id, out var p))
            return Falha("Pagamento não encontrado.");

        var consultas = p.Consultas + 1;
        _pagamentos[id] = (p.Pagamento, consultas);
        if (consultas >= 2 && Ler.Inteiro(p.Pagamento["payment_status"]) == Aguardando)
            Aprovar(p.Pagamento, id);
        return Resposta.Json(p.Pagamento.DeepClone());
    }

    private static void Aprovar(JsonObject pagamento, int id)
    {
        var pedido = (JsonObject)pagamento["payment_order"]!;
        var pix = Ler.Texto(pedido["transaction_type"]) == "3";
        pagamento["payment_status"] = Pago;
        pagamento["payment_message"] = "Pagamento aprovado.";
        pagamento["payment_data"] = new JsonObject
        {
            ["pos_id"] = pedido["pos_id"]!.DeepClone(),
            ["id_payment"] = $"ST{id:D8}",
            ["cardholder_name"] = pix ? "" : "CLIENTE",
            ["brand"] = pix ? "PIX" : "VISA",
            ["nsu"] = (100000 + id).ToString(CultureInfo.InvariantCulture),
            ["authorization_code"] = (900000 + id).ToString(CultureInfo.InvariantCulture),
            ["authorization_date_time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            ["acquirer_banco"] = "",
            ["acquirer_cnpj"] = ""
        };
    }

    /// <summary>Recusa no formato da API: HTTP 200 com status false e a lista de erros.</summary>
    private static Resposta Falha(string erro) =>
        Resposta.Json(new JsonObject { ["status"] = false, ["errors"] = new JsonArray(new JsonArray(erro)) });
}

// Substituto da retaguarda na nuvem, parte dos pedidos de delivery: as rotas /api/v1/pedidos-delivery
// que ApiClient chama para PedidoDeliverySyncService (003_PDV). Os pedidos ficam em "pedidos_delivery",
// no formato que o PDV lê; bairros, endereços e motoboys vêm dos dados iniciais.
// Estados: novo → aprovado → finalizado, ou cancelado; finalizar exige o pedido aprovado.
using System.Globalization;
using System.Text.Json.Nodes;

namespace PDV.Stubs.Retaguarda;

public sealed partial class ServidorRetaguarda
{
    private static readonly string[] EstadosDelivery = { "novo", "aprovado", "finalizado", "cancelado" };

    private void MapearRotasDelivery()
    {
        // Pedidos do arquivo sem data entram como feitos agora (a importação só traz os do dia).
        foreach (var p in Lista("pedidos_delivery").OfType<JsonObject>())
        {
            if (p["created_at"] == null)
            {
                p["created_at"] = Agora();
                p["hora"] = DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture);
            }
            p["itens"] ??= new JsonArray();
            PedidoAlterado(p);
        }

        const string pedido = @"/api/v1/pedidos-delivery/(\d+)";
        _rotas.Add("GET", "/api/v1/pedidos-delivery", PedidosDelivery);
        _rotas.Add("POST", "/api/v1/pedidos-delivery", r => PedidoCriar(r.Objeto));
        _rotas.Add("GET", "/api/v1/pedidos-delivery/bairros", _ => Ok(Copia(Lista("bairros"))));
        _rotas.Add("GET", @"/api/v1/pedidos-delivery/clientes/(\d+)/enderecos", r => Ok(Copia(Lista("enderecos").OfType<JsonObject>()
            .Where(e => Ler.Inteiro(e["cliente_id"]) == r.Parametro(0)))));
        _rotas.Add("GET", pedido, r => NoPedido(r, (p, _) => Ok(new JsonObject
        {
            ["pedido"] = p.DeepClone(),
            ["tipos_pagamento"] = new JsonObject(Lista("tipos_pagamento").OfType<JsonObject>()
                .Select(t => KeyValuePair.Create(Ler.Texto(t["id"]) ?? "", (JsonNode?)t["nome"]?.DeepClone()))),
            ["motoboys"] = Copia(Lista("motoboys"))
        })));
        _rotas.Add("GET", pedido + "/dados-impressao", r => NoPedido(r, (p, _) => DadosImpressao(p)));
        _rotas.Add("POST", pedido + "/itens", r => EmAberto(r, PedidoAdicionarItem, "adicionar"));
        _rotas.Add("DELETE", pedido + @"/itens/(\d+)", r => EmAberto(r, (p, _) =>
        {
            var itens = (JsonArray)p["itens"]!;
            var item = PorId(itens, r.Parametro(1));
            if (item == null)
                return FalhaDelivery(404, "Item não encontrado.");
            itens.Remove(item);
            return PedidoAlterado(p);
        }, "remover"));
        _rotas.Add("PUT", pedido + "/estado", r => NoPedido(r, PedidoEstado));
        _rotas.Add("PUT", pedido + "/desconto", r => NoPedido(r, (p, b) =>
        {
            AplicarDesconto(p, b);
            return PedidoAlterado(p);
        }));
        _rotas.Add("PUT", pedido + "/taxa-entrega", r => NoPedido(r, (p, b) =>
        {
            p["valor_entrega"] = Ler.Decimal(b["valor_entrega"]);
            return PedidoAlterado(p);
        }));
        _rotas.Add("POST", pedido + "/finalizar", r => NoPedido(r, PedidoFinalizar));
        _rotas.Add("POST", pedido + "/finalizar-pdv", r => NoPedido(r, PedidoFinalizar));
    }

    private Resposta PedidosDelivery(Requisicao r)
    {
        var todos = Lista("pedidos_delivery").OfType<JsonObject>().ToList();
        var estado = r.Consulta["estado"];
        var limite = Ler.Inteiro(r.Consulta["limit"]) ?? 200;
        var contagem = new JsonObject { ["nao_lidos"] = todos.Count(p => Ler.Inteiro(p["pedido_lido"]) != 1) };
        foreach (var e in EstadosDelivery)
            contagem[e] = todos.Count(p => Ler.Texto(p["estado"]) == e);
        return Ok(new JsonObject
        {
            ["pedidos"] = Copia(todos.Where(p => string.IsNullOrEmpty(estado) || Ler.Texto(p["estado"]) == estado)
                .OrderByDescending(p => Ler.Inteiro(p["id"])).Take(limite)),
            ["contagem"] = contagem
        });
    }

    private Resposta PedidoCriar(JsonObject b)
    {
        var retirada = Ler.Logico(b["retirada"]);
        var clienteId = Ler.Inteiro(b["cliente_id"]);
        string rua = "", numero = "", referencia = "";
        JsonObject? bairro = null;
        if (!retirada)
        {
            if (Ler.Inteiro(b["endereco_id"]) is > 0 and var enderecoId)
            {
                var e = PorId(Lista("enderecos"), enderecoId);
                if (e == null || Ler.Inteiro(e["cliente_id"]) != clienteId)
                    return FalhaDelivery(422, "Endereço não encontrado para o cliente.");
                (rua, numero, referencia) = (Ler.Texto(e["rua"]) ?? "", Ler.Texto(e["numero"]) ?? "", Ler.Texto(e["referencia"]) ?? "");
                bairro = PorId(Lista("bairros"), Ler.Inteiro(e["bairro_id"]));
            }
            else
            {
                var e = b["endereco"] as JsonObject ?? new JsonObject();
                bairro = PorId(Lista("bairros"), Ler.Inteiro(e["bairro_id"]));
                (rua, numero, referencia) = (Ler.Texto(e["rua"])?.Trim() ?? "", Ler.Texto(e["numero"])?.Trim() ?? "", Ler.Texto(e["referencia"]) ?? "");
                if (bairro == null)
                    return FalhaDelivery(422, "Informe bairro.");
                if (rua.Length == 0)
                    return FalhaDelivery(422, "Informe rua.");
                if (numero.Length == 0)
                    return FalhaDelivery(422, "Informe o número.");
                // Endereço novo de cliente cadastrado fica guardado para os próximos pedidos.
                if (clienteId > 0)
                    Guardar(Lista("enderecos"), new JsonObject
                    {
                        ["cliente_id"] = clienteId,
                        ["rua"] = rua,
                        ["numero"] = numero,
                        ["referencia"] = referencia,
                        ["tipo"] = Ler.Texto(e["tipo"]) ?? "casa",
                        ["bairro_id"] = bairro["id"]!.DeepClone(),
                        ["info"] = bairro["nome"]?.DeepClone(),
                        ["valor_entrega"] = bairro["valor_entrega"]?.DeepClone()
                    });
            }
            if (bairro == null)
                return FalhaDelivery(422, "Informe bairro.");
        }

        var pedidos = Lista("pedidos_delivery");
        var p = new JsonObject
        {
            ["numero_sequencial"] = ProximoId(pedidos, "numero_sequencial"),
            ["estado"] = "novo",
            ["valor_entrega"] = retirada ? 0m : Ler.Decimal(bairro!["valor_entrega"]),
            ["desconto"] = 0m,
            ["desconto_percentual"] = 0m,
            ["tipo_pagamento"] = "",
            ["status_pagamento"] = "",
            ["observacao"] = Ler.Texto(b["observacao"]) ?? "",
            ["pedido_lido"] = 1,
            ["troco_para"] = null,
            ["motoboy_id"] = null,
            ["created_at"] = Agora(),
            ["hora"] = DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture),
            ["cliente_id"] = clienteId > 0 ? clienteId : null,
            ["cliente_nome"] = Ler.Texto(b["cliente_nome"]) ?? "",
            ["cliente_telefone"] = Ler.Texto(b["cliente_fone"]) ?? "",
            ["retirada"] = retirada,
            ["endereco_rua"] = rua,
            ["endereco_numero"] = numero,
            ["endereco_bairro"] = Ler.Texto(bairro?["nome"]) ?? "",
            ["endereco_resumo"] = retirada ? "Retirada no balcão" : $"{rua}, {numero} - {Ler.Texto(bairro!["nome"])}",
            ["endereco_referencia"] = referencia,
            ["agendamento"] = Ler.Logico(b["agendamento"]),
            ["data_agendamento"] = Ler.Texto(b["data_agendamento"]) ?? "",
            ["inicio_agendamento"] = Ler.Texto(b["inicio_agendamento"]) ?? "",
            ["fim_agendamento"] = Ler.Texto(b["fim_agendamento"]) ?? "",
            ["itens"] = new JsonArray()
        };
        AplicarDesconto(p, b);
        Guardar(pedidos, p);
        return PedidoAlterado(p, 201);
    }

    private Resposta PedidoAdicionarItem(JsonObject p, JsonObject b)
    {
        var produto = PorId(Lista("produtos"), Ler.Inteiro(b["produto_id"]));
        if (produto == null)
            return FalhaDelivery(422, "Produto não encontrado.");
        var quantidade = Ler.Decimal(b["quantidade"]);
        if (quantidade <= 0)
            return FalhaDelivery(422, "Quantidade inválida.");

        var adicionais = Ids(b["adicionais"]);
        var sabores = Ids(b["pizzas"]);
        var itemId = ProximoIdItem("pedidos_delivery", "id");
        ((JsonArray)p["itens"]!).Add(new JsonObject
        {
            ["id"] = itemId,
            ["produto_id"] = produto["id"]!.DeepClone(),
            ["variacao_id"] = b["variacao_id"]?.DeepClone(),
            ["tamanho_id"] = b["tamanho_id"]?.DeepClone(),
            ["nome"] = produto["nome"]?.DeepClone(),
            ["quantidade"] = quantidade,
            ["valor_unitario"] = Ler.Decimal(b["valor_unitario"]),
            ["sub_total"] = Ler.Decimal(b["sub_total"]),
            ["observacao"] = Ler.Texto(b["observacao"]) ?? "",
            ["estado"] = Ler.Texto(b["estado"]) ?? "novo",
            ["nao_integrado"] = false,
            ["adicionais"] = Nomes(Lista("adicionais"), adicionais),
            ["sabores"] = Nomes(Lista("produtos"), sabores)
        });
        return PedidoAlterado(p);
    }

    private Resposta PedidoEstado(JsonObject p, JsonObject b)
    {
        var novo = (Ler.Texto(b["estado"]) ?? "").Trim().ToLowerInvariant();
        if (!EstadosDelivery.Contains(novo))
            return FalhaDelivery(422, $"Estado inválido: {novo}.");
        var atual = Ler.Texto(p["estado"]);
        if (atual != novo && atual is "finalizado" or "cancelado")
            return FalhaDelivery(422, $"Pedido já {atual}.");
        p["estado"] = novo;
        if (b["motivo"] != null)
            p["motivo"] = b["motivo"]!.DeepClone();
        return PedidoAlterado(p);
    }

    /// <summary>Finaliza um pedido aprovado (também na rota finalizar-pdv, que traz nfce_id).</summary>
    private Resposta PedidoFinalizar(JsonObject p, JsonObject b)
    {
        var atual = Ler.Texto(p["estado"]);
        if (atual is "finalizado" or "cancelado")
            return FalhaDelivery(422, $"Pedido já {atual}.");
        if (atual != "aprovado")
            return FalhaDelivery(422, "Aprove o pedido antes de finalizar.");
        var tipo = Ler.Texto(b["tipo_pagamento"])?.Trim();
        if (string.IsNullOrEmpty(tipo))
            return FalhaDelivery(422, "Informe o tipo de pagamento.");

        p["tipo_pagamento"] = tipo;
        p["status_pagamento"] = "aprovado";
        p["estado"] = "finalizado";
        foreach (var campo in new[] { "motoboy_id", "nfce_id" })
            if (b[campo] != null)
                p[campo] = Ler.Inteiro(b[campo]);
        foreach (var campo in new[] { "troco_para", "valor_comissao" })
            if (b[campo] != null)
                p[campo] = Ler.Decimal(b[campo]);
        return PedidoAlterado(p);
    }

    private Resposta DadosImpressao(JsonObject p)
    {
        var emitente = _dados["emitente"] as JsonObject ?? new JsonObject();
        var pedido = (JsonObject)p.DeepClone();
        pedido["troco_para"] = Ler.Decimal(p["troco_para"]);
        pedido["pagamento_aprovado"] = !Ler.Logico(p["pagamento_pendente"]);
        pedido["status_pagamento_exibicao"] = Ler.Logico(p["pagamento_pendente"]) ? "Pagamento pendente" : NomeTipoPagamento(Ler.Texto(p["tipo_pagamento"]) ?? "");
        pedido["endereco"] = p["endereco_resumo"]?.DeepClone();
        return Ok(new JsonObject
        {
            ["empresa"] = new JsonObject
            {
                ["nome"] = (emitente["nome_fantasia"] ?? emitente["nome"] ?? emitente["razao_social"])?.DeepClone(),
                ["rua"] = emitente["rua"]?.DeepClone(),
                ["numero"] = emitente["numero"]?.DeepClone(),
                ["bairro"] = emitente["bairro"]?.DeepClone()
            },
            ["pedido"] = pedido
        });
    }

    private static void AplicarDesconto(JsonObject p, JsonObject b)
    {
        if (Ler.Decimal(b["desconto_percentual"]) > 0)
            p["desconto_percentual"] = Ler.Decimal(b["desconto_percentual"]);
        else if (b["desconto"] != null)
        {
            p["desconto_percentual"] = 0m;
            p["desconto"] = Ler.Decimal(b["desconto"]);
        }
    }

    /// <summary>Recalcula totais e devolve { ok, erro, pedido }.</summary>
    private static Resposta PedidoAlterado(JsonObject p, int status = 200)
    {
        var itens = (JsonArray)p["itens"]!;
        var soma = itens.OfType<JsonObject>().Sum(i => Ler.Decimal(i["sub_total"]));
        var percentual = Ler.Decimal(p["desconto_percentual"]);
        var desconto = percentual > 0 ? Math.Round(soma * percentual / 100m, 2) : Ler.Decimal(p["desconto"]);
        p["desconto"] = desconto;
        p["valor_total"] = soma - desconto + Ler.Decimal(p["valor_entrega"]);
        p["qtd_itens"] = itens.Count;
        p["pagamento_pendente"] = string.IsNullOrEmpty(Ler.Texto(p["tipo_pagamento"]));
        return Resposta.Json(new JsonObject { ["ok"] = true, ["erro"] = "", ["pedido"] = p.DeepClone() }, status);
    }

    private Resposta NoPedido(Requisicao r, Func<JsonObject, JsonObject, Resposta> acao) =>
        PorId(Lista("pedidos_delivery"), r.Parametro(0)) is { } p
            ? acao(p, r.Objeto)
            : FalhaDelivery(404, "Pedido não encontrado.");

    /// <summary>Itens só mudam enquanto o pedido está novo ou aprovado.</summary>
    private Resposta EmAberto(Requisicao r, Func<JsonObject, JsonObject, Resposta> acao, string verbo) =>
        NoPedido(r, (p, b) => Ler.Texto(p["estado"]) is "novo" or "aprovado"
            ? acao(p, b)
            : FalhaDelivery(422, $"Não é possível {verbo} itens neste estado."));

    /// <summary>Ids em texto "1,2,3" (ou lista JSON).</summary>
    private static List<int> Ids(JsonNode? no) =>
        (no is JsonArray a ? a.Select(Ler.Texto) : (Ler.Texto(no) ?? "").Split(','))
            .Select(Ler.Inteiro).Where(i => i > 0).Select(i => i!.Value).ToList();

    private static JsonArray Nomes(JsonArray origem, List<int> ids) =>
        new(ids.Select(id => (JsonNode?)PorId(origem, id)?["nome"]?.DeepClone()).Where(n => n != null).ToArray());

    private static Resposta FalhaDelivery(int status, string erro) =>
        Resposta.Json(new JsonObject { ["ok"] = false, ["erro"] = erro }, status);
}

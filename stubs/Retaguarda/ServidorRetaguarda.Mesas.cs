// Substituto da retaguarda na nuvem, parte das mesas e comandas: as rotas POST /api/pdv/comanda*
// que MesaApiService (003_PDV) chama. Cada comanda é guardada em "comandas" com os seus itens;
// as mesas e a taxa de serviço vêm dos dados iniciais ("mesas", "taxa_servico").
using System.Text.Json.Nodes;

namespace PDV.Stubs.Retaguarda;

public sealed partial class ServidorRetaguarda
{
    private void MapearRotasMesas()
    {
        _rotas.Add("POST", "/api/pdv/comandas", _ => Comandas());
        _rotas.Add("POST", "/api/pdv/comanda-detalhe", r => PorId(Lista("comandas"), Ler.Inteiro(r.Objeto["pedido_id"])) is { } c
            ? Ok(new JsonObject { ["success"] = true, ["data"] = DetalheComanda(c) })
            : FalhaMesa("Comanda não encontrada."));
        _rotas.Add("POST", "/api/pdv/comanda-criar", r => ComandaCriar(r.Objeto));
        _rotas.Add("POST", "/api/pdv/comanda-add-item", r => NaComanda(r, ComandaAdicionarItem));
        _rotas.Add("POST", "/api/pdv/comanda-update-item", r => NoItem(r, (_, item, b) =>
        {
            var quantidade = Ler.Decimal(b["quantidade"]);
            if (quantidade <= 0)
                return FalhaMesa("Quantidade inválida.");
            item["quantidade"] = quantidade;
            item["sub_total"] = Ler.Decimal(b["valor_total"]);
            item["valor_unitario"] = Ler.Decimal(b["valor_total"]) / quantidade;
            return SucessoMesa();
        }));
        _rotas.Add("POST", "/api/pdv/comanda-remove-item", r => NoItem(r, (c, item, _) =>
        {
            ((JsonArray)c["itens"]!).Remove(item);
            return SucessoMesa();
        }));
        _rotas.Add("POST", "/api/pdv/comanda-taxa-servico", r => NaComanda(r, (c, b) => Alterar(c, "taxa_percentual", Ler.Decimal(b["percentual"]))));
        _rotas.Add("POST", "/api/pdv/comanda-adicionais", r => Ok(AdicionaisDoProduto(Ler.Inteiro(r.Objeto["produto_id"]))));
        _rotas.Add("POST", "/api/pdv/comanda-fechar-conta", r => NaComanda(r, (c, _) =>
        {
            c["fechada_em"] = Agora();
            return Alterar(c, "situacao", "fechada");
        }));
        _rotas.Add("POST", "/api/pdv/comanda-pedir-conta", r => NaComanda(r, (c, _) => Alterar(c, "pediu_conta", true)));
        _rotas.Add("POST", "/api/pdv/comanda-cancelar", r => NaComanda(r, (c, _) => Alterar(c, "situacao", "cancelada")));
        _rotas.Add("POST", "/api/pdv/comanda-cliente", r => NaComanda(r, (c, b) => Alterar(c, "cliente_nome", Ler.Texto(b["cliente_nome"]) ?? "")));
        _rotas.Add("POST", "/api/pdv/comanda-transferir-mesa", r => NaComanda(r, (c, b) =>
            PorId(Lista("mesas"), Ler.Inteiro(b["mesa_destino"])) is { } mesa
                ? Alterar(c, "mesa_id", mesa["id"]!.DeepClone())
                : FalhaMesa("Mesa de destino não existe.")));
        _rotas.Add("POST", "/api/pdv/comanda-transferir-itens", r => ComandaTransferirItens(r.Objeto));
        _rotas.Add("POST", "/api/pdv/comanda-juntar", r => ComandaJuntar(r.Objeto));
    }

    private IEnumerable<JsonObject> ComandasAbertas() =>
        Lista("comandas").OfType<JsonObject>().Where(c => Ler.Texto(c["situacao"]) == "aberta");

    private Resposta Comandas()
    {
        var abertas = ComandasAbertas().ToList();
        var mesas = Copia(Lista("mesas"));
        foreach (var m in mesas.OfType<JsonObject>())
            m["ocupada"] = abertas.Any(c => Ler.Inteiro(c["mesa_id"]) == Ler.Inteiro(m["id"])) ? 1 : 0;

        var hoje = DateTime.Today.ToString("yyyy-MM-dd");
        return Ok(new JsonObject
        {
            ["mesas"] = mesas,
            ["abertas"] = new JsonArray(abertas.Select(c => (JsonNode)new JsonObject
            {
                ["pedido_id"] = c["id"]!.DeepClone(),
                ["numero"] = c["numero"]?.DeepClone(),
                ["mesa_id"] = c["mesa_id"]?.DeepClone(),
                ["total"] = TotalComanda(c),
                ["cliente_nome"] = c["cliente_nome"]?.DeepClone(),
                ["created_at"] = c["created_at"]?.DeepClone()
            }).ToArray()),
            ["disponiveis"] = new JsonArray(Lista("comandas").OfType<JsonObject>()
                .Where(c => Ler.Texto(c["situacao"]) == "fechada" && (Ler.Texto(c["fechada_em"]) ?? "").StartsWith(hoje))
                .Select(c => (JsonNode)new JsonObject { ["numero"] = c["numero"]?.DeepClone(), ["total"] = TotalComanda(c) }).ToArray()),
            ["taxa_servico"] = _dados["taxa_servico"]?.DeepClone() ?? new JsonObject { ["percentual"] = 10, ["ativa"] = true }
        });
    }

    private JsonObject DetalheComanda(JsonObject c)
    {
        var mesa = PorId(Lista("mesas"), Ler.Inteiro(c["mesa_id"]));
        return new JsonObject
        {
            ["id"] = c["id"]!.DeepClone(),
            ["numero"] = c["numero"]?.DeepClone(),
            ["aberta"] = Ler.Texto(c["situacao"]) == "aberta",
            ["confirma_mesa"] = 0,
            ["mesa_id"] = c["mesa_id"]?.DeepClone(),
            ["mesa_nome"] = mesa?["nome"]?.DeepClone(),
            ["cliente_nome"] = c["cliente_nome"]?.DeepClone(),
            ["total"] = TotalComanda(c),
            ["itens"] = c["itens"]?.DeepClone() ?? new JsonArray()
        };
    }

    private static decimal TotalComanda(JsonObject c) =>
        (c["itens"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Sum(i => Ler.Decimal(i["sub_total"]));

    private Resposta ComandaCriar(JsonObject b)
    {
        var mesaId = Ler.Inteiro(b["mesa_id"]);
        if (mesaId > 0 && PorId(Lista("mesas"), mesaId) == null)
            return FalhaMesa("Mesa não existe.");

        var comandas = Lista("comandas");
        var texto = Ler.Texto(b["numero_comanda"])?.Trim();
        JsonNode numero = int.TryParse(texto, out var n) ? n
            : string.IsNullOrEmpty(texto) ? (JsonNode)ProximoId(comandas, "numero") : texto;
        if (ComandasAbertas().Any(c => Ler.Texto(c["numero"]) == Ler.Texto(numero)))
            return FalhaMesa($"A comanda {Ler.Texto(numero)} já está aberta.");

        var id = Guardar(comandas, new JsonObject
        {
            ["numero"] = numero,
            ["mesa_id"] = mesaId > 0 ? mesaId : null,
            ["cliente_nome"] = Ler.Texto(b["cliente_nome"]) ?? "",
            ["cliente_fone"] = Ler.Texto(b["cliente_fone"]) ?? "",
            ["origem_pdv_offline"] = Ler.Logico(b["origem_pdv_offline"]),
            ["situacao"] = "aberta",
            ["created_at"] = Agora(),
            ["itens"] = new JsonArray()
        });
        return Ok(new JsonObject { ["success"] = true, ["pedido_id"] = id, ["confirmacao_mesa_pendente"] = false });
    }

    private Resposta ComandaAdicionarItem(JsonObject c, JsonObject b)
    {
        var produto = PorId(Lista("produtos"), Ler.Inteiro(b["produto_id"]));
        if (produto == null)
            return FalhaMesa("Produto nao encontrado.");
        var quantidade = Ler.Decimal(b["quantidade"]);
        if (quantidade <= 0)
            return FalhaMesa("Quantidade inválida.");

        var idsAdicionais = (b["adicionais"] as JsonArray ?? new JsonArray()).Select(a => Ler.Inteiro(a));
        var itemId = ProximoIdItem("comandas", "item_id");
        ((JsonArray)c["itens"]!).Add(new JsonObject
        {
            ["item_id"] = itemId,
            ["produto_id"] = produto["id"]!.DeepClone(),
            ["produto_nome"] = produto["nome"]?.DeepClone(),
            ["quantidade"] = quantidade,
            ["valor_unitario"] = Ler.Decimal(b["preco_unitario"]),
            ["sub_total"] = Ler.Decimal(b["valor_total"]),
            ["observacao"] = Ler.Texto(b["observacao"]) ?? "",
            ["adicionais"] = Copia(Lista("adicionais").OfType<JsonObject>().Where(a => idsAdicionais.Contains(Ler.Inteiro(a["id"])))),
            ["tamanho_id"] = b["tamanho_id"]?.DeepClone(),
            ["sabores"] = b["sabores"]?.DeepClone() ?? new JsonArray(),
            ["ponto_carne"] = b["ponto_carne"]?.DeepClone()
        });
        return Ok(new JsonObject { ["success"] = true, ["item_id"] = itemId, ["confirmacao_mesa_pendente"] = false });
    }

    /// <summary>Adicionais ligados ao produto (produto_adicionais), como lista na raiz.</summary>
    private JsonArray AdicionaisDoProduto(int? produtoId)
    {
        var ids = Lista("produto_adicionais").OfType<JsonObject>()
            .Where(v => Ler.Inteiro(v["produto_id"]) == produtoId)
            .Select(v => Ler.Inteiro(v["adicional_id"])).ToHashSet();
        return Copia(Lista("adicionais").OfType<JsonObject>().Where(a => ids.Contains(Ler.Inteiro(a["id"]))));
    }

    private Resposta ComandaTransferirItens(JsonObject b)
    {
        var origem = ComandasAbertas().FirstOrDefault(c => Ler.Inteiro(c["id"]) == Ler.Inteiro(b["pedido_origem"]));
        if (origem == null)
            return FalhaMesa("Comanda não encontrada.");
        var mesa = PorId(Lista("mesas"), Ler.Inteiro(b["mesa_destino"]));
        if (mesa == null)
            return FalhaMesa("Mesa de destino não existe.");
        var ids = (b["item_ids"] as JsonArray ?? new JsonArray()).Select(i => Ler.Inteiro(i)).ToHashSet();
        var itensOrigem = (JsonArray)origem["itens"]!;
        var mover = itensOrigem.OfType<JsonObject>().Where(i => ids.Contains(Ler.Inteiro(i["item_id"]))).ToList();
        if (mover.Count == 0 || mover.Count != ids.Count)
            return FalhaMesa("Itens não pertencem à comanda de origem.");

        var destino = ComandasAbertas().FirstOrDefault(c => Ler.Inteiro(c["mesa_id"]) == Ler.Inteiro(mesa["id"]) && c != origem);
        if (destino == null)
        {
            destino = new JsonObject
            {
                ["numero"] = ProximoId(Lista("comandas"), "numero"),
                ["mesa_id"] = mesa["id"]!.DeepClone(),
                ["cliente_nome"] = "",
                ["situacao"] = "aberta",
                ["created_at"] = Agora(),
                ["itens"] = new JsonArray()
            };
            Guardar(Lista("comandas"), destino);
        }
        foreach (var item in mover)
        {
            itensOrigem.Remove(item);
            ((JsonArray)destino["itens"]!).Add(item);
        }
        return SucessoMesa();
    }

    private Resposta ComandaJuntar(JsonObject b)
    {
        var ids = (b["comanda_ids"] as JsonArray ?? new JsonArray()).Select(i => Ler.Inteiro(i)).Distinct().ToList();
        var comandas = ids.Select(id => ComandasAbertas().FirstOrDefault(c => Ler.Inteiro(c["id"]) == id)).ToList();
        if (comandas.Count < 2 || comandas.Any(c => c == null))
            return FalhaMesa("Informe ao menos duas comandas abertas.");

        var destino = comandas[0]!;
        var subtotais = new JsonArray();
        foreach (var c in comandas)
        {
            var mesa = PorId(Lista("mesas"), Ler.Inteiro(c!["mesa_id"]));
            subtotais.Add(new JsonObject
            {
                ["mesa_id"] = c["mesa_id"]?.DeepClone(),
                ["mesa_nome"] = mesa?["nome"]?.DeepClone(),
                ["comanda_origem_id"] = c["id"]!.DeepClone(),
                ["total"] = TotalComanda(c)
            });
            if (c == destino)
                continue;
            var itens = (JsonArray)c["itens"]!;
            foreach (var item in itens.ToList())
            {
                itens.Remove(item);
                ((JsonArray)destino["itens"]!).Add(item);
            }
            c["situacao"] = "juntada";
        }

        var percentual = Ler.Decimal(b["percentual_taxa"]);
        destino["taxa_percentual"] = percentual;
        return Ok(new JsonObject
        {
            ["success"] = true,
            ["conjunta"] = new JsonObject
            {
                ["id"] = destino["id"]!.DeepClone(),
                ["numero"] = Ler.Texto(destino["numero"]),
                ["cliente_nome"] = destino["cliente_nome"]?.DeepClone(),
                ["taxa"] = Math.Round(TotalComanda(destino) * percentual / 100m, 2),
                ["subtotais_mesas"] = subtotais
            }
        });
    }

    /// <summary>Executa a ação numa comanda aberta (pedido_id do corpo).</summary>
    private Resposta NaComanda(Requisicao r, Func<JsonObject, JsonObject, Resposta> acao)
    {
        var c = PorId(Lista("comandas"), Ler.Inteiro(r.Objeto["pedido_id"]));
        if (c == null)
            return FalhaMesa("Comanda não encontrada.");
        if (Ler.Texto(c["situacao"]) != "aberta")
            return FalhaMesa("Comanda já estava fechada.");
        return acao(c, r.Objeto);
    }

    /// <summary>Executa a ação num item (item_id do corpo) de uma comanda aberta.</summary>
    private Resposta NoItem(Requisicao r, Func<JsonObject, JsonObject, JsonObject, Resposta> acao)
    {
        var itemId = Ler.Inteiro(r.Objeto["item_id"]);
        foreach (var c in ComandasAbertas())
        {
            var item = (c["itens"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().FirstOrDefault(i => Ler.Inteiro(i["item_id"]) == itemId);
            if (item != null)
                return acao(c, item, r.Objeto);
        }
        return FalhaMesa("Item não encontrado.");
    }

    private static Resposta Alterar(JsonObject c, string campo, JsonNode? valor)
    {
        c[campo] = valor;
        return SucessoMesa();
    }

    private static Resposta SucessoMesa() => Ok(new JsonObject { ["success"] = true });

    private static Resposta FalhaMesa(string mensagem) =>
        Resposta.Json(new JsonObject { ["success"] = false, ["message"] = mensagem }, 422);
}

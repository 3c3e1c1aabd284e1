// Substituto (stand-in) da retaguarda na nuvem do produto: a API HTTP que o PDV (003_PDV) chama em
// ApiClient, CaixaService, AuthService, VerificacaoPlanoService, MesaApiService, AuditoriaService,
// EnqueteService, PedidoDeliverySyncService, ClienteSyncService, NfeEnvioWeb e Sincronizacao.
// Só as rotas que esse código chama. Guarda em memória o que recebe, a partir de um arquivo JSON
// de dados iniciais (emitente, produtos, clientes, tipos de pagamento, listas de preço, garçons,
// impressoras de produção, adicionais, pizzas, cidades...), e responde às leituras desse estado.
// O login (/api/pdv/login) é um serviço de acesso: aqui aceita só os usuários do arquivo.
// A verificação de plano (/api/v1/gerenciar-planos/ativo) é um servidor de licença: este
// substituto responde SEMPRE plano inativo; nada no arquivo, nas opções ou nos argumentos muda isso.
// Os pedidos de mesa estão em ServidorRetaguarda.Mesas.cs e os de delivery em ServidorRetaguarda.Delivery.cs.
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace PDV.Stubs.Retaguarda;

public sealed partial class ServidorRetaguarda : IDisposable
{
    private readonly JsonObject _dados;
    private readonly object _trava = new();
    private readonly Rotas _rotas = new();
    private readonly ServidorHttp _http;
    private readonly string? _token;

    /// <param name="dados">Estado inicial. Se tiver "token", toda rota exceto login, saúde e plano
    /// exige Authorization igual a ele; sem "token", qualquer valor é aceito.</param>
    public ServidorRetaguarda(JsonObject dados)
    {
        _dados = dados;
        _token = Ler.Texto(dados["token"]);
        _http = new ServidorHttp(Tratar);
        MapearRotas();
        MapearRotasMesas();
        MapearRotasDelivery();
    }

    public static ServidorRetaguarda DeArquivo(string caminho) =>
        new(JsonNode.Parse(File.ReadAllText(caminho))!.AsObject());

    public void Iniciar(int porta) => _http.Iniciar(porta);

    public void Parar() => _http.Parar();

    public void Dispose() => Parar();

    /// <summary>Cópia de uma coleção do estado ("vendas", "clientes", "caixas", "comandas"...).</summary>
    public JsonArray Colecao(string nome)
    {
        lock (_trava)
            return (JsonArray)Lista(nome).DeepClone();
    }

    private Resposta Tratar(Requisicao r)
    {
        lock (_trava)
        {
            var livre = r.Caminho is "/api/pdv/login" or "/api/v1/health" or "/api/v1/gerenciar-planos/ativo";
            if (!livre && _token != null && r.Autorizacao?.Trim() != _token)
                return Erro(401, "Token inválido ou ausente.");
            return _rotas.Despachar(r);
        }
    }

    private void MapearRotas()
    {
        _rotas.Add("GET", "/api/v1/health", _ => Ok(new JsonObject { ["status"] = "ok" }));
        _rotas.Add("POST", "/api/pdv/login", Login);
        _rotas.Add("GET", "/api/v1/gerenciar-planos/ativo", _ => PlanoInativo());

        // Catálogo e cadastros (primeiro acesso e sincronização periódica).
        _rotas.Add("GET", "/api/v1/produtos", Produtos);
        _rotas.Add("GET", "/api/v1/produtos/variacoes", _ => Ok(new JsonObject { ["variacoes"] = Copia(Lista("variacoes")) }));
        _rotas.Add("GET", "/api/v1/produtos/grades", _ => Grades());
        _rotas.Add("GET", "/api/pdv/produtos", _ => Grades());
        _rotas.Add("POST", "/api/pdv/produtos", _ => Grades());
        _rotas.Add("GET", "/api/v1/emitente", _ => _dados["emitente"] is JsonObject e ? Ok(e.DeepClone()) : Erro(404, "Emitente não cadastrado."));
        _rotas.Add("GET", "/api/buscaCidades", _ => Ok(Copia(Lista("cidades"))));
        _rotas.Add("GET", "/api/v1/natureza-operacao", _ => Ok(new JsonObject { ["data"] = Copia(Lista("naturezas_operacao")) }));
        _rotas.Add("GET", "/api/pdv/tipos-pagamento", _ => Ok(Copia(Lista("tipos_pagamento"))));
        _rotas.Add("GET", "/api/pdv/lista-preco", _ => Ok(Copia(Lista("listas_preco"))));
        _rotas.Add("GET", "/api/config-geral", _ => Ok(_dados["config_geral"]?.DeepClone() ?? new JsonObject()));
        _rotas.Add("GET", "/api/v1/garcons", _ => Ok(Copia(Lista("garcons"))));
        _rotas.Add("GET", "/api/v1/impressoras-producao", _ => Ok(Copia(Lista("impressoras_producao"))));
        _rotas.Add("GET", "/api/v1/comandas-mesas/adicionais", _ => Ok(new JsonObject
        {
            ["adicionais"] = Copia(Lista("adicionais")),
            ["produto_adicionais"] = Copia(Lista("produto_adicionais")),
            ["categorias"] = Copia(Lista("categorias_adicionais"))
        }));
        _rotas.Add("GET", "/api/v1/pizza/config", _ => Ok(_dados["pizza"]?.DeepClone() ?? new JsonObject()));

        // Clientes.
        _rotas.Add("GET", "/api/v1/clientes", _ => Ok(Copia(Lista("clientes"))));
        _rotas.Add("GET", @"/api/v1/clientes/(\d+)", r => PorId(Lista("clientes"), r.Parametro(0)) is { } c ? Ok(c.DeepClone()) : Erro(404, "Cliente não encontrado."));
        _rotas.Add("GET", "/api/v1/integracao-orcamento/cliente-por-documento", r => ClienteResumo("cpf_cnpj", r.Consulta["cpf_cnpj"]));
        _rotas.Add("GET", "/api/v1/integracao-orcamento/cliente-por-telefone", r => ClienteResumo("telefone", r.Consulta["telefone"]));
        _rotas.Add("POST", "/api/v1/clientes/store", r => ClienteGravar(r.Objeto, novo: true));
        _rotas.Add("PUT", "/api/v1/clientes/update", r => ClienteGravar(r.Objeto, novo: false));
        _rotas.Add("DELETE", "/api/v1/clientes/delete", r => Remover(Lista("clientes"), Ler.Inteiro(r.Objeto["id"]), "Cliente não encontrado."));

        // Vendas, caixa, contas a receber.
        _rotas.Add("POST", "/api/v1/vendas-pdv/store", VendaGravar);
        _rotas.Add("GET", "/api/v1/caixa/open", r => Ok(CaixaAberto(Ler.Inteiro(r.Consulta["usuario_id"]))?.DeepClone() ?? new JsonObject()));
        _rotas.Add("POST", "/api/v1/caixa/store", CaixaAbrir);
        _rotas.Add("POST", "/api/v1/caixa/close", CaixaFechar);
        _rotas.Add("POST", "/api/pdv/store-sangria", r => Movimento(r, "sangrias"));
        _rotas.Add("POST", "/api/pdv/store-suprimento", r => Movimento(r, "suprimentos"));
        _rotas.Add("GET", "/api/v1/contas-receber/faturas-cliente", FaturasCliente);
        _rotas.Add("POST", "/api/v1/contas-receber/receive", BaixarContas);

        // Orçamentos.
        _rotas.Add("GET", "/api/v1/orcamentos-pdv", Orcamentos);
        _rotas.Add("POST", "/api/v1/orcamentos-pdv/store", r => OrcamentoGravar(r.Objeto, null));
        _rotas.Add("GET", @"/api/v1/orcamentos-pdv/(\d+)", r => PorId(Lista("orcamentos"), r.Parametro(0)) is { } o ? Ok(o.DeepClone()) : Erro(404, "Orçamento não encontrado."));
        _rotas.Add("PUT", @"/api/v1/orcamentos-pdv/(\d+)", r => OrcamentoGravar(r.Objeto, r.Parametro(0)));
        _rotas.Add("DELETE", @"/api/v1/orcamentos-pdv/(\d+)", r => Remover(Lista("orcamentos"), r.Parametro(0), "Orçamento não encontrado."));
        _rotas.Add("GET", @"/api/v1/orcamentos-pdv/(\d+)/gerar-venda", OrcamentoGerarVenda);
        _rotas.Add("GET", @"/api/v1/orcamentos-pdv/(\d+)/imprimir-a4", r => OrcamentoImpresso(r, pdf: true));
        _rotas.Add("GET", @"/api/v1/orcamentos-pdv/(\d+)/cupom80", r => OrcamentoImpresso(r, pdf: false));

        // NF-e modelo 55 emitida no PDV.
        _rotas.Add("POST", "/api/v1/nfe-pdv/store", NfeGravar);
        _rotas.Add("POST", "/api/v1/nfe-pdv/evento", NfeEvento);
        _rotas.Add("POST", "/api/v1/nfe-pdv/inutilizacao", r => Ok(new JsonObject { ["web_id"] = Guardar(Lista("inutilizacoes"), r.Objeto) }));

        // Auditoria e enquetes.
        _rotas.Add("POST", "/api/pdv/auditoria", r => ReceberLote(r, "eventos", "auditoria", _ => true));
        _rotas.Add("POST", "/api/pdv/enquetes/respostas", r => ReceberLote(r, "respostas", "respostas_enquete",
            o => PorId(Lista("enquetes"), Ler.Inteiro(o["enquete_id"])) != null));
        _rotas.Add("GET", "/api/pdv/enquetes", _ => Enquetes());
    }

    // ---------- acesso e licença ----------

    private Resposta Login(Requisicao r)
    {
        var email = Ler.Texto(r.Objeto["email"])?.Trim();
        var senha = Ler.Texto(r.Objeto["senha"]);
        var usuario = Lista("usuarios").OfType<JsonObject>().FirstOrDefault(u =>
            string.Equals(Ler.Texto(u["email"]), email, StringComparison.OrdinalIgnoreCase)
            && senha != null && Ler.Texto(u["senha"]) == senha);
        if (usuario == null)
            return Erro(401, "Credenciais inválidas.");

        var resposta = (JsonObject)usuario.DeepClone();
        resposta.Remove("senha");
        return Ok(resposta);
    }

    /// <summary>Servidor de licença: a resposta é sempre "plano inativo" (status diferente de "1").</summary>
    private static Resposta PlanoInativo() => Ok(new JsonObject { ["status"] = "0", ["expiracao"] = null });

    // ---------- catálogo ----------

    private Resposta Produtos(Requisicao r)
    {
        var todos = Lista("produtos");
        var porPagina = Math.Max(1, Ler.Inteiro(r.Consulta["per_page"]) ?? 2000);
        var pagina = Math.Max(1, Ler.Inteiro(r.Consulta["page"]) ?? 1);
        return Ok(new JsonObject
        {
            ["data"] = Copia(todos.Skip((pagina - 1) * porPagina).Take(porPagina)),
            ["current_page"] = pagina,
            ["last_page"] = Math.Max(1, (todos.Count + porPagina - 1) / porPagina),
            ["total"] = todos.Count
        });
    }

    /// <summary>Produtos que têm grade (tamanho/cor): id, grade, str_grade, referencia_grade.</summary>
    private Resposta Grades() => Ok(Copia(Lista("produtos").OfType<JsonObject>().Where(p =>
        Ler.Inteiro(p["grade"]) > 0
        || !string.IsNullOrWhiteSpace(Ler.Texto(p["str_grade"]))
        || !string.IsNullOrWhiteSpace(Ler.Texto(p["referencia_grade"])))));

    // ---------- clientes ----------

    private Resposta ClienteResumo(string campo, string? valor)
    {
        var digitos = new string((valor ?? "").Where(char.IsDigit).ToArray());
        var c = Lista("clientes").OfType<JsonObject>().FirstOrDefault(x => digitos.Length > 0 && Ler.Digitos(x[campo]) == digitos);
        if (c == null)
            return Ok(null);
        return Ok(new JsonObject { ["id"] = c["id"]?.DeepClone(), ["razao_social"] = c["razao_social"]?.DeepClone(), [campo] = c[campo]?.DeepClone() });
    }

    private Resposta ClienteGravar(JsonObject b, bool novo)
    {
        var clientes = Lista("clientes");
        var c = novo ? null : PorId(clientes, Ler.Inteiro(b["id"]));
        if (!novo && c == null)
            return Erro(404, "Cliente não encontrado.");
        if (novo && string.IsNullOrWhiteSpace(Ler.Texto(b["razao_social"])))
            return Erro(422, "Informe a razão social.");

        var id = novo ? ProximoId(clientes) : Ler.Inteiro(c!["id"]);
        foreach (var (campo, mensagem) in new[] { ("cpf_cnpj", "Documento já cadastrado."), ("telefone", "Telefone já cadastrado.") })
        {
            var digitos = Ler.Digitos(b[campo]);
            if (digitos.Length > 0 && clientes.OfType<JsonObject>().Any(x => Ler.Inteiro(x["id"]) != id && Ler.Digitos(x[campo]) == digitos))
                return Erro(422, mensagem);
        }

        JsonObject? cidade = null;
        var nomeCidade = Ler.Texto(b["cidade"]);
        if (!string.IsNullOrWhiteSpace(nomeCidade))
        {
            cidade = Lista("cidades").OfType<JsonObject>().FirstOrDefault(x =>
                string.Equals(Ler.Texto(x["nome"]), nomeCidade.Trim(), StringComparison.OrdinalIgnoreCase)
                && string.Equals(Ler.Texto(x["uf"]), Ler.Texto(b["uf"])?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (cidade == null)
                return Erro(422, $"Cidade {nomeCidade}/{Ler.Texto(b["uf"])} não cadastrada.");
        }

        if (c == null)
        {
            c = new JsonObject { ["id"] = id, ["status"] = 1, ["contribuinte"] = 0, ["consumidor_final"] = 1 };
            clientes.Add(c);
        }
        foreach (var campo in new[] { "razao_social", "cpf_cnpj", "email", "telefone", "rua", "numero", "bairro", "cep" })
            if (b[campo] != null)
                c[campo] = b[campo]!.DeepClone();
        if (cidade != null)
        {
            c["cidade_id"] = cidade["id"]?.DeepClone();
            c["cidade"] = cidade.DeepClone();
        }
        return Ok(c.DeepClone(), novo ? 201 : 200);
    }

    // ---------- vendas e caixa ----------

    private Resposta VendaGravar(Requisicao r)
    {
        var v = r.Objeto;
        if (v["itens"] is not JsonArray itens || itens.Count == 0)
            return Erro(422, "A venda não tem itens.");

        var id = Guardar(Lista("vendas"), v);
        Numerar(itens);
        var fatura = v["fatura"] as JsonArray ?? new JsonArray();
        Numerar(fatura);
        foreach (var f in fatura.OfType<JsonObject>())
            f["data_vencimento"] = f["vencimento"]?.DeepClone();

        // Parcela de crediário (tipo "05") de um cliente vira conta a receber dele.
        var clienteId = Ler.Inteiro(v["cliente_id"]);
        if (clienteId > 0)
        {
            foreach (var f in fatura.OfType<JsonObject>().Where(f => Ler.Texto(f["tipo_pagamento"]) == "05"))
            {
                var valor = Ler.Decimal(f["valor"]);
                Guardar(Lista("contas_receber"), new JsonObject
                {
                    ["cliente_id"] = clienteId,
                    ["descricao"] = $"Venda {id}",
                    ["referencia"] = $"Venda #{id}",
                    ["data_vencimento"] = Ler.Texto(f["vencimento"]) ?? DateTime.Today.ToString("yyyy-MM-dd"),
                    ["valor_integral"] = valor,
                    ["valor_juros"] = 0m,
                    ["valor_multa"] = 0m,
                    ["valor_receber"] = valor,
                    ["tipo_pagamento"] = "05",
                    ["tipo_pagamento_label"] = NomeTipoPagamento("05")
                });
            }
        }
        return Ok(v.DeepClone(), 201);
    }

    private JsonObject? CaixaAberto(int? usuarioId) => Lista("caixas").OfType<JsonObject>()
        .FirstOrDefault(c => Ler.Inteiro(c["usuario_id"]) == usuarioId && Ler.Inteiro(c["status"]) == 1);

    private Resposta CaixaAbrir(Requisicao r)
    {
        var b = r.Objeto;
        var usuarioId = Ler.Inteiro(b["usuario_id"]);
        if (usuarioId is not > 0)
            return Erro(422, "Informe o usuário.");
        if (CaixaAberto(usuarioId) != null)
            return Erro(422, "Já existe um caixa aberto para este usuário.");

        var caixa = new JsonObject
        {
            ["empresa_id"] = b["empresa_id"]?.DeepClone(),
            ["usuario_id"] = usuarioId,
            ["valor_abertura"] = Dinheiro(Ler.Decimal(b["valor_abertura"])),
            ["observacao"] = Ler.Texto(b["observacao"]) ?? "",
            ["status"] = 1,
            ["created_at"] = Agora(),
            ["updated_at"] = Agora()
        };
        Guardar(Lista("caixas"), caixa);
        return Ok(caixa.DeepClone(), 201);
    }

    private Resposta CaixaFechar(Requisicao r)
    {
        var b = r.Objeto;
        var caixa = CaixaAberto(Ler.Inteiro(b["usuario_id"]));
        if (caixa == null)
            return Erro(422, "Nenhum caixa aberto para este usuário.");
        foreach (var campo in new[] { "valor_fechamento", "valor_dinheiro", "valor_cheque", "valor_outros" })
            caixa[campo] = Dinheiro(Ler.Decimal(b[campo]));
        caixa["status"] = 0;
        caixa["data_fechamento"] = Agora();
        caixa["updated_at"] = Agora();
        return Ok(caixa.DeepClone());
    }

    /// <summary>Sangria ou suprimento de um caixa existente.</summary>
    private Resposta Movimento(Requisicao r, string colecao)
    {
        var b = r.Objeto;
        if (PorId(Lista("caixas"), Ler.Inteiro(b["caixa_id"])) == null)
            return Erro(422, "Caixa não encontrado.");
        if (Ler.Decimal(b["valor"]) <= 0)
            return Erro(422, "Informe o valor.");
        b["created_at"] = Agora();
        var id = Guardar(Lista(colecao), b);
        return Ok(new JsonObject { ["success"] = true, ["id"] = id }, 201);
    }

    private Resposta FaturasCliente(Requisicao r)
    {
        var cliente = PorId(Lista("clientes"), Ler.Inteiro(r.Consulta["cliente_id"]));
        if (cliente == null)
            return Erro(404, "Cliente não encontrado.");

        var contas = Lista("contas_receber").OfType<JsonObject>()
            .Where(c => Ler.Inteiro(c["cliente_id"]) == Ler.Inteiro(cliente["id"]) && Ler.Decimal(c["valor_receber"]) > 0)
            .ToList();
        var hoje = DateTime.Today.ToString("yyyy-MM-dd");
        var atrasado = contas.Where(c => string.CompareOrdinal(Ler.Texto(c["data_vencimento"]), hoje) < 0).Sum(c => Ler.Decimal(c["valor_receber"]));
        var geral = contas.Sum(c => Ler.Decimal(c["valor_receber"]));
        return Ok(new JsonObject
        {
            ["cliente"] = new JsonObject { ["id"] = cliente["id"]?.DeepClone(), ["razao_social"] = cliente["razao_social"]?.DeepClone(), ["cpf_cnpj"] = cliente["cpf_cnpj"]?.DeepClone() },
            ["total_pendente"] = geral - atrasado,
            ["total_atrasado"] = atrasado,
            ["total_geral"] = geral,
            ["contas"] = Copia(contas)
        });
    }

    private Resposta BaixarContas(Requisicao r)
    {
        var pagamentos = (r.Objeto["pagamentos"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
        if (pagamentos.Count == 0)
            return Erro(422, "Informe os pagamentos.");
        var contas = pagamentos.Select(p => PorId(Lista("contas_receber"), Ler.Inteiro(p["conta_id"]))).ToList();
        if (contas.Any(c => c == null))
            return Erro(404, "Conta a receber não encontrada.");

        for (var i = 0; i < pagamentos.Count; i++)
        {
            var conta = contas[i]!;
            conta["valor_receber"] = Math.Max(0m, Ler.Decimal(conta["valor_receber"]) - Ler.Decimal(pagamentos[i]["valor_recebido"]));
            conta["data_recebimento"] = pagamentos[i]["data_recebimento"]?.DeepClone();
        }
        return Ok(new JsonObject { ["message"] = "Recebimento registrado com sucesso." });
    }

    // ---------- orçamentos ----------

    private Resposta Orcamentos(Requisicao r)
    {
        var inicio = r.Consulta["start_date"];
        var fim = r.Consulta["end_date"];
        var cliente = Ler.Inteiro(r.Consulta["cliente_id"]);
        return Ok(Copia(Lista("orcamentos").OfType<JsonObject>().Where(o =>
        {
            var dia = Ler.Texto(o["created_at"]) ?? "";
            dia = dia.Length > 10 ? dia[..10] : dia;
            return (inicio == null || string.CompareOrdinal(dia, inicio) >= 0)
                && (fim == null || string.CompareOrdinal(dia, fim) <= 0)
                && (cliente == null || Ler.Inteiro(o["cliente_id"]) == cliente);
        })));
    }

    private Resposta OrcamentoGravar(JsonObject b, int? id)
    {
        var lista = Lista("orcamentos");
        var atual = id == null ? null : PorId(lista, id);
        if (id != null && atual == null)
            return Erro(404, "Orçamento não encontrado.");
        if (b["itens"] is not JsonArray itensReq || itensReq.Count == 0)
            return Erro(422, "O orçamento não tem itens.");

        var itens = new JsonArray();
        foreach (var it in itensReq.OfType<JsonObject>())
        {
            var produto = PorId(Lista("produtos"), Ler.Inteiro(it["produto_id"]));
            if (produto == null)
                return Erro(422, $"Produto {Ler.Texto(it["produto_id"])} não encontrado.");
            var quantidade = Ler.Decimal(it["quantidade"]);
            var unitario = Ler.Decimal(it["valor_unitario"]);
            var desconto = Ler.Decimal(it["desconto"]);
            itens.Add(new JsonObject
            {
                ["id"] = itens.Count + 1,
                ["produto_id"] = produto["id"]?.DeepClone(),
                ["produto_nome"] = produto["nome"]?.DeepClone(),
                ["produto_codigo"] = produto["codigo_barras"]?.DeepClone(),
                ["produto_unidade"] = produto["unidade"]?.DeepClone(),
                ["quantidade"] = quantidade,
                ["valor_unitario"] = unitario,
                ["sub_total"] = quantidade * unitario - desconto,
                ["desconto"] = desconto
            });
        }

        var fatura = (JsonArray)(b["fatura"] ?? new JsonArray()).DeepClone();
        Numerar(fatura);
        var cliente = PorId(Lista("clientes"), Ler.Inteiro(b["cliente_id"]));
        var o = new JsonObject
        {
            ["id"] = atual?["id"]?.DeepClone() ?? ProximoId(lista),
            ["numero_sequencial"] = atual?["numero_sequencial"]?.DeepClone() ?? ProximoId(lista, "numero_sequencial"),
            ["cliente_id"] = cliente?["id"]?.DeepClone(),
            ["cliente_nome"] = cliente?["razao_social"]?.DeepClone(),
            ["cliente_cpf_cnpj"] = cliente?["cpf_cnpj"]?.DeepClone(),
            ["cliente_telefone"] = cliente?["telefone"]?.DeepClone(),
            ["observacao"] = b["observacao"]?.DeepClone(),
            ["total"] = Ler.Decimal(b["total"]),
            ["desconto"] = Ler.Decimal(b["desconto"]),
            ["acrescimo"] = Ler.Decimal(b["acrescimo"]),
            ["funcionario_id"] = b["funcionario_id"]?.DeepClone(),
            ["itens"] = itens,
            ["fatura"] = fatura,
            ["created_at"] = atual?["created_at"]?.DeepClone() ?? Agora()
        };
        if (atual != null)
            lista.Remove(atual);
        lista.Add(o);
        return Ok(new JsonObject { ["success"] = true, ["orcamento"] = o.DeepClone() }, atual == null ? 201 : 200);
    }

    private Resposta OrcamentoGerarVenda(Requisicao r)
    {
        var o = PorId(Lista("orcamentos"), r.Parametro(0));
        if (o == null)
            return Erro(404, "Orçamento não encontrado.");
        if (o["nfe_id"] != null)
            return Erro(422, "Este orçamento já gerou uma venda.");

        var nfes = Lista("nfes");
        var numero = ProximoId(nfes, "numero");
        var nfeId = Guardar(nfes, new JsonObject { ["numero"] = numero, ["orcamento_id"] = o["id"]?.DeepClone(), ["valor_total"] = o["total"]?.DeepClone(), ["status"] = "NOVA" });
        o["nfe_id"] = nfeId;
        return Ok(new JsonObject { ["success"] = true, ["message"] = "Venda gerada.", ["nfe_id"] = nfeId, ["numero_sequencial"] = numero });
    }

    /// <summary>Impressão do orçamento: A4 em PDF de uma página, ou o cupom de 80 mm em texto.</summary>
    private Resposta OrcamentoImpresso(Requisicao r, bool pdf)
    {
        var o = PorId(Lista("orcamentos"), r.Parametro(0));
        if (o == null)
            return Erro(404, "Orçamento não encontrado.");

        var linhas = new List<string> { $"ORCAMENTO #{Ler.Texto(o["numero_sequencial"])}", $"Cliente: {Ler.Texto(o["cliente_nome"]) ?? "-"}" };
        linhas.AddRange((o["itens"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Select(i =>
            $"{Ler.Texto(i["quantidade"])} x {Ler.Texto(i["produto_nome"])}  {Dinheiro(Ler.Decimal(i["sub_total"]))}"));
        linhas.Add($"Total: {Dinheiro(Ler.Decimal(o["total"]))}");
        return pdf
            ? new Resposta(200, PdfTexto(linhas), "application/pdf")
            : Resposta.Texto(string.Join("\n", linhas));
    }

    /// <summary>PDF mínimo (uma página, Helvetica) com as linhas dadas.</summary>
    private static byte[] PdfTexto(IEnumerable<string> linhas)
    {
        var texto = new StringBuilder("BT /F1 11 Tf 50 800 Td 14 TL");
        foreach (var l in linhas)
            texto.Append(" (").Append(l.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")).Append(") '");
        texto.Append(" ET");
        var objetos = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
            $"<< /Length {Encoding.Latin1.GetByteCount(texto.ToString())} >>\nstream\n{texto}\nendstream",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"
        };
        var pdf = new StringBuilder("%PDF-1.4\n");
        var posicoes = new List<int>();
        for (var i = 0; i < objetos.Length; i++)
        {
            posicoes.Add(Encoding.Latin1.GetByteCount(pdf.ToString()));
            pdf.Append($"{i + 1} 0 obj\n{objetos[i]}\nendobj\n");
        }
        var xref = Encoding.Latin1.GetByteCount(pdf.ToString());
        pdf.Append($"xref\n0 {objetos.Length + 1}\n0000000000 65535 f \n");
        foreach (var p in posicoes)
            pdf.Append($"{p:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objetos.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.Latin1.GetBytes(pdf.ToString());
    }

    // ---------- NF-e ----------

    private Resposta NfeGravar(Requisicao r)
    {
        var b = r.Objeto;
        var chave = Ler.Digitos(b["chave"]);
        if (chave.Length != 44)
            return Erro(422, "Chave de acesso inválida.");

        var nfes = Lista("nfes");
        var existente = nfes.OfType<JsonObject>().FirstOrDefault(n => Ler.Texto(n["chave"]) == chave);
        if (existente != null)
        {
            b["id"] = existente["id"]!.DeepClone();
            nfes.Remove(existente);
            nfes.Add(b);
        }
        else
        {
            Guardar(nfes, b);
        }
        b["chave"] = chave;
        b["eventos"] = existente?["eventos"]?.DeepClone() ?? new JsonArray();
        return Ok(new JsonObject { ["web_id"] = b["id"]!.DeepClone() }, existente == null ? 201 : 200);
    }

    private Resposta NfeEvento(Requisicao r)
    {
        var b = r.Objeto;
        var nfe = Lista("nfes").OfType<JsonObject>().FirstOrDefault(n => Ler.Texto(n["chave"]) == Ler.Digitos(b["chave"]));
        if (nfe == null)
            return Erro(404, "NF-e não encontrada.");
        var eventos = nfe["eventos"] as JsonArray ?? new JsonArray();
        nfe["eventos"] = eventos;
        eventos.Add(b.DeepClone());
        if (Ler.Texto(b["tipo"]) == "CANCELAMENTO")
            nfe["status"] = "CANCELADA";
        return Ok(new JsonObject { ["success"] = true });
    }

    // ---------- auditoria e enquetes ----------

    /// <summary>Recebe um lote com "uuid" em cada registro; responde em "recebidos" os aceitos
    /// (inclusive os já recebidos antes, que não são gravados de novo).</summary>
    private Resposta ReceberLote(Requisicao r, string campoLote, string colecao, Func<JsonObject, bool> aceitar)
    {
        if (r.Objeto[campoLote] is not JsonArray lote)
            return Erro(422, $"Informe \"{campoLote}\".");
        var guardados = Lista(colecao);
        var recebidos = new JsonArray();
        foreach (var item in lote.OfType<JsonObject>())
        {
            var uuid = Ler.Texto(item["uuid"]);
            if (string.IsNullOrWhiteSpace(uuid) || !aceitar(item))
                continue;
            if (!guardados.OfType<JsonObject>().Any(g => Ler.Texto(g["uuid"]) == uuid))
                guardados.Add(item.DeepClone());
            recebidos.Add(uuid);
        }
        return Ok(new JsonObject { ["recebidos"] = recebidos });
    }

    private Resposta Enquetes()
    {
        var enquetes = Copia(Lista("enquetes"));
        foreach (var e in enquetes.OfType<JsonObject>())
        {
            var respondida = e["respondida_por"] as JsonArray ?? new JsonArray();
            var usuarios = Lista("respostas_enquete").OfType<JsonObject>()
                .Where(x => Ler.Inteiro(x["enquete_id"]) == Ler.Inteiro(e["id"]))
                .Select(x => Ler.Inteiro(x["usuario_id"]));
            foreach (var u in usuarios.Distinct())
                if (u != null && !respondida.Any(x => Ler.Inteiro(x) == u))
                    respondida.Add(u);
            e["respondida_por"] = respondida;
        }
        return Ok(new JsonObject { ["enquetes"] = enquetes });
    }

    // ---------- apoio ----------

    private JsonArray Lista(string nome)
    {
        if (_dados[nome] is JsonArray lista)
            return lista;
        var nova = new JsonArray();
        _dados[nome] = nova;
        return nova;
    }

    private string NomeTipoPagamento(string codigo) =>
        Ler.Texto(Lista("tipos_pagamento").OfType<JsonObject>().FirstOrDefault(t => Ler.Inteiro(t["id"]) == Ler.Inteiro(codigo))?["nome"]) ?? codigo;

    private static JsonArray Copia(IEnumerable<JsonNode?> itens) => new(itens.Select(i => i?.DeepClone()).ToArray());

    private static JsonObject? PorId(JsonArray lista, int? id) =>
        id == null ? null : lista.OfType<JsonObject>().FirstOrDefault(o => Ler.Inteiro(o["id"]) == id);

    private static int ProximoId(JsonArray lista, string campo = "id") =>
        lista.OfType<JsonObject>().Select(o => Ler.Inteiro(o[campo]) ?? 0).DefaultIfEmpty(0).Max() + 1;

    /// <summary>Próximo id de item, único entre os itens de todos os registros da coleção.</summary>
    private int ProximoIdItem(string colecao, string campo) => Lista(colecao).OfType<JsonObject>()
        .SelectMany(x => (x["itens"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        .Select(i => Ler.Inteiro(i[campo]) ?? 0).DefaultIfEmpty(0).Max() + 1;

    /// <summary>Dá id ao objeto e o acrescenta à lista; devolve o id.</summary>
    private static int Guardar(JsonArray lista, JsonObject objeto)
    {
        var id = ProximoId(lista);
        objeto["id"] = id;
        lista.Add(objeto);
        return id;
    }

    /// <summary>Numera de 1 em diante os itens de uma lista dentro de um registro.</summary>
    private static void Numerar(JsonArray itens)
    {
        var n = 0;
        foreach (var item in itens.OfType<JsonObject>())
            item["id"] = ++n;
    }

    private static Resposta Remover(JsonArray lista, int? id, string mensagem)
    {
        var o = PorId(lista, id);
        if (o == null)
            return Erro(404, mensagem);
        lista.Remove(o);
        return Ok(new JsonObject { ["success"] = true, ["message"] = "Removido." });
    }

    private static string Dinheiro(decimal valor) => valor.ToString("F2", CultureInfo.InvariantCulture);

    private static string Agora() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    private static Resposta Ok(JsonNode? no, int status = 200) => Resposta.Json(no, status);

    private static Resposta Erro(int status, string mensagem) => Resposta.Json(new JsonObject { ["message"] = mensagem }, status);
}

/*
 * Starts the waiter HTTP server on a free loopback port over a fresh SQLite file with the
 * terminal's schema, seeded as the terminal's sync would seed it. The tests then call its JSON API
 * the way the waiter app does. xUnit builds a new instance for each test, so each test gets its
 * own folder, database, printer folder and server, and Dispose stops the server and deletes the
 * folder. The assertions cover the HTTP answers and the side effects the terminal later consumes:
 * payloads queued in mesas_fila_sync, remapped ids, finalization rows, and per-printer output
 * files decoded as CP850. Prices, pizza values, the service charge and change are checked as the
 * server computes them, not as the request sends them.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using PDV.Core.Domain.Entities;
using PDV.Core.DTOs;
using PDV.Core.Infrastructure.Data;
using PDV.Garcom;
using Xunit;

namespace PDV.Tests;

/// <summary>
/// Servidor do app do garçom (001) em 127.0.0.1, numa porta livre, sobre um banco com o esquema
/// do PDV (DatabaseHelper.CriarTabelas). A impressão passa pelo substituto de winspool, que grava
/// cada trabalho num arquivo por impressora na pasta de WINSPOOL_PASTA.
/// </summary>
public sealed class GarcomServerTests : IDisposable
{
    /// <summary>
    /// Binds libc's setenv so the variable lands in the native process environment. The binding
    /// only resolves where a libc library is present.
    /// </summary>
    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int SetenvNativo(string nome, string valor, int sobrescrever);

    /// <summary>
    /// Each test instance gets its own folder under the temp directory, holding the database and
    /// the printer output.
    /// </summary>
    private readonly string _pasta = Path.Combine(Path.GetTempPath(), "garcom-" + Guid.NewGuid().ToString("N"));
    private readonly string _banco;
    private readonly string _impressoras;
    private readonly CancellationTokenSource _cts = new();
    private readonly Task _servidor;
    private readonly HttpClient _http;

    public GarcomServerTests()
    {
        _banco = Path.Combine(_pasta, "Banco.sqlite");
        _impressoras = Path.Combine(_pasta, "impressoras");
        Directory.CreateDirectory(_impressoras);
        // Como Program.Main: o cupom ESC/POS sai em CP850.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // A biblioteca nativa lê o ambiente do processo (getenv), que Environment.SetEnvironmentVariable não altera no Linux.
        SetenvNativo("WINSPOOL_PASTA", _impressoras, 1);

        // Esquema do PDV e dados como chegam pela sincronização do PDV.
        var db = new DatabaseHelper(_banco);
        // Creates the schema the server reads, so later raw SQL in the tests can write to its
        // tables directly.
        db.CriarTabelas();
        // Ana may finalize tables and is the default login (PIN 1234). Beto may not, which the
        // finalization test uses for the 403 case.
        db.SincronizarGarcons(new()
        {
            new GarcomApiDto { Id = 1, Nome = "Ana", Pin = "1234", PodeFinalizarMesa = true },
            new GarcomApiDto { Id = 2, Nome = "Beto", Pin = "5678" }
        });
        db.SalvarMesas(new() { new Mesa { Id = 1, Nome = "01", Status = 1 } });
        // Builds active products. An empty printer name means the item goes to no production
        // printer, and carne 1 marks products that require a doneness choice.
        Produto P(int id, string nome, string valor, string cat, string imp, int carne = 0) => new()
        {
            Id = id, Nome = nome, ValorUnitario = valor, Unidade = "UN", Categoria = cat, Status = 1,
            ImpressoraProducao = imp, ImpressoraProducaoNome = imp, TipoCarne = carne
        };
        // Blocks on the async save because a constructor cannot await.
        db.SalvarProdutosAsync(new()
        {
            P(10, "Picanha", "50.00", "Pratos", "COZINHA", 1), P(11, "Refrigerante", "6.50", "Bebidas", ""),
            P(20, "PIZZA DE CALABRESA", "40", "Pizzas", "FORNO"), P(21, "PIZZA DE FRANGO", "45", "Pizzas", "FORNO"),
            P(30, "Hambúrguer", "25.00", "Lanches", "COZINHA")
        }).GetAwaiter().GetResult();
        // Bacon and Queijo belong to category Extras, which allows at most one choice, and both
        // are linked only to product 30.
        db.SincronizarAdicionais(
            new() { new AdicionalApiDto { Id = 100, Nome = "Bacon", Valor = 4, CategoriaId = 1 }, new AdicionalApiDto { Id = 101, Nome = "Queijo", Valor = 3, CategoriaId = 1 } },
            new() { new ProdutoAdicionalApiDto { ProdutoId = 30, AdicionalId = 100 }, new ProdutoAdicionalApiDto { ProdutoId = 30, AdicionalId = 101 } },
            new() { new CategoriaAdicionalApiDto { Id = 1, Nome = "Extras", MaximoEscolha = 1 } });
        // One size with up to two flavors, and products 20 and 21 as flavors priced 50 and 60 at
        // that size. Under "divide", a two-flavor pizza costs (50 + 60) / 2 = 55.
        db.SincronizarPizza(new PizzaConfigApiDto
        {
            ValorPizza = "divide",
            Tamanhos = { new PizzaTamanho { Id = 1, Nome = "Grande", MaximoSabores = 2, QuantidadePedacos = 8 } },
            Sabores = { 20, 21 },
            Valores = { new PizzaValorApiDto { ProdutoId = 20, TamanhoId = 1, Valor = 50 }, new PizzaValorApiDto { ProdutoId = 21, TamanhoId = 1, Valor = 60 } }
        });
        // An open register (status 1) for the server to find. Finalization is refused while its
        // status is 0.
        Sql("INSERT INTO caixa (id, empresa_id, usuario_id, status) VALUES (1, 1, 1, 1);");

        int porta;
        // Binding to port 0 lets the OS choose a free port, which is read and released before the
        // server binds it.
        using (var l = new TcpListener(IPAddress.Loopback, 0)) { l.Start(); porta = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); }
        var servidor = new GarcomHttpServer(new GarcomConfig { Port = porta, ImpressoraConta = "CAIXA" }, _banco);
        // Started without awaiting. The task is kept so Dispose can wait for the server to stop.
        _servidor = servidor.RunAsync(_cts.Token);
        _http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{porta}/") };
    }

    public void Dispose()
    {
        // Cancels the server and waits up to ten seconds. It then clears SQLite's connection pools
        // so pooled handles do not keep the database file open while the folder is deleted.
        // Deletion errors are ignored.
        _cts.Cancel();
        _servidor.Wait(TimeSpan.FromSeconds(10));
        _http.Dispose();
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(_pasta, true); } catch { }
    }

    /// <summary>
    /// Opens its own connection for each call and returns the first column of the first row. Some
    /// tests pass several statements in one string.
    /// </summary>
    private object? Sql(string sql, params (string Nome, object Valor)[] valores)
    {
        using var cn = new SqliteConnection($"Data Source={_banco}");
        cn.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (nome, valor) in valores) cmd.Parameters.AddWithValue(nome, valor);
        return cmd.ExecuteScalar();
    }

    /// <summary>
    /// Parses the payload of the newest queued row of a given type (highest id), so each check sees
    /// the operation just made.
    /// </summary>
    private JsonNode Fila(string tipo) =>
        JsonNode.Parse((string)Sql("SELECT payload FROM mesas_fila_sync WHERE tipo = $tipo ORDER BY id DESC LIMIT 1;", ("$tipo", tipo))!)!;

    /// <summary>
    /// Non-GET requests always carry a JSON body, which is empty when corpo is null. The token goes
    /// into Authorization exactly as given, so the caller decides whether to prefix Bearer. The key
    /// goes into X-Garcom-Key.
    /// </summary>
    private async Task<(HttpStatusCode Status, JsonNode? Json)> Chamar(HttpMethod metodo, string rota, object? corpo = null,
        string? token = null, string? chave = null)
    {
        using var req = new HttpRequestMessage(metodo, rota);
        if (metodo != HttpMethod.Get)
            req.Content = new StringContent(corpo == null ? "" : System.Text.Json.JsonSerializer.Serialize(corpo), Encoding.UTF8, "application/json");
        if (token != null) req.Headers.TryAddWithoutValidation("Authorization", token);
        if (chave != null) req.Headers.Add("X-Garcom-Key", chave);
        using var resp = await _http.SendAsync(req);
        var texto = await resp.Content.ReadAsStringAsync();
        // Only bodies that start with { or [ are parsed. Any other body gives a null Json, while
        // the status is still returned.
        return (resp.StatusCode, texto.Length > 0 && texto[0] is '{' or '[' ? JsonNode.Parse(texto) : null);
    }

    /// <summary>
    /// Defaults to Ana's PIN and returns the token field of the login answer.
    /// </summary>
    private async Task<string> Login(string pin = "1234") =>
        (string)(await Chamar(HttpMethod.Post, "api/login", new { pin })).Json!["token"]!;

    private async Task<JsonNode> Ok(HttpMethod metodo, string rota, string token, object? corpo = null)
    {
        var (status, json) = await Chamar(metodo, rota, corpo, token);
        // The failure message carries the route, the status and the body, to show why a call was
        // refused.
        Assert.True(status == HttpStatusCode.OK, $"{rota}: {status} {json?.ToJsonString()}");
        return json!;
    }

    /// <summary>
    /// Reads the whole file written for one printer and decodes it with code page 850, whose
    /// provider the constructor registers.
    /// </summary>
    private string Impresso(string impressora) =>
        Encoding.GetEncoding(850).GetString(File.ReadAllBytes(Path.Combine(_impressoras, impressora)));

    [Fact]
    public async Task Login_PorPin_TokenEChaveDeApi()
    {
        // A wrong PIN and a missing token both give 401.
        var (status, json) = await Chamar(HttpMethod.Post, "api/login", new { pin = "0000" });
        Assert.Equal(HttpStatusCode.Unauthorized, status);
        Assert.Equal("PIN inválido", (string)json!["erro"]!);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Chamar(HttpMethod.Get, "api/me")).Status);

        var token = await Login();
        // This call uses the Bearer prefix. Later calls send the bare token and still pass, so the
        // server accepts both forms.
        var me = await Ok(HttpMethod.Get, "api/me", "Bearer " + token);
        Assert.Equal("Ana", (string)me["nome"]!);
        Assert.True((bool)me["podeFinalizarMesa"]! && (bool)me["caixaAberto"]!);

        // Both settings are static, so finally resets them and later tests do not need the key.
        GarcomConfig.ApiKeyAtual = "segredo";
        GarcomAuth.ApiKeyObrigatoria = true;
        try
        {
            (status, json) = await Chamar(HttpMethod.Get, "api/me", token: token);
            Assert.Equal(HttpStatusCode.Unauthorized, status);
            Assert.Equal("Chave de API inválida", (string)json!["erro"]!);
            // With the key required, the same token fails without X-Garcom-Key and passes with it.
            Assert.Equal(HttpStatusCode.OK, (await Chamar(HttpMethod.Get, "api/me", token: token, chave: "segredo")).Status);
        }
        finally
        {
            GarcomAuth.ApiKeyObrigatoria = false;
            GarcomConfig.ApiKeyAtual = "";
        }

        // After logout, the token is rejected.
        await Ok(HttpMethod.Post, "api/logout", token);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Chamar(HttpMethod.Get, "api/me", token: token)).Status);
    }

    [Fact]
    public async Task Mesas_EComandas_AbremEEnfileiram()
    {
        var t = await Login();
        var mesa = await Ok(HttpMethod.Post, "api/comandas", t, new { mesaId = 1, clienteNome = "João" });
        // A table comanda gets temporary id -1 and the generated number 1001, and its opening is
        // queued as ABRIR_COMANDA.
        Assert.Equal(-1, (int)mesa["id"]!);
        Assert.Equal("1001", (string)mesa["comandaNumero"]!);
        Assert.Equal("1001", (string)Fila("ABRIR_COMANDA")["NumeroComanda"]!);
        // A second comanda on the same table is refused.
        Assert.Equal(HttpStatusCode.Conflict, (await Chamar(HttpMethod.Post, "api/comandas", new { mesaId = 1 }, t)).Status);

        var cartao = await Ok(HttpMethod.Post, "api/comandas", t, new { comandaNumero = "7" });
        // A card comanda number is zero-padded to three digits, so 7 becomes 007, and opening 007
        // again returns the same comanda. Number 1001 is refused because the table comanda already
        // holds it.
        Assert.Equal("007", (string)cartao["comandaNumero"]!);
        Assert.Equal((int)cartao["id"]!, (int)(await Ok(HttpMethod.Post, "api/comandas", t, new { comandaNumero = "007" }))["id"]!);
        Assert.Equal(HttpStatusCode.Conflict, (await Chamar(HttpMethod.Post, "api/comandas", new { comandaNumero = "1001" }, t)).Status);

        var mesas = (await Ok(HttpMethod.Get, "api/mesas", t)).AsArray();
        // The table list shows the table occupied by comanda -1, while the comanda list holds only
        // card comanda 007.
        Assert.Equal(1, (int)mesas[0]!["ocupada"]!);
        Assert.Equal(-1, (int)mesas[0]!["comandas"]![0]!["id"]!);
        var avulsas = (await Ok(HttpMethod.Get, "api/comandas", t)).AsArray();
        Assert.Equal("007", (string)Assert.Single(avulsas)!["comandaNumero"]!);
        // An unknown id gives 404 and a non-numeric id gives 400.
        Assert.Equal(HttpStatusCode.NotFound, (await Chamar(HttpMethod.Get, "api/comandas/-99", token: t)).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await Chamar(HttpMethod.Get, "api/comandas/abc", token: t)).Status);
    }

    [Fact]
    public async Task Itens_AdicionarAlterarRemover_FilaComAsChavesDoPdv()
    {
        var t = await Login();
        await Ok(HttpMethod.Post, "api/comandas", t, new { mesaId = 1 });

        // Product 10 has TipoCarne 1, so adding it without a doneness is refused. The doneness
        // that is sent is queued in lower case.
        Assert.Equal(HttpStatusCode.Conflict, (await Chamar(HttpMethod.Post, "api/comandas/-1/itens", new { produtoId = 10 }, t)).Status);
        await Ok(HttpMethod.Post, "api/comandas/-1/itens", t, new { produtoId = 10, pontoCarne = "Ao Ponto" });
        Assert.Equal("ao ponto", (string)Fila("ADD_ITEM")["PontoCarne"]!);

        // Adicional repetido conta uma vez, no preço e na fila.
        var com = await Ok(HttpMethod.Post, "api/comandas/-1/itens", t, new { produtoId = 30, quantidade = 2, adicionais = new[] { 100, 100 } });
        // The repeated add-on counts once: (25 + 4) × 2 = 58, plus the 50 picanha, gives 108. The
        // new item takes the next temporary id, -2, and the queue lists add-on 100 once.
        Assert.Equal(108m, (decimal)com["total"]!);
        var add = Fila("ADD_ITEM");
        Assert.Equal(-2, (int)add["TempItemId"]!);
        Assert.Equal("[100]", add["Adicionais"]!.ToJsonString());
        // Two add-ons from Extras exceed its limit of one and are refused.
        Assert.Equal(HttpStatusCode.Conflict, (await Chamar(HttpMethod.Post, "api/comandas/-1/itens", new { produtoId = 30, adicionais = new[] { 100, 101 } }, t)).Status);

        // Item ainda não sincronizado: a alteração e a remoção mexem no ADD_ITEM pendente.
        com = await Ok(HttpMethod.Put, "api/comandas/-1/itens/-2", t, new { quantidade = 3 });
        // Setting the unsynced item to 3 recomputes 29 × 3 = 87, so the total becomes 50 + 87 =
        // 137. The pending ADD_ITEM payload is rewritten instead of a new row being queued.
        Assert.Equal(137m, (decimal)com["total"]!);
        Assert.Equal(87m, (decimal)Fila("ADD_ITEM")["SubTotal"]!);
        // Deleting the item also drops its pending ADD_ITEM, leaving only the picanha's.
        com = await Ok(HttpMethod.Delete, "api/comandas/-1/itens/-2", t);
        Assert.Single(com["itens"]!.AsArray());
        Assert.Equal(1L, Sql("SELECT COUNT(*) FROM mesas_fila_sync WHERE tipo = 'ADD_ITEM';"));

        // Comanda e item já sincronizados pelo PDV (ids definitivos): UPDATE_ITEM e REMOVE_ITEM.
        Sql("""
            INSERT INTO comandas (id, comanda_numero, total, status, em_atendimento, confirma_mesa) VALUES (500, '012', 13, 1, 1, 0);
            INSERT INTO comanda_itens (id, comanda_id, produto_id, produto_nome, quantidade, valor_unitario, sub_total, enviado_cozinha)
                VALUES (900, 500, 11, 'Refrigerante', 2, 6.5, 13, 1);
            """);
        // For a comanda and item that are already synced, changes are queued instead: quantity 4 ×
        // 6.50 = 26 as UPDATE_ITEM, then REMOVE_ITEM with the same item id.
        await Ok(HttpMethod.Put, "api/comandas/500/itens/900", t, new { quantidade = 4 });
        var upd = Fila("UPDATE_ITEM");
        Assert.Equal(900, (int)upd["ItemId"]!);
        Assert.Equal(4m, (decimal)upd["Quantidade"]!);
        Assert.Equal(26m, (decimal)upd["SubTotal"]!);
        await Ok(HttpMethod.Delete, "api/comandas/500/itens/900", t);
        Assert.Equal(900, (int)Fila("REMOVE_ITEM")["ItemId"]!);
    }

    [Fact]
    public async Task Cardapio_EPizza_PrecoCalculadoNoServidor()
    {
        var t = await Login();
        // Categories come back sorted alphabetically, and the Pizzas filter returns products 20
        // and 21 in id order.
        Assert.Equal("[\"Bebidas\",\"Lanches\",\"Pizzas\",\"Pratos\"]", (await Ok(HttpMethod.Get, "api/categorias", t)).ToJsonString());
        var pizzas = (await Ok(HttpMethod.Get, "api/produtos?categoria=Pizzas", t)).AsArray();
        Assert.Equal(new[] { 20, 21 }, pizzas.Select(p => (int)p!["id"]!));
        // Product 30 lists both linked add-ons with the category limit of 1. A non-numeric product
        // id is refused with 400.
        var ads = (await Ok(HttpMethod.Get, "api/adicionais?produto_id=30", t)).AsArray();
        Assert.Equal(2, ads.Count);
        Assert.Equal(1, (int)ads[0]!["maximoEscolha"]!);
        Assert.Equal(HttpStatusCode.BadRequest, (await Chamar(HttpMethod.Get, "api/adicionais?produto_id=x", token: t)).Status);

        // The menu reports that sizes are in use and maps each flavor's prices by size id as a
        // string key: flavor 21 at size 1 is 60.
        var card = await Ok(HttpMethod.Get, "api/pizza/cardapio", t);
        Assert.True((bool)card["usaTamanho"]!);
        Assert.Equal(60m, (decimal)card["sabores"]![1]!["valores"]!["1"]!);
        Assert.True((bool)(await Ok(HttpMethod.Get, "api/pizza/eh?produto_id=20", t))["ehPizza"]!);
        Assert.False((bool)(await Ok(HttpMethod.Get, "api/pizza/eh?produto_id=10", t))["ehPizza"]!);

        await Ok(HttpMethod.Post, "api/comandas", t, new { mesaId = 1 });
        // A pizza without a size is refused, and so is one with a flavor that is not a pizza
        // flavor (30).
        Assert.Equal(HttpStatusCode.Conflict, (await Chamar(HttpMethod.Post, "api/comandas/-1/itens", new { produtoId = 20, sabores = new[] { 21 } }, t)).Status);
        Assert.Equal(HttpStatusCode.Conflict, (await Chamar(HttpMethod.Post, "api/comandas/-1/itens",
            new { produtoId = 20, tamanhoId = 1, sabores = new[] { 21, 30 } }, t)).Status);
        // The valor of 1 sent by the client is ignored: "divide" gives (50 + 60) / 2 = 55. The
        // name joins the first flavor and the size with the second flavor minus its "PIZZA DE"
        // prefix. The queue records both flavors and the size.
        var com = await Ok(HttpMethod.Post, "api/comandas/-1/itens", t, new { produtoId = 20, tamanhoId = 1, sabores = new[] { 21 }, valor = 1 });
        var item = com["itens"]![0]!;
        Assert.Equal("PIZZA DE CALABRESA GRANDE + FRANGO", (string)item["produtoNome"]!);
        Assert.Equal(55m, (decimal)item["subTotal"]!);
        var add = Fila("ADD_ITEM");
        Assert.Equal("[20,21]", add["Sabores"]!.ToJsonString());
        Assert.Equal(1, (int)add["TamanhoId"]!);

        // Switching the rule to valor_maior charges the dearer flavor: max(60, 50) = 60.
        Sql("UPDATE pizza_config SET valor = 'valor_maior';");
        com = await Ok(HttpMethod.Post, "api/comandas/-1/itens", t, new { produtoId = 21, tamanhoId = 1, sabores = new[] { 20 } });
        Assert.Equal(60m, (decimal)com["itens"]![0]!["subTotal"]!);
    }

    [Fact]
    public async Task Confirmar_ImprimeUmTicketPorImpressoraDeProducao()
    {
        var t = await Login();
        await Ok(HttpMethod.Post, "api/comandas", t, new { mesaId = 1, clienteNome = "João" });
        // Turns on the customer name on production tickets.
        Sql("UPDATE config_mesas SET producao_nome_cliente = 1;");
        await Ok(HttpMethod.Post, "api/comandas/-1/itens", t, new { produtoId = 10, pontoCarne = "bem passada", observacao = "sem sal" });
        await Ok(HttpMethod.Post, "api/comandas/-1/itens", t, new { produtoId = 20, tamanhoId = 1, sabores = new[] { 21 } });
        await Ok(HttpMethod.Post, "api/comandas/-1/itens", t, new { produtoId = 11 });

        // The refrigerante has no production printer, so only COZINHA and FORNO receive tickets.
        var res = await Ok(HttpMethod.Post, "api/comandas/-1/confirmar", t);
        Assert.True((bool)res["ok"]! && (bool)res["impresso"]!);
        Assert.Equal(new[] { "COZINHA", "FORNO" }, res["impressos"]!.AsArray().Select(i => (string)i!).Order());
        // Ticket text is upper-cased and the customer name loses its accent.
        var cozinha = Impresso("COZINHA");
        Assert.Contains("1 X PICANHA", cozinha);
        Assert.Contains("PONTO: BEM PASSADA", cozinha);
        Assert.Contains("OBS: SEM SAL", cozinha);
        Assert.Contains("CLIENTE: JOAO", cozinha);
        Assert.EndsWith("\x1d\x56\x01", cozinha);
        // Each printer gets only its own items: the pizza prints as its size plus half flavors,
        // with no picanha.
        var forno = Impresso("FORNO");
        Assert.Contains("PIZZA GRANDE", forno);
        Assert.Contains("1/2 CALABRESA", forno);
        Assert.DoesNotContain("PICANHA", forno);
        // Confirming marks every item as sent. A second confirm therefore prints nothing, and no
        // new printer file appears.
        Assert.Equal(0L, Sql("SELECT COUNT(*) FROM comanda_itens WHERE enviado_cozinha = 0;"));

        res = await Ok(HttpMethod.Post, "api/comandas/-1/confirmar", t);
        Assert.False((bool)res["impresso"]!);
        Assert.Equal(2, Directory.GetFiles(_impressoras).Length);
    }

    [Fact]
    public async Task PedirConta_ImprimeEBloqueiaNovosItens_MesmoComIdRemapeado()
    {
        var t = await Login();
        await Ok(HttpMethod.Post, "api/comandas", t, new { mesaId = 1 });
        // Asking for the bill on an empty comanda answers ok false.
        Assert.False((bool)(await Ok(HttpMethod.Post, "api/comandas/-1/pedir-conta", t))["ok"]!);
        await Ok(HttpMethod.Post, "api/comandas/-1/itens", t, new { produtoId = 11, quantidade = 2 });

        // O PDV sincronizou a comanda: o id provisório -1 virou 700, mas o garçom ainda tem -1.
        Sql("""
            UPDATE comandas SET id = 700 WHERE id = -1;
            UPDATE comanda_itens SET comanda_id = 700;
            INSERT INTO comandas_remap (temp_id, novo_id) VALUES (-1, 700);
            """);
        // The server follows comandas_remap, so the stale id -1 resolves to 700, and the queued
        // PEDIR_CONTA carries 700.
        Assert.Equal(700, (int)(await Ok(HttpMethod.Get, "api/comandas/-1", t))["id"]!);
        var res = await Ok(HttpMethod.Post, "api/comandas/-1/pedir-conta", t);
        Assert.True((bool)res["ok"]! && (bool)res["comprovanteImpresso"]!);
        Assert.Equal(700L, Sql("SELECT pedido_id FROM mesas_fila_sync WHERE tipo = 'PEDIR_CONTA';"));
        // Two refrigerantes come to 13.00. The bill printed on CAIXA shows 14,30, written with a
        // comma.
        var conta = Impresso("CAIXA");
        Assert.Contains("CONTA DO CLIENTE", conta);
        Assert.Contains("R$ 14,30", conta);

        // Once the bill has been requested, adding items is refused with the shared message
        // constant.
        var (status, json) = await Chamar(HttpMethod.Post, "api/comandas/-1/itens", new { produtoId = 11 }, t);
        Assert.Equal(HttpStatusCode.Conflict, status);
        Assert.Equal(GarcomDb.MsgContaSolicitada, (string)json!["erro"]!);
    }

    [Fact]
    public async Task Finalizar_PagamentosTrocoEPermissoes()
    {
        var t = await Login();
        await Ok(HttpMethod.Post, "api/comandas", t, new { mesaId = 1 });
        await Ok(HttpMethod.Post, "api/comandas/-1/itens", t, new { produtoId = 30 });
        var pagamento = new { pagamentos = new[] { new { forma = "PIX", valor = 10m }, new { forma = "Dinheiro", valor = 50m } } };

        // Beto may not finalize, which gives 403. A closed register gives 409.
        var (status, _) = await Chamar(HttpMethod.Post, "api/comandas/-1/finalizar", pagamento, await Login("5678"));
        Assert.Equal(HttpStatusCode.Forbidden, status);
        Sql("UPDATE caixa SET status = 0;");
        Assert.Equal(HttpStatusCode.Conflict, (await Chamar(HttpMethod.Post, "api/comandas/-1/finalizar", pagamento, t)).Status);
        Sql("UPDATE caixa SET status = 1;");
        // A single PIX of 30, above the 27.50 due, is refused, and so is an unknown form such as
        // Cheque.
        Assert.Equal(HttpStatusCode.Conflict, (await Chamar(HttpMethod.Post, "api/comandas/-1/finalizar",
            new { pagamentos = new[] { new { forma = "PIX", valor = 30m } } }, t)).Status);
        Assert.Equal(HttpStatusCode.Conflict, (await Chamar(HttpMethod.Post, "api/comandas/-1/finalizar",
            new { pagamentos = new[] { new { forma = "Cheque", valor = 30m } } }, t)).Status);

        // 25,00 + 10% = 27,50: PIX 10 e dinheiro 50 dão troco de 32,50 e dinheiro efetivo de 17,50.
        var res = await Ok(HttpMethod.Post, "api/comandas/-1/finalizar", t, pagamento);
        // Change is 60 − 27.50 = 32.50, and the stored cash line is cut to what stays in the
        // register. The finalization row waits as PENDENTE.
        Assert.True((bool)res["comprovanteImpresso"]!);
        Assert.Equal(32.5m, (decimal)res["troco"]!);
        Assert.Equal("PENDENTE|27.5|32.5|[{\"Forma\":\"PIX\",\"Valor\":10},{\"Forma\":\"Dinheiro\",\"Valor\":17.50}]",
            Sql("SELECT status || '|' || total || '|' || troco || '|' || pagamentos_json FROM garcom_finalizacoes;"));
        // Finalizing deletes the comanda and frees the table, and the receipt printed on CAIXA
        // shows the change.
        Assert.Equal(0L, Sql("SELECT COUNT(*) FROM comandas;"));
        Assert.Equal(0L, Sql("SELECT ocupada FROM mesas WHERE id = 1;"));
        Assert.Contains("TROCO:", Impresso("CAIXA"));
    }

    [Fact]
    public async Task PaginaDoGarcom_ServidaNaRaiz()
    {
        // The root serves the HTML page that calls /api/login. Unknown API routes answer 404 with
        // a JSON error.
        using var resp = await _http.GetAsync("/");
        Assert.Equal("text/html", resp.Content.Headers.ContentType!.MediaType);
        Assert.Contains("/api/login", await resp.Content.ReadAsStringAsync());
        var (status, json) = await Chamar(HttpMethod.Get, "api/nada", token: await Login());
        Assert.Equal(HttpStatusCode.NotFound, status);
        Assert.Equal("Rota não encontrada", (string)json!["erro"]!);
    }
}

/*
 * Drives back-office screens through their view models and the Core services they call, each test
 * on a fresh temporary SQLite database. The tests cover customers with duplicate checks, release
 * notes read per operator, best sellers, DAV emission as NFC-e, and quotes. Ficha builds a fully
 * filled customer form and, when given a list, collects its warnings so rejected saves can be
 * checked. Tests set static Sessao fields, which is why the assembly disables parallel runs. The
 * release-notes test overwrites a file beside the test binaries and restores it in finally.
 */
using PDV.Core.Application.Services;
using PDV.Core.Application.Services.Interfaces;
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.External.Fiscal;
using PDV.Desktop.Wpf;
using Xunit;

namespace PDV.Tests;

/// <summary>
/// As telas de retaguarda (clientes, novidades, mais vendidos) pelo Core que elas
/// chamam, num banco temporário.
/// </summary>
public class BackofficeTests
{
    /// <summary>
    /// The city every Ficha selects; the customer tests save it with SalvarCidades before saving a
    /// form.
    /// </summary>
    private static readonly Cidade Campinas = new() { Id = 3509502, Nome = "Campinas", Uf = "SP", Codigo = "3509502" };

    private static CadastroClienteViewModel Ficha(BancoTemporario banco, string nome, string documento, string telefone,
        Cliente? existente = null, List<string>? avisos = null)
    {
        var ficha = new CadastroClienteViewModel(banco.Db, existente)
        {
            RazaoSocial = nome,
            CpfCnpj = documento,
            Telefone = telefone,
            Rua = "Rua das Flores",
            Numero = "10",
            Cep = "13010-000",
            CidadeSelecionada = Campinas
        };
        // Only the message text is kept, so avisos lists warnings in the order Salvar raised them
        // across forms sharing the list.
        if (avisos != null) ficha.Mensagem += (_, mensagem, _) => avisos.Add(mensagem);
        return ficha;
    }

    [Fact]
    public void ClienteSalvoNaFichaEAchadoPorDocumentoETelefoneSemDuplicar()
    {
        using var banco = new BancoTemporario();
        banco.Db.SalvarCidades(new List<Cidade> { Campinas });

        // The form gets a masked CPF and phone, while the lookups below use bare or differently
        // spaced digits, so both searches must match on digits alone.
        Assert.True(Ficha(banco, "Maria Souza", "123.456.789-09", "(19) 99876-5432").Salvar());
        var salvo = banco.Db.BuscarClientePorDocumento("12345678909")!;
        Assert.Equal("Maria Souza", salvo.RazaoSocial);
        Assert.Equal(salvo.Id, banco.Db.BuscarClientePorTelefone("19 998765432")!.Id);
        // Cadastro local: id provisório e na fila de envio.
        Assert.True(salvo.Id < 0);
        Assert.Equal("N", banco.Escalar("SELECT enviado FROM clientes WHERE id = $id", ("$id", salvo.Id)));

        // Outro cliente com o mesmo telefone (ou o mesmo documento) não entra, e o aviso diz qual campo bateu.
        var avisos = new List<string>();
        // João reuses Maria's phone without its mask, and Maria S. reuses her CPF unmasked with a
        // new phone; each rejected save adds one warning, so avisos[0] is the phone clash and
        // avisos[1] the document clash.
        Assert.False(Ficha(banco, "João Lima", "987.654.321-00", "19998765432", avisos: avisos).Salvar());
        Assert.False(Ficha(banco, "Maria S.", "12345678909", "1933334444", avisos: avisos).Salvar());
        Assert.Equal(2, avisos.Count);
        Assert.Contains("este telefone: Maria Souza", avisos[0]);
        Assert.Contains("este CPF/CNPJ: Maria Souza", avisos[1]);
        Assert.Single(banco.Db.ObterClientes());
    }

    [Fact]
    public void ClienteJaSincronizadoEditadoVoltaParaAFilaENaoConflitaConsigoMesmo()
    {
        using var banco = new BancoTemporario();
        banco.Db.SalvarCidades(new List<Cidade> { Campinas });
        // A positive id inserted with 'S'; the 'N' asserted after the edit is how the test sees
        // the record rejoin the send queue.
        var sincronizado = new Cliente { Id = 50, RazaoSocial = "Padaria Sol", CpfCnpj = "11222333000181", Telefone = "1932321010", Status = 1 };
        banco.Db.InserirCliente(sincronizado, "S");

        // O mesmo documento e telefone do próprio cadastro não contam como duplicado.
        Assert.True(Ficha(banco, "Padaria Sol Ltda", "11.222.333/0001-81", "(19) 3232-1010", sincronizado).Salvar());

        // The edit updates id 50 in place instead of creating a provisional negative id.
        Assert.Equal("Padaria Sol Ltda", banco.Db.ObterClientePorId(50)!.RazaoSocial);
        Assert.Equal("N", banco.Escalar("SELECT enviado FROM clientes WHERE id = 50"));
    }

    [Fact]
    public void NovidadesLidasContamPorOperadorDepoisDeAbertas()
    {
        using var banco = new BancoTemporario();
        // The file sits beside the test binaries; its prior content, or its absence, is kept so
        // finally can put things back.
        var arquivo = Path.Combine(AppContext.BaseDirectory, NovidadesService.NomeArquivo);
        var original = File.Exists(arquivo) ? File.ReadAllText(arquivo) : null;
        File.WriteAllText(arquivo, """
            [
              { "Id": "2.1", "Versao": "2.1.0", "Titulo": "Mesas", "DataLancamento": "2026-02-01",
                "Itens": [ { "Tipo": "Novidade", "Descricao": "Juntar mesas" } ] },
              { "Id": "2.2", "Versao": "2.2.0", "Titulo": "Delivery", "DataLancamento": "2026-03-01",
                "Itens": [ { "Tipo": "Correcao", "Descricao": "Taxa de entrega" } ] }
            ]
            """);
        try
        {
            Sessao.UsuarioID = 5;
            var servico = new NovidadesService(banco.Db);
            var notas = servico.Carregar();
            // Carregar reverses the file order, putting 2.2 ahead of 2.1.
            Assert.Equal(new[] { "2.2", "2.1" }, notas.Select(n => n.Id));
            // The Tipo text from the JSON comes back as the enum value.
            Assert.Equal(TipoChangelog.Correcao, notas[0].Itens[0].Tipo);
            Assert.Equal(2, servico.ContarNaoLidas());

            // Abrir a janela marca as notas mostradas como lidas para quem está logado.
            servico.MarcarComoLidas(notas.Take(1).ToList());
            Assert.Equal(1, servico.ContarNaoLidas());
            Assert.Contains("2.2", servico.ObterLidas());

            Sessao.UsuarioID = 6;
            // Read marks belong to the user who opened the notes: user 6 has read nothing, so both
            // count as unread again.
            Assert.Equal(2, servico.ContarNaoLidas());
        }
        finally
        {
            if (original is null) File.Delete(arquivo);
            else File.WriteAllText(arquivo, original);
        }
    }

    [Fact]
    public void MaisVendidosSaoOsDeHojeSemCaixaEOsDoCaixaDepoisDeAberto()
    {
        using var banco = new BancoTemporario(bancoDoPrograma: true);
        const int usuario = 8;
        Sessao.UsuarioID = usuario;

        // Builds a finished coupon whose item subtotals are qtd * preco and whose Subtotal and
        // Total equal their sum, then saves it.
        void Vender(DateTime quando, int? caixaId, params (int produto, decimal qtd, decimal preco)[] itens)
        {
            var cupom = new Cupom { DataVenda = quando, NumeroCupom = "1", CaixaId = caixaId, Status = "FINALIZADA" };
            foreach (var (produto, qtd, preco) in itens)
                cupom.Itens.Add(new CupomItem { ProdutoId = produto, Quantidade = qtd, ValorUnitario = preco, Subtotal = qtd * preco });
            cupom.Total = cupom.Subtotal = cupom.Itens.Sum(i => i.Subtotal);
            banco.Db.SalvarCupom(cupom);
        }

        // Yesterday's sale must be ignored. Today's two coupons give product 1 a quantity of 2 + 1
        // = 3 and a total of 20 + 10 = 30 across 2 coupons, and give product 2 a quantity of 1
        // worth 4.
        Vender(DateTime.Today.AddDays(-1), null, (1, 5m, 10m));
        Vender(DateTime.Today, null, (1, 2m, 10m), (2, 1m, 4m));
        Vender(DateTime.Today, null, (1, 1m, 10m));

        var (produtos, caixa, _) = banco.Db.BuscarProdutosVendidosCaixaAtual(usuario);
        // No register is open for user 8, so the query falls back to today's sales.
        Assert.Null(caixa);
        Assert.Equal(new[] { 1, 2 }, produtos.Select(p => p.ProdutoId));
        Assert.Equal(3m, produtos[0].Quantidade);
        Assert.Equal(30m, produtos[0].Total);
        Assert.Equal(2, produtos[0].Cupons);

        // Com caixa aberto contam só as vendas dele desde a abertura.
        var caixaService = new CaixaService(banco.Db, Configuracao.Api());
        Assert.True(caixaService.AbrirCaixa(usuario, 100m));
        var aberto = caixaService.BuscarCaixaAberto(usuario)!;
        // Dated a minute ahead so the sale falls after the register's opening time; the earlier
        // coupons carry no CaixaId.
        Vender(DateTime.Now.AddMinutes(1), aberto.Id, (2, 4m, 4m));

        (produtos, caixa, _) = banco.Db.BuscarProdutosVendidosCaixaAtual(usuario);
        Assert.Equal(aberto.Id, caixa!.Id);
        // Only that sale counts: product 2 with quantity 4, while product 1 drops out.
        var unico = Assert.Single(produtos);
        Assert.Equal(2, unico.ProdutoId);
        Assert.Equal(4m, unico.Quantidade);
    }
    [Fact]
    public void DavListadoEmitidoComoNfceSaiDaListaENaoTransmiteDeNovo()
    {
        using var amb = new AmbienteFiscal();
        var cupomId = amb.SalvarVenda();

        // Como o Controle de DAV: lista, valida e emite pelo IFiscalService.
        var dav = Assert.Single(amb.Db.BuscarVendasSemFiscal());
        // The single unfiscalized sale is listed with its id, a total of 48 and one item.
        Assert.Equal((cupomId, 48m, 1), (dav.Id, dav.Total, dav.QuantidadeItens));
        Assert.True(amb.Db.ValidarTransmitirDavParaNfce(cupomId).sucesso);
        IFiscalService fiscal = new FiscalService(new FiscalManager(amb.Db), Configuracao.Api());
        Assert.True(fiscal.EmitirNFCe(cupomId));

        Assert.Equal("AUTORIZADO", amb.Historico(cupomId).StatusEnvio);
        Assert.Empty(amb.Db.BuscarVendasSemFiscal());
        // Once authorized, validation refuses the coupon with this message, so it cannot be
        // transmitted again.
        Assert.Equal((false, "Este cupom já foi convertido em NFC-e."), amb.Db.ValidarTransmitirDavParaNfce(cupomId));
    }
    [Fact]
    public async Task OrcamentoSalvoComItensParcelaETotal()
    {
        using var banco = new BancoTemporario();
        // A retaguarda fica num endereço de 127.0.0.1 sem servidor: o orçamento fica pendente.
        using var settings = new AppSettingsDeTeste($$"""
            { "API": { "Ambiente": "Personalizado", "BaseUrl": "http://127.0.0.1:{{Configuracao.PortaLivre()}}", "Token": "t" } }
            """);
        Sessao.UsuarioID = 3;
        Sessao.WebEmpId = 1;

        var orcamento = new NovoOrcamentoViewModel(new ApiClient(), banco.Db);
        orcamento.AdicionarItem(new Produto { Id = 1, Nome = "Arroz 5kg", ValorUnitario = "25.00", Unidade = "UN" }, 2m);
        orcamento.AdicionarItem(new Produto { Id = 2, Nome = "Feijão 1kg", ValorUnitario = "8.50", Unidade = "UN" }, 1m);
        // Worked total: 2 x 25.00 + 1 x 8.50 = 58.50 in items, minus the 3,50 discount typed with
        // a decimal comma, gives 55.00.
        orcamento.Desconto = "3,50";
        // Only the code before the hyphen, 17, ends up stored as tipo_pagamento.
        orcamento.TipoPagamentoSelecionado = "17-PIX";
        // Valor em branco: a parcela cobre o que falta do total.
        orcamento.AdicionarParcela();

        Assert.True(await orcamento.SalvarAsync());

        Assert.Equal(55m, Convert.ToDecimal(banco.Escalar("SELECT valor_total FROM orcamentos")));
        // SQLite integers come back as long, hence 0L; zero here is the unsynced state left by the
        // unreachable address.
        Assert.Equal(0L, banco.Escalar("SELECT sincronizado FROM orcamentos"));
        Assert.Equal(58.5m, Convert.ToDecimal(banco.Escalar("SELECT SUM(quantidade * valor) FROM item_orcamentos")));
        Assert.Equal("17", banco.Escalar("SELECT tipo_pagamento FROM fatura_orcamentos"));
        Assert.Equal(55m, Convert.ToDecimal(banco.Escalar("SELECT valor_parcela FROM fatura_orcamentos")));
    }
}

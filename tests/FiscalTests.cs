/*
 * Drives NFC-e and NF-e issuance end to end against a temporary database and a SEFAZ that
 * remembers, per CNPJ, what it has authorized or voided. AmbienteFiscal builds each environment:
 * it points the data folder at the temporary folder, writes a self-signed A1 certificate and
 * appsettings, and seeds the issuer, city and product. SEFAZ reachability is switched by a
 * process-wide environment variable. Several tests build two environments with one CNPJ to act as
 * two terminals, so numbering clashes come back as SEFAZ rejections. Each test checks the history
 * or note row, the numbering counters and the XML and preview files that issuance leaves on disk.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using PDV.Core.Application.Services;
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.Data;
using PDV.Core.Infrastructure.External.Fiscal;
using PDV.Core.Infrastructure.External.Fiscal.Modelo55;
using PDV.Core.Shared.Constants;
using Xunit;

namespace PDV.Tests;

/// <summary>
/// Pasta de dados temporária (XDG_DATA_HOME), appsettings.json com um certificado A1 feito aqui
/// (CertificateRequest → PFX) e Fiscal:Preview, e o emitente, a cidade e o produto no banco.
/// A SEFAZ é o stand-in de stubs/Evvinor.Business: guarda em memória o que autorizou, por CNPJ,
/// então cada ambiente tem o seu CNPJ (ou o de outro ambiente, para simular outro PDV).
/// </summary>
public sealed class AmbienteFiscal : IDisposable
{
    /// <summary>
    /// Name of the process environment variable that SefazInacessivel sets to "1" or removes. It is
    /// process-wide, so it affects every environment alive at that moment.
    /// </summary>
    public const string Inacessivel = "EVVINOR_SEFAZ_INACESSIVEL";
    /// <summary>
    /// Captured in the field initializer, before the constructor overwrites the variable, so
    /// Dispose can restore whatever the enclosing environment had set. Nested environments must
    /// therefore be disposed in reverse order of creation, which using declarations and blocks do.
    /// </summary>
    private readonly string? _xdgAnterior = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly AppSettingsDeTeste _settings;

    public BancoTemporario Banco { get; } = new();
    public DatabaseHelper Db => Banco.Db;
    public string Cnpj { get; }

    public AmbienteFiscal(string? cnpj = null)
    {
        // Set only off Windows, where XDG_DATA_HOME points the per-user data folder at the
        // temporary database folder.
        if (!OperatingSystem.IsWindows())
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Banco.Pasta);

        // A random 8-digit root plus branch "0001" gives the 12 digits that Documento completes.
        // Separate environments therefore get different CNPJs unless one is passed in to share
        // another environment's numbering at SEFAZ.
        Cnpj = cnpj ?? Documento(Random.Shared.Next(10_000_000, 99_999_999) + "0001");
        using (var rsa = RSA.Create(2048))
        {
            // The certificate subject carries the CNPJ after the company name. Validity starts a
            // day earlier, so the certificate is already valid when the test issues notes, and it
            // runs for a year.
            var pedido = new CertificateRequest($"CN=MERCADO TESTE:{Cnpj}", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var cert = pedido.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
            File.WriteAllBytes(Path.Combine(Banco.Pasta, "a1.pfx"), cert.Export(X509ContentType.Pfx, "senha"));
        }
        // Backslashes in the path are doubled because the path is spliced into JSON text, where a
        // single backslash would start an escape. With $$, only double braces interpolate and
        // single braces stay literal JSON.
        _settings = new AppSettingsDeTeste($$"""
            { "CertificateSettings": { "Path": "{{Path.Combine(Banco.Pasta, "a1.pfx").Replace("\\", "\\\\")}}", "Password": "senha" },
              "Fiscal": { "Preview": true } }
            """);

        // City 3550308 is the same id the issuer's CidadeId uses below.
        Db.SalvarCidades(new List<Cidade> { new() { Id = 3550308, Codigo = "3550308", Nome = "São Paulo", Uf = "SP" } });
        // Ambiente 2 is homologation in the NF-e standard. That is why the first NFC-e test reads
        // its counter from numero_ultima_homologacao.
        Db.SalvarEmitente(new Emitente
        {
            Id = 1, Nome = "Mercado Teste Ltda", CpfCnpj = Cnpj, Ie = "111222333444", Rua = "Rua Direita", Numero = "10",
            Bairro = "Centro", Cep = "01001000", CidadeId = 3550308, Ambiente = 2, Tributacao = "Simples Nacional",
            Csc = "CSC-DE-TESTE", CscId = "1", Celular = "11999990000", Status = 1
        });
        Db.SalvarProdutos(new List<Produto>
        {
            new() { Id = 1, Nome = "Arroz 5kg", Ncm = "10063021", CfopEstadual = "5102", CfopOutroEstado = "6102",
                CstCsosn = "102", CstPis = "49", CstCofins = "49", ValorUnitario = "25.00", Unidade = "UN", Status = 1 }
        });
    }

    /// <summary>Uma venda de 2 × 25,00 com 2,00 de desconto, paga com 50,00 em dinheiro (troco 2,00).</summary>
    public int SalvarVenda()
    {
        // Total 48 is the 50 subtotal less the 2.00 discount. The 2.00 change is what the NFC-e
        // XML must show as vTroco.
        var cupom = new Cupom { NumeroCupom = "000001", Subtotal = 50m, Total = 48m, Status = "FINALIZADA" };
        cupom.Itens.Add(new CupomItem { ProdutoId = 1, Quantidade = 2, ValorUnitario = 25m, Subtotal = 50m });
        cupom.Pagamentos.Add(new CupomPagamento { TipoPagamentoId = "01", ValorTotal = 48m, ValorPago = 50m, Troco = 2m });
        return Db.SalvarCupom(cupom);
    }

    public HistoricoNfce Historico(int cupomId) => Db.BuscarHistoricoPorCupom(cupomId)!;

    /// <summary>
    /// Passing null removes the variable, which clears the flag for the whole process.
    /// </summary>
    public static void SefazInacessivel(bool inacessivel) => Environment.SetEnvironmentVariable(Inacessivel, inacessivel ? "1" : null);

    /// <summary>Completa 12 dígitos com os dois dígitos verificadores do CNPJ.</summary>
    public static string Documento(string base12)
    {
        // Applies the CNPJ check-digit rule: each digit is multiplied by its weight and the sum
        // taken mod 11. The digit is 0 when the remainder is below 2, otherwise 11 minus the
        // remainder. The second pass covers 13 digits, including the first check digit. Example:
        // 112223330001 sums to 102, remainder 3, digit 8; then 1122233300018 sums to 120,
        // remainder 10, digit 1, giving 11222333000181.
        foreach (var pesos in new[] { "543298765432", "6543298765432" })
        {
            var soma = base12.Select((c, i) => (c - '0') * (pesos[i] - '0')).Sum();
            // Adding an int to a string appends its decimal text, so each pass appends exactly one
            // digit.
            base12 += soma % 11 < 2 ? 0 : 11 - soma % 11;
        }
        return base12;
    }

    /// <summary>
    /// Clears the SEFAZ flag first so the next test starts with SEFAZ reachable. It then restores
    /// the data-folder variable before deleting the database folder.
    /// </summary>
    public void Dispose()
    {
        SefazInacessivel(false);
        _settings.Dispose();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _xdgAnterior);
        Banco.Dispose();
    }
}

public class FiscalTests
{
    [Fact]
    public void VendaSalvaEmitidaComoNfceAutorizadaENumerada()
    {
        using var amb = new AmbienteFiscal();
        var cupomId = amb.SalvarVenda();
        var manager = new FiscalManager(amb.Db);
        var servico = new FiscalService(manager, Configuracao.Api());

        Assert.True(servico.EmitirNFCe(cupomId));

        Assert.False(servico.UltimaEmissaoFoiContingencia);
        var h = amb.Historico(cupomId);
        // The first emission in a fresh environment gets status 100, series 1, number 1, and the
        // 48 total from SalvarVenda.
        Assert.Equal(("AUTORIZADO", 100, 1, 1, 48m), (h.StatusEnvio, h.CodigoStatus, h.Serie, h.NumeroNfce, h.ValorTotal));
        Assert.False(string.IsNullOrEmpty(h.NumeroProtocolo));
        // Emission also marks the coupon as fiscal and links it to the history row through
        // nfce_id.
        Assert.Equal("FISCAL", amb.Banco.Escalar("SELECT tipo_venda FROM cupom WHERE id = $id", ("$id", cupomId)));
        Assert.Equal((long)h.Id, amb.Banco.Escalar("SELECT nfce_id FROM cupom WHERE id = $id", ("$id", cupomId)));
        Assert.Equal(1L, amb.Banco.Escalar("SELECT numero_ultima_homologacao FROM controle_nfce"));
        // The saved XML is the processed nfeProc document for model 65, with the change and the QR
        // code.
        var xml = File.ReadAllText(h.CaminhoArquivoXml!);
        Assert.Contains("<nfeProc", xml);
        Assert.Contains("<mod>65</mod>", xml);
        Assert.Contains("<vTroco>2.00</vTroco>", xml);
        Assert.Contains("<qrCode>", xml);

        // In preview mode, printing writes the DANFE as text into the Preview folder of the data
        // folder, named by the access key.
        manager.ImprimirUltimaNfcePreparada();
        var danfe = File.ReadAllText(Path.Combine(ApplicationConstants.GetDataDirectory(), "Preview", h.ChaveAcesso + "-danfe.txt"));
        Assert.Contains("48.00", danfe);
        Assert.Contains("QR Code: http", danfe);
    }

    [Fact]
    public void SemSefazEmiteEmContingenciaETransmiteDepois()
    {
        using var amb = new AmbienteFiscal();
        var cupomId = amb.SalvarVenda();
        var manager = new FiscalManager(amb.Db);
        // With SEFAZ unreachable, emission still returns true, but as a contingency note.
        AmbienteFiscal.SefazInacessivel(true);

        Assert.True(new FiscalService(manager, Configuracao.Api()).EmitirNFCe(cupomId));

        Assert.True(manager.UltimaEmissaoFoiContingencia);
        var pendente = Assert.Single(amb.Db.BuscarNfcePendentesContingencia());
        // The pending row carries emission type 9, a contingency timestamp and an XML path under
        // NFCe/Contingencia.
        Assert.Equal((cupomId, 9, 1), (pendente.CupomId, pendente.TipoEmissao, pendente.NumeroNfce));
        Assert.NotNull(pendente.DhCont);
        Assert.Contains(Path.Combine("NFCe", "Contingencia"), pendente.CaminhoArquivoXml);
        Assert.Contains("<tpEmis>9</tpEmis>", File.ReadAllText(pendente.CaminhoArquivoXml!));

        // Transmitting while still offline fails with a no-communication motive, and the note
        // stays pending.
        Assert.False(manager.TransmitirContingenciaParaSefaz(pendente, out var motivo));
        Assert.Contains("Sem comunicação", motivo);
        Assert.Single(amb.Db.BuscarNfcePendentesContingencia());

        AmbienteFiscal.SefazInacessivel(false);
        // Once SEFAZ is reachable, the motive starts with 100 and the note leaves the pending list
        // under the same access key. A copy of the contingency XML stays under
        // BKP/NFCeContingencia.
        Assert.True(manager.TransmitirContingenciaParaSefaz(pendente, out motivo));

        Assert.StartsWith("100", motivo);
        Assert.Empty(amb.Db.BuscarNfcePendentesContingencia());
        var h = amb.Db.ObterHistoricoNfcePorId(pendente.Id)!;
        Assert.Equal(("AUTORIZADO", pendente.ChaveAcesso), (h.StatusEnvio, h.ChaveAcesso));
        Assert.Contains("<nProt>", File.ReadAllText(h.CaminhoArquivoXml!));
        Assert.True(File.Exists(Path.Combine(ApplicationConstants.GetDataDirectory(), "BKP", "NFCeContingencia", pendente.NomeArquivoXml!)));
    }

    /// <summary>Outro PDV com o mesmo CNPJ já usou o número: a SEFAZ acusa 539 e a NFC-e sai com o seguinte.</summary>
    [Fact]
    public void NumeroJaUsadoNaSefazPassaAoSeguinte()
    {
        // The first environment uses number 1 under the CNPJ. The second shares that CNPJ but has
        // its own database, so it also starts at 1, is refused with 539, and issues with 2,
        // leaving 3 as the next valid number.
        using var outroPdv = new AmbienteFiscal();
        Assert.True(new FiscalManager(outroPdv.Db).EmitirNFCe(outroPdv.SalvarVenda()));
        using var amb = new AmbienteFiscal(outroPdv.Cnpj);
        var cupomId = amb.SalvarVenda();

        Assert.True(new FiscalManager(amb.Db).EmitirNFCe(cupomId));

        var h = amb.Historico(cupomId);
        Assert.Equal(("AUTORIZADO", 2), (h.StatusEnvio, h.NumeroNfce));
        Assert.Equal(3, amb.Db.ObterProximoNumeroNfceValido(false, 1));
    }

    /// <summary>A contingência com um número que a SEFAZ já tem volta rejeitada e fica com o motivo.</summary>
    [Fact]
    public void RejeicaoNaTransmissaoFicaComOMotivo()
    {
        // The second terminal issues offline, so number 1 is held in contingency. On transmission
        // the duplicate is rejected with 539, recorded as REJEITADO with its message, and dropped
        // from the pending list rather than kept for retry.
        using var outroPdv = new AmbienteFiscal();
        Assert.True(new FiscalManager(outroPdv.Db).EmitirNFCe(outroPdv.SalvarVenda()));
        using var amb = new AmbienteFiscal(outroPdv.Cnpj);
        var manager = new FiscalManager(amb.Db);
        AmbienteFiscal.SefazInacessivel(true);
        Assert.True(manager.EmitirNFCe(amb.SalvarVenda()));
        AmbienteFiscal.SefazInacessivel(false);
        var pendente = Assert.Single(amb.Db.BuscarNfcePendentesContingencia());

        Assert.False(manager.TransmitirContingenciaParaSefaz(pendente, out var motivo));

        Assert.StartsWith("539 - Rejeição: Duplicidade", motivo);
        var h = amb.Db.ObterHistoricoNfcePorId(pendente.Id)!;
        Assert.Equal(("REJEITADO", 539), (h.StatusEnvio, h.CodigoStatus));
        Assert.StartsWith("Rejeição: Duplicidade", h.MensagemStatus);
        Assert.Empty(amb.Db.BuscarNfcePendentesContingencia());
    }

    [Fact]
    public void PendenciasDoCadastroImpedemAEmissao()
    {
        using var amb = new AmbienteFiscal();
        // Blanking the product's NCM makes the NFC-e fail before any history row is written.
        amb.Banco.Escalar("UPDATE produtos SET ncm = '' WHERE id = 1");
        var cupomId = amb.SalvarVenda();

        Assert.False(new FiscalManager(amb.Db).EmitirNFCe(cupomId));
        Assert.Null(amb.Db.BuscarHistoricoPorCupom(cupomId));

        // An NF-e draft without a client reports a pending item that mentions the client, and its
        // number stays 0.
        var id = amb.Db.SalvarNfeRascunho(NotaNfe(null));
        var r = new NfeManager(amb.Db).Emitir(id);
        Assert.Contains(r.Pendencias, p => p.Contains("cliente"));
        Assert.Equal(0, amb.Db.ObterNfeCompleta(id)!.Numero);
    }

    /// <summary>
    /// Four units at 25.00 are paid with 100.00 in cash, so the payment equals the item total.
    /// IndFinal 1 marks a final consumer.
    /// </summary>
    private static Nfe NotaNfe(int? clienteId)
    {
        var nota = new Nfe { ClienteId = clienteId, IndFinal = 1 };
        nota.Itens.Add(new NfeItem
        {
            ProdutoId = 1, Codigo = "1", Descricao = "Arroz 5kg", Ncm = "10063021", Cfop = "5102", CstCsosn = "102",
            CstPis = "49", CstCofins = "49", Quantidade = 4, ValorUnitario = 25m
        });
        nota.Pagamentos.Add(new NfePagamento { TipoPagamento = "01", Valor = 100m });
        return nota;
    }

    /// <summary>
    /// Seeds client 7, with a valid CNPJ from Documento and the same city, and returns the id of a
    /// draft NF-e for that client.
    /// </summary>
    private static int NotaComCliente(AmbienteFiscal amb)
    {
        amb.Db.SalvarClientes(new List<Cliente>
        {
            new() { Id = 7, RazaoSocial = "Cliente Teste Ltda", CpfCnpj = AmbienteFiscal.Documento("112223330001"), Rua = "Rua B",
                Numero = "5", Bairro = "Centro", Cep = "01002000", CidadeId = 3550308, Status = 1 }
        });
        return amb.Db.SalvarNfeRascunho(NotaNfe(7));
    }

    [Fact]
    public void NfeEmitidaCorrigidaCanceladaENumeracaoInutilizada()
    {
        using var amb = new AmbienteFiscal();
        var nfe = new NfeManager(amb.Db);
        var id = NotaComCliente(amb);

        var emitida = nfe.Emitir(id);

        Assert.True(emitida.Sucesso, emitida.Mensagem);
        var nota = amb.Db.ObterNfeCompleta(id)!;
        Assert.Equal(("APROVADA", 1), (nota.Status, nota.Numero));
        // The first 34 characters of the access key are state code 35, the year and month of
        // emission, the issuer CNPJ, model 55, series 001 and number 000000001: 2 + 4 + 14 + 2 + 3
        // + 9 = 34.
        Assert.Equal("35" + nota.DataEmissao!.Value.ToString("yyMM") + amb.Cnpj + "55001000000001", nota.Chave![..34]);
        Assert.Contains("<nfeProc", File.ReadAllText(nota.CaminhoXml!));

        // The correction letter raises the sequence to 1. Cancelling then leaves two events
        // answered with 135, each with its XML on disk.
        Assert.True(nfe.CartaCorrecao(id, "Correção do endereço de entrega do cliente").Sucesso);
        Assert.Equal(1, amb.Db.ObterNfeCompleta(id)!.SequenciaCce);
        var cancelada = nfe.Cancelar(id, "Venda desfeita a pedido do cliente");
        Assert.True(cancelada.Sucesso, cancelada.Mensagem);
        Assert.Equal("CANCELADA", amb.Db.ObterNfeCompleta(id)!.Status);
        Assert.Equal(2, amb.Db.BuscarEventosNfe(id).Count(e => e.CodigoStatus == 135 && File.Exists(e.CaminhoXml)));

        // Number 1 is already issued, and once this range is voided the next valid number is 5.
        var inut = nfe.Inutilizar(1, 2, 4, "Numeracao pulada por falha do sistema");
        Assert.True(inut.Sucesso, inut.Mensagem);
        Assert.Equal(5, amb.Db.ObterProximoNumeroNfeValido(false, 1));
    }

    /// <summary>
    /// Sem resposta da SEFAZ a NF-e fica rascunho com número e chave; a nova transmissão reusa o
    /// cNF da chave gravada e sai com a mesma chave.
    /// </summary>
    [Fact]
    public void NfeSemComunicacaoRetransmiteComAMesmaChave()
    {
        using var amb = new AmbienteFiscal();
        var nfe = new NfeManager(amb.Db);
        var id = NotaComCliente(amb);
        AmbienteFiscal.SefazInacessivel(true);

        // Without SEFAZ, the NF-e stays a draft that already holds number 1 and its key. The retry
        // after reconnection keeps that key.
        Assert.True(nfe.Emitir(id).FalhaComunicacao);
        var rascunho = amb.Db.ObterNfeCompleta(id)!;
        Assert.Equal(("RASCUNHO", 1), (rascunho.Status, rascunho.Numero));

        AmbienteFiscal.SefazInacessivel(false);
        Assert.True(nfe.Emitir(id).Sucesso);
        Assert.Equal(rascunho.Chave, amb.Db.ObterNfeCompleta(id)!.Chave);
    }

    /// <summary>Outro PDV inutilizou o número na SEFAZ: a NF-e é rejeitada e guarda código e motivo.</summary>
    [Fact]
    public void NfeRejeitadaGuardaCodigoEMotivo()
    {
        using var amb = new AmbienteFiscal();
        // The other terminal shares the CNPJ and voids number 1 at SEFAZ. It is disposed before
        // this environment issues, so the data-folder variable goes back to this environment's
        // folder.
        using (var outroPdv = new AmbienteFiscal(amb.Cnpj))
            Assert.True(new NfeManager(outroPdv.Db).Inutilizar(1, 1, 1, "Numero reservado por outro caixa").Sucesso);
        var id = NotaComCliente(amb);

        var r = new NfeManager(amb.Db).Emitir(id);

        // Code 206 comes back both in the result and in the stored note, whose motive mentions the
        // voided number.
        Assert.Equal(("REJEITADA", 206), (r.Status, r.CodigoStatus));
        var nota = amb.Db.ObterNfeCompleta(id)!;
        Assert.Equal(("REJEITADA", 206), (nota.Status, nota.CodigoStatus));
        Assert.Contains("inutilizada", nota.MotivoStatus);
    }
}

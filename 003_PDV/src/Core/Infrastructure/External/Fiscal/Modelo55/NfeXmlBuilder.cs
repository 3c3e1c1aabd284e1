/*
 * Builds the enviNFe object for a model 55 NF-e or a model 65 NFC-e from an already prepared
 * NfeContexto. Construir and ConstruirNfce only fix the model and emission type and pass
 * everything to Montar. Montar fills ide, emitter, recipient, totals, transport, payments,
 * additional information and the technical-responsible group, then adds one det per computed item,
 * with tax groups taken from NfeTributacaoSimples. Free text goes through NfeTexto with the
 * layout's length limits. The caller supplies the cNF; GerarCodigoNumerico draws a new one and
 * CodigoNumericoDaChave recovers it from an existing key.
 */
using System.Security.Cryptography;
using Evvinor.Business.DFe.Servicos;
using Evvinor.Business.DFe.Xml.NFe;
using PDV.Core.Domain.Entities;

namespace PDV.Core.Infrastructure.External.Fiscal.Modelo55;

/// <summary>Responsável técnico (grupo infRespTec) informado no XML.</summary>
public sealed class NfeResponsavelTecnico
{
    /// <summary>
    /// Reduced to digits by NfeTexto.Digitos when written into infRespTec; Fone goes through
    /// NfeTexto.Fone instead.
    /// </summary>
    public string Cnpj { get; init; } = string.Empty;

    public string Contato { get; init; } = string.Empty;

    public string Email { get; init; } = string.Empty;

    public string Fone { get; init; } = string.Empty;
}

/// <summary>
/// Monta o XML (enviNFe) da NF-e modelo 55 e da NFC-e modelo 65 a partir do contexto já validado,
/// com os grupos de tributos de <see cref="NfeTributacaoSimples"/>.
/// </summary>
public static class NfeXmlBuilder
{
    /// <summary>
    /// Used as the recipient name (xNome) whenever the environment is homologação, for both models.
    /// </summary>
    private const string TextoHomologacao = "NF-E EMITIDA EM AMBIENTE DE HOMOLOGACAO - SEM VALOR FISCAL";
    /// <summary>
    /// Replaces xProd of item 1 only, and only on an NFC-e in homologação; every other item keeps
    /// its own description.
    /// </summary>
    private const string ItemHomologacao = "NOTA FISCAL EMITIDA EM AMBIENTE DE HOMOLOGACAO - SEM VALOR FISCAL";

    /// <summary>cNF (posições 36 a 43) de uma chave de 44 dígitos; null para chave ausente ou inválida.</summary>
    public static string? CodigoNumericoDaChave(string? chave)
    {
        // Only a key with exactly 44 digits after Digitos yields a code. Substring(35, 8) reads
        // zero-based indexes 35 to 42, which are the 36th to 43rd digits; a null, short or long
        // key returns null.
        var digitos = NfeTexto.Digitos(chave);
        return digitos.Length == 44 ? digitos.Substring(35, 8) : null;
    }

    /// <summary>cNF aleatório de 8 dígitos, diferente do número da nota (exigência do leiaute).</summary>
    public static string GerarCodigoNumerico(int numero)
    {
        string codigo;
        // Draws from 0 to 99,999,999 and pads to 8 digits, redrawing while it equals the note
        // number padded the same way. For example, with numero 123 the draw "00000123" is rejected
        // and the loop tries again.
        do
            codigo = RandomNumberGenerator.GetInt32(0, 100_000_000).ToString("D8");
        while (codigo == numero.ToString("D8"));
        return codigo;
    }

    /// <summary>NF-e modelo 55, emissão normal.</summary>
    public static EnviNFe Construir(NfeContexto contexto, int serie, int numero, DateTimeOffset agora,
        string codigoNumerico, string versaoAplicativo, NfeResponsavelTecnico responsavelTecnico)
        => Montar(contexto, serie, numero, agora, codigoNumerico, versaoAplicativo, responsavelTecnico,
            ModeloDFe.NFe, TipoEmissao.Normal, null, null);

    /// <summary>
    /// NFC-e modelo 65 (consumidor final, presencial, DANFE NFC-e). Em contingência off-line
    /// (tpEmis 9) leva a data/hora e a justificativa da entrada em contingência.
    /// </summary>
    public static EnviNFe ConstruirNfce(NfeContexto contexto, int serie, int numero, DateTimeOffset agora,
        string codigoNumerico, string versaoAplicativo, NfeResponsavelTecnico responsavelTecnico,
        TipoEmissao tipoEmissao, DateTimeOffset? dhCont, string? xJust)
        => Montar(contexto, serie, numero, agora, codigoNumerico, versaoAplicativo, responsavelTecnico,
            ModeloDFe.NFCe, tipoEmissao, dhCont, xJust);

    /// <summary>
    /// Every model difference hangs on the nfce flag. Because Enum.Parse matches UfEmitente by
    /// member name, a state abbreviation that is not a UFBrasil name throws ArgumentException
    /// before anything is built.
    /// </summary>
    private static EnviNFe Montar(NfeContexto ctx, int serie, int numero, DateTimeOffset agora, string codigoNumerico,
        string versaoAplicativo, NfeResponsavelTecnico responsavelTecnico, ModeloDFe modelo, TipoEmissao tipoEmissao,
        DateTimeOffset? dhCont, string? xJust)
    {
        var nfce = modelo == ModeloDFe.NFCe;
        // tpAmb 2 is homologação. It switches the fixed recipient name and, on NFC-e, the first
        // item description.
        var homologacao = ctx.TpAmb == 2;
        var nota = ctx.Nota;
        var totais = ctx.Totais;

        // On NFC-e, idDest, finNFe and indFinal are forced to 1, tpImp is 4, dhSaiEnt is left out
        // and modFrete is 9. On NF-e these values come from the context and the note. All decimal
        // totals are cast to double for the library.
        var inf = new InfNFe
        {
            Ide = new Ide
            {
                CUF = (UFBrasil)Enum.Parse(typeof(UFBrasil), ctx.UfEmitente),
                CNF = codigoNumerico,
                NatOp = NfeTexto.Limpar(ctx.Natureza?.Descricao ?? nota.NaturezaDescricao, 60),
                Mod = modelo,
                Serie = serie,
                NNF = numero,
                DhEmi = agora,
                DhSaiEnt = nfce || nota.DataSaida == null ? null : new DateTimeOffset(nota.DataSaida.Value),
                TpNF = 1,
                IdDest = nfce ? 1 : ctx.IdDest,
                CMunFG = NfeTexto.Digitos(ctx.Emitente.Cidade?.Codigo),
                TpImp = nfce ? 4 : 1,
                TpEmis = tipoEmissao,
                TpAmb = (TipoAmbiente)ctx.TpAmb,
                FinNFe = nfce ? 1 : nota.FinNfe,
                IndFinal = nfce ? 1 : ctx.IndFinal,
                IndPres = 1,
                ProcEmi = 0,
                VerProc = NfeTexto.Limpar(versaoAplicativo, 20),
                DhCont = dhCont,
                XJust = NfeTexto.LimparOuNulo(xJust, 256)
            },
            Emit = MontarEmitente(ctx),
            Dest = MontarDestinatario(ctx, nfce, homologacao),
            Total = new Total
            {
                ICMSTot = new ICMSTot
                {
                    VBC = (double)totais.VBC,
                    VICMS = (double)totais.VICMS,
                    VProd = (double)totais.VProd,
                    VFrete = (double)totais.VFrete,
                    VDesc = (double)totais.VDesc,
                    VIPI = (double)totais.VIPI,
                    VPIS = (double)totais.VPIS,
                    VCOFINS = (double)totais.VCOFINS,
                    VOutro = (double)totais.VOutro,
                    VNF = (double)totais.VNF
                }
            },
            Transp = new Transp { ModFrete = nfce ? 9 : nota.ModFrete },
            Pag = MontarPagamentos(nota, totais.VNF),
            InfAdic = NfeTexto.LimparOuNulo(nota.Observacao, 5000) is { } obs ? new InfAdic { InfCpl = obs } : null,
            InfRespTec = new InfRespTec
            {
                CNPJ = NfeTexto.Digitos(responsavelTecnico.Cnpj),
                XContato = NfeTexto.Limpar(responsavelTecnico.Contato, 60),
                Email = NfeTexto.Limpar(responsavelTecnico.Email, 60),
                Fone = NfeTexto.Fone(responsavelTecnico.Fone)
            }
        };

        // Each entry of totais.Itens becomes one det, in list order, with its own nItem. CEAN and
        // CEANTrib share the same value, and so do the commercial and taxable unit, quantity and
        // price.
        foreach (var c in totais.Itens)
        {
            var item = c.Item;
            var gtin = NfeTexto.Digitos(item.CodigoBarras);
            // Only 8, 12, 13 or 14 digits count as a GTIN. For example, "789 1234567890" has 13
            // digits and is kept, while an empty barcode or a 7-digit code becomes "SEM GTIN".
            var cean = gtin.Length is 8 or 12 or 13 or 14 ? gtin : "SEM GTIN";
            // A blank unit falls back to "UN"; any other unit is trimmed and upper-cased, so " kg
            // " becomes "KG".
            var unidade = string.IsNullOrWhiteSpace(item.Unidade) ? "UN" : item.Unidade.Trim().ToUpperInvariant();
            inf.Det.Add(new Det
            {
                NItem = c.NItem,
                Prod = new Prod
                {
                    CProd = NfeTexto.Limpar(item.Codigo, 60),
                    CEAN = cean,
                    // A SEFAZ exige este texto no primeiro item da NFC-e em homologação.
                    XProd = nfce && homologacao && c.NItem == 1 ? ItemHomologacao : NfeTexto.Limpar(item.Descricao, 120),
                    NCM = NfeTexto.Digitos(item.Ncm),
                    CEST = NfeTexto.Digitos(item.Cest),
                    CFOP = NfeTexto.Digitos(item.Cfop),
                    UCom = unidade,
                    QCom = (double)item.Quantidade,
                    VUnCom = (double)item.ValorUnitario,
                    VProd = (double)c.VProd,
                    CEANTrib = cean,
                    UTrib = unidade,
                    QTrib = (double)item.Quantidade,
                    VUnTrib = (double)item.ValorUnitario,
                    VFrete = c.VFrete > 0 ? (double)c.VFrete : null,
                    VDesc = c.VDesc > 0 ? (double)c.VDesc : null,
                    VOutro = c.VOutro > 0 ? (double)c.VOutro : null
                },
                Imposto = new Imposto
                {
                    ICMS = NfeTributacaoSimples.MontarIcms(c),
                    // A NFC-e não tem grupo de IPI.
                    IPI = nfce ? null : NfeTributacaoSimples.MontarIpi(c),
                    PIS = NfeTributacaoSimples.MontarPis(c),
                    COFINS = NfeTributacaoSimples.MontarCofins(c)
                },
                InfAdProd = NfeTexto.LimparOuNulo(item.InfAdProd, 500)
            });
        }

        // The lot id is the emission time formatted to tenths of a second, which gives 15 digits.
        // The lot carries exactly one NFe with one InfNFe.
        return new EnviNFe
        {
            IdLote = agora.ToString("yyyyMMddHHmmssf"),
            NFe = new List<NFe> { new NFe { InfNFe = new List<InfNFe> { inf } } }
        };
    }

    /// <summary>
    /// The document decides the tag. 14 digits fill CNPJ and 11 digits fill CPF; any other length
    /// leaves both null. The emitter's UF comes from the context, not from the city.
    /// </summary>
    private static Emit MontarEmitente(NfeContexto ctx)
    {
        var e = ctx.Emitente;
        var doc = NfeTexto.Digitos(e.CpfCnpj);
        return new Emit
        {
            CNPJ = doc.Length == 14 ? doc : null,
            CPF = doc.Length == 11 ? doc : null,
            XNome = NfeTexto.Limpar(e.Nome, 60),
            XFant = NfeTexto.LimparOuNulo(e.NomeFantasia, 60),
            EnderEmit = new Endereco
            {
                XLgr = NfeTexto.Limpar(e.Rua, 60),
                Nro = NfeTexto.Limpar(e.Numero, 60),
                XCpl = NfeTexto.LimparOuNulo(e.Complemento, 60),
                XBairro = NfeTexto.Limpar(e.Bairro, 60),
                CMun = NfeTexto.Digitos(e.Cidade?.Codigo),
                XMun = NfeTexto.Limpar(e.Cidade?.Nome, 60),
                UF = ctx.UfEmitente,
                CEP = NfeTexto.Digitos(e.Cep),
                Fone = NfeTexto.Fone(e.Celular)
            },
            IE = NfeTexto.Digitos(e.Ie),
            CRT = ctx.Crt
        };
    }

    /// <summary>
    /// NF-e: o cliente com endereço completo. NFC-e: só o documento do consumidor, quando informado.
    /// Em homologação o nome do destinatário é o texto fixo exigido pela SEFAZ.
    /// </summary>
    private static Dest? MontarDestinatario(NfeContexto ctx, bool nfce, bool homologacao)
    {
        var c = ctx.Cliente;
        // Digits are taken before the null check because an NFC-e needs them to decide whether a
        // recipient exists at all.
        var doc = NfeTexto.Digitos(c?.CpfCnpj);
        // An NF-e gets a recipient whenever a client is set, whatever its document length. An
        // NFC-e gets one only when the document has 11 or 14 digits; otherwise dest is null and
        // the note goes without a consumer.
        if (c == null || (nfce && doc.Length is not (11 or 14)))
            return null;

        // Falls back to NomeFantasia when RazaoSocial is null, empty or whitespace.
        var nome = string.IsNullOrWhiteSpace(c.RazaoSocial) ? c.NomeFantasia : c.RazaoSocial;
        var dest = new Dest
        {
            CNPJ = doc.Length == 14 ? doc : null,
            CPF = doc.Length == 11 ? doc : null,
            XNome = homologacao ? TextoHomologacao : NfeTexto.LimparOuNulo(nome, 60),
            IndIEDest = nfce ? 9 : ctx.IndIEDest,
            IE = !nfce && ctx.IndIEDest == 1 ? NfeTexto.Digitos(c.Ie) : null,
            Email = nfce ? null : NfeTexto.LimparOuNulo(c.Email, 60)
        };
        // Only an NF-e carries the recipient address; city code, city name and UF come from the
        // context rather than from the client. A blank number becomes "S/N".
        if (!nfce)
        {
            dest.EnderDest = new Endereco
            {
                XLgr = NfeTexto.Limpar(c.Rua, 60),
                Nro = NfeTexto.LimparOuNulo(c.Numero, 60) ?? "S/N",
                XCpl = NfeTexto.LimparOuNulo(c.Complemento?.ToString(), 60),
                XBairro = NfeTexto.Limpar(c.Bairro, 60),
                CMun = NfeTexto.Digitos(ctx.CidadeCliente?.Codigo),
                XMun = NfeTexto.Limpar(ctx.CidadeCliente?.Nome, 60),
                UF = ctx.UfCliente,
                CEP = NfeTexto.Digitos(c.Cep),
                Fone = NfeTexto.Fone(c.Telefone)
            };
        }
        return dest;
    }

    /// <summary>
    /// Um detPag por pagamento; o que passa do total volta como troco. Sem pagamento informado,
    /// "90" (sem pagamento) com valor zero.
    /// </summary>
    private static Pag MontarPagamentos(Nfe nota, decimal vNF)
    {
        var pag = new Pag();
        // Payments of zero or less are skipped, both here and in the change sum below.
        foreach (var p in nota.Pagamentos.Where(p => p.Valor > 0))
        {
            // The payment type is normalised with "99" passed as the second argument. Type "99"
            // also gets xPag "Outros", and types "03" and "04" get a card group with tpIntegra 2
            // and the authorization code cut to 20 characters.
            var tPag = NfeTributacaoSimples.NormalizarCst(p.TipoPagamento, "99");
            pag.DetPag.Add(new DetPag
            {
                TPag = tPag,
                XPag = tPag == "99" ? "Outros" : null,
                VPag = (double)Math.Round(p.Valor, 2),
                // Cartão de crédito e de débito levam o grupo do cartão (não integrado).
                Card = tPag is "03" or "04"
                    ? new Card { TpIntegra = 2, CAut = NfeTexto.LimparOuNulo(p.CodigoAutorizacao, 20) }
                    : null
            });
        }

        // With no positive payment, a single detPag "90" with value zero is written and no change
        // is computed.
        if (pag.DetPag.Count == 0)
        {
            pag.DetPag.Add(new DetPag { TPag = "90", VPag = 0 });
            return pag;
        }

        // Change is the sum of the positive payments minus vNF, rounded to 2 places, and is set
        // only when positive. For example, 50.00 + 30.00 against a vNF of 72.40 gives 7.60; an
        // exact or short payment leaves vTroco null.
        var troco = Math.Round(nota.Pagamentos.Where(p => p.Valor > 0).Sum(p => p.Valor) - vNF, 2);
        pag.VTroco = troco > 0 ? (double)troco : null;
        return pag;
    }
}

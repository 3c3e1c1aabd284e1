/*
 * Computes the item values, taxes and totals for an electronic invoice under the simplified
 * small-business regime, then builds the library's ICMS, PIS, COFINS and IPI groups from them.
 * NfeTributacaoSimples.Calcular turns each domain item into an NfeItemCalculado, spreads the
 * invoice-level discount, surcharge and freight over items by product value, works out each item's
 * taxes and sums everything into NfeTotais. The Montar* methods read the CST and CSOSN codes and
 * amounts that Calcular stored on each item, so they must run after it; before that the items hold
 * only the default codes. NfeContexto groups those totals with the parties and flags, NfeResultado
 * carries the outcome, and NfeTexto supplies digit filtering, text trimming, decimal parsing and
 * CPF/CNPJ check-digit validation.
 */
using Evvinor.Business.DFe.Servicos;
using Evvinor.Business.DFe.Xml.NFe;

namespace PDV.Core.Infrastructure.External.Fiscal.Modelo55;

/// <summary>
/// Bundle of the invoice, its parties, its regime and destination flags, and the precomputed
/// totals.
/// </summary>
public sealed class NfeContexto
{
    public required Domain.Entities.Nfe Nota { get; init; }

    public required Domain.Entities.Emitente Emitente { get; init; }

    public Domain.Entities.Cliente? Cliente { get; init; }

    public Domain.Entities.Cidade? CidadeCliente { get; init; }

    public Domain.Entities.NaturezaOperacao? Natureza { get; init; }

    public bool Producao { get; init; }

    /// <summary>
    /// Production gives 1 and any other environment gives 2.
    /// </summary>
    public int TpAmb => Producao ? 1 : 2;

    public int Crt { get; init; }

    public int IdDest { get; init; }

    public int IndFinal { get; init; }

    public int IndIEDest { get; init; }

    public required NfeTotais Totais { get; init; }

    /// <summary>
    /// Empty when the issuer's city or its UF is missing; otherwise trimmed and upper-cased so
    /// comparisons with UfCliente don't depend on stored case or spaces.
    /// </summary>
    public string UfEmitente => Emitente.Cidade?.Uf?.Trim().ToUpperInvariant() ?? string.Empty;

    public string UfCliente => CidadeCliente?.Uf?.Trim().ToUpperInvariant() ?? string.Empty;
}

/// <summary>
/// Outcome of an attempt. Only Ok sets Sucesso; SemComunicacao marks transport failures apart from
/// rejections, and ComPendencias carries a list of problems to correct.
/// </summary>
public sealed class NfeResultado
{
    public bool Sucesso { get; init; }

    public int? CodigoStatus { get; init; }

    public string Mensagem { get; init; } = string.Empty;

    public string? Status { get; init; }

    public bool FalhaComunicacao { get; init; }

    public string? CaminhoXml { get; init; }

    public IReadOnlyList<string> Pendencias { get; init; } = Array.Empty<string>();

    public static NfeResultado Ok(string mensagem, string? status = null, int? codigo = null, string? caminhoXml = null) =>
        new() { Sucesso = true, Mensagem = mensagem, Status = status, CodigoStatus = codigo, CaminhoXml = caminhoXml };

    public static NfeResultado Falha(string mensagem, string? status = null, int? codigo = null) =>
        new() { Sucesso = false, Mensagem = mensagem, Status = status, CodigoStatus = codigo };

    public static NfeResultado SemComunicacao(string mensagem) =>
        new() { Sucesso = false, Mensagem = mensagem, FalhaComunicacao = true };

    /// <summary>
    /// The message joins the problems as bullets, e.g. ["A","B"] gives "Corrija antes de
    /// transmitir:\n• A\n• B".
    /// </summary>
    public static NfeResultado ComPendencias(IReadOnlyList<string> pendencias) =>
        new()
        {
            Sucesso = false,
            Pendencias = pendencias,
            Mensagem = "Corrija antes de transmitir:\n• " + string.Join("\n• ", pendencias)
        };
}

internal static class NfeTexto
{
    /// <summary>
    /// Keeps only ASCII 0–9, so "(11) 98-7" becomes "11987"; null or empty gives an empty string.
    /// </summary>
    public static string Digitos(string? valor)
    {
        if (string.IsNullOrEmpty(valor))
            return string.Empty;

        var sb = new System.Text.StringBuilder(valor.Length);
        foreach (var c in valor)
            if (c is >= '0' and <= '9')
                sb.Append(c);

        return sb.ToString();
    }

    /// <summary>
    /// Turns CR, LF and tab into spaces, collapses whitespace runs into one space, trims, then cuts
    /// to max and trims the cut end, e.g. "  a\n   b " with max 5 gives "a b".
    /// </summary>
    public static string Limpar(string? valor, int max)
    {
        if (string.IsNullOrWhiteSpace(valor))
            return string.Empty;

        var texto = valor.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
        texto = Espacos.Replace(texto, " ").Trim();
        return texto.Length <= max ? texto : texto[..max].TrimEnd();
    }

    private static readonly System.Text.RegularExpressions.Regex Espacos = new(@"\s+", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Same cleaning as Limpar, but an empty result becomes null so optional fields can be left
    /// out.
    /// </summary>
    public static string? LimparOuNulo(string? valor, int max)
    {
        var texto = Limpar(valor, max);
        return texto.Length == 0 ? null : texto;
    }

    /// <summary>
    /// Accepts 6 to 14 digits after filtering; anything shorter or longer gives null.
    /// </summary>
    public static string? Fone(string? valor)
    {
        var digitos = Digitos(valor);
        return digitos.Length is >= 6 and <= 14 ? digitos : null;
    }

    /// <summary>
    /// Reads both "1.234,56" and "1234.56". When a comma and a dot both appear, dots are treated as
    /// thousands separators and dropped, then the comma becomes the decimal point: "1.234,56" →
    /// "1234,56" → "1234.56". Blank or unparsable input gives 0.
    /// </summary>
    public static decimal Decimal(string? valor)
    {
        if (string.IsNullOrWhiteSpace(valor))
            return 0m;

        var texto = valor.Trim();
        if (texto.Contains(',') && texto.Contains('.'))
            texto = texto.Replace(".", "");

        texto = texto.Replace(',', '.');

        return decimal.TryParse(
            texto,
            System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture,
            out var n)
            ? n
            : 0m;
    }

    /// <summary>
    /// Expects exactly 11 digit characters; each digit's value is taken by subtracting '0'. Strings
    /// of one repeated digit are rejected even though their check digits add up.
    /// </summary>
    public static bool CpfValido(string cpf)
    {
        if (cpf.Length != 11 || cpf.Distinct().Count() == 1)
            return false;

        // Weighted sum of the first len digits with weights len+1 down to 2 (10..2 for the first
        // check digit, 11..2 for the second); a remainder of 0 or 1 gives 0, otherwise 11 minus
        // the remainder.
        int Digito(int len)
        {
            var soma = 0;
            for (var i = 0; i < len; i++)
                soma += (cpf[i] - '0') * (len + 1 - i);

            var r = soma % 11;
            return r < 2 ? 0 : 11 - r;
        }

        return Digito(9) == cpf[9] - '0' && Digito(10) == cpf[10] - '0';
    }

    /// <summary>
    /// Same scheme for 14-digit CNPJ strings, but with the fixed weight cycles 5..2,9..2 and
    /// 6..2,9..2 for the two check digits.
    /// </summary>
    public static bool CnpjValido(string cnpj)
    {
        if (cnpj.Length != 14 || cnpj.Distinct().Count() == 1)
            return false;

        int Digito(int len)
        {
            int[] pesos = len == 12
                ? [5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2]
                : [6, 5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2];

            var soma = 0;
            for (var i = 0; i < len; i++)
                soma += (cnpj[i] - '0') * pesos[i];

            var r = soma % 11;
            return r < 2 ? 0 : 11 - r;
        }

        return Digito(12) == cnpj[12] - '0' && Digito(13) == cnpj[13] - '0';
    }
}

/// <summary>
/// Working values for one item. Amounts are set by Calcular and its helpers and then read by the
/// Montar* builders.
/// </summary>
public sealed class NfeItemCalculado
{
    public required Domain.Entities.NfeItem Item { get; init; }

    public int NItem { get; init; }

    public decimal VProd { get; set; }

    public decimal VDesc { get; set; }

    public decimal VOutro { get; set; }

    public decimal VFrete { get; set; }

    /// <summary>
    /// Product value minus discount; the base for the PIS/COFINS amounts and the CSOSN 101 credit.
    /// </summary>
    public decimal ValorLiquido => VProd - VDesc;

    /// <summary>
    /// Also adds surcharge and freight; the base for CSOSN 900 ICMS and for IPI. With VProd 100,
    /// VDesc 10, VOutro 5 and VFrete 3, ValorLiquido is 90 and ValorOperacao is 98.
    /// </summary>
    public decimal ValorOperacao => VProd - VDesc + VOutro + VFrete;

    public decimal VBCIcms { get; set; }

    public decimal PIcms { get; set; }

    public decimal VIcms { get; set; }

    /// <summary>
    /// "102" until CalcularIcms replaces it with the item's normalized CSOSN.
    /// </summary>
    public string Csosn { get; set; } = "102";

    public decimal PCredSN { get; set; }

    public decimal VCredSN { get; set; }

    public decimal VBCPis { get; set; }

    public decimal PPis { get; set; }

    public decimal VPis { get; set; }

    /// <summary>
    /// "99" is the fallback when the item has no PIS CST; CstCofins below works the same way.
    /// </summary>
    public string CstPis { get; set; } = "99";

    public decimal VBCCofins { get; set; }

    public decimal PCofins { get; set; }

    public decimal VCofins { get; set; }

    public string CstCofins { get; set; } = "99";

    public string? CstIpi { get; set; }

    /// <summary>
    /// True only for CSTs in the taxed IPI set; it makes MontarIpi choose IPITrib over IPINT.
    /// </summary>
    public bool IpiTributado { get; set; }

    public decimal VBCIpi { get; set; }

    public decimal PIpi { get; set; }

    public decimal VIpi { get; set; }
}

/// <summary>
/// Invoice-level sums of the item values, filled in by Calcular.
/// </summary>
public sealed class NfeTotais
{
    public decimal VProd { get; set; }

    public decimal VDesc { get; set; }

    public decimal VOutro { get; set; }

    public decimal VFrete { get; set; }

    public decimal VBC { get; set; }

    public decimal VICMS { get; set; }

    public decimal VIPI { get; set; }

    public decimal VPIS { get; set; }

    public decimal VCOFINS { get; set; }

    public decimal VCredSN { get; set; }

    /// <summary>
    /// Products minus discount plus surcharge, freight and IPI.
    /// </summary>
    public decimal VNF { get; set; }

    /// <summary>
    /// Items in invoice order; each item's NItem counts up from 1.
    /// </summary>
    public List<NfeItemCalculado> Itens { get; } = new();
}

public static class NfeTributacaoSimples
{
    /// <summary>
    /// Ordinal sets match exact text only, so codes must already be three digits, as
    /// NormalizarCsosn produces.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlySet<string> CsosnPermitidos = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal)
    {
        "101", "102", "103", "300", "400", "500", "900"
    };

    public static readonly System.Collections.Generic.IReadOnlySet<string> CsosnComSt = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal)
    {
        "201", "202", "203"
    };

    /// <summary>
    /// Empty input falls back to "102"; shorter codes are zero-padded ("1" → "001"); codes of three
    /// or more digits pass through unchanged.
    /// </summary>
    public static string NormalizarCsosn(string? valor)
    {
        var digitos = NfeTexto.Digitos(valor);
        if (digitos.Length == 0) return "102";
        return digitos.Length >= 3 ? digitos : digitos.PadLeft(3, '0');
    }

    /// <summary>
    /// Pads a single digit to two ("1" → "01") and returns padrao when there are no digits at all.
    /// </summary>
    public static string NormalizarCst(string? valor, string padrao)
    {
        var digitos = NfeTexto.Digitos(valor);
        if (digitos.Length == 0) return padrao;
        return digitos.Length == 1 ? "0" + digitos : digitos;
    }

    /// <summary>
    /// Like NormalizarCst, but null stands for "no IPI", and CalcularIpi and MontarIpi then skip
    /// the tax.
    /// </summary>
    public static string? NormalizarCstIpi(string? valor)
    {
        var digitos = NfeTexto.Digitos(valor);
        if (digitos.Length == 0) return null;
        return digitos.Length == 1 ? "0" + digitos : digitos;
    }


    /// <summary>
    /// Needs exactly two digits and excludes "03". It accepts 01–09 and 49–99, so "50" passes while
    /// "10" and "3" fail.
    /// </summary>
    public static bool CstPisCofinsSuportado(string cst)
    {
        if (cst.Length != 2) return false;
        if (cst == "03") return false;
        if (!int.TryParse(cst, out var n)) return false;
        return (n >= 1 && n <= 9) || (n >= 49 && n <= 99);
    }

    public static bool CstIpiSuportado(string cst) =>
        IpiTributadoCst.Contains(cst) || IpiNaoTributadoCst.Contains(cst);

    /// <summary>
    /// 01 and 02 map to the percentage-based groups, and 04–09 to the non-taxed groups with zero
    /// amounts. IPI CSTs 00, 49, 50 and 99 are taxed; the other IPI list only widens what
    /// CstIpiSuportado accepts.
    /// </summary>
    static readonly HashSet<string> PisCofinsAliquota = new(StringComparer.Ordinal) { "01", "02" };
    static readonly HashSet<string> PisCofinsNaoTributado = new(StringComparer.Ordinal) { "04", "05", "06", "07", "08", "09" };
    static readonly HashSet<string> IpiTributadoCst = new(StringComparer.Ordinal) { "00", "49", "50", "99" };
    static readonly HashSet<string> IpiNaoTributadoCst = new(StringComparer.Ordinal) { "01", "02", "03", "04", "05", "51", "52", "53", "54", "55" };

    /// <summary>
    /// Splits valor, rounded to 2 places, over bases in proportion, keeping the sign. Entries with
    /// a non-positive base get 0, and the last eligible entry takes the remainder so the parts add
    /// up exactly. Bases [10,20,0,30] with 10 give 1.67, 3.33, 0 and 5.00 (10 − 5.00).
    /// </summary>
    public static List<decimal> RatearValorPorBase(IReadOnlyList<decimal> bases, decimal valor)
    {
        var resultado = new decimal[bases.Count];
        valor = Math.Round(valor, 2);
        if (bases.Count == 0)
            return resultado.ToList();

        var sinal = valor < 0 ? -1m : 1m;
        var valorAbs = Math.Abs(valor);
        if (valorAbs <= 0)
            return resultado.ToList();

        var elegiveis = bases
            .Select((baseItem, index) => new { baseItem, index })
            .Where(x => x.baseItem > 0)
            .ToList();

        if (elegiveis.Count == 0)
            return resultado.ToList();

        var totalBase = elegiveis.Sum(x => x.baseItem);
        if (totalBase <= 0)
            return resultado.ToList();

        decimal restante = 0;
        foreach (var item in elegiveis)
        {
            decimal cota;
            // Anonymous-type Equals compares by value, and each entry has a distinct index, so
            // only the final element counts as last.
            var ultimo = Equals(item, elegiveis[^1]);

            if (ultimo)
            {
                cota = valorAbs - restante;
            }
            else
            {
                cota = Math.Round(valorAbs * item.baseItem / totalBase, 2);
            }

            resultado[item.index] = cota * sinal;
            restante += cota;
        }

        return resultado.ToList();
    }

    public static List<decimal> RatearValorDescontoPorBase(IReadOnlyList<decimal> bases, decimal valorDesconto) =>
        RatearValorPorBase(bases, valorDesconto);

    /// <summary>
    /// After rounding, if product minus discount plus surcharge differs from totalNota by more than
    /// 0.01, the gap is moved into the surcharge (when the target is higher) or into the discount
    /// (when it is lower). Product 100, discount 5, target 96 gives surcharge 1 and vNF 96; target
    /// 94 gives discount 6. A gap of exactly 0.01 is left as is.
    /// </summary>
    public static (decimal VDesc, decimal VOutro, decimal VNF) AjustarTotaisParaNota(
        decimal somaVProd,
        decimal vDesc,
        decimal vOutro,
        decimal totalNota)
    {
        somaVProd = Math.Round(somaVProd, 2);
        vDesc = Math.Round(vDesc, 2);
        vOutro = Math.Round(vOutro, 2);
        totalNota = Math.Round(totalNota, 2);

        var vNfCalc = Math.Round(somaVProd - vDesc + vOutro, 2);
        var diferenca = Math.Round(totalNota - vNfCalc, 2);
        if (Math.Abs(diferenca) > 0.01m)
        {
            if (diferenca > 0)
                vOutro = Math.Round(vOutro + diferenca, 2);
            else
                vDesc = Math.Round(vDesc + Math.Abs(diferenca), 2);

            vNfCalc = Math.Round(somaVProd - vDesc + vOutro, 2);
        }

        return (vDesc, vOutro, vNfCalc);
    }

    /// <summary>
    /// Each item's VProd is quantity times unit price rounded to 2 places, and its own discount is
    /// rounded too. The invoice-level spreads have to run before the tax step, because the tax
    /// bases read VDesc, VOutro and VFrete.
    /// </summary>
    public static NfeTotais Calcular(Domain.Entities.Nfe nota, decimal percCreditoSn)
    {
        var totais = new NfeTotais();

        var nItem = 1;
        foreach (var item in nota.Itens)
        {
            var calc = new NfeItemCalculado
            {
                Item = item,
                NItem = nItem++,
                VProd = Math.Round(item.Quantidade * item.ValorUnitario, 2),
                VDesc = Math.Round(item.Desconto, 2)
            };

            totais.Itens.Add(calc);
        }

        // These add to the values already set, so an item's own discount is kept and the invoice
        // discount comes on top of it.
        Ratear(totais.Itens, nota.Desconto, (c, v) => c.VDesc += v);
        Ratear(totais.Itens, nota.Acrescimo, (c, v) => c.VOutro += v);
        Ratear(totais.Itens, nota.ValorFrete, (c, v) => c.VFrete += v);

        foreach (var calc in totais.Itens)
        {
            CalcularIcms(calc, percCreditoSn);
            CalcularPisCofins(calc);
            CalcularIpi(calc);

            totais.VProd += calc.VProd;
            totais.VDesc += calc.VDesc;
            totais.VOutro += calc.VOutro;
            totais.VFrete += calc.VFrete;
            totais.VBC += calc.VBCIcms;
            totais.VICMS += calc.VIcms;
            totais.VIPI += calc.VIpi;
            totais.VPIS += calc.VPis;
            totais.VCOFINS += calc.VCofins;
            totais.VCredSN += calc.VCredSN;
        }

        totais.VNF = totais.VProd - totais.VDesc + totais.VOutro + totais.VFrete + totais.VIPI;

        return totais;
    }

    /// <summary>
    /// Splits a positive amount over items with positive VProd, in proportion to VProd; the last
    /// such item takes the remainder. For 10 over VProd 30 and 70 the shares are 3.00 and 7.00.
    /// Zero or negative amounts, and lists whose VProd sums to 0 or less, change nothing.
    /// </summary>
    static void Ratear(List<NfeItemCalculado> itens, decimal valor, Action<NfeItemCalculado, decimal> aplicar)
    {
        valor = Math.Round(valor, 2);
        if (valor <= 0 || itens.Count == 0)
            return;

        var somaProd = itens.Sum(i => i.VProd);
        if (somaProd <= 0)
            return;

        var itensComValor = itens.Where(i => i.VProd > 0).ToList();
        decimal acumulado = 0;
        for (var i = 0; i < itensComValor.Count; i++)
        {
            decimal cota;
            if (i == itensComValor.Count - 1)
                cota = valor - acumulado;
            else
                cota = Math.Round(valor * itensComValor[i].VProd / somaProd, 2);

            acumulado += cota;
            aplicar(itensComValor[i], cota);
        }
    }

    /// <summary>
    /// Only CSOSN 101 and 900 produce amounts; every other code leaves the ICMS fields at 0.
    /// </summary>
    static void CalcularIcms(NfeItemCalculado c, decimal percCreditoSn)
    {
        c.Csosn = NormalizarCsosn(c.Item.CstCsosn);

        switch (c.Csosn)
        {
            case "101":
                // A non-positive credit rate becomes 0. Math.Round uses banker's rounding here, so
                // ValorLiquido 90 at 1.25% gives 1.125, which rounds to 1.12.
                c.PCredSN = percCreditoSn > 0 ? percCreditoSn : 0m;
                c.VCredSN = c.PCredSN > 0
                    ? Math.Round(c.ValorLiquido * c.PCredSN / 100m, 2)
                    : 0m;
                break;

            case "900":
                // ICMS is filled only when the item carries a positive rate, and its base is the
                // full operation value.
                if (c.Item.PercIcms > 0)
                {
                    c.PIcms = c.Item.PercIcms;
                    c.VBCIcms = c.ValorOperacao;
                    c.VIcms = Math.Round(c.VBCIcms * c.PIcms / 100m, 2);
                }
                break;
        }
    }

    /// <summary>
    /// Both contributions use ValorLiquido as the base. An item with no CST falls back to "99",
    /// where only a positive rate produces values.
    /// </summary>
    static void CalcularPisCofins(NfeItemCalculado c)
    {
        c.CstPis = NormalizarCst(c.Item.CstPis, "99");
        c.CstCofins = NormalizarCst(c.Item.CstCofins, "99");

        var (vbcPis, pPis, vPis) = CalcularContribuicao(c.CstPis, c.Item.PercPis, c.ValorLiquido);
        c.VBCPis = vbcPis;
        c.PPis = pPis;
        c.VPis = vPis;

        var (vbcCof, pCof, vCof) = CalcularContribuicao(c.CstCofins, c.Item.PercCofins, c.ValorLiquido);
        c.VBCCofins = vbcCof;
        c.PCofins = pCof;
        c.VCofins = vCof;
    }

    /// <summary>
    /// Non-taxed CSTs always give zeros. CSTs 01/02, or any CST with a positive rate, report the
    /// base, the rate and the rounded value: base 90 at 1.65% gives 1.485 → 1.48. Otherwise the
    /// result is all zeros.
    /// </summary>
    static (decimal VBC, decimal P, decimal V) CalcularContribuicao(string cst, decimal perc, decimal baseItem)
    {
        if (PisCofinsNaoTributado.Contains(cst))
            return (0m, 0m, 0m);

        if (PisCofinsAliquota.Contains(cst) || perc > 0)
        {
            var v = Math.Round(baseItem * perc / 100m, 2);
            return (baseItem, perc, v);
        }

        return (0m, 0m, 0m);
    }

    /// <summary>
    /// Without a CST the item has no IPI. Non-taxed CSTs leave IpiTributado false and the amounts
    /// at 0; a taxed CST with rate 0 reports base 0.
    /// </summary>
    static void CalcularIpi(NfeItemCalculado c)
    {
        c.CstIpi = NormalizarCstIpi(c.Item.CstIpi);
        if (c.CstIpi is null)
            return;

        if (IpiTributadoCst.Contains(c.CstIpi))
        {
            c.IpiTributado = true;
            c.PIpi = c.Item.PercIpi;
            c.VBCIpi = c.PIpi > 0 ? c.ValorOperacao : 0m;
            c.VIpi = c.PIpi > 0 ? Math.Round(c.VBCIpi * c.PIpi / 100m, 2) : 0m;
        }
    }

    /// <summary>
    /// An Origem value outside the enum falls back to Nacional. CSOSN 101, 500 and 900 get their
    /// own groups, and every other code is written as an ICMSSN102 group that carries that code.
    /// Decimal amounts are converted to double for the library's types.
    /// </summary>
    public static ICMS MontarIcms(NfeItemCalculado c)
    {
        var orig = Enum.IsDefined(typeof(OrigemMercadoria), c.Item.Origem)
            ? (OrigemMercadoria)c.Item.Origem
            : OrigemMercadoria.Nacional;

        return c.Csosn switch
        {
            "101" => new ICMS
            {
                ICMSSN101 = new ICMSSN101
                {
                    Orig = orig,
                    CSOSN = c.Csosn,
                    PCredSN = (double)c.PCredSN,
                    VCredICMSSN = (double)c.VCredSN
                }
            },

            "500" => new ICMS
            {
                ICMSSN500 = new ICMSSN500
                {
                    Orig = orig,
                    CSOSN = c.Csosn
                }
            },

            "900" => new ICMS
            {
                ICMSSN900 = c.PIcms > 0
                    ? new ICMSSN900
                    {
                        Orig = orig,
                        CSOSN = c.Csosn,
                        ModBC = ModalidadeBaseCalculoICMS.ValorOperacao,
                        VBC = (double)c.VBCIcms,
                        PICMS = (double)c.PIcms,
                        VICMS = (double)c.VIcms
                    }
                    : new ICMSSN900
                    {
                        Orig = orig,
                        CSOSN = c.Csosn
                    }
            },

            _ => new ICMS
            {
                ICMSSN102 = new ICMSSN102
                {
                    Orig = orig,
                    CSOSN = c.Csosn
                }
            }
        };
    }

    /// <summary>
    /// Picks the group from the CST: non-taxed → PISNT, 01/02 → PISAliq, anything else → PISOutr
    /// with whatever amounts CalcularContribuicao stored, zeros included.
    /// </summary>
    public static PIS MontarPis(NfeItemCalculado c)
    {
        if (PisCofinsNaoTributado.Contains(c.CstPis))
        {
            return new PIS
            {
                PISNT = new PISNT { CST = c.CstPis }
            };
        }

        if (PisCofinsAliquota.Contains(c.CstPis))
        {
            return new PIS
            {
                PISAliq = new PISAliq
                {
                    CST = c.CstPis,
                    VBC = (double)c.VBCPis,
                    PPIS = (double)c.PPis,
                    VPIS = (double)c.VPis
                }
            };
        }

        return new PIS
        {
            PISOutr = new PISOutr
            {
                CST = c.CstPis,
                VBC = (double)c.VBCPis,
                PPIS = (double)c.PPis,
                VPIS = (double)c.VPis
            }
        };
    }

    /// <summary>
    /// Same group choice as MontarPis, applied to the COFINS fields.
    /// </summary>
    public static COFINS MontarCofins(NfeItemCalculado c)
    {
        if (PisCofinsNaoTributado.Contains(c.CstCofins))
        {
            return new COFINS
            {
                COFINSNT = new COFINSNT { CST = c.CstCofins }
            };
        }

        if (PisCofinsAliquota.Contains(c.CstCofins))
        {
            return new COFINS
            {
                COFINSAliq = new COFINSAliq
                {
                    CST = c.CstCofins,
                    VBC = (double)c.VBCCofins,
                    PCOFINS = (double)c.PCofins,
                    VCOFINS = (double)c.VCofins
                }
            };
        }

        return new COFINS
        {
            COFINSOutr = new COFINSOutr
            {
                CST = c.CstCofins,
                VBC = (double)c.VBCCofins,
                PCOFINS = (double)c.PCofins,
                VCOFINS = (double)c.VCofins
            }
        };
    }

    /// <summary>
    /// Null tells the caller to leave the IPI group out. The enquadramento code is fixed at "999",
    /// and every CST that is not in the taxed set ends up as IPINT.
    /// </summary>
    public static IPI? MontarIpi(NfeItemCalculado c)
    {
        if (c.CstIpi is null)
            return null;

        if (c.IpiTributado)
        {
            return new IPI
            {
                CEnq = "999",
                IPITrib = new IPITrib
                {
                    CST = c.CstIpi,
                    VBC = (double)c.VBCIpi,
                    PIPI = (double)c.PIpi,
                    VIPI = (double)c.VIpi
                }
            };
        }

        return new IPI
        {
            CEnq = "999",
            IPINT = new IPINT { CST = c.CstIpi }
        };
    }
}

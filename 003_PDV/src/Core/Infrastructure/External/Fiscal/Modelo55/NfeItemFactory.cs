using PDV.Core.Domain.Entities;

namespace PDV.Core.Infrastructure.External.Fiscal.Modelo55;

/// <summary>
/// Monta itens de NF-e/venda a partir do cadastro de produto, da natureza de operação
/// e da UF do destinatário. Coração da "parametrização de impostos automáticos".
/// </summary>
public static class NfeItemFactory
{
    public static NfeItem CriarDoProduto(
        Produto produto,
        NaturezaOperacao? natureza,
        bool interestadual,
        decimal quantidade,
        decimal? valorUnitario = null)
    {
        // The code falls back to the product id when the reference is blank. The unit falls back
        // to "UN", and is otherwise cut to 6 characters and upper-cased.
        var item = new NfeItem
        {
            ProdutoId = produto.Id,
            Codigo = string.IsNullOrWhiteSpace(produto.Referencia)
                ? produto.Id.ToString()
                : produto.Referencia.Trim(),
            Descricao = NfeTexto.Limpar(produto.Nome, 120),
            CodigoBarras = produto.CodigoBarras,
            Unidade = string.IsNullOrWhiteSpace(produto.Unidade)
                ? "UN"
                : NfeTexto.Limpar(produto.Unidade, 6).ToUpperInvariant(),
            Ncm = NfeTexto.Digitos(produto.Ncm),
            Cest = NfeTexto.Digitos(produto.Cest),
            Origem = produto.Origem,
            Quantidade = quantidade,
            ValorUnitario = valorUnitario ?? NfeTexto.Decimal(produto.ValorUnitario)
        };

        // Taxation must be resolved before the subtotal is recalculated, so the subtotal is
        // computed from the final item fields.
        AplicarTributacao(item, produto, natureza, interestadual);
        item.RecalcularSubTotal();
        return item;
    }

    /// <summary>
    /// Resolve CFOP, CSOSN e tributos a partir do produto e da natureza de operação
    /// e converte o CFOP conforme UF do destinatário.
    /// </summary>
    public static void AplicarTributacao(
        NfeItem item,
        Produto? produto,
        NaturezaOperacao? natureza,
        bool interestadual)
    {
        // Base: cadastro do produto.
        if (produto != null)
        {
            // The product overwrites every tax field, including with null or blank values. Any
            // value the item held before is lost whenever a product is given.
            item.CstCsosn = NfeTributacaoSimples.NormalizarCsosn(produto.CstCsosn);
            item.CstPis = Vazio(produto.CstPis);
            item.CstCofins = Vazio(produto.CstCofins);
            item.CstIpi = Vazio(produto.CstIpi);
            item.PercIcms = NfeTexto.Decimal(produto.PercIcms);
            item.PercPis = NfeTexto.Decimal(produto.PercPis);
            item.PercCofins = NfeTexto.Decimal(produto.PercCofins);
            item.PercIpi = NfeTexto.Decimal(produto.PercIpi);
            // The product's CFOP is chosen by destination. It is still passed through the
            // destination adjustment at the end of this method.
            var cfopBase = interestadual ? produto.CfopOutroEstado : produto.CfopEstadual;
            item.Cfop = NfeTexto.Digitos(cfopBase);
        }

        // A natureza de operação prevalece sobre o produto, campo a campo.
        if (natureza != null)
        {
            // Blank text fields on the operation type keep the product's value. For rates only
            // null keeps it, so a rate of 0 on the operation type does replace the product's rate.
            if (!string.IsNullOrWhiteSpace(natureza.CstCsosn))
            {
                item.CstCsosn = NfeTributacaoSimples.NormalizarCsosn(natureza.CstCsosn);
            }
            if (!string.IsNullOrWhiteSpace(natureza.CstPis))
            {
                item.CstPis = natureza.CstPis.Trim();
            }
            if (!string.IsNullOrWhiteSpace(natureza.CstCofins))
            {
                item.CstCofins = natureza.CstCofins.Trim();
            }
            if (!string.IsNullOrWhiteSpace(natureza.CstIpi))
            {
                item.CstIpi = natureza.CstIpi.Trim();
            }
            if (natureza.PercIcms.HasValue)
            {
                item.PercIcms = natureza.PercIcms.Value;
            }
            if (natureza.PercPis.HasValue)
            {
                item.PercPis = natureza.PercPis.Value;
            }
            if (natureza.PercCofins.HasValue)
            {
                item.PercCofins = natureza.PercCofins.Value;
            }
            if (natureza.PercIpi.HasValue)
            {
                item.PercIpi = natureza.PercIpi.Value;
            }
            // The CFOP is replaced only when the flag is exactly 1 and the CFOP for that
            // destination is not blank.
            if (natureza.SobrescreverCfop == 1)
            {
                var cfopNatureza = interestadual ? natureza.CfopOutroEstado : natureza.CfopEstadual;
                if (!string.IsNullOrWhiteSpace(cfopNatureza))
                {
                    item.Cfop = NfeTexto.Digitos(cfopNatureza);
                }
            }
        }

        // This always runs, even with no product and no operation type. In that case the item gets
        // the default 5102 or 6102.
        item.Cfop = AjustarCfopDestino(item.Cfop, interestadual);
    }

    /// <summary>
    /// CFOP conforme o destino da operação:
    /// operação interna usa 5xxx, operação com outra UF usa 6xxx, mantendo os 3 últimos dígitos.
    /// </summary>
    public static string AjustarCfopDestino(string? cfop, bool interestadual)
    {
        var digitos = NfeTexto.Digitos(cfop);
        // Digits are extracted first, so "5.405" with another state becomes "6405". Anything that
        // is not exactly 4 digits, including empty, falls back to the default.
        if (digitos.Length != 4)
        {
            // CFOP inválido cai no padrão de venda (já corrigido para destino).
            return interestadual ? "6102" : "5102";
        }
        // Only a leading 5 or 6 is swapped. CFOPs starting with other digits are returned as they
        // are, whatever the destination.
        if (interestadual && digitos[0] == '5')
        {
            return '6' + digitos.Substring(1);
        }
        if (!interestadual && digitos[0] == '6')
        {
            return '5' + digitos.Substring(1);
        }
        return digitos;
    }

    /// <summary>
    /// Blank values become null instead of an empty string. Other values are trimmed.
    /// </summary>
    private static string? Vazio(string? valor)
        => string.IsNullOrWhiteSpace(valor) ? null : valor.Trim();
}

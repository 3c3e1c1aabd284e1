/*
 * Checks an NfeContexto before transmission and yields each problem as an operator-facing
 * sentence. Results are produced lazily, so nothing runs until the caller enumerates, as
 * PrepararContexto does with AddRange. The emitter and tax regime are always checked, the
 * recipient only when required, then every computed item and the total.
 */
using Evvinor.Business.DFe.Servicos;

namespace PDV.Core.Infrastructure.External.Fiscal.Modelo55;

/// <summary>
/// Conferência antes da transmissão: o que o XML da NF-e precisa e a SEFAZ rejeitaria.
/// Cada pendência é uma frase para o operador.
/// </summary>
public static class NfeValidador
{
    /// <summary>A NFC-e dispensa o destinatário (<paramref name="exigirDestinatario"/> falso).</summary>
    public static IEnumerable<string> Validar(NfeContexto ctx, bool exigirDestinatario = true)
    {
        var e = ctx.Emitente;
        var docEmitente = NfeTexto.Digitos(e.CpfCnpj);
        // Fourteen digits are checked as a CNPJ; any other length, including empty, goes to the
        // CPF check.
        if (!(docEmitente.Length == 14 ? NfeTexto.CnpjValido(docEmitente) : NfeTexto.CpfValido(docEmitente)))
            yield return "CNPJ/CPF do emitente inválido.";
        if (string.IsNullOrWhiteSpace(e.Nome))
            yield return "Razão social do emitente não informada.";
        if (NfeTexto.Digitos(e.Ie).Length == 0)
            yield return "Inscrição estadual do emitente não informada.";
        if (string.IsNullOrWhiteSpace(e.Rua) || string.IsNullOrWhiteSpace(e.Numero) || string.IsNullOrWhiteSpace(e.Bairro))
            yield return "Endereço do emitente incompleto (rua, número e bairro).";
        if (NfeTexto.Digitos(e.Cep).Length != 8)
            yield return "CEP do emitente inválido.";
        // Both a 7-digit city code and a valid emitter UF are required.
        if (NfeTexto.Digitos(e.Cidade?.Codigo).Length != 7 || !UfValida(ctx.UfEmitente))
            yield return "Cidade/UF do emitente não configurada (código IBGE de 7 dígitos).";
        // Os grupos de ICMS montados são os do Simples Nacional (CSOSN).
        if (ctx.Crt == 3)
            yield return "Regime normal de tributação não é suportado: o PDV emite NF-e pelo Simples Nacional (CSOSN).";

        if (exigirDestinatario)
        {
            foreach (var p in ValidarDestinatario(ctx))
                yield return p;
        }

        // With no items this message is yielded, the loop below does nothing, and the total check
        // still runs.
        if (ctx.Totais.Itens.Count == 0)
            yield return "A NF-e não tem itens.";

        foreach (var c in ctx.Totais.Itens)
        {
            var item = c.Item;
            var rotulo = $"Item {c.NItem} ({NfeTexto.Limpar(item.Descricao, 40)})";
            if (string.IsNullOrWhiteSpace(item.Descricao))
                yield return $"Item {c.NItem}: descrição não informada.";
            // A zero quantity or unit price fails, not only negative ones.
            if (item.Quantidade <= 0 || item.ValorUnitario <= 0)
                yield return $"{rotulo}: quantidade e valor unitário precisam ser maiores que zero.";
            if (c.ValorLiquido < 0)
                yield return $"{rotulo}: desconto maior que o valor do item.";
            if (NfeTexto.Digitos(item.Ncm).Length != 8)
                yield return $"{rotulo}: NCM inválido (8 dígitos).";
            if (NfeTexto.Digitos(item.Cfop).Length != 4)
                yield return $"{rotulo}: CFOP inválido.";
            // A CSOSN with tax substitution gets its own message and skips the allowed-list check,
            // so it yields one message, not two.
            if (NfeTributacaoSimples.CsosnComSt.Contains(c.Csosn))
                yield return $"{rotulo}: CSOSN {c.Csosn} (com substituição tributária) não é suportado.";
            else if (!NfeTributacaoSimples.CsosnPermitidos.Contains(c.Csosn))
                yield return $"{rotulo}: CSOSN {c.Csosn} inválido.";
            if (!NfeTributacaoSimples.CstPisCofinsSuportado(c.CstPis))
                yield return $"{rotulo}: CST de PIS {c.CstPis} não suportado.";
            if (!NfeTributacaoSimples.CstPisCofinsSuportado(c.CstCofins))
                yield return $"{rotulo}: CST de COFINS {c.CstCofins} não suportado.";
            // A null IPI CST is accepted.
            if (c.CstIpi != null && !NfeTributacaoSimples.CstIpiSuportado(c.CstIpi))
                yield return $"{rotulo}: CST de IPI {c.CstIpi} não suportado.";
        }

        if (ctx.Totais.VNF <= 0)
            yield return "O valor total da NF-e precisa ser maior que zero.";
    }

    private static IEnumerable<string> ValidarDestinatario(NfeContexto ctx)
    {
        var c = ctx.Cliente;
        // Without a client, exactly one message is yielded and the other recipient checks are
        // skipped.
        if (c == null)
        {
            yield return "Selecione o cliente (destinatário) da NF-e.";
            yield break;
        }

        var doc = NfeTexto.Digitos(c.CpfCnpj);
        // The recipient document must be exactly 11 or 14 digits. Unlike the emitter check, any
        // other length fails outright.
        if (!(doc.Length == 11 ? NfeTexto.CpfValido(doc) : doc.Length == 14 && NfeTexto.CnpjValido(doc)))
            yield return "CPF/CNPJ do cliente inválido.";
        if (string.IsNullOrWhiteSpace(c.RazaoSocial) && string.IsNullOrWhiteSpace(c.NomeFantasia))
            yield return "Nome do cliente não informado.";
        if (string.IsNullOrWhiteSpace(c.Rua) || string.IsNullOrWhiteSpace(c.Bairro))
            yield return "Endereço do cliente incompleto (rua e bairro).";
        if (NfeTexto.Digitos(ctx.CidadeCliente?.Codigo).Length != 7 || !UfValida(ctx.UfCliente))
            yield return "Cidade/UF do cliente não informada.";
        if (NfeTexto.Digitos(c.Cep).Length != 8)
            yield return "CEP do cliente inválido.";
        // The state registration is required only when IndIEDest is 1.
        if (ctx.IndIEDest == 1 && NfeTexto.Digitos(c.Ie).Length == 0)
            yield return "Inscrição estadual do cliente contribuinte não informada.";
    }

    /// <summary>Sigla de UF (o nome do membro, não o código IBGE).</summary>
    internal static bool UfValida(string uf) => uf.Length == 2 && Enum.IsDefined(typeof(UFBrasil), uf);
}

/*
 * Holds the point-of-sale domain entities: issuer data read from API JSON, tables and tabs with
 * their items and partial payments, kitchen tickets, customer invoices, add-on groups with choice
 * rules, NFC-e history, sale items, operation natures and NF-e documents with items and payments.
 * Most classes are plain property bags that callers fill and read. Computed behavior lives in the
 * tab's financial summary, the joint-tab totals, add-on grouping and validation, ItemVenda's
 * subtotal parsing, the tolerant flag converter used by NaturezaOperacao, and
 * Nfe.RecalcularTotais, which recomputes each NfeItem before summing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace PDV.Core.Domain.Entities;

/// <summary>
/// Every property carries JsonProperty so Newtonsoft maps the API's snake_case keys; a key missing
/// from the JSON leaves the default, so non-nullable Status, Ambiente and LimiteCadastroEmpresas
/// stay 0 and CreatedAt/UpdatedAt stay DateTime.MinValue.
/// </summary>
public class Emitente
{
    [JsonProperty("id")] public int Id { get; set; }
    [JsonProperty("nome")] public string? Nome { get; set; }
    [JsonProperty("nome_fantasia")] public string? NomeFantasia { get; set; }
    [JsonProperty("cpf_cnpj")] public string? CpfCnpj { get; set; }
    [JsonProperty("aut_xml")] public string? AutXml { get; set; }
    [JsonProperty("ie")] public string? Ie { get; set; }
    [JsonProperty("email")] public string? Email { get; set; }
    [JsonProperty("celular")] public string? Celular { get; set; }
    [JsonProperty("status")] public int Status { get; set; }
    [JsonProperty("cep")] public string? Cep { get; set; }
    [JsonProperty("rua")] public string? Rua { get; set; }
    [JsonProperty("numero")] public string? Numero { get; set; }
    [JsonProperty("bairro")] public string? Bairro { get; set; }
    [JsonProperty("complemento")] public string? Complemento { get; set; }
    [JsonProperty("cidade_id")] public int? CidadeId { get; set; }
    /// <summary>
    /// Each document type has a nullable last-number pair, split by production and homologação,
    /// plus a nullable series; null means the JSON omitted the value or sent null, which callers
    /// can tell apart from an explicit 0.
    /// </summary>
    [JsonProperty("numero_ultima_nfe_producao")] public int? NumeroUltimaNfeProducao { get; set; }
    [JsonProperty("numero_ultima_nfe_homologacao")] public int? NumeroUltimaNfeHomologacao { get; set; }
    [JsonProperty("numero_serie_nfe")] public int? NumeroSerieNfe { get; set; }
    [JsonProperty("numero_ultima_nfce_producao")] public int? NumeroUltimaNfceProducao { get; set; }
    [JsonProperty("numero_ultima_nfce_homologacao")] public int? NumeroUltimaNfceHomologacao { get; set; }
    [JsonProperty("numero_serie_nfce")] public int? NumeroSerieNfce { get; set; }
    [JsonProperty("numero_ultima_cte_producao")] public int? NumeroUltimaCteProducao { get; set; }
    [JsonProperty("numero_ultima_cte_homologacao")] public int? NumeroUltimaCteHomologacao { get; set; }
    [JsonProperty("numero_serie_cte")] public int? NumeroSerieCte { get; set; }
    [JsonProperty("numero_ultima_mdfe_producao")] public int? NumeroUltimaMdfeProducao { get; set; }
    [JsonProperty("numero_ultima_mdfe_homologacao")] public int? NumeroUltimaMdfeHomologacao { get; set; }
    [JsonProperty("numero_serie_mdfe")] public int? NumeroSerieMdfe { get; set; }
    [JsonProperty("numero_ultima_nfse")] public int? NumeroUltimaNfse { get; set; }
    [JsonProperty("numero_serie_nfse")] public int? NumeroSerieNfse { get; set; }
    [JsonProperty("csc")] public string? Csc { get; set; }
    [JsonProperty("csc_id")] public string? CscId { get; set; }
    [JsonProperty("ambiente")] public int Ambiente { get; set; }
    [JsonProperty("tributacao")] public string? Tributacao { get; set; }
    [JsonProperty("token_ibpt")] public string? TokenIbpt { get; set; }
    [JsonProperty("limite_cadastro_empresas")] public int LimiteCadastroEmpresas { get; set; }
    [JsonProperty("perc_ap_cred")] public string? PercApCred { get; set; }
    [JsonProperty("exclusao_icms_pis_cofins")] public int? ExclusaoIcmsPisCofins { get; set; }
    [JsonProperty("observacao_padrao_nfe")] public string? ObservacaoPadraoNfe { get; set; }
    [JsonProperty("observacao_padrao_nfce")] public string? ObservacaoPadraoNfce { get; set; }
    [JsonProperty("mensagem_aproveitamento_credito")] public string? MensagemAproveitamentoCredito { get; set; }
    [JsonProperty("dia_vencimento_boleto")] public int? DiaVencimentoBoleto { get; set; }
    [JsonProperty("receber_com_boleto")] public int? ReceberComBoleto { get; set; }
    [JsonProperty("asaas_id")] public string? AsaasId { get; set; }
    [JsonProperty("created_at")] public DateTime CreatedAt { get; set; }
    [JsonProperty("updated_at")] public DateTime UpdatedAt { get; set; }
    [JsonProperty("logo")] public string? Logo { get; set; }

    /// <summary>
    /// The nested city object is read from its own "cidade" key, independently of CidadeId; nothing
    /// here keeps the two consistent.
    /// </summary>
    [JsonProperty("cidade")] public Cidade? Cidade { get; set; }
}

/// <summary>
/// Status and Ocupada are plain ints and UpdatedAt stays a string; no conversion or validation
/// happens in this class.
/// </summary>
public class Mesa
{
    public int Id { get; set; }
    public string Nome { get; set; } = string.Empty;
    public string Hash { get; set; } = string.Empty;
    public int Status { get; set; }
    public int Ocupada { get; set; }
    public int EmpresaId { get; set; }
    public string? UpdatedAt { get; set; }
}

public class Comanda
{
    public int Id { get; set; }
    public int? MesaId { get; set; }
    public string? MesaNome { get; set; }
    public string? Comanda_Numero { get; set; }
    public decimal Total { get; set; }
    public decimal Acrescimo { get; set; }
    public decimal Desconto { get; set; }
    public decimal Taxa { get; set; }
    /// <summary>
    /// Not read by any computed property here; TotalLiquido uses the absolute Taxa amount, so a
    /// caller that changes the percentage must also update Taxa.
    /// </summary>
    public decimal PercentualTaxa { get; set; }
    /// <summary>
    /// Starts true, so a new tab includes Taxa in TotalLiquido until a caller turns it off.
    /// </summary>
    public bool TaxaAtiva { get; set; } = true;
    public string? ClienteNome { get; set; }
    public string? ClienteFone { get; set; }
    public int EmAtendimento { get; set; }
    public int Status { get; set; }
    public int ConfirmaMesa { get; set; }
    public string? UpdatedAt { get; set; }
    public string? AbertoEm { get; set; }
    public List<ComandaItem> Itens { get; set; } = new();
    public List<PagamentoParcial> PagamentosParciais { get; set; } = new();

    // === Resumo financeiro — refletem acréscimo/desconto/taxa ===
    public decimal Subtotal => Total + Acrescimo - Desconto;       // Itens + acréscimo - desconto
    /// <summary>
    /// Example: Total 100, Acrescimo 5, Desconto 10 gives Subtotal 95; with Taxa 9.50 and TaxaAtiva
    /// true the result is 104.50, and with TaxaAtiva false it is 95.
    /// </summary>
    public decimal TotalLiquido => Subtotal + (TaxaAtiva ? Taxa : 0);
    /// <summary>
    /// This is a stored value, not a sum over PagamentosParciais, so whoever records a partial
    /// payment must update it as well or Restante will be stale.
    /// </summary>
    public decimal TotalPago { get; set; }                          // Soma pgtos parciais já registrados
    /// <summary>
    /// Nothing clamps the result: paying 110 against a TotalLiquido of 104.50 yields -5.50.
    /// </summary>
    public decimal Restante => TotalLiquido - TotalPago;            // Falta pagar
}

public class ComandaItem
{
    public int Id { get; set; }
    public int ComandaId { get; set; }
    public int ProdutoId { get; set; }
    public string ProdutoNome { get; set; } = string.Empty;
    public decimal Quantidade { get; set; }
    public decimal ValorUnitario { get; set; }
    /// <summary>
    /// Stored, not derived from Quantidade and ValorUnitario, so the code that changes either must
    /// keep it in step.
    /// </summary>
    public decimal SubTotal { get; set; }
    public string Unidade { get; set; } = "UN";
    public string? Observacao { get; set; }
    public string Estado { get; set; } = "novo";
    public bool EnviadoCozinha { get; set; }
    public bool SelecionadoPagamento { get; set; } // Estado de seleção para pagamento parcial
    /// <summary>
    /// Holds AdicionalProduto ids; a List&lt;int&gt; satisfies the IReadOnlyCollection&lt;int&gt;
    /// that GrupoAdicional.Escolhidos and Cumprido expect.
    /// </summary>
    public List<int> AdicionaisEscolhidos { get; set; } = new();
    public int? TamanhoId { get; set; }
    public string? PontoCarne { get; set; }
    public List<int> SaboresEscolhidos { get; set; } = new();  // Pizza multi-sabor
}

public class AdicionalProduto
{
    public int Id { get; set; }
    public string Nome { get; set; } = string.Empty;
    public decimal Valor { get; set; }
    public int? CategoriaId { get; set; }

    /// <summary>Nome do grupo/categoria de escolha ao qual o adicional pertence.</summary>
    public string? CategoriaNome { get; set; }

    /// <summary>Regras de escolha do grupo. 0 = sem limite.</summary>
    public int MinimoEscolha { get; set; }
    /// <summary>
    /// GrupoAdicional.Agrupar copies MinimoEscolha and MaximoEscolha from the first add-on of each
    /// category, so differing values on later add-ons of the same category have no effect.
    /// </summary>
    public int MaximoEscolha { get; set; }
}

public class PagamentoParcial
{
    public int Id { get; set; }
    public int ComandaId { get; set; }
    public decimal Valor { get; set; }
    /// <summary>Código da forma de pagamento.</summary>
    public string TipoPagamento { get; set; } = string.Empty;
    public string TipoPagamentoNome { get; set; } = string.Empty;
    public string Modalidade { get; set; } = string.Empty;
    public string? Observacao { get; set; }
    /// <summary>
    /// Formatted from local time when the object is constructed, so a deserialized or copied
    /// instance keeps whatever value it is given instead.
    /// </summary>
    public string DataHora { get; set; } = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
    /// <summary>JSON com IDs dos itens cobertos pelo pagamento.</summary>
    public string? ItensCobertos { get; set; }
}

/// <summary>
/// Resultado do fechamento de várias comandas em uma só cobrança.
/// Detalha o que cada mesa consumiu para a impressão conjunta.
/// </summary>
public class ComandaConjunta
{
    public int Id { get; set; }
    public string Numero { get; set; } = string.Empty;
    public string DataHora { get; set; } = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
    public string? ClienteNome { get; set; }
    public decimal Taxa { get; set; }
    /// <summary>
    /// Recomputed on every read from each SubtotalMesa.Total, not from the items; tables of 40 and
    /// 60 give 100, and with Taxa 10 TotalComTaxa is 110. An empty list gives 0.
    /// </summary>
    public decimal TotalGeral => SubtotaisMesas.Sum(s => s.Total);
    public decimal TotalComTaxa => TotalGeral + Taxa;
    public List<SubtotalMesa> SubtotaisMesas { get; set; } = new();
}

public class SubtotalMesa
{
    public int MesaId { get; set; }
    public int ComandaOrigemId { get; set; }
    public string MesaNome { get; set; } = string.Empty;
    /// <summary>
    /// Stored apart from Itens and never recomputed from them here.
    /// </summary>
    public decimal Total { get; set; }
    public List<ComandaItem> Itens { get; set; } = new();
}

// ===============================================================
// ENTIDADES - COZINHA
// ===============================================================

public class TicketCozinha
{
    public int Id { get; set; }
    public int ComandaId { get; set; }
    public string MesaNome { get; set; } = string.Empty;
    public string ComandaNumero { get; set; } = string.Empty;
    public string? ClienteNome { get; set; }
    public List<ComandaItem> Itens { get; set; } = new();
    public string DataHora { get; set; } = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
    /// <summary>
    /// Starts false and the DataHora above is stamped at construction; a ticket keeps both until a
    /// caller changes them.
    /// </summary>
    public bool Impresso { get; set; } = false;
}

public class FaturaCliente
{
    public int Id { get; set; }
    public int ClienteId { get; set; }
    public string? Descricao { get; set; }
    public string? Referencia { get; set; }
    public string? DataVencimento { get; set; }
    public decimal ValorIntegral { get; set; }
    public decimal ValorJuros { get; set; }
    public decimal ValorMulta { get; set; }
    /// <summary>
    /// Stored as given; this class does not compute it from ValorIntegral, ValorJuros and
    /// ValorMulta.
    /// </summary>
    public decimal ValorReceber { get; set; }
    public string? TipoPagamento { get; set; }
    public string? TipoPagamentoLabel { get; set; }
}

/// <summary>
/// Conjunto de adicionais que aparecem juntos como uma escolha
/// ("Carne", "Pontos da Carne"...).
///
/// Os itens com categoria nula integram o grupo "Adicionais" genérico.
/// As regras de escolha (mínimo/máximo) vêm dos próprios adicionais.
/// </summary>
public class GrupoAdicional
{
    /// <summary>
    /// Init-only properties mean a group's key and rules are fixed once built; only the Itens list
    /// can grow, and Agrupar fills it through Add.
    /// </summary>
    public int? CategoriaId { get; init; }
    /// <summary>
    /// The parameterless construction used for uncategorized add-ons keeps this name with Minimo
    /// and Maximo at 0, making the generic group optional with no limit.
    /// </summary>
    public string Nome { get; init; } = "Adicionais";

    /// <summary>Mínimo de escolhas (0 = opcional).</summary>
    public int Minimo { get; init; }

    /// <summary>Máximo de escolhas (0 = sem limite).</summary>
    public int Maximo { get; init; }

    public bool Obrigatorio => Minimo > 0;
    /// <summary>
    /// True whenever Maximo is 1, regardless of Minimo.
    /// </summary>
    public bool EscolhaUnica => Maximo == 1;

    public List<AdicionalProduto> Itens { get; } = new();

    /// <summary>"Obrigatório · escolha 2" / "Obrigatório · 1 a 2" /
    /// "Opcional · até 3". Texto exibido sob o título do grupo.</summary>
    public string Regra
    {
        // Traces: Min 2/Max 2 gives "escolha 2"; Min 1/Max 2 gives "1 a 2"; Min 2/Max 0 falls
        // through to "mín. 2", as does Min 3/Max 2; Min 0/Max 3 gives "até 3"; Min 0/Max 0 gives
        // "Opcional".
        get
        {
            if (Minimo > 0)
            {
                if (Maximo > 0 && Maximo == Minimo) return $"Obrigatório · escolha {Minimo}";
                if (Maximo > Minimo) return $"Obrigatório · {Minimo} a {Maximo}";
                return $"Obrigatório · mín. {Minimo}";
            }
            return Maximo > 0 ? $"Opcional · até {Maximo}" : "Opcional";
        }
    }

    /// <summary>
    /// Counts the group's own add-ons whose id appears in ids, so ids belonging to other groups are
    /// ignored and a repeated id in ids still counts once per matching add-on.
    /// </summary>
    public int Escolhidos(IReadOnlyCollection<int> ids)
        => Itens.Count(a => ids.Contains(a.Id));

    /// <summary>
    /// Example with Minimo 1 and Maximo 2: one or two chosen passes, none or three fails; with
    /// Maximo 0 any count at or above Minimo passes.
    /// </summary>
    public bool Cumprido(IReadOnlyCollection<int> ids)
    {
        var n = Escolhidos(ids);
        return n >= Minimo && (Maximo <= 0 || n <= Maximo);
    }

    /// <summary>
    /// Agrupa os adicionais disponíveis por categoria, na ordem em que chegam:
    /// obrigatórios primeiro, depois opcionais, e o grupo genérico
    /// (sem categoria) por último.
    /// </summary>
    public static List<GrupoAdicional> Agrupar(System.Collections.Generic.IEnumerable<AdicionalProduto> adicionais)
    {
        // Each add-on is matched against the groups built so far with a linear search, so groups
        // appear in first-seen order before sorting.
        var grupos = new List<GrupoAdicional>();
        foreach (var a in adicionais)
        {
            // The comparison on nullable ints treats null == null as a match, so every
            // uncategorized add-on lands in one shared group.
            var g = grupos.FirstOrDefault(x => x.CategoriaId == a.CategoriaId);
            if (g == null)
            {
                // The first add-on seen for a category supplies the group's name, falling back to
                // "Adicionais" when the name is blank, and its choice limits.
                g = a.CategoriaId.HasValue
                    ? new GrupoAdicional
                    {
                        CategoriaId = a.CategoriaId,
                        Nome = string.IsNullOrWhiteSpace(a.CategoriaNome) ? "Adicionais" : a.CategoriaNome!,
                        Minimo = a.MinimoEscolha,
                        Maximo = a.MaximoEscolha
                    }
                    : new GrupoAdicional();
                grupos.Add(g);
            }
            g.Itens.Add(a);
        }
        // OrderBy is a stable sort, so within each rank (0 mandatory, 1 optional, 2 uncategorized)
        // groups keep first-seen order; empty input returns an empty list.
        return grupos
            .OrderBy(g => g.CategoriaId == null ? 2 : (g.Obrigatorio ? 0 : 1))
            .ToList();
    }

    /// <summary>
    /// Mensagem do primeiro grupo cujo mínimo/máximo não foi atendido,
    /// null quando todos estão válidos.
    /// </summary>
    public static string? Validar(System.Collections.Generic.IEnumerable<GrupoAdicional> grupos,
        IReadOnlyCollection<int> escolhidos)
    {
        // Stops at the first failing group in the order given, so the order from Agrupar decides
        // which message the user sees; within a group the minimum is checked before the maximum,
        // and an empty sequence returns null.
        foreach (var g in grupos)
        {
            var n = g.Escolhidos(escolhidos);
            if (n < g.Minimo) return $"Escolha ao menos {g.Minimo} em {g.Nome}.";
            if (g.Maximo > 0 && n > g.Maximo) return $"Escolha no máximo {g.Maximo} em {g.Nome}.";
        }
        return null;
    }
}

public class HistoricoNfce
{
    public int Id { get; set; }
    public int CupomId { get; set; }
    public int Serie { get; set; }
    public int NumeroNfce { get; set; }
    public string? ChaveAcesso { get; set; }
    public string? NumeroProtocolo { get; set; }
    public decimal ValorTotal { get; set; }
    public string? NomeArquivoXml { get; set; }
    public string? CaminhoArquivoXml { get; set; }
    public string? StatusEnvio { get; set; }
    public int? CodigoStatus { get; set; }
    public string? MensagemStatus { get; set; }
    public DateTime DataEmissao { get; set; }
    public DateTime? DataAutorizacao { get; set; }
    public int Ambiente { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Starts at 1; DhCont and XJust remain null unless a caller sets them.
    /// </summary>
    public int TipoEmissao { get; set; } = 1;
    public DateTime? DhCont { get; set; }
    public string? XJust { get; set; }
}

public class ItemVenda
{
    /// <summary>
    /// Product and quantity are read-only, and the subtotal is computed once in the constructor, so
    /// later changes to the product's price string are not reflected.
    /// </summary>
    public Produto Produto { get; }
    public decimal Quantidade { get; }
    private decimal _subtotal;
    public decimal Subtotal => _subtotal;

    /// <summary>
    /// The int quantity widens to decimal, so both constructors produce the same result.
    /// </summary>
    public ItemVenda(Produto produto, int quantidade)
    {
        Produto = produto;
        Quantidade = quantidade;
        CalcularSubtotal();
    }

    public ItemVenda(Produto produto, decimal quantidade)
    {
        Produto = produto;
        Quantidade = quantidade;
        CalcularSubtotal();
    }

    private void CalcularSubtotal()
    {
        // The price string is parsed with the invariant culture: "12.50" with quantity 3 gives
        // 37.50, while a null or unparseable value sets the subtotal to 0 and writes a console
        // warning instead of throwing.
        if (decimal.TryParse(Produto.ValorUnitario, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal valor))
        {
            _subtotal = Quantidade * valor;
        }
        else
        {
            _subtotal = 0;
            System.Console.WriteLine($"Aviso: Não foi possível converter o valor unitário '{Produto.ValorUnitario}' para o produto '{Produto.Nome}'.");
        }
    }
}

public class NaturezaOperacao
{
    [JsonProperty("id")] public int Id { get; set; }
    [JsonProperty("descricao")] public string Descricao { get; set; } = string.Empty;
    [JsonProperty("cst_csosn")] public string? CstCsosn { get; set; }
    [JsonProperty("cst_pis")] public string? CstPis { get; set; }
    [JsonProperty("cst_cofins")] public string? CstCofins { get; set; }
    [JsonProperty("cst_ipi")] public string? CstIpi { get; set; }
    [JsonProperty("cfop_estadual")] public string? CfopEstadual { get; set; }
    [JsonProperty("cfop_outro_estado")] public string? CfopOutroEstado { get; set; }
    [JsonProperty("perc_icms")] public decimal? PercIcms { get; set; }
    [JsonProperty("perc_pis")] public decimal? PercPis { get; set; }
    [JsonProperty("perc_cofins")] public decimal? PercCofins { get; set; }
    [JsonProperty("perc_ipi")] public decimal? PercIpi { get; set; }

    // A API envia estes campos como flags (1/0).
    // movimentar_estoque: 1 quando ausente.
    // sobrescrever_cfop / padrao: 0.
    [JsonProperty("movimentar_estoque")]
    [JsonConverter(typeof(FlagIntJsonConverter), 1)]
    public int MovimentarEstoque { get; set; } = 1;

    /// <summary>
    /// The parameterless converter is used here, so null or unrecognized text reads as 0.
    /// </summary>
    [JsonProperty("sobrescrever_cfop")]
    [JsonConverter(typeof(FlagIntJsonConverter))]
    public int SobrescreverCfop { get; set; }

    [JsonProperty("padrao")]
    [JsonConverter(typeof(FlagIntJsonConverter))]
    public int Padrao { get; set; }

    /// <summary>
    /// Returning Descricao lets controls that display objects through ToString show the
    /// description.
    /// </summary>
    public override string ToString() => Descricao;
}

/// <summary>
/// Lê uma flag inteira (1/0) vinda da API em qualquer formato que ela apareça:
/// 1, 0, "1", "0", true, false, ou mesmo "Sim"/"Nao" — ou ausente/null.
/// O valor padrão (parâmetro do construtor) vale para nulo ou texto desconhecido.
/// </summary>
public sealed class FlagIntJsonConverter : Newtonsoft.Json.JsonConverter<int>
{
    /// <summary>
    /// Returned for null, undefined, unrecognized text and any other token type.
    /// </summary>
    private readonly int _padrao;

    public FlagIntJsonConverter() : this(0) { }

    public FlagIntJsonConverter(int padrao) => _padrao = padrao;

    public override int ReadJson(Newtonsoft.Json.JsonReader reader, Type objectType, int existingValue,
        bool hasExistingValue, Newtonsoft.Json.JsonSerializer serializer)
    {
        switch (reader.TokenType)
        {
            case Newtonsoft.Json.JsonToken.Null:
            case Newtonsoft.Json.JsonToken.Undefined:
                return _padrao;
            case Newtonsoft.Json.JsonToken.Boolean:
                return (bool)reader.Value! ? 1 : 0;
            case Newtonsoft.Json.JsonToken.Integer:
                // Any nonzero integer, including negatives such as -1 or values like 2, becomes 1.
                return Convert.ToInt64(reader.Value) != 0 ? 1 : 0;
            case Newtonsoft.Json.JsonToken.Float:
                // Floats follow the same rule: 0.0 gives 0 and 0.5 gives 1.
                return Convert.ToDouble(reader.Value) != 0 ? 1 : 0;
            case Newtonsoft.Json.JsonToken.String:
                // Text is trimmed and lower-cased with the invariant culture first, so " Sim "
                // maps to 1 and "NÃO" maps to 0; text such as "talvez" falls to the default.
                switch (reader.Value?.ToString()?.Trim().ToLowerInvariant())
                {
                    case "1" or "true" or "sim" or "s": return 1;
                    case "0" or "false" or "nao" or "não" or "n": return 0;
                    default: return _padrao;
                }
            default:
                return _padrao;
        }
    }

    /// <summary>
    /// Writes the stored int, so output is always numeric even when the input was text or a
    /// boolean.
    /// </summary>
    public override void WriteJson(Newtonsoft.Json.JsonWriter writer, int value, Newtonsoft.Json.JsonSerializer serializer)
        => writer.WriteValue(value);
}


// ===============================================================
// ENTIDADES - NFE (Nota Fiscal Eletrônica modelo 55)
// ===============================================================

public static class NfeStatus
{
    public const string Rascunho = "RASCUNHO";
    public const string Rejeitada = "REJEITADA";
    public const string Aprovada = "APROVADA";
    public const string Cancelada = "CANCELADA";
    public const string Denegada = "DENEGADA";

    /// <summary>
    /// The comparison is ordinal and case-sensitive, so "rascunho" or a null status returns false.
    /// </summary>
    public static bool PodeEditar(string status) => status == Rascunho || status == Rejeitada;
}

public class Nfe
{
    public int Id { get; set; }
    public int Serie { get; set; }

    /// <summary>0 até a NFE ser enviada.</summary>
    public int Numero { get; set; }

    /// <summary>RASCUNHO | REJEITADA | APROVADA | CANCELADA | DENEGADA.</summary>
    public string Status { get; set; } = NfeStatus.Rascunho;

    /// <summary>1=Produção | 2=Homologação</summary>
    public int Ambiente { get; set; } = 2;

    public string? Chave { get; set; }
    public string? Protocolo { get; set; }
    public string? Recibo { get; set; }

    public int? ClienteId { get; set; }
    public int? NaturezaId { get; set; }
    public string NaturezaDescricao { get; set; } = "VENDA DE MERCADORIA";

    public decimal ValorProdutos { get; set; }
    public decimal Desconto { get; set; }
    public decimal Acrescimo { get; set; }
    public decimal ValorFrete { get; set; }
    public decimal Total { get; set; }

    /// <summary>1=Normal | 2=Complementar | 3=Ajuste | 4=Devolução</summary>
    public int FinNfe { get; set; } = 1;
    /// <summary>0=Remetente | 1=Destinatário | 2=Terceiros | 9=Sem frete</summary>
    public int ModFrete { get; set; } = 9;
    /// <summary>1=Interno | 2=Interestadual | 3=Exterior</summary>
    public int IdDest { get; set; } = 1;
    /// <summary>0=Normal | 1=Consumidor final</summary>
    public int IndFinal { get; set; } = 1;

    public string? Observacao { get; set; }

    public int? CodigoStatus { get; set; }
    public string? MotivoStatus { get; set; }
    public string? CaminhoXml { get; set; }

    public DateTime? DataEmissao { get; set; }
    public DateTime? DataSaida { get; set; }
    public DateTime? DataAutorizacao { get; set; }

    public int SequenciaCce { get; set; }
    /// <summary>
    /// Starts as "N"; CreatedAt and UpdatedAt below take the local time at construction and are not
    /// refreshed automatically.
    /// </summary>
    public string Enviado { get; set; } = "N";

    public int? WebId { get; set; }
    public int? CaixaId { get; set; }
    public int? UsuarioId { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime UpdatedAt { get; set; } = DateTime.Now;

    public List<NfeItem> Itens { get; set; } = new();
    public List<NfePagamento> Pagamentos { get; set; } = new();
    public List<NfeEvento> Eventos { get; set; } = new();

    public string? ClienteNome { get; set; }
    public string? ClienteCpfCnpj { get; set; }

    public bool PodeEditar => NfeStatus.PodeEditar(Status);

    /// <summary>
    /// Each item's SubTotal is refreshed, but the sum uses the rounded gross line value and the
    /// item discounts separately, so ValorProdutos is gross before any discount. Example: 2×15.00
    /// with 1.00 discount and 1×10.00 give gross 40 and item discounts 1; header Desconto 2 and
    /// frete 5 give Total 42. With no items the Total is -Desconto + Acrescimo + ValorFrete.
    /// </summary>
    public void RecalcularTotais()
    {
        decimal totalBruto = 0, totalDesconto = 0;
        foreach (var item in Itens)
        {
            item.RecalcularSubTotal();
            // Rounding each line before summing keeps the total equal to the sum of the printed
            // line values; Math.Round defaults to banker's rounding on midpoints.
            totalBruto += Math.Round(item.Quantidade * item.ValorUnitario, 2);
            totalDesconto += item.Desconto;
        }
        ValorProdutos = totalBruto;
        Total = Math.Round(totalBruto - totalDesconto - Desconto + Acrescimo + ValorFrete, 2);
    }
}

public class NfeItem
{
    public int Id { get; set; }
    public int NfeId { get; set; }
    public int? ProdutoId { get; set; }

    // Snapshot do produto na hora da emissão.
    public string Codigo { get; set; } = string.Empty;
    public string? CodigoBarras { get; set; }
    public string Descricao { get; set; } = string.Empty;
    public string Unidade { get; set; } = "UN";
    public string? Ncm { get; set; }
    public string? Cest { get; set; }
    public int Origem { get; set; }
    public string Cfop { get; set; } = "5102";
    public string CstCsosn { get; set; } = "102";
    public string? CstPis { get; set; }
    public string? CstCofins { get; set; }
    public string? CstIpi { get; set; }
    public decimal PercIcms { get; set; }
    public decimal PercPis { get; set; }
    public decimal PercCofins { get; set; }
    public decimal PercIpi { get; set; }

    public decimal Quantidade { get; set; } = 1;
    public decimal ValorUnitario { get; set; }
    public decimal Desconto { get; set; }
    public decimal SubTotal { get; set; }
    public string? InfAdProd { get; set; }

    public void RecalcularSubTotal()
    {
        // Example: 2 × 15.00 minus 1.00 gives 29.00; nothing clamps the result, so a discount
        // larger than the gross yields a negative subtotal.
        SubTotal = Math.Round((Quantidade * ValorUnitario) - Desconto, 2);
    }
}

public class NfePagamento
{
    public int Id { get; set; }
    public int NfeId { get; set; }

    /// <summary>
    /// Código fiscal da forma de pagamento (01..19, 99).
    /// </summary>
    public string TipoPagamento { get; set; } = "01";

    public decimal Valor { get; set; }
    public DateTime? Vencimento { get; set; }
    public string? Bandeira { get; set; }
    public string? CodigoAutorizacao { get; set; }
}

/*
 * Maps the product JSON read through Newtonsoft onto one object with identification, tax fields,
 * scale and production-printer settings, variant data and nested stock. Most tax and price values
 * arrive as strings and are kept unparsed, while yes/no options are ints. VariacaoId and Pizza are
 * marked JsonIgnore, so they never come from or go to JSON and must be set by code after loading.
 * EstoqueQuantidade combines GerenciarEstoque with the nested Estoque record to give the quantity
 * the PDV shows.
 */
using Newtonsoft.Json;
using PDV.Core.Shared.Converters;


namespace PDV.Core.Domain.Entities
{
    public class Produto
    {
        [JsonProperty("id")] public int Id { get; set; }
        [JsonProperty("nome")] public string? Nome { get; set; }
        [JsonProperty("codigo_barras")] public string? CodigoBarras { get; set; }
        [JsonProperty("referencia")] public string? Referencia { get; set; }
        [JsonProperty("numero_sequencial")] public string? NumeroSequencial { get; set; }
        [JsonProperty("ncm")] public string? Ncm { get; set; }
        [JsonProperty("cest")] public string? Cest { get; set; }
        [JsonProperty("unidade")] public string? Unidade { get; set; }
        /// <summary>
        /// Percentages are held as the raw JSON text, so any arithmetic needs a parse first, and an
        /// unparseable value is not caught here.
        /// </summary>
        [JsonProperty("perc_icms")] public string? PercIcms { get; set; }
        [JsonProperty("perc_pis")] public string? PercPis { get; set; }
        [JsonProperty("perc_cofins")] public string? PercCofins { get; set; }
        [JsonProperty("perc_ipi")] public string? PercIpi { get; set; }
        [JsonProperty("cst_csosn")] public string? CstCsosn { get; set; }
        [JsonProperty("cst_pis")] public string? CstPis { get; set; }
        [JsonProperty("cst_cofins")] public string? CstCofins { get; set; }
        [JsonProperty("cst_ipi")] public string? CstIpi { get; set; }
        /// <summary>
        /// The unit price also stays a string, and parsing it is left to the caller.
        /// </summary>
        [JsonProperty("valor_unitario")] public string? ValorUnitario { get; set; }
        [JsonProperty("origem")] public int Origem { get; set; }
        [JsonProperty("perc_red_bc")] public string? PercRedBc { get; set; }
        [JsonProperty("cfop_estadual")] public string? CfopEstadual { get; set; }
        [JsonProperty("cfop_outro_estado")] public string? CfopOutroEstado { get; set; }
        [JsonProperty("cEnq")] public string? CEnq { get; set; }
        [JsonProperty("pST")] public string? PST { get; set; }
        [JsonProperty("categoria_id")] public string? CategoriaId { get; set; }
        /// <summary>
        /// This stock-control flag is read by EstoqueQuantidade, and only the value 1 enables the
        /// stock figure.
        /// </summary>
        [JsonProperty("gerenciar_estoque")] public int GerenciarEstoque { get; set; }
        [JsonProperty("valor_compra")] public string? ValorCompra { get; set; }
        [JsonProperty("status")] public int Status { get; set; }
        [JsonProperty("marca_id")] public string? MarcaId { get; set; }
        [JsonProperty("cfop_entrada_estadual")] public string? CfopEntradaEstadual { get; set; }
        [JsonProperty("cfop_entrada_outro_estado")] public string? CfopEntradaOutroEstado { get; set; }
        [JsonProperty("modBCST")] public string? ModBCST { get; set; }
        [JsonProperty("pMVAST")] public string? PMVAST { get; set; }
        [JsonProperty("pICMSST")] public string? PICMSST { get; set; }
        [JsonProperty("redBCST")] public string? RedBCST { get; set; }
        [JsonProperty("balanca_pdv")] public int BalancaPdv { get; set; }
        [JsonProperty("exportar_balanca")] public int ExportarBalanca { get; set; }
        [JsonProperty("preco_livre")] public int PrecoLivre { get; set; }
        [JsonProperty("ocultar_mesas")] public int OcultarMesas { get; set; }
        [JsonProperty("tipo_carne")] public int TipoCarne { get; set; }
        [JsonProperty("referencia_balanca")] public int? ReferenciaBalanca { get; set; }
        [JsonProperty("updated_at")] public DateTime UpdatedAt { get; set; }
        [JsonProperty("imgApp")] public string? ImgApp { get; set; }
        [JsonProperty("impressora_producao")] public string? ImpressoraProducao { get; set; }
        [JsonProperty("impressora_producao_nome")] public string? ImpressoraProducaoNome { get; set; }
        [JsonProperty("grade")] public int Grade { get; set; }
        [JsonProperty("str_grade")] public string? StrGrade { get; set; }
        [JsonProperty("referencia_grade")] public string? ReferenciaGrade { get; set; }
        [JsonProperty("variacao_modelo_id")] public int? VariacaoModeloId { get; set; }
        /// <summary>
        /// Holds the chosen variant id. It is never serialized, so it has to be set in code after
        /// deserialization.
        /// </summary>
        [JsonIgnore] public int? VariacaoId { get; set; }

        // Pizza: quando preenchido, indica que este "produto" é uma pizza.
        [JsonIgnore] public PizzaEscolha? Pizza { get; set; }
        /// <summary>
        /// Reads this property through ObjectToStringConverter instead of plain string binding.
        /// </summary>
        [JsonProperty("marca")][JsonConverter(typeof(ObjectToStringConverter))] public string? Marca { get; set; }
        [JsonProperty("categoria")][JsonConverter(typeof(ObjectToStringConverter))] public string? Categoria { get; set; }
        /// <summary>
        /// Null when the JSON has no "estoque". EstoqueQuantidade returns Estoque.Quantidade only
        /// when GerenciarEstoque is 1 and 0 otherwise. With a quantity of 12.5 it yields 12.5 for
        /// flag 1, 0 for flag 0, and 0 when Estoque is null.
        /// </summary>
        [JsonProperty("estoque")] public EstoqueProduto? Estoque { get; set; }

        // Campo calculado para uso no PDV
        public decimal EstoqueQuantidade =>
    GerenciarEstoque == 1 ? (Estoque?.Quantidade ?? 0m) : 0m;
    }


}

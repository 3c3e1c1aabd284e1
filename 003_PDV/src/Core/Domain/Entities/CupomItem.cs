using System.Globalization;

namespace PDV.Core.Domain.Entities
{
    /// <summary>
    /// Representa um item de venda dentro de um cupom fiscal.
    /// Corresponde à tabela 'cupom_itens' no banco de dados local.
    /// Contém cópias dos dados fiscais no momento da venda (backup para histórico fiscal).
    /// </summary>
    public class CupomItem
    {
        /// <summary>
        /// Fiscal fields are a snapshot taken at sale time so later product edits do not change
        /// past receipts.
        /// </summary>
        public int Id { get; set; }
        public int CupomId { get; set; }
        public int ProdutoId { get; set; }
        public string Descricao { get; set; } // Para busca/display: Nome(Tamanho) ou sabor1/sabor2
        public int? TamanhoId { get; set; }
        public string SaboresJson { get; set; } // Ex: {"1":1,"2":2}
        public string Nome { get; set; } // "Hambúrguer Artesanal"
        public string CodigoBarras { get; set; } // "7891234567890"
        public string Ncm { get; set; } // "19022000"
        public string Cest { get; set; } // "280100"
        public string Unidade { get; set; } // "PC", "KG", "UN"
        
        public decimal Quantidade { get; set; } // 2.5 ou 3
        public decimal ValorUnitario { get; set; } // 25.00
        public decimal Subtotal { get; set; } // Quantidade * ValorUnitario

        // Campos fiscais (cópias do produto no momento da venda - backup para auditoria)
        public string CfopEstadual { get; set; }
        public string CfopOutroEstado { get; set; }
        public string CstCsosn { get; set; } // Ex: "10", "101", "60"
        public string CstPis { get; set; }
        public string CstCofins { get; set; }
        public string CstIpi { get; set; } // Ex: "53", "54", "99"
        
        // Alíquotas (como string para preservar decimais exatos)
        public string PercIcms { get; set; } // Ex: "18.00"
        public string PercPis { get; set; } // Ex: "1.65"
        public string PercCofins { get; set; } // Ex: "7.60"
        public string PercIpi { get; set; } // Ex: "5.00"
        public string PercRedBc { get; set; } // Ex: "42.35"
        
        public int Origem { get; set; } // 0 = Nacional, 1-8 = Estrangeiros

        public Produto Produto { get; set; }

        /// <summary>
        /// Recalcula o subtotal do item baseado na quantidade e valor unitário
        /// </summary>
        public void RecalcularSubtotal()
        {
            // No rounding, e.g. 2.5 * 25.00 gives 62.500.
            Subtotal = Quantidade * ValorUnitario;
        }

        /// <summary>
        /// Preenche os dados fiscais do item baseado em um produto
        /// Usado durante a venda para criar o snapshot fiscal
        /// </summary>
        public void PreencherComProduto(Produto produto, decimal quantidade)
        {
            // Null produto throws; every fiscal field is overwritten, including with nulls from
            // the product.
            ProdutoId = produto.Id;
            Nome = produto.Nome;
            CodigoBarras = produto.CodigoBarras;
            Ncm = produto.Ncm;
            Cest = produto.Cest;
            Unidade = produto.Unidade;
            
            // Campos fiscais
            CfopEstadual = produto.CfopEstadual;
            CfopOutroEstado = produto.CfopOutroEstado;
            CstCsosn = produto.CstCsosn;
            CstPis = produto.CstPis;
            CstCofins = produto.CstCofins;
            CstIpi = produto.CstIpi;
            
            // Alíquotas
            PercIcms = produto.PercIcms;
            PercPis = produto.PercPis;
            PercCofins = produto.PercCofins;
            PercIpi = produto.PercIpi;
            PercRedBc = produto.PercRedBc;
            
            Origem = produto.Origem;
            
            // Valor vem do valor unitário do produto
            if (!decimal.TryParse(produto.ValorUnitario, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal valorUnitario))
                decimal.TryParse(produto.ValorUnitario, out valorUnitario);
            ValorUnitario = valorUnitario;
            
            Quantidade = quantidade;
            
            RecalcularSubtotal();
        }
    }
}

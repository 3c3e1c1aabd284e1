/*
 * Defines the action codes written to the audit log table and two lookups over them: Rotulo turns
 * a stored code into a Portuguese label, and Grupo maps it to one of five filter groups. Both
 * switch on these constants. A new action therefore needs a constant plus an arm in each switch,
 * or it gets the fallback label and is filtered as GrupoAcesso. Rotulo has its own text for all 17
 * codes. For any other value it capitalizes the first letter and replaces underscores with spaces,
 * so "troca_senha" shows as "Troca senha", and null or empty shows as "-".
 */
namespace PDV.Core.Application.Services
{
    /// <summary>
    /// Tipos de ação registrados na tabela log_auditoria.
    /// As constantes são gravadas no banco independente do idioma
    /// da apresentação. A exibição é traduzida por <see cref="Rotulo"/>.
    /// </summary>
    public static class TipoAuditoria
    {
        // Todas as operações auditáveis do PDV.
        public const string CancelarItem       = "cancelar_item";
        /// <summary>
        /// Codes are matched by exact, case-sensitive string comparison, so a stored value must
        /// equal the constant character for character to get its label and group.
        /// </summary>
        public const string CancelarVenda      = "cancelar_venda";
        public const string CancelarNfce       = "cancelar_nfce";
        public const string Sangria            = "sangria";
        public const string Suprimento         = "suprimento";
        public const string Desconto           = "desconto";
        public const string Acrescimo          = "acrescimo";
        public const string AberturaCaixa      = "abertura_caixa";
        public const string FechamentoCaixa    = "fechamento_caixa";
        public const string AlterarQuantidade  = "alterar_quantidade";
        public const string AlterarPreco       = "alterar_preco";
        /// <summary>
        /// Has a label in Rotulo but no arm in Grupo, so it falls to the default and is filtered
        /// under GrupoAcesso.
        /// </summary>
        public const string LoginMaster        = "login_master";
        public const string CancelarComanda    = "cancelar_comanda";
        public const string CancelarItemMesa   = "cancelar_item_mesa";
        public const string TransferirItens    = "transferir_itens";
        public const string TransferirMesa     = "transferir_mesa";
        public const string JuntarMesas        = "juntar_mesas";

        // Grupos de agrupamento para os filtros da tela de Auditoria
        public const string GrupoCancelamento = "cancelamento";
        public const string GrupoCaixa        = "caixa";
        /// <summary>
        /// Covers price and quantity changes plus discounts and surcharges.
        /// </summary>
        public const string GrupoValores      = "valores";
        public const string GrupoMesas        = "mesas";
        /// <summary>
        /// This is Grupo's catch-all result: besides LoginMaster it also covers null, empty and any
        /// unrecognized code.
        /// </summary>
        public const string GrupoAcesso       = "acesso";

        /// <summary>Label legível (português — idioma da aplicação).</summary>
        public static string Rotulo(string? tipo) => tipo switch
        {
            CancelarItem       => "Cancelamento de item",
            CancelarVenda      => "Cancelamento de venda",
            CancelarNfce       => "Cancelamento de NFC-e",
            Sangria            => "Sangria",
            Suprimento         => "Suprimento",
            Desconto           => "Desconto",
            Acrescimo          => "Acréscimo",
            AberturaCaixa      => "Abertura de caixa",
            FechamentoCaixa    => "Fechamento de caixa",
            AlterarQuantidade  => "Alteração de quantidade",
            AlterarPreco       => "Alteração de preço",
            LoginMaster        => "Login com senha master",
            CancelarComanda    => "Cancelamento de mesa/comanda",
            CancelarItemMesa   => "Cancelamento de item da mesa",
            TransferirItens    => "Transferência de itens",
            TransferirMesa     => "Transferência de mesa",
            JuntarMesas        => "Junção de mesas",
            _ => string.IsNullOrEmpty(tipo) ? "-" : char.ToUpper(tipo[0]) + tipo[1..].Replace('_', ' '),
        };

        /// <summary>Grupo de agrupamento (usado pelos filtros da tela).</summary>
        public static string Grupo(string? tipo) => tipo switch
        {
            CancelarItem or CancelarNfce or CancelarVenda or CancelarComanda or CancelarItemMesa => GrupoCancelamento,
            AberturaCaixa or FechamentoCaixa or Sangria or Suprimento => GrupoCaixa,
            AlterarPreco or AlterarQuantidade or Desconto or Acrescimo => GrupoValores,
            TransferirItens or TransferirMesa or JuntarMesas => GrupoMesas,
            _ => GrupoAcesso,
        };
    }
}
